using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SymeNix
{
    /// <summary>The core realms: their fixed plan, the table built from it and the themed source search.</summary>
    public static class CoreRealms
    {
        public static bool IsCore(string id) { return Plan.Any(q => string.Equals(q.Id, id, StringComparison.OrdinalIgnoreCase)); }

        /// <summary>A core plan entry for a key, resolving its themed source on demand.</summary>
        public static RealmDef Make(string id)
        {
            foreach (var c in Plan)
            {
                if (string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    var src = c.Theme.Contains(Heightmap.Biome.Swamp) ? SwampSource((float)(c.Radius - 700.0))
                              : BestSource(c.Theme, 1400f);
                    Report += string.Format("{0} src ({1:0}, {2:0}) score {3:0.00}{4}; ",
                        c.Id, src.x, src.z, src.score, c.Theme.Contains(Heightmap.Biome.Swamp) ? " [" + LastSwampInfo + "]" : "");
                    return new RealmDef { Id = c.Id, Cx = c.Cx, Cz = c.Cz, Radius = c.Radius,
                        SrcX = src.x, SrcZ = src.z, Fade = 600, TestTerrain = true, Margin = RimMargin };
                }
            }

            foreach (var c in TestPlan)
            {
                if (string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    var t = FromCodeTable(c.Id);
                    return new RealmDef { Id = c.Id, Cx = c.Cx, Cz = c.Cz, Radius = c.Radius,
                        SrcX = t != null ? t.SrcX : 0, SrcZ = t != null ? t.SrcZ : 0, Fade = t != null ? t.Fade : 600,
                        TestTerrain = true, Margin = RimMargin };
                }
            }

            return null;
        }

        private static RealmDef FromCodeTable(string id)
        {
            return RealmTable.CodeTable().FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>A complete table: the core realms with themed sources; withTests adds the test realms.</summary>
        public static List<RealmDef> NewTable(bool withTests)
        {
            Report = "";
            var sw = Stopwatch.StartNew();
            var list = new List<RealmDef>();
            foreach (var c in Plan)
            {
                list.Add(Make(c.Id));
            }

            if (withTests)
            {
                foreach (var t in TestPlan)
                {
                    list.Add(Make(t.Id));
                }
            }

            Report += string.Format("({0} ms)", sw.ElapsedMilliseconds);
            return list;
        }

        /// <summary>The land spot whose neighbourhood (a disc of radius sampleR, sampled every sampleR/5)
        /// is made mostly of the given biomes, above water: the realm "hook" in that theme.</summary>
        public static (float x, float z, float score) BestSource(Heightmap.Biome[] theme, float sampleR)
        {
            VanillaTerrain.Scope++;
            try
            {
            var wg = WorldGenerator.instance;
            (float x, float z, float score) best = (0, 0, -1);
            float waterLevel = 31f;
            for (float x = -9500; x <= 9500; x += 400f)
            {
                for (float z = -9500; z <= 9500; z += 400f)
                {
                    if (x * x + z * z > 9700f * 9700f) continue;
                    int hits = 0, n = 0;
                    for (float i = -sampleR; i <= sampleR; i += sampleR / 5f)
                    {
                        for (float j = -sampleR; j <= sampleR; j += sampleR / 5f)
                        {
                            if (i * i + j * j > sampleR * sampleR) continue;
                            float wx = x + i, wz = z + j;
                            n++;
                            if (wx * wx + wz * wz > 10300f * 10300f) continue;
                            var b2 = wg.GetBiome(wx, wz, 0.020f, false);
                            if (theme.Contains(b2) && wg.GetHeight(wx, wz) > waterLevel) hits++;
                        }
                    }
                    var b = wg.GetBiome(x, z, 0.020f, false);
                    bool center = theme.Contains(b) && wg.GetHeight(x, z) > waterLevel + 1.5f;
                    float score = hits / (float)Math.Max(1, n) + (center ? 0.25f : 0f);
                    if (score > best.score) best = (x, z, score);
                }
            }

            return best;
            }
            finally
            {
                VanillaTerrain.Scope--;
            }
        }

        /// <summary>Swamp source: a swamp-centred spot whose 90-point spiral of the given radius stays
        /// inside the world and holds at least 15% swamp; scored by dry ground, non-ocean and swamp
        /// share. Falls back to the themed search when there is none.</summary>
        public static (float x, float z, float score) SwampSource(float rad)
        {
            VanillaTerrain.Scope++;
            try
            {
                var wg = WorldGenerator.instance;
                (float x, float z, float score) best = (0, 0, -1);
                double searchR = 10300f - rad;
                int areas = 0; float bestDry = 0f, bestIn = 0f, bestSw = 0f;
                for (float x = -9600; x <= 9600; x += 300f)
                {
                    for (float z = -9600; z <= 9600; z += 300f)
                    {
                        if (x * x + z * z > searchR * searchR
                            || wg.GetBiome(x, z, 0.020f, false) != Heightmap.Biome.Swamp) continue;
                        int dry = 0, nin = 0, ns = 0, n = 90;
                        for (int i = 0; i < n; i++)
                        {
                            double a = i * 2.39996, r = Math.Sqrt((i + 0.5) / n) * rad;
                            float px = (float)(x + r * Math.Cos(a)), pz = (float)(z + r * Math.Sin(a));
                            var b = wg.GetBiome(px, pz, 0.020f, false);
                            if (b != Heightmap.Biome.Ocean) nin++;
                            if (b == Heightmap.Biome.Swamp) ns++;
                            if (wg.GetHeight(px, pz) > 31f) dry++;
                        }
                        if (ns < n * 0.15f) continue;   // too little swamp nearby: not a realm spot
                        areas++;
                        var sc = dry / (float)n + 0.5f * nin / n + 0.5f * ns / n;
                        if (sc > best.score)
                        {
                            best = (x, z, sc); bestDry = dry / (float)n; bestIn = nin / (float)n; bestSw = ns / (float)n;
                        }
                    }
                }

                LastSwampInfo = string.Format("{0} swamp-centred candidates; best ({1:0}, {2:0}) dry {3:P0}, not-Ocean {4:P0}, swamp {5:P0}",
                    areas, best.x, best.z, bestDry, bestIn, bestSw);
                LastSwampDry = bestDry;
                if (best.score < 0f)
                {
                    LastSwampInfo += "; none: fallback to the themed search";
                    return BestSource(new[] { Heightmap.Biome.Swamp }, 1400f);
                }

                return best;
            }
            finally
            {
                VanillaTerrain.Scope--;
            }
        }

        /// <summary>Core realms: id, centre, radius and the biome theme their source is searched in.</summary>
        public static readonly (string Id, double Cx, double Cz, double Radius, Heightmap.Biome[] Theme)[] Plan = {
            ("Niflheim",   0,     14656, 2500, new[] { Heightmap.Biome.Mountain, Heightmap.Biome.DeepNorth }),
            ("Jotunheim",  7936,  12288, 2500, new[] { Heightmap.Biome.Mountain, Heightmap.Biome.Plains }),
            ("Svartalfheim",13312, 6080, 2500, new[] { Heightmap.Biome.Mistlands }),
            ("Muspelheim", 1536, -14592, 2500, new[] { Heightmap.Biome.AshLands }),
            ("Helheim",   -6592, -13120, 2500, new[] { Heightmap.Biome.Swamp }),
            ("Alfheim",  -13888,  4736,  2500, new[] { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest }),
        };

        /// <summary>Four extra test realms; their sources come from the code table.</summary>
        public static readonly (string Id, double Cx, double Cz, double Radius)[] TestPlan = {
            ("shard32",   13312, -832,  1200),
            ("testE",     7872, -11136, 1500),
            ("shard45",   -13184, -2112, 1200),
            ("testN",      -9088,  12736, 3500),
        };

        /// <summary>Diagnostic line from the last realm build.</summary>
        public static string Report = "";

        public static string LastSwampInfo = "";

        public static float LastSwampDry;

        public const double RimMargin = 805;

        public static ConfigEntry<bool> TestRealms;

        public static ConfigEntry<bool> AutoEntrances;

        public static void Bind(ConfigFile cfg)
        {
            TestRealms = cfg.Bind("Realms", "TestRealmsInNewWorlds", false,
                "New worlds also get the test realms (testN, testE, shard32, shard45). Existing worlds keep their realm table.");
            AutoEntrances = cfg.Bind("Realms", "AutoEntrances", false,
                "OFF by default (Robin 12-13, 0.0.4: no free portals): players build their realm portals and Sea Gates. " +
                "On = new worlds get a free realm portal + Sea Gate pair for every core realm (start area <-> realm centre), placed once by the server. " +
                "Admins can still place them with vgr_seed / vgr_create.");
            var migrated = cfg.Bind("Realms", "SettingsVersion", 0,
                new ConfigDescription("Internal: config migrations done (do not edit).", null, new ConfigurationManagerAttributes { Browsable = false }));
            if (migrated.Value < 4) { AutoEntrances.Value = false; migrated.Value = 4; }
        }
    }
}
