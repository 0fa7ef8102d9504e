/*
 * Pure rules for the enchant card's selected action, kept separate from any UI so they can be
 * checked on their own. A Selection pairs an action with a slot, gem and steer value and compares
 * all four. Keep re-validates a previous selection against the current sockets, bonuses and
 * capability flags, falling back to default, which is Action.None with slot 0. Visible picks what
 * the card shows for gear or gem input.
 */
using System;

namespace CyriBex.Crafting
{
    public static class EnchantCardRules
    {
        public enum Action
        {
            None,
            Put,
            Take,
            Reroll,
            Upgrade,
            Cut,
            Fuse
        }

        public readonly struct Selection : IEquatable<Selection>
        {
            public readonly Action Action;
            public readonly int Slot;
            public readonly string Gem;
            public readonly int Steer;

            public Selection(Action action, int slot = 0, string gem = null, int steer = 0)
            {
                Action = action;
                Slot = slot;
                Gem = gem;
                Steer = steer;
            }

            /// <summary>
            /// Gem is compared with string ==, so two null gems match and the comparison is
            /// ordinal.
            /// </summary>
            public bool Equals(Selection other) => Action == other.Action && Slot == other.Slot && Gem == other.Gem && Steer == other.Steer;
        }

        /// <summary>
        /// A filled socket offers Take; an empty one offers Put.
        /// </summary>
        public static Action SocketAction(bool filled) => filled ? Action.Take : Action.Put;

        /// <summary>
        /// Example: Put on slot 2 with three sockets, socket 2 empty, insertion allowed and no gem
        /// available returns Put slot 2 with the gem and steer cleared. None and Fuse pass through
        /// unchanged, and Reroll's slot indexes bonuses, not sockets.
        /// </summary>
        public static Selection Keep(Selection selection, (string Icon, bool Filled, bool Enabled)[] sockets, (string Text, bool Enabled)[] bonuses,
            bool canCut, bool canUpgrade, bool gemAvailable, bool canInsert = true)
        {
            var slot = selection.Slot;
            switch (selection.Action)
            {
                case Action.Put:
                case Action.Take:
                    // Put or Take must still match the socket's fill state and index in range, and a
                    // Take needs its filled socket enabled.
                    if (slot < 0 || slot >= sockets.Length || selection.Action != SocketAction(sockets[slot].Filled)
                        || sockets[slot].Filled && !sockets[slot].Enabled) return default;
                    if (selection.Action == Action.Put && !canInsert) return default;
                    if (selection.Action == Action.Put && !gemAvailable)
                        return new Selection(Action.Put, slot);
                    break;
                case Action.Reroll:
                    if (slot < 0 || slot >= bonuses.Length || !bonuses[slot].Enabled) return default;
                    break;
                case Action.Cut:
                    if (!canCut) return default;
                    break;
                case Action.Upgrade:
                    if (!canUpgrade) return default;
                    break;
            }
            return selection;
        }

        public static Selection Visible(bool gear, bool gem, Selection selection)
        {
            // Gem input always yields Fuse; otherwise gear keeps the selection and neither clears
            // it.
            if (gem) return new Selection(Action.Fuse);
            return gear ? selection : default;
        }
    }
}
