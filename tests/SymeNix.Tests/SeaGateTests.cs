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
        ZoneSystem.instance.SetGlobalKey("defeated_bonemass");
        var hel = Realms.Find("Helheim");
        // The seeded realm gate of Helheim, and a player-built one over deep sea in the main world named the same.
        int seeds = Entrances.Seeds;
        w.Run("vgr_seed");
        Assert.True(Harness.Until(() => Entrances.Seeds > seeds));
        var b = Entrances.Find(Entrances.RealmGate, "Helheim");
        Assert.Same(hel, Realms.At(b.GetPosition().x, b.GetPosition().z));
        var pos = new Vector3(9000f, SeaGateDims.BaseY, 0f); var rot = Quaternion.Euler(0f, 90f, 0f);
        w.Player.transform.position = pos + Vector3.up * 6f;
        var gate = Object.Instantiate(ZNetScene.instance.GetPrefab("VGR_SeaGate_Helheim"), pos, rot).GetComponent<SeaGate>();
        gate.SetText("Helheim");
        var a = gate.NView.GetZDO();
        Assert.Contains(a, GateIndex.Live());
        Assert.Same(b, SeaGate.FindPartner(a));

        var fwd = rot * Vector3.forward;
        var start = pos - fwd * 20f + Vector3.up * 4.5f;
        w.Player.transform.position = start + Vector3.up * 2f;
        var ship = Object.Instantiate(ZNetScene.instance.GetPrefab("Longship"), start, rot).GetComponent<Ship>();
        var id = ship.GetComponent<ZNetView>().GetZDO().m_uid;
        ship.AddPlayer(w.Player);
        ship.GetComponent<Rigidbody>().linearVelocity = fwd * 5f;
        int logged = Harness.Log.Count;
        Assert.True(Harness.Until(() => Harness.Log.Skip(logged).Any(l => l.Contains("VGR sea gate transfer")) && w.Settled));

        var at = ZDOMan.instance.GetZDO(id).GetPosition();
        Assert.True(Utils.DistanceXZ(at, b.GetPosition()) < 320f);
        Assert.Same(hel, Realms.At(w.Player.transform.position.x, w.Player.transform.position.z));
        Assert.True(Utils.DistanceXZ(at, w.Player.transform.position) < 15f);
    }

    [Fact]
    public void GatesCreatedAndLoadedAreIndexedOnce()
    {
        string folder = Harness.Folder("gateindex");
        ZDOID id;
        using (var w = Harness.World(folder))
        {
            GateIndex.Live();
            var z = ZDOMan.instance.CreateNewZDO(new Vector3(9000f, SeaGateDims.BaseY, 0f), SeaGateDims.PrefabHash);
            id = z.m_uid;
            Assert.Contains(z, GateIndex.Live());
            w.Save();
        }
        using (var w = Harness.World(folder))
            Assert.Single(GateIndex.Live(), g => g.m_uid == id);
    }
}
