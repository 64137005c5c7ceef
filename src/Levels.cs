/*
 * Keeps each level's first-seen spawn settings and reapplies per-moon modifiers on top of them
 * before each floor. Apply first restores the level from its Baseline, and the weed pool and enemy
 * caps from saved copies, so modifiers never stack across rounds. It then sets per-moon pools and
 * caps and derives scrap counts, power limits, the spawn curve and trap counts from the baseline.
 * s_ready is false while this runs, and s_scrapValue carries the moon's scrap multiplier to other
 * patches. RestoreAll puts every saved value back and forgets the saved state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SolraTia;

internal static class Levels
{
    /// <summary>
    /// Maps each level to its settings as first seen by Apply; filled once per level and emptied
    /// only by RestoreAll.
    /// </summary>
    private static readonly Dictionary<SelectableLevel, Baseline> s_originals = new();
    /// <summary>
    /// Each enemy type's MaxCount and falloff flag from before any change here, recorded on the
    /// first change so it can be undone later.
    /// </summary>
    private static readonly Dictionary<EnemyType, (int MaxCount, bool Falloff)> s_caps = new();
    /// <summary>
    /// Copy of the round manager's weed pool taken on the first Apply; each Apply hands out a fresh
    /// copy of it.
    /// </summary>
    private static List<SpawnableEnemyWithRarity> s_originalWeeds;
    /// <summary>
    /// False while Apply runs and after RestoreAll; true once a level's modifiers are fully
    /// applied.
    /// </summary>
    internal static bool s_ready;
    /// <summary>
    /// Scrap value multiplier for the current moon; 1 means unchanged.
    /// </summary>
    internal static float s_scrapValue = 1;

    /// <summary>
    /// Snapshot of a level's tunable values. Enemy and scrap lists are copied entry by entry so
    /// later edits to the level do not reach the snapshot, while curves are kept by reference.
    /// </summary>
    internal sealed class Baseline
    {
        internal List<SpawnableEnemyWithRarity> _inside, _outside;
        internal List<SpawnableItemWithRarity> _scrap;
        internal int _minScrap, _maxScrap, _power, _diversity;
        internal float _size;
        internal AnimationCurve _spawnCurve;
        internal AnimationCurve[] _traps;
        internal AnimationCurve[] _hazards;

        internal Baseline(SelectableLevel l)
        {
            _inside = Copy(l.Enemies);
            _outside = Copy(l.OutsideEnemies);
            _scrap = CopyScrap(l.spawnableScrap);
            _minScrap = l.minScrap;
            _maxScrap = l.maxScrap;
            _power = l.maxEnemyPowerCount;
            _diversity = l.maxInsideDiversityPowerCount;
            _size = l.factorySizeMultiplier;
            _spawnCurve = l.enemySpawnChanceThroughoutDay;
            // Only the count curves of traps and hazards are saved, by array index; Restore writes
            // them back by the same index, so the level's arrays must keep their order and length.
            _traps = l.spawnableMapObjects.Select(x => x.numberToSpawn).ToArray();
            _hazards = l.indoorMapHazards.Select(x => x.numberToSpawn).ToArray();
        }

        internal void Restore(SelectableLevel l)
        {
            // Fresh copies are handed out so modifiers applied to the level leave the baseline
            // untouched.
            l.Enemies = Copy(_inside);
            l.OutsideEnemies = Copy(_outside);
            l.spawnableScrap = CopyScrap(_scrap);
            l.minScrap = _minScrap;
            l.maxScrap = _maxScrap;
            l.maxEnemyPowerCount = _power;
            l.maxInsideDiversityPowerCount = _diversity;
            l.factorySizeMultiplier = _size;
            l.enemySpawnChanceThroughoutDay = _spawnCurve;
            for (int index = 0; index < _traps.Length; index++)
                l.spawnableMapObjects[index].numberToSpawn = _traps[index];
            for (int index = 0; index < _hazards.Length; index++)
                l.indoorMapHazards[index].numberToSpawn = _hazards[index];
        }
    }

    /// <summary>
    /// Builds new entries with the same enemy type and weight, so changing a copy's weight leaves
    /// the source list unchanged.
    /// </summary>
    private static List<SpawnableEnemyWithRarity> Copy(List<SpawnableEnemyWithRarity> list)
        => list.Select(x => new SpawnableEnemyWithRarity(x.enemyType, x.rarity)).ToList();

    private static List<SpawnableItemWithRarity> CopyScrap(List<SpawnableItemWithRarity> list)
        => list.Select(x => new SpawnableItemWithRarity(x.spawnableItem, x.rarity)).ToList();

    /// <summary>
    /// Multiplies every key's value and finite tangents, so the curve keeps its shape at a scaled
    /// height; for example a key value of 0.4 scaled by 1.5 becomes 0.6.
    /// </summary>
    private static AnimationCurve Scale(AnimationCurve original, float multiplier)
    {
        // AnimationCurve.keys returns a copy of the key array, so editing it does not change the
        // original curve.
        var keys = original.keys;
        for (int index = 0; index < keys.Length; index++)
        {
            keys[index].value *= multiplier;
            // Infinite (vertical) tangents are left as they are.
            if (!float.IsInfinity(keys[index].inTangent)) keys[index].inTangent *= multiplier;
            if (!float.IsInfinity(keys[index].outTangent)) keys[index].outTangent *= multiplier;
        }
        // The wrap modes are carried over so the new curve behaves like the original outside its
        // key range.
        return new AnimationCurve(keys) { preWrapMode = original.preWrapMode, postWrapMode = original.postWrapMode };
    }

    // Scales the weight of an existing entry in the pool.
    private static void Multiply<T>(List<SpawnableEnemyWithRarity> pool, float amount) where T : EnemyAI
    {
        var entry = pool.Find(x => x.enemyType == Content.Enemy<T>());
        // The new weight is rounded to the nearest integer; for example a weight of 40 times 2.5
        // gives 100.
        if (entry != null) entry.rarity = Mathf.RoundToInt(entry.rarity * amount);
    }

    // Replaces the entry with one weighing as much as the rest of the pool together.
    private static void Common<T>(List<SpawnableEnemyWithRarity> pool) where T : EnemyAI
    {
        // With other weights 30 and 70 and a share of 0.5, ShareWeight returns 100, so the new
        // entry makes up half the pool; an empty pool gives 0, which Math.Max raises to 1.
        pool.RemoveAll(x => x.enemyType == Content.Enemy<T>());
        pool.Add(Content.Entry<T>(Math.Max(1, Rules.ShareWeight(pool.Select(x => x.rarity).ToArray(), 0.5))));
    }

    // Removes the enemy's spawn cap and its spawn falloff.
    private static void Unlimited<T>() where T : EnemyAI
    {
        var enemy = Content.Enemy<T>();
        // Only the first call records the cap, so the saved value is the game's own and not one
        // already raised here.
        if (!s_caps.ContainsKey(enemy)) s_caps.Add(enemy, (enemy.MaxCount, enemy.useNumberSpawnedFalloff));
        enemy.MaxCount = int.MaxValue;
        enemy.useNumberSpawnedFalloff = false;
    }

    private static void MultiplyCap<T>(int multiplier) where T : EnemyAI
    {
        var enemy = Content.Enemy<T>();
        if (!s_caps.ContainsKey(enemy)) s_caps.Add(enemy, (enemy.MaxCount, enemy.useNumberSpawnedFalloff));
        // The multiplier applies to the saved cap, not the current one, so repeated calls do not
        // compound; a saved cap of 2 times 5 gives 10, and checked turns an overflow into an
        // exception.
        enemy.MaxCount = checked(s_caps[enemy].MaxCount * multiplier);
    }

    private static void Add<T>(List<SpawnableEnemyWithRarity> pool, int weight) where T : EnemyAI
    {
        // Does nothing if the enemy is already in the pool, so an existing weight is kept.
        if (!pool.Any(x => x.enemyType == Content.Enemy<T>())) pool.Add(Content.Entry<T>(weight));
    }

    internal static void Apply(SelectableLevel l)
    {
        s_ready = false;
        // Content.Load runs when no level has been seen yet, that is on the first Apply and again
        // after RestoreAll.
        if (s_originals.Count == 0) Content.Load();
        // The game's weed pool is copied once; each round starts from that copy, so weeds removed
        // for one moon come back on the next.
        s_originalWeeds ??= Copy(RoundManager.Instance.WeedEnemies);
        RoundManager.Instance.WeedEnemies = Copy(s_originalWeeds);

        // Each level is reset to its own first-seen values before the modifiers are applied.
        if (!s_originals.TryGetValue(l, out Baseline baseline)) s_originals.Add(l, baseline = new(l));
        // Restore also runs for a level seen for the first time, swapping its lists for copies of
        // its own entries.
        baseline.Restore(l);

        // Caps changed in earlier rounds are put back before this round's changes are made.
        foreach (var entry in s_caps)
        {
            entry.Key.MaxCount = entry.Value.MaxCount;
            entry.Key.useNumberSpawnedFalloff = entry.Value.Falloff;
        }
        // These four enemies lose their cap and falloff on every moon.
        Unlimited<PufferAI>();
        Unlimited<ClaySurgeonAI>();
        Unlimited<CaveDwellerAI>();
        Unlimited<PumaAI>();

        float spawnScale = 1, hazardScale = 1, mapScale = 1;
        s_scrapValue = 1;
        // Moon names are compared without the planet's number prefix.
        switch (Rules.MoonName(l.PlanetName))
        {
            case "Experimentation":
                spawnScale = 1.5f; hazardScale = 4; MultiplyCap<FlowerSnakeEnemy>(5);
                var sheet = l.spawnableScrap.Find(x => x.spawnableItem == Content.s_sheet);
                if (sheet != null) sheet.rarity *= 5;
                Common<FlowerSnakeEnemy>(l.Enemies);
                break;
            case "Assurance":
                spawnScale = 1.5f; hazardScale = 1.5f;
                // The scrap pool is replaced outright here; the Baseline keeps the original for
                // the next Apply.
                l.spawnableScrap = [new(Content.s_egg, 90), new(Content.s_flashbang, 10)];
                Common<HoarderBugAI>(l.Enemies);
                Add<ButlerBeesEnemyAI>(l.OutsideEnemies, 50);
                break;
            case "Vow": l.OutsideEnemies = [Content.Entry<PumaAI>(50), Content.Entry<SpringManAI>(20)]; Multiply<CaveDwellerAI>(l.Enemies, 3); break;
            case "Offense":
                mapScale = 5;
                s_scrapValue = 1.8f;
                Type[] allowed = [typeof(SandSpiderAI), typeof(BlobAI), typeof(CentipedeAI), typeof(SpringManAI), typeof(StingrayAI), typeof(CaveDwellerAI), typeof(FlowermanAI), typeof(NutcrackerEnemyAI)];
                // Enemies are matched by the type of the EnemyAI component on their prefab, and
                // any type not listed is removed.
                l.Enemies.RemoveAll(x => !allowed.Contains(x.enemyType.enemyPrefab.GetComponent<EnemyAI>().GetType()));
                // Listed types missing from the pool are then added with their indoor weight from
                // Content.
                foreach (var type in allowed)
                    if (!l.Enemies.Any(x => x.enemyType == Content.s_enemies[type]))
                        l.Enemies.Add(new(Content.s_enemies[type], Content.s_indoorWeights[type]));
                l.OutsideEnemies = [Content.Entry<CrawlerAI>(100)];
                break;
            case "Artifice":
                hazardScale = 2;
                spawnScale = 1.5f;
                mapScale = 1.5f;
                break;
            case "Embrion": spawnScale = 2; hazardScale = 1.5f; mapScale = 1.6f; l.OutsideEnemies = [Content.Entry<PufferAI>(100)]; break;
            // March sets the factory size directly rather than scaling the baseline one.
            case "March": spawnScale = 0.8f; s_scrapValue = 3; l.factorySizeMultiplier = 2.1f; break;
            case "Adamance":
                s_scrapValue = 2;
                // CadaverGrowthAI loses its cap as well; like the others it is put back at the
                // start of the next Apply.
                Unlimited<CadaverGrowthAI>();
                l.Enemies = [Content.Entry<CadaverGrowthAI>(50), Content.Entry<CadaverBloomAI>(10), Content.Entry<ButlerEnemyAI>(15), Content.Entry<JesterAI>(15), Content.Entry<DressGirlAI>(10), Content.Entry<MaskedPlayerEnemy>(5)];
                l.OutsideEnemies = [Content.Entry<HoarderBugAI>(100)];
                break;
            case "Rend": hazardScale = 1.8f; s_scrapValue = 1.2f; Multiply<NutcrackerEnemyAI>(l.Enemies, 2.5f); break;
            case "Dine":
                spawnScale = 1.1f; s_scrapValue = 0.9f;
                // Dine keeps its own scrap and adds the sheet with a weight of 750 on top.
                l.spawnableScrap.Add(new(Content.s_sheet, 750));
                l.OutsideEnemies = [Content.Entry<ClaySurgeonAI>(100)];
                break;
            case "Titan": hazardScale = 1.4f; mapScale = 1.5f; break;
            default: break;
        }
        // On these moons only weeds that are also in the moon's outdoor pool may spawn.
        string moon = Rules.MoonName(l.PlanetName);
        // On Offense the outdoor pool holds only CrawlerAI, so every other weed type is dropped.
        if (moon is "Vow" or "Offense" or "Adamance" or "Dine" or "Embrion")
            RoundManager.Instance.WeedEnemies.RemoveAll(x => !l.OutsideEnemies.Any(e => e.enemyType == x.enemyType));

        // Counts derive from the baseline, not the current values, so they do not compound across
        // rounds; a baseline maxScrap of 20 with spawnScale 1.5 becomes 30.
        l.minScrap = Mathf.RoundToInt(baseline._minScrap * spawnScale);
        l.maxScrap = Mathf.RoundToInt(baseline._maxScrap * spawnScale);
        // Power limits round up: a baseline power of 5 times 1.5 gives 7.5, which becomes 8.
        l.maxEnemyPowerCount = Mathf.CeilToInt(baseline._power * hazardScale);
        l.maxInsideDiversityPowerCount = Mathf.CeilToInt(baseline._diversity * hazardScale);
        // hazardScale raises the whole enemy spawn chance curve as well as the power limits.
        l.enemySpawnChanceThroughoutDay = Scale(baseline._spawnCurve, hazardScale);

        for (int i = 0; i < l.spawnableMapObjects.Length; i++)
        {
            var prefab = l.spawnableMapObjects[i].prefabToSpawn;
            // Only objects with a Landmine, Turret or SpikeRoofTrap anywhere in the prefab,
            // inactive children included, get a scaled count curve; others keep the restored
            // baseline curve.
            if (prefab.GetComponentInChildren<Landmine>(true) != null || prefab.GetComponentInChildren<Turret>(true) != null || prefab.GetComponentInChildren<SpikeRoofTrap>(true) != null)
                l.spawnableMapObjects[i].numberToSpawn = Scale(baseline._traps[i], mapScale);
        }

        for (int i = 0; i < l.indoorMapHazards.Length; i++)
        {
            var prefab = l.indoorMapHazards[i].hazardType.prefabToSpawn;
            if (prefab.GetComponentInChildren<Landmine>(true) != null || prefab.GetComponentInChildren<Turret>(true) != null || prefab.GetComponentInChildren<SpikeRoofTrap>(true) != null)
                l.indoorMapHazards[i].numberToSpawn = Scale(baseline._hazards[i], mapScale);
        }
        // Set only after every change is made, so EmptyWeedPoolPatch acts only once this level's
        // weed pool is final.
        s_ready = true;
        Plugin.Log.LogInfo($"APPLIED MODIFIERS!! 1-{l.PlanetName}|2-{spawnScale}|3-{s_scrapValue}|4-{hazardScale}|5-{mapScale}");
    }

    internal static void RestoreAll()
    {
        // The null checks skip levels and enemy types whose Unity objects have already been
        // destroyed.
        foreach (var entry in s_originals)
            if (entry.Key != null) entry.Value.Restore(entry.Key);

        foreach (var entry in s_caps)
            if (entry.Key != null)
            {
                entry.Key.MaxCount = entry.Value.MaxCount;
                entry.Key.useNumberSpawnedFalloff = entry.Value.Falloff;
            }

        if (s_originalWeeds != null && RoundManager.Instance != null)
            RoundManager.Instance.WeedEnemies = Copy(s_originalWeeds);

        // Clearing the saved state makes the next Apply reload content and take fresh baselines.
        s_originalWeeds = null;
        s_originals.Clear();
        s_caps.Clear();
        s_ready = false;
    }
}
