/*
 * Checks startup: no log line says "failed", and each HarmonyPatch class owns an applied patch.
 * Each vgr command must be registered, and wind patch sites must be found.
 */
using System.Linq;
using HarmonyLib;
using Xunit;

namespace SymeNix.Tests;

public class StartTests
{
    [Fact]
    public void AwakeAppliesEveryPatchClassAndRegistersTheCommands()
    {
        // Touching Folder runs Harness's static constructor, which loads the plug-in before the
        // log is read.
        Harness.Folder("start");
        Assert.DoesNotContain(Harness.Log, l => l.Contains("failed"));
        var patchClasses = AccessTools.GetTypesFromAssembly(typeof(RealmsPlugin).Assembly)
            .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0).ToList();
        var owners = Harmony.GetAllPatchedMethods().SelectMany(m =>
        {
            var i = Harmony.GetPatchInfo(m);
            return i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Select(p => p.PatchMethod.DeclaringType);
        }).ToHashSet();
        Assert.All(patchClasses, t => Assert.Contains(t, owners));
        foreach (var c in new[] { "vgr_tp", "vgr_home", "vgr_info", "vgr_gate", "vgr_list", "vgr_seed", "vgr_create" })
            Assert.True(Terminal.commands.ContainsKey(c), c);
        Assert.True(RealmsPlugin.WindPatchSites > 0);
    }
}
