/*
 * Tests for crafting module rules: the forge quality cap on the upgrade list and on the craft
 * button, craft speed, and the rested delay of SE_Cozy. Each test has both the pure rule functions
 * and the game objects they affect checked. Settings are written through SettingsWindow, and
 * Dispose writes every changed setting back to its default so tests stay independent.
 */
using System;
using System.Linq;
using CyriBex.Core;
using CyriBex.Crafting;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class CraftingRulesTests : World
{
    /// <summary>
    /// Delay seen by the throwing postfix while the patched update is still running.
    /// </summary>
    private static float _seenDelay;

    private static void Write(string key, string text) => SettingsWindow.Write((Setting)Settings.Find("crafting." + key), text);

    private static float Value(string key) => ((Setting<float>)Settings.Find("crafting." + key)).Value;

    private static void ThrowAfter(SE_Cozy __instance)
    {
        _seenDelay = __instance.m_delay;
        throw new InvalidOperationException("later patch failed");
    }

    public override void Dispose()
    {
        Write("craft_speed", "1");
        Write("rested_delay", "0");
        Write("forge_cap", "true");
        Write("forge_max_quality", "10");
        Write("crafting_panel", "true");
        base.Dispose();
    }

    private InventoryGui OpenAt(CraftingStation station)
    {
        Frames(1);
        if (station != null) station.Interact(Player, false, false);
        InventoryGui gui = InventoryGui.instance;
        gui.Show(null, 3);
        Frames(2);
        return gui;
    }

    /// <summary>
    /// Registers an upgradable item with max quality 20 and a 2 Wood recipe at the station. The bag
    /// gets 40 Wood plus one copy at each given quality.
    /// </summary>
    private ItemDrop Upgradable(string prefab, CraftingStation station, params int[] qualities)
    {
        ItemDrop wood = GameHost.MakeItem("Wood", "$item_wood", 50);
        ItemDrop item = GameHost.MakeItem(prefab, "$item_" + prefab, 1, ItemDrop.ItemData.ItemType.OneHandedWeapon);
        item.m_itemData.m_shared.m_maxQuality = 20;
        GameHost.AddRecipe(item, 1, station, GameHost.Req(wood, 2));
        Player.GetInventory().AddItem("Wood", 40, 1, 0, 0L, "");
        foreach (int quality in qualities) Player.GetInventory().AddItem(prefab, 1, quality, 0, 0L, "");
        return item;
    }

    /// <summary>
    /// Qualities of the listed recipes in ascending order; a new-craft entry without item data
    /// counts as 0.
    /// </summary>
    private static int[] Listed(InventoryGui gui) =>
        gui.m_availableRecipes.Select(p => p.ItemData == null ? 0 : p.ItemData.m_quality).OrderBy(q => q).ToArray();

    [Fact]
    public void ForgeLeavesItemsAtTheCapOutOfTheUpgradeList()
    {
        CraftingStation forge = StationHost.Station("forge", new Vector3(2f, 0f, 0f), "$piece_forge", upgrader: true);
        // With the default max quality of 10, the quality-10 sword is left out of the upgrade list
        // and 9 stays. Turning the cap off lists both after one frame.
        Upgradable("SwordIron", forge, 9, 10);
        InventoryGui gui = OpenAt(forge);
        gui.OnTabUpgradePressed();
        Assert.Equal(new[] { 9 }, Listed(gui));
        Write("forge_cap", "false");
        Frames(1);
        Assert.Equal(new[] { 9, 10 }, Listed(gui));
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void CapRefusesTheNativeCraftButNeverFiltersANewCraftOrAStationThatIsNoUpgrader()
    {
        Write("crafting_panel", "false");
        // No station levels, so the upgrade to quality 11 is otherwise payable.
        ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoWorkbench);
        CraftingStation forge = StationHost.Station("forge", new Vector3(2f, 0f, 0f), "$piece_forge", upgrader: true);
        Upgradable("SwordIron", forge, 10);
        InventoryGui gui = OpenAt(forge);
        // The craft tab still lists the new-craft entry (0) even though a quality-10 sword is
        // owned.
        gui.OnTabCraftPressed();
        Assert.Equal(new[] { 0 }, Listed(gui));
        // The cap is off only long enough to select the quality-10 upgrade. With it back on, the
        // craft press is refused, which leaves m_craftTimer below 0.
        Write("forge_cap", "false");
        gui.OnTabUpgradePressed();
        gui.SetRecipe(0, false);
        Write("forge_cap", "true");
        gui.OnCraftPressed();
        Assert.True(gui.m_craftTimer < 0f);
        gui.Hide();

        CraftingStation workbench = StationHost.Station("piece_workbench", new Vector3(-2f, 0f, 0f), "$piece_workbench");
        // At a workbench, which is no upgrader, the cap filters nothing, so both 10 and 12 are
        // listed.
        Upgradable("Club", workbench, 12);
        gui = OpenAt(workbench);
        gui.OnTabUpgradePressed();
        // Every recipe shows anywhere; at a station that is no upgrader the capped sword stays too.
        Assert.Equal(new[] { 10, 12 }, Listed(gui));
    }

    [Fact]
    public void ForgeCapRulesSnapTheLimitAndBlockOnlyAtOrAboveIt()
    {
        // Limit is null when the cap is off. NaN falls back to 10, and values are held between 5
        // and 100.
        Assert.Null(ForgeQualityRules.Limit(false, 10f));
        Assert.Equal(10, ForgeQualityRules.Limit(true, float.NaN));
        Assert.Equal(5, ForgeQualityRules.Limit(true, 2f));
        Assert.Equal(100, ForgeQualityRules.Limit(true, 400f));
        // Only an item at or above the limit is blocked, and only when upgrading at a capped
        // station.
        Assert.True(ForgeQualityRules.BlocksUpgrade(10, true, 10));
        Assert.False(ForgeQualityRules.BlocksUpgrade(9, true, 10));
        Assert.False(ForgeQualityRules.BlocksUpgrade(10, false, 10));
        Assert.False(ForgeQualityRules.BlocksUpgrade(50, true, null));
    }

    [Fact]
    public void CraftTimerRunsAtTheConfiguredSpeed()
    {
        Write("craft_speed", "2");
        ItemDrop wood = GameHost.MakeItem("Wood", "$item_wood", 50);
        ItemDrop club = GameHost.MakeItem("Club", "$item_club", 1, ItemDrop.ItemData.ItemType.OneHandedWeapon);
        GameHost.AddRecipe(club, 1, null, GameHost.Req(wood, 2));
        Player.GetInventory().AddItem("Wood", 10, 1, 0, 0L, "");
        InventoryGui gui = OpenAt(null);
        gui.SetRecipe(gui.m_availableRecipes.FindIndex(p => p.Recipe.m_item == club), false);
        Frames(1);
        gui.OnCraftPressed();
        // At speed 2, half a second of frame time moves the timer from 0 to 1.
        Assert.Equal(0f, gui.m_craftTimer);
        Frames(1, 0.5f);
        Assert.Equal(1f, gui.m_craftTimer, 3);
    }

    [Fact]
    public void CraftSpeedIsBoundedAndAnInvalidValueMeansNormalSpeed()
    {
        // Speed is clamped to 0.1 to 10, and NaN or infinity mean normal speed 1. A written
        // setting goes through the same rule.
        Assert.Equal(10f, CraftTimingRules.Speed(50f));
        Assert.Equal(0.1f, CraftTimingRules.Speed(0f));
        Assert.Equal(1f, CraftTimingRules.Speed(float.NaN));
        Assert.Equal(1f, CraftTimingRules.Speed(float.PositiveInfinity));
        Write("craft_speed", "50");
        Assert.Equal(10f, Value("craft_speed"));
        Write("craft_speed", "NaN");
        Assert.Equal(1f, Value("craft_speed"));
    }

    [Fact]
    public void RestedDelayAppliesForOneUpdateAndIsRestoredEvenAfterAThrow()
    {
        // With a 5 s delay, 6 s of update is enough to become rested. Afterwards m_delay reads the
        // game's 10 again, because the change lasts only for that update.
        Write("rested_delay", "5");
        SE_Cozy cozy = ScriptableObject.CreateInstance<SE_Cozy>();
        cozy.UpdateStatusEffect(6f);
        Assert.True(cozy.m_rested);
        Assert.Equal(10f, cozy.m_delay);

        var harmony = new Harmony("crafting-tests.throw");
        harmony.Patch(AccessTools.Method(typeof(SE_Cozy), nameof(SE_Cozy.UpdateStatusEffect)),
            postfix: new HarmonyMethod(typeof(CraftingRulesTests), nameof(ThrowAfter)));
        SE_Cozy failing = ScriptableObject.CreateInstance<SE_Cozy>();
        try
        {
            // The postfix sees 5 during the update and then throws. m_delay is still restored to
            // 10 afterwards.
            Assert.Throws<InvalidOperationException>(() => failing.UpdateStatusEffect(1f));
            Assert.Equal(5f, _seenDelay);
        }
        finally
        {
            // The throwing patch is removed by its own id so other tests run unpatched.
            harmony.UnpatchAll(harmony.Id);
        }
        Assert.Equal(10f, failing.m_delay);
    }

    [Fact]
    public void RestedDelayOfZeroKeepsTheGamesDelay()
    {
        Write("rested_delay", "0");
        SE_Cozy cozy = ScriptableObject.CreateInstance<SE_Cozy>();
        // A setting of 0 keeps the game's 10 s delay, so 6 s is not enough to become rested.
        cozy.UpdateStatusEffect(6f);
        Assert.False(cozy.m_rested);
        // Invalid or negative values keep the game's delay, and valid ones are clamped to 1 to 60.
        Assert.Equal(10f, CraftTimingRules.Delay(10f, float.NaN));
        Assert.Equal(10f, CraftTimingRules.Delay(10f, -3f));
        Assert.Equal(1f, CraftTimingRules.Delay(10f, 0.5f));
        Assert.Equal(60f, CraftTimingRules.Delay(10f, 90f));
    }
}
