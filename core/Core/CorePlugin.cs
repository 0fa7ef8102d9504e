/*
 * Connects the shared core to the game's lifecycle. On load it hooks language changes, registers
 * the settings console command and releases every module queued through ModuleLife.Start. Each
 * frame it polls hotkeys, HUD lines and the minimap cover, and on unload it removes those hooks
 * again. ModuleLife records which modules are running and files each module's teardown under its
 * id in Ledger, which End replays.
 */
using System;
using System.Collections.Generic;
using BepInEx;

namespace CyriBex.Core
{
    // The shared library's plug-in: marks Core ready, starts waiting modules and drives per-frame polling.
    [BepInPlugin(Guid, "Cyribex: Core", "1.0.0")]
    public class CorePlugin : BaseUnityPlugin
    {
        public const string Guid = "miteren.cyribex.core";

        private void Awake()
        {
            Localization.OnLanguageChange += Lang.RaiseChanged;
            new Terminal.ConsoleCommand(SettingsWindow.CommandName, "<pageId>", SettingsWindow.Command);
            // Runs the queued module inits now; any module that calls ModuleLife.Start after this
            // runs at once.
            ModuleLife.Ready();
        }

        private void Update()
        {
            Keys.Poll();
            HudDock.Poll();
            MapHide.Poll();
        }

        private void OnDestroy()
        {
            Localization.OnLanguageChange -= Lang.RaiseChanged;
            Terminal.commands.Remove(SettingsWindow.CommandName);
            HudDock.Destroy();
            MapHide.Release();
        }
    }

    // Starts a module once Core is ready and runs its teardown when it ends.
    public static class ModuleLife
    {
        private static bool _ready;
        private static readonly List<KeyValuePair<string, Action>> Waiting = new List<KeyValuePair<string, Action>>();
        private static readonly HashSet<string> Running = new HashSet<string>();

        public static void Start(string moduleId, Action init)
        {
            // Before Ready, inits are queued in call order and then run together when Core loads.
            if (_ready) Run(moduleId, init);
            else Waiting.Add(new KeyValuePair<string, Action>(moduleId, init));
        }

        public static void Leaving(string moduleId) => MwLog.Debug(moduleId + " leaving");

        public static void End(string moduleId)
        {
            Ledger.Run(moduleId);
            Running.Remove(moduleId);
            ModuleSetParity.Bump();
        }

        internal static bool IsRunning(string moduleId) => Running.Contains(moduleId);

        internal static void Ready()
        {
            _ready = true;
            // The queue is copied and cleared before anything runs, so an init that starts another
            // module runs that module at once instead of changing the list being walked.
            var waiting = Waiting.ToArray();
            Waiting.Clear();
            foreach (var pair in waiting) Run(pair.Key, pair.Value);
        }

        private static void Run(string moduleId, Action init)
        {
            // Set before init so that every Ledger.Add made during init is filed under this module
            // and undone by End.
            Ledger.Module = moduleId;
            Running.Add(moduleId);
            ModuleSetParity.Bump();
            // A throwing init is caught and reported through MwLog.Error, and the module stays
            // marked as running. Any teardowns it already added still run at End.
            try { init(); }
            catch (Exception e) { MwLog.Error(moduleId + " did not start fully: " + e); }
        }
    }
}
