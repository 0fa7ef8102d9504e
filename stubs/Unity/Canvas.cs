// Stand-in for the Unity engine: Canvas, CanvasGroup and CanvasRenderer (values only; nothing is drawn).
using System;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public interface ICanvasRaycastFilter { bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera); }

    // A UI root; willRenderCanvases is raised once per Host.RunFrame.
    [RequireComponent(typeof(RectTransform))]
    public sealed partial class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;
        public static event WillRenderCanvases preWillRenderCanvases;

        internal static void SendWillRenderCanvases()
        {
            Raise(preWillRenderCanvases);
            Raise(willRenderCanvases);
        }
        static void Raise(WillRenderCanvases callbacks)
        {
            if (callbacks == null) return;
            foreach (WillRenderCanvases callback in callbacks.GetInvocationList())
            {
                try { callback(); }
                catch (Exception ex) { Host.Report(ex); }
            }
        }

        public RenderMode renderMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public Canvas rootCanvas
        {
            get
            {
                var all = GetComponentsInParent<Canvas>(false);
                return all.Length > 0 ? all[all.Length - 1] : this;
            }
        }
        /// <summary>
        /// Each call builds a new material with a null shader in this stub, unlike Unity, which
        /// returns one shared built-in default UI material.
        /// </summary>
        public static Material GetDefaultCanvasMaterial() => new Material((Shader)null) { name = "Default UI Material" };
    }

    // Alpha, interactable and raycast blocking for a subtree.
    public sealed partial class CanvasGroup : Behaviour, ICanvasRaycastFilter
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => blocksRaycasts;
    }

    // Per-graphic render colour, stored only.
    public sealed partial class CanvasRenderer : Component
    {
        Color m_Color = Color.white;
        public void SetColor(Color color) => m_Color = color;
        public Color GetColor() => m_Color;
        public void SetAlpha(float alpha) => m_Color.a = alpha;
    }
}
