using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;

namespace CyriBex.Crafting
{
    public struct MaterialReturn
    {
        public string Name;
        public int Amount;
        public int MaxStackSize;
        public int ExistingStackSpace;

        public MaterialReturn(string name, int amount, int maxStackSize = 50, int existingStackSpace = 0)
        {
            Name = name ?? "";
            // Negative amounts and negative stack space clamp to zero, and a max stack of zero or
            // less becomes 1.
            Amount = Math.Max(0, amount);
            MaxStackSize = maxStackSize > 0 ? maxStackSize : 1;
            ExistingStackSpace = Math.Max(0, existingStackSpace);
        }
    }

    public static class RecycleRules
    {
        public const float DefaultReturnShare = 50f;
        public const float MinReturnShare = 0f;
        public const float MaxReturnShare = 100f;
        public const float ReturnShareStep = 5f;

        public static float ClampReturnShare(float value)
        {
            // NaN would pass through Max and Min unchanged, so it maps to the default instead.
            return float.IsNaN(value)
                ? DefaultReturnShare
                : Math.Max(MinReturnShare, Math.Min(MaxReturnShare, value));
        }

        /// <summary>
        /// Normalize the configured whole-percent value into a 0..1 fraction.
        /// Accepting legacy 0..1 fractions keeps pre-percent configuration
        /// sensible without making a small fraction huge.
        /// </summary>
        public static float NormalizedShare(float share)
        {
            var clamped = ClampReturnShare(share);
            // Values above 1 are percents, so 50 becomes 0.5. Values from 0 to 1 are used as
            // given, so 0.5 stays 0.5.
            return clamped > 1f ? clamped / MaxReturnShare : Math.Max(MinReturnShare, clamped);
        }

        public static string ShortWord(RecycleIneligibleReason reason)
        {
            switch (reason)
            {
                case RecycleIneligibleReason.None: return "Recycle";
                case RecycleIneligibleReason.NoItem: return "None";
                case RecycleIneligibleReason.Station: return "Station";
                case RecycleIneligibleReason.Equipped: return "Equipped";
                case RecycleIneligibleReason.Hotbar: return "Hotbar";
                case RecycleIneligibleReason.Full: return "Full";
                case RecycleIneligibleReason.Zero: return "Zero";
                case RecycleIneligibleReason.GemsUnavailable: return "GemsUnavailable";
                case RecycleIneligibleReason.Needs: return "Needs";
                default: return "Disabled";
            }
        }

        public static string NeedLine(RecycleIneligibleReason reason, string station, int needed = 0)
        {
            switch (reason)
            {
                case RecycleIneligibleReason.None:
                case RecycleIneligibleReason.NoItem:
                    return "";
                case RecycleIneligibleReason.Station:
                    return Lang.T("crafting.requires", "Requires: {0}",
                        string.IsNullOrEmpty(station) ? Lang.T("crafting.crafting_station", "Crafting station") : station);
                case RecycleIneligibleReason.Needs:
                    return Lang.T("crafting.needs", "Needs {0}", needed);
                case RecycleIneligibleReason.GemsUnavailable:
                    return Lang.T("crafting.recycle_gems_unavailable", "Gem return unavailable");
                default:
                    return ShortWord(reason);
            }
        }

        /// <summary>
        /// Quality 1 is consumed, while quality 2 and above lose one level instead.
        /// </summary>
        public static bool Downgrades(int quality) { return quality >= 2; }

        /// <summary>At or past the recipe's native ceiling the prefab's added quality is socketed gems,
        /// so this step removes gems rather than rarity and the recipe's own materials were already the cost.</summary>
        public static bool IdolStep(int quality, int recipeMax) { return Downgrades(quality) && recipeMax > 0 && quality > recipeMax; }
        public static bool RequiresConfirmation(bool equipped, bool confirmed) { return equipped && !confirmed; }

        /// <summary>Identifies one inclusive drag value for a stack. A new
        /// value or item starts confirmation; an unchanged value does not.</summary>
        public static string ConfirmationKey(int quality, int stack, bool equipped, float share)
        {
            // E.g. "Recycle:3:1:True:50". Because the share is in the key, moving the slider
            // requires a new confirmation.
            return "Recycle:" + quality + ":" + stack + ":" + equipped + ":" + share;
        }

        public static string ReturnPreview(int quality, IEnumerable<MaterialReturn> returns, int taken = 0)
        {
            var preview = (Downgrades(quality) ? Lang.T("crafting.quality_level", "Quality {0}", quality - 1) + "\n" : "") +
                   Lang.T("crafting.returns", "Returns: {0}", FormatReturns(returns));
            // The Takes line appears only when more than one item is consumed.
            return taken <= 1 ? preview : Lang.T("crafting.takes", "Takes {0}", taken) + "\n" + preview;
        }

        /// <summary>A recipe that names a station can be recycled only at that station, and only if the caller got there honestly.</summary>
        public static bool StationReady(string recipeStation, bool usingStation, bool kindInRange)
        {
            return string.IsNullOrEmpty(recipeStation) || (usingStation && kindInRange);
        }

        /// <summary>The stones socketed into the gear, returned whole beside the recipe's own refund.</summary>
        public static MaterialReturn GemReturn(int gems) { return new MaterialReturn(Lang.T("crafting.gems", "Gems"), gems, 1, 0); }

        public static int CalculateRequirementTotal(
            int baseAmount, int amountPerLevel, int quality, bool upgraderResource = false)
        {
            if (quality <= 0 || baseAmount <= 0) return 0;
            int total = baseAmount;
            for (int level = 2; level <= quality; level++)
            {
                // Per-level multipliers are 1 and 2 for levels 2 and 3, then 4, 4.5, 5 and so on.
                // E.g. base 10, 5 per level, quality 3 gives 10 + 5 + 10 = 25.
                float multiplier = level >= 4 ? 4f + (level - 4) / 2f : level - 1;
                var required = (int)Math.Floor(
                    multiplier * amountPerLevel + (upgraderResource ? baseAmount : 0));
                total += Math.Max(0, required);
            }
            return total;
        }

        public static int CalculateRequirementTotal(int[] amountsPerLevel, int quality)
        {
            if (amountsPerLevel == null || amountsPerLevel.Length == 0 || quality <= 0) return 0;
            // Sums only the first quality entries. Negative entries count as zero.
            int total = 0, count = Math.Min(quality, amountsPerLevel.Length);
            for (int i = 0; i < count; i++) total += Math.Max(0, amountsPerLevel[i]);
            return total;
        }

        /// <summary>One crafted unit's reward; completed upgrade batches add
        /// their checked rewards. Floor preserves true zero below 100%.</summary>
        public static int CalculateReturn(int totalMaterial, float share, int outputAmount = 1)
        {
            if (totalMaterial <= 0 || share <= 0f || outputAmount <= 0) return 0;
            var effective = NormalizedShare(share);
            if (effective <= 0f) return 0;
            // E.g. total 10, output 4, share 50 gives floor(10 / 4 × 0.5) = 1.
            var amount = (int)Math.Floor(totalMaterial / (double)outputAmount * effective);
            return Math.Max(0, amount);
        }

        /// <summary>A crafted or upgraded product can be consumed only as complete, unmixed batches.</summary>
        public static int ItemsTaken(int stack, int output, bool downgrade)
        {
            if (downgrade || stack <= 0) return 0;
            // E.g. stack 7 with output 3 takes 6. An output of 1 or less always takes exactly one
            // item.
            return output <= 1 ? 1 : stack / output * output;
        }

        /// <summary>One reward stack's overflow-guarded amount across complete batches.</summary>
        public static int BatchReturn(int amount, int batches, float share)
        {
            if (amount <= 0 || batches <= 0) return 0;
            var effective = NormalizedShare(share);
            if (effective <= 0f) return 0;
            // Multiplies in long so large stacks cannot overflow int. The result is capped at
            // gross and at int.MaxValue.
            var gross = (long)amount * batches;
            var value = (long)Math.Floor(gross * effective);
            if (value > gross) value = gross;
            if (value > int.MaxValue) value = int.MaxValue;
            return (int)value;
        }

        /// <summary>A quality drop costs the quality being discarded: the same
        /// per-quality fraction applies to that quality's own amount.</summary>
        public static int[] OneReturns(int[] amounts, float share)
        {
            if (amounts == null) return new int[0];
            var returns = new int[amounts.Length];
            for (int i = 0; i < amounts.Length; i++) returns[i] = BatchReturn(amounts[i], 1, share);
            if (NormalizedShare(share) <= 0f) return returns;
            // A nonzero configured return must not vanish through one step's floor.
            // The largest recipe component receives the minimum indivisible refund.
            for (int i = 0; i < returns.Length; i++) if (returns[i] > 0) return returns;
            int largest = -1, largestAmount = 0;
            for (int i = 0; i < amounts.Length; i++) if (amounts[i] > largestAmount) { largestAmount = amounts[i]; largest = i; }
            if (largest >= 0) returns[largest] = 1;
            return returns;
        }

        public static RefundQuote Quote(int output, int stack, int quality, float share, params int[] amounts)
        {
            return Quote(false, output, stack, quality, share, amounts);
        }

        /// <summary>A quality's per-sacrifice return is charged for the complete
        /// batches consumed, so scattered stacks cannot bypass the intended fraction.</summary>
        public static RefundQuote Quote(bool idolStep, int output, int stack, int quality, float share, params int[] amounts)
        {
            if (amounts == null) amounts = new int[0];
            if (idolStep)
                return new RefundQuote { Taken = 0, Need = 0, Returns = new int[amounts.Length] };
            var downgrade = Downgrades(quality);
            var taken = ItemsTaken(stack, output, downgrade);
            // Need reports the batch size, e.g. 2 items with output 5 need 5.
            if (!downgrade && output > 1 && taken <= 0)
                return new RefundQuote { Taken = 0, Need = output, Returns = new int[amounts.Length] };
            // E.g. stack 12, output 5: 10 taken in 2 batches. With amounts {4} at share 50,
            // floor(8 × 0.5) = 4 is returned.
            int batches = downgrade || output <= 1 ? 1 : taken / output;
            var returns = new int[amounts.Length];
            if (downgrade || output <= 1) returns = OneReturns(amounts, share);
            else for (int i = 0; i < amounts.Length; i++) returns[i] = BatchReturn(amounts[i], batches, share);
            for (int i = 0; i < returns.Length; i++)
                if (returns[i] > 0)
                    return new RefundQuote { Taken = taken, Need = 0, Returns = returns };
            // The floor still preserves a true zero below 100%. The caller can
            // then refuse without consuming a nonempty gear stack.
            return new RefundQuote { Taken = 0, Need = 0, Returns = returns };
        }

        public static int SlotsNeeded(int amount, int maxStackSize, int existingStackSpace)
        {
            if (amount <= 0) return 0;
            var maxStack = maxStackSize > 0 ? maxStackSize : 1;
            var remaining = Math.Max(0, amount - Math.Max(0, existingStackSpace));
            // E.g. 120 with a max of 50 and 30 existing space leaves 90, which needs 2 slots.
            return remaining == 0 ? 0 : (int)Math.Ceiling(remaining / (double)maxStack);
        }

        public static int TotalSlotsNeeded(IEnumerable<MaterialReturn> returns)
        {
            if (returns == null) return 0;
            var total = 0;
            foreach (var material in returns) total += SlotsNeeded(material.Amount, material.MaxStackSize, material.ExistingStackSpace);
            return total;
        }

        public static bool HasInventorySpace(
            int freeSlots, IEnumerable<MaterialReturn> returns, bool recycledItemFreedSlot = true)
        {
            var availableSlots = Math.Max(0, freeSlots) + (recycledItemFreedSlot ? 1 : 0);
            var totalSlotsNeeded = TotalSlotsNeeded(returns);
            return availableSlots >= totalSlotsNeeded;
        }

        public static string FormatReturns(IEnumerable<MaterialReturn> returns)
        {
            if (returns == null) return "-";
            var parts = new List<string>();
            foreach (var material in returns)
                if (material.Amount > 0)
                    parts.Add(material.Name + " x" + material.Amount);
            return parts.Count > 0 ? string.Join(", ", parts.ToArray()) : "-";
        }

        public struct RefundQuote
        {
            public int Taken;
            public int Need;
            public int[] Returns;
        }
    }
}
