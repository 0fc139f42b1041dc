/*
 * After the save is loaded, a vanilla chunk whose sectors hold nothing persistent any more held only
 * realm ZDOs, which Hybrid now keeps in far sectors: that chunk is rewritten empty at the next save
 * (P_GetSaveClonePerChunk), and the far chunks those ZDOs moved to are marked dirty so that they are
 * saved there.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace SymeNix
{
    public static class LoadDedupe
    {
        public static readonly HashSet<ZoneSystem.ChunkIndex> PendingRewrite = new HashSet<ZoneSystem.ChunkIndex>();
    }

    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.Load))]
    static class P_LoadDedupe
    {
        static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]> Sectors = AccessTools.FieldRefAccess<ZDOMan, List<ZDO>[]>("m_objectsBySector");
        static readonly AccessTools.FieldRef<ZDOMan, HashSet<ZoneSystem.ChunkIndex>[]> Dirty = AccessTools.FieldRefAccess<ZDOMan, HashSet<ZoneSystem.ChunkIndex>[]>("m_dirtyChunks");
        static readonly AccessTools.FieldRef<ZDOMan, ChunkSaveMapping> Mapping = AccessTools.FieldRefAccess<ZDOMan, ChunkSaveMapping>("m_chunkSaveMapping");

        static void Postfix(ZDOMan __instance)
        {
            var sectors = Sectors(__instance);
            var map = Mapping(__instance);
            foreach (var ci in map.Chunks.Keys.Where(c => c.m_chunkSize == 0))
            {
                var (zx, zy) = ZoneSystem.GetZoneFromChunk(ci);
                bool alive = false;
                for (int y = zy; y < zy + 8 && !alive; y++)
                    for (int x = zx; x < zx + 8 && !alive; x++)
                        alive = sectors[ZoneSystem.SectorToIndex(x, y).Sector]?.Any(z => z.Persistent) == true;
                if (!alive) LoadDedupe.PendingRewrite.Add(ci);
            }
            if (LoadDedupe.PendingRewrite.Count == 0) return;
            for (uint i = Hybrid.VanillaSectors; i < sectors.Length; i++)
                if (sectors[i] != null && sectors[i].Count > 0 && !map.Chunks.ContainsKey(Hybrid.FarChunk(i)))
                    Dirty(__instance)[0].Add(Hybrid.FarChunk(i));
            RealmsPlugin.Log.LogInfo($"VGR load: {LoadDedupe.PendingRewrite.Count} Valheim chunk(s) held only realm ZDOs; rewritten at the next save");
        }
    }
}
