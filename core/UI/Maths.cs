using System;
using System.Collections.Generic;
using System.Globalization;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.UI
{
    public enum ButtonSize { Small, Normal, Medium }

    public enum SlotSize { Recipe, Normal, Big, Large, Medium, Bag }

    // Button sizes: height, font and the width a label needs.
    public static class ButtonMath
    {
        public const float GlyphSize = 16f, GlyphGap = 6f;

        public static float Height(ButtonSize size) => size == ButtonSize.Small ? 28f : size == ButtonSize.Medium ? 40f : 34f;

        public static float FontSize(ButtonSize size) => size == ButtonSize.Small ? 13f : size == ButtonSize.Medium ? 16f : 14f;

        public static float Padding(ButtonSize size) => size == ButtonSize.Small ? 10f : size == ButtonSize.Medium ? 16f : 12f;

        // A square button is as wide as it is high; otherwise padding, the label and an optional glyph.
        public static float Width(ButtonSize size, bool square, float labelWidth, bool glyph)
        {
            if (square) return Height(size);
            float width = 2f * Padding(size) + Math.Max(0f, labelWidth) + (glyph ? GlyphSize + (labelWidth > 0f ? GlyphGap : 0f) : 0f);
            return Math.Max(Height(size), width);
        }
    }

    // Fixed-height list rows: a lead icon, the text column and a trailing button.
    public static class RowMath
    {
        public const float Pad = 8f, Line = 2f;

        public static float FixedTextWidth(float rowWidth, float leadWidth, float buttonHeight, float gap)
            => Math.Max(0f, rowWidth - 2f * Pad - Math.Max(0f, leadWidth) - Math.Max(0f, buttonHeight) - 2f * gap);

        // The taller of the control and the text column; a dense row uses half the padding.
        public static float FixedHeight(bool dense, bool hasNeeds, float labelHeight, float subHeight, float controlHeight)
        {
            float pad = dense ? Pad / 2f : Pad;
            float text = Math.Max(0f, labelHeight) + (hasNeeds ? Line + Math.Max(0f, subHeight) : 0f);
            return Math.Max(controlHeight, text + pad);
        }

        public static string Count(int count) => count.ToString(CultureInfo.InvariantCulture);
    }

    public static class ChipMath
    {
        public const float Pad = 10f;

        public static float Width(float labelWidth, float extra) => Math.Max(0f, labelWidth) + 2f * Pad + Math.Max(0f, extra);
    }

    public static class SegmentedMath
    {
        public const float Pad = 12f, Inset = 2f, MinSegment = 36f;

        public static float Width(float[] labelWidths)
        {
            float width = 2f * Inset;
            if (labelWidths != null)
                foreach (float w in labelWidths) width += Math.Max(MinSegment, Math.Max(0f, w) + 2f * Pad);
            return width;
        }
    }

    // A stepper: minus, the value, plus and an optional Max button.
    public static class StepperMath
    {
        public const float Gap = 4f, ValueWidth = 40f;

        public static float Width(float buttonHeight, bool max, float maxWidth)
            => 2f * buttonHeight + ValueWidth + 2f * Gap + (max ? Gap + Math.Max(0f, maxWidth) : 0f);
    }

    // Wraps items into rows of the available width.
    public static class WrapMath
    {
        // Fills left[i] (x within its row) and width[i] (clamped to the row); returns the total height.
        public static float Place(IList<float> widths, float available, float rowHeight, float gapX, float gapY, float[] left, float[] width)
        {
            int count = widths == null ? 0 : widths.Count;
            if (count == 0) return 0f;
            float room = Math.Max(0f, available), x = 0f;
            int rows = 1;
            for (int i = 0; i < count; i++)
            {
                float w = Math.Max(0f, widths[i]);
                if (x > 0f && x + w > room) { x = 0f; rows++; }
                if (left != null && i < left.Length) left[i] = x;
                if (width != null && i < width.Length) width[i] = Math.Min(w, room);
                x += w + gapX;
            }
            return rows * rowHeight + (rows - 1) * gapY;
        }

        internal static int Rows(IList<float> widths, float available, float gapX)
        {
            int count = widths == null ? 0 : widths.Count, rows = count == 0 ? 0 : 1;
            float x = 0f;
            for (int i = 0; i < count; i++)
            {
                float w = Math.Max(0f, widths[i]);
                if (x > 0f && x + w > available) { x = 0f; rows++; }
                x += w + gapX;
            }
            return rows;
        }
    }

    public static class SlotMath
    {
        // The quality badge shows only for items that have more than one quality.
        public static int ShownQuality(int quality, int maxQuality) => maxQuality > 1 && quality > 0 ? quality : 0;

        public static float Side(SlotSize size)
        {
            switch (size)
            {
                case SlotSize.Recipe: return 32f;
                case SlotSize.Normal: return 40f;
                case SlotSize.Big: return 44f;
                case SlotSize.Large: return 46f;
                case SlotSize.Medium: return 48f;
                default: return 52f;
            }
        }
    }

    // The strip of missing-material chips under a recipe row.
    public static class NeedStripMath
    {
        public const int MaxChips = 6;
        public const float Icon = 16f, Gap = 4f, Pad = 4f, LineHeight = 18f, LineGap = 2f;

        public static bool CanShow(KitNeed[] chips)
        {
            if (chips == null || chips.Length == 0 || chips.Length > MaxChips) return false;
            foreach (var chip in chips) if (chip == null || chip.Icon == null) return false;
            return true;
        }

        public static string Count(int amount) => "×" + amount.ToString(CultureInfo.InvariantCulture);

        public static float ChipWidth(float textWidth) => Pad + Icon + LineGap + Math.Max(0f, textWidth) + Pad;

        public static int LineCount(float[] widths, float available) => WrapMath.Rows(widths, available, Gap);

        public static float Height(int lines) => lines <= 0 ? 0f : lines * LineHeight + (lines - 1) * LineGap;
    }

    public static class StatMath
    {
        public enum Tone { Neutral, Good, Bad }

        public static Tone Compare(float after, float before, bool lowerIsBetter)
        {
            if (Math.Abs(after - before) < 0.0001f) return Tone.Neutral;
            return after > before != lowerIsBetter ? Tone.Good : Tone.Bad;
        }

        internal static Color Colour(Tone tone) => tone == Tone.Good ? Theme.Good : tone == Tone.Bad ? Theme.Bad : Theme.Text;
    }

    // "5/3 have · 2 in chests": what is held (bag and chests) against the need.
    public static class ReqMath
    {
        public static string Text(int need, int bag, int chests, string verb)
        {
            string text = Lang.T("ui.req_have", "{0}/{1} {2}", Math.Max(0, bag) + Math.Max(0, chests), need, verb ?? "").TrimEnd();
            return chests > 0 ? text + Lang.T("ui.req_chests", " · {0} in chests", chests) : text;
        }

        internal static bool Met(int need, int bag, int chests) => Math.Max(0, bag) + Math.Max(0, chests) >= need;
    }

    // Where a side column (set by another window) leaves room for panels on the right of the screen.
    public static class SideColumn
    {
        public static float TopInset { get; set; }
        public static float? LeftEdge { get; set; }
        public static float Zoom { get; set; } = 1f;
        public static float RightMargin { get; set; }
    }
}
