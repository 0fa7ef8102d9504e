using System;

// Additive custody policy: no Harmony or Valheim type leaks through these signatures.
namespace CyriBex.Crafting
{
    /// <summary>Counts successful individual steps without trusting cached totals or assuming movement is limited.</summary>
    public static class CustodyRules
    {
        /// <param name="limit">Attempted steps.</param>
        /// <param name="read">Returns the current real measurement.</param>
        /// <param name="move">Performs one real callee-owned movement step.</param>
        /// <param name="falling">True when the measurement should fall after each step.</param>
        /// <param name="failure">The exception that stopped the real attempt, when one happened.</param>
        /// <returns>Successful steps inside [0, limit].</returns>
        public static int Measure(int limit, Func<int> read, Action move, bool falling, out Exception failure)
        {
            failure = null;
            // The measurement is taken before and after the move, so the count reflects what
            // really moved, not what move claims.
            var before = read();
            try
            {
                move();
            }
            catch (Exception exception)
            {
                // The exception is kept for the caller instead of rethrown, so a partial move is
                // still measured below.
                failure = exception;
            }

            // With falling set, 10 before and 7 after means 3 moved. A limit of 2 caps that at 2,
            // and a reading that moves the wrong way gives 0.
            var moved = falling ? before - read() : read() - before;
            return Math.Max(0, Math.Min(limit, moved));
        }

        /// <summary>Obeys Valheim's item rule that only maxStack 1 ignores stack room.</summary>
        /// <param name="amount">Exact source stack.</param>
        /// <param name="maxStack">Real item maximum.</param>
        /// <param name="freeInSameStacks">Real free room in matching occupied stacks.</param>
        /// <param name="emptyCells">Real free cells with one-cell footprints.</param>
        public static bool Fits(int amount, int maxStack, int freeInSameStacks, int emptyCells)
        {
            // A stack larger than the item's maximum never fits. A maxStack of 0 or below is
            // treated as 1 here.
            if (amount <= 0 || amount > Math.Max(1, maxStack))
            {
                return false;
            }

            // && binds first, so matching stacks count only when the item stacks above 1. Any
            // empty cell fits on its own regardless of stack room.
            return maxStack > 1 && amount <= Math.Max(0, freeInSameStacks) || emptyCells > 0;
        }

        /// <summary>Places an exact amount into real destinations and never reports false when custody exists.</summary>
        /// <typeparam name="T">The real destination type.</typeparam>
        /// <param name="destinations">Mutable destinations, being the game graph rather than a copy.</param>
        /// <param name="amount">The exact craft source stack.</param>
        /// <param name="fits">Real whole fit predicate.</param>
        /// <param name="put">Performs only that destination's real fit and returns placed units.</param>
        /// <param name="restore">Restores stuck units and returns units still actually gone.</param>
        /// <param name="keep">Commits placed units after exact-cardinality reconciliation.</param>
        /// <param name="stuck">Units that could not be restored.</param>
        /// <returns>True when Valheim can handle this by only placing or merging, including stuck placement.</returns>
        public static bool Whole<T>(
            System.Collections.Generic.IEnumerable<T> destinations,
            int amount,
            Func<T, bool> fits,
            Func<T, int> put,
            Func<T, int, int> restore,
            Action<T, int> keep,
            out int stuck)
        {
            stuck = 0;
            if (destinations == null || amount <= 0)
            {
                return false;
            }

            foreach (var destination in destinations)
            {
                var whole = false;
                // A fits check that throws counts as not fitting, and the loop moves on to the
                // next destination.
                try { whole = fits(destination); } catch (Exception) { }
                if (!whole)
                {
                    continue;
                }

                var moved = 0;
                // put's answer is clamped to [0, amount], and a throw counts as nothing placed. A
                // destination that takes nothing is skipped.
                try { moved = Math.Max(0, Math.Min(amount, put(destination))); } catch (Exception) { moved = 0; }
                if (moved >= amount)
                {
                    return true;
                }

                // Only a partial placement reaches here, and it ends the search. Later
                // destinations are never tried with the remainder.
                if (moved > 0)
                {
                    var returned = 0;
                    try { returned = Math.Max(0, Math.Min(moved, restore(destination, moved))); } catch (Exception) { returned = 0; }
                    // stuck is what put placed and restore could not take back.
                    stuck = moved - returned;
                    if (stuck <= 0)
                    {
                        // Everything came back, so nothing is held at the destination and the
                        // caller handles the amount itself.
                        return false;
                    }

                    // A throwing keep is ignored. True is still returned because the stuck units
                    // really sit in the destination.
                    try { keep(destination, amount - stuck); } catch (Exception) { }
                    return true;
                }
            }

            return false;
        }

        /// <summary>Runs a removal only after its release proof succeeds; callers finish pairing either way.</summary>
        /// <param name="assured">Real proof that every release has ended.</param>
        /// <param name="take">The vanilla removal.</param>
        /// <returns>Whether the guarded removal completed.</returns>
        public static bool Guarded(Func<bool> assured, Func<bool> take)
        {
            var safe = false;
            // A proof that throws counts as unproven. The && means take runs only after a true
            // proof.
            try { safe = assured(); } catch (Exception) { }
            return safe && take();
        }

        /// <summary>Completes a removal whose release proof has already ended and returns only real stock.</summary>
        /// <param name="kept">Verified removal at a measured point.</param>
        /// <param name="retire">True only once the item leaves stock cardinality through a real step.</param>
        /// <param name="deliver">Best-effort result handoff returning accepted units.</param>
        /// <param name="refile">True only when the remainder is real-stock again.</param>
        /// <param name="unfiled">Remainder left outside, still real-owned by the item or its container.</param>
        /// <returns>Units returned to stock cardinality.</returns>
        public static int HandOver(
            int kept,
            Func<int, bool> retire,
            Func<int, int> deliver,
            Func<int, bool> refile,
            out int unfiled)
        {
            unfiled = 0;
            // A negative kept is treated as zero, which hands nothing over.
            kept = Math.Max(0, kept);
            if (kept <= 0)
            {
                return 0;
            }

            if (!Done(retire, kept))
            {
                // If the item could not leave stock, all kept units are reported back as still in
                // stock and nothing is delivered.
                return kept;
            }

            var delivered = 0;
            // A throwing deliver counts as nothing accepted, and its answer is clamped to what was
            // kept.
            try { delivered = Math.Max(0, Math.Min(kept, deliver(kept))); } catch (Exception) { }
            var remaining = kept - delivered;
            if (remaining > 0 && !Done(refile, remaining))
            {
                unfiled = remaining;
            }

            // The undelivered remainder is returned only when refile took it back into stock.
            // unfiled reports the part refile did not take back.
            return remaining - unfiled;
        }

        private static bool Done(Func<int, bool> step, int units)
        {
            try { return step(units); } catch (Exception) { return false; }
        }

        /// <summary>Steps stock whole and ordered until the quantity is repaid or every step has run.</summary>
        public static int Refund(int units, params Func<int, int>[] steps)
        {
            // Steps run in order until the units are repaid. With 5 units and steps stocking 3
            // then 4, the second step is credited only 2 and 0 is returned.
            var remaining = Math.Max(0, units);
            foreach (var step in steps)
            {
                if (remaining <= 0)
                {
                    break;
                }

                var stocked = 0;
                // A throwing step repays nothing, and the later steps still run.
                try { stocked = step(remaining); } catch (Exception) { }
                remaining -= Math.Max(0, Math.Min(remaining, stocked));
            }

            return remaining;
        }

        /// <summary>Best-effort snapshot/restore without replacing the player's real list.</summary>
        public sealed class Before<T>
        {
            private readonly System.Collections.Generic.List<Slot> _slots =
                new System.Collections.Generic.List<Slot>();

            public static Before<T> Capture(
                System.Collections.Generic.IEnumerable<T> items,
                Func<T, int> stack,
                Func<T, int> x,
                Func<T, int> y)
            {
                var value = new Before<T>();
                foreach (var item in items)
                {
                    // Stack and cell are read now as ints, but the item reference is kept, so
                    // Restore writes back into the same objects.
                    value._slots.Add(new Slot { Item = item, Stack = stack(item), X = x(item), Y = y(item) });
                }

                return value;
            }

            public void Restore(
                System.Collections.Generic.IList<T> items,
                Action<T, int> stack,
                Action<T, int, int> cell)
            {
                // The caller's own list is cleared and refilled in capture order. Any item added
                // after Capture is dropped from it.
                items.Clear();
                foreach (var slot in _slots)
                {
                    stack(slot.Item, slot.Stack);
                    cell(slot.Item, slot.X, slot.Y);
                    items.Add(slot.Item);
                }
            }

            private struct Slot
            {
                public T Item;
                public int Stack;
                public int X;
                public int Y;
            }
        }
    }
}
