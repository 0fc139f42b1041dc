/*
 * Builds a source world with a chest of items, a tagged portal linked to it and a distant chest,
 * exports the area around them to a package file, then applies the package into a realm and checks
 * objects, connections, tags, global keys, chest contents and ground height, before and after a
 * save and reload.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace SymeNix.Tests;

public class WorldLinkTests
{
    [Fact]
    public void AnAreaExportedToAPackageFileIsAppliedIntoARealmWithItsObjectsTerrainAndZones()
    {
        string pkgFile = Path.Combine(Harness.Folder("link"), "area.vgrlink");
        int chest = "Chest".GetStableHashCode(), portal = "portal_wood".GetStableHashCode();
        float ground;
        using (var w = Harness.World(Harness.Folder("source"), "source"))
        {
            var inv = new Inventory("chest", null, 4, 4);
            inv.AddItem("Wood", 20); inv.AddItem("Stone", 5);
            var pkg = new ZPackage(); inv.Save(pkg);
            var c = ZDOMan.instance.CreateNewZDO(new Vector3(140f, 40f, 70f), chest);
            c.Persistent = true;
            c.Set("items", pkg.GetBase64());
            var p = ZDOMan.instance.CreateNewZDO(new Vector3(110f, 38f, 60f), portal);
            p.Persistent = true;
            p.Set("tag", "Home");
            // The Spawned connection from portal to chest lets the test later reach the moved
            // chest through the moved portal.
            p.SetConnection(ZDOExtraData.ConnectionType.Spawned, c.m_uid);
            // This chest at x 3000 lies away from the export centre, and the assertion below
            // expects it left out, leaving two ZDOs.
            ZDOMan.instance.CreateNewZDO(new Vector3(3000f, 30f, 0f), chest).Persistent = true;
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            ground = ZoneSystem.instance.GetGroundHeight(new Vector3(140f, 0f, 70f));
            var export = WorldLink.Export(new Vector3(100f, 0f, 50f), WorldLink.DefaultCrop, null);
            Assert.Equal(2, export.Zdos.Count);
            WorldLink.SavePackageFile(export, pkgFile);
        }

        var linked = WorldLink.LoadPackageFile(pkgFile);
        string folder = Harness.Folder("target");
        Harness.PlainTable(folder);
        using (var w = Harness.World(folder))
        {
            // A portal in the target is already tagged Home, and the assertions expect the
            // incoming portal's tag to become "source Home".
            ZDOMan.instance.CreateNewZDO(Vector3.zero, portal).Set("tag", "Home");
            var realm = Realms.Find("shard45");
            var result = WorldLink.Apply(linked, realm, Path.GetDirectoryName(RealmTable.LastPath));
            Assert.Equal((2, 1, 1), (result.Created, result.Connections, result.TagsPrefixed));
            Assert.True(result.Zones > 0);
            Assert.Equal(new[] { "defeated_eikthyr" }, realm.Keys);
            Assert.Equal(1, WorldLink.CheckChests(linked, realm, out int matched, out _));
            Assert.Equal(1, matched);
            // The centre snaps to (128, 64): the chest stands 12 m east and 6 m north of the realm centre.
            var moved = WorldLink.AllZdos().Values.Single(z => z.GetString("tag") == "source Home");
            // The portal at (110, 60) minus the snapped centre (128, 64) gives (-18, -4), which is
            // added to the realm centre at x 45056, and its height of 38 is kept.
            Assert.Equal(new Vector3(45056f - 18f, 38f, -4f), moved.GetPosition());
            Assert.Equal(new Vector3(45056f + 12f, 40f, 6f), ZDOMan.instance.GetZDO(moved.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned)).GetPosition());
            // The realm's ground is the captured ground under the chest.
            Assert.Equal(ground, ZoneSystem.instance.GetGroundHeight(new Vector3(45056f + 12f, 0f, 6f)), 0.01f);
            w.Save();
        }
        // Reopening the saved world checks that the realm's ground and the chest contents persist.
        using (var w = Harness.World(folder))
        {
            Assert.Equal(ground, ZoneSystem.instance.GetGroundHeight(new Vector3(45056f + 12f, 0f, 6f)), 0.01f);
            Assert.Equal(1, WorldLink.CheckChests(linked, Realms.Find("shard45"), out int matched, out _));
            Assert.Equal(1, matched);
        }
    }
}
