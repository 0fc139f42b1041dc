/*
 * Warps into testN and checks the loading screen. No art-less slide may be drawn during transit.
 * The recorded sequence must run from the transit slide to testN's art with the lore line from
 * loading_lore.csv. The opaque texture must be 3 wide, and the canvas must be disabled once
 * arrival settles.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SymeNix.Tests;

public class LoadingScreenTests
{
    [Fact]
    public void AWarpIntoARealmShowsItsSlideFromTheLoadingFolderAndItsLoreLine()
    {
        string folder = Harness.Folder("loading");
        Harness.PlainTable(folder);
        using (var w = Harness.World(folder))
        {
            w.Tick(0.5f);
            w.Run("vgr_tp testN");
            // The transit slide has no art: the backdrop shows, not an empty slide drawn white.
            w.Tick(1f);
            Assert.DoesNotContain(LoadingScreens.Instance.GetComponentsInChildren<RawImage>(), r => r.texture == null && r.color.a > 0f);
            w.Tick(3f);
            Assert.Equal("testN [realm_loading_yggdrasil_transit > realm_loading_testn] \"Roots | and rain\"", LoadingScreens.LastShown);
            // Single: exactly one fully opaque image is expected at this moment.
            var shown = LoadingScreens.Instance.GetComponentsInChildren<RawImage>().Where(r => r.color.a == 1f).Select(r => r.texture).Single();
            Assert.Equal(3, shown.width);
            Assert.True(Harness.Until(() => w.Settled));
            w.Tick(1f);
            // Passing true includes inactive children, so the canvas is found even while hidden.
            Assert.False(LoadingScreens.Instance.GetComponentInChildren<Canvas>(true).enabled);
        }
    }
}
