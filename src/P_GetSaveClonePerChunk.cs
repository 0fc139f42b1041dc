/*
 * Adds far chunks, as Hybrid identifies them, to ZDOMan's save gather. Private ZDOMan fields are
 * read through Harmony field refs: the sector lists, the first dirty-chunk set and the chunk save
 * mapping. Each dirty far chunk becomes one result entry built from its 32 by 32 block of zones.
 * After that, chunks in LoadDedupe.PendingRewrite may be added empty, and that set is cleared. The
 * save's file counters are then raised by the number of entries added, and any exception is
 * logged, leaving the result as built so far.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace SymeNix
{
    // After ZDOMan's own per-chunk gather in GetSaveClonePerChunk, every dirty far
    // chunk is added to the save with the persistent ZDOs of its sectors, leaving
    // out portals.
    //
    // Nothing of the base is removed, so the save is always a superset of
    // Valheim's own. Each ZDO is cloned, as the engine does for its own chunks.
    [HarmonyPatch(typeof(ZDOMan), "GetSaveClonePerChunk")]
    static class P_GetSaveClonePerChunk
    {
        static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]> Sectors = AccessTools.FieldRefAccess<ZDOMan, List<ZDO>[]>("m_objectsBySector");
        static readonly AccessTools.FieldRef<ZDOMan, HashSet<ZoneSystem.ChunkIndex>[]> Dirty = AccessTools.FieldRefAccess<ZDOMan, HashSet<ZoneSystem.ChunkIndex>[]>("m_dirtyChunks");
        static readonly AccessTools.FieldRef<ZDOMan, ChunkSaveMapping> Mapping = AccessTools.FieldRefAccess<ZDOMan, ChunkSaveMapping>("m_chunkSaveMapping");
        /// <summary>
        /// LastFarChunks leaves out the Valheim chunks rewritten empty; both values describe the
        /// latest save.
        /// </summary>
        public static int LastFarChunks, LastFarZdos;

        static void Postfix(ZDOMan __instance, List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> __result)
        {
            try
            {
                var sw = Stopwatch.StartNew();
                var sectors = Sectors(__instance);
                // Only the first of the dirty-chunk sets is read.
                var dirty = Dirty(__instance)[0];
                var map = Mapping(__instance);
                // With no Game instance the hash set is null, and portals are not left out.
                var portal = Game.instance != null ? Game.instance.PortalPrefabHash : null;

                var farDirty = new List<ZoneSystem.ChunkIndex>();
                foreach (var k in dirty)
                    if (k.m_chunkSize == 2 && Hybrid.IsFarChunk(k.Chunk)) farDirty.Add(k);

                int done = 0, zdosTotal = 0;
                foreach (var ci in farDirty)
                {
                    var (zoneX, zoneY) = Hybrid.ZoneFromFarChunk(ci.Chunk);
                    var list = new List<ZDO>();
                    for (int oy = zoneY; oy < zoneY + Hybrid.ChunkZones; oy++)
                        for (int ox = zoneX; ox < zoneX + Hybrid.ChunkZones; ox++)
                        {
                            uint i = Hybrid.Index(ox, oy);
                            // A zone whose index Hybrid does not mark as far, or that lies past
                            // the sector array, is skipped.
                            if (!Hybrid.IsFar(i) || i >= sectors.Length) continue;
                            var si = sectors[i];
                            if (si == null) continue;
                            foreach (var z in si)
                                if (z.Persistent && (portal == null || !portal.Contains(z.GetPrefab())))
                                    list.Add(z.Clone());
                        }
                    // An empty far chunk is only saved when the mapping already holds
                    // it, so its old contents on disk are cleared.
                    if (list.Count == 0 && !(map != null && map.Chunks.ContainsKey(ci)))
                        continue;
                    __result.Add(new Tuple<ZoneSystem.ChunkIndex, List<ZDO>>(ci, list));
                    done++;
                    zdosTotal += list.Count;
                }

                // Valheim chunks waiting for a rewrite are saved empty when no other
                // chunk in the save covers them and nothing persistent is left in their
                // sectors.
                int rewritten = 0;
                if (LoadDedupe.PendingRewrite.Count > 0)
                {
                    foreach (var ci in LoadDedupe.PendingRewrite)
                    {
                        // A chunk already in the result, whether from the base gather or the far
                        // pass, is never added twice.
                        if (__result.Any(t => t.Item1.Equals(ci))) continue;
                        var (zx, zy) = ZoneSystem.GetZoneFromChunk(ci);
                        // Side length in zones: size 0 gives 8 and size 2 gives 32.
                        int side = 8 << ci.m_chunkSize;
                        int alive = 0;
                        // The scan stops at the first sector holding a persistent ZDO, and such a
                        // chunk is not rewritten.
                        for (int oy = zy; oy < zy + side && alive == 0; oy++)
                            for (int ox = zx; ox < zx + side && alive == 0; ox++)
                            {
                                uint i = ZoneSystem.SectorToIndex(ox, oy).Sector;
                                var si = i < sectors.Length ? sectors[i] : null;
                                if (si != null) alive += si.Count(z => z.Persistent);
                            }
                        if (alive == 0)
                        {
                            __result.Add(new Tuple<ZoneSystem.ChunkIndex, List<ZDO>>(ci, new List<ZDO>()));
                            done++; rewritten++;
                        }
                    }
                    // Cleared even for chunks that still held objects, so those are not retried at
                    // the next save.
                    LoadDedupe.PendingRewrite.Clear();
                    if (rewritten > 0) RealmsPlugin.Log.LogInfo(String.Format(
                        "GALRERA save: {0} Valheim chunk file(s) that only held realm ZDOs rewritten empty (uninstall clean-up)", rewritten));
                }

                // done counts both kinds of entries, so the rewritten ones are subtracted here.
                LastFarChunks = done - rewritten; LastFarZdos = zdosTotal;
                // Count the added chunks in the save's file counters.
                if (done > 0)
                {
                    var d = Traverse.Create(__instance).Field("m_saveData").GetValue();
                    if (d != null)
                    {
                        var t = Traverse.Create(d);
                        // Both counters rise by done, rewritten empties included; with no save
                        // data the counters are left alone.
                        t.Field("m_numFiles").SetValue(t.Field("m_numFiles").GetValue<int>() + done);
                        t.Field("m_dirtyFiles").SetValue(t.Field("m_dirtyFiles").GetValue<int>() + done);
                    }
                }
                RealmsPlugin.Log.LogInfo(String.Format("GALRERA save: {0} far chunk(s) with {1} ZDOs added to the save [{2} ms]",
                    done, zdosTotal, sw.ElapsedMilliseconds));
            }
            catch (Exception e) { RealmsPlugin.Log.LogError("GALRERA save postfix failed: " + e); }
        }
    }
}
