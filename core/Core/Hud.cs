/*
 * Runs three per-frame services that CorePlugin.Update polls and CorePlugin.OnDestroy cleans up.
 * Keys fires a registered action when its chord is pressed, taking the chord from a bound setting
 * or else the default. HudDock gathers text from tracked callbacks into one label on the HUD.
 * MapHide hides the small minimap while the inventory is open and a window covers the right
 * region. WindowNotice forwards notices to whatever handler the open window has set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.UI;
using TMPro;
using UnityEngine;

namespace CyriBex.Core
{
    // Global hotkeys with chords such as "Ctrl+B"; a page's Key row rebinds them through the config.
    public static class Keys
    {
        private static readonly Dictionary<string, KeyValuePair<string, Action>> Registered = new Dictionary<string, KeyValuePair<string, Action>>();
        private static readonly Dictionary<string, Setting<string>> Bindings = new Dictionary<string, Setting<string>>();

        public static void Register(string id, string defaultChord, Action onPressed)
        {
            // Registering an id again replaces its default chord and action. The Ledger entry
            // removes the hotkey when the registering module ends.
            Registered[id] = new KeyValuePair<string, Action>(defaultChord, onPressed);
            Ledger.Add("hotkey " + id, () => Registered.Remove(id));
        }

        internal static string DefaultChord(string id) => Registered.TryGetValue(id, out var entry) ? entry.Key : "";

        internal static void Bind(string id, Setting<string> binding) => Bindings[id] = binding;

        internal static void Poll()
        {
            // Iterates over a copy so an action may register or remove hotkeys. A setting bound by
            // a page's Key row overrides the default chord.
            foreach (var pair in Registered.ToArray())
            {
                string chord = Bindings.TryGetValue(pair.Key, out var binding) ? binding.Value : pair.Value.Key;
                if (!Pressed(chord)) continue;
                try { pair.Value.Value?.Invoke(); }
                catch (Exception e) { MwLog.Warn("hotkey " + pair.Key + " failed: " + e.Message); }
            }
        }

        // The last part goes down this frame while every other part is held.
        private static bool Pressed(string chord)
        {
            if (string.IsNullOrWhiteSpace(chord)) return false;
            var parts = chord.Split('+');
            for (int i = 0; i < parts.Length - 1; i++)
                if (!Held(parts[i].Trim())) return false;
            // Example: "Ctrl+Shift+B" needs either Control key and either Shift key held, plus B
            // pressed this frame. A lone "B" needs only the press.
            return Code(parts[parts.Length - 1].Trim(), out var main) && Input.GetKeyDown(main);
        }

        private static bool Held(string part)
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl": case "control": return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
                case "shift": return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                case "alt": return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
                default: return Code(part, out var code) && Input.GetKey(code);
            }
        }

        private static bool Code(string name, out KeyCode code)
        {
            // A single digit maps to the top-row key, so "1" becomes Alpha1. Longer names that
            // start with a digit, such as "10", are rejected rather than read by Enum.TryParse as
            // a numeric KeyCode.
            if (name.Length == 1 && char.IsDigit(name[0])) name = "Alpha" + name;
            code = KeyCode.None;
            return name.Length > 0 && !char.IsDigit(name[0]) && Enum.TryParse(name, true, out code);
        }
    }

    // HUD lines polled every frame and shown one per line on a text under the game's HUD.
    public static class HudDock
    {
        private static readonly List<KeyValuePair<string, Func<string>>> Tracked = new List<KeyValuePair<string, Func<string>>>();
        private static readonly List<string> Shown = new List<string>();
        private static TextMeshProUGUI _text;

        public static void Track(string id, Func<string> line)
        {
            // Tracking an id again replaces its callback; a null callback only removes it.
            Untrack(id);
            if (line != null) Tracked.Add(new KeyValuePair<string, Func<string>>(id, line));
        }

        public static void Untrack(string id) => Tracked.RemoveAll(p => p.Key == id);

        internal static void Poll()
        {
            Shown.Clear();
            // Every callback runs each frame, and empty results add no line. A throwing callback
            // is passed to MwLog.WarnOnce under a key built from its id.
            foreach (var pair in Tracked.ToArray())
            {
                try
                {
                    string text = pair.Value();
                    if (!string.IsNullOrEmpty(text)) Shown.Add(text);
                }
                catch (Exception e) { MwLog.WarnOnce("hud." + pair.Key, "HUD line " + pair.Key + " failed: " + e.Message); }
            }
            // The label is created lazily, on the first frame that has text while the HUD exists.
            // If Unity destroys it along with the HUD, the null check lets it be created again.
            if (_text == null && Shown.Count > 0 && Hud.instance != null)
            {
                _text = Kit.Label(Hud.instance.transform, "CyriBex.HudDock");
                HudText.Style(_text, false, false);
            }
            if (_text == null) return;
            _text.text = string.Join("\n", Shown);
            // The label is hidden while no line has text.
            _text.gameObject.SetActive(Shown.Count > 0);
        }

        internal static void Destroy()
        {
            if (_text != null) UnityEngine.Object.Destroy(_text.gameObject);
            _text = null;
        }
    }

    public enum HudRegion { None, Right }

    // Which window covers which HUD region while the inventory is open.
    public static class MapHide
    {
        private static readonly Dictionary<string, KeyValuePair<GameObject, HudRegion>> Covers =
            new Dictionary<string, KeyValuePair<GameObject, HudRegion>>();

        // A null window (or no region) releases the owner's cover.
        public static void CoverInventoryWindow(string owner, GameObject window, HudRegion region)
        {
            // Each owner has one cover, so a new call replaces that owner's earlier window.
            if (window == null || region == HudRegion.None) Covers.Remove(owner);
            else Covers[owner] = new KeyValuePair<GameObject, HudRegion>(window, region);
        }

        // The small minimap sits in the right region: hidden while the inventory is open and a covering window is active.
        private static GameObject _hidden;

        internal static void Poll()
        {
            bool covered = InventoryGui.IsVisible() && Covers.Values.Any(c => c.Value == HudRegion.Right && c.Key != null && c.Key.activeInHierarchy);
            GameObject map = Minimap.instance == null ? null : Minimap.instance.m_smallRoot;
            // Only a minimap that is currently active is hidden and remembered, so Release
            // re-enables just what this code turned off.
            if (covered && _hidden == null && map != null && map.activeSelf) { map.SetActive(false); _hidden = map; }
            if (!covered) Release();
        }

        internal static void Release()
        {
            if (_hidden != null) _hidden.SetActive(true);
            _hidden = null;
        }
    }

    // Short notices shown by whichever window is open.
    public static class WindowNotice
    {
        public static Action<string> Handler { get; set; }

        /// <summary>
        /// With no handler set, the notice is dropped.
        /// </summary>
        public static void Show(string text) => Handler?.Invoke(text);
    }
}
