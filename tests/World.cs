using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

// Loads the plug-ins once per test run through the stand-in BepInEx, as the game's loader does, and gives
// each test a fresh small world with the local player at the origin.
public abstract class World : IDisposable
{
    private static bool _loaded;
    // CYRIBEX_TEST_PLUGINS=bare loads only core and the module, without the add-ons (tests marked [Trait("Plugins", "bare")]).
    public static readonly bool Bare = Environment.GetEnvironmentVariable("CYRIBEX_TEST_PLUGINS") == "bare";
    protected static readonly string PluginsFolder = Bare ? BareFolder() : Path.Combine(AppContext.BaseDirectory, "plugins");
    protected readonly Player Player;

    protected World()
    {
        if (!_loaded)
        {
            _loaded = true;
            Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "cyribex-tests-" + Environment.ProcessId);
            if (Directory.Exists(Paths.BepInExRootPath)) Directory.Delete(Paths.BepInExRootPath, true);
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

    private static string BareFolder()
    {
        string folder = Path.Combine(AppContext.BaseDirectory, "plugins-bare");
        Directory.CreateDirectory(folder);
        foreach (string file in new[] { "cyribex.core.dll", "cyribex.crafting.dll" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, "plugins", file), Path.Combine(folder, file), true);
        return folder;
    }

    public virtual void Dispose()
    {
        if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
        GameHost.StopWorld();
        Host.RunFrame(0.01f);
    }
}

// A test that needs the add-ons in the plugins folder: skipped in the bare run.
public sealed class AddOnFactAttribute : FactAttribute
{
    public AddOnFactAttribute() { if (World.Bare) Skip = "needs the add-ons; this run is bare"; }
}

// A test of the run without the add-ons: runs only with CYRIBEX_TEST_PLUGINS=bare.
public sealed class BareFactAttribute : FactAttribute
{
    public BareFactAttribute() { if (!World.Bare) Skip = "runs only with CYRIBEX_TEST_PLUGINS=bare"; }
}
