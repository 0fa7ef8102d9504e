using System;
using System.Collections.Generic;

namespace CyriBex.Crafting
{
    /// <summary>Pure decisions for the craft queue: its bounds and the disabled quantity action.</summary>
    public static class CraftQueueRules
    {
        /// <summary>The most batches the queue holds, running batch included.</summary>
        public const int Limit = 20;

        /// <summary>The most a single batch is asked for in one action.</summary>
        public const int QuantityLimit = 999;

        /// <summary>Whether the valve is closed, running or between two batches.</summary>
        public static bool Busy(bool timerRunning, bool waitingToResume) => timerRunning | waitingToResume;

        /// <summary>Whether the crafting screen's action can act, even when it shows disabled.</summary>
        /// <remarks>Crafting stays open while a queue times its batches, so a disabled row would leave the player nothing to act on. Queueing waits for space, and a fresh start waits for the other lane's fetch.</remarks>
        public static bool ActionEnabled(bool busy, bool fetching, bool recipeReady, int maximum, int quantity, int queued)
            => recipeReady && quantity > 0 && maximum >= quantity && (busy ? queued < Limit : !fetching);

        /// <summary>The batch an enabled action will run, from what it asked for.</summary>
        /// <remarks>An upgrade is one batch, because the game takes the upgraded copy into the existing station slot and spends the materials for that level.</remarks>
        public static int BoundQuantity(int requested, int maximum, bool upgrade) => upgrade ? 1 : Math.Max(1, Math.Min(requested, Math.Min(QuantityLimit, Math.Max(1, maximum))));

        /// <summary>The most of a quantity that could be crafted.</summary>
        /// <remarks>Searches by halving between nothing and the screen's own quantity bound, taking a quantity that can be crafted to mean every smaller one can too.</remarks>
        /// <param name="canCraft">Whether a quantity could be crafted.</param>
        /// <returns>The most a quantity could be crafted, under the screen's own bound.</returns>
        public static int Maximum(Func<int, bool> canCraft)
        {
            // The answer lies in [0, QuantityLimit]. It is 0 when even one cannot be crafted, and
            // canCraft is never asked about 0.
            var low = 0;
            var high = QuantityLimit;
            while (low < high)
            {
                // Rounding up keeps middle above low, so the loop always narrows. With low 0 and
                // high 999, the first probe is 500. When high is low + 1, the probe is high, which
                // ends the loop either way.
                var middle = (low + high + 1) / 2;
                if (canCraft(middle))
                {
                    low = middle;
                }
                else
                {
                    // A failed quantity rules out itself and everything above it, which is the
                    // monotonic assumption the search relies on.
                    high = middle - 1;
                }
            }

            return low;
        }

        /// <summary>The most of a quantity that passes every craft check.</summary>
        public static int Maximum(
            bool free,
            bool anyOne,
            Func<int, bool> ingredient,
            Func<int, bool> materials,
            Func<int, int> made,
            Func<int, bool> room)
            => Maximum(n => CanMake(n, free, anyOne, ingredient, materials, made, room));

        /// <summary>Whether a quantity can be crafted without duplicating concrete items.</summary>
        /// <param name="n">The quantity queried.</param>
        /// <param name="free">Free crafting skips material details.</param>
        /// <param name="anyOne">Some recipes accept an alternate item.</param>
        /// <param name="ingredient">Checks that the selected ingredient resolves.</param>
        /// <param name="materials">Checks a complete material reservation.</param>
        /// <param name="made">Returns the output item after quality overrides.</param>
        /// <param name="room">Checks the destination has room.</param>
        /// <returns>Whether all craft settings succeed at this quantity.</returns>
        public static bool CanMake(
            int n,
            bool free,
            bool anyOne,
            Func<int, bool> ingredient,
            Func<int, bool> materials,
            Func<int, int> made,
            Func<int, bool> room)
            => (!anyOne || ingredient(n)) && (free || materials(n)) && room(made(n));

        /// <summary>Adds a batch when the queue has room, reporting whether it did.</summary>
        public static bool Add<T>(IList<T> queue, T entry)
        {
            // Count includes the running batch, so a full queue of 20 refuses the entry without
            // throwing.
            if (queue.Count >= Limit)
            {
                return false;
            }

            queue.Add(entry);
            return true;
        }

        /// <summary>Removes the batch at the given index when it is queued, reporting whether it was.</summary>
        public static bool Remove<T>(IList<T> queue, int index)
        {
            // A null queue or an out-of-range index reports false rather than throwing, so callers
            // can pass a stale index.
            if (queue == null || index < 0 || index >= queue.Count)
            {
                return false;
            }

            queue.RemoveAt(index);
            return true;
        }

        /// <summary>How far a value moved from before to after: positive when it grew.</summary>
        public static float Delta(float before, float after) => after - before;

        /// <summary>Keeps one craft's quantity override from compounding through repeated prefixes.</summary>
        public sealed class AmountOverride
        {
            private int? _native;

            /// <summary>Captures the first caller-supplied quantity until paired restoration.</summary>
            /// <param name="amount">The quantity the caller is about to check or build.</param>
            public void Capture(int amount)
            {
                // Only the first capture sticks. Nested or repeated prefixes see the
                // already-overridden amount and must not replace the native one.
                _native ??= amount;
            }

            /// <summary>Clears the pairing and reports the native quantity.</summary>
            /// <param name="current">The real method's return value if nested code never replaced it.</param>
            /// <returns>The captured native quantity, or the current value for an unpaired finalizer.</returns>
            public int Restore(int current)
            {
                // Restore always clears the pairing, so the next craft captures afresh. A Restore
                // without a Capture returns current unchanged.
                var native = _native ?? current;
                _native = null;
                return native;
            }
        }

        /// <summary>Caches a maximum against a satellite revision and exact object identity.</summary>
        public sealed class QuantityCache
        {
            /// <summary>
            /// These starting values make the first Get calculate, unless that call passes revision
            /// -1 with a null recipe and item.
            /// </summary>
            private int _revision = -1;
            private object _recipe;
            private object _item;
            private int _maximum;

            /// <summary>Returns a still-valid maximum or computes and stamps exactly one replacement.</summary>
            /// <param name="revision">State revision read before use.</param>
            /// <param name="recipe">The recipe identity.</param>
            /// <param name="item">The crafted item identity or null for recipes without a fixed result.</param>
            /// <param name="calculate">Runs exact queries only on a miss.</param>
            /// <returns>The maximum for this revision and recipe.</returns>
            public int Get(int revision, object recipe, object item, Func<int> calculate)
            {
                // Recipe and item are compared by reference. A different object holding equal data
                // still misses and recalculates.
                if (_revision != revision || _recipe != recipe || _item != item)
                {
                    // calculate runs before anything is stamped, so if it throws, the old stamp
                    // stays and the next call tries again.
                    _maximum = calculate();
                    _revision = revision;
                    _recipe = recipe;
                    _item = item;
                }

                return _maximum;
            }
        }
    }
}
