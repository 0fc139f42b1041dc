/*
 * Measures the ship prefab with the largest mesh bounds and the portal stone's largest trigger
 * box, then derives how far to scale the stone so the ship fits through its opening with margins.
 * Both bounds helpers express corners in the root object's local space, so ship and stone are
 * compared without their world placement. Measure writes all results into the static fields, which
 * are meaningful only after a successful call; on failure only Report changes and earlier values
 * stay.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SymeNix
{
    /// <summary>
    /// Measurements for the sea gate: the largest ship and the portal stone's opening, from which the
    /// gate's scale, base height and leg offset follow.
    /// </summary>
    public static class SeaGateDims
    {
        public const string PrefabName = "VGR_SeaGate";
        public const string BuiltPrefix = "VGR_SeaGate_";
        public static readonly int PrefabHash = PrefabName.GetStableHashCode();
        public static readonly HashSet<int> GateHashes = new HashSet<int> { PrefabHash };

        /// <summary>
        /// Sea height the gate is built against; BaseY is measured down from it.
        /// </summary>
        public const float WaterLevel = 30f;

        // Measured by Measure():
        public static string ShipName = "";

        public static float OverallW, OverallH;     // portal_stone overall x and y, measured
        public static float OpenW, OpenH;           // its trigger box: the walk-through, in the same local space
        public static float Scale = 1f;             // the scale that lets the largest ship through
        public static float LegOffset;              // distance of each leg from the centre
        public static float Beam;                   // the largest hull's beam (x, before scaling)
        public static float MastAbove;              // mast top above the waterline
        public static float Draft;                  // the hull's deepest point below the waterline
        public static float BaseY;                  // where the gate's base sits
        public static float ShipLength;             // fore and aft (z)
        public static int SillRemoved;
        public static string Report = "not measured";
        public static string EffectsReport = "";

        public static Bounds LocalBounds(GameObject root, System.Func<Transform, bool> skip = null)
        {
            // Bounds of every mesh under root, including inactive children, in root's local space.
            // The first corner seeds the result so the local origin is not pulled in, and with no
            // mesh the default empty bounds at the origin comes back.
            var w2l = root.transform.worldToLocalMatrix;
            bool any = false; Bounds b = default;
            void Add(Mesh m, Transform t)
            {
                if (!m || (skip != null && skip(t))) return;
                // Each mesh's own box is carried through the child's and the root's transforms, so
                // rotated parts contribute their rotated corners.
                var ob = m.bounds; var l2w = w2l * t.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    // The bits of i choose the sign on x, y and z, giving all eight corners.
                    var corner = l2w.MultiplyPoint3x4(ob.center + Vector3.Scale(ob.extents,
                        new Vector3(i % 2 == 0 ? -1 : 1, i / 2 % 2 == 0 ? -1 : 1, i / 4 == 0 ? -1 : 1)));
                    if (!any) { b = new Bounds(corner, Vector3.zero); any = true; } else b.Encapsulate(corner);
                }
            }
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
                if (!mf.GetComponent<ParticleSystemRenderer>()) Add(mf.sharedMesh, mf.transform);
            foreach (var sk in root.GetComponentsInChildren<SkinnedMeshRenderer>(true)) Add(sk.sharedMesh, sk.transform);
            return b;
        }

        internal static Bounds ColliderBounds(BoxCollider c, Transform root)
        {
            // Same corner walk for a box collider, seeded with its centre, giving its extent in
            // root's local space.
            var m = root.worldToLocalMatrix * c.transform.localToWorldMatrix;
            var b = new Bounds(m.MultiplyPoint3x4(c.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(c.center + Vector3.Scale(c.size * 0.5f,
                    new Vector3(i % 2 == 0 ? -1 : 1, i / 2 % 2 == 0 ? -1 : 1, i / 4 == 0 ? -1 : 1))));
            return b;
        }

        /// <summary>Fills in the limits from the real prefabs. Called for every gate build; cheap enough to redo.</summary>
        public static void Measure(IEnumerable<GameObject> prefabs, GameObject portal)
        {
            GameObject biggest = null; float vol = 0;
            // The ship with the largest bounding volume, particle effects left out.
            Bounds profile = default;
            foreach (var p in prefabs)
            {
                // Ships only; anything under a particle system is skipped so effects do not
                // inflate the size.
                if (!p || !p.GetComponent<Ship>()) continue; var b = LocalBounds(p, t =>
                    t.GetComponentInParent<ParticleSystem>(true) != null);
                float v = b.size.x * b.size.y * b.size.z;
                // The volume of the local box decides; on a tie the first ship seen stays.
                if (v > vol) { vol = v; biggest = p; profile = b; }
            }
            // The opening: the portal_stone's largest trigger box.
            var tr = portal.GetComponentsInChildren<BoxCollider>(true)
                .Where(c => c.isTrigger).OrderByDescending(c => c.size.x * c.size.y).FirstOrDefault();
            var pb = LocalBounds(portal);
            if (!biggest || !tr) { Report = "measure failed: ship " + (biggest ? biggest.name : "none") + ", portal trigger " + (tr ? "ok" : "none"); return; }
            var ship = biggest.GetComponent<Ship>(); ShipName = biggest.name;
            // The waterline is the float collider's middle height, and the draft is measured down from it.
            float waterOff = ship.m_floatCollider ? ColliderBounds(ship.m_floatCollider, biggest.transform).center.y : profile.min.y + 1.5f;
            Beam = profile.size.x; ShipLength = profile.size.z; MastAbove = profile.max.y - waterOff;
            // The draft is at least 0.5 m.
            Draft = Mathf.Max(0.5f, waterOff - profile.min.y);
            var tri = ColliderBounds(tr, portal.transform);
            // Heights count from the stone's base but never from below its local origin, so parts
            // under y 0 add no height.
            OpenW = tri.size.x; OpenH = tri.max.y - Mathf.Max(0f, pb.min.y);
            OverallW = pb.size.x; OverallH = pb.max.y - Mathf.Max(0f, pb.min.y);
            // The stone's width beside the opening, and the room below the waterline.
            float side = Mathf.Max(0.3f, (pb.size.x - OpenW) * 0.5f);
            float below = Draft + 3f;
            // Whichever fit needs more scale wins. Width needs the beam plus 6 m; height needs the
            // draft plus 3 m below, the mast, and 4 m above. With beam 8, OpenW 2, draft 1.5, mast
            // 20 and OpenH 3, width gives 7 and height 28.5/3 = 9.5, so Scale is 9.5.
            Scale = Mathf.Max((Beam + 6f) / OpenW, (below + MastAbove + 4f) / OpenH);
            // With below at 4.5 in that example, the base sits at 25.5.
            BaseY = WaterLevel - below;
            // Legs stand in the middle of the side strips: with OpenW 2, side 0.5 and Scale 9.5,
            // that is 1.25 × 9.5, about 11.9 m from the centre.
            LegOffset = (OpenW * 0.5f + side * 0.5f) * Scale;
            Report = $"largest ship {ShipName}: beam {Beam:0.0} m, length {ShipLength:0.0} m, mast top {MastAbove:0.0} m above the waterline, draft {Draft:0.0} m; "
                   + $"portal_stone opening {OpenW:0.0} x {OpenH:0.0} m (overall {pb.size.x:0.0} x {pb.size.y:0.0}); scale {Scale:0.00} -> opening {OpenW * Scale:0.0} x {OpenH * Scale:0.0} m, base at y {BaseY:0.0}, legs at +-{LegOffset:0.0} m";
        }
    }
}
