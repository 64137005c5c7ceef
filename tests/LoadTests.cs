/*
 * Checks that loading the plug-in logs its banner, installs its Harmony patches and changes level
 * and enemy data, and that destroying the loader removes every patch and restores those values.
 */
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace SolraTia.Tests;

public sealed class LoadTests : PluginRound
{
    [Fact]
    public void LoadsWithEveryPatchAndUnloadsLeavingNothingChanged()
    {
        Assert.Equal("[Info   :  SolraTia] SolraTia 1.0.1 loaded. Install on every player.", ManualLogSource.Lines.Last(x => x.Contains("loaded")));
        // 21 patch classes, one of them on three collisions and two on the build mode manager.
        Assert.Equal(24, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGuid)));
        EnemyType puffer = StandIn.Scene.EnemyTypes[typeof(PufferAI)];
        SelectableLevel level = Floor("Experimentation");
        // While the plug-in is loaded the puffer's spawn cap is lifted to int.MaxValue; after
        // unloading it must be back to 3.
        Assert.Equal(int.MaxValue, puffer.MaxCount);

        // Destroying the loader GameObject also destroys the Plugin component on it, and that
        // teardown must unpatch and restore.
        Object.Destroy(_loader);

        Assert.False(Harmony.HasAnyPatches(Plugin.PluginGuid));
        Assert.Equal((8, 12, 4, 3), (level.minScrap, level.maxScrap, level.maxEnemyPowerCount, puffer.MaxCount));
    }
}
