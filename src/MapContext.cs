/*
 * Redraws the minimap for the realm the player stands in, or is teleporting to, by running the
 * game's own Minimap code with a changed pixel size and a shifted origin. Each frame the Update
 * patch calls Tick, which starts a background build of the realm's textures, waits until the
 * result is cached, then calls Switch. Switch saves the departing explored data, changes Current,
 * Ox, Oz and the pixel size, fills the textures and reloads map data, which the profile patches
 * store under a per-realm key. The coordinate patches subtract and add Ox and Oz so the game's
 * centred map math fits an off-centre realm.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using HarmonyLib;
using UnityEngine;

namespace SymeNix
{
    /// <summary>
    /// Renvitro: the minimap shows the whole world the player is in. Instead of
    /// re-deriving Valheim's map pipeline, the authoritative Minimap code runs against a
    /// swapped-in world: m_pixelSize is set to 2*(radius+200)/texture and the map origin
    /// is shifted per the current realm, so the map fills exactly the current world's square.
    /// Switching realms is just save, swap context, regenerate; the profile map store holds
    /// one map per world via a key mix when a context is active.
    /// </summary>
    public static class MapContext
    {
        /// <summary>
        /// Off by default. While false, Tick does nothing and Ready always reports true; the Update
        /// patch turns it off after any exception.
        /// </summary>
        public static bool Enabled;
        /// <summary>
        /// Realm the map currently shows, with null meaning the vanilla world map. Ox and Oz hold
        /// its centre and are read by the coordinate patches.
        /// </summary>
        public static RealmDef Current;
        public static double Ox, Oz;
        private static float _next;
        public static int Switches;

        // async builds keep the frame smooth, and a small cache makes repeat visits instant
        private static Task<MapData> _job;
        /// <summary>
        /// Cache key of the running background build, so StartBuild does not start the same build
        /// twice and TakeJob knows where to store the result.
        /// </summary>
        private static string _jobKey;
        private static readonly Dictionary<string, MapData> _cache = new Dictionary<string, MapData>();
        /// <summary>
        /// Keys in display order, oldest first, used to trim the cache in GenerateRealmMap.
        /// </summary>
        private static readonly List<string> _lru = new List<string>();
        /// <summary>
        /// Colour, forest mask and half-float height data for one realm, plus the pixel size it was
        /// built at.
        /// </summary>
        private sealed class MapData { public Color32[] Map, Mask; public ushort[] H; public float Px; }
        /// <summary>
        /// Raw bytes of the vanilla textures, so returning to the home world can skip loading or
        /// regenerating them; _vPx is the pixel size they were taken at.
        /// </summary>
        private static byte[] _vMap, _vMask, _vHeight;   // pristine first generation, in memory
        private static float _vPx;
        /// <summary>
        /// Vanilla pixel size, -1 until the first Switch records it before changing anything.
        /// </summary>
        private static float _vanillaPixel = -1f;        // pristine, captured before first change
        /// <summary>
        /// Accessors for private game fields, built once and reused every frame.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, Vector3> TgtPos = AccessTools.FieldRefAccess<Player, Vector3>("m_teleportTargetPos");
        private static readonly AccessTools.FieldRef<Player, float> TpTimer = AccessTools.FieldRefAccess<Player, float>("m_teleportTimer");
        private static readonly AccessTools.FieldRef<Minimap, bool> HasGen = AccessTools.FieldRefAccess<Minimap, bool>("m_hasGenerated");

        public static double LastBuildMs;
        public static int Builds, CacheHits;

        /// <summary>profile map store key: vanilla keeps the world uid, realms mix in the id</summary>
        public static long Key(long worldUid)
        {
            // A realm's hash is always odd, so the XOR always changes the uid and a realm map
            // never lands in the vanilla map's slot.
            return Current == null ? worldUid : worldUid ^ (long)StableHash64(Current.Id);
        }

        public static ulong Hash(string s) { return StableHash64(s); }

        private static ulong StableHash64(string s)
        {
            // FNV-1a over the id's characters with the lowest bit forced on, giving the same value
            // in every session so stored map data is found again.
            ulong h = 14695981039346656037UL;
            foreach (char c in s) { h ^= c; h *= 1099511628211UL; }
            return h | 1UL;
        }

        private static void SaveVanilla(Minimap mm)
        {
            // Before _vanillaPixel is known, both sides are equal and the capture proceeds.
            // Afterwards it proceeds only while the map is at the vanilla pixel size, so realm
            // textures are never saved as vanilla. Switch calls it before changing the pixel size.
            if (mm.m_pixelSize != (_vanillaPixel < 0 ? mm.m_pixelSize : _vanillaPixel)) return; // only the first generation
            var tr = Traverse.Create(mm);
            _vMap = tr.Field("m_mapTexture").GetValue<Texture2D>().GetRawTextureData();
            _vMask = tr.Field("m_forestMaskTexture").GetValue<Texture2D>().GetRawTextureData();
            _vHeight = tr.Field("m_heightTexture").GetValue<Texture2D>().GetRawTextureData();
            _vPx = mm.m_pixelSize;
        }

        private static bool RestoreVanilla(Minimap mm)
        {
            // Returns false when there is no saved copy or it was taken at another pixel size;
            // Switch then loads or regenerates the vanilla map instead.
            if (_vMap == null || _vPx != _vanillaPixel) return false;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var tr = Traverse.Create(mm);
            var map = tr.Field("m_mapTexture").GetValue<Texture2D>();
            map.LoadRawTextureData(_vMap); map.Apply();
            var msk = tr.Field("m_forestMaskTexture").GetValue<Texture2D>();
            msk.LoadRawTextureData(_vMask); msk.Apply();
            var ht = tr.Field("m_heightTexture").GetValue<Texture2D>();
            ht.LoadRawTextureData(_vHeight); ht.Apply();
            RealmsPlugin.Log.LogInfo($"VGR Valheim map restored from memory in {sw.ElapsedMilliseconds} ms");
            return true;
        }

        /// <summary>the realm the player is in; mid-teleport we know the destination already</summary>
        public static RealmDef Desired(Player p)
        {
            // During a teleport the target position is used, so the destination map can be built
            // before the player arrives.
            Vector3 dest = p.IsTeleporting() ? TgtPos(p) : p.transform.position;
            return Realms.At(dest.x, dest.z);
        }

        public static float TeleportTimer(Player p) { return TpTimer(p); }
        public static Vector3 TeleportTarget(Player p) { return TgtPos(p); }

        public static bool Ready(Player p)
        {
            // True when the map already shows the player's realm, or when the feature is off.
            return !Enabled || Desired(p) == Current;
        }

        /// <summary>
        /// The map square spans the realm's diameter plus 200 m on each side. Example: radius 1000
        /// with a 2048 texture gives 2400 / 2048, about 1.172 m per pixel.
        /// </summary>
        private static float PixelFor(Minimap mm, RealmDef r) { return (float)(2.0 * (r.Radius + 200.0) / mm.m_textureSize); }
        /// <summary>
        /// Pixel size is part of the key, rounded to three decimals, so a re-radiused realm gets a
        /// fresh build. GenerateRealmMap builds its key the same way and must stay in step with
        /// this format.
        /// </summary>
        private static string KeyFor(RealmDef r, float px) { return r.Id + "|" + px.ToString("0.000"); }

        /// <summary>start the background generation if this realm is not cached; no GPU work</summary>
        public static void StartBuild(Minimap mm, RealmDef r)
        {
            float px = PixelFor(mm, r);
            string key = KeyFor(r, px);
            // Nothing to do when the realm is cached or the same build is already running.
            if (_cache.ContainsKey(key) || _jobKey == key) return;
            _jobKey = key;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Runs on the thread pool and fills only plain arrays. Textures are written later, on
            // the main thread, by GenerateRealmMap.
            _job = Task.Run(() => { var d = Build(mm, r, px); LastBuildMs = sw.Elapsed.TotalMilliseconds; return d; });
        }

        private static bool TakeJob()
        {
            // Returns false while there is no job or it is still running. IsFaulted is checked
            // first because reading Result of a faulted task throws. Either way the slot is
            // cleared so another build can start.
            if (_job == null || !_job.IsCompleted) return false;
            if (!_job.IsFaulted && _job.Result != null) { _cache[_jobKey] = _job.Result; Builds++; }
            else RealmsPlugin.Log.LogError("VGR realm map build failed: " + _job.Exception);
            _job = null; _jobKey = null;
            return true;
        }

        public static void Tick(Minimap mm)
        {
            if (!Enabled) return;
            var p = Player.m_localPlayer;
            // Needs a local player and a minimap that has generated its first map, since Switch
            // works on the existing textures.
            if (!p || !HasGen(mm)) return;
            TakeJob();
            var desired = Desired(p);
            if (desired == Current) return;
            if (desired != null)
            {
                // Until the realm's data is cached the old map stays on screen. Each frame repeats
                // the check, and the switch happens on the first frame after TakeJob stores the
                // build. Returning to the vanilla map (null) needs no build.
                if (!_cache.ContainsKey(KeyFor(desired, PixelFor(mm, desired)))) { StartBuild(mm, desired); return; }
            }
            // While teleporting, the switch waits until the player's teleport timer reaches 2.
            if (p.IsTeleporting() && TpTimer(p) < 2f) return; // settle before the switch
            Switch(mm, desired);
        }

        public static void Switch(Minimap mm, RealmDef r)
        {
            var tr = Traverse.Create(mm);
            // Recorded once, on the first switch, while the pixel size is still the game's own.
            if (_vanillaPixel < 0) _vanillaPixel = mm.m_pixelSize;
            mm.SaveMapData();                               // leaving writes the departing map
            if (Current != null) RealmOverlay.MarkDirty(Current.Id);
            if (Current == null && r != null) SaveVanilla(mm); // pristine first, once
            // From here on the keyed profile store and the coordinate patches use the new realm,
            // which is why the departing map was saved above first.
            Current = r;
            Ox = r != null ? r.Cx : 0.0;
            Oz = r != null ? r.Cz : 0.0;
            // Set before the textures are filled, so the cache key built in GenerateRealmMap
            // matches the one Tick checked.
            mm.m_pixelSize = r == null
                ? _vanillaPixel
                : (float)(2.0 * (r.Radius + 200.0) / mm.m_textureSize);
            if (r == null)
            {
                if (!RestoreVanilla(mm))
                {
                    // Fallback when no in-memory vanilla copy is usable: load the game's stored
                    // textures for this seed, and generate them only if that fails.
                    bool loaded = tr.Method("TryLoadMinimapTextureData", new object[] { ZNet.World.m_seed }).GetValue<bool>();
                    if (!loaded) tr.Method("GenerateWorldMap").GetValue();
                }
            }
            else GenerateRealmMap(mm, r);
            mm.Reset();                                      // new texture objects (Minimap.Reset)
            tr.Method("ClearPins").GetValue();
            // ClearPins drops the departing context's pins, then LoadMapData reads map data for
            // the new context through the profile patches.
            tr.Method("LoadMapData").GetValue();
            Switches++;
            RealmsPlugin.Log.LogInfo($"VGR map context -> {(r == null ? "Valheim" : r.Id)} (pixel {mm.m_pixelSize:0.00} m)");
        }

        /// <summary>
        /// Samples biome and height at each pixel's centre, with rows along z and columns along x
        /// around the realm's centre. With n = 2048 and half = 1024, column 0 lies at Cx - 1023.5
        /// px and column 2047 at Cx + 1023.5 px. Colours come from the Minimap's private colour
        /// methods bound to this instance, and heights are stored as half floats.
        /// </summary>
        private static MapData Build(Minimap mm, RealmDef r, float px)
        {
            int n = mm.m_textureSize;
            int half = n / 2;
            float h2 = px / 2f;
            var pixF = (Func<Heightmap.Biome, Color>)Delegate.CreateDelegate(
                typeof(Func<Heightmap.Biome, Color>), mm, AccessTools.Method(typeof(Minimap), "GetPixelColor"));
            var maskF = (Func<float, float, float, Heightmap.Biome, Color>)Delegate.CreateDelegate(
                typeof(Func<float, float, float, Heightmap.Biome, Color>), mm, AccessTools.Method(typeof(Minimap), "GetMaskColor"));
            var d = new MapData { Map = new Color32[n * n], Mask = new Color32[n * n], H = new ushort[n * n], Px = px };
            var wg = WorldGenerator.instance;
            double ox = r.Cx, oz = r.Cz;
            // thread-safe: biome noise, per-pixel arrays
            Parallel.For(0, n, i =>
            {
                float z = (float)(oz + (i - half) * px + h2);
                for (int j = 0; j < n; j++)
                {
                    float x = (float)(ox + (j - half) * px + h2);
                    var b = wg.GetBiome(x, z, 0.02f, false);
                    float bh = wg.GetBiomeHeight(b, x, z, out _, false, true);
                    // Row-major index. Each parallel row writes only its own slice of the arrays,
                    // so no locking is needed.
                    int q = i * n + j;
                    d.Map[q] = pixF(b);
                    d.Mask[q] = maskF(x, z, bh, b);
                    d.H[q] = Mathf.FloatToHalf(bh);
                }
            });
            return d;
        }

        private static void GenerateRealmMap(Minimap mm, RealmDef r)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            string key = r.Id + "|" + mm.m_pixelSize.ToString("0.000");
            // On a miss the build runs synchronously on the calling thread and stalls that frame.
            bool hit = _cache.TryGetValue(key, out var data);
            if (hit) CacheHits++;
            else { data = Build(mm, r, mm.m_pixelSize); Builds++; _cache[key] = data; LastBuildMs = sw.Elapsed.TotalMilliseconds; }
            _lru.Remove(key); _lru.Add(key);
            // Keeps at most three recently shown realms, evicting the oldest shown key first.
            while (_lru.Count > 3) { _cache.Remove(_lru[0]); _lru.RemoveAt(0); }
            var tr = Traverse.Create(mm);
            var map = tr.Field("m_mapTexture").GetValue<Texture2D>();
            var mask = tr.Field("m_forestMaskTexture").GetValue<Texture2D>();
            var height = tr.Field("m_heightTexture").GetValue<Texture2D>();
            map.SetPixels32(data.Map); map.Apply();
            mask.SetPixels32(data.Mask); mask.Apply();
            // Apply uploads each texture to the GPU, so this part must run on the main thread.
            height.SetPixelData(data.H, 0); height.Apply();
            RealmsPlugin.Log.LogInfo(string.Format("VGR realm map {0}: {1:0} ms ({2}; builds {3}, cache hits {4})",
                r.Id, sw.Elapsed.TotalMilliseconds, hit ? "cached" : "built", Builds, CacheHits));
        }
    }

    /// <summary>drives the switch; a failing context turns itself off instead of breaking the map</summary>
    [HarmonyPatch(typeof(Minimap), "Update")]
    internal static class P_MinimapTick
    {
        /// <summary>
        /// Any exception turns the feature off until something sets Enabled again, leaving the map
        /// in whatever context it was in.
        /// </summary>
        private static void Postfix(Minimap __instance)
        {
            if (!MapContext.Enabled) return;
            try { MapContext.Tick(__instance); }
            catch (Exception e) { MapContext.Enabled = false; RealmsPlugin.Log.LogError("VGR map context off: " + e); }
        }
    }

    [HarmonyPatch(typeof(Minimap), "WorldToMapPoint")]
    internal static class P_WorldToMapPoint
    {
        private static void Prefix(ref Vector3 p)
        {
            // Moves a world point into the realm's frame before the game's conversion, which
            // assumes a map centred on zero. Example: with a realm at Cx 20000, world x 20100
            // becomes 100.
            if (MapContext.Current != null) { p.x -= (float)MapContext.Ox; p.z -= (float)MapContext.Oz; }
        }
    }

    [HarmonyPatch(typeof(Minimap), "WorldToPixel")]
    internal static class P_WorldToPixel
    {
        private static void Prefix(ref Vector3 p)
        {
            // Applies the same shift as WorldToMapPoint, for pixel lookups.
            if (MapContext.Current != null) { p.x -= (float)MapContext.Ox; p.z -= (float)MapContext.Oz; }
        }
    }

    [HarmonyPatch(typeof(Minimap), "MapPointToWorld")]
    internal static class P_MapPointToWorld
    {
        private static void Postfix(ref Vector3 __result)
        {
            // Reverses the shift on the way out, so map clicks land at real world coordinates.
            if (MapContext.Current != null) { __result.x += (float)MapContext.Ox; __result.z += (float)MapContext.Oz; }
        }
    }

    /// <summary>vanilla world map generation is skipped while a realm context is active</summary>
    [HarmonyPatch(typeof(Minimap), "GenerateWorldMap")]
    internal static class P_GenerateWorldMap
    {
        /// <summary>
        /// Returning false skips the game's method, so nothing repaints the realm textures with
        /// vanilla terrain while a realm is shown.
        /// </summary>
        private static bool Prefix() { return MapContext.Current == null; }
    }

    /// <summary>profile map store follows the world; vanilla unchanged; guarded by context</summary>
    [HarmonyPatch(typeof(PlayerProfile), "SetMapData")]
    internal static class P_ProfileSetMap
    {
        private static bool Prefix(PlayerProfile __instance, byte[] data)
        {
            // Vanilla context, no network object or a zero world uid all fall through to the
            // game's own storage.
            if (MapContext.Current == null || ZNet.instance == null) return true;
            long uid = ZNet.instance.GetWorldUID();
            if (uid == 0) return true;
            var m = AccessTools.Method(typeof(PlayerProfile), "GetWorldData");
            // Stores the data in the profile's per-world record under the mixed key, so each realm
            // keeps its own explored map beside the vanilla one.
            object wd = m.Invoke(__instance, new object[] { MapContext.Key(uid) });
            Traverse.Create(wd).Field("m_mapData").SetValue(data);
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerProfile), "GetMapData")]
    internal static class P_ProfileGetMap
    {
        private static bool Prefix(PlayerProfile __instance, ref byte[] __result)
        {
            if (MapContext.Current == null || ZNet.instance == null) return true;
            var m = AccessTools.Method(typeof(PlayerProfile), "GetWorldData");
            // Reads from the same mixed key that SetMapData writes.
            object wd = m.Invoke(__instance, new object[] { MapContext.Key(ZNet.instance.GetWorldUID()) });
            __result = Traverse.Create(wd).Field("m_mapData").GetValue<byte[]>();
            return false;
        }
    }
}
