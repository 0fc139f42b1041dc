/*
 * Harmony prefixes that shield ships and the local player during arrival windows held in
 * SeaGateManager, and keep a trail of ship hits. The collision prefix stores the time and a
 * description of each ship's latest contact. The damage prefix appends that entry to its log line
 * only while it is under one second old. Ship protection is looked up by ZDO uid and crew
 * protection is one shared deadline, both compared with Time.time.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SymeNix
{
    [HarmonyPatch(typeof(ImpactEffect), "OnCollisionEnter")]
    internal static class P_ShipContact
    {
        /// <summary>
        /// Keyed by Unity instance ID, not ZDO uid, and overwritten on each contact, so only a
        /// ship's latest contact is kept.
        /// </summary>
        internal static readonly Dictionary<int, (float time, string what)> Last
            = new Dictionary<int, (float, string)>();

        private static void Prefix(ImpactEffect __instance, Collision __0)
        {
            var col = __0;
            if (col == null || !col.collider) return;
            var ship = __instance.GetComponentInParent<Ship>();
            if (!ship) return;
            var hitCol = col.collider;
            // The struck body is named by its rigidbody's object when there is one, else by the
            // root of the collider's hierarchy.
            var go = hitCol.attachedRigidbody ? hitCol.attachedRigidbody.gameObject
                                              : hitCol.transform.root.gameObject;
            Last[ship.GetInstanceID()] = (Time.time,
                $"'{hitCol.name}' on '{go.name}' layer {LayerMask.LayerToName(hitCol.gameObject.layer)} rel speed {col.relativeVelocity.magnitude:0.0}");
        }

    }

    // Logs every ship hit with the last impact contact; hits during a ship's
    // arrival grace are blocked.
    [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
    internal static class P_ShipDamage
    {
        private static bool Prefix(WearNTear __instance, HitData hit)
        {
            var ship = __instance.GetComponent<Ship>();
            // Non-ships, null hits and ships without a valid network view take vanilla damage
            // untouched.
            if (!ship || hit == null) return true;
            var z = __instance.GetComponent<ZNetView>();
            if (!z || !z.IsValid()) return true;
            var uid = z.GetZDO().m_uid;
            bool block = SeaGateManager.ProtectedUntil.TryGetValue(uid, out float until)
                         && Time.time < until;
            var attacker = hit.GetAttacker();
            string line = $"{Time.time:0.0} {ship.name} hit {hit.m_hitType} {hit.GetTotalDamage():0.0} from {(attacker ? attacker.name : "-")} at {hit.m_point:F0}" +
                          $" (ship {ship.transform.position:F0}, health {z.GetZDO().GetFloat(ZDOVars.s_health, -1f):0})" +
                          (block ? " BLOCKED (arrival grace)" : "") +
                          (P_ShipContact.Last.TryGetValue(ship.GetInstanceID(), out var lc) && Time.time - lc.time < 1f ? " contact " + lc.what : "");
            // Storage stops at 400 lines; later hits of at least 1 damage still reach the log.
            if (SeaGateManager.DamageLog.Count < 400)
                SeaGateManager.DamageLog.Add(line);
            if (hit.GetTotalDamage() >= 1f) RealmsPlugin.Log.LogInfo("VGR ship damage: " + line);
            // Returning false skips vanilla RPC_Damage, so a blocked hit deals nothing.
            return !block;
        }
    }

    // While the crew is protected, the local player takes no impact, fall,
    // drowning or water damage.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class P_CrewDamage
    {
        private static bool Prefix(Character __instance, HitData hit)
        {
            if (Time.time >= SeaGateManager.CrewProtectedUntil) return true;
            if (hit == null || !__instance.IsPlayer() || __instance != Player.m_localPlayer) return true;
            // Every other hit type still lands during protection.
            return hit.m_hitType != HitData.HitType.Impact && hit.m_hitType != HitData.HitType.Fall
                && hit.m_hitType != HitData.HitType.Drowning
                && hit.m_hitType != HitData.HitType.Water;
        }
    }
}
