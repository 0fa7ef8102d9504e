// Stand-in for the game: item prefabs, item data and the item database.
using System;
using System.Collections.Generic;
using UnityEngine;

// Every item prefab and every recipe of the world.
public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items)
            if (item != null && item.name == name) return item;
        return null;
    }

    public GameObject GetItemPrefab(int hash)
    {
        foreach (GameObject item in m_items)
            if (item != null && item.name.GetStableHashCode() == hash) return item;
        return null;
    }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (Recipe recipe in m_recipes)
            if (recipe != null && recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return recipe;
        return null;
    }
}

public partial class Attack
{
    public bool m_harvest;
    public bool m_snowShovel;
    public string m_attackAnimation = "";
    public float m_attackEitr;
}

// An item lying in the world (and, as a prefab, the template of an item kind).
public partial class ItemDrop : MonoBehaviour
{
    public static List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();

    public void Awake()
    {
        if (!s_instances.Contains(this)) s_instances.Add(this);
        // A clone shares the prefab's data object until it is given its own.
        m_itemData = m_itemData.Clone();
        if (m_itemData.m_dropPrefab == null)
        {
            m_itemData.m_dropPrefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        }
    }

    public void OnDestroy() { s_instances.Remove(this); }

    // Drops a copy of the item (amount 0 keeps the whole stack) as a world object.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go;
        if (item.m_dropPrefab != null)
        {
            go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
            go.SetActive(true);
        }
        else
        {
            go = new GameObject(item.m_shared.m_name);
            go.transform.SetPositionAndRotation(position, rotation);
        }
        ItemDrop drop = go.GetComponent<ItemDrop>() ?? go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }

    public partial class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_pickedUp;
        public bool m_cheated;
        public GameObject m_dropPrefab;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsWeapon()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Bow:
                case ItemType.Torch:
                    return true;
                default:
                    return false;
            }
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.None:
                case ItemType.Material:
                case ItemType.Consumable:
                case ItemType.Ammo:
                case ItemType.Trophy:
                case ItemType.Misc:
                    return false;
                default:
                    return true;
            }
        }

        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;

        /// <summary>
        /// Here an empty icon array gives null, and the variant is clamped into range. The game's
        /// GetIcon indexes m_icons with m_variant directly, so an out-of-range variant throws
        /// there.
        /// </summary>
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;

        public override string ToString() => m_shared.m_name + " x" + m_stack + " q" + m_quality;

        /// <summary>
        /// These members take their numbers from their order here. The game's enum gives them other
        /// fixed numbers and has more members, so an item type saved or compared as an int does not
        /// match between the two.
        /// </summary>
        public enum ItemType
        {
            None,
            Material,
            Consumable,
            OneHandedWeapon,
            TwoHandedWeapon,
            TwoHandedWeaponLeft,
            Bow,
            Shield,
            Helmet,
            Chest,
            Legs,
            Shoulder,
            Utility,
            Ammo,
            Torch,
            Tool,
            Trophy,
            Misc
        }

        // What every item of one kind shares.
        public partial class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_durabilityDrain = 1f;
            public float m_useDurabilityDrain = 1f;
            public bool m_canBeReparied = true;
            public int m_variants;
            public Sprite[] m_icons = new Sprite[0];
            public Attack m_attack = new Attack();
            public List<Piece> m_buildPieces;
        }
    }
}
