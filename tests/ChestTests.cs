/*
 * Integration tests for crafting and building that draw on nearby chests, each run in a world set
 * up by ChestWorld. Most scenarios run twice, once with the inventory add-on loaded and once on
 * the bare plugin set. A scenario builds a recipe or hammer piece and places chests at given
 * distances. It then drives the game GUI or ChestCharge/ChestSupply directly and advances frames
 * so deferred work can finish. Finally it checks stock in the bag and in each chest, logged
 * reasons and player messages.
 */
using System.Linq;
using BepInEx.Bootstrap;
using CyriBex.Core;
using CyriBex.Crafting;
using TMPro;
using UnityEngine;
using Xunit;

public class ChestTests : ChestWorld
{
    /// <summary>
    /// Display names of the items, which inventory lookups such as RemoveItem, Bag and Has use;
    /// "Wood" and "Stone" without the prefix are prefab names for AddItem.
    /// </summary>
    private const string WoodName = "$item_wood", StoneName = "$item_stone";

    [AddOnFact]
    public void RequirementChecksCountAUsableChestUntilItsViewIsDestroyed()
    {
        // The chest holds 5 Wood against a cost of 3. Removing 3 leaves 2, which is short, so the
        // check fails. Adding 3 back restores 5 and the check passes again.
        Recipe club = Club(3);
        Piece wall = GameHost.MakePiece("piece_wall", "$piece_wall", null, GameHost.Req(Wood, 3));
        Container chest = Chest(5f, ("Wood", 5));
        // One frame lets the new chest become visible to requirement checks before anything is
        // asked.
        Frames(1);

        Assert.True(Player.HaveRequirements(club, false, 1));
        Assert.True(Player.HaveRequirements(wall, Player.RequirementMode.CanBuild));
        chest.GetInventory().RemoveItem(WoodName, 3);
        Assert.False(Player.HaveRequirements(club, false, 1));
        chest.GetInventory().AddItem("Wood", 3, 1, 0, 0L, "");
        Assert.True(Player.HaveRequirements(club, false, 1));

        // Destroying through ZNetScene and waiting a frame removes the chest's network view. From
        // then on neither the recipe nor the build check may count its wood.
        ZNetScene.instance.Destroy(chest.gameObject);
        Frames(1);
        Assert.False(Player.HaveRequirements(club, false, 1));
        Assert.False(Player.HaveRequirements(wall, Player.RequirementMode.CanBuild));
    }

    [AddOnFact]
    public void RequirementChecksSkipChestsOutOfRangeNotForCraftingOrWithTheSettingOff() => SkipsUnusableChests();

    [BareFact, Trait("Plugins", "bare")]
    public void WithoutTheAddOnRequirementChecksSkipChestsOutOfRangeNotForCraftingOrWithTheSettingOff() => SkipsUnusableChests();

    /// <summary>
    /// Five chests each hold 5 Wood, but four are unusable: beyond the range, marked not for
    /// crafting, private with another creator, or not placed by a player. The one at 35 m is never
    /// counted, so the club stays short until the marked chest is switched back on. The logged
    /// distances are shown without sign, so -5 appears as "5 m".
    /// </summary>
    private void SkipsUnusableChests()
    {
        Recipe club = Club(3);
        Chest(35f, ("Wood", 5));
        Container marked = Chest(-5f, ("Wood", 5));
        marked.m_nview.GetZDO().Set("mw.inventory.crafting", false);
        Container other = Chest(7f, ("Wood", 5));
        other.m_privacy = Container.PrivacySetting.Private;
        other.GetComponent<Piece>().SetCreator(555L);
        Chest(-9f, ("Wood", 5)).GetComponent<Piece>().SetCreator(0L);
        Frames(1);

        Assert.False(Player.HaveRequirements(club, false, 1));
        Assert.True(Logged("35 m: outside the range"));
        Assert.True(Logged("5 m: Used for crafting is off"));
        Assert.True(Logged("7 m: no access"));
        Assert.True(Logged("9 m: not player-placed"));

        // Re-enabling the flag takes effect only once the cached chest list is rebuilt, hence the
        // wait before the check.
        marked.m_nview.GetZDO().Set("mw.inventory.crafting", true);
        Frames(12); // the chest list is read again after 0.5 s
        Assert.True(Player.HaveRequirements(club, false, 1));
        // Turning the module setting off stops chest stock from counting at once, with no frames
        // waited.
        Set("crafting.automation_chests", false);
        Assert.False(Player.HaveRequirements(club, false, 1));
    }

    [AddOnFact]
    public void WithTheAddOnItsSharedRangeSetsTheChestRange() => RangeFollows("inventory.chest_range", "crafting.automation_chest_range");

    [BareFact, Trait("Plugins", "bare")]
    public void WithoutTheAddOnTheModulesOwnSliderSetsTheChestRange() => RangeFollows("crafting.automation_chest_range", "inventory.chest_range");

    /// <summary>
    /// The slider in use must exist while the other key must not be registered at all. The chest at
    /// 15 m is out of reach at a range of 10 and in reach at 20.
    /// </summary>
    private void RangeFollows(string slider, string absent)
    {
        Assert.Null(Settings.Find(absent));
        Recipe club = Club(3);
        Chest(15f, ("Wood", 5));
        Set(slider, 10f);
        Assert.False(Player.HaveRequirements(club, false, 1));
        Set(slider, 20f);
        Assert.True(Player.HaveRequirements(club, false, 1));
    }

    [AddOnFact]
    public void RequirementLinesCountChestStock()
    {
        Chest(5f, ("Stone", 5), ("Wood", 10));
        Transform line = Gui.m_recipeRequirementList[3].transform;
        TMP_Text amount = line.Find("res_amount").GetComponent<TMP_Text>();
        InventoryGui.SetupRequirement(line, GameHost.Req(Stone, 2), Player, false, 0);
        Assert.Equal(Color.white, amount.color);
        Assert.Null(line.Find("CyriBex.Amount"));
        InventoryGui.SetupRequirement(line, GameHost.Req(Stone, 6), Player, false, 0);
        Assert.Equal(Color.red, amount.color);

        // Multi-crafting shows an extra amount label of needed/available. With 2 clubs at 4 Wood
        // each, 8 are needed against 3 in the bag plus 10 in the chest, giving "8/13". At 5 clubs,
        // 20 exceed 13 and the label changes colour.
        Recipe club = Club(4);
        Player.GetInventory().AddItem("Wood", 3, 1, 0, 0L, "");
        Gui.m_multiCrafting = true;
        Gui.m_multiCraftAmount = 2;
        Gui.Show(null);
        Frames(1);
        Gui.SetRecipe(Gui.m_availableRecipes.FindIndex(r => r.Recipe == club), false);
        Frames(1);
        TMP_Text own = Gui.m_recipeRequirementList[0].transform.Find("CyriBex.Amount").GetComponent<TMP_Text>();
        Assert.Equal("8/13", own.text);
        Assert.Equal(Theme.Good, own.color);
        Gui.m_multiCraftAmount = 5;
        Frames(1);
        Assert.Equal("20/13", own.text);
        Assert.Equal(Theme.Health, own.color);
    }

    [AddOnFact]
    public void CraftingTakesTheShortfallFromAChest() => CraftFromChest();

    [BareFact, Trait("Plugins", "bare")]
    public void WithoutTheAddOnCraftingTakesTheShortfallFromAChest() => CraftFromChest();

    /// <summary>
    /// The club needs 4 Wood. The bag's 1 is spent first, then all 2 from the chest at 5 m, then 1
    /// from the chest at -9 m, leaving it with 9. Nothing must stay set aside once the craft
    /// completes, and no errors may be logged.
    /// </summary>
    private void CraftFromChest()
    {
        Recipe club = Club(4);
        Container near = Chest(5f, ("Wood", 2));
        Container far = Chest(-9f, ("Wood", 10));
        Player.GetInventory().AddItem("Wood", 1, 1, 0, 0L, "");

        Press(club);
        Frames(50);

        Assert.Equal(1, Bag("$item_club"));
        Assert.Equal(0, Bag(WoodName));
        Assert.Equal(0, Has(near, WoodName));
        Assert.Equal(9, Has(far, WoodName));
        Assert.Equal(0, ChestCharge.SetAside(WoodName));
        Assert.Empty(Host.Errors);
    }

    [AddOnFact]
    public void AOneIngredientCraftMovesTheIngredientIntoTheBag()
    {
        // The torch needs only one of its two ingredients, and only Stone is available.
        Recipe torch = GameHost.AddRecipe(GameHost.MakeItem("Torch", "$item_torch"), 1, null,
            GameHost.Req(Wood, 2), GameHost.Req(Stone, 2));
        torch.m_requireOnlyOneIngredient = true;
        Container chest = Chest(5f, ("Stone", 5));

        // Right after the press, 2 Stone have already moved from the chest into the bag, before
        // any frame runs. The craft then uses them from there, leaving the chest with 3.
        Press(torch);
        Assert.Equal(2, Bag(StoneName));
        Frames(50);

        Assert.Equal(1, Bag("$item_torch"));
        Assert.Equal(0, Bag(StoneName));
        Assert.Equal(3, Has(chest, StoneName));
    }

    [AddOnFact]
    public void CraftingLeavesChestsAloneWhenOffOrHoldingAnItemAndAnAbortedCraftGivesBackItsReservation()
    {
        // First, with the setting off, the chest's 10 Wood are ignored and nothing is made.
        Recipe club = Club(4);
        Container chest = Chest(5f, ("Wood", 10));
        Set("crafting.automation_chests", false);
        Press(club);
        Frames(50);
        Assert.Equal(0, Bag("$item_club"));

        Player.GetInventory().AddItem("Wood", 4, 1, 0, 0L, "");
        // While an item is held on the cursor the craft does not run even with enough wood in the
        // bag. Once released, it uses only the bag's 4 and leaves the chest untouched.
        Gui.m_dragItem = Player.GetInventory().GetItem(WoodName);
        Press(club);
        Frames(50);
        Assert.Equal(0, Bag("$item_club"));
        Gui.m_dragItem = null;
        Press(club);
        Frames(50);
        Assert.Equal(1, Bag("$item_club"));
        Assert.Equal(10, Has(chest, WoodName));

        Set("crafting.automation_chests", true);
        // Under the no-craft-cost key, DoCrafting makes a second club for free without touching
        // the chest.
        ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoCraftCost);
        Select(club);
        Gui.DoCrafting(Player);
        Assert.Equal(2, Bag("$item_club"));
        Assert.Equal(10, Has(chest, WoodName));
        ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.NoCraftCost);
        while (Player.GetInventory().GetEmptySlots() > 1) Player.GetInventory().AddItem("Club", 1, 1, 0, 0L, "");
        // With all slots but one filled, the single Wood takes the last slot, so the 3 Wood still
        // missing have nowhere to go. The craft fails with "$inventory_full", the chest keeps 10
        // and the bag keeps its 1 Wood.
        Player.GetInventory().AddItem("Wood", 1, 1, 0, 0L, "");
        Select(club);
        Gui.DoCrafting(Player);
        Assert.Contains("$inventory_full", Player.m_messages);
        Assert.Equal(10, Has(chest, WoodName));
        Assert.Equal(1, Bag(WoodName));
    }

    [AddOnFact]
    public void PlacingAPieceTakesWhatTheBagLacksFromAChest() => PlaceFromChest();

    [BareFact, Trait("Plugins", "bare")]
    public void WithoutTheAddOnPlacingAPieceTakesWhatTheBagLacksFromAChest() => PlaceFromChest();

    /// <summary>
    /// The wall costs 2 Wood, the bag has none, so both come from the chest, leaving it with 3.
    /// </summary>
    private void PlaceFromChest()
    {
        Container chest = Chest(5f, ("Wood", 5));
        Hammer(GameHost.Req(Wood, 2));
        PlacePress();
        Assert.Equal(1, Walls);
        Assert.Equal(3, Has(chest, WoodName));
        Assert.Equal(0, Bag(WoodName));
    }

    [AddOnFact]
    public void ACostTakenBeforeThePressIsArmedIsPaidFromTheChestsInFull()
    {
        Container chest = Chest(5f, ("Wood", 2));
        Piece wall = Hammer(GameHost.Req(Wood, 2));
        // Begin pulls the chest's 2 Wood before the game's own ConsumeResources call. After two
        // frames neither chest nor bag may hold any Wood, so the cost was paid once and in full.
        Assert.True(ChestCharge.Begin(Player, wall, wall.m_resources, 0, -1, 1, null, false));
        Assert.Equal(0, Has(chest, WoodName));
        Player.ConsumeResources(wall.m_resources, 0, -1, 1);
        Frames(2);
        Assert.Equal(0, Has(chest, WoodName) + Bag(WoodName));
    }

    [AddOnFact]
    public void PlacingTakesNothingWhenRefusedOrFreeAndNothingIsPlacedWhenChestsFallShort()
    {
        // One Wood against a cost of 2 is refused with the missing-requirement message and no
        // wall.
        Container chest = Chest(5f, ("Wood", 1));
        Hammer(GameHost.Req(Wood, 2));
        PlacePress();
        Assert.Equal(0, Walls);
        Assert.Contains("$msg_missingrequirement", Player.m_messages);

        chest.GetInventory().AddItem("Wood", 4, 1, 0, 0L, "");
        // With the eye turned up 30 degrees no wall is placed, and the chest keeps all 5 Wood.
        Player.m_eye.localRotation = Quaternion.Euler(-30f, 0f, 0f);
        PlacePress();
        Assert.Equal(0, Walls);
        Assert.Equal(5, Has(chest, WoodName));

        Player.m_eye.localRotation = Quaternion.Euler(30f, 0f, 0f);
        // Under the no-build-cost key the wall is placed and the chest still keeps 5.
        ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoBuildCost);
        PlacePress();
        Assert.Equal(1, Walls);
        Assert.Equal(5, Has(chest, WoodName));
    }

    [AddOnFact]
    public void AChestHeldElsewhereIsPaidByTicketAndTheCraftResumes()
        => Assert.Equal(PeerId, WaitForChestHeldElsewhere().m_nview.GetZDO().GetOwner());

    [BareFact, Trait("Plugins", "bare")]
    public void WithoutTheAddOnAChestHeldElsewhereIsHandedOverAndTheCraftResumes()
        => Assert.True(WaitForChestHeldElsewhere().m_nview.IsOwner());

    /// <summary>
    /// The chest is owned by another peer, so DoCrafting cannot finish at once. It starts a fetch,
    /// and 60 frames later the club exists. Its cost is 1 Wood from the bag and 3 from the chest,
    /// 10 down to 7. The two callers then check who owns the chest afterwards.
    /// </summary>
    private Container WaitForChestHeldElsewhere()
    {
        Recipe club = Club(4);
        Container chest = Chest(5f, ("Wood", 10));
        Player.GetInventory().AddItem("Wood", 1, 1, 0, 0L, "");
        HeldElsewhere(chest);
        Select(club);

        Gui.DoCrafting(Player);
        Assert.Equal(0, Bag("$item_club"));
        Assert.True(ChestCharge.Fetching);
        Frames(60);

        Assert.False(ChestCharge.Fetching);
        Assert.Equal(1, Bag("$item_club"));
        Assert.Equal(0, Bag(WoodName));
        Assert.Equal(7, Has(chest, WoodName));
        return chest;
    }

    /// <summary>
    /// Setting m_craftRecipe directly lets callers call DoCrafting without waiting for a craft
    /// timer.
    /// </summary>
    private void Select(Recipe recipe)
    {
        Gui.Show(null);
        Frames(1);
        Gui.SetRecipe(Gui.m_availableRecipes.FindIndex(r => r.Recipe == recipe), false);
        Gui.m_craftRecipe = recipe;
    }

    [AddOnFact]
    public void AChestHeldElsewhereIsNotAskedWhenTheBagHasNoRoomForIt()
    {
        Recipe club = Club(4);
        Container chest = Chest(5f, ("Wood", 10));
        HeldElsewhere(chest);
        while (Player.GetInventory().GetEmptySlots() > 0) Player.GetInventory().AddItem("Stone", 50, 1, 0, 0L, "");
        Select(club);

        Gui.DoCrafting(Player);
        Frames(60);
        Assert.False(ChestCharge.Fetching);
        Assert.Contains("$msg_missingrequirement", Player.m_messages);
        Assert.Equal(10, Has(chest, WoodName));
    }

    [AddOnFact]
    public void AFetchFromAChestHeldElsewhereGivesUpWhenNoAnswerComesIn10Seconds()
    {
        Recipe club = Club(4);
        Container chest = Chest(5f, ("Wood", 10));
        HeldElsewhere(chest);
        Select(club);
        // The add-on's TicketRunner behaviour is disabled so the chest owner never answers. It is
        // re-enabled in finally so later tests get answers again.
        MonoBehaviour answers = Chainloader.PluginInfos["miteren.cyribex.inventory"].Instance.GetComponents<MonoBehaviour>()
            .Single(b => b.GetType().Name == "TicketRunner");
        answers.enabled = false;
        try
        {
            Gui.DoCrafting(Player);
            // 190 frames stay short of the 10 s wait and 20 more pass it. After that the fetch has
            // given up with nothing taken and nothing made.
            Frames(190); // a fetch waits 10 s
            Assert.True(ChestCharge.Fetching);
            Frames(20);
            Assert.False(ChestCharge.Fetching);
            Assert.Equal(10, Has(chest, WoodName));
            Assert.Equal(0, Bag("$item_club"));
        }
        finally
        {
            answers.enabled = true;
        }
    }

    [BareFact, Trait("Plugins", "bare")]
    public void WithoutTheAddOnABusyChestIsRefusedByNameAndClosingTheWindowCancelsSilently()
    {
        Recipe club = Club(4);
        Container chest = Chest(5f, ("Wood", 10));
        HeldElsewhere(chest);
        // Marking the chest as in use makes the bare fetch refuse it. Hiding the GUI mid-fetch
        // first cancels it without any message. The second attempt runs long enough to get the
        // refusal, shown by name.
        chest.m_nview.GetZDO().Set(ZDOVars.s_inUse, true);

        Select(club);
        Gui.DoCrafting(Player);
        Assert.True(ChestCharge.Fetching);
        Gui.Hide();
        Frames(2);
        Assert.False(ChestCharge.Fetching);
        Assert.Empty(Player.m_messages);

        Select(club);
        Gui.DoCrafting(Player);
        Frames(30);
        Assert.Contains("Chest is open on another player's game.", Player.m_messages);
        Assert.Equal(10, Has(chest, WoodName));
        Assert.Equal(0, Bag("$item_club"));
    }

    [AddOnFact]
    public void KeptRefundsGoBackInTheirOwnWorldAndNothingIsDrawnWhenNoRefundCouldBeKept()
    {
        // Two refunds are kept under different world ids. After 25 frames only the 3 filed under
        // 4242 reach the bag. The 2 under 77 stay on file.
        ItemDrop.ItemData wood = Wood.m_itemData.Clone();
        InventoryPersistence.Keep(Player, KeptRules.Source("crafting.refund", 4242L), wood, 3);
        InventoryPersistence.Keep(Player, KeptRules.Source("crafting.refund", 77L), wood, 2);
        Frames(25);
        Assert.Equal(3, Bag(WoodName));
        Assert.Empty(InventoryPersistence.Kept(Player, KeptRules.Source("crafting.refund", 4242L)));
        Assert.Equal(2, InventoryPersistence.Kept(Player, KeptRules.Source("crafting.refund", 77L)).Single().Item.m_stack);

        Recipe club = Club(6);
        Container chest = Chest(5f, ("Wood", 10));
        // After the world id is changed, a club costing 6 Wood is not made, the chest keeps its
        // 10, and the log says the refund cannot be kept on file.
        ZNet.instance.SetWorldUID(0L);
        Press(club);
        Frames(50);
        Assert.Equal(0, Bag("$item_club"));
        Assert.Equal(10, Has(chest, WoodName));
        Assert.True(Logged("cannot keep a refund on file"));
    }

    [Fact]
    public void UnitsARefundCouldNotFileAgainAreNotCountedAsKept()
    {
        // Of 5 units, the second callback accounts for 2. The other 3 count as kept only when the
        // last callback accepts them; otherwise they are returned through unfiled.
        Assert.Equal(0, CustodyRules.HandOver(5, n => true, n => 2, n => false, out int unfiled));
        Assert.Equal(3, unfiled);
        Assert.Equal(3, CustodyRules.HandOver(5, n => true, n => 2, n => true, out unfiled));
        Assert.Equal(0, unfiled);
    }

    [AddOnFact]
    public void ChestSupplyCountsAndSecuresACostForACallerThatPlacesAgain()
    {
        Piece wall = Hammer(GameHost.Req(Stone, 2));
        Container chest = Chest(5f, ("Stone", 4));

        // The chest's 4 Stone are counted both ways. Securing one wall (cost 2) reports Ready
        // without moving any stock. Three walls need 6 and are Short. Zero walls or no piece are
        // always Ready.
        Assert.Equal(4, ChestSupply.Count(Player, StoneName));
        Assert.Equal(4, ChestSupply.CountDirect(Player, StoneName));
        Assert.Equal(ChestSupply.Ready, ChestSupply.Secure(Player, wall, 1, null));
        Assert.Equal(4, Has(chest, StoneName));
        Assert.Equal(ChestSupply.Short, ChestSupply.Secure(Player, wall, 3, null));
        Assert.Equal(ChestSupply.Ready, ChestSupply.Secure(Player, wall, 0, null));
        Assert.Equal(ChestSupply.Ready, ChestSupply.Secure(Player, null, 1, null));

        // Once the chest is owned elsewhere, CountDirect sees none of its stock, and Secure
        // answers Waiting. Three frames later the PlaceAgain callback has placed the wall, paid
        // with 2 Stone from the chest.
        HeldElsewhere(chest);
        Assert.Equal(0, ChestSupply.CountDirect(Player, StoneName));
        Assert.Equal(ChestSupply.Waiting, ChestSupply.Secure(Player, wall, 1, () => ChestSupply.PlaceAgain(Player, wall)));
        Assert.Equal(0, Walls);
        Frames(3);
        Assert.Equal(1, Walls);
        Assert.Equal(0, Bag(StoneName));
        Assert.Equal(2, Has(chest, StoneName));
    }
}
