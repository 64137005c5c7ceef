/*
 * Round-level tests for a host and a client. They generate floors on named moons and check the
 * plug-in's changes to enemy and scrap weights, weed pools, seeded scrap redraws, scrap values,
 * landing-time hazards and spawns, a late jester and fog. They also check that the baseline
 * returns when the round object or the plug-in is destroyed.
 */
using System;
using System.Linq;
using StandIn;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Xunit;
using Object = UnityEngine.Object;

namespace SolraTia.Tests;

public sealed class RoundJobTests : PluginRound
{
    /// <summary>
    /// Counts the live objects of a type, used as before-and-after baselines for mines and spike
    /// traps.
    /// </summary>
    private static int Count<T>() where T : Object => Object.FindObjectsOfType<T>().Length;

    [Fact]
    public void ExperimentationIsRebalancedFromItsBaselineOnEveryFloorAndRestoredAtTheEnd()
    {
        EnemyType snake = Scene.EnemyTypes[typeof(FlowerSnakeEnemy)];
        // Identical results on both passes show that each floor's edits start from the level's
        // baseline instead of stacking on the previous ones.
        for (int floor = 0; floor < 2; floor++)
        {
            SelectableLevel level = Floor("Experimentation");
            Assert.Equal((12, 18, 16, 8), (level.minScrap, level.maxScrap, level.maxEnemyPowerCount, level.maxInsideDiversityPowerCount));
            // The snake's weight equals the sum of all other indoor weights, so it takes half the
            // total; for example, other weights summing to 300 give the snake 300 of 600.
            Assert.Equal(level.Enemies.Where(x => x.enemyType != snake).Sum(x => x.rarity), level.Enemies.Single(x => x.enemyType == snake).rarity);
            Assert.Equal(150, level.spawnableScrap.Single(x => x.spawnableItem.itemName == "Metal sheet").rarity);
            Assert.Equal(16f, level.enemySpawnChanceThroughoutDay.Evaluate(1));
            Assert.Equal(15, snake.MaxCount);
        }

        // Destroying the StartOfRound object ends the round, and this must restore the level, the
        // snake's cap and the weed list.
        Object.Destroy(StartOfRound.Instance.gameObject);

        SelectableLevel restored = Manager.currentLevel;
        Assert.Equal((8, 12, 4, 2), (restored.minScrap, restored.maxScrap, restored.maxEnemyPowerCount, restored.maxInsideDiversityPowerCount));
        Assert.DoesNotContain(restored.Enemies, x => x.enemyType == snake);
        Assert.Equal(4f, restored.enemySpawnChanceThroughoutDay.Evaluate(1));
        Assert.Equal(3, snake.MaxCount);
        Assert.Equal(2, Manager.WeedEnemies.Count);
    }

    [Fact]
    public void OffenseKeepsOnlyItsEightIndoorEnemiesAndAddsAMissingOneWithItsHighestWeight()
    {
        // Removing the stingray from Offense forces the plug-in to add it back. The expected
        // weight is its highest rarity on any moon, and DefaultIfEmpty gives 0 for moons without
        // it.
        SelectableLevel level = StartOfRound.Instance.levels.Single(l => l.PlanetName == "21 Offense");
        level.Enemies.RemoveAll(x => x.enemyType == Scene.EnemyTypes[typeof(StingrayAI)]);
        int stingray = StartOfRound.Instance.levels.Max(l => l.Enemies.Where(x => x.enemyType == Scene.EnemyTypes[typeof(StingrayAI)]).Select(x => x.rarity).DefaultIfEmpty().Max());

        Floor("Offense");

        Type[] allowed = [typeof(SandSpiderAI), typeof(BlobAI), typeof(CentipedeAI), typeof(SpringManAI), typeof(StingrayAI), typeof(CaveDwellerAI), typeof(FlowermanAI), typeof(NutcrackerEnemyAI)];
        // Both lists are compared as sorted type names, so the order of the level's enemy list
        // does not matter.
        Assert.Equal(allowed.OrderBy(x => x.Name), level.Enemies.Select(x => x.enemyType.enemyPrefab.GetComponent<EnemyAI>().GetType()).OrderBy(x => x.Name));
        Assert.Equal(stingray, level.Enemies.Single(x => x.enemyType == Scene.EnemyTypes[typeof(StingrayAI)]).rarity);
        Assert.Equal((Scene.EnemyTypes[typeof(CrawlerAI)], 100), (level.OutsideEnemies.Single().enemyType, level.OutsideEnemies.Single().rarity));
        Assert.Equal(30f, level.spawnableMapObjects[0].numberToSpawn.Evaluate(1));
        Assert.Equal(20f, level.indoorMapHazards[0].numberToSpawn.Evaluate(1));
    }

    [Fact]
    public void WeedsAreFilteredByTheOutdoorPoolOnTheListedMoonsAndNoneSpawnsFromAnEmptyPool()
    {
        Floor("Vow");
        // On Vow only the puma remains in the weed pool, and a weed spawn then produces it.
        Assert.Equal([Scene.EnemyTypes[typeof(PumaAI)]], Manager.WeedEnemies.Select(x => x.enemyType));
        Assert.True(Manager.SpawnRandomWeedEnemy());
        Assert.IsType<PumaAI>(Manager.SpawnedEnemies.Last());

        Floor("Offense");
        // Offense's weed pool is empty, so the spawn call reports false and adds no enemy.
        Assert.Empty(Manager.WeedEnemies);
        int spawned = Manager.SpawnedEnemies.Count;
        Assert.False(Manager.SpawnRandomWeedEnemy());
        Assert.Equal(spawned, Manager.SpawnedEnemies.Count);

        Floor("March");
        // March keeps two entries in its weed pool.
        Assert.Equal(2, Manager.WeedEnemies.Count);
    }

    /// <summary>
    /// Replays the expected redraw. A System.Random is seeded with the map seed XOR 6462. Each roll
    /// is taken below the summed scrap rarity, and the list is walked until the roll drops below
    /// zero; for example, rarities 5 and 10 with a roll of 7 give 2, then -8, which picks the
    /// second item.
    /// </summary>
    private static string[] Redrawn(SelectableLevel level, int count)
    {
        var random = new System.Random(StartOfRound.Instance.randomMapSeed ^ 6462);
        return Enumerable.Range(0, count).Select(_ =>
        {
            int roll = random.Next(level.spawnableScrap.Sum(x => x.rarity));
            return level.spawnableScrap.First(x => (roll -= x.rarity) < 0).spawnableItem.itemName;
        }).ToArray();
    }

    /// <summary>
    /// Returns the item names of the grabbable objects after the first skip of them, which
    /// separates a later floor's scrap from earlier scrap.
    /// </summary>
    private static string[] Picked(int skip) => Object.FindObjectsOfType<GrabbableObject>().Skip(skip).Select(x => x.itemProperties.itemName).ToArray();

    [Fact]
    public void ScrapIsRedrawnWithTheMapSeedOnAssuranceOnly()
    {
        SelectableLevel assurance = Floor("Assurance");
        Manager.SpawnScrapInLevel();
        string[] picked = Picked(0);
        Assert.Equal(Redrawn(assurance, picked.Length), picked);
        Assert.Contains("Homemade flashbang", picked);

        SelectableLevel rend = Floor("Rend");
        Manager.SpawnScrapInLevel();
        string[] kept = Picked(picked.Length);
        // Rend's scrap must not match the seeded redraw, which shows that the redraw applies on
        // Assurance alone.
        Assert.NotEqual(Redrawn(rend, kept.Length), kept);
    }

    private static int[] Values() => Object.FindObjectsOfType<GrabbableObject>().Select(x => x.scrapValue).ToArray();

    [Fact]
    public void ScrapValuesAreScaledOnTheHostInTheObjectsAndTheSync()
    {
        Floor("Adamance");
        Manager.SpawnScrapInLevel();
        int[] scaled = Values();
        // Ten steps let the network sync run; the values must still equal the scaled ones read
        // right after spawning.
        Steps(10);
        Assert.Equal(scaled, Values());
        foreach (GrabbableObject scrap in Object.FindObjectsOfType<GrabbableObject>()) Object.Destroy(scrap.gameObject);

        // With the plug-in gone, the same floor spawns unscaled scrap, and each scaled value must
        // be exactly twice the matching unscaled one.
        Object.Destroy(_loader);
        Manager.GenerateNewFloor();
        Manager.SpawnScrapInLevel();
        Steps(10);
        Assert.Equal(Values().Select(x => x * 2), scaled);
    }

    [Fact]
    public void ExperimentationLandingPlacesASapsuckerFortyMinesAndEightSpikeTraps()
    {
        SelectableLevel level = Floor("Experimentation");
        // Spawning the level's own hazards first gives baseline counts, so only the landing-time
        // additions are measured afterward.
        Manager.SpawnMapObjects();
        (int mines, int spikes) = (Count<Landmine>(), Count<SpikeRoofTrap>());
        (IndoorMapHazard[] hazards, SpawnableMapObject[] objects) = (level.indoorMapHazards, level.spawnableMapObjects);
        // The index is set to 0 before landing and checked after it, showing that the landing
        // leaves this field untouched.
        Manager.increasedMapHazardSpawnRateIndex = 0;

        StartOfRound.Instance.OnShipLandedMiscEvents();
        Steps(20);

        // A y above -80 is treated as outdoors and one below it as indoors, here and in the tests
        // that follow.
        Assert.True(Manager.SpawnedEnemies.OfType<GiantKiwiAI>().Single().transform.position.y > -80);
        Landmine[] outdoor = Object.FindObjectsOfType<Landmine>().Skip(mines).ToArray();
        Assert.Equal(40, outdoor.Length);
        // Each added mine sits at ground height 0 and at least 8 units from the ship's bounds.
        Assert.All(outdoor, m => Assert.True(m.transform.position.y == 0 && (StartOfRound.Instance.shipBounds.ClosestPoint(m.transform.position) - m.transform.position).magnitude >= 8));
        Assert.Equal(spikes + 8, Count<SpikeRoofTrap>());
        // The same array instances prove that the landing spawns do not replace the level's hazard
        // and object lists.
        Assert.Same(hazards, level.indoorMapHazards);
        Assert.Same(objects, level.spawnableMapObjects);
        Assert.Equal(0, Manager.increasedMapHazardSpawnRateIndex);

        // Leaving removes the forty added mines, which returns the count to the baseline.
        StartOfRound.Instance.ShipHasLeft();
        Assert.Equal(mines, Count<Landmine>());
    }

    [Fact]
    public void TitanGetsBeesAndEmbrionTheGhostGirlIndoors()
    {
        Land("Titan");
        // Titan gets between two and five bee spawns plus one sapsucker.
        Assert.InRange(Manager.SpawnedEnemies.OfType<RedLocustBees>().Count(), 2, 5);
        Assert.Single(Manager.SpawnedEnemies.OfType<GiantKiwiAI>());

        Land("Embrion");
        Assert.True(Manager.SpawnedEnemies.OfType<DressGirlAI>().Single().transform.position.y < -80);
        Assert.Single(Manager.SpawnedEnemies.OfType<GiantKiwiAI>());
    }

    [Fact]
    public void LandingEventsHappenOnceARoundAndAddNoSapsuckerWhereOneLives()
    {
        Floor("Titan");
        Spawn<GiantKiwiAI>(new Vector3(30, 0, 0));
        // Landing twice in one round, with a sapsucker already placed, still leaves one sapsucker
        // and a single batch of bees.
        for (int landing = 0; landing < 2; landing++)
        {
            StartOfRound.Instance.OnShipLandedMiscEvents();
            Steps(20);
        }
        Assert.Single(Manager.SpawnedEnemies.OfType<GiantKiwiAI>());
        Assert.InRange(Manager.SpawnedEnemies.OfType<RedLocustBees>().Count(), 2, 5);
    }

    [Fact]
    public void EmbrionGetsOneJesterOutdoorsAtTenPmAndOtherMoonsNone()
    {
        Land("Embrion");
        // A time of 15.9/18 is just before hour sixteen of an eighteen-hour day. Three one-second
        // steps must not spawn the jester yet, while twenty more must pass the threshold and spawn
        // one outdoors.
        TimeOfDay.Instance.normalizedTimeOfDay = 15.9f / 18;
        Steps(3, 1f);
        Assert.Empty(Manager.SpawnedEnemies.OfType<JesterAI>());
        Steps(20, 1f);
        Assert.True(Manager.SpawnedEnemies.OfType<JesterAI>().Single().transform.position.y > -80);

        Land("Titan");
        // Titan adds no jester, so the one from Embrion remains the only one.
        Steps(10, 1f);
        Assert.Single(Manager.SpawnedEnemies.OfType<JesterAI>());
    }

    /// <summary>
    /// Collects the Fog components from every Volume's shared profile.
    /// </summary>
    private static Fog[] Fogs() => Object.FindObjectsOfType<Volume>().SelectMany(v => v.sharedProfile.components.OfType<Fog>()).ToArray();

    [Fact]
    public void MarchGetsVolumetricFogRendHasFogTurnedOffAndOthersNone()
    {
        Land("March");
        Fog fog = Assert.Single(Fogs());
        Assert.True(fog.enabled.value && fog.enableVolumetricFog.value);
        Assert.Equal((20f, 10000f, 10001f), (fog.meanFreePath.value, fog.baseHeight.value, fog.maximumHeight.value));

        Land("Rend");
        fog = Assert.Single(Fogs());
        // Rend keeps a fog volume whose enabled flag is overridden to off rather than left out.
        Assert.True(fog.enabled.overrideState);
        Assert.False(fog.enabled.value);

        Land("Titan");
        Assert.Empty(Fogs());
    }
}

public sealed class ClientRoundTests : PluginRound
{
    /// <summary>
    /// A base of host false builds the scene as a client.
    /// </summary>
    public ClientRoundTests() : base(host: false) { }

    [Fact]
    public void AClientOnlyAppliesFogAndSpawnsNothing()
    {
        // On a client, a landing spawns no enemies or mines, March still gets exactly one volume
        // with components, and the Shower stays locked.
        Land("Experimentation");
        Assert.Empty(Manager.SpawnedEnemies);
        Assert.Empty(Object.FindObjectsOfType<Landmine>());
        Land("March");
        Assert.Single(Object.FindObjectsOfType<Volume>(), v => v.sharedProfile.components.Count > 0);
        Assert.False(StartOfRound.Instance.unlockablesList.unlockables.Single(x => x.unlockableName == "Shower").hasBeenUnlockedByPlayer);
    }
}
