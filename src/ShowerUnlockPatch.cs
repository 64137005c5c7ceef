/*
 * On the server, after unlockables load and after each ship reset, marks the unlockable named
 * Shower as bought and in storage unless it is already unlocked. ShowerResetPatch reuses the same
 * postfix.
 */
using System;
using System.Linq;
using HarmonyLib;

namespace SolraTia
{
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.LoadUnlockables))]
    internal static class ShowerUnlockPatch
    {
        internal static void Postfix(StartOfRound __instance)
        {
            if (!__instance.IsServer)
            {
                return;
            }

            // Single throws if no entry, or more than one, matches the name case-insensitively,
            // which stops the postfix.
            UnlockableItem shower = __instance.unlockablesList.unlockables.Single(x => x.unlockableName.Equals("Shower", StringComparison.OrdinalIgnoreCase));

            if (shower.hasBeenUnlockedByPlayer || shower.alreadyUnlocked)
            {
                return;
            }

            shower.hasBeenUnlockedByPlayer = true;
            // The shower is stored rather than placed, so no position has to be chosen here.
            shower.inStorage = true;

            Plugin.Log.LogInfo("Shower unlocked automatically");
        }
    }

    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ResetShip))]
    internal static class ShowerResetPatch
    {
        private static void Postfix(StartOfRound __instance) => ShowerUnlockPatch.Postfix(__instance);
    }
}
