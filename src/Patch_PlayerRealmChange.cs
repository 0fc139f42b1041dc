/*
 * While the local player is inside a realm, the game's biome discovery banner is blocked and a
 * realm-specific banner is shown instead. Each realm's explored terrain is also laid over the
 * Large map. Harmony prefixes on Player clear the cached biome when the realm changes, and they
 * use the shared RealmNames.SuppressBanner flag to hide the vanilla banner while showing their
 * own. A postfix on Minimap.Update calls RealmOverlay.Tick every frame, which widens the zoom
 * limit, lazily builds one terrain texture per realm, masks it with that realm's stored
 * exploration data and positions it from the map image's uvRect. Opening the Large map marks every
 * overlay dirty, so exploration is read again.
 */
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SymeNix
{
    // When the local player moves into a different realm, the cached biome is cleared
    // so that `UpdateBiome` computes it again.
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateBiome))]
    static class P_PlayerRealmChange
    {
        /// <summary>
        /// Reflected accessor to the player's private cached biome field, which the prefix sets to
        /// null.
        /// </summary>
        static readonly AccessTools.FieldRef<Player, BiomeSector> Cur =
            AccessTools.FieldRefAccess<Player, BiomeSector>("m_currentBiomeData");
        /// <summary>
        /// Last realm seen, null outside every realm; _init lets the very first call still clear
        /// the cache even when that realm is null.
        /// </summary>
        static RealmDef _last;
        static bool _init;

        static void Prefix(Player __instance)
        {
            if (!RealmNames.Enabled || __instance != Player.m_localPlayer) return;
            var now = RealmNames.At(__instance.transform.position);
            // Fires on the first call and whenever RealmNames.At returns a different realm than
            // before, including on entering or leaving a realm.
            if (!_init || now != _last)
            {
                _init = true; _last = now;
                Cur(__instance) = null;
            }
        }
    }

    // Inside a realm, vanilla's banner is suppressed and a banner carrying the
    // realm-specific biome label is shown instead, once per label.
    [HarmonyPatch(typeof(Player), nameof(Player.AddKnownBiome))]
    static class P_PlayerKnownBiome
    {
        /// <summary>
        /// Accessor to the player's private set of known biome names; realm labels go into this
        /// same set, which is what limits each label's banner to one showing.
        /// </summary>
        static readonly AccessTools.FieldRef<Player, System.Collections.Generic.HashSet<string>> Known =
            AccessTools.FieldRefAccess<Player, System.Collections.Generic.HashSet<string>>("m_knownBiome");

        static void Prefix(Player __instance, BiomeSector biome)
        {
            if (!RealmNames.Enabled || __instance != Player.m_localPlayer) return;
            var r = RealmNames.At(__instance.transform.position);
            if (r == null) return; // outside any realm the vanilla banner is kept
            // Raised before the original AddKnownBiome runs, so any ShowBiomeFoundMsg call it
            // makes is skipped by P_BiomeBanner.
            RealmNames.SuppressBanner = true;
            var label = RealmNames.Label(r, biome.GetName(false));
            var k = Known(__instance);
            // The flag is lowered only around this mod's own ShowBiomeFoundMsg call so that banner
            // gets past P_BiomeBanner, then raised again for the rest of AddKnownBiome. If the set
            // is null or already holds the label, no banner appears at all.
            if (k != null && !k.Contains(label)) { k.Add(label); RealmNames.SuppressBanner = false; MessageHud.instance.ShowBiomeFoundMsg(label, true); RealmNames.SuppressBanner = true; RealmNames.LastBanner = label; }
        }

        /// <summary>
        /// Lowers the flag after the original method, so banners shown from other callers are not
        /// blocked.
        /// </summary>
        static void Postfix() => RealmNames.SuppressBanner = false;
    }

    [HarmonyPatch(typeof(MessageHud), nameof(MessageHud.ShowBiomeFoundMsg))]
    static class P_BiomeBanner
    {
        /// <summary>
        /// A Harmony bool prefix returning false skips the original, so the banner is dropped while
        /// the flag is set.
        /// </summary>
        static bool Prefix() => !RealmNames.SuppressBanner;
    }

    // Overlay layer on the Large map: one texture per realm showing its explored
    // terrain, positioned from the map image's visible uvRect.
    public static class RealmOverlay
    {
        /// <summary>
        /// Per-realm overlay state. Base caches the realm's full terrain colors. Explored is the
        /// explored-cell count from the last refresh. Dirty starts true so the first Tick refreshes
        /// the entry.
        /// </summary>
        sealed class Entry { public RealmDef R; public RawImage Img; public TextMeshProUGUI Label; public Texture2D Tex; public Color32[] Base; public int Explored; public bool Dirty = true; }
        static readonly System.Collections.Generic.Dictionary<string, Entry> _entries = new System.Collections.Generic.Dictionary<string, Entry>();
        /// <summary>
        /// Private Minimap methods reached by reflection: one maps a world position to map
        /// coordinates through out parameters, the other returns a biome's map color.
        /// </summary>
        static readonly System.Reflection.MethodInfo WorldToMapPoint = AccessTools.Method(typeof(Minimap), "WorldToMapPoint");
        static readonly System.Reflection.MethodInfo GetPixelColor = AccessTools.Method(typeof(Minimap), "GetPixelColor");
        public const int Size = 512;
        /// <summary>
        /// Diagnostic counters: Built counts BuildBase runs, Shown counts the overlays visible in
        /// the latest Tick.
        /// </summary>
        public static int Built, Shown;
        /// <summary>
        /// -1 means not yet captured; the first Tick stores the game's own max zoom here so it can
        /// be restored later.
        /// </summary>
        public static float VanillaMaxZoom = -1f;

        public static void MarkDirty(string id) { Entry e; if (id != null && _entries.TryGetValue(id, out e)) e.Dirty = true; }
        public static void MarkAllDirty() { foreach (var e in _entries.Values) e.Dirty = true; }
        /// <summary>
        /// Produces entries such as "id:shown/123px" for every cached realm.
        /// </summary>
        public static string Report() { var a = new System.Collections.Generic.List<string>(); foreach (var e in _entries.Values) a.Add(e.R.Id + ":" + (e.Img && e.Img.enabled ? "shown" : "hidden") + "/" + e.Explored + "px"); return string.Join(", ", a.ToArray()); }

        static RectTransform _root;

        // single clipping viewport parented to the Large map image: the RectMask2D
        // hides realm textures where they extend beyond the map image
        static void EnsureRoot(Minimap mm)
        {
            if (_root) return;
            _root = new GameObject("VGR_RealmOverlays", typeof(RectTransform), typeof(RectMask2D)).GetComponent<RectTransform>();
            _root.SetParent(mm.m_mapImageLarge.transform, false);
            _root.anchorMin = Vector2.zero; _root.anchorMax = Vector2.one; _root.offsetMin = Vector2.zero; _root.offsetMax = Vector2.zero;
            // As the first child it is drawn before the map image's other children, so those
            // render over the overlays.
            _root.SetAsFirstSibling();
        }

        static Entry Get(Minimap mm, RealmDef r)
        {
            // A cache hit needs the same RealmDef object under that Id; a different object with
            // the same Id rebuilds the entry.
            Entry e; if (_entries.TryGetValue(r.Id, out e) && e.R == r) return e;
            // Destroying the stale image object also removes its label, which is parented to it;
            // its texture is destroyed apart.
            if (e != null && e.Img) Object.Destroy(e.Img.gameObject);
            if (e != null && e.Tex) Object.Destroy(e.Tex);
            e = new Entry { R = r };
            var go = new GameObject("VGR_Realm_" + r.Id, typeof(RectTransform), typeof(RawImage));
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(_root, false);
            // With the anchor at the root's bottom-left corner and a centered pivot,
            // anchoredPosition is the realm center measured from that corner, which is how Tick
            // computes it.
            rt.anchorMin = rt.anchorMax = Vector2.zero; rt.pivot = new Vector2(0.5f, 0.5f);
            e.Img = go.GetComponent<RawImage>();
            e.Img.raycastTarget = false;
            e.Img.enabled = false;
            e.Tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            e.Tex.wrapMode = TextureWrapMode.Clamp;
            e.Tex.filterMode = FilterMode.Bilinear;
            e.Tex.name = "VGR realm overlay " + r.Id;
            e.Img.texture = e.Tex;
            // realm title text
            var lg = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
            var lrt = lg.GetComponent<RectTransform>(); lrt.SetParent(rt, false);
            // The label is anchored at the image center; Tick then moves it above the image's top
            // edge.
            lrt.anchorMin = lrt.anchorMax = new Vector2(0.5f, 0.5f); lrt.sizeDelta = new Vector2(400, 60);
            e.Label = lg.GetComponent<TextMeshProUGUI>();
            e.Label.raycastTarget = false;
            var lt = mm.m_biomeNameLarge as TextMeshProUGUI;
            // Borrows the font and material of the Large map's biome name when that is a
            // TextMeshProUGUI.
            if (lt) { e.Label.font = lt.font; e.Label.fontSharedMaterial = lt.fontSharedMaterial; }
            e.Label.fontSize = 28; e.Label.alignment = TextAlignmentOptions.Center;
            e.Label.color = new Color(1f, 0.92f, 0.75f, 1f);
            e.Label.text = r.Id; e.Label.enableWordWrapping = false;
            _entries[r.Id] = e;
            return e;
        }

        const int W = Size, H = Size;

        static Color32[] BuildBase(Minimap mm, RealmDef r)
        {
            // Binds the private color lookup to this Minimap instance so it can be called once per
            // pixel.
            var getPix = (System.Func<Heightmap.Biome, Color>)System.Delegate.CreateDelegate(
                typeof(System.Func<Heightmap.Biome, Color>), mm, GetPixelColor);
            var wg = WorldGenerator.instance;
            var c = new Color32[W * H];
            // The texture covers a square of half-width Radius + 200 around the realm center. For
            // Radius 1000 that is 2400 m across, so step = 2400 / 512 ≈ 4.69 m per pixel.
            double ext = r.Radius + 200, step = 2 * ext / W;
            var elev = new float[W * H]; var biome = new Heightmap.Biome[W * H];
            // Rows are sampled in parallel; each iteration writes only its own row's indices in
            // biome and elev.
            System.Threading.Tasks.Parallel.For(0, H, i =>
            {
                for (int j = 0; j < W; j++)
                {
                    float wx = (float)(r.Cx - ext + (j + 0.5) * step), wz = (float)(r.Cz - ext + (i + 0.5) * step);
                    var b = wg.GetBiome(wx, wz, 0.02f, false); biome[i * W + j] = b;
                    Color _; elev[i * W + j] = wg.GetBiomeHeight(b, wx, wz, out _, false, true);
                }
            });
            for (int i = 0; i < H; i++) for (int j = 0; j < W; j++)
            {
                int k = i * W + j;
                float e = elev[k];
                // Offset of the pixel center from the realm center; cells outside the inscribed
                // circle of radius ext become fully transparent.
                double dx = (j + 0.5) * step - ext, dz = (i + 0.5) * step - ext;
                if (dx * dx + dz * dz > ext * ext) { c[k] = new Color32(0, 0, 0, 0); continue; } // clipped to circle
                // below 30 m the terrain is drawn as water, darker with depth
                if (e < 30f)
                {
                    // Depth factor: at 10 m it is 0.5, halfway between the two blues; at -10 m or
                    // lower it reaches the darker color.
                    float d = Mathf.Clamp01((30f - e) / 40f);
                    c[k] = Color.Lerp(new Color(0.38f, 0.52f, 0.62f), new Color(0.16f, 0.26f, 0.38f), d);
                }
                else
                {
                    // Height rise toward the next column and the next row. At the last column or
                    // row the index clamps to the pixel itself, giving 0.
                    float eR = elev[i * W + Mathf.Min(j + 1, W - 1)] - e, eU = elev[Mathf.Min(i + 1, H - 1) * W + j] - e;
                    // Rising neighbors darken and falling ones brighten. A rise of 2 m and 1 m
                    // gives 1 - 3 * 0.08 = 0.76, and the clamp keeps the factor between 0.65 and
                    // 1.2.
                    float sh = Mathf.Clamp(1f - (eR + eU) * 0.08f, 0.65f, 1.2f);
                    // Multiplying the color also scales alpha, so alpha is set back to 1 before
                    // the conversion to Color32.
                    var bc = getPix(biome[k]) * sh; bc.a = 1f; c[k] = bc;
                }
            }
            Built++;
            return c;
        }

        static bool[] Explored(RealmDef r, out int count)
        {
            count = 0;
            var prof = Game.instance?.GetPlayerProfile();
            if (prof == null || ZNet.instance == null) return null;
            // Each realm's map data is looked up in the profile under the world UID XORed with a
            // hash of the realm Id.
            long uid = ZNet.instance.GetWorldUID() ^ (long)MapContext.Hash(r.Id);
            var data = Traverse.Create(AccessTools.Method(typeof(PlayerProfile), "GetWorldData").Invoke(prof, new object[] { uid })).Field("m_mapData").GetValue<byte[]>();
            if (data == null || data.Length == 0) return null;
            var pkg = new ZPackage(data);
            int ver = pkg.ReadInt();
            // From version 7 on, the rest of the payload sits in a compressed inner package.
            if (ver >= 7) pkg = pkg.ReadCompressedPackage();
            int tex = pkg.ReadInt();
            // Data older than version 5, or with no texture size, yields null, which Refresh
            // treats as nothing explored.
            if (tex <= 0 || ver < 5) return null;
            var px = pkg.ReadByteArray(tex * tex);
            var ex = new bool[Size * Size];
            // Source cells per overlay cell along each axis. A 2048 texture gives 4, so each
            // overlay pixel covers a 4 by 4 block. A texture smaller than 512 gives 0, no block is
            // scanned and the count stays 0.
            int stride = tex / Size;
            for (int i = 0; i < Size; i++) for (int j = 0; j < Size; j++)
            {
                bool any = false;
                // Scanning stops at the first non-zero byte: the break leaves the inner loop and
                // the !any test ends the outer one.
                for (int a = 0; a < stride && !any; a++) for (int b = 0; b < stride; b++)
                    if (px[(i * stride + a) * tex + j * stride + b] != 0) { any = true; break; }
                if (any) { ex[i * Size + j] = true; count++; }
            }
            return ex;
        }

        static void Refresh(Minimap mm, Entry e)
        {
            // Cleared first, so a realm without data stays hidden until MarkDirty or MarkAllDirty
            // sets the flag again.
            e.Dirty = false;
            int cnt; var exRaw = Explored(e.R, out cnt);
            e.Explored = cnt;
            if (exRaw == null || cnt == 0) { e.Img.enabled = false; e.Label.enabled = false; return; }
            // Terrain colors are built only on the first successful refresh and reused after that;
            // later refreshes redo only the exploration mask.
            if (e.Base == null) e.Base = BuildBase(mm, e.R);
            var colors = new Color32[W * H];
            // Unexplored cells keep their color but get alpha 0.
            for (int k = 0; k < colors.Length; k++) { var a = e.Base[k]; if (!exRaw[k]) a.a = 0; colors[k] = a; }
            e.Tex.SetPixels32(colors); e.Tex.Apply();
            e.Img.enabled = true;
            e.Label.enabled = true;
        }

        // Large map only, and only while MapContext is null.
        public static void Tick(Minimap mm)
        {
            bool active = mm.m_mode == Minimap.MapMode.Large && MapContext.Current == null;
            // Runs in every mode, before the active check, so the zoom limit is adjusted even
            // while the Large map is closed.
            if (VanillaMaxZoom < 0f) VanillaMaxZoom = mm.m_maxZoom;
            // widen the Large map's max zoom so every realm fits
            double ext = 0; foreach (var r in Realms.All) ext = System.Math.Max(ext, System.Math.Max(System.Math.Abs(r.Cx), System.Math.Abs(r.Cz)) + r.Radius + 600);
            // With textureSize 2048 and pixelSize 12 (24576 m) and a realm at Cx 20000 with Radius
            // 1000, ext is 21600, so want = 43200 / 24576 * 1.05 ≈ 1.85. With no realms, or while
            // MapContext.Current is set, want is the vanilla limit.
            float want = MapContext.Current == null ? Mathf.Max(VanillaMaxZoom, (float)(2 * ext / (mm.m_textureSize * mm.m_pixelSize)) * 1.05f) : VanillaMaxZoom;
            // The tolerance avoids rewriting the limit every frame; the current zoom is pulled
            // down when it is above a lowered limit.
            if (System.Math.Abs(mm.m_maxZoom - want) > 0.0001f) { mm.m_maxZoom = want; if (mm.LargeZoom > want) mm.LargeZoom = want; }
            if (!active)
            {
                if (_root) _root.gameObject.SetActive(false);
                return;
            }
            EnsureRoot(mm);
            _root.gameObject.SetActive(true);
            var uv = mm.m_mapImageLarge.uvRect;
            var rect = _root.rect; // viewport in _root's pixel space
            bool built = false;
            Shown = 0;
            foreach (var r in Realms.All)
            {
                var e = Get(mm, r);
                // At most one dirty entry is refreshed per Tick, which spreads texture builds over
                // frames. The others keep their previous state and stay dirty for later frames.
                if (e.Dirty && !built) { Refresh(mm, e); built = true; }
                if (!e.Img.enabled) continue;
                Shown++;
                // world -> minimap pixel
                object[] op = { new Vector3((float)r.Cx, 0, (float)r.Cz), 0f, 0f };
                // Invoke writes the out parameters back into the array, so the results are read
                // from slots 1 and 2.
                WorldToMapPoint.Invoke(mm, op);
                float px = (float)op[1], py = (float)op[2];
                // Overlay width in the same units as px and py: the realm diameter plus 400 m,
                // divided by the map's world width.
                float sz = (float)(2 * (r.Radius + 200) / (mm.m_pixelSize * mm.m_textureSize));
                // map coordinates are normalized by the image's visible uvRect into
                // `_root`'s local space; the mask clips what lies outside it
                var rt = e.Img.rectTransform;
                // Example: with uvRect xMin 0.4 and width 0.2, a center at 0.5 in a
                // 1000-pixel-wide viewport lands at x = 0.1 / 0.2 * 1000 = 500.
                rt.anchoredPosition = new Vector2((px - uv.xMin) / uv.width * rect.width, (py - uv.yMin) / uv.height * rect.height);
                rt.sizeDelta = new Vector2(sz / uv.width * rect.width, sz / uv.height * rect.height);
                // Half the image height plus 18 puts the label just above the overlay's top edge.
                e.Label.rectTransform.anchoredPosition = new Vector2(0, rt.sizeDelta.y * 0.5f + 18);
                // Text is sized at 12 percent of the overlay height, so 200 pixels give 24,
                // clamped to the range 16 to 34.
                e.Label.fontSize = Mathf.Clamp(rt.sizeDelta.y * 0.12f, 16, 34);
            }
        }
    }

    [HarmonyPatch(typeof(Minimap), "Update")]
    static class P_RealmOverlayTick
    {
        static bool _wasLarge;
        static void Postfix(Minimap __instance)
        {
            // While MapContext is disabled nothing here runs, including the zoom change and the
            // _wasLarge tracking.
            if (!MapContext.Enabled) return;
            bool large = __instance.m_mode == Minimap.MapMode.Large;
            // opening the Large map marks every realm overlay for a refresh
            if (large && !_wasLarge) RealmOverlay.MarkAllDirty();
            _wasLarge = large;
            // Exceptions are logged here rather than escaping from Minimap.Update.
            try { RealmOverlay.Tick(__instance); }
            catch (System.Exception e) { RealmsPlugin.Log.LogError("VGR realm overlay: " + e); }
        }
    }
}
