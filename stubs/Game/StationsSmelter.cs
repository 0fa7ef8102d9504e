// Stand-in for the game: the smelter (ore queue, fuel, timed conversion) and its switches.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

// A pressable part of a station; its use and hover are the station's callbacks.
public partial class Switch : MonoBehaviour, Hoverable
{
    public delegate bool UseCallback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public delegate string HoverCallback();

    public UseCallback m_onUse;
    public HoverCallback m_onHover;
    public string m_name = "";
    public string m_hoverText = "";
    public float m_holdRepeat = -1f;
    public float m_lastUseTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold && (m_holdRepeat <= 0f || Time.time - m_lastUseTime < m_holdRepeat)) return false;
        m_lastUseTime = Time.time;
        return m_onUse != null && m_onUse(this, character, null);
    }

    public string GetHoverText() => m_onHover != null ? m_onHover() : Stations.L(m_hoverText);

    public float GetHoverOffset() => 0f;
}

// Turns queued ore into its output: with fuel, one product every m_secPerProduct seconds of world time.
public partial class Smelter : MonoBehaviour
{
    [Serializable]
    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public ZNetView m_nview;
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 10f;
    public bool m_keepOutput;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Switch m_addOreSwitch;
    public Switch m_addWoodSwitch;
    public Switch m_emptySwitch;
    public GameObject m_enabledObject;
    public Transform m_outputPoint;
    public EffectList m_produceEffects = new EffectList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        if (m_addOreSwitch == null) m_addOreSwitch = Stations.Child<Switch>(transform, "add_ore");
        if (m_addWoodSwitch == null) m_addWoodSwitch = Stations.Child<Switch>(transform, "add_wood");
        m_addOreSwitch.m_onUse = OnAddOre;
        m_addOreSwitch.m_onHover = OnHoverAddOre;
        m_addWoodSwitch.m_onUse = OnAddFuel;
        m_addWoodSwitch.m_onHover = OnHoverAddFuel;
        if (m_emptySwitch != null) m_emptySwitch.m_onUse = OnEmpty;
        InvokeRepeating("UpdateSmelter", 1f, 1f);
    }

    ZDO Data => m_nview.GetZDO();

    public float GetFuel() => Data.GetFloat(ZDOVars.s_fuel, 0f);
    public void SetFuel(float fuel) => Data.Set(ZDOVars.s_fuel, fuel);
    public float GetBakeTimer() => Data.GetFloat(ZDOVars.s_bakeTimer, 0f);
    void SetBakeTimer(float timer) => Data.Set(ZDOVars.s_bakeTimer, timer);
    public int GetQueueSize() => Data.GetInt(ZDOVars.s_queued, 0);
    public string GetQueuedOre() => GetQueueSize() > 0 ? Data.GetString("item0", "") : "";

    public void QueueOre(string name, bool cheated = false)
    {
        int size = GetQueueSize();
        Data.Set("item" + size, name);
        Data.Set(ZDOVars.s_queued, size + 1);
        if (cheated) Data.Set(ZDOVars.s_cheatedQueued, true);
    }

    void RemoveOneOre()
    {
        int size = GetQueueSize();
        if (size <= 0) return;
        for (int i = 1; i < size; i++) Data.Set("item" + (i - 1), Data.GetString("item" + i, ""));
        Data.Set("item" + (size - 1), "");
        Data.Set(ZDOVars.s_queued, size - 1);
        if (size == 1) Data.Set(ZDOVars.s_cheatedQueued, false);
    }

    public ItemConversion GetItemConversion(string itemName)
    {
        foreach (var conversion in m_conversion)
            if (conversion != null && conversion.m_from != null && conversion.m_from.gameObject.name == itemName) return conversion;
        return null;
    }

    public bool IsItemAllowed(string itemName) => GetItemConversion(itemName) != null;

    public ItemDrop.ItemData FindCookableItem(Inventory inventory) => Stations.FirstHeld(inventory, m_conversion.Select(c => c?.m_from));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null)
        {
            item = FindCookableItem(user.GetInventory());
            if (item == null) { user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems"); return false; }
        }
        if (item.m_dropPrefab == null || !IsItemAllowed(item.m_dropPrefab.name))
        {
            user.Message(MessageHud.MessageType.Center, "$station_wrong_item");
            return false;
        }
        if (GetQueueSize() >= m_maxOre)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        user.Message(MessageHud.MessageType.Center, "$station_added " + item.m_shared.m_name);
        bool cheated = item.m_cheated;
        string name = item.m_dropPrefab.name;
        user.GetInventory().RemoveItem(item, 1);
        // Queuing writes the ore straight into the ZDO on whichever client calls this, with no
        // effect played. The game instead sends an add-ore RPC, and the owner of the ZDO queues
        // the ore and plays the added-ore effect.
        QueueOre(name, cheated);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (m_fuelItem == null || !Stations.TakeFuel(user, m_fuelItem, item, GetFuel() > m_maxFuel - 1)) return false;
        // Fuel is raised directly in the ZDO on the calling client. The game sends an add-fuel RPC
        // that the owner of the ZDO handles.
        SetFuel(GetFuel() + 1f);
        return true;
    }

    // Spawns the output kept back by a stacking smelter.
    public bool OnEmpty(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        int amount = Data.GetInt(ZDOVars.s_spawnAmount, 0);
        if (amount <= 0) return false;
        string ore = Data.GetString(ZDOVars.s_spawnOre, "");
        // The kept output is cleared and spawned by the caller itself. The game asks the owner to
        // empty it through an RPC.
        Data.Set(ZDOVars.s_spawnAmount, 0);
        Data.Set(ZDOVars.s_spawnOre, "");
        Spawn(ore, amount);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverAddOre()
    {
        int max = m_maxOre;
        return Stations.L(m_name + " (" + GetQueueSize() + "/" + max + ")\n[$KEY_Use] $station_add");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverAddFuel()
    {
        int max = m_maxFuel;
        return Stations.L(m_name + " ($station_fuel " + Mathf.Ceil(GetFuel()) + "/" + max + ")\n[$KEY_Use] $station_add");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanUseItems(Player player, bool sendMessage = true)
    {
        if (GetQueueSize() >= m_maxOre && (m_maxFuel <= 0 || GetFuel() > m_maxFuel - 1))
        {
            if (sendMessage) player.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsActive() => (m_maxFuel == 0 || GetFuel() > 0f) && GetQueueSize() > 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSmelter()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner())
        {
            float acc = Mathf.Min(3600f, Data.GetFloat(ZDOVars.s_accTime, 0f) + (float)Stations.Elapsed(Data, ZDOVars.s_startTime));
            while (acc >= 1f)
            {
                if (!IsActive() || m_secPerProduct <= 0f) { acc = 0f; break; }
                acc -= 1f;
                float bake = GetBakeTimer() + 1f;
                if (bake >= m_secPerProduct)
                {
                    bake = 0f;
                    string ore = GetQueuedOre();
                    if (m_maxFuel > 0) SetFuel(Mathf.Max(0f, GetFuel() - m_fuelPerProduct));
                    if (m_keepOutput) KeepProduct(ore); else Spawn(ore, 1);
                    RemoveOneOre();
                }
                SetBakeTimer(bake);
            }
            Data.Set(ZDOVars.s_accTime, acc);
        }
        if (m_enabledObject != null) m_enabledObject.SetActive(IsActive());
    }

    void KeepProduct(string ore)
    {
        int amount = Data.GetInt(ZDOVars.s_spawnAmount, 0);
        string kept = Data.GetString(ZDOVars.s_spawnOre, "");
        if (amount > 0 && kept != ore) { Spawn(kept, amount); amount = 0; }
        Data.Set(ZDOVars.s_spawnOre, ore);
        Data.Set(ZDOVars.s_spawnAmount, amount + 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(string ore, int stack)
    {
        var conversion = GetItemConversion(ore);
        if (conversion == null || conversion.m_to == null) return;
        Transform at = m_outputPoint != null ? m_outputPoint : transform;
        m_produceEffects?.Create(at.position, at.rotation);
        Stations.Drop(conversion.m_to, stack, at, Data.GetBool(ZDOVars.s_cheatedQueued) || CheatUtils.IsCheated(Data));
    }
}

// Shared helpers of the station stand-ins (not game API).
public static partial class Stations
{
    public static string L(string text) => Localization.instance == null ? text : Localization.instance.Localize(text);

    public static DateTime Now => ZNet.instance != null ? ZNet.instance.GetTime() : new DateTime(2000, 1, 1);

    // Seconds of world time since the tick stored under key, which is moved to now; 0 on the first call.
    public static double Elapsed(ZDO zdo, int key)
    {
        long now = Now.Ticks;
        long last = zdo.GetLong(key, 0L);
        zdo.Set(key, now);
        return last <= 0L || last > now ? 0d : (now - last) / 1e7;
    }

    public static T Child<T>(Transform parent, string name) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }

    // Drops amount of the item kind at the point.
    public static ItemDrop Drop(ItemDrop kind, int amount, Transform at, bool cheated = false)
    {
        if (kind == null || amount <= 0) return null;
        var item = kind.m_itemData.Clone();
        if (item.m_dropPrefab == null) item.m_dropPrefab = kind.gameObject;
        item.m_cheated = cheated;
        return ItemDrop.DropItem(item, amount, at.position, at.rotation);
    }

    // The first held item that is one of the station's inputs.
    public static ItemDrop.ItemData FirstHeld(Inventory inventory, IEnumerable<ItemDrop> inputs)
    {
        foreach (ItemDrop input in inputs)
        {
            if (input == null) continue;
            var item = inventory.GetItem(input.m_itemData.m_shared.m_name);
            if (item != null) return item;
        }
        return null;
    }

    // Takes one unit of the fuel (the given item, else one from the bag) for a station that is not full.
    public static bool TakeFuel(Humanoid user, ItemDrop fuelItem, ItemDrop.ItemData item, bool full)
    {
        string fuel = fuelItem.m_itemData.m_shared.m_name;
        if (item != null && item.m_shared.m_name != fuel)
        {
            user.Message(MessageHud.MessageType.Center, "$station_wrong_item");
            return false;
        }
        if (full)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        if (item == null) item = user.GetInventory().GetItem(fuel);
        if (item == null)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + fuel);
            return false;
        }
        user.Message(MessageHud.MessageType.Center, "$station_added " + fuel);
        user.GetInventory().RemoveItem(item, 1);
        return true;
    }
}
