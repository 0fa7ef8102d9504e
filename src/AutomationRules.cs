using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Crafting;

/// <summary>Monitor decisions plus bounded list layout and staged withdrawal reservations.</summary>
public static class AutomationRules
{
    /// <summary>Visible rows reserved for each station category.</summary>
    public const int StationRows = 40;

    /// <summary>Visible rows reserved for each fireplace category.</summary>
    public const int FireRows = 20;

    /// <summary>True if ready output may be vacated. Storage must still be complete before removal.</summary>
    public static bool EmptiesCooking(bool cook, bool storeOutput) => cook && storeOutput;

    /// <summary>True for ready output, fuel consumption with room, or a free slot that can be filled.</summary>
    public static bool NeedsCookingPass(bool hasReadyOutput, bool usesFuelWithRoom, bool hasFreeSlot, bool canCook) =>
        hasReadyOutput || usesFuelWithRoom || (hasFreeSlot && canCook);

    /// <summary>True for ready output that may be emptied, or an empty barrel under a roof that is not exposed.</summary>
    public static bool NeedsFermenterPass(bool ready, bool emptiesOutput, bool empty, bool hasRoof, bool exposed) =>
        (ready && emptiesOutput) || (empty && hasRoof && !exposed);

    /// <summary>True when current or queued input can accept at least the minimum top-up.</summary>
    public static bool NeedsSmelterFeed(bool canFuel, float currentFuel, int maxFuel, int fuelCap,
        bool hasConversions, int queuedOre, int maxOre, int oreCap) =>
        (canFuel && FeedAmount(currentFuel, maxFuel, 1, fuelCap) > 0) ||
        (hasConversions && FeedAmount(queuedOre, maxOre, 1, oreCap) > 0);

    /// <summary>True if the visible object is usable from the player's current position.</summary>
    public static bool CanUseStation(bool valid, bool access, float distance, float reach) =>
        valid && access && distance >= 0f && reach >= 0f && distance <= reach;

    /// <summary>
    /// Selects reserved station and fireplace rows independently, preserving their incoming order.
    /// </summary>
    public static bool[] Shown(IList<bool> fireNearestFirst)
    {
        // A null list yields an empty result rather than throwing.
        var shown = new bool[fireNearestFirst == null ? 0 : fireNearestFirst.Count];
        int stations = 0, fires = 0;

        for (int i = 0; i < shown.Length; i++)
            shown[i] = fireNearestFirst[i] ? fires++ < FireRows : stations++ < StationRows;

        return shown;
    }

    /// <summary>Collects items found only after into added, and items found only before into removed.</summary>
    public static void Diff<T>(ICollection<T> before, ICollection<T> after,
        List<T> added, List<T> removed)
    {
        // The sets only speed up the lookups. Both loops walk the original collections, so an
        // entry repeated in one collection and absent from the other is added once per repeat.
        var old = new HashSet<T>(before);
        var current = new HashSet<T>(after);

        foreach (var item in after)
            if (!old.Contains(item)) added.Add(item);
        foreach (var item in before)
            if (!current.Contains(item)) removed.Add(item);
    }

    /// <summary>Joins non-blank station facts with a fixed separator.</summary>
    public static string StationContents(params string[] parts) =>
        string.Join(" · ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));

    /// <summary>Translates a fixed provider group.</summary>
    public static string GroupText(string group)
    {
        // Unknown group names are returned unchanged and untranslated.
        return group switch
        {
            "Has contents" => Core.Lang.T("crafting.group_has_contents", "Has contents"),
            "Empty" => Core.Lang.T("crafting.group_empty", "Empty"),
            "Loaded" => Core.Lang.T("crafting.group_loaded", "Loaded"),
            "Unloaded" => Core.Lang.T("crafting.group_unloaded", "Unloaded"),
            _ => group,
        };
    }

    /// <summary>Maps visible item count to a stable status group.</summary>
    public static string StationGroup(int contents) => contents < 0 ? "Loaded" : contents > 0 ? "Has contents" : "Empty";

    /// <summary>Whole-second row text, withheld for invalid duration or elapsed time.</summary>
    public static string ProgressText(double duration, double elapsed) =>
        double.IsNaN(duration)
        || double.IsInfinity(duration)
        || duration <= 0
        || double.IsNaN(elapsed)
        || double.IsInfinity(elapsed)
            ? ""
            : Math.Floor(Math.Min(duration, Math.Max(0, elapsed))).ToString("0") + "/" +
              duration.ToString("0") + " s";

    /// <summary>Rounded-up remaining M:SS, or a dash for NaN or infinite input.</summary>
    public static string TimeLeft(double duration, double elapsed) =>
        double.IsNaN(duration)
        || double.IsInfinity(duration)
        || double.IsNaN(elapsed)
        || double.IsInfinity(elapsed)
            ? "—"
            : ((int)Math.Min(int.MaxValue, Math.Max(0, Math.Ceiling(duration - Math.Max(0, elapsed)))) / 60) +
              ":" + ((int)Math.Min(int.MaxValue, Math.Max(0, Math.Ceiling(duration - Math.Max(0, elapsed)))) % 60)
                  .ToString("00");

    /// <summary>Admits a target only with player, station and chest access; ward is optional.</summary>
    public static bool FeedAccess(bool hasPlayer, bool stationAccess, bool chestAccess,
        bool checksWard, bool wardAccess) =>
        hasPlayer && stationAccess && chestAccess && (!checksWard || wardAccess);

    /// <summary>One accessible player-owned chest with stack and crafting eligibility in range.</summary>
    public sealed class Chest
    {
        /// <summary>
        /// Accessible and Owned default to false and must be set, or Eligible rejects the chest.
        /// </summary>
        public int Id, Count; public float Distance;
        public bool Accessible, Owned, UsedForCrafting = true, InUse, Moving;
    }

    /// <summary>Fixed quantity planned from exactly one source.</summary>
    public sealed class Withdrawal { public int ChestId, Amount; }

    /// <summary>True only when every list-provided requirement passes; NaN/∞ range is closed.</summary>
    public static bool Eligible(Chest chest, float range) =>
        chest != null
        && !float.IsNaN(range)
        && !float.IsInfinity(range)
        && range >= 0
        && chest.Distance >= 0
        && chest.Distance <= range
        && chest.Accessible
        && chest.Owned
        && chest.UsedForCrafting
        && !chest.InUse
        && !chest.Moving
        && chest.Count > 0;

    /// <summary>Sums each unique container's full count; duplicates never inflate stock.</summary>
    public static int Count(int inventory, IEnumerable<Chest> chests, float range)
    {
        // Negative inventory counts as zero. The sum is a long so that many large chests cannot
        // overflow before the result is capped at int.MaxValue.
        long total = Math.Max(0, inventory);

        // Only the first eligible entry per Id is counted.
        foreach (var chest in chests.Where(c => Eligible(c, range)).GroupBy(c => c.Id).Select(g => g.First()))
            total += chest.Count;

        return (int)Math.Min(int.MaxValue, total);
    }

    /// <summary>Exact nearest-to-farthest transfers of a whole demand before operation mutation.</summary>
    public static Withdrawal[] Plan(int needed, int inventory, IEnumerable<Chest> chests, float range)
    {
        // Only the shortfall after inventory is planned. Example: needed 10 with inventory 4
        // leaves 6, and inventory 12 leaves 0. The long keeps the subtraction from overflowing at
        // extreme int values.
        long remaining = Math.Max(0L, (long)needed - Math.Max(0, inventory));
        var transfers = new List<Withdrawal>();

        // Duplicate containers cannot contribute cumulative multiples of their true stock.
        foreach (var chest in chests.Where(c => Eligible(c, range))
            .OrderBy(c => c.Distance).ThenBy(c => c.Id).GroupBy(c => c.Id).Select(g => g.First()))
        {
            if (remaining == 0) break;
            // Example: with 6 remaining and chests holding 4 then 5, this takes 4 and then 2.
            int take = (int)Math.Min(remaining, chest.Count);
            transfers.Add(new Withdrawal { ChestId = chest.Id, Amount = take });
            remaining -= take;
        }

        // Null means nearby stock cannot cover the whole demand, so nothing should be moved. An
        // empty array means inventory already covers it.
        return remaining == 0 ? transfers.ToArray() : null;
    }

    /// <summary>Conservative capped fuel or material transfer; NaN, infinite or negative current gives zero.</summary>
    public static int FeedAmount(float current, int maximum, int available, int cap = 5) =>
        float.IsNaN(current) || float.IsInfinity(current) || current < 0 ? 0
            : (int)Math.Max(0, Math.Min(Math.Min(Math.Floor((double)maximum - current), available), cap));

    /// <summary>Ordinary whole-stack vacancy, separate from lossy cooking storage.</summary>
    public static int Capacity(int current, int maximum) =>
        (int)Math.Min(int.MaxValue, Math.Max(0L, (long)maximum - Math.Max(0, current)));
}
