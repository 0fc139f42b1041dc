/*
 * RealmDef describes one realm's area: a centre, a radius, and a margin that picks square or
 * circular bounds. Realms keeps the list All and answers point lookups with At. At first rejects
 * points inside a square around the origin known to hold no realm, then scans an array snapshot
 * made by Recalc; until Recalc runs the snapshot is empty and At finds nothing. RealmNames builds
 * the "realm - biome" labels, and a Harmony patch on Minimap.UpdateBiome uses them. Its prefix
 * forces a label refresh when the player's realm changes, and its postfix writes or removes the
 * realm name on the small and large biome labels.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SymeNix
{
    public sealed class RealmDef
    {
        public string Id;
        public double Cx;
        public double Cz;
        public double Radius;
        public double SrcX;
        public double SrcZ;
        public string Grid;
        public string LinkedFrom;
        public LinkGrid GridData;
        public bool Imported;
        public double Fade = 600;
        public bool TestTerrain = true;
        // Below zero: the realm is a square box of Radius + 1000; otherwise a circle of Radius + Margin.
        public double Margin = -1;
        public List<string> Keys = new List<string>();

        /// <summary>
        /// Half the side of the square bounds, or the circle radius when Margin is zero or more;
        /// testN's Radius 3500 with Margin -1 gives 4500.
        /// </summary>
        public double BoxHalf
        {
            get { return Margin < 0 ? Radius + 1000 : Radius + Margin; }
        }
        /// <summary>
        /// With the default Margin the test is a square. For testN at (0, 22528), the point (4000,
        /// 26528) is inside because both offsets are at most 4500, though it lies about 5657 from
        /// the centre.
        /// </summary>
        public bool InBox(double x, double z)
        {
            double dx = x - Cx;
            double dz = z - Cz;
            if (Margin < 0) return Math.Abs(dx) <= BoxHalf && Math.Abs(dz) <= BoxHalf;
            double r = Radius + Margin;
            return dx * dx + dz * dz <= r * r;
        }
        /// <summary>
        /// Straight-line distance from the centre, independent of Margin and the box shape.
        /// </summary>
        public double LocalDist(double x, double z)
        {
            double dx = x - Cx;
            double dz = z - Cz;
            return Math.Sqrt(dx * dx + dz * dz);
        }
        public override string ToString()
        {
            // testN prints as "testN @(0,22528) r 3500".
            return string.Format("{0} @({1:0},{2:0}) r {3:0}", Id, Cx, Cz, Radius);
        }
    }

    public static class Realms
    {
        /// <summary>
        /// Equals the centre offset of the N, S, E and W slots in DesignSlots.
        /// </summary>
        public const double SlotStep = 22528;
        /// <summary>
        /// SpacingCheck reports any gap smaller than this.
        /// </summary>
        public const double MinGap = 1610;
        /// <summary>
        /// Distance from the origin that SpacingCheck treats as the edge of Valheim.
        /// </summary>
        public const double ValheimEdge = 10500;
        /// <summary>
        /// While set, At returns null for every point; volatile so a write from another thread is
        /// seen at once.
        /// </summary>
        public static volatile bool CaptureMode;

        // The smallest gap between any realm and Valheim or another realm; pairs closer than MinGap
        // are listed in bad.
        public static double SpacingCheck(out List<string> bad, out string furthest)
        {
            bad = new List<string>();
            double min = double.MaxValue;
            var all = All;
            double far = 0;
            furthest = "";
            foreach (var r in all)
            {
                // Gaps use Radius, not the larger box: testE at distance 22528 with radius 1500
                // gives 22528 - 1500 - 10500 = 10528.
                double d = Math.Sqrt(r.Cx * r.Cx + r.Cz * r.Cz);
                double gap = d - r.Radius - ValheimEdge;
                min = Math.Min(min, gap);
                if (gap < MinGap) bad.Add(string.Format("Valheim-{0} {1:0} m", r.Id, gap));
                // furthest names the realm with the farthest centre; in the default list that is
                // shard45 at 45056.
                if (d > far)
                {
                    far = d;
                    furthest = string.Format("{0} centre {1:0} m from 0,0 (outer edge {2:0} m)", r.Id, d, d + r.Radius);
                }
            }
            for (int i = 0; i < all.Count; i++)
            {
                for (int j = i + 1; j < all.Count; j++)
                {
                    var a = all[i];
                    var b = all[j];
                    // Edge-to-edge gap of two circles of Radius: shard32 and testE are 9216 apart,
                    // so the gap is 9216 - 1200 - 1500 = 6516.
                    double gap = Math.Sqrt((a.Cx - b.Cx) * (a.Cx - b.Cx) + (a.Cz - b.Cz) * (a.Cz - b.Cz)) - a.Radius - b.Radius;
                    min = Math.Min(min, gap);
                    if (gap < MinGap) bad.Add(string.Format("{0}-{1} {2:0} m", a.Id, b.Id, gap));
                }
            }
            // With an empty All nothing is compared and the result is double.MaxValue.
            return min;
        }

        // Rebuilds the lookup snapshot and the square around the origin inside which no realm lies.
        public static void Recalc()
        {
            double near = double.MaxValue;
            // For a square realm this is the distance along its larger axis minus BoxHalf. For a
            // circle it is (distance - radius) divided by √2, so the whole square fits inside the
            // clear disc around the origin. testN gives 22528 - 4500 = 18028, the smallest in the
            // default list.
            foreach (var r in All)
                near = Math.Min(near, r.Margin < 0
                    ? Math.Max(Math.Abs(r.Cx), Math.Abs(r.Cz)) - r.BoxHalf
                    : (Math.Sqrt(r.Cx * r.Cx + r.Cz * r.Cz) - r.BoxHalf) / Math.Sqrt(2));
            // One metre inside the bound and never below zero, so 18028 becomes 18027.
            _near = Math.Max(0, near - 1);
            // At reads this copy, so changes to All take effect only after the next Recalc.
            _snap = All.ToArray();
        }

        public static RealmDef At(double x, double z)
        {
            if (CaptureMode) return null;
            // Fast path: points inside the clear square cannot be in any realm.
            if (Math.Abs(x) < _near && Math.Abs(z) < _near) return null;
            // Reads the field once so the loop uses one array even if Recalc replaces it
            // meanwhile; where areas overlap, the earliest realm in All wins.
            var snap = _snap;
            for (int i = 0; i < snap.Length; i++)
                if (snap[i].InBox(x, z)) return snap[i];
            return null;
        }

        public static RealmDef Find(string id)
        {
            // Case-insensitive match on Id; the first match wins, and null is returned if there is
            // none.
            foreach (var r in All)
                if (string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase)) return r;
            return null;
        }

        // Name, centre X, centre Z and size of the planned realm slots.
        public static readonly (string, double, double, double)[] DesignSlots =
        {
            ("N", 0, 22528, 9000),
            ("S", 0, -22528, 9000),
            ("E", 22528, 0, 9000),
            ("W", -22528, 0, 9000),
            ("NE", 22528, 22528, 10000),
            ("NW", -22528, 22528, 10000),
            ("SE", 22528, -22528, 10000),
            ("SW", -22528, -22528, 10000),
            ("M1", 11264, 28160, 4600),
            ("M2", -11264, 28160, 4600),
            ("M3", 11264, -28160, 4600),
            ("M4", -11264, -28160, 4600),
            ("M5", 28160, 11264, 4600),
            ("M6", 28160, -11264, 4600),
            ("M7", -28160, 11264, 4600),
            ("M8", -28160, -11264, 4600),
        };

        /// <summary>
        /// Order decides which realm At returns where areas overlap; Recalc has to run after any
        /// change for At to see it.
        /// </summary>
        public static readonly List<RealmDef> All = new List<RealmDef>
        {
            new RealmDef { Id = "testN", Cx = 0, Cz = 22528, Radius = 3500, SrcX = 0, SrcZ = 7200 },
            new RealmDef { Id = "shard32", Cx = 31744, Cz = 0, Radius = 1200, SrcX = 0, SrcZ = 0, Fade = 500 },
            new RealmDef { Id = "shard45", Cx = 45056, Cz = 0, Radius = 1200, SrcX = 0, SrcZ = 0, Fade = 500 },
            new RealmDef { Id = "testE", Cx = 22528, Cz = 0, Radius = 1500, SrcX = 0, SrcZ = 8600, Fade = 500 },
        };

        /// <summary>
        /// Holds only until Recalc; while the snapshot is empty At finds nothing anyway.
        /// </summary>
        static double _near = 15000;
        static RealmDef[] _snap = new RealmDef[0];
    }

    public static class RealmNames
    {
        public static bool SuppressBanner;
        /// <summary>
        /// When false the minimap patch leaves the labels untouched.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// Labels the patch left on the small and large biome texts after its last run.
        /// </summary>
        public static string LastSmall = "";
        public static string LastLarge = "";
        public static string LastBanner = "";

        public static string Name(RealmDef r)
        {
            return r.Id;
        }

        // The realm name in front of the biome name, the way the map labels show it.
        public static string Label(RealmDef r, string biomeText)
        {
            // Localizes first, so the prefix check and the label work on real text, not a token.
            string biome = biomeText ?? "";
            if (Localization.instance != null) biome = Localization.instance.Localize(biome);
            string name = Name(r);
            // A text already starting with the realm name is returned as is, so repeated calls do
            // not stack prefixes: "Meadows" becomes "testN - Meadows" once and stays so.
            if (biome.StartsWith(name, StringComparison.Ordinal)) return biome;
            // An empty biome gives the bare realm name.
            return string.IsNullOrEmpty(biome) ? name : name + " - " + biome;
        }

        public static RealmDef At(Vector3 p)
        {
            return Realms.At(p.x, p.z);
        }
    }

    [HarmonyPatch(typeof(Minimap), "UpdateBiome")]
    internal static class P_MinimapBiomeLabel
    {
        /// <summary>
        /// Realm the player stood in on the last call; _init makes the first call refresh too.
        /// </summary>
        private static RealmDef _last;
        private static bool _init;
        /// <summary>
        /// Ref accessor to Minimap's private m_biome field.
        /// </summary>
        static readonly AccessTools.FieldRef<Minimap, BiomeSector> Biome = AccessTools.FieldRefAccess<Minimap, BiomeSector>("m_biome");
        static readonly MethodInfo ScreenToWorldPoint = AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint");

        // Clearing the cached biome when the player's realm changes makes UpdateBiome refresh the labels.
        static void Prefix(Minimap __instance, Player player)
        {
            if (!RealmNames.Enabled || !player) return;
            var realm = RealmNames.At(player.transform.position);
            if (!_init || realm != _last)
            {
                _init = true;
                _last = realm;
                Biome(__instance) = null;
            }
        }

        static void Postfix(Minimap __instance, Player player)
        {
            if (!RealmNames.Enabled || !player) return;
            var realm = RealmNames.At(player.transform.position);
            if (realm == null)
            {
                // Outside every realm: on the large map, name the realm under the pointer, and take a
                // realm name left on the labels back off.
                if (__instance.m_mode == Minimap.MapMode.Large && MapContext.Current == null)
                {
                    // Runs only with the large map open and no MapContext.Current. The pointer is
                    // turned into a world point, or the screen centre without mouse or touch
                    // input.
                    Vector3 screen = ZInput.IsMouseActive() || ZInput.IsTouchPressedDown()
                        ? ZInput.pointerPosition
                        : new Vector3(Screen.width / 2, Screen.height / 2);
                    var world = (Vector3)ScreenToWorldPoint.Invoke(__instance, new object[] { screen });
                    var hovered = Realms.At(world.x, world.z);
                    // The realm under the pointer replaces the large label only while the pointer
                    // is over one.
                    if (hovered != null) __instance.m_biomeNameLarge.text = RealmNames.Name(hovered);
                }
                var data = player.GetCurrentBiomeData();
                string small = __instance.m_biomeNameSmall.text ?? "";
                // Any small label equal to a realm name, or starting with one plus " - ", is reset
                // to the plain biome name, or to empty text without biome data.
                foreach (var r in Realms.All)
                {
                    if (small == RealmNames.Name(r) || small.StartsWith(RealmNames.Name(r) + " - ", StringComparison.Ordinal))
                    {
                        string plain = data != null ? data.GetName(false) : "";
                        __instance.m_biomeNameSmall.text = plain;
                        // The large label follows the small one unless the large map is open,
                        // where it shows the pointer's realm.
                        if (__instance.m_mode != Minimap.MapMode.Large) __instance.m_biomeNameLarge.text = plain;
                        break;
                    }
                }
                RealmNames.LastSmall = __instance.m_biomeNameSmall.text;
                RealmNames.LastLarge = __instance.m_biomeNameLarge.text;
                return;
            }
            // On the large map inside a realm, a nonempty large label gains the realm prefix;
            // Label leaves an already prefixed one alone.
            if (__instance.m_mode == Minimap.MapMode.Large && !string.IsNullOrEmpty(__instance.m_biomeNameLarge.text))
                __instance.m_biomeNameLarge.text = RealmNames.Label(realm, __instance.m_biomeNameLarge.text);
            var biome = player.GetCurrentBiomeData();
            // Prefers the current biome's plain name; without biome data it relabels the existing
            // small text, which Label does not prefix twice.
            string label = RealmNames.Label(realm, biome != null ? biome.GetName(false) : __instance.m_biomeNameSmall.text);
            // Writes only on change, so an unchanged label is not reassigned on each call.
            if (__instance.m_biomeNameSmall.text != label)
            {
                __instance.m_biomeNameSmall.text = label;
                if (__instance.m_mode != Minimap.MapMode.Large) __instance.m_biomeNameLarge.text = label;
            }
            RealmNames.LastSmall = __instance.m_biomeNameSmall.text;
            RealmNames.LastLarge = __instance.m_biomeNameLarge.text;
        }
    }
}
