using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Crafting
{
    /// <summary>One material of a recipe: its prefab, amount, and whether it is an upgrade material.</summary>
    public sealed class UsedInPart
    {
        public string Prefab { get; }
        public int Amount { get; }
        public bool Upgrade { get; }

        public UsedInPart(string prefab, int amount, bool upgrade)
        {
            Prefab = prefab;
            Amount = amount;
            Upgrade = upgrade;
        }
    }

    /// <summary>A recipe as the "Used in" page reads it; the station names are already localized.</summary>
    public sealed class UsedInRecipe
    {
        public string Key { get; }
        public string ResultName { get; }
        public string Station { get; }
        public bool Known { get; }
        public UsedInPart[] Parts { get; }
        public string UpgradeStation { get; }

        public UsedInRecipe(string key, string resultName, string station, bool known, UsedInPart[] parts, string upgradeStation)
        {
            Key = key;
            ResultName = resultName;
            Station = station;
            Known = known;
            Parts = parts ?? Array.Empty<UsedInPart>();
            UpgradeStation = upgradeStation;
        }
    }

    /// <summary>One row of the "Used in" page.</summary>
    public sealed class UsedInHit
    {
        public string ResultName { get; }
        public string Key { get; }
        public int Amount { get; }
        public string Station { get; }
        public bool Upgrade { get; }

        public UsedInHit(string resultName, string key, int amount, string station, bool upgrade)
        {
            ResultName = resultName;
            Key = key;
            Amount = amount;
            Station = station;
            Upgrade = upgrade;
        }
    }

    /// <summary>Pure decisions of the "Used in" page.</summary>
    public static class UsedInRules
    {
        /// <summary>One hit per part made of the ingredient, known recipes first, then by result name.</summary>
        public static List<UsedInHit> Find(string ingredientPrefab, List<UsedInRecipe> records)
        {
            var hits = new List<UsedInHit>();
            if (string.IsNullOrEmpty(ingredientPrefab) || records == null) return hits;
            // OrderBy is stable, so equal names keep the database order.
            foreach (var recipe in records.Where(r => r != null).OrderBy(r => !r.Known)
                         .ThenBy(r => r.ResultName ?? "", StringComparer.OrdinalIgnoreCase))
                foreach (var part in recipe.Parts)
                    if (part != null && part.Prefab == ingredientPrefab)
                        hits.Add(new UsedInHit(recipe.ResultName, recipe.Key, part.Amount,
                            part.Upgrade ? recipe.UpgradeStation : recipe.Station, part.Upgrade));
            return hits;
        }

        /// <summary>Whether the open station crafts a recipe needing <paramref name="requiredStation"/> (station tokens).</summary>
        public static bool AtStation(string requiredStation, string currentStation, bool currentShowsBasicRecipes, bool currentIsUpgrader)
        {
            if (currentIsUpgrader) return false;
            if (string.IsNullOrEmpty(requiredStation)) return string.IsNullOrEmpty(currentStation) || currentShowsBasicRecipes;
            return requiredStation == currentStation;
        }

        /// <summary>An upgrade row opens the upgrade only at an upgrader station.</summary>
        public static bool OpensUpgrade(bool upgradeRow, bool atUpgraderStation) => upgradeRow && atUpgraderStation;
    }
}
