// Stand-in for the Unity engine: TMPro text components (text holds what was set; sizes are measured plainly).
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224,
        Converted = 65535,
    }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public abstract partial class TMP_Asset : ScriptableObject
    {
        public Material material;
    }

    // A font asset with no glyphs.
    public partial class TMP_FontAsset : TMP_Asset
    {
    }

    // Text component: text and style values as set; preferred sizes are length x fontSize x 0.5 by lines x fontSize x 1.2.
    public abstract partial class TMP_Text : MaskableGraphic, ILayoutElement
    {
        static readonly Regex s_Tags = new Regex("<[^<>]*>");
        [SerializeField] protected string m_text = "";
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        [SerializeField] protected Vector4 m_margin;

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public void SetText(string sourceText) => text = sourceText;

        public TMP_FontAsset font { get => m_fontAsset; set => m_fontAsset = value; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }
        public bool richText { get; set; } = true;
        public TextWrappingModes textWrappingMode { get => m_TextWrappingMode; set => m_TextWrappingMode = value; }
        public bool enableWordWrapping
        {
            get => m_TextWrappingMode == TextWrappingModes.Normal || m_TextWrappingMode == TextWrappingModes.PreserveWhitespace;
            set => m_TextWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }
        public Vector4 margin { get => m_margin; set => m_margin = value; }
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }

        float rectWidth => rectTransform != null ? rectTransform.rect.width : 0f;

        /// <summary>
        /// Character widths here are a fixed half of the font size plus characterSpacing in
        /// hundredths of that size, so 10 characters at size 36 measure 180 wide by 43.2 tall. The
        /// real TMP_Text measures each glyph from the font asset's metrics. A long line also
        /// becomes ceil(width / limit) lines, split by width alone, while the real component breaks
        /// lines at word boundaries.
        /// </summary>
        Vector2 Measure(string value, float widthLimit)
        {
            // Every span between angle brackets is removed, whatever it holds. The real component
            // strips only the rich-text tags it recognises and shows any other bracketed text.
            var plain = richText ? s_Tags.Replace(value ?? "", "") : value ?? "";
            if (plain.Length == 0) return new Vector2(margin.x + margin.z, margin.y + margin.w);
            // With auto-sizing on, text is always measured at fontSizeMax. The real component fits
            // the size between its minimum and maximum to the rect.
            float size = enableAutoSizing ? fontSizeMax : m_fontSize;
            float charWidth = size * 0.5f + characterSpacing * size * 0.01f;
            bool wrap = enableWordWrapping && widthLimit > 0f;
            float limit = widthLimit - margin.x - margin.z;
            float width = 0f;
            int lines = 0;
            foreach (var line in plain.Split('\n'))
            {
                float lineWidth = line.Length * charWidth;
                if (wrap && limit > 0f && lineWidth > limit) { lines += Mathf.CeilToInt(lineWidth / limit); width = Math.Max(width, limit); }
                else { lines++; width = Math.Max(width, lineWidth); }
            }
            float height = lines * size * 1.2f + (lines - 1) * lineSpacing * size * 0.01f;
            return new Vector2(width + margin.x + margin.z, height + margin.y + margin.w);
        }
        public Vector2 GetPreferredValues() => new Vector2(Measure(m_text, 0f).x, Measure(m_text, rectWidth).y);
        public Vector2 GetPreferredValues(float width, float height) => new Vector2(Measure(m_text, 0f).x, Measure(m_text, width).y);
        public Vector2 GetPreferredValues(string text) => new Vector2(Measure(text, 0f).x, Measure(text, rectWidth).y);
        public Vector2 GetPreferredValues(string text, float width, float height) => new Vector2(Measure(text, 0f).x, Measure(text, width).y);
        public float preferredWidth => Measure(m_text, 0f).x;
        public float preferredHeight => Measure(m_text, rectWidth).y;
        public virtual float minWidth => 0f;
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
    }

    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public partial class TextMeshProUGUI : TMP_Text
    {
        protected TextMeshProUGUI() { }
    }

    // Text field: text changes raise onValueChanged; focus ends with onEndEdit (no typing is simulated).
    public partial class TMP_InputField : Selectable, IPointerClickHandler, ISubmitHandler, ICancelHandler, ICanvasElement, ILayoutElement
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        [Serializable] public partial class SubmitEvent : UnityEvent<string> { }
        [Serializable] public partial class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public partial class SelectionEvent : UnityEvent<string> { }

        [SerializeField] protected TMP_Text m_TextComponent;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] protected RectTransform m_TextViewport;
        [SerializeField] protected string m_Text = "";
        [SerializeField] ContentType m_ContentType;
        [SerializeField] LineType m_LineType;
        [SerializeField] int m_CharacterLimit;
        [SerializeField] SubmitEvent m_OnEndEdit = new SubmitEvent(), m_OnSubmit = new SubmitEvent();
        [SerializeField] SelectionEvent m_OnSelect = new SelectionEvent(), m_OnDeselect = new SelectionEvent();
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [NonSerialized] bool m_Focused;

        protected TMP_InputField() { }
        public TMP_Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
        public RectTransform textViewport { get => m_TextViewport; set => m_TextViewport = value; }
        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);
        public bool richText { get; set; } = true;
        public bool shouldActivateOnSelect { get; set; } = true;
        public int caretPosition { get; set; }
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }

        protected virtual void SetText(string value, bool sendCallback)
        {
            value = (value ?? "").Replace("\0", "");
            if (m_LineType == LineType.SingleLine) value = value.Replace("\n", "").Replace("\r", "");
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit) value = value.Substring(0, m_CharacterLimit);
            if (value == m_Text) { UpdateLabel(); return; }
            m_Text = value;
            caretPosition = Math.Min(caretPosition, value.Length);
            UpdateLabel();
            if (sendCallback) m_OnValueChanged.Invoke(m_Text);
        }
        void UpdateLabel()
        {
            if (m_TextComponent != null)
                m_TextComponent.text = m_ContentType == ContentType.Password || m_ContentType == ContentType.Pin ? new string('*', m_Text.Length) : m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        public void ActivateInputField()
        {
            if (m_TextComponent == null || !IsActive() || !IsInteractable()) return;
            if (m_Focused) return;
            m_Focused = true;
            caretPosition = m_Text.Length;
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != gameObject && !EventSystem.current.alreadySelecting)
                EventSystem.current.SetSelectedGameObject(gameObject);
        }
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_Focused) return;
            m_Focused = false;
            m_OnEndEdit.Invoke(m_Text);
            if (clearSelection && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject && !EventSystem.current.alreadySelecting)
                EventSystem.current.SetSelectedGameObject(null);
        }
        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            m_OnSelect.Invoke(m_Text);
            if (shouldActivateOnSelect) ActivateInputField();
        }
        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
            m_OnDeselect.Invoke(m_Text);
        }
        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            if (!m_Focused) ActivateInputField();
            else { m_OnSubmit.Invoke(m_Text); DeactivateInputField(); }
        }
        public virtual void OnCancel(BaseEventData eventData) => DeactivateInputField();
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            ActivateInputField();
        }
        protected override void OnDisable() { m_Focused = false; base.OnDisable(); }

        public virtual void Rebuild(CanvasUpdate update) { }
        public virtual void LayoutComplete() { }
        public virtual void GraphicUpdateComplete() { }
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0f;
        public virtual float preferredWidth => m_TextComponent != null ? m_TextComponent.preferredWidth : 0f;
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float preferredHeight => m_TextComponent != null ? m_TextComponent.preferredHeight : 0f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 1;
    }
}
