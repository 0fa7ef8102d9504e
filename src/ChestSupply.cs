using System;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Crafting
{
    // The chest-supply boundary: counts and authorizes costs against the player's bag and
    // the chests in reach.
    public static class ChestSupply
    {
        // The authorization answer, three-valued: Ready once the cost is covered, Waiting
        // while a chest transfer is still pending, Short otherwise.
        public const int Ready = 0, Waiting = 1, Short = 2;
        /// <summary>
        /// While unbound, CanAwaitPlacement is always false.
        /// </summary>
        static Func<Player, Piece, bool> _planting;
        public static void BindPlanting(Func<Player, Piece, bool> planting) { _planting = planting; }
        internal static bool CanAwaitPlacement(Player player, Piece piece)
        { return ChestSource.Enabled(player) && (_planting?.Invoke(player, piece) ?? false) && ChestCharge.CanAwaitPlacement(player, piece); }
        public static int Count(Player player, string name) { return ChestSource.Count(player, name); }
        public static int CountDirect(Player player, string name)
        {
            // Bag plus the set-aside reserve, so a gate reads the same total the spend
            // path counts.
            return ChestSource.CountDirect(player, name) + ChestCharge.SetAside(name);
        }
        // Authorize the cost before anything mutates: what is missing from the bag is
        // secured from the chests, or the placement waits until a pending transfer lands.
        public static int Secure(Player player, Piece piece, int sets, Action resume)
        { return Secure(player, piece, sets, resume, piece, null); }
        public static int Secure(Player player, Piece piece, int sets, Action resume, object job, Func<object[]> identify)
        {
            // No piece, no sets or a disabled chest source needs nothing secured and reads Ready.
            if (piece == null || sets <= 0 || !ChestSource.Enabled(player)) return Ready;
            var need = ChestCharge.Missing(player, piece.m_resources, 0, -1, sets);
            switch (ChestCharge.Secure(player, job, need, resume, null,
                identify == null ? null
                    : () => { var parts = identify(); return parts == null ? null : new ChestChargeRules.PendingAction("plant", parts); }))
            {
                case ChestChargeRules.Step.Wait: return Waiting;
                case ChestChargeRules.Step.Proceed: return Ready;
                // Any other step reads Short.
                default: return Short;
            }
        }
        // A declined placement retries itself once the chests' view is refreshed.
        public static void PlaceAgain(Player player, Piece piece)
        {
            // The chest view is refreshed before the retry, so the retry counts fresh totals.
            ChestSource.Invalidate();
            ChestSource.Again(player, piece);
        }
    }
}
