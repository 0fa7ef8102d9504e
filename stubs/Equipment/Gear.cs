// Stand-in for the optional equipment add-on: the plug-in and the item data it keeps in each item's m_customData.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace CyriBex.Equipment
{
    [BepInPlugin("miteren.cyribex.equipment", "Cyribex: Equipment", "1.0.0")]
    [BepInDependency("miteren.cyribex.core")]
    public class EquipmentPlugin : BaseUnityPlugin
    {
    }

    public enum Tier { Common, Uncommon, Rare, Epic, Legendary }

    // Item data: "cyribex.sockets" = gem keys joined by ',' ("" = empty socket, no key = no sockets),
    // "cyribex.tier" = a Tier name, "cyribex.bonuses" = "Category:Stat:value" entries joined by ';',
    // "cyribex.secondary" = the perk text of a secondary attack.
    // Gems: an item whose prefab name starts with "Gem" is a gem; its key is the rest in lower case
    // (GemRuby -> "ruby"). A trailing number is its grade (none = 1): three gems fuse into one of the
    // next grade's prefab (GemRuby -> GemRuby2 -> GemRuby3). A steered reroll also takes one trophy.
    internal static class Gear
    {
        internal const string SocketsKey = "cyribex.sockets", TierKey = "cyribex.tier",
            BonusesKey = "cyribex.bonuses", SecondaryKey = "cyribex.secondary";
        internal static readonly System.Random Dice = new System.Random();
        internal static readonly string[] Categories = { "Offense", "Defense", "Utility" };
        private static readonly string[][] Stats =
        {
            new[] { "Damage", "Attack speed" }, new[] { "Armor", "Block" }, new[] { "Movement speed", "Carry weight" }
        };

        internal static string Get(ItemDrop.ItemData item, string key)
            => item != null && item.m_customData != null && item.m_customData.TryGetValue(key, out var value) ? value : null;

        internal static void Set(ItemDrop.ItemData item, string key, string value)
        {
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            if (value == null) item.m_customData.Remove(key);
            else item.m_customData[key] = value;
        }

        internal static string Prefab(ItemDrop.ItemData item) => item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : "";

        // Equipable items that wear (weapons, armour, shields, tools).
        internal static bool IsGear(ItemDrop.ItemData item)
            => item != null && item.m_shared != null && item.m_shared.m_useDurability && item.IsEquipable() && GemKey(item).Length == 0;

        internal static bool TryTier(ItemDrop.ItemData item, out Tier tier)
        {
            tier = Tier.Common;
            var stored = Get(item, TierKey);
            return stored != null && Enum.TryParse(stored, out tier) && Enum.IsDefined(typeof(Tier), tier);
        }

        internal static int MaxSockets(Tier tier) => (int)tier + 1;

        internal static List<string> Sockets(ItemDrop.ItemData item)
        {
            var stored = Get(item, SocketsKey);
            return stored == null ? new List<string>() : stored.Split(',').ToList();
        }

        internal static void SetSockets(ItemDrop.ItemData item, List<string> sockets)
            => Set(item, SocketsKey, sockets.Count == 0 ? null : string.Join(",", sockets));

        internal static List<string> Bonuses(ItemDrop.ItemData item)
        {
            var stored = Get(item, BonusesKey);
            return string.IsNullOrEmpty(stored) ? new List<string>() : stored.Split(';').ToList();
        }

        internal static void SetBonuses(ItemDrop.ItemData item, List<string> bonuses)
            => Set(item, BonusesKey, bonuses.Count == 0 ? null : string.Join(";", bonuses));

        internal static string Roll(string category, Tier tier)
        {
            int categoryIndex = category == null ? Dice.Next(Categories.Length) : Array.IndexOf(Categories, category);
            var stats = Stats[categoryIndex];
            return Categories[categoryIndex] + ":" + stats[Dice.Next(stats.Length)] + ":" + Dice.Next(1, 6) * ((int)tier + 1);
        }

        internal static string BonusText(string entry)
        {
            var parts = entry.Split(':');
            return parts.Length == 3 ? parts[1] + " +" + parts[2] + " (" + parts[0] + ")" : entry;
        }

        internal static string GemKey(ItemDrop.ItemData item) => KeyOf(Prefab(item));

        private static string KeyOf(string prefab)
            => prefab.Length > 3 && prefab.StartsWith("Gem", StringComparison.Ordinal) ? prefab.Substring(3).ToLowerInvariant() : "";

        internal static int Grade(string key, out string family)
        {
            int cut = key.Length;
            while (cut > 0 && char.IsDigit(key[cut - 1])) cut--;
            family = key.Substring(0, cut);
            return cut < key.Length && int.TryParse(key.Substring(cut), out var grade) ? grade : 1;
        }

        internal static string NextKey(string key)
        {
            int grade = Grade(key, out var family);
            var next = family + (grade + 1);
            return GemPrefab(next) != null ? next : null;
        }

        internal static GameObject GemPrefab(string key)
        {
            if (string.IsNullOrEmpty(key) || ObjectDB.instance == null) return null;
            foreach (var prefab in ObjectDB.instance.m_items)
                if (prefab != null && KeyOf(prefab.name) == key) return prefab;
            return null;
        }

        internal static ItemDrop.ItemData NewGem(string key)
        {
            var prefab = GemPrefab(key);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;
            var gem = drop.m_itemData.Clone();
            gem.m_stack = 1;
            gem.m_dropPrefab = prefab;
            return gem;
        }

        internal static string GemLabel(string key)
        {
            var prefab = GemPrefab(key);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null ? Localize(drop.m_itemData.m_shared.m_name) : key;
        }

        internal static string Localize(string text)
            => Localization.instance != null ? Localization.instance.Localize(text) : text;

        internal static ItemDrop.ItemData BagItem(Player player, string index)
        {
            var bag = player != null ? player.GetInventory().GetAllItems() : null;
            return bag != null && int.TryParse(index, out var i) && i >= 0 && i < bag.Count ? bag[i] : null;
        }

        internal static int Count(Inventory bag, Func<ItemDrop.ItemData, bool> match)
            => bag == null ? 0 : bag.GetAllItems().Where(match).Sum(item => item.m_stack);

        internal static void Remove(Inventory bag, Func<ItemDrop.ItemData, bool> match, int amount)
        {
            foreach (var item in bag.GetAllItems().ToArray())
            {
                if (amount <= 0) break;
                if (!match(item)) continue;
                int units = Math.Min(amount, item.m_stack);
                bag.RemoveItem(item, units);
                amount -= units;
            }
        }

        internal static void Give(Player player, ItemDrop.ItemData item)
        {
            if (!player.GetInventory().AddItem(item))
                ItemDrop.DropItem(item, item.m_stack, player.transform.position + Vector3.up, Quaternion.identity);
        }

        internal static bool IsTrophy(ItemDrop.ItemData item)
            => item != null && item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy;
    }
}
