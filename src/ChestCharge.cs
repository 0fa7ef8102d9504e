/*
 * Pays a recipe's shortfall from nearby containers. Missing sums what is short. Secure plans each
 * short row against the chests and returns one of four outcomes: go on, refuse, start a ticket
 * fetch, or wait for chests to hand over. Bring and MoveDirect move the planned units straight
 * into the crafter's bag. Reserve draws them into a frame-bound reservation that Arm, SetAside and
 * Consume only accept in that same frame. Units that cannot be placed go through Refund, then
 * Unfiled, and Settle retries them. A Runner component calls Tick every frame; Tick drives fetch
 * waits, held-payment deadlines and retries, and resumes the paused action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Crafting
{
    // Pays a recipe for what is in nearby containers too. What the crafter is short is moved out of the
    // chests into the crafter's own inventory, so the recipe counts and spends it like any other item.
    // A chest whose lease another client holds is asked for first, and nothing is drawn from it while
    // that question is open. What is not spent goes back to its chest, to the crafter, or to the ground.
    internal static class ChestCharge
    {
        /// <summary>
        /// One short row from Missing: the shared item name, the quality passed in as itemQuality,
        /// and the units still lacking after what the crafter carries.
        /// </summary>
        internal struct Need
        {
            public string Name;
            public int Quality;
            public int Amount;
        }

        // A held stack is remembered with the chest it came from and the character and world it was taken
        // for, so that it can be handed back to the right place later.
        private sealed class Held
        {
            public Container Chest;
            public ItemDrop.ItemData Item;
            public string Name;
            public int Quality;
            public long PlayerId;
            public long World;
        }

        /// <summary>
        /// What Reserve took out of chests for one attempt. Frame is the frame it was made in, and
        /// only that frame's Arm, SetAside and Consume use it; Stale releases it on any later
        /// frame. Consume spends it only once Armed is set, either by Reserve's argument or by Arm.
        /// </summary>
        private sealed class Reservation
        {
            public Piece.Requirement[] Requirements;
            public Player Player;
            public long PlayerId;
            public long World;
            public int Frame;
            public bool Armed;
            public readonly List<Held> Items = new List<Held>();
        }

        // A stack moved into the crafter's inventory by MoveDirect, with the chest it came from.
        private struct Brought
        {
            public Container Chest;
            public string Name;
            public int Quality;
            public int Amount;
            public ItemDrop.ItemData Sample;
        }

        /// <summary>
        /// At most one reservation exists; Reserve releases any earlier one before drawing again,
        /// and Release clears this before refunding.
        /// </summary>
        private static Reservation _reserved;

        /// <summary>
        /// Refunds that could be neither given back nor kept by RefundCustody. Settle retries only
        /// the entries stamped with the current character's id and world.
        /// </summary>
        private static readonly List<Held> Unfiled = new List<Held>();
        /// <summary>
        /// Set whenever units may still be owed. While it is set, Tick calls Settle at most once
        /// every OwedEvery seconds, and Settle recomputes it.
        /// </summary>
        private static bool _owed;
        private static float _owedNext;
        private const float OwedEvery = 1f;
        /// <summary>
        /// The last local player Tick saw. A change to a non-null player sets _owed, so refunds
        /// filed for that character are tried at once.
        /// </summary>
        private static Player _seen;

        /// <summary>
        /// Serves two kinds of wait, and Tick tells them apart by Pressed. Track and StartFetch
        /// leave Pressed null and fill Tickets and Until. Await sets Pressed, Now, Payable,
        /// Blocker, Clock and Chests for a hand-over wait.
        /// </summary>
        private sealed class Fetch
        {
            public Player Player;
            public ChestChargeRules.PendingAction Pressed;
            public Func<ChestChargeRules.PendingAction> Now;
            public Func<bool> Payable;
            public Func<string> Blocker;
            public Container RefusedChest;
            public HandOverRefusal Refusal;
            public bool RetriedStale;
            public string StaleName;
            public object Subject;
            public Action Resume;
            public float Until;
            public int Frame;
            public ChestChargeRules.WaitClock Clock;
            public readonly List<long> Tickets = new List<long>();
            public readonly List<Container> Chests = new List<Container>();
        }

        /// <summary>
        /// A brought payment waiting on a station's answer. Player is the local character it was
        /// taken for, and Until is the deadline that SettleHeld checks.
        /// </summary>
        private sealed class HeldPayment
        {
            public List<Brought> Rows;
            public Player Player;
            public float Until;
        }

        /// <summary>
        /// Seconds a ticket fetch may run; the resulting deadline is given to FinishFetch every
        /// frame.
        /// </summary>
        private const float FetchWait = 10f;
        // How long a nearby chest is given to be asked and to answer.
        private const float HandOverWait = 3f;
        // How long a held payment waits for the station's answer before it goes back.
        private const float HeldWait = 10.5f;
        /// <summary>
        /// Whether the last Secure found chests that had to be asked. Begin passes it to TellBusy
        /// so a waited-for chest can be named.
        /// </summary>
        private static bool _asked;
        /// <summary>
        /// The name of the chest whose planned payment was not taken, as set by Lost. Begin reads
        /// it to retry once or to tell the crafter.
        /// </summary>
        private static string _lost;

        // The fetch the recipe is waiting for; at most one can be going at a time.
        private static Fetch _fetch;
        /// <summary>
        /// While this is true, Secure answers Wait for every subject, because only one fetch is
        /// tracked.
        /// </summary>
        internal static bool Fetching
        {
            get { return _fetch != null; }
        }

        /// <summary>
        /// True when the running fetch belongs to this subject and will still call back when it
        /// ends.
        /// </summary>
        internal static bool Resuming(object subject)
        {
            return _fetch != null && _fetch.Resume != null && _fetch.Subject == subject;
        }

        /// <summary>
        /// Drops the whole fetch when DropOnCancel accepts its ticket count. Otherwise the fetch
        /// keeps running without a callback. Either way, a recent resume of this subject is
        /// forgotten, so its next Secure is not treated as coming back from a wait.
        /// </summary>
        internal static void CancelResume(object subject)
        {
            if (_fetch != null && _fetch.Subject == subject
                && ChestChargeRules.DropOnCancel(_fetch.Tickets.Count)) _fetch = null;
            else if (_fetch != null && _fetch.Subject == subject) _fetch.Resume = null;
            if (_resumed == subject) _resumed = null;
        }

        // The stacks that were moved in from chests for an attempt that can still be undone.
        private static List<Brought> _brought;

        // A payment brought from chests that waits for the station's answer.
        private static HeldPayment _held;

        /// <summary>
        /// Must run once before anything else. The runner object survives scene loads, so Tick
        /// keeps running every frame. The ledger teardown gives back the reservation and the
        /// brought stacks, clears the held payment, tries one last Settle, and warns about units
        /// that are still owed.
        /// </summary>
        internal static void Init()
        {
            var go = new GameObject("CyriBex.ChestCharge");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<Runner>();
            LedgerTrack.Object(go, "crafting chest charge runner");
            Ledger.Add("crafting chest charge state", () =>
            {
                if (_reserved != null) Release();
                if (_brought != null) UndoBring();
                _held = null;
                Settle();
                if (Unfiled.Count > 0)
                    MwLog.Warn("Crafting: " + Unfiled.Sum(h => h.Item.m_stack) + " chest units are still to be handed back.");
                var still = ChestStore.Settle();
                if (still > 0) MwLog.Warn("Crafting: " + still + " units of a station's batch are still kept for their chest.");
                _fetch = null;
                _resumed = null;
                _seen = null;
                _lost = null;
            });
        }

        /// <summary>
        /// Calls Tick before ChestStore.Tick in every frame.
        /// </summary>
        private sealed class Runner : MonoBehaviour
        {
            private void Update()
            {
                Tick();
                ChestStore.Tick();
            }
        }

        // What the recipe is short, after what the crafter already carries is set against every line.
        // Distinct rows of the same item count together.
        internal static List<Need> Missing(Player player, Piece.Requirement[] requirements, int qualityLevel,
            int itemQuality, int multiplier)
        {
            var missing = new List<Need>();
            // A null player or requirement list yields an empty list, which callers treat as
            // nothing missing.
            if (player == null || requirements == null) return missing;
            var station = player.GetCurrentCraftingStation();
            List<string> names = null;
            List<long> amounts = null;
            foreach (var req in requirements)
            {
                if (req == null || req.m_resItem == null) continue;
                if (req.m_resItem.m_itemData?.m_shared == null) continue;
                // Only rows matching the station mode count. At an upgrader station only upgrader
                // resources count; at other stations, or with no station, upgrader rows are
                // skipped.
                if (station != null ? station.m_upgrader != req.m_upgraderResource : req.m_upgraderResource) continue;
                // Computed in long so a large multiplier cannot overflow. For example, 5 per level
                // with multiplier 3 adds 15.
                long add = (long)req.GetAmount(qualityLevel) * multiplier;
                if (add <= 0) continue;
                string name = req.m_resItem.m_itemData.m_shared.m_name;
                if (names == null) { names = new List<string>(); amounts = new List<long>(); }
                // Rows naming the same item are merged, so two Wood rows of 10 and 5 are compared
                // once, as 15, against what is carried.
                int at = names.IndexOf(name);
                if (at < 0) { names.Add(name); amounts.Add(add); }
                else amounts[at] += add;
            }
            if (names != null)
                for (var i = 0; i < names.Count; i++)
                {
                    // The carried count uses itemQuality as given, so the caller's quality value
                    // decides which stacks are counted.
                    var carried = player.GetInventory().CountItems(names[i], itemQuality);
                    int shortfall = ChestChargeRules.Short(amounts[i], carried);
                    if (shortfall > 0) missing.Add(new Need { Name = names[i], Quality = itemQuality, Amount = shortfall });
                }
            return missing;
        }

        // Every container that can be drawn from for the stack, and whether this client may drain it or has
        // to ask for it first.
        private static IEnumerable<ChestChargeRules.Source> Describe(Container[] sources, Player player,
            Need need)
        {
            foreach (var chest in sources)
            {
                // Skips chests the crafter may not use and chests already waiting on an answer, so
                // a pending ask is not planned twice.
                if (chest == null || !ChestSource.Usable(chest, player) || ChestLink.Awaiting(chest)) continue;
                // ChestLink.None means the chest cannot be used now. Requests marks a chest that
                // must hand its stack over before it can be taken.
                var access = ChestLink.Ready(chest, true);
                if (access == ChestLink.None) continue;
                // Id is the instance id, which Find later maps back to the chest; Count counts
                // matching units at the need's quality.
                yield return new ChestChargeRules.Source
                {
                    Id = chest.GetInstanceID(),
                    Distance = Vector3.Distance(player.transform.position, chest.transform.position),
                    Count = chest.GetInventory().CountItems(need.Name, need.Quality, true),
                    Requests = access == ChestLink.Requests,
                };
            }
        }

        // This client holds the chest's lease right now: nobody has to be asked for it.
        private static bool Direct(Container chest, Player player)
        {
            // Cover and Draw use this to touch only chests whose lease this client holds at the
            // moment of taking.
            return chest != null && ChestSource.Usable(chest, player) && ChestLink.Ready(chest, true) == ChestLink.Direct;
        }

        // The chest a plan entry names, found by the id it had when the plan was made.
        private static Container Find(Container[] sources, int id)
        {
            // Returns null when the chest has left the array or been destroyed, and every caller
            // checks for that.
            foreach (var chest in sources)
                if (chest != null && chest.GetInstanceID() == id) return chest;
            return null;
        }

        // Withdraws what nearby chests cover into the crafter's inventory. With undoable set, the moved
        // stacks are remembered so they can be given back if the attempt comes to nothing.
        internal static ChestChargeRules.Step Bring(Player player, object subject, List<Need> missing,
            Action resume, Container[] allowedSources = null, bool undoable = false,
            Func<ChestChargeRules.PendingAction> identity = null)
        {
            // A null player is refused; with nothing missing, the chests are not touched at all.
            if (player == null) return ChestChargeRules.Step.Refuse;
            if (missing == null || missing.Count == 0) return ChestChargeRules.Step.Proceed;
            // Only a Proceed from Secure leads to moving stacks. Wait and Fetch go back to the
            // caller, who is resumed later through the callback.
            var step = Secure(player, subject, missing, resume, allowedSources, identity);
            if (step != ChestChargeRules.Step.Proceed) return step;
            // Without an allowed list, MoveDirect plans against a freshly gathered list of chests
            // rather than the one Secure used.
            return MoveDirect(player, missing, allowedSources ?? ChestSource.Fresh(player), undoable)
                ? ChestChargeRules.Step.Proceed : ChestChargeRules.Step.Refuse;
        }

        internal static int MoveToBag(Player player, Container chest, ItemDrop.ItemData stack, int ask,
            bool automation = false)
        {
            // Works only on a chest whose lease is held directly. The automation flag inverts the
            // argument passed to ChestLink.Ready.
            if (player == null || chest == null || stack == null || ask <= 0
                || ChestLink.Ready(chest, !automation) != ChestLink.Direct) return 0;
            // Automation is capped by AutomationReserve.Limit; a crafter's request is capped at
            // the stack size.
            ask = automation ? AutomationReserve.Limit(chest, stack, ask) : Math.Min(ask, stack.m_stack);
            if (ask <= 0) return 0;
            // The clone at the asked size is used for the room check, the custody check and the
            // refund, so the chest's own stack is never inserted.
            var requested = stack.Clone();
            requested.m_stack = ask;
            if (!player.GetInventory().CanAddItem(requested, ask)) return 0;
            var reservation = new Reservation
            {
                Player = player,
                PlayerId = player.GetPlayerID(),
                World = RefundCustody.World(),
            };
            // A refund has to be assured before anything leaves the chest, so units that do not
            // fit can still be kept for the character.
            if (!RefundCustody.Assured(player, reservation.PlayerId, reservation.World,
                new List<ItemDrop.ItemData> { requested })) return 0;
            var taken = ChestStore.Take(chest, stack, ask, !automation);
            if (taken <= 0) return 0;
            // The lease was lost during the take. The loss is reported, the chest's local revision
            // is moved to uint.MaxValue, and 0 is returned without inserting anything.
            if (!ChestLink.Owned(chest))
            {
                Lost(chest, stack.m_shared.m_name, ask, 0, true, false, false);
                chest.m_lastRevision = uint.MaxValue;
                return 0;
            }
            // Units the bag refuses after the take go through Refund. For example, if 20 are taken
            // and 15 inserted, 5 go to the chest, the crafter or the ground.
            var inserted = Insert(player.GetInventory(), requested, taken, null);
            if (inserted < taken)
            {
                var kept = requested.Clone();
                kept.m_stack = taken - Math.Max(0, inserted);
                Refund(reservation, new Held { Chest = chest, Item = kept, Name = kept.m_shared.m_name,
                    Quality = kept.m_quality });
            }
            return Math.Max(0, inserted);
        }

        internal static bool Track(object subject, IList<long> tickets, Action resume)
        {
            // Refused while another fetch runs; zero tickets are dropped, and if none remain,
            // nothing is tracked.
            if (_fetch != null || tickets == null) return false;
            var fetch = new Fetch { Subject = subject, Resume = resume, Until = Time.unscaledTime + FetchWait };
            foreach (var ticket in tickets) if (ticket != 0) fetch.Tickets.Add(ticket);
            if (fetch.Tickets.Count == 0) return false;
            _fetch = fetch;
            return true;
        }

        // The attempt was made: what was brought for it is no longer to be given back.
        internal static void CommitBring() { _brought = null; }

        // The attempt came to nothing: what was brought for it goes back to its chests.
        internal static void UndoBring()
        {
            // The field is cleared before the return, so a second call finds nothing to give back.
            var rows = _brought;
            _brought = null;
            ReturnBrought(Player.m_localPlayer, rows);
        }

        // Whether a payment brought from chests is waiting for the station's answer.
        internal static bool Holding => _held != null;

        /// <summary>
        /// Moves the brought stacks into a held payment with a HeldWait deadline. An empty list
        /// just clears the brought stacks.
        /// </summary>
        internal static void HoldBring()
        {
            if (_brought == null || _brought.Count == 0) { _brought = null; return; }
            _held = new HeldPayment { Rows = _brought, Player = Player.m_localPlayer, Until = Time.unscaledTime + HeldWait };
            _brought = null;
        }

        // The station answered the held payment; an answer that did not take it sends it back to the chests,
        // and no answer at all meets the time limit instead.
        internal static void SettleBring(string answer) { SettleHeld(true, answer); }

        /// <summary>
        /// Tick calls this every frame with no answer to check the deadline; SettleBring calls it
        /// with the station's answer.
        /// </summary>
        private static void SettleHeld(bool answered, string answer)
        {
            var held = _held;
            if (held == null) return;
            var sameCharacter = held.Player == Player.m_localPlayer && held.Player != null;
            var step = ChestChargeRules.HeldPayment(answered, answer, Time.unscaledTime, held.Until);
            // While the rules still hold the payment and the same character is playing, nothing
            // changes.
            if (step == ChestChargeRules.Paid.Held && sameCharacter) return;
            _held = null;
            // The payment is given back only when the rules say Returned and the same character is
            // still local. If the character changed, it is cleared without being returned.
            if (step != ChestChargeRules.Paid.Returned || !sameCharacter) return;
            if (!answered)
                MwLog.Info("Crafting: the station gave no answer; the payment brought from chests goes back.");
            ReturnBrought(held.Player, held.Rows);
        }

        private static void ReturnBrought(Player player, List<Brought> brought)
        {
            // Rows are walked from last to first, and a row is skipped when its chest is not
            // directly leased or nothing of it is left.
            if (brought == null) return;
            var inventory = player != null ? player.GetInventory() : null;
            for (var i = brought.Count - 1; i >= 0; i--)
            {
                var row = brought[i];
                if (inventory == null || row.Sample == null || row.Amount <= 0 || row.Chest == null
                    || ChestLink.Ready(row.Chest, true) != ChestLink.Direct) continue;
                // RemoveItem reports no count, so the units removed are measured as the bag's
                // total before minus after. Units counts by item name across all qualities.
                var before = Units(inventory, row.Sample);
                inventory.RemoveItem(row.Name, row.Amount, row.Quality);
                var removed = Math.Max(0, before - Units(inventory, row.Sample));
                if (removed <= 0) continue;
                var item = row.Sample.Clone();
                item.m_stack = removed;
                // Inserting into the chest also saves it. For example, if 8 are removed and the
                // chest takes 5, then 3 are put back into the bag.
                var refused = removed - Insert(row.Chest.GetInventory(), item, removed, row.Chest);
                // What the chest would not take stays with the crafter.
                if (refused > 0)
                {
                    item.m_stack = refused;
                    inventory.AddItem(item);
                }
            }
        }

        // How many free cells of the crafter's inventory the planned parts of one row would fill.
        private static int DirectCells(Inventory bag, Container[] sources, Need need,
            List<ChestChargeRules.Part> parts)
        {
            // Adds up every planned part of one row; the sample is the first matching stack found
            // in a chest the plan names.
            var take = 0;
            ItemDrop.ItemData sample = null;
            foreach (var part in parts)
            {
                take += part.Amount;
                if (sample != null) continue;
                var chest = Find(sources, part.ChestId);
                if (chest != null) sample = chest.GetInventory().GetAllItems().FirstOrDefault(
                    s => ChestSource.Matches(s, need.Name, need.Quality));
            }
            if (take <= 0) return 0;
            // With no sample the room cannot be judged, so int.MaxValue makes FitsTogether fail.
            if (sample == null || sample.m_shared == null) return int.MaxValue;
            // CellsNeeded takes into account the free space in stacks the bag already holds of
            // that item.
            return ChestChargeRules.CellsNeeded(take,
                bag.FindFreeStackSpace(sample.m_shared.m_name, sample.m_worldLevel),
                sample.m_shared.m_maxStackSize);
        }

        private static bool MoveDirect(Player player, List<Need> missing, Container[] sources, bool undoable)
        {
            // Works in two passes. Every row is planned and the cells they need are checked
            // together before anything moves, so a full bag stops the attempt before any chest is
            // touched.
            var bag = player.GetInventory();
            var plans = new List<List<ChestChargeRules.Part>>(missing.Count);
            var needed = new List<int>(missing.Count);
            for (var i = 0; i < missing.Count; i++)
            {
                var plan = ChestChargeRules.Plan(missing[i].Amount, Describe(sources, player, missing[i]), true);
                if (plan == null) return false;
                plans.Add(plan);
                needed.Add(DirectCells(bag, sources, missing[i], plan));
            }
            if (!ChestChargeRules.FitsTogether(bag.GetEmptySlots(), needed)) return false;

            var brought = new List<Brought>();
            for (var i = 0; i < missing.Count; i++)
                foreach (var part in plans[i])
                {
                    var chest = Find(sources, part.ChestId);
                    if (chest == null) { ReturnBrought(player, brought); return false; }
                    var left = part.Amount;
                    // A snapshot is taken because MoveToBag changes the chest's item list during
                    // the loop. Once left reaches 0, take is 0 and MoveToBag returns at once.
                    foreach (var stack in chest.GetInventory().GetAllItems().ToArray())
                    {
                        if (!ChestSource.Matches(stack, missing[i].Name, missing[i].Quality)) continue;
                        var take = Math.Min(left, stack.m_stack);
                        var got = MoveToBag(player, chest, stack, take);
                        if (got > 0) brought.Add(new Brought { Chest = chest, Name = stack.m_shared.m_name,
                            Quality = stack.m_quality, Amount = got, Sample = stack });
                        // Any short move gives back every stack moved so far in this call and
                        // fails the whole attempt.
                        if (got < take) { ReturnBrought(player, brought); return false; }
                        left -= got;
                    }
                    if (left > 0) { ReturnBrought(player, brought); return false; }
                }
            // Only undoable calls remember the stacks for UndoBring, CommitBring or HoldBring;
            // otherwise they stay with the crafter.
            if (undoable) _brought = brought;
            return true;
        }

        // Decides whether nearby chests cover what is missing, asks chests that must be reached first, and
        // starts a fetch from chests that have to hand their stacks over before anything is taken.
        internal static ChestChargeRules.Step Secure(Player player, object subject, List<Need> missing, Action resume,
            Container[] allowedSources = null, Func<ChestChargeRules.PendingAction> identity = null)
        {
            // Resets the ask flag and releases a reservation from an earlier frame before
            // planning.
            _asked = false;
            Stale();
            if (missing == null || missing.Count == 0) return ChestChargeRules.Step.Proceed;
            // This is the call made from Tick's resume of this subject, in that frame or the next
            // one.
            var backFromAWait = _resumed != null && _resumed == subject
                && Time.frameCount <= _resumedFrame + 1;
            // While any fetch runs the answer is Wait. The same subject's newer callback replaces
            // the stored one.
            if (_fetch != null)
            {
                if (_fetch.Subject == subject && resume != null) _fetch.Resume = resume;
                return ChestChargeRules.Step.Wait;
            }
            var sources = allowedSources ?? ChestSource.Fresh(player);
            var plans = new List<List<ChestChargeRules.Part>>(missing.Count);
            var covered = true;
            var anyRequest = false;
            foreach (var need in missing)
            {
                var plan = ChestChargeRules.Plan(need.Amount, Describe(sources, player, need), false);
                if (plan == null) { covered = false; break; }
                plans.Add(plan);
                foreach (var part in plan) anyRequest |= part.Requests;
            }
            if (!covered)
            {
                // A caller that gives an identity but no allowed list also gets askable chests
                // within range, so chests nobody holds yet can be waited for.
                var binding = identity != null && allowedSources == null
                    ? WithAwaiting(player, sources) : sources;
                var asked = Needed(player, binding, missing, identity != null);
                _asked = asked != null && asked.Count > 0;
                if (_asked)
                    foreach (var chest in asked) ChestLink.Ready(chest, true);
                var from = binding;
                // A hand-over wait starts only when AwaitHandOver accepts this call and Await
                // manages to register it. Payable then re-plans against the same chest list every
                // frame.
                if (_asked && identity != null && ChestChargeRules.AwaitHandOver(backFromAWait, resume != null)
                    && Await(player, subject, asked, identity, () => Payable(player, from, missing),
                    () => BusyName(player, missing, true), resume))
                    return ChestChargeRules.Step.Wait;
            }

            // Room is only checked when the plan is covered and some part must be requested, since
            // only requested parts land in the bag at once.
            var room = covered && anyRequest && Room(player, sources, missing, plans);
            var step = ChestChargeRules.Decide(true, covered, anyRequest, backFromAWait, false, room);
            if (step != ChestChargeRules.Step.Fetch) return step;
            // A fetch that yields no ticket is a refusal, not a wait.
            if (!StartFetch(subject, sources, missing, plans, resume)) return ChestChargeRules.Step.Refuse;
            return ChestChargeRules.Step.Wait;
        }

        private static Container[] WithAwaiting(Player player, Container[] sources)
        {
            // Distinct removes chests that are both sources and askable, so none is counted twice
            // later.
            var near = ContainerAccess.AskableNear(player.transform.position, Automation.ChestRange)
                .Where(chest => CanAskForCharge(chest, player));
            return sources.Concat(near).Distinct().ToArray();
        }

        internal static bool CanAwaitPlacement(Player player, Piece piece)
        {
            // Placement uses quality level 0, any item quality (-1) and multiplier 1. It answers
            // true only when asking chests would cover the shortfall.
            var missing = Missing(player, piece.m_resources, 0, -1, 1);
            if (missing.Count == 0) return false;
            var near = WithAwaiting(player, ChestSource.Fresh(player));
            return (Needed(player, near, missing, true, true)?.Count ?? 0) > 0;
        }

        private static bool CanAskForCharge(Container chest, Player player)
        {
            // A chest can be asked only if ContainerAccess allows it, chest crafting is enabled
            // for the player, and the chest is active and within range.
            if (!ContainerAccess.CanAsk(chest) || !ChestSource.Enabled(player)
                || !chest.gameObject.activeInHierarchy
                || !NearbyObjects.Within(player.transform.position, chest.transform.position,
                    Automation.ChestRange)) return false;
            var piece = chest.GetComponentInParent<Piece>();
            if (piece == null || !piece.IsPlacedByPlayer()) return false;
            var zdo = chest.m_nview.GetZDO();
            // A chest counts unless its crafting flag has been set to false; the player also needs
            // chest access and, for guarded chests, guard-stone access.
            return zdo.GetBool("mw.inventory.crafting", true) && chest.CheckAccess(player.GetPlayerID())
                && (!chest.m_checkGuardStone
                    || PrivateArea.CheckAccess(chest.transform.position, 0f, false, false));
        }

        // The chests that have to be asked so that what is missing is covered, or null when even asking
        // them would not cover it.
        private static List<Container> Needed(Player player, Container[] sources, List<Need> missing,
            bool canWait = false, bool checkOnly = false)
        {
            // For each need, counts directly leased units as have, and collects chests that are
            // waiting or could be asked. Awaited then picks which of those must answer.
            var needed = new List<Container>();
            foreach (var need in missing)
            {
                long have = 0;
                var asking = new List<ChestChargeRules.Source>();
                foreach (var chest in sources)
                {
                    if (chest == null) continue;
                    var pending = canWait && CanAskForCharge(chest, player);
                    bool usable = pending || ChestSource.Usable(chest, player);
                    if (!usable) continue;
                    var stacked = chest.GetInventory().CountItems(need.Name, need.Quality);
                    if (stacked <= 0) continue;
                    // Awaiting or askable chests are only candidates to ask. Other chests add to
                    // have only when their mode is Direct. A check-only call reads ModeForCrafting
                    // instead of calling Ready.
                    if (ChestLink.Awaiting(chest) || pending)
                        asking.Add(new ChestChargeRules.Source
                        {
                            Id = chest.GetInstanceID(),
                            Count = stacked,
                            Distance = Vector3.Distance(player.transform.position, chest.transform.position),
                        });
                    else if ((checkOnly ? ChestLink.ModeForCrafting(chest) : ChestLink.Ready(chest, true)) == ChestLink.Direct)
                        have += stacked;
                }
                var ids = ChestChargeRules.Awaited(need.Amount, have, asking);
                // If any single need cannot be covered even by asking, the whole answer is null.
                if (ids == null) return null;
                foreach (var id in ids)
                {
                    var chest = Find(sources, id);
                    // A chest needed for several items is listed once.
                    if (chest != null && !needed.Contains(chest)) needed.Add(chest);
                }
            }
            return needed;
        }

        private static bool Payable(Player player, Container[] sources, List<Need> missing)
        {
            // Run each frame during a hand-over wait; true once every row can be planned from
            // chests that are ready now.
            foreach (var need in missing)
                if (ChestChargeRules.Plan(need.Amount, Describe(sources, player, need), true) == null)
                    return false;
            return true;
        }

        internal static bool Await(Player player, object subject, List<Container> chests,
            Func<ChestChargeRules.PendingAction> identity, Func<bool> payable, Func<string> blocker, Action resume)
        {
            // Refused while another fetch runs or when any argument the wait depends on is
            // missing.
            if (_fetch != null || player == null || chests == null || chests.Count == 0
                || identity == null || payable == null || resume == null) return false;
            // No new wait for a subject resumed this frame or the previous one, so a resumed
            // action cannot start another wait straight away.
            if (_resumed != null && _resumed == subject && Time.frameCount <= _resumedFrame + 1) return false;
            // A snapshot of the pressed action; HandOverStep cancels the wait once identity
            // returns a different action.
            var pressed = identity();
            if (pressed == null) return false;
            var fetch = new Fetch
            {
                Subject = subject,
                Resume = resume,
                Frame = Time.frameCount,
                Clock = new ChestChargeRules.WaitClock(HandOverWait),
                Player = player,
                Pressed = pressed,
                Now = identity,
                Payable = payable,
                Blocker = blocker,
                Until = pressed.Kind == "plant" ? Time.unscaledTime + HandOverWait : float.PositiveInfinity,
            };
            fetch.Chests.AddRange(chests);
            _fetch = fetch;
            return true;
        }

        // True only when what has to be fetched from chests that hand it over fits into the crafter's
        // free inventory cells.
        private static bool Room(Player player, Container[] sources, List<Need> missing,
            List<List<ChestChargeRules.Part>> plans)
        {
            // Only parts that must be requested are counted, because directly taken parts go
            // through MoveDirect's own cell check.
            var bag = player.GetInventory();
            long cells = 0;
            for (var i = 0; i < missing.Count; i++)
            {
                int take = 0;
                ItemDrop.ItemData sample = null;
                foreach (var part in plans[i])
                {
                    if (!part.Requests) continue;
                    take += part.Amount;
                    if (sample != null) continue;
                    var chest = Find(sources, part.ChestId);
                    sample = chest?.GetInventory().GetAllItems().FirstOrDefault(
                        s => ChestSource.Matches(s, missing[i].Name, missing[i].Quality));
                }
                if (take <= 0) continue;
                // A requested part with no matching stack to size it by means there is no room.
                if (sample == null) return false;
                cells += ChestChargeRules.CellsNeeded(take,
                    bag.FindFreeStackSpace(sample.m_shared.m_name, sample.m_worldLevel),
                    sample.m_shared.m_maxStackSize);
            }
            return cells <= bag.GetEmptySlots();
        }

        private static bool StartFetch(object subject, Container[] sources, List<Need> missing,
            List<List<ChestChargeRules.Part>> plans, Action resume)
        {
            // Every matching stack gets its own ticket. A zero ticket does not lower what is left,
            // so the next stack is tried for the same units.
            var fetch = new Fetch { Subject = subject, Resume = resume, Until = Time.unscaledTime + FetchWait };
            for (var i = 0; i < missing.Count; i++)
                foreach (var part in plans[i])
                {
                    if (!part.Requests) continue;
                    var chest = Find(sources, part.ChestId);
                    if (chest == null) continue;
                    var left = part.Amount;
                    foreach (var stack in chest.GetInventory().GetAllItems())
                    {
                        if (left <= 0) break;
                        if (!ChestSource.Matches(stack, missing[i].Name, missing[i].Quality)) continue;
                        var take = Math.Min(left, stack.m_stack);
                        var ticket = ChestLink.Take(chest, stack, take);
                        if (ticket == 0) continue;
                        fetch.Tickets.Add(ticket);
                        left -= take;
                    }
                }
            // With no ticket there is nothing to wait for, and Secure turns that into a refusal.
            if (fetch.Tickets.Count == 0) return false;
            _fetch = fetch;
            return true;
        }

        // Starts paying a recipe from nearby chests. A chest whose contents turned out to be stale is asked
        // once more for a craft before the crafter is told which chest could not be used.
        internal static bool Begin(Player player, object subject, Piece.Requirement[] requirements, int qualityLevel,
            int itemQuality, int multiplier, Action resume, bool armed,
            Func<ChestChargeRules.PendingAction> identity = null)
        {
            // The first pass. Wait returns false, and the caller is resumed when the fetch or
            // hand-over ends.
            var missing = Missing(player, requirements, qualityLevel, itemQuality, multiplier);
            var step = Secure(player, subject, missing, resume, null, identity);
            if (step == ChestChargeRules.Step.Wait) return false;
            // Cleared so that only a loss from this Reserve is reported.
            _lost = null;
            if (ChestChargeRules.Completes(step, missing.Count > 0,
                () => Reserve(player, requirements, missing, armed))) return true;
            // A chest lost during a craft gets one more try, unless this call is the resume of a
            // fetch that already retried a stale chest.
            if (_lost != null && identity?.Invoke()?.Kind == "craft"
                && (!_resumedRetriedStale || _resumed != subject || Time.frameCount > _resumedFrame + 1))
            {
                var stale = _lost;
                _lost = null;
                missing = Missing(player, requirements, qualityLevel, itemQuality, multiplier);
                step = Secure(player, subject, missing, resume, null, identity);
                if (step == ChestChargeRules.Step.Wait)
                {
                    if (_fetch != null && _fetch.Subject == subject)
                    {
                        // The new wait remembers the retry and the stale chest's name, so Fail
                        // names that chest and the resume does not retry again.
                        _fetch.RetriedStale = true;
                        _fetch.Refusal = HandOverRefusal.NotOpen;
                        _fetch.StaleName = stale;
                    }
                    return false;
                }
                if (ChestChargeRules.Completes(step, missing.Count > 0,
                    () => Reserve(player, requirements, missing, armed))) return true;
                // If the second attempt lost nothing new, the first stale chest is still the one
                // reported.
                if (_lost == null) _lost = stale;
            }
            if (_lost != null)
            {
                var text = ContainerAccess.RefusalText(_lost, HandOverRefusal.NotOpen);
                player.Message(MessageHud.MessageType.Center, text);
                ChestSource.OnWindow(text);
                _lost = null;
                return false;
            }
            // The generic missing-requirement message appears unless this was a refusal and
            // TellBusy could name a busy chest.
            if (step != ChestChargeRules.Step.Refuse || !TellBusy(player, missing, _asked))
                player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }

        // Tells the crafter which chest kept the recipe from being paid, if any.
        internal static bool TellBusy(Player player, List<Need> missing, bool waited)
        {
            // A chest busy right now is reported with the Busy refusal. If only a waited-for chest
            // blocks the recipe, it is named with no refusal type.
            var name = BusyName(player, missing, false);
            var refusal = name != null ? HandOverRefusal.Busy : HandOverRefusal.None;
            if (name == null && waited) name = BusyName(player, missing, true);
            if (name == null) return false;
            var text = ContainerAccess.RefusalText(name, refusal);
            player.Message(MessageHud.MessageType.Center, text);
            ChestSource.OnWindow(text);
            MwLog.Info("Crafting: nothing was taken; " + text);
            return true;
        }

        private static string BusyName(Player player, List<Need> missing, bool waited)
        {
            return player != null ? ChestSource.Busy(player, missing, waited) : null;
        }

        private static void Fail(Fetch fetch)
        {
            // The chest is named in this order: the refused chest, then the stale chest's name,
            // then the blocker. An exception while naming leaves it unnamed.
            string offender = null;
            try { offender = fetch.RefusedChest != null
                ? ChestSource.NameOf(fetch.RefusedChest) : fetch.StaleName ?? fetch.Blocker?.Invoke(); }
            catch (Exception) { } // the chest is gone: nothing was taken
            var message = offender == null ? "$msg_missingrequirement"
                : ContainerAccess.RefusalText(offender, fetch.Refusal);
            // The message is shown only to the character that pressed, if it is still the local
            // player.
            if (fetch.Player != null && fetch.Player == Player.m_localPlayer)
            {
                fetch.Player.Message(MessageHud.MessageType.Center, message);
                ChestSource.OnWindow(message);
            }
            MwLog.Info("Crafting: " + fetch.Pressed.Kind + " not paid, nothing was taken; " + (offender != null
                ? "chest \"" + offender + "\" was not handed over (open on another player's game, or its owner did not answer)."
                : "the chests it waited for no longer hold it."));
        }

        private static ChestChargeRules.Waited HandOverStep(Fetch fetch)
        {
            // Pressing something else, or nothing, ends the wait without a message.
            if (!ChestChargeRules.PendingAction.Same(fetch.Pressed, fetch.Now()))
                return ChestChargeRules.Waited.Cancel;
            if (Time.unscaledTime >= fetch.Until)
                return ChestChargeRules.Waited.Fail;
            var waiting = false;
            var pending = true;
            foreach (var chest in fetch.Chests)
            {
                if (chest == null) continue;
                var refusal = ContainerAccess.RefusalFor(chest, fetch.Frame);
                // The first not-open refusal during a craft asks the chest once more and restarts
                // the clock. Every later refusal ends the wait at once.
                if (refusal == HandOverRefusal.NotOpen && fetch.Pressed.Kind == "craft"
                    && !fetch.RetriedStale)
                {
                    fetch.RetriedStale = true;
                    fetch.Refusal = refusal;
                    fetch.RefusedChest = chest;
                    ContainerAccess.RetryStale(chest);
                    fetch.Clock = new ChestChargeRules.WaitClock(HandOverWait);
                    waiting = true;
                    continue;
                }
                if (refusal != HandOverRefusal.None)
                {
                    fetch.Refusal = refusal;
                    fetch.RefusedChest = chest;
                    // Ends with a refusal; the Payable result is passed to the rules, which decide
                    // the outcome.
                    return ChestChargeRules.HandOverStep(true, fetch.Payable(), false, false);
                }
                // Chests this client neither holds, waits on, nor may ask are no longer part of
                // the wait.
                if (!ChestLink.Owned(chest) && !ChestLink.Awaiting(chest) && !CanAskForCharge(chest, fetch.Player))
                    continue;
                var access = ChestLink.Ready(chest, true);
                if (access == ChestLink.None)
                {
                    waiting = true;
                    // An unowned chest whose last ask is older than this wait has no ask pending,
                    // so the clock runs as not pending.
                    if (!ChestLink.Owned(chest)
                        && ContainerAccess.AskedFrame(chest) < fetch.Frame) pending = false;
                }
            }
            // The clock is advanced by unscaled time, so a paused or slowed game still ends the
            // wait.
            fetch.Clock.Frame(pending, Time.unscaledDeltaTime);
            return ChestChargeRules.HandOverStep(true, fetch.Payable(), waiting, fetch.Clock.Expired);
        }

        // Draws what nearby chests cover into a reservation that the recipe spends when it pays. Nothing is
        // drawn unless every row can be planned and a refund can be kept on file for the character.
        private static bool Reserve(Player player, Piece.Requirement[] requirements, List<Need> missing,
            bool armed)
        {
            // Any earlier reservation goes back first, so only one set of drawn units is ever
            // held.
            if (_reserved != null) Release();
            var sources = ChestSource.Fresh(player);
            var plans = new List<AutomationRules.Withdrawal[]>(missing.Count);
            foreach (var need in missing)
            {
                var plan = ChestChargeRules.Plan(need.Amount, Describe(sources, player, need), true);
                if (plan == null) return false;
                // The plan parts become withdrawals for ChestSourceRules.Withdraw, keyed by chest
                // id.
                plans.Add(plan.Select(p => new AutomationRules.Withdrawal { ChestId = p.ChestId,
                    Amount = p.Amount }).ToArray());
            }
            var reservation = new Reservation
            {
                Requirements = requirements,
                Player = player,
                PlayerId = player.GetPlayerID(),
                World = RefundCustody.World(),
                Frame = Time.frameCount,
                Armed = armed,
            };
            // Clones of exactly the planned units, used to check that a refund could be kept
            // before anything is drawn.
            var planned = new List<ItemDrop.ItemData>();
            for (var i = 0; i < missing.Count; i++)
                foreach (var part in plans[i])
                    Planned(Find(sources, part.ChestId), missing[i], part.Amount, planned);
            bool assured = false;
            // Guarded runs the custody check and the draw. A false result caused by the check logs
            // the warning once; a failed draw has already given back what it took.
            if (!CustodyRules.Guarded(
                () => assured = RefundCustody.Assured(player, reservation.PlayerId, reservation.World, planned),
                () => Draw(player, sources, missing, plans, reservation)))
            {
                if (!assured) MwLog.WarnOnce("crafting:refund-room", "Crafting: nothing was taken from nearby chests, because the character cannot keep a refund on file.");
                return false;
            }
            // Stored only after a full draw; Consume, Arm and SetAside look for it in this same
            // frame.
            _reserved = reservation;
            return true;
        }

        private static void Planned(Container chest, Need need, int amount, List<ItemDrop.ItemData> into)
        {
            // A chest that has vanished contributes no planned units.
            if (chest == null) return;
            var left = amount;
            foreach (var stack in chest.GetInventory().GetAllItems())
            {
                if (left <= 0) break;
                if (!ChestSource.Matches(stack, need.Name, need.Quality)) continue;
                var item = stack.Clone();
                item.m_stack = Math.Min(left, stack.m_stack);
                into.Add(item);
                left -= item.m_stack;
            }
        }

        // Removes what the plans say from the chests and records what left which chest. A failure part-way
        // gives back what was already taken and stops the attempt.
        private static bool Draw(Player player, Container[] sources, List<Need> missing,
            List<AutomationRules.Withdrawal[]> plans, Reservation reservation)
        {
            // A false result from Withdraw or any exception gives back every unit already drawn
            // for this reservation, across all rows.
            try
            {
                for (var i = 0; i < missing.Count; i++)
                {
                    var need = missing[i];
                    if (!ChestSourceRules.Withdraw(plans[i],
                        id => Direct(Find(sources, id), player),
                        id => Find(sources, id).GetInventory().CountItems(need.Name, need.Quality, true),
                        (id, count) => Withdraw(Find(sources, id), need, count, reservation.Items)))
                    {
                        Return(reservation);
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                MwLog.Warn("Crafting: nearby chests changed during a charge; what was taken went back: " + e.GetType().Name);
                Return(reservation);
                return false;
            }
            return true;
        }

        // Takes the stacks out of one chest, saves it once, and checks that the lease was held and the
        // change written; otherwise the removal is reported and the attempt stops.
        private static void Withdraw(Container chest, Need need, int amount, List<Held> into)
        {
            var inventory = chest.GetInventory();
            var left = amount;
            Exception failure = null;
            // Ownership and the data revision are recorded before removing, so that a lost lease
            // or an unwritten change can be detected afterwards.
            var owned = chest.m_nview.IsOwner();
            var zdo = chest.m_nview.GetZDO();
            var revision = zdo.DataRevision;
            var mark = into.Count;
            foreach (var stack in inventory.GetAllItems().ToArray())
            {
                if (left <= 0 || failure != null) break;
                if (!ChestSource.Matches(stack, need.Name, need.Quality)) continue;
                var take = Math.Min(left, stack.m_stack);
                var held = stack.Clone();
                // Measure compares the stack count before and after the removal, so only units
                // that really left are held. A stack that has gone from the chest counts as 0.
                var measured = CustodyRules.Measure(take,
                    () => inventory.GetAllItems().Contains(stack) ? stack.m_stack : 0,
                    () => inventory.RemoveItem(stack, take), true, out failure);
                if (measured > 0)
                {
                    held.m_stack = measured;
                    into.Add(new Held { Chest = chest, Item = held, Name = need.Name, Quality = need.Quality });
                    left -= measured;
                }
            }
            // The chest is saved once after all removals; a save error is kept as the failure
            // unless an earlier one exists.
            try { chest.Save(); }
            catch (Exception e) { if (failure == null) failure = e; }
            var kept = chest.m_nview.IsOwner();
            // Written means the lease is still held, the local revision matches the stored one,
            // and the revision moved if anything was taken. For example, taking 10 of 10 with an
            // unchanged revision is not written.
            var written = kept && chest.m_lastRevision == zdo.DataRevision
                && (left == amount || zdo.DataRevision != revision);
            if (!ChestChargeRules.TakeStands(owned, kept, left == 0, written && failure == null))
            {
                var taken = amount - left;
                // Units recorded in this call are dropped from the reservation, so Return does not
                // refund them.
                if (!kept)
                {
                    // The lease has gone: these units may not be filed under it.
                    into.RemoveRange(mark, into.Count - mark);
                    chest.m_lastRevision = uint.MaxValue;
                }
                Lost(chest, need.Name, amount, taken, owned, kept, written);
            }
            // Throwing lets Draw give back the whole reservation; each case says why the draw
            // cannot stand.
            if (failure != null) throw new InvalidOperationException("chest changed during a removal", failure);
            if (left > 0) throw new InvalidOperationException("chest holds less than counted");
            if (!(owned && kept && written)) throw new InvalidOperationException("chest not held during a removal");
        }

        // Reports a payment that was planned but not taken, and remembers the chest it concerned.
        private static void Lost(Container chest, string name, int planned, int taken, bool owned, bool kept, bool written)
        {
            // Begin reads this name to retry once or to tell the crafter which chest it was.
            _lost = ChestSource.NameOf(chest);
            MwLog.Warn("Crafting: payment planned but not taken; chest \"" + _lost + "\" " + name
                + " planned " + planned + ", taken " + taken + " (owner before " + owned + ", after " + kept
                + ", saved " + written + "). Nothing is made from it.");
        }

        // How many units of an item all stacks of the inventory hold together.
        internal static int Units(Inventory inventory, ItemDrop.ItemData item)
        {
            // Matches by shared name only, so every quality of the item counts. ReturnBrought and
            // Insert use this to measure changes.
            return inventory.GetAllItems().Where(s => s != null && s.m_shared != null
                && s.m_shared.m_name == item.m_shared.m_name).Sum(s => s.m_stack);
        }

        /// <summary>
        /// Passed to ChestLink.Take in Cover, where the requested units are returned as they are.
        /// </summary>
        private static readonly Func<ItemDrop.ItemData, int, int> Spend = (item, units) => units;

        // Called when the recipe has paid: the reservation is settled against what was needed, the rest is
        // taken from nearby chests, and anything left over goes back.
        internal static void Consume(Player player, Piece.Requirement[] requirements, List<Need> missing)
        {
            var reservation = _reserved;
            // The reservation is used only if it is armed, made for these requirements and this
            // player, and made in this frame. Otherwise it is returned and every need is taken
            // straight from the chests.
            if (reservation == null || !reservation.Armed || reservation.Requirements != requirements
                || reservation.Player != player || reservation.Frame != Time.frameCount)
            {
                if (reservation != null) Release();
                foreach (var need in missing) Cover(player, need.Name, need.Quality, need.Amount);
                return;
            }
            _reserved = null;
            foreach (var need in missing)
            {
                long reserved = 0;
                foreach (var held in reservation.Items)
                    if (held.Name == need.Name && held.Quality == need.Quality) reserved += held.Item.m_stack;
                // Out of the reserved units for this item, refund units go back and extra units are
                // still to be taken from the chests. Any reserved units beyond refund are spent.
                ChestChargeRules.Settle((int)reserved, need.Amount, out var extra, out var refund);
                // Rows of the item are walked from the end and each is removed from the
                // reservation. The first refund units are given back and the rest stay spent.
                for (var i = reservation.Items.Count - 1; i >= 0; i--)
                {
                    var held = reservation.Items[i];
                    if (held.Name != need.Name || held.Quality != need.Quality) continue;
                    reservation.Items.RemoveAt(i);
                    var keep = Math.Min(refund, held.Item.m_stack);
                    if (keep > 0)
                    {
                        held.Item.m_stack = keep;
                        refund -= keep;
                        Refund(reservation, held);
                    }
                }
                if (extra > 0) Cover(player, need.Name, need.Quality, extra);
            }
            // Anything still in the reservation, such as items not listed as missing, goes back.
            Return(reservation);
        }

        // Takes an amount out of nearby chests: first from chests this client holds, then by asking chests
        // that have to hand it over.
        private static void Cover(Player player, string name, int quality, int amount)
        {
            // Works in two passes: chests whose lease this client holds lose units at once, then
            // chests in Requests mode are asked by ticket for what is still left.
            var sources = ChestSource.Fresh(player);
            var left = amount;
            foreach (var chest in sources)
            {
                if (left <= 0) break;
                if (!ChestLink.Owned(chest) || !Direct(chest, player)) continue;
                var inventory = chest.GetInventory();
                var take = Math.Min(left, inventory.CountItems(name, quality, true));
                if (take <= 0) continue;
                Exception failure = null;
                var zdo = chest.m_nview.GetZDO();
                var revision = zdo.DataRevision;
                var asked = left;
                // Measure counts what really left. For example, if 10 are asked and 6 are taken
                // from this chest, 4 are left for the next chest.
                left -= CustodyRules.Measure(take, () => inventory.CountItems(name, quality, true),
                    () => inventory.RemoveItem(name, take, quality), true, out failure);
                var taken = asked - left;
                try { chest.Save(); }
                catch (Exception e) { if (failure == null) failure = e; }
                if (failure != null) MwLog.Warn("Crafting: a chest changed during a charge: " + failure.GetType().Name);
                var owned = chest.m_nview.IsOwner();
                var written = owned && chest.m_lastRevision == zdo.DataRevision
                    && (taken <= 0 || zdo.DataRevision != revision);
                if (!ChestChargeRules.TakeStands(true, owned, taken == take, written))
                {
                    Lost(chest, name, take, owned ? taken : 0, true, owned, written);
                    // When the lease is lost, the units are treated as untaken and the full asked
                    // amount stays open for the chests that follow.
                    if (!owned) { chest.m_lastRevision = uint.MaxValue; left = asked; }
                }
            }
            foreach (var chest in sources)
            {
                if (left <= 0) break;
                if (chest == null || !ChestSource.Usable(chest, player) || ChestLink.ModeForCrafting(chest) != ChestLink.Requests)
                    continue;
                foreach (var stack in chest.GetInventory().GetAllItems())
                {
                    if (left <= 0) break;
                    if (!ChestSource.Matches(stack, name, quality)) continue;
                    var take = Math.Min(left, stack.m_stack);
                    // Each accepted ticket is counted as covered at once, whatever the chest does
                    // with it later.
                    if (ChestLink.Take(chest, stack, take, Spend) != 0) left -= take;
                }
            }
            // A shortfall is only logged; the recipe has already paid by this point.
            if (left > 0) MwLog.Warn("Crafting: nearby chests could not cover " + left + " " + name + ".");
        }

        // Marks this frame's reservation as one the recipe may spend.
        internal static void Arm()
        {
            // Only a reservation made in this frame can be armed.
            if (_reserved != null && _reserved.Frame == Time.frameCount) _reserved.Armed = true;
        }

        // The units of this frame's reservation for an item.
        internal static int SetAside(string name, int quality = -1)
        {
            // A quality below zero matches every quality; a reservation from another frame reports
            // 0.
            var total = 0;
            if (_reserved != null && _reserved.Frame == Time.frameCount)
                foreach (var held in _reserved.Items)
                    if (held.Name == name && (quality < 0 || held.Item.m_quality == quality))
                        total += held.Item.m_stack;
            return total;
        }

        // The end of an attempt that may have stood down before paying: the reserved materials go back.
        internal static void End()
        {
            // Returns an unspent reservation; once Consume has run there is nothing left to
            // release.
            if (_reserved != null) Release();
        }

        /// <summary>
        /// The subject Tick last resumed, the frame it happened in, and whether that fetch had
        /// already retried a stale chest. Secure, Await and Begin recognise a resumed call for up
        /// to one frame after it.
        /// </summary>
        private static object _resumed;
        private static int _resumedFrame;
        private static bool _resumedRetriedStale;

        // A reservation from an earlier frame belongs to an attempt that has gone: its materials go back.
        private static void Stale()
        {
            // Called from Secure and Tick, so a reservation never outlives the frame it was made
            // in.
            if (_reserved != null && _reserved.Frame != Time.frameCount) Release();
        }

        private static void Release()
        {
            // The field is cleared before the refund, so nothing running during it can spend the
            // reservation.
            var reservation = _reserved;
            _reserved = null;
            Return(reservation);
        }

        private static void Return(Reservation reservation)
        {
            foreach (var held in reservation.Items) Refund(reservation, held);
            reservation.Items.Clear();
        }

        private static void Refund(Reservation reservation, Held held)
        {
            // Each refund is stamped with the reservation's character and world, so later retries
            // reach only that character in that world.
            held.PlayerId = reservation.PlayerId;
            held.World = reservation.World;
            // What GiveBack could not place stays on the item. It is kept by RefundCustody if
            // possible, or filed in Unfiled, and _owed is set so Tick retries.
            held.Item.m_stack = GiveBack(reservation.Player, held);
            if (held.Item.m_stack <= 0) return;
            _owed = true;
            if (RefundCustody.Keep(reservation.Player, held.PlayerId, held.World, held.Item, held.Item.m_stack))
                MwLog.Warn("Crafting: " + held.Item.m_stack + " " + held.Name
                    + " could not be handed back yet and are kept with the character.");
            else
            {
                MwLog.Warn("Crafting: " + held.Item.m_stack + " " + held.Name
                    + " could not be handed back or kept with the character yet.");
                Unfiled.Add(held);
            }
        }

        // Tries again to hand back what is still owed to the local character.
        private static void Settle()
        {
            var player = Player.m_localPlayer;
            var world = RefundCustody.World();
            var id = player != null ? player.GetPlayerID() : 0L;
            // Nothing is retried without a living local character, a player id and a known world.
            if (player == null || id == 0 || world == 0 || player.IsDead()) return;
            var waiting = false;
            for (var i = Unfiled.Count - 1; i >= 0; i--)
            {
                var held = Unfiled[i];
                // Entries for other characters or worlds are left for them.
                if (held.PlayerId != id || held.World != world) continue;
                held.Item.m_stack = GiveBack(player, held);
                if (held.Item.m_stack <= 0 || RefundCustody.Keep(player, id, world, held.Item, held.Item.m_stack))
                    Unfiled.RemoveAt(i);
                else waiting = true;
            }
            // HandOver goes through kept refunds: each is inserted into the bag, with the rest
            // dropped at the character. Units it cannot place are moved to Unfiled. _owed stays
            // set while HandOver reports more or anything is waiting.
            _owed = RefundCustody.HandOver(player, world, (item, units) => units - CustodyRules.Refund(units,
                n => Insert(player.GetInventory(), item, n, null),
                n => Drop(item, n, player.transform.position + Vector3.up)),
                (item, units) =>
                {
                    var back = item.Clone();
                    back.m_stack = units;
                    Unfiled.Add(new Held { Item = back, Name = item.m_shared.m_name, Quality = item.m_quality,
                        PlayerId = id, World = world });
                    waiting = true;
                    MwLog.Warn("Crafting: " + units + " " + back.m_shared.m_name
                        + " could not be handed back or kept with the character yet.");
                }) || waiting;
        }

        // Chest first, because that is where the units came from; the crafter's inventory next, and only
        // on the ground as a last resort.
        private static int GiveBack(Player player, Held held)
        {
            var chest = held.Chest;
            // The crafter's bag and position are used only when the refund's id matches this
            // player; otherwise only the chest or the chest's spot is used.
            var owner = player != null && held.PlayerId != 0 && player.GetPlayerID() == held.PlayerId ? player : null;
            return CustodyRules.Refund(held.Item.m_stack,
                units => chest != null && ChestLink.Ready(chest, true) == ChestLink.Direct ? Insert(chest.GetInventory(), held.Item, units, chest) : 0,
                units => owner != null ? Insert(player.GetInventory(), held.Item, units, null) : 0,
                units => owner == null && chest == null ? 0
                    : Drop(held.Item, units, (owner != null ? owner.transform.position : chest.transform.position) + Vector3.up));
        }

        internal static int Insert(Inventory inventory, ItemDrop.ItemData item, int units, Container save)
        {
            // Refused outright when the inventory cannot take all the units at once.
            if (inventory == null || !inventory.CanAddItem(item, units)) return 0;
            var copy = item.Clone();
            copy.m_stack = units;
            Exception failure;
            // Added units are measured as the item's total before and after, so the count returned
            // is what really arrived.
            var added = CustodyRules.Measure(units, () => Units(inventory, item), () => inventory.AddItem(copy),
                false, out failure);
            // The container is saved only when one is given and something was added.
            if (added > 0 && save != null)
            {
                try { save.Save(); }
                catch (Exception e) { if (failure == null) failure = e; }
            }
            if (failure != null) MwLog.Warn("Crafting: an inventory changed while it was added to: " + failure.GetType().Name);
            return added;
        }

        internal static int Drop(ItemDrop.ItemData item, int units, Vector3 at)
        {
            var copy = item.Clone();
            copy.m_stack = units;
            var before = ItemDrop.s_instances.Count;
            var created = false;
            try { ItemDrop.DropItem(copy, 0, at, Quaternion.identity); created = true; }
            catch (Exception e) { MwLog.Warn("Crafting: an item drop failed: " + e.GetType().Name); }
            // A drop counts as made if DropItem returned normally or the number of dropped items
            // grew; otherwise 0 is reported and the units stay owed.
            return created || ItemDrop.s_instances.Count > before ? units : 0;
        }

        private static void Tick()
        {
            var player = Player.m_localPlayer;
            // A character change makes refunds for the new character eligible straight away.
            if (player != _seen)
            {
                _seen = player;
                if (player != null) _owed = true;
            }
            if (_held != null) SettleHeld(false, null);
            // With no reservation, fetch or debt there is nothing to do this frame.
            if (_reserved == null && _fetch == null && !_owed) return;
            if (_owed && Time.unscaledTime >= _owedNext)
            {
                _owedNext = Time.unscaledTime + OwedEvery;
                Settle();
            }
            Stale();
            var fetch = _fetch;
            if (fetch == null) return;
            // Tickets that are no longer open are dropped; a ticket fetch ends once none remain,
            // in line with FinishFetch's rules.
            for (var i = fetch.Tickets.Count - 1; i >= 0; i--)
                if (!ChestLink.Open(fetch.Tickets[i])) fetch.Tickets.RemoveAt(i);
            if (fetch.Pressed != null)
            {
                var outcome = ChestChargeRules.Waited.Cancel;
                try { outcome = HandOverStep(fetch); }
                catch (Exception e) { MwLog.Warn("Crafting: a wait for a chest ended: " + e.GetType().Name); }
                // Wait keeps the fetch. Any other outcome clears it, Fail tells the crafter, and
                // only Resume goes on to the callback.
                if (outcome == ChestChargeRules.Waited.Wait) return;
                _fetch = null;
                if (outcome == ChestChargeRules.Waited.Fail) Fail(fetch);
                if (outcome != ChestChargeRules.Waited.Resume) return;
            }
            else
            {
                // FinishFetch decides from the open tickets and the FetchWait deadline; only
                // Proceed resumes.
                var finish = ChestChargeRules.FinishFetch(fetch.Tickets.Count > 0, Time.unscaledTime, fetch.Until);
                if (finish == ChestChargeRules.Step.Wait) return;
                _fetch = null;
                if (finish != ChestChargeRules.Step.Proceed) return;
            }
            if (fetch.Resume == null) return;
            // Recorded before calling back, so the resumed Secure, Await or Begin can tell it came
            // from this wait.
            _resumed = fetch.Subject;
            _resumedFrame = Time.frameCount;
            _resumedRetriedStale = fetch.RetriedStale;
            // A failing callback is logged and does not stop the frame.
            try { fetch.Resume(); }
            catch (Exception e) { MwLog.Warn("Crafting: resuming after a chest fetch failed: " + e.GetType().Name); }
        }
    }
}
