// Stand-in for the game: cooking stations, fermenters, beehives and sap collectors.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

// Slots cook their raw item into its output after m_cookTime and burn it past twice that.
public partial class CookingStation : MonoBehaviour, Hoverable
{
    [Serializable]
    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public enum Status { NotDone, Done, Burnt }

    public string m_name = "Cooking station";
    public ZNetView m_nview;
    public Transform[] m_slots = new Transform[0];
    public bool m_requireFire = true;
    public float m_fireReach = 1f;
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public float m_secondsPerFuel = 5000f;
    public bool m_canOvercookItems = true;
    public ItemDrop m_burntItem;
    public Transform m_spawnPoint;
    public Switch m_fuelSwitch;
    public GameObject m_fuelVisual;
    public GameObject m_fireVisual;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<int, string>("RPC_SetSlotVisual", RPC_SetSlotVisual);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<string, bool>("RPC_AddItem", RPC_AddItem);
        if (m_useFuel)
        {
            if (m_fuelSwitch == null) m_fuelSwitch = Stations.Child<Switch>(transform, "add_fuel");
            m_fuelSwitch.m_onUse = OnAddFuelSwitch;
            m_fuelSwitch.m_onHover = OnHoverFuelSwitch;
        }
        InvokeRepeating("UpdateCooking", 0f, 1f);
    }

    ZDO Data => m_nview.GetZDO();

    public float GetFuel() => Data.GetFloat(ZDOVars.s_fuel, 0f);
    public void SetFuel(float fuel) => Data.Set(ZDOVars.s_fuel, fuel);

    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out bool cheated)
    {
        itemName = Data.GetString("slot" + slot, "");
        cookedTime = Data.GetFloat("slottime" + slot, 0f);
        status = (Status)Data.GetInt("slotstatus" + slot, 0);
        cheated = Data.GetBool("slotcheated" + slot);
    }

    public void SetSlot(int slot, string itemName, float cookedTime, Status status, bool cheated, long addedBy)
    {
        Data.Set("slot" + slot, itemName);
        Data.Set("slottime" + slot, cookedTime);
        Data.Set("slotstatus" + slot, (int)status);
        Data.Set("slotcheated" + slot, cheated);
        Data.Set("slotuser" + slot, addedBy);
    }

    public int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
            if (Data.GetString("slot" + i, "") == "") return i;
        return -1;
    }

    public bool HaveDoneItem()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out _, out Status status, out _);
            if (item != "" && status != Status.NotDone) return true;
        }
        return false;
    }

    public ItemConversion GetItemConversion(string itemName)
    {
        foreach (var conversion in m_conversion)
            if (conversion != null && conversion.m_from != null && conversion.m_from.gameObject.name == itemName) return conversion;
        return null;
    }

    ItemConversion GetConversionTo(string itemName)
    {
        foreach (var conversion in m_conversion)
            if (conversion != null && conversion.m_to != null && conversion.m_to.gameObject.name == itemName) return conversion;
        return null;
    }

    public bool IsItemAllowed(string itemName) => GetItemConversion(itemName) != null;

    public ItemDrop.ItemData FindCookableItem(Inventory inventory) => Stations.FirstHeld(inventory, m_conversion.Select(c => c?.m_from));

    // A station over a fire needs a burning fireplace at it; one without fuel use and fire is always lit.
    public bool IsFireLit()
    {
        if (m_requireFire)
        {
            // In this stub a fire counts when any burning Fireplace lies within m_fireReach of the
            // station's own position. The game instead looks for a burning effect area at the
            // station's fire check points.
            foreach (var fire in FindObjectsOfType<Fireplace>())
                if (Vector3.Distance(fire.transform.position, transform.position) <= m_fireReach && fire.IsBurning())
                    return true;
            return false;
        }
        return !m_useFuel || GetFuel() > 0f;
    }

    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && OnInteract(user);

    public float GetHoverOffset() => 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnInteract(Humanoid user)
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string done, out _, out Status status, out bool wasCheated);
            if (done == "" || status == Status.NotDone) continue;
            var kind = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(done);
            Stations.Drop(kind == null ? null : kind.GetComponent<ItemDrop>(), 1, m_spawnPoint != null ? m_spawnPoint : transform, wasCheated);
            SetSlot(i, "", 0f, Status.NotDone, false, 0L);
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", i, "");
            return true;
        }
        var item = FindCookableItem(user.GetInventory());
        if (item == null || item.m_dropPrefab == null)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
            return false;
        }
        if (m_requireFire && !IsFireLit())
        {
            user.Message(MessageHud.MessageType.Center, "$station_needs_fire");
            return false;
        }
        if (GetFreeSlot() < 0)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        string name = item.m_dropPrefab.name;
        bool cheated = item.m_cheated;
        user.GetInventory().RemoveItem(item, 1);
        RPC_AddItem(0L, name, cheated);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuelSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (m_fuelItem == null || !Stations.TakeFuel(user, m_fuelItem, item, GetFuel() > m_maxFuel - 1)) return false;
        RPC_AddFuel(0L);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverFuelSwitch()
        => Stations.L(m_name + " ($station_fuel " + Mathf.Ceil(GetFuel()) + "/" + m_maxFuel + ")\n[$KEY_Use] $station_add");

    public void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner()) SetFuel(Mathf.Clamp(GetFuel() + 1f, 0f, Mathf.Max(m_maxFuel, 1)));
    }

    public void RPC_AddItem(long sender, string itemName, bool cheated)
    {
        if (!m_nview.IsOwner() || !IsItemAllowed(itemName)) return;
        int slot = GetFreeSlot();
        if (slot < 0) return;
        SetSlot(slot, itemName, 0f, Status.NotDone, cheated, sender);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", slot, itemName);
    }

    public void RPC_SetSlotVisual(long sender, int slot, string item)
    {
        if (slot < 0 || slot >= m_slots.Length || m_slots[slot] == null) return;
        foreach (Transform child in m_slots[slot]) child.gameObject.SetActive(child.name == item);
    }

    // Burns fuel over dt seconds; false once it has run out.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateFuel(float dt)
    {
        float fuel = Mathf.Max(0f, GetFuel() - dt / Mathf.Max(0.001f, m_secondsPerFuel));
        SetFuel(fuel);
        return fuel > 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCooking()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = (float)Stations.Elapsed(Data, ZDOVars.s_startTime);
        bool cooking = (!m_requireFire || IsFireLit()) && (!m_useFuel || GetFuel() > 0f);
        if (!cooking) return;
        bool busy = false;
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out float time, out Status status, out bool cheated);
            if (item == "" || status == Status.Burnt) continue;
            var conversion = status == Status.NotDone ? GetItemConversion(item) : GetConversionTo(item);
            if (conversion == null) continue;
            string start = item;
            busy = true;
            time += dt;
            if (status == Status.NotDone && time > conversion.m_cookTime)
            {
                item = conversion.m_to.gameObject.name;
                status = Status.Done;
            }
            if (status == Status.Done && m_canOvercookItems && time > conversion.m_cookTime * 2f)
            {
                if (m_burntItem != null) item = m_burntItem.gameObject.name;
                status = Status.Burnt;
            }
            SetSlot(i, item, time, status, cheated, 0L);
            if (start != item) m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", i, item);
        }
        if (m_useFuel && busy) UpdateFuel(dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateVisual(bool fireLit)
    {
        if (m_fuelVisual != null) m_fuelVisual.SetActive(m_useFuel && GetFuel() > 0f);
        if (m_fireVisual != null) m_fireVisual.SetActive(fireLit && (!m_useFuel || GetFuel() > 0f));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        UpdateVisual((!m_requireFire || IsFireLit()) && (!m_useFuel || GetFuel() > 0f));
    }
}

// Turns one base item into m_producedItems of its output after m_fermentationDuration under a roof.
public partial class Fermenter : MonoBehaviour, Hoverable
{
    [Serializable]
    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public enum Status { Empty, Fermenting, Exposed, Ready }

    public string m_name = "Fermenter";
    public ZNetView m_nview;
    public float m_fermentationDuration = 2400f;
    public float m_tapDelay = 1.5f;
    public bool m_hasRoof = true;
    public bool m_exposed;
    public bool m_checkCover;
    public Transform m_outputPoint;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register("RPC_Tap", RPC_Tap);
        m_nview.Register<int, bool>("RPC_AddItem", RPC_AddItem);
        InvokeRepeating("SlowUpdate", 0f, 2f);
    }

    ZDO Data => m_nview.GetZDO();

    public float GetHoverOffset() => 0f;

    // With m_checkCover the roof comes from Cover; otherwise m_hasRoof and m_exposed are as the host set them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SlowUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_checkCover) m_hasRoof = Cover.IsUnderRoof(transform.position);
    }

    /// <summary>
    /// In this stub the content is the stable hash of the base item's prefab name, read as an int.
    /// The game keeps the prefab name itself as a string under this key, so content written by one
    /// is not read by the other.
    /// </summary>
    public int GetContent() => Data.GetInt(ZDOVars.s_content, 0);

    ItemConversion GetConversion(int hash)
    {
        foreach (var conversion in m_conversion)
            if (conversion != null && conversion.m_from != null && conversion.m_from.gameObject.name.GetStableHashCode() == hash) return conversion;
        return null;
    }

    public string GetContentName()
    {
        var conversion = GetConversion(GetContent());
        return conversion == null ? "" : conversion.m_from.m_itemData.m_shared.m_name;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public double GetFermentationTime()
    {
        long start = Data.GetLong(ZDOVars.s_startTime, 0L);
        return start <= 0L ? -1d : (Stations.Now - new DateTime(start)).TotalSeconds;
    }

    public Status GetStatus()
    {
        if (GetContent() == 0) return Status.Empty;
        if (GetFermentationTime() > m_fermentationDuration) return Status.Ready;
        return !m_hasRoof || m_exposed ? Status.Exposed : Status.Fermenting;
    }

    public ItemDrop.ItemData FindCookableItem(Inventory inventory) => Stations.FirstHeld(inventory, m_conversion.Select(c => c?.m_from));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        Status status = GetStatus();
        if (status == Status.Ready)
        {
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_Tap");
            return true;
        }
        if (status != Status.Empty) return false;
        if (!m_hasRoof || m_exposed)
        {
            user.Message(MessageHud.MessageType.Center, "$station_exposed");
            return false;
        }
        var item = FindCookableItem(user.GetInventory());
        if (item == null || item.m_dropPrefab == null)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
            return false;
        }
        int hash = item.m_dropPrefab.name.GetStableHashCode();
        bool cheated = item.m_cheated;
        user.GetInventory().RemoveItem(item, 1);
        RPC_AddItem(0L, hash, cheated);
        return true;
    }

    public void RPC_AddItem(long sender, int nameHash, bool cheated)
    {
        if (!m_nview.IsOwner() || GetContent() != 0 || GetConversion(nameHash) == null) return;
        Data.Set(ZDOVars.s_content, nameHash);
        Data.Set(ZDOVars.s_startTime, Stations.Now.Ticks);
        Data.Set(ZDOVars.s_cheatedQueued, cheated);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Tap(long sender)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Ready || IsInvoking("DelayedTap")) return;
        Invoke("DelayedTap", m_tapDelay);
    }

    public void DelayedTap()
    {
        if (GetStatus() != Status.Ready) return;
        var conversion = GetConversion(GetContent());
        bool cheated = Data.GetBool(ZDOVars.s_cheatedQueued) || CheatUtils.IsCheated(Data);
        Data.Set(ZDOVars.s_content, 0);
        Data.Set(ZDOVars.s_startTime, 0L);
        Data.Set(ZDOVars.s_cheatedQueued, false);
        if (conversion != null) Stations.Drop(conversion.m_to, conversion.m_producedItems, m_outputPoint != null ? m_outputPoint : transform, cheated);
    }
}

// Makes one unit of honey every m_secPerUnit seconds up to m_maxHoney; collecting drops them all.
public partial class Beehive : MonoBehaviour, Hoverable
{
    static readonly int s_product = "product".GetStableHashCode();

    public string m_name = "Beehive";
    public ZNetView m_nview;
    public ItemDrop m_honeyItem;
    public int m_maxHoney = 4;
    public float m_secPerUnit = 1200f;
    public Transform m_spawnPoint;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        InvokeRepeating("UpdateBees", 0f, 1f);
    }

    public float GetHoverOffset() => 0f;

    public int GetHoneyLevel() => m_nview.GetZDO().GetInt(ZDOVars.s_level, 0);

    /// <summary>
    /// Nothing gates production in this stub apart from ownership and the level cap. The game's
    /// hive fills only in its own biome and with enough free space around it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBees()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        var zdo = m_nview.GetZDO();
        float product = zdo.GetFloat(s_product, 0f) + (float)Stations.Elapsed(zdo, ZDOVars.s_lastTime);
        int level = GetHoneyLevel(), before = level;
        while (level < m_maxHoney && product >= m_secPerUnit) { product -= Mathf.Max(0.001f, m_secPerUnit); level++; }
        if (level >= m_maxHoney) product = 0f;
        zdo.Set(s_product, product);
        if (level != before) zdo.Set(ZDOVars.s_level, level);
    }

    /// <summary>
    /// Anyone can empty this stub's hive: it writes the level straight into the ZDO and drops the
    /// honey on the spot. The game first checks ward access.
    /// </summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat) return false;
        int level = GetHoneyLevel();
        if (level <= 0)
        {
            character?.Message(MessageHud.MessageType.Center, "$station_empty");
            return false;
        }
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
        Stations.Drop(m_honeyItem, level, m_spawnPoint != null ? m_spawnPoint : transform);
        return true;
    }
}

// Fills one unit every m_secPerUnit seconds up to m_maxLevel; collecting drops them all.
public partial class SapCollector : MonoBehaviour, Hoverable
{
    static readonly int s_product = "product".GetStableHashCode();

    public string m_name = "Sap extractor";
    public ZNetView m_nview;
    public ItemDrop m_spawnItem;
    public Transform m_spawnPoint;
    public float m_secPerUnit = 60f;
    public int m_maxLevel = 10;
    public GameObject m_fullObject;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register("RPC_UpdateEffects", RPC_UpdateEffects);
        InvokeRepeating("UpdateTick", 0f, 1f);
    }

    public float GetHoverOffset() => 0f;

    public int GetLevel() => m_nview.GetZDO().GetInt(ZDOVars.s_level, 0);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTick()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        var zdo = m_nview.GetZDO();
        float product = zdo.GetFloat(s_product, 0f) + (float)Stations.Elapsed(zdo, ZDOVars.s_lastTime);
        int level = GetLevel(), before = level;
        while (level < m_maxLevel && product >= m_secPerUnit)
        {
            product -= m_secPerUnit;
            level++;
        }
        if (level >= m_maxLevel) product = 0f;
        zdo.Set(s_product, product);
        if (level == before) return;
        zdo.Set(ZDOVars.s_level, level);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_UpdateEffects");
    }

    public void RPC_UpdateEffects(long sender)
    {
        if (m_fullObject != null) m_fullObject.SetActive(GetLevel() >= m_maxLevel);
    }

    /// <summary>
    /// Collecting here needs neither ward access nor ownership of the ZDO. The game's extractor
    /// checks ward access before it asks the owner to extract.
    /// </summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        int level = GetLevel();
        if (repeat || level <= 0) return false;
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
        Stations.Drop(m_spawnItem, level, m_spawnPoint != null ? m_spawnPoint : transform);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_UpdateEffects");
        return true;
    }
}
