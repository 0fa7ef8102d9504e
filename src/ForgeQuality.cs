/*
 * Hides and blocks upgrades at upgrader stations once an item's quality reaches a configured cap.
 * Blocked combines the two shared settings through ForgeQualityRules. The AddRecipeToList prefix
 * keeps blocked recipes out of the list, and the UpdateRecipe prefix rebuilds the crafting panel
 * when a setting changed or the selected recipe is blocked.
 */
using HarmonyLib;
using CyriBex.Core;
using CyriBex.UI;
using UnityEngine;

namespace CyriBex.Crafting
{
    /// <summary>
    /// Caps the quality an upgrading station can raise an item to. The recipe-list filter and the
    /// crafting updater both read the installed settings and one shared predicate.
    /// </summary>
    internal static class ForgeQuality
    {
        private static Setting<bool> _enabled;
        private static Setting<float> _maximum;
        /// <summary>
        /// Set by either setting's Changed event and cleared by the next panel rebuild at an
        /// upgrader station, so a change reaches a panel that is already open.
        /// </summary>
        private static bool _refresh;

        internal static void Init(SettingsPage page)
        {
            _enabled = page.Toggle("forge_cap", "Cap Forge quality", ForgeQualityRules.DefaultEnabled, SettingPolicy.Shared);
            _maximum = page.Slider(
                "forge_max_quality",
                "Forge max quality",
                ForgeQualityRules.DefaultMaximum,
                ForgeQualityRules.Minimum,
                ForgeQualityRules.Maximum,
                1f,
                SettingPolicy.Shared);
            page.Depends(_maximum, _enabled);
            _enabled.Changed += Refresh;
            _maximum.Changed += Refresh;
            Harmony harmony = new Harmony("miteren.cyribex.crafting.forgequality");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "forge quality");
            // Unsubscribes before nulling the settings, and drops any pending rebuild.
            Ledger.Add("forge quality settings", () =>
            {
                _enabled.Changed -= Refresh;
                _maximum.Changed -= Refresh;
                _enabled = null;
                _maximum = null;
                _refresh = false;
            });
        }

        private static void Refresh() => _refresh = true;

        internal static bool Blocked(ItemDrop.ItemData item, CraftingStation station)
        {
            if (item == null || station == null || !station.m_upgrader) { return false; }
            // With the settings gone, the defaults apply: enabled, with a cap of 10.
            int? limit = ForgeQualityRules.Limit(_enabled?.Value ?? ForgeQualityRules.DefaultEnabled, _maximum?.Value ?? ForgeQualityRules.DefaultMaximum);
            // Example: with a cap of 10, an item at quality 10 is blocked, while one at 9 may
            // still be upgraded to 10.
            return ForgeQualityRules.BlocksUpgrade(item.m_quality, true, limit);
        }

        private static class Patches
        {
            [HarmonyPrefix]
            [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.AddRecipeToList))]
            private static bool Add(Player player, ItemDrop.ItemData item, bool __runOriginal = true)
            {
                // Returning false skips adding the recipe; a false __runOriginal from an earlier
                // prefix is kept, and a null item is let through.
                return __runOriginal && (item == null || !Blocked(item, player.GetCurrentCraftingStation()));
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
            private static void RefreshList(InventoryGui __instance, Player player, bool __runOriginal = true)
            {
                if (!__runOriginal) { return; }
                CraftingStation station = player.GetCurrentCraftingStation();
                // Acts only at upgrader stations, and never while m_craftTimer is non-negative.
                if (station == null || !station.m_upgrader || __instance.m_craftTimer >= 0f) { return; }
                if (!_refresh && !Blocked(__instance.m_selectedRecipe.ItemData, station)) { return; }
                // Clearing the flag before the rebuild means one settings change causes one
                // rebuild.
                _refresh = false;
                __instance.UpdateCraftingPanel(false);
            }
        }
    }

    /// <summary>
    /// Decides whether an upgrading station refuses an item that already reached the configured quality.
    /// </summary>
    public static class ForgeQualityRules
    {
        public const bool DefaultEnabled = true;
        public const int DefaultMaximum = 10;
        public const int Minimum = 5;
        public const int Maximum = 100;

        /// <summary>
        /// Disabled yields null, which never blocks. NaN falls back to the default 10, and the
        /// value is snapped between 5 and 100 in steps of 1 before it is cast to int.
        /// </summary>
        public static int? Limit(bool enabled, float configured)
            => enabled ? (int)SliderMath.Snap(float.IsNaN(configured) ? DefaultMaximum : configured, Minimum, Maximum, 1f) : null;

        public static bool BlocksUpgrade(int currentQuality, bool upgrader, int? forgeLimit)
            => upgrader && forgeLimit.HasValue && currentQuality >= forgeLimit.Value;
    }
}
