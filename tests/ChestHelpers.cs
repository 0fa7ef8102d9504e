using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyriBex.Core;
using UnityEngine;

// The chest jobs' world: wood and stone, chests on the x axis beside the player, a second peer, crafting by the
// inventory window and placing with a hammer as the player does; settings changed here are put back afterwards.
public abstract class ChestWorld : World
{
    protected const long PeerId = 9001L;
    protected readonly ItemDrop Wood;
    protected readonly ItemDrop Stone;
    protected readonly InventoryGui Gui;
    private readonly List<(Setting Setting, string Text)> _restore = new List<(Setting, string)>();

    protected ChestWorld()
    {
        Wood = GameHost.MakeItem("Wood", "$item_wood", 50);
        Stone = GameHost.MakeItem("Stone", "$item_stone", 50);
        Gui = InventoryGui.instance;
    }

    public override void Dispose()
    {
        for (int i = _restore.Count - 1; i >= 0; i--) SettingsWindow.Write(_restore[i].Setting, _restore[i].Text);
        base.Dispose();
    }

    // Writes a setting as the settings window does.
    protected void Set(string key, object value)
    {
        Setting setting = (Setting)Settings.Find(key);
        _restore.Add((setting, setting is Setting<bool> toggle ? toggle.Value.ToString()
            : ((Setting<float>)setting).Value.ToString(CultureInfo.InvariantCulture)));
        SettingsWindow.Write(setting, Convert.ToString(value, CultureInfo.InvariantCulture));
    }

    protected static Container Chest(float x, params (string, int)[] items)
        => GameHost.SpawnContainer(new Vector3(x, 0f, 0f), 3, 2, items);

    // The chest's lease held by a second connected peer.
    protected static void HeldElsewhere(Container chest)
    {
        if (ZNet.instance.GetPeer(PeerId) == null) ZNet.instance.AddPeer(PeerId, ZDOID.None);
        chest.m_nview.GetZDO().SetOwner(PeerId);
    }

    protected Recipe Club(int wood)
        => GameHost.AddRecipe(GameHost.MakeItem("Club", "$item_club", 1, ItemDrop.ItemData.ItemType.OneHandedWeapon),
            1, null, GameHost.Req(Wood, wood));

    protected int Bag(string item) => Player.GetInventory().CountItems(item);
    protected static int Has(Container chest, string item) => chest.GetInventory().CountItems(item);
    protected static bool Logged(string text) => BepInEx.Logging.Logger.Lines.Any(l => l.Contains(text));

    // Opens the inventory by hand, selects the recipe and presses Craft.
    protected void Press(Recipe recipe)
    {
        if (!InventoryGui.IsVisible()) Gui.Show(null);
        Frames(1);
        Gui.SetRecipe(Gui.m_availableRecipes.FindIndex(r => r.Recipe == recipe), false);
        Gui.OnCraftPressed();
    }

    // A hammer in hand that builds one piece, selected.
    protected Piece Hammer(params Piece.Requirement[] cost)
    {
        Piece piece = GameHost.MakePiece("piece_wall", "$piece_wall", null, cost);
        ItemDrop hammer = GameHost.MakeItem("Hammer", "$item_hammer", 1, ItemDrop.ItemData.ItemType.Tool);
        hammer.m_itemData.m_shared.m_buildPieces = new List<Piece> { piece };
        Player.EquipItem(Player.GetInventory().AddItem("Hammer", 1, 1, 0, 0L, ""));
        Player.SetSelectedPiece(piece);
        Frames(1);
        return piece;
    }

    protected static void PlacePress()
    {
        ZInput.SetButton("Attack", true);
        Frames(1);
        ZInput.SetButton("Attack", false);
        Frames(2);
    }

    protected static int Walls => Piece.m_allPieces.Count(p => p != null && p.m_name == "$piece_wall");
}
