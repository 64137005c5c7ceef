// Stand-in for the game: its managers, levels, items, players, shower and build mode, with only
// the members the plug-in uses and plain bodies that do the game's part of each job. Written from
// the plug-in's calls, not from the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

public sealed class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public int minValue, maxValue;
}

public sealed class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new();
}

public sealed class UnlockableItem
{
    public string unlockableName;
    public bool alreadyUnlocked, hasBeenUnlockedByPlayer, inStorage;
}

public sealed class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new();
}

public sealed class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
    public SpawnableEnemyWithRarity(EnemyType enemyType, int rarity) { this.enemyType = enemyType; this.rarity = rarity; }
}

public sealed class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
    public SpawnableItemWithRarity(Item spawnableItem, int rarity) { this.spawnableItem = spawnableItem; this.rarity = rarity; }
}

public sealed class SpawnableMapObject
{
    public GameObject prefabToSpawn;
    public AnimationCurve numberToSpawn;
}

public sealed class IndoorMapHazardType : ScriptableObject
{
    public GameObject prefabToSpawn;
}

public sealed class IndoorMapHazard
{
    public IndoorMapHazardType hazardType;
    public AnimationCurve numberToSpawn;
}

public sealed class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public List<SpawnableEnemyWithRarity> Enemies = new(), OutsideEnemies = new();
    public List<SpawnableItemWithRarity> spawnableScrap = new();
    public int minScrap, maxScrap, maxEnemyPowerCount, maxInsideDiversityPowerCount;
    public float factorySizeMultiplier = 1;
    public AnimationCurve enemySpawnChanceThroughoutDay;
    public SpawnableMapObject[] spawnableMapObjects = [];
    public IndoorMapHazard[] indoorMapHazards = [];
}

public sealed class Landmine : MonoBehaviour { }
public sealed class Turret : MonoBehaviour { }
public sealed class SpikeRoofTrap : MonoBehaviour { }

public sealed class EnemyVent : MonoBehaviour
{
    public EnemyType enemyType;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public PlayerControllerB playerHeldBy;

    public void SetScrapValue(int setValueTo) => scrapValue = setValueTo;
    public virtual void Update() { }
}

public sealed class StunGrenadeItem : GrabbableObject
{
    public float chanceToExplode = 100f;
    public bool explodeOnThrow;
    private System.Random _random;

    // The server rolls 0..100 on each throw; below the chance, the grenade goes off.
    public void SetExplodeOnThrowServerRpc()
    {
        _random ??= new System.Random(StartOfRound.Instance.randomMapSeed + (int)NetworkObjectId);
        explodeOnThrow = _random.Next(0, 100) < chanceToExplode;
    }
}

public sealed class ShotgunItem : GrabbableObject
{
    public float misfireTimer = 30f;
    public bool safetyOn;
    public bool hasMisfired;

    // With the safety off, the misfire timer runs down; at zero the gun fires on its own.
    public override void Update()
    {
        base.Update();
        if (safetyOn || hasMisfired) return;
        misfireTimer -= Time.deltaTime;
        if (misfireTimer <= 0f) hasMisfired = true;
    }
}

public sealed class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance { get; private set; }
    public float normalizedTimeOfDay;
    public float numberOfHours = 18, lengthOfHours = 50;
    public float meteorShowerAtTime = -1f;

    void Awake() => Instance = this;

    // The day runs only while the ship is down.
    void Update()
    {
        if (StartOfRound.Instance.shipHasLanded && !StartOfRound.Instance.shipIsLeaving)
            normalizedTimeOfDay = Math.Min(1f, normalizedTimeOfDay + Time.deltaTime / (lengthOfHours * numberOfHours));
    }

    // A meteor shower comes on 7 of 1000 days, at a random time between 5% and 80% of the day.
    public void DecideRandomDayEvents()
    {
        var random = new System.Random(StartOfRound.Instance.randomMapSeed + 28);
        meteorShowerAtTime = -1f;
        if (random.Next(0, 1000) < 7) meteorShowerAtTime = random.Next(5, 80) / 100f;
    }
}

public sealed class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;

    void Awake() => Instance = this;
}

public sealed class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB[] allPlayerScripts = [];
    public SelectableLevel[] levels = [];
    public AllItemsList allItemsList;
    public UnlockablesList unlockablesList;
    public int randomMapSeed;
    public Bounds shipBounds;
    public int collidersAndRoomMaskAndDefault = -1;
    public bool shipHasLanded, shipIsLeaving;

    void Awake() => Instance = this;

    void Start() => LoadUnlockables();

    // The stand-in keeps no save file, so there is nothing to load: unlocks stay as they are.
    public void LoadUnlockables() { }

    // A reset after a missed quota takes back everything bought.
    public void ResetShip()
    {
        foreach (UnlockableItem item in unlockablesList.unlockables)
            if (!item.alreadyUnlocked) item.hasBeenUnlockedByPlayer = item.inStorage = false;
    }

    public void OnShipLandedMiscEvents() => shipHasLanded = true;

    public void ShipHasLeft() => shipHasLanded = shipIsLeaving = false;

    void OnDestroy() { }
}

public sealed class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public SelectableLevel currentLevel;
    public List<EnemyAI> SpawnedEnemies = new();
    public List<SpawnableEnemyWithRarity> WeedEnemies = new();
    public int increasedMapHazardSpawnRateIndex = -1;

    void Awake() => Instance = this;

    void Update() { }

    // The interior and its AI nodes are fixed in the stand-in's scene, so a new floor needs no
    // building.
    public void GenerateNewFloor() { }

    private static T Pick<T>(System.Random random, List<T> pool, Func<T, int> weight)
    {
        int roll = random.Next(pool.Sum(weight));
        foreach (T entry in pool)
            if ((roll -= weight(entry)) < 0) return entry;
        return pool[roll];
    }

    // Picks by weight among the level's indoor enemies that are still under their cap.
    public void AssignRandomEnemyToVent(EnemyVent vent)
        => vent.enemyType = Pick(new System.Random(StartOfRound.Instance.randomMapSeed + SpawnedEnemies.Count),
            currentLevel.Enemies.Where(x => SpawnedEnemies.Count(e => e.enemyType == x.enemyType) < x.enemyType.MaxCount).ToList(), x => x.rarity).enemyType;

    public void SpawnEnemyFromVent(EnemyVent vent)
    {
        SpawnEnemyGameObject(vent.transform.position, 0f, -1, vent.enemyType);
        vent.enemyType = null;
    }

    // Picks a weed by weight and grows it on an outside node.
    public bool SpawnRandomWeedEnemy()
    {
        var random = new System.Random(StartOfRound.Instance.randomMapSeed + 77 + SpawnedEnemies.Count);
        EnemyType weed = Pick(random, WeedEnemies, x => x.rarity).enemyType;
        GameObject[] nodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
        SpawnEnemyGameObject(nodes[random.Next(nodes.Length)].transform.position, 0f, -1, weed);
        return true;
    }

    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        GameObject spawned = Object.Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        NetworkObject net = spawned.GetComponent<NetworkObject>();
        net.Spawn(true);
        EnemyAI enemy = spawned.GetComponent<EnemyAI>();
        enemy.enemyType = enemyType;
        SpawnedEnemies.Add(enemy);
        return net;
    }

    // Draws the floor's scrap by weight, places it on inside nodes, then syncs the values.
    public void SpawnScrapInLevel()
    {
        var random = new System.Random(StartOfRound.Instance.randomMapSeed);
        int count = random.Next(currentLevel.minScrap, currentLevel.maxScrap);
        var selected = new List<Item>();
        for (int i = 0; i < count; i++)
            selected.Add(Pick(random, currentLevel.spawnableScrap, x => x.rarity).spawnableItem);

        GameObject[] nodes = GameObject.FindGameObjectsWithTag("AINode");
        var spawned = new NetworkObjectReference[selected.Count];
        var values = new int[selected.Count];
        for (int i = 0; i < selected.Count; i++)
        {
            GameObject scrap = Object.Instantiate(selected[i].spawnPrefab, nodes[random.Next(nodes.Length)].transform.position, Quaternion.identity);
            scrap.GetComponent<GrabbableObject>().itemProperties = selected[i];
            NetworkObject net = scrap.GetComponent<NetworkObject>();
            net.Spawn();
            spawned[i] = net;
            values[i] = random.Next(selected[i].minValue, selected[i].maxValue);
        }
        StartCoroutine(waitForScrapToSpawnToSync(spawned, values));
    }

    private IEnumerator waitForScrapToSpawnToSync(NetworkObjectReference[] spawnedScrap, int[] scrapValues)
    {
        yield return new WaitForSeconds(0.1f);
        for (int i = 0; i < spawnedScrap.Length; i++)
            if (spawnedScrap[i].TryGet(out NetworkObject obj)) obj.GetComponent<GrabbableObject>().SetScrapValue(scrapValues[i]);
    }

    // Places each map object and indoor hazard as often as its curve gives for a random point of
    // the curve, on inside nodes; the hazard at the boosted index comes twice as often.
    public void SpawnMapObjects()
    {
        var random = new System.Random(StartOfRound.Instance.randomMapSeed + 587);
        GameObject[] nodes = GameObject.FindGameObjectsWithTag("AINode");
        void Place(GameObject prefab, AnimationCurve curve, int times)
        {
            int count = (int)curve.Evaluate((float)random.NextDouble()) * times;
            for (int i = 0; i < count; i++)
                Object.Instantiate(prefab, nodes[random.Next(nodes.Length)].transform.position, Quaternion.Euler(0f, random.Next(360), 0f)).GetComponent<NetworkObject>().Spawn(true);
        }
        foreach (SpawnableMapObject spawnable in currentLevel.spawnableMapObjects) Place(spawnable.prefabToSpawn, spawnable.numberToSpawn, 1);
        for (int i = 0; i < currentLevel.indoorMapHazards.Length; i++)
            Place(currentLevel.indoorMapHazards[i].hazardType.prefabToSpawn, currentLevel.indoorMapHazards[i].numberToSpawn, i == increasedMapHazardSpawnRateIndex ? 2 : 1);
    }
}

public sealed class ShowerTrigger : MonoBehaviour
{
    private bool showerOn;
    public Collider showerCollider;

    public void ToggleShower() => showerOn = !showerOn;

    // Steam and sound would follow showerOn here; the stand-in has neither.
    public void Update() { }
}

public sealed class ShipBuildModeManager : MonoBehaviour
{
    public Material ghostObjectRed, ghostObjectGreen, ghostObjectMaterial;
    public bool placementBlocked;
    public Vector3 ghostPosition;
    public readonly List<Vector3> placedAt = new();
    private bool CanConfirmPosition;

    // A blocked spot can't be confirmed, and the ghost shows red there.
    public void Update()
    {
        CanConfirmPosition = !placementBlocked;
        ghostObjectMaterial = CanConfirmPosition ? ghostObjectGreen : ghostObjectRed;
    }

    public void ConfirmBuildMode_performed()
    {
        if (CanConfirmPosition) placedAt.Add(ghostPosition);
    }
}

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling }

namespace GameNetcodeStuff
{
    public sealed class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId, actualClientId;
        public bool isPlayerControlled, isPlayerDead, isInsideFactory;
        public int health = 100;
        public CauseOfDeath causeOfDeath;
        public Camera gameplayCamera;
        public GrabbableObject currentlyHeldObjectServer;

        // Only the owner's machine applies damage to its player; at zero health the player dies.
        public void DamagePlayer(int damageNumber, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown)
        {
            if (!IsOwner || isPlayerDead) return;
            health = Math.Max(0, health - damageNumber);
            if (health == 0) KillPlayer(Vector3.zero, true, causeOfDeath);
        }

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown)
        {
            isPlayerDead = true;
            health = 0;
            this.causeOfDeath = causeOfDeath;
        }

        public void DiscardHeldObject(bool placeObject = false)
        {
            if (currentlyHeldObjectServer != null) currentlyHeldObjectServer.playerHeldBy = null;
            currentlyHeldObjectServer = null;
        }
    }
}
