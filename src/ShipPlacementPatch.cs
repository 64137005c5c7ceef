/*
 * Lets ship build mode confirm any placement. Before each Update the red ghost object is replaced
 * by the green one, so the blocked look never shows. After Update, and again before the confirm
 * action runs, CanConfirmPosition is forced to true.
 */
using HarmonyLib;

namespace SolraTia
{
    [HarmonyPatch(typeof(ShipBuildModeManager), "Update")]
    internal static class ShipPlacementPatch
    {
        private static void Prefix(ShipBuildModeManager __instance) => __instance.ghostObjectRed = __instance.ghostObjectGreen;

        private static void Postfix(ref bool ___CanConfirmPosition) => ___CanConfirmPosition = true;
    }

    [HarmonyPatch(typeof(ShipBuildModeManager), nameof(ShipBuildModeManager.ConfirmBuildMode_performed))]
    internal static class ShipPlacementConfirmPatch
    {
        private static void Prefix(ref bool ___CanConfirmPosition) => ___CanConfirmPosition = true;
    }
}
