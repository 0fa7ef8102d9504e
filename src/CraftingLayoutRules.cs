/*
 * Pure layout and text arithmetic for a crafting window, with no state beyond constants. Measure
 * splits the available height into header, scrolled viewport, detail area and footer. HostSpan and
 * HostTop then place the host window inside the screen and above the HUD band. The horizontal
 * chain runs from InnerWidth to SearchWidth, ListWidth and DetailWidth, and NeededHost adds up the
 * same pieces to find the smallest host that fits them. Label widths are estimates from character
 * count, font size and LabelAdvance, and the text helpers return localized strings through
 * Core.Lang.T, or an empty string when there is nothing to show.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Crafting
{
    public static class CraftingLayoutRules
    {
        public const float DetailScrollMin = 0f;
        public const int RequirementsPerRow = 2;
        public const int QueueChipsShown = 4;
        public const float CraftWidth = 170f;
        public const string HudKey = "crafting.window";
        public const float ScreenMargin = 8f;
        public const float HintEdge = 30f;
        public const float HintLift = 8f;
        public const float BodyGap = 12f;
        public const float ListGap = 2f;
        public const float PreferredHeight = 780f;
        public const float GroupLabelSize = 13f;
        public const float GroupMetaSize = 12f;
        /// <summary>
        /// Fraction of the font size taken as one character's width by LabelWidth: four characters
        /// at size 16 estimate to 4 × 16 × 0.75 = 48.
        /// </summary>
        public const float LabelAdvance = 0.75f;
        public const float MinSearch = 120f;
        public const float MinSearchBeside = 90f;
        public const float MinList = 96f;
        /// <summary>
        /// Shared spacing between stacked controls, between chips, and between the search,
        /// favourites and view columns.
        /// </summary>
        public const float RowGap = 6f;
        public const float BodyPad = 16f;

        // The detail title tracks the larger of the panel title and the list
        // name sizes, and never drops below 20.
        public static float DetailTitleSize(float panelTitle, float listName)
        {
            return Math.Max(20f, Math.Max(panelTitle, listName));
        }

        // A control column's height is the control height doubled when it holds a
        // quantity, plus the gap between them, else the control height itself.
        public static float ActionHeight(float controlHeight, bool quantity)
        {
            // With a control height of 30, a quantity column gives 30 × 2 + 6 = 66, and no
            // quantity gives 30.
            return controlHeight * (quantity ? 2f : 1f) + (quantity ? RowGap : 0f);
        }

        // The same, with a hint line under it when one is shown.
        public static float ActionHeight(float controlHeight, bool quantity, float hintLine)
        {
            // A hint line of zero or less adds nothing, and a 14-pixel hint adds 14 + 6 = 20.
            return ActionHeight(controlHeight, quantity)
                + (hintLine > 0f ? hintLine + RowGap : 0f);
        }

        /// <summary>
        /// Height reserved under the window for the HUD, built from Core.VitalsMath with
        /// zero-valued rows. It takes the larger of the strip height and bars plus band, then adds
        /// a fixed 64; HostTop uses it as the lowest allowed position.
        /// </summary>
        public static float HudBand()
        {
            float bars = Core.VitalsMath.BarsHeight(Core.VitalsMath.Rows(0f, 0f));
            float band = Core.VitalsMath.WeaponBottom(bars, Core.VitalsMath.StripHeight) + 28f;
            float inventory = Math.Max(Core.VitalsMath.StripHeight, bars + band);
            return 64f + inventory;
        }

        public readonly struct WindowMeasurement
        {
            public readonly float Height;
            public readonly float Viewport;
            public readonly float DetailViewport;
            public readonly float Content;
            public readonly float FooterTop;
            /// <summary>
            /// The 0.01 tolerance stops float rounding from reporting a scroll when content and
            /// viewport are equal.
            /// </summary>
            public bool Scrolls { get { return Content > Viewport + 0.01f; } }

            internal WindowMeasurement(float height, float viewport, float detailViewport, float content, float footerTop)
            {
                Height = height;
                Viewport = viewport;
                DetailViewport = detailViewport;
                Content = content;
                FooterTop = footerTop;
            }
        }

        /// <summary>
        /// Worked example with available 900, header 40, padding 10 and footer 60: height is
        /// min(780, 900) = 780, viewport is 780 − 40 − 20 = 720, detail is 660 and FooterTop is 40
        /// + 10 + 660 = 710. Ten rows at pitch 80 give content 800, so Scrolls is true. Each clamp
        /// keeps every size non-negative, and negative rows or pitch give content 0.
        /// </summary>
        public static WindowMeasurement Measure(int rows, float pitch, float header, float footer,
            float padding, float available)
        {
            float height = Math.Min(PreferredHeight, Math.Max(0f, available));
            float viewport = Math.Max(0f, height - header - 2f * padding);
            float detail = Math.Max(0f, viewport - footer);
            return new WindowMeasurement(height, viewport, detail,
                Math.Max(0, rows) * Math.Max(0f, pitch), header + padding + detail);
        }

        // The host width in the native window's zoomed coordinates, never below
        // what the content needs nor above the widest allowed, and its right edge.
        public static (float, float) HostSpan(float left, float right, float nativeWidth, float zoom,
            float needed, float widest)
        {
            // With left 100, right 700 and zoom 1.5, the span is 400. A native width of 500 leaves
            // it at 400, needed 450 raises it to 450, and widest 800 keeps it there, so the right
            // edge is 100 + 450 × 1.5 = 775. Widest is applied last, so it wins over needed.
            float width = Math.Min(nativeWidth, (right - left) / zoom);
            width = Math.Min(Math.Max(needed, width), widest);
            return (width, left + width * zoom);
        }

        // Keeps the host between the screen edge and the HUD band.
        public static float HostTop(float top, float height, float screenTop, float screenBottom)
        {
            // Larger values are higher here, so the top margin is the highest allowed top and the
            // HUD band plus the host height sets the lowest. When the two cross, the host is
            // pinned to the top margin.
            float highest = screenTop - ScreenMargin;
            float lowest = screenBottom + HudBand() + ScreenMargin + height;
            if (lowest >= highest) return highest;
            return Math.Max(lowest, Math.Min(top, highest));
        }

        public static float RecipeListWidth(float width)
        {
            // Forty percent of the width, clamped to the range 96–230: width 400 gives 160, width
            // 200 gives 96, and width 800 gives 230.
            return Math.Min(230f, Math.Max(MinList, width * 0.4f));
        }

        // Below 360px of actions a single column is the only arrangement that
        // fits.
        public static int RequirementColumns(float width)
        {
            return width >= 360f ? 2 : 1;
        }

        // Without a measured width the column count the table was built with
        // stands.
        public static int RequirementColumns(float width, int built)
        {
            // An unmeasured width with no built count falls through to one column.
            return width <= 0 && built > 0 ? built : RequirementColumns(width);
        }

        // Whether a measured width calls for a different column count than the
        // table was built with.
        public static bool RequirementColumnsChanged(float width, int built)
        {
            return width > 0 && RequirementColumns(width) != built;
        }

        public static string NeedsLine(IEnumerable<KeyValuePair<string, int>> missing)
        {
            // Empty names and counts of zero or less are dropped, so Iron 3 and Wood 0 give "Iron
            // ×3".
            if (missing == null) return "";
            return string.Join(", ", missing
                .Where(m => !string.IsNullOrEmpty(m.Key) && m.Value > 0)
                .Select(m => m.Key + " ×" + m.Value));
        }

        public static string StationTitle(string name)
        {
            return !string.IsNullOrEmpty(name) ? name : Core.Lang.T("crafting.crafting", "Crafting");
        }

        public static string StationLevel(bool station, int level)
        {
            // Empty unless the window belongs to a station with a positive level.
            return station && level > 0
                ? Core.Lang.T("crafting.station_level", "Station level {0}", level) : "";
        }

        public static string StationNeed(string required, int requiredLevel, string current, int currentLevel,
            bool upgrader, bool free)
        {
            // Empty when the recipe is free, is an upgrader, names no station, or the current
            // station has the same name (compared exactly) at a high enough level. Otherwise it
            // reads like "Forge level 2".
            return free || upgrader || string.IsNullOrEmpty(required)
                || (required == current && currentLevel >= requiredLevel)
                ? "" : Core.Lang.T("crafting.station_need", "{0} level {1}", required, requiredLevel);
        }

        // One row holds RequirementsPerRow requirements.
        public static int RequirementRows(int count)
        {
            // Rounds up: five requirements need (5 + 1) / 2 = 3 rows.
            return count <= 0 ? 0 : (count +
                RequirementsPerRow - 1) / RequirementsPerRow;
        }

        public static int QueueShown(int count)
        {
            return count < 0 ? 0 : Math.Min(count, QueueChipsShown);
        }

        public static string QueueOverflow(int count)
        {
            // Seven queued items show four chips and "+3", while four or fewer show no overflow
            // text.
            return count <= QueueChipsShown ? "" : "+" + (count - QueueChipsShown);
        }

        public static float LabelWidth(string text, float font)
        {
            // "Favorites" at size 14 estimates to 9 × 14 × 0.75 = 94.5.
            return string.IsNullOrEmpty(text) || font <= 0f ? 0f : text.Length * font * LabelAdvance;
        }

        public static float FavouritesWidth()
        {
            return UI.ButtonMath.Width(UI.ButtonSize.Normal, false,
                LabelWidth(Core.Lang.T("crafting.favorites", "Favorites"),
                    UI.ButtonMath.FontSize(UI.ButtonSize.Normal)), true);
        }

        public static float ViewWidth()
        {
            // Both labels are estimated at size BodyPad rather than a button font size.
            float pad = BodyPad;
            return UI.SegmentedMath.Width(new[]
            {
                LabelWidth(Core.Lang.T("crafting.list", "List"), pad),
                LabelWidth(Core.Lang.T("crafting.grid", "Grid"), pad)
            });
        }

        public static float ChipWidth(string label)
        {
            return UI.ChipMath.Width(LabelWidth(label, BodyPad), 0f);
        }

        // Whether every chip fits on ONE row within the available width.
        public static bool ReadyOnCategoryRow(float available, IEnumerable<float> widths)
        {
            float used = 0f;
            // A gap is added only between chips, so widths 50 and 60 use 50 + 6 + 60 = 116.
            foreach (float w in widths) used += (used > 0f ? RowGap : 0f) + w;
            return used <= available;
        }

        public static string FilterText(string label)
        {
            // Maps the fixed keys from FilterLabels to localized text, and unknown labels pass
            // through unchanged. The two lists have to stay in step.
            switch (label)
            {
                case "All": return Core.Lang.T("crafting.filter_all", "All");
                case "Weapons": return Core.Lang.T("crafting.filter_weapons", "Weapons");
                case "Armor": return Core.Lang.T("crafting.filter_armor", "Armor");
                case "Tools": return Core.Lang.T("crafting.filter_tools", "Tools");
                case "Other": return Core.Lang.T("crafting.filter_other", "Other");
                case "Can craft": return Core.Lang.T("crafting.filter_can_craft", "Can craft");
                default: return label;
            }
        }

        public static string[] FilterLabels()
        {
            return new[] { "All", "Weapons", "Armor", "Tools", "Other", "Can craft" };
        }

        public static float FilterRow(int lines)
        {
            // Chip lines are 26 high with RowGap between them plus 2, so two lines give 52 + 6 + 2
            // = 60.
            return lines <= 0 ? 0f
                : lines * 26f + Math.Max(0, lines - 1) * RowGap + 2f;
        }

        public static float[] FilterWidths()
        {
            string[] labels = FilterLabels();
            var widths = new float[labels.Length];
            for (int i = 0; i < labels.Length; i++) widths[i] = ChipWidth(FilterText(labels[i]));
            return widths;
        }

        public static float QuantityWidth()
        {
            // Sums a small stepper sized around the "Max" button, a gap, and a "Min" button.
            // Neither label is localized here.
            float max = UI.ButtonMath.Width(UI.ButtonSize.Small, false,
                LabelWidth("Max", UI.ButtonMath.FontSize(UI.ButtonSize.Small)), false);
            float min = UI.ButtonMath.Width(UI.ButtonSize.Small, false,
                LabelWidth("Min", UI.ButtonMath.FontSize(UI.ButtonSize.Small)), false);
            float stepper = UI.StepperMath.Width(UI.ButtonMath.Height(UI.ButtonSize.Small), true, max);
            return stepper + RowGap + min;
        }

        public static float InnerWidth(float host)
        {
            // Removes 16 from each side, so a host of 300 gives 268.
            return Math.Max(0f, host - 2f * 16f);
        }

        public static float SearchWidth(float inner)
        {
            // Not clamped, so it can go negative. A host at least as wide as NeededHost's search
            // term leaves at least MinSearch here, because both subtract the same padding, gaps
            // and buttons.
            return inner - RowGap - FavouritesWidth() - RowGap - ViewWidth();
        }

        public static float ListWidth(float inner, float quantity)
        {
            float wanted = RecipeListWidth(inner);
            // Keeps the quantity column and a gap beside the list. With inner 250 and quantity
            // 200, wanted is 100 and what remains is 44, so the list gets max(96, min(100, 44)) =
            // 96.
            float detailMin = inner - RowGap - Math.Max(0f, quantity);
            if (detailMin >= wanted) return wanted;
            return Math.Max(MinList, Math.Min(wanted, Math.Max(0f, detailMin)));
        }

        public static float DetailWidth(float inner)
        {
            // The detail column takes whatever is left after the list and one gap.
            return Math.Max(0f, inner - RowGap - ListWidth(inner, QuantityWidth()));
        }

        // What the HOST has to be for every column in the window to fit beside
        // the recipe at all.
        public static float NeededHost()
        {
            float search = 2f * 16f + MinSearch + RowGap + FavouritesWidth() + RowGap + ViewWidth();
            float chips = 32f;
            // The widest single filter chip plus both paddings, never below 32.
            foreach (float w in FilterWidths()) chips = Math.Max(chips, 2f * 16f + w);
            float list = 134f + QuantityWidth();
            return Math.Max(search, Math.Max(chips, list));
        }

        public static float CanvasScale(float screenW, float screenH)
        {
            // Scale against a 1920×1080 reference, taking the tighter axis: 1280×720 gives about
            // 0.667, and 2560×1080 gives 1. Sizes of zero or less fall back to 1.
            if (screenW <= 0 || screenH <= 0) return 1f;
            float scale = Math.Min(screenW / 1920f, screenH / 1080f);
            return scale > 0 ? scale : 1f;
        }

        // Whether every chip got a slot within the inner width.
        public static bool ChipsFit(IList<float> widths, float inner)
        {
            if (widths == null || widths.Count == 0) return true;
            var left = new float[widths.Count];
            var width = new float[widths.Count];
            // Fills left and width for each chip using the same 26-pixel row height as FilterRow
            // and RowGap in both directions.
            UI.WrapMath.Place(widths, inner, 26f, RowGap, RowGap, left, width);
            for (int i = 0; i < widths.Count; i++)
                if (left[i] + Math.Max(0f, widths[i]) > inner + 0.01f) return false;
            return true;
        }
    }
}
