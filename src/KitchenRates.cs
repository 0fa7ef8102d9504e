/*
 * Scales cooking, fermenting and sap collection by a lobby-policy kitchen rate, and can stop
 * cooking stations from overcooking. Transpilers insert a Duration call after each read of the
 * cook-time and sap-time fields. A prefix swaps the fermenter tap delay for a scaled value during
 * RPC_Tap, and a postfix scales the reported fermentation time. Prefix/finalizer pairs save fields
 * in __state and restore them, so changes last only for the patched call. The ledger entry clears
 * both settings, after which Rate falls back to 1 and burning is allowed again.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Crafting;

internal static class KitchenRates
{
    private static Setting<float> _rate;
    private static Setting<bool> _noBurn;
    private static float Rate => _rate != null ? _rate.Value : 1f;

    internal static void Init(SettingsPage page)
    {
        // Slider arguments: default 1, range 0.1 to 10, step 0.1.
        _rate = page.Slider("kitchen_rate", "Kitchen rate", 1, 0.1f, 10, 0.1f, SettingPolicy.LocalLobby);
        _noBurn = page.Toggle("kitchen_no_burn", "Food never burns", false, SettingPolicy.LocalLobby);
        var harmony = new Harmony("miteren.cyribex.crafting.kitchenrates");
        harmony.PatchAll(typeof(Patches));
        LedgerTrack.Patch(harmony, "crafting kitchen rates");
        Ledger.Add("crafting kitchen settings", () => { _rate = null; _noBurn = null; });
    }

    /// <summary>
    /// Divides the native time by CraftTimingRules.Speed(rate). If Speed returns 2, a 25 s cook
    /// becomes 12.5 s.
    /// </summary>
    private static float Duration(float native) => KitchenRules.Duration(native, Rate);

    private static class Patches
    {
        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.UpdateCooking))]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Cooking(IEnumerable<CodeInstruction> instructions)
        {
            var field = AccessTools.Field(typeof(CookingStation.ItemConversion), nameof(CookingStation.ItemConversion.m_cookTime));
            int found = 0;
            foreach (var instruction in instructions)
            {
                yield return instruction;
                // The call is emitted right after the field load, so Duration consumes the loaded
                // float and leaves the scaled value for the instruction that used it.
                if (instruction.LoadsField(field)) { found++; yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(KitchenRates), nameof(KitchenRates.Duration))); }
            }
            // Any count other than two throws while Harmony enumerates the patch, so a changed
            // UpdateCooking fails outright instead of scaling only some of its reads.
            if (found != 2) throw new InvalidOperationException("Kitchen rate: expected two cook time reads, found " + found);
        }

        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.UpdateCooking))]
        [HarmonyPrefix]
        private static void NoBurn(CookingStation __instance, out bool __state)
        {
            // The original overcook flag is kept in __state so NoBurnDone can put it back.
            __state = __instance.m_canOvercookItems;
            if (_noBurn != null && _noBurn.Value) __instance.m_canOvercookItems = false;
        }

        /// <summary>
        /// A finalizer runs even if UpdateCooking throws, so the station's flag is restored either
        /// way.
        /// </summary>
        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.UpdateCooking))]
        [HarmonyFinalizer]
        private static void NoBurnDone(CookingStation __instance, bool __state) => __instance.m_canOvercookItems = __state;

        [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.RPC_Tap))]
        [HarmonyPrefix]
        private static void Tap(Fermenter __instance, out float __state) { __state = __instance.m_tapDelay; __instance.m_tapDelay = Duration(__state); }

        [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.RPC_Tap))]
        [HarmonyFinalizer]
        private static void TapDone(Fermenter __instance, float __state) => __instance.m_tapDelay = __state;

        /// <summary>
        /// Multiplies where Duration divides, so a faster rate makes fermentation appear further
        /// along.
        /// </summary>
        [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.GetFermentationTime))]
        [HarmonyPostfix]
        private static void Ferment(ref double __result) => __result = KitchenRules.Elapsed(__result, Rate);

        [HarmonyPatch(typeof(SapCollector), nameof(SapCollector.UpdateTick))]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Sap(IEnumerable<CodeInstruction> instructions)
        {
            var field = AccessTools.Field(typeof(SapCollector), nameof(SapCollector.m_secPerUnit));
            int found = 0;
            foreach (var instruction in instructions)
            {
                yield return instruction;
                if (instruction.LoadsField(field)) { found++; yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(KitchenRates), nameof(KitchenRates.Duration))); }
            }
            // The same two-read guard as in Cooking, applied to UpdateTick.
            if (found != 2) throw new InvalidOperationException("Kitchen rate: expected two sap time reads, found " + found);
        }
    }
}

public static class KitchenRules
{
    public static float Duration(float native, float rate) => native / CraftTimingRules.Speed(rate);
    public static double Elapsed(double native, float rate) => native * CraftTimingRules.Speed(rate);
}
