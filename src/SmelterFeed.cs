/*
 * Moves fuel and ore from nearby chests into smelters that the local peer owns. A postfix on
 * UpdateSmelter calls Feed, and a per-station timer limits Feed to one pass every three seconds
 * with a budget of five units of each kind. Fill clears the timer and raises the budget to the
 * larger capacity. Chests in request mode go through ChestLink.Feed, whose callbacks credit the
 * station later; other chests are taken from directly. Feed returns a short status string, which
 * Command prints for the feed verb.
 */
using HarmonyLib;
using CyriBex.Core;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CyriBex.Crafting;

internal static class SmelterFeed
{
    internal static void Init()
    {
        var harmony = new Harmony("miteren.cyribex.crafting.feeding");
        harmony.PatchAll(typeof(Patch));
        LedgerTrack.Patch(harmony, "crafting smelter feeding");
        // The ledger reset replaces the timer table and clears the ask tracker and the scratch
        // list.
        Ledger.Add("crafting smelter timers", () =>
        {
            Times = new ConditionalWeakTable<Smelter, Tick>();
            StationAsks.Clear();
            Items.Clear();
        });
    }

    /// <summary>
    /// Per-station time before which Feed does nothing. It is kept in a ConditionalWeakTable, so
    /// entries go away with their smelter.
    /// </summary>
    private sealed class Tick { internal float Next; }

    private static ConditionalWeakTable<Smelter, Tick> Times = new();
    /// <summary>
    /// Scratch copy of a chest's item list, reused on every pass.
    /// </summary>
    private static readonly System.Collections.Generic.List<ItemDrop.ItemData> Items = new();

    /// <summary>
    /// True when any conversion has a source item, that is, when the station has an ore cycle at
    /// all.
    /// </summary>
    private static bool HasConversion(System.Collections.Generic.List<Smelter.ItemConversion> conversions)
    {
        if (conversions == null) return false;
        for (int i = 0; i < conversions.Count; i++)
            if (conversions[i] != null && conversions[i].m_from != null) return true;
        return false;
    }

    /// <summary>
    /// Matches the prefab name of the conversion source, which is the same name Feed reads from the
    /// item's drop prefab.
    /// </summary>
    private static bool Converts(System.Collections.Generic.List<Smelter.ItemConversion> conversions, string name)
    {
        if (conversions == null) return false;
        for (int i = 0; i < conversions.Count; i++)
        {
            var conversion = conversions[i];
            if (conversion != null && conversion.m_from != null && conversion.m_from.name == name) return true;
        }
        return false;
    }

    internal static void Fill(Smelter smelter)
    {
        // Zeroing the timer lets this pass run at once, even inside the three-second wait.
        Tick tick = Times.GetOrCreateValue(smelter);
        tick.Next = 0;
        Feed(smelter, true);
    }

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.UpdateSmelter))]
    private static class Patch
    {
        private static void Postfix(Smelter __instance) => Feed(__instance);
    }

    internal static string Feed(Smelter smelter) => Feed(smelter, false);

    private static string Feed(Smelter smelter, bool fill)
    {
        if (smelter == null) return "missing smelter";
        var view = smelter.m_nview;
        if (!Automation.FeedSmelters || !Automation.StationEnabled(smelter)
            || view == null || !view.IsValid() || view.GetZDO() == null || !view.IsOwner())
            return "disabled or not owner";
        Tick tick = Times.GetOrCreateValue(smelter);
        if (Time.time < tick.Next) return "waiting";
        // The next time is set before the need check, so a station that needs nothing also waits
        // three seconds.
        tick.Next = Time.time + 3;
        int capacityFuel = SmelterCapacity.Fuel(smelter);
        int capacityOre = SmelterCapacity.Ore(smelter);
        // Budget is the number of units per kind per pass, and fuel and ore draw on it separately
        // through gotFuel and gotOre. For example, with budget 5 and 3 fuel already taken, the
        // fuel side may take only 2 more this pass.
        int budget = fill ? Math.Max(capacityFuel, capacityOre) : 5;
        int gotFuel = 0; int gotOre = 0;
        int chargedFuel = 0; int chargedOre = 0;
        // No fuel is fed to stations that Everlit.Keeps reports, or to stations without a fuel
        // item.
        bool fuelCycle = !Everlit.Keeps(smelter) && smelter.m_fuelItem != null;
        bool oreCycle = HasConversion(smelter.m_conversion);
        if (!AutomationRules.NeedsSmelterFeed(fuelCycle,
            view.GetZDO().GetFloat(ZDOVars.s_fuel, 0), capacityFuel, budget,
            oreCycle, smelter.GetQueueSize(), capacityOre, budget)) return "fuel=0 ore=0";
        // Worked out once per pass; request-mode chests are skipped when the station may not ask.
        bool mayAsk = StationAsks.Of(smelter).MayAsk();
        foreach (var chest in ChestSource.FeedSources(smelter))
        {
            bool require = ChestLink.Mode(chest, false) == ChestLink.Requests;
            if (require && !mayAsk) continue;
            // For request chests, units already requested this pass are added to the stored
            // levels, so pending requests use up room before they arrive.
            if (!AutomationRules.NeedsSmelterFeed(fuelCycle,
                view.GetZDO().GetFloat(ZDOVars.s_fuel, 0) + (require ? chargedFuel : 0),
                capacityFuel, budget - gotFuel,
                oreCycle, smelter.GetQueueSize() + (require ? chargedOre : 0),
                capacityOre, budget - gotOre)) continue;
            Inventory inv = chest.GetInventory();
            System.Collections.Generic.List<ItemDrop.ItemData> all = inv.GetAllItems();
            if (all.Count == 0) continue;
            // The items are copied because taking from the chest changes its own list while the
            // loop walks it.
            Items.Clear();
            for (int k = 0; k < all.Count; k++) Items.Add(all[k]);
            for (int i = 0; i < Items.Count; i++)
            {
                // Checked again before each item, so the chest walk stops once neither kind needs
                // feeding or both budgets are spent.
                if (!AutomationRules.NeedsSmelterFeed(fuelCycle,
                    view.GetZDO().GetFloat(ZDOVars.s_fuel, 0) + (require ? chargedFuel : 0),
                    capacityFuel, budget - gotFuel,
                    oreCycle, smelter.GetQueueSize() + (require ? chargedOre : 0),
                    capacityOre, budget - gotOre)) break;
                ItemDrop.ItemData item = Items[i];
                if (item?.m_shared == null || item.m_dropPrefab == null) continue;
                string name = item.m_dropPrefab.name;
                int amountFuel = fuelCycle && name == smelter.m_fuelItem.name
                    ? AutomationRules.FeedAmount(view.GetZDO().GetFloat(ZDOVars.s_fuel, 0)
                        + chargedFuel, capacityFuel,
                        item.m_stack, budget - gotFuel) : 0;
                // A request counts only once ChestLink.Feed returns a non-zero credit, which is
                // then recorded for the station. Either way, continue keeps the same item from
                // also being tried as ore.
                if (amountFuel > 0 && require)
                {
                    long credit = ChestLink.Feed(chest, item, amountFuel, FuelFor(smelter),
                        view.GetZDO().m_uid);
                    if (credit != 0)
                    {
                        StationAsks.Of(smelter).Add(credit);
                        gotFuel += amountFuel;
                        chargedFuel += amountFuel;
                    }
                    continue;
                }
                if (amountFuel > 0)
                {
                    // Take returns the number of units that actually left the chest, and only that
                    // many are added to the ZDO fuel value.
                    amountFuel = ChestStore.Take(chest, item, amountFuel);
                    if (amountFuel > 0)
                        view.GetZDO().Set(ZDOVars.s_fuel,
                            view.GetZDO().GetFloat(ZDOVars.s_fuel, 0) + amountFuel);
                    gotFuel += amountFuel;
                }
                if (!Converts(smelter.m_conversion, name)) continue;
                int amountOre = AutomationRules.FeedAmount(smelter.GetQueueSize()
                    + chargedOre, capacityOre,
                    item.m_stack, budget - gotOre);
                // The fuel step may have removed this item entirely, so it must still be in the
                // chest before being used as ore.
                if (amountOre == 0 || !inv.GetAllItems().Contains(item)) continue;
                bool cheated = item.m_cheated;
                if (require)
                {
                    // The credit is recorded only when ChestLink.Feed returns non-zero, and only
                    // then do the ore counters rise.
                    long credit = ChestLink.Feed(chest, item, amountOre,
                        OreFor(smelter, name, cheated), view.GetZDO().m_uid);
                    if (credit != 0)
                    {
                        StationAsks.Of(smelter).Add(credit);
                        gotOre += amountOre;
                        chargedOre += amountOre;
                    }
                    continue;
                }
                amountOre = ChestStore.Take(chest, item, amountOre);
                // Units are queued one at a time through the station's own QueueOre, each carrying
                // the item's cheated flag.
                for (int unit = 0; unit < amountOre; unit++) smelter.QueueOre(name, cheated);
                gotOre += amountOre;
            }
        }
        return "fuel=" + gotFuel + " ore=" + gotOre;
    }

    /// <summary>
    /// Builds the completion callback for a fuel request. Because the request finishes later, it
    /// checks again that the station is valid, owned and not kept by Everlit, then adds what
    /// FeedAmount allows for the delivered units. It returns the count actually credited; an
    /// exception is logged and leaves that count at zero.
    /// </summary>
    private static System.Func<ItemDrop.ItemData, int, int> FuelFor(Smelter smelter) => (item, units) =>
    {
        int credited = 0;
        try
        {
            var view = smelter != null ? smelter.m_nview : null;
            if (view == null || !view.IsValid() || view.GetZDO() == null
                || !view.IsOwner() || Everlit.Keeps(smelter)) return 0;
            int amount = AutomationRules.FeedAmount(view.GetZDO().GetFloat(ZDOVars.s_fuel, 0),
                SmelterCapacity.Fuel(smelter), units, units);
            if (amount <= 0) return 0;
            view.GetZDO().Set(ZDOVars.s_fuel, view.GetZDO().GetFloat(ZDOVars.s_fuel, 0) + amount);
            credited = amount;
        }
        catch (System.Exception e)
        {
            MwLog.Warn("Crafting: fuel from a chest was not all added: " + e.GetType().Name);
        }
        return credited;
    };

    /// <summary>
    /// Ore counterpart of FuelFor. Units are queued one by one, so if QueueOre throws partway, the
    /// units already queued are still returned as credited.
    /// </summary>
    private static System.Func<ItemDrop.ItemData, int, int> OreFor(
        Smelter smelter, string name, bool cheated) => (item, units) =>
    {
        int queued = 0;
        try
        {
            var view = smelter != null ? smelter.m_nview : null;
            if (view == null || !view.IsValid() || view.GetZDO() == null || !view.IsOwner()) return 0;
            int amount = AutomationRules.FeedAmount(smelter.GetQueueSize(),
                SmelterCapacity.Ore(smelter), units, units);
            for (; queued < amount; queued++) smelter.QueueOre(name, cheated);
        }
        catch (System.Exception e)
        {
            MwLog.Warn("Crafting: ore from a chest was not all queued: " + e.GetType().Name);
        }
        return queued;
    };

    /// <summary>
    /// The feed verb runs a normal, non-fill pass on each loaded smelter and prints its status. A
    /// station fed within the last three seconds therefore reports waiting.
    /// </summary>
    internal static void Command(Terminal terminal, Player player, string verb, string prefab)
    {
        if (verb == "feed")
        {
            foreach (var smelter in StationCatalogue.Loaded().OfType<Smelter>())
                terminal.AddString(smelter.name + " #" + smelter.GetInstanceID() + " " + Feed(smelter));
            return;
        }
        if (player == null) { terminal.AddString("no player"); return; }
        if (verb != "status") { terminal.AddString("automation status [itemPrefab] | automation feed | automation fail [n]"); return; }
        // The status verb sums the stacks of the given prefab in chests within ChestRange of the
        // player; with no prefab the total is 0.
        var eligible = ChestSource.Near(player.transform.position, Automation.ChestRange, null, false);
        int total = prefab == null ? 0 : eligible.Sum(c => c.GetInventory().GetAllItems()
            .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack));
        terminal.AddString("chests=" + Automation.UseChests + " range=" + Automation.ChestRange
            + " feed=" + Automation.FeedSmelters + " range=" + Automation.FeedRange
            + " eligible=" + eligible.Length + " item=" + prefab + " total=" + total);
    }
}
