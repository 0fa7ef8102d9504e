/*
 * Gives the recycle, enchant, pin and repair tests a world holding a wood item and an upgrader
 * workbench, plus helpers that open the inventory at a station or none, switch panel tabs, click
 * controls and wait frames. Page, Texts, Button and Rows search active objects only, so a page
 * must be showing before they can find it. Set records a setting's current value as
 * invariant-culture text before writing the new one. Dispose runs the base teardown first and then
 * writes the recorded values back.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyriBex.Core;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using Type = ItemDrop.ItemData.ItemType;

// Shared steps for the Recycle, Enchant, "Used in", pin and repair tests: items, a bench, the panel's pages and
// what they show. Settings changed through Set go back to their old values after each test.
public abstract class OperationsWorld : World
{
    /// <summary>
    /// One entry per Set call in the current test, holding the value the setting had just before
    /// that call; entries are never removed, only replayed in Dispose.
    /// </summary>
    private readonly List<(Setting Setting, string Text)> _changed = new List<(Setting, string)>();
    protected readonly ItemDrop Wood;
    protected readonly CraftingStation Bench;

    protected OperationsWorld()
    {
        Wood = GameHost.MakeItem("Wood", "$item_wood", 50);
        Bench = StationHost.Station("piece_workbench", new Vector3(2f, 0f, 0f), "$piece_workbench", upgrader: true);
    }

    /// <summary>
    /// Turns durability on for the item; the name token is the prefab in lower case, so "Club" gets
    /// "$item_club".
    /// </summary>
    protected static ItemDrop Gear(string prefab, Type type = Type.OneHandedWeapon)
    {
        ItemDrop drop = GameHost.MakeItem(prefab, "$item_" + prefab.ToLowerInvariant(), 1, type);
        drop.m_itemData.m_shared.m_useDurability = true;
        return drop;
    }

    protected ItemDrop.ItemData Give(string prefab, int amount = 1, int quality = 1)
        => Player.GetInventory().AddItem(prefab, amount, quality, 0, 0L, "");

    protected int Count(string prefab) => Player.GetInventory().GetAllItems()
        .Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

    protected void Open(CraftingStation station, string tab = null)
    {
        if (station != null) station.Interact(Player, false, false);
        InventoryGui.instance.Show(null, 3);
        // The panel needs three frames after Show to build before a tab can be found; without a
        // tab label the method stops here.
        Frames(3);
        if (tab == null) return;
        // First throws when no active tab has this label.
        Active<KitTab>().First(t => t.Label == tab).Click();
        Frames(4);
    }

    protected static T[] Active<T>() where T : Component
        => Object.FindObjectsOfType<T>().Where(c => c.gameObject.activeInHierarchy).ToArray();

    protected static Transform Page(string name) => Active<Transform>().First(t => t.name == name);

    protected static string[] Texts(string page)
        => Page(page).GetComponentsInChildren<TextMeshProUGUI>(false).Select(t => t.text).ToArray();

    protected static KitButton Button(string page, string label)
        => Page(page).GetComponentsInChildren<KitButton>(false).FirstOrDefault(b => b.Label == label);

    // The action button at the foot of a Recycle or Enchant card.
    protected static KitButton Main(string page) => Page(page).GetComponentsInChildren<KitButton>(false).Last();

    protected static void Press(KitClickable control, int frames = 2)
    {
        control.Click();
        Frames(frames);
    }

    protected static KitRow[] Rows(string page) => Page(page).GetComponentsInChildren<KitRow>(false);

    protected static KitRow Row(string page, string label) => Rows(page).First(r => r.Label.Contains(label));

    protected static void Search(string query)
    {
        Active<KitSearch>().First().GetComponentInChildren<TMP_InputField>().text = query;
        Frames(3);
    }

    protected void Set(string key, string text)
    {
        var setting = (Setting)Settings.Find("crafting." + key);
        // Value is read through reflection on the setting's runtime type, and the invariant
        // culture keeps a value such as 0.5 written as "0.5" so it can be written back.
        object value = setting.GetType().GetProperty("Value").GetValue(setting);
        _changed.Add((setting, System.Convert.ToString(value, CultureInfo.InvariantCulture)));
        SettingsWindow.Write(setting, text);
    }

    public override void Dispose()
    {
        base.Dispose();
        // Restoring newest first means a key set twice in one test ends at the value it had before
        // the first Set, e.g. true → false → 0 restores false, then true.
        for (int i = _changed.Count - 1; i >= 0; i--) SettingsWindow.Write(_changed[i].Setting, _changed[i].Text);
    }
}
