/*
 * Set reads a setting's current Value by reflection and records it as invariant-culture text
 * before writing the new text through the settings window. Dispose writes the records back newest
 * first, then clears the night and pad flags before the base teardown. The station helpers place
 * each station at its own fixed spot around the origin, and the readers take state straight from
 * inventories or the station's ZDO.
 */
using System.Collections.Generic;
using System.Globalization;
using CyriBex.Core;
using UnityEngine;

// Station tests' world: the items, a smelter at hand, and settings written as the settings window does, put back after each test.
public abstract class StationWorld : World
{
    /// <summary>
    /// Each setting changed by Set, with the text it held before, in write order.
    /// </summary>
    private readonly List<(Setting Setting, string Text)> _restore = new List<(Setting, string)>();
    protected readonly ItemDrop Coal, Ore, Copper, Meat, Cooked;

    protected StationWorld()
    {
        Coal = GameHost.MakeItem("Coal", "$item_coal", 50);
        Ore = GameHost.MakeItem("CopperOre", "$item_copperore", 50);
        Copper = GameHost.MakeItem("Copper", "$item_copper", 50);
        Meat = GameHost.MakeItem("RawMeat", "$item_meat_raw", 20);
        Cooked = GameHost.MakeItem("CookedMeat", "$item_meat_cooked", 20);
    }

    protected void Set(string key, string text)
    {
        Setting setting = (Setting)Settings.Find(key);
        // Value is read by reflection so one method serves every setting type.
        object value = setting.GetType().GetProperty("Value").GetValue(setting);
        // Invariant culture keeps the saved text the same whatever culture the machine uses, so
        // 0.5 is saved as "0.5" and not with a comma.
        _restore.Add((setting, System.Convert.ToString(value, CultureInfo.InvariantCulture)));
        SettingsWindow.Write(setting, text);
    }

    /// <summary>
    /// Builds a smelter that burns Coal and turns CopperOre into Copper, one unit along x.
    /// </summary>
    protected Smelter Smelter(int maxFuel, int maxOre, string prefab = "smelter") =>
        StationHost.Smelter(prefab, new Vector3(1f, 0f, 0f), Coal, maxOre, maxFuel, 1000f,
            new Smelter.ItemConversion { m_from = Ore, m_to = Copper });

    /// <summary>
    /// A fuel item picks the oven prefab, and no fuel picks a plain cooking station. Either one
    /// turns raw meat into cooked meat over cookTime.
    /// </summary>
    protected CookingStation Cooker(int slots, ItemDrop fuel, float cookTime = 10f) =>
        StationHost.Cooking(fuel != null ? "piece_oven" : "piece_cookingstation", new Vector3(-1f, 0f, 0f), slots, fuel, 10, false,
            new CookingStation.ItemConversion { m_from = Meat, m_to = Cooked, m_cookTime = cookTime });

    protected Fireplace Torch(string prefab = "piece_groundtorch", float fuel = 0f, float y = 0f) =>
        StationHost.Fire(prefab, new Vector3(0f, y, -2f), Coal, 4f, fuel, 10f);

    protected static string Slot(CookingStation station, int slot)
    {
        // Only the slot's item name is returned; the other outputs are thrown away.
        station.GetSlot(slot, out string item, out _, out _, out _);
        return item;
    }

    /// <summary>
    /// Reads the fuel straight from the station's ZDO, giving -1 when none is stored.
    /// </summary>
    protected static float StoredFuel(Component station) => station.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, -1f);

    protected static int Count(Container chest, string token) => chest.GetInventory().CountItems(token);

    protected int Bag(string token) => Player.GetInventory().CountItems(token);

    public override void Dispose()
    {
        // Newest first, so a key set twice ends at the value it had before the first Set. A key at
        // true set to false and then back to true is written false, then true.
        for (int i = _restore.Count - 1; i >= 0; i--) SettingsWindow.Write(_restore[i].Setting, _restore[i].Text);
        EnvMan.s_night = false;
        ZInput.s_gamepadActive = false;
        base.Dispose();
    }
}
