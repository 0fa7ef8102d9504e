/*
 * Lets features register named surfaces that can be shown either in a host panel's tab strip or in
 * a window of their own, and manages those windows, gamepad focus and the key hint bar.
 * Registrations live in a static list shared by every host strip. Each strip re-syncs its tabs
 * every frame, keeps one active surface in the host's Content, and tears the previous one down
 * through its Hide callback before the next Build. KitWindow keeps a static list of enabled
 * windows that Escape handling, WindowInput and ScreenWindows all read. KeyHints keeps its owners
 * in order and always draws only the most recent owner's hints.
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
    // A tab strip in a host panel's head that shows registered surfaces in the panel's Content.
    public sealed class KitHostStrip : MonoBehaviour
    {
        /// <summary>
        /// Holds the callbacks given to Register. Visible, Badge, Enabled and Resume are polled,
        /// and the others run when the surface opens or closes.
        /// </summary>
        sealed class Surface
        {
            public string Id, Title, Glyph;
            public Action<RectTransform> Build;
            public Action Hide;
            public Func<bool> Visible, Resume, Enabled;
            public Func<string> Badge;
            public Action Opened;
            public int Order;
            public float Width;
        }

        /// <summary>
        /// Shared by every strip and kept sorted by Order, so a tab's sibling index follows the
        /// surface's place in this list.
        /// </summary>
        static readonly List<Surface> Surfaces = new List<Surface>();
        /// <summary>
        /// Maps a surface id to its open window, and each entry is removed by that window's close
        /// callback.
        /// </summary>
        static readonly Dictionary<string, KitWindow> Windows = new Dictionary<string, KitWindow>();

        KitPanel _host;
        KitTabStrip _tabs;
        /// <summary>
        /// Tabs are created lazily in Sync, one per surface id for this strip.
        /// </summary>
        readonly Dictionary<string, KitTab> _tabOf = new Dictionary<string, KitTab>();

        public string Active { get; private set; }
        public Transform End { get; private set; }
        // The host came back after being hidden and the open surface is still to be reopened.
        public bool ReopenPending { get; private set; }

        // Registers (or replaces) a surface; visible null means always shown, resume null means always rebuild.
        public static void Register(string id, string title, string glyph, Action<RectTransform> build, Action hide,
            Func<bool> visible, int order, Func<string> badge, Func<bool> enabled, Action opened, float width, Func<bool> resume)
        {
            // Removing first makes a repeated id replace the old entry. List.Sort is not stable,
            // so surfaces with equal Order keep no fixed relative order.
            Surfaces.RemoveAll(s => s.Id == id);
            Surfaces.Add(new Surface { Id = id, Title = title, Glyph = glyph, Build = build, Hide = hide, Visible = visible, Order = order,
                Badge = badge, Enabled = enabled, Opened = opened, Width = width, Resume = resume });
            Surfaces.Sort((a, b) => a.Order.CompareTo(b.Order));
        }

        // Opens a registered surface in a window of its own.
        public static void OpenWindow(string id, float width)
        {
            var surface = Surfaces.Find(s => s.Id == id);
            if (surface == null) return;
            // Unity's overloaded equality treats a destroyed window as null, so a stale entry
            // falls through and a new window is built. A live one is just brought to the front.
            if (Windows.TryGetValue(id, out var open) && open != null)
            {
                open.transform.SetAsLastSibling();
                return;
            }
            // A width of 0 or less falls back to the registered width. Closing the window drops
            // its map entry and then runs the surface's Hide.
            var window = KitWindow.Make(surface.Title, width > 0f ? width : surface.Width, () => { Windows.Remove(id); Call(surface.Hide, id); });
            Windows[id] = window;
            surface.Build?.Invoke(window.GetComponent<KitPanel>().Content);
            Call(surface.Opened, id);
        }

        internal void Setup(KitPanel host, KitTabStrip tabs, Transform end)
        {
            _host = host; _tabs = tabs; End = end;
            // Building the tabs here means they exist before the first Update.
            Sync();
        }

        // Shows the surface in the host's Content: the last one is hidden and the new one built,
        // unless it is the open one and its resume keeps the body as it is.
        public void Open(string id)
        {
            var surface = Surfaces.Find(s => s.Id == id);
            if (surface == null || !Shown(surface)) return;
            // Resume is consulted only when the same surface is already active and has a resume
            // callback. True keeps the current body and only refreshes the tabs.
            if (Active == id && surface.Resume != null && Resume(surface)) { Sync(); return; }
            // Close must empty Content and run the old Hide before Active changes, and Sync marks
            // the new tab open before Build fills Content.
            Close();
            Active = id;
            Sync();
            surface.Build?.Invoke(_host.Content);
            Call(surface.Opened, id);
        }

        void Close()
        {
            if (Active == null) return;
            var last = Surfaces.Find(s => s.Id == Active);
            // Active is cleared before Hide runs, so the old surface is no longer active while
            // Hide runs.
            Active = null;
            if (last != null) Call(last.Hide, last.Id);
            var content = _host.Content;
            for (int i = content.childCount - 1; i >= 0; i--)
            {
                var child = content.GetChild(i).gameObject;
                // Destroy only takes effect at the end of the frame, so children are deactivated
                // first to drop them from view and layout at once. Iterating backwards keeps the
                // remaining indexes valid.
                child.SetActive(false);
                Destroy(child);
            }
        }

        static bool Resume(Surface surface)
        {
            // A throwing resume counts as false, so the surface is rebuilt.
            try { return surface.Resume(); }
            catch (Exception e) { MwLog.WarnOnce("ui.resume." + surface.Id, "Surface " + surface.Id + " could not resume: " + e.Message); return false; }
        }

        static void Call(Action action, string id)
        {
            try { action?.Invoke(); }
            catch (Exception e) { MwLog.WarnOnce("ui.surface." + id, "Surface " + id + ": " + e.Message); }
        }

        static bool Shown(Surface surface)
        {
            // A throwing visibility check hides the surface rather than failing the whole strip.
            try { return surface.Visible == null || surface.Visible(); }
            catch (Exception) { return false; }
        }

        void OnDisable()
        {
            // Only records that a reopen is due, and the next Update after the host is enabled
            // again does the reopening.
            if (Active != null) ReopenPending = true;
        }

        void Update()
        {
            Sync();
            // An active id that is not shown, or is no longer registered, falls over to the first
            // visible surface in Order. If no surface is visible, the body is closed.
            if (Active != null && !Shown(Surfaces.Find(s => s.Id == Active) ?? new Surface { Visible = () => false }))
            {
                var next = Surfaces.Find(Shown);
                if (next != null) Open(next.Id); else Close();
            }
            if (!ReopenPending) return;
            ReopenPending = false;
            // Open on the active id uses Resume when the surface has one, so a resumable body
            // survives the host being hidden.
            if (Active != null) Open(Active);
        }

        // One tab per registered surface, in order, shown while its surface is visible.
        void Sync()
        {
            if (_tabs == null) return;
            for (int i = 0; i < Surfaces.Count; i++)
            {
                var surface = Surfaces[i];
                if (!_tabOf.TryGetValue(surface.Id, out var tab) || tab == null)
                {
                    string id = surface.Id;
                    tab = _tabs.Tab(Kit.Glyph(surface.Glyph) + " " + surface.Title, () => Open(id));
                    _tabOf[id] = tab;
                }
                bool shown = Shown(surface);
                if (tab.gameObject.activeSelf != shown) tab.gameObject.SetActive(shown);
                // Hidden tabs keep their slots, so index i always matches Surfaces[i].
                if (tab.transform.GetSiblingIndex() != i) tab.transform.SetSiblingIndex(i);
                string badge = surface.Badge == null ? null : surface.Badge();
                // A non-empty badge is appended after the title. For example, a title of Build
                // with a badge of 3 ends in "Build 3".
                string label = Kit.Glyph(surface.Glyph) + " " + surface.Title + (string.IsNullOrEmpty(badge) ? "" : " " + badge);
                // Each property is assigned only when it changed, because this runs every frame.
                if (tab.Label != label) tab.Label = label;
                bool locked = surface.Enabled != null && !surface.Enabled();
                if (tab.Locked != locked) tab.Locked = locked;
                if (tab.Open != (surface.Id == Active)) tab.Open = surface.Id == Active;
            }
        }
    }

    // Ties a panel into one of the inventory's gamepad groups: the panel's first control takes
    // the pad when that group becomes active.
    public sealed class KitInventoryGroup : MonoBehaviour
    {
        InventoryGui _gui;
        int _group;
        bool _wasActive;

        /// <summary>
        /// Attaching again to the same panel reuses its link and only updates the group and the
        /// seed.
        /// </summary>
        public static void Attach(InventoryGui gui, int groupIndex, KitPanel panel, bool select)
        {
            if (panel == null) return;
            var link = panel.GetComponent<KitInventoryGroup>();
            if (link == null) link = panel.gameObject.AddComponent<KitInventoryGroup>();
            link._gui = gui;
            link._group = groupIndex;
            // When select is false and the group is already active, the link starts as already
            // active, so Update does not take the selection. When select is true, the link starts
            // inactive, so the next Update selects.
            link._wasActive = !select && gui != null && gui.ActiveGroup == groupIndex;
        }

        public static void Detach(KitPanel panel)
        {
            if (panel == null) return;
            var link = panel.GetComponent<KitInventoryGroup>();
            if (link != null) Destroy(link);
        }

        void Update()
        {
            bool now = _gui != null && _gui.ActiveGroup == _group && ZInput.IsGamepadActive();
            // Selects only on the frame the group turns active with a gamepad in use, not on every
            // frame.
            if (now && !_wasActive) SelectFirst();
            _wasActive = now;
        }

        void SelectFirst()
        {
            var events = EventSystem.current;
            if (events == null) return;
            var current = events.currentSelectedGameObject;
            // A selection already inside this panel is kept as long as it is active.
            if (current != null && current.transform.IsChildOf(transform) && current.activeInHierarchy) return;
            // Without the true argument, only active controls are searched, in hierarchy order.
            // The first one that can be interacted with and has navigation wins.
            foreach (var control in GetComponentsInChildren<Selectable>())
                if (control.IsInteractable() && control.navigation.mode != Navigation.Mode.None) { control.Select(); return; }
        }
    }

    // A Kit window on the screen canvas; Escape closes the topmost one.
    public sealed class KitWindow : MonoBehaviour
    {
        /// <summary>
        /// Enabled windows in the order they were enabled, so the last entry is treated as the
        /// topmost.
        /// </summary>
        internal static readonly List<KitWindow> Open = new List<KitWindow>();
        internal Action Closed;

        // A centred panel on the screen canvas with a close button; closed runs once when it closes.
        internal static KitWindow Make(string title, float width, Action closed)
        {
            var panel = Kit.Panel(Kit.ScreenRoot(), title, width);
            var rect = (RectTransform)panel.transform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            // Keeps the panel's width and fixes the height at 560, centred on the screen.
            rect.sizeDelta = new Vector2(rect.sizeDelta.x, 560f);
            var window = panel.gameObject.AddComponent<KitWindow>();
            window.Closed = closed;
            var close = Kit.Button(panel.Head, "", window.Close);
            close.Glyph = "close";
            close.Square = close.Compact = true;
            close.HoverName = Lang.T("ui.close", "Close");
            return window;
        }

        /// <summary>
        /// The list follows enabling and disabling, so a deactivated window leaves it at once.
        /// </summary>
        void OnEnable() => Open.Add(this);
        void OnDisable() => Open.Remove(this);

        void Update()
        {
            // Only the last window in Open reacts to Escape.
            if (Open.Count > 0 && Open[Open.Count - 1] == this && Input.GetKeyDown(KeyCode.Escape)) Close();
        }

        public void Close()
        {
            // Unity's equality lets Close be called on a window that is already destroyed without
            // error.
            if (this == null) return;
            var closed = Closed;
            // Clearing Closed first makes the callback run once even if Close is called again.
            Closed = null;
            // Deactivating runs OnDisable now, so the window has left Open before the callback
            // runs.
            gameObject.SetActive(false);
            Destroy(gameObject);
            closed?.Invoke();
        }
    }

    // A modal box with a body and buttons that close it.
    public sealed class KitDialog : MonoBehaviour
    {
        KitPanel _panel;
        public Transform Body => _panel.Content;

        internal void Setup(KitPanel panel) => _panel = panel;

        /// <summary>
        /// Closing goes through the KitWindow on the same object, which must be present.
        /// </summary>
        public void Close() { if (this != null) GetComponent<KitWindow>().Close(); }

        /// <summary>
        /// Every button added this way closes the dialog when pressed.
        /// </summary>
        public KitButton AddButton(string label) => Kit.Button(_panel.Foot, label, Close);
    }

    public static class WindowInput
    {
        // True while a Kit window or dialog is open and takes input.
        public static bool AnyWindowOpen => KitWindow.Open.Count > 0;
    }

    public static class ScreenWindows
    {
        // Another window moved: the screen windows lay themselves out again.
        public static void Invalidate()
        {
            // Marks each open window for a rebuild in the next layout pass.
            foreach (var window in KitWindow.Open) LayoutRebuilder.MarkLayoutForRebuild((RectTransform)window.transform);
        }
    }

    public sealed class KeyHint
    {
        public string Key { get; }
        public string Label { get; }
        // Key names an input button of the game rather than a key cap text.
        public bool IsNative { get; }

        public KeyHint(string key, string label, bool native = false) { Key = key; Label = label; IsNative = native; }

        public static KeyHint Native(string button, string label) => new KeyHint(button, label, true);

        public string Cap
        {
            get
            {
                // Non-native keys are shown as they are, and native buttons with no mapping also
                // fall back to their name.
                if (!IsNative) return Key;
                switch (Key)
                {
                    case "JoyTabLeft": return "LB";
                    case "JoyTabRight": return "RB";
                    case "JoyButtonA": return "A";
                    case "JoyButtonB": return "B";
                    case "JoyButtonX": return "X";
                    case "JoyButtonY": return "Y";
                    default: return Key;
                }
            }
        }
    }

    // The key hint bar at the bottom of the screen; the latest owner's hints are shown.
    public static class KeyHints
    {
        /// <summary>
        /// Acts as an ordered stack of owners, and only the last entry is drawn.
        /// </summary>
        static readonly List<KeyValuePair<string, List<KeyHint>>> Shown = new List<KeyValuePair<string, List<KeyHint>>>();
        static RectTransform _bar;

        public static void Show(string owner, List<KeyHint> hints)
        {
            // Showing again moves the owner to the top. The hints list is copied, so later changes
            // to the caller's list do not reach the bar.
            Shown.RemoveAll(e => e.Key == owner);
            Shown.Add(new KeyValuePair<string, List<KeyHint>>(owner, new List<KeyHint>(hints ?? new List<KeyHint>())));
            Paint();
        }

        public static void Hide(string owner)
        {
            // The bar is redrawn only when an entry was actually removed.
            if (Shown.RemoveAll(e => e.Key == owner) > 0) Paint();
        }

        public static bool Shows(string owner) => Shown.Exists(e => e.Key == owner);

        static void Paint()
        {
            // The bar is rebuilt from nothing each time, and it disappears when no owner remains.
            if (_bar != null) UnityEngine.Object.Destroy(_bar.gameObject);
            _bar = null;
            if (Shown.Count == 0) return;
            var hints = Shown[Shown.Count - 1].Value;
            var pairs = new string[hints.Count][];
            for (int i = 0; i < hints.Count; i++) pairs[i] = new[] { hints[i].Cap, hints[i].Label };
            _bar = Kit.KeyHints(Kit.ScreenRoot(), pairs, false);
            _bar.anchorMin = _bar.anchorMax = _bar.pivot = new Vector2(0.5f, 0f);
            // The bar is anchored to the bottom centre, 16 units above the edge.
            _bar.anchoredPosition = new Vector2(0f, 16f);
        }
    }

    public enum WindowHintContext { Keyboard, Pad }

    public static class WindowHintRules
    {
        // The usual hints of a Kit window: select and close.
        public static IEnumerable<KeyHint> Entries(WindowHintContext context, bool select, bool close)
        {
            bool pad = context == WindowHintContext.Pad;
            // Select comes before close. The gamepad uses the native A and B buttons, and the
            // keyboard uses Enter and Esc.
            if (select) yield return pad ? KeyHint.Native("JoyButtonA", Lang.T("ui.hint_select", "Select")) : new KeyHint("Enter", Lang.T("ui.hint_select", "Select"));
            if (close) yield return pad ? KeyHint.Native("JoyButtonB", Lang.T("ui.hint_close", "Close")) : new KeyHint("Esc", Lang.T("ui.hint_close", "Close"));
        }
    }
}
