/*
 * Scans loaded game data into lookups that the rest of the code reads: the enemy type for each AI
 * class, each class's highest spawn rarity across levels, the landmine prefab, the spike-trap
 * hazard type, and three items found by name. Moon maps the current level's planet name through
 * Rules.MoonName and gives an empty string when there is no round manager or level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SolraTia;

internal static class Content
{
    internal static Item? s_sheet, s_egg, s_flashbang;
    internal static GameObject? s_mine;
    internal static IndoorMapHazardType? s_spikeHazard;

    internal static readonly Dictionary<Type, EnemyType> s_enemies = new();
    internal static readonly Dictionary<Type, int> s_indoorWeights = new();

    internal static void Load()
    {
        // Clearing lets Load run again without duplicate-key errors.
        s_enemies.Clear();
        s_indoorWeights.Clear();

        foreach (EnemyType type in Resources.FindObjectsOfTypeAll<EnemyType>())
        {
            if (type.enemyPrefab == null) continue;
            EnemyAI enemy = type.enemyPrefab.GetComponent<EnemyAI>();
            // The first EnemyType found for each AI class wins, and later ones with the same class
            // are ignored.
            if (enemy != null && !s_enemies.ContainsKey(enemy.GetType())) s_enemies.Add(enemy.GetType(), type);
        }

        foreach (SelectableLevel level in StartOfRound.Instance.levels)
        {
            foreach (SpawnableEnemyWithRarity spawn in level.Enemies)
            {
                Type type = spawn.enemyType.enemyPrefab.GetComponent<EnemyAI>().GetType();
                // This keeps the maximum across levels: rarities 10 and 35 on two levels leave 35.
                if (!s_indoorWeights.ContainsKey(type) || s_indoorWeights[type] < spawn.rarity)
                    s_indoorWeights[type] = spawn.rarity;
            }
            foreach (IndoorMapHazard hazard in level.indoorMapHazards)
            {
                // A later level with a landmine overwrites an earlier one, and map objects are
                // checked as well as indoor hazards.
                if (hazard.hazardType.prefabToSpawn.GetComponentInChildren<Landmine>(true) != null) s_mine = hazard.hazardType.prefabToSpawn;
                if (hazard.hazardType.prefabToSpawn.GetComponentInChildren<SpikeRoofTrap>(true) != null) s_spikeHazard = hazard.hazardType;
            }
            foreach (SpawnableMapObject spawn in level.spawnableMapObjects)
                if (spawn.prefabToSpawn.GetComponentInChildren<Landmine>(true) != null) s_mine = spawn.prefabToSpawn;
        }

        var items = StartOfRound.Instance.allItemsList.itemsList;
        // Single throws unless exactly one item matches, so the game data must contain exactly one
        // sheet under either name.
        s_sheet = items.Single(x => x.itemName.Equals("Metal sheet", StringComparison.OrdinalIgnoreCase) || x.itemName.Equals("Tattered metal sheet", StringComparison.OrdinalIgnoreCase));
        s_egg = items.Single(x => x.itemName.Equals("Easter egg", StringComparison.OrdinalIgnoreCase));
        s_flashbang = items.Single(x => x.itemName.Equals("Homemade flashbang", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// This throws KeyNotFoundException if Load found no EnemyType for T.
    /// </summary>
    internal static EnemyType Enemy<T>() where T : EnemyAI => s_enemies[typeof(T)];
    internal static SpawnableEnemyWithRarity Entry<T>(int weight) where T : EnemyAI => new(Enemy<T>(), weight);
    internal static string Moon => RoundManager.Instance == null || RoundManager.Instance.currentLevel == null ? "" : Rules.MoonName(RoundManager.Instance.currentLevel.PlanetName);
}
