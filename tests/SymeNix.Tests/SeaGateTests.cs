/*
 * Tests Helheim's sea gates. The first seeds the gate pair with Bonemass defeated. It finds one
 * gate at sea outside every realm and its partner in Helheim. A ship brought back to the near side
 * must not cross or get a cooldown. A crewed longship driven through must end near the partner,
 * with the player in Helheim. The second builds a gate over open sea, checks that a leg's ground
 * is raised above a lower seabed, and checks that GateIndex lists it once after a reload.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace SymeNix.Tests;

public class SeaGateTests
{
    [Fact]
    public void AShipSailingIntoOneGateOfAPairArrivesWithItsCrewAtTheOther()
    {
        using var w = Harness.World(Harness.Folder("seagate"));
        // Helheim's gate asks for this key.
        ZoneSystem.instance.SetGlobalKey("defeated_bonemass");
        var hel = Realms.Find("Helheim");
        // The seeded gates of Helheim: one at sea in the main world, its partner in the realm.
        int seeds = Entrances.Seeds;
        w.Run("vgr_seed");
        Assert.True(Harness.Until(() => Entrances.Seeds > seeds));
        var a = Entrances.Find(Entrances.ValheimGate, "Helheim");
        var b = Entrances.Find(Entrances.RealmGate, "Helheim");
        Assert.Null(Realms.At(a.GetPosition().x, a.GetPosition().z));
        Assert.Same(hel, Realms.At(b.GetPosition().x, b.GetPosition().z));
        Assert.Same(b, SeaGate.FindPartner(a));
        var pos = a.GetPosition(); var rot = a.GetRotation();
        w.Player.transform.position = pos + Vector3.up * 6f;
        // Standing over the gate lets its instance load; the found GameObject converts to true
        // once it exists.
        Assert.True(Harness.Until(() => ZNetScene.instance.FindInstance(a), 1f));

        var fwd = rot * Vector3.forward;
        // The start is 20 m behind the gate along its facing and 4.5 m up, with the player 2 m
        // above it.
        var start = pos - fwd * 20f + Vector3.up * 4.5f;
        w.Player.transform.position = start + Vector3.up * 2f;
        // Seen beyond the gate, then out of its range, and back on the near side under way: no crossing yet.
        var ship = Object.Instantiate(ZNetScene.instance.GetPrefab("Longship"), start + fwd * 40f, rot).GetComponent<Ship>();
        w.Tick(0.1f);
        ship.transform.position = start - fwd * 100f;
        w.Tick(0.1f);
        ship.transform.position = start;
        var id = ship.GetComponent<ZNetView>().GetZDO().m_uid;
        ship.AddPlayer(w.Player);
        ship.GetComponent<Rigidbody>().linearVelocity = fwd * 5f;
        w.Tick(0.1f);
        // -999 is the default passed in, so getting it back means no cooldown was written and no
        // crossing began.
        Assert.Equal(-999f, ship.GetComponent<ZNetView>().GetZDO().GetFloat(SeaGate.CooldownHash, -999f));
        int logged = Harness.Log.Count;
        // Only log lines added after this point are searched.
        Assert.True(Harness.Until(() => Harness.Log.Skip(logged).Any(l => l.Contains("VGR sea gate transfer")) && w.Settled));

        var at = ZDOMan.instance.GetZDO(id).GetPosition();
        // Distances are XZ only: the ship within 320 m of the partner, the player within 15 m of
        // the ship.
        Assert.True(Utils.DistanceXZ(at, b.GetPosition()) < 320f);
        Assert.Same(hel, Realms.At(w.Player.transform.position.x, w.Player.transform.position.z));
        Assert.True(Utils.DistanceXZ(at, w.Player.transform.position) < 15f);
    }

    [Fact]
    public void AGateBuiltAtSeaStandsOnRaisedSeabedAndIsIndexedOnceAfterLoad()
    {
        string folder = Harness.Folder("gateindex");
        ZDOID id;
        using (var w = Harness.World(folder))
        {
            GateIndex.Live();
            // A gate built over open sea: its legs stand on the seabed, raised to just above the gate's base.
            Assert.True(SeaGate.FindSpot(Vector3.zero, 0f, 3000f, out var pos, out var rot, out _));
            w.Player.transform.position = pos + Vector3.up * 6f;
            ZDO z = null; int ops = 0;
            // Build runs as a coroutine on EntranceRunner, and the ticks below drive it; its
            // callback gives the ZDO and an operation count.
            EntranceRunner.Instance.StartCoroutine(SeaGate.Build(pos, rot, "g", (built, n) => { z = built; ops = n; }));
            Assert.True(Harness.Until(() => z != null, 60f));
            Assert.True(ops > 0);
            var leg = pos + rot * Vector3.right * SeaGateDims.LegOffset;
            Assert.True(WorldGenerator.instance.GetHeight(leg.x, leg.z) < pos.y);
            // The seabed under the leg is below the gate's base, yet the ground there reads the
            // base plus 0.3 m, within 0.01.
            Assert.Equal(pos.y + 0.3f, ZoneSystem.instance.GetGroundHeight(leg), 0.01f);
            id = z.m_uid;
            Assert.Contains(z, GateIndex.Live());
            w.Save();
        }
        using (var w = Harness.World(folder))
            Assert.Single(GateIndex.Live(), g => g.m_uid == id);
    }
}
