/*
 * Moves a DressGirlAI haunting from a player standing in a running shower to another living
 * player. It runs on the server only, once the level is ready and the ship has landed. Each shower
 * has a ShowerVisit in s_visits, which is told when a player leaves and when a transfer is spent,
 * and which gates further transfers. For each ghost haunting that player, Rules.OtherPlayer picks
 * a target and a NavMesh point 6 to 40 units from the target is found. ChangeTarget then rebinds
 * the ghost, a Ghost event is sent and ownership moves to the target's client. Reset drops all
 * visits and the random, which is reseeded on the next Update.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace SolraTia
{
    internal static class ShowerGhosts
    {
        /// <summary>
        /// Distances are compared squared, so the bounds are 36 and 1600.
        /// </summary>
        private const float MinDistance = 6f;

        private const float MaxDistance = 40f;

        private static readonly Dictionary<ShowerTrigger, ShowerVisit> s_visits = [];

        /// <summary>
        /// Reflection handles are resolved once and invoked by ChangeTarget and Attack.
        /// </summary>
        private static readonly MethodInfo s_stop = AccessTools.Method(typeof(DressGirlAI), nameof(DressGirlAI.StopChasing));

        private static readonly MethodInfo s_stare = AccessTools.Method(typeof(DressGirlAI), nameof(DressGirlAI.SetHauntStarePosition));

        private static readonly MethodInfo s_chase = AccessTools.Method(typeof(DressGirlAI), nameof(DressGirlAI.BeginChasing));

        private static readonly FieldInfo s_disappear = AccessTools.Field(typeof(DressGirlAI), nameof(DressGirlAI.disappearOnDelayCoroutine));

        private static readonly FieldInfo s_switching = AccessTools.Field(typeof(DressGirlAI), nameof(DressGirlAI.switchHauntedPlayerCoroutine));

        /// <summary>
        /// Seeded from randomMapSeed, so target picks follow the map seed until Reset clears it.
        /// </summary>
        private static System.Random s_random;

        internal static void Reset()
        {
            s_visits.Clear();
            s_random = null;
        }

        internal static void Update(ShowerTrigger shower, bool running)
        {
            if (!Levels.s_ready || RoundManager.Instance == null || !RoundManager.Instance.IsServer || !StartOfRound.Instance.shipHasLanded)
            {
                return;
            }

            // A shower gets its own record the first time it is seen. Records stay keyed to that
            // object until Reset.
            if (!s_visits.TryGetValue(shower, out ShowerVisit visit))
            {
                s_visits.Add(shower, visit = new ShowerVisit());
            }

            s_random ??= new System.Random(StartOfRound.Instance.randomMapSeed ^ 0x2C17);

            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            foreach (PlayerControllerB player in players)
            {
                var id = (int)player.playerClientId;
                // Every player not inside a running shower is reported as leaving, including on
                // every frame while the shower is off.
                if (!running || !player.isPlayerControlled || player.isPlayerDead || !shower.showerCollider.bounds.Contains(player.gameplayCamera.transform.position))
                {
                    visit.Leave(id);
                    continue;
                }

                if (!visit.Available(id))
                {
                    continue;
                }

                foreach (EnemyAI enemy in RoundManager.Instance.SpawnedEnemies)
                {
                    if (enemy is not DressGirlAI ghost || ghost.isEnemyDead || ghost.hauntingPlayer != player)
                    {
                        continue;
                    }

                    // The list includes the haunted player; the current id is passed alongside so
                    // Rules.OtherPlayer can choose someone else. A negative result leaves this
                    // ghost as it is.
                    var candidates = players.Where(p => p.isPlayerControlled && !p.isPlayerDead).Select(p => (int)p.playerClientId).ToArray();
                    int otherId = Rules.OtherPlayer(candidates, id, s_random);
                    if (otherId < 0)
                    {
                        continue;
                    }

                    // The chosen client id is used directly as an index into allPlayerScripts.
                    PlayerControllerB target = players[otherId];
                    // Inside and outside node sets are kept separate, so the ghost appears on the
                    // same side as the target.
                    GameObject[] nodes = target.isInsideFactory ? GameObject.FindGameObjectsWithTag("AINode") : GameObject.FindGameObjectsWithTag("OutsideAINode");
                    var closest = float.PositiveInfinity;
                    var position = default(Vector3);

                    foreach (GameObject node in nodes)
                    {
                        float distance = (node.transform.position - target.transform.position).sqrMagnitude;
                        // Keeps the nearest node that is at least 6 and at most 40 units away. A
                        // node 5 units away (25 < 36) is skipped; one 10 units away (100) is kept
                        // if it beats the current best.
                        if (distance < MinDistance * MinDistance || distance >= closest || distance > MaxDistance * MaxDistance)
                        {
                            continue;
                        }

                        // Only nodes within 2 units of the NavMesh count, and the sampled NavMesh
                        // point, not the node, becomes the spawn position.
                        if (!NavMesh.SamplePosition(node.transform.position, out NavMeshHit hit, 2f, NavMesh.AllAreas))
                        {
                            continue;
                        }

                        closest = distance;
                        position = hit.position;
                    }

                    // No node found means the ghost would have nowhere to appear, so it stays and
                    // the visit is left unspent for a later frame.
                    if (float.IsPositiveInfinity(closest))
                    {
                        continue;
                    }

                    // The target is switched before the Ghost event and ownership change so both
                    // refer to the new haunted player.
                    ChangeTarget(ghost, target);
                    EnemyEvents.Send(EnemyEvents.Ghost, ghost, otherId, position, Vector3.zero);
                    ghost.ChangeOwnershipOfEnemy(target.actualClientId);
                    // The visit is marked used only after a transfer actually happens.
                    visit.Used(id);
                    Plugin.Log.LogInfo($"Transferred ghost girl from player {id} to {otherId}");
                }
            }
        }

        /// <summary>
        /// Stops any pending disappear and switch coroutines and nulls their fields so neither runs
        /// after the switch. It ends the chase through StopChasing and silences the heartbeat and
        /// creature audio. It then rebinds hauntingPlayer and clears the stare flags.
        /// hauntingLocalPlayer is true only where the new target is the local player, and
        /// switchedHauntingPlayer is cleared by name through reflection.
        /// </summary>
        internal static void ChangeTarget(DressGirlAI ghost, PlayerControllerB player)
        {
            var disappear = (Coroutine)s_disappear.GetValue(ghost);
            if (disappear != null)
            {
                ghost.StopCoroutine(disappear);
                s_disappear.SetValue(ghost, null);
            }

            var switching = (Coroutine)s_switching.GetValue(ghost);
            if (switching != null)
            {
                ghost.StopCoroutine(switching);
                s_switching.SetValue(ghost, null);
            }

            s_stop.Invoke(ghost, null);
            ghost.heartbeatMusic.volume = 0f;
            ghost.creatureSFX.Stop();

            ghost.hauntingPlayer = player;
            ghost.hauntingLocalPlayer = GameNetworkManager.Instance.localPlayerController == player;
            ghost.staringInHaunt = false;
            ghost.disappearingFromStare = false;
            AccessTools.Field(typeof(DressGirlAI), "switchedHauntingPlayer")
                       .SetValue(ghost, false);
        }

        /// <summary>
        /// Puts the ghost outside unless its haunted player is inside the factory, sets the stare
        /// position with 0 as the second argument, then starts the chase.
        /// </summary>
        internal static void Attack(DressGirlAI ghost, Vector3 position)
        {
            ghost.SetEnemyOutside(!ghost.hauntingPlayer.isInsideFactory);
            s_stare.Invoke(ghost, [position, 0f]);
            s_chase.Invoke(ghost, null);
        }
    }
}
