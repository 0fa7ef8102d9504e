/*
 * Runs the crafting panel's operation surfaces. It has a pooled, virtual list of OperationPick
 * entries, shown as one row per pick or three tiles per row, and it paints the recycle and enchant
 * detail cards. A caller passes a pick list to OperationViewport.Show. Paint then sizes the
 * content, clamps the scroll offset and rebinds only the pooled cells that are visible. Update
 * builds cells a few at a time, prepares the two operation panels, and runs deferred tab switches,
 * refreshes and reveals once no canvas rebuild is running. Move events reach Navigate through
 * OperationNavigation, which scrolls the target into view and selects it. The card painters keep
 * the rows they create and reuse them on later calls, showing or hiding each one.
 */
using CyriBex.Core;
using CyriBex.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyriBex.Crafting
{
    public static partial class CraftingPanel
    {
        /// <summary>
        /// One entry the operation list can show. It holds display fields, the object it acts on,
        /// and the Select callback that a click runs before the surface refreshes.
        /// </summary>
        private sealed class OperationPick
        {
            internal string Name;
            internal string Category;
            internal string Favourite;
            internal Func<Sprite> ReadIcon;
            internal bool Selected;
            internal bool Ready;
            internal bool Equipped;
            internal object Target;
            internal ItemDrop.ItemData TooltipItem;
            internal Action Select;
            /// <summary>
            /// Runs ReadIcon each time it is read, so a changed sprite shows on the next bind. With
            /// no ReadIcon it yields null.
            /// </summary>
            internal Sprite Icon { get { return ReadIcon?.Invoke(); } }
        }

        /// <summary>
        /// Widgets for one operation heading: a title, an icon slot, a favourite button and the key
        /// they belong to.
        /// </summary>
        private sealed class OperationHeader
        {
            internal TextMeshProUGUI Title;
            internal KitSlot Icon;
            internal KitButton Favourite;
            internal string Key;
        }

        /// <summary>
        /// A recipe entry with display name, category and favourite key. Its icon is built lazily
        /// the first time it is read.
        /// </summary>
        private sealed class OperationItem
        {
            internal Recipe Recipe;
            internal string Name;
            internal string Category;
            internal string Favourite;
            internal Lazy<Sprite> Icon;
        }
        /// <summary>
        /// Virtual scroller for the operation picks. A fixed pool of cells is repositioned over the
        /// logical rows in view, so the object count follows the viewport height, not the number of
        /// picks. The execution order of 100 places its Update after scripts with a lower order.
        /// </summary>
        [UnityEngine.DefaultExecutionOrder(100)]
        private sealed class OperationViewport : MonoBehaviour
        {
            /// <summary>
            /// One pooled visual row. Parts is used in list mode and Grid with its three slots in
            /// tile mode, and only one of them is active at a time.
            /// </summary>
            private sealed class Cell
            {
                internal RecipeRow Parts;
                internal RectTransform Grid;
                internal readonly KitSlot[] Slots = new KitSlot[3];
                /// <summary>
                /// Logical row this cell currently shows. -1 means it has never been bound.
                /// </summary>
                internal int Index = -1;
                /// <summary>
                /// Per-cell record of the last binding key, so Paint can hand it the current key
                /// and the rebind callback.
                /// </summary>
                internal readonly OperationVersions Binding = new OperationVersions();
            }

            private readonly List<Cell> cells = new List<Cell>();
            private KitList list;
            private ScrollRect scroll;
            private ScrollRect craftScroll;
            /// <summary>
            /// Held by reference from Show. Click handlers index into it when clicked, so they act
            /// on whatever list is current then.
            /// </summary>
            private List<OperationPick> picks = new List<OperationPick>();
            private HashSet<string> favourites;
            private bool grid;
            /// <summary>
            /// Forces every visible cell to rebind on the next Paint, even if the scroll window has
            /// not moved.
            /// </summary>
            private bool dirty;
            private bool showing;
            /// <summary>
            /// Set when Show arrived during a canvas rebuild. Update then paints and reveals the
            /// list once the viewport is prepared.
            /// </summary>
            private bool displayPending;
            /// <summary>
            /// Starting at -1 means the first Paint can never match the last painted window and
            /// return early.
            /// </summary>
            private int paintedFirst = -1;
            private int paintedCapacity = -1;

            /// <summary>
            /// Tab switch requested for when everything is prepared. Update consumes it.
            /// </summary>
            internal string PendingTab;
            internal bool PendingRefresh;
            internal bool Showing { get { return showing; } }
            /// <summary>
            /// True only when the viewport has a real height, enough cells exist to fill it, and
            /// both operation panels have their titles prepared.
            /// </summary>
            internal bool Prepared
            {
                get
                {
                    return scroll.viewport.rect.height > 0f
                        && cells.Count >= OperationViewportRules.Capacity(scroll.viewport.rect.height)
                        && OperationTitles.ContainsKey(_recyclePanel)
                        && OperationTitles.ContainsKey(_runes);
                }
            }

            /// <summary>
            /// Builds the scroll list that fills the operation root. The content's layout group and
            /// size fitter are turned off because Paint places every row and sets the content
            /// height itself. The list ignores its parent's layout so the stretch anchors decide
            /// its size. The root starts hidden until Show or SetVisible reveals it.
            /// </summary>
            internal void Init()
            {
                craftScroll = _surfaceList.GetComponent<ScrollRect>();
                list = Kit.List(_operationListRoot, 0f);
                list.Bare = true;
                list.EveryPass = true;
                list.GetComponent<LayoutElement>().ignoreLayout = true;
                RectTransform rect = (RectTransform)list.transform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = rect.offsetMax = Vector2.zero;
                list.Content.GetComponent<VerticalLayoutGroup>().enabled = false;
                list.Content.GetComponent<ContentSizeFitter>().enabled = false;
                scroll = list.GetComponent<ScrollRect>();
                _operationListRoot.gameObject.SetActive(false);
            }

            /// <summary>
            /// Does nothing if the state is unchanged. Hiding also drops any pending reveal and
            /// pending refresh, so a hidden list is not brought back by Update. Stopping the craft
            /// list's inertia keeps it from drifting while pages swap.
            /// </summary>
            internal void SetVisible(bool value)
            {
                if (showing == value) return;
                showing = value;
                if (!value) displayPending = false;
                if (!value) PendingRefresh = false;
                SetPageActive(_operationListRoot, value);
                craftScroll.StopMovement();
            }

            /// <summary>
            /// Stores the new picks, favourites and mode, and marks every cell for rebinding.
            /// Changing RectTransforms during Unity's layout or graphics rebuild is avoided, so in
            /// that case the paint and reveal are left to Update.
            /// </summary>
            internal void Show(List<OperationPick> values, HashSet<string> stars, bool tiles)
            {
                PendingRefresh = false;
                picks = values;
                favourites = stars;
                grid = tiles;
                dirty = true;
                if (CanvasUpdateRegistry.IsRebuildingLayout() || CanvasUpdateRegistry.IsRebuildingGraphics()) displayPending = true;
                else
                {
                    Paint();
                    SetVisible(true);
                }
            }

            private void Update()
            {
                // Skips the whole frame during a canvas rebuild, for the same reason Show defers
                // its work.
                if (CanvasUpdateRegistry.IsRebuildingLayout() || CanvasUpdateRegistry.IsRebuildingGraphics()) return;
                // Prepares at most one operation panel per frame, recycle first and then runes, so
                // Prepared becomes true over two frames.
                if (!OperationTitles.ContainsKey(_recyclePanel)) PrepareOperationPanel(_recyclePanel, _recycleCard.Status, _recycleCard.Main);
                else if (!OperationTitles.ContainsKey(_runes)) PrepareOperationPanel(_runes, _enchantCard.Status, _enchantCard.Main);
                int target = OperationViewportRules.Capacity(scroll.viewport.rect.height);
                // Readiness is only checked when a Recycle tab is pending or a refresh is queued.
                // Otherwise it counts as ready without calling PrepareRecycleReadiness.
                bool recycleReady = (PendingTab != "Recycle" && !PendingRefresh) || PrepareRecycleReadiness(2);
                // Creates at most two cells per frame until the pool covers the viewport's
                // capacity. This spreads the cost of building objects across frames, and each new
                // cell marks the list dirty so it gets bound.
                for (int added = 0; added < 2 && cells.Count < target; added++)
                {
                    Cell cell = new Cell { Parts = MakeRecipeRow(list) };
                    GameObject tileRow = new GameObject("Operation tiles", typeof(RectTransform));
                    cell.Grid = (RectTransform)tileRow.transform;
                    cell.Grid.SetParent(list.Content, false);
                    for (int i = 0; i < 3; i++)
                    {
                        // Each slot is centred in its third of the row: anchor x is (i + .5) / 3,
                        // which gives about 0.167, 0.5 and 0.833.
                        KitSlot slot = cell.Slots[i] = Kit.Slot(cell.Grid, SlotSize.Big);
                        // Unity's automatic navigation is switched off. OperationNavigation routes
                        // move events to Navigate, which knows the grid order and can scroll.
                        slot.navigation = new Navigation { mode = Navigation.Mode.None };
                        slot.gameObject.AddComponent<OperationNavigation>();
                        RectTransform rect = (RectTransform)slot.transform;
                        rect.anchorMax = rect.anchorMin = new Vector2((i + .5f) / 3f, .5f);
                        rect.anchoredPosition = Vector2.zero;
                    }
                    cells.Add(cell);
                    dirty = true;
                }
                // The pending tab opens only when the viewport is prepared, recycle readiness
                // holds, the surface is ready and pages report settled for this frame. Until then
                // it stays set and is tried again next frame.
                if (PendingTab != null && Prepared && recycleReady && SurfaceState.Ready && Pages.Settled(Time.frameCount))
                    SurfaceTab(PendingTab);
                // A queued refresh waits only on recycle readiness and is cleared before it runs.
                if (PendingRefresh && recycleReady)
                {
                    PendingRefresh = false;
                    RefreshOperationSurface();
                }
                // Painting every frame while shown picks up scroll movement. Paint returns early
                // when the visible window and data are unchanged.
                if (showing || displayPending)
                {
                    Paint();
                    if (displayPending && Prepared)
                    {
                        displayPending = false;
                        SetVisible(true);
                    }
                }
            }

            /// <summary>
            /// Maps logical rows onto pooled cells. It sets the content height, clamps the scroll
            /// offset, works out the first visible row, then rebinds and repositions only the cells
            /// whose row or data changed. Most property writes first compare against the current
            /// value, so unchanged frames do not mark layout dirty.
            /// </summary>
            private void Paint()
            {
                // Tile mode needs at least one pick. An empty list falls back to list mode so it
                // can show the single No items row.
                bool tiles = grid && picks.Count > 0;
                // Tiles round up to whole rows of three: 7 picks give (7 + 2) / 3 = 3 rows. List
                // mode keeps at least one row for the empty placeholder.
                int logical = tiles ? (picks.Count + 2) / 3 : Math.Max(1, picks.Count);
                float rowHeight = OperationViewportRules.Height;
                if (list.Content.rect.height != logical * rowHeight) list.Content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, logical * rowHeight);
                float stable = OperationViewportRules.Clamp(list.Content.anchoredPosition.y, logical, scroll.viewport.rect.height);
                if (list.Content.anchoredPosition != new Vector2(0f, stable)) list.Content.anchoredPosition = new Vector2(0f, stable);
                int capacity = OperationViewportRules.Capacity(scroll.viewport.rect.height);
                int first = OperationViewportRules.First(stable, logical, capacity);
                // Nothing to rebind when no data changed and the first row and capacity match the
                // last paint.
                if (!dirty && first == paintedFirst && capacity == paintedCapacity) return;
                paintedFirst = first;
                paintedCapacity = capacity;
                bool layoutChanged = false;
                for (int cellIndex = 0; cellIndex < cells.Count; cellIndex++)
                {
                    Cell cell = cells[cellIndex];
                    int logicalIndex = first + cellIndex;
                    // A cell is used only if it falls inside the viewport capacity and inside the
                    // logical row count. Surplus cells are hidden.
                    bool active = cellIndex < capacity && logicalIndex < logical;
                    cell.Parts.Row.gameObject.SetActive(active && !tiles);
                    cell.Grid.gameObject.SetActive(active && tiles);
                    if (!active) continue;
                    if (!dirty && cell.Index == logicalIndex) continue;
                    // In tile mode the key covers all three picks of the row, with null past the
                    // end of the list.
                    object row = tiles
                        ? (BindingKey(logicalIndex * 3), BindingKey(logicalIndex * 3 + 1), BindingKey(logicalIndex * 3 + 2))
                        : BindingKey(logicalIndex);
                    // The key combines the surface tab, the mode, the logical row and the pick
                    // keys. The callback places the cell and fills it, and Bind's result is
                    // gathered into layoutChanged.
                    layoutChanged |= cell.Binding.Bind((_surfaceTab, tiles, logicalIndex, row), () =>
                    {
                        cell.Index = logicalIndex;
                        RectTransform rect = tiles ? cell.Grid : (RectTransform)cell.Parts.Row.transform;
                        if (rect.anchorMin != new Vector2(0f, 1f)) rect.anchorMin = new Vector2(0f, 1f);
                        if (rect.anchorMax != Vector2.one) rect.anchorMax = Vector2.one;
                        if (rect.pivot != new Vector2(.5f, 1f)) rect.pivot = new Vector2(.5f, 1f);
                        // Rows are placed by hand from the top of the content: row 4 with row
                        // height H sits at y = -4H. The size is 2 units less than the row height,
                        // which leaves a gap.
                        if (rect.anchoredPosition != new Vector2(0f, -logicalIndex * rowHeight)) rect.anchoredPosition = new Vector2(0f, -logicalIndex * rowHeight);
                        if (rect.sizeDelta != new Vector2(0f, rowHeight - 2f)) rect.sizeDelta = new Vector2(0f, rowHeight - 2f);
                        if (tiles)
                        {
                            for (int i = 0; i < 3; i++)
                            {
                                KitSlot slot = cell.Slots[i];
                                int operationIndex = logicalIndex * 3 + i;
                                // In the last tile row, slots past the end of picks are hidden.
                                // For example, with 7 picks, row 2 shows only index 6.
                                slot.gameObject.SetActive(operationIndex < picks.Count);
                                if (operationIndex >= picks.Count) continue;
                                OperationPick pick = picks[operationIndex];
                                slot.Icon = pick.Icon;
                                slot.Chosen = pick.Selected;
                                slot.BindSockets(pick.Target as ItemDrop.ItemData);
                                OperationTip(slot, pick);
                                slot.Worn = pick.Equipped;
                                // The click reads picks at click time and then refreshes the whole
                                // surface, which repaints with whatever state Select left.
                                slot.OnClick = () =>
                                {
                                    picks[operationIndex].Select();
                                    RefreshOperationSurface();
                                };
                                slot.GetComponent<OperationNavigation>().Move = data => Navigate(operationIndex, data);
                            }
                            return;
                        }
                        RecipeRow parts = cell.Parts;
                        KitRow recipeRow = parts.Row;
                        // Null only for the placeholder row of an empty list. That row shows No
                        // items and cannot be clicked or starred.
                        OperationPick value = logicalIndex < picks.Count ? picks[logicalIndex] : null;
                        parts.Operation = value;
                        recipeRow.Label = value != null ? CraftingQualityAccent(CraftingName(value.Name)) : Lang.T("crafting.no_items", "No items");
                        recipeRow.Selected = value != null && value.Selected;
                        parts.Lead.BindSockets(value?.Target as ItemDrop.ItemData);
                        parts.Lead.Icon = value?.Icon;
                        OperationTip(recipeRow, value);
                        parts.Star.On = value != null && favourites.Contains(value.Favourite);
                        parts.Lead.Worn = value != null && value.Equipped;
                        recipeRow.interactable = value != null;
                        parts.Star.Interactable = value != null;
                        recipeRow.OnNavigate = data => Navigate(logicalIndex, data);
                    });
                }
                // Cleared only after the loop, so every active cell gets rebound on a dirty pass.
                dirty = false;
                // Touches the list only if some binding reported a change.
                if (layoutChanged) list.Touch();
            }

            /// <summary>
            /// Change key for one pick, or null past the end. It includes the favourite lookup, so
            /// starring a pick changes its key.
            /// </summary>
            private object BindingKey(int index)
            {
                if (index >= picks.Count) return null;
                OperationPick pick = picks[index];
                return (pick.TooltipItem, OperationViewportRules.RowBinding(pick.Target, pick.Icon, pick.Name, pick.Selected, pick.Equipped, pick.Favourite, favourites.Contains(pick.Favourite)));
            }

            /// <summary>
            /// Moves focus by pick index. Up and Down step by one row, which is 3 picks in grid
            /// mode, and Left and Right step by 1 only in grid mode. The index is linear, so Left
            /// from index 3 lands on index 2, the last tile of the row above. A move that leaves
            /// 0..Count-1, or any other direction, returns without using the event.
            /// </summary>
            private void Navigate(int index, AxisEventData data)
            {
                int step = data.moveDir == MoveDirection.Up ? -(grid ? 3 : 1)
                    : data.moveDir == MoveDirection.Down ? (grid ? 3 : 1)
                    : grid && data.moveDir == MoveDirection.Left ? -1
                    : grid && data.moveDir == MoveDirection.Right ? 1
                    : 0;
                if (step == 0) return;
                int target = index + step;
                if (target < 0 || target >= picks.Count) return;
                // In grid mode 7 / 3 gives logical row 2, and 7 % 3 later gives tile 1 in that
                // row.
                int logicalTarget = grid ? target / 3 : target;
                float top = list.Content.anchoredPosition.y;
                // Scrolls up to the target row's top if it is above the view. Otherwise, if its
                // bottom is below the view, it scrolls just far enough to line the bottom up with
                // the viewport bottom.
                if (logicalTarget * OperationViewportRules.Height < top) top = logicalTarget * OperationViewportRules.Height;
                if ((logicalTarget + 1) * OperationViewportRules.Height > top + scroll.viewport.rect.height) top = (logicalTarget + 1) * OperationViewportRules.Height - scroll.viewport.rect.height;
                if (list.Content.anchoredPosition != new Vector2(0f, top)) list.Content.anchoredPosition = new Vector2(0f, top);
                // Forces a full paint so a cell is bound to the target row before it is searched
                // for and selected.
                dirty = true;
                Paint();
                foreach (Cell painted in cells)
                {
                    if (painted.Index != logicalTarget) continue;
                    if (grid) painted.Slots[target % 3].Select();
                    else painted.Parts.Row.Select();
                    break;
                }
                data.Use();
            }
        }

        /// <summary>
        /// Receives UI move events on a slot and forwards them to the viewport's Navigate closure
        /// for that slot's current pick.
        /// </summary>
        private sealed class OperationNavigation : MonoBehaviour, IMoveHandler
        {
            internal Action<AxisEventData> Move;

            public void OnMove(AxisEventData data)
            {
                Move?.Invoke(data);
            }
        }

        // Recycle: rarity on top; result and returns in fixed panels.

        private sealed partial class RecycleCard
        {
            internal readonly KitButton Main;
            internal readonly TMP_Text Status;
            private readonly TMP_Text _tier;
            private readonly TMP_Text _resultDetail;
            private readonly TMP_Text _emptyReturns;
            private readonly KitPanel _resultSection;
            private readonly KitPanel _returnSection;
            private readonly KitSection _resultHeading;
            private readonly KitSection _returnsHeading;
            private readonly GridLayoutGroup _grid;
            private readonly List<ReturnCell> _cells = new List<ReturnCell>();
            private ItemDrop.ItemData _item;
            private string _key;
            private string _stamp;
            private List<KeyValuePair<ItemDrop, int>> _materials;
            private int _gems;
            private int _taken;
            private int _shown;
            private int _labelLanguage = -1;
            /// <summary>
            /// Builds the card top to bottom: tier line, result section with its detail text,
            /// returns section with an item grid and a dimmed text line, status line and main
            /// button. The button runs DoRecycle. It then clears the card so nothing shows until
            /// the first Paint.
            /// </summary>
            internal RecycleCard(KitPanel panel)
            {
                RectTransform body = panel.Content;
                _tier = CardText(body, "Rarity name");
                _tier.richText = true;
                _resultSection = CardSection(body, "", out _resultHeading);
                _resultDetail = CardText(_resultSection.Content, "Recycle outcome detail");
                _returnSection = CardSection(body, "", out _returnsHeading);
                _grid = CardItemGrid(_returnSection.Content, "Returned items");
                _emptyReturns = CardText(_returnSection.Content, "Other returns");
                _emptyReturns.color = Theme.TextDim;
                Status = CardText(body, "Recycle status");
                Main = CraftingButton(body, "", DoRecycle, true);
                Clear();
            }

            internal void ScrollToTop()
            {
                ScrollCardToTop(_tier);
            }

            /// <summary>
            /// Forgets the cached item and materials, hides every part and leaves the main button
            /// unlabelled and disabled. A later Paint shows the parts again.
            /// </summary>
            internal void Clear()
            {
                _item = null;
                _materials = null;
                foreach (Component part in new Component[] { _tier, _resultSection, _returnSection, Status, Main }) SetCardActive(part, false);
                SetButton(Main, null, false);
            }

            /// <summary>
            /// True when every input that affects the returns area equals what was last painted.
            /// Materials are compared element by element in order.
            /// </summary>
            internal bool Matches(ItemDrop.ItemData item, string key, string stamp,
                List<KeyValuePair<ItemDrop, int>> materials, int gems, int taken)
            {
                return _item == item && _key == key && _stamp == stamp
                    && _gems == gems && _taken == taken
                    && _materials.SequenceEqual(materials);
            }

            /// <summary>
            /// Paints the recycle card for one item. The returns area is rebuilt only when its
            /// inputs changed or the language changed, and the new inputs are cached afterwards for
            /// the next comparison. Clear nulls _item along with _materials, and item is read
            /// below, so after Clear the item check fails before the null list is compared.
            /// </summary>
            internal void Paint(ItemDrop.ItemData item, string key, string stamp, string tier,
                (string Text, string Outcome, bool Protected) result, List<KeyValuePair<ItemDrop, int>> materials,
                int gems, int taken, string status, string label, RecycleIneligibleReason reason)
            {
                // _labelLanguage starts at -1, so the first Paint always sets the heading labels.
                bool languageChanged = _labelLanguage != _language;
                if (languageChanged)
                {
                    _labelLanguage = _language;
                    _resultHeading.Label = Lang.T("crafting.recycle_result", "Result");
                    _returnsHeading.Label = Lang.T("crafting.recycle_returns", "Returns");
                }
                if (languageChanged || !Matches(item, key, stamp, materials, gems, taken)) PaintReturns(item, materials, gems);
                _item = item;
                _key = key;
                _stamp = stamp;
                _materials = materials;
                _gems = gems;
                _taken = taken;
                ShowNeedLine(_tier, tier);
                // The result section shows only when there is result text. The heading is tinted
                // as an item name when this quality downgrades, and shown as bad when it does not.
                SetCardActive(_resultSection, result.Text.Length > 0);
                _resultHeading.SetMeta(CraftingColor(result.Text, RecycleRules.Downgrades(item.m_quality) ? Theme.ItemName : Theme.Bad));
                _resultDetail.color = result.Protected ? Theme.Bad : Theme.TextDim;
                ShowNeedLine(_resultDetail, result.Outcome);
                SetCardActive(_returnSection, true);
                // Any ineligibility reason turns the status red and disables the main button. Only
                // None enables it.
                Status.color = reason == RecycleIneligibleReason.None ? Theme.TextDim : Theme.Bad;
                ShowNeedLine(Status, CraftingEnglish(PlainCraftingText(status)));
                SetCardActive(Main, true);
                SetButton(Main, label, reason == RecycleIneligibleReason.None);
            }
        }

        private sealed partial class EnchantCard
        {
            /// <summary>
            /// A socket, bonus or upgrade line: its text plus one toggle button. It remembers which
            /// socket action its button selects.
            /// </summary>
            private sealed class ActionRow
            {
                internal RectTransform Root;
                internal TMP_Text Text;
                internal KitButton Button;
                internal EnchantCardRules.Action SocketAction;
            }

            /// <summary>
            /// A gem slot with the item and count it last showed, so unchanged values are not
            /// rewritten. InBag marks it as present in the current choices.
            /// </summary>
            private sealed class GemCell
            {
                internal KitSlot Slot;
                internal ItemDrop.ItemData Item;
                internal TMP_Text CountLabel;
                internal int Count;
                internal bool InBag;
            }

            /// <summary>
            /// Paints one row per socket. Rows are created when the list first grows and reused
            /// after that. Empty sockets are hidden when nothing can be inserted. Positions count
            /// up from 1, and the gem grid is slotted right after the selected socket row, which
            /// pushes the rows after it down by one.
            /// </summary>
            internal void PaintSockets(bool visible, (string label, bool filled, bool canTake)[] sockets,
                bool canCut, bool canInsert, EnchantCardRules.Selection selection)
            {
                SetCardActive(_sockets, visible);
                if (!visible) return;
                // The filled count is shown only when gems can be inserted. For example, 2 filled
                // of 3 sockets gives 2 of 3 filled.
                _socketHeading.SetMeta(canInsert ? Lang.T("crafting.enchant_sockets_filled", "{0} of {1} filled", sockets.Count(row => row.filled), sockets.Length) : "");
                // The gem picker is shown only for a Put selection and only when there are gems to
                // choose from.
                bool gemGridVisible = selection.Action == EnchantCardRules.Action.Put && _gemChoices.Length > 0;
                SetCardActive(_gemGrid, gemGridVisible);
                int section = 1;
                for (int index = 0; index < sockets.Length; index++)
                {
                    if (index == _socketRows.Count)
                    {
                        // A copy of the loop index for the click closure, so each new row selects
                        // its own socket and not the final index.
                        int slot = index;
                        ActionRow row = MakeRow(_sockets.Content, "", null);
                        row.Button.OnClick = () => SelectEnchantRow(row.SocketAction, slot);
                        _socketRows.Add(row);
                    }
                    ActionRow socket = _socketRows[index];
                    var (label, filled, canTake) = sockets[index];
                    if (!canInsert && !filled)
                    {
                        SetCardActive(socket.Root, false);
                        continue;
                    }
                    PlaceRow(socket, section++);
                    socket.SocketAction = EnchantCardRules.SocketAction(filled);
                    ShowNeedLine(socket.Text, filled ? CraftingEnglish(PlainCraftingText(label)) : "");
                    if (socket.Button.Fit != filled) socket.Button.Fit = filled;
                    // A filled socket offers Extract, enabled only if the gem can be taken out. An
                    // empty socket is always enabled and shows its own label.
                    SetButton(socket.Button, filled ? Lang.T("crafting.enchant_take_out", "Extract") : CraftingLabelText(label), !filled || canTake);
                    socket.Button.On = selection.Action == socket.SocketAction && selection.Slot == index;
                    if (gemGridVisible && selection.Slot == index) PlaceCardPart(_gemGrid.transform, section++);
                }
                // Hides rows left over from an item that had more sockets.
                for (int index = sockets.Length; index < _socketRows.Count; index++) SetCardActive(_socketRows[index].Root, false);
                SetCardActive(_cut, canCut);
                _cut.On = selection.Action == EnchantCardRules.Action.Cut;
                if (gemGridVisible) PaintGems(selection.Gem);
            }

            /// <summary>
            /// Mark and sweep over the gem slots. All are marked absent, each current choice marks
            /// and places its slot in choice order, and unmarked slots are hidden. A slot is
            /// created per gem name the first time it appears and kept afterwards.
            /// </summary>
            private void PaintGems(string selected)
            {
                foreach (GemCell cell in _gems.Values) cell.InBag = false;
                for (int choice = 0; choice < _gemChoices.Length; choice++)
                {
                    var (gemName, label, quantity, item) = _gemChoices[choice];
                    if (!_gems.TryGetValue(gemName, out GemCell cell))
                    {
                        string name = gemName;
                        KitSlot slot = Kit.Slot(_gemGrid.transform, SlotSize.Big);
                        // The socket is read from _enchantSelection when the slot is clicked, so a
                        // slot built earlier still targets the socket selected now.
                        slot.OnClick = () => SelectEnchantAction(new EnchantCardRules.Selection(EnchantCardRules.Action.Put, _enchantSelection.Slot, name, 0));
                        _gems.Add(name, cell = new GemCell { Slot = slot, CountLabel = CardItemCount(slot) });
                    }
                    cell.InBag = true;
                    // Icon and tooltip are rebuilt only when the item behind the gem changed.
                    if (cell.Item != item)
                    {
                        cell.Item = item;
                        cell.Slot.Icon = IconOf(item);
                        Kit.ItemTooltip(cell.Slot, item, 0);
                    }
                    if (cell.Count != quantity)
                    {
                        cell.Count = quantity;
                        // The count uses invariant culture, so its digits do not depend on the
                        // player's locale.
                        cell.CountLabel.text = quantity.ToString(CultureInfo.InvariantCulture);
                    }
                    if (cell.Slot.Chosen != (selected == gemName)) cell.Slot.Chosen = selected == gemName;
                    PlaceCardPart(cell.Slot.transform, choice);
                    SetCardActive(cell.Slot, true);
                }
                foreach (GemCell cell in _gems.Values) if (!cell.InBag) SetCardActive(cell.Slot, false);
            }

            /// <summary>
            /// Paints one row per bonus, each with a reroll button shown only if that bonus can be
            /// rerolled. During a reroll selection the steer grid is placed right after the
            /// selected row.
            /// </summary>
            internal void PaintBonuses(bool visible, (string label, bool canReroll)[] bonuses,
                string secondary, EnchantCardRules.Selection selection)
            {
                SetCardActive(_bonuses, visible);
                if (!visible) return;
                bool showGrid = selection.Action == EnchantCardRules.Action.Reroll;
                SetCardActive(_steerGrid, showGrid);
                int section = 1;
                for (int index = 0; index < bonuses.Length; index++)
                {
                    if (index == _bonusRows.Count)
                    {
                        int slot = index;
                        // Rows are created the first time the list grows. The copied index keeps
                        // each row's click bound to its own bonus.
                        _bonusRows.Add(MakeRow(_bonuses.Content, EnchantActionLabel(EnchantCardRules.Action.Reroll), () =>
                            SelectEnchantRow(EnchantCardRules.Action.Reroll, slot)));
                    }
                    ActionRow row = _bonusRows[index];
                    PlaceRow(row, section++);
                    SetText(row.Text, CraftingEnglish(PlainCraftingText(bonuses[index].label)));
                    SetButton(row.Button, EnchantActionLabel(EnchantCardRules.Action.Reroll), true);
                    SetCardActive(row.Button, bonuses[index].canReroll);
                    row.Button.On = showGrid && selection.Slot == index;
                    if (row.Button.On) PlaceCardPart(_steerGrid.transform, section++);
                }
                for (int index = bonuses.Length; index < _bonusRows.Count; index++) SetCardActive(_bonusRows[index].Root, false);
                // Rows created just now were appended after the secondary line, so moving it last
                // keeps it below every bonus row.
                _secondary.transform.SetAsLastSibling();
                ShowNeedLine(_secondary, CraftingEnglish(PlainCraftingText(secondary)));
                if (!showGrid) return;
                string[] steers = SteerLabels();
                // Steer buttons take their labels from SteerLabels by position, and the one
                // matching the selected steer is switched on.
                for (int index = 0; index < _steers.Length; index++)
                {
                    SetButton(_steers[index], steers[index], true);
                    _steers[index].On = selection.Steer == index;
                }
            }

            /// <summary>
            /// Builds the rarity line. With two or more upgrades it shows the first two as plain
            /// text. With one it shows the tier and that upgrade. With none it shows only the tier.
            /// </summary>
            internal void PaintRarity(bool visible, string tier, string[] upgrade, EnchantCardRules.Selection selection)
            {
                SetCardActive(_rarity, visible);
                if (!visible) return;
                string line = upgrade.Length > 1
                    ? string.Join(" · ", upgrade.Take(2).Select(PlainCraftingText))
                    : upgrade.Length == 1 ? string.Join(" · ", tier, upgrade[0]) : tier;
                // Stripping the text removes the tier's colour. If the plain tier appears in the
                // line, the coloured tier is put back at the same spot: a coloured Rare tier with
                // upgrades Rare and Epic becomes the coloured Rare, then · Epic.
                if (upgrade.Length > 1 && tier.StartsWith("<color=", StringComparison.Ordinal))
                {
                    string plainTier = PlainCraftingText(tier);
                    int index = line.IndexOf(plainTier, StringComparison.Ordinal);
                    if (index >= 0) line = line.Remove(index, plainTier.Length).Insert(index, tier);
                }
                _upgrade.Text.richText = true;
                SetText(_upgrade.Text, CraftingEnglish(line));
                // The upgrade button is offered only when there are at least two upgrade entries.
                SetCardActive(_upgrade.Button, upgrade.Length > 1);
                _upgrade.Button.On = selection.Action == EnchantCardRules.Action.Upgrade;
            }

            internal void PaintAction(string label, string outcome, string cost, string reason, bool ready)
            {
                // With no outcome the reason is shown alone. A different reason is appended after
                // a dot. A reason equal to the outcome is not repeated.
                if (outcome.Length == 0) outcome = reason;
                else if (reason.Length > 0 && outcome != reason) outcome += " · " + reason;
                // Any reason turns the status red. The main button is hidden when it has no label
                // and enabled only when ready.
                Status.color = reason.Length > 0 ? Theme.Bad : Theme.Text;
                ShowNeedLine(Status, CraftingEnglish(PlainCraftingText(outcome)));
                ShowNeedLine(_cost, cost);
                SetCardActive(Main, label.Length > 0);
                SetButton(Main, label, ready);
            }
        }
    }
}
