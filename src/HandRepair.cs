/*
 * Repairs damaged carried items by hand when the player has no current crafting station, charging
 * one unit of each distinct base-recipe material from the inventory or from nearby chests.
 * Materials decides whether an item qualifies and what it costs. Available and Describe use it to
 * report whether anything can be repaired and, if not, why. RepairOne and RepairAll walk the
 * inventory and pay through RepairItem, which turns to ChargeChests when carried stock does not
 * cover every material. ChargeChests runs a ChestCharge Begin/Consume/End sequence and hands Begin
 * a resume callback plus an Identity factory for deferred continuation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Crafting;

internal static class HandRepair
{
    /// <summary>
    /// A null player counts as not personal, so every caller that goes through this check refuses a
    /// null player.
    /// </summary>
    internal static bool Personal(Player player) => player != null && player.GetCurrentCraftingStation() == null;

    private static string Localize(string name) => Localization.instance != null ? Localization.instance.Localize(name) : name;

    /// <summary>
    /// Returns the material names to charge, or null when the item cannot be hand repaired: no
    /// shared data, no ObjectDB or recipe, a recipe that needs a station, no durability use, a
    /// maximum of zero or less, or durability already full.
    /// </summary>
    private static string[] Materials(ItemDrop.ItemData item)
    {
        if (item?.m_shared == null) return null;
        var recipe = ObjectDB.instance == null ? null : ObjectDB.instance.GetRecipe(item);
        // Eligible is false whenever recipe is null, so the return below only dereferences a
        // recipe that exists.
        if (!HandRepairRules.Eligible(recipe != null, recipe != null && recipe.m_craftingStation != null, item.m_shared.m_useDurability, item.m_durability, item.GetMaxDurability()))
            return null;

        // Upgrade-only resources and entries without item data are dropped, and GetAmount(1) gives
        // the base-quality amount. HandRepairRules.Materials keeps only positive amounts with a
        // name and removes duplicates by ordinal comparison, so 2 Wood and 1 Flint become ["Wood",
        // "Flint"], one unit each.
        return HandRepairRules.Materials((recipe.m_resources ?? new Piece.Requirement[0]).Where(r => r?.m_resItem?.m_itemData?.m_shared != null && !r.m_upgraderResource).Select(r => new KeyValuePair<string, int>(r.m_resItem.m_itemData.m_shared.m_name, r.GetAmount(1))));
    }

    private static bool Holding => InventoryGui.instance != null && InventoryGui.instance.m_dragItem != null;
    private static bool CanRepair(Player player) => Personal(player) && !player.IsDead() && !Holding;

    internal static bool Available(Player player)
    {
        if (!CanRepair(player)) return false;
        var bag = player.GetInventory();
        // True once any item has every material either carried or in a chest. An item whose cost
        // list is empty also counts, because Missing over no materials returns null.
        return bag.GetAllItems().Any(item =>
        {
            var costs = Materials(item);
            return costs != null && HandRepairRules.Missing(costs, n => bag.CountItems(n), n => ChestSource.Count(player, n)) == null;
        });
    }

    /// <summary>
    /// Returns the tooltip text and sets reason to the first unaffordable item's message. Returns
    /// an empty string when the player is not personal.
    /// </summary>
    internal static string Describe(Player player, out string reason)
    {
        reason = "";
        if (!Personal(player)) return "";
        // Assigning reason and returning it makes the held-item message both the displayed text
        // and the reason.
        if (Holding) return reason = Lang.T("crafting.put_down_the_held_item", "Put down the held item");
        var lines = new List<string>();
        var bag = player.GetInventory();
        bool repairable = false;
        foreach (var item in bag.GetAllItems())
        {
            var costs = Materials(item);
            if (costs == null) continue;
            // Bag and chest counts are read once per material, so Missing and CostLine below work
            // from the same numbers.
            var counts = costs.ToDictionary(name => name, name => (bag.CountItems(name), ChestSource.Count(player, name)));
            var missing = HandRepairRules.Missing(costs, n => counts[n].Item1, n => counts[n].Item2);
            repairable |= missing == null;
            if (missing != null && reason.Length == 0) reason = Lang.T("crafting.item_needs", "{0} needs {1}", Localize(item.m_shared.m_name), Localize(missing));
            var cost = costs.Length == 0 ? Lang.T("crafting.no_materials", "No materials") : Lang.T("crafting.cost", "Cost: {0}", string.Join("\n", costs.Select(n => HandRepairRules.CostLine(Localize(n), counts[n].Item1, counts[n].Item2))));
            lines.Add(Localize(item.m_shared.m_name) + "\n" + cost + (missing == null ? "" : "\n" + Lang.T("crafting.missing_item", "Missing: {0}", Localize(missing))));
        }
        // A reason survives only when nothing can be repaired; HandRepairRules.Label then shows it
        // in place of "Repair all".
        if (repairable) reason = "";
        return lines.Count == 0 ? Lang.T("crafting.no_damaged_items_that_can_be_repaired_without_a", "No damaged items that can be repaired without a station") : string.Join("\n\n", lines);
    }

    internal static bool RepairOne(Player player) => Repair(player, 1);
    /// <summary>
    /// The limit equals the inventory's item count, so a single pass can repair every eligible
    /// item.
    /// </summary>
    internal static void RepairAll(Player player) => Repair(player, player.GetInventory().GetAllItems().Count);

    /// <summary>
    /// Refuses when the limit is zero or less, when hand repair is unavailable, or while a chest
    /// charge is fetching. It iterates a snapshot because paying removes items from the live
    /// inventory.
    /// </summary>
    private static bool Repair(Player player, int limit)
    {
        if (limit <= 0 || !CanRepair(player) || ChestCharge.Fetching) return false;
        var bag = player.GetInventory();
        bool changed = false;
        foreach (var item in bag.GetAllItems().ToArray())
        {
            // Paying for an earlier item can use up a whole stack, so snapshot entries no longer
            // in the bag are skipped.
            if (!bag.GetAllItems().Contains(item)) continue;
            var costs = Materials(item);
            if (costs == null || HandRepairRules.Missing(costs, n => bag.CountItems(n), n => ChestSource.Count(player, n)) != null) continue;
            // The resume callback continues with the budget left after this item: with a limit of
            // 3, it repairs this item and then calls Repair(player, 2).
            int remaining = limit - 1;
            var pressed = Identity(player, item);
            Action resume = () =>
            {
                // The deferred repair runs only if PendingAction.Same matches the identity
                // captured now against a fresh one. It then recomputes the costs, because the item
                // or the recipe state may have changed meanwhile.
                if (!ChestChargeRules.PendingAction.Same(pressed, Identity(player, item))) return;
                var repairedCosts = Materials(item);
                if (repairedCosts != null && RepairItem(player, item, repairedCosts, null)) Repair(player, remaining);
            };
            if (!RepairItem(player, item, costs, resume))
            {
                // A payment that fails while a fetch is in progress ends the loop; any other
                // failure moves on to the next item.
                if (ChestCharge.Fetching) break;
                continue;
            }
            changed = true;
            if (--limit == 0) break;
        }
        return changed;
    }

    /// <summary>
    /// Returns null unless this is the local player, hand repair is still possible, the inventory
    /// GUI is open, and the item is still present and damaged. Otherwise it returns a "repair"
    /// action tied to the player, the item and the current world custody.
    /// </summary>
    private static ChestChargeRules.PendingAction Identity(Player player, ItemDrop.ItemData item)
    {
        if (player != Player.m_localPlayer || !CanRepair(player) || !InventoryGui.IsVisible() || !player.GetInventory().GetAllItems().Contains(item) || item.m_durability >= item.GetMaxDurability()) return null;
        return new ChestChargeRules.PendingAction("repair", player, item, RefundCustody.World());
    }

    /// <summary>
    /// After payment, the Crafting skill rises by the fraction of durability restored. At 30 of
    /// 120, that is 1 - 0.25 = 0.75.
    /// </summary>
    private static bool RepairItem(Player player, ItemDrop.ItemData item, string[] costs, Action resume)
    {
        var bag = player.GetInventory();
        // Chests are charged first for any material the bag lacks. If that charge fails, nothing
        // is taken from the bag; otherwise one unit of each carried material is removed.
        bool paid = HandRepairRules.Pay(costs, name => bag.CountItems(name), () => ChargeChests(player, item, costs, resume),
            name => bag.RemoveItem(name, 1));
        if (!paid) return false;
        player.RaiseSkill(Skills.SkillType.Crafting, 1f - item.m_durability / item.GetMaxDurability());
        item.m_durability = item.GetMaxDurability();
        bag.Changed(false, false);
        player.Message(MessageHud.MessageType.Center, Lang.T("crafting.repaired", "Repaired {0}", Localize(item.m_shared.m_name)));
        return true;
    }

    /// <summary>
    /// Builds one-unit requirements for every cost name, reusing the matching non-upgrade resource
    /// item from the recipe. The shortfall from ChestCharge.Missing is computed before Begin and
    /// passed to Consume.
    /// </summary>
    private static bool ChargeChests(Player player, ItemDrop.ItemData item, string[] costs, Action resume)
    {
        var resources = ObjectDB.instance.GetRecipe(item).m_resources;
        var requirements = costs.Select(name => new Piece.Requirement { m_resItem = resources.First(r => r?.m_resItem?.m_itemData?.m_shared?.m_name == name && !r.m_upgraderResource).m_resItem, m_amount = 1 }).ToArray();
        var need = ChestCharge.Missing(player, requirements, 1, -1, 1);
        // When Begin refuses, false is returned and Pay takes nothing from the bag. The resume
        // callback and the Identity factory go to Begin.
        if (!ChestCharge.Begin(player, item, requirements, 1, -1, 1, resume, true, () => Identity(player, item))) return false;
        try
        {
            ChestCharge.Consume(player, requirements, need);
            return true;
        }
        finally
        {
            // End runs in finally, so a successful Begin is always closed, even if Consume throws.
            ChestCharge.End();
        }
    }
}
