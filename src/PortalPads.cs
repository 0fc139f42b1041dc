using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SymeNix;

// Flat placement pads under entrance portals: level, then smooth and level again.
// Unowned terrain compilers are claimed first; when a compiler isn't ready yet Apply
// returns 0 and the caller waits and retries.

public static class PortalPads
{
    private static readonly System.Reflection.MethodInfo DoOp =
        AccessTools.Method(typeof(TerrainComp), "DoOperation");
    private static readonly AccessTools.FieldRef<TerrainComp, bool>
        Inited = AccessTools.FieldRefAccess<TerrainComp, bool>("m_initialized");

    public const float PadRadius = 7f;              // level radius
    public const float FalloffRadius = 11f;         // smooth band around it
    public const float ClearRadius = 8f;            // trees/rocks/clutter removed first

    public static TerrainOp.Settings LevelSettings(float radius = PadRadius) =>
        new TerrainOp.Settings
        {
            m_level = true,
            m_levelRadius = radius,
            m_square = false,               // round pad, so the smooth band below is a true ring
            m_levelOffset = 0f,
            m_smooth = false,
            m_raise = false,
            m_paintCleared = true,
            m_paintType = TerrainModifier.PaintType.ClearVegetation,
            m_paintRadius = radius,
            m_paintStrength = 1f,
            m_paintExp = 0.1f,
            m_paintHeightCheck = false,
        };

    public static TerrainOp.Settings SmoothSettings(float radius = PadRadius) =>
        new TerrainOp.Settings
        {
            m_level = false,
            m_raise = false,
            m_paintCleared = false,
            m_smooth = true,
            m_smoothRadius = radius + 4f,
            m_smoothPower = 3f,
            m_square = false,
        };

    // Destroys natural vegetation, rocks, ore nodes, pickables and static clutter near
    // the pad. Portals, signs, placed pieces, characters and items survive. Foreign
    // objects are claimed first.
    public static int ClearVegetation(Vector3 c, float r = ClearRadius)
    {
        int n = 0;
        foreach (ZNetView v in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
        {
            if (!v || !v.IsValid()) continue;
            if (Utils.DistanceXZ(v.transform.position, c) > r) continue;
            GameObject o = v.gameObject;
            // never strip portals, signs, placed pieces, characters or items
            if (o.GetComponent<TeleportWorld>() || o.GetComponent<Sign>() || o.GetComponent<Piece>() ||
                o.GetComponent<Character>() || o.GetComponent<ItemDrop>())
                continue;
            bool natural = o.GetComponent<TreeBase>() || o.GetComponent<TreeLog>() || o.GetComponent<MineRock>() ||
                o.GetComponent<MineRock5>() || o.GetComponent<Destructible>() || o.GetComponent<Pickable>() ||
                o.GetComponent<StaticPhysics>();
            if (!natural) continue;
            if (!v.IsOwner()) v.ClaimOwnership();
            ZNetScene.instance.Destroy(o);
            n++;
        }
        return n;
    }

    // One op on every terrain compiler whose range can reach pos. Returns the count;
    // 0 means "not applicable yet" (invalid or uninitialised compiler), and the caller
    // waits and retries.
    public static int Apply(Vector3 pos, TerrainOp.Settings op)
    {
        List<Heightmap> hs = new List<Heightmap>();
        Heightmap.FindHeightmap(pos, op.GetRadius() + 1f, hs);
        List<TerrainComp> comps = new List<TerrainComp>();
        foreach (Heightmap hm in hs)
        {
            TerrainComp c = hm.GetAndCreateTerrainCompiler();
            if (!c) return 0;
            ZNetView v = c.GetComponent<ZNetView>();
            if (v == null || !v.IsValid()) return 0;
            if (!v.IsOwner()) v.ClaimOwnership();
            if (!Inited(c)) return 0;       // not initialised yet: retry
            comps.Add(c);
        }
        foreach (TerrainComp c in comps)
            DoOp.Invoke(c, new object[] { pos, Vector3.zero, op });
        return comps.Count;
    }

    // Shared pad sequence: clear vegetation, level (retried for 20 s, then skipped),
    // then smooth and level again once the compilers are ready, and clear again.
    // done(levelled count).
    public static System.Collections.IEnumerator Prepare(Vector3 pos, System.Action<int> done = null, float radius = PadRadius)
    {
        ClearVegetation(pos, ClearRadius + 0.5f);
        int lv = 0;
        for (float t = 0f; (lv = Apply(pos, LevelSettings(radius))) == 0 && t < 20f; t += 0.25f)
            yield return new WaitForSeconds(0.25f);
        if (lv > 0)
        {
            // A smooth pass and a second level pass, 2 s apart, blend the pad's edge.
            yield return new WaitForSeconds(2f);
            for (float t = 0f; Apply(pos, SmoothSettings(radius)) == 0 && t < 10f; t += 0.25f)
                yield return new WaitForSeconds(0.25f);
            yield return new WaitForSeconds(2f);
            for (float t = 0f; Apply(pos, LevelSettings(radius)) == 0 && t < 10f; t += 0.25f)
                yield return new WaitForSeconds(0.25f);
            yield return new WaitForSeconds(2f);        // settle before the re-clear
        }
        ClearVegetation(pos, ClearRadius + 0.5f);
        done?.Invoke(lv);
    }
}
