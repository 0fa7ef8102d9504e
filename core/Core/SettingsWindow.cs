/*
 * Builds one settings page into a window. Open finds the page by id and clears any earlier
 * window's state. It then turns each row into a labelled line holding a toggle, text field,
 * segmented choice or button, and every edit goes through Write as text. Each row bound to a
 * setting gets a CanvasGroup stored in Rows, and Sync, subscribed to Settings.AnyChanged, switches
 * those groups between enabled and disabled. Closed drops that subscription and empties Rows, so
 * it has to run before every rebuild and whenever the window goes away.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyriBex.UI;
using UnityEngine;

namespace CyriBex.Core
{
    // The settings window: one page's rows in order, each control writing through Write.
    public static class SettingsWindow
    {
        static KitWindow _window;
        /// <summary>
        /// Pairs each bound setting with the CanvasGroup on its line, so Sync can flip interactable
        /// per row; only Open fills it and only Closed empties it.
        /// </summary>
        static readonly List<KeyValuePair<Setting, CanvasGroup>> Rows = new List<KeyValuePair<Setting, CanvasGroup>>();

        public static bool IsOpen => _window != null;

        /// <summary>
        /// Every control turns its value into text before calling this; a null setting is skipped,
        /// not written.
        /// </summary>
        public static void Write(Setting setting, string text) => setting?.WriteText(text);

        public static void Open(string pageId)
        {
            // An unknown id leaves any open window untouched, because the return comes before
            // Close.
            var page = Settings.Pages.FirstOrDefault(p => p.Id == pageId);
            if (page == null) return;
            Close();
            Closed(); // also when the last window went without closing
            // Closed is handed to the window as its close callback, so Rows and the AnyChanged
            // subscription are released however the window ends.
            _window = KitWindow.Make(page.Title, 520f, Closed);
            var list = Kit.List(_window.GetComponent<KitPanel>().Content, 480f);
            foreach (var row in page.Rows)
            {
                // A fold row only draws a section header and a fold-end row draws nothing; neither
                // gets a line, a control or a Rows entry.
                if (row.Kind == "fold") Kit.Section(list.Content, row.Label);
                if (row.Kind == "fold" || row.Kind == "fold-end") continue;
                var line = Kit.Node(row.Key, list.Content);
                Kit.Line(line, 0f, 8f, TextAnchor.MiddleLeft);
                Kit.Size(line, -1f, -1f, Theme.ControlHeight, -1f);
                if (row.Kind == "toggle")
                {
                    // Toggles write "true" or "false"; the cast expects toggle rows to carry a
                    // Setting<bool>.
                    var toggle = Kit.Toggle(line.transform, row.Label, ((Setting<bool>)row.Setting).Value, v => Write(row.Setting, v ? "true" : "false"));
                    Kit.Size(toggle.gameObject, -1f, -1f, Theme.ControlHeight, Theme.ControlHeight).flexibleWidth = 1f;
                }
                else Control(line.transform, row);
                // Rows without a setting, such as buttons, get no CanvasGroup, so Sync never
                // disables them.
                if (row.Setting != null) Rows.Add(new KeyValuePair<Setting, CanvasGroup>(row.Setting, line.AddComponent<CanvasGroup>()));
            }
            // Subscribing once all rows are in Rows and then calling Sync sets the starting
            // enabled state before any change arrives.
            Settings.AnyChanged += Sync;
            Sync();
        }

        internal const string CommandName = "mw.settings";

        // The console command opens a page by its id; any other word answers the ids there are.
        internal static void Command(Terminal.ConsoleEventArgs args)
        {
            // A missing argument counts as an empty id. Any id that no page has prints the usage
            // line built from every page id, for example "usage: mw.settings <a | b>".
            string id = args.Length > 1 ? args[1] : "";
            if (Settings.Pages.Any(p => p.Id == id)) Open(id);
            else args.Context.AddString("usage: " + CommandName + " <" + string.Join(" | ", Settings.Pages.Select(p => p.Id)) + ">");
        }

        public static void Close()
        {
            if (_window != null) _window.Close();
        }

        static void Control(Transform line, SettingsRow row)
        {
            // The label takes the line's spare width.
            Kit.Size(Kit.Label(line, "Label", row.Label).gameObject, -1f, -1f, -1f, -1f).flexibleWidth = 1f;
            switch (row.Kind)
            {
                case "slider":
                    var slider = (Setting<float>)row.Setting;
                    KitTextField field = null;
                    // field is declared before the lambda so the callback can refer to it. After
                    // the write, the text is reset to what the setting now holds, not what was
                    // typed.
                    field = Kit.TextField(line, Shown(slider), text =>
                    {
                        // Typing the ZeroLabel itself writes 0, so the label round-trips: with
                        // ZeroLabel "Off", entering "Off" stores 0 and the field shows "Off"
                        // again.
                        Write(slider, slider.ZeroLabel != null && text == slider.ZeroLabel ? "0" : text);
                        field.Value = Shown(slider);
                    });
                    break;
                case "choice":
                    var choice = (Setting<string>)row.Setting;
                    // A value not among Options gives index -1, so no chip starts selected.
                    Kit.Segmented(line, choice.Options, Array.IndexOf(choice.Options, choice.Value), i => Write(choice, choice.Options[i]));
                    break;
                case "text":
                case "key":
                    Kit.TextField(line, ((Setting<string>)row.Setting).Value, text => Write(row.Setting, text));
                    break;
                case "button":
                    Kit.Button(line, row.Text, row.OnClick);
                    break;
            }
        }

        /// <summary>
        /// Zero shows as ZeroLabel when one is set. Other values use the invariant culture, so 0.5
        /// shows as "0.5" and never "0,5".
        /// </summary>
        static string Shown(Setting<float> setting)
            => setting.Value == 0f && setting.ZeroLabel != null ? setting.ZeroLabel : setting.Value.ToString(CultureInfo.InvariantCulture);

        // A row takes input while its setting is editable and its Depends parent is on.
        static void Sync()
        {
            // A row is enabled only when its setting is Editable and it has no Parent or its
            // Parent's value is true; rows with a null group are skipped.
            foreach (var row in Rows)
                if (row.Value != null) row.Value.interactable = row.Key.Editable && (row.Key.Parent == null || row.Key.Parent.Value);
        }

        /// <summary>
        /// Removing a handler that is not subscribed does nothing, so Open can call this even when
        /// no window existed.
        /// </summary>
        static void Closed()
        {
            Settings.AnyChanged -= Sync;
            Rows.Clear();
            _window = null;
        }
    }
}
