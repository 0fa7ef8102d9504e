/*
 * When the local player is assigned a crafting station, a Harmony postfix raises every inventory
 * item that uses durability, is below maximum and passes the inventory UI's repair check to full
 * durability. Init must run first: it sets the live flag and applies the patch, and the callback
 * it registers later clears the flag so repairs stop while the patch stays in place.
 */
using HarmonyLib;
using CyriBex.Core;

namespace CyriBex.Crafting;

/// <summary>
/// Restores full durability to every repairable item when the local player uses a crafting station.
/// </summary>
internal static class AutoRepair
{
    private static bool _live;

    internal static void Init()
    {
        _live = true;
        var harmony = new Harmony("miteren.cyribex.crafting.autorepair");
        harmony.PatchAll(typeof(Patch));
        LedgerTrack.Patch(harmony, "crafting automatic repair");
        Ledger.Add("crafting automatic repair setting", () => _live = false);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetCraftingStation))]
    private static class Patch
    {
        private static void Postfix(Player __instance)
        {
            // Calls that leave the player with no current station also return here.
            if (!_live
                || __instance == null
                || __instance != Player.m_localPlayer
                || __instance.GetCurrentCraftingStation() == null
                || InventoryGui.instance == null)
            {
                return;
            }

            InventoryGui ui = InventoryGui.instance;
            foreach (ItemDrop.ItemData item in __instance.GetInventory().GetAllItems())
            {
                if (item?.m_shared == null
                    || !item.m_shared.m_useDurability
                    || item.m_durability >= item.GetMaxDurability()
                    || !ui.CanRepair(item))
                {
                    continue;
                }

                item.m_durability = item.GetMaxDurability();
            }
        }
    }
}
