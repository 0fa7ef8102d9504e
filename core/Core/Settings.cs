/*
 * A settings registry built on BepInEx config. A module gets a SettingsPage from Settings.Page and
 * adds rows; each row binds a ConfigEntry under the page title and returns a Setting<T> handle
 * that holds a corrected copy of the value. Edits go to the config entry, whose SettingChanged
 * event drives Refresh, which raises the handle's Changed and then Settings.AnyChanged.
 * ModuleSetParity.ModuleRevision rises whenever modules or settings are added or removed.
 * SharedChestRange passes a chest range to the inventory add-on's setting whether or not that
 * setting has registered yet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace CyriBex.Core
{
    // Who may change a setting and when it applies. The 0 value is the ordinary per-player setting.
    public enum SettingPolicy { PerPlayer = 0, Local, LocalLobby, PerWorld, RestartOnly, Shared, Synced, UsableEverywhere }

    // A registered setting; the window reads the row data from here.
    public abstract class Setting
    {
        public SettingsPage Page { get; internal set; }
        public string Key { get; internal set; }
        public string Label { get; internal set; }
        public SettingPolicy Policy { get; internal set; }
        public float Min { get; internal set; }
        public float Max { get; internal set; }
        public float Step { get; internal set; }
        public string[] Options { get; internal set; }
        public string ZeroLabel { get; internal set; }
        public Setting<bool> Parent { get; internal set; }
        /// <summary>
        /// Example: key "range" on page "inventory" gives "inventory.range". Settings.Find splits
        /// at the first dot.
        /// </summary>
        public string QualifiedKey => Page.Id + "." + Key;

        // In the one-process world the local peer is the server, so its values are authoritative.
        private static bool Authority => ZNet.instance == null || ZNet.instance.IsServer();
        /// <summary>
        /// Away from the authority, Synced and Shared settings are read-only; every other policy
        /// stays editable.
        /// </summary>
        public bool Editable => Authority || (Policy != SettingPolicy.Synced && Policy != SettingPolicy.Shared);
        public bool ServerHasValue => Authority;

        internal abstract bool WriteText(string text);
    }

    // A live setting handle backed by a BepInEx config entry.
    public sealed class Setting<T> : Setting
    {
        private readonly ConfigEntry<T> _entry;
        private readonly Func<T, T> _fix;
        private T _value;

        public event Action Changed;
        public T Value => _value;

        internal Setting(ConfigEntry<T> entry, Func<T, T> fix)
        {
            _entry = entry;
            // Without a fix, values pass through unchanged.
            _fix = fix ?? (v => v);
            _value = _fix(entry.Value);
            // Writes the corrected value back so the config entry agrees with Value from the
            // start.
            entry.Value = _value;
            entry.SettingChanged += (sender, args) => Refresh();
        }

        // Writes as the settings window does: honours Editable and persists; Refresh raises the events.
        internal bool Write(T value)
        {
            if (!Editable) return false;
            // Setting the entry raises SettingChanged, which runs Refresh. The config is saved
            // here only when it does not already save on every set.
            _entry.Value = _fix(value);
            if (!Page.Config.SaveOnConfigSet) Page.Config.Save();
            return true;
        }

        // Follows the config entry while registered. A restart-only value is stored now and read at the next start.
        private void Refresh()
        {
            T value = _fix(_entry.Value);
            // Skips three cases: a handle that is no longer the registered one for its key, a
            // restart-only setting, and a write that leaves the corrected value unchanged. So
            // Changed fires only on a real change to a live setting.
            if (Settings.Find(QualifiedKey) != this || Policy == SettingPolicy.RestartOnly || EqualityComparer<T>.Default.Equals(value, _value)) return;
            _value = value;
            try { Changed?.Invoke(); }
            catch (Exception e) { MwLog.Warn("setting " + QualifiedKey + " handler failed: " + e.Message); }
            Settings.RaiseAnyChanged();
        }

        internal override bool WriteText(string text)
        {
            T value;
            // Text is parsed with the invariant culture. Text that does not convert returns false
            // and writes nothing.
            try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception) { return false; }
            return Write(value);
        }
    }

    // A row of the settings window: a setting, a button or a fold start/end.
    public sealed class SettingsRow
    {
        public string Kind;
        public string Key;
        public string Label;
        public string Text;
        public Setting Setting;
        public Action OnClick;
    }

    // One module's settings page; values persist in the module's config, section = page title.
    public sealed class SettingsPage
    {
        internal readonly ConfigFile Config;
        private readonly List<SettingsRow> _rows = new List<SettingsRow>();
        private readonly Dictionary<string, Setting> _settings = new Dictionary<string, Setting>();

        public string Id { get; }
        public string Title { get; }
        public IReadOnlyList<SettingsRow> Rows => _rows;

        internal SettingsPage(ConfigFile cfg, string id, string title)
        {
            Config = cfg;
            Id = id;
            Title = title;
        }

        public Setting<bool> Toggle(string key, string label, bool def = true, SettingPolicy policy = default, bool saved = true)
            => Add("toggle", key, label, def, policy, null);

        public Setting<float> Slider(string key, string label, float def, float min, float max, float step,
            SettingPolicy policy = default, bool saved = true)
        {
            // NaN falls back to the default, and the value is then clamped and snapped. Min, Max
            // and Step are stored for the window's slider.
            var setting = Add("slider", key, label, def, policy, v => SliderMath.Snap(float.IsNaN(v) ? def : v, min, max, step));
            setting.Min = min;
            setting.Max = max;
            setting.Step = step;
            return setting;
        }

        public Setting<string> Choice(string key, string label, string def, string[] options, SettingPolicy policy, bool saved = true)
        {
            // A value that is not one of the options falls back to the default.
            var setting = Add("choice", key, label, def, policy, v => Array.IndexOf(options, v) >= 0 ? v : def);
            setting.Options = options;
            return setting;
        }

        public Setting<string> Text(string key, string label, string def, SettingPolicy policy, bool saved)
            => Add("text", key, label, def, policy, v => v ?? "");

        public void Button(string key, string label, string buttonText, Action onClick)
            => _rows.Add(new SettingsRow { Kind = "button", Key = key, Label = label, Text = buttonText, OnClick = onClick });

        public void Key(string key, string keysId, string label, bool saved)
        {
            // If Keys.Register has not run for keysId yet, the default chord is empty. The row's
            // Text carries the hotkey id, and the binding lets Keys.Poll read this setting's
            // chord.
            var setting = Add("key", key, label, Keys.DefaultChord(keysId), default, v => v ?? "");
            _rows[_rows.Count - 1].Text = keysId;
            Keys.Bind(keysId, setting);
        }

        /// <summary>
        /// A null title closes the current fold.
        /// </summary>
        public void Fold(string title) => _rows.Add(new SettingsRow { Kind = title == null ? "fold-end" : "fold", Label = title });

        public void Depends(Setting<float> child, Setting<bool> parent) => child.Parent = parent;

        public void LabelZero(Setting<float> setting, string text) => setting.ZeroLabel = text;

        internal Setting Get(string key) => _settings.TryGetValue(key, out var setting) ? setting : null;

        private Setting<T> Add<T>(string kind, string key, string label, T def, SettingPolicy policy, Func<T, T> fix)
        {
            // A key already registered with the same type returns the existing handle and adds no
            // row.
            if (_settings.TryGetValue(key, out var known) && known is Setting<T> same) return same;
            // Config.Bind uses the page title as the section and the label as the description.
            var setting = new Setting<T>(Config.Bind(Title, key, def, label), fix)
            {
                Page = this, Key = key, Label = label, Policy = policy,
            };
            _settings[key] = setting;
            _rows.Add(new SettingsRow { Kind = kind, Key = key, Label = label, Setting = setting });
            // Each new setting bumps the revision and lets SharedChestRange pick out its range
            // setting.
            ModuleSetParity.Bump();
            SharedChestRange.Registered(setting);
            return setting;
        }
    }

    // The registry of settings pages.
    public static class Settings
    {
        private static readonly Dictionary<string, SettingsPage> ById = new Dictionary<string, SettingsPage>();

        public static event Action AnyChanged;
        public static IEnumerable<SettingsPage> Pages => ById.Values;

        // A page lives until its module ends.
        public static SettingsPage Page(ConfigFile cfg, string id, string title)
        {
            // The same id with the same config file returns the existing page. A different config
            // file replaces the page under that id.
            if (ById.TryGetValue(id, out var page) && page.Config == cfg) return page;
            var created = page = new SettingsPage(cfg, id, title);
            ById[id] = created;
            ModuleSetParity.Bump();
            Ledger.Add("settings page " + id, () =>
            {
                // Removes only the page this call created, so ending a module whose page was
                // replaced leaves the newer page in place.
                if (ById.TryGetValue(id, out var current) && current == created) ById.Remove(id);
                ModuleSetParity.Bump();
            });
            return page;
        }

        public static void DropRetired(ConfigFile cfg, string[] keys)
        {
            // Drops orphaned config values whose key is in the list, and saves only when something
            // was dropped.
            var dropped = Orphans(cfg, d => Array.IndexOf(keys, d.Key) >= 0);
            if (dropped.Count > 0) cfg.Save();
        }

        public static object Find(string qualifiedKey)
        {
            int dot = qualifiedKey == null ? -1 : qualifiedKey.IndexOf('.');
            if (dot <= 0) return null;
            // Returns the Setting object, or null when there is no dot, the dot comes first, or
            // the page or key is unknown.
            return ById.TryGetValue(qualifiedKey.Substring(0, dot), out var page) ? page.Get(qualifiedKey.Substring(dot + 1)) : null;
        }

        internal static void RaiseAnyChanged()
        {
            try { AnyChanged?.Invoke(); }
            catch (Exception e) { MwLog.Warn("settings change handler failed: " + e.Message); }
        }

        // Removes and returns the orphaned config values whose definition matches.
        internal static List<string> Orphans(ConfigFile cfg, Func<ConfigDefinition, bool> match)
        {
            // The matches are copied to a list first, so removing entries does not change the
            // sequence being read.
            var found = cfg.OrphanedEntries.Where(p => match(p.Key)).ToList();
            foreach (var pair in found) cfg.OrphanedEntries.Remove(pair.Key);
            return found.Select(p => p.Value).ToList();
        }
    }

    public static class SliderMath
    {
        // Clamps, then snaps to the nearest step from min.
        public static float Snap(float value, float min, float max, float step)
        {
            if (float.IsNaN(value)) return min;
            value = Mathf.Clamp(value, min, max);
            if (step <= 0f) return value;
            // The rounding is done in double, and Math.Round sends halves to even. Example: value
            // 7.3 with min 0 and step 0.5 gives 14.6, which rounds to 15, so the result is 7.5.
            // Value 2 with min 1 and step 2 gives 0.5, which rounds to 0, so the result is 1.
            double snapped = min + Math.Round((value - min) / (double)step) * step;
            // Rounding to four decimals trims float error left by the step arithmetic. The final
            // clamp keeps a snapped value from passing max.
            return Mathf.Clamp((float)Math.Round(snapped, 4), min, max);
        }
    }

    // The chest range the inventory add-on shares when it is installed.
    public static class SharedChestRange
    {
        private const string InventoryGuid = "miteren.cyribex.inventory";
        private const string RangeKey = "inventory.chest_range";
        private static float? _offered;

        public static event Action Changed;
        public static bool InventoryInstalled => Chainloader.PluginInfos.ContainsKey(InventoryGuid);
        public static float? Value => (Settings.Find(RangeKey) as Setting<float>)?.Value;

        public static float Clamp(float value) => Mathf.Clamp(value, 5f, 64f);

        public static object TakeRetired(ConfigFile cfg, string key)
        {
            var values = Settings.Orphans(cfg, d => d.Key == key);
            if (values.Count == 0) return null;
            cfg.Save();
            // Returns the first matching orphaned value as a float, or null if nothing matched or
            // it does not parse. The file is saved once an orphan has been removed.
            return float.TryParse(values[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;
        }

        // The value is written into the add-on's range setting, now or when it registers.
        public static void Offer(float value)
        {
            // Once the setting is registered, the value goes through Write and so honours
            // Editable. Before that it is kept, already clamped, for Registered.
            if (Settings.Find(RangeKey) is Setting<float> range) range.Write(Clamp(value));
            else _offered = Clamp(value);
        }

        internal static void Registered(Setting setting)
        {
            if (!(setting is Setting<float> range) || setting.QualifiedKey != RangeKey) return;
            range.Changed += () => Changed?.Invoke();
            // Applies any pending offer and clears it, then raises Changed so listeners read the
            // newly registered value.
            if (_offered.HasValue) range.Write(_offered.Value);
            _offered = null;
            Changed?.Invoke();
        }
    }

    public enum ModulePresence { Unknown, Present, Unsupported }

    // Which modules run where; the local peer is the server in the one-process world.
    public static class ModuleSetParity
    {
        public static int ModuleRevision { get; private set; }
        public static bool ServerLacksCyriBex => false;

        /// <summary>
        /// On a client the server's modules are Unknown. Elsewhere, including a one-process world,
        /// a module is Present when it runs here.
        /// </summary>
        public static ModulePresence ServerModule(string moduleId)
            => ZNet.instance != null && !ZNet.instance.IsServer() ? ModulePresence.Unknown
                : ModuleLife.IsRunning(moduleId) ? ModulePresence.Present : ModulePresence.Unsupported;

        /// <summary>
        /// A changed revision means modules, pages or settings were added or removed since it was
        /// last read.
        /// </summary>
        internal static void Bump() => ModuleRevision++;
    }
}
