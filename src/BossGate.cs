/*
 * Decides whether a portal or Sea Gate jump may enter a realm by finding the destination realm's
 * global key and checking ZoneSystem for it. A server, or a machine without ZNet, reads its own
 * config, while a client uses the values the server sends through OnGate until ResetSync clears
 * them at the next connect. Map parses the key text and keeps the result until the text changes.
 * Harmony patches apply the check to portal teleports and to portal hover text.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SymeNix
{
    // A boss key gates entering a realm.
    //
    // Entering a realm by portal or by Sea Gate needs the about-to-be-entered
    // realm's key, a world global key. Leaving is never blocked, and nothing checks
    // the current location, so a realm stays fully open from the inside.
    public static class BossGate
    {
        /// <summary>
        /// Comma-separated Realm:key pairs in the form Map parses; a realm absent from the list has
        /// no key and stays open.
        /// </summary>
        public const string DefaultKeys = "Alfheim:defeated_gdking," +
            "Helheim:defeated_bonemass,Niflheim:defeated_dragon," +
            "Jotunheim:defeated_goblinking,Svartalfheim:defeated_queen," +
            "Muspelheim:defeated_fader,NewValheim:defeated_eikthyr";

        /// <summary>
        /// Case-insensitive lookup for LockText; BossName falls back to the raw key when it is not
        /// listed here.
        /// </summary>
        public static readonly Dictionary<string, string> BossNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "defeated_eikthyr", "Eikthyr" }, { "defeated_gdking", "The Elder" },
            { "defeated_bonemass", "Bonemass" }, { "defeated_dragon", "Moder" },
            { "defeated_goblinking", "Yagluth" }, { "defeated_queen", "The Queen" },
            { "defeated_fader", "Fader" },
        };

        static ConfigEntry<bool> _on;
        static ConfigEntry<string> _keys;
        static bool _synced;           // server settings received this session
        /// <summary>
        /// Values last parsed from the server's payload; they are read only while this machine is a
        /// client and _synced is set.
        /// </summary>
        static bool _syncOn;
        static string _syncKeys;
        /// <summary>
        /// Parsed cache of KeysText, rebuilt by Map whenever the text differs from _mapFrom; realm
        /// ids match case-insensitively.
        /// </summary>
        static readonly Dictionary<string, string> _map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static string _mapFrom;

        public static int Refused;
        public static string LastRefusal = "";
        static float _lastMsg;

        public static void Bind(ConfigFile cfg)
        {
            _on = cfg.Bind("Gate", "BossKeys", true,
                "Entering a realm through a portal or Sea Gate (on foot or by ship) needs this world's boss key " +
                "for that realm (see Keys). Leaving a realm is never blocked. " +
                "Server-synced: the server's value wins.");
            _keys = cfg.Bind("Gate", "Keys", DefaultKeys,
                "Realm:global key list. Vanilla keys: defeated_eikthyr, defeated_gdking (The Elder), " +
                "defeated_bonemass, defeated_dragon (Moder), defeated_goblinking (Yagluth), defeated_queen, " +
                "defeated_fader. NewValheim = the New World portal / Sea Gate. A realm not listed is open. " +
                "Server-synced.");
            _on.SettingChanged += (s, e) => Broadcast();
            _keys.SettingChanged += (s, e) => Broadcast();
        }

        /// <summary>
        /// False when no ZNet exists or when this machine is the server, so in both cases the local
        /// config is read.
        /// </summary>
        static bool IsClient { get { return ZNet.instance != null && !ZNet.instance.IsServer(); } }

        /// <summary>
        /// The conditional binds loosest, so a synced client uses _syncOn and every other case uses
        /// the config, which counts as on before Bind has run.
        /// </summary>
        public static bool On { get { return IsClient && _synced ? _syncOn : _on == null || _on.Value; } }
        static string KeysText { get { return IsClient && _synced ? _syncKeys : (_keys?.Value ?? DefaultKeys); } }

        static Dictionary<string, string> Map()
        {
            string s = KeysText ?? "";
            // The first call compares against a null _mapFrom, so even an empty text builds the
            // empty map once; after that, parsing repeats only when the text changes.
            if (s != _mapFrom)
            {
                _map.Clear();
                _mapFrom = s;
                // Entries split on commas or semicolons and are trimmed, so
                // "Alfheim:defeated_gdking; Helheim : defeated_bonemass" maps Alfheim and Helheim
                // to those keys; a repeated realm keeps its last key.
                foreach (var part in s.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int i = part.IndexOf(':');
                    // An entry without a colon, or with nothing before it, is skipped; only the
                    // first colon splits, so any later colons stay in the key, and an empty key
                    // leaves the realm open.
                    if (i <= 0) continue;
                    string v = part.Substring(i + 1).Trim();
                    if (v != "") _map[part.Substring(0, i).Trim()] = v;
                }
            }
            return _map;
        }

        public static string KeyFor(string realmId)
        {
            string k;
            return realmId != null && Map().TryGetValue(realmId, out k) ? k : null;
        }

        public static string BossName(string key)
        {
            string n;
            return key != null && BossNames.TryGetValue(key, out n) ? n : key;
        }

        // The realm a jump would put the player INTO, or null. Only crossing INTO a
        // realm is restricted: a hop inside one realm, or out into the main world,
        // needs nothing.
        //
        // A far end in an imported or linked realm without a key of its own, or any
        // far end of a New World piece out past the main world, counts as the New
        // World gate.
        public static string Entering(Vector3 from, Vector3 to, bool newWorldPiece)
        {
            // Example: a jump from the main world into a listed realm gives that realm's id, and a
            // jump into an unkeyed realm that is neither imported nor linked gives null. Both ends
            // outside any realm count as equal.
            RealmDef a = Realms.At(from.x, from.z), b = Realms.At(to.x, to.z);
            if (b == null || b == a)
                return newWorldPiece && b == null && a == null && !NearMain(to) ? RealmRecipes.NewWorldId : null;
            if (KeyFor(b.Id) != null) return b.Id;
            return (b.Imported || !String.IsNullOrEmpty(b.LinkedFrom)) || newWorldPiece ? RealmRecipes.NewWorldId : null;
        }

        static bool NearMain(Vector3 p)
        {
            return Utils.LengthXZ(p) <= Realms.ValheimEdge;
        }

        // The key that is missing to enter the destination's realm, or null.
        public static string MissingKey(Vector3 from, Vector3 to, bool newWorldPiece, out string realm)
        {
            realm = null;
            if (!On || ZoneSystem.instance == null) return null;
            // realm is filled even when the key is already held, so it can be non-null while the
            // result is null.
            realm = Entering(from, to, newWorldPiece);
            string key = realm == null ? null : KeyFor(realm);
            return key == null || ZoneSystem.instance.GetGlobalKey(key) ? null : key;
        }

        public static string LockText(string key)
        {
            return "Defeat " + BossName(key) + " to open";
        }

        public static void Tell(Player p, string key, string realm, string via)
        {
            Refused++;
            LastRefusal = via + " -> " + realm + ": needs " + key;
            // Counting and recording happen for every refusal; with no player, or within 3 seconds
            // of the last message, neither the message nor the log line is produced.
            if (p == null || Time.time - _lastMsg < 3f) return;
            _lastMsg = Time.time;
            p.Message(MessageHud.MessageType.Center, LockText(key), 0, null);
            RealmsPlugin.Log.LogInfo("GALRERA gate: " + LastRefusal + " (refused)");
        }

        // Pieces whose prefab name ends in _NewValheim belong to the New World warp.
        static bool IsNewWorldName(string prefabName)
        {
            if (prefabName == null) return false;
            var n = prefabName.Replace("(Clone)", "").Trim();
            return n.EndsWith("_NewValheim");
        }

        // The key a portal needs for its far end, or null.
        public static string PortalMissing(TeleportWorld tw, out string realm)
        {
            realm = null;
            if (!On || !tw) return null;
            var nview = tw.GetComponent<ZNetView>();
            if (!nview || !nview.IsValid()) return null;
            // The far end is the ZDO linked through the portal connection; an unlinked portal has
            // no peer and is not gated.
            ZDO peer = ZDOMan.instance.GetZDO(nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
            if (peer == null) return null;
            return MissingKey(tw.transform.position, peer.GetPosition(),
                IsNewWorldName(tw.gameObject.name), out realm);
        }

        // The key a Sea Gate needs for its far end, or null.
        public static string GateMissing(SeaGate g, ZDO partner, out string realm)
        {
            realm = null;
            if (!On || !g || partner == null) return null;
            return MissingKey(g.transform.position, partner.GetPosition(),
                IsNewWorldName(g.gameObject.name), out realm);
        }

        // ---- server sync -----------------------------------------------------
        // The server pushes its settings on join and on change, so every machine
        // decides alike.
        public static string Payload()
        {
            // The format is "1|keys" or "0|keys", always built from this machine's own config and
            // never from synced values; OnGate parses it.
            return (_on == null || _on.Value ? "1" : "0") + "|" + (_keys?.Value ?? DefaultKeys);
        }

        public static void OnNewPeer(long uid)
        {
            // Sends only to the joining peer and skips the server's own session id; a failed send
            // is logged, not thrown.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || uid == ZDOMan.GetSessionID()) return;
            try { ZRoutedRpc.instance.InvokeRoutedRPC(uid, "VGR_Gate", new object[] { Payload() }); }
            catch (Exception e) { RealmsPlugin.Log.LogWarning("GALRERA gate sync: " + e.Message); }
        }

        static void Broadcast()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            try { ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "VGR_Gate", new object[] { Payload() }); }
            catch { }
        }

        public static void OnGate(long sender, string payload)
        {
            if (!IsClient || payload == null) return;    // never override the server's own file
            int bar = payload.IndexOf('|');
            // Only a leading "1" turns the gate on. Example: "0|Alfheim:defeated_gdking" gives
            // off, with that single realm keyed.
            _syncOn = payload.StartsWith("1");
            // Without a bar, the built-in defaults apply; the changed KeysText makes Map rebuild
            // on its next call.
            _syncKeys = bar >= 0 ? payload.Substring(bar + 1) : DefaultKeys;
            _synced = true;
            RealmsPlugin.Log.LogInfo(String.Format("GALRERA gate: server settings received: BossKeys {0}, Keys {1}",
                _syncOn, _syncKeys));
        }

        // Drop the synced value at each connect so the new server's value is used.
        public static void ResetSync()
        {
            _synced = false;
        }

        public static string Status()
        {
            string s = "BossKeys " + On + " (" +
                (IsClient ? (_synced ? "server value" : "local value, server not heard yet") : "this machine is the server") + "); ";
            var ids = new List<string>(RealmRecipes.CoreRealms); ids.Add(RealmRecipes.NewWorldId);
            s += string.Join(", ", ids.ConvertAll(delegate (string id) {
                string k = KeyFor(id);
                // "open" means no key is configured; "OPEN" means this world has the key, and
                // "locked" means it lacks the key or no ZoneSystem exists.
                return id + (k == null ? " open" : " " + k + " " +
                (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(k) ? "OPEN" : "locked"));
            }).ToArray());
            return s;
        }
    }

    // ---- portals ---------------------------------------------------------
    // TeleportWorld.Teleport is where a player walks through a portal, including
    // the New World warp: the far end comes out of the ZDO connection.
    [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
    static class P_BossGatePortal
    {
        /// <summary>
        /// Runs ahead of other Teleport prefixes; returning false skips the original Teleport, so
        /// the player stays put.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static bool Prefix(TeleportWorld __instance, Player player)
        {
            try
            {
                string realm;
                string key = BossGate.PortalMissing(__instance, out realm);
                if (key == null) return true;
                BossGate.Tell(player, key, realm, "portal");
                return false;
            }
            catch (Exception e)
            {
                RealmsPlugin.Log.LogWarning("GALRERA gate (portal): " + e.Message);
                return true;                    // fail open
            }
        }
    }

    // Call out the lock in the portal's hover text.
    [HarmonyPatch(typeof(TeleportWorld), "GetHoverText")]
    static class P_BossGatePortalHover
    {
        static void Postfix(TeleportWorld __instance, ref string __result)
        {
            try
            {
                string realm;
                string key = BossGate.PortalMissing(__instance, out realm);
                // A rich-text colour tag around LockText, added as a new line under the normal
                // hover text; any exception leaves the text as it was.
                if (key != null) __result = __result + "\n<color=#FF7060>" + BossGate.LockText(key) + "</color>";
            }
            catch { }
        }
    }

    // Clear a stale synced value at connect, not only at disconnect, so a failed
    // attempt followed by a retry cannot act on an old value.
    [HarmonyPatch(typeof(ZNet), "ClientConnect")]
    static class P_BossGateClientReset
    {
        static void Prefix()
        {
            // Runs before each ClientConnect, so On and KeysText use the local config until the
            // new server's payload arrives.
            BossGate.ResetSync();
        }
    }
}
