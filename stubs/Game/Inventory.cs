// Stand-in for the game: a grid inventory (stacking, free slots, counts, change callback, saving).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Inventory
{
    public string m_name;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, int w, int h)
    {
        m_name = name; m_width = w; m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public int NrOfItems() => m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    /// <summary>
    /// topFirst is ignored in this stub, which always scans rows from the top, unlike the game's
    /// Inventory, which scans from the bottom row up when topFirst is false.
    /// </summary>
    public Vector2i FindEmptySlot(bool topFirst = true)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    // Room left in the existing stacks of this item (any quality) at this world level.
    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int space = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_worldLevel == (int)worldLevel && item.m_stack < item.m_shared.m_maxStackSize)
                space += item.m_shared.m_maxStackSize - item.m_stack;
        return space;
    }

    int FreeStackSpaceFor(ItemDrop.ItemData sample)
    {
        int space = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (Same(item, sample)) space += Math.Max(0, item.m_shared.m_maxStackSize - item.m_stack);
        return space;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int left = stack - FreeStackSpaceFor(item);
        if (left <= 0) return true;
        return (left + max - 1) / max <= GetEmptySlots();
    }

    // Fills matching stacks (same name, quality and world level) up to the max stack, then free slots.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item, item.m_stack)) return false;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (left <= 0) break;
            if (stack == item || !Same(stack, item) || stack.m_stack >= max) continue;
            int moved = Math.Min(left, max - stack.m_stack);
            stack.m_stack += moved;
            left -= moved;
        }
        bool first = true;
        while (left > 0)
        {
            ItemDrop.ItemData piece = first ? item : item.Clone();
            first = false;
            piece.m_stack = Math.Min(left, max);
            piece.m_gridPos = FindEmptySlot();
            left -= piece.m_stack;
            m_inventory.Add(piece);
        }
        Changed();
        return true;
    }

    // Makes the item from its prefab in the ObjectDB and adds it.
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool isCheated = false)
    {
        GameObject prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(name);
        ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_durability = item.GetMaxDurability();
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_pickedUp = pickedUp;
        item.m_cheated = isCheated;
        item.m_worldLevel = Game.m_worldLevel;
        return AddItem(item) ? item : null;
    }

    public void RemoveItem(ItemDrop.ItemData item)
    {
        if (m_inventory.Remove(item)) Changed();
    }

    // Taking the whole stack removes it and leaves its m_stack as it was.
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item) || amount <= 0) return false;
        if (amount >= item.m_stack) m_inventory.Remove(item);
        else item.m_stack -= amount;
        Changed();
        return true;
    }

    // Removes the amount from the smallest matching stacks first.
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        List<ItemDrop.ItemData> matches = m_inventory.FindAll(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)
            && (!worldLevelBased || i.m_worldLevel >= Game.m_worldLevel));
        matches.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemDrop.ItemData item in matches)
        {
            if (amount <= 0) break;
            int take = Math.Min(amount, item.m_stack);
            if (take >= item.m_stack) m_inventory.Remove(item);
            else item.m_stack -= take;
            amount -= take;
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    // Sums the stacks of this item; quality -1 is any; matchWorldLevel counts only items of the world's level or above.
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality) && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel))
                count += item.m_stack;
        return count;
    }

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            string key = isPrefabName ? (item.m_dropPrefab == null ? "" : item.m_dropPrefab.name) : item.m_shared.m_name;
            if (key == name && (quality < 0 || item.m_quality == quality)) return item;
        }
        return null;
    }

    public bool HaveItem(string name, bool matchWorldLevel = true) => CountItems(name, -1, matchWorldLevel) > 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Changed(bool triggerUpdate = true, bool save = true)
    {
        m_onChanged?.Invoke();
    }

    // Writes every stack: prefab name, amount, quality, grid cell and the rest of its state.
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab == null ? "" : item.m_dropPrefab.name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName);
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
            pkg.Write(item.m_cheated);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string prefabName = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            Vector2i pos = pkg.ReadVector2i();
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt(), variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            int worldLevel = pkg.ReadInt();
            bool pickedUp = pkg.ReadBool(), cheated = pkg.ReadBool();
            var custom = new Dictionary<string, string>();
            for (int c = pkg.ReadInt(); c > 0; c--) custom[pkg.ReadString()] = pkg.ReadString();
            GameObject prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(prefabName);
            ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack; item.m_durability = durability; item.m_gridPos = pos; item.m_equipped = equipped;
            item.m_quality = quality; item.m_variant = variant; item.m_crafterID = crafterID; item.m_crafterName = crafterName;
            item.m_worldLevel = worldLevel; item.m_pickedUp = pickedUp; item.m_cheated = cheated; item.m_customData = custom;
            m_inventory.Add(item);
        }
        Changed();
    }
}
