// Stand-in for the game: fireplaces, smoke spawners and shield generators.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// Burns one unit of fuel every m_secondsPerFuel seconds of world time; goes out at zero.
public partial class Fireplace : MonoBehaviour, Hoverable
{
    public string m_name = "Fire";
    public ZNetView m_nview;
    public float m_initialFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secondsPerFuel = 3f;
    public bool m_infiniteFuel;
    public bool m_blocked;
    public float m_checkTerrainOffset = 0.2f;
    public GameObject m_enabledObject;
    public bool m_canRefill = true;
    public bool m_canTurnOff;
    public float m_holdRepeat = 0.2f;
    public float m_lastUseTime;
    public ItemDrop m_fuelItem;
    public SmokeSpawner m_smoke;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        var zdo = m_nview.GetZDO();
        if (m_nview.IsOwner() && zdo.GetFloat(ZDOVars.s_fuel, -1f) < 0f) zdo.Set(ZDOVars.s_fuel, m_initialFuel);
        InvokeRepeating("UpdateFireplace", 0f, 2f);
        InvokeRepeating("CheckUnderTerrain", 0f, 4f);
    }

    float Fuel => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
    bool TurnedOn => m_nview.GetZDO().GetInt(ZDOVars.s_state, 1) != 0;

    public float GetHoverOffset() => 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsBurning()
    {
        if (m_blocked || m_nview == null || !m_nview.IsValid() || !TurnedOn) return false;
        return m_infiniteFuel || Fuel > 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFireplace()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner())
        {
            var zdo = m_nview.GetZDO();
            double dt = Stations.Elapsed(zdo, ZDOVars.s_lastTime);
            if (IsBurning() && !m_infiniteFuel)
                zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, Fuel - (float)(dt / Mathf.Max(0.001f, m_secondsPerFuel))));
        }
        if (m_enabledObject != null) m_enabledObject.SetActive(IsBurning());
    }

    // Blocked when buried under terrain or when its smoke cannot rise.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckUnderTerrain()
    {
        Vector3 position = transform.position;
        bool buried = Heightmap.GetHeight(position, out float height) && height > position.y + m_checkTerrainOffset;
        m_blocked = buried || (m_smoke != null && m_smoke.IsBlocked());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (m_nview == null || !m_nview.IsValid()) return "";
        return Stations.L(m_name + "\n( $station_fuel " + Mathf.Ceil(Fuel) + "/" + (int)m_maxFuel + " )\n[$KEY_Use] $station_use");
    }

    // A plain use toggles a fire that can be turned off while it has fuel; otherwise one fuel is added from the bag.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold && (m_holdRepeat <= 0f || Time.time - m_lastUseTime < m_holdRepeat)) return false;
        m_lastUseTime = Time.time;
        if (m_nview == null || !m_nview.IsValid()) return false;
        // Fuel and the on/off state are written straight to the ZDO by whoever interacts, owner or
        // not, and no RPC is registered in Awake; the game's fireplace instead sends its add-fuel
        // and toggle requests to the owner as RPCs.
        var zdo = m_nview.GetZDO();
        if (m_canTurnOff && !hold && !alt && Fuel > 0f)
        {
            zdo.Set(ZDOVars.s_state, TurnedOn ? 0 : 1);
            return true;
        }
        if (!m_canRefill || m_infiniteFuel || m_fuelItem == null) return false;
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        Inventory inventory = user.GetInventory();
        if (!inventory.HaveItem(fuel))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + fuel);
            return false;
        }
        if (Fuel > m_maxFuel - 1f)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull " + fuel);
            return false;
        }
        user.Message(MessageHud.MessageType.Center, "$station_added " + fuel);
        inventory.RemoveItem(fuel, 1);
        if (Fuel <= 0f) zdo.Set(ZDOVars.s_lastTime, Stations.Now.Ticks);
        zdo.Set(ZDOVars.s_fuel, Mathf.Clamp(Fuel + 1f, 0f, m_maxFuel));
        zdo.Set(ZDOVars.s_state, 1);
        return true;
    }
}

// Smoke over a fire or a smelter; blocked when the host says its way up is closed.
public partial class SmokeSpawner : MonoBehaviour
{
    public bool m_blocked;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsBlocked() => m_blocked;
}

// A dome fed with fuel; each hit on it costs m_fuelPerDamage.
public partial class ShieldGenerator : MonoBehaviour, Hoverable
{
    public string m_name = "Shield generator";
    public ZNetView m_nview;
    public int m_maxFuel = 10;
    public float m_initialFuel;
    public float m_fuelPerDamage = 1f;
    public List<ItemDrop> m_fuelKinds = new List<ItemDrop>();
    public Switch m_fuelSwitch;
    public GameObject m_enabledObject;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        var zdo = m_nview.GetZDO();
        if (m_nview.IsOwner() && zdo.GetFloat(ZDOVars.s_fuel, -1f) < 0f) zdo.Set(ZDOVars.s_fuel, m_initialFuel);
        m_nview.Register("RPC_Attack", RPC_Attack);
        if (m_fuelSwitch == null) m_fuelSwitch = Stations.Child<Switch>(transform, "add_fuel");
        m_fuelSwitch.m_onUse = OnAddFuel;
        m_fuelSwitch.m_onHover = OnHoverAddFuel;
    }

    public void Update() => UpdateShield();

    public float GetHoverOffset() => 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;

    public void SetFuel(float fuel) => m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateShield()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_enabledObject != null) m_enabledObject.SetActive(GetFuel() > 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Attack(long sender)
    {
        if (!m_nview.IsOwner()) return;
        SetFuel(GetFuel() - m_fuelPerDamage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnProjectileHit(GameObject obj)
    {
        if (m_nview == null || !m_nview.IsValid() || GetFuel() <= 0f) return;
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_Attack");
    }

    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (GetFuel() > m_maxFuel - 1)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        foreach (var kind in m_fuelKinds)
        {
            if (kind == null) continue;
            string name = kind.m_itemData.m_shared.m_name;
            if (item != null && item.m_shared.m_name != name) continue;
            var held = item ?? user.GetInventory().GetItem(name);
            if (held == null) continue;
            user.GetInventory().RemoveItem(held, 1);
            SetFuel(GetFuel() + 1f);
            return true;
        }
        user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverAddFuel()
        => Stations.L(m_name + " ($station_fuel " + Mathf.Ceil(GetFuel()) + "/" + m_maxFuel + ")\n[$KEY_Use] $station_add");
}
