/*
 * Reads config into static feature flags, patches every Harmony patch class in the assembly one
 * class at a time, and then creates the command and runtime managers. The console commands turn a
 * realm id and local offsets into world positions and report the realm, zone, sector and chunk at
 * a point. Once Game.Start has run, the realm portal hashes join the game's portal set and the
 * routed RPCs are registered. Diag uses those RPCs so a client can ask the server to save and send
 * back sector and chunk-file statistics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SymeNix;

[BepInPlugin(Guid, "SymeNix", Version)]
public class RealmsPlugin : BaseUnityPlugin
{
    public const string Guid = "com.melsatix.symenix";
    public const string Version = "0.0.5";

    public static BepInEx.Logging.ManualLogSource Log;
    public static bool TestTerrainOn = true;
    public static int WindPatchSites = -1;
    private static ConfigEntry<bool> _testTerrain;

    private void Awake()
    {
        Log = Logger;
        _testTerrain = Config.Bind("P0", "TestTerrain", true,
            "P0 spike: copy vanilla generator output into the test realms (testN, shard32, shard45). Off = realms are open sea.");
        // The flag is copied from the entry once here; later edits to the entry do not reach
        // TestTerrainOn through this code.
        TestTerrainOn = _testTerrain.Value;
        RealmRecipes.Bind(Config);
        CoreRealms.Bind(Config);
        BossGate.Bind(Config);
        // The drafts (cross-world portal rule, realm minimap/map) default off.
        ConfigEntry<bool> drafts = Config.Bind("P2", "Drafts", false,
            "P2 DRAFT: cross-world portal rule (unfound realm refuses portals) + realm maps. Keep OFF: vanilla portals work to every realm (12-12 firm rule).");
        ConfigEntry<bool> realmMaps = Config.Bind("P2", "RealmMaps", true,
            "Minimap + large map per realm: in a realm the map shows that realm (own explored data and pins); back in Valheim it shows Valheim. Independent of Drafts.");
        ConfigEntry<bool> realmNames = Config.Bind("P2", "RealmNames", true,
            "Inside a realm the biome label (minimap, large map, biome banner) reads '<realm> - <biome>'. Valheim keeps the vanilla names.");
        // P2 is on when Drafts is true or the VGR_P2 environment variable is exactly "1". The
        // portal rule follows P2 alone, while map context turns on with either P2 or RealmMaps.
        bool p2 = drafts.Value || Environment.GetEnvironmentVariable("VGR_P2") == "1";
        PortalRules.Enabled = p2;
        MapContext.Enabled = p2 || realmMaps.Value;
        RealmNames.Enabled = realmNames.Value;
        Realms.Recalc();
        Harmony harmony = new Harmony(Guid);
        int bad = 0;
        // Each type carrying a HarmonyPatch attribute is patched inside its own try/catch. A class
        // whose target cannot be patched is logged and counted in bad, and the remaining classes
        // still apply.
        foreach (Type t in AccessTools.GetTypesFromAssembly(typeof(RealmsPlugin).Assembly))
        {
            if (t.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
            try { harmony.CreateClassProcessor(t).Patch(); }
            catch (Exception e) { bad++; Log.LogError($"VGR patch {t.Name} failed: {e.Message}"); }
        }
        if (bad > 0) Log.LogError($"VGR {bad} patch class(es) failed");
        // This counts distinct patched methods, not patch classes, so the two totals can differ.
        int patched = harmony.GetPatchedMethods().Count();
        Log.LogInfo($"VGR SymeNix {Version} (P1 test build): {patched} methods patched; far grid +-49152 m, sector array {Hybrid.SectorCount:N0}; realms: {string.Join(", ", Realms.All.Select(r => r.ToString()).ToArray())}; test terrain {TestTerrainOn}; realm maps {MapContext.Enabled}, realm names {RealmNames.Enabled}, portal rule {PortalRules.Enabled}");
        Commands.Register();
        SeaGateManager.Create();
        EntranceRunner.Create();
        LoadingScreens.Create(Path.GetDirectoryName(Info.Location));
    }
}

// ------------------------------------------------------------------ console commands
public static class Commands
{
    public static void Register()
    {
        Add("vgr_tp", "vgr_tp <realm id> [local x] [local z] - teleport into a test realm (P0 spike)", a => Tp(a));
        Add("vgr_home", "vgr_home - teleport back to Valheim's centre (P0 spike)", a => Home());
        Add("vgr_info", "vgr_info - realm, local position, sector index and save chunk here (P0 spike)", a => Info(a));
        Add("vgr_gate", "vgr_gate - boss gate state: which realms are open in this world", a => Say(BossGate.Status()));
        Add("vgr_list", "vgr_list - list the realms in this world's table", a => { foreach (RealmDef r in Realms.All) Say(r.ToString()); });
        Add("vgr_seed", "vgr_seed - (admin) add the missing core realms to the table and place their missing entrances (portal + Sea Gate pairs)",
            a => Entrances.Command("vgr_seed"));
        Add("vgr_create", "vgr_create <realm> - (admin) add one realm to the table and place its entrances if missing",
            a => Entrances.Command("vgr_create " + (a.Length > 1 ? a[1] : "")));
    }

    /// <summary>
    /// Builds a console command by reflection. It picks the first constructor whose first three
    /// parameters are (string, string, ConsoleEvent). Errors during this setup are logged as
    /// warnings, and then the command is skipped.
    /// </summary>
    private static void Add(string name, string help, Action<Terminal.ConsoleEventArgs> act)
    {
        try
        {
            // Wraps the handler so that a thrown exception, such as float.Parse failing on a bad
            // vgr_tp argument, is printed as "error: ..." instead of escaping into the console.
            Terminal.ConsoleEvent ev = args =>
            {
                try { act(args); }
                catch (Exception e) { Say("error: " + e.Message); }
            };
            ConstructorInfo ctor = null;
            foreach (ConstructorInfo c in typeof(Terminal.ConsoleCommand).GetConstructors())
            {
                ParameterInfo[] p0 = c.GetParameters();
                if (p0.Length >= 3 && p0[0].ParameterType == typeof(string) && p0[1].ParameterType == typeof(string)
                    && p0[2].ParameterType == typeof(Terminal.ConsoleEvent)) { ctor = c; break; }
            }
            // If no constructor has that shape, the command is not added and only a warning is
            // logged.
            if (ctor == null) { RealmsPlugin.Log.LogWarning("VGR: no ConsoleCommand constructor for " + name); return; }
            ParameterInfo[] ps = ctor.GetParameters();
            object[] args = new object[ps.Length];
            args[0] = name; args[1] = help; args[2] = ev;
            // Parameters past the third are filled by name or default. One named isCheat gets
            // true, one with a default gets that default, and any other gets null.
            for (int i = 3; i < ps.Length; i++) args[i] = ps[i].Name == "isCheat" ? true : (ps[i].HasDefaultValue ? ps[i].DefaultValue : null);
            // The constructed object is not stored; its return value is discarded.
            ctor.Invoke(args);
        }
        catch (Exception e) { RealmsPlugin.Log.LogWarning("VGR: command " + name + " not added: " + e.Message); }
    }

    private static void Say(string s)
    {
        RealmsPlugin.Log.LogInfo("VGR " + s);
        // Every message goes to the log, and it is echoed to the in-game console only when a
        // console instance exists.
        if (Console.instance) Console.instance.Print(s);
    }

    /// <summary>
    /// The world point is the realm centre plus the local offset. The terrain height comes from
    /// WorldGenerator, with 30 used when there is none, and Y is max(height, 30) + 2. Example:
    /// centre (10000, -5000), local (100, 0) and ground height 12 give (10100, 32, -5000).
    /// </summary>
    public static Vector3 RealmPoint(RealmDef r, float lx, float lz)
    {
        float wx = (float)(r.Cx + lx), wz = (float)(r.Cz + lz);
        float h = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(wx, wz) : 30f;
        return new Vector3(wx, Mathf.Max(h, 30f) + 2f, wz);
    }

    private static void Tp(Terminal.ConsoleEventArgs a)
    {
        Player p = Player.m_localPlayer;
        if (!p) return;
        if (a.Length < 2) { Say("usage: vgr_tp <realm id> [local x] [local z]"); return; }
        RealmDef r = Realms.Find(a[1]);
        if (r == null) { Say("unknown realm " + a[1]); return; }
        // Parsing uses the invariant culture, so "12.5" reads the same in every locale. Omitted
        // coordinates default to 0, which is the realm centre.
        float lx = a.Length > 2 ? float.Parse(a[2], System.Globalization.CultureInfo.InvariantCulture) : 0f;
        float lz = a.Length > 3 ? float.Parse(a[3], System.Globalization.CultureInfo.InvariantCulture) : 0f;
        Vector3 pos = RealmPoint(r, lx, lz);
        p.TeleportTo(pos, p.transform.rotation, true);
        Say($"teleporting to {r.Id} local ({lx:0}, {lz:0}) = world {pos:F0}");
    }

    private static void Home()
    {
        Player p = Player.m_localPlayer;
        if (!p) return;
        // This uses the same height rule as RealmPoint, applied at the world origin.
        float h = WorldGenerator.instance.GetHeight(0f, 0f);
        p.TeleportTo(new Vector3(0f, Mathf.Max(h, 30f) + 2f, 0f), p.transform.rotation, true);
        Say("teleporting home (Valheim 0,0)");
    }

    private static void Info(Terminal.ConsoleEventArgs a)
    {
        Player p = Player.m_localPlayer;
        if (!p) return;
        Say(InfoAt(p.transform.position));
    }

    /// <summary>
    /// Outside every realm the label reads "Valheim / void". The sector is labelled far when
    /// Hybrid.IsFar says so, overflow when its index is 0, and vanilla otherwise.
    /// </summary>
    public static string InfoAt(Vector3 pos)
    {
        RealmDef r = Realms.At(pos.x, pos.z);
        Vector2s zone = ZoneSystem.GetZone(pos);
        ZoneSystem.SectorIndex si = ZoneSystem.GetSectorIndex(pos);
        ZoneSystem.ChunkIndex ci = ZoneSystem.GetZonesChunk(si);
        string realm = r == null ? "Valheim / void" :
            $"{r.Id} local ({pos.x - r.Cx:0}, {pos.z - r.Cz:0}) d {r.LocalDist(pos.x, pos.z):0}/{r.Radius:0}";
        // The chunk index is shown split into its low 8 bits as x and the bits above them as y.
        // Example: 0x0305 prints as x5 y3.
        return $"{realm}; zone ({zone.x},{zone.y}) sector {si.Sector} ({(Hybrid.IsFar(si.Sector) ? "far" : si.Sector == 0 ? "overflow" : "vanilla")}) chunk x{ci.Chunk & 255} y{ci.Chunk >> 8}";
    }
}

// RPC registration once the world RPC exists (Game.Start), not at plugin load. The realm
// portal pieces join the game's portal prefabs here, so they are paired and saved as portals.
[HarmonyPatch(typeof(Game), "Start")]
internal static class P_GameStart
{
    private static void Postfix()
    {
        // Adds a portal hash for each core realm plus the new-world id.
        foreach (string realm in RealmRecipes.CoreRealms.Concat(new[] { RealmRecipes.NewWorldId }))
            Game.instance.PortalPrefabHash.Add(Entrances.PortalHash(realm));
        // The registrations run in order inside one try block. If one throws, the ones after it
        // are skipped and a single warning is logged.
        try {
            ZRoutedRpc.instance.Register<string>("VGR_Diag", Diag.OnDiag);
            ZRoutedRpc.instance.Register<string>("VGR_DiagReply", Diag.OnReply);
            ZRoutedRpc.instance.Register<string>("VGR_Table", RealmTable.OnTable);
            ZRoutedRpc.instance.m_onNewPeer += RealmTable.OnNewPeer;
            ZRoutedRpc.instance.Register<string>("VGR_Gate", BossGate.OnGate);
            ZRoutedRpc.instance.m_onNewPeer += BossGate.OnNewPeer;
            ZRoutedRpc.instance.Register<string>("VGR_Admin", Entrances.OnAdmin);
            ZRoutedRpc.instance.Register<string>("VGR_AdminReply", Entrances.OnAdminReply);
        } catch (Exception e) { RealmsPlugin.Log.LogWarning("VGR rpc register: " + e.Message); }
    }
}

// Diagnostics over RPC: the server saves on request ("save") and replies with a stats
// line. OnDiag logs on the server too.
public static class Diag
{
    public static readonly List<string> Replies = new List<string>();

    /// <summary>
    /// Only a server answers this request, because OnDiag returns at once on any other peer.
    /// </summary>
    public static void Ask(string what) => ZRoutedRpc.instance.InvokeRoutedRPC("VGR_Diag", what);

    public static void OnReply(long sender, string text)
    {
        // Additions to Replies are made under a lock on the list itself.
        lock (Replies) Replies.Add(text);
        RealmsPlugin.Log.LogInfo("VGR DIAG reply: " + text);
    }

    public static void OnDiag(long sender, string what)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        string reply;
        try
        {
            // "save" forces a world save before gathering stats, and any other text only reports.
            // An exception becomes an "error ..." reply, which is still sent back.
            if (what == "save") { ZNet.instance.Save(true, false, false); reply = "save: " + Stats(); }
            else reply = "report: " + Stats();
        }
        catch (Exception e) { reply = "error " + e.Message; }
        RealmsPlugin.Log.LogInfo("VGR DIAG server (" + (ZNet.instance.IsDedicated() ? "dedicated" : "host") + ") " + what + " -> " + reply);
        // The reply is routed only to the peer that asked.
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, "VGR_DiagReply", reply);
    }

    private static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]>
        Sectors = AccessTools.FieldRefAccess<ZDOMan, List<ZDO>[]>("m_objectsBySector");

    /// <summary>
    /// A far sector is any non-empty slot from Hybrid.VanillaSectors upward, and slot 0 is counted
    /// as overflow. A ZDO counts as tagged when its int "vgr_t" is 0 or more; the default of -1
    /// marks it as absent.
    /// </summary>
    public static string Stats()
    {
        ZDOMan zm = ZDOMan.instance;
        List<ZDO>[] s = Sectors(zm);
        int far = 0, farZ = 0, overflow = s[0]?.Count ?? 0, tagged = 0;
        for (int i = Hybrid.VanillaSectors; i < s.Length; i++)
        {
            List<ZDO> l = s[i]; if (l == null || l.Count == 0) continue;
            far++; farZ += l.Count;
            foreach (ZDO z in l) if (z.GetInt("vgr_t", -1) >= 0) tagged++;
        }
        string files = "";
        try
        {
            World w = ZNet.World;
            string dir = w == null ? null : w.GetSaveDirectory(w.m_fileSource);
            // Lists the *.chunk files in the world's save directory, or none when there is no
            // world or directory. It then reports the far files' total size in KB and the first 12
            // of their names.
            FileInfo[] all = dir != null && Directory.Exists(dir) ? new DirectoryInfo(dir).GetFiles("*.chunk") : new FileInfo[0];
            List<FileInfo> farFiles = all.Where(f => IsFarChunkFile(f.Name)).ToList();
            files = $"; chunk files {all.Length} (far {farFiles.Count}, {farFiles.Sum(f => f.Length) / 1024.0:0.0} KB: {string.Join(" ", farFiles.Select(f => f.Name).Take(12).ToArray())})";
        }
        catch (Exception e) { files = "; files ? " + e.Message; }
        return $"sector array {s.Length:N0}{(s.Length > Hybrid.VanillaSectors ? " (far part allocated)" : " (vanilla size)")}; realm table {RealmTable.Source} hash {RealmTable.LastHash}; ZDOs {zm.NrOfObjects()}, far sectors used {far} holding {farZ} ZDOs ({tagged} tagged vgr_t), overflow sector 0 holds {overflow}{files}";
    }

    // far chunk files have a hex second field >= 64
    public static bool IsFarChunkFile(string name)
    {
        // Example: "a_40_b.chunk" reads 0x40 = 64 and is far, while "a_3F_b.chunk" reads 63 and is
        // not. Names with fewer than three fields, or a second field that is not hex, return
        // false.
        try { string[] p = name.Split('_'); return p.Length >= 3 && Convert.ToInt32(p[1], 16) >= 64; } catch { return false; }
    }
}
