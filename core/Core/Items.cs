/*
 * Pure rules and readouts about items. VitalsMath sizes the vitals block. GearEligibilityRules
 * decides which items count as gear and which harvest tool an item is, using its attack settings
 * and falling back to its prefab name. ItemOutputStats reads an item's stats at two qualities.
 * ItemComparisons compares two such readouts and returns signed differences against the item the
 * local player has equipped in the same slot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyriBex.Core
{
    // Heights of the game's vitals block, used to keep a HUD band free.
    public static class VitalsMath
    {
        public const float StripHeight = 72f;

        public static int Rows(float health, float stamina) => health > 300f || stamina > 300f ? 2 : 1;

        /// <summary>
        /// Example: one row gives 14 + 22 = 36 and two rows give 58. A row count below 1 is treated
        /// as 1.
        /// </summary>
        public static float BarsHeight(int rows) => 14f + 22f * Math.Max(1, rows);

        /// <summary>
        /// With the 72 strip, one row gives 72 - 36 = 36 and two rows give 72 - 58 = 14. The result
        /// is never below 8.
        /// </summary>
        public static float WeaponBottom(float bars, float strip) => Math.Max(8f, strip - bars);
    }

    // Harvest tools: what an item's attack gathers. None = not a harvest tool.
    public enum HarvestToolKind { None = 0, Pickaxe, Axe, Sickle, Shovel }

    // Which items count as gear (they can roll rarity, take runes or be enchanted).
    public static class GearEligibilityRules
    {
        private static readonly string[] GearTypes =
        {
            "OneHandedWeapon", "TwoHandedWeapon", "TwoHandedWeaponLeft", "Bow", "Shield", "Helmet", "Chest", "Legs",
        };

        /// <summary>
        /// Example: a non-stacking "Tool" item whose kind is Pickaxe qualifies even though Tool is
        /// not in GearTypes. Any maximum stack above 1 rules an item out.
        /// </summary>
        public static bool CanRollRarity(string itemType, int maxStack, bool useDurability, float durabilityDrain, HarvestToolKind tool)
            => maxStack <= 1 && !IsExpendable(itemType, useDurability, durabilityDrain)
                && (Array.IndexOf(GearTypes, itemType) >= 0 || tool != HarvestToolKind.None);

        // Used up: consumables, ammunition, and torches that burn down while held.
        public static bool IsExpendable(string itemType, bool useDurability, float durabilityDrain)
            => itemType == "Consumable" || itemType == "Ammo" || itemType == "AmmoNonEquipable"
                || itemType == "Torch" && useDurability && durabilityDrain > 0f;

        // A HarvestToolKind hint, when given, is taken as the answer.
        public static HarvestToolKind HarvestToolOf(ItemDrop.ItemData item, object hint = null)
        {
            // An explicit kind wins. Otherwise the attack flags decide, and the prefab name
            // decides only when the flags give None.
            if (hint is HarvestToolKind known && known != HarvestToolKind.None) return known;
            var attack = item?.m_shared?.m_attack;
            var kind = attack == null ? HarvestToolKind.None
                : ClassifyHarvestTool(null, attack.m_harvest, attack.m_snowShovel, attack.m_attackAnimation);
            if (kind != HarvestToolKind.None || item?.m_dropPrefab == null) return kind;
            string prefab = item.m_dropPrefab.name;
            // Name fallback: a prefab named "PickaxeIron" counts as a Pickaxe and "AxeStone" as an
            // Axe. The comparison is ordinal and case-sensitive.
            return prefab.StartsWith("Pickaxe", StringComparison.Ordinal) ? HarvestToolKind.Pickaxe
                : prefab.StartsWith("Axe", StringComparison.Ordinal) ? HarvestToolKind.Axe
                : HarvestToolKind.None;
        }

        public static HarvestToolKind ClassifyHarvestTool(object hint, bool harvest, bool snowShovel, string attackAnimation)
        {
            if (hint is HarvestToolKind known && known != HarvestToolKind.None) return known;
            // The checks run in this order: a snow-shovel attack beats a harvest attack, and
            // either one beats the animation name.
            if (snowShovel) return HarvestToolKind.Shovel;
            if (harvest) return HarvestToolKind.Sickle;
            return attackAnimation == "swing_pickaxe" ? HarvestToolKind.Pickaxe
                : attackAnimation == "swing_axe" ? HarvestToolKind.Axe
                : HarvestToolKind.None;
        }
    }

    // An item's output stats at two qualities: durability, damage, armour and block power.
    public static class ItemOutputStats
    {
        public const string BlockPowerLabel = "Block power";
        public const string BlockArmorLabel = "Block armor";

        public sealed class Line
        {
            public string Label;
            public string Text;
            public float Before;
            public float Value;
            public string Unit = "";
            public bool Compare = true;
        }

        public static List<Line> Read(ItemDrop.ItemData item, int currentQuality, int resultQuality, int worldLevel)
        {
            var lines = new List<Line>();
            // An item without shared data yields no lines.
            if (item?.m_shared == null) return lines;
            // Durability appears only for items that use it. Add drops any line, including this
            // one, when both values are 0.
            if (item.m_shared.m_useDurability)
                Add(lines, Lang.T("core.stat.durability", "Durability"), item.GetMaxDurability(currentQuality), item.GetMaxDurability(resultQuality));
            Add(lines, Lang.T("core.stat.damage", "Damage"), item.GetDamage(currentQuality, worldLevel).GetTotalDamage(),
                item.GetDamage(resultQuality, worldLevel).GetTotalDamage());
            Add(lines, Lang.T("core.stat.armor", "Armor"), item.GetArmor(currentQuality, worldLevel), item.GetArmor(resultQuality, worldLevel));
            // Block power uses the constant label rather than a translated one, so callers can
            // find this line by BlockPowerLabel.
            Add(lines, BlockPowerLabel, item.GetBaseBlockPower(currentQuality), item.GetBaseBlockPower(resultQuality));
            return lines;
        }

        private static void Add(List<Line> lines, string label, float before, float value)
        {
            if (before != 0f || value != 0f) lines.Add(new Line { Label = label, Before = before, Value = value });
        }
    }

    public sealed class ComparisonLine
    {
        public string Label;
        public string Text;
        public bool Better;
    }

    public sealed class ItemComparison
    {
        public string Heading;
        public string Name;
        public IList<ComparisonLine> Lines;
    }

    // Compares an item with what the local player wears in the same slot.
    public static class ItemComparisons
    {
        public static ItemComparison For(ItemDrop.ItemData item, int quality)
        {
            var player = Player.m_localPlayer;
            if (item?.m_shared == null || player == null) return null;
            // Takes the first equipped item, other than this one, that shares its slot. For hand
            // items that is whichever weapon or tool is found first.
            var worn = player.GetInventory().GetAllItems()
                .FirstOrDefault(i => i.m_equipped && i != item && Slot(i) == Slot(item));
            if (worn == null) return null;
            var current = ItemOutputStats.Read(worn, worn.m_quality, worn.m_quality, worn.m_worldLevel);
            var lines = new List<ComparisonLine>();
            // The candidate is read at the requested quality and the current world level. The worn
            // item is read at its own quality and world level.
            foreach (var line in ItemOutputStats.Read(item, quality, quality, Game.m_worldLevel))
            {
                // Lines are matched by label. A stat the worn item lacks counts as 0, and a stat
                // that only the worn item has is not listed.
                float difference = line.Value - (current.FirstOrDefault(c => c.Label == line.Label)?.Value ?? 0f);
                if (difference == 0f) continue;
                // Example: 12.34 is shown as "+12.3" and -5 as "-5". Better is true only for an
                // increase.
                lines.Add(new ComparisonLine
                {
                    Label = line.Label, Text = difference.ToString("+0.#;-0.#", CultureInfo.InvariantCulture), Better = difference > 0f,
                });
            }
            // The name shown is the worn item's, localized when Localization exists.
            string name = worn.m_shared.m_name;
            return new ItemComparison
            {
                Heading = Lang.T("core.compare.heading", "Compared with equipped"),
                Name = Localization.instance != null ? Localization.instance.Localize(name) : name,
                Lines = lines,
            };
        }

        // Weapons and tools share the hand slot; everything else compares by item type.
        private static string Slot(ItemDrop.ItemData item)
            => item.IsWeapon() || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool ? "hand" : item.m_shared.m_itemType.ToString();
    }

    // Item helpers imported with "using static"; the module uses none of its members yet.
    public static class ItemLookup
    {
    }
}
