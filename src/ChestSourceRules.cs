/*
 * Decision rules for sourcing station supplies from chests: which chests count, when a cached
 * chest list must be rebuilt, whether an inventory change concerns the player, whether a placement
 * cost is covered, an all-or-nothing withdrawal, and a per-item count cache. Every method except
 * the cache takes plain values and keeps no state, so callers gather the inputs and these rules
 * only decide.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace CyriBex.Crafting
{
    public static class ChestSourceRules
    {
        /// <summary>
        /// Recompute compares squared movement against 4, which is this threshold squared.
        /// </summary>
        public const float MoveThreshold = 2f;
        public const float RefreshSeconds = .5f;
        public const float FeedRefreshSeconds = 1f;
        public const float EdgeBand = 1f;

        /// <summary>
        /// A chest counts only when it is not a grave, is marked for crafting and is not moving.
        /// </summary>
        public static bool Candidate(bool grave, bool usedForCrafting, bool moving) { return !grave && usedForCrafting && !moving; }
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is busy when (no source and open elsewhere) or
        /// (waited, direct and not the owner).
        /// </summary>
        public static bool Busy(bool noSource, bool direct, bool owner, bool openElsewhere, bool waited) { return noSource && openElsewhere || waited && direct && !owner; }
        public static bool WorldChest(bool hasPiece, bool placedByPlayer) { return !hasPiece || !placedByPlayer; }
        /// <summary>
        /// Reuse needs an exact float match on range as well as the same epoch and an unexpired
        /// deadline; any change to range forces a rebuild.
        /// </summary>
        public static bool FeedFresh(int epoch, int nowEpoch, float range, float cachedRange, float now, float until) { return epoch == nowEpoch && range == cachedRange && now < until; }
        /// <summary>
        /// Any changed setting or an expired deadline forces a rebuild; otherwise only movement
        /// beyond 2 units does, for example a move of (1,1,1) gives 3 and keeps the list while
        /// (2,0,0.1) gives 4.01 and rebuilds.
        /// </summary>
        public static bool Recompute(float now, float nextAt, bool playerChanged, bool enabledChanged, bool rangeChanged, float movedX, float movedY, float movedZ)
        {
            if (playerChanged || enabledChanged || rangeChanged || now >= nextAt)
                return true;
            return movedX * movedX + movedY * movedY + movedZ * movedZ > 4f;
        }
        /// <summary>
        /// A held item extends reach by one unit.
        /// </summary>
        public static float Reach(float range, bool held) { return held ? range + 1f : range; }
        public static bool Bump(bool sameSet, bool sameLabels, bool playerChanged, bool enabledChanged, bool rangeChanged)
        { return (!sameSet || !sameLabels) || playerChanged || enabledChanged || rangeChanged; }
        /// <summary>
        /// Matches by reference: null is never watched, the bag is checked first, then each
        /// source's inventory through the accessor.
        /// </summary>
        public static bool Watched<TChest, TInventory>(TInventory changed, TInventory bag, IList<TChest> sources, Func<TChest, TInventory> inventory) where TInventory : class
        {
            if (changed == null) return false;
            if (changed == bag) return true;
            for (var i = 0; i < sources.Count; i++)
                if (inventory(sources[i]) == changed) return true;
            return false;
        }
        public static bool ShownAsItself(int maxQuality) { return maxQuality > 1; }
        // One rule for every placement caller: a bypass clears the requirement.
        public static bool PlacementStands(bool costDisabled, bool freeBuild, Func<bool> haveRequirements)
        { return costDisabled || freeBuild || haveRequirements(); }

        // The bag plus every reachable chest against the cost; a negative chest total counts as none.
        public static bool CostCovered(int bag, int chests, int needed)
        { return needed > 0 && bag < needed && (long)bag + Math.Max(0, chests) >= needed; }

        // All or nothing: every withdrawal is checked before any is taken.
        public static bool Withdraw(IList<AutomationRules.Withdrawal> plan, Func<int, bool> eligible, Func<int, int> available, Action<int, int> take)
        {
            // A null plan fails, while an empty plan succeeds and takes nothing.
            if (plan == null) return false;
            foreach (var withdrawal in plan)
                if (withdrawal.Amount < 0 || !eligible(withdrawal.ChestId) || available(withdrawal.ChestId) < withdrawal.Amount) return false;
            foreach (var withdrawal in plan) take(withdrawal.ChestId, withdrawal.Amount);
            return true;
        }

        /// <summary>
        /// Totals keyed by name and quality, where quality -1 is the total over all qualities and a
        /// null name is the total over all names.
        /// </summary>
        public sealed class CountCache
        {
            private readonly Dictionary<(string, int), int> _counts = new Dictionary<(string, int), int>();
            /// <summary>
            /// Starts at -1 so the first UseWorld with any non-negative level resets the cache.
            /// </summary>
            private int _worldLevel = -1;
            public bool Complete { get; private set; }
            /// <summary>
            /// Only a change of world level clears the counts.
            /// </summary>
            public void UseWorld(int worldLevel) { if (_worldLevel == worldLevel) return; Clear(); _worldLevel = worldLevel; }
            public int Kept { get { return _counts.Count; } }
            public bool TryGet(string name, int quality, out int count) { return _counts.TryGetValue((name ?? "", quality), out count); }
            public void Set(string name, int quality, int count) { _counts[(name ?? "", quality)] = count; }
            /// <summary>
            /// Items below the minimum world level are not counted; otherwise one call feeds up to
            /// four totals, so Add("Wood", 2, 5, ...) adds 5 to Wood/any, Wood/2, all/any and
            /// all/2.
            /// </summary>
            public void Add(string name, int quality, int amount, int worldLevel, int minimumWorldLevel)
            {
                if (worldLevel < minimumWorldLevel) return;
                AddTotal(name, -1, amount);
                if (quality >= 0) AddTotal(name, quality, amount);
                if (name != null)
                {
                    AddTotal(null, -1, amount);
                    if (quality >= 0) AddTotal(null, quality, amount);
                }
            }
            /// <summary>
            /// Adds in long and saturates at int.MaxValue instead of wrapping.
            /// </summary>
            void AddTotal(string name, int quality, int amount) { int current; TryGet(name, quality, out current); Set(name, quality, (int)Math.Min(int.MaxValue, (long)current + amount)); }
            public void Finish() { Complete = true; }
            /// <summary>
            /// Any negative quality reads the all-qualities total; an unknown key reads 0.
            /// </summary>
            public int Get(string name, int quality) { int count; return TryGet(name, quality < 0 ? -1 : quality, out count) ? count : 0; }
            /// <summary>
            /// Also drops Complete, so a partly rebuilt cache is not taken as finished.
            /// </summary>
            public void Clear() { _counts.Clear(); Complete = false; }
        }
    }
}
