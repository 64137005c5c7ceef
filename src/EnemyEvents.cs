/*
 * Relays enemy actions decided by the host to clients over a named custom message, and also runs
 * each action on the host. Send writes the action, the enemy's network id, a player index, a
 * position and a rotation, sends them to every non-server client, and starts Apply locally.
 * Receive reads the same fields in the same order on clients. Apply waits for the enemy object to
 * appear, then either bursts a cadaver bloom or retargets a dress girl; on the haunted player's
 * machine it also waits for ownership and triggers the ghost's attack. Bind must run before Send.
 */
using System;
using System.Collections;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SolraTia;

internal static class EnemyEvents
{
    /// <summary>
    /// These codes are written as the first byte; Apply throws on any other value.
    /// </summary>
    internal const byte Bloom = 1, Ghost = 2;
    private const string Message = "valrevel.moonoverhaul.enemy.v3";
    private static NetworkManager? s_manager;

    internal static void Bind()
    {
        // Unbinding first keeps a rebind from registering the handler twice.
        Unbind();
        s_manager = NetworkManager.Singleton;
        s_manager.CustomMessagingManager.RegisterNamedMessageHandler(Message, Receive);
    }

    internal static void Unbind()
    {
        if (s_manager != null && s_manager.CustomMessagingManager != null) s_manager.CustomMessagingManager.UnregisterNamedMessageHandler(Message);
        s_manager = null;
    }

    internal static void Send(byte action, EnemyAI enemy, int player, Vector3 position, Vector3 rotation)
    {
        if (s_manager == null || !s_manager.IsServer) throw new InvalidOperationException("Enemy events must originate on the host.");
        ulong id = enemy.NetworkObjectId;
        // The payload is 1 + 8 + 4 + 12 + 12 = 37 bytes, which fits the 64-byte buffer.
        using (FastBufferWriter writer = new(64, Allocator.Temp))
        {
            writer.WriteValueSafe(action);
            writer.WriteValueSafe(id);
            writer.WriteValueSafe(player);
            writer.WriteValueSafe(position);
            writer.WriteValueSafe(rotation);
            foreach (ulong client in s_manager.ConnectedClientsIds)
                if (client != NetworkManager.ServerClientId) s_manager.CustomMessagingManager.SendNamedMessage(Message, client, writer, NetworkDelivery.ReliableSequenced);
        }
        Plugin.Instance.StartCoroutine(Apply(action, id, player, position, rotation));
    }

    private static void Receive(ulong sender, FastBufferReader reader)
    {
        // Only messages from the server are accepted, and the host ignores its own, because it
        // already ran Apply in Send.
        if (sender != NetworkManager.ServerClientId || s_manager.IsServer) return;
        // The read order must match the write order in Send.
        reader.ReadValueSafe(out byte action);
        reader.ReadValueSafe(out ulong id);
        reader.ReadValueSafe(out int playerIndex);
        reader.ReadValueSafe(out Vector3 position);
        reader.ReadValueSafe(out Vector3 rotation);
        Plugin.Instance.StartCoroutine(Apply(action, id, playerIndex, position, rotation));
    }

    private static IEnumerator Apply(byte action, ulong id, int playerIndex, Vector3 position, Vector3 rotation)
    {
        int generation = Landings.Generation;
        // One 8-second real-time deadline covers both the object lookup and the later ownership
        // wait.
        float deadline = Time.realtimeSinceStartup + 8f;
        NetworkObject? obj = null;
        // The loop ends when the object is found, when an Unbind or landing reset happens, or with
        // an exception at the deadline; it checks once per frame.
        while (s_manager != null && generation == Landings.Generation && !s_manager.SpawnManager.SpawnedObjects.TryGetValue(id, out obj))
        {
            if (Time.realtimeSinceStartup >= deadline) throw new InvalidOperationException($"Enemy event {action} could not resolve object {id}.");
            yield return null;
        }

        // After a reset or unbind, obj may be unresolved, so the event is abandoned.
        if (s_manager == null || generation != Landings.Generation) yield break;
        PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[playerIndex];
        if (action == Bloom)
        {
            CadaverBloomAI bloom = obj.GetComponent<CadaverBloomAI>();
            if (bloom == null) throw new InvalidOperationException("Bloom event resolved a different enemy type.");
            // This checks again because the bloom may have died or burst between send and arrival.
            if (!bloom.isEnemyDead && !bloom.hasBurst) bloom.BurstForth(player, targetFound: false, position, rotation);
        }
        else if (action == Ghost)
        {
            DressGirlAI ghost = obj.GetComponent<DressGirlAI>();
            if (ghost == null) throw new InvalidOperationException("Ghost event resolved a different enemy type.");
            ShowerGhosts.ChangeTarget(ghost, player);
            // Clients other than the haunted player stop after the retarget.
            if (GameNetworkManager.Instance.localPlayerController != player) yield break;
            // The wait gives up quietly if the ghost changes target, the player dies or loses
            // control, or a reset occurs.
            while (generation == Landings.Generation && ghost != null && !ghost.IsOwner
                && ghost.hauntingPlayer == player && !player.isPlayerDead && player.isPlayerControlled)
            {
                if (Time.realtimeSinceStartup >= deadline) throw new InvalidOperationException("Ghost ownership transfer timed out.");
                yield return null;
            }
            if (generation == Landings.Generation && ghost != null && ghost.hauntingPlayer == player
                && !ghost.isEnemyDead && !player.isPlayerDead && player.isPlayerControlled)
                ShowerGhosts.Attack(ghost, position);
        }
        else throw new InvalidOperationException("Unknown enemy event.");
    }
}
