/*
 * Grows Yggdrasil shoots around a realm's coast band and tracks them by a marker value stored on
 * each placed object. Kinds reads the world generator's Mistlands vegetation once and caches the
 * shoot kinds with summed weights. PlaceShoots draws every choice from a hash of the realm id, so
 * the same realm, terrain and portals give the same candidate spots. It rejects wet, steep or
 * portal-adjacent spots and creates persistent objects tagged with RingHash. MostlyWater caches,
 * per realm, whether the band is mostly water and fills WetShare; that verdict sets both the
 * target count and whether spots may move inland. ClearRing finds tagged objects with the same
 * tests and destroys them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace SymeNix
{
    public static class RealmRoots
    {
        public static readonly string[] ShootNames =
            { "YggaShoot1", "YggaShoot2", "YggaShoot3", "YggaShoot_small1" };

        /// <summary>
        /// Key of the marker value: placed shoots store 1 under it, which lets IsRing tell them
        /// apart from other instances of the same prefabs.
        /// </summary>
        public static readonly int RingHash = "galrera_ring".GetStableHashCode();
        /// <summary>
        /// Filled by Kinds on the first call and never rebuilt, so later changes to the vegetation
        /// list are not seen.
        /// </summary>
        private static List<Kind> s_kinds;
        /// <summary>
        /// Shoot count that MinCount reports for realms whose coast band MostlyWater judges mostly
        /// water.
        /// </summary>
        public const int MinWater = 15;

        /// <summary>
        /// One shoot prefab with its size range, sink depth below the ground, tilt and relative
        /// pick weight; the field defaults apply to fallback kinds built from ShootNames.
        /// </summary>
        public class Kind
        {
            public string Name;
            public int Hash;
            public float ScaleMin = 0.8f, ScaleMax = 1.3f, Offset = -0.6f;
            public float RandTilt, GroundTilt, Weight;
        }

        /// <summary>
        /// Deterministic number in [0, 1) from a realm id and an index. The id's characters are
        /// hashed, i is mixed in and scrambled, and the low 24 bits are divided by 2^24, so the
        /// largest result is just below 1. Callers vary i to get separate values for each attribute
        /// of each spot.
        /// </summary>
        private static float Hash01(string id, int i)
        {
            uint h = 2166136261u;
            foreach (char ch in id) { h ^= ch; h *= 16777619u; }
            h ^= (uint)(i * -1640531535); h ^= h >> 13; h *= 1540483477u; h ^= h >> 15;
            return (float)(h & 0xFFFFFF) / 16777216f;
        }

        /// <summary>Prefab names that look like roots or Yggdrasil growth, sorted.</summary>
        public static List<string> RootPrefabs() => ZNetScene.instance.m_prefabs
            .Where(g => g && (g.name.IndexOf("root", StringComparison.OrdinalIgnoreCase) >= 0
                              || g.name.IndexOf("ygg", StringComparison.OrdinalIgnoreCase) >= 0))
            .Select(g => g.name).OrderBy(n => n).ToList();

        /// <summary>The Yggdrasil shoots the world generator grows in the Mistlands, with their weights and
        /// size ranges; falls back to the stock shoots when none are found.</summary>
        public static List<Kind> Kinds()
        {
            if (s_kinds != null) return s_kinds;
            var ks = new List<Kind>();
            foreach (var v in ZoneSystem.instance.m_vegetation)
            {
                // Only enabled Yggdrasil vegetation that may grow in the Mistlands.
                if (v == null || !v.m_enable || !v.m_prefab || (v.m_biome & Heightmap.Biome.Mistlands) == 0) continue;
                string nm = v.m_prefab.name;
                if (!nm.StartsWith("Ygg", StringComparison.OrdinalIgnoreCase)) continue;
                // Several vegetation entries can use the same prefab. They merge into one kind
                // whose size, offset and tilt come from the first entry found, while each entry
                // adds to the weight.
                var k = ks.FirstOrDefault(x => x.Name == nm);
                if (k == null) ks.Add(k = new Kind { Name = nm, Hash = nm.GetStableHashCode(),
                    ScaleMin = v.m_scaleMin, ScaleMax = v.m_scaleMax, Offset = v.m_groundOffset,
                    RandTilt = v.m_randTilt, GroundTilt = v.m_chanceToUseGroundTilt });
                // Each entry adds the mean of its min and max count, at least 0.1: an entry with
                // min 1 and max 3 adds 2.
                k.Weight += Math.Max(0.1f, (v.m_min + v.m_max) * 0.5f);
            }
            // Fallback when no matching entry exists: the ShootNames prefabs present in the scene,
            // with equal weight and the Kind defaults.
            if (ks.Count == 0) ks = ShootNames.Where(n => ZNetScene.instance.GetPrefab(n)).Select(n =>
                new Kind { Name = n, Hash = n.GetStableHashCode(), Weight = 1f }).ToList();
            return s_kinds = ks;
        }

        public static string KindsReport() => string.Join(", ", Kinds().Select(k =>
            $"{k.Name} w{k.Weight:0.0} scale {k.ScaleMin:0.00}-{k.ScaleMax:0.00} offset {k.Offset:0.00} tilt {k.RandTilt:0}/{k.GroundTilt:0.00}"));

        /// <summary>
        /// Sink depth for a prefab hash, with the same -0.6 as the Kind default when the hash is
        /// not a known kind.
        /// </summary>
        public static float OffsetOf(int hash) => Kinds().FirstOrDefault(k => k.Hash == hash)?.Offset ?? -0.6f;

        public static bool IsRing(ZDO z) => z.GetInt(RingHash, 0) == 1;
        public static HashSet<int> Hashes() => new HashSet<int>(Kinds().Select(k => k.Hash));

        /// <summary>The number of shoots this realm should hold: a fixed count for mostly-water realms,
        /// otherwise one per 90 m of the inner circumference.</summary>
        public static int MinCount(RealmDef r) => MostlyWater(r) ? MinWater : (int)(2 * Math.PI * (r.Radius - r.Fade) / 90.0);

        /// <summary>Destroys the placed shoots standing in this realm and returns how many went.</summary>
        public static int ClearRing(RealmDef r)
        {
            var hs = Hashes();
            int n = 0;
            // The realm test uses reference identity against Realms.At, so only objects standing
            // in this exact realm count; the matches are copied to a list before any destruction
            // begins.
            var zdos = WorldLink.AllZdos().Values.Where(z => hs.Contains(z.GetPrefab()) && IsRing(z)
                && ReferenceEquals(Realms.At(z.GetPosition().x, z.GetPosition().z), r)).ToList();
            foreach (var z in zdos)
            {
                // A loaded instance is destroyed through its network view after claiming
                // ownership; an unloaded one is destroyed as a stored object after this session is
                // made its owner.
                var zn = ZNetScene.instance.FindInstance(z);
                if (zn) { var zv = zn.GetComponent<ZNetView>(); zv.ClaimOwnership(); zv.Destroy(); }
                else { z.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(z); }
                n++;
            }
            return n;
        }

        /// <summary>The share of water samples in each realm's coast band, by realm id.</summary>
        public static readonly Dictionary<string, float> WetShare = new Dictionary<string, float>();

        /// <summary>
        /// Per-realm cache of MostlyWater's verdict; once set, the terrain is not sampled again for
        /// that id.
        /// </summary>
        private static readonly Dictionary<string, bool> s_wet = new Dictionary<string, bool>();

        public static bool MostlyWater(RealmDef r)
        {
            if (s_wet.TryGetValue(r.Id, out bool m)) return m;
            var gen = WorldGenerator.instance;
            int wet = 0, all = 0;
            // Rings every 85 m, from 980 m inside the inner edge to 40 m past it, each with 120
            // samples 3 degrees apart; this band is wider than the one PlaceShoots uses.
            for (double rr = r.Radius - r.Fade - 980; rr <= r.Radius - r.Fade + 40; rr += 85)
                for (int i = 0; i < 120; i++)
                {
                    double a = i * Math.PI / 60;
                    float x = (float)(r.Cx + rr * Math.Cos(a)), z = (float)(r.Cz + rr * Math.Sin(a));
                    all++;
                    // A sample counts as water when its height is below 31.5 or the generator
                    // calls it ocean; the same tests reject spots in PlaceShoots.
                    if (WorldLink.BlendHeight(x, z) < 31.5f || gen.GetBiome(x, z, 0.02f, false) == Heightmap.Biome.Ocean) wet++;
                }
            WetShare[r.Id] = all > 0 ? (float)wet / all : 0f;
            // Mostly water means strictly more than 85% wet: 900 wet of 1000 gives 0.9 and true,
            // while 850 of 1000 gives false.
            return s_wet[r.Id] = wet > all * 0.85;
        }

        /// <summary>Places Yggdrasil shoots on dry, level land in the realm's coast band, away from portals.
        /// Does nothing if shoots are already placed, unless forced.</summary>
        public static int PlaceShoots(RealmDef r, out string info, bool force = false)
        {
            var gen = WorldGenerator.instance;
            var kinds = Kinds();
            // Without any kind there is nothing to pick, and the weighted pick below would index
            // an empty list.
            if (kinds.Count == 0) { info = "no Yggdrasil prefabs"; return 0; }
            var hashes = Hashes();
            float weight = kinds.Sum(k => k.Weight);

            var zs = WorldLink.AllZdos().Values;
            int existing = zs.Count(z => hashes.Contains(z.GetPrefab()) && IsRing(z) && ReferenceEquals(Realms.At(z.GetPosition().x, z.GetPosition().z), r));
            // Tagged shoots already in the realm stop placement unless force is set; force does
            // not remove them, so new ones are added alongside.
            if (existing > 0 && !force) { info = $"already placed ({existing})"; return existing; }

            // Positions of portals and sea gates in this realm; new shoots keep clear of them.
            var rings = zs.Where(z => Game.instance.PortalPrefabHash.Contains(z.GetPrefab()) || z.GetPrefab() == SeaGateDims.PrefabHash)
                .Select(z => z.GetPosition()).Where(p => ReferenceEquals(Realms.At(p.x, p.z), r)).ToList();
            // The coast band: from 380 m inside the fade edge to 40 m beyond it.
            double range = r.Radius - r.Fade - 380, far = r.Radius - r.Fade + 40;
            bool wet = MostlyWater(r);
            double hop = wet ? 0 : 1200;    // on water, spots are not moved inland
            // Circumference at the band's middle radius, used only in the report.
            double ring = Math.PI * 2 * (range + far) / 2;
            int placed = 0, tries = 0, moved = 0, bad = 0;
            double angle = 0, worst = 0;
            int rounds = 0;
            // Walks once around the circle; the round cap bounds the loop when the gaps are tiny
            // against a very large radius.
            while (angle < Math.PI * 2 && rounds < 4000)
            {
                rounds++;
                // Arc gap of 45 to 155 m, turned into radians at the band's middle radius: with
                // range 2420 and far 2840 (mid 2630), a 100 m gap is about 0.038 rad.
                double gap = (45 + 110 * Hash01(r.Id, rounds)) / ((range + far) / 2);
                angle += gap;
                // One to three spots per step, since the hash stays below 1.
                int per = 1 + (int)(Hash01(r.Id, rounds + 7919) * 3);
                for (int j = 0; j < per; j++)
                {
                    tries++;
                    // Each attribute uses a different multiple or offset of rounds, so radius,
                    // angle, kind, yaw, tilt and scale draw separate hash values.
                    double rr = range + (far - range) * Hash01(r.Id, rounds * 31 + j);
                    // Angle jitter of up to 30% of the gap on either side of the step.
                    double ang = angle + (Hash01(r.Id, rounds * 17 + j) - 0.5) * gap * 0.6;
                    // Try the outer edge first; anything too close to water moves inward, not outward.
                    bool spot = false; float x = 0, z = 0, h = 0;
                    // With hop 0 the loop below runs once at the drawn radius; with 1200 it tries
                    // up to 61 radii 20 m apart, stopping early below 150 m from the centre.
                    double shift = 0;
                    do
                    {
                        double q = rr - shift;
                        if (q < 150) break;
                        x = (float)(r.Cx + q * Math.Cos(ang)); z = (float)(r.Cz + q * Math.Sin(ang));
                        h = WorldLink.BlendHeight(x, z);
                        // The height may differ by at most 2.2 from the points 3 m away in x and
                        // in z; the portal test compares squared distance with 400, which is 20 m
                        // squared.
                        if (h >= 31.5f && gen.GetBiome(x, z, 0.02f, false) != Heightmap.Biome.Ocean
                            && Mathf.Max(
                                Mathf.Abs(WorldLink.BlendHeight(x + 3, z) - h),
                                Mathf.Abs(WorldLink.BlendHeight(x, z + 3) - h)) <= 2.2f
                            // At least 20 m from any portal.
                            && !rings.Any(p => (p.x - x) * (p.x - x) + (p.z - z) * (p.z - z) < 400))
                        { spot = true; break; }
                        shift += 20;
                    } while (shift <= hop);
                    if (!spot) { bad++; continue; }
                    // Only moved spots count toward the inland report and its largest shift.
                    if (shift > 0) { moved++; worst = Math.Max(worst, shift); }

                    // Weighted pick — the realm grows most of what the generator grows, others rarely.
                    float w = Hash01(r.Id, rounds * 7 + j) * weight;
                    // The last kind is the default for when rounding leaves w at or above every
                    // weight.
                    var kind = kinds[kinds.Count - 1];
                    // Cumulative walk: with weights 3 and 1, w = 3.5 passes the first (3.5 >= 3),
                    // drops to 0.5 and picks the second.
                    foreach (var k in kinds) { if (w < k.Weight) { kind = k; break; } w -= k.Weight; }
                    // Random yaw, then, for tilting kinds, an x and a z tilt within plus or minus
                    // RandTilt degrees.
                    var rot = Quaternion.Euler(0, Hash01(r.Id, rounds * 13 + j) * 360, 0);
                    if (kind.RandTilt > 0)
                        rot *= Quaternion.Euler((Hash01(r.Id, rounds * 23 + j) - 0.5f) * 2 * kind.RandTilt, 0,
                                                 (Hash01(r.Id, rounds * 29 + j) - 0.5f) * 2 * kind.RandTilt);

                    // A negative offset sinks the base below the sampled ground height.
                    var pos = new Vector3(x, h + kind.Offset, z);
                    // Creates the stored object directly. It is made persistent, carries the
                    // marker that IsRing, ClearRing and the existing-count test look for, and gets
                    // a scale between ScaleMin and ScaleMax.
                    var nz = ZDOMan.instance.CreateNewZDO(pos, kind.Hash);
                    nz.Persistent = true;
                    nz.SetPrefab(kind.Hash);
                    nz.SetRotation(rot);
                    nz.Set(RingHash, 1);
                    nz.Set(ZDOVars.s_scaleScalarHash, Mathf.Lerp(kind.ScaleMin, kind.ScaleMax, Hash01(r.Id, rounds * 19 + j)));
                    placed++;
                }
            }

            // WetShare was filled by the MostlyWater call above; MinCount appears only in this
            // text and does not steer how many shoots are placed.
            info = $"{placed} placed (min {MinCount(r)}; coast {(WetShare.TryGetValue(r.Id, out float share) ? share : 0f):P0} wet{(wet ? ", mostly water: no inland move" : "")}) "
                 + $"on the {range:0}-{far:0} m coast band (~{ring / 1000:0.0} km); "
                 + $"{moved} moved inland from water (up to {worst:0} m), {bad} spots with no land; "
                 + $"mix {string.Join("/", kinds.Select(k => k.Name))}";
            return placed;
        }
    }
}
