using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using CyriBex.UI;

namespace CyriBex.Crafting;

public static class HandRepairRules
{
    /// <summary>
    /// All of: a recipe, no station requirement, durability in use, positive maximum, and below
    /// maximum.
    /// </summary>
    public static bool Eligible(bool recipe, bool stationRequired, bool durability, float current, float maximum) => recipe && !stationRequired && durability && maximum > 0 && current < maximum;

    /// <summary>
    /// The recipe amount is ignored and each name is kept once, ordinally: {Wood 4, Stone 2, Wood
    /// 1} gives [Wood, Stone].
    /// </summary>
    public static string[] Materials(IEnumerable<KeyValuePair<string, int>> baseRecipe) =>
        baseRecipe.Where(r => r.Value > 0 && !string.IsNullOrEmpty(r.Key)).Select(r => r.Key).Distinct(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// First material with none carried and none in chests; null when all are available or the list
    /// is empty.
    /// </summary>
    public static string Missing(IEnumerable<string> materials, Func<string, int> carried, Func<string, int> chests) =>
        materials.FirstOrDefault(name => carried(name) < 1 && chests(name) < 1);

    public static bool Pay(string[] materials, Func<string, int> carried, Func<bool> chargeChests, Action<string> takeOne)
    {
        // Carried inventory is already in this machine's custody; do not double charge it but never allocate carried stock
        // without a separately successful world custody charge for every remaining distinct cost item.
        string[] inInventory = materials.Where(name => carried(name) > 0).ToArray();
        // If the chest charge fails, nothing is taken from the bag.
        if (inInventory.Length != materials.Length && !chargeChests()) return false;
        foreach (var name in inInventory) takeOne(name);
        return true;
    }

    public static string Label(string reason) => string.IsNullOrEmpty(reason) ? Lang.T("crafting.repair_all", "Repair all") : reason;
    public static string CostLine(string localizedName, int bag, int chests) => localizedName + " " + ReqMath.Text(1, bag, chests, "have");
}
