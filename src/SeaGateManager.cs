/*
 * Moves locally owned ships, and the local player on foot, between paired sea gates. Update spots
 * a crossing when the sign of an object's gate-local z flips inside the opening, then starts the
 * Transfer coroutine. Transfer picks a clear exit lane beyond the partner gate, gathers crew,
 * nearby swimmers, tames and loose cargo, and moves the ship with its ZDO. It teleports the crew,
 * waits for the area to load and re-checks real colliders, dropping the crew on land if the ship
 * never appears. The static Busy flag blocks detection while a transfer runs, and LateUpdate
 * releases it if it stays set for 120 s.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace SymeNix;

/// <summary>
/// A single component on a persistent object. Update drives detection and Transfer runs as a
/// coroutine on it.
/// </summary>
class SeaGateManager : MonoBehaviour
{
    /// <summary>
    /// Set by Create; there is no other assignment.
    /// </summary>
    public static SeaGateManager Instance;

    /// <summary>
    /// Transfers is counted in Transfer's final release and Refusals when no exit is found; neither
    /// is read in this class.
    /// </summary>
    public static int Transfers, Refusals;
    /// <summary>
    /// OpenWater asks this before the heightmap; a NaN result falls through to the world generator
    /// height.
    /// </summary>
    public static Func<float, float, float> TestHeightOverride; // self-test terrain stand-in
    /// <summary>
    /// True for the whole Transfer, which makes Update skip everything, so only one crossing runs
    /// at a time. Every exit path of Transfer clears it, and LateUpdate clears it after 120 s.
    /// </summary>
    public static bool Busy;
    /// <summary>
    /// A Time.time deadline: 4 s after a foot crossing, and 5 s after a ship transfer ends.
    /// </summary>
    public static float FootCooldownUntil;
    public static int FootTransfers;
    public static ZDOID LastShip;
    /// <summary>
    /// Time.time when Busy was last set, for the LateUpdate watchdog.
    /// </summary>
    private static float s_busySince;
    public static ZDOID LastAboardShip;
    /// <summary>
    /// Set to 5 s past the ship's release; not read in this class.
    /// </summary>
    public static float CrewProtectedUntil;
    /// <summary>
    /// One-line summary of the last transfer, refusal or abort.
    /// </summary>
    public static string LastTransfer = "";
    public static string LastExitNote = "";
    /// <summary>
    /// Harmony field accessors that reach Ship's private rider list and rigidbody.
    /// </summary>
    private static readonly AccessTools.FieldRef<Ship, List<Player>> Players = AccessTools.FieldRefAccess<Ship, List<Player>>("m_players");
    private static readonly AccessTools.FieldRef<Ship, Rigidbody> Body = AccessTools.FieldRefAccess<Ship, Rigidbody>("m_body");

    public static string LastFoot = "";
    /// <summary>
    /// Rebuilt on each transfer. The flag is true for swimmers (not riders) and for tames brought
    /// along without standing on the ship.
    /// </summary>
    public static readonly List<(string name, Player player, ZDOID id, Vector3 off, bool boarded)> LastAboard = new();
    public static bool HoldArrival;
    /// <summary>
    /// Keyed by ship ZDOID, holding a Time.time value. It is held 9999 s ahead during a transfer,
    /// cut to 5 s after release, and removed on refusal or abort.
    /// </summary>
    public static readonly Dictionary<ZDOID, float> ProtectedUntil = new();
    /// <summary>
    /// Layers hit by the OpenWaterReal down-rays.
    /// </summary>
    private static readonly int s_realMask = LayerMask.GetMask("terrain", "piece", "static_solid", "Default", "Default_small", "piece_nonsolid");
    public static readonly List<string> DamageLog = new();
    /// <summary>
    /// Last sign of each ship's gate-local z, keyed by ship and gate, compared on the next frame to
    /// detect a crossing. Clearing it makes the next frame only record a fresh baseline.
    /// </summary>
    private readonly Dictionary<(Ship, SeaGate), float> _side = new();
    /// <summary>
    /// Same as _side but for the local player on foot, keyed by gate.
    /// </summary>
    private readonly Dictionary<SeaGate, float> _footSide = new();

    /// <summary>
    /// Must run once so Update receives calls; DontDestroyOnLoad keeps the object across scene
    /// loads.
    /// </summary>
    public static void Create()
    {
        var go = new GameObject("VGR_SeaGates");
        DontDestroyOnLoad(go);
        Instance = go.AddComponent<SeaGateManager>();
    }

    private void Update()
    {
        // Nothing is checked while a transfer runs or when there are no gates or no network.
        if (!SeaGate.Enabled || Busy || SeaGate.All.Count == 0 || ZNet.instance == null) return;
        FootUpdate();
        // Only ships whose ZNetView this client owns are considered, so one client starts each
        // ship's transfer.
        foreach (var mu in Ship.Instances)
        {
            if (mu is not Ship ship || !ship) continue;
            var sznv = ship.GetComponent<ZNetView>();
            if (!sznv || !sznv.IsValid() || !sznv.IsOwner()) continue;
            foreach (var gate in SeaGate.All)
            {
                // Gates farther than 80 m on the XZ plane are skipped, and their side is forgotten,
                // so a ship coming back on the other side records a fresh baseline.
                if (!gate || Utils.DistanceXZ(gate.transform.position, ship.transform.position) > 80f)
                {
                    _side.Remove((ship, gate));
                    continue;
                }
                // passed through the gate since the last frame (local z sign flip inside the opening)
                var d = Quaternion.Inverse(gate.transform.rotation) * (ship.transform.position - gate.transform.position);
                var s = Mathf.Sign(d.z);
                // A crossing needs a stored previous sign that differs. For example z = -1.2 last
                // frame (sign -1) and +0.8 now (sign +1) counts.
                if (_side.TryGetValue((ship, gate), out var prev) && prev != s)
                {
                    var half = SeaGateDims.OpenW * SeaGateDims.Scale * 0.5f;
                    // The flip only counts inside the opening: |x| under half the scaled width,
                    // and y from 12 m below the gate origin up to the scaled opening height.
                    if (Mathf.Abs(d.x) < half && d.y > -12f && d.y < SeaGateDims.OpenH * SeaGateDims.Scale)
                    {
                        var rb = Body(ship);
                        var vel = rb ? rb.linearVelocity.magnitude : 0f;
                        var now = ZNet.instance.GetTimeSeconds();
                        // The ship ZDO stores the network time of its last crossing; the -999
                        // default lets a ship that never crossed pass the 20 s check.
                        var cool = sznv.GetZDO().GetFloat(SeaGate.CooldownHash, -999f);
                        var other = gate.NView && gate.NView.IsValid() ? SeaGate.FindPartner(gate.NView.GetZDO()) : null;
                        string what = null;
                        // A non-null result means the pair can't be used: the player is told and
                        // no transfer starts.
                        var missingKey = other != null ? BossGate.GateMissing(gate, other, out what) : null;
                        if (missingKey != null)
                            BossGate.Tell(Player.m_localPlayer, missingKey, what, $"ship sea gate '{gate.Tag}'");
                        else if (vel > 0.5f && now - cool > 20f && other != null)
                        {
                            // The side is stored first so the same flip is not seen again.
                            // Transfer sets Busy before its first yield, so the return ends this
                            // frame's scan.
                            _side[(ship, gate)] = s;
                            StartCoroutine(Transfer(ship, gate, other, d, s));
                            return;
                        }
                    }
                }
                // Recorded on every frame for each gate within range, crossing or not.
                _side[(ship, gate)] = s;
            }
        }
    }

    // attached to, standing on or listed aboard any ship
    public static bool OnAShip(Player p)
    {
        if (!p) return false;
        if (p.IsAttachedToShip() || p.GetStandingOnShip() != null) return true;
        foreach (var mu in Ship.Instances)
            if (mu is Ship s && s && Players(s) != null && Players(s).Contains(p)) return true;
        return false;
    }

    // on foot: the local player crossing a gate's plane inside the archway comes out beside the partner
    // gate, 4 s cooldown
    private void FootUpdate()
    {
        var me = Player.m_localPlayer;
        // Any blocking state wipes the remembered sides, so a crossing needs a fresh baseline once
        // the player is free again.
        if (!me || me.IsDead() || me.IsTeleporting() || Time.time < FootCooldownUntil || OnAShip(me))
        {
            _footSide.Clear();
            return;
        }

        foreach (var gate in SeaGate.All)
        {
            if (!gate || !gate.NView || !gate.NView.IsValid() || Utils.DistanceXZ(gate.transform.position, me.transform.position) > 60f)
            {
                // Dropping gates out of range keeps a stale side from triggering a crossing when
                // the player comes back.
                if (gate) _footSide.Remove(gate);
                continue;
            }

            var d = Quaternion.Inverse(gate.transform.rotation) * (me.transform.position - gate.transform.position);
            var s = Mathf.Sign(d.z);
            var half = SeaGateDims.OpenW * SeaGateDims.Scale * 0.5f;
            var slit = SeaGateDims.OpenH * SeaGateDims.Scale;
            // Unlike ships, the player must also be within 4 m of the gate plane when the sign
            // flips.
            var aperture = Mathf.Abs(d.x) < half && d.y > -12f && d.y < slit && Mathf.Abs(d.z) < 4f;
            if (_footSide.TryGetValue(gate, out var prev) && prev != s && aperture)
            {
                var other = SeaGate.FindPartner(gate.NView.GetZDO());
                string what = null;
                var missingKey = other != null ? BossGate.GateMissing(gate, other, out what) : null;
                if (missingKey != null)
                {
                    BossGate.Tell(me, missingKey, what, $"sea gate on foot '{gate.Tag}'");
                    // Clearing the partner makes the code below skip the teleport while still
                    // recording the side.
                    other = null;
                }
                if (other != null)
                {
                    // Turns the player's facing from the source gate's frame into the partner's
                    // frame.
                    var drot = other.GetRotation() * Quaternion.Inverse(gate.transform.rotation);
                    // The partner's local z with the sign the player is now on, flattened, so the
                    // player exits on the matching side.
                    var fwd = other.GetRotation() * new Vector3(0f, 0f, s); fwd.y = 0f; fwd.Normalize();
                    // The lateral offset is clamped 2 m inside each edge. With a half width of 5,
                    // d.x = 4.5 becomes 3, and the point is then pushed 4 m out from the plane.
                    var outPos = other.GetPosition()
                        + other.GetRotation() * new Vector3(Mathf.Clamp(d.x, -half + 2f, half - 2f), 0f, 0f)
                        + fwd * 4f;
                    // never below the water level
                    var wl = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : SeaGateDims.WaterLevel;
                    // For example, a partner at y 28 with the water level at 30 gives y 30.5.
                    outPos.y = Mathf.Max(other.GetPosition().y, wl) + 0.5f;
                    // Forgetting all sides and starting the 4 s cooldown keeps the arrival from at
                    // once crossing the partner gate back.
                    _footSide.Clear();
                    FootCooldownUntil = Time.time + 4f;
                    FootTransfers++;
                    LastFoot = $"on foot '{gate.NView.GetZDO().GetString(SeaGate.TagHash, "")}' {gate.transform.position:F0} -> {other.GetPosition():F0}, out at {outPos:F0}";
                    RealmsPlugin.Log.LogInfo($"VGR sea gate {LastFoot}");
                    me.TeleportTo(outPos, drot * me.transform.rotation, true);
                    return;
                }
            }
            _footSide[gate] = s;
        }
    }

    private void LateUpdate()
    {
        // Watchdog: a transfer running over 120 s is treated as stuck; detection is re-enabled and
        // the side memory reset.
        if (Busy && Time.time - s_busySince > 120f)
        {
            RealmsPlugin.Log.LogWarning("VGR sea gate: transfer watchdog released a stuck transfer");
            Busy = false;
            _side.Clear();
        }
    }

    // heightmap scan of the hull's lane: every point must lie deeper than the draft
    private static bool OpenWater(Vector3 c, Vector3 fwd, Vector3 right)
    {
        var wg = WorldGenerator.instance;
        float H(float x, float z)
        {
            if (TestHeightOverride != null)
            {
                var f = TestHeightOverride(x, z);
                if (!float.IsNaN(f)) return f;
            }
            return wg.GetHeight(x, z);
        }

        // Without a world generator no check is possible, and the lane counts as open.
        if (wg == null) return true;
        // Each sample's ground must lie at least the draft plus 1 m below the water level, the
        // same value FootUpdate falls back to.
        var limit = SeaGateDims.WaterLevel - SeaGateDims.Draft - 1f;
        var len = SeaGateDims.ShipLength;
        var hw = SeaGateDims.Beam * 0.5f + 2f;
        for (var a = -len * 0.5f; a <= len * 3f; a += 6f)
            for (var b = -hw; b <= hw; b += hw)
            {
                var p = c + fwd * a + right * b;
                if (H(p.x, p.z) > limit) return false;
            }
        return true;
    }

    // the same lane scan against the loaded colliders (terrain and solid pieces), ignoring the ship itself,
    // gates, characters and items; falls back to the heightmap where no terrain collider is loaded
    public static bool OpenWaterReal(Vector3 c, Vector3 fwd, Vector3 right, Transform ignore)
    {
        var limit = SeaGateDims.WaterLevel - SeaGateDims.Draft - 1f;
        var len = SeaGateDims.ShipLength;
        var hw = SeaGateDims.Beam * 0.5f + 2f;
        // Flattening the axes keeps the grid horizontal even for a pitched or rolled hull.
        fwd.y = 0f; right.y = 0f;
        fwd.Normalize(); right.Normalize();
        for (var a = -len * 0.5f; a <= len * 3f; a += 6f)
            for (var b = -hw; b <= hw; b += hw)
            {
                var p = c + fwd * a + right * b;
                var ground = float.NegativeInfinity;
                var real = false;
                foreach (var h in Physics.RaycastAll(new Vector3(p.x, 80f, p.z), Vector3.down, 120f, s_realMask, QueryTriggerInteraction.Ignore))
                {
                    if (!h.collider) continue;
                    if (ignore && h.collider.transform.IsChildOf(ignore)) continue;
                    if (h.collider.GetComponentInParent<SeaGate>() || h.collider.GetComponentInParent<Character>()
                        || h.collider.GetComponentInParent<ItemDrop>()) continue; // gates, characters, items
                    // Seeing terrain at a point marks the colliders there as loaded, so the
                    // heightmap fallback is not needed.
                    if (h.collider.GetComponentInParent<Heightmap>() || h.collider.gameObject.layer == LayerMask.NameToLayer("terrain"))
                        real = true;
                    ground = Mathf.Max(ground, h.point.y);
                }
                // Without terrain colliders, generator height is merged in, so unloaded ground
                // still blocks the lane.
                if (!real && WorldGenerator.instance != null) // no terrain collider loaded here
                    ground = Mathf.Max(ground, WorldGenerator.instance.GetHeight(p.x, p.z));
                if (ground > limit) return false;
            }
        return true;
    }

    private static bool ShipAt(ZDOID id)
    {
        var z = ZDOMan.instance.GetZDO(id);
        var v = z == null ? null : ZNetScene.instance.FindInstance(z);
        // True only if the instance has a Ship and lies within 5 m of its ZDO position, meaning
        // the moved hull really stands where the record says.
        return v && v.GetComponent<Ship>() && Utils.DistanceXZ(v.transform.position, z.GetPosition()) < 5f;
    }

    private static Vector3 SafeLand(Vector3 near)
    {
        var wg = WorldGenerator.instance;
        // Rings every 25 m out to 1500 m, with floor(r/10) points each (at least 1). At r = 50
        // that is 5 points 72° apart, and r = 0 tests the spot itself.
        for (var r = 0f; r <= 1500f; r += 25f)
            for (var k = 0; k < Mathf.Max(1, (int)(r / 10f)); k++)
            {
                var ang = k * Mathf.PI * 2f / Mathf.Max(1, (int)(r / 10f));
                var x = near.x + r * Mathf.Cos(ang);
                var z = near.z + r * Mathf.Sin(ang);
                var h = WorldLink.BlendHeight(x, z);
                // The first point with blended height above 32 is returned.
                if (h > 32f)
                    return new Vector3(x, h, z);
            }
        // No such point found: 5 m above the search centre.
        return near + Vector3.up * 5f;
    }

    private static void MoveZdo(ZDOID id, Vector3 pos, Quaternion rot)
    {
        var z = ZDOMan.instance.GetZDO(id);
        if (z == null) return;
        // Claiming ownership lets this client write the ZDO's position.
        if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
        var v = ZNetScene.instance.FindInstance(z);
        if (v)
        {
            v.transform.SetPositionAndRotation(pos, rot);
            var body = v.GetComponent<Rigidbody>();
            // The body is moved too so physics does not snap the object back; velocity is zeroed
            // only on dynamic bodies.
            if (body) { body.position = pos; if (!body.isKinematic) body.linearVelocity = Vector3.zero; }
        }
        // The ZDO is written even when no instance is loaded, so the object appears at the new
        // spot once loaded.
        z.SetPosition(pos);
        z.SetRotation(rot);
    }

    public IEnumerator Transfer(Ship ship, SeaGate from, ZDO to, Vector3 lpGate, float side)
    {
        Busy = true;
        s_busySince = Time.time;
        var sw = Stopwatch.StartNew();
        var znv = ship.GetComponent<ZNetView>();
        var body = Body(ship);
        var s = znv.GetZDO();
        var id = s.m_uid;
        LastShip = id;
        LastExitNote = "";
        // Protection is held far ahead for the whole transfer, and cut back or removed on every
        // exit.
        ProtectedUntil[id] = Time.time + 9999f;
        // The cooldown is stamped at once, so even a refused or crewless attempt waits 20 s before
        // the next.
        s.Set(SeaGate.CooldownHash, (float)ZNet.instance.GetTimeSeconds());
        var origin = ship.transform.position;
        var rot = ship.transform.rotation;
        var vel = body ? body.linearVelocity : Vector3.zero;

        var rotDelta = to.GetRotation() * Quaternion.Inverse(from.transform.rotation);
        // The partner's local z with the side the ship crossed to, flattened; the ship exits
        // facing this way.
        var outAxis = to.GetRotation() * new Vector3(0f, 0f, side); outAxis.y = 0f; outAxis.Normalize();
        var newRot = Quaternion.LookRotation(outAxis, Vector3.up);
        // 30 m out beyond half a hull length, height kept
        var newPos = to.GetPosition() + outAxis * (SeaGateDims.ShipLength * 0.5f + 30f);
        newPos.y = origin.y;
        // only the real gate prefab needs open water on its far side
        var realGate = to.GetPrefab() == SeaGateDims.PrefabHash;
        var right = Vector3.Cross(Vector3.up, outAxis).normalized;

        // another ship's hull already lies near the spot
        bool Occupied(Vector3 c)
        {
            // Any other ship ZDO within half a hull length plus 8 m of c makes the spot occupied.
            foreach (var it in WorldLink.AllZdos().Values)
            {
                if (it.m_uid == s.m_uid) continue;
                var prefab = ZNetScene.instance.GetPrefab(it.GetPrefab());
                if (prefab && prefab.GetComponent<Ship>() && Utils.DistanceXZ(it.GetPosition(), c) < SeaGateDims.ShipLength * 0.5f + 8f)
                    return true;
            }
            return false;
        }

        // exit spots along the lane and to either side of it, the first clear one wins
        var candidates = new[]
        {
            Vector2.zero, new Vector2(0f, 45f), new Vector2(28f, 20f), new Vector2(-28f, 20f),
            new Vector2(0f, 90f), new Vector2(28f, 65f), new Vector2(-28f, 65f),
        };
        var found = false;
        foreach (var cand in candidates)
        {
            var p = newPos + outAxis * cand.y + right * cand.x;
            if (!realGate || OpenWater(p, outAxis, right))
            {
                if (!Occupied(p)) { newPos = p; found = true; break; }
            }
        }
        // Rings 60 to 300 m every 20 m, 24 bearings 15° apart, with 16 headings 22.5° apart tried
        // at each point. The first clear heading also sets the exit rotation.
        if (!found && realGate)
        {
            // nothing clear at the gate: walk out farther and farther around until open water turns up
            var door = to.GetPosition();
            for (var r = 60f; r <= 300f && !found; r += 20f)
                for (var k = 0; k < 24 && !found; k++)
                {
                    var ang = k * Mathf.PI / 12f;
                    var p = new Vector3(door.x + r * Mathf.Cos(ang), origin.y, door.z + r * Mathf.Sin(ang));
                    // Points in a different realm from the partner gate are skipped.
                    if (Realms.At(p.x, p.z) != Realms.At(door.x, door.z)) continue; // stay in the gate's realm
                    for (var oi = 0; oi < 16 && !found; oi++)
                    {
                        var dir = Quaternion.Euler(0f, oi * 22.5f, 0f) * Vector3.forward;
                        var rn = Vector3.Cross(Vector3.up, dir).normalized;
                        if (!OpenWater(p, dir, rn)) continue;
                        if (Occupied(p)) continue;
                        newPos = p; newRot = Quaternion.LookRotation(dir, Vector3.up); found = true;
                    }
                }
            LastExitNote = found ? $"wider search: open water at {newPos:F0}, {Utils.DistanceXZ(newPos, door):0} m from the gate" : "refused: no open water within 300 m";
            RealmsPlugin.Log.LogWarning(found
                ? $"VGR sea gate: lane exit blocked (shallow/occupied), wider search found open water at {newPos:F0}, {Utils.DistanceXZ(newPos, door):0} m from the gate"
                : $"VGR sea gate: no open water within 300 m of the gate at {door:F0}: crossing refused");
        }

        if (!found)
        {
            LastTransfer = $"{ship.name} '{from?.Tag}': REFUSED, far side blocked";
            ProtectedUntil.Remove(id);
            Refusals++;
            // The hull is stopped in place and the player is told.
            if (body && !body.isKinematic) body.linearVelocity = Vector3.zero;
            if (MessageHud.instance) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "The far side is blocked");
            Busy = false;
            yield break;
        }

        // the crew: riders and anyone inside the hull box, plus swimmers within 25 m
        var crew = new List<(Player p, Vector3 off, Quaternion rot, bool onship)>();
        // Without a float collider, an 8 x 4 x 20 box at the ship's position stands in for the
        // hull.
        var hull = ship.m_floatCollider ? ship.m_floatCollider.bounds : new Bounds(origin, new Vector3(8f, 4f, 20f));
        var riders = new HashSet<Player>(Players(ship).Where(x => x));
        // A ship-local box grown from every non-trigger collider of the ship, starting at the hull
        // centre.
        var rlb = new Bounds(Quaternion.Inverse(rot) * (hull.center - origin), Vector3.zero);
        foreach (var hc in ship.GetComponentsInChildren<Collider>())
        {
            if (!hc || hc.isTrigger) continue;
            var hb = hc.bounds;
            rlb.Encapsulate(Quaternion.Inverse(rot) * (hb.min - origin));
            rlb.Encapsulate(Quaternion.Inverse(rot) * (hb.max - origin));
        }
        foreach (var pl in Player.GetAllPlayers())
        {
            if (!pl || pl.IsDead()) continue;
            var l = Quaternion.Inverse(rot) * (pl.transform.position - origin);
            // Players within the box plus 1 m horizontally, and from 1 m below to 6 m above it,
            // count as riders.
            if (Mathf.Abs(l.x - rlb.center.x) < rlb.extents.x + 1f && Mathf.Abs(l.z - rlb.center.z) < rlb.extents.z + 1f
                && l.y > rlb.min.y - 1f && l.y < rlb.max.y + 6f)
                riders.Add(pl);
        }
        foreach (var pl in riders)
            crew.Add((pl, Quaternion.Inverse(rot) * (pl.transform.position - origin), Quaternion.Inverse(rot) * pl.transform.rotation, pl.IsAttachedToShip()));
        if (crew.Count > 0)
        {
            var k = 0;
            foreach (var pl in Player.GetAllPlayers())
            {
                if (!pl || pl.IsDead() || riders.Contains(pl) || !pl.IsSwimming()) continue;
                if (Vector3.Distance(pl.transform.position, origin) > 25f) continue;
                // Swimmers are laid out two abreast behind the first crew member: k=0 at (-1, 0.3,
                // 0.8), k=1 at (1, 0.3, 0.8), k=2 at (-1, 0.3, 1.6).
                var off = crew[0].off + new Vector3(k % 2 == 0 ? -1f : 1f, 0.3f, 0.8f * (k / 2 + 1));
                crew.Add((pl, off, Quaternion.Inverse(rot) * pl.transform.rotation, false));
                k++;
            }
            if (k > 0) RealmsPlugin.Log.LogInfo($"VGR sea gate: {k} swimmer(s) next to the ship brought along");
        }
        // With nobody aboard the ship is not moved, though the cooldown stamp stays.
        if (crew.Count == 0)
        {
            LastTransfer = $"{ship.name} '{from?.Tag}': nobody aboard, not moved";
            RealmsPlugin.Log.LogInfo($"VGR sea gate: {LastTransfer}");
            ProtectedUntil.Remove(id);
            Busy = false;
            yield break;
        }

        var lanePets = new List<(ZDOID id, Vector3 off, Quaternion rot)>();
        // tames, items and loose physics objects in the hull box go along, moved through MoveZdo
        foreach (var h in Physics.OverlapBox(hull.center + Vector3.up * 2f, hull.extents + new Vector3(0.5f, 3f, 0.5f), rot))
        {
            var hv = h.GetComponentInParent<ZNetView>();
            // Skips the ship itself and objects already taken through another of their colliders.
            if (!hv || !hv.IsValid() || hv == znv || lanePets.Any(d => d.id == hv.GetZDO().m_uid)) continue;
            var ch = hv.GetComponent<Character>();
            var item = hv.GetComponent<ItemDrop>();
            var rb = hv.GetComponent<Rigidbody>();
            var movable = rb && !rb.isKinematic && !ch && !hv.GetComponent<Piece>() && !hv.GetComponent<Ship>();
            // Kept: tamed non-player characters, item drops, and dynamic rigidbodies that are not
            // characters, pieces or ships.
            if (!((ch && !ch.IsPlayer() && ch.IsTamed()) || item || movable)) continue;
            lanePets.Add((hv.GetZDO().m_uid, Quaternion.Inverse(rot) * (hv.transform.position - origin), Quaternion.Inverse(rot) * hv.transform.rotation));
        }
        var pets = 0;
        var followers = new HashSet<ZDOID>();
        foreach (var ch in Character.GetAllCharacters())
        {
            if (!ch || ch.IsPlayer() || !ch.IsTamed()) continue;
            var cv = ch.GetComponent<ZNetView>();
            if (!cv || !cv.IsValid() || lanePets.Any(d => d.id == cv.GetZDO().m_uid)) continue;
            var ma = ch.GetComponent<MonsterAI>();
            var follow = ma ? ma.GetFollowTarget() : null;
            // Index of the tame's follow target within the crew, or -1.
            var fidx = follow ? crew.FindIndex(c => c.p && c.p.gameObject == follow) : -1;
            var onThis = ch.GetStandingOnShip() == ship;
            // tames on this ship, swimming next to it, or following the crew within 30 m
            var dist = Vector3.Distance(ch.transform.position, origin);
            var swimLane = ch.IsSwimming() && dist <= 25f && crew.Count > 0;
            if (dist < 60f)
                RealmsPlugin.Log.LogInfo($"VGR sea gate tame {ch.name}: {dist:0.0} m from the ship, local {Quaternion.Inverse(rot) * (ch.transform.position - origin):F1}, on ship {onThis}, swimming {ch.IsSwimming()}, follows crew {fidx >= 0}, in hull box no");
            // A tame outside the box comes along if it stands on this ship, swims within 25 m, or
            // follows a crew member within 30 m.
            if ((onThis || swimLane || (fidx >= 0 && dist <= 30f)))
            {
                var lane = fidx >= 0 ? crew[fidx].off : crew.Count > 0 ? crew[0].off : Vector3.up;
                // Tames on deck keep their offset. The others line up beside their leader's
                // offset: pets 0 at (0.9, 0.2, 0), 1 at (-0.9, 0.2, 0), 2 at (0.9, 0.2, -0.6).
                var spot = onThis ? Quaternion.Inverse(rot) * (ch.transform.position - origin)
                    : lane + new Vector3(pets % 2 == 0 ? 0.9f : -0.9f, 0.2f, -0.6f * (pets / 2));
                lanePets.Add((cv.GetZDO().m_uid, spot, Quaternion.Inverse(rot) * ch.transform.rotation));
                pets++;
                if (!onThis) followers.Add(cv.GetZDO().m_uid);
            }
        }
        if (pets > 0)
            RealmsPlugin.Log.LogInfo($"VGR sea gate: {pets} tame(s) outside the hull box brought along (on the ship / following the crew)");

        // snapshot of everything that crosses, written once here
        LastAboard.Clear();
        LastAboardShip = id;
        // Crew entries carry no ZDOID; lanePets entries carry no player.
        foreach (var c in crew) LastAboard.Add((c.p ? c.p.GetPlayerName() : "?", c.p, ZDOID.None, c.off, !riders.Contains(c.p)));
        for (var i = 0; i < lanePets.Count; i++)
        {
            var pz = ZDOMan.instance.GetZDO(lanePets[i].id);
            var go = pz == null ? null : ZNetScene.instance.FindInstance(pz);
            LastAboard.Add((go ? go.name : "?", null, lanePets[i].id, lanePets[i].off, followers.Contains(lanePets[i].id)));
        }

        var srcPos = to.GetPosition();
        // A last sanity check: the partner has a position, the exit is finite and under 320 m from
        // the partner, and the ship ZDO still exists.
        if (srcPos == Vector3.zero || float.IsNaN(newPos.x) || float.IsInfinity(newPos.x) || !(Utils.DistanceXZ(newPos, srcPos) < 320f)
            || s == null || !s.IsValid() || ZDOMan.instance.GetZDO(id) == null)
        {
            LastTransfer = $"{ship.name} '{from?.Tag}': ABORTED, bad exit {newPos:F0} (partner {srcPos:F0})";
            RealmsPlugin.Log.LogWarning($"VGR sea gate: {LastTransfer}");
            ProtectedUntil.Remove(id);
            Busy = false;
            yield break;
        }

        // the local player lets go of the helm or seat before the jump
        foreach (var c in crew)
            if (c.p && c.p == Player.m_localPlayer && c.p.IsAttached()) c.p.AttachStop();

        // the exit lane is cleared before the hull arrives
        var cleared = SeaGate.ClearLane(srcPos, to.GetRotation(), 0f);

        ProtectedUntil[id] = Time.time + 9999f;
        // The body turns kinematic with zero velocity so physics can't push the hull while it is
        // placed; it stays so until release.
        if (body) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; body.isKinematic = true; }
        ship.transform.SetPositionAndRotation(newPos, newRot);
        if (body) { body.position = newPos; body.rotation = newRot; }
        // The ZDO gets the new pose too, so the network record matches the moved instance.
        s.SetPosition(newPos); s.SetRotation(newRot);
        foreach (var sh in lanePets)
            MoveZdo(sh.id, newPos + newRot * sh.off + Vector3.up * 0.05f, newRot * sh.rot);
        // hold the arrival area while the crew streams in
        HoldArrival = true;
        // The hold reports true only while both flags are set, so it ends when either is cleared.
        RealmHold.ExternalHold = () => HoldArrival && Busy;
        foreach (var c in crew)
            if (c.p) c.p.TeleportTo(newPos + newRot * c.off + Vector3.up * 0.1f, newRot * c.rot, true);
        var shown = Time.time;
        // After 2.5 s, up to 45 s (counted from the teleport) for the area to be ready, then up to
        // 6 s for the ship instance to show up there.
        yield return new WaitForSeconds(2.5f);
        // wait for the arrival area, then for the ship instance to show up there
        while (Time.time - shown < 45f && !ZNetScene.instance.IsAreaReady(newPos))
            yield return new WaitForSeconds(0.25f);
        var arrived = Time.time;
        while (Time.time - arrived < 6f && !ShipAt(id))
            yield return new WaitForSeconds(0.25f);
        var note = "";
        // check the real colliders where the ship now lies
        try
        {
            var rz = ZDOMan.instance.GetZDO(id);
            var rn = rz == null ? null : ZNetScene.instance.FindInstance(rz);
            // The earlier checks used the heightmap; this one uses loaded colliders, ignoring the
            // ship's own.
            if (rn && !OpenWaterReal(newPos, newRot * Vector3.forward, newRot * Vector3.right, rn.transform))
            {
                // open water near the door wasn't water after all: search out radially on real terrain
                var at = newPos; var an = newRot; var found2 = false;
                var door = to.GetPosition();
                // Same radial search as before, but from 40 m and against real colliders.
                for (var r = 40f; r <= 300f && !found2; r += 20f)
                    for (var k = 0; k < 24 && !found2; k++)
                    {
                        var ang = k * Mathf.PI / 12f;
                        var p = new Vector3(door.x + r * Mathf.Cos(ang), newPos.y, door.z + r * Mathf.Sin(ang));
                        if (Realms.At(p.x, p.z) != Realms.At(door.x, door.z)) continue;
                        for (var oi = 0; oi < 16 && !found2; oi++)
                        {
                            var rq = Quaternion.Euler(0f, oi * 22.5f, 0f);
                            if (!OpenWaterReal(p, rq * Vector3.forward, rq * Vector3.right, rn.transform)) continue;
                            at = p; an = rq; found2 = true;
                        }
                    }
                if (found2)
                {
                    var sb2 = Body(rn.GetComponent<Ship>());
                    if (sb2) { sb2.isKinematic = true; sb2.position = at; sb2.rotation = an; }
                    rn.transform.SetPositionAndRotation(at, an);
                    rz.SetPosition(at); rz.SetRotation(an);
                    foreach (var sh in lanePets)
                        MoveZdo(sh.id, at + an * sh.off + Vector3.up * 0.05f, an * sh.rot);
                    note = $", arrival shifted {Utils.DistanceXZ(newPos, at):0} m (real terrain blocked)";
                    // Updating the pose makes the crew re-teleport, the land fallback and the
                    // summary use the shifted spot.
                    newPos = at; newRot = an;
                }
                else note = ", arrival blocked on real terrain, no deep spot within 300 m (ship left at the exit)";
                RealmsPlugin.Log.LogWarning($"VGR sea gate:{note}");
            }
        }
        catch (Exception e) { RealmsPlugin.Log.LogWarning($"VGR sea gate real-terrain check: {e.Message}"); }
        HoldArrival = false;
        // Waits up to 70 s from the teleport while the local player is still teleporting.
        while (Time.time - shown < 70f && Player.m_localPlayer && Player.m_localPlayer.IsTeleporting())
            yield return new WaitForSeconds(0.25f);
        // After a shift the crew is moved again to the new pose, this time as a near teleport.
        if (note.StartsWith(", arrival shifted"))
            foreach (var c in crew)
                if (c.p) c.p.TeleportTo(newPos + newRot * c.off + Vector3.up * 0.1f, newRot * c.rot, false);
        // If the hull is still not where its ZDO says, the crew is put on the nearest high ground;
        // players still teleporting are left alone.
        if (!ShipAt(id))
        {
            var land = SafeLand(newPos);
            foreach (var c in crew)
                if (c.p && !c.p.IsTeleporting())
                    c.p.TeleportTo(land + Vector3.up * 1f, c.p.transform.rotation, true);
            RealmsPlugin.Log.LogWarning($"VGR sea gate: ship instance missing at the exit, crew dropped on land at {land:F0}");
        }
        yield return new WaitForSeconds(0.5f);
        Ship arrivedShip = null;
        var helm = "";
        try
        {
            var sz = ZDOMan.instance.GetZDO(id);
            var nv = sz == null ? null : ZNetScene.instance.FindInstance(sz);
            arrivedShip = nv ? nv.GetComponent<Ship>() : null;
            var b = arrivedShip ? Body(arrivedShip) : null;
            if (b)
            {
                // Physics resumes from rest.
                b.isKinematic = false;
                b.linearVelocity = Vector3.zero;
                b.angularVelocity = Vector3.zero;
            }
            ProtectedUntil[id] = Time.time + 5f;
            CrewProtectedUntil = Time.time + 5f;
            // the local helmsman takes the helm again
            foreach (var c in crew)
                if (c.onship && c.p && c.p == Player.m_localPlayer && arrivedShip && arrivedShip.m_shipControlls && arrivedShip.m_shipControlls.m_attachPoint)
                {
                    try
                    {
                        arrivedShip.m_shipControlls.Interact(c.p, false, false);
                        helm = ", helm re-taken";
                    }
                    catch (Exception e) { helm = $", helm not re-taken ({e.GetType().Name})"; }
                }
        }
        catch (Exception e) { RealmsPlugin.Log.LogWarning($"VGR sea gate release: {e.Message}"); }
        finally
        {
            Transfers++;
            LastTransfer = $"{(arrivedShip ? arrivedShip.name : "ship (not loaded)")} '{from?.Tag}': {Utils.DistanceXZ(origin, newPos):0} m jump, crew {crew.Count}, deck load {lanePets.Count}, {sw.ElapsedMilliseconds} ms{helm}, exit cleared {cleared}{note}";
            RealmsPlugin.Log.LogInfo($"VGR sea gate transfer {LastTransfer}");
            _side.Clear(); FootCooldownUntil = Time.time + 5f;
            Busy = false;
        }
    }
}
