using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SymeNix;

// Index of live gate ZDOs, kept incrementally off the ZDO create/deserialize/load paths,
// so a partner lookup does not walk every ZDO in the world. The full walk stays as a
// fallback when the index finds more than one candidate. Seeds/FullWalkFallbacks count
// how often each path runs.
public static class GateIndex
{
    private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>>
        ById = AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");

    private static ZDOMan s_seededFor;
    private static readonly HashSet<ZDO> s_set = new HashSet<ZDO>(new RefEq());
    private static readonly List<ZDO> s_list = new List<ZDO>();

    private sealed class RefEq : IEqualityComparer<ZDO>
    {
        public bool Equals(ZDO a, ZDO b) => a == b;
        public int GetHashCode(ZDO z) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(z);
    }

    internal static void Note(ZDO z)   // streamed in / created / deserialized / loaded
    {
        if (z != null && SeaGateDims.GateHashes.Contains(z.GetPrefab()) && s_set.Add(z)) s_list.Add(z);
    }

    // Note of a just-created gate ZDO (ZDOMan.CreateNewZDO postfix): the prefab hash is
    // passed in, since the ZDO's contents aren't read here.
    internal static void NoteHash(ZDO z, int prefab)
    {
        if (z != null && SeaGateDims.GateHashes.Contains(prefab) && s_set.Add(z)) s_list.Add(z);
    }
    private static int s_seededHashes = -1;
    private static void EnsureSeeded()
    {
        ZDOMan zm = ZDOMan.instance;
        if (zm == null) return;
        // Re-seed also when late registrations grew GateHashes.
        if (ReferenceEquals(s_seededFor, zm) && s_seededHashes == SeaGateDims.GateHashes.Count) return;
        s_seededFor = zm;
        s_seededHashes = SeaGateDims.GateHashes.Count;
        Seeds++;
        foreach (ZDO z in ById(zm).Values) Note(z);
    }

    private static readonly List<ZDO> s_out = new List<ZDO>();

    // All live, valid gate ZDOs; entries are revalidated on every call and stale ones dropped.
    public static List<ZDO> Live()
    {
        s_out.Clear();
        ZDOMan zm = ZDOMan.instance;
        if (zm == null) return s_out;
        EnsureSeeded();
        Dictionary<ZDOID, ZDO> d = ById(zm);
        for (int i = s_list.Count - 1; i >= 0; i--)
        {
            ZDO z = s_list[i];
            if (!z.IsValid() || !SeaGateDims.GateHashes.Contains(z.GetPrefab())
                || !d.TryGetValue(z.m_uid, out ZDO cur) || !ReferenceEquals(cur, z))
            { s_list.RemoveAt(i); s_set.Remove(z); }
        }
        s_out.AddRange(s_list);
        return s_out;
    }

    // First OTHER gate ZDO whose tag matches when unique; the full-world walk when the
    // index can't disambiguate (two other gates share the key); null when no other gate
    // has the key.
    public static int Seeds, FullWalkFallbacks;
    public static ZDO FindPartner(ZDO self, int tagHash)
    {
        string key = self.GetString(tagHash);
        if (key == "") return null;
        ZDO found = null; int n = 0;
        foreach (ZDO z in Live())
            if (!ReferenceEquals(z, self) && z.GetString(tagHash) == key) { found = z; if (++n > 1) break; }
        if (n <= 1) return found;     // 0 or 1 candidate
        FullWalkFallbacks++;          // rare: the exact walk decides
        foreach (ZDO z in ById(ZDOMan.instance).Values)
            if (!ReferenceEquals(z, self) && SeaGateDims.GateHashes.Contains(z.GetPrefab())
                && z.GetString(tagHash) == key) return z;
        return null;
    }
}

[HarmonyPatch(typeof(ZDOMan), "CreateNewZDO", typeof(ZDOID), typeof(Vector3), typeof(int))]
internal static class P_GateIndexCreate
{
    static void Postfix(ZDO __result, int prefabHashIn) => GateIndex.NoteHash(__result, prefabHashIn);
}


// Streamed-in and deserialized ZDOs.
[HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize))]
internal static class P_GateIndexDeserialize
{
    static void Postfix(ZDO __instance) => GateIndex.Note(__instance);
}

// ZDOs reconstructed from the save (ZDO.Load) or from the legacy format
// (ZDO.LoadOldFormat) - a path Deserialize alone wouldn't catch.
[HarmonyPatch(typeof(ZDO), nameof(ZDO.Load))]
internal static class P_GateIndexLoad
{ static void Postfix(ZDO __instance) => GateIndex.Note(__instance); }

[HarmonyPatch(typeof(ZDO), nameof(ZDO.LoadOldFormat))]
internal static class P_GateIndexLoadOld
{ static void Postfix(ZDO __instance) => GateIndex.Note(__instance); }
