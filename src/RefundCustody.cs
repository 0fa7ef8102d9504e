/*
 * Holds refund items with the player's character, under a source key built from the module name
 * and the world UID, through InventoryPersistence. Keep and Assured refuse when the world or
 * player ID is zero or does not match the player. HandOver later delivers each kept record and
 * keeps whatever is not accepted. Exceptions from persistence become false.
 */
using System.Collections.Generic;
using CyriBex.Core;

namespace CyriBex.Crafting
{
    /// <summary>Binds an unfiled refund to its character and world.</summary>
    internal static class RefundCustody
    {
        private const string Module = "crafting.refund";

        internal static long World()
        {
            // Returns 0 when there is no network instance or the lookup throws. A zero world then
            // makes Keep and Assured refuse.
            try { return ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L; }
            catch (System.Exception) { return 0L; }
        }

        internal static bool Keep(Player player, long playerId, long world,
            ItemDrop.ItemData item, int units)
        {
            if (player == null || playerId == 0L || world == 0L || player.GetPlayerID() != playerId)
                return false;
            try
            {
                return InventoryPersistence.Keep(player, KeptRules.Source(Module, world), item, units);
            }
            catch (System.Exception ex)
            {
                // Only the exception type name is logged.
                MwLog.Warn("Crafting: a refund could not be kept with the character: " + ex.GetType().Name);
                return false;
            }
        }

        internal static bool Assured(Player player, long playerId, long world,
            List<ItemDrop.ItemData> items)
        {
            if (player == null || playerId == 0L || world == 0L || player.GetPlayerID() != playerId)
                return false;
            try
            {
                return InventoryPersistence.CanKeep(
                    player, KeptRules.Source(Module, world), items);
            }
            catch (System.Exception) { return false; }
        }

        /// <summary>Retire a stack only after the inventory accepts all of it.
        /// A later token or inventory failure leaves the remainder kept.</summary>
        internal static bool HandOver(Player player, long world,
            System.Func<ItemDrop.ItemData, int, int> deliver,
            System.Action<ItemDrop.ItemData, int> unfiled)
        {
            string source = KeptRules.Source(Module, world);
            bool moved = false;
            foreach (var kept in InventoryPersistence.Kept(player, source))
            {
                var record = kept;
                // CustodyRules.HandOver receives three callbacks: retire units from the record,
                // deliver them to the inventory, and keep them again. Retained units come back
                // through the out value.
                int retained, handed = CustodyRules.HandOver(record.Item.m_stack,
                    units => InventoryPersistence.Retire(player, source, record.Id, units),
                    units => deliver(record.Item, units),
                    units => InventoryPersistence.Keep(player, source, record.Item, units),
                    out retained);
                if (retained > 0) unfiled(record.Item, retained);
                // True if any record handed over at least one unit.
                moved |= handed > 0;
            }
            return moved;
        }
    }
}
