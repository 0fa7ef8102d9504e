/*
 * Lets the alternate use of a smelter's ore or fuel switch fill the station in one go, and holds
 * the pure arithmetic behind it. Fill first works out the room left under the scaled capacity.
 * When the player's bag cannot cover that room, Pull asks StationChestInput to bring the shortfall
 * from chests, and a redo callback fills from the bag later. Otherwise FromBag adds bag items one
 * at a time through the station's own add methods. Switches are mapped to their station in Awake,
 * and the hover hint is cached per input layout.
 */
using HarmonyLib;
using CyriBex.Core;
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CyriBex.Crafting;

/// <summary>Pure room and pull calculations for a station's fill buttons.</summary>
public static class SmelterFillRules
{
    /// <summary>
    /// True only for a real owner, either local or matching the stamp that owner wrote. Owner 0
    /// means nobody owns the station, so it keeps native limits.
    /// </summary>
    public static bool SupportsCapacity(bool localOwner, long owner, long advertisedOwner)
        => owner != 0 && (localOwner || owner == advertisedOwner);

    /// <summary>Station counts are native item slots; null means no valid multiplier.</summary>
    public static int Capacity(int native, float? multiplier)
    {
        // A native limit of zero or below, or a missing multiplier, returns native unchanged.
        if (native <= 0 || multiplier is not float value) return native;
        // NaN counts as 2 steps. Other values are clamped to 1 through 10 and rounded, with ties
        // going to even. Example: native 10 with 3.6 gives 4 steps and 40; 0.5 clamps to 1 and
        // leaves 10; 2.5 rounds to 2.
        double steps = float.IsNaN(value) ? 2d
            : Math.Round((double)Math.Min(10f, Math.Max(1f, value)));
        // The product is taken in double and capped at int.MaxValue before the cast.
        return (int)Math.Min(int.MaxValue, native * steps);
    }

    /// <summary>
    /// The available count is also passed as the budget.
    /// </summary>
    public static int FillCount(float stored, int capacity, int available)
        => AutomationRules.FeedAmount(stored, capacity, available, available);

    /// <summary>
    /// Example: room 10 with 4 in the bag gives 6, and 12 in the bag gives 0; a negative bag count
    /// is treated as 0.
    /// </summary>
    public static int Shortfall(int room, int inBag) => Math.Max(0, room - Math.Max(0, inBag));

    /// <summary>
    /// Example: shortfall 6, held 20 and fit 3 give 3; the result is never negative.
    /// </summary>
    public static int PullAmount(int shortfall, int held, int fit)
        => Math.Max(0, Math.Min(shortfall, Math.Min(held, fit)));
}

/// <summary>Alternate use of a station's ore or fuel switch fills it from nearby chests
/// and the player's bag.</summary>
internal static class SmelterFill
{
    internal static void Init()
    {
        var harmony = new Harmony("miteren.cyribex.crafting.smelterfill");
        LedgerTrack.Patch(harmony, "crafting station fill");
        // SmelterCapacity installs its limit and owner patches on this same Harmony instance.
        SmelterCapacity.Init(harmony);
        harmony.PatchAll(typeof(Patches));
        Lang.Changed += ClearHoverHints;
        ZInput.OnInputLayoutChanged += ClearHoverHints;
        // The ledger reset unsubscribes the hint handlers, empties the hint cache and drops the
        // switch table.
        Ledger.Add("crafting station fill state", () =>
        {
            Lang.Changed -= ClearHoverHints;
            ZInput.OnInputLayoutChanged -= ClearHoverHints;
            ClearHoverHints();
            _stations = new ConditionalWeakTable<Switch, Smelter>();
        });
    }

    /// <summary>
    /// Passes int.MaxValue as both the available count and the budget, so only the stored level and
    /// the scaled capacity set the room.
    /// </summary>
    private static int Room(Smelter station, bool fuel) => fuel
        ? SmelterFillRules.FillCount(station.GetFuel(), SmelterCapacity.Fuel(station), int.MaxValue)
        : SmelterFillRules.FillCount(station.GetQueueSize(), SmelterCapacity.Ore(station), int.MaxValue);

    private static bool Fill(Smelter station, Switch button, Player player, bool fuel)
    {
        // A station with no owner is not filled.
        if (station.m_nview.GetZDO().GetOwner() == 0L) return false;
        int room = Room(station, fuel);
        if (room == 0)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        if (ChestCharge.Resuming(station)) return false;
        // While a chest request is in flight the use reports false; the bag part then runs later
        // through the redo callback built in Pull.
        if (Pull(station, button, player, fuel, room)) return false;
        return FromBag(station, button, player, fuel, room);
    }

    /// <summary>The station's own acceptance tests: fuel names, and ore reached through
    /// its conversion table, never a shared name.</summary>
    private static bool Accepts(Smelter station, ItemDrop.ItemData item, bool fuel)
    {
        // Items below the current world level are refused.
        if (item?.m_shared == null || item.m_worldLevel < Game.m_worldLevel) return false;
        return fuel
            ? item.m_shared.m_name == station.m_fuelItem.m_itemData.m_shared.m_name
            : item.m_dropPrefab != null && station.IsItemAllowed(item.m_dropPrefab.name);
    }

    /// <returns>True once a request is in flight; the placed run then waits for it.</returns>
    private static bool Pull(Smelter station, Switch button, Player player, bool fuel, int room)
    {
        if (!Automation.Cook || !Automation.FeedSmelters || !ChestSource.Enabled(player)
            || !Automation.StationEnabled(station)
            || (fuel && Everlit.Keeps(station))) return false;
        Inventory inventory = player.GetInventory();
        int held = 0;
        foreach (var item in inventory.GetAllItems())
            if (Accepts(station, item, fuel)) held += item.m_stack;
        // Chests are asked only for the part the bag cannot cover, so nothing is requested when
        // the bag already covers the room.
        int shortfall = SmelterFillRules.Shortfall(room, held);
        if (shortfall == 0) return false;
        bool mayAsk;
        var candidates = ChestSource.FeedSources(station, out mayAsk, true);
        var chosen = Pick(station, candidates, fuel);
        if (chosen == null) return false;
        // The world token is captured so that the redo does nothing once the world has changed.
        long world = RefundCustody.World();
        // The redo runs later, so it re-checks the player, station, switch, world, private-area
        // access and interaction reach, then recomputes the room before filling from the bag.
        Action redo = () =>
        {
            if (!Automation.Cook || !ChestSource.Enabled(player) || station == null || button == null
                || player.IsDead() || station.m_nview == null || !station.m_nview.IsValid()
                || world != RefundCustody.World()
                || !PrivateArea.CheckAccess(station.transform.position, 0, false, false)) return;
            float reach = player.m_maxInteractDistance + button.GetHoverOffset();
            if (Vector3.Distance(player.transform.position, button.transform.position) > reach) return;
            int now = Room(station, fuel);
            if (now > 0) FromBag(station, button, player, fuel, now);
        };
        return StationChestInput.BringFromStation(
            player, station, candidates, chosen, shortfall, redo);
    }

    /// <summary>
    /// For fuel, the first accepted item in chest order is picked. For ore, conversions are tried
    /// in table order, and the first chest item whose shared name matches and which the station
    /// accepts is picked.
    /// </summary>
    private static ItemDrop.ItemData Pick(Smelter station, Container[] chests, bool fuel)
    {
        if (fuel)
        {
            foreach (var chest in chests)
                foreach (var item in chest.GetInventory().GetAllItems())
                    if (Accepts(station, item, true)) return item;
            return null;
        }
        foreach (var conversion in station.m_conversion)
        {
            if (conversion?.m_from == null) continue;
            string name = conversion.m_from.m_itemData.m_shared.m_name;
            foreach (var chest in chests)
                foreach (var item in chest.GetInventory().GetAllItems())
                    if (item.m_shared.m_name == name && Accepts(station, item, false))
                        return item;
        }
        return null;
    }

    /// <summary>
    /// Adds one item per step through OnAddFuel or OnAddOre, whose limits are the scaled ones, for
    /// at most room steps. It stops when the bag has nothing suitable, telling the player only if
    /// nothing moved, or when the station's add refuses.
    /// </summary>
    private static bool FromBag(Smelter station, Switch button, Player player, bool fuel, int room)
    {
        Inventory inventory = player.GetInventory();
        int moved = 0;
        for (; moved < room; moved++)
        {
            var item = fuel
                ? inventory.GetItem(station.m_fuelItem.m_itemData.m_shared.m_name)
                : station.FindCookableItem(inventory);
            if (item == null)
            {
                if (moved == 0)
                    player.Message(MessageHud.MessageType.Center,
                        fuel ? "$msg_donthaveany " + station.m_fuelItem.m_itemData.m_shared.m_name
                             : "$msg_noprocessableitems");
                break;
            }
            if (!(fuel ? station.OnAddFuel(button, player, item)
                       : station.OnAddOre(button, player, item)))
                break;
        }
        return moved > 0;
    }

    /// <summary>
    /// Maps each ore or wood switch to its station; the weak table lets an entry go with its
    /// switch.
    /// </summary>
    private static ConditionalWeakTable<Switch, Smelter> _stations = new();

    // Hover text per localization generation and input layout, so a language
    // change or a rebound key never shows the old hint.
    private static readonly string[] HoverHints = new string[3];

    private static class Patches
    {
        [HarmonyPatch(typeof(ZInput), nameof(ZInput.ApplyRebind))]
        [HarmonyPostfix] private static void ReboundKey() => ClearHoverHints();

        [HarmonyPatch(typeof(ZInput), nameof(ZInput.ResetToDefault))]
        [HarmonyPostfix] private static void ResetBindings() => ClearHoverHints();

        [HarmonyPatch(typeof(Smelter), nameof(Smelter.Awake))]
        [HarmonyPostfix]
        private static void RegisterSwitches(Smelter __instance)
        {
            if (__instance.m_nview == null || !__instance.m_nview.IsValid()) return;
            if (__instance.m_addOreSwitch != null)
                _stations.GetValue(__instance.m_addOreSwitch, _ => __instance);
            if (__instance.m_addWoodSwitch != null)
                _stations.GetValue(__instance.m_addWoodSwitch, _ => __instance);
        }

        [HarmonyPatch(typeof(Switch), nameof(Switch.Interact))]
        [HarmonyPrefix]
        private static bool Interact(Switch __instance, Humanoid character, bool hold,
            bool alt, ref bool __result, bool __runOriginal = true)
        {
            // When an earlier prefix has already skipped the original, this one also skips it and
            // leaves __result as that prefix set it.
            if (!__runOriginal) return false;
            // Only the local player's alternate use on a registered switch is taken over; anything
            // else runs the normal Interact.
            if (!alt || !(character is Player player) || player != Player.m_localPlayer
                || !_stations.TryGetValue(__instance, out var smelter) || smelter == null
                || smelter.m_nview == null || !smelter.m_nview.IsValid()) return true;
            // The wood switch is the fuel switch. A station with no fuel item, or with a native
            // limit of zero, keeps its normal behaviour.
            bool fuel = __instance == smelter.m_addWoodSwitch;
            if (fuel ? smelter.m_fuelItem == null || smelter.m_maxFuel <= 0
                     : smelter.m_maxOre <= 0) return true;
            // A press stamps the switch's last use time, while holding never fills and yields
            // false.
            if (!hold) __instance.m_lastUseTime = Time.time;
            __result = !hold && Fill(smelter, __instance, player, fuel);
            // Returning false skips the original Interact for this use.
            return false;
        }

        [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnHoverAddOre))]
        [HarmonyPostfix]
        private static void OreHover(Smelter __instance, ref string __result)
        {
            // The hint is appended under the same conditions that let Interact take over the
            // switch.
            if (__instance.m_addOreSwitch != null && __instance.m_maxOre > 0)
                __result += FillHover();
        }

        [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnHoverAddFuel))]
        [HarmonyPostfix]
        private static void FuelHover(Smelter __instance, ref string __result)
        {
            if (__instance.m_addWoodSwitch != null && __instance.m_maxFuel > 0
                && __instance.m_fuelItem != null)
                __result += FillHover();
        }
    }

    private static string FillHover()
    {
        bool pad = ZInput.IsGamepadActive();
        // Layout index: 0 for keyboard, 1 for gamepad with classic functionality, and 2 for
        // gamepad otherwise.
        int layout = !pad ? 0 : ZInput.IsNonClassicFunctionality() ? 2 : 1;
        // A cached hint stays until ClearHoverHints runs on a language change, layout change,
        // rebind or bindings reset.
        if (HoverHints[layout] != null) return HoverHints[layout];
        return HoverHints[layout] = "\n" + Localization.instance.Localize(
            "[<color=yellow><b>" + (layout == 0 ? "$KEY_AltPlace"
                : layout == 1 ? "$KEY_JoyAltPlace" : "$KEY_JoyAltKeys") + " + "
            + (pad ? "$KEY_JoyUse" : "$KEY_Use") + "</b></color>] " + Lang.T("crafting.fill", "Fill"));
    }

    private static void ClearHoverHints() => Array.Clear(HoverHints, 0, HoverHints.Length);

}
