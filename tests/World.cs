using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

// Loads the plug-ins once per test run through the stand-in BepInEx, as the game's loader does, and gives
// each test a fresh small world with the local player at the origin.
public abstract class World : IDisposable
{
    private static bool _loaded;
    protected static readonly string PluginsFolder = Path.Combine(AppContext.BaseDirectory, "plugins");
    protected readonly Player Player;

    protected World()
    {
        if (!_loaded)
        {
            _loaded = true;
            Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "cyribex-tests-" + Environment.ProcessId);
            Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
            Chainloader.Start(PluginsFolder);
        }
        Host.Errors.Clear();
        GameHost.StartWorld();
        Player = GameHost.SpawnPlayer(Vector3.zero);
    }

    protected static void Frames(int count, float deltaTime = 0.05f)
    {
        for (int i = 0; i < count; i++) Host.RunFrame(deltaTime);
    }

    public virtual void Dispose()
    {
        if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
        GameHost.StopWorld();
        Host.RunFrame(0.01f);
    }
}
