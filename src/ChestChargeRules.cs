using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CyriBex.Crafting
{
    /// Pure rules for charging from Chests in range. Taken from the
    /// nearest first.
    public static class ChestChargeRules
    {
        /// <summary>
        /// Direct only when this side owns the Chest and nobody else has it open; a Chest open in
        /// the local player's own window still counts. Any other case gives None.
        /// </summary>
        public static int ModeWithoutInventory(bool owner, bool inUse,
            bool openByLocalPlayer) => owner && (!inUse || openByLocalPlayer)
                ? ChestLink.Direct : ChestLink.None;

        /// <summary>
        /// These values must equal ChestLink's None, Direct and Requests, because results from one
        /// class are compared against the constants of the other.
        /// </summary>
        public const int None = 0, Direct = 1, Requests = 2;
        /// <summary>
        /// Purpose ids sent to the provider. ChestLink.Clear unregisters exactly these three, so
        /// any new purpose must be added there too.
        /// </summary>
        public const int CraftingPurpose = 1, StationPurpose = 2, StationInputPurpose = 3;

        public static bool MayCraft(bool holdingItem) => !holdingItem;

        public static bool AwaitHandOver(bool resumed, bool canResume)
            => !resumed && canResume;

        public static Waited HandOverStep(bool same, bool payable, bool awaiting,
            bool expired)
        {
            // A changed action cancels before payability is looked at, so a payable charge never
            // resumes an action other than the one pressed.
            if (!same) return Waited.Cancel;
            if (payable) return Waited.Resume;
            return awaiting && !expired ? Waited.Wait : Waited.Fail;
        }

        public enum Waited { Wait, Resume, Cancel, Fail }

        public sealed class Source
        {
            public int Id;
            public float Distance;
            public int Count;
            public bool Requests;
        }

        public sealed class Part
        {
            public int ChestId;
            public int Amount;
            public bool Requests;
        }

        public sealed class PendingAction
        {
            public readonly string Kind;
            private readonly object[] _parts;

            public PendingAction(string kind, params object[] parts)
            {
                Kind = kind;
                _parts = parts ?? new object[0];
            }

            /// Same action and parts; objects by identity.
            public static bool Same(PendingAction pressed, PendingAction now)
            {
                // Null on either side never matches. Kind and part count must agree before any
                // part is compared.
                if (pressed == null || now == null || pressed.Kind != now.Kind
                    || pressed._parts.Length != now._parts.Length) return false;
                for (int i = 0; i < pressed._parts.Length; i++)
                {
                    object pressedPart = pressed._parts[i], nowPart = now._parts[i];
                    // Boxed values and strings compare by value, so two separately boxed amounts
                    // of 3 match. Other parts must be the same instance, and a null part matches
                    // only null.
                    if (pressedPart is ValueType || pressedPart is string
                        ? !Equals(pressedPart, nowPart) : !ReferenceEquals(pressedPart, nowPart)) return false;
                }
                return true;
            }

            /// <summary>
            /// Same compares parts position by position, so both snapshots must come from this
            /// factory in the same order.
            /// </summary>
            public static PendingAction Craft(object player, bool alive,
                object station, bool windowOpen, object recipe, object upgradeItem,
                object selectedRecipe, object selectedItem, int amount)
                => new PendingAction("craft", player, alive, station, windowOpen,
                    recipe, upgradeItem, selectedRecipe, selectedItem, amount);

            public static PendingAction Operation(object player, bool alive,
                object station, bool windowOpen, int operation, object item,
                string action, int slot)
                => new PendingAction("operation", player, alive, station, windowOpen,
                    operation, item, action, slot);
        }

        /// How much of an order is still due: what is ready is not waited
        /// for.
        public static List<int> Awaited(long amount, long ready, IEnumerable<Source> away)
        {
            var taken = new List<int>();
            // Negative inputs count as zero. Example: amount 10 with 4 ready leaves 6 due; a
            // source of 3 at distance 1 and one of 5 at distance 2 are both taken, the due amount
            // ending at -2.
            long due = Math.Max(0, amount) - Math.Max(0, ready);
            if (due <= 0) return taken;
            // With duplicate Ids, the first in input order wins. Empty sources are skipped, and
            // ties on distance go by Id.
            foreach (var s in (away ?? Enumerable.Empty<Source>())
                .Where(s => s != null && s.Count > 0)
                .GroupBy(s => s.Id).Select(g => g.First())
                .OrderBy(s => s.Distance).ThenBy(s => s.Id))
            {
                taken.Add(s.Id); due -= s.Count;
                if (due <= 0) return taken;
            }
            // Null means the away sources cannot cover what is due. An empty list means nothing is
            // due.
            return null;
        }

        /// <summary>
        /// A taken charge completes only when all its parts delivered:
        /// charged pieces stand to the cap.
        /// </summary>
        public static bool Completes(Step step,
            bool chestPart, Func<bool> take)
        {
            // Proceed, never Fetch: a retried part would take again.
            return step == Step.Proceed
                && (!chestPart || (take != null && take()));
        }

        /// <summary>
        /// The stand changes only when both ownership claims agree with
        /// the remaining requests and value.
        /// </summary>
        public static bool TakeStands(bool ownerBefore, bool ownerAfter,
            bool allTaken, bool written) =>
            ownerBefore && ownerAfter && allTaken && written;

        /// <summary>
        /// Timing out a hold: a request still open can come true once it
        /// does, so its pieces stand back to it; dropping comes only once
        /// the table let them go.
        /// </summary>
        public static bool DropOnCancel(int openRequests) => openRequests <= 0;

        public enum Paid
        {
            /// The owner's payment went through to completion.
            Consumed,
            /// Nobody to hear about it any more: the station left range or
            /// went, after its answer, or the answer did not come in time.
            Returned,
            /// Still without hearing, short of the deadline: waiting it out
            /// costs nothing.
            Held,
        }

        public static Paid Payment(string answer)
        {
            // Any answer ending in " complete" (ordinal, case-sensitive) counts as consumed. Only
            // the exact "request sent" holds, and null or any other answer returns.
            if (answer != null && answer.EndsWith(" complete", StringComparison.Ordinal))
                return Paid.Consumed;
            return answer == "request sent" ? Paid.Held : Paid.Returned;
        }

        /// Waited hold until a deadline. Unanswered but before the deadline
        /// comes back Held: keep and return next frame.
        public static Paid HeldPayment(bool answered, string answer,
            double now, double until)
            => !answered ? (now > until ? Paid.Returned : Paid.Held)
                : Payment(answer) != Paid.Consumed ? Paid.Returned : Paid.Consumed;

        /// Plan drawing source.Count parts from sources, nearest first.
        /// Requests comes last: they arrive over time, so charging is
        /// never waiting on one while materials lie at hand. Returns null
        /// if the sources cannot cover it.
        public static List<Part> Plan(int amount, IEnumerable<Source> sources,
            bool directOnly = false)
        {
            var parts = new List<Part>();
            // A zero or negative amount needs no parts and gives an empty list, not null.
            long left = Math.Max(0, amount);
            if (left == 0) return parts;
            // Direct sources (Requests false) sort first, then by distance, then by Id for a
            // repeatable plan. Example: amount 7 with direct A 4@9, request B 10@1 and direct C
            // 2@3 gives C 2, A 4, B 1.
            foreach (var s in (sources ?? Enumerable.Empty<Source>())
                .Where(s => s != null && s.Count > 0 && (!directOnly || !s.Requests))
                .GroupBy(s => s.Id).Select(g => g.First())
                .OrderBy(s => s.Requests)
                .ThenBy(s => s.Distance).ThenBy(s => s.Id))
            {
                // The cast is exact because take never exceeds s.Count.
                int take = (int)Math.Min(left, s.Count);
                parts.Add(new Part
                {
                    ChestId = s.Id, Amount = take, Requests = s.Requests
                });
                left -= take;
                if (left == 0) return parts;
            }
            // Partial parts are discarded: a plan either covers the whole amount or is null.
            return null;
        }

        public static Step Decide(bool chestPart, bool covered, bool requests,
            bool resumed, bool fetching, bool room)
        {
            // The order matters. A fetch in flight waits before coverage is judged, and only
            // covered plans that use requests reach the room check.
            if (!chestPart) return Step.Proceed;
            if (fetching) return Step.Wait;
            if (!covered) return Step.Refuse;
            if (!requests) return Step.Proceed;
            // A held pass takes the room it took at lock-in: the crafted
            // output fills the rest, so no room can check can follow.
            if (resumed || !room) return Step.Refuse;
            return Step.Fetch;
        }

        /// The return once a chest request was in flight.
        public static Step FinishFetch(bool open, double now, double until)
            // No answer by the deadline: that spent half is not held any
            // more; the other half stands back to the Chests.
            => now > until ? Step.Refuse : (open ? Step.Wait : Step.Proceed);

        public enum Step { Proceed, Fetch, Wait, Refuse }

        /// <summary>
        /// Missing charge after the bag pays what it can; clamped.
        /// </summary>
        public static int Shortfall(int bag, int cost)
            => Math.Max(0, cost - Math.Max(0, bag));

        /// <summary>
        /// Whether one Chest's empty cells hold all the given cell counts
        /// together. Negative parts cannot fit.
        /// </summary>
        public static bool FitsTogether(int emptyCells, IEnumerable<int> cells)
        {
            // A negative empty count is treated as 0. The running sum is a long so large counts
            // cannot wrap. Example: 3 empty cells fit {1,2} but not {2,2}.
            long empty = Math.Max(0, emptyCells), missing = 0;
            // Null cells ask for nothing, so they always fit.
            if (cells == null) return true;
            foreach (int c in cells)
            {
                if (c < 0) return false;
                missing += c;
                if (missing > empty) return false;
            }
            return true;
        }

        /// Whether the bag with its chests pays the whole charge.
        public static bool Covers(int bag, int chests, int cost)
            => Shortfall(bag, cost) <= Math.Max(0, chests);

        /// Cells one Chest needs to hold an amount, given its free stacks
        /// and the stack size, counted stack by stack as the pick-ups
        /// return them.
        public static int CellsNeeded(int amount, int freeStackSpace, int maxStack)
        {
            // Example: amount 45 with 5 free stack space and stacks of 20 leaves 40, which needs 2
            // cells; an amount of 46 needs 3.
            long left = (long)Math.Max(0, amount) - Math.Max(0, freeStackSpace);
            if (left <= 0) return 0;
            // A stack size below 1 counts as 1, so the division never hits zero.
            int per = Math.Max(1, maxStack);
            return (int)Math.Min(int.MaxValue, (left + per - 1) / per);
        }

        /// <summary>
        /// Splits the difference between what was reserved and what is
        /// missing into an extra charge or a refund.
        /// </summary>
        public static void Settle(int reserved, int missing,
            out int extra, out int refund)
        {
            reserved = Math.Max(0, reserved);
            missing = Math.Max(0, missing);
            // At most one of extra and refund is nonzero. Reserved 5 and missing 8 give extra 3;
            // reserved 8 and missing 5 give refund 3.
            extra = Math.Max(0, missing - reserved);
            refund = Math.Max(0, reserved - missing);
        }

        /// <summary>
        /// A negative bag counts as empty, and the result is capped at int.MaxValue.
        /// </summary>
        public static int Short(long needed, int inBag)
            => (int)Math.Min(int.MaxValue,
                Math.Max(0L, needed - Math.Max(0, inBag)));

        /// <summary>
        /// A new request is allowed only when none are open; a negative count also allows it.
        /// </summary>
        public static bool MayAsk(int open) => open <= 0;

        /// <summary>
        /// One logical wait. Each frame counts at most FrameCap; before the
        /// send it adds to the unsent time, after it to the elapsed time.
        /// </summary>
        public sealed class WaitClock
        {
            /// <summary>
            /// A long frame or stall adds at most 0.25 s, so one hitch cannot expire the wait by
            /// itself.
            /// </summary>
            public const float FrameCap = 0.25f;
            private readonly float _wait;
            private float _unsent, _elapsed;

            public WaitClock(float wait)
            {
                // A NaN or negative wait becomes 0, so any positive counted time expires it.
                _wait = float.IsNaN(wait) ? 0f : Math.Max(0f, wait);
            }

            public bool Sent { get; private set; }
            public int Frames { get; private set; }
            /// Fewest frames after the send frame for the counted time to
            /// exceed the wait: frames are capped, exact multiples conclude
            /// on the next.
            public int MinFrames => (int)Math.Floor(_wait / FrameCap) + 1;

            public void Frame(bool sent, float unscaledDelta)
            {
                // A NaN delta counts as a full cap; a negative delta counts as nothing.
                float delta = float.IsNaN(unscaledDelta) ? FrameCap
                    : Math.Min(Math.Max(0f, unscaledDelta), FrameCap);
                // The frame that reports the send adds to neither clock, so elapsed time starts at
                // zero afterwards.
                if (!Sent && sent)
                {
                    Sent = true;
                    return;
                }
                if (Sent) { _elapsed += delta; Frames++; }
                else _unsent += delta;
            }

            /// <summary>
            /// The test is strict, and both the unsent and the elapsed time are compared against
            /// the same wait.
            /// </summary>
            public bool Expired => Sent ? _elapsed > _wait : _unsent > _wait;
        }

        /// <summary>
        /// Resolve a hold's delegates within the table's own type.
        /// </summary>
        public static TDelegate Bind<TDelegate>(Type provider, string method)
            where TDelegate : class
        {
            // A null provider means no add-on and gives null. A provider that lacks the method
            // throws instead.
            if (provider == null) return null;
            // The parameter types come from the delegate's Invoke. The return type is checked
            // separately because GetMethod matches on parameters only.
            var invoke = typeof(TDelegate).GetMethod("Invoke");
            var parameters = invoke.GetParameters();
            var types = parameters.Select(p => p.ParameterType).ToArray();
            var found = provider.GetMethod(method,
                BindingFlags.Public | BindingFlags.Static,
                null, types, null);
            if (found == null
                || found.ReturnType != invoke.ReturnType)
            {
                throw new MissingMethodException(provider.FullName, method);
            }
            return (TDelegate)(object)Delegate.CreateDelegate(
                typeof(TDelegate), found);
        }
    }
}
