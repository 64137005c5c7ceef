using HarmonyLib;

namespace SolraTia;

// Once the moon is set up, an empty weed pool spawns no weed enemy.
[HarmonyPatch(typeof(RoundManager), "SpawnRandomWeedEnemy")]
static class EmptyWeedPoolPatch
{
    static bool Prefix(RoundManager __instance, ref bool __result)
    {
        // Before setup, or with weeds left, the game's own method runs.
        if (!Levels.s_ready || __instance.WeedEnemies.Count > 0)
            return true;

        // Skipping the original and returning false reports that nothing spawned.
        __result = false;
        return false;
    }
}
