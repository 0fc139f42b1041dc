using System.IO;
using System.Linq;
using Xunit;

namespace SymeNix.Tests;

public class EntranceTests
{
    [Fact]
    public void VgrSeedRunsItsCoroutineToTheEndAndReportsWhatItPlaced()
    {
        using var w = Harness.World(Harness.Folder("seed"));
        int before = Entrances.Seeds;
        w.Run("vgr_seed");
        Assert.True(Harness.Until(() => Entrances.Seeds > before));
        var said = global::Console.instance.m_chatBuffer;
        Assert.Contains(said, s => s.Contains("entrances placed for"));
        Assert.NotNull(Entrances.Find(Entrances.ValheimPortal, "Niflheim"));
        Assert.NotNull(Entrances.Find(Entrances.RealmPortal, "Niflheim"));
        // Yggdrasil shoots stand around each realm's coast, until they are cleared.
        var nif = Realms.Find("Niflheim");
        Assert.True(RealmRoots.PlaceShoots(nif, out _) > 0);
        Assert.True(RealmRoots.ClearRing(nif) > 0);
        Assert.Equal(0, RealmRoots.ClearRing(nif));
    }

    [Fact]
    public void NewWorldIsSeededFromTheSettingsOnceAndASavedTableIsKept()
    {
        string folder = Harness.Folder("newworld");
        CoreRealms.TestRealms.Value = true;
        CoreRealms.AutoEntrances.Value = true;
        try
        {
            using (var w = Harness.World(folder))
            {
                Assert.True(RealmTable.Seeded);
                var listed = w.Run("vgr_list");
                Assert.Contains(listed, l => l.StartsWith("testN"));
                Assert.Contains(listed, l => l.StartsWith("Niflheim"));
                Assert.True(Harness.Until(() => ZoneSystem.instance.GetGlobalKey(Entrances.DoneKey)));
                w.Save();
            }
            int placed = Entrances.Placed;
            Assert.True(File.Exists(Path.Combine(folder, "w", RealmTable.FileName)));
            using (var w = Harness.World(folder))
            {
                Harness.Until(() => false, 5f);
                Assert.Equal(placed, Entrances.Placed);
                Assert.Equal("file", RealmTable.Source);
            }
            // A world that already has a table keeps it.
            string old = Harness.Folder("oldworld");
            Harness.PlainTable(old);
            using (var w = Harness.World(old))
            {
                Assert.False(RealmTable.Seeded);
                Assert.Contains(w.Run("vgr_list"), l => l.StartsWith("testN @(0,22528)"));
            }
        }
        finally { CoreRealms.TestRealms.Value = false; CoreRealms.AutoEntrances.Value = false; }
    }

    [Fact]
    public void AdminRpcAnswersThroughTheReplyRpc()
    {
        using var w = Harness.World(Harness.Folder("admin"));
        int n = global::Console.instance.m_chatBuffer.Count;
        // The server's own session is no peer, so it is not an admin.
        ZRoutedRpc.instance.InvokeRoutedRPC(ZDOMan.GetSessionID(), "VGR_Admin", "vgr_seed");
        Assert.Contains("not an admin on this server", global::Console.instance.m_chatBuffer.Skip(n));
    }
}
