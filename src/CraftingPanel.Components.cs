/*
 * Holds the nested helper types of the static crafting panel: a MonoBehaviour that drives the
 * panel surface while the inventory GUI is open, a recycle card's return painter, row and control
 * holders, a theme skinner for the Used In page, left-click handlers, a reflective gem reader and
 * small state structs. The driver shares static panel state such as _hostMeasureDirty, _hostPlaced
 * and _surfaceTab with the rest of the partial class. It hooks PlaceHost onto
 * Canvas.willRenderCanvases while enabled. Each frame it does light work, then a quarter-second
 * pass that detects equipment, station, tier and free-crafting changes and rebuilds the panel when
 * due.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Bootstrap;
using HarmonyLib;
using CyriBex.Core;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyriBex.Crafting
{
    public static partial class CraftingPanel
    {
        /// <summary>
        /// Unity's layout system calls the two ILayoutController methods during a layout rebuild;
        /// here they only mark measurements dirty, and a horizontal pass also marks filter
        /// placement, so the real placement runs later in PlaceHost.
        /// </summary>
        private sealed class SurfaceDriver : MonoBehaviour, UnityEngine.UI.ILayoutController
        {
            /// <summary>
            /// Unscaled time before which the throttled pass is skipped; OnEnable zeroes it so the
            /// first Update after enabling runs the pass at once.
            /// </summary>
            private float _next;
            /// <summary>
            /// Station, tier and free flag seen on the last pass; a difference in any of them
            /// invalidates chest sources and operations.
            /// </summary>
            private CraftingStation _station;
            private int _stationLevel;
            private bool _free;

            public void SetLayoutHorizontal()
            {
                _hostMeasureDirty = true;
                _filterPlacementDirty = true;
            }

            public void SetLayoutVertical() => _hostMeasureDirty = true;

            private void OnEnable()
            {
                _hostPlaced = false;
                _hostMeasureDirty = true;
                // A pending reopen on the host strip keeps the surface suspended on enable instead
                // of resuming it.
                if (_hostStrip.ReopenPending) SurfaceState.Suspend();
                else SurfaceState.Resume();
                Follow.Reset();
                _next = 0f;
                // Paired with the removal in OnDisable so each enable adds exactly one PlaceHost
                // handler.
                Canvas.willRenderCanvases += PlaceHost;
            }

            private void OnDisable()
            {
                _hostPlaced = false;
                SurfaceState.Suspend();
                Canvas.willRenderCanvases -= PlaceHost;
                // Stops watching the bag and forgets surface content, the same steps Update takes
                // while the inventory is hidden.
                WatchBag(null);
                SurfaceContent.Forget();
            }

            private void Update()
            {
                // While the inventory GUI is hidden, the driver detaches each frame and does
                // nothing else.
                if (!InventoryGui.IsVisible())
                {
                    WatchBag(null);
                    SurfaceContent.Forget();
                    return;
                }
                if (!SurfaceState.Ready) return;
                // With no local player the ?. yields null, so the bag watch is dropped.
                WatchBag(Player.m_localPlayer?.GetInventory());
                RefreshCraftProgress();
                ApplyFocusPick();
                FollowBag();
                // Throttle: a pass at time 10.10 sets the next to 10.35, and frames in between
                // stop here.
                if (Time.unscaledTime < _next) return;
                _next = Time.unscaledTime + 0.25f;
                // The equipped flag is not a bag event; this once-per-cadence read catches it.
                if (EquippedState.Read(BagItems(), item => item.m_equipped)) OperationsStale();
                ObserveOperationContent();
                FollowBag();
                if (_surfaceList != null)
                {
                    float listWidth = CraftingLayoutRules.ListWidth(_surfaceColumns.rect.width, CraftingLayoutRules.QuantityWidth());
                    // The preferred width is assigned only when the computed value differs from
                    // the current one.
                    if (_surfaceListSize.preferredWidth != listWidth) _surfaceListSize.preferredWidth = listWidth;
                }
                // The detail view is rebuilt only when a recipe is selected, the tab is neither
                // Recycle nor Runes, and the requirement column layout for the current width no
                // longer matches the built one.
                if (_surfaceDetail != null && _owner.m_selectedRecipe.Recipe != null && _surfaceTab != "Recycle" && _surfaceTab != "Runes" &&
                    CraftingLayoutRules.RequirementColumnsChanged(_surfaceDetail.rect.width, _builtRequirementColumns))
                    BuildSurfaceDetail();
                // Re-resolve the open station: a change of station, tier or free crafting
                // invalidates the chest sources and the operations.
                var player = Player.m_localPlayer;
                var open = player?.GetCurrentCraftingStation();
                // Tier is 0 when no station is open; otherwise it is the station's GetLevel(true).
                int tier = open == null ? 0 : open.GetLevel(true);
                // Crafting counts as free under the no-cost cheat or when the world has the
                // NoCraftCost global key.
                bool free = player != null && (player.NoCostCheat() || ZoneSystem.instance != null &&
                    ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost));
                if (_station != open || _stationLevel != tier || _free != free)
                {
                    _station = open;
                    _stationLevel = tier;
                    _free = free;
                    ChestSource.Invalidate();
                    OperationsStale();
                }
                var look = SurfaceContent;
                Look(look, player, open, tier, free);
                // RebuildDue weighs whether the snapshot differs against the current time and the
                // last rebuild time; on a rebuild the snapshot is kept, the time recorded, the
                // owner panel updated and the operations marked stale.
                if (_owner != null && CraftingRefreshRules.RebuildDue(look.Differs, Time.unscaledTime, _surfaceRebuilt))
                {
                    look.Keep();
                    _surfaceRebuilt = Time.unscaledTime;
                    _owner.UpdateCraftingPanel();
                    OperationsStale();
                    // The Recycle and Runes tabs repaint their own views after the rebuild.
                    if (_surfaceTab == "Recycle") RefreshRecyclePicker();
                    if (_surfaceTab == "Runes") RefreshRuneUi();
                }
                FollowEnchantStation();
                TickQueue();
                RefreshSurface();
            }
        }

        private sealed partial class RecycleCard
        {
            /// <summary>
            /// A pooled return cell: its slot and the count text inside it.
            /// </summary>
            private sealed class ReturnCell
            {
                internal KitSlot Slot;
                internal TMP_Text Count;
            }

            /// <summary>
            /// Paints materials first, then gems; extra starts at the gem count and loses each
            /// painted gem stack, e.g. gems 3 with one returned stack of 2 leaves extra 1 and the
            /// line "Gems ×1". With no gems left over, the line reads "None" only when no cell was
            /// painted, otherwise it is empty.
            /// </summary>
            private void PaintReturns(ItemDrop.ItemData item, List<KeyValuePair<ItemDrop, int>> materials, int gems)
            {
                _shown = 0;
                foreach (var entry in materials) PaintCell(entry.Key.m_itemData, entry.Value);
                int extra = gems;
                if (gems > 0)
                    foreach (var gem in ReadReturnedGems(item))
                    {
                        PaintCell(gem, gem.m_stack);
                        extra -= gem.m_stack;
                    }
                // Cells left from an earlier, longer paint are hidden rather than destroyed, so
                // the pool is reused.
                for (int i = _shown; i < _cells.Count; i++) SetCardActive(_cells[i].Slot, false);
                SetCardActive(_grid, _shown > 0);
                string line = extra > 0 ? Lang.T("crafting.recycle_gem_count", "Gems ×{0}", extra)
                    : _shown == 0 ? Lang.T("crafting.none", "None") : "";
                ShowNeedLine(_emptyReturns, line);
            }

            private void PaintCell(ItemDrop.ItemData item, int amount)
            {
                // The pool grows by one slot only when every existing cell is already in use.
                if (_shown == _cells.Count)
                {
                    var slot = Kit.Slot(_grid.transform, SlotSize.Normal);
                    _cells.Add(new ReturnCell {Slot = slot, Count = CardItemCount(slot)});
                }
                var cell = _cells[_shown++];
                cell.Slot.Icon = IconOf(item);
                Kit.ItemTooltip(cell.Slot, item);
                // Counts are formatted with the invariant culture so the text does not depend on
                // the player's locale.
                SetText(cell.Count, amount.ToString(CultureInfo.InvariantCulture));
                SetCardActive(cell.Slot, true);
            }
        }

        // A recipe control and what it picks; Star marks the star segment.
        private sealed class RecipeControl
        {
            internal Selectable Control;
            internal Recipe Recipe;
            internal ItemDrop.ItemData Item;
            internal bool Star;
        }

        // A recipe row: lead icon, star button, operation pick and its controls.
        private sealed class RecipeRow
        {
            internal KitRow Row;
            internal KitSlot Lead;
            internal KitButton Star;
            internal OperationPick Operation;
            /// <summary>
            /// Each row carries two controls: the main one and a star one flagged with Star.
            /// </summary>
            internal readonly RecipeControl Control = new RecipeControl();
            internal readonly RecipeControl StarControl = new RecipeControl {Star = true};
        }

        // Skins the Used In page, its list and its back button from the theme.
        private sealed class UsedInSkin : MonoBehaviour
        {
            public RoundedBox Page, Back;
            public KitList List;

            private void OnEnable()
            {
                Theme.Changed += Paint;
                // Paints at once on enable so the page matches the current theme, not only after
                // the next theme change.
                Paint();
            }

            private void OnDisable() => Theme.Changed -= Paint;

            /// <summary>
            /// Each part is skipped when absent; the page uses the window radius and panel fill,
            /// the list box and back button use the UsedInInner fill, and the back button uses the
            /// smaller Theme.Radius.
            /// </summary>
            public void Paint()
            {
                if (Page != null)
                {
                    Page.RadiusOverride = Theme.RadiusWindow;
                    Page.BorderOverride = 1f;
                    Page.Fill.color = Theme.Panel;
                    Page.Border.color = Theme.Border;
                    Page.Refresh();
                }
                var box = List == null ? null : List.GetComponent<RoundedBox>();
                if (box != null)
                {
                    box.RadiusOverride = Theme.RadiusWindow;
                    box.BorderOverride = 1f;
                    box.Fill.color = UsedInInner;
                    box.Border.color = Theme.Border;
                    box.Refresh();
                }
                if (Back != null)
                {
                    Back.RadiusOverride = Theme.Radius;
                    Back.BorderOverride = 1f;
                    Back.Fill.color = UsedInInner;
                    Back.Border.color = Theme.Border;
                    Back.Refresh();
                }
                if (Back == null) return;
                // Inactive children are included, and only images named "Bar" take the text color.
                var images = Back.GetComponentsInChildren<Image>(true);
                for (int i = 0; i < images.Length; i++)
                    if (images[i].name == "Bar") images[i].color = Theme.Text;
            }
        }

        // EventSystem-routed click on a Used In ingredient.
        private sealed class IngredientClick : MonoBehaviour, IPointerClickHandler
        {
            public string Prefab;
            public void OnPointerClick(PointerEventData e)
            {
                // Only left clicks with a non-empty prefab name open the Used In view.
                if (e.button != PointerEventData.InputButton.Left || string.IsNullOrEmpty(Prefab)) return;
                ShowUsedIn(Prefab);
            }
        }

        /// <summary>
        /// Generic left-click relay that invokes OnClick when it is set.
        /// </summary>
        private sealed class Click : MonoBehaviour, IPointerClickHandler
        {
            public Action OnClick;
            public void OnPointerClick(PointerEventData e)
            {
                if (e.button == PointerEventData.InputButton.Left && OnClick != null) OnClick();
            }
        }

        /// <summary>
        /// Deferred iterator: nothing runs until enumerated. Both equipment methods are looked up
        /// by reflection and invoked as static methods; if either is missing, nothing is yielded.
        /// Each gem key from GemOutputs is passed to StageOutput with 0L and an empty string, and
        /// only results that are item lists are flattened out.
        /// </summary>
        internal static IEnumerable<ItemDrop.ItemData> ReadReturnedGems(ItemDrop.ItemData item)
        {
            var output = EquipmentMethod("Sockets", "GemOutputs")?.Invoke(null, new object[] {item, null}) as IEnumerable;
            var stageOutput = EquipmentMethod("Enchant", "StageOutput");
            if (output == null || stageOutput == null) yield break;
            foreach (var gemKey in output)
                if (stageOutput.Invoke(null, new object[] {gemKey, 0L, ""}) is List<ItemDrop.ItemData> gems)
                    foreach (var gem in gems) yield return gem;
        }

        private struct PayCost
        {
            public string Prefab, Shared;
            public int Amount;
        }

        private struct OpState
        {
            internal string Reason;
            internal bool Ready;
        }

        private struct Plate
        {
            public CanvasGroup Group;
            public bool Added, Interactable, Blocks;
            public float Alpha;
        }
    }
}
