/*
 * Runs after each cooking-station and fermenter update on the owning client, storing finished
 * output in nearby chests and refilling fuel and ingredients one unit at a time. Direct chests are
 * taken from at once through ChestStore.Take; linked chests get a ChestLink.Feed request whose
 * callback checks the station again before adding the unit. StationAsks limits how many linked
 * requests one station has open, and Fill repeats the cooking pass to fill a station in one call.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Crafting
{
    // Cooking-station and fermenter automation: fuel and ingredients come from nearby
    // chests and finished output is stored in them. Linked chests feed through a remote
    // grant whose callback adds the item once it is granted.
    internal static class CookingFeed
    {
        // ChestLink.Mode of a linked chest.
        const int Linked = ChestLink.Requests;

        /// <summary>
        /// A snapshot of a chest's items, copied so taking from the chest does not change the list
        /// being walked; the ledger can clear it.
        /// </summary>
        static readonly List<ItemDrop.ItemData> Items = new List<ItemDrop.ItemData>();

        /// <summary>
        /// Registers both patches with one Harmony id and the shared buffer with the ledger's
        /// clearers.
        /// </summary>
        internal static void Init()
        {
            var harmony = new Harmony("miteren.cyribex.crafting.cooking");
            harmony.PatchAll(typeof(CookingPatch));
            harmony.PatchAll(typeof(FermenterPatch));
            LedgerTrack.Patch(harmony, "crafting cooking automation");
            Ledger.Add("crafting cooking buffers", Items.Clear);
        }

        [HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
        static class CookingPatch
        {
            internal static void Postfix(CookingStation __instance)
            {
                var station = __instance;
                // Runs only when automation is on for this station and this client owns its
                // network object.
                if (station == null || !Automation.Cook || !Automation.StationEnabled(station) || !Mine(station.m_nview)) return;
                var emptyOutput = AutomationRules.EmptiesCooking(Automation.Cook, Automation.StoreOutput);
                int empty = 0, busy = 0;
                // The first count finds empty slots and, when output may be emptied, slots that
                // are done; items still cooking count as neither.
                for (var i = 0; i < station.m_slots.Length; i++)
                {
                    station.GetSlot(i, out var item, out _, out var status, out _);
                    if (item == "") empty++;
                    else if (emptyOutput && status != CookingStation.Status.NotDone) busy++;
                }
                // Items are fed only when no fire is required or the fire is lit.
                var burnable = !station.m_requireFire || station.IsFireLit();
                // Fuel is needed when the station can take at least one more unit.
                var fuelNeeded = station.m_useFuel && station.m_fuelItem != null && AutomationRules.FeedAmount(station.GetFuel(), station.m_maxFuel, 1) > 0;
                if (!AutomationRules.NeedsCookingPass(busy > 0, fuelNeeded, empty > 0, burnable)) return;
                var chests = Sources(station);
                if (chests.Length == 0) return;
                if (busy > 0)
                {
                    // Store every finished slot and count the free slots again.
                    var dropAt = station.m_spawnPoint != null ? station.m_spawnPoint.position : station.transform.position;
                    // The count is redone because each stored slot becomes empty.
                    empty = 0;
                    for (var i = 0; i < station.m_slots.Length; i++)
                    {
                        station.GetSlot(i, out var item, out _, out var status, out var cheated);
                        if (item == "") empty++;
                        else if (emptyOutput && status != CookingStation.Status.NotDone)
                        {
                            var producer = ObjectDB.instance.GetItemPrefab(item)?.GetComponent<ItemDrop>();
                            // One unit per slot, marked cheated when either the slot or the
                            // station is flagged.
                            if (Store(chests, producer, 1, cheated || CheatUtils.IsCheated(station.m_nview.GetZDO()), dropAt, station.m_nview.GetZDO().m_uid))
                            {
                                // The slot is cleared only after the store succeeded, and the
                                // cleared visual is sent to every peer.
                                station.SetSlot(i, "", 0f, CookingStation.Status.NotDone, false, 0L);
                                station.m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", i, "");
                                empty++;
                            }
                        }
                    }
                }
                // A station that Everlit keeps burning is never fuelled.
                var feedFuel = !Everlit.Keeps(station) && station.m_useFuel && station.m_fuelItem != null;
                // Stops when no fuel fits and no item can be placed.
                if ((!feedFuel || AutomationRules.FeedAmount(station.GetFuel(), station.m_maxFuel, 1) <= 0) && (empty <= 0 || !burnable)) return;
                var asks = StationAsks.Of(station);
                var mayAsk = asks.MayAsk();
                // Allows at most one linked fuel request per pass, since its grant arrives later.
                var fetched = false;
                foreach (var chest in chests)
                {
                    var linked = ChestLink.Mode(chest) == Linked;
                    if (linked && !mayAsk) continue;
                    var feedsFuel = feedFuel && !(linked && fetched) && AutomationRules.FeedAmount(station.GetFuel(), station.m_maxFuel, 1) > 0;
                    // A linked feed relies on the local empty count because the slot fills only
                    // when the grant lands; a direct feed checks for a free slot live.
                    var feedsItem = burnable && (linked ? empty > 0 : station.GetFreeSlot() >= 0);
                    if (!feedsFuel && !feedsItem) continue;
                    var all = chest.GetInventory().GetAllItems();
                    if (all.Count == 0) continue;
                    Items.Clear();
                    foreach (var one in all) Items.Add(one);
                    for (var k = 0; k < Items.Count; k++)
                    {
                        // Checked again for each item because the previous feed changed fuel or
                        // slots.
                        feedsFuel = feedFuel && !(linked && fetched) && AutomationRules.FeedAmount(station.GetFuel(), station.m_maxFuel, 1) > 0;
                        feedsItem = burnable && (linked ? empty > 0 : station.GetFreeSlot() >= 0);
                        if (!feedsFuel && !feedsItem) break;
                        var stack = Items[k];
                        if (stack.m_dropPrefab == null) continue;
                        // Fuel first.
                        if (feedFuel && stack.m_dropPrefab.name == station.m_fuelItem.name
                            && AutomationRules.FeedAmount(station.GetFuel(), station.m_maxFuel, stack.m_stack) > 0)
                        {
                            if (linked)
                            {
                                if (fetched) continue;
                                var ticket = ChestLink.Feed(chest, stack, 1, (granted, units) =>
                                {
                                    // The callback checks ownership and fuel room again since the
                                    // station may have changed before the grant; 1 means the unit
                                    // was used, 0 declined.
                                    if (station == null || !Mine(station.m_nview) || AutomationRules.FeedAmount(station.GetFuel(), station.m_maxFuel, units) <= 0) return 0;
                                    station.RPC_AddFuel(0L);
                                    return 1;
                                }, station.m_nview.GetZDO().m_uid);
                                asks.Add(ticket);
                                // A zero ticket means no request went out, so fetched stays false
                                // and another chest may try.
                                fetched = ticket != 0L;
                            }
                            else if (ChestStore.Take(chest, stack, 1) > 0)
                                station.RPC_AddFuel(0L);
                        }
                        else if (linked ? empty > 0 : station.GetFreeSlot() >= 0)
                        {
                            if (burnable && station.IsItemAllowed(stack.m_dropPrefab.name))
                            {
                                if (linked)
                                {
                                    // Name and cheated flag are copied now because the chest's
                                    // stack may change before the grant.
                                    var food = stack.m_dropPrefab.name;
                                    var cheated = stack.m_cheated;
                                    var ticket = ChestLink.Feed(chest, stack, 1, (granted, units) =>
                                    {
                                        if (station == null || !Mine(station.m_nview) || station.GetFreeSlot() < 0 || (station.m_requireFire && !station.IsFireLit())) return 0;
                                        station.RPC_AddItem(0L, food, cheated);
                                        return 1;
                                    }, station.m_nview.GetZDO().m_uid);
                                    asks.Add(ticket);
                                    // One empty slot is set aside for the pending grant, so later
                                    // asks do not overfill the station.
                                    if (ticket != 0L) empty--;
                                }
                                else if (ChestStore.Take(chest, stack, 1) > 0)
                                    station.RPC_AddItem(0L, stack.m_dropPrefab.name, stack.m_cheated);
                            }
                        }
                    }
                }
            }

        }

        [HarmonyPatch(typeof(Fermenter), "SlowUpdate")]
        static class FermenterPatch
        {
            internal static void Postfix(Fermenter __instance)
            {
                var fermenter = __instance;
                if (fermenter == null || !Automation.Cook || !Automation.StationEnabled(fermenter) || !Mine(fermenter.m_nview)) return;
                var status = fermenter.GetStatus();
                var emptyOutput = AutomationRules.EmptiesCooking(Automation.Cook, Automation.StoreOutput);
                // Skips the chest lookup when neither storing a ready batch nor filling an empty,
                // roofed and unexposed fermenter is possible.
                if (!AutomationRules.NeedsFermenterPass(status == Fermenter.Status.Ready, emptyOutput, status == Fermenter.Status.Empty, fermenter.m_hasRoof, fermenter.m_exposed)) return;
                var chests = Sources(fermenter);
                if (chests.Length == 0) return;
                // A finished batch goes to the chests whole before anything new is added.
                if (fermenter.GetStatus() == Fermenter.Status.Ready && AutomationRules.EmptiesCooking(Automation.Cook, Automation.StoreOutput))
                {
                    var zdo = fermenter.m_nview.GetZDO();
                    var conversion = FindConversion(fermenter.m_conversion, fermenter.GetContent());
                    var dropAt = fermenter.m_outputPoint != null ? fermenter.m_outputPoint.position : fermenter.transform.position;
                    // The batch is the conversion's produced count in one item; more than one full
                    // stack makes Item return null, so the store fails.
                    if (conversion == null || !Store(chests, conversion.m_to, conversion.m_producedItems,
                            zdo.GetBool(ZDOVars.s_cheatedQueued) || CheatUtils.IsCheated(zdo), dropAt, zdo.m_uid)) return;
                    // The fermenter is reset to empty only after the batch was stored.
                    zdo.Set(ZDOVars.s_content, 0);
                    zdo.Set(ZDOVars.s_startTime, 0L);
                    zdo.Set(ZDOVars.s_cheatedQueued, false);
                }
                if (fermenter.GetStatus() != Fermenter.Status.Empty || !fermenter.m_hasRoof || fermenter.m_exposed) return;
                var asks = StationAsks.Of(fermenter);
                var mayAsk = asks.MayAsk();
                foreach (var chest in chests)
                {
                    var linked = ChestLink.Mode(chest) == Linked;
                    if (linked && !mayAsk) continue;
                    // The fermenter chooses which item in this chest it can take.
                    var stack = fermenter.FindCookableItem(chest.GetInventory());
                    if (stack?.m_shared == null || stack.m_dropPrefab == null) continue;
                    if (linked)
                    {
                        // The hash is computed now so the callback does not depend on the stack
                        // later.
                        var itemHash = stack.m_dropPrefab.name.GetStableHashCode();
                        var cheated = stack.m_cheated;
                        var ticket = ChestLink.Feed(chest, stack, 1, (granted, units) =>
                        {
                            if (fermenter == null || !Mine(fermenter.m_nview) || fermenter.GetStatus() != Fermenter.Status.Empty) return 0;
                            fermenter.RPC_AddItem(0L, itemHash, cheated);
                            return 1;
                        }, fermenter.m_nview.GetZDO().m_uid);
                        asks.Add(ticket);
                        // A sent request ends the pass; a zero ticket moves on to the next chest.
                        if (ticket != 0L) return;
                    }
                    else
                    {
                        if (ChestStore.Take(chest, stack, 1) > 0)
                            fermenter.RPC_AddItem(0L, stack.m_dropPrefab.name.GetStableHashCode(), stack.m_cheated);
                        // A direct chest gets one attempt, and the pass ends whether or not it
                        // gave a unit.
                        return;
                    }
                }
            }
        }

        // Feed one station from chests. One pass moves one unit at a time, so the passes
        // are bounded by the station's own slots and fuel.
        internal static void Fill(Component station)
        {
            // A fermenter holds one batch, so a single pass is enough.
            if (station is Fermenter fermenter) { FermenterPatch.Postfix(fermenter); return; }
            var cooking = station as CookingStation;
            if (cooking == null) return;
            // Each pass moves at most one unit per feed, so slots plus fuel plus one bound the
            // passes, capped at 1000; 3 slots and 10 fuel give 14.
            var passes = Math.Min(1000, cooking.m_slots.Length + cooking.m_maxFuel + 1);
            for (var pass = 0; pass < passes && StationAsks.Of(station).MayAsk(); pass++)
                CookingPatch.Postfix(cooking);
        }

        static Container[] Sources(Component station)
        {
            if (station == null) return new Container[0];
            var view = station.GetComponent<ZNetView>();
            // Any station without automation or not owned here yields an empty array, so callers
            // stop without searching for chests.
            if (!Automation.Cook || !Automation.StationEnabled(station) || view == null || !view.IsValid() || view.GetZDO() == null || !view.IsOwner())
                return new Container[0];
            return ChestSource.FeedSources(station);
        }

        // The output store: the whole batch into one chest or nothing.
        static bool Store(Container[] chests, ItemDrop output, int amount, bool cheated, Vector3 dropAt, ZDOID station)
        {
            // A null item from Item makes the whole store fail.
            return ChestStore.Whole(chests, ChestStore.Item(output, amount, cheated), dropAt, station);
        }

        static bool Mine(ZNetView view)
        {
            // True only for a valid view with a ZDO owned by this client.
            return view != null && view.IsValid() && view.GetZDO() != null && view.IsOwner();
        }

        static Fermenter.ItemConversion FindConversion(List<Fermenter.ItemConversion> conversions, int contentHash)
        {
            if (conversions == null) return null;
            for (var i = 0; i < conversions.Count; i++)
            {
                var conversion = conversions[i];
                // The first conversion whose source prefab name hashes to the stored content wins;
                // no match returns null.
                if (conversion != null && conversion.m_from != null && conversion.m_from.name.GetStableHashCode() == contentHash)
                    return conversion;
            }
            return null;
        }
    }
}
