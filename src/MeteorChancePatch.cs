/*
 * Scales down one random roll in TimeOfDay.DecideRandomDayEvents. Each Random.Next(int, int) call
 * is swapped for Roll, which takes the same stack values with the Random instance first. Roll
 * divides draws over 0 to 1000 by ten, giving 0 to 99; for example, 537 becomes 53. Other ranges
 * pass through, and the transpiler throws if it swapped nothing.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;

namespace SolraTia
{
    [HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.DecideRandomDayEvents))]
    internal static class MeteorChancePatch
    {
        private static int Roll(Random random, int min, int max)
        {
            int roll = random.Next(min, max);

            return min == 0 && max == 1000 ? roll / 10 : roll;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var next = AccessTools.Method(typeof(Random), nameof(Random.Next), [typeof(int), typeof(int)]);
            var replacement = AccessTools.Method(typeof(MeteorChancePatch), nameof(Roll));

            var changed = 0;

            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(next))
                {
                    // The Random instance, min and max stay on the stack as Roll's arguments, so
                    // only the opcode and operand need to change.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    ++changed;
                }

                yield return instruction;
            }

            if (changed == 0)
            {
                throw new InvalidOperationException("Meteor event random roll was not found.");
            }
        }
    }
}
