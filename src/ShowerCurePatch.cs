/*
 * Runs after every ShowerTrigger.Update. It first passes the shower to ShowerGhosts.Update. Then,
 * if the shower is on and the local player's camera is inside the shower collider, it cures that
 * player in each living CadaverGrowthAI whose infection record is active. Each cure runs both
 * locally and through CurePlayerRpc.
 */
using GameNetcodeStuff;
using HarmonyLib;

namespace SolraTia
{
    [HarmonyPatch(typeof(ShowerTrigger), nameof(ShowerTrigger.Update))]
    internal static class ShowerCurePatch
    {
        private static void Postfix(ShowerTrigger __instance, bool ___showerOn)
        {
            // This call comes before the early returns, so ghost tracking also sees frames when
            // the shower is off.
            ShowerGhosts.Update(__instance, ___showerOn);

            if (!___showerOn || RoundManager.Instance == null)
            {
                return;
            }

            PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
            if (player == null || player.isPlayerDead || !__instance.showerCollider.bounds.Contains(player.gameplayCamera.transform.position))
            {
                return;
            }

            // The client id indexes playerInfections, and ids at or past its length are skipped.
            var playerId = (int)player.playerClientId;

            foreach (EnemyAI enemy in RoundManager.Instance.SpawnedEnemies)
            {
                if (enemy is not CadaverGrowthAI growth || growth.isEnemyDead || growth.playerInfections == null || playerId >= growth.playerInfections.Length)
                {
                    continue;
                }

                PlayerInfection infection = growth.playerInfections[playerId];
                // Because && binds tighter than ||, the cure runs when the player is infected,
                // infectionMeter is above zero or burstMeter is above zero. A null record is
                // skipped.
                if (infection == null || (!infection.infected && !(infection.infectionMeter > 0f)) && !(infection.burstMeter > 0f))
                {
                    continue;
                }

                growth.CurePlayer(playerId);
                growth.CurePlayerRpc(playerId);
            }
        }
    }
}
