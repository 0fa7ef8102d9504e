/*
 * Extends how far a player can use and hover crafting stations by a clamped multiplier taken from
 * a saved slider. Postfixes replace the use-distance test with the station's base distance times
 * the multiplier. They also add to the hover offset whatever that distance exceeds the player's
 * interact distance. Both do nothing once the ledger callback has cleared the setting.
 */
using System; using HarmonyLib; using UnityEngine;
using CyriBex.Core;
namespace CyriBex.Crafting
{
    /// <summary>Adds distance to crafting stations.</summary>
    public static class StationReach
    {
        /// <summary>Distance multiplier applied to all crafting stations. Default 2.5x.</summary>
        public static float Multiplier => _multiplier!=null?StationReachRules.ClampMultiplier(_multiplier.Value):StationReachRules.DefaultMultiplier;
        /// <summary>Player's current interact distance (base when unknown).</summary>
        private static float InteractDistance =>
            Player.m_localPlayer!=null?Player.m_localPlayer.m_maxInteractDistance:StationReachRules.BaseInteractDistance;
        private static Setting<float> _multiplier;
        private static Harmony _harmony;
        public static void Init(SettingsPage page)
        {
            _multiplier=page.Slider("station_reach","Station reach",StationReachRules.DefaultMultiplier,StationReachRules.MinMultiplier,StationReachRules.MaxMultiplier,StationReachRules.MultiplierStep,SettingPolicy.UsableEverywhere,saved:true);
            _harmony=new Harmony("miteren.cyribex.crafting.stationreach");_harmony.PatchAll(typeof(Patches));LedgerTrack.Patch(_harmony,"crafting station reach");
            // Clearing the setting turns both postfixes into pass-throughs.
            Ledger.Add("crafting station reach state",()=>{_multiplier=null;});
        }
        /// <summary>
        /// These figures use the 2 m default rather than any one station's distance.
        /// </summary>
        internal static string Describe()=>"reach multiplier=" + Multiplier.ToString("0.#") +
            " use=" + StationReachRules.UseDistance(StationReachRules.DefaultUseDistance,Multiplier).ToString("0.#") +
            " hover=" + StationReachRules.HoverReach(StationReachRules.DefaultUseDistance,Multiplier,InteractDistance).ToString("0.#");

        private static class Patches
        {
            [HarmonyPatch(typeof(CraftingStation),nameof(CraftingStation.InUseDistance)),HarmonyPostfix]
            static void InUseDistance(CraftingStation __instance,Humanoid human,ref bool __result)
            {
                if(_multiplier==null)return;
                // The game's answer is replaced, not combined: with base 2 and multiplier 2.5, the
                // station is in use strictly under 5 m.
                __result=Vector3.Distance(human.transform.position,__instance.transform.position)<StationReachRules.UseDistance(__instance.m_useDistance,Multiplier);
            }
            [HarmonyPatch(typeof(CraftingStation),nameof(CraftingStation.GetHoverOffset)),HarmonyPostfix]
            static void GetHoverOffset(CraftingStation __instance,ref float __result)
            {
                if(_multiplier==null)return;
                // Base 2, multiplier 2.5 and interact distance 3.5 add 1.5. At multiplier 1 the
                // difference is negative and clamped to 0, leaving the game's offset unchanged.
                __result+=StationReachRules.HoverOffset(__instance.m_useDistance,Multiplier,InteractDistance);
            }
        }
    }

    /// <summary>Pure logic for station reach - testable without Unity.</summary>
    public static class StationReachRules
    {
        /// <summary>Default multiplier: 2.5x.</summary>
        public const float DefaultMultiplier = 2.5f;
        /// <summary>Minimum multiplier.</summary>
        public const float MinMultiplier = 1f;
        /// <summary>Maximum multiplier.</summary>
        public const float MaxMultiplier = 10f;
        /// <summary>Increment step.</summary>
        public const float MultiplierStep = 0.5f;
        /// <summary>Base use distance (2 meters).</summary>
        public const float DefaultUseDistance = 2f;
        /// <summary>Base interact distance (3.5 meters).</summary>
        public const float BaseInteractDistance = 3.5f;

        /// <summary>Clamp multiplier to valid range.</summary>
        public static float ClampMultiplier(float multiplier)
        {
            // Values outside 1–10 go to the nearer bound, so 12 becomes 10 and 0.5 becomes 1.
            return Math.Max(MinMultiplier, Math.Min(MaxMultiplier, multiplier));
        }

        /// <summary>Calculate use distance with multiplier.</summary>
        public static float UseDistance(float baseUse, float multiplier)
        {
            // Clamps again, so callers may pass a raw value.
            return baseUse * ClampMultiplier(multiplier);
        }

        /// <summary>Calculate hover offset with multiplier.</summary>
        public static float HoverOffset(float baseUse, float multiplier, float interactDistance)
        {
            return Math.Max(0f, UseDistance(baseUse, multiplier) - interactDistance);
        }

        /// <summary>Calculate total hover reach.</summary>
        public static float HoverReach(float baseUse, float multiplier, float interactDistance)
        {
            // Equals the larger of the interact distance and the scaled use distance.
            return interactDistance + HoverOffset(baseUse, multiplier, interactDistance);
        }
    }
}
