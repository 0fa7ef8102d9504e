/*
 * Stops native crafting controls that CraftingPanel hides from being pressed or focused. One
 * prefix on the craft button lets the native handler run only when ForgeQuality does not block the
 * selected recipe at the current station and CraftingPanel.NativeCraft agrees. A second,
 * first-priority prefix on EventSystem.SetSelectedGameObject intercepts focus landing on a hidden
 * control and either drops it or redirects it.
 */
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyriBex.Crafting;

internal static class HiddenNativeControls
{
    internal static void Init()
    {
        var harmony = new Harmony("miteren.cyribex.crafting.hiddencontrols");
        harmony.PatchAll(typeof(Patches));
        LedgerTrack.Patch(harmony, "crafting hidden controls");
    }

    private static bool Hidden(Transform target) => CraftingPanel.NativeHidden(target);

    private static class Patches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftPressed))]
        private static bool Craft(InventoryGui __instance, bool __runOriginal = true)
        {
            // Returning false skips the native OnCraftPressed; checking __runOriginal keeps a skip
            // requested by an earlier prefix.
            return __runOriginal && !ForgeQuality.Blocked(__instance.m_selectedRecipe.ItemData, Player.m_localPlayer?.GetCurrentCraftingStation()) && CraftingPanel.NativeCraft(__instance);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(EventSystem), nameof(EventSystem.SetSelectedGameObject), typeof(GameObject), typeof(BaseEventData))]
        [HarmonyPriority(Priority.First)]
        private static bool Selecting(ref GameObject selected, bool __runOriginal = true)
        {
            // An earlier prefix has already cancelled the selection, so it stays cancelled.
            if (!__runOriginal) return false;

            if (selected == null || !HiddenNativeControls.Hidden(selected.transform)) return true;
            // With mouse or keyboard, selecting a hidden control is simply dropped. On a gamepad,
            // focus moves to CraftingPanel's replacement instead, and is dropped if there is none.
            if (!ZInput.IsGamepadActive()) return false;
            var replacement = CraftingPanel.NativeReplacement(selected.transform);
            if (replacement == null) return false;
            selected = replacement;
            return true;
        }
    }
}
