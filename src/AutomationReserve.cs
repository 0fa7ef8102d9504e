/*
 * Reads a reserve count from its slider and caps automated chest withdrawals so that amount of
 * each item stays behind.
 */
using System;
using System.Linq;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Crafting
{
    /// <summary>Optional item reserves for automation withdrawals.</summary>
    internal static class AutomationReserve
    {
        static Setting<float> _leave;
        /// <summary>
        /// NaN counts as 0; other values are clamped to 0–100 and truncated, e.g. 12.7 gives 12.
        /// </summary>
        internal static int Leave => _leave==null||float.IsNaN(_leave.Value)?0:(int)Mathf.Clamp(_leave.Value,0,100);

        internal static void Init(SettingsPage page)
        {
            _leave=page.Slider("automation_leave","Leave each item in chests",0,0,100,1);
            Ledger.Add("crafting automation reserve",()=>_leave=null);
        }

        /// <summary>Limits one automated transfer without changing what a player may take directly.</summary>
        internal static int Limit(Container chest,ItemDrop.ItemData item,int amount)
        {
            if(chest==null||item?.m_shared==null||chest.GetInventory()==null)return 0;
            var items=chest.GetInventory().GetAllItems();if(!items.Contains(item))return 0;
            // The total covers every stack sharing the item's name. For example, requesting 20
            // from a stack of 15, with 40 in the chest and Leave at 30, gives 10.
            var total=items.Where(i=>i?.m_shared?.m_name==item.m_shared.m_name).Sum(i=>(long)i.m_stack);
            return AutomationReserveRules.Take(amount,item.m_stack,total,Leave);
        }
    }
}
