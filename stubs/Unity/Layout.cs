// Stand-in for the Unity engine: UI layout components (values as set; preferred sizes measured, no layout solver).
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
}

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal();
        void CalculateLayoutInputVertical();
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }
    public interface ILayoutController { void SetLayoutHorizontal(); void SetLayoutVertical(); }
    public interface ILayoutGroup : ILayoutController { }
    public interface ILayoutSelfController : ILayoutController { }
    public interface ILayoutIgnorer { bool ignoreLayout { get; } }

    public enum CanvasUpdate { Prelayout, Layout, PostLayout, PreRender, LatePreRender, MaxUpdateValue }
    public interface ICanvasElement
    {
        void Rebuild(CanvasUpdate executing);
        Transform transform { get; }
        void LayoutComplete();
        void GraphicUpdateComplete();
        bool IsDestroyed();
    }

    // Rebuild queues: nothing is ever rebuilding.
    public partial class CanvasUpdateRegistry
    {
        static readonly CanvasUpdateRegistry s_Instance = new CanvasUpdateRegistry();
        protected CanvasUpdateRegistry() { }
        public static CanvasUpdateRegistry instance => s_Instance;
        /// <summary>
        /// Unity reports true while it is running a layout or graphics rebuild; here both checks
        /// always return false.
        /// </summary>
        public static bool IsRebuildingLayout() => false;
        public static bool IsRebuildingGraphics() => false;
    }

    // Layout rebuilds are no-ops: values stay as set.
    public partial class LayoutRebuilder
    {
        /// <summary>
        /// Does nothing in this stub, whereas Unity computes and applies the layout of the root and
        /// its children at once, so sizes and positions stay as last set.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
        /// <summary>
        /// Unity queues the rect for its next layout pass; this stub queues nothing, so no later
        /// pass ever happens.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }

    // Reads layout properties from the ILayoutElement components as Unity does (highest priority wins).
    public static partial class LayoutUtility
    {
        static int s_Depth;
        static readonly HashSet<(ILayoutElement, int)> s_Done = new HashSet<(ILayoutElement, int)>();

        public static float GetMinSize(RectTransform rect, int axis) => axis == 0 ? GetMinWidth(rect) : GetMinHeight(rect);
        public static float GetPreferredSize(RectTransform rect, int axis) => axis == 0 ? GetPreferredWidth(rect) : GetPreferredHeight(rect);
        public static float GetFlexibleSize(RectTransform rect, int axis) => axis == 0 ? GetFlexibleWidth(rect) : GetFlexibleHeight(rect);
        public static float GetMinWidth(RectTransform rect) => Get(rect, 0, e => e.minWidth, 0f);
        public static float GetPreferredWidth(RectTransform rect) => Math.Max(Get(rect, 0, e => e.minWidth, 0f), Get(rect, 0, e => e.preferredWidth, 0f));
        public static float GetFlexibleWidth(RectTransform rect) => Get(rect, 0, e => e.flexibleWidth, 0f);
        public static float GetMinHeight(RectTransform rect) => Get(rect, 1, e => e.minHeight, 0f);
        public static float GetPreferredHeight(RectTransform rect) => Math.Max(Get(rect, 1, e => e.minHeight, 0f), Get(rect, 1, e => e.preferredHeight, 0f));
        public static float GetFlexibleHeight(RectTransform rect) => Get(rect, 1, e => e.flexibleHeight, 0f);
        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue) => GetLayoutProperty(rect, property, defaultValue, out _);
        /// <summary>
        /// Passes axis 1 to Get, so any property read this way first triggers both the horizontal
        /// and the vertical calculation passes on the elements.
        /// </summary>
        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue, out ILayoutElement source)
            => Get(rect, 1, property, defaultValue, out source);

        static float Get(RectTransform rect, int axis, Func<ILayoutElement, float> property, float defaultValue) => Get(rect, axis, property, defaultValue, out _);
        /// <summary>
        /// Unlike Unity, whose LayoutUtility only reads the properties, this stub also runs
        /// CalculateLayoutInputHorizontal on each enabled element, and CalculateLayoutInputVertical
        /// when the axis is 1, so layout groups measure their children before being read; s_Done,
        /// cleared only at the outermost call (s_Depth 0), makes each element run each pass at most
        /// once per query, even when nested queries reach it again.
        /// </summary>
        static float Get(RectTransform rect, int axis, Func<ILayoutElement, float> property, float defaultValue, out ILayoutElement source)
        {
            source = null;
            if (rect == null) return 0f;
            if (s_Depth == 0) s_Done.Clear();
            s_Depth++;
            try
            {
                float value = defaultValue;
                int maxPriority = int.MinValue;
                foreach (var c in rect.GetComponents<ILayoutElement>())
                {
                    if (c is Behaviour b && !b.isActiveAndEnabled) continue;
                    if (s_Done.Add((c, 0))) c.CalculateLayoutInputHorizontal();
                    if (axis == 1 && s_Done.Add((c, 1))) c.CalculateLayoutInputVertical();
                    int priority = c.layoutPriority;
                    if (priority < maxPriority) continue;
                    float prop = property(c);
                    if (prop < 0f) continue;
                    if (priority > maxPriority) { value = prop; maxPriority = priority; source = c; }
                    else if (prop > value) { value = prop; source = c; }
                }
                return value;
            }
            finally { s_Depth--; }
        }
    }

    [Serializable]
    public partial class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        public Rect Add(Rect rect) => new Rect(rect.x - left, rect.y - bottom, rect.width + left + right, rect.height + top + bottom);
        public Rect Remove(Rect rect) => new Rect(rect.x + left, rect.y + bottom, rect.width - left - right, rect.height - top - bottom);
        public override string ToString() => "RectOffset (l:" + left + " r:" + right + " t:" + top + " b:" + bottom + ")";
    }

    // Layout sizes given by hand (unset = -1).
    [RequireComponent(typeof(RectTransform))]
    public partial class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
    {
        [SerializeField] bool m_IgnoreLayout;
        [SerializeField] float m_MinWidth = -1f, m_MinHeight = -1f, m_PreferredWidth = -1f, m_PreferredHeight = -1f, m_FlexibleWidth = -1f, m_FlexibleHeight = -1f;
        [SerializeField] int m_LayoutPriority = 1;
        protected LayoutElement() { }
        public virtual bool ignoreLayout { get => m_IgnoreLayout; set => m_IgnoreLayout = value; }
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth { get => m_MinWidth; set => m_MinWidth = value; }
        public virtual float minHeight { get => m_MinHeight; set => m_MinHeight = value; }
        public virtual float preferredWidth { get => m_PreferredWidth; set => m_PreferredWidth = value; }
        public virtual float preferredHeight { get => m_PreferredHeight; set => m_PreferredHeight = value; }
        public virtual float flexibleWidth { get => m_FlexibleWidth; set => m_FlexibleWidth = value; }
        public virtual float flexibleHeight { get => m_FlexibleHeight; set => m_FlexibleHeight = value; }
        public virtual int layoutPriority { get => m_LayoutPriority; set => m_LayoutPriority = value; }
        /// <summary>
        /// In Unity SetDirty marks the layout for rebuild and the setters above call it on change;
        /// here it is empty and the setters only store the value.
        /// </summary>
        protected void SetDirty() { }
    }

    // Base of the layout groups: padding, alignment and the measured totals of its children.
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public abstract partial class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutGroup
    {
        [SerializeField] protected RectOffset m_Padding = new RectOffset();
        [SerializeField] protected TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;
        Vector2 m_TotalMinSize, m_TotalPreferredSize, m_TotalFlexibleSize;
        [NonSerialized] List<RectTransform> m_RectChildren = new List<RectTransform>();

        protected LayoutGroup() { }
        public RectOffset padding { get => m_Padding; set => SetProperty(ref m_Padding, value); }
        public TextAnchor childAlignment { get => m_ChildAlignment; set => SetProperty(ref m_ChildAlignment, value); }
        protected RectTransform rectTransform => transform as RectTransform;
        protected List<RectTransform> rectChildren => m_RectChildren ??= new List<RectTransform>();

        public virtual void CalculateLayoutInputHorizontal()
        {
            rectChildren.Clear();
            foreach (Transform t in transform)
            {
                if (!(t is RectTransform rect) || !rect.gameObject.activeInHierarchy) continue;
                bool ignore = false;
                foreach (var ignorer in rect.GetComponents<ILayoutIgnorer>())
                    if ((!(ignorer is Behaviour b) || b.isActiveAndEnabled) && ignorer.ignoreLayout) { ignore = true; break; }
                if (!ignore) rectChildren.Add(rect);
            }
        }
        public abstract void CalculateLayoutInputVertical();
        public virtual float minWidth => GetTotalMinSize(0);
        public virtual float preferredWidth => GetTotalPreferredSize(0);
        public virtual float flexibleWidth => GetTotalFlexibleSize(0);
        public virtual float minHeight => GetTotalMinSize(1);
        public virtual float preferredHeight => GetTotalPreferredSize(1);
        public virtual float flexibleHeight => GetTotalFlexibleSize(1);
        public virtual int layoutPriority => 0;
        public abstract void SetLayoutHorizontal();
        public abstract void SetLayoutVertical();

        protected float GetTotalMinSize(int axis) => m_TotalMinSize[axis];
        protected float GetTotalPreferredSize(int axis) => m_TotalPreferredSize[axis];
        protected float GetTotalFlexibleSize(int axis) => m_TotalFlexibleSize[axis];
        protected void SetLayoutInputForAxis(float totalMin, float totalPreferred, float totalFlexible, int axis)
        {
            m_TotalMinSize[axis] = totalMin;
            m_TotalPreferredSize[axis] = totalPreferred;
            m_TotalFlexibleSize[axis] = totalFlexible;
        }
        protected void SetProperty<T>(ref T currentValue, T newValue)
        {
            if ((currentValue == null && newValue == null) || (currentValue != null && currentValue.Equals(newValue))) return;
            currentValue = newValue;
            SetDirty();
        }
        /// <summary>
        /// Empty here, so a change made through SetProperty (padding, alignment, spacing and the
        /// rest) marks nothing for rebuild as it would in Unity.
        /// </summary>
        protected void SetDirty() { }
    }

    // Shared settings of the horizontal and vertical groups; measures children along and across its axis.
    public abstract partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField] protected float m_Spacing;
        [SerializeField] protected bool m_ChildForceExpandWidth = true, m_ChildForceExpandHeight = true;
        [SerializeField] protected bool m_ChildControlWidth = true, m_ChildControlHeight = true;
        [SerializeField] protected bool m_ChildScaleWidth, m_ChildScaleHeight;
        public float spacing { get => m_Spacing; set => SetProperty(ref m_Spacing, value); }
        public bool childForceExpandWidth { get => m_ChildForceExpandWidth; set => SetProperty(ref m_ChildForceExpandWidth, value); }
        public bool childForceExpandHeight { get => m_ChildForceExpandHeight; set => SetProperty(ref m_ChildForceExpandHeight, value); }
        public bool childControlWidth { get => m_ChildControlWidth; set => SetProperty(ref m_ChildControlWidth, value); }
        public bool childControlHeight { get => m_ChildControlHeight; set => SetProperty(ref m_ChildControlHeight, value); }

        protected void CalcAlongAxis(int axis, bool isVertical)
        {
            float pad = axis == 0 ? padding.horizontal : padding.vertical;
            bool control = axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
            bool useScale = axis == 0 ? m_ChildScaleWidth : m_ChildScaleHeight;
            bool expand = axis == 0 ? m_ChildForceExpandWidth : m_ChildForceExpandHeight;
            float totalMin = pad, totalPreferred = pad, totalFlexible = 0f;
            bool across = isVertical ^ (axis == 1);
            foreach (var child in rectChildren)
            {
                float min, preferred, flexible;
                if (!control) { min = child.sizeDelta[axis]; preferred = min; flexible = 0f; }
                else { min = LayoutUtility.GetMinSize(child, axis); preferred = LayoutUtility.GetPreferredSize(child, axis); flexible = LayoutUtility.GetFlexibleSize(child, axis); }
                if (expand) flexible = Math.Max(flexible, 1f);
                if (useScale) { var scale = child.localScale[axis]; min *= scale; preferred *= scale; flexible *= scale; }
                if (across)
                {
                    totalMin = Math.Max(min + pad, totalMin);
                    totalPreferred = Math.Max(preferred + pad, totalPreferred);
                    totalFlexible = Math.Max(flexible, totalFlexible);
                }
                else
                {
                    totalMin += min + spacing;
                    totalPreferred += preferred + spacing;
                    totalFlexible += flexible;
                }
            }
            if (!across && rectChildren.Count > 0) { totalMin -= spacing; totalPreferred -= spacing; }
            SetLayoutInputForAxis(totalMin, Math.Max(totalMin, totalPreferred), totalFlexible, axis);
        }
        /// <summary>
        /// Unity sizes and positions each child along the axis here; this body is empty, so
        /// horizontal and vertical groups never move or resize their children.
        /// </summary>
        protected void SetChildrenAlongAxis(int axis, bool isVertical) { }
    }

    public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected HorizontalLayoutGroup() { }
        public override void CalculateLayoutInputHorizontal() { base.CalculateLayoutInputHorizontal(); CalcAlongAxis(0, false); }
        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, false);
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, false);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, false);
    }

    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected VerticalLayoutGroup() { }
        public override void CalculateLayoutInputHorizontal() { base.CalculateLayoutInputHorizontal(); CalcAlongAxis(0, true); }
        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, true);
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, true);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, true);
    }

    public partial class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        [SerializeField] protected Vector2 m_CellSize = new Vector2(100f, 100f);
        [SerializeField] protected Vector2 m_Spacing;
        [SerializeField] protected Constraint m_Constraint;
        [SerializeField] protected int m_ConstraintCount = 2;
        protected GridLayoutGroup() { }
        public Vector2 cellSize { get => m_CellSize; set => SetProperty(ref m_CellSize, value); }
        public Vector2 spacing { get => m_Spacing; set => SetProperty(ref m_Spacing, value); }
        public Constraint constraint { get => m_Constraint; set => SetProperty(ref m_Constraint, value); }

        public override void CalculateLayoutInputHorizontal()
        {
            base.CalculateLayoutInputHorizontal();
            int n = rectChildren.Count, minColumns, preferredColumns;
            if (m_Constraint == Constraint.FixedColumnCount) minColumns = preferredColumns = m_ConstraintCount;
            else if (m_Constraint == Constraint.FixedRowCount) minColumns = preferredColumns = Mathf.CeilToInt(n / (float)m_ConstraintCount - 0.001f);
            else { minColumns = 1; preferredColumns = Mathf.CeilToInt(Mathf.Sqrt(n)); }
            SetLayoutInputForAxis(padding.horizontal + (cellSize.x + spacing.x) * minColumns - spacing.x,
                                  padding.horizontal + (cellSize.x + spacing.x) * preferredColumns - spacing.x, -1f, 0);
        }
        public override void CalculateLayoutInputVertical()
        {
            int n = rectChildren.Count, minRows;
            if (m_Constraint == Constraint.FixedColumnCount) minRows = Mathf.CeilToInt(n / (float)m_ConstraintCount - 0.001f);
            else if (m_Constraint == Constraint.FixedRowCount) minRows = m_ConstraintCount;
            else
            {
                int cellsX = Math.Max(1, Mathf.FloorToInt((rectTransform.rect.width - padding.horizontal + spacing.x + 0.001f) / (cellSize.x + spacing.x)));
                minRows = Mathf.CeilToInt(n / (float)cellsX);
            }
            float space = padding.vertical + (cellSize.y + spacing.y) * minRows - spacing.y;
            SetLayoutInputForAxis(space, space, -1f, 1);
        }
        /// <summary>
        /// Unity places each child in its grid cell in these two methods; both are empty in this
        /// stub.
        /// </summary>
        public override void SetLayoutHorizontal() { }
        public override void SetLayoutVertical() { }
    }

    // Sizes its own rect to the measured min or preferred size when asked to lay out.
    [RequireComponent(typeof(RectTransform))]
    public partial class ContentSizeFitter : UIBehaviour, ILayoutSelfController
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        [SerializeField] protected FitMode m_HorizontalFit, m_VerticalFit;
        protected ContentSizeFitter() { }
        public FitMode horizontalFit { get => m_HorizontalFit; set => m_HorizontalFit = value; }
        public FitMode verticalFit { get => m_VerticalFit; set => m_VerticalFit = value; }
        public virtual void SetLayoutHorizontal() => Fit(0);
        public virtual void SetLayoutVertical() => Fit(1);
        void Fit(int axis)
        {
            var fit = axis == 0 ? m_HorizontalFit : m_VerticalFit;
            if (fit == FitMode.Unconstrained || !(transform is RectTransform rt)) return;
            rt.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, fit == FitMode.MinSize ? LayoutUtility.GetMinSize(rt, axis) : LayoutUtility.GetPreferredSize(rt, axis));
        }
        protected void SetDirty() { }
    }

    [RequireComponent(typeof(Canvas))]
    public partial class CanvasScaler : UIBehaviour
    {
        public float scaleFactor { get; set; } = 1f;
    }
}
