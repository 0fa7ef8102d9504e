/*
 * Lets the player scale crafting time and override the rested delay through two local sliders and
 * Harmony patches. Init creates the settings, applies the patches and registers a ledger cleanup
 * that nulls both settings, after which the patches fall back to speed 1 and the native delay. For
 * the rested delay, a prefix stores the native value in __state and writes the configured one, and
 * a finalizer writes the stored value back once the game's update ends.
 */
using HarmonyLib;
using CyriBex.Core;

namespace CyriBex.Crafting
{
    /// <summary>Pure timing limits for crafting and rest settings.</summary>
    public static class CraftTimingRules
    {
        /// <summary>The effective craft-time multiplier.</summary>
        /// <param name="configured">The configured multiplier.</param>
        /// <returns>Finite values clamped to 0.1–10; invalid values give 1.</returns>
        public static float Speed(float configured)
            => float.IsNaN(configured) || float.IsInfinity(configured)
                ? 1f
                : System.Math.Max(0.1f, System.Math.Min(10, configured));

        /// <summary>The effective rest activation delay.</summary>
        /// <remarks>Zero or an invalid value keeps Valheim's native delay; other values are clamped to 1–60 seconds.</remarks>
        public static float Delay(float native, float configured)
            => configured <= 0f || float.IsNaN(configured) || float.IsInfinity(configured)
                ? native
                : System.Math.Max(1f, System.Math.Min(60f, configured));
    }

    /// <summary>The player's own craft-time and rested-delay controls.</summary>
    internal static class CraftTiming
    {
        /// <summary>
        /// Null before Init and after the ledger cleanup; the patches then read null as the
        /// defaults.
        /// </summary>
        private static Setting<float> _speed;
        private static Setting<float> _delay;

        internal static void Init(SettingsPage page)
        {
            _speed = page.Slider(
                "craft_speed",
                "Craft speed",
                1f,
                0.1f,
                10f,
                0.1f,
                SettingPolicy.Local,
                true);
            _delay = page.Slider(
                "rested_delay",
                "Rested delay",
                0f,
                0f,
                60f,
                1f,
                SettingPolicy.Local,
                true);
            // A value of 0 keeps the native delay because Delay returns native for any configured
            // value at or below zero.
            page.LabelZero(_delay, "Native");
            var harmony = new Harmony("miteren.cyribex.crafting.timing");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "crafting timing");
            Ledger.Add("crafting timing settings", () =>
            {
                _speed = null;
                _delay = null;
            });
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
            [HarmonyPrefix]
            private static void Craft(ref float dt)
            {
                // Scaling the frame time passed to the recipe update scales crafting speed; at
                // speed 2 a 0.02 s frame counts as 0.04 s. Speed clamps the value, and NaN or
                // infinity becomes 1.
                dt *= CraftTimingRules.Speed(_speed == null ? 1f : _speed.Value);
            }

            [HarmonyPatch(typeof(SE_Cozy), "UpdateStatusEffect")]
            [HarmonyPrefix]
            private static void Rest(SE_Cozy __instance, out float __state)
            {
                // The native delay is kept in __state so the finalizer can restore it.
                __state = __instance.m_delay;
                __instance.m_delay = CraftTimingRules.Delay(
                    __state,
                    _delay == null ? 0f : _delay.Value);
            }

            [HarmonyPatch(typeof(SE_Cozy), "UpdateStatusEffect")]
            [HarmonyFinalizer]
            private static void RestDone(SE_Cozy __instance, float __state)
            {
                // A finalizer runs even when UpdateStatusEffect throws, so the override lasts for
                // one call only and the next prefix captures the native delay, not the previous
                // override.
                __instance.m_delay = __state;
            }
        }
    }
}
