/*
 * Tracks which enemy is running its player-collision handler and changes the damage that results.
 * A puffer hit kills the player outright, while a hoarding bug or baboon hit that lowers health
 * makes the player drop the held item.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using GameNetcodeStuff;
using UnityEngine;

namespace SolraTia;

[HarmonyPatch]
internal static class AttackScope
{
    /// <summary>
    /// The field is null outside any patched collision handler, and it is per thread.
    /// </summary>
    [ThreadStatic] internal static EnemyAI? t_attacker;

    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(PufferAI), "OnCollideWithPlayer");
        yield return AccessTools.Method(typeof(HoarderBugAI), "OnCollideWithPlayer");
        yield return AccessTools.Method(typeof(BaboonBirdAI), "OnCollideWithPlayer");
    }

    private static void Prefix(EnemyAI __instance, out EnemyAI? __state)
    {
        // Saving the previous value lets a nested collision restore the outer attacker instead of
        // clearing it.
        __state = t_attacker;
        t_attacker = __instance;
    }

    /// <summary>
    /// Finalizer runs even when the original throws, so t_attacker never outlives the call;
    /// returning __exception passes any error on unchanged.
    /// </summary>
    private static Exception? Finalizer(EnemyAI? __state, Exception? __exception)
    {
        t_attacker = __state;
        return __exception;
    }
}

[HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
internal static class DamagePatch
{
    private static bool Prefix(PlayerControllerB __instance, int damageNumber, out int __state)
    {
        __state = __instance.health;

        // Returning false skips the original DamagePlayer, so on the owner's machine the hit
        // becomes a Mauling death instead of damage.
        if (damageNumber > 0 && __instance.IsOwner && !__instance.isPlayerDead
            && AttackScope.t_attacker is PufferAI)
        {
            __instance.KillPlayer(Vector3.zero, true, CauseOfDeath.Mauling);
            return false;
        }

        return true;
    }

    private static void Postfix(PlayerControllerB __instance, int __state)
    {
        // Comparing with the pre-damage health confirms a hit actually landed, for example 100
        // dropping to 80; a blocked hit leaves the item held.
        if (__instance.IsOwner && !__instance.isPlayerDead && __instance.health < __state
            && (AttackScope.t_attacker is HoarderBugAI || AttackScope.t_attacker is BaboonBirdAI)
            && __instance.currentlyHeldObjectServer != null)
            __instance.DiscardHeldObject(false);
    }
}
