/*
 * Two tests of realm portals. The first pairs a portal tagged a near the player with one in
 * Alfheim. It expects refusal with a message and hover text until defeated_gdking is set. With
 * PortalRules enabled it is refused again until Alfheim's found key is set, and only then does it
 * teleport. The second checks hammer pieces for every core realm, the Alfheim piece's costs and
 * name, and the sea gate's cost text and refund drops.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace SymeNix.Tests;

public class PortalTests
{
    [Fact]
    public void PortalIntoAGatedRealmNeedsTheBossKeyAndWithRulesOnTheFoundKey()
    {
        using var w = Harness.World(Harness.Folder("gate"));
        w.Tick(3f); // the refusal message is held back for three seconds after the last one
        var alf = Realms.Find("Alfheim");
        // A portal here and one in Alfheim, tagged alike and paired as the game pairs them.
        var tw = Object.Instantiate(ZNetScene.instance.GetPrefab("portal_wood"), w.Player.transform.position + Vector3.forward * 5f, Quaternion.identity).GetComponent<TeleportWorld>();
        tw.SetText("a");
        // The far end is a bare ZDO 40 m up at Alfheim's centre, carrying the same tag.
        ZDOMan.instance.CreateNewZDO(new Vector3((float)alf.Cx, 40f, (float)alf.Cz), "portal_wood".GetStableHashCode()).Set(ZDOVars.s_tag, "a");
        Game.instance.ConnectPortals();
        // The instantiated portal must be listed as live.
        Assert.Contains(tw, PortalRegistry.Live());

        tw.Teleport(w.Player);
        Assert.False(w.Player.IsTeleporting());
        Assert.Contains("Defeat The Elder to open", w.Player.m_messages);
        Assert.Contains("Defeat The Elder to open", tw.GetHoverText());

        ZoneSystem.instance.SetGlobalKey("defeated_gdking");
        // Enabled is set through the type, so the finally resets it for the tests that follow.
        PortalRules.Enabled = true;
        try
        {
            tw.Teleport(w.Player);
            Assert.False(w.Player.IsTeleporting());
            Assert.Contains("The roots do not reach that world yet.", w.Player.m_messages);
            ZoneSystem.instance.SetGlobalKey(PortalRules.FoundKey(alf));
            tw.Teleport(w.Player);
            Assert.True(w.Player.IsTeleporting());
        }
        finally { PortalRules.Enabled = false; }
    }

    [Fact]
    public void RealmPortalPiecesAreOnTheHammerWithCostsAndNewOnesAreNamed()
    {
        using var w = Harness.World(Harness.Folder("recipes"));
        var table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        foreach (var realm in RealmRecipes.CoreRealms)
            Assert.Contains(table.m_pieces, p => p.name == RealmRecipes.PieceName(realm));
        var piece = ZNetScene.instance.GetPrefab("VGR_Portal_Alfheim").GetComponent<Piece>();
        // Compared in order, as "name amount" pairs.
        Assert.Equal(new[] { "Stone 20", "Thunderstone 2", "TrophyTheElder 1", "Eitr 50", "SurtlingCore 10" },
            piece.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount));

        var tw = Object.Instantiate(ZNetScene.instance.GetPrefab("VGR_Portal_Alfheim"), w.Player.transform.position, Quaternion.identity).GetComponent<TeleportWorld>();
        Assert.Equal("Alfheim", tw.GetText());

        Assert.Equal("Grausten 300, MoltenCore 3, SurtlingCore 50, Eitr 100, TrophyTheElder 1", RealmRecipes.SeaGateCost("Alfheim"));
        int drops = RealmRecipes.SeaGateRefund(w.Player.transform.position, "Alfheim");
        // Drops are counted per cost in the listed order, 6 + 1 + 1 + 2 + 1 = 11.
        Assert.Equal(6 + 1 + 1 + 2 + 1, drops);
        // Every live ItemDrop is scanned, and the Grausten drops must hold all 300.
        Assert.Equal(300, Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(d => d.name.StartsWith("Grausten")).Sum(d => d.m_itemData.m_stack));
    }
}
