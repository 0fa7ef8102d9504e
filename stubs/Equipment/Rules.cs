// Stand-in for the optional equipment add-on: enchant costs, rarity, inscriptions and secondary-attack perks.
using System.Linq;

namespace CyriBex.Equipment
{
    // Material prefab names and amounts an enchant action takes from the bag.
    public sealed class EnchantCost
    {
        public string PrimaryRes;
        public int PrimaryAmount;
        public string SecondaryRes;
        public int SecondaryAmount;
    }

    public static class EnchantRules
    {
        // Fusing costs only its three gems; the rest scale with the item's tier.
        public static EnchantCost Cost(string action, Tier tier)
        {
            int step = (int)tier + 1;
            if (action == "Upgrade") return new EnchantCost { PrimaryRes = "Iron", PrimaryAmount = 5 * step };
            if (action == "Cut socket")
                return new EnchantCost { PrimaryRes = "Stone", PrimaryAmount = 10, SecondaryRes = "Iron", SecondaryAmount = step };
            if (action == "Reroll" || action != null && action.StartsWith("Reroll:", System.StringComparison.Ordinal))
                return new EnchantCost { PrimaryRes = "Coins", PrimaryAmount = 10 * step };
            if (action == "Fuse gems") return new EnchantCost();
            return null;
        }
    }

    public static class Rarity
    {
        public static bool TryGetTier(ItemDrop.ItemData item, out Tier tier) => Gear.TryTier(item, out tier);
    }

    // An item's bonus slots: one fill per stored bonus.
    public sealed class Inscription
    {
        public InscriptionFill[] Fills;
    }

    public sealed class InscriptionFill
    {
        public bool Empty;
        public string Text;
    }

    public static class Inscriptions
    {
        public static bool TryGet(ItemDrop.ItemData item, out Inscription inscription)
        {
            var bonuses = Gear.Bonuses(item);
            inscription = bonuses.Count == 0 ? null : new Inscription
            {
                Fills = bonuses.Select(entry => new InscriptionFill { Empty = entry.Length == 0, Text = Gear.BonusText(entry) }).ToArray()
            };
            return inscription != null;
        }
    }

    public static class SecondaryAttacks
    {
        public static string CardEffect(ItemDrop.ItemData item) => Gear.Get(item, Gear.SecondaryKey) ?? "";
    }
}
