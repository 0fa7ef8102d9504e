/*
 * Makes player-placed torches report that they are not burning outside night when the night-only
 * setting is on, through a postfix on Fireplace.IsBurning. Only true results are changed, so a
 * torch that is really out stays out.
 */
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Crafting;

internal static class NightTorches
{
    private static Setting<bool> _night;
    internal static bool Enabled => _night != null && _night.Value;

    /// <summary>
    /// True only for Fireplace components whose prefab name EverlitRules treats as torch-like.
    /// </summary>
    internal static bool IsTorch(Component station) => station is Fireplace && EverlitRules.TorchLike(Utils.GetPrefabName(station.gameObject));

    internal static void Init(SettingsPage page)
    {
        _night = page.Toggle("night_torches", "Night-only torches", false, SettingPolicy.LocalLobby);
        var harmony = new Harmony("miteren.cyribex.crafting.nighttorches");
        harmony.PatchAll(typeof(Patches));
        LedgerTrack.Patch(harmony, "crafting night torches");
        Ledger.Add("crafting night torches settings", () => _night = null);
    }

    private static class Patches
    {
        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.IsBurning))]
        [HarmonyPostfix]
        private static void Burning(Fireplace __instance, ref bool __result)
        {
            // A fireplace without a Piece counts as not player-placed and keeps burning. Without
            // an EnvMan the result is left alone.
            if (__result && Enabled && EnvMan.instance != null && NightTorchRules.Suppress(true, IsTorch(__instance), __instance.GetComponent<Piece>()?.IsPlacedByPlayer() ?? false, EnvMan.IsNight())) __result = false;
        }
    }
}
