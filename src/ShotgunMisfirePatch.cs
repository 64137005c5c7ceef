/*
 * Makes the shotgun's misfire countdown run five times faster. The transpiler finds the IL
 * sequence that loads misfireTimer, reads Time.deltaTime, subtracts and stores misfireTimer. It
 * inserts a multiply by 5 after deltaTime, so each frame subtracts deltaTime * 5. It requires
 * exactly one match and throws otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace SolraTia
{
    [HarmonyPatch(typeof(ShotgunItem), nameof(ShotgunItem.Update))]
    internal static class ShotgunMisfirePatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> sequence = instructions.ToList();
            var timer = AccessTools.Field(typeof(ShotgunItem), nameof(ShotgunItem.misfireTimer));
            var delta = AccessTools.PropertyGetter(typeof(Time), nameof(Time.deltaTime));
            var scaled = 0;

            // Stopping at Count - 3 keeps i + 3 inside the list for the four-instruction check.
            for (var i = 0; i < sequence.Count - 3; ++i)
            {
                if (!sequence[i].LoadsField(timer) || !sequence[i + 1].Calls(delta) || !(sequence[i + 2].opcode == OpCodes.Sub) ||
                    !sequence[i + 3].StoresField(timer))
                {
                    continue;
                }

                // After insertion the order is load, deltaTime, 5, mul, sub, store. Adding 5 here
                // plus the loop's ++i moves i from the load to the instruction just past the
                // store.
                sequence.InsertRange(i + 2, [new CodeInstruction(OpCodes.Ldc_R4, 5f), new CodeInstruction(OpCodes.Mul)]);
                ++scaled;
                i += 5;
            }

            if (scaled != 1)
            {
                throw new InvalidOperationException($"Expected one shotgun misfire countdown, found {scaled}.");
            }

            return sequence;
        }
    }
}
