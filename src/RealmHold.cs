using System;
using HarmonyLib;
using UnityEngine;

namespace SymeNix;

// Holds the distant-teleport screen past the 8 s threshold: until arrival frames settle
// (capped), while an external hold asks for it, and while the destination's map context
// is not ready (capped).
public static class RealmHold
{
    public const float MaxExtraHold = 60f;    // cap for the extra hold, seconds
    public static float Extra;          // seconds added beyond the 8 s threshold
    public static float LastHoldMs, LastExtraHold; // written at teleport end
    public static int Holds;
    // External hold request: while it returns true the teleport stays held (capped by
    // MaxExtraHold).
    public static Func<bool> ExternalHold;

    // Arrival-settle hold: release after SettleFrames consecutive frames under
    // SettleFrameMs, or after SettleCapS seconds at most.
    public const int SettleFrames = 20;
    public const float SettleFrameMs = 50f;   // a slower frame resets the streak
    public const float SettleCapS = 19.5f;
    public static int Good;              // current fast-frame streak
    public static float SettleHold;      // this run's settle hold in seconds
    public static float LastSettleHold;
    public static bool LastSettled;      // previous run released on the 20-frame streak
    public static float StartRealtime = -1f;    // Time.realtimeSinceStartup at start
    public static float LastReleaseRealtime = -1f; // Time.realtimeSinceStartup at release

    public static string LastFrom = "", LastTo = "";
}

[HarmonyPatch(typeof(Player), "UpdateTeleport")]
internal static class P_TeleportHold
{
    private static void Prefix(Player __instance, float dt, ref float ___m_teleportTimer,
                               bool ___m_teleporting, bool ___m_distantTeleport)
    {
        if (!ReferenceEquals(__instance, Player.m_localPlayer)) return;
        if (___m_teleporting && !_was)
        {
            RealmHold.StartRealtime = Time.realtimeSinceStartup;
            RealmHold.Extra = 0f;
            RealmHold.Good = 0;
            RealmHold.SettleHold = 0f;
            Vector3 at = __instance.transform.position;
            Vector3 to = MapContext.TeleportTarget(__instance);
            RealmHold.LastFrom = Realms.At(at.x, at.z)?.Id ?? "";
            RealmHold.LastTo = Realms.At(to.x, to.z)?.Id ?? "";
            // build the map context for the destination as the teleport starts
            Minimap m = Minimap.instance; RealmDef dest = Realms.At(to.x, to.z);
            if (MapContext.Enabled && m && dest != null) MapContext.StartBuild(m, dest);
        }
        _was = ___m_teleporting;
        if (___m_teleporting && Time.frameCount != _frame)
        {
            _frame = Time.frameCount;
            if (Time.unscaledDeltaTime * 1000f < RealmHold.SettleFrameMs) RealmHold.Good++;
            else RealmHold.Good = 0;
        }
        if (___m_teleporting && ___m_distantTeleport && ___m_teleportTimer + dt > 8f
            && RealmHold.Good < RealmHold.SettleFrames
            && Time.realtimeSinceStartup - RealmHold.StartRealtime < RealmHold.SettleCapS)
        {
            ___m_teleportTimer = 8f - dt - 0.0001f;
            RealmHold.SettleHold += dt;
            return;
        }
        if (___m_teleporting && ___m_distantTeleport && RealmHold.ExternalHold != null
            && ___m_teleportTimer + dt > 8f && RealmHold.Extra < RealmHold.MaxExtraHold)
        {
            bool wait = false;
            try { wait = RealmHold.ExternalHold(); } catch { }
            if (wait)
            {
                ___m_teleportTimer = 8f - dt - 0.0001f;
                RealmHold.Extra += dt;
                return;
            }
        }
        // Destination map context not ready: stall until it is (capped).
        if (!___m_teleporting || !MapContext.Enabled || !___m_distantTeleport) return;
        if (___m_teleportTimer + dt > 8f && !MapContext.Ready(__instance)
            && RealmHold.Extra < RealmHold.MaxExtraHold)
        {
            ___m_teleportTimer = 8f - dt - 0.0001f;
            RealmHold.Extra += dt;
            if (RealmHold.Extra <= dt) RealmHold.Holds++;
        }
    }

    private static void Postfix(Player __instance, bool ___m_teleporting)
    {
        if (!ReferenceEquals(__instance, Player.m_localPlayer)) return;
        if (_was && !___m_teleporting)
        {
            RealmHold.LastHoldMs = (Time.realtimeSinceStartup - RealmHold.StartRealtime) * 1000f;
            RealmHold.LastReleaseRealtime = Time.realtimeSinceStartup;
            RealmHold.LastExtraHold = RealmHold.Extra;
            RealmHold.LastSettleHold = RealmHold.SettleHold;
            RealmHold.LastSettled = RealmHold.Good >= RealmHold.SettleFrames;
            RealmsPlugin.Log.LogInfo(string.Format(
                "VGR arrival '{0}' -> '{1}': teleport screen {2:0} ms (realm hold {3:0} ms, settle hold {4:0} ms, settled {5}), map {6}",
                RealmHold.LastFrom, RealmHold.LastTo, RealmHold.LastHoldMs,
                RealmHold.Extra * 1000f, RealmHold.SettleHold * 1000f,
                RealmHold.LastSettled, MapContext.Current?.Id ?? "Valheim"));
            _was = false;
        }
    }

    private static bool _was;
    private static int _frame;
}
