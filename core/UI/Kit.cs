/*
 * Builds the shared UI out of plain Unity objects. Each public factory makes a new RectTransform
 * node under a parent and wires child texts, images and layout groups. It then hands those
 * children to a Kit component's Setup and returns that component. The internal helpers at the end
 * (Node, Text, Image, Entry, Size, Ignore, Line, Stack, Stretch, Measure) are the only way nodes
 * are made and laid out here. Windows and dialogs share one lazily created overlay canvas. Item
 * sockets are read by reflection from another assembly, and the lookup is cached until the set of
 * loaded assemblies changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CyriBex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.UI
{
    // Factories for the shared UI: every result is a component on a new object under the parent.
    public static class Kit
    {
        public static KitButton Button(Transform parent, string label, Action onClick, bool primary = false)
        {
            // The button is a horizontal row that keeps 12 units of side padding and leaves
            // vertical padding at zero; the glyph and the label are its laid-out children.
            var go = Node("CyriBex.Button", parent);
            RoundedBox.Attach(go, false);
            Line(go, 0f, ButtonMath.GlyphGap, TextAnchor.MiddleCenter).padding = new RectOffset(12, 12, 0, 0);
            go.AddComponent<LayoutElement>();
            var glyph = Text(go.transform, "Glyph", "", TextRole.Body);
            // The glyph starts inactive, so an inactive glyph takes no room in the row and the
            // label sits centred alone.
            glyph.gameObject.SetActive(false);
            var text = Text(go.transform, "Label", label, TextRole.Body);
            text.alignment = TextAlignmentOptions.Center;
            // The progress bar hangs from the bottom-left corner: both anchors sit at x 0 and the
            // width is 0, so it starts as a 3-unit-tall strip of zero width.
            var bar = Image(go.transform, "Progress", Theme.Accent);
            var barRect = bar.rectTransform;
            barRect.anchorMin = Vector2.zero;
            barRect.anchorMax = new Vector2(0f, 0f);
            barRect.pivot = Vector2.zero;
            barRect.sizeDelta = new Vector2(0f, 3f);
            // Ignored by layout so the horizontal group places it neither beside the label nor
            // over it; it starts hidden.
            Ignore(bar.gameObject);
            bar.gameObject.SetActive(false);
            var button = go.AddComponent<KitButton>();
            button.Setup(text, glyph, bar, onClick, primary);
            return button;
        }

        public static KitChip Chip(Transform parent, string label, Action onClick)
        {
            var go = Node("CyriBex.Chip", parent);
            RoundedBox.Attach(go, false);
            Line(go, 0f, 0f, TextAnchor.MiddleCenter).padding = new RectOffset((int)ChipMath.Pad, (int)ChipMath.Pad, 0, 0);
            var text = Text(go.transform, "Label", label, TextRole.Caption);
            text.alignment = TextAlignmentOptions.Center;
            // The chip's width comes from the label's measured text width, so a chip is as wide as
            // its text plus what ChipMath adds. An empty label measures 0.
            float width = ChipMath.Width(Measure(text), 0f);
            // Minimum and preferred are both that width and both heights are 26, so a parent
            // layout can neither squeeze nor stretch the chip.
            Size(go, width, width, 26f, 26f);
            var chip = go.AddComponent<KitChip>();
            chip.Setup(text, onClick);
            return chip;
        }

        public static KitToggle Toggle(Transform parent, string label = null, bool value = false, Action<bool> onChanged = null)
        {
            var go = Node("CyriBex.Toggle", parent);
            Line(go, 0f, 8f, TextAnchor.MiddleLeft);
            TextMeshProUGUI text = null;
            // Without a label, the toggle is only the switch track.
            if (label != null)
            {
                text = Text(go.transform, "Label", label, TextRole.Body);
                // In Unity's LayoutElement, -1 means the value is not set and children decide.
                // flexibleWidth 1 lets the label take the spare row width and push the switch to
                // the right.
                Size(text.gameObject, -1f, -1f, -1f, -1f).flexibleWidth = 1f;
            }
            var track = Node("Switch", go.transform);
            // A radius of 10 on a 20-tall track gives fully round ends.
            RoundedBox.Attach(track, false).RadiusOverride = 10f;
            Size(track, 36f, 36f, 20f, 20f);
            var knob = Image(track.transform, "Knob", Theme.Text);
            // The knob is anchored at the track's left edge, vertically centred, and is 14 square
            // inside the 20-tall track. It is excluded from layout so only its anchored position
            // decides where it sits.
            knob.rectTransform.anchorMin = knob.rectTransform.anchorMax = new Vector2(0f, 0.5f);
            knob.rectTransform.sizeDelta = new Vector2(14f, 14f);
            Ignore(knob.gameObject);
            // Without a label the toggle is fixed at 44 wide. With a label it has a minimum width
            // of 0 and an unset preferred width, so the label and track decide. Both heights are
            // the theme's control height.
            Size(go, label == null ? 44f : 0f, label == null ? 44f : -1f, Theme.ControlHeight, Theme.ControlHeight);
            var toggle = go.AddComponent<KitToggle>();
            toggle.Setup(text, track.GetComponent<RoundedBox>(), knob, value, onChanged);
            return toggle;
        }

        public static KitPanel Panel(Transform parent, string title = null, float width = 0f)
        {
            var go = Node("CyriBex.Panel", parent);
            var rect = (RectTransform)go.transform;
            // The width argument is only used when positive; otherwise the rect starts 100 square
            // until the size fitter below resizes it to its preferred size.
            rect.sizeDelta = new Vector2(width > 0f ? width : 100f, 100f);
            RoundedBox.Attach(go, true);
            Stack(go, 0f);
            var fit = go.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var size = go.AddComponent<LayoutElement>();
            // A positive width is written as both minimum and preferred, so the fitter keeps the
            // panel at that width. With width 0 the width follows the content.
            if (width > 0f) size.minWidth = size.preferredWidth = width;

            var head = Node("Head", go.transform);
            // The head is a row with 16 side padding, 12 on top and 4 below, and its minimum
            // height is 0 so it can shrink.
            Line(head, 0f, 8f, TextAnchor.MiddleLeft).padding = new RectOffset(16, 16, 12, 4);
            Size(head, -1f, -1f, 0f, -1f);
            TextMeshProUGUI heading = null;
            if (title != null)
            {
                heading = Text(head.transform, "CyriBex.Text", title, TextRole.Heading);
                Size(heading.gameObject, -1f, -1f, 26f, 26f).flexibleWidth = 1f;
            }
            else head.SetActive(false);

            var content = Node("Content", go.transform);
            // The content stack is the only part with flexibleHeight, so any extra panel height
            // goes to it, not to the head or foot.
            Stack(content, 6f).padding = new RectOffset(16, 16, 12, 0);
            Size(content, -1f, -1f, -1f, -1f).flexibleHeight = 1f;

            var foot = Node("Foot", go.transform);
            // Foot buttons line up on the right, with 16 padding at the sides and bottom.
            Line(foot, 0f, 6f, TextAnchor.MiddleRight).padding = new RectOffset(16, 16, 8, 16);
            Size(foot, -1f, -1f, 0f, -1f);

            var panel = go.AddComponent<KitPanel>();
            panel.Setup((RectTransform)head.transform, (RectTransform)content.transform, (RectTransform)foot.transform, heading);
            return panel;
        }

        public static KitHostStrip HostStrip(KitPanel host)
        {
            // The head is reactivated even when the panel was made without a title, and Arrange
            // runs before the strip is added under it.
            host.Head.gameObject.SetActive(true);
            host.Arrange();
            var go = Node("CyriBex.HostStrip", host.Head);
            Line(go, 0f, 6f, TextAnchor.MiddleLeft);
            // The strip is 30 tall and flexible in width; inside it the tab strip also flexes, so
            // the End row for trailing controls keeps only its preferred width at the right.
            Size(go, -1f, -1f, 30f, 30f).flexibleWidth = 1f;
            var tabs = TabStrip(go.transform);
            Size(tabs.gameObject, -1f, -1f, 30f, 30f).flexibleWidth = 1f;
            var end = Node("End", go.transform);
            Line(end, 0f, 6f, TextAnchor.MiddleRight);
            var strip = go.AddComponent<KitHostStrip>();
            strip.Setup(host, tabs, end.transform);
            return strip;
        }

        public static KitList List(Transform parent, float height = 0f)
        {
            var go = Node("CyriBex.List", parent);
            var root = (RectTransform)go.transform;
            // By default the list fills its parent.
            Stretch(root);
            if (height > 0f)
            {
                // With a positive height only the bottom anchor moves to the top. For height 200
                // the list becomes full width, 200 tall and hung from the parent's top edge, and
                // the LayoutElement also reports 200.
                root.anchorMin = new Vector2(0f, 1f);
                root.pivot = new Vector2(0.5f, 1f);
                root.sizeDelta = new Vector2(0f, height);
            }
            var box = RoundedBox.Attach(go, false);
            box.Fill.color = Theme.Slot;
            var size = go.AddComponent<LayoutElement>();
            if (height > 0f) size.minHeight = size.preferredHeight = height;

            var viewport = Node("Viewport", go.transform);
            Stretch((RectTransform)viewport.transform);
            // The viewport fills the list and is marked ignoreLayout so any layout group never
            // positions it.
            Ignore(viewport);
            var content = Node("Content", viewport.transform);
            var contentRect = (RectTransform)content.transform;
            // Content is anchored to the viewport's top with a top pivot. As the fitter below
            // grows its height to the preferred size of its rows, it extends downward from the
            // top.
            contentRect.anchorMin = new Vector2(0f, 1f);
            contentRect.anchorMax = Vector2.one;
            contentRect.pivot = new Vector2(0.5f, 1f);
            contentRect.sizeDelta = Vector2.zero;
            // Rows stack 2 apart inside 4 units of padding on every side.
            Stack(content, 2f).padding = new RectOffset(4, 4, 4, 4);
            content.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var scroll = go.AddComponent<ScrollRect>();
            scroll.viewport = (RectTransform)viewport.transform;
            scroll.content = contentRect;
            // Only vertical scrolling is enabled, so the content's width stays tied to the
            // viewport.
            scroll.horizontal = false;
            scroll.vertical = true;

            var rail = Node("Scrollbar", go.transform);
            var railRect = (RectTransform)rail.transform;
            // The rail is a 4-unit-wide strip along the list's right edge, full height, and it is
            // kept out of layout. The thumb image inside it is passed with the ScrollRect to
            // KitScrollbar.
            railRect.anchorMin = new Vector2(1f, 0f);
            railRect.anchorMax = Vector2.one;
            railRect.pivot = new Vector2(1f, 0.5f);
            railRect.sizeDelta = new Vector2(4f, 0f);
            Ignore(rail);
            var thumb = Image(rail.transform, "Thumb", Theme.Border);
            var scrollbar = rail.AddComponent<KitScrollbar>();
            scrollbar.Setup(scroll, thumb.rectTransform);

            var list = go.AddComponent<KitList>();
            list.Setup(contentRect, box);
            return list;
        }

        public static KitSection Section(Transform parent, string text, string meta = null, bool rule = false)
        {
            var go = Node("CyriBex.Section", parent);
            // Texts sit at the bottom-left of the row, with 6 above and 2 below.
            Line(go, 0f, 8f, TextAnchor.LowerLeft).padding = new RectOffset(0, 0, 6, 2);
            Size(go, -1f, -1f, 22f, -1f);
            var label = Text(go.transform, "Label", text, TextRole.Section);
            Size(label.gameObject, -1f, -1f, -1f, -1f).flexibleWidth = 1f;
            // The meta text starts empty and is filled by SetMeta after Setup; a null meta is
            // passed through as given.
            var metaText = Text(go.transform, "Meta", "", TextRole.Muted);
            metaText.alignment = TextAlignmentOptions.MidlineRight;
            Image line = null;
            if (rule)
            {
                // The optional rule is a 1-unit line across the section's bottom edge, kept out of
                // the row layout so it does not take a slot beside the texts.
                line = Image(go.transform, "Rule", Theme.Border);
                line.rectTransform.anchorMin = Vector2.zero;
                line.rectTransform.anchorMax = new Vector2(1f, 0f);
                line.rectTransform.sizeDelta = new Vector2(0f, 1f);
                Ignore(line.gameObject);
            }
            var section = go.AddComponent<KitSection>();
            section.Setup(label, metaText);
            section.SetMeta(meta);
            return section;
        }

        public static TextMeshProUGUI Label(Transform parent, string name, string text = "") => Text(parent, name, text, TextRole.Body);

        public static LayoutElement WrapText(TMP_Text label)
        {
            // Turns on normal word wrapping and returns the label's LayoutElement, reusing an
            // existing one. The caller can then give the wrapped text a width.
            label.textWrappingMode = TextWrappingModes.Normal;
            var size = label.GetComponent<LayoutElement>();
            return size != null ? size : label.gameObject.AddComponent<LayoutElement>();
        }

        public static KitSlot Slot(Transform parent, SlotSize size)
        {
            // The side length is used for the rect and for all four LayoutElement values. The slot
            // stays square whether or not a layout group controls it.
            float side = SlotMath.Side(size);
            var go = Node("CyriBex.Slot", parent);
            ((RectTransform)go.transform).sizeDelta = new Vector2(side, side);
            var box = RoundedBox.Attach(go, false);
            box.Fill.color = Theme.Slot;
            Size(go, side, side, side, side);
            var icon = Image(go.transform, "Icon", Color.white);
            // The icon fills the slot minus a 3-unit inset on each side and keeps its aspect
            // ratio. It starts disabled until an item is shown.
            Stretch(icon.rectTransform, 3f);
            icon.preserveAspect = true;
            icon.enabled = false;
            Ignore(icon.gameObject);
            var quality = Text(go.transform, "Quality", "", TextRole.Caption);
            // Quality text fills the slot minus 2 units and sits at the top-right corner; it
            // starts hidden.
            Stretch(quality.rectTransform, 2f);
            quality.alignment = TextAlignmentOptions.TopRight;
            Ignore(quality.gameObject);
            quality.gameObject.SetActive(false);
            var worn = Image(go.transform, "Worn", Theme.Accent);
            // The worn marker is a 6-unit square pinned 3 units in from the top-left corner,
            // hidden at first.
            worn.rectTransform.anchorMin = worn.rectTransform.anchorMax = new Vector2(0f, 1f);
            worn.rectTransform.pivot = new Vector2(0f, 1f);
            worn.rectTransform.anchoredPosition = new Vector2(3f, -3f);
            worn.rectTransform.sizeDelta = new Vector2(6f, 6f);
            Ignore(worn.gameObject);
            worn.gameObject.SetActive(false);
            var sockets = Node("Sockets", go.transform);
            var socketRect = (RectTransform)sockets.transform;
            // The socket row runs along the bottom edge at full width and 6 tall, with its
            // children centred 2 apart.
            socketRect.anchorMin = Vector2.zero;
            socketRect.anchorMax = new Vector2(1f, 0f);
            socketRect.pivot = new Vector2(0.5f, 0f);
            socketRect.sizeDelta = new Vector2(0f, 6f);
            Line(sockets, 0f, 2f, TextAnchor.LowerCenter);
            // Every overlay child of the slot is marked ignoreLayout, so only their anchors place
            // them over the slot box.
            Ignore(sockets);
            var slot = go.AddComponent<KitSlot>();
            slot.Setup(box, icon, quality, worn, socketRect);
            return slot;
        }

        public static KitStat Stat(Transform parent, string label, string value)
        {
            var go = Node("CyriBex.Stat", parent);
            Line(go, 0f, 8f, TextAnchor.MiddleLeft);
            Size(go, -1f, -1f, 20f, -1f);
            var name = Text(go.transform, "Label", label, TextRole.Detail);
            // The label flexes to fill the row, which pushes the value and the hidden difference
            // text to the right edge.
            Size(name.gameObject, -1f, -1f, -1f, -1f).flexibleWidth = 1f;
            var shown = Text(go.transform, "CyriBex.Text", value, TextRole.Body);
            shown.alignment = TextAlignmentOptions.MidlineRight;
            Size(shown.gameObject, -1f, -1f, 20f, 20f);
            var difference = Text(go.transform, "CyriBex.Text", "", TextRole.Detail);
            difference.alignment = TextAlignmentOptions.MidlineRight;
            Size(difference.gameObject, -1f, -1f, 20f, 20f);
            difference.gameObject.SetActive(false);
            var stat = go.AddComponent<KitStat>();
            stat.Setup(name, shown, difference);
            return stat;
        }

        public static KitReqCell ReqCell(Transform parent)
        {
            var go = Node("CyriBex.ReqCell", parent);
            var box = RoundedBox.Attach(go, false);
            box.Fill.color = Theme.Slot;
            Line(go, 6f, 6f, TextAnchor.MiddleLeft).padding = new RectOffset(6, 6, 4, 4);
            // Minimum width 0 with flexibleWidth 1 lets several cells in one row share the width
            // evenly. The height is at least 40.
            Size(go, 0f, -1f, 40f, -1f).flexibleWidth = 1f;
            var icon = Image(go.transform, "Icon", Color.white);
            icon.preserveAspect = true;
            Size(icon.gameObject, 28f, 28f, 28f, 28f);
            var column = Node("Text", go.transform);
            Stack(column, 0f);
            // The text column takes the width left after the 28-unit icon and stacks name, count
            // and a hidden sources line.
            Size(column, -1f, -1f, -1f, -1f).flexibleWidth = 1f;
            var name = Text(column.transform, "Name", "", TextRole.Detail);
            var count = Text(column.transform, "Count", "", TextRole.CostLine);
            var sources = Text(column.transform, "Sources", "", TextRole.Caption);
            sources.gameObject.SetActive(false);
            var cell = go.AddComponent<KitReqCell>();
            cell.Setup(icon, name, count, sources);
            return cell;
        }

        public static KitStepper Stepper(Transform parent, int value, int min, int max, Action<int> onChanged, string maxLabel)
        {
            var go = Node("CyriBex.Stepper", parent);
            Line(go, 0f, StepperMath.Gap, TextAnchor.MiddleLeft);
            // The stepper component exists before the buttons so their click lambdas have it to
            // call.
            var stepper = go.AddComponent<KitStepper>();
            // The value box takes the small button height as both its minimum and preferred
            // height, so it lines up with the square step buttons.
            float side = ButtonMath.Height(ButtonSize.Small);
            var less = Button(go.transform, "−", () => stepper.Step(-1));
            less.Compact = less.Square = true;
            var box = Node("Value", go.transform);
            RoundedBox.Attach(box, false).Fill.color = Theme.Slot;
            Size(box, StepperMath.ValueWidth, StepperMath.ValueWidth, side, side);
            var shown = Text(box.transform, "CyriBex.Text", "", TextRole.Body);
            Stretch(shown.rectTransform);
            shown.alignment = TextAlignmentOptions.Center;
            var more = Button(go.transform, "+", () => stepper.Step(1));
            more.Compact = more.Square = true;
            // A null maxLabel gives a to-max button with empty text; the button is still made and
            // passed to Setup.
            var toMax = Button(go.transform, maxLabel ?? "", () => stepper.ToMax());
            toMax.Compact = toMax.Fit = true;
            stepper.Setup(less, more, toMax, shown, value, min, max, onChanged);
            return stepper;
        }

        public static KitTabStrip TabStrip(Transform parent)
        {
            var go = Node("CyriBex.Tabs", parent);
            var row = Line(go, 0f, 2f, TextAnchor.MiddleLeft);
            // Unlike Line's default, children are forced to expand, so the tabs split the strip's
            // width between them.
            row.childForceExpandWidth = true;
            Size(go, -1f, -1f, 30f, 30f);
            return go.AddComponent<KitTabStrip>();
        }

        public static KitSearch Search(Transform parent, string placeholder, Action<string> onQuery)
        {
            var go = Node("CyriBex.Search", parent);
            RoundedBox.Attach(go, false).Fill.color = Theme.Slot;
            Line(go, 0f, 6f, TextAnchor.MiddleLeft).padding = new RectOffset(10, 10, 0, 0);
            // The search box is at least 120 wide and flexes beyond that; the input field between
            // the glyph and the hits count takes the spare width.
            Size(go, 120f, -1f, Theme.ControlHeight, Theme.ControlHeight).flexibleWidth = 1f;
            Text(go.transform, "Glyph", Glyph("search"), TextRole.Muted);
            var input = Entry(go.transform, placeholder);
            Size(input.gameObject, -1f, -1f, -1f, -1f).flexibleWidth = 1f;
            var hits = Text(go.transform, "Hits", "", TextRole.Caption);
            hits.alignment = TextAlignmentOptions.MidlineRight;
            var search = go.AddComponent<KitSearch>();
            search.Setup(input, hits, onQuery);
            return search;
        }

        public static Component Segmented(Transform parent, string[] labels, int selected, Action<int> onPick)
        {
            var go = Node("CyriBex.Segmented", parent);
            RoundedBox.Attach(go, false).Fill.color = Theme.Slot;
            Line(go, 0f, 0f, TextAnchor.MiddleCenter).padding = new RectOffset((int)SegmentedMath.Inset, (int)SegmentedMath.Inset, (int)SegmentedMath.Inset, (int)SegmentedMath.Inset);
            // A null labels array yields no chips and a width computed from an empty array.
            var widths = new float[labels == null ? 0 : labels.Length];
            var segmented = go.AddComponent<KitSegmented>();
            var chips = new KitChip[widths.Length];
            for (int i = 0; i < chips.Length; i++)
            {
                // The loop variable is copied for each iteration. If the lambdas captured i
                // itself, they would all share one variable and, after the loop, see chips.Length.
                int index = i;
                chips[i] = Chip(go.transform, labels[i], () => segmented.Pick(index));
                // The true argument finds the label even if it is inactive. Each chip's measured
                // text width feeds SegmentedMath.Width for the whole control.
                widths[i] = Measure(chips[i].GetComponentInChildren<TextMeshProUGUI>(true));
            }
            float width = SegmentedMath.Width(widths);
            Size(go, width, width, Theme.ControlHeight, Theme.ControlHeight);
            segmented.Setup(chips, selected, onPick);
            return segmented;
        }

        public static KitWrap Wrap(Transform parent)
        {
            var go = Node("CyriBex.Wrap", parent);
            var rect = (RectTransform)go.transform;
            // Anchored to the parent's top at full width, with a starting height of 26. The
            // LayoutElement has every value unset, so the component decides its own size.
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 1f);
            rect.sizeDelta = new Vector2(0f, 26f);
            Size(go, -1f, -1f, -1f, -1f);
            return go.AddComponent<KitWrap>();
        }

        public static KitGrid Grid(Transform parent, int columns)
        {
            var go = Node("CyriBex.Grid", parent);
            Stack(go, 6f);
            Size(go, -1f, -1f, -1f, -1f);
            var grid = go.AddComponent<KitGrid>();
            // Column counts below 1 are raised to 1; for example 0 or -3 give a single column.
            grid.Columns = Math.Max(1, columns);
            return grid;
        }

        public static KitTextField TextField(Transform parent, string value, Action<string> onChanged)
        {
            var go = Node("CyriBex.TextField", parent);
            RoundedBox.Attach(go, false).Fill.color = Theme.Slot;
            Line(go, 0f, 0f, TextAnchor.MiddleLeft).padding = new RectOffset(10, 10, 0, 0);
            // Like Search but with an 80-unit minimum width and no glyph or hit count.
            Size(go, 80f, -1f, Theme.ControlHeight, Theme.ControlHeight).flexibleWidth = 1f;
            var input = Entry(go.transform, "");
            Size(input.gameObject, -1f, -1f, -1f, -1f).flexibleWidth = 1f;
            var field = go.AddComponent<KitTextField>();
            field.Setup(input, value, onChanged);
            return field;
        }

        public static KitToast Toast(Transform parent, string message, string glyph)
        {
            var go = Node("CyriBex.Toast", parent);
            var box = RoundedBox.Attach(go, true);
            box.Border.color = Theme.Accent;
            Line(go, 0f, 8f, TextAnchor.MiddleLeft).padding = new RectOffset(12, 12, 8, 8);
            var fit = go.AddComponent<ContentSizeFitter>();
            // The toast sizes itself to its text on both axes.
            fit.horizontalFit = fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            go.AddComponent<LayoutElement>();
            // The glyph is optional; a name the Glyph table does not know produces an empty accent
            // text.
            if (!string.IsNullOrEmpty(glyph)) Text(go.transform, "Glyph", Glyph(glyph), TextRole.Body).color = Theme.Accent;
            Text(go.transform, "CyriBex.Text", message, TextRole.Body);
            // A CanvasGroup is added before KitToast, so it is present on the object when KitToast
            // is added.
            go.AddComponent<CanvasGroup>();
            return go.AddComponent<KitToast>();
        }

        // A row of key caps with their labels; pairs are {key, label}.
        public static RectTransform KeyHints(Transform parent, string[][] pairs, bool vertical)
        {
            var go = Node("CyriBex.KeyHints", parent);
            // Vertical hints stack 4 apart; horizontal ones sit in a centred row 10 apart.
            if (vertical) Stack(go, 4f); else Line(go, 0f, 10f, TextAnchor.MiddleCenter);
            Size(go, -1f, -1f, 20f, -1f);
            if (pairs != null)
                foreach (var pair in pairs)
                {
                    // Null or empty pairs are skipped. A pair with only a key gets an empty label.
                    if (pair == null || pair.Length == 0) continue;
                    var hint = Node("Hint", go.transform);
                    Line(hint, 0f, 4f, TextAnchor.MiddleLeft);
                    var cap = Node("Key", hint.transform);
                    RoundedBox.Attach(cap, false).Border.color = Theme.TextDim;
                    Line(cap, 0f, 0f, TextAnchor.MiddleCenter).padding = new RectOffset(5, 5, 1, 1);
                    Text(cap.transform, "CyriBex.Text", pair[0], TextRole.Caption).color = Theme.Text;
                    Text(hint.transform, "Label", pair.Length > 1 ? pair[1] : "", TextRole.Caption);
                }
            return (RectTransform)go.transform;
        }

        public static KitDialog Dialog(string title, float width)
        {
            // The dialog root fills the shared overlay canvas.
            var go = Node("CyriBex.Dialog", ScreenRoot());
            Stretch((RectTransform)go.transform);
            // The shade is a half-transparent black Image that keeps Unity's default
            // raycastTarget. Pointer events over it stop there instead of reaching what lies
            // behind.
            var shade = go.AddComponent<Image>();
            shade.color = new Color(0f, 0f, 0f, 0.5f);
            var panel = Panel(go.transform, title, width);
            var rect = (RectTransform)panel.transform;
            // The panel is centred on screen with its width kept, and its height is set to 240
            // before IsolateCanvas runs.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(rect.sizeDelta.x, 240f);
            panel.IsolateCanvas();
            go.AddComponent<KitWindow>();
            var dialog = go.AddComponent<KitDialog>();
            dialog.Setup(panel);
            return dialog;
        }

        public static KitMeter Meter(Transform parent)
        {
            var go = Node("CyriBex.Meter", parent);
            var box = RoundedBox.Attach(go, false);
            box.Fill.color = Theme.Slot;
            Size(go, 40f, 80f, 18f, 18f);
            var bar = Image(go.transform, "Bar", Theme.Accent);
            bar.rectTransform.anchorMin = Vector2.zero;
            bar.rectTransform.anchorMax = new Vector2(0f, 1f);
            bar.rectTransform.sizeDelta = Vector2.zero;
            Ignore(bar.gameObject);
            var text = Text(go.transform, "CyriBex.Text", "", TextRole.Caption);
            Stretch(text.rectTransform);
            text.alignment = TextAlignmentOptions.Center;
            text.color = Theme.Text;
            Ignore(text.gameObject);
            var meter = go.AddComponent<KitMeter>();
            meter.Setup(bar.rectTransform, text);
            return meter;
        }

        // Binds the item's tooltip to the target; a null item clears it, quality 0 means the item's own.
        public static void ItemTooltip(Component target, ItemDrop.ItemData item, int quality = 0)
        {
            // A null target is ignored. Otherwise the item and quality are written onto the
            // target's single hover component.
            if (target == null) return;
            var hover = Hover(target);
            hover.Item = item;
            hover.Quality = quality;
        }

        public static void HoverName(Component target, string text)
        {
            if (target == null) return;
            // A null text is stored as empty.
            Hover(target).Text = text ?? "";
        }

        static KitHover Hover(Component target)
        {
            // Reuses an existing hover component, so repeated calls on one target update it rather
            // than stacking components.
            var hover = target.GetComponent<KitHover>();
            return hover != null ? hover : target.gameObject.AddComponent<KitHover>();
        }

        // ---- shared building blocks ----

        internal static GameObject Node(string name, Transform parent)
        {
            // The RectTransform is requested at creation, so every node is a UI node. SetParent
            // with false keeps the local values, and a null parent leaves the node at the scene
            // root.
            var go = new GameObject(name, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        internal static TextMeshProUGUI Text(Transform parent, string name, string text, TextRole role)
        {
            var go = Node(name, parent);
            var label = go.AddComponent<TextMeshProUGUI>();
            // Theme styling runs first. The text, raycast flag and left-middle alignment set after
            // it win, so callers change alignment after this returns.
            Theme.StyleText(label, role);
            label.text = text ?? "";
            // Texts never catch pointer events, so clicks pass through to the control beneath.
            label.raycastTarget = false;
            label.alignment = TextAlignmentOptions.MidlineLeft;
            return label;
        }

        internal static Image Image(Transform parent, string name, Color color)
        {
            var image = Node(name, parent).AddComponent<Image>();
            image.color = color;
            // Images made here also pass pointer events through; only images that need clicks get
            // raycastTarget turned back on by other code.
            image.raycastTarget = false;
            return image;
        }

        internal static TMP_InputField Entry(Transform parent, string placeholder)
        {
            // Field holds a Text Area that contains the placeholder and typed text, both stretched
            // to it. The three are then wired into the TMP_InputField as viewport, text component
            // and placeholder.
            var go = Node("Field", parent);
            var area = Node("Text Area", go.transform);
            Stretch((RectTransform)area.transform);
            var hint = Text(area.transform, "Placeholder", placeholder, TextRole.Muted);
            Stretch(hint.rectTransform);
            var typed = Text(area.transform, "Text", "", TextRole.Body);
            Stretch(typed.rectTransform);
            var input = go.AddComponent<TMP_InputField>();
            input.textViewport = (RectTransform)area.transform;
            input.textComponent = typed;
            input.placeholder = hint;
            return input;
        }

        /// <summary>
        /// Reuses or adds the LayoutElement and overwrites all four values. Pass -1 for "not set"
        /// so the children decide. For example Size(go, -1, -1, 20, -1) fixes only the minimum
        /// height at 20.
        /// </summary>
        internal static LayoutElement Size(GameObject go, float minWidth, float preferredWidth, float minHeight, float preferredHeight)
        {
            var size = go.GetComponent<LayoutElement>();
            if (size == null) size = go.AddComponent<LayoutElement>();
            size.minWidth = minWidth;
            size.preferredWidth = preferredWidth;
            size.minHeight = minHeight;
            size.preferredHeight = preferredHeight;
            return size;
        }

        internal static void Ignore(GameObject go)
        {
            var size = go.GetComponent<LayoutElement>();
            if (size == null) size = go.AddComponent<LayoutElement>();
            // With ignoreLayout set, parent layout groups skip the object and leave its anchors
            // and size as the factory set them.
            size.ignoreLayout = true;
        }

        internal static HorizontalLayoutGroup Line(GameObject go, float padding, float spacing, TextAnchor align)
        {
            var group = go.AddComponent<HorizontalLayoutGroup>();
            // The float padding is cut to an int and applied to all four sides. Most callers pass
            // 0 and replace padding afterwards.
            int pad = (int)padding;
            group.padding = new RectOffset(pad, pad, pad, pad);
            group.spacing = spacing;
            group.childAlignment = align;
            // Rows size their children from the children's layout values but never force them to
            // expand; flexibleWidth on a child decides who takes spare space.
            group.childControlWidth = group.childControlHeight = true;
            group.childForceExpandWidth = group.childForceExpandHeight = false;
            return group;
        }

        internal static VerticalLayoutGroup Stack(GameObject go, float spacing)
        {
            var group = go.AddComponent<VerticalLayoutGroup>();
            group.padding = new RectOffset(0, 0, 0, 0);
            group.spacing = spacing;
            group.childAlignment = TextAnchor.UpperLeft;
            group.childControlWidth = group.childControlHeight = true;
            // Stacks, unlike rows, force children to the full width while sizing heights from
            // preferred values.
            group.childForceExpandWidth = true;
            group.childForceExpandHeight = false;
            return group;
        }

        internal static void Stretch(RectTransform rect, float inset = 0f)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // The inset is applied inward on every side: inset 3 gives offsetMin (3,3) and
            // offsetMax (-3,-3), a rect 6 smaller in each direction.
            rect.offsetMin = new Vector2(inset, inset);
            rect.offsetMax = new Vector2(-inset, -inset);
        }

        /// <summary>
        /// A null or empty text measures 0 without asking TextMesh Pro. Otherwise the result is the
        /// unwrapped preferred width of the current text.
        /// </summary>
        internal static float Measure(TMP_Text text) => text == null || string.IsNullOrEmpty(text.text) ? 0f : text.GetPreferredValues(text.text).x;

        internal static string Glyph(string name)
        {
            // Unknown names return an empty string, so callers get a blank text rather than an
            // error.
            switch (name)
            {
                case "hammer": return "⚒";
                case "cog": return "⚙";
                case "check": return "✓";
                case "star": return "★";
                case "wrench": return "⚒";
                case "target": return "◎";
                case "search": return "⌕";
                case "close": return "✕";
                default: return "";
            }
        }

        /// <summary>
        /// Backing field for the shared overlay canvas, created on first use.
        /// </summary>
        static GameObject _screen;

        // The overlay canvas that holds Kit windows, dialogs, hovers and key hints.
        internal static Transform ScreenRoot()
        {
            // Unity's overloaded null check also treats a destroyed object as null, so a destroyed
            // screen is built again on the next call.
            if (_screen == null)
            {
                _screen = new GameObject("CyriBex.Screen", typeof(RectTransform));
                // Kept across scene loads, so windows live on the same canvas for the whole
                // session.
                UnityEngine.Object.DontDestroyOnLoad(_screen);
                var canvas = _screen.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // A screen-space overlay with sorting order 100 draws above overlay canvases that
                // have a lower order.
                canvas.sortingOrder = 100;
            }
            return _screen.transform;
        }

        // The socket rows of an item from the equipment add-on, found by name at run time.
        static MethodInfo _cardSockets;
        /// <summary>
        /// -1 never equals a real assembly count, so the first call always scans.
        /// </summary>
        static int _assemblyCount = -1;

        internal static (string Name, bool Filled, bool Removable)[] Sockets(ItemDrop.ItemData item)
        {
            // Every failure path returns the same empty array: a null item, a method that is not
            // found, an unexpected return type or an exception.
            var none = Array.Empty<(string, bool, bool)>();
            if (item == null) return none;
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            // The assembly count is a cheap change check. The scan runs again only when assemblies
            // have been loaded since the last one, and a found method stays cached until then.
            if (assemblies.Length != _assemblyCount)
            {
                _assemblyCount = assemblies.Length;
                _cardSockets = null;
                // The scan goes from the last loaded assembly backward and stops at the first
                // whose name starts with the prefix (ordinal comparison). GetType with false
                // returns null instead of throwing, so a missing type or method leaves the cache
                // null.
                for (int i = assemblies.Length - 1; i >= 0 && _cardSockets == null; i--)
                    if (assemblies[i].GetName().Name.StartsWith("cyribex.equipment", StringComparison.Ordinal))
                        _cardSockets = assemblies[i].GetType("CyriBex.Equipment.Sockets", false)?.GetMethod("CardSockets", BindingFlags.Public | BindingFlags.Static);
            }
            // The method is static, so the target is null. A result that is not this tuple array
            // becomes empty through the as cast, and any exception thrown from the call is caught
            // and also gives empty.
            try { return _cardSockets?.Invoke(null, new object[] { item }) as (string, bool, bool)[] ?? none; }
            catch (Exception) { return none; }
        }
    }

    // The look of texts on the HUD.
    public static class HudText
    {
        public static void Style(TextMeshProUGUI text, bool large, bool dim)
        {
            // A null text is ignored. Large texts take the heading role at size 22, others the
            // body role at 16; the explicit size overrides the role's styling.
            if (text == null) return;
            Theme.StyleText(text, large ? TextRole.Heading : TextRole.Body);
            text.fontSize = large ? 22f : 16f;
            // Dim switches to the theme's dim colour. Rich text is always on, so markup in HUD
            // strings is rendered.
            text.color = dim ? Theme.TextDim : Theme.Text;
            text.raycastTarget = false;
            text.richText = true;
        }
    }

    // Item icons; both calls take null.
    public static class ItemIcons
    {
        /// <summary>
        /// Goes through Get with the drop's item data, so it returns null for a null drop.
        /// </summary>
        public static Sprite Default(ItemDrop drop) => drop == null ? null : Get(drop.m_itemData);

        /// <summary>
        /// An item without shared data returns null before GetIcon is reached.
        /// </summary>
        public static Sprite Get(ItemDrop.ItemData item) => item?.m_shared == null ? null : item.GetIcon();
    }
}
