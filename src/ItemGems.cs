using System.Linq;

namespace CyriBex.Crafting
{
    /// <summary>The gems socketed in an item, read through the equipment add-on as the rune page reads them; none without it.</summary>
    internal static class ItemGems
    {
        internal static int In(ItemDrop.ItemData item)
            => item == null ? 0 : CraftingPanel.ReadReturnedGems(item).Sum(gem => gem.m_stack);

        /// <summary>Whether the bag has a slot for each gem; the whole stack leaves, so the item's own slot counts.</summary>
        internal static bool CanGiveBackAll(ItemDrop.ItemData item, int gems)
        {
            if (gems <= 0) return true;
            var inventory = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
            return inventory != null
                && inventory.GetEmptySlots() + (inventory.ContainsItem(item) ? 1 : 0) >= gems;
        }

        /// <summary>Puts the gems into the bag; a required return is refused before anything moves when they do not fit.</summary>
        internal static bool GiveBack(Player player, ItemDrop.ItemData item, bool required)
        {
            var gems = item == null ? new ItemDrop.ItemData[0] : CraftingPanel.ReadReturnedGems(item).ToArray();
            if (gems.Length == 0) return true;
            var inventory = player != null ? player.GetInventory() : null;
            if (inventory == null || required && inventory.GetEmptySlots() < gems.Length) return !required;
            var all = true;
            foreach (var gem in gems) all &= inventory.AddItem(gem);
            return all || !required;
        }
    }
}
