/*
 * The transpiler swaps each List<Item>.Add call in SpawnScrapInLevel for AddScrap, which either
 * keeps the game's pick or draws one by weight. The prefix captures the pool, its total weight and
 * a seeded random before the method runs, and the finalizer drops the pool afterwards.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;

namespace SolraTia;

// On Assurance and Dine every scrap pick is redrawn from the level's own weighted scrap pool.
[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
static class ScrapPatch
{
    private static System.Random s_random;
    private static List<SpawnableItemWithRarity> s_pool;
    private static int s_totalWeight;

    static void Prefix(RoundManager __instance)
    {
        s_pool = __instance.currentLevel.spawnableScrap;
        s_totalWeight = s_pool.Sum(x => x.rarity);
        // Seeded from the round's map seed, so the same seed gives the same sequence of picks.
        s_random = new(StartOfRound.Instance.randomMapSeed ^ 6462);
    }

    /// <summary>
    /// Clears the pool whether or not the method threw, and returns the exception unchanged.
    /// </summary>
    static Exception Finalizer(Exception __exception) { s_pool = null; return __exception; }

    static void AddScrap(List<Item> selected, Item original)
    {
        if (Content.Moon != "Assurance" && Content.Moon != "Dine")
        {
            selected.Add(original);
            return;
        }

        // Walks the weights in order: with weights 90 and 10, a roll of 0 to 89 picks the first
        // item and 90 to 99 the second.
        int remaining = s_random.Next(s_totalWeight);
        foreach (var entry in s_pool)
        {
            remaining -= entry.rarity;
            if (remaining >= 0) continue;
            selected.Add(entry.spawnableItem);
            return;
        }

        throw new InvalidOperationException("Scrap spawn weights are invalid");
    }

    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var original = AccessTools.Method(typeof(List<Item>), nameof(List<Item>.Add));
        var replacement = AccessTools.Method(typeof(ScrapPatch), nameof(AddScrap));
        int changed = 0;
        foreach (var instruction in instructions)
        {
            if (instruction.Calls(original))
            {
                // A static call takes the list and item already on the stack as AddScrap's two
                // arguments.
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
                changed++;
            }
            yield return instruction;
        }

        // Throwing makes patching fail instead of leaving scrap picks unchanged.
        if (changed == 0) throw new InvalidOperationException("Unsupported game version: scrap list insertion was not found.");
    }
}
