/*
 * On Adamance, the host watches vent spawns for cadaver blooms and, after a short delay,
 * broadcasts a bloom event aimed at a living player. Prefix records the enemy count before the
 * spawn, and Postfix checks only the entries added after it.
 */
using HarmonyLib;
using System.Collections;

namespace SolraTia;

[HarmonyPatch(typeof(RoundManager), "SpawnEnemyFromVent")]
internal static class CadaverBloomSpawnPatch
{
    /// <summary>
    /// Harmony hands this count to Postfix as __state.
    /// </summary>
    private static void Prefix(RoundManager __instance, out int __state) => __state = __instance.SpawnedEnemies.Count;

    private static void Postfix(RoundManager __instance, int __state)
    {
        if (!__instance.IsServer || !Levels.s_ready || Content.Moon != "Adamance") return;
        for (int i = __state; i < __instance.SpawnedEnemies.Count; i++) if (__instance.SpawnedEnemies[i] is CadaverBloomAI bloom) Plugin.Instance.StartCoroutine(Activate(bloom, bloom.transform.position, bloom.transform.eulerAngles));
    }

    /// <summary>
    /// Position and rotation are captured at spawn time, so they are not read after the wait.
    /// </summary>
    private static IEnumerator Activate(CadaverBloomAI bloom, UnityEngine.Vector3 position, UnityEngine.Vector3 rotation)
    {
        // If a landing reset happens during the 0.2 s wait, the generation no longer matches and
        // the burst is dropped.
        int generation = Landings.Generation;
        yield return new UnityEngine.WaitForSeconds(0.2f);

        if (generation != Landings.Generation || bloom == null || !bloom.IsSpawned || bloom.isEnemyDead || bloom.hasBurst)
            yield break;

        var players = StartOfRound.Instance.allPlayerScripts;
        // The target is the lowest-indexed controlled, living player; if there is none, no event
        // is sent.
        for (int index = 0; index < players.Length; index++) if (players[index].isPlayerControlled && !players[index].isPlayerDead)
        {
            EnemyEvents.Send(EnemyEvents.Bloom, bloom, index, position, rotation);
            yield break;
        }
    }
}
