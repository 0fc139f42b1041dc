/*
 * Two checks of a realm's edge, both in testN, which is centred at (0, 22528). The first moves the
 * player 4000 m out along x and expects them pulled back to Radius + 100 alive; a teleport 4400 m
 * out along z is then expected to be clamped the same way. The second expects a longship east of
 * the centre to be pushed west with wind at 0.5. It also expects a water volume woken inside the
 * realm to get a _WaterEdge of 10000000.
 */
using UnityEngine;
using Xunit;

namespace SymeNix.Tests;

public class EdgeTests
{
    [Fact]
    public void InsideARealmThePlayerIsHeldToItsRadiusNotKilledAndTeleportsAreClamped()
    {
        string folder = Harness.Folder("edge");
        Harness.PlainTable(folder);
        using var w = Harness.World(folder);
        var r = Realms.Find("testN");
        w.Run("vgr_tp testN");
        Assert.True(Harness.Until(() => w.Settled));
        Assert.False(w.Player.IsDead());

        w.Player.transform.position = new Vector3(4000f, 60f, 22528f);
        w.Tick(0.1f);
        Assert.False(w.Player.IsDead());
        // Precision 0 rounds both sides to whole metres, so the player must sit Radius + 100 m
        // from the centre after one tick.
        Assert.Equal(r.Radius + 100, r.LocalDist(w.Player.transform.position.x, w.Player.transform.position.z), 0);

        w.Player.TeleportTo(new Vector3(0f, 60f, 22528f + 4400f), Quaternion.identity, false);
        Assert.True(Harness.Until(() => !w.Player.IsTeleporting(), 10f));
        // The target is due north of the centre, so the z offset alone is the clamped distance.
        Assert.Equal(r.Radius + 100, w.Player.transform.position.z - 22528f, 0);
    }

    [Fact]
    public void InsideARealmShipsArePushedToItsCentreAndWindAndWaterIgnoreTheWorldEdge()
    {
        string folder = Harness.Folder("ship");
        Harness.PlainTable(folder);
        using var w = Harness.World(folder);
        w.Player.transform.position = new Vector3(3400f, 30f, 22528f);
        var ship = Object.Instantiate(ZNetScene.instance.GetPrefab("Longship"), new Vector3(3480f, 30f, 22528f), Quaternion.identity);
        w.Tick(0.5f);
        var v = ship.GetComponent<Rigidbody>().linearVelocity;
        // Pushed toward the centre means a negative x velocity, with z held near zero.
        Assert.True(v.x < 0f && Mathf.Abs(v.z) < 1e-4f);
        Assert.Equal(0.5f, EnvMan.instance.GetWindIntensity());

        var water = new GameObject("water");
        // Kept inactive until the surface is assigned, so the volume wakes with m_waterSurface
        // already set.
        water.SetActive(false);
        water.transform.position = w.Player.transform.position;
        var surface = water.AddComponent<MeshRenderer>();
        surface.sharedMaterial = new Material((Shader)null);
        surface.sharedMaterial.SetFloat("_WaterEdge", 1f);
        var volume = water.AddComponent<WaterVolume>();
        volume.m_waterSurface = surface;
        water.SetActive(true);
        // Read from the renderer's material, not the sharedMaterial set above.
        Assert.Equal(10000000f, surface.material.GetFloat("_WaterEdge"));
    }
}
