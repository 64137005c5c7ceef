/*
 * Harmony hooks tie the mod to the round lifecycle. They bind enemy events when StartOfRound
 * starts, run the landing coroutine after the ship lands, check the Embrion clock after every
 * RoundManager update, and clean up before ShipHasLeft runs. They also set the indoor or outdoor
 * flag of listed enemies per moon, and rewrite the Jester's area checks so they compare it with
 * the player.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;

namespace SolraTia;

[HarmonyPatch(typeof(StartOfRound), "Start")]
internal static class BindEnemyEventsPatch
{
    private static void Postfix() => EnemyEvents.Bind();
}

[HarmonyPatch(typeof(StartOfRound), "OnShipLandedMiscEvents")]
internal static class LandPatch
{
    private static void Postfix() => Plugin.Instance.StartCoroutine(Landings.Land());
}

[HarmonyPatch(typeof(EnemyAI), "Start")]
internal static class EnemyLocationPatch
{
    /// <summary>
    /// Each moon lists the enemy classes whose indoor or outdoor flag is set from height when they
    /// start.
    /// </summary>
    private static bool Applies(EnemyAI enemy) => Content.Moon switch
    {
        "Experimentation" => enemy is FlowerSnakeEnemy,
        "Assurance" => enemy is ButlerBeesEnemyAI,
        "Vow" => enemy is SpringManAI,
        "Offense" => enemy is CrawlerAI,
        "Adamance" => enemy is HoarderBugAI,
        "Dine" => enemy is ClaySurgeonAI,
        "Embrion" => enemy is PufferAI || enemy is JesterAI,
        _ => false
    };

    private static void Postfix(EnemyAI __instance)
    {
        // A height above -80 counts as outside: y = 12 becomes outside, and y = -120 becomes
        // inside.
        if (Levels.s_ready && Applies(__instance)) __instance.SetEnemyOutside(__instance.transform.position.y > -80f);
    }
}

[HarmonyPatch(typeof(JesterAI), "Update")]
internal static class JesterLocationPatch
{
    /// <summary>
    /// This is true when both are indoors or both outdoors; for example, an inside player and a
    /// jester with isOutside false gives true != false, which is true.
    /// </summary>
    private static bool SameArea(GameNetcodeStuff.PlayerControllerB player, JesterAI jester)
        => player.isInsideFactory != jester.isOutside;

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        System.Reflection.FieldInfo area = AccessTools.Field(typeof(GameNetcodeStuff.PlayerControllerB), nameof(GameNetcodeStuff.PlayerControllerB.isInsideFactory));
        foreach (CodeInstruction instruction in instructions)
        {
            // Each load of isInsideFactory in Update, for whichever player, becomes
            // SameArea(player, this). The player is already on the stack, Ldarg_0 pushes the
            // jester, and the call leaves a bool where the field's bool was.
            if (!instruction.LoadsField(area))
            {
                yield return instruction;
                continue;
            }

            CodeInstruction load = new(OpCodes.Ldarg_0);
            // Moving labels and exception blocks onto the inserted load makes branches that
            // targeted the field read land before both arguments are pushed.
            load.labels.AddRange(instruction.labels); instruction.labels.Clear();
            load.blocks.AddRange(instruction.blocks); instruction.blocks.Clear();
            yield return load;
            instruction.opcode = OpCodes.Call;
            instruction.operand = AccessTools.Method(typeof(JesterLocationPatch), nameof(SameArea));
            yield return instruction;
        }
    }
}

[HarmonyPatch(typeof(RoundManager), "Update")]
internal static class ClockPatch
{
    private static void Postfix() => Landings.Clock();
}

[HarmonyPatch(typeof(StartOfRound), "ShipHasLeft")]
internal static class LeavePatch
{
    private static void Prefix() => Landings.Cleanup();
}
