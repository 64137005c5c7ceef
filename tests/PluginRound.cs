/*
 * Shared base for the plug-in tests. Each test instance builds a new scene, attaches Plugin to a
 * loader object and steps the engine once. Its helpers then pick a moon, generate the floor,
 * simulate a landing, advance time in fixed steps and spawn enemies through the round manager.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using StandIn;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// Harmony and the game's singletons are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolraTia.Tests;

/// <summary>
/// A fresh scene with the plug-in loaded as the loader does; disposing destroys the plug-in,
/// which unpatches the game.
/// </summary>
public abstract class PluginRound : IDisposable
{
    protected readonly GameObject _loader;

    protected PluginRound(bool host = true)
    {
        Scene.Build(host);
        _loader = new GameObject("BepInEx_Manager");
        _loader.AddComponent<Plugin>();
        // This step lets the component's start-up run before any test touches the game.
        Engine.Step();
    }

    public void Dispose() => Object.Destroy(_loader);

    protected static RoundManager Manager => RoundManager.Instance;
    protected static PlayerControllerB Player(int index) => StartOfRound.Instance.allPlayerScripts[index];

    protected static SelectableLevel Floor(string moon)
    {
        // Planet names carry a leading number and a space, such as "41 Experimentation", so
        // matching on the space-prefixed suffix avoids a moon whose name merely ends in the same
        // letters.
        SelectableLevel level = StartOfRound.Instance.levels.Single(l => l.PlanetName.EndsWith(" " + moon));
        Manager.currentLevel = level;
        Manager.GenerateNewFloor();
        return level;
    }

    protected static void Land(string moon)
    {
        Floor(moon);
        StartOfRound.Instance.OnShipLandedMiscEvents();
        Steps(20);
    }

    protected static void Steps(int count, float deltaTime = 0.02f)
    {
        for (int i = 0; i < count; i++) Engine.Step(deltaTime);
    }

    protected static T Spawn<T>(Vector3 position) where T : EnemyAI
    {
        Manager.SpawnEnemyGameObject(position, 0f, -1, Scene.EnemyTypes[typeof(T)]).TryGet(out NetworkObject spawned);
        return spawned.GetComponent<T>();
    }

}
