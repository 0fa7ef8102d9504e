/*
 * Decides whether a gear item in the player's inventory can be recycled, and carries it out.
 * Evaluate gathers the recipe's recoverable materials, gets a refund quote from RecycleRules, and
 * then checks gems, the crafting station and inventory space, in that order. TryRecycle reruns
 * Evaluate, checks authority and equip confirmation, and then either lowers quality by one or
 * consumes the quoted units. After either path it adds the refunded materials. The return-share
 * setting is shared state: Init registers it and Clear drops it. RecycleCardRules turns the same
 * outcomes into card text.
 */
using BepInEx.Configuration;
using System.Collections.Generic;
using UnityEngine;
using Math = System.Math;
using CyriBex.Core;

namespace CyriBex.Crafting
{
    public static class Recycle
    {
        /// <summary>
        /// Null until Init runs and again after Clear. While it is null, ReturnShare falls back to
        /// the default share.
        /// </summary>
        private static Setting<float> _returnShare;
        /// <summary>
        /// Scratch list reused by StationInRange. It is created on first use and emptied after
        /// every search, so it holds no station between calls.
        /// </summary>
        private static List<CraftingStation> _stations;

        public static float ReturnShare
        {
            // A whole percent. NaN becomes 50 and anything else is clamped to 0..100.
            // RecycleRules.NormalizedShare turns it into a fraction later.
            get { return _returnShare != null ? RecycleRules.ClampReturnShare(_returnShare.Value) : RecycleRules.DefaultReturnShare; }
        }

        public static void Init(SettingsPage page)
        {
            // A per-world slider from 0 to 100 in steps of 5, with a default of 50.
            _returnShare = page.Slider("recycle_return_share", "Recycle return share %",
                RecycleRules.DefaultReturnShare, RecycleRules.MinReturnShare,
                RecycleRules.MaxReturnShare, RecycleRules.ReturnShareStep,
                SettingPolicy.PerWorld, true);
            // Registers Clear under this label so the setting reference can be dropped when the
            // ledger runs it.
            Ledger.Add("crafting recycle state", Clear);
        }

        private static void Clear()
        {
            _returnShare = null;
        }

        public static bool IsAuthoritative(Player player)
        {
            // Offline (no ZNet) or on the server, every non-null player counts. Otherwise the
            // caller must own the player's valid net view or be the local player, because || binds
            // after the && chain.
            if (player == null) return false;
            ZNet instance = ZNet.instance;
            if (instance == null || instance.IsServer()) return true;
            ZNetView view = player.m_nview;
            return view != null && view.IsValid() && view.IsOwner() || player == Player.m_localPlayer;
        }

        private static bool RequiresGemReturn(ItemDrop.ItemData item)
        {
            var shared = item.m_shared;
            // Gem return applies to expendable gear and to any item with a harvest-tool kind.
            return GearEligibilityRules.IsExpendable(shared.m_itemType.ToString(),
                       shared.m_useDurability, shared.m_durabilityDrain) ||
                   GearEligibilityRules.HarvestToolOf(item, null) != HarvestToolKind.None;
        }

        internal static bool CanRecycleWithoutRecipe(ItemDrop.ItemData item)
        {
            // The only route for an item whose recipe lacks resources: quality below 2, a single
            // unit, gem-return gear, and at least one socketed gem.
            return !RecycleRules.Downgrades(item.m_quality) && item.m_stack == 1 &&
                   RequiresGemReturn(item) && ItemGems.In(item) > 0;
        }

        public static RecycleIneligibleReason Evaluate(
            Player player, ItemDrop.ItemData item,
            out List<MaterialReturn> returns, out List<KeyValuePair<ItemDrop, int>> itemsToAdd, out int taken)
        {
            // The outputs are set first, so every early return hands the caller empty lists and
            // taken = 0.
            returns = new List<MaterialReturn>();
            itemsToAdd = new List<KeyValuePair<ItemDrop, int>>();
            taken = 0;
            if (player == null || item?.m_shared == null || player.GetInventory() == null)
                return RecycleIneligibleReason.NoItem;
            Inventory inventory = player.GetInventory();
            if (!inventory.ContainsItem(item)) return RecycleIneligibleReason.NoItem;
            Recipe recipe = ObjectDB.instance ? ObjectDB.instance.GetRecipe(item) : null;
            if (recipe?.m_resources == null && !CanRecycleWithoutRecipe(item)) return RecycleIneligibleReason.NoItem;

            var returnShare = ReturnShare;
            var downgrade = RecycleRules.Downgrades(item.m_quality);
            var gemReturn = RequiresGemReturn(item);
            var idolStep = RecycleRules.IdolStep(item.m_quality, item.m_shared.m_maxQuality);
            // In an idol step (quality above the recipe's maximum), no recipe materials are
            // refunded. Quote then reports zero returns and zero taken.
            Piece.Requirement[] resources = idolStep ? new Piece.Requirement[0] : (recipe?.m_resources ?? new Piece.Requirement[0]);
            var amounts = new List<int>();
            var materials = new List<Piece.Requirement>();
            foreach (var requirement in resources)
            {
                if (requirement == null || !requirement.m_recover || requirement.m_resItem == null || requirement.m_resItem.m_itemData?.m_shared == null) continue;
                materials.Add(requirement);
                // A downgrade refunds against the requirement amount for the current quality level
                // being discarded. A full recycle uses the level-1 amount.
                amounts.Add(requirement.GetAmount(downgrade ? item.m_quality : 1));
            }
            // Example with output 1, stack 1, quality 1, share 50 and amounts [5,2]: the returns
            // are floor(2.5)=2 and floor(1)=1, so [2,1], and taken is 1. With output 3 and stack
            // 7, taken is 6 in 2 batches, each amount times 2 times 0.5.
            var quote = RecycleRules.Quote(idolStep, recipe?.m_amount ?? 1, item.m_stack, item.m_quality, returnShare, amounts.ToArray());
            // Need is positive only when the recipe outputs several units and the stack is smaller
            // than one batch.
            if (quote.Need > 0) return RecycleIneligibleReason.Needs;
            taken = quote.Taken;
            // When every return floors to zero, Quote reports taken 0. Gem-bearing gear is still
            // consumed one batch at a time so its gems can come back.
            if (taken == 0 && !downgrade && gemReturn && ItemGems.In(item) > 0)
                taken = RecycleRules.ItemsTaken(item.m_stack, recipe?.m_amount ?? 1, false);
            var total = 0;
            for (int i = 0; i < materials.Count; i++)
            {
                var awarded = i < quote.Returns.Length ? quote.Returns[i] : 0;
                if (awarded <= 0) continue;
                total += awarded;
                var material = materials[i].m_resItem.m_itemData;
                var name = Localization.instance != null ? Localization.instance.Localize(material.m_shared.m_name) : material.m_shared.m_name;
                // Existing stack room lets SlotsNeeded subtract units that fit into partial stacks
                // already in the inventory.
                var space = inventory.FindFreeStackSpace(material.m_shared.m_name, item.m_worldLevel);
                returns.Add(new MaterialReturn(name, awarded, material.m_shared.m_maxStackSize, space));
                itemsToAdd.Add(new KeyValuePair<ItemDrop, int>(materials[i].m_resItem, awarded));
            }
            // The whole remaining stack is consumed. The item itself disappears, so its gems have
            // to go somewhere.
            var fullStackOriginal = !downgrade && item.m_stack <= taken;
            if (fullStackOriginal)
            {
                var gems = ItemGems.In(item);
                // Gem-return gear is refused outright if not all its gems can be handed back.
                if (gemReturn && !ItemGems.CanGiveBackAll(item, gems)) return RecycleIneligibleReason.GemsUnavailable;
                if (gems > 0) returns.Add(RecycleRules.GemReturn(gems));
            }
            // A gem entry in returns can rescue gem-return gear with no material refund. An idol
            // step is never refused here.
            if (total <= 0 && !idolStep && (!gemReturn || returns.Count == 0))
                return RecycleIneligibleReason.Zero;

            var station = recipe?.m_craftingStation;
            var stationName = station ? station.m_name : null;
            // A recipe that names no station counts as in range.
            var stationInRange = string.IsNullOrEmpty(stationName) || StationInRange(player, stationName, recipe?.m_minStationLevel ?? 0);
            // Passes when the player is at some crafting station and a station of the recipe's
            // kind, at the minimum level, is within its own build range.
            if (!RecycleRules.StationReady(stationName, player.GetCurrentCraftingStation() != null, stationInRange))
                return RecycleIneligibleReason.Station;

            // A slot is freed only when the item leaves entirely. This is a full recycle of a
            // stack of at most 1, and it adds one slot to the free count.
            var recycledSlot = !downgrade && item.m_stack <= 1;
            if (!RecycleRules.HasInventorySpace(inventory.GetEmptySlots(), returns, recycledSlot))
                return RecycleIneligibleReason.Full;
            return RecycleIneligibleReason.None;
        }

        private static bool StationInRange(Player player, string stationName, int minLevel)
        {
            if (string.IsNullOrEmpty(stationName)) return true;
            var position = player.transform.position;
            // Searches with an unlimited radius and then filters each station by its own build
            // range. The finally block empties the list even on an early return.
            var stations = _stations ?? (_stations = new List<CraftingStation>());
            stations.Clear();
            CraftingStation.FindStationsInRange(stationName, position, float.MaxValue, stations);
            try
            {
                foreach (var station in stations)
                {
                    if (station == null || station.GetLevel(true) < minLevel) continue;
                    var matchY = position;
                    // Copying the station's height into the player position makes the distance
                    // horizontal. For example, a player 3 m above and 4 m across measures 4 m.
                    matchY.y = station.transform.position.y;
                    if (Vector3.Distance(station.transform.position, matchY) < station.GetStationBuildRange()) return true;
                }
                return false;
            }
            finally { stations.Clear(); }
        }

        public static bool TryRecycle(
            Player player, ItemDrop.ItemData item, bool equippedConfirmed, out RecycleIneligibleReason reason)
        {
            List<MaterialReturn> previewReturns;
            List<KeyValuePair<ItemDrop, int>> itemsToAdd;
            int taken;
            // A player who is not authoritative gets false while reason stays None, because that
            // check comes after this assignment.
            reason = Evaluate(player, item, out previewReturns, out itemsToAdd, out taken);
            if (reason != RecycleIneligibleReason.None) return false;
            if (!IsAuthoritative(player)) return false;
            var inventory = player?.GetInventory();
            if (inventory == null || !inventory.ContainsItem(item))
            {
                reason = RecycleIneligibleReason.NoItem;
                return false;
            }
            // Equipped items need explicit confirmation. Without it the call reports Equipped and
            // changes nothing.
            if (RecycleRules.RequiresConfirmation(item.m_equipped, equippedConfirmed))
            {
                reason = RecycleIneligibleReason.Equipped;
                return false;
            }
            if (item.m_equipped)
            {
                player.UnequipItem(item, true);
                // If the flag survived unequipping but the player no longer reports the item as
                // equipped, the stale flag is cleared.
                if (item.m_equipped && !player.IsItemEquiped(item)) item.m_equipped = false;
                if (item.m_equipped)
                {
                    reason = RecycleIneligibleReason.Equipped;
                    return false;
                }
                // Runs again after unequipping, so taken, the material list and the space check
                // reflect the inventory as it is now.
                reason = Evaluate(player, item, out previewReturns, out itemsToAdd, out taken);
                if (reason != RecycleIneligibleReason.None) return false;
            }
            if (RecycleRules.Downgrades(item.m_quality))
            {
                Downgrade(item);
                // The item keeps its slot. Changed notifies the inventory that its contents
                // changed in place.
                inventory.Changed(false, false);
            }
            else
            {
                // Read before RemoveItem, which lowers m_stack.
                var fullStackOriginal = item.m_stack <= taken;
                if (taken <= 0 || !inventory.RemoveItem(item, taken))
                {
                    reason = RecycleIneligibleReason.NoItem;
                    return false;
                }
                if (fullStackOriginal && !ItemGems.GiveBack(player, item, RequiresGemReturn(item)))
                {
                    // If the gems cannot all come back, the removed item is restored and the call
                    // reports Full.
                    inventory.AddItem(item);
                    reason = RecycleIneligibleReason.Full;
                    return false;
                }
            }
            foreach (var material in itemsToAdd)
            {
                var prefab = material.Key;
                var count = material.Value;
                // A max stack of 0 or less is treated as 1 so the loop below always makes
                // progress.
                var maxStack = prefab.m_itemData.m_shared.m_maxStackSize > 0 ? prefab.m_itemData.m_shared.m_maxStackSize : 1;
                while (count > 0)
                {
                    // For example, 120 units with a max stack of 50 are added as 50, 50 and 20.
                    var stack = Math.Min(count, maxStack);
                    inventory.AddItem(prefab.gameObject.name, stack, prefab.m_itemData.m_quality, prefab.m_itemData.m_variant,
                        player.GetPlayerID(), player.GetPlayerName(), false, false);
                    count -= stack;
                }
            }
            return true;
        }

        private static void Downgrade(ItemDrop.ItemData item)
        {
            item.m_quality--;
            // Durability is capped at the maximum reported after the quality drop, so it never
            // exceeds the lower level's ceiling.
            item.m_durability = Math.Min(item.m_durability, item.GetMaxDurability());
        }

        internal static string Describe(Player player)
        {
            // For example, 50 gives "50%" and 37.5 gives "37.5%".
            var share = ReturnShare.ToString("0.#") + "%";
            if (player == null) return "recycle share=" + share;
            // The right-hand item is checked first, then the left-hand item.
            var item = player.GetRightItem() ?? player.GetLeftItem();
            if (item == null) return "recycle share=" + share + " held=none";
            RecycleIneligibleReason reason = Evaluate(player, item, out var returns, out _, out var taken);
            return "recycle share=" + share + " item=" + item.m_shared.m_name +
                " status=" + RecycleRules.ShortWord(reason) + " taken=" + taken +
                " returns=" + RecycleRules.FormatReturns(returns);
        }
    }

    public static class RecycleCardRules
    {
        public static string Title(string name, int quality)
        {
            return Lang.T("crafting.recycle_item_title", "{0} ★{1}", name, quality);
        }

        public static (string consume, string loss, bool lossIsWarning) Result(
            int quality, int stack, int taken, bool hasRarity, bool hasBonuses)
        {
            // A downgrade keeps the item, so there is no consume count or loss warning.
            if (RecycleRules.Downgrades(quality))
                return (
                    Lang.T("crafting.recycle_downgrade", "★{0} → ★{1}", quality, quality - 1),
                    Lang.T("crafting.recycle_keeps", "Keeps rarity, bonuses, sockets, and crafter"),
                    false);
            if (taken <= 0) return ("", "", false);
            // "Consumed" applies only when a single unit is the whole stack. Otherwise the count
            // is shown.
            var consume = taken == 1 && taken == stack ? Lang.T("crafting.recycle_consumed", "Consumed") :
                Lang.T("crafting.recycle_consumes_count", "Consumes ×{0}", taken);
            // A partial stack leaves the original item alive, so nothing is lost.
            if (taken < stack) return (consume, "", false);
            var loss = hasRarity && hasBonuses ? Lang.T("crafting.recycle_loses_augments", "Loses rarity and bonuses") :
                hasRarity ? Lang.T("crafting.recycle_loses_rarity", "Loses rarity") :
                hasBonuses ? Lang.T("crafting.recycle_loses_bonuses", "Loses bonuses") : "";
            // The warning flag is set exactly when a loss line exists.
            return (consume, loss, loss.Length > 0);
        }

        public static string Status(RecycleIneligibleReason reason, string station, int level, int needed)
        {
            // The level is appended only above 1. For example, "Forge" at level 2 becomes "Forge
            // level 2".
            if (!string.IsNullOrEmpty(station) && level > 1)
                station = Lang.T("crafting.recycle_station_level", "{0} level {1}", station, level);
            if (reason == RecycleIneligibleReason.Full) return Lang.T("crafting.recycle_full", "Full");
            if (reason == RecycleIneligibleReason.Zero) return Lang.T("crafting.recycle_no_returns", "No materials to return");
            return RecycleRules.NeedLine(reason, station, needed);
        }
    }
}
