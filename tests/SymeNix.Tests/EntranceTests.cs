using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace SymeNix.Tests;

public class EntranceTests
{
    [Fact]
    public void VgrCreatePlacesAPairedPaddedEntranceThatTheBossKeyOpensAndItIsKept()
    {
        string folder = Harness.Folder("seed");
        using (var w = Harness.World(folder))
        {
            int before = Entrances.Seeds;
            w.Run("vgr_create Niflheim");
            Assert.True(Harness.Until(() => Entrances.Seeds > before));
            var said = global::Console.instance.m_chatBuffer;
            Assert.Contains(said, s => s.Contains("entrances placed for"));
            // The pair is joined as the game joins its portals, and each gets a level pad once its
            // area has loaded: the one by the temple at once, the realm's when the player comes.
            var home = Entrances.Find(Entrances.ValheimPortal, "Niflheim");
            var away = Entrances.Find(Entrances.RealmPortal, "Niflheim");
            Assert.True(Harness.Until(() => home.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == away.m_uid, 5f));
            Assert.True(Harness.Until(() => home.GetInt(Entrances.PadHash) != 0, 60f));
            Assert.Equal(home.GetPosition().y, ZoneSystem.instance.GetGroundHeight(home.GetPosition() + new Vector3(3f, 0f, 2f)), 0.01f);
            Assert.Equal(0, away.GetInt(Entrances.PadHash));
            var tw = ZNetScene.instance.FindInstance(home).GetComponent<TeleportWorld>();
            w.Tick(3f); // the refusal message is held back for three seconds after the last one
            tw.Teleport(w.Player);
            Assert.False(w.Player.IsTeleporting());
            Assert.Contains("Defeat Moder to open", w.Player.m_messages);
            ZoneSystem.instance.SetGlobalKey("defeated_dragon");
            tw.Teleport(w.Player);
            Assert.True(Harness.Until(() => !w.Player.IsTeleporting() && Realms.At(w.Player.transform.position.x, w.Player.transform.position.z)?.Id == "Niflheim", 120f));
            Assert.True(Harness.Until(() => away.GetInt(Entrances.PadHash) != 0, 120f));
            // Yggdrasil shoots stand around each realm's coast, until they are cleared.
            var nif = Realms.Find("Niflheim");
            Assert.True(RealmRoots.PlaceShoots(nif, out _) > 0);
            Assert.True(RealmRoots.ClearRing(nif) > 0);
            Assert.Equal(0, RealmRoots.ClearRing(nif));
            w.Save();
        }
        // A second start keeps the pair and levels no pad again.
        using (var w = Harness.World(folder))
        {
            w.Tick(1f);
            Assert.True(w.Settled);
            Assert.Equal(Entrances.Find(Entrances.RealmPortal, "Niflheim").m_uid,
                Entrances.Find(Entrances.ValheimPortal, "Niflheim").GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        }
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
