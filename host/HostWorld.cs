using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using SymeNix;
using UnityEngine;

namespace SymeNixHost;

/// <summary>A world on the game stand-in with its local player, as the game starts one.</summary>
public sealed class HostWorld : IDisposable
{
    static bool s_loaded;
    public readonly GameObject Main;
    public readonly ZNet Net;
    public readonly Game Game;
    public readonly Player Player;
    readonly string m_folder;

    /// <summary>The loader's part: the settings folder, the plug-in object and its Awake, once per process.</summary>
    public static void LoadPlugin(string configFolder)
    {
        if (s_loaded) return;
        s_loaded = true;
        Paths.ConfigPath = configFolder;
        new GameObject("BepInEx_Manager").AddComponent<RealmsPlugin>();
    }

    /// <summary>mode: "local" (server, no port), "server" (takes clients on the port) or "client" (joins the server on the port).</summary>
    public HostWorld(string world, string folder, string mode = "local", int port = -1, string player = "player")
    {
        m_folder = folder;
        Main = new GameObject("_GameMain");
        Main.AddComponent<ZoneSystem>();
        Net = Main.AddComponent<ZNet>();
        Main.AddComponent<ZNetScene>();
        Main.AddComponent<ObjectDB>();
        Game = Main.AddComponent<Game>();
        Main.AddComponent<MessageHud>();
        Main.AddComponent<global::Console>();
        Main.AddComponent<TextInput>();
        Main.AddComponent<EnvMan>();
        Main.AddComponent<Minimap>();
        UnityHost.Tick(0.02f);   // Game.Start

        if (mode == "client") Net.Connect("localhost", port, player);
        else Net.StartServer(new World(world, folder), mode == "server" ? port : -1);
        Game.GetPlayerProfile().Load(Path.Combine(folder, "characters"));
        Player = Game.SpawnPlayer(new Vector3(0f, Mathf.Max(WorldGenerator.instance.GetHeight(0f, 0f), 30f) + 1f, 0f));
        Player.SetPlayerName(player);
    }

    /// <summary>No teleport and no coroutine running.</summary>
    public bool Settled => (!Player || !Player.IsTeleporting()) && UnityHost.RunningCoroutines == 0;

    public void Tick(float seconds) { for (float t = 0f; t < seconds; t += 0.05f) UnityHost.Tick(0.05f); }

    /// <summary>Runs a typed line through the terminal and returns what it printed.</summary>
    public List<string> Run(string line)
    {
        var said = new List<string>();
        var before = global::Console.Output;
        global::Console.Output = s => { said.Add(s); before?.Invoke(s); };
        try { global::Console.instance.TryRunCommand(line); }
        finally { global::Console.Output = before; }
        return said;
    }

    /// <summary>The map, the profile and the world, saved as on quitting.</summary>
    public void Save()
    {
        Minimap.instance.SaveMapData();
        Game.GetPlayerProfile().Save(Path.Combine(m_folder, "characters"));
        Net.Save(true, false, false);
    }

    public void Dispose()
    {
        foreach (var v in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)) UnityEngine.Object.Destroy(v.gameObject);
        if (EntranceRunner.Instance) EntranceRunner.Instance.StopAllCoroutines();
        Entrances.Running = false;
        UnityEngine.Object.Destroy(Main);
    }
}
