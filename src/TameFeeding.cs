using HarmonyLib;
using CyriBex.Core;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CyriBex.Crafting;

/// <summary>
/// Feeds hungry tames near the local player one unit at a time from nearby chests, at most once a
/// second per tame, and only on the owning peer.
/// </summary>
internal static class TameFeeding
{
    private static Setting<bool> _tames;
    internal static bool Enabled => _tames != null && _tames.Value && Automation.FeedSmelters && Automation.UseChests;

    internal static void Init(SettingsPage page)
    {
        _tames = page.Toggle("automation_tames", "Feed tames from chests", true);
        var harmony = new Harmony("miteren.cyribex.crafting.tames");
        harmony.PatchAll(typeof(Patch));
        LedgerTrack.Patch(harmony, "crafting tame feeding");
        Ledger.Add("crafting tame feeding settings", () =>
        {
            _tames = null;
            Times = new ConditionalWeakTable<Tameable, Tick>();
        });
    }

    private sealed class Tick { internal float Next; }

    /// <summary>
    /// Weak keys let destroyed tames drop their timers.
    /// </summary>
    private static ConditionalWeakTable<Tameable, Tick> Times = new();

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.Update))]
    private static class Patch
    {
        private static void Postfix(Tameable __instance) => Feed(__instance);
    }

    private static void Feed(Tameable tame)
    {
        var player = Player.m_localPlayer;
        var view = tame.m_nview;
        var eats = tame.m_monsterAI != null ? tame.m_monsterAI.m_consumeItems : null;
        if (!Enabled || player == null || eats == null || eats.Count == 0
            || view == null || !view.IsValid() || !view.IsOwner()) return;
        Tick tick = Times.GetOrCreateValue(tame);
        if (Time.time < tick.Next) return;
        tick.Next = Time.time + 1;
        if (!tame.IsTamed() || !tame.IsHungry()
            || !NearbyObjects.Within(player.transform.position, tame.transform.position, Automation.ChestRange)) return;
        foreach (var chest in ChestSource.Near(tame.transform.position, Automation.ChestRange, c => ChestSource.Usable(c, player)))
            foreach (var item in chest.GetInventory().GetAllItems().ToArray())
            {
                var food = item?.m_shared == null ? null
                    : eats.Find(f => f != null && f.m_itemData?.m_shared?.m_name == item.m_shared.m_name);
                // Take keeps the reserve and reaches only chests the local peer can empty directly.
                if (food == null || ChestStore.Take(chest, item, 1) != 1) continue;
                tame.OnConsumedItem(food);
                return;
            }
    }
}
