/*
 * Keeps players and ships near each realm's edge and adjusts wind and water inside realms. Each
 * patch asks Realms.At for the realm under the position and lets Valheim's own code run when there
 * is none. Players face three tiers, checked from the farthest: a hard return, a barrier push and
 * a steering band in water. Ships get a velocity push in the band, teleport targets are pulled in,
 * and RealmEdge counters record how often each limit acts.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace SymeNix
{
    // Limits on a player or ship at a realm's edge.
    public static class RealmEdge
    {
        public const float PushBand = 80f;   // steering starts this far inside the edge
        public const float Barrier = 200f;   // pushed back in past this far outside (swimming or on a ship)
        public const float HardReturn = 400f; // carried back in past this far outside

        public static int TeleportClamps;
        public static int PlayerPushes, PlayerBarrier, PlayerReturns, ShipPushes;

        // Towards a realm's centre from p, unit length, flat.
        public static Vector3 Inward(RealmDef r, Vector3 p)
        {
            // Cx and Cz are doubles cast to float; at the exact centre the result is the zero
            // vector instead of a normalised zero.
            var d = new Vector3((float)(r.Cx - p.x), 0f, (float)(r.Cz - p.z));
            return d.sqrMagnitude > 1e-6f ? d.normalized : Vector3.zero;
        }

        // Distance used for wind: zero inside a realm.
        public static float WindEdgeDistance(Vector3 p)
        {
            if (Realms.At(p.x, p.z) != null) return 0f;
            return Utils.LengthXZ(p);
        }
    }

    // Inside a realm, Valheim's edge-of-world kill is replaced by the realm's own limits.
    [HarmonyPatch(typeof(Player), "EdgeOfWorldKill")]
    static class P_EdgeOfWorldKill
    {
        static bool Prefix(Player __instance, float dt, Rigidbody ___m_body)
        {
            Vector3 p = __instance.transform.position;
            RealmDef r = Realms.At(p.x, p.z);
            if (r == null) return true;

            // A dead or teleporting player, or one without a body, gets neither the vanilla kill
            // nor the realm limits.
            if (__instance.IsDead() || ___m_body == null || __instance.IsTeleporting()) return false;

            double dist = r.LocalDist(p.x, p.z);
            var dir = RealmEdge.Inward(r, p);

            // Far past the edge: carry them back and stop.
            double hard = r.Margin < 0 ? RealmEdge.HardReturn : Math.Max(RealmEdge.HardReturn, r.Margin + 50);
            if (dist > r.Radius + hard)
            {
                // Inward points from the player to the centre, so subtracting it keeps them on
                // their own side at Radius + 100 with their height; both body and transform are
                // set.
                var back = new Vector3((float)(r.Cx - dir.x * (r.Radius + 100)), p.y, (float)(r.Cz - dir.z * (r.Radius + 100)));
                ___m_body.position = back; __instance.transform.position = back; ___m_body.linearVelocity = Vector3.zero;
                RealmEdge.PlayerReturns++;
                return false;
            }

            bool water = __instance.IsSwimming() || p.y < 30f;

            // Past the barrier: push back in when in water, on a ship, or in a realm
            // with a negative margin.
            if (dist > r.Radius + RealmEdge.Barrier && (water || r.Margin < 0 || __instance.IsAttachedToShip()))
            {
                ___m_body.MovePosition(___m_body.position + dir * 30f * dt);
                RealmEdge.PlayerBarrier++;
                return false;
            }

            // Steering band, only in water.
            float push = 0f;
            if (dist > (float)r.Radius - RealmEdge.PushBand && water)
            {
                // LerpStep ramps from 0 at Radius − 80 to 1 at Radius, so at Radius − 40 the push
                // is 5 units per second, capped at 10 beyond the edge.
                push = Utils.LerpStep((float)r.Radius - RealmEdge.PushBand, (float)r.Radius, (float)dist) * 10f;
                ___m_body.MovePosition(___m_body.position + dir * push * dt);
                RealmEdge.PlayerPushes++;
            }
            return false;
        }
    }

    // A teleport target far outside a realm's edge is pulled in along the line to
    // the realm's centre.
    [HarmonyPatch(typeof(Player), "TeleportTo")]
    static class P_TeleportClamp
    {
        static void Prefix(ref Vector3 pos)
        {
            RealmDef r = Realms.At(pos.x, pos.z);
            if (r == null) return;
            double d = r.LocalDist(pos.x, pos.z);
            double allow = r.Radius + 100;
            if (d <= allow) return;
            // Example: Radius 1000 and a target 1500 out give allow 1100 and k 1100/1500, so the
            // target moves to 1100 from the centre along the same line, height kept.
            double k = allow / d;
            pos = new Vector3((float)(r.Cx + (pos.x - r.Cx) * k), pos.y, (float)(r.Cz + (pos.z - r.Cz) * k));
            RealmEdge.TeleportClamps++;
        }
    }

    [HarmonyPatch(typeof(Ship), "ApplyEdgeForce")]
    static class P_ShipEdge
    {
        // Inside a realm, a ship near the edge is pushed back towards the centre instead.
        static bool Prefix(Ship __instance, float dt, Rigidbody ___m_body)
        {
            Vector3 p = __instance.transform.position;
            RealmDef r = Realms.At(p.x, p.z);
            if (r == null) return true;
            if (___m_body == null) return false;
            double dist = r.LocalDist(p.x, p.z);
            float start = (float)r.Radius - RealmEdge.PushBand;
            if (dist > start)
            {
                // The same 0-to-1 ramp as for players, times 8; VelocityChange with push·dt adds
                // up to 8 units per second of inward speed each second.
                float push = Utils.LerpStep(start, (float)r.Radius, (float)dist) * 8f;
                ___m_body.AddForce(RealmEdge.Inward(r, p) * push * dt, ForceMode.VelocityChange);
                RealmEdge.ShipPushes++;
            }
            return false;
        }
    }

    // Water inside a realm: the edge and Ashlands distances are pushed far out and
    // the Ashlands colours are set to the normal ones.
    [HarmonyPatch(typeof(WaterVolume), "SetupMaterial")]
    public static class P_WaterMaterial
    {
        public static int Set;
        public static bool BubbleOff = true;
        static readonly int s_edge = Shader.PropertyToID("_WaterEdge");
        static readonly int s_ash = Shader.PropertyToID("_AshlandsDistance");
        static readonly int s_bubble = Shader.PropertyToID("_BubbleTexture");
        static readonly int[] s_pairs = {
            Shader.PropertyToID("_SurfaceColor"), Shader.PropertyToID("_AshlandsSurfaceColor"),
            Shader.PropertyToID("_FoamColor"), Shader.PropertyToID("_AshlandsFoamColor"),
            Shader.PropertyToID("_ColorTop"), Shader.PropertyToID("_AshlandsColorTop"),
            Shader.PropertyToID("_ColorBottom"), Shader.PropertyToID("_AshlandsColorBottom"),
            Shader.PropertyToID("_ColorBottomShallow"), Shader.PropertyToID("_AshlandsColorBottomShallow") };

        static void Postfix(WaterVolume __instance, MeshRenderer ___m_waterSurface)
        {
            if (!___m_waterSurface) return;
            Vector3 p = __instance.transform.position;
            if (Realms.At(p.x, p.z) == null) return;
            // Reading .material gives this renderer its own material instance, so other water
            // surfaces keep theirs.
            var m = ___m_waterSurface.material;
            if (m.HasProperty(s_edge)) m.SetFloat(s_edge, 10000000f);
            if (m.HasProperty(s_ash)) m.SetFloat(s_ash, 10000000f);
            // Pairs are stored as normal then Ashlands; each Ashlands colour takes its partner's
            // value, but only when the shader has both properties.
            for (int i = 0; i < s_pairs.Length; i += 2)
                if (m.HasProperty(s_pairs[i]) && m.HasProperty(s_pairs[i + 1]))
                    m.SetColor(s_pairs[i + 1], m.GetColor(s_pairs[i]));
            if (BubbleOff && m.HasProperty(s_bubble)) m.SetTexture(s_bubble, Texture2D.blackTexture);
            Set++;
        }
    }

    // Wind reads the distance from the world centre through Utils.LengthXZ; inside a
    // realm it gets zero instead.
    [HarmonyPatch(typeof(EnvMan), "UpdateWind")]
    static class P_EdgeWind
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            // Only this overload of LengthXZ is matched; if it cannot be found, nothing is
            // replaced and the count stays 0.
            MethodInfo len = AccessTools.Method(typeof(Utils), "LengthXZ", new[] { typeof(Vector3) });
            MethodInfo mine = AccessTools.Method(typeof(RealmEdge), "WindEdgeDistance");
            int n = 0;
            foreach (var c in code)
            {
                if (len != null && (c.opcode == OpCodes.Call || c.opcode == OpCodes.Callvirt))
                {
                    var m = c.operand as MethodInfo;
                    // WindEdgeDistance has the same Vector3-to-float shape, so the stack is
                    // unchanged; labels and blocks move over, so jumps and exception blocks still
                    // reach the call.
                    if (m != null && m == len) { n++; yield return new CodeInstruction(OpCodes.Call, mine) { labels = c.labels, blocks = c.blocks }; continue; }
                }
                yield return c;
            }
            // Set only after Harmony has read the whole sequence; 0 means UpdateWind was left
            // unchanged.
            RealmsPlugin.WindPatchSites = n;
        }
    }

}
