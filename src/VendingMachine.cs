/*
 * Harmony patches apply the plugin's flags to the local player: a pill-eaten hook, zero weight,
 * larger injuries and harsher falls while fragile, scaled gravity, and input rewriting. All but
 * the input patch check the local character before acting. The input patch clears or injects
 * buttons in a fixed order, and a later step can undo an earlier one.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace VendingMachineMod
{
    [HarmonyPatch(typeof(Item), "Consume")]
    internal static class P_PillConsume
    {
        [HarmonyPrefix]
        static void Pre(Item __instance, int consumerID)
        {
            try
            {
                // Runs before Consume, and only for pills eaten by the character whose view ID
                // matches the local one. Exceptions are logged so Consume still runs.
                if (!Plugin.IsPill(__instance) || Plugin.Inst == null) return;
                var me = Character.localCharacter;
                if (me == null || me.photonView == null || me.photonView.ViewID != consumerID) return;
                Plugin.Inst.OnPillEaten(__instance);
            }
            catch (Exception e) { Debug.LogError("[VendingMachine] Pill consume failed: " + e); }
        }
    }

    [HarmonyPatch(typeof(CharacterAfflictions), "UpdateWeight")]
    internal static class P_Weight
    {
        /// <summary>
        /// Runs after UpdateWeight has recomputed, so a Weight of 0 replaces whatever it set.
        /// </summary>
        [HarmonyPostfix]
        static void Post(CharacterAfflictions __instance)
        {
            if (Plugin.NoWeight && __instance.character != null && __instance.character.IsLocal)
                __instance.SetStatus(CharacterAfflictions.STATUSTYPE.Weight, 0f, true);
        }
    }

    [HarmonyPatch(typeof(CharacterAfflictions), "AddStatus")]
    internal static class P_Fragile
    {
        /// <summary>
        /// Through ref amount the prefix changes the injury added: 0.1 with multiplier 2 becomes
        /// 0.2.
        /// </summary>
        [HarmonyPrefix]
        static void Pre(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, ref float amount)
        {
            if (Plugin.Fragile && statusType == CharacterAfflictions.STATUSTYPE.Injury
                && __instance.character != null && __instance.character.IsLocal)
                amount *= Plugin.FragileMultiplier.Value;
        }
    }

    [HarmonyPatch(typeof(CharacterMovement), "FallTime")]
    internal static class P_FallTime
    {
        [HarmonyPostfix]
        static void Post(CharacterMovement __instance, ref float __result)
        {
            if (!Plugin.Fragile) return;
            var ch = __instance.GetComponent<Character>();
            // Adds FragileFallBonus to the value FallTime returns.
            if (ch != null && ch.IsLocal) __result += Plugin.FragileFallBonus.Value;
        }
    }

    [HarmonyPatch(typeof(CharacterMovement), "MaxVelDmg")]
    internal static class P_MaxVel
    {
        [HarmonyPostfix]
        static void Post(CharacterMovement __instance, ref float __result)
        {
            if (!Plugin.Fragile) return;
            var ch = __instance.GetComponent<Character>();
            // The result is raised to at least FragileMinVelDmg, and larger values are left alone.
            if (ch != null && ch.IsLocal) __result = Mathf.Max(__result, Plugin.FragileMinVelDmg.Value);
        }
    }

    [HarmonyPatch(typeof(CharacterMovement), "Gravity")]
    internal static class P_LowGravity
    {
        [HarmonyPostfix]
        static void Post(CharacterMovement __instance, ref float __result)
        {
            // Scales only the local player's gravity: scale 0.5 halves it.
            if (!Plugin.LowGrav) return;
            var ch = __instance.GetComponent<Character>();
            if (ch != null && ch.IsLocal) __result *= Plugin.GravityScale.Value;
        }
    }

    [HarmonyPatch(typeof(CharacterInput), "Sample")]
    internal static class P_Input
    {
        /// <summary>
        /// Runs after Sample fills the input, so later readers see these rewritten values.
        /// </summary>
        [HarmonyPostfix]
        static void Post(CharacterInput __instance)
        {
            // While the panel or phone is open, every listed input is cleared and the later steps
            // are skipped.
            if (Plugin.PanelOpen || Plugin.PhoneOpen)
            {
                // открытое окно забирает весь ввод
                __instance.movementInput = Vector2.zero;
                __instance.lookInput = Vector2.zero;
                __instance.jumpWasPressed = false;
                __instance.jumpIsPressed = false;
                __instance.usePrimaryWasPressed = false;
                __instance.usePrimaryIsPressed = false;
                __instance.useSecondaryWasPressed = false;
                __instance.useSecondaryIsPressed = false;
                __instance.interactWasPressed = false;
                __instance.interactIsPressed = false;
                return;
            }
            // The flag is consumed, so a single sample gets a jump press.
            if (Plugin.HiccupJump)
            {
                Plugin.HiccupJump = false;
                __instance.jumpWasPressed = true;
                __instance.jumpIsPressed = true;
            }
            // While the carpet is held, a primary press only sets CarpetToggleRequested, and both
            // use buttons are cleared.
            if (Plugin.HoldingCarpet())
            {
                if (__instance.usePrimaryWasPressed) Plugin.CarpetToggleRequested = true;
                __instance.usePrimaryWasPressed = false;
                __instance.usePrimaryIsPressed = false;
                __instance.useSecondaryWasPressed = false;
                __instance.useSecondaryIsPressed = false;
            }
            if (Plugin.Inverted)
            {
                __instance.movementInput = -__instance.movementInput;
                __instance.lookInput = -__instance.lookInput;
            }
            // Runs last, so flight cancels movement, sprint, crouch and even the injected hiccup
            // jump, while look input is kept.
            if (Plugin.AnyFlight)
            {
                __instance.movementInput = Vector2.zero;
                __instance.jumpWasPressed = false;
                __instance.jumpIsPressed = false;
                __instance.sprintIsPressed = false;
                __instance.sprintWasPressed = false;
                __instance.sprintToggleWasPressed = false;
                __instance.crouchIsPressed = false;
                __instance.crouchWasPressed = false;
                __instance.crouchToggleWasPressed = false;
            }
        }
    }
}
