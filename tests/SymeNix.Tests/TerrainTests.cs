/*
 * Checks that inside a realm, biome, height, ground height and biome sector come from a source
 * area, terrain falls to ocean at the realm's edge, and the source area itself keeps its vanilla
 * heights.
 */
using UnityEngine;
using Xunit;

namespace SymeNix.Tests;

public class TerrainTests
{
    /// <summary>
    /// Raises VanillaTerrain.Raw around the call and lowers it in finally, so the counter is
    /// restored even if GetHeight throws.
    /// </summary>
    static float VanillaHeight(float x, float z)
    {
        VanillaTerrain.Raw++;
        try { return WorldGenerator.instance.GetHeight(x, z); } finally { VanillaTerrain.Raw--; }
    }

    [Fact]
    public void InsideARealmTheGeneratorAnswersFromItsSourceAndFadesToSeaAtItsEdgeWhileTheMainWorldKeepsItsOwn()
    {
        string folder = Harness.Folder("terrain");
        Harness.PlainTable(folder);
        using (var w = Harness.World(folder))
        {
            var wg = WorldGenerator.instance;
            // testN at (0, 22528) takes its land from (0, 7200); vanilla has open sea there.
            Assert.True(VanillaHeight(0f, 22628f) < 0f);
            Assert.NotEqual(Heightmap.Biome.Ocean, wg.GetBiome(0f, 22628f));
            // 22628 is 100 m north of the realm centre at 22528, so it maps to 100 m north of
            // 7200, which is 7300.
            Assert.Equal(wg.GetBiome(0f, 7300f), wg.GetBiome(0f, 22628f));
            Assert.Equal(VanillaHeight(0f, 7300f), ZoneSystem.instance.GetGroundHeight(new Vector3(0f, 0f, 22628f)));
            Assert.Same(wg.GetBiomeSector(0f, 7300f), wg.GetBiomeSector(new Vector3(0f, 0f, 22628f)));
            Assert.Equal(Heightmap.Biome.Ocean, wg.GetBiome(0f, 22528f + 3450f));
            Assert.True(wg.GetHeight(0f, 22528f + 3450f) < 0f);
            Assert.Equal(VanillaHeight(0f, 7300f), wg.GetHeight(0f, 7300f));
        }
    }
}
