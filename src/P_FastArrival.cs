/*
 * Harmony postfix on ZNetScene.Update that, while the local player teleports and a network
 * instance exists, runs the scene's private CreateDestroyObjects extra times per frame through a
 * delegate bound once.
 */
using System;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace SymeNix
{
    // While the local player is teleporting, runs extra object create/destroy passes each frame,
    // up to 12 or 30 ms, so the destination fills in sooner.
    [HarmonyPatch(typeof(ZNetScene), "Update")]
    internal static class P_FastArrival
    {
        /// <summary>
        /// A typed delegate bound once avoids a reflective Invoke on every pass.
        /// </summary>
        static readonly Action<ZNetScene> s_pass = (Action<ZNetScene>)Delegate.CreateDelegate(
            typeof(Action<ZNetScene>), AccessTools.Method(typeof(ZNetScene), "CreateDestroyObjects"));
        static readonly Stopwatch s_sw = new Stopwatch();

        static void Postfix(ZNetScene __instance)
        {
            var player = Player.m_localPlayer;
            if (!player || !player.IsTeleporting() || ZNet.instance == null) return;
            s_sw.Restart();
            // Limits are checked before each pass, so one slow pass can run past 30 ms.
            for (int i = 0; i < 12 && s_sw.ElapsedMilliseconds < 30; i++)
                s_pass(__instance);
        }
    }
}
