/*
 * Create sets the art folder and lore file beside the plugin, loads the lore, and puts this
 * component on a GameObject kept across scene loads. Each frame Update watches the local player.
 * Early in a teleport whose target lies in a different realm than the player's position, it calls
 * Begin. Begin builds the overlay canvas on first use, queues the transit slide and any realm
 * slide, and sets the name and a lore line from PickLine. Update then fades the overlay in and
 * crossfades to the next slide. Once the teleport ends it fades the overlay out and disables the
 * canvas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SymeNix
{
    // A Valheim-style loading screen shown during a teleport between realms, in both directions: a
    // transit slide, the destination's own slide, the destination name, and a lore line drawn from the
    // set for that destination. Built at runtime so no AssetBundle or scene edits are needed.
    public class LoadingScreens : MonoBehaviour
    {
        /// <summary>
        /// Set by Create to the component it adds.
        /// </summary>
        public static LoadingScreens Instance;
        /// <summary>
        /// Folder holding the slide images: the "loading" subfolder of the plugin directory given
        /// to Create.
        /// </summary>
        public static string ArtDir;

        Canvas _canvas;
        /// <summary>
        /// _a holds the current slide at full opacity; _b sits above it and fades in the next slide
        /// during a crossfade.
        /// </summary>
        RawImage _a;
        RawImage _b;
        Image _band;
        TextMeshProUGUI _title;
        TextMeshProUGUI _sub;
        TextMeshProUGUI _titleSh;
        TextMeshProUGUI _subSh;
        CanvasGroup _group;
        /// <summary>
        /// True from Begin until Update sees the teleport end; the overlay then fades out while
        /// this stays false.
        /// </summary>
        bool _active;
        /// <summary>
        /// Seconds spent on the current slide, in unscaled time; reset to zero each time a slide
        /// change completes.
        /// </summary>
        float _t;
        /// <summary>
        /// Overall overlay opacity from 0 to 1, copied to the CanvasGroup every visible frame.
        /// </summary>
        float _alpha;
        /// <summary>
        /// Index in _slides of the slide now shown in _a.
        /// </summary>
        int _slide;
        const float SlideTime = 2.6f; // seconds each slide holds
        const float Fade = 0.8f;      // seconds each crossfade takes

        // And the lore table, loading_lore.csv. One line is picked at random per warp and shown
        // underneath the name. Editing it is picked up live while the game is running.
        public static string LoreFile;
        /// <summary>
        /// Write time of the lore file when it was last read; LoadLore rereads only when this
        /// differs.
        /// </summary>
        static DateTime s_loreTime;
        /// <summary>
        /// Lore lines keyed by lower-case realm id, each flagged as tip or flavour, in file order.
        /// </summary>
        static readonly Dictionary<string, List<(bool tip, string text)>> s_lore = new Dictionary<string, List<(bool tip, string text)>>();
        public static string LastLine { get { return s_lastLine; } }
        /// <summary>
        /// Text of the last line PickLine returned, shared across all destinations.
        /// </summary>
        static string s_lastLine = "";
        static readonly System.Random s_rng = new System.Random();
        /// <summary>
        /// Each usable line is realm_id|kind|text, where kind "tip" (any case) marks a tip and
        /// anything else is flavour. Splitting into at most three parts lets the text itself
        /// contain '|': "testn|tip|Stay near | the roots" gives id testn, a tip, and text "Stay
        /// near | the roots". Blank lines, '#' lines, lines with fewer than two '|', a header row
        /// whose first field is realm_id, and rows with empty text are skipped.
        /// </summary>
        static void LoadLore()
        {
            try
            {
                if (LoreFile == null || !File.Exists(LoreFile)) return;
                var t = File.GetLastWriteTimeUtc(LoreFile);
                // Skips the reread when the file is unchanged, but an empty table is reread on
                // every call.
                if (t == s_loreTime && s_lore.Count > 0) return;
                s_loreTime = t;
                // Clears before reading, so a set removed from the file disappears; an exception
                // partway leaves the lines read so far.
                s_lore.Clear();
                int n = 0;
                foreach (var raw in File.ReadAllLines(LoreFile))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    var p = line.Split(new[] { '|' }, 3);
                    if (p.Length < 3 || p[0].Trim().Equals("realm_id", StringComparison.OrdinalIgnoreCase)) continue;
                    string id = p[0].Trim().ToLowerInvariant();
                    string text = p[2].Trim();
                    if (text.Length == 0) continue;
                    if (!s_lore.TryGetValue(id, out var list)) s_lore[id] = list = new List<(bool, string)>();
                    list.Add((p[1].Trim().Equals("tip", StringComparison.OrdinalIgnoreCase), text));
                    n++;
                }
                RealmsPlugin.Log.LogInfo("GALRERA loading lore: " + n + " lines for " + s_lore.Count + " realms from " + LoreFile);
            }
            catch (Exception e) { RealmsPlugin.Log.LogWarning("GALRERA loading lore not read: " + e.Message); }
        }

        // Which lore set a destination uses. A realm's own set if it has one; linked or imported
        // realms without one use the "link" set.
        static string LoreKey(string dest)
        {
            // No destination means the return to Valheim, which uses the "valheim" set.
            if (string.IsNullOrEmpty(dest)) return "valheim";
            var rd = Realms.Find(dest);
            // Only an exact set for the realm's id keeps an imported or linked realm off the
            // "link" set; suffix stripping is not tried for them.
            if (rd != null && (rd.Imported || !string.IsNullOrEmpty(rd.LinkedFrom)) && !s_lore.ContainsKey(dest.ToLowerInvariant()))
                return "link";
            // Strip suffixes (after '_', '-' or ' ', then trailing digits) until a set matches.
            string k = dest.ToLowerInvariant();
            // Example: "shard32" has no separator, so trailing digits are trimmed to "shard"; if
            // no "shard" set exists, trimming changes nothing more and the loop stops. "testn_2"
            // first becomes "testn". A separator at index 0 is never cut.
            while (k.Length > 0 && !s_lore.ContainsKey(k))
            {
                int i = k.LastIndexOfAny(new[] { '_', '-', ' ' });
                if (i > 0) { k = k.Substring(0, i); continue; }
                string stripped = k.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
                if (stripped == k || stripped.Length <= 0) break;
                k = stripped;
            }
            // The key returned may name a set the table lacks, such as "valheim" or "link";
            // PickLine then falls back to the transit set.
            if (!s_lore.ContainsKey(k)) return "yggdrasil_transit";
            return k;
        }
        public static string PickLine(string dest)
        {
            // Rereads the lore file if it changed, so edits apply on the next warp.
            LoadLore();
            var list = s_lore.TryGetValue(LoreKey(dest), out var l) && l.Count > 0 ? l : null;
            // Falls back to the transit set, and returns empty text when that is missing or empty
            // too; Begin then uses built-in text.
            if (list == null && (!s_lore.TryGetValue("yggdrasil_transit", out list) || list.Count == 0)) return "";
            // A tip shows on about one warp in four when the set has flavour lines too, and the line
            // shown last is not repeated while there is another to pick.
            var tips = list.Where(x => x.tip).ToList();
            var flavour = list.Where(x => !x.tip).ToList();
            // With 2 tips and 6 flavour lines, tips are drawn with probability 0.25 and flavour
            // otherwise. A set of only tips always draws a tip, and a set without tips always
            // draws flavour.
            var pool = (tips.Count > 0 && (flavour.Count == 0 || s_rng.NextDouble() < 0.25) ? tips : flavour)
                .Where(x => x.text != s_lastLine).ToList();
            // If dropping the last line emptied the chosen half, the whole set minus that line is
            // used; if the set holds just that one line, it repeats.
            if (pool.Count == 0) pool = list.Where(x => x.text != s_lastLine).ToList();
            if (pool.Count == 0) pool = list;
            s_lastLine = pool[s_rng.Next(pool.Count)].text;
            return s_lastLine;
        }

        // Slides are looked up in the loading folder by name: the transit slide first, then
        // realm_loading_<id> if the destination has one.
        readonly Dictionary<string, Texture2D> _tex = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Slide names in play order: the transit slide first, then at most one realm slide.
        /// </summary>
        List<string> _slides = new List<string>();
        string _dest = "";
        /// <summary>
        /// Summary of the last screen for the log: label, slide chain and lore line.
        /// </summary>
        public static string LastShown = "";

        /// <summary>
        /// Must run before any warp screen, since until LoreFile is set LoadLore does nothing and
        /// PickLine returns empty text.
        /// </summary>
        public static void Create(string pluginDir)
        {
            ArtDir = Path.Combine(pluginDir, "loading");
            LoreFile = Path.Combine(pluginDir, "loading_lore.csv");
            LoadLore();
            var go = new GameObject("GALRERA_LoadingScreens");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<LoadingScreens>();
        }

        // UnityEngine.ImageConversion lives in a module this plugin does not reference. Resolve it by
        // name at runtime; if it is missing, no art loads and the slides stay empty.
        static readonly MethodInfo LoadImageM =
            Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                ?.GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) });
        /// <summary>
        /// False when the method could not be resolved or the bytes did not decode.
        /// </summary>
        static bool LoadImg(Texture2D t, byte[] b)
        {
            return LoadImageM != null && (bool)LoadImageM.Invoke(null, new object[] { t, b });
        }

        /// <summary>
        /// Looks up a slide by name in ArtDir, trying .jpg then .png. It caches the result,
        /// including null for a slide with no usable file, so the disk is searched once per name.
        /// </summary>
        Texture2D Tex(string name)
        {
            if (_tex.TryGetValue(name, out var t)) return t;
            string[] exts = { ".jpg", ".png" };
            foreach (var ext in exts)
            {
                string p = Path.Combine(ArtDir, name + ext);
                if (!File.Exists(p)) continue;
                // The 2x2 size is a placeholder; LoadImage resizes the texture to the image it
                // decodes.
                var tex = new Texture2D(2, 2, TextureFormat.RGB24, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, name = "GALRERA " + name };
                if (LoadImg(tex, File.ReadAllBytes(p))) { t = tex; break; }
                // A file that exists but fails to decode ends the search: the .png is not tried
                // and null is cached.
                UnityEngine.Object.Destroy(tex); t = null; break;
            }
            _tex[name] = t;
            return t;
        }

        /// <summary>
        /// Runs once, from the first Begin. Siblings are added in draw order, later ones on top:
        /// black backdrop, slide A, slide B, band, shadows, then the name and lore text.
        /// </summary>
        void Build()
        {
            // A canvas of its own, ScreenSpaceOverlay, drawn above everything.
            var canvasGo = new GameObject("Canvas", typeof(Canvas), typeof(CanvasScaler), typeof(CanvasGroup));
            canvasGo.transform.SetParent(transform, false);
            _canvas = canvasGo.GetComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 32000;
            var scaler = canvasGo.GetComponent<CanvasScaler>();
            // Layout values are in 1920x1080 reference units, scaled by an even blend of screen
            // width and height.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            _group = canvasGo.GetComponent<CanvasGroup>();
            // The overlay never catches clicks or focus, so input passes to the game beneath it.
            _group.blocksRaycasts = false;
            _group.interactable = false;
            // The black backdrop sits under both slides and shows through while they are
            // transparent.
            MakeImg(canvasGo.transform, "Black").color = Color.black;
            _a = MakeRaw(canvasGo.transform, "SlideA");
            _b = MakeRaw(canvasGo.transform, "SlideB");
            // A dim band across the bottom, so the name and lore line stay legible over any slide.
            var band = new GameObject("Band", typeof(RectTransform), typeof(Image));
            band.transform.SetParent(canvasGo.transform, false);
            var br = band.GetComponent<RectTransform>();
            // Anchored to the bottom edge across the full width, 220 units tall.
            br.anchorMin = new Vector2(0f, 0f); br.anchorMax = new Vector2(1f, 0f);
            br.pivot = new Vector2(0.5f, 0f);
            br.sizeDelta = new Vector2(0f, 220f);
            br.anchoredPosition = Vector2.zero;
            _band = band.GetComponent<Image>();
            _band.color = new Color(0.05f, 0.035f, 0.02f, 0.72f);
            _band.raycastTarget = false;
            // Shadows first, a few pixels down and right, so the warm name and lore line read off
            // a bright slide too.
            _titleSh = MakeText(canvasGo.transform, "TitleShadow", 76, new Vector2(3, 121));
            _subSh = MakeText(canvasGo.transform, "SubShadow", 29, new Vector2(2, 55));
            _titleSh.color = new Color(0.08f, 0.05f, 0.02f, 0.9f);
            _subSh.color = new Color(0.08f, 0.05f, 0.02f, 0.9f);
            _title = MakeText(canvasGo.transform, "Title", 76, new Vector2(0, 124));
            _sub = MakeText(canvasGo.transform, "Sub", 29, new Vector2(0, 58));
            // The lore line is smaller and on its own row, so it reads apart from the name. It wraps
            // rather than running off the screen.
            foreach (var lt in new[] { _sub, _subSh })
            {
                lt.enableWordWrapping = true;
                // Lore longer than the 1080 by 84 box is cut with an ellipsis.
                lt.rectTransform.sizeDelta = new Vector2(1080f, 84f);
                lt.alignment = TextAlignmentOptions.Center;
                lt.overflowMode = TextOverflowModes.Ellipsis;
            }
            _title.color = new Color(0.93f, 0.74f, 0.42f);
            _sub.color = new Color(0.82f, 0.72f, 0.56f);
        }

        /// <summary>
        /// Full-screen image stretched to its parent's edges with no offsets.
        /// </summary>
        static Image MakeImg(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var r = go.GetComponent<RectTransform>();
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
            r.offsetMin = r.offsetMax = Vector2.zero;
            var img = go.GetComponent<Image>();
            img.raycastTarget = false;
            return img;
        }
        static RawImage MakeRaw(Transform parent, string name)
        {
            // Art is cover-fitted: scaled to fill the screen at its own aspect, the overhang cropped,
            // never stretched, so a 16:9 image keeps its aspect on a 16:10 monitor. A narrower screen
            // crops the sides; that is the price of not distorting.
            var go = new GameObject(name, typeof(RectTransform), typeof(RawImage), typeof(AspectRatioFitter));
            go.transform.SetParent(parent, false);
            var fit = go.GetComponent<AspectRatioFitter>();
            fit.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
            fit.aspectRatio = 16f / 9f;
            var img = go.GetComponent<RawImage>();
            img.raycastTarget = false;
            // Slides start transparent; Begin and Update set their alpha.
            img.color = new Color(1, 1, 1, 0);
            return img;
        }
        /// <summary>
        /// Text is anchored at the bottom centre of the canvas and pos is the offset from there, so
        /// y 124 puts the name above the lore line at 58.
        /// </summary>
        static TextMeshProUGUI MakeText(Transform parent, string name, float size, Vector2 pos)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            var r = go.GetComponent<RectTransform>();
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0f);
            r.pivot = new Vector2(0.5f, 0.5f);
            r.sizeDelta = new Vector2(1600f, 100f);
            r.anchoredPosition = pos;
            var t = go.GetComponent<TextMeshProUGUI>();
            t.raycastTarget = false;
            t.alignment = TextAlignmentOptions.Center;
            t.fontSize = size;
            t.enableWordWrapping = false;
            // Borrows the font of the minimap's large biome label when that exists at build time;
            // otherwise the text keeps TextMesh Pro's default font.
            var f = Minimap.instance && Minimap.instance.m_biomeNameLarge ? Minimap.instance.m_biomeNameLarge as TextMeshProUGUI : null;
            if (f && f.font) t.font = f.font;
            return t;
        }

        // Sets up the slides and text for a warp to dest; an empty dest is the way back to Valheim.
        void Begin(string dest)
        {
            // The canvas is built on the first warp rather than in Create.
            if (_canvas == null) Build();
            _dest = dest;
            _slides.Clear();
            _slides.Add("realm_loading_yggdrasil_transit");
            var realm = string.IsNullOrEmpty(dest) ? null : "realm_loading_" + dest.ToLowerInvariant();
            // The realm slide is queued only if its image loads, so a realm without art shows the
            // transit slide alone.
            if (realm != null && Tex(realm) != null) _slides.Add(realm);
            _slide = 0;
            _t = 0f;
            _active = true;
            _a.texture = Tex(_slides[0]);
            // A slide without art stays transparent over the black backdrop: a raw image with no
            // texture would draw solid white.
            _a.color = _a.texture ? Color.white : new Color(1, 1, 1, 0);
            _b.color = new Color(1, 1, 1, 0);
            // Valheim is the return to the base game, named as the game names itself.
            string label = string.IsNullOrEmpty(dest) ? "Valheim" : dest;
            // One lore line for the arrival, from loading_lore.csv, chosen at random.
            string lore = PickLine(dest);
            // Built-in lines used when the lore table gives nothing.
            if (string.IsNullOrEmpty(lore)) lore = string.IsNullOrEmpty(dest) ? "returning along the roots of Yggdrasil" : "a realm of the World Tree";
            // Make sure the font atlas holds every glyph of the name and the lore line.
            if (_title.font) _title.font.TryAddCharacters(label + lore);
            _title.text = _titleSh.text = label;
            _sub.text = _subSh.text = lore;
            // For example: testN [realm_loading_yggdrasil_transit > realm_loading_testn] "a line".
            LastShown = _title.text + " [" + string.Join(" > ", _slides) + "] \"" + lore + "\"";
            RealmsPlugin.Log.LogInfo("GALRERA loading screen: " + LastShown);
        }

        void Update()
        {
            var player = Player.m_localPlayer;
            // MapContext.Enabled gates the whole screen; while it is false an open overlay fades
            // out.
            bool warping = player && player.IsTeleporting() && MapContext.Enabled;
            // Started once per warp, and only when the warp's target lies in a different realm (or
            // in Valheim) than where the player stands now.
            if (warping && !_active)
            {
                var target = MapContext.TeleportTarget(player);
                var td = Realms.At(target.x, target.z);
                // Begins only while the teleport timer is below 1.5, and compares the realm
                // objects at the target and at the player. A move from Valheim to Valheim (both
                // null) or within one realm shows nothing, and a realm with a null Id is labelled
                // like Valheim.
                if (MapContext.TeleportTimer(player) < 1.5f && td != Realms.At(player.transform.position.x, player.transform.position.z))
                    Begin(td == null ? "" : td.Id ?? "");
            }
            // Nothing to show once the warp is over and the fade-out has finished.
            if (!_active && _alpha <= 0f)
            {
                // Off entirely, not just invisible, so an idle overlay costs nothing.
                if (_canvas) _canvas.enabled = false;
                return;
            }
            if (_canvas) _canvas.enabled = true;
            float dt = Time.unscaledDeltaTime;
            // The teleport has ended: stop advancing slides and start fading out.
            if (_active && !warping) _active = false;
            // Unscaled time, so a paused or slowed game does not stall the fade. Fade-in takes 0.5
            // s and fade-out 0.6 s; at 60 fps the alpha rises by about 0.033 a frame and reaches 1
            // after about 30 frames.
            _alpha = Mathf.Clamp01(_alpha + (_active ? dt / 0.5f : -dt / 0.6f));
            _group.alpha = _alpha;
            // Slides freeze during the fade-out.
            if (!_active) return;
            _t += dt;
            // The last slide has no successor and holds until the warp ends.
            if (_slide < _slides.Count - 1 && _t > SlideTime)
            {
                // Crossfade progress: with SlideTime 2.6 and Fade 0.8, _t = 3.0 gives f = 0.5, and
                // f reaches 1 at _t = 3.4.
                float f = Mathf.Clamp01((_t - SlideTime) / Fade);
                // Assigns the texture only when it differs, not on every frame.
                if (_b.texture != Tex(_slides[_slide + 1])) _b.texture = Tex(_slides[_slide + 1]);
                _b.color = new Color(1, 1, 1, f);
                if (f >= 1f)
                {
                    _slide++;
                    // Swap: A takes the new slide at full opacity and B goes transparent. The
                    // timer restarts, so a following slide would hold another 2.6 s.
                    _a.texture = _b.texture; _a.color = Color.white;
                    _b.color = new Color(1, 1, 1, 0);
                    _t = 0f;
                }
            }
        }
    }
}
