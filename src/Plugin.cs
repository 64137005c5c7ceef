/*
 * Entry point of the BepInEx plugin. Awake stores the instance and logger, then applies every
 * Harmony patch in this assembly; OnDestroy unbinds EnemyEvents, restores all level changes and
 * removes only this plugin's patches.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace SolraTia;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class Plugin : BaseUnityPlugin
{
    internal const string PluginGuid = "example.moonoverhaul", PluginName = "SolraTia", PluginVersion = "1.0.1";

    internal static Plugin Instance { get; private set; }
    internal static ManualLogSource Log { get; private set; }

    private Harmony _harmony;

    void Awake()
    {
        Instance = this; Log = Logger;
        _harmony = new Harmony(PluginGuid);
        _harmony.PatchAll(typeof(Plugin).Assembly);
        Logger.LogInfo($"{PluginName} {PluginVersion} loaded. Install on every player.");
    }

    void OnDestroy()
    {
        EnemyEvents.Unbind();
        Levels.RestoreAll();
        _harmony?.UnpatchAll(_harmony.Id);
    }
}
