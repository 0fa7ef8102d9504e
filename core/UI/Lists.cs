/*
 * Builds and drives scrolling lists made of rows and group headers, with a thin rail that tracks
 * the scroll position. KitList owns the Content that rows and groups are added to, and Touch keeps
 * the scroll offset in range before it asks every KitScrollbar to recompute its thumb. KitRow.Make
 * builds a row's child objects once. Later state changes only toggle those children and call
 * Paint, which recolours everything from the current flags. The sub line and the needs chip strip
 * share one place in a row, and whichever was set last hides the other.
 */
using System;
using System.Collections.Generic;
using CyriBex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyriBex.UI
{
    // A scrolling list: rows and group headers in Content, inside a framed viewport.
    public sealed class KitList : MonoBehaviour
    {
        /// <summary>
        /// Rows and groups are parented here, and Bare expects a VerticalLayoutGroup on it.
        /// </summary>
        public RectTransform Content;
        RoundedBox _box;
        bool _bare;

        // Re-checks the scroll range every frame, for lists whose rows are placed by hand.
        public bool EveryPass { get; set; }

        /// <summary>
        /// Must run before Bare is set, because the Bare setter dereferences both _box and Content.
        /// </summary>
        internal void Setup(RectTransform content, RoundedBox box) { Content = content; _box = box; }

        // No frame: the list sits directly on its parent's surface.
        public bool Bare
        {
            get => _bare;
            set
            {
                _bare = value;
                _box.enabled = !value;
                // A framed list insets its rows by 4 on every side, and a bare one uses no
                // padding.
                Content.GetComponent<VerticalLayoutGroup>().padding = value ? new RectOffset() : new RectOffset(4, 4, 4, 4);
            }
        }

        public KitRow AddRow(string label) => KitRow.Make(Content, label);

        // A group header inside its own container, which callers may re-order among the rows.
        public KitSection AddGroup(string title)
        {
            // Each group gets its own container in Content, so the returned section's parent is
            // that container and callers can move it among the rows as one unit.
            var group = Kit.Node("CyriBex.Group", Content);
            Kit.Stack(group, 0f);
            Kit.Size(group, -1f, -1f, -1f, -1f);
            return Kit.Section(group.transform, title);
        }

        // Rows or the scroll offset changed by hand: keep the offset in range and redraw the rail.
        public void Touch()
        {
            var scroll = GetComponent<ScrollRect>();
            if (scroll == null || scroll.viewport == null) return;
            // The offset may run from 0 to content height minus viewport height. For example,
            // content 500 and viewport 300 give a range of 0 to 200. Content shorter than the
            // viewport gives 0, which forces the offset back to 0.
            float range = Mathf.Max(0f, Content.rect.height - scroll.viewport.rect.height);
            var at = Content.anchoredPosition;
            if (at.y < 0f || at.y > range) Content.anchoredPosition = new Vector2(at.x, Mathf.Clamp(at.y, 0f, range));
            // Passing true also refreshes rails on inactive objects, so a rail shown later starts
            // out current.
            foreach (var rail in GetComponentsInChildren<KitScrollbar>(true)) rail.Refresh();
            // The rebuild is deferred to the next layout pass, so the heights read above come from
            // the previous layout.
            LayoutRebuilder.MarkLayoutForRebuild(Content);
        }

        void LateUpdate()
        {
            // Unlike Touch, this refreshes only active rails, and it runs after every Update so
            // that it sees offsets changed during this frame.
            if (EveryPass) foreach (var rail in GetComponentsInChildren<KitScrollbar>()) rail.Refresh();
        }
    }

    // The thin rail beside a list that shows where the view is.
    public sealed class KitScrollbar : MonoBehaviour
    {
        ScrollRect _scroll;
        RectTransform _thumb;

        internal void Setup(ScrollRect scroll, RectTransform thumb) { _scroll = scroll; _thumb = thumb; Refresh(); }

        /// <summary>
        /// The thumb's vertical anchors are set to the visible share of the content. For example,
        /// content 1000 and view 250 give a share of 0.25. With the offset at 500, top is 0.5, so
        /// the thumb spans 0.25 to 0.5 of the rail, counted from the bottom.
        /// </summary>
        internal void Refresh()
        {
            if (_scroll == null || _scroll.content == null || _scroll.viewport == null) return;
            float content = _scroll.content.rect.height, view = _scroll.viewport.rect.height;
            // The 0.5 tolerance keeps the thumb hidden for sub-unit overflow, and this check also
            // ensures content is positive before it is divided by.
            bool show = content > view + 0.5f && view > 0f;
            if (_thumb.gameObject.activeSelf != show) _thumb.gameObject.SetActive(show);
            if (!show) return;
            float share = view / content;
            float top = Mathf.Clamp01(_scroll.content.anchoredPosition.y / content);
            _thumb.anchorMin = new Vector2(0f, Mathf.Clamp01(1f - top - share));
            _thumb.anchorMax = new Vector2(1f, 1f - top);
            // Zero offsets make the thumb fill exactly the anchored band.
            _thumb.offsetMin = _thumb.offsetMax = Vector2.zero;
        }
    }

    // A list row: lead icon, label with a sub line or need chips, and a trailing slot.
    public sealed class KitRow : KitClickable
    {
        RoundedBox _box;
        TextMeshProUGUI _label, _sub;
        RectTransform _text, _needs;
        Image _hairline;
        bool _selected, _faint, _subWarn, _needsMissing;
        public Transform Lead, Slot;
        public Action<bool> OnFocus;
        public Action<AxisEventData> OnNavigate;

        /// <summary>
        /// Builds the row as Lead, then Text (which holds Label, Sub and Needs), then Slot,
        /// followed by a hairline. Sub, Needs and the hairline start hidden until the setters show
        /// them.
        /// </summary>
        internal static KitRow Make(Transform parent, string label)
        {
            var go = Kit.Node("CyriBex.Row", parent);
            var box = RoundedBox.Attach(go, false);
            Kit.Line(go, 0f, 8f, TextAnchor.MiddleLeft).padding = new RectOffset(8, 8, 4, 4);
            Kit.Size(go, -1f, -1f, 36f, -1f);
            var lead = Kit.Node("Lead", go.transform);
            Kit.Line(lead, 0f, 0f, TextAnchor.MiddleCenter);
            var text = Kit.Node("Text", go.transform);
            Kit.Stack(text, RowMath.Line);
            Kit.Size(text, 0f, -1f, -1f, -1f).flexibleWidth = 1f;
            var name = Kit.Text(text.transform, "Label", label, TextRole.Body);
            var sub = Kit.Text(text.transform, "Sub", "", TextRole.Detail);
            sub.gameObject.SetActive(false);
            var needs = Kit.Node("Needs", text.transform);
            Kit.Line(needs, 0f, NeedStripMath.Gap, TextAnchor.MiddleLeft);
            needs.SetActive(false);
            var slot = Kit.Node("Slot", go.transform);
            Kit.Line(slot, 0f, 4f, TextAnchor.MiddleRight);
            var hairline = Kit.Image(go.transform, "Hairline", Theme.Border);
            // These anchors stretch the hairline along the bottom edge, and the sizeDelta makes it
            // 1 unit tall.
            hairline.rectTransform.anchorMin = Vector2.zero;
            hairline.rectTransform.anchorMax = new Vector2(1f, 0f);
            hairline.rectTransform.sizeDelta = new Vector2(0f, 1f);
            Kit.Ignore(hairline.gameObject);
            hairline.gameObject.SetActive(false);
            var row = go.AddComponent<KitRow>();
            row._box = box; row._label = name; row._sub = sub; row._text = (RectTransform)text.transform;
            row._needs = (RectTransform)needs.transform; row._hairline = hairline;
            row.Lead = lead.transform; row.Slot = slot.transform;
            // Applies the initial colours, since Paint returned early on AddComponent while _box
            // was still unset.
            row.Paint();
            return row;
        }

        public string Label { get => _label.text; set => _label.text = value ?? ""; }
        public bool Selected { get => _selected; set { _selected = value; Paint(); } }
        public bool Faint { get => _faint; set { _faint = value; Paint(); } }
        public bool Hairline { get => _hairline.gameObject.activeSelf; set => _hairline.gameObject.SetActive(value); }
        /// <summary>
        /// Maps onto the click action inherited from KitClickable.
        /// </summary>
        public Action OnClick { get => Action; set => Action = value; }

        public void SetSub(string text, bool warn)
        {
            _sub.text = text ?? "";
            _subWarn = warn;
            // The sub line is shown only when its text is non-empty, and the needs strip is always
            // hidden here.
            _sub.gameObject.SetActive(_sub.text.Length > 0);
            _needs.gameObject.SetActive(false);
            Paint();
        }

        // Missing materials as icon chips when they can all be drawn, otherwise as the needs text.
        public void SetNeeds(KitNeed[] chips, string needsText, bool missing)
        {
            // When the chips cannot all be drawn, the text form is used instead, and missing
            // selects the warning colour.
            if (!NeedStripMath.CanShow(chips))
            {
                SetSub(needsText, missing);
                return;
            }
            _sub.gameObject.SetActive(false);
            _needsMissing = missing;
            // Chips are reused by index. For example, with 2 existing chips and 3 needs, one chip
            // is created. A later call with 1 need hides chips 1 and 2 but keeps them for reuse.
            for (int i = 0; i < Math.Max(chips.Length, _needs.childCount); i++)
            {
                if (i >= _needs.childCount) NeedChip(_needs);
                var chip = _needs.GetChild(i);
                chip.gameObject.SetActive(i < chips.Length);
                if (i >= chips.Length) continue;
                var icon = chip.GetComponentInChildren<Image>(true);
                icon.sprite = chips[i].Icon;
                chip.GetComponentInChildren<TextMeshProUGUI>(true).text = NeedStripMath.Count(chips[i].Amount);
            }
            _needs.gameObject.SetActive(true);
            // Recolours the counts, including those on chips created just now.
            Paint();
        }

        static void NeedChip(Transform parent)
        {
            var chip = Kit.Node("Need", parent);
            // RectOffset takes ints, so any fraction in Pad is dropped.
            Kit.Line(chip, 0f, NeedStripMath.LineGap, TextAnchor.MiddleLeft).padding = new RectOffset((int)NeedStripMath.Pad, (int)NeedStripMath.Pad, 0, 0);
            var icon = Kit.Image(chip.transform, "Icon", Color.white);
            icon.preserveAspect = true;
            Kit.Size(icon.gameObject, NeedStripMath.Icon, NeedStripMath.Icon, NeedStripMath.Icon, NeedStripMath.Icon);
            Kit.Text(chip.transform, "Count", "", TextRole.Detail);
        }

        // Stops the row's layout group: the lead, text and slot are anchored in a row of fixed height.
        public void UseFixedLayout(float leadWidth, float height)
        {
            // The layout group is disabled so that it no longer overrides the anchors set below.
            var group = GetComponent<HorizontalLayoutGroup>();
            if (group != null) group.enabled = false;
            // The lead is pinned to the left edge at 8 units in, leadWidth wide. The slot is
            // pinned to the right edge at 8 units in, with a width equal to height so that it is
            // square.
            Pin((RectTransform)Lead, 0f, 0f, 8f, leadWidth);
            Pin((RectTransform)Slot, 1f, 1f, -8f, height);
            var text = _text;
            text.anchorMin = Vector2.zero;
            text.anchorMax = Vector2.one;
            // The text fills the space in between with 8-unit gaps and 4 units above and below.
            // For example, leadWidth 24 and height 36 give a left inset of 40 and a right inset of
            // 52.
            text.offsetMin = new Vector2(8f + leadWidth + 8f, 4f);
            text.offsetMax = new Vector2(-(8f + height + 8f), -4f);
        }

        /// <summary>
        /// Anchors span the parent's full height at one horizontal position, and sizeDelta.y of 0
        /// makes the rect exactly as tall as the parent.
        /// </summary>
        static void Pin(RectTransform rect, float anchor, float pivot, float x, float width)
        {
            rect.anchorMin = new Vector2(anchor, 0f);
            rect.anchorMax = new Vector2(anchor, 1f);
            rect.pivot = new Vector2(pivot, 0.5f);
            rect.anchoredPosition = new Vector2(x, 0f);
            rect.sizeDelta = new Vector2(width, 0f);
        }

        protected override void Focused(bool on) => OnFocus?.Invoke(on);

        public override void OnMove(AxisEventData eventData)
        {
            // OnNavigate gets the move first, and marking the event used stops the default
            // selectable navigation.
            OnNavigate?.Invoke(eventData);
            if (!eventData.used) base.OnMove(eventData);
        }

        void Paint()
        {
            // Returns early on a row that Make has not wired yet.
            if (_box == null) return;
            _box.Fill.color = _selected ? Theme.Slot : Color.clear;
            _box.Border.color = _selected ? Theme.Accent : Color.clear;
            // Faint halves every text alpha through Fade. For example, an alpha of 1 becomes 0.5,
            // while an alpha of 0.8 becomes 0.4.
            float alpha = _faint ? 0.5f : 1f;
            _label.color = Fade(Theme.Text, alpha);
            _sub.color = Fade(_subWarn ? Theme.Bad : Theme.TextDim, alpha);
            // The true argument also recolours counts on hidden chips, so reused chips appear with
            // the current colour.
            foreach (var count in _needs.GetComponentsInChildren<TextMeshProUGUI>(true)) count.color = Fade(_needsMissing ? Theme.Bad : Theme.TextDim, alpha);
        }

        static Color Fade(Color color, float alpha) => new Color(color.r, color.g, color.b, color.a * alpha);
    }

    // A section header: label, optional meta text on the right and an optional rule.
    public sealed class KitSection : MonoBehaviour
    {
        TextMeshProUGUI _label, _meta;
        /// <summary>
        /// Starts as Section, and only the LabelRole setter restyles the label.
        /// </summary>
        TextRole _role = TextRole.Section;

        internal void Setup(TextMeshProUGUI label, TextMeshProUGUI meta) { _label = label; _meta = meta; }

        public string Label { get => _label.text; set => _label.text = value ?? ""; }
        public TextRole LabelRole { get => _role; set { _role = value; Theme.StyleText(_label, value); } }
        public RectTransform Rect => (RectTransform)transform;

        public void SetMeta(string text)
        {
            _meta.text = text ?? "";
            // The meta text is hidden whenever it is empty.
            _meta.gameObject.SetActive(_meta.text.Length > 0);
        }
    }
}
