/*
 * Tests for plugin lifecycle behaviour: settings that persist across a restart, moving retired
 * config keys, and module teardown ordering with Harmony patch ownership. The last test covers
 * Lang placeholder formatting. A restart is Chainloader.Quit followed by Start on a plugins
 * folder. Tests that change config files or settings put them back in finally so later tests start
 * from the defaults.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using CyriBex.Core;
using HarmonyLib;
using Xunit;

public class CoreTests : World
{
    private static string CraftingConfig => Path.Combine(Paths.ConfigPath, "miteren.cyribex.crafting.cfg");

    private static Setting<T> Find<T>(string key) => Settings.Find(key) as Setting<T>;

    private static void Restart()
    {
        Chainloader.Quit();
        Chainloader.Start(PluginsFolder);
    }

    /// <summary>
    /// Harmony ids that have patched the method, or an empty array when it is not patched.
    /// </summary>
    private static string[] Owners(System.Reflection.MethodBase method) => Harmony.GetPatchInfo(method)?.Owners.ToArray() ?? new string[0];

    /// <summary>
    /// Empty postfix, used only so that a second Harmony id owns a patch on the method.
    /// </summary>
    private static void Postfix() { }

    [Fact]
    public void SettingsPersistAcrossARestartAndARestartOnlyValueAppliesThen()
    {
        try
        {
            // craft_speed takes effect at once, while build_camera_range keeps 30 until a restart
            // and then reads 12.
            SettingsWindow.Write(Find<float>("crafting.craft_speed"), "2.5");
            SettingsWindow.Write(Find<float>("crafting.build_camera_range"), "12");
            Assert.Equal(2.5f, Find<float>("crafting.craft_speed").Value);
            Assert.Equal(30f, Find<float>("crafting.build_camera_range").Value);
            Restart();
            Assert.Equal(2.5f, Find<float>("crafting.craft_speed").Value);
            Assert.Equal(12f, Find<float>("crafting.build_camera_range").Value);
        }
        finally
        {
            SettingsWindow.Write(Find<float>("crafting.craft_speed"), "1");
            SettingsWindow.Write(Find<float>("crafting.build_camera_range"), "30");
            Restart();
        }
    }

    [Fact]
    public void StartHandsTheRetiredChestRangeToTheInventoryAddOnAndDropsRetiredKeys()
    {
        try
        {
            Chainloader.Quit();
            // Old keys are appended while the plugins are stopped so the next Start sees them.
            // With the inventory add-on present, the range of 45 moves to inventory.chest_range,
            // the crafting key is unregistered, and all three retired keys are removed from the
            // file.
            File.AppendAllText(CraftingConfig, "\n[Crafting]\nautomation_chest_range = 45\nwood_swap_key = F\neverlit_torches = true\n");
            Chainloader.Start(PluginsFolder);
            Assert.Equal(45f, SharedChestRange.Value);
            Assert.Equal(45f, Find<float>("inventory.chest_range").Value);
            Assert.Null(Settings.Find("crafting.automation_chest_range"));
            string text = File.ReadAllText(CraftingConfig);
            Assert.DoesNotContain("automation_chest_range", text);
            Assert.DoesNotContain("wood_swap_key", text);
            Assert.DoesNotContain("everlit_torches =", text);
        }
        finally
        {
            SettingsWindow.Write(Find<float>("inventory.chest_range"), "30");
        }
    }

    [Fact]
    public void WithoutTheInventoryAddOnTheRetiredRangeStaysOnTheCraftingSlider()
    {
        // The copied folder holds every plugin except the inventory add-on. In that setup the
        // range stays on the crafting slider, while wood_swap_key is still dropped.
        string folder = Path.Combine(Paths.BepInExRootPath, "plugins-no-inventory");
        Directory.CreateDirectory(folder);
        foreach (string file in Directory.GetFiles(PluginsFolder, "*.dll").Where(f => !f.EndsWith("cyribex.inventory.dll")))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
        try
        {
            Chainloader.Quit();
            File.AppendAllText(CraftingConfig, "\n[Crafting]\nautomation_chest_range = 45\nwood_swap_key = F\n");
            Chainloader.Start(folder);
            Assert.False(SharedChestRange.InventoryInstalled);
            Assert.Null(SharedChestRange.Value);
            Assert.Equal(45f, Find<float>("crafting.automation_chest_range").Value);
            Assert.DoesNotContain("wood_swap_key", File.ReadAllText(CraftingConfig));
        }
        finally
        {
            Chainloader.Quit();
            // The range line is stripped before restarting with the full folder, so the shared
            // range returns to its default of 30.
            File.WriteAllLines(CraftingConfig, File.ReadAllLines(CraftingConfig).Where(l => !l.StartsWith("automation_chest_range")));
            Chainloader.Start(PluginsFolder);
        }
        Assert.Equal(30f, SharedChestRange.Value);
    }

    [Fact]
    public void TeardownRunsLastInFirstOutPastAFailureAndUnpatchesOnlyItsOwnId()
    {
        var method = AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe));
        var order = new List<string>();
        // Registers the "coretests" module's teardown entries: two callbacks, one that throws, a
        // patch owned by a separate Harmony id, and a last callback.
        ModuleLife.Start("coretests", () =>
        {
            Ledger.Add("first", () => order.Add("first"));
            Ledger.Add("broken", () => throw new System.InvalidOperationException("boom"));
            var harmony = new Harmony("coretests.other");
            harmony.Patch(method, postfix: new HarmonyMethod(typeof(CoreTests), nameof(Postfix)));
            LedgerTrack.Patch(harmony, "other patch");
            Ledger.Add("last", () => order.Add("last"));
        });
        try
        {
            Chainloader.Quit();
            // Quit removes the crafting patches but leaves "coretests.other", because that module
            // has not ended yet.
            Assert.Equal(new[] { "coretests.other" }, Owners(method));
            Chainloader.Start(PluginsFolder);
            Assert.Contains(Owners(method), o => o.StartsWith("miteren.cyribex.crafting"));
        }
        finally
        {
            ModuleLife.End("coretests");
        }
        // End runs entries last-in-first-out, so "last" precedes "first". The throw from "broken"
        // is logged with its name and message and does not stop the rest. Only the
        // "coretests.other" patch is removed, and crafting's patch stays.
        Assert.Equal(new[] { "last", "first" }, order);
        Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("\"broken\"") && l.Contains("boom"));
        Assert.DoesNotContain("coretests.other", Owners(method));
        Assert.Contains(Owners(method), o => o.StartsWith("miteren.cyribex.crafting"));
    }

    [Fact]
    public void LangFormatsReorderedPlaceholdersAndKeepsTheFallbackOtherwise()
    {
        // Placeholders are filled by index, not by order, so {2}/{1} becomes 3/5.
        Assert.Equal("Iron · 3/5 in bag · 2 in chests", Lang.T("k", "{0} · {2}/{1} in bag · {3} in chests", "Iron", 5, 3, 2));
        Assert.Equal("b of a", Lang.T("k", "{1} of {0}", "a", "b"));
        // Text with no arguments, or with a placeholder index beyond the arguments given, comes
        // back unchanged.
        Assert.Equal("{0} left", Lang.T("k", "{0} left"));
        Assert.Equal("{2} broken", Lang.T("k", "{2} broken", 1));
    }
}
