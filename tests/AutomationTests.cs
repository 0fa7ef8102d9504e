/*
 * Exercises the crafting-station automation end to end inside an AutomationWorld: each test places
 * smelters, beehives, fires, cookers, fermenters, benches, tames and chests, advances frames, and
 * then reads station state, chest counts, dropped items or the automation window's rows and
 * Actions dialog. The window is opened with OpenAutomation and given a couple of frames before its
 * rows are read. Settings are flipped with Set between steps of one test to show both sides of a
 * switch. Most tests end by checking that Host.Errors stayed empty. The tests share singletons
 * such as InventoryGui.instance and the plugin loader, and the assembly turns off parallel test
 * runs.
 */
using System.Linq;
using CyriBex.Core;
using CyriBex.Crafting;
using CyriBex.UI;
using UnityEngine;
using Xunit;

public class AutomationTests : AutomationWorld
{
    /// <summary>
    /// Three smelters are placed but only one $smelter row may appear: the one 60 m away and the
    /// one whose creator is cleared to 0 are both left out. The listed one's sub-line is queued ore
    /// 3 of a capacity of 10, fuel 5 and a distance of 10 m; the fire pit at x = -8 likewise shows
    /// 8 m.
    /// </summary>
    [Fact]
    public void WindowListsNearbyStationsGroupedWithMetersCollectAndSwitches()
    {
        Localization.instance.AddWord("item_ironore", "Iron ore");
        Localization.instance.AddWord("item_coal", "Coal");
        Smelter smelter = MakeSmelter(new Vector3(10, 0, 0));
        for (int i = 0; i < 3; i++) smelter.QueueOre("IronOre");
        smelter.SetFuel(5);
        Beehive hive = StationHost.Beehive(new Vector3(0, 0, 5), Honey, 4, 1000f);
        hive.m_nview.GetZDO().Set(ZDOVars.s_level, 2);
        StationHost.Fire("fire_pit", new Vector3(-8, 0, 0), GameHost.MakeItem("Wood", "$item_wood", 50), 10f, 2f, 1000f);
        MakeSmelter(new Vector3(60, 0, 0));
        MakeSmelter(new Vector3(0, 0, -10)).m_nview.GetZDO().Set(ZDOVars.s_creator, 0L);

        OpenAutomation();
        Frames(2);

        KitRow row = Row("$smelter");
        Assert.Equal("Iron ore · 3/10 · Coal 5 · 10 m", Text(row, "Sub"));
        Assert.Equal("Has contents", Group(row));
        Assert.Single(Window.GetComponentsInChildren<KitRow>(), r => r.Label == "$smelter");
        Assert.True(row.GetComponentInChildren<KitMeter>().gameObject.activeSelf);
        Assert.NotNull(Control<KitToggle>(Window, "Doors close behind you"));
        Assert.NotNull(Control<KitToggle>(Window, "Fires stay lit"));

        Assert.Equal("Loaded", Group(Row("$fire_pit")));
        Assert.Equal("Fuel 2 · 8 m", Text(Row("$fire_pit"), "Sub"));
        KitRow hiveRow = Row("Beehive");
        Assert.Equal("Has contents", Group(hiveRow));
        // The hive is at level 2, so Collect drops 2 Honey, and after 25 frames the same row is
        // regrouped as Empty.
        Control<KitButton>(hiveRow, "Collect").Click();
        Assert.Equal(2, Dropped("Honey"));
        Frames(25);
        Assert.Equal("Empty", Group(hiveRow));

        // Turning off Feed from chests writes false to crafting.automation_master, and the smelter
        // row is then drawn faint.
        Control<KitToggle>(Window, "Feed from chests").Click();
        Frames(25);
        Assert.False(((Setting<bool>)Settings.Find("crafting.automation_master")).Value);
        Assert.True(row.Faint);
        Assert.Empty(Host.Errors);
    }

    /// <summary>
    /// Fill tops up to capacity: fuel goes 5 → 20 by taking 15 of the chest's 30 coal, and the ore
    /// queue goes 5 → 10 by taking 5 of its 30 iron ore.
    /// </summary>
    [Fact]
    public void ActionsFillTopsTheSmelterUpFromChests()
    {
        Smelter smelter = MakeSmelter(new Vector3(3, 0, 0));
        for (int i = 0; i < 5; i++) smelter.QueueOre("IronOre");
        smelter.SetFuel(5);
        Container chest = GameHost.SpawnContainer(new Vector3(0, 0, 3), 4, 2, ("Coal", 30), ("IronOre", 30));
        OpenAutomation();
        Frames(2);

        Control<KitButton>(Row("$smelter"), "Actions").Click();
        Control<KitButton>(Dialog, "Fill").Click();
        Assert.Equal(20f, smelter.GetFuel());
        Assert.Equal(10, smelter.GetQueueSize());
        Assert.Equal(15, Count(chest, "Coal"));
        Assert.Equal(25, Count(chest, "IronOre"));
        Assert.Empty(Host.Errors);
    }

    /// <summary>
    /// The near chest is 2 m off and the linked one 6 m, yet after linking, the empty-handed
    /// add-fuel use takes its one coal from the linked chest only (10 → 9) and leaves the nearer
    /// chest at 10.
    /// </summary>
    [Fact]
    public void LinkChestMakesTheOpenChestTheStationsOnlyFeeder()
    {
        Smelter smelter = MakeSmelter(new Vector3(3, 0, 0));
        Container near = GameHost.SpawnContainer(new Vector3(0, 0, 2), 3, 2, ("Coal", 10));
        Container linked = GameHost.SpawnContainer(new Vector3(0, 0, 6), 3, 2, ("Coal", 10));
        OpenAutomation();
        Frames(2);
        // Link chest uses whichever chest is open in the inventory view, so the chest is shown
        // before the dialog is used and hidden afterwards.
        InventoryGui.instance.Show(linked);

        Control<KitButton>(Row("$smelter"), "Actions").Click();
        Control<KitButton>(Dialog, "Link chest").Click();
        Frames(2);
        InventoryGui.instance.Hide();
        Assert.Equal(linked.m_nview.GetZDO(), StationActions.LinkedChest(smelter));
        smelter.m_addWoodSwitch.Interact(Player, false, false);
        Frames(2);
        Assert.Equal(1f, smelter.GetFuel());
        Assert.Equal(10, Count(near, "Coal"));
        Assert.Equal(9, Count(linked, "Coal"));
        Assert.Empty(Host.Errors);
    }

    /// <summary>
    /// automation_leave is how many of an item each chest keeps: with 3 coal and a reserve of 3
    /// nothing moves, and with a reserve of 2 exactly one coal goes in, leaving 2.
    /// </summary>
    [Fact]
    public void ReserveLeavesItemsInChests()
    {
        Smelter smelter = MakeSmelter(new Vector3(3, 0, 0));
        Container chest = GameHost.SpawnContainer(new Vector3(0, 0, 3), 3, 2, ("Coal", 3));
        Set("automation_leave", 3);
        smelter.m_addWoodSwitch.Interact(Player, false, false);
        Frames(2);
        Assert.Equal(0f, smelter.GetFuel());
        Assert.Equal(3, Count(chest, "Coal"));
        Set("automation_leave", 2);
        smelter.m_addWoodSwitch.Interact(Player, false, false);
        Frames(2);
        Assert.Equal(1f, smelter.GetFuel());
        Assert.Equal(2, Count(chest, "Coal"));
        Assert.Empty(Host.Errors);
    }

    /// <summary>
    /// The chest is 30 m away and still feeds the station; the coal goes straight from chest to
    /// smelter, so the player's own inventory ends with none.
    /// </summary>
    [Fact]
    public void EmptyHandedUseFetchesTheStationInputFromAChest()
    {
        Smelter smelter = MakeSmelter(new Vector3(3, 0, 0));
        Container chest = GameHost.SpawnContainer(new Vector3(0, 0, 30), 3, 2, ("Coal", 4));
        smelter.m_addWoodSwitch.Interact(Player, false, false);
        Frames(2);
        Assert.Equal(1f, smelter.GetFuel());
        Assert.Equal(3, Count(chest, "Coal"));
        Assert.Equal(0, Bag(Player, "Coal"));
        Assert.Empty(Host.Errors);
    }

    /// <summary>
    /// With 2 s per product, one queued ore and a level-3 hive, 80 frames are enough for both to
    /// produce; the bar and the 3 Honey land in the chest, the hive is emptied and nothing is
    /// dropped.
    /// </summary>
    [Fact]
    public void StationOutputGoesIntoAChestInsteadOfDropping()
    {
        Smelter smelter = MakeSmelter(new Vector3(3, 0, 0));
        smelter.m_secPerProduct = 2f;
        smelter.QueueOre("IronOre");
        smelter.SetFuel(5);
        Beehive hive = StationHost.Beehive(new Vector3(0, 0, 5), Honey, 4, 1000f);
        hive.m_nview.GetZDO().Set(ZDOVars.s_level, 3);
        Container chest = GameHost.SpawnContainer(new Vector3(0, 0, 3), 3, 2);
        Frames(80);
        Assert.Equal(1, Count(chest, "Iron"));
        Assert.Equal(3, Count(chest, "Honey"));
        Assert.Equal(0, hive.GetHoneyLevel());
        Assert.Equal(0, Dropped("Iron") + Dropped("Honey"));
        Assert.Empty(Host.Errors);
    }

    /// <summary>
    /// The bench at 4.9 m accepts use and at 5.1 m refuses it; with the player's interact distance
    /// at 3.5 the bench reports a hover offset of 1.5, and 3.5 + 1.5 = 5 m lies between those two
    /// positions.
    /// </summary>
    [Fact]
    public void StationReachLetsThePlayerUseCraftingStationsFromFarther()
    {
        CraftingStation bench = StationHost.Station("piece_workbench", new Vector3(4.9f, 0, 0), "$piece_workbench");
        Assert.True(bench.Interact(Player, false, false));
        Player.m_maxInteractDistance = 3.5f;
        Assert.Equal(1.5f, bench.GetHoverOffset(), 3);
        bench.transform.position = new Vector3(5.1f, 0, 0);
        Assert.False(bench.Interact(Player, false, false));
        Assert.Empty(Host.Errors);
    }

    /// <summary>
    /// An extension 30 m from the bench is given a station distance of 40, enough to attach, which
    /// raises the bench to level 2; changing automation_station_range to 60 also updates the
    /// extension already placed.
    /// </summary>
    [Fact]
    public void ExtensionsReachTheStationRange()
    {
        CraftingStation bench = StationHost.Station("piece_workbench", new Vector3(0, 0, 0), "$piece_workbench");
        StationExtension block = StationHost.Extension("piece_chopping", new Vector3(30, 0, 0), bench);
        Assert.Equal(40f, block.m_maxStationDistance);
        Assert.Equal(2, bench.GetLevel());
        Set("automation_station_range", 60);
        Assert.Equal(60f, block.m_maxStationDistance);
        Assert.Empty(Host.Errors);
    }

    /// <summary>
    /// The chest holds 3 raw meat and the boar's food is meat; within 3 frames one piece is taken
    /// (3 → 2) and the tame stops being hungry.
    /// </summary>
    [Fact]
    public void HungryTameEatsFoodTakenFromANearbyChest()
    {
        ItemDrop meat = GameHost.MakeItem("RawMeat", "$item_meat_raw", 50);
        Tameable tame = StationHost.Tame("Boar", new Vector3(4, 0, 0), 60f, meat);
        Container chest = GameHost.SpawnContainer(new Vector3(5, 0, 3), 3, 2, ("RawMeat", 3));
        Assert.True(tame.IsHungry());
        Frames(3);
        Assert.Equal(2, Count(chest, "RawMeat"));
        Assert.False(tame.IsHungry());
        Assert.Empty(Host.Errors);
    }

    /// <summary>
    /// After the smelter and hive game objects are destroyed and the test joins as a client, both
    /// rows group as Unloaded from the server's catalogue: the smelter still shows fuel 4 and 20 m,
    /// its meter stays hidden and the hive's Collect is disabled.
    /// </summary>
    [Fact]
    public void ClientListsUnloadedStationsFromTheServersCatalogueAndAnUnloadedHiveKeepsItsCollect()
    {
        Smelter smelter = MakeSmelter(new Vector3(0, 0, 20));
        smelter.SetFuel(4);
        Beehive hive = StationHost.Beehive(new Vector3(0, 0, -6), Honey, 4, 1000f);
        ZDO hiveData = hive.m_nview.GetZDO();
        hiveData.Set(ZDOVars.s_level, 2);
        Object.Destroy(smelter.gameObject);
        Object.Destroy(hive.gameObject);
        Frames(1);
        JoinAsClient();
        OpenAutomation();
        Exchange();
        Frames(25);

        KitRow row = Row("$smelter");
        Assert.Equal("Unloaded", Group(row));
        Assert.Equal("Fuel 4 · 20 m", Text(row, "Sub"));
        Assert.False(row.GetComponentInChildren<KitMeter>(true).gameObject.activeSelf);
        KitRow hiveRow = Row("Beehive");
        Assert.Equal("Unloaded", Group(hiveRow));
        KitButton collect = Control<KitButton>(hiveRow, "Collect");
        Assert.False(collect.Interactable);

        // Reloading the kept hive ZDO as a live beehive regroups the same row as Has contents and
        // re-enables Collect, which drops the level's 2 Honey.
        Reload(hiveData, "piece_beehive");
        Frames(25);
        Assert.Equal("Has contents", Group(hiveRow));
        collect.Click();
        Assert.Equal(2, Dropped("Honey"));
        Assert.Empty(Host.Errors);
    }

    /// <summary>
    /// The server answers two identical requests sent together only once, and again only after 5.1
    /// s have passed. Against a server that never answers, the client's requests after
    /// OpenAutomation come first at once, then within 12 one-second frames, then none for the next
    /// 55 s and the third within 10 s more, so the wait grows after each silent try.
    /// </summary>
    [Fact]
    public void ServerAnswersOncePerFiveSecondsAndASilentServerMakesTheClientBackOff()
    {
        MakeSmelter(new Vector3(0, 0, 20));
        ZNetPeer side = JoinAsClient();
        ZRpc client = ZNet.instance.GetServerPeer().m_rpc;
        int replies = 0, asked = 0;
        client.Register<ZPackage>("MW_CraftingStations.Result.1", (rpc, pkg) => replies++);
        string id = new string('a', 32);
        client.Invoke("MW_CraftingStations.Request.1", id);
        client.Invoke("MW_CraftingStations.Request.1", id);
        Exchange();
        Assert.Equal(1, replies);
        Frames(1, 5.1f);
        client.Invoke("MW_CraftingStations.Request.1", id);
        Exchange();
        Assert.Equal(2, replies);

        // Counts the requests that reach the other end of the joined connection; this handler
        // never replies, which makes the server silent for the client.
        side.m_rpc.Register<string>("MW_CraftingStations.Request.1", (rpc, request) => asked++);
        OpenAutomation();
        Frames(1);
        Assert.Equal(1, asked);
        Frames(12, 1f);
        Assert.Equal(2, asked);
        Frames(55, 1f);
        Assert.Equal(2, asked);
        Frames(10, 1f);
        Assert.Equal(3, asked);
    }

    /// <summary>
    /// Checks the guards on station actions: with automation_master off the dialog's Fill is
    /// disabled, with another peer (99) owning the smelter the Actions button is disabled and a
    /// direct StationActions.Fill adds no fuel, and with the player moved 50 m away Fill again adds
    /// nothing.
    /// </summary>
    [Fact]
    public void ActionsNeedAnOwnedStationInReachPullTakesKeptOutputAndDoneFoodAndFillServesCookers()
    {
        ItemDrop raw = GameHost.MakeItem("RawMeat", "$item_meat_raw", 50), cooked = GameHost.MakeItem("CookedMeat", "$item_meat_cooked", 50);
        Smelter smelter = MakeSmelter(new Vector3(3, 0, 0));
        CookingStation grill = StationHost.Cooking("piece_cookingstation", new Vector3(-3, 0, 0), 2, null, 0, false,
            new CookingStation.ItemConversion { m_from = raw, m_to = cooked, m_cookTime = 10f });
        grill.SetSlot(1, "CookedMeat", 10f, CookingStation.Status.Done, false, 0L);
        Container chest = GameHost.SpawnContainer(new Vector3(0, 0, 3), 3, 2, ("Coal", 30));
        OpenAutomation();
        Frames(2);
        KitButton actions = Control<KitButton>(Row("$smelter"), "Actions");

        Set("automation_master", false);
        actions.Click();
        Assert.False(Control<KitButton>(Dialog, "Fill").Interactable);
        Dialog.Close();
        Set("automation_master", true);
        smelter.m_nview.GetZDO().SetOwner(99L);
        Frames(25);
        Assert.False(actions.Interactable);
        StationActions.Fill(smelter);
        Assert.Equal(0f, smelter.GetFuel());
        smelter.m_nview.GetZDO().SetOwner(ZDOMan.GetSessionID());
        Player.transform.position = new Vector3(50, 0, 0);
        StationActions.Fill(smelter);
        Assert.Equal(0f, smelter.GetFuel());
        Player.transform.position = Vector3.zero;
        Frames(25);

        // Setting the smelter's pending output to 2 IronOre lets Pull move 2 Iron into the chest.
        smelter.m_nview.GetZDO().Set(ZDOVars.s_spawnOre, "IronOre");
        smelter.m_nview.GetZDO().Set(ZDOVars.s_spawnAmount, 2);
        actions.Click();
        Control<KitButton>(Dialog, "Pull").Click();
        Assert.Equal(2, Count(chest, "Iron"));
        // Slot 1 of the grill was set to done cooked meat; Pull clears that slot and the meat ends
        // either in the chest or on the ground.
        Control<KitButton>(Row("$piece_cookingstation"), "Actions").Click();
        Control<KitButton>(Dialog, "Pull").Click();
        Assert.Equal(1, Count(chest, "CookedMeat") + Dropped("CookedMeat"));
        Assert.Equal("", grill.m_nview.GetZDO().GetString("slot1", ""));
        // Both of the grill's 2 slots are now empty, so Fill takes 2 of the 5 raw meat (5 → 3) and
        // slot 1 holds raw meat.
        chest.GetInventory().AddItem("RawMeat", 5, 1, 0, 0L, "");
        Control<KitButton>(Row("$piece_cookingstation"), "Actions").Click();
        Control<KitButton>(Dialog, "Fill").Click();
        Assert.Equal(3, Count(chest, "RawMeat"));
        Assert.Equal("RawMeat", grill.m_nview.GetZDO().GetString("slot1", ""));
        Assert.Empty(Host.Errors);
    }

    /// <summary>
    /// Without a chest open in the inventory view, Link chest and Unlink are both disabled.
    /// </summary>
    [Fact]
    public void LinkNeedsAnOpenChestUnlinksAndAMissingChestIsShown()
    {
        Smelter smelter = MakeSmelter(new Vector3(3, 0, 0));
        Container chest = GameHost.SpawnContainer(new Vector3(0, 0, 6), 3, 2, ("Coal", 10));
        OpenAutomation();
        Frames(2);
        KitButton actions = Control<KitButton>(Row("$smelter"), "Actions");
        actions.Click();
        Assert.False(Control<KitButton>(Dialog, "Link chest").Interactable);
        Assert.False(Control<KitButton>(Dialog, "Unlink").Interactable);
        Dialog.Close();

        InventoryGui.instance.Show(chest);
        actions.Click();
        Control<KitButton>(Dialog, "Link chest").Click();
        InventoryGui.instance.Hide();
        // The link is stored on the smelter's ZDO as a long under this key, equal to the chest's
        // StableObjectId, and Unlink writes it back to 0.
        long token = smelter.m_nview.GetZDO().GetLong("cyribex.automation.chest-token.v1", 0L);
        Assert.Equal(StableObjectId.Ensure(chest.m_nview.GetZDO()), token);
        actions.Click();
        Control<KitButton>(Dialog, "Unlink").Click();
        Assert.Equal(0L, smelter.m_nview.GetZDO().GetLong("cyribex.automation.chest-token.v1", 0L));

        InventoryGui.instance.Show(chest);
        actions.Click();
        Control<KitButton>(Dialog, "Link chest").Click();
        InventoryGui.instance.Hide();
        // After the linked chest is destroyed through ZNetScene, the next dialog reports the link
        // as missing rather than silently dropping it.
        ZNetScene.instance.Destroy(chest.gameObject);
        Frames(1);
        actions.Click();
        Assert.Contains(Dialog.GetComponentsInChildren<TMPro.TMP_Text>(true), t => t.text == "Linked chest missing");
        Assert.Empty(Host.Errors);
    }

    /// <summary>
    /// With a stack size of 20, the 25 wood becomes stacks of 20 and 5. Asking for 10 from the 20
    /// stack gives 10 at the default reserve; the same stack checked against the other chest, which
    /// does not hold it, gives 0; and with a reserve of 20 the chest's total of 25 leaves only 5 to
    /// take, though the stack alone holds 20.
    /// </summary>
    [Fact]
    public void ReserveCountsEveryStackOfTheItemInThatChestOnly()
    {
        GameHost.MakeItem("Wood", "$item_wood", 20);
        Container chest = GameHost.SpawnContainer(new Vector3(0, 0, 3), 3, 2, ("Wood", 25));
        Container other = GameHost.SpawnContainer(new Vector3(0, 0, 6), 3, 2, ("Wood", 5));
        ItemDrop.ItemData stack20 = chest.GetInventory().GetAllItems().First(i => i.m_stack == 20);
        Assert.Equal(10, AutomationReserve.Limit(chest, stack20, 10));
        Assert.Equal(0, AutomationReserve.Limit(other, stack20, 10));
        Set("automation_leave", 20);
        Assert.Equal(5, AutomationReserve.Limit(chest, stack20, 10));
    }

    /// <summary>
    /// Carrying 2 coal, the empty-handed use lets the game's own fuelling take one from the bag (2
    /// → 1) while the chest keeps 10; with the bag empty and fuel at 20, the level Fill tops up to,
    /// the use fetches nothing from the chest.
    /// </summary>
    [Fact]
    public void EmptyHandedFetchLeavesCarriedFuelAndFullStationsToTheGameAndServesCookersFiresAndFermenters()
    {
        ItemDrop raw = GameHost.MakeItem("RawMeat", "$item_meat_raw", 50), cooked = GameHost.MakeItem("CookedMeat", "$item_meat_cooked", 50);
        ItemDrop wood = GameHost.MakeItem("Wood", "$item_wood", 50), mead = GameHost.MakeItem("MeadBase", "$item_meadbase", 50);
        Smelter smelter = MakeSmelter(new Vector3(3, 0, 0));
        Container chest = GameHost.SpawnContainer(new Vector3(0, 0, 3), 4, 2, ("Coal", 10), ("RawMeat", 5), ("Wood", 5), ("MeadBase", 1));
        Player.GetInventory().AddItem("Coal", 2, 1, 0, 0L, "");
        smelter.m_addWoodSwitch.Interact(Player, false, false);
        Frames(2);
        Assert.Equal(1f, smelter.GetFuel());
        Assert.Equal(1, Bag(Player, "Coal"));
        Assert.Equal(10, Count(chest, "Coal"));
        Player.GetInventory().RemoveItem("$item_coal", 1);
        smelter.SetFuel(20);
        smelter.m_addWoodSwitch.Interact(Player, false, false);
        Frames(2);
        Assert.Equal(10, Count(chest, "Coal"));

        // A one-slot grill fetches one raw meat (5 → 4) into slot 0, a fire pit at fuel 0 takes
        // one wood (5 → 4) and ends at fuel 1, and the fermenter takes the chest's only mead base.
        CookingStation grill = StationHost.Cooking("piece_cookingstation", new Vector3(-3, 0, 0), 1, null, 0, false,
            new CookingStation.ItemConversion { m_from = raw, m_to = cooked, m_cookTime = 10f });
        grill.Interact(Player, false, false);
        Frames(2);
        Assert.Equal(4, Count(chest, "RawMeat"));
        Assert.Equal("RawMeat", grill.m_nview.GetZDO().GetString("slot0", ""));
        Fireplace fire = StationHost.Fire("fire_pit", new Vector3(0, 0, -3), wood, 10f, 0f, 100f);
        fire.Interact(Player, false, false);
        Fermenter barrel = StationHost.Fermenter(new Vector3(3, 0, 3), 100f, new Fermenter.ItemConversion { m_from = mead, m_to = cooked });
        barrel.Interact(Player, false, false);
        Assert.Equal(0, Count(chest, "MeadBase"));
        Assert.Equal("$item_meadbase", barrel.GetContentName());
        Assert.Equal(4, Count(chest, "Wood"));
        Assert.Equal(1f, fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f));
        Assert.Empty(Host.Errors);
    }

    /// <summary>
    /// The chest has a single slot. Its first Iron goes in; with automation_output off, or another
    /// peer (99) owning the smelter, output drops instead. After 50 coal is added, none of 60 more
    /// spawned Iron enters the chest, so it keeps 1 and dropped Iron reaches 2 + 60 = 62.
    /// </summary>
    [Fact]
    public void OutputFallsBackToTheGameWhenTheChestIsFullOutputIsOffOrAnotherPeerOwns()
    {
        Smelter smelter = MakeSmelter(new Vector3(3, 0, 0));
        Container chest = GameHost.SpawnContainer(new Vector3(0, 0, 3), 1, 1);
        smelter.Spawn("IronOre", 1);
        Assert.Equal(1, Count(chest, "Iron"));
        Assert.Equal(0, Dropped("Iron"));
        Set("automation_output", false);
        smelter.Spawn("IronOre", 1);
        Assert.Equal(1, Dropped("Iron"));
        Set("automation_output", true);
        smelter.m_nview.GetZDO().SetOwner(99L);
        smelter.Spawn("IronOre", 1);
        Assert.Equal(2, Dropped("Iron"));
        smelter.m_nview.GetZDO().SetOwner(ZDOMan.GetSessionID());
        chest.GetInventory().AddItem("Coal", 50, 1, 0, 0L, "");
        Frames(1);
        smelter.Spawn("IronOre", 60);
        Assert.Equal(1, Count(chest, "Iron"));
        Assert.Equal(62, Dropped("Iron"));
        Assert.Empty(Host.Errors);
    }

    /// <summary>
    /// Even with station_reach set to 50, use succeeds at 19.9 m and fails at 20.1 m, so reach
    /// stops at 20 m.
    /// </summary>
    [Fact]
    public void ReachIsClampedToTenTimes()
    {
        CraftingStation bench = StationHost.Station("piece_workbench", new Vector3(19.9f, 0, 0), "$piece_workbench");
        Set("station_reach", 50);
        Assert.True(bench.Interact(Player, false, false));
        bench.transform.position = new Vector3(20.1f, 0, 0);
        Assert.False(bench.Interact(Player, false, false));
    }

    /// <summary>
    /// An anvil whose own station distance is 50 keeps it rather than taking the 40 given to the
    /// chopping block, and still finds the bench 45 m away. Quitting the plugin loader restores the
    /// block to its own 5 and leaves the anvil at 50; restarting in finally puts the 40 back and
    /// keeps the plugin loaded for the tests that follow.
    /// </summary>
    [Fact]
    public void ExtensionsKeepALongerNativeRangeAndGetTheirOwnBackAtTeardown()
    {
        CraftingStation bench = StationHost.Station("piece_workbench", new Vector3(0, 0, 0), "$piece_workbench");
        StationExtension block = StationHost.Extension("piece_chopping", new Vector3(30, 0, 0), bench);
        StationExtension far = StationHost.Extension("piece_anvil", new Vector3(45, 0, 0), bench, 50f);
        Assert.Equal(50f, far.m_maxStationDistance);
        Assert.Same(bench, far.FindClosestStationInRange(far.transform.position));
        Assert.Single(block.FindStationsInRange(block.transform.position));

        BepInEx.Bootstrap.Chainloader.Quit();
        try
        {
            Assert.Equal(5f, block.m_maxStationDistance);
            Assert.Equal(50f, far.m_maxStationDistance);
        }
        finally
        {
            BepInEx.Bootstrap.Chainloader.Start(PluginsFolder);
        }
        Assert.Equal(40f, block.m_maxStationDistance);
    }

    /// <summary>
    /// The boar eats meat, so a chest of carrots is left whole and the tame stays hungry; with
    /// automation_tames off the meat chest is untouched too, and switching it back on feeds one
    /// piece within 25 frames.
    /// </summary>
    [Fact]
    public void TamesAreNotFedWhenTheSwitchIsOffOrTheChestHoldsNothingTheyEat()
    {
        ItemDrop meat = GameHost.MakeItem("RawMeat", "$item_meat_raw", 50);
        GameHost.MakeItem("Carrot", "$item_carrot", 50);
        Tameable tame = StationHost.Tame("Boar", new Vector3(4, 0, 0), 60f, meat);
        Container carrots = GameHost.SpawnContainer(new Vector3(5, 0, 3), 3, 2, ("Carrot", 3));
        Frames(25);
        Assert.Equal(3, Count(carrots, "Carrot"));
        Assert.True(tame.IsHungry());

        Set("automation_tames", false);
        Container chest = GameHost.SpawnContainer(new Vector3(3, 0, 3), 3, 2, ("RawMeat", 3));
        Frames(25);
        Assert.Equal(3, Count(chest, "RawMeat"));
        Assert.True(tame.IsHungry());
        Set("automation_tames", true);
        Frames(25);
        Assert.Equal(2, Count(chest, "RawMeat"));
        Assert.False(tame.IsHungry());
        Assert.Empty(Host.Errors);
    }
}
