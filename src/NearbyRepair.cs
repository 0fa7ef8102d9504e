/*
 * Lets the local player repair every damaged building piece within a configurable radius in one
 * action while holding a hammer in placement mode. A Player.Update postfix watches for the alt-use
 * input with the repair tool selected and calls Repair. Repair collects pieces in the radius and
 * filters them through NearbyRepairRules. For each successful repair it charges stamina, eitr and
 * hammer durability, stopping once any of these runs short.
 */
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Crafting;

internal static class NearbyRepair
{
    private static Setting<bool> _enabled;
    private static Setting<float> _radius;

    internal static void Init(SettingsPage page)
    {
        _enabled = page.Toggle("nearby_repair", "Repair nearby pieces", true, SettingPolicy.LocalLobby, false);
        _radius = page.Slider("repair_radius", "Repair radius", 10f, 1f, 50f, 1f, SettingPolicy.LocalLobby);
        var harmony = new Harmony("miteren.cyribex.crafting.nearbyrepair");
        harmony.PatchAll(typeof(Patches));
        LedgerTrack.Patch(harmony, "crafting nearby repair");
        Ledger.Add("crafting nearby repair setting", () => { _enabled = null; _radius = null; });
    }

    internal static int Repair()
    {
        var player = Player.m_localPlayer; var tool = player == null ? null : player.GetRightItem();
        // The hammer is recognised by its drop prefab name. Blocked covers a null or dead player,
        // attacking, dodging, an open inventory or the piece menu, so a null player never reaches
        // the code below.
        if (!NearbyRepairRules.CanUse(_enabled != null && _enabled.Value, tool?.m_dropPrefab != null && tool.m_dropPrefab.name == "Hammer", player != null && player.InPlaceMode(), player == null || player.IsDead() || player.InAttack() || player.InDodge() || InventoryGui.IsVisible() || Hud.IsPieceSelectionVisible())) return 0;
        var pieces = new List<Piece>();
        // Read only after CanUse passes, which needs _enabled set; Init sets _radius in the same
        // step and the ledger entry clears both.
        float range = _radius.Value;
        Piece.GetAllPiecesInRadius(player.transform.position, range, pieces);
        int requested = 0;
        foreach (var piece in pieces)
        {
            if (piece == null) continue;
            var wear = piece.GetComponent<WearNTear>();
            // Health below 100 percent counts as damaged. A piece that needs a station qualifies
            // only if that station is in build range, unless placement is free or the no-workbench
            // global key is set.
            if (wear == null || !NearbyRepairRules.CanRepair((piece.transform.position - player.transform.position).sqrMagnitude, range, !(wear.GetHealthPercentage() >= 1), PrivateArea.CheckAccess(piece.transform.position, 0, false, false), piece.m_craftingStation != null, piece.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, player.transform.position), player.m_noPlacementCost, ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench))) continue;
            // Checked before each repair, so the first piece the player cannot afford ends the
            // whole pass instead of being skipped.
            if (!player.HaveStamina(player.GetBuildStamina()) || !player.HaveEitr(tool.m_shared.m_attack.m_attackEitr)) break;
            if (tool.m_shared.m_useDurability && tool.m_durability <= 0) break;
            if (wear.Repair())
            {
                player.UseStamina(player.GetBuildStamina()); player.UseEitr(tool.m_shared.m_attack.m_attackEitr);
                // Each repair drains the hammer's per-use durability scaled by the global
                // durability rate.
                if (tool.m_shared.m_useDurability) tool.m_durability -= tool.m_shared.m_useDurabilityDrain * Game.m_durabilityRate;
                piece.m_placeEffect.Create(piece.transform.position, piece.transform.rotation, null, 1, -1, player.GetZDOID());
                requested++;
            }
        }
        // The count is shown even when it is zero.
        player.Message(MessageHud.MessageType.Center, Lang.T("crafting.repaired", "Repaired {0}", requested));
        MwLog.Debug("nearby repair requested=" + requested);
        return requested;
    }

    private static class Patches
    {
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        [HarmonyPostfix]
        private static void AfterUpdate(Player __instance)
        {
            if (__instance != Player.m_localPlayer || _enabled == null || !_enabled.Value || !__instance.TakeInput()) return;
            var selected = __instance.GetSelectedPiece();
            if (selected == null || !selected.m_repairPiece) return;

            bool nonClassicGamepad = ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive();
            // Fires on a Use press this frame with the alt modifier held and the radial menu
            // closed.
            if (NearbyRepairRules.AltUse(nonClassicGamepad, ZInput.GetButton("JoyAltKeys"), ZInput.GetButton("AltPlace"), ZInput.GetButton("JoyAltPlace"), ZInput.GetButtonDown("Use"), ZInput.GetButtonDown("JoyUse"), Hud.InRadial())) NearbyRepair.Repair();
        }
    }
}
