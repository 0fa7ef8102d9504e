/*
 * Moves items between station automation and chests. Take removes units from a chest that answers
 * Direct, limited by the automation reserve unless crafting. Whole hands a produced batch to
 * CustodyRules.Whole with Fits, Put, PutBack and Keep as its callbacks, so a chest either takes
 * the batch or is rolled back. Units that could not be rolled back go into the Owed list, which
 * Tick settles at most once a second into the chest, or onto the ground when the chest is gone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Crafting
{
    // Stores station outputs in nearby chests, whole or not at all. What a chest took but
    // could not put back is kept here and settled into that chest (or dropped) later.
    internal static class ChestStore
    {
        // ChestLink answers: no chest, a local chest, a linked chest.
        const int Missing = ChestLink.None, Ready = ChestLink.Direct, Linked = ChestLink.Requests;
        /// <summary>
        /// A Mode answer of None means the chest is not used for storing.
        /// </summary>
        const int ModeOff = ChestLink.None;

        /// <summary>
        /// Units owed to chests; Settle walks it backwards so RemoveAt does not skip entries.
        /// </summary>
        private static readonly List<Due> Owed = new List<Due>();
        /// <summary>
        /// Unscaled time before which Tick does not settle again.
        /// </summary>
        private static float _owedNext;

        /// <summary>
        /// Chest may be destroyed later, so its position is kept for a drop; World records the
        /// RefundCustody token at the time, and Item.m_stack is the count still owed.
        /// </summary>
        sealed class Due
        {
            public Container Chest;
            public Vector3 At;
            public long World;
            public ItemDrop.ItemData Item;
        }

        // A clone of the produced item. A made item takes the current world level and the
        // cheated flag; otherwise the clone is returned as the prefab holds it.
        internal static ItemDrop.ItemData Item(ItemDrop output, int amount, bool cheated, bool made = true)
        {
            // Returns null on missing data, a non-positive amount or more than one full stack, and
            // Whole then fails on the null item.
            if (output == null || output.m_itemData?.m_shared == null || amount <= 0 || amount > output.m_itemData.m_shared.m_maxStackSize) return null;
            var stack = output.m_itemData.Clone();
            // The clone carries its prefab so it can be stored or dropped as that item.
            stack.m_dropPrefab = output.gameObject;
            stack.m_stack = amount;
            if (!made) return stack;
            stack.m_worldLevel = (byte)Game.m_worldLevel;
            // The cheated flag is not set while the profile bypasses cheat checks.
            stack.m_cheated = cheated && !PlayerProfile.s_bypassCheatChecks;
            return stack;
        }

        internal static int Take(Container chest, ItemDrop.ItemData stack, int amount, bool crafting = false)
        {
            // Only a chest that answers Direct is taken from; anything else yields 0.
            if (ChestLink.Ready(chest, crafting) != Ready) return 0;
            var inventory = chest.GetInventory();
            // Automation takes stay within the reserve; crafts are not held back.
            if (!crafting)
                amount = AutomationReserve.Limit(chest, stack, amount);
            if (amount <= 0) return 0;
            Exception failure;
            // The count reads the stack's size only while the inventory still contains it, so a
            // stack removed whole counts as 0.
            var taken = CustodyRules.Measure(amount,
                () => inventory.GetAllItems().Contains(stack) ? stack.m_stack : 0,
                () => inventory.RemoveItem(stack, amount), true, out failure);
            // Saved only when something was taken; a save error is kept only when no earlier error
            // exists, so the first one is logged.
            if (taken > 0)
            {
                try { chest.Save(); }
                catch (Exception e) { if (failure == null) failure = e; }
            }
            // Only the exception's type name is logged.
            if (failure != null) MwLog.Warn("Crafting: a chest changed while a station was fed: " + failure.GetType().Name);
            return taken;
        }

        // The whole batch goes into one chest, tried in order; a chest that took only part
        // is put back as it was, and what cannot be put back is kept for that chest.
        internal static bool Whole(Container[] chests, ItemDrop.ItemData item, Vector3 dropAt, ZDOID station, bool sorted = false)
        {
            if (item == null || item.m_shared == null || chests == null || item.m_stack <= 0) return false;
            var amount = item.m_stack;
            // Put writes this snapshot and PutBack reads it through the shared closure, so PutBack
            // restores the chest that the last Put changed; a linked chest leaves it null.
            CustodyRules.Before<ItemDrop.ItemData> before = null;
            int kept;
            // With sorted, chests already holding the item are offered first.
            var whole = CustodyRules.Whole(sorted ? HoldingFirst(chests, item) : chests,
                amount,
                chest => Fits(chest, item, amount),
                chest => Put(chest, item, amount, dropAt, station, out before),
                (chest, units) => PutBack(chest, item, units, before),
                (chest, units) => Keep(chest, item, units), out kept);
            if (kept > 0)
                MwLog.Warn("Crafting: a chest took " + kept + " of " + amount + " " + item.m_shared.m_name
                           + " and could not be put back as it was; the batch is that chest's and the rest is kept for it.");
            return whole;
        }
        // Chests already holding the item go first.
        static IEnumerable<Container> HoldingFirst(Container[] chests, ItemDrop.ItemData item)
        {
            // Two passes keep the given order within each group; a null chest lands in the second
            // group.
            foreach (var chest in chests) if (Holds(chest, item)) yield return chest;
            foreach (var chest in chests) if (!Holds(chest, item)) yield return chest;
        }
        static bool Holds(Container chest, ItemDrop.ItemData item)
        { return chest != null && chest.GetInventory() != null && chest.GetInventory().HaveItem(item.m_shared.m_name, true); }
        /// <summary>
        /// A stack matches only on the same name, quality and world level, so differing world
        /// levels never merge.
        /// </summary>
        static bool Same(ItemDrop.ItemData stack, ItemDrop.ItemData item)
        {
            return stack != null && stack.m_shared != null && stack.m_shared.m_name == item.m_shared.m_name
                   && stack.m_quality == item.m_quality && stack.m_worldLevel == item.m_worldLevel;
        }
        static bool Fits(Container chest, ItemDrop.ItemData item, int amount)
        {
            // A chest in the None mode never fits.
            if (ChestLink.Mode(chest) == ModeOff) return false;
            var inventory = chest.GetInventory();
            var max = item.m_shared.m_maxStackSize;
            var room = 0;
            foreach (var stack in inventory.GetAllItems())
                if (Same(stack, item) && stack.m_stack < max) room += max - stack.m_stack;
            return CustodyRules.Fits(amount, max, room, inventory.GetEmptySlots());
        }
        static int Put(Container chest, ItemDrop.ItemData item, int amount, Vector3 dropAt, ZDOID station, out CustodyRules.Before<ItemDrop.ItemData> before)
        {
            before = null;
            var mode = ChestLink.Ready(chest);
            // With no chest nothing is stored and the snapshot stays null.
            if (mode == Missing) return 0;
            var piece = item.Clone();
            piece.m_stack = amount;
            // Linked: never a local AddItem, the deposit goes through the link.
            if (mode == Linked)
                return ChestLink.Deposit(chest, piece, amount, dropAt, station) != 0 ? amount : 0;
            var inventory = chest.GetInventory();
            // Snapshot of each stack's size and grid position, used by PutBack.
            before = CustodyRules.Before<ItemDrop.ItemData>.Capture(inventory.m_inventory,
                i => i.m_stack, i => i.m_gridPos.x, i => i.m_gridPos.y);
            Exception failure;
            int stored;
            // The previous loading flag is restored in finally even if AddItem throws.
            var loading = chest.m_loading;
            chest.m_loading = true;
            try
            {
                stored = CustodyRules.Measure(amount, () => ChestCharge.Units(inventory, item), () => inventory.AddItem(piece), false, out failure);
            }
            finally
            {
                chest.m_loading = loading;
            }
            // Only a full store is saved here; a partial one is left for PutBack.
            if (stored >= amount) Saved(chest, ref failure);
            if (failure != null) MwLog.Warn("Crafting: a chest changed while an output was stored: " + failure.GetType().Name);
            return stored;
        }
        static int PutBack(Container chest, ItemDrop.ItemData item, int units, CustodyRules.Before<ItemDrop.ItemData> before)
        {
            var inventory = chest.GetInventory();
            Exception failure = null;
            // With no snapshot nothing is restored, and the full amount becomes owed.
            var restored = before == null ? 0 : CustodyRules.Measure(units,
                () => ChestCharge.Units(inventory, item),
                () => before.Restore(inventory.m_inventory, (i, n) => i.m_stack = n, (i, x, y) => i.m_gridPos = new Vector2i(x, y)), true, out failure);
            // Changed is raised even when the restore failed, and its error is kept only if none
            // came first.
            try { inventory.Changed(); }
            catch (Exception e) { if (failure == null) failure = e; }
            if (failure != null) MwLog.Warn("Crafting: a chest changed while it was put back as it was: " + failure.GetType().Name);
            return restored;
        }

        static void Saved(Container chest, ref Exception failure)
        {
            try { chest.Save(); }
            catch (Exception e) { if (failure == null) failure = e; }
        }

        static void Keep(Container chest, ItemDrop.ItemData item, int units)
        {
            // A separate clone holds only the units owed, leaving the batch item untouched.
            var copy = item.Clone();
            copy.m_stack = units;
            Owed.Add(new Due { Chest = chest, At = chest.transform.position, World = RefundCustody.World(), Item = copy });
        }

        internal static void Tick()
        {
            // Throttled to once a second of unscaled time, and skipped while nothing is owed.
            if (Owed.Count == 0 || Time.unscaledTime < _owedNext) return;
            _owedNext = Time.unscaledTime + 1f;
            Settle();
        }

        internal static int Settle()
        {
            // Returns the units still owed after this pass.
            var kept = 0;
            for (var i = Owed.Count - 1; i >= 0; i--)
            {
                var due = Owed[i];
                var before = due.Item.m_stack;
                var put = 0;
                try
                {
                    // Settles only in the same world it was recorded in, with a nonzero token and
                    // a live scene; otherwise the entry stays owed.
                    if (due.World != 0 && due.World == RefundCustody.World() && ZNetScene.instance != null)
                    {
                        // A destroyed chest compares equal to null in Unity, so its units are
                        // dropped just above its last position; a chest that is not Direct-ready
                        // keeps waiting.
                        if (due.Chest == null) put = ChestCharge.Drop(due.Item, before, due.At + Vector3.up);
                        else if (ChestLink.Ready(due.Chest) == Ready) put = ChestCharge.Insert(due.Chest.GetInventory(), due.Item, before, due.Chest);
                    }
                }
                catch (Exception) { }
                // put is clamped to between 0 and before, so with 10 owed a put of 4 leaves 6 and
                // a put of 15 leaves 0.
                due.Item.m_stack = before - Math.Max(0, Math.Min(before, put));
                if (due.Item.m_stack <= 0) Owed.RemoveAt(i);
                else kept += due.Item.m_stack;
            }
            return kept;
        }
    }
}
