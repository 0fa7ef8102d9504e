/*
 * Checks the plugin's start and stop as a whole. At start the crafting page holds every feature's
 * setting, Harmony holds patches owned under the crafting id, and the console command exists.
 * Chainloader.Quit must remove the patches, commands and settings, and Chainloader.Start in
 * finally brings them back for later facts. A second fact runs the usedin command through its
 * usage, unknown-item and count answers.
 */
using System.Linq;
using BepInEx.Bootstrap;
using CyriBex.Core;
using HarmonyLib;
using Xunit;

public class StartTests : World
{
    /// <summary>
    /// True when any patched method has an owner whose id begins with the crafting prefix.
    /// </summary>
    private static bool CraftingPatched() => Harmony.GetAllPatchedMethods()
        .Any(m => Harmony.GetPatchInfo(m).Owners.Any(o => o.StartsWith("miteren.cyribex.crafting")));

    [Fact]
    public void StartsWithEveryFeatureOnTheCraftingPageAndEndsWithItsPatchesRemoved()
    {
        Assert.Contains(Settings.Pages, p => p.Id == "crafting" && p.Title == "Crafting");
        foreach (string key in new[] { "crafting_panel", "recycle_return_share", "automation_master", "automation_tames",
            "everlit", "floor_roof", "night_torches", "build_camera_range", "hammer_sort", "auto_doors", "station_reach",
            "kitchen_rate", "forge_cap", "nearby_repair" })
            Assert.NotNull(Settings.Find("crafting." + key));
        Assert.True(CraftingPatched());
        Assert.True(Terminal.commands.ContainsKey("mw.crafting"));

        Chainloader.Quit();
        try
        {
            Assert.False(CraftingPatched());
            Assert.False(Terminal.commands.ContainsKey("mw.crafting") || Terminal.commands.ContainsKey("mw.settings"));
            Assert.Null(Settings.Find("crafting.crafting_panel"));
        }
        finally
        {
            Chainloader.Start(PluginsFolder);
        }
        Assert.True(CraftingPatched());
        // Restarting must not log any line about integration.
        Assert.DoesNotContain(BepInEx.Logging.Logger.Lines, line => line.Contains("integration"));
    }

    [Fact]
    public void ConsoleUsedInAnswersAsItsCodeSays()
    {
        ItemDrop wood = GameHost.MakeItem("Wood", "$item_wood", 50);
        GameHost.AddRecipe(GameHost.MakeItem("Club", "$item_club"), 1, null, GameHost.Req(wood, 6));
        GameHost.AddRecipe(GameHost.MakeItem("Torch", "$item_torch"), 1, null, GameHost.Req(wood, 1));
        Console console = Console.instance;

        // Without an argument the command prints its usage, and an unknown prefab name is
        // reported. Wood feeds both Club and Torch, so the count is 2.
        console.TryRunCommand("mw.crafting usedin");
        Assert.Equal("usage: mw.crafting usedin <itemPrefab>", console.m_output.Last());
        console.TryRunCommand("mw.crafting usedin Stone");
        Assert.Equal("no item Stone", console.m_output.Last());
        console.TryRunCommand("mw.crafting usedin Wood");
        Assert.Equal("usedin Wood recipes=2", console.m_output.Last());
    }
}
