/*
 * Refuses portal trips into realms not yet found, and keeps a list of every portal that wakes. The
 * Teleport patch resolves the realm at each end of a linked pair by position. It blocks only when
 * the far end lies in a realm whose found global key, built by FoundKey, is unset.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SymeNix
{
    /// <summary>
    /// Renvitro: nature's bridges (roots). A portal pair that leads into a realm not yet
    /// found is refused with a message. The home world is always reachable, as is every
    /// pair inside one world and every realm already found.
    /// </summary>
    public static class PortalRules
    {
        /// <summary>
        /// Off by default; while false, every teleport passes unchecked.
        /// </summary>
        public static bool Enabled;
        public static int Refused;
        /// <summary>
        /// Ids are lowercased, so the key is the same whichever casing a table uses.
        /// </summary>
        public static string FoundKey(RealmDef r) { return "vgr_found_" + r.Id.ToLowerInvariant(); }
    }

    [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
    internal static class P_PortalRealmRule
    {
        private static bool Prefix(TeleportWorld __instance, Player player, ZNetView ___m_nview)
        {
            // Returning true lets the game teleport as usual; only false blocks it.
            if (!PortalRules.Enabled || ___m_nview == null || !___m_nview.IsValid()) return true;
            // The far portal is looked up through this portal's connection; when no record comes
            // back, the trip is allowed.
            var target = ZDOMan.instance.GetZDO(___m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
            if (target == null) return true; // nothing to check
            var here = Realms.At(__instance.transform.position.x, __instance.transform.position.z);
            var there = Realms.At(target.GetPosition().x, target.GetPosition().z);
            // Realms are compared by reference, so both ends must resolve to the same realm
            // object.
            if (here == there) return true;  // same world either way, always allowed
            if (there == null) return true;  // back to the home world, always allowed
            // the roots only reach worlds already found
            if (ZoneSystem.instance.GetGlobalKey(PortalRules.FoundKey(there))) return true;
            player.Message(MessageHud.MessageType.Center, "The roots do not reach that world yet.");
            PortalRules.Refused++;
            return false;
        }
    }

    /// <summary>
    /// Registry of portals seen at Awake; Live() returns the active ones and drops
    /// destroyed entries.
    /// </summary>
    public static class PortalRegistry
    {
        private static readonly List<TeleportWorld> s_all = new List<TeleportWorld>();
        private static readonly List<TeleportWorld> s_out = new List<TeleportWorld>();

        internal static void Add(TeleportWorld tw)
        {
            // Destroyed or null portals are not recorded.
            if (tw) s_all.Add(tw);
        }

        /// <summary>
        /// Includes destroyed entries that Live has not pruned yet.
        /// </summary>
        public static int Count { get { return s_all.Count; } }

        /// <summary>live portals only; drops destroyed entries and skips anything inactive</summary>
        public static List<TeleportWorld> Live()
        {
            // The same list object is reused on every call, so callers must not keep it across
            // calls or call Live while iterating it.
            s_out.Clear();
            // Walks backwards so RemoveAt does not shift entries still to be visited; the result
            // is therefore in reverse registration order.
            for (int i = s_all.Count - 1; i >= 0; i--)
            {
                var tw = s_all[i];
                if (!tw) { s_all.RemoveAt(i); continue; }
                if (!tw.gameObject.activeInHierarchy) continue;
                s_out.Add(tw);
            }
            return s_out;
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), "Awake")]
    internal static class P_PortalRegistry
    {
        private static void Postfix(TeleportWorld __instance)
        {
            // Registers every portal instance as soon as it wakes.
            PortalRegistry.Add(__instance);
        }
    }
}
