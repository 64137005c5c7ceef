/*
 * Before a new floor is generated, applies the moon modifiers to the current level and then resets
 * Landings, as a late-running prefix.
 */
using HarmonyLib;

namespace SolraTia;

[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.GenerateNewFloor))]
static class GeneratePatch
{
    [HarmonyPrefix, HarmonyPriority(Priority.Last)]
    static void Prefix(RoundManager __instance)
    {
        Levels.Apply(__instance.currentLevel);
        Landings.Reset();
    }
}
