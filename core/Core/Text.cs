/*
 * Three small shared services. MwLog writes through one lazily created log source and can hold
 * back repeated warnings by key. Lang formats a fallback text with its arguments and carries a
 * change event. Theme holds the palette and sizes the UI components read, and maps each text role
 * to a font size and colour.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using TMPro;
using UnityEngine;

namespace CyriBex.Core
{
    // The shared "CyriBex" log source.
    public static class MwLog
    {
        /// <summary>
        /// Created on first use by the Log property, so no source is registered until something
        /// logs.
        /// </summary>
        private static ManualLogSource _log;
        /// <summary>
        /// Keys already warned about; the set only grows, so each key warns at most once for as
        /// long as the process runs.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>();

        private static ManualLogSource Log => _log ?? (_log = BepInEx.Logging.Logger.CreateLogSource("CyriBex"));

        public static void Debug(string message) => Log.LogDebug(message);
        public static void Info(string message) => Log.LogInfo(message);
        public static void Warn(string message) => Log.LogWarning(message);
        public static void Error(string message) => Log.LogError(message);

        public static void WarnOnce(string key, string message)
        {
            // HashSet.Add returns false for a key already present, so a second call with the same
            // key stays silent even with a different message.
            if (Warned.Add(key)) Warn(message);
        }
    }

    // Texts: the English fallback formatted with its arguments.
    public static class Lang
    {
        public static event Action Changed;

        /// <summary>
        /// Falls back to "English" while no Localization instance exists.
        /// </summary>
        public static string Language => Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "English";

        public static string T(string key, string fallback, params object[] args)
        {
            // With no arguments the fallback comes back unformatted, so braces in it are left as
            // they are.
            if (fallback == null || args == null || args.Length == 0) return fallback;
            // Invariant culture keeps output the same in every locale: T(k, "{0}/{1}", 3, 5) gives
            // "3/5". A malformed pattern such as "{0" yields the raw fallback instead of throwing.
            try { return string.Format(CultureInfo.InvariantCulture, fallback, args); }
            catch (FormatException) { return fallback; }
        }

        /// <summary>
        /// Lets code in this assembly notify Changed subscribers; the null check skips the call
        /// when nobody listens.
        /// </summary>
        internal static void RaiseChanged() => Changed?.Invoke();
    }

    public enum TextRole { Body, Caption, CostLine, Detail, Eyebrow, Heading, Muted, Section }

    // The shared look: colours, sizes and text roles.
    public static class Theme
    {
        public static readonly Color Accent = new Color(0.95f, 0.72f, 0.32f, 1f);
        public static readonly Color Bad = new Color(0.9f, 0.35f, 0.3f, 1f);
        public static readonly Color Border = new Color(1f, 1f, 1f, 0.12f);
        public static readonly Color Good = new Color(0.45f, 0.82f, 0.42f, 1f);
        public static readonly Color Health = new Color(0.8f, 0.2f, 0.2f, 1f);
        public static readonly Color ItemName = new Color(1f, 0.86f, 0.55f, 1f);
        public static readonly Color Panel = new Color(0.09f, 0.08f, 0.07f, 0.94f);
        public static readonly Color Slot = new Color(0.16f, 0.14f, 0.12f, 0.9f);
        public static readonly Color Text = new Color(0.93f, 0.91f, 0.87f, 1f);
        public static readonly Color TextDim = new Color(0.65f, 0.62f, 0.57f, 1f);
        /// <summary>
        /// Height of a settings line and of its toggle.
        /// </summary>
        public const float ControlHeight = 32f;
        public const float Radius = 6f;
        public const float RadiusWindow = 10f;

        /// <summary>
        /// KitPanel repaints on this while it is enabled.
        /// </summary>
        public static event Action Changed;

        /// <summary>
        /// A null text is ignored. Detail and Muted share one look, and any role not listed, Body
        /// included, gets 14 pt in the main text colour.
        /// </summary>
        public static void StyleText(TMP_Text text, TextRole role)
        {
            if (text == null) return;
            switch (role)
            {
                case TextRole.Heading: Apply(text, 20f, Text); break;
                case TextRole.Section: Apply(text, 16f, Text); break;
                case TextRole.Eyebrow: Apply(text, 11f, Accent); break;
                case TextRole.Caption: Apply(text, 12f, TextDim); break;
                case TextRole.Detail:
                case TextRole.Muted: Apply(text, 13f, TextDim); break;
                case TextRole.CostLine: Apply(text, 13f, Text); break;
                default: Apply(text, 14f, Text); break;
            }
        }

        private static void Apply(TMP_Text text, float size, Color color)
        {
            text.fontSize = size;
            text.color = color;
        }
    }
}
