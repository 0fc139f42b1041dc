/*
 * Places realm entrances as world objects: for each core realm, one portal near the spawn temple,
 * one portal inside the realm, and a Sea Gate at each end. The server starts this once through
 * OnLocations when a seed is pending. Admins can also start it with console commands: Command
 * forwards the line to the server, OnAdmin checks admin rights and calls RunAdmin, and the reply
 * returns through OnAdminReply. Placement runs in the Seed coroutine, which spreads its work over
 * frames. The static Running flag guards the coroutine, so only one placement runs at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace SymeNix;

/// <summary>Starter portals next to the spawn temple and realm portals inside each core realm, plus a
/// Sea Gate pair per realm; tagged with vgr_entr (kind), vgr_named and vgr_pad. Placed once by the
/// server when seeding is pending, or on demand by admins with vgr_seed / vgr_create.</summary>
public static class Entrances
{
    public const string DoneKey = "vgr_entrances";
    /// <summary>
    /// Kind codes stored under KindHash. Together with the realm id tag, they identify each of the
    /// four entrances of a realm.
    /// </summary>
    public const int ValheimPortal = 1, RealmPortal = 2, ValheimGate = 3, RealmGate = 4;
    public static readonly int KindHash = StringExtensionMethods.GetStableHashCode("vgr_entr");
    public static readonly int PadHash = StringExtensionMethods.GetStableHashCode("vgr_pad");
    public static readonly int NamedHash = StringExtensionMethods.GetStableHashCode("vgr_named");
    /// <summary>
    /// Set elsewhere to request a server seed. It is cleared when the automatic seed finishes or
    /// when the world already carries DoneKey.
    /// </summary>
    public static bool PendingSeed;
    /// <summary>
    /// True while a Seed coroutine is in progress. RunAdmin and OnLocations refuse to start another
    /// one.
    /// </summary>
    public static bool Running;
    /// <summary>
    /// Placed and Seeds are running totals over all Seed runs, not per world.
    /// </summary>
    public static int Placed;
    public static int Seeds;
    public static string LastReport = "";
    /// <summary>
    /// Spawn temple position from the last Seed, or the origin when no StartTemple location was
    /// found.
    /// </summary>
    public static Vector3 Temple;

    /// <summary>
    /// The stable hash of the realm's recipe piece name. MakePortal uses it as the prefab hash of
    /// the portal object.
    /// </summary>
    public static int PortalHash(string realm) { return StringExtensionMethods.GetStableHashCode(RealmRecipes.PieceName(realm)); }

    /// <summary>
    /// Linear scan of every known object. It returns the first one whose kind value and s_tag
    /// string both match, or null.
    /// </summary>
    public static ZDO Find(int kind, string id)
    {
        foreach (var z in WorldLink.AllZdos().Values)
        {
            if (z.GetInt(KindHash, 0) == kind && z.GetString(ZDOVars.s_tag, "") == id) return z;
        }

        return null;
    }

    public static void OnLocations()
    {
        // Runs only on the server, only while a seed is pending, and only if no placement is
        // already running.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || !PendingSeed || Running) return;
        // The DoneKey global key marks a world whose entrances were already seeded, so the pending
        // request is dropped.
        if (ZoneSystem.instance.GetGlobalKey(DoneKey)) { PendingSeed = false; return; }
        if (EntranceRunner.Instance) EntranceRunner.Instance.StartCoroutine(Seed(null, true, s => RealmsPlugin.Log.LogInfo("VGR entrances: " + s)));
    }

    public static IEnumerator Seed(string only, bool setKey, Action<string> done)
    {
        Running = true;
        var sw = Stopwatch.StartNew();
        int placed = 0;
        var notes = new List<string>();
        float tw = 0f;
        // Waits in one-second steps, up to 600 seconds, for location generation so the StartTemple
        // lookup can succeed.
        while ((ZoneSystem.instance == null || !ZoneSystem.instance.LocationsGenerated) && tw < 600f) { tw += 1f; yield return new WaitForSeconds(1f); }
        ZoneSystem.LocationInstance li;
        Temple = ZoneSystem.instance.FindClosestLocation("StartTemple", Vector3.zero, out li) ? li.m_position : Vector3.zero;
        var wg = WorldGenerator.instance;
        // Only core realms already in the realm table are handled, narrowed to the realm named by
        // only (case-insensitive) when it is set.
        var cores = CoreRealms.Plan.Select(q => q.Id).Where(id => Realms.Find(id) != null && (only == null || string.Equals(id, only, StringComparison.OrdinalIgnoreCase))).ToList();
        // Positions of existing Sea Gates. New gates must stay more than 300 m from these in XZ,
        // and each placed gate is added to the list.
        var gateSpots = WorldLink.AllZdos().Values.Where(z => SeaGateDims.GateHashes.Contains(z.GetPrefab())).Select(z => z.GetPosition()).ToList();
        for (int i = 0; i < CoreRealms.Plan.Length; i++)
        {
            var id = CoreRealms.Plan[i].Id;
            if (!cores.Contains(id)) continue;
            var r = Realms.Find(id);
            if (Find(ValheimPortal, id) == null)
            {
                // Spreads the six core realms evenly around the temple at 60 degrees each. For
                // example, i = 1 gives dir ≈ (0.87, 0, 0.5).
                float a = i * Mathf.PI * 2f / CoreRealms.Plan.Length;
                var dir = new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a));
                var sp = Temple + dir * 32f;
                float best = float.MinValue;
                foreach (var dist in new float[] { 32f, 29f, 35f, 38f, 26f, 40f })
                    foreach (var ang in new float[] { 0f, 4f, -4f })
                    {
                        var pos = Temple + Quaternion.Euler(0, ang, 0) * dir * dist;
                        float h = wg.GetHeight(pos.x, pos.z);
                        float slope = 0f;
                        foreach (var o in new Vector3[] { new(2, 0, 0), new(-2, 0, 0), new(0, 0, 2), new(0, 0, -2) })
                            slope = Mathf.Max(slope, Mathf.Abs(wg.GetHeight(pos.x + o.x, pos.z + o.z) - h));
                        // Dry ground is worth 10, slope costs 3 per metre, and distance or angle
                        // away from 32 m / 0° cost a little. Example: h 31, slope 0.5, dist 32,
                        // ang 0 scores 8.5; the same ground at dist 38, ang 4 scores 8.0.
                        float sc = (h > 30.8f ? 10f : 0f) - slope * 3f - Mathf.Abs(dist - 32f) * 0.05f - Mathf.Abs(ang) * 0.05f;
                        if (sc > best) { best = sc; sp = new Vector3(pos.x, h, pos.z); }
                    }

                // Turns the portal to face the temple. Forward is the fallback when the spot
                // coincides with the temple.
                var face = Temple - sp; face.y = 0f;
                if (face.sqrMagnitude < 0.01f) face = Vector3.forward;
                MakePortal(id, ValheimPortal, sp, Quaternion.LookRotation(face.normalized)); placed++;
            }

            var rpos = Find(RealmPortal, id);
            if (rpos == null)
            {
                // Searches from the realm centre out to 1200 m, or to Radius − 700 if that is
                // smaller. A 2500 m realm therefore gets 1200.
                var spot = LandNear(new Vector3((float)r.Cx, 0, (float)r.Cz), 0f, (float)Math.Min(1200.0, r.Radius - 700.0));
                // rpos is kept because the realm Sea Gate search below is centred on the realm
                // portal.
                rpos = MakePortal(id, RealmPortal, spot, Quaternion.identity); placed++;
            }

            // The yields between steps spread the costly terrain queries over several frames.
            yield return null;
            if (Find(ValheimGate, id) == null)
            {
                float a = i * Mathf.PI * 2f / CoreRealms.Plan.Length;
                var dir = new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a));
                bool ok = false;
                for (int k = 0; k < 6 && !ok; k++)
                {
                    Vector3 pos; Quaternion rot; string why;
                    // Tries six search centres along dir, at 300, 700, … 2300 m from the temple,
                    // each with a 900 m radius. A spot is accepted only if it is over 120 m from
                    // the temple and clear of other gates.
                    if (SeaGate.FindSpot(Temple + dir * (300f + 400f * k), 0f, 900f, out pos, out rot, out why)
                        && Vector3.Distance(pos, Temple) > 120f
                        && gateSpots.All(gp => Utils.DistanceXZ(gp, pos) > 300f))
                    {
                        MakeGate(id, ValheimGate, pos, rot); gateSpots.Add(pos); placed++;
                        ok = true;
                    }
                    yield return null;
                }

                if (!ok) notes.Add(id + ": no open sea for the Valheim Sea Gate within 3 km of spawn");
            }

            if (Find(RealmGate, id) == null)
            {
                Vector3 pos; Quaternion rot; string why;
                // Looks for sea between 60 m and the realm radius around the realm portal. If none
                // is found, the reason from FindSpot is recorded in the notes.
                if (SeaGate.FindSpot(rpos.GetPosition(), 60f, (float)r.Radius, out pos, out rot, out why)) { MakeGate(id, RealmGate, pos, rot); gateSpots.Add(pos); placed++; }
                else notes.Add(id + ": no open sea for the realm Sea Gate (" + why + ")");
                yield return null;
            }

            // An exception here is caught so that it cannot end the coroutine early. Ending early
            // would leave Running set and block further admin runs.
            try
            {
                var sn = RealmRoots.PlaceShoots(r, out var why, false);
                notes.Add(string.Format("{0} shoots {1}", id, sn));
            }
            catch (Exception e)
            {
                notes.Add(id + " shoots failed: " + e.Message);
            }

            yield return null;
        }

        // Only the automatic server run sets DoneKey and ends the pending seed. Admin runs pass
        // false so they can be repeated.
        if (setKey) { ZoneSystem.instance.SetGlobalKey(DoneKey); PendingSeed = false; }
        Running = false;
        Placed += placed;
        Seeds++;
        LastReport = string.Format("{0} entrances placed for {1} in {2} ms (temple {3:F0}); {4}",
            placed, string.Join(", ", cores), sw.ElapsedMilliseconds, Temple, string.Join("; ", notes));
        done?.Invoke(LastReport);
        // A seed still pending, held off while an admin run went on, starts now.
        OnLocations();
    }

    /// <summary>
    /// Builds the portal object directly as a persistent, distant object. The realm id goes into
    /// s_tag so Find can match it later, and NamedHash and PadHash are initialised alongside it.
    /// </summary>
    private static ZDO MakePortal(string id, int kind, Vector3 pos, Quaternion rot)
    {
        var hash = PortalHash(id);
        var z = ZDOMan.instance.CreateNewZDO(pos, hash);
        z.Persistent = true;
        z.Distant = true;
        z.SetPrefab(hash);
        z.SetRotation(rot);
        z.Set(ZDOVars.s_tag, id);
        z.Set(NamedHash, true);
        z.Set(KindHash, kind);
        z.Set(PadHash, 0);
        RealmsPlugin.Log.LogInfo(string.Format("VGR entrance: portal '{0}' kind {1} at {2:F0} ({3})", id, kind, pos, Commands.InfoAt(pos)));
        return z;
    }

    /// <summary>
    /// Builds a Sea Gate object with the realm id under SeaGate.TagHash and the given entrance
    /// kind.
    /// </summary>
    private static ZDO MakeGate(string id, int kind, Vector3 pos, Quaternion rot)
    {
        var z = ZDOMan.instance.CreateNewZDO(pos, SeaGateDims.PrefabHash);
        z.Persistent = true;
        z.Distant = true;
        z.SetPrefab(SeaGateDims.PrefabHash);
        z.SetRotation(rot);
        z.Set(SeaGate.TagHash, id);
        z.Set(KindHash, kind);
        z.Set(PadHash, 0);
        RealmsPlugin.Log.LogInfo(string.Format("VGR entrance: Sea Gate '{0}' kind {1} at {2:F0}", id, kind, pos));
        return z;
    }

    /// <summary>
    /// On the server, once an entrance's area has loaded (its terrain exists only then): a portal gets
    /// its pad, a Sea Gate the mounds under its legs. The level count goes under PadHash, so 0 (terrain
    /// not ready) is tried again the next time the area loads.
    /// </summary>
    public static void Pad(ZNetView v)
    {
        if (!v || !v.IsValid() || ZNet.instance == null || !ZNet.instance.IsServer() || !EntranceRunner.Instance) return;
        var z = v.GetZDO();
        if (z.GetInt(KindHash, 0) == 0 || z.GetInt(PadHash, -1) != 0) return;
        Action<int> done = n => { if (z.IsValid()) z.Set(PadHash, n); };
        EntranceRunner.Instance.StartCoroutine(z.GetPrefab() == SeaGateDims.PrefabHash
            ? SeaGate.Mounds(z.GetPosition(), z.GetRotation(), done) : PortalPads.Prepare(z.GetPosition(), done));
    }

    /// <summary>Land site near c: above water with a level neighbourhood, else c itself at ground or water level.</summary>
    public static Vector3 LandNear(Vector3 c, float minR, float maxR, float step = 16f)
    {
        var wg = WorldGenerator.instance;
        // Walks rings from minR to maxR every step metres, with 24 samples 15 degrees apart on
        // each ring. When minR is 0, the first ring samples the centre 24 times.
        for (float r = minR; r <= maxR; r += step)
            for (int k = 0; k < 24; k++)
            {
                float a = k * Mathf.PI / 12f;
                float x = c.x + r * Mathf.Cos(a), z = c.z + r * Mathf.Sin(a);
                float h = wg.GetHeight(x, z);
                // The site must be between 31.8 and 140 in height. Its six neighbours must be
                // within 1.2 of that height and above 31.3.
                if (h < 31.8f || h > 140f) continue;
                bool ok = true;
                foreach (var o in new Vector2[] { new(4, 0), new(-4, 0), new(0, 4), new(0, -4), new(6, 6), new(-6, -6) })
                {
                    float oh = wg.GetHeight(x + o.x, z + o.y);
                    if (Mathf.Abs(oh - h) > 1.2f || oh < 31.3f) { ok = false; break; }
                }

                if (ok) return new Vector3(x, h, z);
            }

        // Fallback when no ring qualifies: the centre itself, at terrain height, raised to at
        // least 31.
        return new Vector3(c.x, Mathf.Max(wg.GetHeight(c.x, c.z), 31f), c.z);
    }

    /// <summary>vgr_seed, vgr_create &lt;realm&gt;: add missing realms to the table, then place missing entrances.</summary>
    public static void RunAdmin(string cmd, Action<string> reply)
    {
        var parts = (cmd ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) { reply("empty command"); return; }
        if (Running)
        {
            reply("entrance placement already running, try again in a minute");
            return;
        }

        string only = null;
        if (parts[0] == "vgr_create")
        {
            if (parts.Length < 2)
            {
                reply("usage: vgr_create <realm> (" + string.Join(", ", CoreRealms.Plan.Select(q => q.Id).ToArray()) + ")");
                return;
            }

            var t = CoreRealms.Plan.FirstOrDefault(x => string.Equals(x.Id, parts[1], StringComparison.OrdinalIgnoreCase));
            var tt = CoreRealms.TestPlan.FirstOrDefault(x => string.Equals(x.Id, parts[1], StringComparison.OrdinalIgnoreCase));
            // FirstOrDefault on a tuple array yields a default tuple with a null Id. A name
            // missing from both plans therefore leaves only null.
            only = t.Id ?? tt.Id;
            if (only == null) { reply("unknown realm " + parts[1]); return; }
        }
        else if (parts[0] != "vgr_seed") { reply("unknown command " + parts[0]); return; }

        int added = 0;
        // Adds to the table each requested realm that is still missing. An entry is skipped if its
        // box overlaps an existing realm's box in either direction.
        foreach (var id in only != null ? new[] { only } : CoreRealms.Plan.Select(q => q.Id).ToArray())
        {
            if (Realms.Find(id) != null) continue;
            var made = CoreRealms.Make(id);
            if (made == null) continue;
            if (Realms.All.Any(o => o.InBox(made.Cx, made.Cz) || made.InBox(o.Cx, o.Cz)))
            {
                reply(id + ": its ring slot overlaps realm " + Realms.All.First(o => o.InBox(made.Cx, made.Cz) || made.InBox(o.Cx, o.Cz)).Id + ", not added");
                continue;
            }

            Realms.All.Add(made);
            added++;
        }

        if (added > 0)
        {
            // After additions, the table is recalculated, saved with the world and broadcast to
            // all peers. A failed broadcast is ignored.
            Realms.Recalc();
            RealmTable.Write(ZNet.World);
            try { ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "VGR_Table", RealmTable.ToJson(Realms.All)); } catch { }
        }

        reply(string.Format("{0}: {1} realm(s) added to the table ({2}); placing missing entrances...", parts[0], added, CoreRealms.Report));
        CoreRealms.Report = "";
        // Test realms may be added to the table, but no entrances are placed for them.
        if (only != null && !CoreRealms.IsCore(only)) { reply("test realms get no entrances (use vgr_tp)"); return; }
        if (EntranceRunner.Instance) EntranceRunner.Instance.StartCoroutine(Seed(only, false, reply));
    }

    public static void OnAdmin(long sender, string cmd)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        var peer = ZNet.instance.GetPeer(sender);
        // Admin rights are checked by the host name of the sender's socket. An unknown peer counts
        // as not admin.
        bool admin = peer != null && peer.m_socket != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
        Action<string> reply = s =>
        {
            RealmsPlugin.Log.LogInfo("VGR admin: " + s);
            // Routes each reply back to the requesting peer, where OnAdminReply prints it.
            try { ZRoutedRpc.instance.InvokeRoutedRPC(sender, "VGR_AdminReply", s); } catch { }
        };
        if (!admin) { reply("not an admin on this server"); return; }
        RunAdmin(cmd, reply);
    }

    public static void OnAdminReply(long sender, string text)
    {
        RealmsPlugin.Log.LogInfo("VGR " + text);
        if (Console.instance) Console.instance.Print(text);
    }

    public static void Command(string line)
    {
        if (ZNet.instance == null) return;
        Action<string> show = s =>
        {
            RealmsPlugin.Log.LogInfo("VGR " + s);
            if (Console.instance) Console.instance.Print(s);
        };
        // On the server the command runs locally. A client forwards it over VGR_Admin, and the
        // result arrives later through OnAdminReply.
        if (ZNet.instance.IsServer())
        {
            RunAdmin(line, show);
            return;
        }
        var peer = ZNet.instance.GetServerPeer();
        if (peer == null)
        {
            show("no server connection");
            return;
        }

        ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "VGR_Admin", line);
        show("sent to the server: " + line);
    }
}

// Entrances wait for the world's locations; OnLocations starts them once those exist.
[HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.GenerateLocations))]
internal static class P_EntrancesOnLocations
{
    private static void Postfix() => Entrances.OnLocations();
}
