/*
 * Sea gates get a second set of stone materials with finer texture tiling, and their support is
 * forced to full so support checks pass. WorldGenerator prefixes answer biome, height, sector,
 * Ashlands and Deep North queries for realm points from a mapped source point or, in pack zones,
 * from the realm's own grid, blending toward a sea floor near the realm edge. Two thread-static
 * counters steer this: Raw makes every prefix pass through to vanilla, and Scope marks nested
 * source queries so the hooked external worldgen treats them as owned and rivers are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace SymeNix
{
public static class SeaGateLook
{
    /// <summary>
    /// Read by Apply; after changing it, call Apply for the swap to take effect.
    /// </summary>
    public static bool DetailTiling = true;

    // Each stone renderer gets a second material instance with its textures
    // (emission excluded) tiled finer. The originals are kept; the toggle swaps
    // the arrays.
    private static readonly List<(Renderer r, Material[] plain, Material[] detail)> s_sets
        = new List<(Renderer, Material[], Material[])>();
    /// <summary>
    /// Parallel to s_sets by index: the renderer's path below the prefab root, used to find the
    /// matching renderer in each live gate.
    /// </summary>
    private static readonly List<string> s_paths = new List<string>();

    public static string Report = "";

    /// <summary>
    /// Rebuilds both lists from scratch. Renderers under the gate's TargetFound transform are
    /// skipped; each non-null material is copied and every assigned, non-emission texture scale is
    /// multiplied by k, e.g. k = 2 turns (1, 1) into (2, 2), repeating the texture twice as often.
    /// Null slots stay null in the detail array. Ends with Apply so the chosen set is in place at
    /// once.
    /// </summary>
    public static void Prepare(GameObject prefab, SeaGate sg, float k)
    {
        // A renderer prepared before keeps its original materials, not the detail set it shows now.
        var kept = s_sets.ToDictionary(s => s.r, s => s.plain);
        s_sets.Clear();
        s_paths.Clear();
        int mats = 0, tex = 0;
        var wood = sg && sg.TargetFound ? sg.TargetFound.transform : null;
        foreach (var r in prefab.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (wood && r.transform.IsChildOf(wood)) continue;
            var plain = kept.TryGetValue(r, out var was) ? was : r.sharedMaterials;
            var detail = new Material[plain.Length];
            for (int i = 0; i < plain.Length; i++)
            {
                if (!plain[i]) continue;
                var m = new Material(plain[i]);
                m.name = plain[i].name + " (VGR gate detail)";
                mats++;
                foreach (var pn in m.GetTexturePropertyNames())
                {
                    if (!m.GetTexture(pn) || pn.IndexOf("Emission", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    m.SetTextureScale(pn, m.GetTextureScale(pn) * k);
                    tex++;
                }
                detail[i] = m;
            }
            s_sets.Add((r, plain, detail));
            s_paths.Add(Path(r.transform, prefab.transform));
        }
        Report = $"{s_sets.Count} stone renderers, {mats} materials, {tex} texture slots tiled x{k:0.00}";
        Apply();
    }

    /// <summary>
    /// Joins names from t upward, stopping below root, e.g. root/Arch/Stone gives "Arch/Stone".
    /// </summary>
    private static string Path(Transform t, Transform root)
    {
        string p = t.name;
        while (t.parent && t.parent != root) { t = t.parent; p = t.name + "/" + p; }
        return p;
    }

    /// <summary>
    /// The prefab and all live gates receive the same Material objects; no new materials are made
    /// here.
    /// </summary>
    public static void Apply()
    {
        foreach (var s in s_sets)
            if (s.r) s.r.sharedMaterials = DetailTiling ? s.detail : s.plain;
        foreach (var sg in SeaGate.All)
        {
            if (!sg) continue;
            for (int i = 0; i < s_sets.Count; i++)
            {
                var r = sg.transform.Find(s_paths[i]);
                // When no child matches, the gate's own renderer is used if the stored path equals
                // the gate's name.
                var mr = r ? r.GetComponent<MeshRenderer>() : (s_paths[i] == sg.name ? sg.GetComponent<MeshRenderer>() : null);
                if (mr) mr.sharedMaterials = DetailTiling ? s_sets[i].detail : s_sets[i].plain;
            }
        }
    }
}
public static class P_SeaGatePrefabAccess
{
    public static List<GameObject> Built => P_SeaGatePrefab._built;
}
[HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
internal static class P_SeaGateSupport
{
    /// <summary>
    /// If this lookup or the next fails, the prefix still skips vanilla but leaves support
    /// unchanged.
    /// </summary>
    private static readonly System.Reflection.FieldInfo F = AccessTools.Field(typeof(WearNTear), "m_support");
    private static readonly System.Reflection.MethodInfo M = AccessTools.Method(typeof(WearNTear), "GetMaxSupport");
    /// <summary>
    /// For sea gates, vanilla UpdateSupport is replaced by setting support to its maximum; errors
    /// from the reflective call are swallowed and the original still does not run.
    /// </summary>
    private static bool Prefix(WearNTear __instance)
    {
        if (!__instance.GetComponent<SeaGate>()) return true;
        try { if (F != null && M != null) F.SetValue(__instance, M.Invoke(__instance, null)); } catch { }
        return false;
    }
}
[HarmonyPatch(typeof(WearNTear), "HaveSupport")]
internal static class P_SeaGateHaveSupport
{
    private static void Postfix(WearNTear __instance, ref bool __result)
    {
        // Only false answers on objects with a SeaGate component are changed.
        if (!__result && __instance.GetComponent<SeaGate>()) __result = true;
    }
}
public static class VanillaTerrain
{
    /// <summary>
    /// Per thread, so nesting on one thread leaves others unaffected. Scope counts redirected
    /// source queries in progress; Raw counts callers wanting untouched vanilla answers.
    /// </summary>
    [ThreadStatic] public static int Scope;
    [ThreadStatic] public static int Raw;
    public static bool WorldgenHooked;
    public static string HookInfo = "not tried";

    /// <summary>
    /// Capture mode owns nothing, an open Scope owns everything, otherwise ownership starts past
    /// radius 10500, squared in double: (8000, 7000) gives 113,000,000 &gt; 110,250,000, so it is
    /// owned.
    /// </summary>
    public static bool Owns(float x, float z)
    {
        if (Realms.CaptureMode) return false;
        if (Scope > 0) return true;
        return x * (double)x + z * (double)z > Realms.ValheimEdge * Realms.ValheimEdge;
    }

    /// <summary>
    /// Stores a delegate to Owns in the external type's static Owns field by reflection, at most
    /// once per success. The early returns for an absent type or field leave before the log line,
    /// so only success and exceptions are logged.
    /// </summary>
    public static void Hook()
    {
        if (WorldgenHooked) return;
        try
        {
            var t = AccessTools.TypeByName("DrabeliasWorldgen.ExternalTerrain");
            if (t == null) { HookInfo = "Drabelias Worldgen not installed (or older than 0.1.5): nothing to hook"; return; }
            var f = AccessTools.Field(t, "Owns");
            if (f == null) { HookInfo = "Worldgen ExternalTerrain.Owns missing"; return; }
            f.SetValue(null, new Func<float, float, bool>(Owns));
            WorldgenHooked = true;
            HookInfo = "Drabelias Worldgen hooked: Realms owns the realm areas + everything past 10.5 km; source points read vanilla";
        }
        catch (Exception e) { HookInfo = "Worldgen hook failed: " + e.Message; }
        RealmsPlugin.Log.LogInfo("VGR vanilla terrain: " + HookInfo);
    }
}
[HarmonyPatch(typeof(WorldGenerator), "Initialize")]
internal static class P_HookWorldgen
{
    private static void Prefix() => VanillaTerrain.Hook();
}
// While worldgen is hooked and an answer for a realm area is being computed,
// no rivers are added: the height passes through unchanged.
[HarmonyPatch(typeof(WorldGenerator), "AddRivers")]
internal static class P_NoForeignRivers
{
    private static bool Prefix(object[] __args, ref float __result)
    {
        // The height is the last argument and must be a float; otherwise vanilla AddRivers runs.
        if (VanillaTerrain.Scope > 0 && VanillaTerrain.WorldgenHooked && __args != null && __args.Length > 0
            && __args[__args.Length - 1] is float h)
        {
            __result = h;
            return false;
        }
        return true;
    }
}
// The test-realm sea borrows the nearest plain Ocean sector.
public static class TestTerrainMath
{
    /// <summary>
    /// Used when the vanilla Ocean query fails, and the deepest level Edge allows inside
    /// radius-100.
    /// </summary>
    public const float SeaBed = -10f;
    /// <summary>
    /// NaN means no Ocean source is cached yet.
    /// </summary>
    private static float _ox = float.NaN, _oz;
    private static readonly object _lock = new object();
    public static string OceanSourceInfo = "not chosen yet";

    /// <summary>
    /// Raw and Scope rise together so every prefix passes through and the unpatched Ocean height is
    /// read at the realm point itself, not a source point; failure yields SeaBed and a black mask,
    /// and finally restores both counters.
    /// </summary>
    public static void Floor(WorldGenerator wg, float wx, float wy, bool preGeneration, bool riverPreDN,
        out float h, out Color mask)
    {
        // This floor deliberately reads vanilla terrain for an area we own.
        VanillaTerrain.Raw++;
        VanillaTerrain.Scope++;
        try { h = wg.GetBiomeHeight(Heightmap.Biome.Ocean, wx, wy, out mask, preGeneration, riverPreDN); }
        catch { h = SeaBed; mask = Color.black; }
        finally { VanillaTerrain.Raw--; VanillaTerrain.Scope--; }
    }

    // Between radius-100 and the box edge the floor eases from no deeper than
    // the sea bed back to the vanilla floor.
    public static float Edge(RealmDef r, double d, float floor)
    {
        double e = r.Radius - 100.0, f = r.BoxHalf;
        // Without an easing band this also avoids dividing by zero or a negative span.
        if (f <= e + 1.0) return floor;
        double t = Math.Max(0.0, Math.Min(1.0, (d - e) / (f - e)));
        t = t * t * (3.0 - 2.0 * t);
        // Example: Radius 1000, BoxHalf 1200 gives band 900..1200; d = 1050 gives t = 0.5, so a
        // floor of -30 comes out at -20, halfway from the clamped -10.
        return Mathf.Lerp(Mathf.Max(SeaBed, floor), floor, (float)t);
    }

    /// <summary>
    /// Smoothstep from 0 at Radius - Fade to 1 at Radius - 100: Radius 1000, Fade 300, d = 800
    /// gives 0.5. With Fade of 100 or less the early returns make a hard step without dividing.
    /// </summary>
    public static float Fade(RealmDef r, double d)
    {
        double a = r.Radius - r.Fade, s = r.Radius - 100.0;
        if (d <= a) return 0f;
        if (d >= s) return 1f;
        double t = (d - a) / (s - a);
        return (float)(t * t * (3.0 - 2.0 * t));
    }

    // Falls back to (-10000, 0) while the biome data is not ready.
    public static void OceanSource(WorldGenerator wg, out float x, out float z)
    {
        // Choose runs under the lock only while nothing is cached; if biome data is not ready it
        // returns false and the fallback is returned uncached, so a later call retries.
        if (float.IsNaN(_ox))
            lock (_lock)
                if (float.IsNaN(_ox) && !Choose(wg)) { x = -10000f; z = 0f; return; }
        x = _ox; z = _oz;
    }

    /// <summary>
    /// Grid index to a 12-unit cell centre: g = 0 gives -12282, g = 1024 gives 6.
    /// </summary>
    private static float W(float g) { return g * 12f - 12288f + 6f; }   // mesh cell CENTRES

    // Nearest Ocean sector without alt biomes: its first cell within 9 km that
    // lies in the sector, is shallow Ocean and is neither Ashlands nor Deep North.
    private static bool Choose(WorldGenerator wg)
    {
        var d = ZNet.World?.m_biomeData;
        if (d == null || !d.IsReady || !d.Biomes.TryGetValue(Heightmap.Biome.Ocean, out var ob)) return false;
        // Nearest sectors first; each bounding box is scanned every second cell, and
        // GetBiomeSector drops box cells outside the sector.
        foreach (var s in ob.Sectors.Where(q => q.AltBiomes.Count == 0).OrderBy(q => q.DistanceFromCenter))
        {
            for (float wz = s.Min.y; wz <= s.Max.y; wz += 2f)
                for (float wx = s.Min.x; wx <= s.Max.x; wx += 2f)
                {
                    float x = W(wx), z = W(wz);
                    if (x * x + z * z > 9000f * 9000f) continue;
                    if (wg.GetBiomeSector(x, z, false) != s) continue;
                    if (wg.GetBiome(x, z, 0.02f, false) != Heightmap.Biome.Ocean) continue;
                    if (WorldGenerator.IsAshlands(x, z) || WorldGenerator.IsDeepnorth(x, z)) continue;
                    if (wg.GetHeight(x, z) > 20f) continue;
                    _oz = z; _ox = x;
                    OceanSourceInfo = $"plain Ocean sector at ({x:0}, {z:0}), sector centre {s.Center}, {s.ZoneCount} zones, alt biomes 0";
                    RealmsPlugin.Log.LogInfo("VGR test-realm sea borrows " + OceanSourceInfo);
                    return true;
                }
        }
        // With no cell found the fallback is cached and true returned, so the search is not
        // repeated.
        _ox = -10000f; _oz = 0f;
        OceanSourceInfo = "no plain Ocean sector found: fallback (-10000, 0)";
        RealmsPlugin.Log.LogWarning("VGR " + OceanSourceInfo);
        return true;
    }

    // Maps a point of a test-terrain realm onto its source coordinates.
    public static bool Map(float wx, float wy, out RealmDef r, out float sx, out float sy, out double d)
    {
        // The realm is returned even when mapping is refused. The source keeps the offset from the
        // realm centre: centre (20000, 0), source (1000, 500), point (20100, -50) give d ≈ 111.8
        // and source (1100, 450).
        r = Realms.At(wx, wy);
        sx = sy = 0f;
        d = 0;
        if (VanillaTerrain.Raw > 0) return false;
        if (r == null || !r.TestTerrain || !RealmsPlugin.TestTerrainOn) return false;
        double ex = wx - r.Cx, ey = wy - r.Cz;
        d = Math.Sqrt(ex * ex + ey * ey);
        sx = (float)(r.SrcX + ex);
        sy = (float)(r.SrcZ + ey);
        return true;
    }
}
// Vanilla queries are answered for source coordinates.
[HarmonyPatch(typeof(WorldGenerator), "GetBiome", new Type[] { typeof(float), typeof(float), typeof(float), typeof(bool) })]
internal static class P_GetBiome
{
    // Order: Raw passes through, a pack zone answers from its grid, a mapped point answers Ocean
    // past half fade, else GetBiome is asked again at the source point. That call re-enters this
    // prefix with source coordinates while the raised Scope makes Owns report true.
    private static bool Prefix(WorldGenerator __instance, float wx, float wy, float oceanLevel, bool waterAlwaysOcean, ref Heightmap.Biome __result)
    {
        if (VanillaTerrain.Raw > 0) return true;
        // Pack zones first.
        if (WorldLink.GridAt(wx, wy, out var pr, out var pgx, out var pgz, out var pd))
        { __result = TestTerrainMath.Fade(pr, pd) > 0.5f ? Heightmap.Biome.Ocean : pr.GridData.Biome(pgx, pgz); return false; }
        if (!TestTerrainMath.Map(wx, wy, out var r, out float sx, out float sy, out double d)) return true;
        if (TestTerrainMath.Fade(r, d) > 0.5f) { __result = Heightmap.Biome.Ocean; return false; }
        VanillaTerrain.Scope++;
        try { __result = __instance.GetBiome(sx, sy, oceanLevel, waterAlwaysOcean); }
        finally { VanillaTerrain.Scope--; }
        return false;
    }
}
[HarmonyPatch(typeof(WorldGenerator), "GetBiomeHeight")]
internal static class P_GetBiomeHeight
{
    /// <summary>
    /// Both pack zones and mapped points blend toward Floor at the realm point, eased by Edge and
    /// weighted by Fade: at Fade 0.25 the result is 0.75 of the zone or source height plus 0.25 of
    /// the floor, and the mask blends alike.
    /// </summary>
    private static bool Prefix(WorldGenerator __instance, Heightmap.Biome biome, float wx, float wy, ref Color mask, bool preGeneration, bool riverPreDN, ref float __result)
    {
        if (VanillaTerrain.Raw > 0) return true;
        // A pack zone: its own grid heights, faded at its edge into the
        // surrounding floor.
        if (WorldLink.GridAt(wx, wy, out var pr, out var pgx, out var pgz, out var pd))
        {
            float h = pr.GridData.Height(pgx, pgz, out mask);
            float fp = TestTerrainMath.Fade(pr, pd);
            if (fp > 0f)
            {
                TestTerrainMath.Floor(__instance, wx, wy, preGeneration, riverPreDN, out float bf, out Color bm);
                bf = TestTerrainMath.Edge(pr, pd, bf);
                h = Mathf.Lerp(h, bf, fp);
                mask = Color.Lerp(mask, bm, fp);
            }
            __result = h;
            return false;
        }
        if (!TestTerrainMath.Map(wx, wy, out var r, out float sx, out float sy, out double d)) return true;
        float f = TestTerrainMath.Fade(r, d);
        VanillaTerrain.Scope++;
        try
        {
            // Past half fade the requested biome is ignored and the source point's own biome sets
            // the height.
            Heightmap.Biome b = f > 0.5f ? __instance.GetBiome(sx, sy, 0.02f, false) : biome;
            __result = __instance.GetBiomeHeight(b, sx, sy, out mask, preGeneration, riverPreDN);
        }
        finally { VanillaTerrain.Scope--; }
        if (f > 0f)
        {
            TestTerrainMath.Floor(__instance, wx, wy, preGeneration, riverPreDN, out float bf, out Color bm);
            bf = TestTerrainMath.Edge(r, d, bf);
            __result = Mathf.Lerp(__result, bf, f);
            mask = Color.Lerp(mask, bm, f);
        }
        return false;
    }
}
// Test-realm points get the sector of their source point; the faded sea gets
// the sector of the borrowed Ocean source.
[HarmonyPatch(typeof(WorldGenerator), "GetBiomeSector", new Type[] { typeof(float), typeof(float), typeof(bool) })]
internal static class P_GetBiomeSectorF
{
    private static bool Prefix(WorldGenerator __instance, float wx, float wy, bool clamp, ref BiomeSector __result)
    {
        if (VanillaTerrain.Raw > 0) return true;
        if (WorldLink.GridAt(wx, wy, out var pr, out var pgx, out var pgz, out var pd))
        { __result = LinkGrid.SectorFor(TestTerrainMath.Fade(pr, pd) > 0.5f ? Heightmap.Biome.Ocean : pr.GridData.Biome(pgx, pgz)); return false; }
        if (!TestTerrainMath.Map(wx, wy, out var r, out float sx, out float sy, out double d)) return true;
        if (TestTerrainMath.Fade(r, d) > 0.5f) TestTerrainMath.OceanSource(__instance, out sx, out sy);
        __result = __instance.GetBiomeSector(sx, sy, clamp);
        return false;
    }
}
[HarmonyPatch(typeof(WorldGenerator), "GetBiomeSector", new Type[] { typeof(Vector3), typeof(bool) })]
internal static class P_GetBiomeSectorV
{
    // Same rules as the float overload, using worldPos x and z; keep both in step.
    private static bool Prefix(WorldGenerator __instance, Vector3 worldPos, bool clamp, ref BiomeSector __result)
    {
        if (VanillaTerrain.Raw > 0) return true;
        if (WorldLink.GridAt(worldPos.x, worldPos.z, out var pr, out var pgx, out var pgz, out var pd))
        { __result = LinkGrid.SectorFor(TestTerrainMath.Fade(pr, pd) > 0.5f ? Heightmap.Biome.Ocean : pr.GridData.Biome(pgx, pgz)); return false; }
        if (!TestTerrainMath.Map(worldPos.x, worldPos.z, out var r, out float sx, out float sy, out double d)) return true;
        if (TestTerrainMath.Fade(r, d) > 0.5f) TestTerrainMath.OceanSource(__instance, out sx, out sy);
        __result = __instance.GetBiomeSector(sx, sy, clamp);
        return false;
    }
}
[HarmonyPatch(typeof(WorldGenerator), "IsAshlands")]
internal static class P_IsAshlands
{
    /// <summary>
    /// Points outside every realm go to vanilla. Inside one, a pack zone is Ashlands only for an
    /// AshLands cell at most half faded, a mapped point under half fade asks vanilla at its source,
    /// and every other realm point, including realms without test terrain, gets false.
    /// </summary>
    private static bool Prefix(float x, float y, ref bool __result)
    {
        if (VanillaTerrain.Raw > 0) return true;
        var r = Realms.At(x, y);
        if (r == null) return true;
        if (WorldLink.GridAt(x, y, out var pr, out var pgx, out var pgz, out var pd))   // pack zones carry their own biome answer
        { __result = TestTerrainMath.Fade(pr, pd) <= 0.5f && pr.GridData.Biome(pgx, pgz) == Heightmap.Biome.AshLands; return false; }
        if (TestTerrainMath.Map(x, y, out r, out float sx, out float sy, out double d) && TestTerrainMath.Fade(r, d) <= 0.5f)
            __result = WorldGenerator.IsAshlands(sx, sy);
        else
            __result = false;
        return false;
    }
}
[HarmonyPatch(typeof(WorldGenerator), "IsDeepnorth")]
internal static class P_IsDeepnorth
{
    private static bool Prefix(float x, float y, ref bool __result)
    {
        if (VanillaTerrain.Raw > 0) return true;
        var r = Realms.At(x, y);
        if (r == null) return true;
        if (WorldLink.GridAt(x, y, out var pr, out var pgx, out var pgz, out var pd))
        { __result = TestTerrainMath.Fade(pr, pd) <= 0.5f && pr.GridData.Biome(pgx, pgz) == Heightmap.Biome.DeepNorth; return false; }
        if (TestTerrainMath.Map(x, y, out r, out float sx, out float sy, out double d) && TestTerrainMath.Fade(r, d) <= 0.5f)
            __result = WorldGenerator.IsDeepnorth(sx, sy);
        else
            __result = false;
        return false;
    }
}
[HarmonyPatch(typeof(WorldGenerator), "GetAshlandsOceanGradient", new Type[] { typeof(float), typeof(float) })]
internal static class P_AshOceanGradient
{
    // Unlike the Ashlands test, the source gradient is kept until full fade and read inside a
    // Scope; pack zones give 1 for AshLands cells short of full fade, and all other realm points
    // -1.
    private static bool Prefix(float x, float y, ref float __result)
    {
        if (VanillaTerrain.Raw > 0) return true;
        var r = Realms.At(x, y);
        if (r == null) return true;
        if (WorldLink.GridAt(x, y, out var pr, out var pgx, out var pgz, out var pd))
        { __result = TestTerrainMath.Fade(pr, pd) < 1f && pr.GridData.Biome(pgx, pgz) == Heightmap.Biome.AshLands ? 1f : -1f; return false; }
        if (TestTerrainMath.Map(x, y, out r, out float sx, out float sy, out double d) && TestTerrainMath.Fade(r, d) < 1f)
        { VanillaTerrain.Scope++; try { __result = WorldGenerator.GetAshlandsOceanGradient(sx, sy); } finally { VanillaTerrain.Scope--; } }
        else
            __result = -1f;
        return false;
    }
}
[HarmonyPatch(typeof(WorldGenerator), "DeepNorthWaveFade")]
internal static class P_DeepNorthWaveFade
{
    private static bool Prefix(float wx, float wy, ref double __result)
    {
        if (VanillaTerrain.Raw > 0) return true;
        var r = Realms.At(wx, wy);
        if (r == null) return true;
        // Any realm with grid data answers 0 everywhere, without checking for a pack zone.
        if (r.GridData != null) { __result = 0; return false; }
        if (TestTerrainMath.Map(wx, wy, out r, out float sx, out float sy, out double d) && TestTerrainMath.Fade(r, d) < 1f)
            __result = WorldGenerator.DeepNorthWaveFade(sx, sy);
        else
            __result = 0;
        return false;
    }
}
}
