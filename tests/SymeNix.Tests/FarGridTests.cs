/*
 * Exercises the far sector grid that holds zones past the vanilla square. The first test saves a
 * tagged ZDO in shard45 and two portal ZDOs, finds a far chunk file, and after a reload gets all
 * three back. The second probes InfoAt and the sector, chunk and zone helpers at sample points.
 * The third writes a vanilla chunk file holding only a realm ZDO. The next save is expected to
 * delete that file while the ZDO still loads.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace SymeNix.Tests;

public class FarGridTests
{
    [Fact]
    public void RealmZdoIsSavedInAFarChunkAndBackAfterLoadAndPortalsApartFromTheChunks()
    {
        string folder = Harness.Folder("far");
        Harness.PlainTable(folder);
        ZDOID id;
        int portal = "portal_wood".GetStableHashCode();
        // One portal at testN's centre and one near the main world's origin, so both kinds of
        // position must come back.
        var portals = new[] { new Vector3(0f, 40f, 22528f), new Vector3(5f, 40f, 5f) };
        using (var w = Harness.World(folder))
        {
            w.Run("vgr_tp shard45");
            Assert.True(Harness.Until(() => w.Settled));
            string info = w.Run("vgr_info").Single();
            Assert.StartsWith("shard45", info);
            Assert.Contains("(far)", info);
            // Ten metres east of the player inside the far realm, tagged vgr_t so Diag.Stats can
            // count it after the reload.
            var z = ZDOMan.instance.CreateNewZDO(w.Player.transform.position + Vector3.right * 10f, "Beech1".GetStableHashCode());
            z.Set("vgr_t", 7);
            id = z.m_uid;
            foreach (var p in portals) ZDOMan.instance.CreateNewZDO(p, portal);
            w.Save();
        }
        string dir = Path.Combine(folder, "w");
        // At least one chunk file in the world folder must be named as a far chunk.
        Assert.Contains(Directory.GetFiles(dir, "*.chunk"), f => Diag.IsFarChunkFile(Path.GetFileName(f)));
        using (var w = Harness.World(folder))
        {
            var back = ZDOMan.instance.GetZDO(id);
            Assert.NotNull(back);
            Assert.Equal(7, back.GetInt("vgr_t"));
            Assert.Contains("(1 tagged vgr_t)", Diag.Stats());
            // Portals are matched by exact position, so both must come back unmoved.
            foreach (var p in portals) Assert.Contains(ZDOMan.instance.AllZDOs(), o => o.GetPrefab() == portal && o.GetPosition() == p);
        }
    }

    [Fact]
    public void ZonesPastTheVanillaSquareTakeFarSectorsAndChunks()
    {
        using var w = Harness.World(Harness.Folder("grid"));
        // The main world keeps vanilla sectors; past 16384 m the far grid takes over, out to 49152 m.
        Assert.Contains("(vanilla)", Commands.InfoAt(new Vector3(16000f, 0f, 0f)));
        Assert.Contains("(far)", Commands.InfoAt(new Vector3(16500f, 0f, 0f)));
        // 49200 is past 49152 on both axes, so the point lies outside both grids.
        Assert.Contains("(overflow)", Commands.InfoAt(new Vector3(49200f, 0f, -49200f)));
        // (-49100, 49100) is inside the far limit, so its sector and chunk are far ones.
        var si = ZoneSystem.GetSectorIndex(new Vector3(-49100f, 0f, 49100f));
        Assert.True(Hybrid.IsFar(si.Sector));
        var ci = ZoneSystem.GetZonesChunk(si);
        Assert.True(Hybrid.IsFarChunk(ci.Chunk));
        var zone = ZoneSystem.GetZone(new Vector3(-49100f, 0f, 49100f));
        // A far chunk covers a 32 by 32 block of zones starting at (x0, y0), and the probe's zone
        // must fall in it.
        var (x0, y0) = Hybrid.ZoneFromFarChunk(ci.Chunk);
        Assert.InRange(zone.x - x0, 0, 31);
        Assert.InRange(zone.y - y0, 0, 31);
    }

    [Fact]
    public void VanillaChunkThatHeldOnlyRealmZdosIsRewrittenEmpty()
    {
        string folder = Harness.Folder("dedupe");
        Harness.PlainTable(folder);
        using (var w = Harness.World(folder)) w.Save();
        // An older save kept a realm ZDO in a vanilla chunk file.
        var z = new ZDO { m_uid = new ZDOID(99, 1), Persistent = true };
        z.SetPrefab("Beech1".GetStableHashCode());
        z.SetPosition(new Vector3(0f, 30f, 22528f));
        var p = new ZPackage(); p.Write(1); p.Write(1); z.Save(p);
        // The file takes a vanilla chunk name, but its only ZDO sits at testN's centre.
        File.WriteAllBytes(Path.Combine(folder, "w", "chunk_00_00_0.chunk"), p.GetArray());
        using (var w = Harness.World(folder))
        {
            Assert.NotEmpty(LoadDedupe.PendingRewrite);
            w.Save();
        }
        // After the save the vanilla file is gone and nothing is left pending.
        Assert.False(File.Exists(Path.Combine(folder, "w", "chunk_00_00_0.chunk")));
        Assert.Empty(LoadDedupe.PendingRewrite);
        using (var w = Harness.World(folder))
            Assert.NotNull(ZDOMan.instance.GetZDO(new ZDOID(99, 1)));
    }
}
