/*
 * Holds per-landing state and does the host's spawning. Land runs a frame after landing: it caches
 * AI nodes and a seeded random, applies the atmosphere on every peer, and on the host does the
 * one-time moon work. That work is a guaranteed sapsucker, 40 mines and 8 spike traps on
 * Experimentation, 2 to 5 bee spawns on Titan, and a ghost on Embrion. Clock spawns the Embrion
 * jester at ten PM. Reset increments a generation counter that coroutines compare against, so work
 * started for an earlier landing stops; Cleanup despawns tracked mines before resetting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace SolraTia;

internal static class Landings
{
    /// <summary>
    /// The steps below check keys with Pending and mark them with Done; Reset resets this object.
    /// </summary>
    internal static readonly LandingEvents s_events = new();
    private static System.Random? s_random;
    private static readonly List<NetworkObject> s_mines = new();
    private static GameObject[] s_outside = Array.Empty<GameObject>();
    private static GameObject[] s_inside = Array.Empty<GameObject>();
    /// <summary>
    /// Coroutines snapshot this counter and quit when Reset has changed it.
    /// </summary>
    private static int s_generation;
    internal static int Generation => s_generation;

    internal static void Reset()
    {
        s_generation++;
        s_events.Reset(); s_mines.Clear();
        s_outside = Array.Empty<GameObject>();
        s_inside = Array.Empty<GameObject>();
        Atmosphere.Clear();
        ShowerGhosts.Reset();
    }

    internal static void CacheNodes()
    {
        s_outside = GameObject.FindGameObjectsWithTag("OutsideAINode");
        s_inside = GameObject.FindGameObjectsWithTag("AINode");
        // Seeding from the map seed gives the same spawn choices for the same map seed.
        s_random = new System.Random(StartOfRound.Instance.randomMapSeed ^ 185392);
    }

    internal static bool Position(bool outdoors, out Vector3 result)
    {
        GameObject[] nodes = outdoors ? s_outside : s_inside;
        // There are up to 160 attempts; an empty node array fails at once.
        for (int attempt = 0; attempt < 160 && nodes.Length != 0; attempt++)
        {
            GameObject node = nodes[s_random.Next(nodes.Length)];
            if (node == null) continue;
            // The offset is uniform in [-6, 6) on x and z; NextDouble 0.25 gives 0.25 * 12 - 6 =
            // -3.
            Vector3 candidate = node.transform.position + new Vector3((float)s_random.NextDouble() * 12f - 6f, 0f, (float)s_random.NextDouble() * 12f - 6f);
            if (!NavMesh.SamplePosition(candidate, out NavMeshHit hit, 6f, NavMesh.AllAreas)) continue;
            // Outdoor points within 8 m of the ship bounds are rejected; comparing squared
            // distance against 64 avoids a square root.
            if (outdoors && (StartOfRound.Instance.shipBounds.ClosestPoint(hit.position) - hit.position).sqrMagnitude < 8f * 8f) continue;
            // Casting 5 m down from 2 m above the navmesh point snaps to the real collider
            // surface; with no hit, the loop tries another node.
            if (Physics.Raycast(hit.position + Vector3.up * 2f, Vector3.down, out RaycastHit ground, 5f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            {
                result = ground.point;
                return true;
            }
        }
        result = default;
        return false;
    }

    internal static EnemyAI Spawn<T>(bool outdoors) where T : EnemyAI
    {
        if (!Position(outdoors, out Vector3 position))
            throw new InvalidOperationException("No valid " + (outdoors ? "outdoor" : "indoor") + " spawn point for " + typeof(T).Name);
        // A random yaw from 0 to 359 degrees is used.
        NetworkObjectReference reference = RoundManager.Instance.SpawnEnemyGameObject(position, s_random.Next(360), -1, Content.Enemy<T>());
        if (!reference.TryGet(out NetworkObject spawned)) throw new InvalidOperationException("Spawn failed for " + typeof(T).Name);
        return spawned.GetComponent<EnemyAI>();
    }

    internal static IEnumerator Land()
    {
        int thisGeneration = s_generation;
        // Waiting one frame lets landing settle; a Reset during that frame, or levels not being
        // ready, aborts the coroutine.
        yield return null;
        if (thisGeneration != s_generation || !Levels.s_ready) yield break;

        CacheNodes();
        Atmosphere.Apply();
        // Every peer caches nodes and applies fog, but only the host continues, and only while
        // "landing" is still pending.
        if (!RoundManager.Instance.IsServer || !s_events.Pending("landing")) yield break;
        s_events.Done("landing");

        string moon = Content.Moon;
        // The spawn is skipped if a living GiantKiwiAI already exists.
        if (HasGuaranteedSapsucker(moon) && !RoundManager.Instance.SpawnedEnemies.Any(x => x is GiantKiwiAI && !x.isEnemyDead))
        {
            Spawn<GiantKiwiAI>(true);
            Plugin.Log.LogInfo("Spawned guaranteed sapsucker on " + moon + ".");
        }

        if (moon == "Experimentation")
        {
            if (Content.s_mine == null) throw new InvalidOperationException("Couldn't find landmine prefab!!");
            for (int i = 0; i < 40; i++)
            {
                if (!Position(true, out Vector3 position)) throw new InvalidOperationException($"Only placed {i}/40 outdoor mines: no valid ground.");
                GameObject mine = UnityEngine.Object.Instantiate(Content.s_mine, position, Quaternion.Euler(0f, s_random.Next(360), 0f));
                NetworkObject net = mine.GetComponentInChildren<NetworkObject>();
                if (net == null) throw new InvalidOperationException("Landmine prefab has no NetworkObject!!");
                net.Spawn(true);
                // Mines are tracked so Cleanup can despawn them when the ship leaves.
                s_mines.Add(net);
                // Yielding after every fifth mine (i = 4, 9, ...) spreads the 40 spawns over 8
                // frames, and the generation is checked after each pause.
                if (i % 5 == 4) {
                    yield return null;
                    if (thisGeneration != s_generation) yield break;
                }
            }
            Plugin.Log.LogInfo("Spawned experimentation mines");
            ExtraSpikes();
        }

        if (moon == "Titan")
        {
            // The upper bound is exclusive, so 2 to 5 bees.
            int wanted = s_random.Next(2, 6);
            for (int i = 0; i < wanted; i++) { Spawn<RedLocustBees>(true); yield return null; if (thisGeneration != s_generation) yield break; }
            Plugin.Log.LogInfo($"Trying to spawn {wanted} bees on titan");
        }

        if (moon == "Embrion")
        {
            if (!RoundManager.Instance.SpawnedEnemies.Any(x => x is DressGirlAI && !x.isEnemyDead)) Spawn<DressGirlAI>(false);
            // The ghost step is marked done even when an existing ghost made the spawn
            // unnecessary.
            s_events.Done("ghost");
        }
    }

    private static bool HasGuaranteedSapsucker(string moon)
        => moon == "Titan" || moon == "Artifice" || moon == "Experimentation" || moon == "Offense";

    private static void ExtraSpikes()
    {
        if (Content.s_spikeHazard == null) throw new InvalidOperationException("Couldnt find spike traps!!");
        RoundManager manager = RoundManager.Instance;
        SelectableLevel level = manager.currentLevel;
        IndoorMapHazard[] originalHazards = level.indoorMapHazards;
        SpawnableMapObject[] originalObjects = level.spawnableMapObjects;
        int originalBoost = manager.increasedMapHazardSpawnRateIndex;
        // The level's hazard lists and the boost index are swapped for one call, and finally
        // restores them even if SpawnMapObjects throws.
        try {
            // A constant curve of 8 over 0 to 1 makes the spawn count evaluate to 8 wherever it is
            // sampled.
            level.indoorMapHazards = new[] { new IndoorMapHazard { hazardType = Content.s_spikeHazard, numberToSpawn = AnimationCurve.Constant(0f, 1f, 8f) } };
            level.spawnableMapObjects = Array.Empty<SpawnableMapObject>();
            manager.increasedMapHazardSpawnRateIndex = -1;
            manager.SpawnMapObjects();
        }
        finally {
            level.indoorMapHazards = originalHazards;
            level.spawnableMapObjects = originalObjects;
            manager.increasedMapHazardSpawnRateIndex = originalBoost;
        }
        Plugin.Log.LogInfo("Requested 8 indoor spike traps using vanilla placement.");
    }

    internal static void Clock()
    {
        // Spawning goes ahead only on the host on Embrion, while landed and not leaving, and only
        // while "jester" is still pending.
        if (!Levels.s_ready || Content.Moon != "Embrion" || !StartOfRound.Instance.shipHasLanded || StartOfRound.Instance.shipIsLeaving || !RoundManager.Instance.IsServer || !s_events.Pending("jester")) return;
        if (!Rules.IsTenPm(TimeOfDay.Instance.normalizedTimeOfDay, TimeOfDay.Instance.numberOfHours)) return;
        Spawn<JesterAI>(true);
        s_events.Done("jester");
        Plugin.Log.LogInfo("22:00: Jester has landed...");
    }

    internal static void Cleanup()
    {
        // Only the host despawns mines, and it skips destroyed or unspawned ones.
        if (RoundManager.Instance != null && RoundManager.Instance.IsServer) foreach (NetworkObject item in s_mines) if (item != null && item.IsSpawned) item.Despawn(true);
        Reset();
    }
}
