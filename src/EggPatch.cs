/*
 * Makes the Easter egg explode on a rule of its own when thrown. Before the server RPC runs, the
 * prefix sets the egg's chanceToExplode to 25. The transpiler routes each Random.Next(int, int)
 * call in that RPC through Roll and pushes the item as an extra argument. Roll changes only egg
 * draws over 0 to 100, turning the answer from Rules.EggExplodes into one of two extreme values.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;

namespace SolraTia
{
    [HarmonyPatch(typeof(StunGrenadeItem), nameof(StunGrenadeItem.SetExplodeOnThrowServerRpc))]
    internal static class EggPatch
    {
        internal static bool IsEgg(StunGrenadeItem item) => item.itemProperties.itemName.Equals("Easter egg", StringComparison.OrdinalIgnoreCase);

        private static void Prefix(StunGrenadeItem __instance)
        {
            if (IsEgg(__instance))
            {
                __instance.chanceToExplode = 25;
            }
        }

        private static int Roll(Random random, int min, int max, StunGrenadeItem item)
        {
            int result = random.Next(min, max);

            // For an egg draw over 0 to 100, the raw result goes to Rules.EggExplodes: true
            // returns 0 and false returns 100, the range's two ends. Any other range or item gets
            // the raw draw.
            return IsEgg(item) && min == 0 && max == 100 ? Rules.EggExplodes(result) ? 0 : 100 : result;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var next = AccessTools.Method(typeof(Random), nameof(Random.Next), [typeof(int), typeof(int)]);

            var changed = 0;

            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(next))
                {
                    // The RPC is an instance method, so Ldarg_0 pushes the item after random, min
                    // and max are already on the stack. That matches Roll's four parameters in
                    // order.
                    var load = new CodeInstruction(OpCodes.Ldarg_0);

                    // Branches that targeted the Next call now land on the new load, so the item
                    // is pushed on every path that reaches the call.
                    load.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();

                    // Exception blocks move with the labels so that any try or catch boundary
                    // still starts at the first instruction of the call sequence.
                    load.blocks.AddRange(instruction.blocks);
                    instruction.blocks.Clear();

                    yield return load;

                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(EggPatch), nameof(Roll));
                    ++changed;
                }

                yield return instruction;
            }

            // When no call matched, the patch fails loudly instead of leaving the egg with only
            // the changed chanceToExplode.
            if (changed == 0)
            {
                throw new InvalidOperationException("Couldn't change egg explode chance!!");
            }
        }
    }
}
