// Stand-in for the game: tamed creatures (hunger and feeding) and the creature brain that eats.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// A tame grows hungry once m_fedDuration seconds of world time have passed since it last ate.
public partial class Tameable : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_fedDuration = 30f;
    public MonsterAI m_monsterAI;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_monsterAI = GetComponent<MonsterAI>();
        if (m_monsterAI != null) m_monsterAI.m_onEat = OnConsumedItem;
    }

    bool Valid => m_nview != null && m_nview.IsValid();

    public bool IsTamed() => Valid && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);

    public void Tame()
    {
        if (Valid) m_nview.GetZDO().Set(ZDOVars.s_tamed, true);
    }

    public bool IsHungry()
    {
        if (!Valid) return false;
        long last = m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L);
        return (Stations.Now - new DateTime(last)).TotalSeconds > m_fedDuration;
    }

    // The game's own consume path: eating resets the last feeding time.
    public void OnConsumedItem(ItemDrop item)
    {
        if (Valid && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, Stations.Now.Ticks);
    }

    // Per frame: a hungry tame the local peer owns eats food lying within reach.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!Valid || !m_nview.IsOwner() || !IsTamed() || !IsHungry() || m_monsterAI == null) return;
        m_monsterAI.EatNearbyFood();
    }
}

// The creature brain: eats one unit of a dropped item it likes within m_eatRange.
public partial class MonsterAI : MonoBehaviour
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_eatRange = 2f;
    public Action<ItemDrop> m_onEat;

    public bool Eats(ItemDrop.ItemData item)
    {
        foreach (var food in m_consumeItems)
            if (food != null && item != null && food.m_itemData.m_shared.m_name == item.m_shared.m_name) return true;
        return false;
    }

    public bool EatNearbyFood()
    {
        foreach (var drop in ItemDrop.s_instances.ToArray())
        {
            if (drop == null || !drop.gameObject.activeInHierarchy || !Eats(drop.m_itemData)
                || Vector3.Distance(drop.transform.position, transform.position) > m_eatRange) continue;
            if (drop.m_itemData.m_stack > 1) drop.m_itemData.m_stack--;
            else if (ZNetScene.instance != null && drop.GetComponent<ZNetView>() != null) ZNetScene.instance.Destroy(drop.gameObject);
            else Destroy(drop.gameObject);
            m_onEat?.Invoke(drop);
            return true;
        }
        return false;
    }
}
