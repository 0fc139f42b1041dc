/*
 * Captures a vanilla world's ground heights, biome colour masks and biome samples on a grid around
 * a settlement, and packs them with the persistent objects inside a crop circle, their typed
 * fields and connections, container item counts, generated zones and global keys. FindBaseCentre
 * picks the centre, Export snaps it and builds the LinkPackage, and SavePackageFile and
 * LoadPackageFile move it through a stream. Apply recreates everything in a realm at the same
 * offsets from the realm centre, and CheckChests then compares container contents against the
 * counts recorded at export. All steps read the game's live ZDOMan and ZoneSystem tables through
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace SymeNix
{
    // World link: a vanilla world's terrain around a settlement, its objects, container
    // contents, generated zones and global keys, carried into a realm at their positions
    // relative to the captured centre. Imported portal tags that already exist in the host
    // world are prefixed with the source world's name.
    //
    // Better Continents worlds are refused: their terrain is not what the vanilla generator
    // returns, so importing one would be silently lossy.
    public static class WorldLink
    {
        /// <summary>
        /// Stable hashes computed once at type load; they are compared with prefab ids and with the
        /// keys of a ZDO's typed field lists.
        /// </summary>
        private static readonly int PlayerHash = StringExtensionMethods.GetStableHashCode("Player");
        private static readonly int ItemsHash = StringExtensionMethods.GetStableHashCode("items");
        private static readonly int TagHash = StringExtensionMethods.GetStableHashCode("tag");
        private static readonly int CreatorHash = StringExtensionMethods.GetStableHashCode("creator");

        // Vector fields holding world positions; they are moved along with the object on import.
        private static readonly HashSet<int> WorldPosVec = new HashSet<int>
        {
            StringExtensionMethods.GetStableHashCode("spawnpoint"),
            StringExtensionMethods.GetStableHashCode("patrolPoint")
        };

        /// <summary>
        /// N = 2 * 1568 + 1 = 3137 vertices, which is 49 zones of 64 m per side. DefaultCrop leaves
        /// 418 m of captured terrain beyond the edge of the object crop circle.
        /// </summary>
        public const int GridHalf = 1568;    // the grid is 3137 vertices wide around the captured centre
        public const double DefaultCrop = 1150.0;

        // Better Continents worlds carry biomes vanilla cannot express, so
        // importing one is lossy and refused.
        public const string BcRefusal = "Better Continents worlds aren't supported yet";

        /// <summary>
        /// Returns the manager's live dictionary, not a snapshot, so callers must finish
        /// enumerating it before creating ZDOs.
        /// </summary>
        public static Dictionary<ZDOID, ZDO> AllZdos()
        {
            return (Dictionary<ZDOID, ZDO>)AccessTools.Field(typeof(ZDOMan), "m_objectsByID").GetValue(ZDOMan.instance);
        }
        /// <summary>
        /// The live set of generated zones; Apply adds to it directly.
        /// </summary>
        private static HashSet<Vector2s> GeneratedZones()
        {
            return (HashSet<Vector2s>)AccessTools.Field(typeof(ZoneSystem), "m_generatedZones").GetValue(ZoneSystem.instance);
        }

        /// <summary>
        /// Math.Round rounds halves to even: 100 / 64 = 1.5625 gives 128, 96 / 64 = 1.5 gives 128,
        /// and 32 / 64 = 0.5 gives 0.
        /// </summary>
        private static double Snap64(double v)
        {
            return Math.Round(v / 64.0) * 64.0;    // nearest grid vertex, so the captured centre is a corner by construction
        }

        /// <summary>
        /// A hash with no prefab yields a null GameObject, which Unity's bool conversion turns into
        /// false.
        /// </summary>
        public static bool IsPiece(int prefab)
        {
            GameObject p = ZNetScene.instance.GetPrefab(prefab);
            return p && p.GetComponent<Piece>();
        }

        // ---- source settlement -------------------------------------------------

        public static Vector3 FindBaseCentre(out int pieces, out string how)
        {
            // Counts qualifying pieces per 128 m cell. The list collects their positions for the
            // centroid step.
            Dictionary<long, int> bins = new Dictionary<long, int>();
            List<Vector3> piecePositions = new List<Vector3>();
            foreach (ZDO z in AllZdos().Values)
            {
                Vector3 pos = z.GetPosition();
                // Skips objects above 1000 m, objects with no creator recorded (0) and anything
                // that is not a building piece.
                if (pos.y > 1000.0f || z.GetLong(CreatorHash, 0L) == 0L || !IsPiece(z.GetPrefab()))
                {
                    continue;
                }
                piecePositions.Add(pos);
                // The key packs the x cell into the high 32 bits and the z cell into the low 32
                // bits. The uint cast stops a negative z from sign-extending into the x half: x =
                // 300, z = -10 gives cells (2, -1) and key (2 << 32) ^ 0xFFFFFFFF.
                long key = ((long)Math.Floor(pos.x / 128.0) << 32) ^ (uint)(int)Math.Floor(pos.z / 128.0);
                int c;
                bins.TryGetValue(key, out c);
                bins[key] = c + 1;
            }
            pieces = piecePositions.Count;
            // With no pieces the start temple location is used, falling back to the world origin
            // if none is found.
            if (piecePositions.Count == 0)
            {
                how = "no player pieces: start temple";
                ZoneSystem.LocationInstance loc;
                if (ZoneSystem.instance.FindClosestLocation("StartTemple", Vector3.zero, out loc))
                {
                    return loc.m_position;
                }
                return Vector3.zero;
            }
            KeyValuePair<long, int> best = bins.OrderByDescending(kv => kv.Value).First();
            // Unpacks the cell and takes its centre. The int cast on the low half restores
            // negative z, so cell (2, -1) gives (320, -64).
            float bx = ((int)(best.Key >> 32) + 0.5f) * 128.0f;
            float bz = ((int)(best.Key & 0xffffffff) + 0.5f) * 128.0f;
            // Pieces in the winning cell lie within about 91 m of its centre, so this 300 m
            // cluster is never empty. It also pulls in pieces from neighbouring cells.
            List<Vector3> cluster = piecePositions.Where(q => (q.x - bx) * (q.x - bx) + (q.z - bz) * (q.z - bz) < 300.0f * 300.0f).ToList();
            // Only x and z are averaged; the returned centre has y = 0.
            Vector3 centroid = new Vector3(cluster.Average(q => q.x), 0.0f, cluster.Average(q => q.z));
            how = $"densest 128 m bin ({bx:0}, {bz:0}) with {best.Value} pieces; centroid of {cluster.Count} pieces within 300 m";
            return centroid;
        }

        // The generator's ground height at a point: where the four corner biomes of the
        // surrounding 64 m cell differ, their heights are blended with smoothstep weights.
        public static float BlendHeight(float x, float z)
        {
            WorldGenerator wg = WorldGenerator.instance;
            // Cell corners sit on the lattice x ≡ 32 (mod 64). For x = 10, floor(42 / 64) = 0, so
            // the corners are -32 and 32, the same lattice CaptureGrid's zones use.
            float x0 = Mathf.Floor((x + 32f) / 64f) * 64f - 32f;
            float z0 = Mathf.Floor((z + 32f) / 64f) * 64f - 32f;
            Heightmap.Biome b00 = wg.GetBiome(x0, z0, 0.02f, false);
            Heightmap.Biome b10 = wg.GetBiome(x0 + 64f, z0, 0.02f, false);
            Heightmap.Biome b01 = wg.GetBiome(x0, z0 + 64f, 0.02f, false);
            Heightmap.Biome b11 = wg.GetBiome(x0 + 64f, z0 + 64f, 0.02f, false);
            // When all four corners agree, one biome height is returned with no blending.
            if (b00 == b10 && b00 == b01 && b00 == b11)
            {
                return wg.GetBiomeHeight(b00, x, z, out _, false, true);
            }
            // Smoothstep weights go from 0 at the low corner to 1 at the high corner. Heights are
            // blended along x first, then along z.
            float z1 = DUtils.SmoothStep(0f, 1f, (z - z0) / 64f);
            float x1 = DUtils.SmoothStep(0f, 1f, (x - x0) / 64f);
            float h00 = wg.GetBiomeHeight(b00, x, z, out _, false, true);
            float h10 = wg.GetBiomeHeight(b10, x, z, out _, false, true);
            float h01 = wg.GetBiomeHeight(b01, x, z, out _, false, true);
            float h11 = wg.GetBiomeHeight(b11, x, z, out _, false, true);
            return DUtils.Lerp(DUtils.Lerp(h00, h10, x1), DUtils.Lerp(h01, h11, x1), z1);
        }

        // ---- export ------------------------------------------------------------

        public static LinkGrid CaptureGrid(double cx, double cz, int half)
        {
            WorldGenerator wg = WorldGenerator.instance;
            LinkGrid g = new LinkGrid
            {
                World = ZNet.World?.m_name,
                SrcCx = cx,
                SrcCz = cz,
                Half = half,
                N = 2 * half + 1
            };
            // The biome layer is sampled every 2 m over the same span: BHalf = 784 gives BN =
            // 1569, and 2 * 1568 = 3136 m. H holds one encoded height per vertex and M four RGBA
            // bytes per vertex.
            g.BHalf = half / 2;
            g.BN = 2 * g.BHalf + 1;
            g.H = new ushort[g.N * g.N];
            g.M = new byte[g.N * g.N * 4];
            g.B = new byte[g.BN * g.BN];

            // x0 and z0 are the grid's corner. Since cx is a multiple of 64 and 1568 ≡ 32 (mod
            // 64), zone corners fall on the same lattice as BlendHeight's cells.
            int zones = 2 * half / 64;
            double x0 = cx - half;
            double z0 = cz - half;
            // One parallel iteration per 64 m zone. The cc scratch array is allocated inside each
            // iteration, so threads do not share it.
            Parallel.For(0, zones * zones, zi =>
            {
                int zx = zi % zones;
                int zz = zi / zones;
                Vector3 o = new Vector3((float)(x0 + zx * 64), 0f, (float)(z0 + zz * 64));
                Heightmap.Biome b00 = wg.GetBiome(o.x, o.z, 0.02f, false);
                Heightmap.Biome b10 = wg.GetBiome(o.x + 64f, o.z, 0.02f, false);
                Heightmap.Biome b01 = wg.GetBiome(o.x, o.z + 64f, 0.02f, false);
                Heightmap.Biome b11 = wg.GetBiome(o.x + 64f, o.z + 64f, 0.02f, false);
                Color[] cc = new Color[4];
                // Both loops run from 0 to 64 inclusive, so each zone writes 65 × 65 vertices, and
                // neighbouring zones both write their shared edge. The last zone reaches column 48
                // * 64 + 64 = 3136 = N - 1.
                for (int j = 0; j <= 64; j++)
                {
                    float wz = o.z + j;
                    float pz = DUtils.SmoothStep(0f, 1f, j / 64f);
                    for (int i = 0; i <= 64; i++)
                    {
                        float wx = o.x + i;
                        float px = DUtils.SmoothStep(0f, 1f, i / 64f);
                        float h;
                        Color mask;
                        // The four corner biomes are fixed per zone, so this check chooses between
                        // one height call and four per vertex.
                        if (b01 == b00 && b10 == b00 && b11 == b00)
                        {
                            h = wg.GetBiomeHeight(b00, wx, wz, out mask, false, true);
                        }
                        else
                        {
                            float h0 = wg.GetBiomeHeight(b00, wx, wz, out cc[0], false, true);
                            float h1 = wg.GetBiomeHeight(b10, wx, wz, out cc[1], false, true);
                            float h2 = wg.GetBiomeHeight(b01, wx, wz, out cc[2], false, true);
                            float h3 = wg.GetBiomeHeight(b11, wx, wz, out cc[3], false, true);
                            h = DUtils.Lerp(DUtils.Lerp(h0, h1, px), DUtils.Lerp(h2, h3, px), pz);
                            // The terrain colour mask is blended with the same weights as the
                            // height.
                            mask = Color.Lerp(Color.Lerp(cc[0], cc[1], px), Color.Lerp(cc[2], cc[3], px), pz);
                        }
                        // Row-major layout with z as the row: zone (1, 0) at i = j = 0 lands at
                        // index 64.
                        int idx = (zz * 64 + j) * g.N + (zx * 64 + i);
                        g.H[idx] = LinkGrid.Enc(h);
                        // The implicit Color to Color32 conversion scales each channel to a byte.
                        Color32 m = mask;
                        g.M[idx * 4] = m.r;
                        g.M[idx * 4 + 1] = m.g;
                        g.M[idx * 4 + 2] = m.b;
                        g.M[idx * 4 + 3] = m.a;
                    }
                }
            });
            // Rows run in parallel; sample (i, j) is taken at world (x0 + 2i, z0 + 2j).
            Parallel.For(0, g.BN, j =>
            {
                for (int i = 0; i < g.BN; i++)
                {
                    g.B[j * g.BN + i] = LinkGrid.BiomeIndex(wg.GetBiome(
                        (float)(x0 + 2 * i), (float)(z0 + 2 * j), 0.02f, false));
                }
            });
            return g;
        }

        private static void CountInventory(ZDO z, out int items, out int stacks)
        {
            CountPkg(z.GetByteArray(ItemsHash, null), z.GetString(ItemsHash, ""), out items, out stacks);
        }

        /// <summary>
        /// The byte-array form takes precedence over the string form. If both are empty, both
        /// counts stay zero.
        /// </summary>
        private static void CountPkg(byte[] ba, string s, out int items, out int stacks)
        {
            items = stacks = 0;
            ZPackage pkg = ba != null && ba.Length > 0 ? new ZPackage(ba) : (string.IsNullOrEmpty(s) ? null : new ZPackage(s));
            if (pkg == null || pkg.Size() == 0)
            {
                return;
            }
            try
            {
                // A throwaway 64×64 inventory, used only to decode the package. items counts
                // entries and stacks sums their stack sizes, so entries of 20 and 5 give items 2
                // and stacks 25.
                Inventory inv = new Inventory("vgr", null, 64, 64);
                inv.Load(pkg);
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                {
                    items++;
                    stacks += it.m_stack;
                }
            }
            catch (Exception e)
            {
                RealmsPlugin.Log.LogWarning("VGR link: inventory decode failed: " + e.Message);
            }
        }

        /// <summary>
        /// True when either the byte-array or the string form of the items field is non-empty.
        /// </summary>
        private static bool HasItems(ZDO z)
        {
            return (z.GetByteArray(ItemsHash, null)?.Length ?? 0) > 0 || z.GetString(ItemsHash, "") != "";
        }

        /// <summary>
        /// Rebuilds the container list from the packaged objects. Only containers whose decoded
        /// inventory holds at least one entry are listed.
        /// </summary>
        public static List<LinkChest> ChestsFromObjects(LinkPackage pkg)
        {
            List<LinkChest> chests = new List<LinkChest>();
            foreach (LinkZdo o in pkg.Zdos)
            {
                GameObject p = ZNetScene.instance.GetPrefab(o.Prefab);
                if (!p || !p.GetComponent<Container>())
                {
                    continue;
                }
                // FirstOrDefault gives null when the field is absent, and CountPkg then reports
                // zero.
                byte[] ba = o.BA.Where(k => k.Key == ItemsHash).Select(k => k.Value).FirstOrDefault();
                string s = o.S.Where(k => k.Key == ItemsHash).Select(k => k.Value).FirstOrDefault();
                CountPkg(ba, s, out int items, out int stacks);
                if (items > 0)
                {
                    chests.Add(new LinkChest { Name = o.Name, Rx = o.Rx, Y = o.Y, Rz = o.Rz, Items = items, Stacks = stacks });
                }
            }
            return chests;
        }

        // ---- Better Continents refusal -----------------------------------------
        // A Better Continents world has a sidecar file with a .BetterContinents suffix
        // next to its save, and the plugin being loaded is the other tell.
        public static string Unsupported(World w)
        {
            // No world means nothing to refuse.
            if (w == null)
            {
                return null;
            }
            // The plugin check matches any loaded plugin id containing the text, ignoring case.
            // While such a plugin is loaded, every world is refused.
            bool bcPlugin = Chainloader.PluginInfos.Keys.Any(k => k.IndexOf("BetterContinents", StringComparison.OrdinalIgnoreCase) >= 0);
            bool bcSave = false;
            try
            {
                string dir = w.GetSaveDirectory(FileHelpers.FileSource.Legacy) ?? "";
                // Look in the save directory and in its parent for a sidecar starting with this world's name.
                string parent = Path.GetDirectoryName(dir.TrimEnd('/', '\\')) ?? "";
                // Both the save directory and its parent are searched. One sidecar file whose name
                // starts with the world name is enough.
                foreach (string d in new[] { dir, parent })
                {
                    if (d.Length == 0 || !Directory.Exists(d))
                    {
                        continue;
                    }
                    if (Directory.GetFiles(d, "*.BetterContinents").Any(f => Path.GetFileName(f).StartsWith(w.m_name, StringComparison.OrdinalIgnoreCase)))
                    {
                        bcSave = true;
                    }
                }
            }
            catch
            {
                // A save we cannot inspect is not refused on suspicion; the plugin tell still holds.
            }
            // null means the world may be exported; any other value is the message shown to the
            // player.
            return bcPlugin || bcSave ? BcRefusal : null;
        }

        public static LinkPackage Export(Vector3 centre, double cropRadius, Action<string> log)
        {
            // A refused export returns null after logging and showing the reason, so callers must
            // handle null.
            string refusal = Unsupported(ZNet.World);
            if (refusal != null)
            {
                if (log != null)
                {
                    log($"LINK export refused: {refusal}");
                }
                RealmsPlugin.Log.LogWarning("VGR World Link: " + refusal);
                if (MessageHud.instance)
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, refusal, 0, null, false, true);
                }
                return null;
            }
            Stopwatch sw = Stopwatch.StartNew();
            // The centre is snapped to 64 m so the grid lines up with zone boundaries; all offsets
            // below are measured from the snapped centre.
            double cx = Snap64(centre.x);
            double cz = Snap64(centre.z);
            World w = ZNet.World;
            LinkPackage pkg = new LinkPackage
            {
                World = w.m_name,
                SeedName = w.m_seedName,
                Seed = w.m_seed,
                WorldGenVersion = w.m_worldGenVersion,
                WorldUid = w.m_uid,
                CropRadius = cropRadius,
                Note = $"exported {DateTime.Now:yyyy-MM-dd HH:mm} by SymeNix {RealmsPlugin.Version}"
            };

            // The flag stays set only while the grid is captured; the finally block resets it even
            // if capture throws.
            Realms.CaptureMode = true;
            try
            {
                pkg.Grid = CaptureGrid(cx, cz, GridHalf);
            }
            finally
            {
                Realms.CaptureMode = false;
            }
            if (log != null)
            {
                log($"LINK terrain captured: {pkg.Grid.N}x{pkg.Grid.N} vertices around ({cx:0}, {cz:0}) in {sw.ElapsedMilliseconds} ms");
            }

            // The crop is a circle of cropRadius around the snapped centre, compared in squared
            // distance.
            double r2 = cropRadius * cropRadius;
            foreach (ZDO z in AllZdos().Values)
            {
                Vector3 p = z.GetPosition();
                double dx = p.x - cx, dz = p.z - cz;
                if (dx * dx + dz * dz > r2)
                {
                    continue;
                }
                int prefab = z.GetPrefab();
                if (prefab == PlayerHash || !z.Persistent)    // never export a player
                {
                    continue;
                }
                // Objects whose prefab this game cannot resolve are tallied by hash and left out.
                if (!ZNetScene.instance.HasPrefab(prefab))
                {
                    pkg.Unknown.TryGetValue(prefab, out int seen);
                    pkg.Unknown[prefab] = seen + 1;
                    continue;
                }
                // x and z are stored as offsets from the centre, while Y stays absolute. Old ids
                // are kept so connections can be resolved on import.
                LinkZdo o = new LinkZdo
                {
                    OldUser = z.m_uid.UserID, OldId = z.m_uid.ID, Prefab = prefab,
                    Name = ZNetScene.instance.GetPrefab(prefab).name,
                    Rx = (float)dx, Y = p.y, Rz = (float)dz,
                    Rot = z.GetRotation(), Type = (byte)z.Type, Persistent = z.Persistent, Distant = z.Distant
                };
                FastIterableKeyValues<int, float> F = default;
                FastIterableKeyValues<int, Vector3> V = default;
                FastIterableKeyValues<int, Quaternion> Q = default;
                FastIterableKeyValues<int, int> I = default;
                FastIterableKeyValues<int, long> L = default;
                FastIterableKeyValues<int, string> S = default;
                FastIterableKeyValues<int, byte[]> BA = default;
                ZDOConnection conn = default;
                // GetData fills the typed field lists for this ZDO, and each list is copied entry
                // by entry into the package.
                ZDOExtraData.GetData(z.m_uid, ref F, ref V, ref Q, ref I, ref L, ref S, ref BA, ref conn);
                for (int i = 0; i < F.Count; i++) { o.F.Add(F[i]); }
                for (int i = 0; i < V.Count; i++) { o.V.Add(V[i]); }
                for (int i = 0; i < Q.Count; i++) { o.Q.Add(Q[i]); }
                for (int i = 0; i < I.Count; i++) { o.I.Add(I[i]); }
                for (int i = 0; i < L.Count; i++) { o.L.Add(L[i]); }
                for (int i = 0; i < S.Count; i++) { o.S.Add(S[i]); }
                for (int i = 0; i < BA.Count; i++) { o.BA.Add(BA[i]); }
                // A connection is recorded only when its type is non-zero; its target is kept as
                // the old id.
                if (conn != null && conn.m_type != 0)
                {
                    o.ConnType = (byte)conn.m_type;
                    o.ConnUser = conn.m_target.UserID;
                    o.ConnId = conn.m_target.ID;
                }
                pkg.Zdos.Add(o);
                // Container counts are recorded at export so CheckChests can compare them after
                // import.
                if (HasItems(z) && ZNetScene.instance.GetPrefab(prefab).GetComponent<Container>())
                {
                    CountInventory(z, out int items, out int stacks);
                    pkg.Chests.Add(new LinkChest { Name = o.Name, Rx = o.Rx, Y = o.Y, Rz = o.Rz, Items = items, Stacks = stacks });
                }
            }

            // Zones are stored relative to the zone containing the centre: with centre zone (3,
            // -2), zone (5, -2) is stored as (2, 0).
            Vector2s here = ZoneSystem.GetZone(new Vector3((float)cx, 0f, (float)cz));
            foreach (Vector2s zone in GeneratedZones())
            {
                // A zone is kept when its index times 64 lies within the crop radius of the
                // centre.
                double tx = zone.x * 64.0 - cx, tz = zone.y * 64.0 - cz;
                if (tx * tx + tz * tz > r2)
                {
                    continue;
                }
                pkg.Zones.Add(new Vector2s((short)(zone.x - here.x), (short)(zone.y - here.y)));
            }
            // All of the source world's global keys are copied, not only those tied to the region.
            pkg.Keys.AddRange(ZoneSystem.instance.GetGlobalKeys());

            if (log != null)
            {
                log($"LINK export '{pkg.World}': {pkg.Zdos.Count} objects, {pkg.Chests.Count} containers, {pkg.Zones.Count} generated zones, {pkg.Keys.Count} keys, unknown prefabs skipped: {pkg.Unknown.Values.Sum()} objects of {pkg.Unknown.Count} kinds; {sw.ElapsedMilliseconds} ms");
            }
            return pkg;
        }

        // Player pieces near a point with their height above the ground beneath them.
        public static void MeasureSamples(LinkPackage pkg, Vector3 centreWorld, double srcCx, double srcCz, float radius, int max, List<LinkSample> into)
        {
            // The list is cleared first. Collection stops once max entries are held, so a max of
            // zero or less adds nothing.
            into.Clear();
            foreach (ZDO z in AllZdos().Values)
            {
                if (into.Count >= max)
                {
                    break;
                }
                Vector3 p = z.GetPosition();
                if (p.y > 1000.0f || (p - centreWorld).sqrMagnitude > radius * radius || z.GetLong(CreatorHash, 0L) == 0L || !IsPiece(z.GetPrefab()))
                {
                    continue;
                }
                // Gap is the piece's height above the ground at its position. Offsets are taken
                // from the given source centre, not from centreWorld.
                float g = ZoneSystem.instance.GetGroundHeight(p);
                into.Add(new LinkSample { Name = ZNetScene.instance.GetPrefab(z.GetPrefab()).name, Rx = (float)(p.x - srcCx), Y = p.y, Rz = (float)(p.z - srcCz), Gap = p.y - g });
            }
        }

        // ---- import ------------------------------------------------------------

        public static LinkPackage Import(Stream s)
        {
            return LinkPackage.Read(s);
        }

        // Objects arrive at their recorded heights and at their offsets from the source
        // centre around the realm centre; the captured terrain grid is saved beside the world.
        public static ImportResult Apply(LinkPackage pkg, RealmDef r, string worldFolder)
        {
            ImportResult result = new ImportResult();
            Stopwatch sw = Stopwatch.StartNew();
            // A realm takes only one import. The check runs before anything is written.
            if (r.Imported)
            {
                throw new InvalidOperationException("realm " + r.Id + " already holds an imported world");
            }
            // The grid file is named after the realm id and saved before any object is created. If
            // a later step throws, the file and realm fields stay set but Imported stays false.
            result.GridFile = "vgr_link_" + r.Id + ".grid";
            Directory.CreateDirectory(worldFolder);
            pkg.Grid.SaveFile(Path.Combine(worldFolder, result.GridFile));
            r.Grid = result.GridFile;
            r.GridData = pkg.Grid;
            r.TestTerrain = false;
            r.LinkedFrom = pkg.World;
            r.Keys = new List<string>(pkg.Keys);

            // Portal network: an imported portal whose tag already exists in the host world
            // gets the source world's name as a prefix; portals already here are never touched.
            List<int> portalPrefabs = Game.instance.PortalPrefabHash;
            // Tags of portals already in this world, gathered before import. The scan completes
            // before CreateNewZDO adds to the live dictionary.
            HashSet<string> existing = new HashSet<string>();
            foreach (ZDO z in AllZdos().Values)
            {
                if (portalPrefabs.Contains(z.GetPrefab()))
                {
                    existing.Add(z.GetString(TagHash, ""));
                }
            }

            Dictionary<ZDOID, ZDO> created = new Dictionary<ZDOID, ZDO>();
            List<KeyValuePair<LinkZdo, ZDO>> conns = new List<KeyValuePair<LinkZdo, ZDO>>();
            foreach (LinkZdo o in pkg.Zdos)
            {
                if (!ZNetScene.instance.HasPrefab(o.Prefab))
                {
                    result.Skipped++;
                    continue;
                }
                // New position is the realm centre plus the recorded offset, at the recorded
                // absolute height.
                Vector3 pos = new Vector3((float)(r.Cx + o.Rx), o.Y, (float)(r.Cz + o.Rz));
                ZDO z = ZDOMan.instance.CreateNewZDO(pos, o.Prefab);
                z.Persistent = o.Persistent;
                z.Distant = o.Distant;
                z.Type = (ZDO.ObjectType)o.Type;
                z.SetPrefab(o.Prefab);
                z.SetRotation(o.Rot);
                foreach (KeyValuePair<int, float> kv in o.F) { z.Set(kv.Key, kv.Value); }
                foreach (KeyValuePair<int, Vector3> kv in o.V)
                {
                    // Listed vectors are moved by the same shift as the object. With source centre
                    // (1024, -512) and realm centre (0, 20000), a spawnpoint at (1030, 5, -500)
                    // becomes (6, 5, 20012).
                    z.Set(kv.Key, WorldPosVec.Contains(kv.Key) ? new Vector3((float)(kv.Value.x - pkg.Grid.SrcCx + r.Cx), kv.Value.y, (float)(kv.Value.z - pkg.Grid.SrcCz + r.Cz)) : kv.Value);
                }
                foreach (KeyValuePair<int, Quaternion> kv in o.Q) { z.Set(kv.Key, kv.Value); }
                foreach (KeyValuePair<int, int> kv in o.I) { z.Set(kv.Key, kv.Value, true); }
                foreach (KeyValuePair<int, long> kv in o.L) { z.Set(kv.Key, kv.Value); }
                foreach (KeyValuePair<int, string> kv in o.S)
                {
                    string v = kv.Value;
                    // Only non-empty tags that clash with portals present before import get a
                    // prefix: tag Home from world Alpha becomes "Alpha Home". Imported portals are
                    // not checked against each other.
                    if (kv.Key == TagHash && portalPrefabs.Contains(o.Prefab) && v != "" && existing.Contains(v))
                    {
                        v = pkg.World + " " + v;
                        result.TagsPrefixed++;
                    }
                    z.Set(kv.Key, v);
                }
                foreach (KeyValuePair<int, byte[]> kv in o.BA) { z.Set(kv.Key, kv.Value); }
                // Maps each old id to its new ZDO so connections can be rewired in the second
                // pass.
                created[new ZDOID(o.OldUser, o.OldId)] = z;
                conns.Add(new KeyValuePair<LinkZdo, ZDO>(o, z));
                result.Created++;
            }
            // Connections are set only after every object exists, so a target that appears later
            // in the package still resolves.
            foreach (KeyValuePair<LinkZdo, ZDO> rel in conns)
            {
                if (rel.Key.ConnType == 0)
                {
                    continue;
                }
                ZDOExtraData.ConnectionType t = (ZDOExtraData.ConnectionType)rel.Key.ConnType;
                // The Target bit is masked off before the comparison, so portal links in either
                // direction are skipped; they re-pair through their tags. A target that was
                // skipped or never exported leaves the link unset.
                if ((t & ~ZDOExtraData.ConnectionType.Target) == ZDOExtraData.ConnectionType.Portal || !created.TryGetValue(new ZDOID(rel.Key.ConnUser, rel.Key.ConnId), out ZDO target))
                {
                    continue;    // portals pair up by tag; dangling or unknown-prefab endpoints stay unconnected
                }
                rel.Value.SetConnection(t, target.m_uid);
                result.Connections++;
            }

            // HashSet.Add returns false for zones already generated, so only newly marked zones
            // are counted. Offsets are added to the realm centre's zone.
            HashSet<Vector2s> gen = GeneratedZones();
            Vector2s here = ZoneSystem.GetZone(new Vector3((float)r.Cx, 0f, (float)r.Cz));
            foreach (Vector2s zone in pkg.Zones)
            {
                if (gen.Add(new Vector2s((short)(here.x + zone.x), (short)(here.y + zone.y))))
                {
                    result.Zones++;
                }
            }

            // Set last, so a throw earlier in Apply leaves the realm open to another attempt.
            r.Imported = true;
            result.Ms = sw.ElapsedMilliseconds;
            RealmsPlugin.Log.LogInfo($"VGR world link '{pkg.World}' -> realm {r.Id}: {result.Created} objects, {result.Skipped} skipped, {result.Connections} connections, {result.TagsPrefixed} portal tags prefixed, {result.Zones} zones marked generated, {r.Keys.Count} keys; {result.Ms} ms");
            return result;
        }

        // Every captured container's inventory against what the source reported.
        public static int CheckChests(LinkPackage pkg, RealmDef r, out int matched, out string firstBad)
        {
            matched = 0;
            firstBad = "";
            // Indexes containers inside the realm radius by their rounded position relative to the
            // realm centre, the frame the recorded chests use.
            Dictionary<long, ZDO> byPos = new Dictionary<long, ZDO>();
            foreach (ZDO z in AllZdos().Values)
            {
                Vector3 pos = z.GetPosition();
                if (r.LocalDist(pos.x, pos.z) >= r.Radius)
                {
                    continue;
                }
                GameObject p = ZNetScene.instance.GetPrefab(z.GetPrefab());
                if (p && p.GetComponent<Container>())
                {
                    byPos[Key(pos.x - r.Cx, pos.y, pos.z - r.Cz)] = z;
                }
            }
            // Uses the export-time list when present, otherwise rebuilds it from the packaged
            // objects.
            List<LinkChest> need = pkg.Chests.Count > 0 ? pkg.Chests : ChestsFromObjects(pkg);
            foreach (LinkChest c in need)
            {
                // Position lookup needs the same 0.1 m rounding on both sides. Only the first
                // missing or mismatching container is described.
                if (!byPos.TryGetValue(Key(c.Rx, c.Y, c.Rz), out ZDO z))
                {
                    if (firstBad == "")
                    {
                        firstBad = $"{c.Name} at ({c.Rx:0},{c.Rz:0}) missing";
                    }
                    continue;
                }
                CountInventory(z, out int items, out int stacks);
                if (items == c.Items && stacks == c.Stacks)
                {
                    matched++;
                }
                else if (firstBad == "")
                {
                    firstBad = $"{c.Name} at ({c.Rx:0},{c.Rz:0}): {items}/{stacks} vs {c.Items}/{c.Stacks}";
                }
            }
            // Returns the number of containers checked; matched tells how many had equal entry and
            // stack counts.
            return need.Count;
        }

        private static long Key(double x, double y, double z)
        {
            // Each coordinate is rounded to 0.1 m (12.34 becomes 123) and multiplied by its
            // constant. Multiplication binds tighter than XOR, so the three products are XORed
            // together.
            return (long)Math.Round(x * 10.0) * 73856093L ^ (long)Math.Round(y * 10.0) * 19349663L ^ (long)Math.Round(z * 10.0) * 83492791L;
        }

        public static LinkPackage LoadPackageFile(string path)
        {
            // The using block closes the stream whether or not reading throws.
            using (FileStream f = File.OpenRead(path))
            {
                return Import(f);
            }
        }

        public static void SavePackageFile(LinkPackage p, string path)
        {
            using (FileStream f = File.Create(path))
            {
                p.Write(f);
            }
        }

        // ---- ground comparison -------------------------------------------------

        public static bool GridAt(float wx, float wy, out RealmDef r, out double lx, out double lz, out double d)
        {
            // wy is used as the z coordinate. The method returns false with all outputs zero when
            // no realm covers the point or it has no grid loaded.
            r = Realms.At(wx, wy);
            lx = lz = d = 0.0;
            if (r == null || r.GridData == null)
            {
                return false;
            }
            lx = wx - r.Cx;
            lz = wy - r.Cz;
            // lx and lz are offsets from the realm centre and d is the horizontal distance from
            // it.
            d = Math.Sqrt(lx * lx + lz * lz);
            return true;
        }

        /// <summary>
        /// Counters filled by Apply and written to the log at its end. Ms is elapsed milliseconds
        /// and GridFile is the grid's file name in the world folder.
        /// </summary>
        public sealed class ImportResult
        {
            public int Created;
            public int Skipped;
            public int Connections;
            public int TagsPrefixed;
            public int Zones;
            public long Ms;
            public string GridFile;
        }
    }
}
