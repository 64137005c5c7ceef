// Stand-in for the game's loaded scene and content: managers, four player slots, the eleven moons
// the plug-in names with what they spawn, an EnemyType for each enemy class, the items, the
// unlockables, the shower, AI nodes outside (on the ground) and inside (at y = -100), vents and a
// global volume. A network of a server (client 0) and one connected client (1).
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

namespace StandIn;

public static class Scene
{
    public static readonly string[] Moons =
        ["41 Experimentation", "220 Assurance", "56 Vow", "21 Offense", "61 March", "20 Adamance", "85 Rend", "7 Dine", "8 Titan", "68 Artifice", "5 Embrion"];

    private static readonly Type[] s_outsideEnemies = [typeof(BaboonBirdAI), typeof(ButlerBeesEnemyAI), typeof(RedLocustBees), typeof(GiantKiwiAI), typeof(PumaAI), typeof(FlowerSnakeEnemy)];
    private static readonly Type[] s_insideEnemies =
    [
        typeof(FlowermanAI), typeof(SandSpiderAI), typeof(HoarderBugAI), typeof(SpringManAI), typeof(BlobAI), typeof(CentipedeAI), typeof(NutcrackerEnemyAI),
        typeof(JesterAI), typeof(ButlerEnemyAI), typeof(MaskedPlayerEnemy), typeof(CaveDwellerAI), typeof(StingrayAI), typeof(PufferAI), typeof(ClaySurgeonAI),
        typeof(CrawlerAI), typeof(CadaverGrowthAI), typeof(CadaverBloomAI), typeof(DressGirlAI)
    ];

    public static Dictionary<Type, EnemyType> EnemyTypes { get; } = new();
    public static NetworkManager Server { get; private set; }
    public static NetworkManager Client { get; private set; }

    private static GameObject Prefab(string name, params Type[] components)
    {
        var prefab = new GameObject(name, true);
        prefab.AddComponent<NetworkObject>();
        foreach (Type type in components) typeof(GameObject).GetMethod(nameof(GameObject.AddComponent)).MakeGenericMethod(type).Invoke(prefab, null);
        return prefab;
    }

    private static GameObject Placed(string name, Vector3 position, string tag = "Untagged")
    {
        var obj = new GameObject(name) { tag = tag };
        obj.transform.position = position;
        return obj;
    }

    private static Item Item(string name, int min, int max, Type type = null)
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.itemName = name; item.minValue = min; item.maxValue = max;
        item.spawnPrefab = Prefab(name, type ?? typeof(GrabbableObject));
        item.spawnPrefab.GetComponent<GrabbableObject>().itemProperties = item;
        return item;
    }

    private static AnimationCurve Curve(float start, float end) => new(new Keyframe(0, start, 0, end - start), new Keyframe(1, end, end - start, 0));

    public static void Build(bool host = true, int seed = 1234)
    {
        Engine.Reset();
        Server = new NetworkManager(NetworkManager.ServerClientId);
        Client = new NetworkManager(1);
        NetworkManager.Singleton = host ? Server : Client;

        EnemyTypes.Clear();
        foreach (Type type in s_outsideEnemies.Concat(s_insideEnemies))
        {
            var enemyType = ScriptableObject.CreateInstance<EnemyType>();
            enemyType.enemyName = type.Name;
            enemyType.enemyPrefab = Prefab(type.Name, type);
            enemyType.MaxCount = 3;
            enemyType.useNumberSpawnedFalloff = true;
            enemyType.isOutsideEnemy = s_outsideEnemies.Contains(type);
            EnemyTypes[type] = enemyType;
        }
        EnemyTypes[typeof(PufferAI)].enemyPrefab.GetComponent<PufferAI>().hitDamage = 20;
        EnemyTypes[typeof(HoarderBugAI)].enemyPrefab.GetComponent<HoarderBugAI>().hitDamage = 30;
        EnemyTypes[typeof(BaboonBirdAI)].enemyPrefab.GetComponent<BaboonBirdAI>().hitDamage = 10;

        Item sheet = Item("Metal sheet", 10, 40), egg = Item("Easter egg", 10, 30, typeof(StunGrenadeItem)), flashbang = Item("Homemade flashbang", 10, 20, typeof(StunGrenadeItem));
        Item axle = Item("Large axle", 30, 60), gold = Item("Gold bar", 100, 200), register = Item("Cash register", 80, 160), shotgun = Item("Shotgun", 60, 90, typeof(ShotgunItem));
        egg.spawnPrefab.GetComponent<StunGrenadeItem>().chanceToExplode = 16;
        var items = ScriptableObject.CreateInstance<AllItemsList>();
        items.itemsList = [sheet, egg, flashbang, axle, gold, register, shotgun];

        GameObject mine = Prefab("Landmine", typeof(Landmine)), turret = Prefab("TurretContainer", typeof(Turret)), spikes = Prefab("SpikeRoofTrapHazard", typeof(SpikeRoofTrap));
        var spikeHazard = ScriptableObject.CreateInstance<IndoorMapHazardType>();
        spikeHazard.prefabToSpawn = spikes;

        int[][] numbers = [[8, 12, 4, 2], [10, 15, 6, 3], [12, 16, 7, 3], [14, 18, 8, 4], [13, 17, 8, 4], [16, 20, 10, 5], [18, 24, 10, 5], [22, 26, 15, 6], [28, 32, 18, 8], [31, 37, 18, 8], [16, 22, 12, 5]];
        var levels = new SelectableLevel[Moons.Length];
        for (int i = 0; i < Moons.Length; i++)
        {
            var level = levels[i] = ScriptableObject.CreateInstance<SelectableLevel>();
            level.PlanetName = Moons[i];
            level.minScrap = numbers[i][0]; level.maxScrap = numbers[i][1];
            level.maxEnemyPowerCount = numbers[i][2]; level.maxInsideDiversityPowerCount = numbers[i][3];
            level.Enemies = s_insideEnemies.Take(14).Select((type, n) => new SpawnableEnemyWithRarity(EnemyTypes[type], 10 + (n * 7 + i * 3) % 45)).ToList();
            level.OutsideEnemies = s_outsideEnemies.Select((type, n) => new SpawnableEnemyWithRarity(EnemyTypes[type], 10 + (n * 11 + i * 5) % 40)).ToList();
            level.spawnableScrap = [new(axle, 40), new(sheet, 30), new(gold, 5), new(register, 10)];
            level.enemySpawnChanceThroughoutDay = Curve(0.5f, 4f);
            level.spawnableMapObjects = [new() { prefabToSpawn = mine, numberToSpawn = Curve(2, 6) }, new() { prefabToSpawn = turret, numberToSpawn = Curve(1, 3) }];
            level.indoorMapHazards = [new() { hazardType = spikeHazard, numberToSpawn = Curve(1, 4) }];
        }

        var unlockables = ScriptableObject.CreateInstance<UnlockablesList>();
        unlockables.unlockables = [new() { unlockableName = "Cupboard", alreadyUnlocked = true, hasBeenUnlockedByPlayer = true }, new() { unlockableName = "Shower" }, new() { unlockableName = "Television" }];

        var round = Placed("StartOfRound", Vector3.zero).AddComponent<StartOfRound>();
        round.levels = levels;
        round.allItemsList = items;
        round.unlockablesList = unlockables;
        round.randomMapSeed = seed;
        round.shipBounds = new Bounds(new Vector3(0, 2, 0), new Vector3(16, 6, 8));
        var manager = Placed("RoundManager", Vector3.zero).AddComponent<RoundManager>();
        manager.WeedEnemies = [new(EnemyTypes[typeof(PumaAI)], 60), new(EnemyTypes[typeof(HoarderBugAI)], 40)];
        Placed("TimeOfDay", Vector3.zero).AddComponent<TimeOfDay>();
        var build = Placed("ShipBuildModeManager", Vector3.zero).AddComponent<ShipBuildModeManager>();
        build.ghostObjectGreen = new Material { name = "GhostGreen" };
        build.ghostObjectRed = new Material { name = "GhostRed" };

        var players = new PlayerControllerB[4];
        for (int i = 0; i < players.Length; i++)
        {
            GameObject body = Placed("Player " + i, new Vector3(i * 2 - 3, 0, 0));
            body.AddComponent<NetworkObject>().OwnerClientId = (ulong)i;
            body.AddComponent<Collider>().bounds = new Bounds(body.transform.position + new Vector3(0, 1, 0), new Vector3(1, 2, 1));
            var player = players[i] = body.AddComponent<PlayerControllerB>();
            player.playerClientId = player.actualClientId = (ulong)i;
            player.isPlayerControlled = i < 2;
            player.gameplayCamera = Placed("Camera " + i, body.transform.position + new Vector3(0, 1.6f, 0)).AddComponent<Camera>();
        }
        round.allPlayerScripts = players;
        Placed("GameNetworkManager", Vector3.zero).AddComponent<GameNetworkManager>().localPlayerController = players[host ? 0 : 1];

        GameObject showerObject = Placed("Shower", new Vector3(5, 0, 2));
        var shower = showerObject.AddComponent<ShowerTrigger>();
        shower.showerCollider = showerObject.AddComponent<Collider>();
        shower.showerCollider.bounds = new Bounds(new Vector3(5, 1.5f, 2), new Vector3(1.5f, 3, 1.5f));

        for (int i = 0; i < 24; i++)
        {
            float angle = i * MathF.PI / 12, radius = 20 + i % 3 * 15;
            Placed("OutsideNode " + i, new Vector3(MathF.Cos(angle) * radius, 0, MathF.Sin(angle) * radius), "OutsideAINode");
        }
        for (int i = 0; i < 20; i++) Placed("Node " + i, new Vector3(i % 5 * 20 - 40, -100, i / 5 * 20 - 30), "AINode");
        for (int i = 0; i < 4; i++) Placed("Vent " + i, new Vector3(i * 20 - 30, -100, 40)).AddComponent<EnemyVent>();

        var volume = Placed("Sky and Fog Global Volume", Vector3.zero).AddComponent<Volume>();
        volume.gameObject.layer = 9;
        volume.isGlobal = true;
        volume.sharedProfile = ScriptableObject.CreateInstance<VolumeProfile>();
    }
}
