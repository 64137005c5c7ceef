using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace SolraTia;

// On the server, the values of freshly spawned scrap are scaled by the moon's multiplier before they sync.
[HarmonyPatch(typeof(RoundManager), "waitForScrapToSpawnToSync")]
static class ScrapValuePatch
{
    static void Prefix(NetworkObjectReference[] spawnedScrap, int[] scrapValues)
    {
        // Only the server scales, and a multiplier of 1 leaves values as they are.
        if (!RoundManager.Instance.IsServer || Levels.s_scrapValue == 1) return;
        for (int i = 0; i < scrapValues.Length; i++)
        {
            // A value of 50 at 1.8 becomes 90; the array is changed in place, so the synced values
            // carry the scaling.
            scrapValues[i] = Mathf.RoundToInt(scrapValues[i] * Levels.s_scrapValue);
            // Objects that cannot be resolved yet keep their own value, while the array still
            // carries the scaled one.
            if (spawnedScrap[i].TryGet(out NetworkObject obj)) obj.GetComponent<GrabbableObject>().SetScrapValue(scrapValues[i]);
        }
    }
}
