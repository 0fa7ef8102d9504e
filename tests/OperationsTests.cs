/*
 * Exercises the crafting panel's Recycle and Enchant cards, the usedin console command, HUD recipe
 * pins and the repair-all button. Each test builds items and recipes, gives them to the player,
 * opens the inventory at a station or at none, then drives controls through OperationsWorld and
 * checks bag and chest counts, item custom data, player messages and the text on screen. Many
 * actions take two presses: the first changes the action label to a confirm prompt and the second
 * acts, which Confirmed wraps. One test patches the station enchant call with Harmony to return a
 * fixed answer and removes the patch in finally.
 */
using System;
using System.Linq;
using CyriBex.Core;
using CyriBex.UI;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using Type = ItemDrop.ItemData.ItemType;

public class OperationsTests : OperationsWorld
{
    /// <summary>
    /// Object names of the recycle card, the enchant card and the picker list that Page looks up.
    /// </summary>
    private const string RecycleCard = "Recycle detail root", EnchantCard = "Enchant detail root", Picker = "Operation list root";

    /// <summary>
    /// Makes a one-output gear recipe at the given station, or at the bench when none is given,
    /// costing the given wood; the default 6 wood is what the half-return test expects 3 of back.
    /// </summary>
    private Recipe Recyclable(string prefab, int wood = 6, CraftingStation station = null)
        => GameHost.AddRecipe(Gear(prefab), 1, station ?? Bench, GameHost.Req(Wood, wood));

    /// <summary>
    /// The card's first text that holds "$Item_", or "" when the card shows no item.
    /// </summary>
    private static string Title(string card) => Texts(card).FirstOrDefault(t => t.Contains("$Item_")) ?? "";

    // Presses the card's action, and once more when the press only asked for confirmation.
    private static void Confirmed(string card)
    {
        Press(Main(card));
        // The second press happens only when the first one armed a "Confirm…" label, so actions
        // that act at once are not pressed twice.
        if (Main(card).Label.StartsWith("Confirm")) Press(Main(card));
    }

    // The grid's tiles: the big slots outside the list rows.
    private static KitSlot[] Tiles()
        => Page(Picker).GetComponentsInChildren<KitSlot>(false).Where(s => s.GetComponentInParent<KitRow>() == null).ToArray();

    [Fact]
    public void PickerShowsBagItemsAsListOrGridFiltersThemAndPrePicks()
    {
        string[] names = { "SwordIron", "Club", "AxeStone", "Spear", "Bow", "Knife", "Mace" };
        foreach (string name in names) { Recyclable(name); Give(name); }
        Open(Bench, "Recycle");
        // With nothing chosen yet, the card opens on the first item given, the quality 1 iron
        // sword.
        Assert.Equal("$Item_Swordiron ★1", Title(RecycleCard));

        // The finally below clears the search and goes back to list view even if an assertion
        // fails, so the later steps see list rows.
        Press(Active<KitChip>().First(c => c.GetComponentInChildren<TMPro.TextMeshProUGUI>().text == "Grid"));
        try
        {
            Transform picker = Page(Picker);
            Assert.Equal(150f, picker.GetComponentInChildren<KitList>().Content.rect.height);
            KitSlot[] tiles = Tiles();
            Assert.Equal(7, tiles.Length);
            var down = new AxisEventData(EventSystem.current) { moveDir = MoveDirection.Down };
            ExecuteEvents.Execute(tiles[0].gameObject, down, ExecuteEvents.moveHandler);
            // Moving down from the first tile selects the fourth, i.e. the test expects three
            // tiles to a grid row.
            Assert.Same(tiles[3].gameObject, EventSystem.current.currentSelectedGameObject);

            Search("sw");
            // "sw" matches only SwordIron among the seven names.
            Assert.Single(Tiles());
            Search("club");
            // Filtering the picked sword out of view empties the card instead of picking the club
            // that remains.
            Assert.Equal("", Title(RecycleCard));
        }
        finally
        {
            Search("");
            Press(Active<KitChip>().First(c => c.GetComponentInChildren<TMPro.TextMeshProUGUI>().text == "List"));
        }

        Press(Row(Picker, "Club").GetComponentInChildren<KitButton>());
        // The star button in a row saves that item's recipe name under the favourites key of the
        // player's custom data.
        Assert.Equal("Recipe_Club", Player.m_customData["cyribex.crafting.favourites"]);
        KitButton favourites = Active<KitButton>().First(b => b.Label == "Favorites");
        Press(favourites);
        // The Favorites toggle is pressed again in finally so later steps see every row.
        try { Assert.Equal(new[] { "$Item_Club" }, Rows(Picker).Select(r => r.Label)); }
        finally { Press(favourites); }

        foreach (var item in Player.GetInventory().GetAllItems().ToArray()) Player.GetInventory().RemoveItem(item);
        Frames(10);
        // With the bag empty the picker keeps a single "No items" row that cannot be pressed; ten
        // frames give the list time to refresh.
        KitRow empty = Assert.Single(Rows(Picker));
        Assert.Equal("No items", empty.Label);
        Assert.False(empty.IsInteractable());
    }

    [Fact]
    public void EnchantPrePicksTheEquippedWeaponAndListsGemsAfterGear()
    {
        GameHost.MakeItem("GemRuby", "$item_ruby", 10);
        Give("Wood", 5);
        foreach (string name in new[] { "Club", "Knife" }) { Recyclable(name); Give(name); }
        Player.EquipItem(Player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "Knife"));
        Give("GemRuby");
        Open(Bench, "Enchant");
        // The equipped knife is picked first although the club was given before it.
        Assert.Equal("$Item_Knife", Title(EnchantCard));
        // Gear rows come before the gem row, in the order the items were given.
        Assert.Equal(new[] { "$Item_Club", "$Item_Knife", "$Item_Ruby" }, Rows(Picker).Select(r => r.Label));
    }

    [Fact]
    public void RecyclingAClubAtItsBenchAsksFirstThenReturnsHalfItsWood()
    {
        Recyclable("Club");
        Give("Club");
        Open(Bench, "Recycle");
        Assert.Contains(Texts(RecycleCard), t => t.Contains("Consumed"));

        Press(Main(RecycleCard));
        Assert.Equal("Confirm recycle", Main(RecycleCard).Label);
        Assert.Equal(1, Count("Club"));
        Press(Main(RecycleCard));
        Assert.Equal(0, Count("Club"));
        // The recipe cost 6 wood and half of that, 3, comes back.
        Assert.Equal(3, Count("Wood"));
        Assert.Contains("Recycled $item_club", Player.m_messages);
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void WithConfirmOffABagItemGoesAtOnceButAHotbarItemStillAsks()
    {
        Recyclable("Club");
        Recyclable("Knife");
        Give("Club");
        // Seven full stacks of wood after the club push the knife past the hotbar row into the
        // bag, so the knife is the bag item and the club the hotbar item.
        Give("Wood", 7 * 50);
        Give("Knife");
        Set("recycle_confirm", "false");
        Open(Bench, "Recycle");

        Press(Row(Picker, "Knife"));
        Press(Main(RecycleCard));
        Assert.Equal(0, Count("Knife"));
        Press(Row(Picker, "Club"));
        Press(Main(RecycleCard));
        // The club is still there and the action is waiting for confirmation.
        Assert.Equal((1, "Confirm recycle"), (Count("Club"), Main(RecycleCard).Label));
    }

    [Fact]
    public void RecycleDowngradesTakesWholeBatchesAndRefusesAsItsRulesSay()
    {
        // Arrows are made 20 at a time for 8 wood, so one recycled batch of 20 returns 4.
        GameHost.AddRecipe(GameHost.MakeItem("ArrowWood", "$item_arrowwood", 100, Type.Ammo), 20, Bench, GameHost.Req(Wood, 8));
        ItemDrop sword = Gear("SwordIron");
        sword.m_itemData.m_shared.m_maxQuality = 4;
        GameHost.AddRecipe(sword, 1, Bench, GameHost.Req(Wood, 10, 4));
        Give("SwordIron", 1, 3);
        Give("ArrowWood", 45);
        Open(Bench, "Recycle");

        Assert.Contains(Texts(RecycleCard), t => t.Contains("★3 → ★2"));
        Confirmed(RecycleCard);
        Assert.Equal(2, Player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "SwordIron").m_quality);
        // Downgrading from ★3 to ★2 returns 4 wood.
        Assert.Equal(4, Count("Wood"));

        Press(Row(Picker, "Arrowwood"));
        Assert.Contains(Texts(RecycleCard), t => t.Contains("Consumes ×40"));
        Confirmed(RecycleCard);
        Assert.Equal(5, Count("ArrowWood"));
        // Of 45 arrows two whole batches of 20 are taken, leaving 5; the two batches return 4 wood
        // each, so 4 + 8 = 12 wood.
        Assert.Equal(12, Count("Wood"));
        Assert.Contains("Needs 20", Texts(RecycleCard));
        // Five arrows make less than one batch of 20, so the action is shown but disabled.
        Assert.False(Main(RecycleCard).Interactable);

        Press(Row(Picker, "Swordiron"));
        Press(Main(RecycleCard));
        // Changing the item's custom data between the arming press and the confirming press makes
        // the confirm a no-op: quality stays 2 and the label drops back to "Recycle".
        Player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "SwordIron").m_customData["note"] = "changed";
        Press(Main(RecycleCard));
        Assert.Equal(2, Player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "SwordIron").m_quality);
        Assert.Equal("Recycle", Main(RecycleCard).Label);

        Set("recycle_return_share", "0");
        Frames(10);
        // With a return share of 0 nothing would come back, so the card says so and disables the
        // action.
        Assert.Contains("No materials to return", Texts(RecycleCard));
        Assert.False(Main(RecycleCard).Interactable);
    }

    [Fact]
    public void RecycleAwayFromTheRecipesStationIsRefused()
    {
        // The forge stands far away and the inventory opens with no station, so the recipe's
        // station is out of reach.
        Recyclable("Club", 6, StationHost.Station("piece_forge", new Vector3(200f, 0f, 0f), "$piece_forge"));
        Give("Club");
        Open(null, "Recycle");
        Assert.Contains("Requires: $Piece_Forge", Texts(RecycleCard));
        Assert.False(Main(RecycleCard).Interactable);
        // Pressing the disabled action leaves the club in the bag.
        Press(Main(RecycleCard));
        Assert.Equal(1, Count("Club"));
    }

    [Fact]
    public void ASocketedPickaxeRecyclesForItsGemEvenWhenNothingElseComesBack()
    {
        GameHost.MakeItem("GemRuby", "$item_ruby", 10);
        Recyclable("Club");
        Give("Club");
        Gear("PickaxeAntler", Type.TwoHandedWeapon);
        // The pickaxe has no recipe; its socket data names a ruby, and with a return share of 0
        // the gem is all that comes back.
        Give("PickaxeAntler").m_customData["cyribex.sockets"] = "ruby";
        Set("recycle_return_share", "0");
        Open(Bench, "Recycle");
        Assert.Contains("No materials to return", Texts(RecycleCard));

        Press(Row(Picker, "Pickaxeantler"));
        Confirmed(RecycleCard);
        Assert.Equal(0, Count("PickaxeAntler"));
        Assert.Equal(1, Count("GemRuby"));
        Assert.Contains("Recycled $item_pickaxeantler", Player.m_messages);
    }

    /// <summary>
    /// A null sockets argument leaves the sockets key unset; "" sets it empty, which the card shows
    /// as one "Empty" socket button.
    /// </summary>
    private ItemDrop.ItemData Enchantable(string sockets = null)
    {
        Recyclable("Club");
        ItemDrop.ItemData club = Give("Club");
        club.m_customData["cyribex.tier"] = "Common";
        if (sockets != null) club.m_customData["cyribex.sockets"] = sockets;
        return club;
    }

    [Fact]
    public void AGemGoesIntoAnEmptySocketAfterTwoPressesAndComesBackOut()
    {
        GameHost.MakeItem("GemRuby", "$item_ruby", 10);
        ItemDrop.ItemData club = Enchantable("");
        Give("GemRuby");
        Open(Bench, "Enchant");

        Press(Button(EnchantCard, "Empty"));
        Press(Page("Gem choices").GetComponentInChildren<KitSlot>());
        // One ruby needed, one in the bag, none in chests.
        Assert.Contains("Cost: $item_ruby · 1/1 in bag · 0 in chests", Texts(EnchantCard));
        Press(Main(EnchantCard));
        Assert.Equal("Confirm insert gem", Main(EnchantCard).Label);
        Press(Main(EnchantCard));
        // The sockets string goes from "" to "ruby" after the two presses, and Extract below sets
        // it back to "".
        Assert.Equal("ruby", club.m_customData["cyribex.sockets"]);
        Assert.Equal(0, Count("GemRuby"));
        Assert.Contains("Socket complete", Player.m_messages);

        Press(Button(EnchantCard, "Extract"));
        Assert.Equal("Extract gem", Main(EnchantCard).Label);
        Confirmed(EnchantCard);
        Assert.Equal("", club.m_customData["cyribex.sockets"]);
        Assert.Equal(1, Count("GemRuby"));
    }

    [Fact]
    public void AGemPressWithTheStationGoneIsRefused()
    {
        GameHost.MakeItem("GemRuby", "$item_ruby", 10);
        ItemDrop.ItemData club = Enchantable("");
        Give("GemRuby");
        Open(Bench, "Enchant");
        Press(Button(EnchantCard, "Empty"));
        Press(Page("Gem choices").GetComponentInChildren<KitSlot>());
        Press(Main(EnchantCard));

        // Clearing the crafting station between the arming press and the confirming press makes
        // the enchant fail: the socket stays empty and the ruby stays in the bag.
        Player.SetCraftingStation(null);
        Press(Main(EnchantCard));
        Assert.Equal("", club.m_customData["cyribex.sockets"]);
        Assert.Equal(1, Count("GemRuby"));
        Assert.Contains(Texts(EnchantCard), t => t.Contains("Requires: Crafting station"));
    }

    [Fact]
    public void AscendTakesTheIronTheBagLacksFromAChest()
    {
        GameHost.MakeItem("Iron", "$item_iron", 50);
        ItemDrop.ItemData club = Enchantable();
        Give("Iron", 2);
        Container chest = GameHost.SpawnContainer(new Vector3(3f, 0f, 1f), 3, 2, ("Iron", 10));
        Open(Bench, "Enchant");

        Press(Button(EnchantCard, "Ascend"));
        // Ascend costs 5 iron; the bag has 2, so 3 come from the chest's 10.
        Assert.Contains("Cost: $Item_Iron · 2/5 in bag · 10 in chests", Texts(EnchantCard));
        Press(Main(EnchantCard));
        Assert.Equal("Confirm ascend", Main(EnchantCard).Label);
        Press(Main(EnchantCard));
        Assert.Equal("Uncommon", club.m_customData["cyribex.tier"]);
        // The chest drops from 10 to 7 and the bag's 2 are used up.
        Assert.Equal(7, chest.GetInventory().CountItems("$item_iron"));
        Assert.Equal(0, Count("Iron"));
    }

    [Fact]
    public void FusingFetchesTheThirdGemFromAChestAndASteeredRerollTakesATrophy()
    {
        GameHost.MakeItem("GemRuby", "$item_ruby", 10);
        GameHost.MakeItem("GemRuby2", "$item_ruby2", 10);
        GameHost.MakeItem("Coins", "$item_coins", 999);
        GameHost.MakeItem("TrophyBoar", "$item_trophyboar", 20, Type.Trophy);
        ItemDrop.ItemData club = Enchantable();
        club.m_customData["cyribex.bonuses"] = "Offense:Damage:3";
        Give("GemRuby", 2);
        Give("Coins", 25);
        Give("TrophyBoar");
        Container chest = GameHost.SpawnContainer(new Vector3(3f, 0f, 1f), 3, 2, ("GemRuby", 1));
        Open(Bench, "Enchant");

        Press(Row(Picker, "Ruby"));
        // Fusing needs three rubies: two from the bag and one from the chest, leaving one
        // GemRuby2.
        Assert.Contains("Cost: $item_ruby · 2/3 in bag · 1 in chests", Texts(EnchantCard));
        Confirmed(EnchantCard);
        Assert.Equal((0, 1, 0), (Count("GemRuby"), Count("GemRuby2"), chest.GetInventory().CountItems("$item_ruby")));

        Press(Row(Picker, "Club"));
        Press(Button(EnchantCard, "Reroll"));
        Press(Button(EnchantCard, "Defense"));
        Confirmed(EnchantCard);
        Assert.StartsWith("Defense:", club.m_customData["cyribex.bonuses"]);
        // The steered reroll costs 10 of the 25 coins and the one trophy.
        Assert.Equal((15, 0), (Count("Coins"), Count("TrophyBoar")));
    }

    /// <summary>
    /// The value the patched StationEnchant returns; set before each confirm.
    /// </summary>
    private static string _answer;

    /// <summary>
    /// Harmony prefix: returning false skips the original method, so the caller gets _answer as the
    /// result.
    /// </summary>
    private static bool Answer(ref string __result)
    {
        __result = _answer;
        return false;
    }

    [Fact]
    public void AnEnchantTheStationRefusesOrNeverAnswersGivesTheChestsBackTheirShare()
    {
        GameHost.MakeItem("Iron", "$item_iron", 50);
        ItemDrop.ItemData club = Enchantable();
        Give("Iron", 2);
        Container chest = GameHost.SpawnContainer(new Vector3(3f, 0f, 1f), 3, 2, ("Iron", 10));
        var harmony = new Harmony("tests.operations.station-answer");
        // The Sockets type is found by assembly name at run time and patched there.
        System.Type sockets = AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == "cyribex.equipment")
            .GetType("CyriBex.Equipment.Sockets");
        harmony.Patch(sockets.GetMethod("StationEnchant"), new HarmonyMethod(typeof(OperationsTests), nameof(Answer)));
        try
        {
            Open(Bench, "Enchant");
            Press(Button(EnchantCard, "Ascend"));
            _answer = "failed";
            Confirmed(EnchantCard);
            // A "failed" answer puts all 10 iron back in the chest and leaves the bag at 2.
            Assert.Equal((10, 2), (chest.GetInventory().CountItems("$item_iron"), Count("Iron")));

            _answer = "request sent";
            Confirmed(EnchantCard);
            // With "request sent" the chest's 3 iron sit in the bag while the answer is awaited:
            // chest 7, bag 5.
            Assert.Equal((7, 5), (chest.GetInventory().CountItems("$item_iron"), Count("Iron")));
            Frames(240);
            // With no answer after 240 frames the 3 iron go back to the chest: chest 10, bag 2.
            Assert.Equal((10, 2), (chest.GetInventory().CountItems("$item_iron"), Count("Iron")));
        }
        finally { harmony.UnpatchAll(harmony.Id); }
        // Neither answer changed the tier.
        Assert.Equal("Common", club.m_customData["cyribex.tier"]);
    }

    [Fact]
    public void EnchantWithoutChestsOrRoomForTheirShareIsRefused()
    {
        GameHost.MakeItem("Iron", "$item_iron", 50);
        GameHost.MakeItem("Stone", "$item_stone", 50);
        Enchantable();
        Container chest = GameHost.SpawnContainer(new Vector3(3f, 0f, 1f), 3, 2, ("Iron", 10));
        Set("automation_chests", "false");
        Open(Bench, "Enchant");
        Press(Button(EnchantCard, "Ascend"));
        // With chests turned off the bag alone has no iron, so the cost line ends in "Not enough
        // materials" and the action is disabled.
        Assert.Contains(Texts(EnchantCard), t => t.EndsWith("· Not enough materials"));
        Assert.False(Main(EnchantCard).Interactable);

        Set("automation_chests", "true");
        // Along with the club, these 31 full stacks leave no free slot for the iron a chest would
        // hand over.
        Give("Stone", 31 * 50);
        Frames(10);
        Confirmed(EnchantCard);
        Assert.Equal(10, chest.GetInventory().CountItems("$item_iron"));
        // The chest keeps all 10 iron and the panel shows "missing materials".
        Assert.Contains(Active<TMPro.TextMeshProUGUI>(), t => t.text == "missing materials");
    }

    private const string UsedIn = "CyriBex.UsedIn", Detail = "Craft detail root";

    private static string UsedInCommand(string prefab)
    {
        // Runs the console command and returns its last output line after two frames.
        Console.instance.TryRunCommand("mw.crafting usedin " + prefab);
        Frames(2);
        return Console.instance.m_output.Last();
    }

    [Fact]
    public void UsedInListsTheRecipesOfAnIngredientAndItsRowsSelectOrPin()
    {
        CraftingStation cutter = StationHost.Station("piece_stonecutter", new Vector3(-2f, 0f, 0f), "$piece_stonecutter");
        Recipe club = Recyclable("Club", 6, cutter);
        Recipe torch = GameHost.AddRecipe(Gear("Torch"), 1, null, GameHost.Req(Wood, 1));
        // Three recipes use wood, but usedin reports two below and rows for club and torch, so
        // this Recycle_Club recipe is left out.
        GameHost.AddRecipe(Gear("Recycle_Club"), 1, cutter, GameHost.Req(Wood, 2));
        Open(cutter);
        // A search is typed before usedin so the test can check that choosing a row clears it.
        Search("torch");

        Assert.Equal("usedin Wood recipes=2", UsedInCommand("Wood"));
        // Each row shows the product name, the wood amount and the station.
        Assert.Equal(new[] { "$item_club", "6", "$piece_stonecutter" }, Row(UsedIn, "club").GetComponentsInChildren<TMPro.TextMeshProUGUI>().Select(t => t.text));
        Press(Row(UsedIn, "club"));
        Assert.DoesNotContain(Active<Transform>(), t => t.name == UsedIn);
        Assert.Same(club, InventoryGui.instance.m_selectedRecipe.Recipe);
        // Choosing a row closes the usedin page, selects the recipe and empties the search.
        Assert.Equal("", Active<KitSearch>().First().Query);

        UsedInCommand("Wood");
        Press(Row(UsedIn, "torch"));
        Assert.Same(torch, InventoryGui.instance.m_selectedRecipe.Recipe);
        // The player owns no torch, so only the recipe is selected, with no item data.
        Assert.Null(InventoryGui.instance.m_selectedRecipe.ItemData);
        Assert.Contains("$Item_Torch", Texts(Detail));
    }

    [Fact]
    public void AnUpgradeRowOfUsedInOpensTheUpgradeOnlyAtAnUpgrader()
    {
        ItemDrop iron = GameHost.MakeItem("Iron", "$item_iron", 50);
        ItemDrop sword = Gear("SwordIron");
        sword.m_itemData.m_shared.m_maxQuality = 2;
        // The iron requirement counts only for upgrades to quality 2, so usedin lists it as an
        // upgrade row.
        Piece.Requirement upgrade = GameHost.Req(iron, 0, 2);
        upgrade.m_upgraderResource = true;
        Recipe recipe = GameHost.AddRecipe(sword, 1, Bench, GameHost.Req(Wood, 5), upgrade);
        ItemDrop.ItemData owned = Give("SwordIron");
        CraftingStation cutter = StationHost.Station("piece_stonecutter", new Vector3(-2f, 0f, 0f), "$piece_stonecutter");
        Open(cutter);
        Assert.Equal("usedin Iron recipes=1", UsedInCommand("Iron"));
        Press(Row(UsedIn, "swordiron"));
        // At the stonecutter, which is not an upgrader, the upgrade row selects nothing.
        Assert.Null(InventoryGui.instance.m_selectedRecipe.Recipe);

        InventoryGui.instance.Hide();
        Open(Bench);
        UsedInCommand("Iron");
        Assert.Contains("$piece_workbench", Row(UsedIn, "swordiron").GetComponentsInChildren<TMPro.TextMeshProUGUI>().Select(t => t.text));
        Press(Row(UsedIn, "swordiron"));
        Assert.Same(recipe, InventoryGui.instance.m_selectedRecipe.Recipe);
        // At the upgrader bench the row selects the recipe together with the sword the player
        // owns, for upgrading.
        Assert.Same(owned, InventoryGui.instance.m_selectedRecipe.ItemData);
    }

    /// <summary>
    /// Pick presses a recipe row in the craft list and waits three frames.
    /// </summary>
    private void Pick(string recipeItem) => Press(Row("Craft list root", recipeItem), 3);

    private static string HudLines()
    {
        Transform text = Hud.instance.transform.Find("CyriBex.HudDock");
        // The HUD dock is a single text under the HUD; when it is missing or inactive this returns
        // "".
        return text != null && text.gameObject.activeSelf ? text.GetComponent<TMPro.TextMeshProUGUI>().text : "";
    }

    /// <summary>
    /// Pins live in the local player's custom data as "recipe:count" entries joined by semicolons;
    /// "" when none are saved.
    /// </summary>
    private static string Pins() => Player.m_localPlayer.m_customData.TryGetValue("crafting.pins", out string pins) ? pins : "";

    [Fact]
    public void TrackPinsTheShownRecipeOnTheHudAndCraftingCountsItDown()
    {
        GameHost.MakeItem("Stone", "$item_stone", 50);
        GameHost.AddRecipe(Gear("Axe"), 1, null, GameHost.Req(Wood, 5), GameHost.Req(ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>(), 2));
        Give("Wood", 10);
        Give("Stone", 4);
        Open(null);
        Pick("Axe");
        Press(Button(Detail, "+"));
        Press(Button(Detail, "Track"));
        Assert.Equal("Recipe_Axe:2", Pins());
        // "+" raised the count to 2 and Track pinned that count; 10 wood and 4 stone cover two
        // axes at 5 wood and 2 stone each.
        Assert.Equal("$item_axe x2: ready", HudLines());

        Press(Button(Detail, "Min"));
        Press(Button(Detail, "Craft"));
        // Crafting takes time, so the test waits up to 300 frames for the axe to appear.
        for (int i = 0; i < 300 && Count("Axe") == 0; i++) Frames(1);
        Assert.Equal(1, Count("Axe"));
        // Crafting one axe lowers the pin from 2 to 1.
        Assert.Equal("Recipe_Axe:1", Pins());

        Player.GetInventory().RemoveItem("$item_wood", 3);
        GameHost.SpawnContainer(new Vector3(3f, 0f, 1f), 3, 2, ("Wood", 1));
        Frames(12);
        // 5 wood were left after crafting; removing 3 leaves 2 in the bag, plus 1 in the chest, so
        // 3 of 5. The 2 stone left meet the need, so stone is not listed.
        Assert.Equal("$item_axe: $item_wood 3/5", HudLines());
        Press(Button(Detail, "Track"));
        Frames(1);
        // A second Track on the shown recipe unpins it and the HUD empties.
        Assert.Equal("", HudLines());
    }

    [Fact]
    public void PinsKeepTheNewestThreeUnpinOnASecondTrackAndComeBackWithTheCharacter()
    {
        foreach (string name in new[] { "PinA", "PinB", "PinC", "PinD", "Pin;E" })
            GameHost.AddRecipe(Gear(name), 1, null, GameHost.Req(Wood, 1));
        Open(null);
        foreach (string name in new[] { "Pina", "Pinb", "Pinc", "Pind", "Pin;E" }) { Pick(name); Press(Button(Detail, "Track")); }
        // PinA was dropped when PinD made four pins, and "Pin;E", whose name holds the separator,
        // was not pinned, leaving B, C and D.
        Assert.Equal("Recipe_PinB:1;Recipe_PinC:1;Recipe_PinD:1", Pins());
        Pick("Pind");
        Press(Button(Detail, "Track"));
        // Tracking the already pinned PinD removes it.
        Assert.Equal("Recipe_PinB:1;Recipe_PinC:1", Pins());
        Frames(1);
        Assert.Equal("$item_pinb: $item_wood 0/1\n$item_pinc: $item_wood 0/1", HudLines());

        Player.m_customData["crafting.pins"] = "Recipe_PinA:2;Recipe_PinB:-1;Recipe_Gone:1";
        Player.SetLocalPlayer();
        Frames(2);
        // Loading the character keeps only the valid entry: the negative count and the unknown
        // recipe are dropped.
        Assert.Equal("Recipe_PinA:2", Pins());
        Assert.Equal("$item_pina x2: $item_wood 0/2", HudLines());
    }

    /// <summary>
    /// The repair-all button is the active button with the "wrench" glyph.
    /// </summary>
    private static KitButton RepairAll() => Active<KitButton>().First(b => b.Glyph == "wrench");

    /// <summary>
    /// Worn gear has 120 max durability, a 4-wood recipe at the given station and starts at the
    /// given durability.
    /// </summary>
    private ItemDrop.ItemData Worn(string prefab, CraftingStation station, float durability)
    {
        ItemDrop drop = Gear(prefab);
        drop.m_itemData.m_shared.m_maxDurability = 120f;
        GameHost.AddRecipe(drop, 1, station, GameHost.Req(Wood, 4));
        ItemDrop.ItemData item = Give(prefab);
        item.m_durability = durability;
        return item;
    }

    [Fact]
    public void RepairAllAwayFromStationsMendsForOneWoodAndRaisesTheSkill()
    {
        ItemDrop.ItemData club = Worn("Club", null, 30f);
        Give("Wood", 2);
        Open(null);
        Frames(10);
        Press(RepairAll());
        Assert.Equal(120f, club.m_durability);
        Assert.Equal(1, Count("Wood"));
        // Away from stations the repair fills durability to 120 for one of the two wood and raises
        // the crafting skill by 0.75.
        Assert.Equal(0.75f, Player.m_raisedSkills[Skills.SkillType.Crafting]);
        Assert.Contains("Repaired $item_club", Player.m_messages);
    }

    [Fact]
    public void HandRepairNamesWhatStopsIt()
    {
        ItemDrop.ItemData club = Worn("Club", null, 30f);
        Open(null);
        Frames(10);
        // With no wood the button names the item and what it lacks, and is disabled.
        Assert.Equal("$item_club needs $item_wood", RepairAll().Label);
        Assert.False(RepairAll().Interactable);

        InventoryGui.instance.m_dragItem = Give("Wood", 2);
        Frames(10);
        // While an item is being dragged the label changes, and pressing does nothing: durability
        // stays 30.
        Assert.Equal("Put down the held item", RepairAll().Label);
        Press(RepairAll());
        InventoryGui.instance.m_dragItem = null;
        Assert.Equal(30f, club.m_durability);
    }

    [Fact]
    public void RepairAllAtAStationPressesTheGamesRepairOncePerDamagedItem()
    {
        ItemDrop.ItemData club = Worn("Club", Bench, 30f), knife = Worn("Knife", Bench, 60f);
        Worn("Mace", Bench, 120f);
        Open(Bench);
        // Opening at the station mends everything for free (the automatic repair), so the wear comes after.
        club.m_durability = 30f;
        knife.m_durability = 60f;
        Frames(10);
        Press(RepairAll());
        // The club and knife are mended; the mace was already at 120.
        Assert.Equal(new[] { 120f, 120f }, new[] { club.m_durability, knife.m_durability });
        // One game repair message per damaged item, and none for the undamaged mace.
        Assert.Equal(2, Player.m_messages.Count(m => m.StartsWith("$msg_repaired")));
        Assert.DoesNotContain("$msg_doesnotneedrepair", Player.m_messages);
    }
}
