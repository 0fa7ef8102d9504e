/*
 * Checks the building helpers in a BuildingWorld: free repair at a crafting station, area repair
 * with the repair tool, a free camera toggled with Ctrl+B, hammer menu sorting, a stability label
 * for the hovered piece, floors acting as roofs against rain wear, fire and smelter placement on
 * wooden floors, and doors that open as the player comes near. Each test sets up pieces, stations
 * or items, drives input through Press, Host.SetKey or ZInput, advances Frames and asserts on the
 * resulting game state. Settings are changed with Set mid-test so both the on and off behaviour
 * are shown.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

public class BuildingTests : BuildingWorld
{
    /// <summary>
    /// Gives the player one durable one-handed weapon whose recipe needs the given station, then
    /// wears it down to 10 durability so a repair shows as the jump to 100 asserted in the tests.
    /// </summary>
    private ItemDrop.ItemData Worn(string prefab, CraftingStation station)
    {
        ItemDrop drop = GameHost.MakeItem(prefab, "$item_" + prefab.ToLowerInvariant(), 1, ItemDrop.ItemData.ItemType.OneHandedWeapon);
        drop.m_itemData.m_shared.m_useDurability = true;
        GameHost.AddRecipe(drop, 1, station);
        ItemDrop.ItemData item = Player.GetInventory().AddItem(prefab, 1, 1, 0, 0L, "");
        item.m_durability = 10f;
        return item;
    }

    /// <summary>
    /// The inventory still holds only the sword after the repair, so nothing was taken or added to
    /// pay for it.
    /// </summary>
    [Fact]
    public void UsingAStationRepairsTheItemsItCanRepairAtNoCost()
    {
        CraftingStation bench = StationHost.Station("piece_workbench", new Vector3(1f, 0f, 0f), "$piece_workbench");
        ItemDrop.ItemData sword = Worn("SwordBronze", bench);

        Assert.True(bench.Interact(Player, false, false));

        Assert.Equal(100f, sword.m_durability);
        Assert.Single(Player.GetInventory().GetAllItems());
    }

    /// <summary>
    /// Clearing the crafting station leaves the sword at 10; the bench then repairs the sword but
    /// not the axe, whose recipe needs the forge.
    /// </summary>
    [Fact]
    public void NoStationOrAStationThatCannotRepairLeavesItemsWorn()
    {
        CraftingStation bench = StationHost.Station("piece_workbench", new Vector3(1f, 0f, 0f), "$piece_workbench");
        CraftingStation forge = StationHost.Station("forge", new Vector3(0f, 0f, 20f), "$piece_forge");
        ItemDrop.ItemData sword = Worn("SwordBronze", bench);
        ItemDrop.ItemData axe = Worn("AxeIron", forge);

        Player.SetCraftingStation(null);
        Assert.Equal(10f, sword.m_durability);
        Assert.True(bench.Interact(Player, false, false));
        Assert.Equal(100f, sword.m_durability);
        Assert.Equal(10f, axe.m_durability);
    }

    /// <summary>
    /// Equips a hammer whose single piece is flagged as the repair piece, which the nearby-repair
    /// tests rely on.
    /// </summary>
    private ItemDrop.ItemData RepairHammer()
    {
        Piece repair = GameHost.MakePiece("piece_repair", "$piece_repair", null);
        repair.m_repairPiece = true;
        return Hammer(repair);
    }

    /// <summary>
    /// Places a wooden piece and applies 50 damage so it starts below full health.
    /// </summary>
    private static WearNTear Damaged(string prefab, Vector3 position)
    {
        WearNTear wear = StationHost.Wear(prefab, position, WearNTear.MaterialType.Wood);
        wear.ApplyDamage(50f);
        return wear;
    }

    /// <summary>
    /// One Alt-use repairs both damaged pieces; the asserted 90 eitr, roughly 80 stamina and 98
    /// durability are what the two repairs cost together, with the hammer's attack eitr set to 5.
    /// </summary>
    [Fact]
    public void AltUseWithTheRepairToolRepairsEveryDamagedPieceNearby()
    {
        ItemDrop.ItemData hammer = RepairHammer();
        hammer.m_shared.m_attack.m_attackEitr = 5f;
        WearNTear wall = Damaged("wood_wall", new Vector3(2f, 0f, 0f));
        WearNTear floor = Damaged("wood_floor", new Vector3(0f, 0f, -3f));

        Press("AltPlace", "Use");
        Frames(1);

        Assert.Equal(1f, wall.GetHealthPercentage());
        Assert.Equal(1f, floor.GetHealthPercentage());
        Assert.InRange(Player.m_stamina, 80f, 80.1f);
        Assert.Equal(90f, Player.m_eitr);
        Assert.Equal(98f, hammer.m_durability);
        Assert.Equal("Repaired 2", MessageHud.instance.m_centerMessages.Last());
        Assert.Empty(Host.Errors);
    }

    /// <summary>
    /// The stone wall's crafting station is a stonecutter 40 m away, so it stays damaged when the
    /// wood wall is repaired; with nearby_repair off, Alt-use repairs nothing and shows no message.
    /// </summary>
    [Fact]
    public void UseWithoutAltOrWithTheSettingOffRepairsNothingAndAPieceFarFromItsStationIsSkipped()
    {
        RepairHammer();
        WearNTear wall = Damaged("wood_wall", new Vector3(2f, 0f, 0f));
        WearNTear stone = Damaged("stone_wall", new Vector3(0f, 0f, 3f));
        stone.GetComponent<Piece>().m_craftingStation = StationHost.Station("piece_stonecutter", new Vector3(40f, 0f, 0f), "$piece_stonecutter");

        Press("Use");
        Frames(1);
        Assert.True(wall.GetHealthPercentage() < 1f);
        Set("nearby_repair", "false");
        Press("AltPlace", "Use");
        Frames(1);
        Assert.True(wall.GetHealthPercentage() < 1f);
        Assert.Empty(MessageHud.instance.m_centerMessages);

        Set("nearby_repair", "true");
        Press("Use");
        Frames(1);
        Assert.Equal(1f, wall.GetHealthPercentage());
        Assert.True(stone.GetHealthPercentage() < 1f);
        Assert.Equal("Repaired 1", MessageHud.instance.m_centerMessages.Last());
    }

    /// <summary>
    /// Stamina is capped at 15, enough for one of the two walls: exactly one stays damaged and the
    /// message counts 1.
    /// </summary>
    [Fact]
    public void RepairStopsAtThePieceThePlayerCannotAfford()
    {
        RepairHammer();
        Player.m_maxStamina = Player.m_stamina = 15f;
        WearNTear[] pieces = { Damaged("wood_wall", new Vector3(2f, 0f, 0f)), Damaged("wood_wall", new Vector3(-2f, 0f, 0f)) };

        Press("AltPlace", "Use");
        Frames(1);

        Assert.Single(pieces, p => p.GetHealthPercentage() < 1f);
        Assert.Equal("Repaired 1", MessageHud.instance.m_centerMessages.Last());
    }

    /// <summary>
    /// Holds Left Control and B together for one frame, then releases both.
    /// </summary>
    private static void CtrlB()
    {
        Host.SetKey(KeyCode.LeftControl, true);
        Host.SetKey(KeyCode.B, true);
        Frames(1);
        Host.SetKey(KeyCode.B, false);
        Host.SetKey(KeyCode.LeftControl, false);
    }

    /// <summary>
    /// Holds Forward for the given number of 0.1 s frames, releases it for one more frame, and
    /// returns how far the camera ended up from the player's eye.
    /// </summary>
    private float Fly(int frames)
    {
        ZInput.SetButton("Forward", true);
        Frames(frames, 0.1f);
        ZInput.SetButton("Forward", false);
        Frames(1);
        return Vector3.Distance(GameCamera.instance.transform.position, Player.m_eye.position);
    }

    /// <summary>
    /// One frame of flying moves the camera 1 m, so 40 more would carry it past 30 m, yet it stops
    /// at 30; meanwhile forward and run input to the player are dropped, leaving no move direction
    /// and no running.
    /// </summary>
    [Fact]
    public void CtrlBFliesTheCameraWithinRangeWhileThePlayerStandsStill()
    {
        Hammer(GameHost.MakePiece("wood_wall", "$piece_woodwall", null));
        Frames(1);

        CtrlB();
        Assert.Equal(1f, Fly(1), 3);
        Player.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, true, false, false);
        Assert.Equal(Vector3.zero, Player.m_moveDir);
        Assert.False(Player.m_run);
        Assert.Equal(30f, Fly(40), 2);
        Assert.Empty(Host.Errors);
    }

    /// <summary>
    /// With no build tool equipped, or with the inventory open when Ctrl+B is pressed, the camera
    /// stays on the player; taking 1 damage or unequipping the hammer ends an active flight, shown
    /// by the distance falling back to 0.
    /// </summary>
    [Fact]
    public void CtrlBDoesNotFlyWithoutABuildToolOrWithTheInventoryOpenAndDamageOrPuttingTheToolAwayEndsIt()
    {
        Frames(1);
        CtrlB();
        Assert.Equal(0f, Fly(1));

        ItemDrop.ItemData hammer = Hammer(GameHost.MakePiece("wood_wall", "$piece_woodwall", null));
        InventoryGui.instance.Show(null);
        CtrlB();
        InventoryGui.instance.Hide();
        Assert.Equal(0f, Fly(1));

        CtrlB();
        Assert.Equal(1f, Fly(1), 3);
        Player.Damage(new HitData { m_damage = 1f });
        Assert.Equal(0f, Fly(1));

        CtrlB();
        Assert.Equal(1f, Fly(1), 3);
        Player.UnequipItem(hammer);
        Assert.Equal(0f, Fly(1));
    }

    /// <summary>
    /// Piece c has no station or cost, a needs the forge and wood, b the workbench and stone. By
    /// name the order is a b c; by material c (none) comes first, then b (stone before wood), then
    /// a; by station c first, then forge before workbench. Each Set redraws the open menu, and
    /// switching list mode keeps the station order.
    /// </summary>
    [Fact]
    public void HammerMenuSortsByTheChosenKeyAndRedrawsWhenTheSettingChanges()
    {
        ItemDrop wood = GameHost.MakeItem("Wood", "$item_wood", 50), stone = GameHost.MakeItem("Stone", "$item_stone", 50);
        CraftingStation bench = StationHost.Station("piece_workbench", new Vector3(30f, 0f, 0f), "$piece_workbench");
        CraftingStation forge = StationHost.Station("forge", new Vector3(-30f, 0f, 0f), "$piece_forge");
        Hammer(GameHost.MakePiece("piece_c", "$c", null),
            GameHost.MakePiece("piece_a", "$a", forge, GameHost.Req(wood, 1)),
            GameHost.MakePiece("piece_b", "$b", bench, GameHost.Req(stone, 1)));
        BuildUi ui = Hud.instance.m_buildUi;
        string Shown() => string.Join(" ", ui.m_shownPieces.Select(p => p.m_name));

        ui.OpenBuildMenu();
        Assert.Equal("$c $a $b", Shown());
        Set("hammer_sort", "Name");
        Assert.Equal("$a $b $c", Shown());
        Set("hammer_sort", "Material");
        Assert.Equal("$c $b $a", Shown());
        Set("hammer_sort", "Station");
        Assert.Equal("$c $a $b", Shown());
        ui.m_listMode = 1;
        ui.UpdatePieceButtons();
        Assert.Equal("$c $a $b", Shown());
    }

    /// <summary>
    /// Returns the HUD's stability label, or null when it is missing or hidden, so tests treat
    /// hidden and absent alike.
    /// </summary>
    private static TextMeshProUGUI StabilityLabel()
    {
        Transform label = Hud.instance.transform.Find("CyriBex.Stability");
        return label == null || !label.gameObject.activeSelf ? null : label.GetComponent<TextMeshProUGUI>();
    }

    /// <summary>
    /// A hovered wall with support 75 is labelled 75% after one frame.
    /// </summary>
    [Fact]
    public void HoveringAPieceWithTheHammerShowsItsStability()
    {
        Hammer();
        WearNTear wall = StationHost.Wear("wood_wall", new Vector3(0f, 0f, 3f), WearNTear.MaterialType.Wood);
        wall.m_support = 75f;
        Player.m_hoveringPiece = wall.GetComponent<Piece>();

        Frames(1);

        Assert.Equal("Stability 75%", StabilityLabel()?.text);
    }

    /// <summary>
    /// Support 150 is shown as 100%; the label then hides while the inventory is open, after the
    /// hammer is unequipped, and once the wall is moved behind the camera to z = -3.
    /// </summary>
    [Fact]
    public void StabilityLabelCapsAtFullAndHidesWithTheInventoryOpenWithoutTheHammerOrBehindTheCamera()
    {
        ItemDrop.ItemData hammer = Hammer();
        WearNTear wall = StationHost.Wear("wood_wall", new Vector3(0f, 0f, 3f), WearNTear.MaterialType.Wood);
        wall.m_support = 150f;
        Player.m_hoveringPiece = wall.GetComponent<Piece>();
        Frames(1);
        Assert.Equal("Stability 100%", StabilityLabel()?.text);

        InventoryGui.instance.Show(null);
        Frames(1);
        Assert.Null(StabilityLabel());
        InventoryGui.instance.Hide();
        Player.UnequipItem(hammer);
        Frames(1);
        Assert.Null(StabilityLabel());
        Player.EquipItem(hammer);
        wall.transform.position = new Vector3(0f, 0f, -3f);
        Frames(1);
        Assert.Null(StabilityLabel());
    }

    /// <summary>
    /// A floor 3 m above the origin counts as a roof there, so the wall under it and a floor on
    /// open ground (flagged m_noRoofWear) both stay at full health through 25 wet frames, while an
    /// uncovered wall at x = -20 wears.
    /// </summary>
    [Fact]
    public void AFloorOverheadSheltersAndFloorsAndPiecesUnderThemTakeNoRainWear()
    {
        Solid("wood_floor", new Vector3(0f, 3f, 0f), true);
        WearNTear under = StationHost.Wear("wood_wall", Vector3.zero, WearNTear.MaterialType.Wood);
        WearNTear open = Solid("wood_floor", new Vector3(20f, 0f, 0f), true);
        WearNTear wall = StationHost.Wear("wood_wall", new Vector3(-20f, 0f, 0f), WearNTear.MaterialType.Wood);

        Assert.True(Cover.IsUnderRoof(Vector3.zero));
        EnvMan.s_wet = true;
        Frames(25);

        Assert.Equal(1f, under.GetHealthPercentage());
        Assert.Equal(1f, open.GetHealthPercentage());
        Assert.True(open.m_noRoofWear);
        Assert.True(wall.GetHealthPercentage() < 1f);
    }

    /// <summary>
    /// A floor 12 m up is too high to shelter and a roof piece does not count as a floor, while a
    /// floor 3 m over x = 20 shelters the wall there; a floor flagged as underwater still wears.
    /// With floor_roof off, the wall at x = 20 loses its shelter and a new open floor wears too.
    /// </summary>
    [Fact]
    public void NoShelterFromAFloorTooHighOrANonFloorOrWithTheSettingOffAndSunkenFloorsStillWear()
    {
        Solid("wood_floor", new Vector3(0f, 12f, 0f), true);
        Solid("wood_roof", new Vector3(10f, 3f, 0f), true);
        Solid("wood_floor", new Vector3(20f, 3f, 0f), true);
        WearNTear under = StationHost.Wear("wood_wall", new Vector3(20f, 0f, 0f), WearNTear.MaterialType.Wood);
        WearNTear sunk = Solid("wood_floor", new Vector3(-20f, 0f, 0f), true);
        sunk.m_underWater = true;

        Assert.False(Cover.IsUnderRoof(Vector3.zero));
        Assert.False(Cover.IsUnderRoof(new Vector3(10f, 0f, 0f)));
        EnvMan.s_wet = true;
        Frames(25);
        Assert.Equal(1f, under.GetHealthPercentage());
        Assert.True(sunk.GetHealthPercentage() < 1f);

        Set("floor_roof", "false");
        WearNTear open = Solid("wood_floor", new Vector3(-40f, 0f, 0f), true);
        Assert.False(Cover.IsUnderRoof(new Vector3(20f, 0f, 0f)));
        Frames(25);
        Assert.True(under.GetHealthPercentage() < 1f);
        Assert.True(open.GetHealthPercentage() < 1f);
    }

    /// <summary>
    /// A fire pit piece that may not stand on wood and counts towards fire comfort.
    /// </summary>
    private static Piece FirePit()
    {
        Piece fire = GameHost.MakePiece("fire_pit", "$piece_firepit", null);
        fire.m_notOnWood = true;
        fire.m_comfortGroup = Piece.ComfortGroup.Fire;
        return fire;
    }

    /// <summary>
    /// A smelter piece with the not-on-wood flag and a Smelter component, so a placed one can be
    /// found by that component.
    /// </summary>
    private static Piece SmelterPiece()
    {
        Piece smelter = GameHost.MakePiece("smelter", "$piece_smelter", null);
        smelter.m_notOnWood = true;
        smelter.gameObject.AddComponent<Smelter>();
        return smelter;
    }

    /// <summary>
    /// Point 2.8 m ahead where the solid test piece is put in the placement tests.
    /// </summary>
    private static readonly Vector3 Aim = new Vector3(0f, 0f, 2.8f);

    /// <summary>
    /// Over a wooden floor both the fire pit and the smelter ghost are valid, the ghost's
    /// m_notOnWood flag stays set, and pressing Attack places exactly one smelter.
    /// </summary>
    [Fact]
    public void AFireOrSmelterGhostOverAFloorIsValidAndTheAttackPressPlacesTheSmelter()
    {
        Piece smelter = SmelterPiece();
        Hammer(FirePit(), smelter);
        Solid("wood_floor", Aim, true);

        Frames(2);

        Assert.Equal(Player.PlacementStatus.Valid, Player.m_placementStatus);
        Assert.True(Player.m_placementGhost.GetComponent<Piece>().m_notOnWood);

        Player.SetSelectedPiece(smelter);
        Frames(2);
        Assert.Equal(Player.PlacementStatus.Valid, Player.m_placementStatus);
        Press("Attack");
        Frames(1);
        Assert.Single(Piece.m_allPieces, p => p.GetComponent<Smelter>() != null);
    }

    /// <summary>
    /// A wooden wall, which is not a floor, makes both ghosts invalid; over a floor with floor_roof
    /// off they are invalid too; and a ground torch, also not-on-wood, is invalid over a floor even
    /// with the setting on.
    /// </summary>
    [Fact]
    public void AFireOrSmelterGhostOverOtherWoodOrWithTheSettingOffAndAnOtherWoodShyGhostOverAFloorAreInvalid()
    {
        Piece fire = FirePit(), smelter = SmelterPiece();
        Piece torch = GameHost.MakePiece("piece_groundtorch", "$piece_groundtorch", null);
        torch.m_notOnWood = true;
        Hammer(fire, torch, smelter);
        WearNTear wall = Solid("wood_wall", Aim, false);
        Frames(2);
        Assert.Equal(Player.PlacementStatus.Invalid, Player.m_placementStatus);
        Player.SetSelectedPiece(smelter);
        Frames(2);
        Assert.Equal(Player.PlacementStatus.Invalid, Player.m_placementStatus);

        wall.gameObject.SetActive(false);
        Solid("wood_floor", Aim, true);
        Set("floor_roof", "false");
        Frames(2);
        Assert.Equal(Player.PlacementStatus.Invalid, Player.m_placementStatus);
        Player.SetSelectedPiece(fire);
        Frames(2);
        Assert.Equal(Player.PlacementStatus.Invalid, Player.m_placementStatus);

        Set("floor_roof", "true");
        Player.SetSelectedPiece(torch);
        Frames(2);
        Assert.Equal(Player.PlacementStatus.Invalid, Player.m_placementStatus);
    }

    /// <summary>
    /// A door counts as open when its ZDO state is anything but 0.
    /// </summary>
    private static bool Open(Door door) => door.m_nview.GetZDO().GetInt(ZDOVars.s_state) != 0;

    /// <summary>
    /// A keyless door 1 m from the player opens within 5 frames and closes within 10 after the
    /// player steps to 6 m away.
    /// </summary>
    [Fact]
    public void AKeylessDoorOpensAsThePlayerComesAndClosesOnceTheyWalkOff()
    {
        Door door = StationHost.Door("wood_door", new Vector3(0f, 0f, 1f));
        Frames(5);
        Assert.True(Open(door));

        Player.transform.position = new Vector3(0f, 0f, 6f);
        Frames(10);
        Assert.False(Open(door));
    }

    /// <summary>
    /// The second leaf stands 2 m along and is turned 180° to face the first, and the player
    /// between them opens both.
    /// </summary>
    [Fact]
    public void BothLeavesOfAGateOpenTogether()
    {
        Door near = StationHost.Door("wood_gate", new Vector3(0f, 0f, 2f));
        Door far = StationHost.Door("wood_gate", new Vector3(-2f, 0f, 2f));
        far.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        Player.transform.position = new Vector3(0.5f, 0f, 1f);

        Frames(5);

        Assert.True(Open(near));
        Assert.True(Open(far));
    }

    /// <summary>
    /// With auto_doors off the plain door stays shut. With it on, the keyed door never opens, the
    /// plain one opens but stays shut once closed by hand beside the player, and the door opened by
    /// hand stays open after the player walks 20 m away.
    /// </summary>
    [Fact]
    public void KeyedDoorsAndTheSettingOffNeverPushAndDoorsShutOrOpenedByHandAreLeftAlone()
    {
        Door keyed = StationHost.Door("wood_door", new Vector3(0f, 0f, 1f), GameHost.MakeItem("CryptKey", "$item_cryptkey"));
        Door plain = StationHost.Door("wood_door", new Vector3(1f, 0f, 0f));
        Door byHand = StationHost.Door("wood_door", new Vector3(-1f, 0f, 0f));
        Set("auto_doors", "false");
        Frames(5);
        Assert.False(Open(plain));

        Set("auto_doors", "true");
        byHand.Interact(Player, false, false);
        Frames(10);
        Assert.True(Open(plain));
        Assert.False(Open(keyed));

        plain.Interact(Player, false, false);
        Frames(10);
        Assert.False(Open(plain));
        Player.transform.position = new Vector3(0f, 0f, 20f);
        Frames(10);
        Assert.True(Open(byHand));
    }
}
