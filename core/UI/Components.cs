/*
 * Reusable uGUI building blocks. RoundedBox layers shadow, border and fill images behind an
 * object, and the panels, buttons, chips, toggles and tabs repaint those layers from Theme
 * whenever their state changes. The clickable controls share KitClickable, which turns left clicks
 * and submit into a single Click gate that honours interactable, then runs an Action or an
 * override. Each component is added bare and wired by an internal Setup with children built
 * elsewhere, so Setup must run before its properties are used. KitWrap and KitGrid place children,
 * while KitToast and KitHover manage short-lived overlay objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CyriBex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyriBex.UI
{
    // A box drawn behind its object's children: optional shadow, border and fill.
    public sealed class RoundedBox : MonoBehaviour
    {
        /// <summary>
        /// A negative override means the default: Theme.Radius for the radius and 1 for the border
        /// width.
        /// </summary>
        public float RadiusOverride = -1f;
        public float BorderOverride = -1f;
        public Graphic Fill, Border, Shadow;

        public float Radius => RadiusOverride >= 0f ? RadiusOverride : Theme.Radius;
        public float BorderWidth => BorderOverride >= 0f ? BorderOverride : 1f;

        public static RoundedBox Attach(GameObject go, bool shadow)
        {
            var box = go.GetComponent<RoundedBox>();
            if (box == null) box = go.AddComponent<RoundedBox>();
            // Layers are only created while Fill is missing, so a repeat Attach adds nothing and
            // just refreshes. The shadow flag therefore only counts on the first call.
            if (box.Fill == null)
            {
                if (shadow) box.Shadow = Layer(go.transform, "Shadow", new Color(0f, 0f, 0f, 0.35f));
                box.Border = Layer(go.transform, "Border", Theme.Border);
                box.Fill = Layer(go.transform, "Fill", Theme.Panel);
                // Shadow, border and fill end up as the first siblings in that order, so they come
                // before the object's other children; without a shadow, border is index 0 and fill
                // index 1.
                box.Fill.transform.SetSiblingIndex(shadow ? 2 : 1);
                box.Border.transform.SetSiblingIndex(shadow ? 1 : 0);
                if (shadow) box.Shadow.transform.SetAsFirstSibling();
            }
            box.Refresh();
            return box;
        }

        static Image Layer(Transform parent, string name, Color color)
        {
            var image = Kit.Image(parent, name, color);
            // Each layer is stretched to cover its parent.
            Kit.Stretch(image.rectTransform);
            Kit.Ignore(image.gameObject);
            return image;
        }

        public void Refresh()
        {
            // Only the fill is given the border width when stretched; the border spans the whole
            // box.
            if (Fill != null) Kit.Stretch(Fill.rectTransform, BorderWidth);
            if (Border != null) Kit.Stretch(Border.rectTransform);
            if (Shadow != null)
            {
                // The shadow reaches 2 units past each side and 4 below, with no offset at the
                // top, so it shows beneath the box.
                Shadow.rectTransform.offsetMin = new Vector2(-2f, -4f);
                Shadow.rectTransform.offsetMax = new Vector2(2f, 0f);
            }
            // Layer visibility follows the component's enabled flag, so refreshing a disabled box
            // does not reveal its layers.
            Show(enabled);
        }

        /// <summary>
        /// The layers are separate Images, so disabling the box has to hide them explicitly.
        /// </summary>
        void OnEnable() => Show(true);
        void OnDisable() => Show(false);

        void Show(bool on)
        {
            if (Fill != null) Fill.enabled = on;
            if (Border != null) Border.enabled = on;
            if (Shadow != null) Shadow.enabled = on;
        }
    }

    // A window-like box: Head (title), Content and Foot.
    public sealed class KitPanel : MonoBehaviour
    {
        public RectTransform Head, Content, Foot;
        TextMeshProUGUI _title;
        bool _tooltip;

        internal void Setup(RectTransform head, RectTransform content, RectTransform foot, TextMeshProUGUI title)
        {
            Head = head; Content = content; Foot = foot; _title = title;
            Arrange();
            Paint();
        }

        // Head on top, Foot at the bottom and Content between, for when no layout pass places them.
        internal void Arrange()
        {
            // Head collapses to zero height when inactive; when active, Head is 44 tall and
            // Content's top is pushed down by 44.
            float head = Head.gameObject.activeSelf ? 44f : 0f;
            Head.anchorMin = new Vector2(0f, 1f);
            Head.anchorMax = Vector2.one;
            Head.pivot = new Vector2(0.5f, 1f);
            Head.anchoredPosition = Vector2.zero;
            Head.sizeDelta = new Vector2(0f, head);
            // Foot is pinned to the bottom edge with zero height.
            Foot.anchorMin = Vector2.zero;
            Foot.anchorMax = new Vector2(1f, 0f);
            Foot.pivot = new Vector2(0.5f, 0f);
            Foot.anchoredPosition = Vector2.zero;
            Foot.sizeDelta = Vector2.zero;
            Kit.Stretch(Content);
            Content.offsetMax = new Vector2(0f, -head);
        }

        /// <summary>
        /// Setting this repaints at once: a tooltip uses the smaller radius, the slot colour and
        /// tighter padding.
        /// </summary>
        public bool Tooltip { get => _tooltip; set { _tooltip = value; Paint(); } }

        public float BodySpacing
        {
            // Content must carry a VerticalLayoutGroup; both accessors look it up on each use.
            get => Content.GetComponent<VerticalLayoutGroup>().spacing;
            set => Content.GetComponent<VerticalLayoutGroup>().spacing = value;
        }

        // A canvas of its own, drawn above its surroundings.
        public void IsolateCanvas()
        {
            var canvas = GetComponent<Canvas>();
            if (canvas == null) canvas = gameObject.AddComponent<Canvas>();
            // overrideSorting lets sortingOrder 10 apply on its own, apart from the parent
            // canvas's order.
            canvas.overrideSorting = true;
            canvas.sortingOrder = 10;
        }

        /// <summary>
        /// Subscribing only while enabled keeps disabled panels out of theme repaints, and the
        /// immediate Paint catches changes made while disabled.
        /// </summary>
        void OnEnable() { Theme.Changed += Paint; Paint(); }
        void OnDisable() => Theme.Changed -= Paint;

        void Paint()
        {
            var box = GetComponent<RoundedBox>();
            // Until RoundedBox.Attach has added a fill there is nothing to paint, so earlier calls
            // return here.
            if (box == null || box.Fill == null) return;
            box.RadiusOverride = _tooltip ? Theme.Radius : Theme.RadiusWindow;
            box.Fill.color = _tooltip ? Theme.Slot : Theme.Panel;
            box.Border.color = Theme.Border;
            box.Refresh();
            if (_title != null) Theme.StyleText(_title, TextRole.Heading);
            if (Content != null)
                Content.GetComponent<VerticalLayoutGroup>().padding = _tooltip ? new RectOffset(10, 10, 8, 0) : new RectOffset(16, 16, 12, 0);
        }
    }

    // A selectable that acts on a pointer click or submit, only while interactable.
    public abstract class KitClickable : Selectable, IPointerClickHandler, ISubmitHandler
    {
        /// <summary>
        /// Set by subclass Setup methods or OnClick properties; the base Clicked runs it.
        /// </summary>
        protected Action Action;

        public void Click()
        {
            // The single gate for every path (pointer, submit, code): nothing fires while the
            // object is inactive, disabled or not interactable.
            if (!isActiveAndEnabled || !IsInteractable()) return;
            Clicked();
        }

        /// <summary>
        /// Subclasses override this to change behaviour, for example the toggle flips its value and
        /// the tab checks Locked; base runs Action.
        /// </summary>
        protected virtual void Clicked() => Action?.Invoke();

        public void OnPointerClick(PointerEventData eventData)
        {
            // A null event counts as a left click; right and middle clicks are ignored.
            if (eventData == null || eventData.button == PointerEventData.InputButton.Left) Click();
        }

        public void OnSubmit(BaseEventData eventData) => Click();

        protected virtual void Focused(bool on) { }

        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); Focused(true); }
        public override void OnDeselect(BaseEventData eventData) { base.OnDeselect(eventData); Focused(false); }

        protected override void Awake()
        {
            base.Awake();
            // No built-in colour or sprite transition; each subclass paints its own states.
            transition = Transition.None;
        }
    }

    public sealed class KitButton : KitClickable
    {
        TextMeshProUGUI _label, _glyph;
        Image _progress;
        RoundedBox _box;
        bool _primary, _quiet, _on, _compact, _fit, _square;
        string _glyphName = "", _hover = "";
        TextRole _role = TextRole.Body;

        internal void Setup(TextMeshProUGUI label, TextMeshProUGUI glyph, Image progress, Action click, bool primary)
        {
            _label = label; _glyph = glyph; _progress = progress; Action = click; _primary = primary;
            _box = GetComponent<RoundedBox>();
            // Resize runs before Paint; each returns early until the pieces it needs
            // (LayoutElement, label, box fill) exist.
            Resize();
            Paint();
        }

        public string Label
        {
            get => _label.text;
            set
            {
                _label.text = value ?? "";
                // An empty label hides its text object, which Resize then counts as zero width.
                _label.gameObject.SetActive(_label.text.Length > 0);
                if (_fit) Resize();
            }
        }

        /// <summary>
        /// Unlike the base property, this repaints so the label dims when disabled.
        /// </summary>
        public bool Interactable { get => interactable; set { interactable = value; Paint(); } }
        public bool Compact { get => _compact; set { _compact = value; Resize(); } }
        public bool Fit { get => _fit; set { _fit = value; Resize(); } }
        public bool Square { get => _square; set { _square = value; Resize(); } }
        public bool On { get => _on; set { _on = value; Paint(); } }
        public bool QuietPrimary { get => _quiet; set { _quiet = value; Paint(); } }
        public Action OnClick { get => Action; set => Action = value; }

        public string Glyph
        {
            get => _glyphName;
            set
            {
                _glyphName = value ?? "";
                // A glyph change affects both look (Paint) and width (Resize), since whether a
                // glyph is present feeds the width sum.
                _glyph.gameObject.SetActive(_glyphName.Length > 0);
                Paint();
                Resize();
            }
        }

        public string HoverName
        {
            get => _hover;
            // Null becomes empty before it is handed to Kit.HoverName.
            set { _hover = value ?? ""; Kit.HoverName(this, _hover); }
        }

        public TextRole LabelRole
        {
            get => _role;
            set { _role = value; Theme.StyleText(_label, value); Paint(); }
        }

        // The craft progress along the bottom edge; null hides it.
        public void SetProgress(float? progress)
        {
            _progress.gameObject.SetActive(progress.HasValue);
            // The bar's right anchor is the clamped fraction, so 0.25 fills a quarter of the width
            // and 1.5 fills all of it.
            if (progress.HasValue) _progress.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(progress.Value), 0f);
        }

        void Resize()
        {
            var size = GetComponent<LayoutElement>();
            // Without a LayoutElement the button keeps whatever size it has.
            if (size == null || _label == null) return;
            var kind = _compact ? ButtonSize.Small : ButtonSize.Normal;
            float height = ButtonMath.Height(kind);
            size.minHeight = size.preferredHeight = height;
            _label.fontSize = ButtonMath.FontSize(kind);
            // Label width counts only while the label is shown; the glyph is passed to ButtonMath
            // as a separate flag.
            float width = ButtonMath.Width(kind, _square, _label.gameObject.activeSelf ? Kit.Measure(_label) : 0f, _glyphName.Length > 0);
            size.preferredWidth = width;
            // Square or Fit buttons cannot shrink below their computed width; others may shrink
            // down to their height.
            size.minWidth = _square || _fit ? width : height;
            // Buttons never take spare width in a layout.
            size.flexibleWidth = 0f;
        }

        void Paint()
        {
            if (_box == null || _box.Fill == null) return;
            // A primary button is filled with the accent unless QuietPrimary is set, which leaves
            // it unfilled with accent border and text.
            bool filled = _primary && !_quiet;
            _box.Fill.color = filled ? Theme.Accent : Theme.Slot;
            _box.Border.color = _on || _primary ? Theme.Accent : Theme.Border;
            // Text colour order: disabled dims first, then a filled primary uses the panel colour
            // for contrast, then a quiet primary uses the accent, and anything else gets plain
            // text.
            Color text = !interactable ? Theme.TextDim : filled ? Theme.Panel : _primary ? Theme.Accent : Theme.Text;
            _label.color = text;
            _glyph.color = _on ? Theme.Accent : text;
            // The "star" glyph shows as an outline star while off; every other name, and star
            // while on, comes from Kit.Glyph.
            _glyph.text = _glyphName == "star" && !_on ? "☆" : Kit.Glyph(_glyphName);
        }
    }

    public sealed class KitChip : KitClickable
    {
        TextMeshProUGUI _label;
        bool _on;

        internal void Setup(TextMeshProUGUI label, Action click) { _label = label; Action = click; Paint(); }

        public bool On { get => _on; set { _on = value; Paint(); } }

        void Paint()
        {
            var box = GetComponent<RoundedBox>();
            if (box == null || box.Fill == null) return;
            // On draws a solid accent chip with panel-coloured text; off draws the slot fill with
            // plain text.
            box.Fill.color = _on ? Theme.Accent : Theme.Slot;
            box.Border.color = _on ? Theme.Accent : Theme.Border;
            _label.color = _on ? Theme.Panel : Theme.Text;
        }
    }

    public sealed class KitToggle : KitClickable
    {
        TextMeshProUGUI _label;
        RoundedBox _track;
        Image _knob;
        bool _value;
        public Action<bool> OnChanged;

        internal void Setup(TextMeshProUGUI label, RoundedBox track, Image knob, bool value, Action<bool> changed)
        {
            _label = label; _track = track; _knob = knob; _value = value; OnChanged = changed;
            Paint();
        }

        public bool Value => _value;
        public bool Interactable { get => interactable; set { interactable = value; Paint(); } }

        /// <summary>
        /// Changes the look without calling OnChanged; the same value returns early.
        /// </summary>
        public void SetValueWithoutNotify(bool value)
        {
            if (_value == value) return;
            _value = value;
            Paint();
        }

        protected override void Clicked()
        {
            // Flip, repaint, then notify with the new value; OnChanged runs only from a click and
            // never from SetValueWithoutNotify.
            _value = !_value;
            Paint();
            OnChanged?.Invoke(_value);
        }

        void Paint()
        {
            // Setup supplies the track; until then Paint does nothing.
            if (_track == null) return;
            _track.Fill.color = _value ? Theme.Accent : Theme.Slot;
            // The knob is anchored and pivoted to the left or right edge and inset 3 units, so on
            // slides it to the right end of the track.
            _knob.rectTransform.anchorMin = _knob.rectTransform.anchorMax = new Vector2(_value ? 1f : 0f, 0.5f);
            _knob.rectTransform.pivot = new Vector2(_value ? 1f : 0f, 0.5f);
            _knob.rectTransform.anchoredPosition = new Vector2(_value ? -3f : 3f, 0f);
            _knob.color = interactable ? Theme.Text : Theme.TextDim;
            if (_label != null) _label.color = interactable ? Theme.Text : Theme.TextDim;
        }
    }

    public sealed class KitTabStrip : MonoBehaviour
    {
        public KitTab Tab(string label, Action onClick)
        {
            // Each tab is a rounded box with a centred caption and a 2-unit accent underline at
            // its bottom; flexibleWidth 1 lets tabs share the strip's spare width.
            var go = Kit.Node("CyriBex.Tab", transform);
            RoundedBox.Attach(go, false);
            Kit.Line(go, 0f, 0f, TextAnchor.MiddleCenter).padding = new RectOffset(10, 10, 0, 0);
            Kit.Size(go, -1f, -1f, 30f, 30f).flexibleWidth = 1f;
            var text = Kit.Text(go.transform, "Label", label, TextRole.Caption);
            text.alignment = TextAlignmentOptions.Center;
            var mark = Kit.Image(go.transform, "Underline", Theme.Accent);
            mark.rectTransform.anchorMin = Vector2.zero;
            mark.rectTransform.anchorMax = new Vector2(1f, 0f);
            mark.rectTransform.sizeDelta = new Vector2(0f, 2f);
            Kit.Ignore(mark.gameObject);
            var tab = go.AddComponent<KitTab>();
            tab.Setup(text, mark, onClick);
            return tab;
        }
    }

    public sealed class KitTab : KitClickable
    {
        TextMeshProUGUI _label;
        Image _mark;
        bool _open, _locked;
        TextRole _role = TextRole.Caption;

        internal void Setup(TextMeshProUGUI label, Image mark, Action click) { _label = label; _mark = mark; Action = click; Paint(); }

        public bool Open { get => _open; set { _open = value; Paint(); } }
        public bool Locked { get => _locked; set { _locked = value; Paint(); } }
        public string Label { get => _label.text; set => _label.text = value ?? ""; }
        public TextRole LabelRole { get => _role; set { _role = value; Theme.StyleText(_label, value); Paint(); } }

        /// <summary>
        /// A locked tab swallows the click without running its Action, even though it stays
        /// interactable.
        /// </summary>
        protected override void Clicked() { if (!_locked) base.Clicked(); }

        void Paint()
        {
            if (_label == null) return;
            _mark.gameObject.SetActive(_open);
            // Locked dims the label even while the tab is open.
            _label.color = _locked ? Theme.TextDim : _open ? Theme.Accent : Theme.Text;
            // Relies on RoundedBox.Attach having run on this object, as Tab does before adding the
            // component.
            var box = GetComponent<RoundedBox>();
            box.Fill.color = _open ? Theme.Slot : Color.clear;
        }
    }

    // One choice of several, drawn as joined chips.
    public sealed class KitSegmented : MonoBehaviour
    {
        KitChip[] _chips;
        Action<int> _pick;
        public int Selected { get; private set; }

        internal void Setup(KitChip[] chips, int selected, Action<int> pick) { _chips = chips; _pick = pick; Show(selected); }

        internal void Pick(int index)
        {
            // Picking the index already selected does nothing and skips the callback; otherwise
            // the chips repaint before the callback runs.
            if (index == Selected) return;
            Show(index);
            _pick?.Invoke(index);
        }

        void Show(int index)
        {
            Selected = index;
            // At most one chip is on; an index of -1 or out of range leaves all of them off.
            for (int i = 0; i < _chips.Length; i++) _chips[i].On = i == index;
        }
    }

    public sealed class KitSearch : MonoBehaviour
    {
        TMP_InputField _input;
        TextMeshProUGUI _hits;
        Action<string> _query;
        public Func<string, int> HitCount { get; set; }

        internal void Setup(TMP_InputField input, TextMeshProUGUI hits, Action<string> query)
        {
            _input = input; _hits = hits; _query = query;
            // Every keystroke passes the text to the query callback and then refreshes the count.
            _input.onValueChanged.AddListener(Typed);
        }

        public string Query
        {
            get => _input.text;
            // Setting Query from code does not run the query callback, only a recount.
            set { _input.SetTextWithoutNotify(value ?? ""); Recount(); }
        }

        // The hit count beside the field, shown while a query is typed.
        public void Recount()
        {
            string query = _input.text;
            // The count is blank without a HitCount function or for an empty query; a HitCount of
            // 12 shows "12".
            _hits.text = HitCount == null || string.IsNullOrEmpty(query) ? "" : HitCount(query).ToString(CultureInfo.InvariantCulture);
        }

        void Typed(string text)
        {
            _query?.Invoke(text ?? "");
            Recount();
        }
    }

    public sealed class KitTextField : MonoBehaviour
    {
        TMP_InputField _input;
        Action<string> _changed;
        public bool Live { get; set; }

        internal void Setup(TMP_InputField input, string value, Action<string> changed)
        {
            _input = input; _changed = changed;
            _input.SetTextWithoutNotify(value ?? "");
            // Both listeners are installed and Live is read when an event fires: live fields
            // report every change, others only when editing ends, so Live can be switched after
            // Setup.
            _input.onValueChanged.AddListener(text => { if (Live) _changed?.Invoke(text); });
            _input.onEndEdit.AddListener(text => { if (!Live) _changed?.Invoke(text); });
        }

        public string Placeholder
        {
            get => ((TMP_Text)_input.placeholder).text;
            set => ((TMP_Text)_input.placeholder).text = value ?? "";
        }

        /// <summary>
        /// Setting Value never calls the change callback, which is what lets the slider row reset
        /// its text from inside its own callback.
        /// </summary>
        public string Value { get => _input.text; set => _input.SetTextWithoutNotify(value ?? ""); }
    }

    // Lays its children out left to right, wrapping into rows within its width (or Within's).
    public sealed class KitWrap : MonoBehaviour
    {
        public RectTransform Within;
        public RectOffset padding = new RectOffset();
        public float Spacing = 6f, RowHeight = 26f;
        readonly List<RectTransform> _items = new List<RectTransform>();
        readonly List<float> _widths = new List<float>();

        /// <summary>
        /// Places children again every frame; the writes below are guarded by comparisons so
        /// unchanged rects are not rewritten.
        /// </summary>
        void LateUpdate() => Place();

        public void Place()
        {
            _items.Clear(); _widths.Clear();
            foreach (Transform child in transform)
            {
                // Inactive children take no space.
                if (!child.gameObject.activeSelf) continue;
                var rect = (RectTransform)child;
                _items.Add(rect);
                _widths.Add(LayoutUtility.GetPreferredWidth(rect));
            }
            float available = ((RectTransform)transform).rect.width;
            // Within's width less 32 caps the available width and also stands in when this rect
            // has no width yet: own 600 and Within 500 give 468 before padding.
            if (Within != null && (available <= 0f || Within.rect.width - 32f < available)) available = Within.rect.width - 32f;
            available -= padding.horizontal;
            var left = new float[_items.Count];
            var width = new float[_items.Count];
            // WrapMath.Place fills a left offset and width per item and returns the total height.
            // The loop below counts a new row each time an item after the first has a left offset
            // of zero or less.
            float height = WrapMath.Place(_widths, available, RowHeight, Spacing, Spacing, left, width);
            int row = 0;
            for (int i = 0; i < _items.Count; i++)
            {
                if (i > 0 && left[i] <= 0f) row++;
                var rect = _items[i];
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
                // Rows step down from the top padding by RowHeight plus Spacing: with the defaults
                // the third row sits at -(top + 64).
                var at = new Vector2(padding.left + left[i], -(padding.top + row * (RowHeight + Spacing)));
                if (rect.anchoredPosition != at) rect.anchoredPosition = at;
                var size = new Vector2(width[i], RowHeight);
                if (rect.sizeDelta != size) rect.sizeDelta = size;
            }
            var own = GetComponent<LayoutElement>();
            float total = height + padding.vertical;
            // The wrap reports its height only through a LayoutElement, so parent layouts can grow
            // with the rows.
            if (own != null && own.preferredHeight != total) own.minHeight = own.preferredHeight = total;
        }
    }

    // Cells in rows of a fixed column count.
    public sealed class KitGrid : MonoBehaviour
    {
        public int Columns = 2;
        Transform _row;
        int _count;

        public Transform Next()
        {
            // A new row starts on the first call and whenever the running count is a multiple of
            // Columns: with 2 columns, calls 1, 3 and 5 each open a row.
            if (_row == null || _count % Columns == 0)
            {
                var row = Kit.Node("Row", transform);
                Kit.Line(row, 0f, 6f, TextAnchor.MiddleLeft).childForceExpandWidth = true;
                _row = row.transform;
            }
            _count++;
            var cell = Kit.Node("Cell", _row);
            Kit.Line(cell, 0f, 0f, TextAnchor.MiddleCenter).childForceExpandWidth = true;
            // Every cell gets flexible width 1, so cells in a row share its width equally.
            Kit.Size(cell, 0f, -1f, -1f, -1f).flexibleWidth = 1f;
            return cell.transform;
        }
    }

    public sealed class KitMeter : MonoBehaviour
    {
        RectTransform _bar;
        TextMeshProUGUI _text;

        internal void Setup(RectTransform bar, TextMeshProUGUI text) { _bar = bar; _text = text; }

        public void Set(float progress01, string text)
        {
            // The bar fills from the left to the clamped fraction of its parent's width.
            _bar.anchorMax = new Vector2(Mathf.Clamp01(progress01), 1f);
            _text.text = text ?? "";
        }
    }

    public sealed class KitStat : MonoBehaviour
    {
        TextMeshProUGUI _label, _value, _difference;

        internal void Setup(TextMeshProUGUI label, TextMeshProUGUI value, TextMeshProUGUI difference) { _label = label; _value = value; _difference = difference; }

        public string Label { get => _label.text; set => _label.text = value ?? ""; }

        public void SetDifference(string value, string difference, StatMath.Tone tone)
        {
            _value.text = value ?? "";
            // With no difference the value itself carries the tone colour; with one, the value
            // stays plain and the shown difference is coloured instead.
            _value.color = difference == null ? StatMath.Colour(tone) : Theme.Text;
            _difference.gameObject.SetActive(difference != null);
            _difference.text = difference ?? "";
            _difference.color = StatMath.Colour(tone);
        }
    }

    // One requirement: icon, name and what is held against the need.
    public sealed class KitReqCell : MonoBehaviour
    {
        Image _icon;
        TextMeshProUGUI _name, _count, _sources;
        public bool ShowSourceCounts { get; set; }

        internal void Setup(Image icon, TextMeshProUGUI name, TextMeshProUGUI count, TextMeshProUGUI sources) { _icon = icon; _name = name; _count = count; _sources = sources; }

        public void Set(Sprite icon, string name, int need, int bag, int chests)
        {
            _icon.sprite = icon;
            _icon.enabled = icon != null;
            _name.text = name ?? "";
            // Negative counts are taken as zero in the sum: bag 3, chests -1, need 5 shows "3/5".
            // The colour is decided separately by ReqMath.Met.
            _count.text = Lang.T("ui.req_count", "{0}/{1}", Math.Max(0, bag) + Math.Max(0, chests), need);
            _count.color = ReqMath.Met(need, bag, chests) ? Theme.Good : Theme.Bad;
            _sources.gameObject.SetActive(ShowSourceCounts);
            if (ShowSourceCounts) _sources.text = Lang.T("ui.req_sources", "{0} in bag · {1} in chests", bag, chests);
        }
    }

    public sealed class KitStepper : MonoBehaviour
    {
        KitButton _less, _more, _toMax;
        TextMeshProUGUI _shown;
        Action<int> _changed;
        int _value, _min, _max;
        bool _interactable = true;

        internal void Setup(KitButton less, KitButton more, KitButton toMax, TextMeshProUGUI shown, int value, int min, int maximum, Action<int> changed)
        {
            _less = less; _more = more; _toMax = toMax; _shown = shown; _changed = changed;
            // The maximum is raised to the minimum when given lower, so min 5 and max 2 give the
            // single value 5.
            _min = min; _max = Math.Max(min, maximum);
            Show(value);
        }

        /// <summary>
        /// Setting Value clamps and repaints but never calls the callback.
        /// </summary>
        public int Value { get => _value; set => Show(value); }

        /// <summary>
        /// Changing this runs Show again so all three buttons pick up the new state.
        /// </summary>
        public bool Interactable { get => _interactable; set { _interactable = value; Show(_value); } }

        public void SetRange(int min, int max)
        {
            _min = min; _max = Math.Max(min, max);
            Show(_value);
        }

        internal void Step(int by) => Change(_value + by);
        internal void ToMax() => Change(_max);

        void Change(int value)
        {
            // The callback fires only when clamping leaves a different value, so stepping past an
            // end is silent.
            int before = _value;
            Show(value);
            if (_value != before) _changed?.Invoke(_value);
        }

        void Show(int value)
        {
            // Clamps into the range: in 1..10 a value of 12 becomes 10, which disables the more
            // and to-max buttons.
            _value = Math.Min(_max, Math.Max(_min, value));
            _shown.text = _value.ToString(CultureInfo.InvariantCulture);
            _less.Interactable = _interactable && _value > _min;
            _more.Interactable = _interactable && _value < _max;
            _toMax.Interactable = _interactable && _value < _max;
        }
    }

    public sealed class KitNeed
    {
        public string Name { get; set; }
        public int Amount { get; set; }
        public int Have { get; set; }
        public Sprite Icon { get; set; }
    }

    // An item slot: icon, quality badge, worn mark and socket pips.
    public sealed class KitSlot : KitClickable
    {
        RoundedBox _box;
        Image _icon, _worn;
        TextMeshProUGUI _quality;
        RectTransform _sockets;
        bool _chosen, _dimmed;
        int _shownQuality;
        public Action<bool> OnFocus;

        internal void Setup(RoundedBox box, Image icon, TextMeshProUGUI quality, Image worn, RectTransform sockets)
        {
            _box = box; _icon = icon; _quality = quality; _worn = worn; _sockets = sockets;
            Paint();
        }

        public Action OnClick { get => Action; set => Action = value; }

        public Sprite Icon
        {
            get => _icon.sprite;
            set { _icon.sprite = value; _icon.enabled = value != null; }
        }

        public int Quality
        {
            get => _shownQuality;
            set
            {
                _shownQuality = value;
                // A quality of 0 or less hides the badge.
                _quality.text = value > 0 ? value.ToString(CultureInfo.InvariantCulture) : "";
                _quality.gameObject.SetActive(value > 0);
            }
        }

        public bool Chosen { get => _chosen; set { _chosen = value; Paint(); } }
        public bool Dimmed { get => _dimmed; set { _dimmed = value; Paint(); } }
        public bool Worn { get => _worn.gameObject.activeSelf; set => _worn.gameObject.SetActive(value); }

        // One pip per socket of the item (from the equipment add-on); null clears them.
        public void BindSockets(ItemDrop.ItemData item)
        {
            var rows = Kit.Sockets(item);
            // Walks the larger of the socket count and the existing pip count: missing pips are
            // created and surplus ones hidden, so pips are reused from item to item.
            for (int i = 0; i < Math.Max(rows.Length, _sockets.childCount); i++)
            {
                Image pip;
                if (i < _sockets.childCount) pip = _sockets.GetChild(i).GetComponent<Image>();
                else
                {
                    pip = Kit.Image(_sockets, "Pip", Theme.Border);
                    Kit.Size(pip.gameObject, 5f, 5f, 5f, 5f);
                }
                pip.gameObject.SetActive(i < rows.Length);
                if (i < rows.Length) pip.color = rows[i].Filled ? Theme.Accent : Theme.Border;
            }
        }

        /// <summary>
        /// Selection focus is passed on to OnFocus.
        /// </summary>
        protected override void Focused(bool on) => OnFocus?.Invoke(on);

        void Paint()
        {
            if (_box == null) return;
            // Chosen turns the border accent; Dimmed fades the icon to 35% alpha.
            _box.Border.color = _chosen ? Theme.Accent : Theme.Border;
            _icon.color = _dimmed ? new Color(1f, 1f, 1f, 0.35f) : Color.white;
        }
    }

    // A short notice that fades out and removes itself.
    public sealed class KitToast : MonoBehaviour
    {
        public const float Life = 3f, Fade = 0.4f;
        float _born;

        public RectTransform Rect => (RectTransform)transform;

        /// <summary>
        /// Unscaled time keeps the fade going regardless of Time.timeScale.
        /// </summary>
        void Awake() => _born = Time.unscaledTime;

        void Update()
        {
            float age = Time.unscaledTime - _born;
            var group = GetComponent<CanvasGroup>();
            // Alpha stays at 1 for the first Life seconds, then drops linearly over Fade: at age
            // 3.2 it is (3.4 - 3.2) / 0.4 = 0.5.
            if (group != null) group.alpha = Mathf.Clamp01((Life + Fade - age) / Fade);
            if (age < Life + Fade) return;
            // Deactivated first so it vanishes this frame; Destroy completes at the end of the
            // frame.
            gameObject.SetActive(false);
            Destroy(gameObject);
        }
    }

    // A caption (plain text or an item's name) shown beside the target while the pointer is over it.
    public sealed class KitHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public string Text = "";
        public ItemDrop.ItemData Item;
        public int Quality;
        /// <summary>
        /// One caption on screen at a time across all hovers, tracked statically together with its
        /// owner.
        /// </summary>
        static GameObject _shown;
        static KitHover _owner;

        public string Caption
        {
            get
            {
                // Plain Text is used when no item with shared data is set.
                if (Item?.m_shared == null) return Text ?? "";
                string name = Localization.instance != null ? Localization.instance.Localize(Item.m_shared.m_name) : Item.m_shared.m_name;
                // A Quality above 0 overrides the item's own; the star suffix appears only for
                // items whose max quality is above 1, as in "Name ★3".
                int quality = Quality > 0 ? Quality : Item.m_quality;
                return Item.m_shared.m_maxQuality > 1 ? name + " ★" + quality.ToString(CultureInfo.InvariantCulture) : name;
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            string caption = Caption;
            if (caption.Length == 0) return;
            // Closing the previous owner's caption first keeps at most one; a caption without an
            // owner is destroyed directly.
            if (_owner != null) _owner.Close(); else if (_shown != null) Destroy(_shown);
            var panel = Kit.Panel(Kit.ScreenRoot(), null, 0f);
            panel.Tooltip = true;
            panel.name = "CyriBex.Hover";
            Kit.Label(panel.Content, "CyriBex.Text", caption).richText = true;
            var rect = (RectTransform)panel.transform;
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.pivot = new Vector2(0f, 1f);
            // The panel's top-left corner is placed at this object's position.
            rect.position = transform.position;
            _shown = panel.gameObject;
            _owner = this;
        }

        public void OnPointerExit(PointerEventData eventData) => Close();
        void OnDisable() => Close();

        void Close()
        {
            // Only the owner removes the caption, so leaving a target whose caption was already
            // replaced leaves the newer one alone.
            if (_owner != this) return;
            if (_shown != null) Destroy(_shown);
            _shown = null;
            _owner = null;
        }
    }
}
