/*
 * The far grid. Vanilla keeps 512 by 512 zones in its sector array (262,144 sectors) and saves them
 * in chunks of 8 by 8 zones. Zones past that square, up to +-768 zones (+-49152 m), get sectors
 * after the vanilla ones, 1536 by 1536 more, and are saved in far chunks of 32 by 32 zones (chunk
 * size 2) whose x starts at 64. The patches below send a realm's zones there: the zone-to-sector
 * and sector-to-chunk lookups, and ZDOMan's sector array.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace SymeNix
{
    public static class Hybrid
    {
        public const int VanillaSectors = 262144;
        public const int FarHalf = 768, FarSide = 2 * FarHalf, ChunkZones = 32, FarChunkX = 64;
        public const int SectorCount = VanillaSectors + FarSide * FarSide;   // 2,621,440

        public static bool IsFar(uint sector) => sector >= VanillaSectors && sector < SectorCount;
        public static bool IsFarChunk(int chunk) => (chunk & 255) >= FarChunkX;

        /// <summary>The first zone (lowest x and y) of a far chunk's 32 by 32 block.</summary>
        public static (int, int) ZoneFromFarChunk(int chunk) =>
            (((chunk & 255) - FarChunkX) * ChunkZones - FarHalf, (chunk >> 8) * ChunkZones - FarHalf);

        public static uint Index(int zoneX, int zoneY) => (uint)(VanillaSectors + (zoneX + FarHalf) + (zoneY + FarHalf) * FarSide);

        /// <summary>A zone outside the vanilla square but inside the far one.</summary>
        public static bool OnFarGrid(int zoneX, int zoneY) =>
            (zoneX < -256 || zoneY < -256 || zoneX >= 256 || zoneY >= 256)
            && zoneX >= -FarHalf && zoneY >= -FarHalf && zoneX < FarHalf && zoneY < FarHalf;

        public static ZoneSystem.ChunkIndex FarChunk(uint sector)
        {
            int i = (int)(sector - VanillaSectors);
            return new ZoneSystem.ChunkIndex((FarChunkX + i % FarSide / ChunkZones) | (i / FarSide / ChunkZones) << 8, 2);
        }
    }

    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SectorToIndex))]
    static class P_FarSectorIndex
    {
        static bool Prefix(int __0, int __1, ref ZoneSystem.SectorIndex __result)
        {
            if (!Hybrid.OnFarGrid(__0, __1)) return true;
            __result = new ZoneSystem.SectorIndex(Hybrid.Index(__0, __1));
            return false;
        }
    }

    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.GetZonesChunk))]
    static class P_FarZonesChunk
    {
        static bool Prefix(ZoneSystem.SectorIndex __0, ref ZoneSystem.ChunkIndex __result)
        {
            if (!Hybrid.IsFar(__0.Sector)) return true;
            __result = Hybrid.FarChunk(__0.Sector);
            return false;
        }
    }

    // The sector array grows to hold the far sectors once ZDOMan is made.
    [HarmonyPatch(typeof(ZDOMan), MethodType.Constructor, typeof(long))]
    static class P_FarSectorArray
    {
        static void Postfix(ref List<ZDO>[] ___m_objectsBySector)
        {
            if (___m_objectsBySector.Length < Hybrid.SectorCount) Array.Resize(ref ___m_objectsBySector, Hybrid.SectorCount);
        }
    }
}
