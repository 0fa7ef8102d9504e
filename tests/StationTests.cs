/*
 * Exercises the station automation and fuel features end to end. Each test builds smelters,
 * cooking stations, fermenters, torches and chests in a shared world, changes settings through
 * Set, then advances the simulation with Frames and checks fuel, queues, slots and chest counts.
 * Settings stay in effect for the rest of a test, so the order of Set calls and frame advances
 * decides what each assertion sees. Figures such as fuel 5 or queue 5 follow from the capacities
 * passed to Smelter and the stacks placed in each chest.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class StationTests : StationWorld
{
    [Fact]
    public void OwnedSmelterTakesFiveFuelAndFiveOreFromAChestEveryThreeSeconds()
    {
        // Fuel capacity 20 and ore capacity 10; the first batch of 5 coal and 5 ore lands within
        // 25 frames.
        Smelter smelter = Smelter(20, 10);
        Container chest = GameHost.SpawnContainer(new Vector3(3f, 0f, 0f), 3, 2, ("Coal", 30), ("CopperOre", 30));
        Frames(25);
        Assert.Equal(5f, smelter.GetFuel());
        Assert.Equal(5, smelter.GetQueueSize());
        Assert.Equal(25, Count(chest, "$item_coal"));
        Assert.Equal(25, Count(chest, "$item_copperore"));
        // Fuel still reads 5 after 40 more frames and reaches 10 only after another 40, so feeding
        // comes in timed batches of 5 rather than every frame.
        Frames(40);
        Assert.Equal(5f, smelter.GetFuel());
        Frames(40);
        Assert.Equal(10f, smelter.GetFuel());
        Assert.Equal(10, smelter.GetQueueSize());
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void SmelterFeedingSkipsWhenMasterIsOffNotOwnedOrFull()
    {
        Set("crafting.automation_master", "false");
        Smelter smelter = Smelter(20, 10);
        Container chest = GameHost.SpawnContainer(new Vector3(3f, 0f, 0f), 3, 2, ("Coal", 30), ("CopperOre", 30));
        Frames(25);
        Assert.Equal(0f, smelter.GetFuel());

        Set("crafting.automation_master", "true");
        // Giving the ZDO another owner id makes the smelter not locally owned, so the chest must
        // keep all 30 coal.
        smelter.m_nview.GetZDO().SetOwner(999L);
        Frames(25);
        Assert.Equal(0f, smelter.GetFuel());
        Assert.Equal(30, Count(chest, "$item_coal"));

        // Fuel capacity 2 and ore capacity 1 are filled by hand, so a full smelter must take
        // nothing from either stack.
        Smelter full = Smelter(2, 1, "blastfurnace");
        full.SetFuel(2f);
        full.QueueOre("CopperOre");
        Frames(25);
        Assert.Equal(2f, full.GetFuel());
        Assert.Equal(1, full.GetQueueSize());
        Assert.Equal(30, Count(chest, "$item_coal"));
        Assert.Equal(30, Count(chest, "$item_copperore"));
    }

    [Fact]
    public void SmelterFeedingKeepsTheReserveAndAsksARequestChest()
    {
        // With a reserve of 28, only 30 - 28 = 2 coal may leave the chest, although the smelter
        // has room for 20.
        Set("crafting.automation_leave", "28");
        Smelter smelter = Smelter(20, 10);
        Container chest = GameHost.SpawnContainer(new Vector3(3f, 0f, 0f), 3, 2, ("Coal", 30));
        Frames(25);
        Assert.Equal(2f, smelter.GetFuel());
        Assert.Equal(28, Count(chest, "$item_coal"));

        Set("crafting.automation_leave", "0");
        Smelter other = Smelter(20, 10, "blastfurnace");
        other.transform.position = new Vector3(60f, 0f, 0f);
        // The ZDO position is moved as well as the transform, so feeding finds the chest beside
        // the distant smelter and not the first chest.
        other.m_nview.GetZDO().SetPosition(other.transform.position);
        Container remote = GameHost.SpawnContainer(new Vector3(62f, 0f, 0f), 3, 2, ("Coal", 30));
        // The remote chest belongs to another peer, yet it still gives up 5 coal within 25 frames.
        remote.m_nview.GetZDO().SetOwner(999L);
        Frames(25);
        Assert.Equal(5f, other.GetFuel());
        Assert.Equal(25, Count(remote, "$item_coal"));
    }

    [Fact]
    public void ConsoleAutomationVerbsAnswerWithRealFigures()
    {
        Smelter smelter = Smelter(20, 10);
        GameHost.SpawnContainer(new Vector3(3f, 0f, 0f), 3, 2, ("Coal", 30), ("CopperOre", 12));
        Console console = Console.instance;
        // The status line reports the chest and feed settings, the number of eligible smelters and
        // the total of the named item across chests.
        console.TryRunCommand("mw.crafting automation status Coal");
        Assert.Equal("chests=True range=30 feed=True range=40 eligible=1 item=Coal total=30", console.m_output.Last());
        // The feed verb acts at once without any frames, and its reply gives the fuel and ore it
        // added.
        console.TryRunCommand("mw.crafting automation feed");
        Assert.Equal("smelter #" + smelter.GetInstanceID() + " fuel=5 ore=5", console.m_output.Last());
        console.TryRunCommand("mw.crafting automation status CopperOre");
        // 12 ore less the 5 just fed leaves 7.
        Assert.EndsWith("item=CopperOre total=7", console.m_output.Last());
        console.TryRunCommand("mw.crafting automation feed");
        // A second feed straight after the first is still within the batch interval and reports
        // waiting.
        Assert.EndsWith(" waiting", console.m_output.Last());
        console.TryRunCommand("mw.crafting automation bogus");
        // An unknown verb answers with the usage text.
        Assert.StartsWith("automation status [itemPrefab]", console.m_output.Last());
    }

    [Fact]
    public void CookerTakesFuelAndARawItemAndAFermenterItsBase()
    {
        ItemDrop mead = GameHost.MakeItem("MeadBase", "$item_meadbase", 10);
        // Two slots with coal as fuel; the RPC puts raw meat in slot 0, so fed meat has to land in
        // slot 1.
        CookingStation oven = Cooker(2, Coal);
        oven.RPC_AddItem(0L, "RawMeat", false);
        Fermenter fermenter = StationHost.Fermenter(new Vector3(0f, 0f, 2f), 60f,
            new Fermenter.ItemConversion { m_from = mead, m_to = Cooked });
        Container chest = GameHost.SpawnContainer(new Vector3(0f, 0f, 4f), 3, 2, ("Coal", 5), ("RawMeat", 3), ("MeadBase", 1));
        Frames(5);
        Assert.Equal(1f, oven.GetFuel());
        Assert.Equal("RawMeat", Slot(oven, 1));
        Assert.Equal(2, Count(chest, "$item_meat_raw"));
        Assert.Equal(4, Count(chest, "$item_coal"));
        // The fermenter stores its content as the stable hash of the item prefab name.
        Assert.Equal("MeadBase".GetStableHashCode(), fermenter.GetContent());
        Assert.Equal(0, Count(chest, "$item_meadbase"));
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void ExposedFermenterGetsNothingAndDoneFoodWaitsForChestRoom()
    {
        ItemDrop mead = GameHost.MakeItem("MeadBase", "$item_meadbase", 10);
        Fermenter fermenter = StationHost.Fermenter(new Vector3(0f, 0f, 2f), 60f,
            new Fermenter.ItemConversion { m_from = mead, m_to = Cooked });
        // An exposed fermenter is skipped by feeding, so all 10 mead base stay in the chest.
        fermenter.m_exposed = true;
        CookingStation cooker = Cooker(1, null);
        cooker.SetSlot(0, "CookedMeat", 11f, CookingStation.Status.Done, false, 0L);
        // The 1 by 1 chest is already full, so the finished meat has nowhere to go and stays in
        // its slot.
        Container chest = GameHost.SpawnContainer(new Vector3(0f, 0f, 4f), 1, 1, ("MeadBase", 10));
        Frames(45);
        Assert.Equal(0, fermenter.GetContent());
        Assert.Equal("CookedMeat", Slot(cooker, 0));
        Assert.Equal(10, Count(chest, "$item_meadbase"));

        // Once an empty chest appears, the done item moves into it and the slot reads as empty.
        Container room = GameHost.SpawnContainer(new Vector3(0f, 0f, -4f), 2, 1);
        Frames(25);
        Assert.Equal("", Slot(cooker, 0));
        Assert.Equal(1, Count(room, "$item_meat_cooked"));
    }

    [Fact]
    public void AltUseOnTheFuelSwitchFillsTheSmelterFromBagAndChest()
    {
        Smelter smelter = Smelter(20, 10);
        Player.GetInventory().AddItem("Coal", 50, 1, 0, 0L, "");
        // Holding AltPlace turns an interact with the alt flag into a fill up to capacity: 50 coal
        // in the bag less the 20 needed leaves 30.
        ZInput.SetButton("AltPlace", true);
        Assert.True(smelter.m_addWoodSwitch.Interact(Player, false, true));
        Assert.Equal(20f, smelter.GetFuel());
        Assert.Equal(30, Bag("$item_coal"));
        Assert.EndsWith("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Fill", smelter.m_addWoodSwitch.GetHoverText());
        // With a gamepad active, the hint switches to the joystick key names.
        ZInput.s_gamepadActive = true;
        Assert.Contains("$KEY_JoyAltPlace + $KEY_JoyUse", smelter.m_addOreSwitch.GetHoverText());

        // 30 - 25 leaves 5 coal in the bag, so the fill takes those 5 first and 15 from the chest:
        // 50 - 15 = 35.
        Player.GetInventory().RemoveItem("$item_coal", 25);
        Smelter other = Smelter(20, 10, "blastfurnace");
        Container chest = GameHost.SpawnContainer(new Vector3(3f, 0f, 0f), 3, 2, ("Coal", 50));
        Assert.True(other.m_addWoodSwitch.Interact(Player, false, true));
        // The chest share is checked only after two frames.
        Frames(2);
        Assert.Equal(20f, other.GetFuel());
        Assert.Equal(35, Count(chest, "$item_coal"));
        Assert.Equal(0, Bag("$item_coal"));
    }

    [Fact]
    public void FillSaysFullRefusesHeldRepeatsAndPlainUseAddsOne()
    {
        Smelter smelter = Smelter(20, 10);
        Player.GetInventory().AddItem("Coal", 50, 1, 0, 0L, "");
        smelter.SetFuel(20f);
        // A fill on a full smelter returns false and posts the full message.
        Assert.False(smelter.m_addWoodSwitch.Interact(Player, false, true));
        Assert.Equal("$msg_itsfull", Player.m_messages.Last());
        smelter.SetFuel(0f);
        smelter.m_addWoodSwitch.m_holdRepeat = 0.01f;
        Frames(2);
        // A fill is refused while the button is held as a repeat, so fuel stays 0.
        Assert.False(smelter.m_addWoodSwitch.Interact(Player, true, true));
        Assert.Equal(0f, smelter.GetFuel());
        // A plain use without the alt flag adds exactly one coal.
        Assert.True(smelter.m_addWoodSwitch.Interact(Player, false, false));
        Assert.Equal(1f, smelter.GetFuel());
        Assert.Equal(49, Bag("$item_coal"));
    }

    [Fact]
    public void SmelterCapacityFollowsTheStackMultiplier()
    {
        // With a multiplier of 3, ore capacity is 10 × 3 = 30 and fuel capacity 20 × 3 = 60.
        Set("inventory.stack_multiplier", "3");
        Smelter smelter = Smelter(20, 10);
        Player.GetInventory().AddItem("CopperOre", 50, 1, 0, 0L, "");
        Assert.True(smelter.m_addOreSwitch.Interact(Player, false, true));
        Assert.Equal(30, smelter.GetQueueSize());
        Assert.Contains("(30/30)", smelter.m_addOreSwitch.GetHoverText());
        Assert.Contains("/60)", smelter.m_addWoodSwitch.GetHoverText());

        Smelter small = Smelter(2, 1, "blastfurnace");
        small.transform.position = new Vector3(60f, 0f, 0f);
        GameHost.SpawnContainer(new Vector3(62f, 0f, 0f), 3, 2, ("Coal", 30));
        Frames(25);
        // The small smelter's fuel capacity is 2 × 3 = 6, so one batch of 5 fits.
        Assert.Equal(5f, small.GetFuel());

        Set("inventory.stack_multiplier", "2.5");
        // 10 × 2.5 would be 25, but the hover text shows 20.
        Assert.Contains("(30/20)", smelter.m_addOreSwitch.GetHoverText());
        smelter.m_nview.GetZDO().SetOwner(0L);
        // Once the owner is cleared, the hover text falls back to the unscaled capacity of 10.
        Assert.Contains("(30/10)", smelter.m_addOreSwitch.GetHoverText());
        // A multiplier below one gives the base capacity, and so does a missing one; the asserted
        // NaN result is 20.
        Assert.Equal(10, CyriBex.Crafting.SmelterFillRules.Capacity(10, 0.5f));
        Assert.Equal(20, CyriBex.Crafting.SmelterFillRules.Capacity(10, float.NaN));
        Assert.Equal(10, CyriBex.Crafting.SmelterFillRules.Capacity(10, null));
    }

    [Fact]
    public void KitchenRateTwoCooksInHalfTheTime()
    {
        // Rate 2 halves cook time: the meat is still raw after 80 frames and cooked by 130.
        Set("crafting.kitchen_rate", "2");
        CookingStation cooker = Cooker(1, null);
        cooker.RPC_AddItem(0L, "RawMeat", false);
        Frames(80);
        Assert.Equal("RawMeat", Slot(cooker, 0));
        Frames(50);
        Assert.Equal("CookedMeat", Slot(cooker, 0));
        Assert.Equal(0.5f, CyriBex.Crafting.KitchenRules.Duration(1f, 2f));
        // A NaN rate leaves the duration unchanged.
        Assert.Equal(10f, CyriBex.Crafting.KitchenRules.Duration(10f, float.NaN));
    }

    [Fact]
    public void KitchenRateSpeedsFermentingTappingAndSap()
    {
        Set("crafting.kitchen_rate", "2");
        ItemDrop mead = GameHost.MakeItem("MeadBase", "$item_meadbase", 10);
        Fermenter fermenter = StationHost.Fermenter(new Vector3(0f, 0f, 2f), 10f,
            new Fermenter.ItemConversion { m_from = mead, m_to = Cooked, m_producedItems = 4 });
        // A sap collector built next to the fermenter; the same kitchen rate also speeds its
        // level.
        SapCollector sap = StationHost.Sap(new Vector3(0f, 0f, -2f), Meat, 10f, 5);
        Player.GetInventory().AddItem("MeadBase", 1, 1, 0, 0L, "");
        Assert.True(fermenter.Interact(Player, false, false));
        // The 10-second fermentation at rate 2 is done within 130 frames, and the sap collector
        // has reached level 1.
        Frames(130);
        Assert.Equal(Fermenter.Status.Ready, fermenter.GetStatus());
        Assert.Equal(1, sap.GetLevel());
        // Tapping the ready fermenter starts a tap delay of 1.5, and 16 frames later it is empty.
        Assert.True(fermenter.Interact(Player, false, false));
        Assert.Equal(1.5f, fermenter.m_tapDelay);
        Frames(16);
        Assert.Equal(Fermenter.Status.Empty, fermenter.GetStatus());
        // All four produced items are counted across the dropped item instances.
        Assert.Equal(4, ItemDrop.s_instances.Where(d => d != null && d.m_itemData.m_shared.m_name == "$item_meat_cooked").Sum(d => d.m_itemData.m_stack));
    }

    [Fact]
    public void DoneFoodNeverBurnsWithTheSettingAndBurnsWithout()
    {
        Set("crafting.kitchen_no_burn", "true");
        CookingStation cooker = Cooker(1, null, 2f);
        cooker.RPC_AddItem(0L, "RawMeat", false);
        Frames(120);
        Assert.Equal("CookedMeat", Slot(cooker, 0));
        // The no-burn setting keeps done food from burning without clearing the station's overcook
        // flag.
        Assert.True(cooker.m_canOvercookItems);

        Set("crafting.kitchen_no_burn", "false");
        Frames(25);
        cooker.GetSlot(0, out _, out _, out CookingStation.Status status, out _);
        // With the setting off, the done meat burns within 25 frames.
        Assert.Equal(CookingStation.Status.Burnt, status);
    }

    [Fact]
    public void EverlitKeepsAPlacedTorchBurningWithoutFuel()
    {
        Set("crafting.everlit", "true");
        Fireplace torch = Torch();
        Frames(50);
        Assert.True(torch.IsBurning());
        Assert.True(torch.m_enabledObject.activeSelf);
        // The torch stays lit and its model shown while its stored fuel is 0.
        Assert.Equal(0f, StoredFuel(torch));
        Assert.Contains("Needs no fuel", torch.GetHoverText());
    }

    [Fact]
    public void EverlitLeavesUnplacedListedKilnAndUnwardedFiresStock()
    {
        Set("crafting.everlit", "true");
        Fireplace wild = Torch();
        // A creator of 0 marks the fire as not player placed, so everlit leaves it unlit.
        wild.GetComponent<Piece>().SetCreator(0L);
        Assert.False(wild.IsBurning());
        Assert.False(Torch("charcoal_kiln").IsBurning());
        Fireplace torch = Torch("piece_groundtorch_wood");
        Assert.True(torch.IsBurning());
        // The skip list is comma separated with spaces, and a listed prefab stops burning within
        // 25 frames.
        Set("crafting.everlit_leave", "piece_groundtorch_wood, piece_brazier");
        Frames(25);
        Assert.False(torch.IsBurning());
        Set("crafting.everlit_leave", "");
        // Ward-only mode keeps only fires near an enabled ward, so the torch goes dark until a
        // guard stone is placed 5 units away.
        Set("crafting.everlit_ward_only", "true");
        Frames(25);
        Assert.False(torch.IsBurning());
        StationHost.Place<PrivateArea>("guard_stone", new Vector3(0f, 0f, 5f), null).SetEnabled(true);
        Frames(25);
        Assert.True(torch.IsBurning());
    }

    [Fact]
    public void EverlitOvensCookWithoutFuelAndOptedInShieldsSpendNone()
    {
        Set("crafting.everlit", "true");
        CookingStation oven = Cooker(1, Coal, 2f);
        oven.RPC_AddItem(0L, "RawMeat", false);
        ShieldGenerator shield = StationHost.Shield(new Vector3(0f, 0f, 6f), Coal, 10, 1f);
        shield.SetFuel(3f);
        // Shields are not opted in yet, so one hit spends one fuel: 3 becomes 2.
        shield.OnProjectileHit(null);
        Frames(70);
        Assert.Equal("CookedMeat", Slot(oven, 0));
        Assert.Equal(0f, oven.GetFuel());
        Assert.Equal(2f, shield.GetFuel());
        Set("crafting.everlit_shields", "true");
        Frames(25);
        shield.OnProjectileHit(null);
        Frames(2);
        // After opting in, a hit leaves the stored fuel at 2.
        Assert.Equal(2f, StoredFuel(shield));
    }

    [Fact]
    public void EverlitSmeltersOptInAndThenBurnWithoutFuel()
    {
        Set("crafting.everlit", "true");
        Smelter smelter = Smelter(20, 10);
        smelter.m_secPerProduct = 2f;
        smelter.QueueOre("CopperOre");
        // Without the smelter opt-in the ore stays queued for 70 frames, because no fuel was
        // given.
        Frames(70);
        Assert.Equal(1, smelter.GetQueueSize());
        Assert.DoesNotContain("Needs no fuel", smelter.m_addWoodSwitch.GetHoverText());

        Set("crafting.everlit_smelters", "true");
        Container chest = GameHost.SpawnContainer(new Vector3(-3f, 0f, 0f), 3, 2, ("Coal", 30));
        // After the opt-in the ore smelts with zero fuel, and feeding takes no coal from the
        // chest.
        Frames(70);
        Assert.Equal(0, smelter.GetQueueSize());
        Assert.Equal(0f, smelter.GetFuel());
        Assert.Equal(30, Count(chest, "$item_coal"));
        Assert.Contains("Needs no fuel", smelter.m_addWoodSwitch.GetHoverText());
    }

    [Fact]
    public void EverlitFuelCapacityReplacesTheNativeOneOnlyWhileKept()
    {
        Set("crafting.everlit", "true");
        Set("crafting.everlit_torches_capacity", "50");
        Fireplace torch = Torch();
        Frames(5);
        // The configured capacity of 50 replaces the torch's maximum fuel.
        Assert.Equal(50f, torch.m_maxFuel);
        Set("crafting.everlit", "false");
        Frames(45);
        // Turning everlit off puts back the native maximum of 4 within 45 frames.
        Assert.Equal(4f, torch.m_maxFuel);
        Set("crafting.everlit", "true");
        // A capacity of 0 keeps the native maximum.
        Set("crafting.everlit_torches_capacity", "0");
        Frames(45);
        Assert.Equal(4f, torch.m_maxFuel);

        Set("crafting.everlit_smelters", "true");
        Set("crafting.everlit_smelters_capacity", "30");
        Assert.Contains("/30)", Smelter(20, 10).m_addWoodSwitch.GetHoverText());
    }

    [Fact]
    public void SmokeDoesNotChokeAKeptFireUnlessBuried()
    {
        Set("crafting.everlit", "true");
        Set("crafting.everlit_smoke_choke", "false");
        Fireplace torch = Torch();
        Fireplace buried = Torch("piece_walltorch", 0f, -5f);
        Fireplace wild = Torch("fire_pit", 3f);
        wild.GetComponent<Piece>().SetCreator(0L);
        // All three fires are marked smoke blocked before the setting is applied.
        foreach (Fireplace fire in new[] { torch, buried, wild }) fire.m_smoke.m_blocked = true;
        Frames(90);
        // A kept torch is cleared, but the buried one, placed 5 below, and the unplaced wild fire
        // stay blocked.
        Assert.False(torch.m_blocked);
        Assert.True(torch.IsBurning());
        Assert.True(buried.m_blocked);
        Assert.True(wild.m_blocked);
        Set("crafting.everlit_smoke_choke", "true");
        Frames(90);
        // With choke on, smoke blocks the kept torch again.
        Assert.True(torch.m_blocked);
    }

    [Fact]
    public void NightTorchesAreDarkByDayAndLitAtNight()
    {
        Set("crafting.night_torches", "true");
        Fireplace torch = Torch("piece_groundtorch", 3f);
        Fireplace pit = Torch("fire_pit", 3f);
        Fireplace wild = Torch("piece_walltorch", 3f);
        wild.GetComponent<Piece>().SetCreator(0L);
        Assert.False(torch.IsBurning());
        // Only the ground torch follows day and night; the fire pit and the unplaced wall torch
        // stay lit.
        Assert.True(pit.IsBurning());
        Assert.True(wild.IsBurning());
        EnvMan.s_night = true;
        Assert.True(torch.IsBurning());
        EnvMan.s_night = false;
        Object.DestroyImmediate(EnvMan.instance);
        // With no EnvMan instance, the night torch counts as lit.
        Assert.True(torch.IsBurning());
    }
}
