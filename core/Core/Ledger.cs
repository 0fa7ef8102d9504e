/*
 * Keeps a stack of undo actions for each module and replays it when the module ends. Ledger.Add
 * files each action under Ledger.Module, which ModuleLife sets before a module's init runs, and
 * ModuleLife.End calls Run. LedgerTrack wraps the common cases.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Core
{
    // Teardown entries per module, run last-in-first-out when the module ends.
    public static class Ledger
    {
        internal static string Module = "";
        private static readonly Dictionary<string, List<KeyValuePair<string, Action>>> Entries =
            new Dictionary<string, List<KeyValuePair<string, Action>>>();

        public static void Add(string name, Action teardown)
        {
            if (teardown == null) return;
            if (!Entries.TryGetValue(Module, out var list)) Entries[Module] = list = new List<KeyValuePair<string, Action>>();
            list.Add(new KeyValuePair<string, Action>(name, teardown));
        }

        internal static void Run(string module)
        {
            if (!Entries.TryGetValue(module, out var list)) return;
            // The list is removed before anything runs, so a second Run for the same module finds
            // nothing to repeat.
            Entries.Remove(module);
            // Entries run last in, first out: if init patched and then spawned an object, the
            // object is destroyed first. A failing entry is logged and the rest still run.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                try { list[i].Value(); }
                catch (Exception e) { MwLog.Warn("teardown \"" + list[i].Key + "\" failed: " + e.Message); }
            }
        }
    }

    // Common teardown entries: Harmony patches, runner objects and event subscriptions.
    public static class LedgerTrack
    {
        /// <summary>
        /// UnpatchAll with the instance's own id removes only the patches made under that id.
        /// </summary>
        public static void Patch(Harmony harmony, string label) => Ledger.Add(label, () => harmony.UnpatchAll(harmony.Id));

        public static void Object(GameObject go, string label) => Ledger.Add(label, () =>
        {
            if (go != null) UnityEngine.Object.Destroy(go);
        });

        public static void Subscription(string label, Action unsubscribe) => Ledger.Add(label, unsubscribe);
    }
}
