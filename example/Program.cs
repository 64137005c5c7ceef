// The host's part: builds the stand-in's scene, loads the plug-in as the mod loader does, then
// plays one round on the moon named on the command line and prints what it came to.
using System;
using System.Linq;
using SolraTia;
using StandIn;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;

Scene.Build();
string wanted = args.FirstOrDefault() ?? "";
// Takes the part of each PlanetName after its first space, compared without case: a name "12
// Example" matches the argument "example". Every PlanetName needs a space, or [1] throws. With no
// argument, wanted is "" and matches no name that has text after the space, so the moon list is
// printed and the exit code is 1.
SelectableLevel level = StartOfRound.Instance.levels.FirstOrDefault(l => l.PlanetName.Split(' ', 2)[1].Equals(wanted, StringComparison.OrdinalIgnoreCase));
if (level == null)
{
    Console.Error.WriteLine($"No moon named '{wanted}'. Moons: {string.Join(", ", Scene.Moons.Select(m => m.Split(' ', 2)[1]))}");
    return 1;
}

// The loader adds the plug-in to a GameObject, which runs Awake.
var loader = new GameObject("BepInEx_Manager");
loader.AddComponent<Plugin>();
// One Engine.Step calls Start once on every live behaviour, then Update. The plug-in's Start and
// the round's Start both run here, so the state printed below is the state after the plug-in has
// set up.
Engine.Step();
StartOfRound round = StartOfRound.Instance;
RoundManager manager = RoundManager.Instance;
// Formats each entry of an enemy pool as "name rarity", joined with commas.
static string Pool(System.Collections.Generic.List<SpawnableEnemyWithRarity> pool) => string.Join(", ", pool.Select(x => $"{x.enemyType.enemyName} {x.rarity}"));

// Single throws unless exactly one unlockable is named "Shower".
Console.WriteLine($"== Round start: shower unlocked {round.unlockablesList.unlockables.Single(x => x.unlockableName == "Shower").hasBeenUnlockedByPlayer}");
manager.currentLevel = level;
manager.GenerateNewFloor();
Console.WriteLine($"== Floor on {level.PlanetName}");
// The pools are read after GenerateNewFloor, so they show the level as it stands once that call
// has run.
Console.WriteLine($"inside: {Pool(level.Enemies)}");
Console.WriteLine($"outside: {Pool(level.OutsideEnemies)}");
Console.WriteLine($"weeds: {Pool(manager.WeedEnemies)}");
Console.WriteLine($"scrap pool: {string.Join(", ", level.spawnableScrap.Select(x => $"{x.spawnableItem.itemName} {x.rarity}"))}");
Console.WriteLine($"scrap {level.minScrap}..{level.maxScrap}, power {level.maxEnemyPowerCount}, diversity {level.maxInsideDiversityPowerCount}, factory size {level.factorySizeMultiplier}");
// spawnableMapObjects[0] needs the level to have at least one map object, or this line throws.
Console.WriteLine($"spawn curve at noon {level.enemySpawnChanceThroughoutDay.Evaluate(0.5f):F2}, mines at most {level.spawnableMapObjects[0].numberToSpawn.Evaluate(1):F2}");
// Scrap values are set by a coroutine after a 0.1 s wait, so scrapValue is still 0 at this point.
manager.SpawnScrapInLevel();
manager.SpawnMapObjects();
foreach (EnemyVent vent in Object.FindObjectsOfType<EnemyVent>())
{
    // The assignment must come first: SpawnEnemyFromVent spawns vent.enemyType and then clears it.
    // The pick is seeded with randomMapSeed plus SpawnedEnemies.Count, so each vent rolls
    // differently as the count grows.
    manager.AssignRandomEnemyToVent(vent);
    manager.SpawnEnemyFromVent(vent);
}
Console.WriteLine($"weed spawned: {manager.SpawnRandomWeedEnemy()}");
// Ten steps of 0.02 s move the clock 0.2 s, past the coroutine's 0.1 s wait, so the scrap values
// below are set.
for (int i = 0; i < 10; i++) Engine.Step();
Console.WriteLine($"scrap picked: {string.Join(", ", Object.FindObjectsOfType<GrabbableObject>().Select(x => $"{x.itemProperties.itemName} {x.scrapValue}"))}");

Console.WriteLine("== Landing");
// Landing must come before the loop, because TimeOfDay only advances while shipHasLanded is set
// and the ship is not leaving. Without it the loop below never ends.
round.OnShipLandedMiscEvents();
while (TimeOfDay.Instance.normalizedTimeOfDay < 16.5f / TimeOfDay.Instance.numberOfHours) Engine.Step(1f);
foreach (EnemyAI enemy in manager.SpawnedEnemies)
    Console.WriteLine($"enemy {enemy.enemyType.enemyName} {(enemy.isOutside ? "outside" : "inside")} at {enemy.transform.position}{(enemy is CadaverBloomAI { hasBurst: true } bloom ? $", burst toward {bloom.burstTarget.gameObject.name}" : "")}");
Console.WriteLine($"mines placed: {Object.FindObjectsOfType<Landmine>().Length}, spike traps: {Object.FindObjectsOfType<SpikeRoofTrap>().Length}");
foreach (Volume volume in Object.FindObjectsOfType<Volume>())
    foreach (Fog fog in volume.sharedProfile.components.OfType<Fog>())
        Console.WriteLine($"fog volume '{volume.gameObject.name}': enabled {fog.enabled.value}, volumetric {fog.enableVolumetricFog.value}, mean free path {fog.meanFreePath.value}, height {fog.baseHeight.value}..{fog.maximumHeight.value}");

Console.WriteLine("== Leaving");
round.shipIsLeaving = true;
round.ShipHasLeft();
Console.WriteLine($"mines left: {Object.FindObjectsOfType<Landmine>().Length}");

Console.WriteLine("== End");
Object.Destroy(round.gameObject);
Object.Destroy(loader);
// Printed after the round and the plug-in are destroyed, to show the level's values as they were
// left.
Console.WriteLine($"{level.PlanetName} restored: scrap {level.minScrap}..{level.maxScrap}, power {level.maxEnemyPowerCount}, inside: {Pool(level.Enemies)}");
return 0;
