// Host example: does BepInEx's part (creates the plug-in and runs its Awake), starts a world on the
// game stand-in as the server or as a client of a server on this machine, spawns the local player,
// ticks the MonoBehaviours and runs each line typed on standard input through the game's terminal.
// On end of input it lets running work finish, then saves the world.
//
//   SymeNixHost <world> <save folder> [server <port> | client <port> [player name]]
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;

namespace SymeNixHost;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 2) { System.Console.Error.WriteLine("usage: SymeNixHost <world> <save folder> [server <port> | client <port> [player name]]"); return 2; }
        string folder = Path.GetFullPath(args[1]);
        string mode = args.Length > 2 ? args[2] : "local";
        int port = args.Length > 3 ? int.Parse(args[3]) : -1;
        HostWorld.LoadPlugin(Path.Combine(folder, "config"));
        var world = new HostWorld(args[0], folder, mode, port, args.Length > 4 ? args[4] : "player");
        if (mode == "server") System.Console.WriteLine($"server listening on port {world.Net.GetListenPort()}");

        var lines = new BlockingCollection<string>();
        new Thread(() => { string l; while ((l = System.Console.In.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
        // A line is taken once the game has settled (or after two minutes of game time); after the
        // last line the same holds before the save. Frames run in real time, as in the game: each
        // lasts at least 20 ms and advances the clock by the time it really took.
        int idle = 0;
        float since = 0f;
        var clock = Stopwatch.StartNew();
        double last = 0.0;
        while (true)
        {
            if ((world.Settled || since > 120f) && lines.TryTake(out var line))
            {
                if (line.Trim() != "") global::Console.instance.TryRunCommand(line.Trim());
                since = 0f; idle = 0;
            }
            double rest = last + 0.02 - clock.Elapsed.TotalSeconds;
            if (rest > 0.0) Thread.Sleep(TimeSpan.FromSeconds(rest));
            double now = clock.Elapsed.TotalSeconds;
            UnityHost.Tick((float)(now - last));
            since += (float)(now - last);
            last = now;
            if (!lines.IsCompleted || lines.Count > 0) continue;
            idle = world.Settled ? idle + 1 : 0;
            if (idle > 100 || since > 600f) break;
        }
        world.Save();
        world.Dispose();
        return 0;
    }
}
