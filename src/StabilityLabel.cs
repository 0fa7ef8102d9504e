/*
 * Adds a Harmony postfix to the HUD's Update that, every frame, shows a centred stability
 * percentage over the piece the local player is aiming at while holding the hammer. Init sets the
 * shared _live flag and registers a Ledger entry that destroys the label and clears that flag. The
 * label is built lazily on the first frame it is needed and then reused.
 */
using BepInEx;
using HarmonyLib;
using CyriBex.UI;
using CyriBex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Crafting
{
    // Shown only while a hammer is held, aimed at a WearNTear piece,
    // and no other HUD menu is up.
    internal static class StabilityLabel
    {
        private static TextMeshProUGUI _label;
        /// <summary>
        /// Gates the postfix: once the Ledger entry clears it, active stays false and the postfix
        /// returns before it can rebuild the label.
        /// </summary>
        private static bool _live;

        internal static void Init()
        {
            _live = true;
            var harmony = new Harmony("miteren.cyribex.crafting.stability");
            harmony.PatchAll(typeof(Patch));
            LedgerTrack.Patch(harmony, "crafting stability label");
            Ledger.Add("crafting stability label", () =>
            {
                if (_label != null) Object.Destroy(_label.gameObject);
                _label = null;
                _live = false;
            });
        }

        [HarmonyPatch(typeof(Hud), "Update")]
        private static class Patch
        {
            private static void Postfix(Hud __instance)
            {
                var player = Player.m_localPlayer;
                var item = player == null ? null : player.GetRightItem();
                var piece = player == null ? null : player.GetHoveringPiece();
                var wear = piece == null ? null : piece.GetComponent<WearNTear>();

                // The piece must carry WearNTear because its support values feed the percentage.
                bool active = _live
                    && item?.m_dropPrefab != null && item.m_dropPrefab.name == "Hammer"
                    && wear != null
                    && InventoryGui.IsVisible() == false
                    && Hud.IsPieceSelectionVisible() == false;

                // Visibility is updated before the early return, so the label hides on the same
                // frame that any condition fails.
                if (_label != null) _label.gameObject.SetActive(active);
                if (!active) return;

                if (_label == null)
                {
                    _label = Kit.Label(__instance.transform, "CyriBex.Stability", "");
                    HudText.Style(_label, false, false);
                    _label.alignment = TextAlignmentOptions.Center;
                    _label.raycastTarget = false;
                    _label.rectTransform.sizeDelta = new Vector2(240f, 36f);
                }

                var camera = Utils.GetMainCamera();
                if (camera == null) { _label.gameObject.SetActive(false); return; }

                // The label sits one unit above the piece's origin; a screen.z of zero or less
                // means the point is behind the camera, so the label is hidden rather than drawn
                // at a mirrored position.
                Vector3 screen = camera.WorldToScreenPoint(piece.transform.position + Vector3.up);
                _label.gameObject.SetActive(screen.z > 0f);
                _label.transform.position = screen;
                // Support over max support is clamped to 0..1 before scaling, so 150 of 200 shows
                // 75 and any excess shows 100.
                _label.text = Lang.T("crafting.stability", "Stability {0}%",
                    Mathf.RoundToInt(Mathf.Clamp01(wear.GetSupport() / wear.GetMaxSupport()) * 100f));
            }
        }
    }
}
