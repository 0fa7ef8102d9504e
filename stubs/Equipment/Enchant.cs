// Stand-in for the optional equipment add-on: enchanting at a station (reroll, upgrade, cut a socket, fuse gems).
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Equipment
{
    public static class Enchant
    {
        private const string Fuse = "Fuse gems", Cut = "Cut socket", Upgrade = "Upgrade", Reroll = "Reroll";
        private const int SteerTrophies = 1;
        private static Action<string> _onResult;

        public static bool Enabled => true;

        public static bool Eligible(ItemDrop.ItemData item) => Gear.IsGear(item) && Gear.TryTier(item, out _);

        public static bool CanCut(ItemDrop.ItemData item)
            => Gear.IsGear(item) && Gear.TryTier(item, out var tier) && Gear.Sockets(item).Count < Gear.MaxSockets(tier);

        public static (string name, bool removable)[] CardBonuses(ItemDrop.ItemData item)
            => Gear.Bonuses(item).Select(entry => (Gear.BonusText(entry), true)).ToArray();

        public static string CardTier(ItemDrop.ItemData item)
        {
            if (!Gear.TryTier(item, out var tier)) return "";
            var colours = new[] { "#ffffff", "#5fd35f", "#5f9fef", "#b06fef", "#efa83f" };
            return "<color=" + colours[(int)tier] + ">" + tier + "</color>";
        }

        public static string CardOutcome(ItemDrop.ItemData item, string action, int slot)
        {
            if (action == Fuse)
            {
                var key = Gear.GemKey(item);
                var next = key.Length > 0 ? Gear.NextKey(key) : null;
                return next == null ? "Highest grade" : "3 × " + Gear.GemLabel(key) + " → 1 × " + Gear.GemLabel(next);
            }
            if (!Gear.TryTier(item, out var tier) || !Gear.IsGear(item)) return "";
            if (action == Upgrade)
                return tier == Tier.Legendary ? "Highest tier"
                    : tier + " → " + (tier + 1) + "\n100% success\nAdds a bonus\nUp to " + Gear.MaxSockets(tier + 1) + " sockets";
            if (action == Cut) return "Adds socket " + (Gear.Sockets(item).Count + 1) + " of " + Gear.MaxSockets(tier);
            var bonuses = Gear.Bonuses(item);
            if (Steer(action, out var steer) && slot >= 0 && slot < bonuses.Count)
                return "Replaces " + Gear.BonusText(bonuses[slot]) + "\nNew " + (steer ?? "random") + " bonus";
            return "";
        }

        public static string Readiness(Player player, ItemDrop.ItemData item, string action, int slot)
        {
            if (player == null || item == null) return "No item";
            var bag = player.GetInventory();
            if (action == Fuse)
            {
                var key = Gear.GemKey(item);
                if (key.Length == 0) return "Not a gem";
                if (Gear.NextKey(key) == null) return "Highest grade";
                return Gear.Count(bag, gem => Gear.GemKey(gem) == key) < 3 ? "Requires: Three matching gems" : "";
            }
            if (!Gear.IsGear(item) || !Gear.TryTier(item, out var tier)) return "Not eligible";
            if (action == Upgrade) { if (tier == Tier.Legendary) return "Highest tier"; }
            else if (action == Cut) { if (!CanCut(item)) return "No room for a socket"; }
            else if (Steer(action, out var steer))
            {
                if (slot < 0 || slot >= Gear.Bonuses(item).Count) return "No such bonus";
                if (steer != null && Gear.Count(bag, Gear.IsTrophy) < SteerTrophies) return "Trophies";
            }
            else return "Unknown action";
            var cost = EnchantRules.Cost(action, tier);
            if (cost == null) return "Unknown action";
            return CountByPrefab(bag, cost.PrimaryRes) < cost.PrimaryAmount
                || CountByPrefab(bag, cost.SecondaryRes) < cost.SecondaryAmount ? "Materials" : "";
        }

        public static string StationBlock(Player player)
            => player != null && player.GetCurrentCraftingStation() != null ? "" : "Station required";

        public static ValueTuple<int, int> CardSteerCost(Player player, ItemDrop.ItemData item)
            => (SteerTrophies, player == null ? 0 : Gear.Count(player.GetInventory(), Gear.IsTrophy));

        public static string[] SteerLabels() => new[] { "Any", "Offense", "Defense", "Utility" };

        // Every answer here is given at once, so the callback is only kept.
        public static void OnStationResult(Action<string> callback) { _onResult = callback; }

        public static string ResolveSharedName(string prefab)
        {
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared.m_name : prefab;
        }

        public static int CountByPrefab(Inventory inventory, string prefab)
            => string.IsNullOrEmpty(prefab) ? 0 : Gear.Count(inventory, item => Gear.Prefab(item) == prefab);

        public static string GemKey(ItemDrop.ItemData item) => Gear.GemKey(item);

        public static List<ItemDrop.ItemData> StageOutput(string gemKey, long seed, string tag)
        {
            var gem = Gear.NewGem(gemKey);
            return gem == null ? new List<ItemDrop.ItemData>() : new List<ItemDrop.ItemData> { gem };
        }

        // "Reroll" (any category) or "Reroll:<category>".
        private static bool Steer(string action, out string category)
        {
            category = null;
            if (action == Reroll) return true;
            if (action == null || !action.StartsWith(Reroll + ":", StringComparison.Ordinal)) return false;
            category = action.Substring(Reroll.Length + 1);
            return Array.IndexOf(Gear.Categories, category) >= 0;
        }

        internal static string Run(Player player, string action, string bagIndex, string slot)
        {
            var block = StationBlock(player);
            if (block.Length > 0) return block;
            var item = Gear.BagItem(player, bagIndex);
            if (item == null) return "Item not in bag";
            int.TryParse(slot, out var index);
            var reason = Readiness(player, item, action, index);
            if (reason == "Materials") return "Not enough materials";
            if (reason.Length > 0) return reason;
            var bag = player.GetInventory();
            if (action == Fuse)
            {
                var key = Gear.GemKey(item);
                Gear.Remove(bag, gem => Gear.GemKey(gem) == key, 3);
                Gear.Give(player, Gear.NewGem(Gear.NextKey(key)));
                bag.Changed();
                return action + " complete";
            }
            Gear.TryTier(item, out var tier);
            var cost = EnchantRules.Cost(action, tier);
            Gear.Remove(bag, paid => Gear.Prefab(paid) == cost.PrimaryRes, cost.PrimaryAmount);
            Gear.Remove(bag, paid => Gear.Prefab(paid) == cost.SecondaryRes, cost.SecondaryAmount);
            var bonuses = Gear.Bonuses(item);
            if (action == Upgrade)
            {
                Gear.Set(item, Gear.TierKey, (tier + 1).ToString());
                bonuses.Add(Gear.Roll(null, tier + 1));
            }
            else if (action == Cut)
            {
                var sockets = Gear.Sockets(item);
                sockets.Add("");
                Gear.SetSockets(item, sockets);
            }
            else
            {
                Steer(action, out var steer);
                if (steer != null) Gear.Remove(bag, Gear.IsTrophy, SteerTrophies);
                bonuses[index] = Gear.Roll(steer, tier);
            }
            Gear.SetBonuses(item, bonuses);
            bag.Changed();
            return (action.StartsWith(Reroll, StringComparison.Ordinal) ? Reroll : action) + " complete";
        }
    }
}
