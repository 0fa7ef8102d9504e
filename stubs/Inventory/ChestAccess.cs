// Stand-in for the optional inventory add-on: chest access by request. A take or a deposit is a ticket that the
// chest's holder answers on a later frame; here the answer moves the units in this process.
using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory
{
    public static class ChestAccess
    {
        private sealed class Ticket
        {
            public int Frame, Amount, Purpose;
            public Container Chest;
            public ItemDrop.ItemData Item;
            public Func<ItemDrop.ItemData, int, int> Receiver;
            public ZDOID Station;
            public bool Deposit;
            public Vector3 DropAt;
        }

        private const int StationPurpose = 2;
        private static readonly Dictionary<long, Ticket> Pending = new Dictionary<long, Ticket>();
        private static readonly Dictionary<int, (Func<float> Reach, Func<ZDO, bool> Vouches)> Purposes =
            new Dictionary<int, (Func<float>, Func<ZDO, bool>)>();
        private static long _lastTicket;

        public static int ModeForStation(Container chest) => Mode(chest);
        public static int ModeForCrafting(Container chest) => Mode(chest);
        public static int ModeForStationInput(Container chest) => Mode(chest);

        // 0 none, 1 direct (this peer owns the chest and nobody else has it open), 2 requests (another peer owns it).
        private static int Mode(Container chest)
        {
            if (ChestPreferences.Zdo(chest) == null) return 0;
            var player = Player.m_localPlayer;
            if (player != null && !chest.CheckAccess(player.GetPlayerID())) return 0;
            if (!chest.m_nview.IsOwner()) return 2;
            bool ours = InventoryGui.instance != null && InventoryGui.instance.m_currentContainer == chest;
            return ContainerAccess.InUse(chest) && !ours ? 0 : 1;
        }

        public static long TakeFor(Container chest, ItemDrop.ItemData item, int amount,
            Func<ItemDrop.ItemData, int, int> receiver, int purpose, ZDOID station)
        {
            if (item == null || amount <= 0 || !Purposes.ContainsKey(purpose) || Mode(chest) == 0
                || !chest.GetInventory().ContainsItem(item)) return 0;
            return Ask(new Ticket { Chest = chest, Item = item, Amount = amount, Receiver = receiver,
                Purpose = purpose, Station = station });
        }

        public static long Deposit(Container chest, ItemDrop.ItemData item, int amount, Vector3 dropAt, ZDOID station)
        {
            if (item == null || amount <= 0 || Mode(chest) == 0 || !Allowed(StationPurpose, station, chest)) return 0;
            var piece = item.Clone();
            piece.m_stack = amount;
            if (!chest.GetInventory().CanAddItem(piece, amount)) return 0;
            return Ask(new Ticket { Chest = chest, Item = piece, Amount = amount, Station = station,
                Deposit = true, DropAt = dropAt });
        }

        public static bool Open(long ticket) => Pending.ContainsKey(ticket);

        public static void Purpose(int purpose, Func<float> reach, Func<ZDO, bool> vouches)
        {
            if (reach == null && vouches == null) Purposes.Remove(purpose);
            else Purposes[purpose] = (reach, vouches);
        }

        private static long Ask(Ticket ticket)
        {
            ticket.Frame = Time.frameCount;
            Pending[++_lastTicket] = ticket;
            return _lastTicket;
        }

        // Called by the runner each frame: answers every ticket asked before this frame.
        internal static void Answer()
        {
            foreach (var pair in Pending.ToArray())
            {
                if (pair.Value.Frame >= Time.frameCount) continue;
                Pending.Remove(pair.Key);
                try
                {
                    if (pair.Value.Deposit) Store(pair.Value);
                    else Grant(pair.Value);
                }
                catch (Exception e) { MwLog.Warn("Inventory ticket failed: " + e.GetType().Name + " " + e.Message); }
            }
        }

        // A request comes from the station's ZDO, or from the local player when there is no station.
        private static bool Allowed(int purpose, ZDOID station, Container chest)
        {
            if (!Purposes.TryGetValue(purpose, out var rule)) return false;
            ZDO zdo = null;
            Vector3 from;
            if (station.IsNone())
            {
                if (Player.m_localPlayer == null) return false;
                from = Player.m_localPlayer.transform.position;
            }
            else
            {
                zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(station) : null;
                if (zdo == null) return false;
                from = zdo.GetPosition();
            }
            if (rule.Vouches != null && (zdo == null || !rule.Vouches(zdo))) return false;
            return rule.Reach == null || Vector3.Distance(from, chest.transform.position) <= rule.Reach();
        }

        private static void Grant(Ticket ticket)
        {
            if (ChestPreferences.Zdo(ticket.Chest) == null || !Allowed(ticket.Purpose, ticket.Station, ticket.Chest)) return;
            if (!ticket.Chest.m_nview.IsOwner() && ticket.Chest.m_nview.GetZDO().DataRevision != ticket.Chest.m_lastRevision) ticket.Chest.Load();
            var chestBag = ticket.Chest.GetInventory();
            // A reload replaces the stacks, so the asked stack is found again by its slot and kind.
            var stack = chestBag.ContainsItem(ticket.Item) ? ticket.Item : chestBag.GetAllItems().Find(i =>
                i.m_gridPos.x == ticket.Item.m_gridPos.x && i.m_gridPos.y == ticket.Item.m_gridPos.y
                && i.m_shared.m_name == ticket.Item.m_shared.m_name && i.m_quality == ticket.Item.m_quality);
            int units = stack == null ? 0 : Math.Min(ticket.Amount, stack.m_stack);
            if (units <= 0) return;
            var template = stack.Clone();
            var granted = stack.Clone();
            granted.m_stack = units;
            chestBag.RemoveItem(stack, units);
            int used = 0;
            var player = Player.m_localPlayer;
            // What the receiver or the bag did not take goes back, even when the receiver throws.
            try
            {
                used = ticket.Receiver != null ? Mathf.Clamp(ticket.Receiver(granted, units), 0, units)
                    : player != null && player.GetInventory().AddItem(granted) ? units : 0;
            }
            finally { Put(ticket.Chest, template, units - used, ticket.Chest.transform.position + Vector3.up); }
        }

        private static void Store(Ticket ticket)
        {
            if (ChestPreferences.Zdo(ticket.Chest) == null || !ticket.Chest.GetInventory().CanAddItem(ticket.Item, ticket.Amount))
                ItemDrop.DropItem(ticket.Item, ticket.Amount, ticket.DropAt, Quaternion.identity);
            else Put(ticket.Chest, ticket.Item, ticket.Amount, ticket.DropAt);
        }

        // Adds units of the template's item to the chest stack by stack; what does not fit is dropped.
        private static void Put(Container chest, ItemDrop.ItemData template, int units, Vector3 dropAt)
        {
            int max = Math.Max(1, template.m_shared.m_maxStackSize);
            while (units > 0)
            {
                var piece = template.Clone();
                piece.m_stack = Math.Min(units, max);
                units -= piece.m_stack;
                if (!chest.GetInventory().AddItem(piece))
                {
                    piece.m_stack += units;
                    ItemDrop.DropItem(piece, piece.m_stack, dropAt, Quaternion.identity);
                    break;
                }
            }
            Persist(chest);
        }

        // The holder writes the items back: this peer saves a chest it owns; for one held elsewhere the
        // answer writes its ZDO, which the local copy then reloads.
        private static void Persist(Container chest)
        {
            if (chest.m_nview.IsOwner()) { chest.Save(); return; }
            var pkg = new ZPackage();
            chest.GetInventory().Save(pkg);
            chest.m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetBase64());
        }
    }
}
