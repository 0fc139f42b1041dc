using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using SymeNixHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SymeNix.Tests;

/// <summary>The plug-in loaded once, as the host example loads it, and worlds in fresh folders.</summary>
static class Harness
{
    public static readonly List<string> Log = new();

    static Harness()
    {
        ManualLogSource.Quiet = true;
        ManualLogSource.Logged += (level, source, text) => { lock (Log) Log.Add(level + " " + text); };
        global::Console.Output = null;
        // Art and lore beside the plug-in, as a user installs them before the game starts.
        string dir = Path.GetDirectoryName(typeof(RealmsPlugin).Assembly.Location);
        Directory.CreateDirectory(Path.Combine(dir, "loading"));
        File.WriteAllBytes(Path.Combine(dir, "loading", "realm_loading_testn.png"), Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAMAAAABCAIAAACUgoPjAAAAD0lEQVR4nGM4IQcEJ4AQAA9GAw1gqsBUAAAAAElFTkSuQmCC"));
        File.WriteAllText(Path.Combine(dir, "loading_lore.csv"), "realm_id|kind|text\ntestn|lore|Roots | and rain\n");
        HostWorld.LoadPlugin(Folder("config"));
    }

    public static string Folder(string name)
    {
        string d = Path.Combine(Path.GetTempPath(), "symenix-tests", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(d);
        return d;
    }

    public static HostWorld World(string folder, string name = "w") => new HostWorld(name, folder);

    /// <summary>Ticks game time until the condition holds.</summary>
    public static bool Until(Func<bool> done, float seconds = 300f)
    {
        for (float t = 0f; t < seconds; t += 0.05f) { if (done()) return true; UnityEngine.UnityHost.Tick(0.05f); }
        return done();
    }

    /// <summary>A table file without the seeded mark: the world keeps the built-in realms, the far ones among them.</summary>
    public static void PlainTable(string folder, string name = "w")
    {
        Directory.CreateDirectory(Path.Combine(folder, name));
        File.WriteAllText(Path.Combine(folder, name, RealmTable.FileName), "{\n  \"format\": 1,\n  \"realms\": [\n  ]\n}\n");
    }
}
