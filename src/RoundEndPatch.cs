/*
 * When StartOfRound is destroyed, unbinds EnemyEvents, restores all level changes and resets
 * Landings.
 */
using HarmonyLib;

namespace SolraTia;

[HarmonyPatch(typeof(StartOfRound), "OnDestroy")]
static class RoundEndPatch
{
    static void Prefix() { EnemyEvents.Unbind(); Levels.RestoreAll(); Landings.Reset(); }
}
