using System;
using System.Collections.Generic;
using System.Globalization;
using CyriBex.Core;
using UnityEngine;

// The building tests' world: tools in hand, solid pieces, and the settings and weather put back after each test.
public abstract class BuildingWorld : World
{
    private readonly List<KeyValuePair<Setting, string>> _changed = new List<KeyValuePair<Setting, string>>();

    protected void Set(string key, string text)
    {
        var setting = (Setting)Settings.Find("crafting." + key);
        object old = setting.GetType().GetProperty("Value").GetValue(setting);
        _changed.Add(new KeyValuePair<Setting, string>(setting, Convert.ToString(old, CultureInfo.InvariantCulture)));
        SettingsWindow.Write(setting, text);
    }

    protected ItemDrop.ItemData Hammer(params Piece[] pieces)
    {
        ItemDrop tool = GameHost.MakeItem("Hammer", "$item_hammer", 1, ItemDrop.ItemData.ItemType.Tool);
        tool.m_itemData.m_shared.m_useDurability = true;
        tool.m_itemData.m_shared.m_buildPieces = new List<Piece>(pieces);
        ItemDrop.ItemData item = Player.GetInventory().AddItem("Hammer", 1, 1, 0, Player.GetPlayerID(), Player.GetPlayerName());
        Player.EquipItem(item);
        if (pieces.Length > 0) Player.SetSelectedPiece(pieces[0]);
        return item;
    }

    // A placed piece with a 2 x 0.2 x 2 box collider; rain passes through a leaky one.
    protected static WearNTear Solid(string prefab, Vector3 position, bool leaky, WearNTear.MaterialType material = WearNTear.MaterialType.Wood)
    {
        WearNTear wear = StationHost.Wear(prefab, position, material);
        wear.gameObject.AddComponent<BoxCollider>().size = new Vector3(2f, 0.2f, 2f);
        if (leaky) wear.gameObject.tag = "leaky";
        return wear;
    }

    // Lets the button go and presses it again, so this frame sees it go down.
    protected static void Press(params string[] buttons)
    {
        foreach (string button in buttons)
        {
            ZInput.SetButton(button, false);
            ZInput.SetButton(button, true);
        }
    }

    public override void Dispose()
    {
        for (int i = _changed.Count - 1; i >= 0; i--) SettingsWindow.Write(_changed[i].Key, _changed[i].Value);
        EnvMan.s_wet = false;
        base.Dispose();
    }
}
