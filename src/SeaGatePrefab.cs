/*
 * Builds ship-sized gate prefabs on top of a stone portal model, runs them in play, and places
 * them at sea. Before the original ZNetScene Awake runs, the patch copies the portal, scales its
 * effects, and strips its teleport parts, low colliders and triggers. It then scales the model,
 * clones one gate per realm tag with added box posts and lintel, and adds every copy to the
 * scene's prefab list. Each SeaGate checks for a partner every few seconds, lights its effects
 * when linked and near the local player, and takes its name from text input. Static helpers find
 * an open-sea site, level the seabed under both legs, clear the ship lane of obstacles and create
 * the gate's ZDO.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace SymeNix
{
    // Sea Gate: the Stone Portal model scaled up to ship size.
    // Each set has its own gate prefab NAME (VGR_SeaGate_<realm>).
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class P_SeaGatePrefab
    {
        /// <summary>
        /// Filled once, on the first successful build; each later Awake only adds these clones back
        /// to the prefab list.
        /// </summary>
        internal static readonly List<GameObject> _built = new List<GameObject>();

        // Bounds of a collider's own shape, in the root's local space.
        private static Bounds AnyBounds(Collider c, Transform root)
        {
            // Takes the collider's own shape box and moves its eight corners into the root's
            // space, so rotated or scaled child colliders give a box aligned to the root. A
            // collider type not listed, or a mesh collider with no mesh, gets a zero-size box far
            // off to the side, so the sill width test never matches it.
            var t = c.transform;
            Bounds local;
            if (c is BoxCollider box) local = new Bounds(box.center, box.size);
            else if (c is MeshCollider mesh && mesh.sharedMesh)
                local = mesh.sharedMesh.bounds;
            else if (c is SphereCollider s)
                local = new Bounds(s.center, Vector3.one * s.radius * 2f);
            else if (c is CapsuleCollider cc)
                local = new Bounds(cc.center, new Vector3(cc.radius * 2f, cc.height, cc.radius * 2f));
            else
                return new Bounds(new Vector3(9999f, 9999f, 9999f), Vector3.zero);
            // The box starts as the moved centre with zero size, and each corner then widens it.
            var ext = new Bounds(root.InverseTransformPoint(t.TransformPoint(local.center)), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i choose the sign on x, y and z; for example i = 5 (binary
                // 101) gives the corner (+x, -y, +z).
                Vector3 p = local.center + Vector3.Scale(local.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1,
                    (i & 4) == 0 ? -1 : 1));
                ext.Encapsulate(root.InverseTransformPoint(t.TransformPoint(p)));
            }
            return ext;
        }

        // Copy of the portal base, kept under an inactive holder.
        private static GameObject _holder;
        /// <summary>
        /// Stays null until a build gets past finding the portal, so the build runs at most once
        /// and later calls only register the prefabs.
        /// </summary>
        private static GameObject _prefab;

        // Particles, lights and sounds track the gate's size.
        internal static string ScaleEffects(GameObject root, float k)
        {
            int ps = 0, lt = 0, au = 0;
            foreach (var p in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                // k is a linear factor, so area-based amounts grow by k squared and distance-based
                // ones by k. For example, with k = 4 a limit of 1000 particles becomes 16000,
                // while 2000 would reach 32000 and is capped at 20000.
                var shape = p.main;
                // Keep particle *size* vanilla: grow only the source area
                // and match the particle count to it.
                shape.scalingMode = ParticleSystemScalingMode.Shape;
                shape.maxParticles = Mathf.Min(20000, (int)(shape.maxParticles * k * k));
                var em = p.emission;
                em.rateOverTimeMultiplier *= k * k;
                em.rateOverDistanceMultiplier *= k;
                ps++;
            }
            foreach (var l in root.GetComponentsInChildren<Light>(true))
            {
                l.range *= k;
                lt++;
            }
            foreach (var s in root.GetComponentsInChildren<AudioSource>(true))
            {
                s.minDistance *= k;
                // The near distance grows freely, but the far audible distance is capped at 600.
                s.maxDistance = Mathf.Min(600f, s.maxDistance * k);
                au++;
            }
            return $"{ps} particle systems (shape scaling: vanilla particle size, emission area + rate x{k * k:0}), {lt} lights (range x{k:0.0}), {au} sounds (distance x{k:0.0})";
        }

        /// <summary>
        /// As a Prefix, this runs before the original Awake, so prefabs appended to m_prefabs are
        /// already in the list when that method runs.
        /// </summary>
        private static void Prefix(ZNetScene __instance)
        {
            if (!SeaGate.Enabled) return;
            try
            {
                if (_prefab == null)
                {
                    // Looks for the portal by name first; failing that, it takes any portal prefab
                    // that allows all items.
                    var proto = __instance.m_prefabs.FirstOrDefault(g => g && g.name == "portal_stone")
                        ?? __instance.m_prefabs.FirstOrDefault(g => g && g.GetComponent<TeleportWorld>()
                            && g.GetComponent<TeleportWorld>().m_allowAllItems);
                    // Returning here leaves _prefab null, so the next Awake tries the whole build
                    // again.
                    if (!proto) { RealmsPlugin.Log.LogWarning("VGR sea gate: no stone portal prefab"); return; }

                    // Measure the proto at its TRUE width before we reshape it
                    SeaGateDims.Measure(__instance.m_prefabs, proto);
                    // OpenW, OpenH, Scale, LegOffset and OverallH, used below, all come from the
                    // Measure call above.
                    RealmsPlugin.Log.LogInfo("VGR sea gate: " + SeaGateDims.Report);

                    // The holder is inactive, so copies parented under it do not run their
                    // components' Awake. DontDestroyOnLoad keeps the holder and its copies across
                    // scene loads.
                    _holder = new GameObject("VGR_PrefabHolder");
                    _holder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_holder);
                    _prefab = UnityEngine.Object.Instantiate(proto, _holder.transform);
                    _prefab.name = SeaGateDims.PrefabName;

                    // The visual references are copied off TeleportWorld before it is destroyed
                    // below.
                    var tw = _prefab.GetComponent<TeleportWorld>();
                    var gate = _prefab.AddComponent<SeaGate>();
                    if (tw)
                    {
                        gate.TargetFound = tw.m_target_found;
                        gate.Model = tw.m_model;
                        gate.ColUnconnected = tw.m_colorUnconnected;
                        gate.ColFound = tw.m_colorTargetfound;
                        gate.Connected = tw.m_connected;
                    }

                    // Effects first (while TeleportWorld's references still
                    // point at their OWN objects), then shed everything portal.
                    SeaGateDims.EffectsReport = ScaleEffects(_prefab, SeaGateDims.Scale);
                    SeaGateLook.Prepare(_prefab, gate, SeaGateDims.Scale);
                    foreach (var c in _prefab.GetComponentsInChildren<TeleportWorld>(true))
                        UnityEngine.Object.DestroyImmediate(c);
                    // Sill + floor, gone: remove solid colliders that reach
                    // INSIDE the aperture width and start low in the opening.
                    int sillRemoved = 0;
                    // The removal test runs in the model's unscaled space, because the scale is
                    // set later. For example, with OpenW = 6 and OpenH = 5, a solid collider is
                    // removed if it overlaps x between -2.95 and 2.95 and its bottom is below 3.
                    float strictHalf = SeaGateDims.OpenW * 0.5f - 0.05f; // 5 cm margin
                    foreach (var c in _prefab.GetComponentsInChildren<Collider>(true)
                        .Where(c => !c.isTrigger).ToList())
                    {
                        var ext = AnyBounds(c, _prefab.transform);
                        bool isSill = ext.min.x < strictHalf && ext.max.x > -strictHalf // INSIDE aperture width
                            && ext.min.y < SeaGateDims.OpenH * 0.6f;       // bottom in the lower opening
                        if (isSill)
                        {
                            UnityEngine.Object.DestroyImmediate(c);
                            sillRemoved++;
                        }
                    }
                    SeaGateDims.SillRemoved = sillRemoved;
                    foreach (var a in _prefab.GetComponentsInChildren<EffectArea>(true))
                        UnityEngine.Object.DestroyImmediate(a);
                    // Trigger colliders are removed only after the sill pass, which looked at
                    // solid colliders alone.
                    foreach (var c in _prefab.GetComponentsInChildren<Collider>(true))
                        if (c.isTrigger) UnityEngine.Object.DestroyImmediate(c);

                    // Scale the whole model up to ship size
                    _prefab.transform.localScale = Vector3.one * SeaGateDims.Scale;

                    // One gate prefab per realm set, each with its own
                    // collidable posts and lintel.
                    foreach (var tag in RealmRecipes.CoreRealms.Concat(new[] { RealmRecipes.NewWorldId }))
                    {
                        var built = UnityEngine.Object.Instantiate(_prefab, _holder.transform);
                        built.name = SeaGateDims.BuiltPrefix + tag;
                        // Each clone gets the scaled model's scale, so its posts are sized in that
                        // same unscaled local space.
                        built.transform.localScale = _prefab.transform.localScale;
                        // Posts stand just outside the aperture, the lintel
                        // spans it above the opening height.
                        float legOffset = SeaGateDims.LegOffset / SeaGateDims.Scale;
                        // LegOffset is in world units, and the boxes are children of the scaled
                        // root, so it is divided by Scale. The thickness is twice the gap from the
                        // post centre to the aperture edge, which puts the inner face exactly on
                        // that edge. For example, OpenW = 6 and legOffset = 4 give a thickness of
                        // 2, with the inner face at x = 3. The thickness is at least 0.3.
                        float legThick = Mathf.Max(0.3f, 2f * (legOffset - SeaGateDims.OpenW * 0.5f));
                        // The posts are at least 0.4 taller than the opening, so the lintel always
                        // has some height.
                        float columnH = Mathf.Max(SeaGateDims.OpenH + 0.4f, SeaGateDims.OverallH);
                        int lyr = LayerMask.NameToLayer("piece");
                        void Box(string nm, Vector3 c, Vector3 sz)
                        {
                            var b = new GameObject(nm) { layer = lyr };
                            b.transform.SetParent(built.transform, false);
                            b.transform.localPosition = c;
                            b.AddComponent<BoxCollider>().size = sz;
                        }
                        Box("vgr_leg_l", new Vector3(-legOffset, columnH * 0.5f, 0f), new Vector3(legThick, columnH, 1.2f));
                        Box("vgr_leg_r", new Vector3(legOffset, columnH * 0.5f, 0f), new Vector3(legThick, columnH, 1.2f));
                        // The lintel fills the space from OpenH up to the post top. With OpenH = 5
                        // and columnH = 7, it is centred at 6 and is 2 high. It is 0.1 wider than
                        // the opening, so it meets both posts.
                        Box("vgr_lintel", new Vector3(0f, (SeaGateDims.OpenH + columnH) * 0.5f, 0f),
                            new Vector3(SeaGateDims.OpenW + 0.1f, Mathf.Max(0.3f, columnH - SeaGateDims.OpenH), 1.2f));
                        var piece = built.GetComponent<Piece>();
                        if (piece)
                        {
                            piece.m_name = tag == RealmRecipes.NewWorldId ? "New World Sea Gate" : tag + " Sea Gate";
                            piece.m_description = "A ship-sized gate. Build it over deep water you have dug out; ships pass to the gate with the same name.";
                        }
                        // The stable hash of each clone's name is recorded in GateHashes.
                        SeaGateDims.GateHashes.Add(built.name.GetStableHashCode());
                        _built.Add(built);
                    }

                    // Detach the legless stand-in's piece machinery
                    foreach (var wt in _prefab.GetComponentsInChildren<WearNTear>(true))
                        UnityEngine.Object.DestroyImmediate(wt);
                    foreach (var pc in _prefab.GetComponentsInChildren<Piece>(true))
                        UnityEngine.Object.DestroyImmediate(pc);
                }

                // Register the per-tag clones and the base
                foreach (var b in _built)
                    if (b && !__instance.m_prefabs.Contains(b)) __instance.m_prefabs.Add(b);
                if (!__instance.m_prefabs.Contains(_prefab)) __instance.m_prefabs.Add(_prefab);
            }
            catch (Exception e) { RealmsPlugin.Log.LogError("VGR sea gate prefab: " + e); }
        }
    }

    public class SeaGate : MonoBehaviour, Hoverable, Interactable, TextReceiver
    {
        /// <summary>
        /// Awake adds each gate to this list and OnDestroy removes it.
        /// </summary>
        public static readonly List<SeaGate> All = new List<SeaGate>();
        public EffectFade TargetFound;
        public MeshRenderer Model;
        public Color ColUnconnected = Color.black;
        public Color ColFound = Color.white;
        public EffectList Connected = new EffectList();
        public static bool Enabled = true;
        public static readonly int TagHash = "tag".GetStableHashCode();
        public static readonly int CooldownHash = "vgr_sg_t".GetStableHashCode();
        private bool _paired, _hadPaired, _active, _fxInit;
        private float _nextCheck, _alpha;
        public const float ActiveRange = 220f;
        public ZNetView NView;

        /// <summary>
        /// Counts the live gates whose linked effects are on right now.
        /// </summary>
        public static int ActiveCount => All.Count(g => g && g._active);

        public bool Paired => _paired;

        public bool EffectsOn => _active;

        /// <summary>
        /// The partner lookup is throttled to once every 5 seconds. The Connected effect plays only
        /// on the change from unlinked to linked, at the gate's scale. TargetFound is switched only
        /// when the wanted state changes or has never been set, so the first frame sets it even
        /// when both values are false. With no TargetFound, _fxInit stays false and the switch is
        /// tried again each frame.
        /// </summary>
        private void Update()
        {
            if (!NView || !NView.IsValid()) return;
            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + 5f;
                _paired = FindPartner(NView.GetZDO()) != null;
                if (_paired && !_hadPaired && Connected != null)
                    Connected.Create(transform.position, transform.rotation, null,
                        SeaGateDims.Scale, -1, default(ZDOID));
                _hadPaired = _paired;
            }
            var p = Player.m_localPlayer;
            bool near = p && Vector3.Distance(p.transform.position, transform.position) < ActiveRange;
            bool want = _paired && near;
            if (want != _active || !_fxInit)
            {
                if (TargetFound)
                {
                    TargetFound.SetActive(want);
                    _fxInit = true;
                }
            }
            _active = want;
            // The glow moves 1 unit per second, so linking or unlinking fades it over about one
            // second.
            _alpha = Mathf.MoveTowards(_alpha, _paired ? 1f : 0f, Time.deltaTime);
            // Setting the colour through Model.material gives each gate its own material copy, so
            // every gate can glow on its own.
            if (Model) Model.material.SetColor("_EmissionColor", Color.Lerp(ColUnconnected, ColFound, _alpha));
        }

        /// <summary>
        /// Only the owner sets the flag, and only if it is not set already.
        /// </summary>
        private void Awake()
        {
            NView = GetComponent<ZNetView>();
            All.Add(this);
            // An owned gate ZDO is marked distant so it loads from afar.
            if (NView && NView.IsValid() && NView.IsOwner() && !NView.GetZDO().Distant)
                NView.GetZDO().Distant = true;
            Entrances.Pad(NView);
        }

        private void OnDestroy() => All.Remove(this);

        /// <summary>
        /// Gives an empty string when the gate has no valid network view, and the hover text treats
        /// that as having no name.
        /// </summary>
        public string Tag => NView && NView.IsValid() ? NView.GetZDO().GetString(TagHash) : "";

        /// <summary>
        /// A gate without a Piece shows only its name and offers no use prompt and no renaming.
        /// </summary>
        private bool Built => GetComponent<Piece>() != null;

        public string GetHoverName()
        {
            var p = GetComponent<Piece>();
            return p ? p.m_name : "Sea Gate";
        }

        public float GetHoverOffset() => 0f;

        // Extra hover line when the linked gate is still locked.
        private string LockLine()
        {
            try
            {
                // The partner is looked up again here. A null key from GateMissing means nothing
                // is missing. Any exception leaves just the base hover text.
                var partner = _paired && NView && NView.IsValid() ? FindPartner(NView.GetZDO()) : null;
                string missingKey = partner == null ? null : BossGate.GateMissing(this, partner, out _);
                return missingKey == null ? "" :
                    "\n<color=#FF7060>" + BossGate.LockText(missingKey) + "</color>";
            }
            catch { return ""; }
        }

        public string GetHoverText() => HoverBase() + LockLine();

        private string HoverBase()
        {
            if (!Built) return Tag == "" ? "Sea Gate" : "Sea Gate \"" + Tag + "\"";
            string nm = Tag == "" ? "(no name)" : "\"" + Tag + "\"";
            return GetHoverName() + " " + nm + (_paired ? " (linked)" : "") + "\n[<color=yellow><b>$KEY_Use</b></color>] Set name";
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the use key is ignored. Returning false on an unbuilt or invalid gate leaves
            // the use unhandled, while returning true after a failed access check uses it up
            // without opening the dialog.
            if (hold || !Built || !NView || !NView.IsValid()) return false;
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
            // The name is limited to 32 characters.
            TextInput.instance.RequestText(this, "$piece_portal_tag", 32);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public string GetText() => Tag;

        /// <summary>
        /// The access check is made again here, before writing. Ownership is claimed first so this
        /// client may write the ZDO. A null name is stored as an empty string, and setting
        /// _nextCheck to 0 makes the next Update look for a partner right away.
        /// </summary>
        public void SetText(string text)
        {
            if (!NView || !NView.IsValid() || !PrivateArea.CheckAccess(transform.position, 0f, true, false))
                return;
            NView.ClaimOwnership();
            NView.GetZDO().Set(TagHash, (text ?? "").Trim());
            _nextCheck = 0f;
        }

        // A sea gate's partner, looked up by tag in the gate index.
        public static ZDO FindPartner(ZDO self)
        {
            return GateIndex.FindPartner(self, TagHash);
        }
        // ------------------ Scouting and fabrication at sea ----------------

        // An open-sea spot in the same realm: deep water all around the
        // centre, no land along a ship's length in the chosen heading, and
        // seabed under each leg no deeper than 7.5 m below the gate base.
        public static bool FindSpot(Vector3 near, float rMin, float rMax, out Vector3 pos, out Quaternion rot, out string why)
        {
            var wg = WorldGenerator.instance;
            pos = Vector3.zero; rot = Quaternion.identity; why = "no open sea found";
            float sea = SeaGateDims.BaseY;
            float beamHalf = SeaGateDims.Beam * 0.5f + 2f; // ship hull + margin
            float halfLen = SeaGateDims.ShipLength + 80f; // bow to stern + margin
            for (float d = rMin; d <= rMax; d += 24f)
                for (int step = 0; step < 24; step++)
                {
                    float a = step * Mathf.PI / 12f;
                    Vector3 c = new Vector3(near.x + d * Mathf.Cos(a), 0f, near.z + d * Mathf.Sin(a));
                    // The site must be in the same realm as the search centre.
                    if (Realms.At(c.x, c.z) != Realms.At(near.x, near.z)) continue;
                    // Deep water in every neighbour offset
                    bool deep = true;
                    // Samples six rings, 0 to 70 m in 14 m steps, with 12 directions each 30
                    // degrees (0.5236 rad) apart. Every sample must be at most 27.5, which is 2.5
                    // below the water level of 30.
                    for (float b = 0f; b <= 70f && deep; b += 14f)
                        for (int i = 0; i < 12 && deep; i++)
                            if (wg.GetHeight(c.x + b * Mathf.Cos(i * 0.5236f),
                                c.z + b * Mathf.Sin(i * 0.5236f)) > WaterLevelMinus(2.5f)) deep = false;
                    if (!deep) continue;
                    // Pick a gate heading whose ship lane crosses no land.
                    for (int r = 0; r < 8; r++)
                    {
                        Quaternion rq = Quaternion.Euler(0f, r * 22.5f, 0f);
                        Vector3 fwd = rq * Vector3.forward, right = rq * Vector3.right;
                        bool clear = true;
                        // Samples the lane every 8 m along its whole length, on the centre line
                        // and at both hull edges. Any ground above the gate base blocks that
                        // heading.
                        for (float s = -halfLen; s <= halfLen && clear; s += 8f)
                            for (float t = -beamHalf; t <= beamHalf && clear; t += beamHalf)
                            {
                                Vector3 q = c + fwd * s + right * t;
                                if (wg.GetHeight(q.x, q.z) > sea) clear = false;
                            }
                        if (clear)
                        {
                            foreach (float s in new[] { -1f, 1f })
                            {
                                Vector3 g = c + right * s * SeaGateDims.LegOffset;
                                // A seabed more than 7.5 m below the base under either leg rejects
                                // the heading.
                                if (wg.GetHeight(g.x, g.z) < sea - 7.5f) { clear = false; break; }
                            }
                        }
                        if (!clear) continue;
                        pos = new Vector3(c.x, sea, c.z);
                        rot = rq;
                        why = string.Format("open sea {0:0} m from the search centre, seabed {1:0.0}, heading {2:0}",
                            Utils.DistanceXZ(c, near), wg.GetHeight(c.x, c.z), r * 22.5f);
                        return true;
                    }
                }
            return false;
        }

        // Sea level the depth tests are made against.
        private const float WaterLevelForClear = SeaGateDims.WaterLevel;
        private static float WaterLevelMinus(float d) => WaterLevelForClear - d;

        public static string LastClear = "";
        public static string LastClearKinds = "";

        // PrefabExtent: half-footprint + top height, cached by prefab hash.
        private static readonly Dictionary<int, Vector2> s_extent = new Dictionary<int, Vector2>();

        private static Vector2 PrefabExtent(GameObject pf)
        {
            int hash = pf.name.GetStableHashCode();
            if (s_extent.TryGetValue(hash, out var ext)) return ext;
            Bounds b = SeaGateDims.LocalBounds(pf, null);
            // The x value is the largest horizontal distance of the bounds from the pivot, which
            // works as a radius. The y value is the top height above the pivot.
            ext = new Vector2(Mathf.Max(Mathf.Abs(b.min.x), Mathf.Abs(b.max.x), Mathf.Abs(b.min.z), Mathf.Abs(b.max.z)), b.max.y);
            s_extent[hash] = ext;
            return ext;
        }

        // Footprint from the instance's REAL colliders; asset bounds stay
        // the fallback for objects that are not instanced.
        private static bool Footprint(GameObject go, out Vector3 centre, out float rad, out float top)
        {
            bool any = false;
            Bounds b = default(Bounds);
            foreach (var c in go.GetComponentsInChildren<Collider>())
            {
                if (!c || c.isTrigger || !c.enabled) continue;
                if (!any) { b = c.bounds; any = true; }
                else { b.Encapsulate(c.bounds); }
            }
            centre = any ? b.center : go.transform.position;
            rad = any ? Mathf.Max(b.extents.x, b.extents.z) : 0f;
            top = any ? b.max.y : go.transform.position.y;
            return any;
        }

        /// <summary>
        /// The inverse gate rotation puts each object in lane coordinates, with x across the lane
        /// and z along it. Because z is compared by its absolute value, the lane runs fwd metres
        /// both ways from the gate. A circle of radius bwd around each lane end adds a run-out
        /// area, and each object's own radius widens both areas.
        /// </summary>
        public static int ClearLane(Vector3 gatePos, Quaternion gateRot, float extraAhead = 0f)
        {
            // The lane ahead of the gate, its run-out and the hull's beam
            // bound what's worth destroying.
            float fwd = SeaGateDims.ShipLength + 40f + extraAhead;
            float bwd = 40f;
            float beamHalf = SeaGateDims.Beam * 0.5f + 5f;
            var kinds = new Dictionary<string, int>();
            int removed = 0;
            var inv = Quaternion.Inverse(gateRot);
            // Walk every known ZDO and test it against the rotated lane.
            foreach (var z in WorldLink.AllZdos().Values.ToList())
            {
                var rel = inv * (z.GetPosition() - gatePos);
                // Objects well outside the lane are skipped before the prefab lookup and the
                // footprint work.
                if (Mathf.Abs(rel.x) > beamHalf + 120f || Mathf.Abs(rel.z) > fwd + bwd + 120f) continue; // cheap reject
                var prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                if (!prefab) continue;
                ZNetView inst = ZNetScene.instance.FindInstance(z);
                float radius; Vector3 centre; float top;
                if (inst && Footprint(inst.gameObject, out centre, out radius, out top))
                    rel = inv * (centre - gatePos); // hull footprint, not prefab asset bounds
                else
                {
                    var half = PrefabExtent(prefab);
                    // Only the x part of the stored scale is read, taken as a uniform scale.
                    float scale = z.GetVec3(ZDOVars.s_scaleHash, Vector3.one).x; // uniform
                    radius = half.x * scale;
                    top = z.GetPosition().y + half.y * scale;
                }
                // Only objects reaching up to the hull's draft are removed,
                // and only in the hull's path or the run-out around its ends.
                if (top >= WaterLevelForClear - SeaGateDims.Draft - 1.5f)
                {
                    bool hull = Mathf.Abs(rel.x) < beamHalf + radius && Mathf.Abs(rel.z) < fwd + radius;
                    // The distance from the lane's end point, with z folded so both ends count.
                    // For example, with fwd = 60, an object at x = 0, z = 90 is 30 from the end
                    // and is inside the 40 m run-out.
                    var dz = new Vector2(rel.x, Mathf.Abs(rel.z) - fwd).magnitude;
                    bool accel = dz < bwd + radius; // run-out around the lane's end, extended by its own footprint
                    // Built pieces, ships, characters, items, containers, portals, gates,
                    // locations and the other listed kinds always stay. Physics bodies with a
                    // synced transform and a Rigidbody stay unless they are destructible, rock or
                    // ice. Anything else must be a rock, tree, log, pickable, static-physics or
                    // destructible object, or a collider-bearing object without WearNTear.
                    if ((hull || accel) &&
                        !prefab.GetComponent<Piece>() && !prefab.GetComponent<Ship>() &&
                        !prefab.GetComponent<Character>() && !prefab.GetComponent<ItemDrop>() &&
                        !prefab.GetComponent<Container>() && !prefab.GetComponent<TeleportWorld>() &&
                        !prefab.GetComponent<SeaGate>() && !prefab.GetComponent<LocationProxy>() &&
                        !prefab.GetComponentInChildren<DungeonGenerator>(true) &&
                        !prefab.GetComponentInChildren<RuneStone>(true) && !prefab.GetComponentInChildren<Vegvisir>(true) &&
                        !prefab.GetComponentInChildren<OfferingBowl>(true) && !prefab.GetComponent<CreatureSpawner>() &&
                        !prefab.GetComponent<SpawnArea>() && !prefab.GetComponent<Vagon>()
                        && (!prefab.GetComponent<ZSyncTransform>() || !prefab.GetComponent<Rigidbody>() // physics bodies stay unless destructible, rock or ice
                            || prefab.GetComponent<Destructible>() || prefab.GetComponent<MineRock5>()
                            || prefab.name.StartsWith("ice", StringComparison.OrdinalIgnoreCase))
                        && (prefab.GetComponent<Destructible>() || prefab.GetComponent<MineRock>() ||
                            prefab.GetComponent<MineRock5>() || prefab.GetComponent<TreeBase>() ||
                            prefab.GetComponent<TreeLog>() || prefab.GetComponent<StaticPhysics>() ||
                            prefab.GetComponent<Pickable>() || (!prefab.GetComponent<WearNTear>() &&
                                prefab.GetComponentInChildren<Collider>())))
                    {
                        // A loaded instance is removed through its network view after claiming
                        // ownership, or destroyed directly if it has no valid view. An unloaded
                        // object has its ZDO taken over by this session and destroyed.
                        var go = inst ? inst.gameObject : null;
                        if (go)
                        {
                            var ozv = go.GetComponent<ZNetView>();
                            if (ozv && ozv.IsValid()) { ozv.ClaimOwnership(); ozv.Destroy(); } else { UnityEngine.Object.Destroy(go); }
                        }
                        else { z.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(z); }
                        removed++;
                        kinds[prefab.name] = kinds.TryGetValue(prefab.name, out var k) ? k + 1 : 1;
                    }
                }
            }
            // Name the most common removed kinds for the log.
            LastClearKinds = string.Join(", ",
                kinds.OrderByDescending(k => k.Value).Take(8).Select(k => $"{k.Key} {k.Value}").ToArray());
            return removed;
        }

        // Build sequence: level the ground under both legs, clear the lane,
        // then create the gate's ZDO with its rotation and tag.
        public static System.Collections.IEnumerator Build(Vector3 pos, Quaternion rot, string tag,
            Action<ZDO, int> done)
        {
            // Yielding the Mounds enumerator runs it as a nested coroutine, so the lane clearing
            // and the ZDO creation wait until both legs are levelled. The callback passes the
            // count of level operations back.
            int ops = 0;
            yield return Mounds(pos, rot, n => ops = n);
            int gone = ClearLane(pos, rot);
            var zdo = ZDOMan.instance.CreateNewZDO(pos, SeaGateDims.PrefabHash);
            // The ZDO is marked persistent and distant, and gets the gate prefab hash, the
            // rotation and the tag used for pairing.
            zdo.Persistent = true;
            zdo.Distant = true;
            zdo.SetPrefab(SeaGateDims.PrefabHash);
            zdo.SetRotation(rot);
            zdo.Set(TagHash, tag);
            LastClear = string.Format("lane cleared at build: {0} objects ({1})", gone, LastClearKinds);
            done?.Invoke(zdo, ops);
        }

        /// <summary>
        /// Shapes the ground under each leg in turn, left then right: level, smooth with a radius 7
        /// m wider, then level again, with a 2 s pause after each step. Each Apply is retried every
        /// 0.25 s while it returns 0, for up to 20 s on the first level and 10 s on the others.
        /// Only the first level's results go into the count passed to done.
        /// </summary>
        public static System.Collections.IEnumerator Mounds(Vector3 pos, Quaternion rot, Action<int> done)
        {
            var right = rot * Vector3.right;
            // The terrain brush radius scales with the gate
            float legR = Mathf.Max(4f, SeaGateDims.Scale * 1.6f);
            int ops = 0;
            foreach (float s in new[] { -1f, 1f })
            {
                var lp = pos + right * s * SeaGateDims.LegOffset;
                // The target is 0.3 above the gate base, at the leg point along the gate's right
                // axis.
                lp.y = pos.y + 0.3f;
                var lvs = PortalPads.LevelSettings(legR);
                lvs.m_paintCleared = false;
                float t = 0f;
                int y;
                while ((y = PortalPads.Apply(lp, lvs)) == 0 && t < 20f) { t += 0.25f; yield return new WaitForSeconds(0.25f); }
                ops += y;
                yield return new WaitForSeconds(2f);
                var sms = PortalPads.SmoothSettings(legR);
                sms.m_smoothRadius = legR + 7f;
                t = 0f;
                while (PortalPads.Apply(lp, sms) == 0 && t < 10f) { t += 0.25f; yield return new WaitForSeconds(0.25f); }
                yield return new WaitForSeconds(2f);
                // Re-level once after smoothing.
                t = 0f;
                while (PortalPads.Apply(lp, lvs) == 0 && t < 10f) { t += 0.25f; yield return new WaitForSeconds(0.25f); }
                yield return new WaitForSeconds(2f);
            }
            done?.Invoke(ops);
        }
    }
}
