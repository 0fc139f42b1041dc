/*
 * For a water volume with a negative forced depth, a point more than 10500 from the origin that
 * lies inside a realm gets its water surface raised by 100.
 */
using HarmonyLib;
using UnityEngine;

namespace SymeNix
{
    // Past 10500 from the centre the sea surface is forced lower; inside a realm
    // it is lifted back.
    [HarmonyPatch(typeof(WaterVolume), "GetWaterSurface")]
    internal static class P_WaterSurface
    {
        private static void Postfix(Vector3 point, float ___m_forceDepth, ref float __result)
        {
            if (___m_forceDepth < 0f && Utils.LengthXZ(point) > Realms.ValheimEdge && Realms.At(point.x, point.z) != null)
            {
                __result += 100f;
            }
        }
    }
}
