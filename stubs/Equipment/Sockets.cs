// Stand-in for the optional equipment add-on: sockets and the gems put into them.
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Equipment
{
    public static class Sockets
    {
        public static bool Enabled => true;

        public static (string key, string label, int inBag, ItemDrop.ItemData gem)[] CardGems(Player player)
        {
            if (player == null) return new (string, string, int, ItemDrop.ItemData)[0];
            return player.GetInventory().GetAllItems()
                .Where(item => Gear.GemKey(item).Length > 0)
                .GroupBy(Gear.GemKey)
                .Select(group => (group.Key, Gear.Localize(group.First().m_shared.m_name),
                    group.Sum(item => item.m_stack), group.First()))
                .ToArray();
        }

        public static (string name, bool filled, bool removable)[] CardSockets(ItemDrop.ItemData item)
            => Gear.Sockets(item)
                .Select(key => key.Length == 0 ? ("Empty", false, false) : (Gear.GemLabel(key), true, true))
                .ToArray();

        public static string GemEffect(ItemDrop.ItemData item, string gemKey)
        {
            if (string.IsNullOrEmpty(gemKey)) return "";
            int bonus = 2 * Gear.Grade(gemKey, out _);
            return "+" + bonus + (item != null && item.IsWeapon() ? " damage" : " armor") + " (" + Gear.GemLabel(gemKey) + ")";
        }

        // The keys of the gems socketed in the item; Enchant.StageOutput makes each one an item.
        public static List<string> GemOutputs(ItemDrop.ItemData item, Player player)
            => Gear.Sockets(item).Where(key => key.Length > 0).ToList();

        public static string StationSocket(Player player, string slot, string gemKey, string bagIndex)
        {
            var block = Enchant.StationBlock(player);
            if (block.Length > 0) return block;
            var item = Gear.BagItem(player, bagIndex);
            if (!Gear.IsGear(item)) return "Item not in bag";
            var sockets = Gear.Sockets(item);
            if (!int.TryParse(slot, out var index) || index < 0 || index >= sockets.Count) return "No such socket";
            if (sockets[index].Length > 0) return "Socket filled";
            var bag = player.GetInventory();
            var gem = bag.GetAllItems().FirstOrDefault(candidate => Gear.GemKey(candidate) == gemKey);
            if (gem == null) return "Gem required in bag";
            bag.RemoveItem(gem, 1);
            sockets[index] = gemKey;
            Gear.SetSockets(item, sockets);
            bag.Changed();
            return "Socket complete";
        }

        public static string StationUnsocket(Player player, string slot, string bagIndex)
        {
            var block = Enchant.StationBlock(player);
            if (block.Length > 0) return block;
            var item = Gear.BagItem(player, bagIndex);
            if (!Gear.IsGear(item)) return "Item not in bag";
            var sockets = Gear.Sockets(item);
            if (!int.TryParse(slot, out var index) || index < 0 || index >= sockets.Count || sockets[index].Length == 0) return "Socket empty";
            var gem = Gear.NewGem(sockets[index]);
            if (gem == null) return "Unknown gem";
            var bag = player.GetInventory();
            if (!bag.CanAddItem(gem, 1)) return "Bag full";
            bag.AddItem(gem);
            sockets[index] = "";
            Gear.SetSockets(item, sockets);
            bag.Changed();
            return "Unsocket complete";
        }

        public static string StationEnchant(Player player, string action, string bagIndex, string slot)
            => Enchant.Run(player, action, bagIndex, slot);
    }
}
