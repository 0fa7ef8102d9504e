/*
 * Connects chest charging to an optional provider type whose public static methods are looked up
 * by name and exact signature. Bind stores seven delegates and registers three purposes (crafting,
 * station, station input) with their range and filter callbacks. Clear unregisters those purposes
 * and drops the delegates, and Bind falls back to Clear when any step throws. Mode reports None,
 * Direct or Requests for a chest, through the provider when one is bound and from a local access
 * check otherwise. The take, feed and deposit calls forward to the provider with a purpose and a
 * station id, and answer 0 when unbound or on an exception.
 */
using System;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Crafting
{
    /// <summary>
    /// Charging may pull from Chests in range.
    /// </summary>
    internal static class ChestLink
    {
        internal const int None = 0, Direct = 1, Requests = 2;

        private static Func<Container, int> _mode, _craftingMode, _inputMode;
        private static Func<Container, ItemDrop.ItemData, int,
            Func<ItemDrop.ItemData, int, int>, int, ZDOID, long> _takeFor;
        private static Func<Container, ItemDrop.ItemData, int, Vector3, ZDOID, long> _deposit;
        private static Func<long, bool> _open;
        private static Action<int, Func<float>, Func<ZDO, bool>> _purpose;

        internal static void Bind(Type provider)
        {
            try
            {
                // Every lookup finishes into locals before any field is written, so a signature
                // mismatch partway stores nothing, and the catch then resets the rest.
                var mode = ChestChargeRules.Bind<Func<Container, int>>(provider, "ModeForStation");
                var crafting = ChestChargeRules.Bind<Func<Container, int>>(provider, "ModeForCrafting");
                var input = ChestChargeRules.Bind<Func<Container, int>>(provider, "ModeForStationInput");
                var take = ChestChargeRules.Bind<Func<Container, ItemDrop.ItemData, int,
                    Func<ItemDrop.ItemData, int, int>, int, ZDOID, long>>(provider, "TakeFor");
                var deposit = ChestChargeRules.Bind<Func<Container, ItemDrop.ItemData, int,
                    Vector3, ZDOID, long>>(provider, "Deposit");
                var open = ChestChargeRules.Bind<Func<long, bool>>(provider, "Open");
                var purpose = ChestChargeRules.Bind<Action<int, Func<float>, Func<ZDO, bool>>>(
                    provider, "Purpose");
                _mode = mode; _craftingMode = crafting; _inputMode = input;
                _takeFor = take; _deposit = deposit; _open = open; _purpose = purpose;
                // Ranges are passed as lambdas, so each call reads the current Automation setting;
                // crafting passes no ZDO filter, while the two station purposes pass the vouch
                // checks.
                purpose(ChestChargeRules.CraftingPurpose,
                    () => ChestSourceRules.Reach(Automation.ChestRange, true),
                    null);
                purpose(ChestChargeRules.StationPurpose, () => Automation.FeedRange,
                    Automation.Vouches);
                purpose(ChestChargeRules.StationInputPurpose, () => Automation.FeedRange,
                    Automation.VouchesSmelterInput);
            }
            catch (Exception e)
            {
                // Undoes purposes that were already registered before the failure; only the
                // exception's type name is logged.
                Clear();
                MwLog.Warn("Chest access integration: " + e.GetType().Name);
            }
        }

        internal static void Clear()
        {
            // Unregister before dropping the providers it called: a binding
            // left active would keep polling them.
            try
            {
                // Passing null callbacks for a purpose unregisters it; an exception here is
                // swallowed so the fields below are still nulled.
                if (_purpose != null)
                {
                    _purpose(ChestChargeRules.CraftingPurpose, null, null);
                    _purpose(ChestChargeRules.StationPurpose, null, null);
                    _purpose(ChestChargeRules.StationInputPurpose, null, null);
                }
            }
            catch (Exception) { }
            _mode = null; _craftingMode = null; _inputMode = null;
            _takeFor = null; _deposit = null; _open = null; _purpose = null;
        }

        /// <summary>
        /// None, direct, or pull over requests for a Chest near the spot the
        /// caller asks from.
        /// </summary>
        internal static int Mode(Container chest, bool stationInput = false)
            => Mode(chest, false, stationInput);

        internal static int ModeForCrafting(Container chest)
            => Mode(chest, true, false);

        private static int Mode(Container chest, bool crafting, bool stationInput)
        {
            // A chest without a valid net view and ZDO is never reachable.
            if (chest == null) return ChestLink.None;
            var nv = chest.m_nview;
            if (nv == null || !nv.IsValid() || nv.GetZDO() == null)
                return ChestLink.None;
            if (_mode == null)
            {
                // Without a provider: judged by local access.
                var player = Player.m_localPlayer;
                // Local access holds on a dedicated server, or for a living local player who
                // passes the chest's access check and, when the chest checks guard stones,
                // PrivateArea access at its position.
                bool local = (ZNet.instance != null && ZNet.instance.IsDedicated()) ||
                    (player != null && !player.IsDead()
                    && chest.CheckAccess(player.GetPlayerID())
                    && (!chest.m_checkGuardStone
                        || PrivateArea.CheckAccess(chest.transform.position, 0f, false, false)));
                if (!ContainerAccess.Inspect(chest, nv.IsOwner() || local)) return ChestLink.None;
                // Without a provider Requests is never returned: the result is Direct when the
                // chest is not in use, or when crafting from the chest open in the local inventory
                // window; otherwise it is None.
                return ChestChargeRules.ModeWithoutInventory(
                    true, ContainerAccess.InUse(chest),
                    crafting && InventoryGui.instance != null
                        && InventoryGui.instance.m_currentContainer == chest);
            }
            try
            {
                // Crafting wins over stationInput when both are set; a throwing provider counts as
                // None.
                return (crafting ? _craftingMode : stationInput ? _inputMode : _mode)(chest);
            }
            catch (Exception) { return ChestLink.None; }
        }

        /// <summary>
        /// Owned means the net view is valid and this peer holds ownership of it.
        /// </summary>
        internal static bool Owned(Container chest)
            => chest != null && chest.m_nview != null
                && chest.m_nview.IsValid() && chest.m_nview.IsOwner();

        /// A Chest owned elsewhere that crafting may still reach directly.
        internal static bool Awaiting(Container chest) => chest != null
            && !Owned(chest) && ModeForCrafting(chest) == ChestChargeRules.Direct;

        /// <summary>
        /// Binding mode with a local access check; a Chest the local player
        /// cannot prepare counts as none.
        /// </summary>
        internal static int Ready(Container chest, bool crafting = false,
            bool stationInput = false)
        {
            int mode = Mode(chest, crafting, stationInput);
            // Only a Requests result or a null chest returns unprepared; Direct and None both go
            // on to Prepare.
            if (mode == ChestChargeRules.Requests || chest == null) return mode;
            var player = Player.m_localPlayer;
            bool local = (ZNet.instance != null && ZNet.instance.IsDedicated())
                || (player != null && !player.IsDead()
                    && chest.CheckAccess(player.GetPlayerID())
                    && (!chest.m_checkGuardStone
                        || PrivateArea.CheckAccess(chest.transform.position,
                            0f, false, false)));
            // A failed Prepare reports None; otherwise Mode is asked again instead of reusing the
            // first answer.
            return !ContainerAccess.Prepare(chest, local) ? ChestChargeRules.None
                : Mode(chest, crafting, stationInput);
        }

        internal static long Take(Container chest, ItemDrop.ItemData item, int amount,
            Func<ItemDrop.ItemData, int, int> receiver = null)
        {
            // Crafting takes carry no station id; an unbound provider or a thrown exception both
            // report 0 taken.
            try { return _takeFor == null ? 0L : _takeFor(
                chest, item, amount, receiver, ChestChargeRules.CraftingPurpose,
                ZDOID.None); }
            catch (Exception e) { MwLog.Debug("chest take failed: " + e.GetType().Name); return 0; }
        }

        internal static long Feed(Container chest, ItemDrop.ItemData item, int amount,
            Func<ItemDrop.ItemData, int, int> receiver, ZDOID station)
        {
            // While AutomationReserve.Leave is positive, station feeding takes nothing, and the
            // provider is not called.
            if (AutomationReserve.Leave > 0) return 0;
            try { return _takeFor == null || station.IsNone() ? 0L : _takeFor(
                chest, item, amount, receiver,
                ChestChargeRules.StationPurpose, station); }
            catch (Exception e) { MwLog.Debug("chest take failed: " + e.GetType().Name); return 0; }
        }

        internal static long TakeForInput(Container chest, ItemDrop.ItemData item,
            int amount, ZDOID station)
        {
            if (_takeFor == null || station.IsNone()
                || AutomationReserve.Leave > 0) return 0;
            // Input takes pass no receiver to the provider.
            try { return _takeFor(chest, item, amount, null,
                ChestChargeRules.StationInputPurpose, station); }
            catch (Exception e) { MwLog.Debug("chest take failed: " + e.GetType().Name); return 0; }
        }

        internal static long Deposit(Container chest, ItemDrop.ItemData item, int amount,
            Vector3 dropAt, ZDOID station)
        {
            // Deposits need a real station id; failures report 0, as the takes do.
            try { return _deposit == null || station.IsNone() ? 0L : _deposit(
                chest, item, amount, dropAt, station); }
            catch (Exception e) { MwLog.Debug("chest deposit failed: " + e.GetType().Name); return 0; }
        }

        /// <summary>True once the chest answered and has this hold's ticket.</summary>
        internal static bool Open(long ticket)
        {
            // Ticket 0 never counts as open, and a throwing provider reads as not open.
            try { return _open != null && ticket != 0 && _open(ticket); }
            catch (Exception) { return false; }
        }
    }
}
