/*
 * Tests the crafting panel that takes over the game's crafting column. Each fact makes recipes
 * with Make and opens the game's crafting GUI at a station with OpenAt. It then drives the panel
 * with clicks, typed queries, pad presses and stepped frames. It checks both the panel's widgets
 * and the game GUI's own fields, such as m_availableRecipes, m_selectedRecipe and m_craftTimer.
 * Writing "crafting_panel" through Set turns the panel off or on, and several facts check that the
 * game's own behaviour comes back while it is off.
 */
using System.Linq;
using CyriBex.Core;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class PanelTests : PanelWorld
{
    [Fact]
    public void ShowReplacesTheCraftingColumnUntilTheSettingIsTurnedOff()
    {
        Make("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, Bench, GameHost.Req(Wood, 6));
        // The game's RecipeList gets its own CanvasGroup at alpha 0.8 before opening. This lets
        // the test tell apart a group the game already had, which must survive with its values
        // restored, from groups the panel adds, which must be destroyed.
        CanvasGroup own = Gui.m_crafting.Find("RecipeList").gameObject.AddComponent<CanvasGroup>();
        own.alpha = 0.8f;
        OpenAt(Bench);

        Assert.NotNull(Surface);
        Assert.Equal(new[] { "Station", "CyriBex.Tabs", "Recipe search", "CyriBex.Wrap", "Recipe columns" },
            Surface.Content.Cast<Transform>().Select(t => t.name).ToArray());
        // Every native child of the crafting column other than the panel surface must carry a
        // CanvasGroup that is fully transparent and lets clicks through, so the game's controls
        // stay alive but unseen.
        CanvasGroup[] native = Gui.m_crafting.Cast<Transform>().Where(t => t != Surface.transform)
            .Select(t => t.GetComponent<CanvasGroup>()).ToArray();
        Assert.All(native, g => Assert.True(g.alpha == 0f && !g.blocksRaycasts));
        Assert.False(Gui.m_recipeListRoot.gameObject.activeSelf);
        GameObject map = Minimap.instance.m_smallRoot;
        Assert.False(map.activeSelf);
        // The station tab in the panel's strip is found by its label ending in " Crafting", and it
        // must be the open one.
        Assert.True(Surface.GetComponentsInChildren<KitTab>().First(t => t.Label.EndsWith(" Crafting")).Open);
        Assert.Equal(new[] { "Club" }, Rows());

        Set("crafting_panel", "false");
        // Two frames give the panel time to react to the setting change before its teardown is
        // checked.
        Frames(2);
        Assert.Null(Surface);
        // Groups added by the panel compare equal to null once destroyed, so filtering the
        // captured array leaves only the group the test added itself.
        Assert.Equal(new[] { own }, native.Where(g => g != null));
        Assert.True(own.alpha == 0.8f && own.blocksRaycasts);
        Assert.True(Gui.m_recipeListRoot.gameObject.activeSelf);
        Assert.True(map.activeSelf);

        Set("crafting_panel", "true");
        Frames(2);
        Assert.NotNull(Surface);
        // A notice raised while the panel is on shows as a toast inside the surface, at a fixed
        // corner offset.
        WindowNotice.Show("Hi");
        KitToast toast = Surface.GetComponentInChildren<KitToast>();
        Assert.Equal(new Vector2(-12f, 12f), toast.Rect.anchoredPosition);
        Assert.Contains("Hi", toast.GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text));
        Assert.False(map.activeSelf);
        // Hiding the crafting GUI is enough to bring the minimap back without turning the setting
        // off.
        Gui.Hide();
        Frames(2);
        Assert.True(map.activeSelf);
        // Any error logged during show, teardown, rebuild or the toast fails the fact.
        Assert.Empty(UnityEngine.Host.Errors);
    }

    [Fact]
    public void WithoutACraftingColumnNothingIsBuiltAndAWindowBodyIsRefused()
    {
        // The column is cleared only around Show and put back before the asserts, so the later
        // steps see the real column. With no column the panel must build nothing and log nothing.
        RectTransform column = Gui.m_crafting;
        Gui.m_crafting = null;
        Gui.Show(null, 3);
        Frames(2);
        Gui.m_crafting = column;
        Assert.Null(Surface);
        Assert.Empty(UnityEngine.Host.Errors);

        Gui.Hide();
        OpenAt(Bench);
        // Opening the crafting entry as a host window must not move the panel's recipe columns
        // into the window body; they stay where Named finds them outside it.
        KitHostStrip.OpenWindow("crafting", 620f);
        Frames(2);
        KitWindow window = Object.FindObjectsOfType<KitWindow>().Single();
        Assert.Empty(window.GetComponentsInChildren<RectTransform>(true).Where(r => r.name == "Recipe columns"));
        Assert.NotNull(Named("Recipe columns"));
        window.Close();
    }

    [Fact]
    public void OpenPanelRebuildsOnceAfterAChestChangesAndNeverWhileIdleOrHidden()
    {
        Make("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, Bench, GameHost.Req(Wood, 6));
        OpenAt(Bench);
        // Twenty idle frames after opening must pass without the list elements being replaced.
        Frames(20);
        Assert.Equal(0, Rebuilds(20));

        // A chest holding 10 Wood near the player must cause exactly one rebuild within 30 frames.
        // After that the source line counts the chest, e.g. nothing carried and 10 stored reads "0
        // in bag · 10 in chests".
        GameHost.SpawnContainer(new Vector3(2f, 0f, 0f), 3, 2, ("Wood", 10));
        Assert.Equal(1, Rebuilds(30));
        Assert.Contains("0 in bag · 10 in chests", Texts("Sources"));

        // An extension next to the bench raises the station level to 2 and must bump the
        // chest-source revision by exactly one, not once per frame.
        int revision = CyriBex.Crafting.ChestSource.Revision(Player);
        StationHost.Extension("forge_bellows", new Vector3(2f, 0f, 1f), Bench);
        Frames(50);
        Assert.Contains("Station level 2", Texts("Station level"));
        Assert.Equal(revision + 1, CyriBex.Crafting.ChestSource.Revision(Player));

        // While the GUI is hidden, a new chest must not trigger any rebuild.
        Gui.Hide();
        GameHost.SpawnContainer(new Vector3(0f, 0f, 2f), 3, 2, ("Wood", 10));
        Assert.Equal(0, Rebuilds(30));
    }

    [Fact]
    public void AFullDetailBuildAlsoMarksItsCountsCurrent()
    {
        string calls = "";
        // Each callback appends a letter. Ending with "bk" means a Build runs only the third and
        // fourth callbacks, in that order, and never calls the first two.
        CyriBex.Crafting.CraftingRefreshRules.ApplyDetail(CyriBex.Crafting.DetailWork.Build, () => { calls += "c"; return true; },
            all => { calls += "r"; return true; }, () => calls += "b", () => calls += "k");
        Assert.Equal("bk", calls);
    }

    private static int Rebuilds(int frames)
    {
        int count = 0;
        // Needs at least one entry in the game's recipe list, since index 0 is read before and
        // after every frame.
        GameObject element = Gui.m_availableRecipes[0].InterfaceElement;
        for (int i = 0; i < frames; i++)
        {
            Frames(1);
            // Identity, not equality, decides, because a rebuild replaces the element object. The
            // new element becomes the baseline, so each replacement counts once: one replacement
            // on frame 5 of 30 returns 1.
            if (ReferenceEquals(element, Gui.m_availableRecipes[0].InterfaceElement)) continue;
            count++;
            element = Gui.m_availableRecipes[0].InterfaceElement;
        }
        return count;
    }

    [Fact]
    public void SearchMatchesNameOrIngredientAndKeepsTheGameListCompact()
    {
        Recipe sword = Make("Sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, Bench, GameHost.Req(Iron, 3));
        Make("Bread", ItemDrop.ItemData.ItemType.Consumable, Bench, GameHost.Req(Wood, 1));
        // Recycle_X has a Bench recipe but never appears in the rows or the game list, so the
        // totals below count only Sword and Bread.
        Make("Recycle_X", ItemDrop.ItemData.ItemType.Material, Bench, GameHost.Req(Wood, 1));
        Give("Wood", 5);
        // Spacing and base size are set so the compact check below can compare the root height
        // with the base size.
        Gui.m_recipeListSpace = 32f;
        Gui.m_recipeListBaseSize = 100f;
        OpenAt(Bench);
        // With 5 Wood, Bread (one Wood) is ready and Sword (three Iron, none carried) is missing,
        // and the group labels follow that order.
        Assert.Equal(new[] { "Ready", "Missing" }, Texts("Label").Where(t => t == "Ready" || t == "Missing").ToArray());
        Assert.Equal(new[] { "Bread", "Sword" }, Rows());
        // Only one row carries a non-empty sub line, and it gives Sword's missing ingredient.
        Assert.Equal("Iron ×3", Texts("Sub").Single(t => t.Length > 0));

        // "iron" matches Sword through its ingredient, not its name. The game list is cut to that
        // one recipe, placed at the top with no spacing offset, and its root keeps the base height
        // of 100.
        Type("iron");
        Assert.Equal(sword, Gui.m_availableRecipes.Single().Recipe);
        Assert.Equal(Vector2.zero, ((RectTransform)Gui.m_availableRecipes[0].InterfaceElement.transform).anchoredPosition);
        Assert.Equal(100f, Gui.m_recipeListRoot.rect.height);
        Assert.Equal(new[] { "Sword" }, Rows());

        // Matching ignores case, so "wOOd" finds Bread through its Wood ingredient; Sword needs no
        // Wood and drops out.
        Type("wOOd");
        Assert.Equal(new[] { "Bread" }, Rows());
        // A query of only spaces filters nothing, and both recipes come back.
        Type("   ");
        Assert.Equal(2, Gui.m_availableRecipes.Count);
        Assert.Equal(new[] { "Bread", "Sword" }, Rows());
    }

    [Fact]
    public void ChipsStarsAndGridFilterTheListWhileThePanelIsOn()
    {
        Make("Sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, Bench, GameHost.Req(Iron, 3));
        Make("Bread", ItemDrop.ItemData.ItemType.Consumable, Bench, GameHost.Req(Wood, 1));
        // Setting m_harvest makes the axe count as a tool, so Weapons leaves it out even though
        // its item type is a one-handed weapon.
        Make("Axe", ItemDrop.ItemData.ItemType.OneHandedWeapon, Bench, GameHost.Req(Wood, 9)).m_item.m_itemData.m_shared.m_attack.m_harvest = true;
        Make("Recycle_X", ItemDrop.ItemData.ItemType.Material, Bench, GameHost.Req(Wood, 1));
        Give("Wood", 5);
        OpenAt(Bench);
        // Bread can be crafted with 5 Wood and comes first; Sword and Axe (nine Wood) cannot.
        Assert.Equal(new[] { "Bread", "Sword", "Axe" }, Rows());

        Click(Chip("Weapons"));
        Assert.Equal(new[] { "Sword" }, Rows());
        Click(Chip("Tools"));
        Assert.Equal(new[] { "Axe" }, Rows());
        Click(Chip("Other"));
        Assert.Equal(new[] { "Bread" }, Rows());
        // All clears the category chip before Can craft is tried, and the second Can craft click
        // turns that filter off again.
        Click(Chip("All"));
        Click(Chip("Can craft"));
        Assert.Equal(new[] { "Bread" }, Rows());
        Click(Chip("Can craft"));

        KitRow sword = Row("Sword");
        // The star inside a row's slot writes the recipe name into the player's favourites entry.
        Click(sword.Slot.GetComponentInChildren<KitButton>());
        Assert.Equal("Recipe_Sword", Player.m_customData["cyribex.crafting.favourites"]);
        Click(Button("Favorites"));
        Assert.Equal(new[] { "Sword" }, Rows());
        Click(Button("Favorites"));
        Assert.Equal(3, Rows().Length);

        // Grid view swaps the rows for slot tiles under "Recipe tiles", one per listed recipe.
        Click(Chip("Grid"));
        Assert.Empty(Rows());
        Assert.Equal(3, Shown<KitSlot>().Count(t => t.transform.parent.name == "Recipe tiles"));
        Click(Chip("List"));

        KitRow bread = Row("Bread");
        // Moving down from Bread must select the next row, Sword, through the event system.
        bread.OnMove(new UnityEngine.EventSystems.AxisEventData(UnityEngine.EventSystems.EventSystem.current) { moveDir = UnityEngine.EventSystems.MoveDirection.Down });
        Assert.Equal("Sword", UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject.GetComponent<KitRow>().Label);

        // A category chip left on must stop applying once the panel is off, so the game's own
        // update lists all three recipes again.
        Click(Chip("Weapons"));
        Set("crafting_panel", "false");
        Gui.UpdateCraftingPanel();
        Assert.Equal(3, Gui.m_availableRecipes.Count);
    }

    [Fact]
    public void PickingARowSelectsTheRecipeNativelyAndDetailsItsNeeds()
    {
        // The zero Wood requirement gets no source line, so Sword's details list only Iron: 1
        // carried and 4 in the chest.
        Recipe sword = Make("Sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, Bench, GameHost.Req(Iron, 3), GameHost.Req(Wood, 0));
        Recipe arrow = Make("Arrow", ItemDrop.ItemData.ItemType.Ammo, Bench, GameHost.Req(Wood, 1));
        arrow.m_amount = 20;
        Give("Iron", 1);
        Give("Wood", 5);
        GameHost.SpawnContainer(new Vector3(2f, 0f, 0f), 3, 2, ("Iron", 4));
        OpenAt(Bench);

        Click(Row("Sword"));
        Assert.Equal(sword, Gui.m_selectedRecipe.Recipe);
        // Picking a row also sets the GUI's active group to 3.
        Assert.Equal(3, Gui.ActiveGroup);
        Assert.Equal("Sword", Title);
        Assert.Equal(new[] { "1 in bag · 4 in chests" }, Texts("Sources"));
        Assert.Equal("Craft", Craft.Label);

        // With a pad active, just selecting a row through the event system selects its recipe
        // after one frame.
        ZInput.s_gamepadActive = true;
        UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(Row("Arrow x20").gameObject);
        Frames(1);
        Assert.Equal(arrow, Gui.m_selectedRecipe.Recipe);
        // A recipe making 20 items shows a plain "x20" in its row but a coloured "×20" suffix in
        // the title.
        Assert.StartsWith("Arrow <color=", Title);
        Assert.EndsWith(">×20</color>", Title);
        Click(Craft);
        Assert.True(Gui.m_craftTimer >= 0f);
        Frames(1);
        // Once a craft is running, the craft button's label changes to Queue.
        Assert.Equal("Queue", Craft.Label);
    }

    [Fact]
    public void AStationWithNoRecipesShowsNoRecipeWithoutActions()
    {
        OpenAt(Bench);
        // With no recipes at the station, nothing is selected, a "No recipe" label shows and no
        // craft action is built.
        Assert.Null(Gui.m_selectedRecipe.Recipe);
        Assert.Contains("No recipe", Texts("Label"));
        Assert.Null(Named("Craft action"));
    }

    [Fact]
    public void TabsPressTheGameTabsAndThePadStepsThemWithoutWrapping()
    {
        Make("Sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, Bench, GameHost.Req(Wood, 1));
        // The carried Sword gives the Upgrade tab an item to list.
        Give("Sword", 1);
        OpenAt(Bench);
        // The first two tabs are skipped; the rest are the four operation tabs, and none is locked
        // at the bench.
        Assert.Equal(new[] { "Craft", "Upgrade", "Recycle", "Enchant" }, Shown<KitTab>().Select(t => t.Label).Skip(2).ToArray());
        Assert.DoesNotContain(Shown<KitTab>(), t => t.Locked);

        Click(Tab("Upgrade"));
        Assert.True(Gui.m_upgradeTab);
        // On Upgrade the game list holds the carried item, so its one entry has ItemData.
        Assert.NotNull(Gui.m_availableRecipes.Single().ItemData);
        Click(Tab("Craft"));
        Assert.False(Gui.m_upgradeTab);

        ZInput.s_gamepadActive = true;
        // The pad's tab buttons step one tab at a time and show their key hint.
        Press("JoyTabRight");
        Assert.True(Gui.m_upgradeTab);
        Assert.Equal(3, Gui.ActiveGroup);
        Assert.True(KeyHints.Shows("crafting.tabs"));
        Press("JoyTabLeft");
        Assert.False(Gui.m_upgradeTab);
        // A second step left from Craft does not wrap round to Enchant.
        Press("JoyTabLeft");
        Assert.False(Gui.m_upgradeTab);
        Assert.True(Tab("Craft").Open);
        Assert.NotEqual(3, Gui.ActiveGroup);

        // After the recipe columns are resized to 440 by 480, a tab press does not reach the game
        // at once; the upgrade tab is set within the next three frames.
        Named("Recipe columns").sizeDelta = new Vector2(440f, 480f);
        Tab("Upgrade").Click();
        Assert.False(Gui.m_upgradeTab);
        Frames(3);
        Assert.True(Gui.m_upgradeTab);
    }

    [Fact]
    public void UpgradeAndEnchantLockWithoutAStationAndOperationsHideAwayFromGear()
    {
        Make("Bread", ItemDrop.ItemData.ItemType.Consumable, null, GameHost.Req(Wood, 1));
        OpenAt(null);
        // With no station, Upgrade and Enchant are locked but Recycle stays open. Clicking a
        // locked tab leaves the game on Craft.
        Assert.True(Tab("Upgrade").Locked);
        Assert.True(Tab("Enchant").Locked);
        Assert.False(Tab("Recycle").Locked);
        Click(Tab("Upgrade"));
        Assert.False(Gui.m_upgradeTab);
        Gui.Hide();

        CraftingStation cauldron = StationHost.Station("piece_cauldron", new Vector3(-1f, 0f, 0f), "$piece_cauldron");
        Make("Stew", ItemDrop.ItemData.ItemType.Consumable, cauldron, GameHost.Req(Wood, 1));
        OpenAt(cauldron);
        // A cauldron offers only the Craft operation.
        Assert.Equal(new[] { "Craft" }, Shown<KitTab>().Select(t => t.Label).Skip(2).ToArray());
    }

    [BareFact, Trait("Plugins", "bare")]
    public void WithoutTheEquipmentAddOnEnchantStaysLockedAtAGearStation()
    {
        CraftingStation forge = StationHost.Station("piece_forge", new Vector3(2f, 0f, 0f), "$piece_forge", upgrader: true);
        Make("Sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, forge, GameHost.Req(Wood, 1));
        OpenAt(forge);
        Assert.True(Tab("Enchant").Locked);
        Assert.False(Tab("Recycle").Locked);
    }

    [Fact]
    public void TheGameCraftPressMakesTheSteppedQuantityAtOnce()
    {
        Make("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, Bench, GameHost.Req(Wood, 2));
        Give("Wood", 10);
        OpenAt(Bench);
        Click(Row("Club"));
        // 10 Wood at 2 each caps the stepper at 5 through Max, and + cannot pass it. Min followed
        // by two presses reaches 3.
        KitStepper stepper = Stepper;
        Click(Button("Max"));
        Assert.Equal(5, stepper.Value);
        Click(Button("+"));
        Assert.Equal(5, stepper.Value);
        Click(Button("Min"));
        Click(Button("+"));
        Click(Button("+"));
        Assert.Equal(3, stepper.Value);

        // Pressing the game's own craft button takes the stepper value as the multi-craft amount.
        Gui.m_craftButton.onClick.Invoke();
        Assert.Equal(3, Gui.m_multiCraftAmount);
        Assert.True(Gui.m_touchMultiCrafting);
        // Forcing the timer shows the progress bar, whose right anchor holds the progress
        // fraction, here between 0.25 and 0.28.
        Gui.m_craftTimer = 0.5f;
        Frames(1);
        Image bar = Craft.GetComponentsInChildren<Image>(true).First(i => i.name == "Progress");
        Assert.True(bar.gameObject.activeSelf);
        Assert.InRange(bar.rectTransform.anchorMax.x, 0.25f, 0.28f);
        Frames(40);
        // Three Clubs at two Wood each leave 4 of the 10 Wood, and the amount and bar reset once
        // the craft is done.
        Assert.Equal(3, Player.GetInventory().CountItems("$item_club"));
        Assert.Equal(4, Player.GetInventory().CountItems("$item_wood"));
        Assert.Equal(1, Gui.m_multiCraftAmount);
        Assert.False(bar.gameObject.activeSelf);

        ZInput.s_gamepadActive = true;
        UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(Craft.gameObject);
        Frames(1);
        // With a pad, selecting Craft adds key hints under the craft action.
        Assert.True(Named("Craft action").GetComponentsInChildren<Transform>().Any(t => t.name == "CyriBex.KeyHints"));

        // With the panel off, the game's own craft press runs and starts the timer at zero.
        Set("crafting_panel", "false");
        Gui.OnCraftPressed();
        Assert.Equal(0f, Gui.m_craftTimer);
    }

    [Fact]
    public void AnUpgradeAtAnUpgraderWaitsForItsWarningCard()
    {
        CraftingStation upgrader = StationHost.Station("piece_upgrader", new Vector3(-1f, 0f, 0f), "$piece_upgrader", upgrader: true);
        StationHost.Extension("upgrader_ext", new Vector3(-2f, 0f, 0f), upgrader);
        Piece.Requirement iron = GameHost.Req(Iron, 1);
        iron.m_upgraderResource = true;
        Make("Sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, upgrader, iron);
        Give("Sword", 1);
        Give("Iron", 5);
        // While the warning word has no text, no warning card is built and Upgrade stays disabled.
        Localization.instance.AddWord("inventory_upgraderwarning", "");
        OpenAt(upgrader);
        Click(Tab("Upgrade"));
        Click(RecipeRows()[0]);
        Frames(6);
        Assert.Equal("Upgrade", Craft.Label);
        Assert.Null(Named("Upgrader warning"));
        Assert.False(Craft.Interactable);

        // Once the word has text, the card shows it and Upgrade can be pressed; the finished
        // upgrade raises the Sword to quality 2.
        Localization.instance.AddWord("inventory_upgraderwarning", "Upgrades here keep the item");
        Frames(6);
        Assert.Equal("Upgrades here keep the item", Named("Upgrader warning").GetComponent<TextMeshProUGUI>().text);
        Assert.True(Craft.Interactable);
        Click(Craft);
        Frames(45);
        Assert.Equal(2, Player.GetInventory().GetItem("$item_sword").m_quality);
    }

    [Fact]
    public void CraftsPressedWhileBusyQueueAndStartInTurn()
    {
        Make("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, Bench, GameHost.Req(Wood, 1));
        Give("Wood", 40);
        OpenAt(Bench);
        Click(Row("Club"));
        // The first press starts a single Club. The stepper then reaches 3, and a press while busy
        // queues that amount.
        Click(Craft);
        Click(Button("+"));
        Click(Button("+"));
        Click(Craft);
        Assert.Equal("Added to queue", Toast());
        Assert.Equal(new[] { "Club ×3 ×" }, Chips());
        // With five queued, four chips show and the rest count as "+1". Removing the first chip
        // leaves four, all shown, so the counter goes.
        for (int i = 0; i < 4; i++) Click(Craft);
        Assert.Equal(4, Chips().Length);
        Assert.Equal(new[] { "+1" }, Texts("More"));
        Click(Button("Club ×3 ×"));
        Assert.Equal("Removed from queue", Toast());
        Assert.Empty(Texts("More"));

        // After 40 frames the running craft has made one Club and the first queued craft, for 3,
        // has started, leaving three chips.
        Frames(40);
        Assert.True(Gui.m_craftTimer >= 0f);
        Assert.Equal(3, Gui.m_multiCraftAmount);
        Assert.Equal(3, Chips().Length);
        Assert.Equal(1, Player.GetInventory().CountItems("$item_club"));

        for (int i = 0; i < 20; i++) Click(Craft);
        Assert.Equal(new[] { "+16" }, Texts("More"));
        // Cancel empties the queue and stops the running craft.
        Click(Button("Cancel"));
        Assert.Empty(Chips());
        Assert.True(Gui.m_craftTimer < 0f);
        Frames(6);
        // After cancel, the first press starts a craft and the second queues, giving one chip.
        // Hiding and reopening clears the queue.
        Click(Craft);
        Click(Craft);
        Assert.Single(Chips());
        Gui.Hide();
        OpenAt(Bench);
        Assert.Empty(Chips());
    }

    [Fact]
    public void AQueuedCraftForAnotherStationIsDroppedWithANotice()
    {
        Make("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, Bench, GameHost.Req(Wood, 1));
        CraftingStation other = StationHost.Station("piece_workbench", new Vector3(-1f, 0f, 0f), "$piece_workbench");
        Give("Wood", 10);
        OpenAt(Bench);
        Click(Row("Club"));
        Click(Craft);
        Click(Craft);
        Assert.Single(Chips());
        // Interacting with another station moves the player away from the bench. The queued Club
        // is then dropped with a toast, and only the first one is made.
        other.Interact(Player, false, false);
        Frames(45);
        Assert.Empty(Chips());
        Assert.Contains("Queued craft unavailable", Toasts());
        Assert.Equal(1, Player.GetInventory().CountItems("$item_club"));
    }

    [Fact]
    public void APadSelectionOfAHiddenGameControlLandsOnItsReplacement()
    {
        Make("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, Bench, GameHost.Req(Wood, 1));
        Give("Wood", 5);
        OpenAt(Bench);
        Click(Row("Club"));
        UnityEngine.EventSystems.EventSystem events = UnityEngine.EventSystems.EventSystem.current;
        events.SetSelectedGameObject(Row("Club").gameObject);
        // Without a pad, selecting the hidden game craft button is refused and the row stays
        // selected.
        events.SetSelectedGameObject(Gui.m_craftButton.gameObject);
        Assert.Same(Row("Club").gameObject, events.currentSelectedGameObject);

        ZInput.s_gamepadActive = true;
        // With a pad, selecting a hidden game control lands on the panel control that stands for
        // it: craft button, Craft tab or recipe row.
        events.SetSelectedGameObject(Gui.m_craftButton.gameObject);
        Assert.Same(Craft.gameObject, events.currentSelectedGameObject);
        events.SetSelectedGameObject(Gui.m_tabCraft.gameObject);
        Assert.Same(Tab("Craft").gameObject, events.currentSelectedGameObject);
        events.SetSelectedGameObject(Gui.m_availableRecipes[0].InterfaceElement);
        Assert.Same(Row("Club").gameObject, events.currentSelectedGameObject);
        // Clearing the selection passes through unchanged.
        events.SetSelectedGameObject(null);
        Assert.Null(events.currentSelectedGameObject);

        Set("crafting_panel", "false");
        // With the panel off, the game's button is selected as it is.
        events.SetSelectedGameObject(Gui.m_craftButton.gameObject);
        Assert.Same(Gui.m_craftButton.gameObject, events.currentSelectedGameObject);
    }

    [Fact]
    public void ThePvPToggleFlipsTheGameToggleOnlyWhileThePlayerMaySwitch()
    {
        OpenAt(Bench);
        KitToggle pvp = Surface.GetComponentInChildren<KitToggle>();
        Assert.False(pvp.Value);
        // The panel toggle flips the game's PvP toggle, and the player's PvP state and the panel
        // toggle follow within six frames.
        Click(pvp);
        Frames(6);
        Assert.True(Gui.m_pvp.isOn);
        Assert.True(Player.IsPVPEnabled());
        Assert.True(pvp.Value);

        // A dead player cannot switch: the game toggle keeps its state and the panel toggle
        // becomes non-interactable.
        Player.m_dead = true;
        pvp.Click();
        Assert.True(Gui.m_pvp.isOn);
        Frames(6);
        Assert.True(pvp.Value);
        Assert.False(pvp.Interactable);
    }

    [Fact]
    public void EnglishNamesTakeUsSpellingAndTitleCaseWhileOtherLanguagesOnlyLoseMarkup()
    {
        // The display name carries colour markup and UK spelling. In English the row and title
        // read "Gray Armor", so markup is stripped, the spelling changed and the words
        // title-cased.
        ItemDrop greaves = GameHost.MakeItem("Greaves", "<color=red>grey armour</color>", 1, ItemDrop.ItemData.ItemType.Legs);
        GameHost.AddRecipe(greaves, 1, Bench, GameHost.Req(Wood, 1));
        OpenAt(Bench);
        Click(Row("Gray Armor"));
        Assert.Equal("Gray Armor", Title);
        Assert.Contains("Workbench", Texts("Station"));
        try
        {
            // In German only the markup is removed. The language is put back in finally, so later
            // facts see English even when an assert fails.
            Localization.instance.SetLanguage("German");
            Frames(20);
            Assert.Equal(new[] { "grey armour" }, Rows());
        }
        finally { Localization.instance.SetLanguage("English"); }
    }

    [Fact]
    public void OnlyNoCraftCostMakesRecipesFree()
    {
        Make("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, Bench, GameHost.Req(Wood, 6));
        // NoMap and NoWorkbench are set to show that other world keys neither make recipes free
        // nor cause rebuilds.
        ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoMap);
        ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoWorkbench);
        OpenAt(Bench);
        Frames(10);
        Assert.Equal(0, Rebuilds(30));
        Click(Row("Club"));
        Assert.Contains("Missing", Texts("Label"));
        Assert.Contains("Wood ×6", Texts("Sub"));
        Click(Button("Max"));
        // While the recipe can't be afforded, Max leaves the stepper at 1.
        Assert.Equal(1, Stepper.Value);

        // NoCraftCost is picked up within 20 frames: the recipe shows Ready, Max climbs above 1
        // and Craft is enabled.
        ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoCraftCost);
        Frames(20);
        Assert.Contains("Ready", Texts("Label"));
        Click(Button("Max"));
        Assert.True(Stepper.Value > 1);
        Assert.True(Craft.Interactable);
    }

    [Fact]
    public void StarringARecycleItemStarsItsRecipeAndKeepsTheOthers()
    {
        Make("Sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, Bench, GameHost.Req(Wood, 2));
        Give("Sword", 1);
        // Favourites are stored as one string of recipe names, one per line, and an entry already
        // there must be kept.
        Player.m_customData["cyribex.crafting.favourites"] = "Recipe_Bread";
        OpenAt(Bench);
        Click(Tab("Recycle"));
        // The recycle detail has its own star, found by its glyph, and it stars the item's recipe.
        KitButton star = Named("Recycle detail root").GetComponentsInChildren<KitButton>().First(b => b.Glyph == "star");
        Click(star);
        Assert.Equal("Recipe_Bread\nRecipe_Sword", Player.m_customData["cyribex.crafting.favourites"]);
        Assert.True(star.On);
        Click(star);
        Assert.Equal("Recipe_Bread", Player.m_customData["cyribex.crafting.favourites"]);
        Click(Tab("Craft"));
        // Unstarring in Recycle also clears the star on the Craft tab's Sword row.
        Assert.False(Row("Sword").Slot.GetComponentInChildren<KitButton>().On);
    }

    /// <summary>
    /// Each toast's last text is read through Text.
    /// </summary>
    private static string[] Toasts() => Surface.GetComponentsInChildren<KitToast>().Select(t => Text(t.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Last())).ToArray();
    private static string Toast() => Surface.GetComponentsInChildren<KitToast>().Last().GetComponentsInChildren<TextMeshProUGUI>().Last().text;
    /// <summary>
    /// No "Queue row" means an empty queue, so an empty array is returned.
    /// </summary>
    private static string[] Chips() => Named("Queue row")?.GetComponentsInChildren<KitButton>().Select(b => b.Label).ToArray() ?? new string[0];
}
