/*
 * Checks that vgr_tp into testN keeps the player teleporting while RealmHold's external hold
 * returns true, and lets them arrive once the realm's map is ready and the hold is lifted. It then
 * checks the realm's own map state: pins made before the jump are not shown there, and the minimap
 * label and a HUD message start with the realm's id. After a save and reload, the world starts
 * with no realm context and one pin, and the two realm pins return on the next entry.
 */
using System.Threading;
using Xunit;

namespace SymeNix.Tests;

public class ArrivalMapTests
{
    [Fact]
    public void AfterVgrTpThePlayerIsHeldUntilTheRealmIsReadyAndItsMapAndNameFollow()
    {
        string folder = Harness.Folder("arrival");
        Harness.PlainTable(folder);
        using (var w = Harness.World(folder))
        {
            w.Tick(0.5f);
            Minimap.instance.AddPin(w.Player.transform.position);
            bool hold = true;
            // ExternalHold is set through the type, so it outlives this test unless the finally
            // below puts back null.
            RealmHold.ExternalHold = () => hold;
            try
            {
                w.Run("vgr_tp testN");
                // 25 s of game time is long enough for the hold to have started adding Extra time.
                w.Tick(25f);
                Assert.True(w.Player.IsTeleporting());
                Assert.True(RealmHold.Extra > 0f);
                // The realm's map is built in the background, in real time; the hold keeps counting game time.
                for (int i = 0; i < 800 && !MapContext.Ready(w.Player); i++) { Thread.Sleep(20); w.Tick(0.05f); }
                // Lifted only after the loop, so arrival cannot finish before the map is ready or
                // the loop gives up.
                hold = false;
                Assert.True(Harness.Until(() => w.Settled));
            }
            finally { RealmHold.ExternalHold = null; }
            Assert.Equal("testN", RealmHold.LastTo);
            Assert.True(ZNetScene.instance.IsAreaReady(w.Player.transform.position));
            Assert.Equal("testN", MapContext.Current?.Id);
            Assert.Equal(0, Minimap.instance.PinCount());
            Minimap.instance.AddPin(w.Player.transform.position);
            Minimap.instance.AddPin(w.Player.transform.position);

            w.Tick(0.5f);
            // Only the "testN - " prefix is checked, so the text after the dash is left free.
            Assert.StartsWith("testN - ", Minimap.instance.m_biomeNameSmall.text);
            Assert.Contains(MessageHud.instance.m_shown, s => s.StartsWith("testN - "));
            w.Save();
        }
        using (var w = Harness.World(folder))
        {
            w.Tick(0.5f);
            // A fresh load has no realm map context, and only the pin placed before the jump is
            // counted.
            Assert.Null(MapContext.Current);
            Assert.Equal(1, Minimap.instance.PinCount());
            w.Run("vgr_tp testN");
            Assert.True(Harness.Until(() => w.Settled));
            Assert.Equal(2, Minimap.instance.PinCount());
        }
    }
}
