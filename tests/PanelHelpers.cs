/*
 * Builds the crafting panel's test world: it adds display words for the item and station tokens,
 * makes wood, iron and a workbench, and resets CraftingPanel's static view state so each test
 * starts from the defaults. Helpers open the inventory at a station, size the recipe columns, and
 * find controls inside the panel surface by label or object name. Press holds a ZInput button down
 * for one frame and lets it go on the next. Dispose turns the panel setting back on, leaves
 * gamepad mode, runs the base teardown, resets the static state again and removes the added words.
 */
using System.Linq;
using System.Reflection;
using CyriBex.Crafting;
using CyriBex.Core;
using CyriBex.UI;
using TMPro;
using UnityEngine;

// The crafting panel's test world: named items, a workbench, and the inventory opened there as the player does.
// Nothing lays out UI here, so Lay gives the recipe columns the size the game's layout pass would.
public abstract class PanelWorld : World
{
    /// <summary>
    /// Key and display-text pairs: even positions are keys and odd ones their text, so the array
    /// must keep an even length.
    /// </summary>
    private static readonly string[] Words =
    {
        "item_wood", "Wood", "item_iron", "Iron", "item_sword", "Sword", "item_bread", "Bread", "item_club", "Club",
        "item_arrow", "Arrow", "item_axe", "Axe", "piece_workbench", "Workbench", "piece_forge", "Forge", "inventory_upgraderwarning", "Upgrades here keep the item",
    };
    protected readonly ItemDrop Wood, Iron;
    protected readonly CraftingStation Bench;

    protected PanelWorld()
    {
        for (int i = 0; i < Words.Length; i += 2) Localization.instance.AddWord(Words[i], Words[i + 1]);
        Wood = GameHost.MakeItem("Wood", "$item_wood", 50);
        Iron = GameHost.MakeItem("Iron", "$item_iron", 50);
        Bench = StationHost.Station("piece_workbench", new Vector3(1f, 0f, 0f), "$piece_workbench");
        ForgetRun();
    }

    // The module keeps for the whole run the list's view choices and, per station name, whether its recipes make gear;
    // each test world starts from the defaults, with other recipes.
    private static void ForgetRun()
    {
        // Each name must match a private static field of CraftingPanel; Field returns null for a
        // name that does not exist, and the SetValue call then fails.
        foreach ((string name, object value) in new (string, object)[] { ("_category", "All"), ("_favouritesOnly", false), ("_readyOnly", false), ("_gridView", false) })
            Field(name).SetValue(null, value);
        ((System.Collections.IDictionary)Field("GearStations").GetValue(null)).Clear();
    }

    private static FieldInfo Field(string name) => typeof(CraftingPanel).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);

    public override void Dispose()
    {
        // Only this setting is put back, written outright to "true" instead of to a recorded old
        // value.
        Set("crafting_panel", "true");
        ZInput.s_gamepadActive = false;
        base.Dispose();
        ForgetRun();
        for (int i = 0; i < Words.Length; i += 2) Localization.instance.m_words.Remove(Words[i]);
    }

    protected static InventoryGui Gui => InventoryGui.instance;

    protected static Recipe Make(string prefab, ItemDrop.ItemData.ItemType type, CraftingStation station, params Piece.Requirement[] needs)
    {
        ItemDrop item = GameHost.MakeItem(prefab, "$item_" + prefab.ToLowerInvariant(), 1, type);
        // Equipable items get up to three quality levels; everything else keeps the level MakeItem
        // gave it.
        if (item.m_itemData.IsEquipable()) item.m_itemData.m_shared.m_maxQuality = 3;
        return GameHost.AddRecipe(item, 1, station, needs);
    }

    protected void Give(string prefab, int amount, int quality = 1) => Player.GetInventory().AddItem(prefab, amount, quality, 0, 0L, "");

    protected void OpenAt(CraftingStation station)
    {
        if (station != null) station.Interact(Player, false, false);
        Gui.Show(null, 3);
        Frames(2);
        // Lay runs after the first frames, once the panel exists, and before the last frames, so
        // rows are built at the given column size.
        Lay();
        Frames(3);
    }

    protected static void Lay()
    {
        RectTransform columns = Named("Recipe columns");
        // Named finds only active objects, so Lay does nothing while the columns are hidden.
        if (columns != null) columns.sizeDelta = new Vector2(460f, 480f);
    }

    /// <summary>
    /// Inactive objects are searched but only active ones are kept; the result is null when none
    /// match.
    /// </summary>
    protected static RectTransform Named(string name) =>
        Gui.m_crafting.GetComponentsInChildren<RectTransform>(true).FirstOrDefault(r => r.name == name && r.gameObject.activeInHierarchy);

    protected static KitPanel Surface => Gui.m_crafting.Find("CyriBex.Panel")?.GetComponent<KitPanel>();
    protected static T[] Shown<T>() where T : Component => Surface.GetComponentsInChildren<T>(false);
    /// <summary>
    /// Only direct children of a "Content" object count as recipe rows. They are sorted top to
    /// bottom by falling local y, so rows at y 0, -30 and -60 come back in that order.
    /// </summary>
    protected static KitRow[] RecipeRows() => Named("Craft list root").GetComponentsInChildren<KitRow>(false)
        .Where(r => r.transform.parent.name == "Content").OrderBy(r => -r.transform.localPosition.y).ToArray();
    protected static string[] Rows() => RecipeRows().Select(r => r.Label).ToArray();
    protected static KitRow Row(string label) => RecipeRows().First(r => r.Label == label);
    protected static KitTab Tab(string label) => Surface.GetComponentsInChildren<KitTab>(true).First(t => t.Label == label);
    protected static KitChip Chip(string label) => Surface.GetComponentsInChildren<KitChip>(true).First(c => Text(c) == label);
    protected static KitButton Button(string label) => Shown<KitButton>().First(b => b.Label == label);
    /// <summary>
    /// The craft button is the last button under "Craft action", after the stepper's buttons.
    /// </summary>
    protected static KitButton Craft => Named("Craft action").GetComponentsInChildren<KitButton>().Last();
    protected static KitStepper Stepper => Named("Craft action").GetComponentInChildren<KitStepper>();
    protected static string Title => Named("Recipe").GetComponent<TextMeshProUGUI>().text;
    protected static string Text(Component component) => component.GetComponentInChildren<TextMeshProUGUI>(true).text;
    protected static string[] Texts(string name) => Shown<TextMeshProUGUI>().Where(t => t.name == name).Select(t => t.text).ToArray();

    protected static void Type(string query)
    {
        Named("Recipe search").GetComponentInChildren<TMP_InputField>().text = query;
        Frames(2);
    }

    protected static void Click(KitClickable control)
    {
        control.Click();
        Frames(2);
    }

    protected static void Press(string button)
    {
        // The button is down for one frame and up for the next, so the panel sees a single press.
        ZInput.SetButton(button, true);
        Frames(1);
        ZInput.SetButton(button, false);
        Frames(1);
    }

    protected static void Set(string key, string text) => SettingsWindow.Write((Setting)Settings.Find("crafting." + key), text);
}
