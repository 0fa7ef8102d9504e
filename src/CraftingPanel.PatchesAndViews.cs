/*
 * Hooks the game's inventory window with Harmony so the crafting panel opens, closes, tears down
 * and refreshes in step with it, and defines the small holders and views the panel draws with.
 * Postfixes on Show, Hide, UpdateRecipeList, UpdateCraftingPanel, UpdateRepair and the requirement
 * setup pass the window to the panel's own routines. Prefixes can skip vanilla calls (group
 * switches during a pad hold, repairs under Personal repair) or rewrite an argument (recipe
 * centring). UpdateGamepad is wrapped by a prefix that runs PadTabs and a finalizer that clears
 * _padHold however the original ends. EnchantCard builds its card parts once and rebinds them per
 * item, while CraftViewport lays recipe lines out from its keys and rebinds pooled cells only for
 * the visible range.
 */
using HarmonyLib;
using CyriBex.Core;
using CyriBex.UI;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Color = UnityEngine.Color;
using Image = UnityEngine.UI.Image;

namespace CyriBex.Crafting
{
    public static partial class CraftingPanel
    {
        /// <summary>
        /// The bare class attribute lets Harmony's attribute scan find this class, and each method
        /// below names its own target through its own HarmonyPatch attribute.
        /// </summary>
        [HarmonyPatch]
        private static class Patches
        {
            /// <summary>
            /// Runs after vanilla Show, so the panel is built over a window that vanilla has
            /// already opened.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
            private static void Open(InventoryGui __instance) { Show(__instance); }

            [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
            private static void Close()
            {
                // The pad hint is switched off only if it was shown, and its flag is cleared
                // before PadHint is called.
                if (_padHint) { _padHint = false; PadHint(false); }
                // Passing null stops watching the bag before the queue is cleared and the overlays
                // are hidden.
                WatchBag(null);
                ClearQueue();
                HideOverlayPanels(true);
            }

            // Clear first, while the panel and its state are still ours to release.
            [HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), "OnDestroy")]
            private static void WindowDestroyed(InventoryGui __instance)
            {
                // Only the window that owns the panel triggers teardown; destroying any other
                // InventoryGui leaves the panel alone.
                if (!ReferenceEquals(__instance, _owner)) return;
                // _windowGone is true only while Clear runs, and the finally resets it even when
                // Clear throws, so later Clear calls run in their normal mode.
                _windowGone = true;
                try { Clear(); }
                finally { _windowGone = false; }
            }

            [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.OnDestroy))]
            private static void PlayerDestroyed(Player __instance)
            {
                // Only the local player's destruction drops the bag watch; every other Player's
                // OnDestroy passes through untouched.
                if (ReferenceEquals(__instance, Player.m_localPlayer)) WatchBag(null);
            }

            [HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateGamepad))]
            private static void PadStepsTabs()
            {
                // Runs before vanilla gamepad handling on each call; the finalizer below runs
                // after it.
                PadTabs();
            }

            // While a pad step is held, only group 3 may be entered.
            [HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetActiveGroup),
                typeof(int), typeof(bool))]
            private static bool PadHoldsGroup(int index, bool __runOriginal) =>
                __runOriginal && (!_padHold || index == 3);

            // A pad step is a change of section just like a tab: the strip follows it.
            // Done under the finalizer rather than a postfix, so the hold is released
            // even when the original throws.
            [HarmonyFinalizer, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateGamepad))]
            private static void PadStepDone(InventoryGui __instance)
            {
                // The hold is cleared before PadHandedOver runs, so any SetActiveGroup call made
                // from there is no longer limited to group 3. A void finalizer leaves an exception
                // from the original to propagate unchanged.
                _padHold = false;
                PadHandedOver(__instance);
            }

            /// <summary>
            /// After vanilla handles the cancel press, the panel's own craft queue is cancelled
            /// too.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftCancelPressed))]
            private static void CancelQueue() { CancelCraftQueue(); }

            [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipeList))]
            private static void Recipes(InventoryGui __instance)
            {
                // Runs on the list vanilla has just rebuilt. SurfaceState is invalidated next, so
                // ListMade is called only after the search has been applied to that list.
                ApplySearch(__instance);
                SurfaceState.Invalidate();
                ListMade(__instance);
            }

            [HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetRecipe))]
            private static void NativeRecipeScroll(InventoryGui __instance, ref bool center)
            {
                // center is recomputed from three inputs: whether this window owns the panel with
                // a native list and host panel, whether the recipe list root is absent or active
                // (a null root counts as visible), and the value the caller passed.
                center = CraftingPanelRules.CenterNativeRecipe(ReferenceEquals(__instance, _owner) && _nativeList != null
                    && _hostPanel != null, __instance.m_recipeListRoot == null
                    || __instance.m_recipeListRoot.gameObject.activeSelf, center);
            }

            [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "UpdateRepair")]
            private static void Repair(InventoryGui __instance)
            {
                // Hand repair is updated for every window, but the tabs are touched only for the
                // owning window once a repair home exists.
                UpdateHandRepair(__instance);
                if (!ReferenceEquals(__instance, _owner) || _repairHome == null) return;
                // PlaceTabs runs only when the tab state read from the window differs from the one
                // the gate last saw.
                if (TabState.Changed(ReadTabState(__instance))) PlaceTabs(__instance);
            }

            // With Personal repair in force the item is repaired by HandRepair instead
            // of vanilla. An original already skipped by another prefix stays skipped.
            [HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.RepairOneItem))]
            private static bool PersonalRepair(bool __runOriginal = true)
            {
                // Returning false when another prefix has already skipped the original keeps it
                // skipped.
                if (!__runOriginal) return false;
                // Vanilla repair runs when the setting is missing or off, or when the local player
                // is not under Personal repair.
                if (_enabled == null || !_enabled.Value || !HandRepair.Personal(Player.m_localPlayer)) return true;
                HandRepair.RepairOne(Player.m_localPlayer);
                // Operations are marked stale after the repair, and returning false then skips the
                // vanilla RepairOneItem.
                OperationsStale();
                return false;
            }

            [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "UpdateCraftingPanel")]
            private static void Panel(InventoryGui __instance)
            {
                // Only the owning window's panel update places tabs, and the tabs are placed
                // before the pinned recipe is held.
                if (!ReferenceEquals(__instance, _owner)) return;
                PlaceTabs(__instance);
                HoldPinned(__instance);
            }

            /// <summary>
            /// Choosing a recipe in the native list drops any pinned recipe and hides the used-in
            /// view.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "OnSelectedRecipe")]
            private static void Picked() { ClearPinned(); HideUsedIn(); }

            [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
            private static void Recipe(InventoryGui __instance)
            {
                // Only while browsing, and not once a craft has begun or while chest
                // materials are being fetched.
                if (ReferenceEquals(__instance, _multiOwner) && __instance.m_craftTimer < 0f
                    && !ChestCharge.Fetching) RestoreNativeAmount();
                // RefreshBatch runs on every call, whatever the restore condition above decided.
                RefreshBatch(__instance);
            }

            [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
            private static void Requirement(Transform elementRoot, Piece.Requirement req,
                Player player, bool craft, int quality, int craftMultiplier)
            {
                // Outside craft there is nothing to shape and nothing to hold, so the
                // element is left exactly as vanilla made it.
                if (!craft) return;
                // With the panel disabled, amounts are put back to vanilla and nothing is painted
                // or stripped.
                if (_enabled == null || !_enabled.Value) { RestoreAmounts(); return; }
                if (elementRoot == null) return;
                PaintRequirement(elementRoot, req, player, quality, craftMultiplier);
                AmountLabel label;
                // An element that is not tracked leaves label null; painting still happened, but
                // no armed state can be kept for it.
                Amounts.TryGetValue(elementRoot.GetInstanceID(), out label);
                ItemDrop item = req == null ? null : req.m_resItem;
                // An element already armed for this ingredient is left alone; a failed
                // strip is tried again.
                bool armed = label != null && item != null && ReferenceEquals(label.Armed, item);
                // The element is skipped only when its label is already armed for this exact
                // ItemDrop; a null item never counts as armed.
                if (armed) return;
                // Without a label, armed can never be true, so the strip is attempted on every
                // call for such an element.
                bool stripped = ArmIngredient(elementRoot, req);
                // Success records the item so later calls skip it; failure clears Armed so the
                // next call tries again.
                if (label != null) label.Armed = stripped ? item : null;
            }

            // A hidden requirement element hides its amount label as well.
            [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "HideRequirement")]
            private static void RequirementHidden(Transform elementRoot)
            {
                AmountLabel label;
                // Elements without a tracked amount label are ignored.
                if (elementRoot != null && Amounts.TryGetValue(elementRoot.GetInstanceID(), out label))
                    ShowAmount(label, false);
            }

            /// <summary>
            /// Native tab presses are reported under fixed names, so the panel follows the section
            /// vanilla switched to.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTabCraftPressed))]
            private static void TabCraft() { NativeTabChanged("Craft"); }

            [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTabUpgradePressed))]
            private static void TabUpgrade() { NativeTabChanged("Upgrade"); }
        }

        // One pressed row's standing order: the recipe, the item, the station and the
        // player whose inventory it pulls from.
        private sealed class QueuedCraft
        {
            internal Recipe Recipe;
            internal ItemDrop.ItemData Item;
            internal CraftingStation Station;
            internal Player Player;
            internal int Quantity;
            internal int Quality;
            internal int Variant;
        }

        /// <summary>
        /// Holds the repair button and its icon together with the button's parent, sibling slot,
        /// rect values, box colour, layout element, frame and transition, plus a list of plates.
        /// </summary>
        private sealed class RepairHome
        {
            public RectTransform Button;
            public RectTransform Icon;
            public Transform Parent;
            public int Sibling;
            public Vector2 AnchorMin, AnchorMax, Pivot, Size, Position;
            public Image Box;
            public LayoutElement Layout;
            public GameObject Frame;
            public Color BoxColor;
            public Selectable.Transition Transition;
            /// <summary>
            /// The list reference is fixed per instance; only its contents change.
            /// </summary>
            public readonly List<Plate> Plates = new List<Plate>();
        }

        // One amount label and its own memory of what it last read, so a refresh pass
        // costs nothing when the number it would show is the one already on screen.
        private sealed class AmountLabel
        {
            public TMP_Text Game, Own;
            public readonly ChangeGate<long> Value = new ChangeGate<long>();
            // The ingredient this element's name was stripped for, so a failed strip
            // is retried instead of sitting visible until something else changes the
            // displayed amount.
            public ItemDrop Armed;
        }
        // The detail column's requirement grid, kept with what it was given so a tooltip
        // opened mid-paint can still reach the count behind its cell.
        private sealed class DetailCell
        {
            internal KitReqCell Cell;
            internal Piece.Requirement Requirement;
            internal int Need;
            internal int Bag;
            internal int Chests;
        }
        private sealed partial class EnchantCard
        {
            internal ItemDrop.ItemData Item;
            internal EnchantCardRules.Selection Selection;
            /// <summary>
            /// Set by BindItem together with Item and Selection.
            /// </summary>
            internal string PreviewStamp;
            internal readonly KitButton Main;
            internal readonly KitSection Fuse;
            internal readonly TMP_Text Status;
            private readonly TMP_Text _tier, _secondary, _cost;
            private readonly KitPanel _sockets, _bonuses, _rarity;
            private readonly KitSection _socketHeading, _bonusHeading, _rarityHeading;
            /// <summary>
            /// The _language value at the time the headings and action labels were last written;
            /// BindItem compares the two to decide whether to relabel.
            /// </summary>
            private int _labelLanguage;
            private readonly ActionRow _upgrade;
            private readonly KitButton _cut;
            private readonly GridLayoutGroup _gemGrid;
            private readonly KitGrid _steerGrid;
            private readonly List<ActionRow> _socketRows = new List<ActionRow>();
            private readonly List<ActionRow> _bonusRows = new List<ActionRow>();
            /// <summary>
            /// Ordinal comparison makes gem lookups exact and case-sensitive.
            /// </summary>
            private readonly Dictionary<string, GemCell> _gems = new Dictionary<string, GemCell>(System.StringComparer.Ordinal);
            /// <summary>
            /// One steer button per entry in SteerNames, filled in the constructor.
            /// </summary>
            private readonly KitButton[] _steers = new KitButton[SteerNames.Length];
            /// <summary>
            /// Parts are created in display order: tier text, sockets with the cut button and gem
            /// grid, bonuses with the steer grid and secondary text, rarity with the upgrade row,
            /// then fuse, status, cost and the main button. The card ends cleared.
            /// </summary>
            internal EnchantCard(KitPanel panel)
            {
                var content = panel.Content;
                _tier = CardText(content, "Rarity name");
                _tier.richText = true;
                _sockets = CardSection(content, Lang.T("crafting.enchant_sockets", "Sockets"), out _socketHeading);
                _cut = CompactButton(_sockets.Content, EnchantActionLabel(EnchantCardRules.Action.Cut),
                    () => SelectEnchantAction(new EnchantCardRules.Selection(EnchantCardRules.Action.Cut)));
                _gemGrid = CardItemGrid(_sockets.Content, "Gem choices");
                _bonuses = CardSection(content, Lang.T("crafting.enchant_bonuses", "Bonuses"), out _bonusHeading);
                _steerGrid = Kit.Grid(_bonuses.Content, 2);
                var labels = SteerLabels();
                for (int i = 0; i < _steers.Length; i++)
                {
                    // Each lambda captures its own copy of the loop index, so button i rerolls
                    // steer i; capturing i itself would give every button the value it has after
                    // the loop.
                    int steer = i;
                    // The slot comes from _enchantSelection when the button is clicked, not when
                    // the card is built.
                    _steers[i] = CompactButton(_steerGrid.Next(), labels[i], () =>
                        SelectEnchantAction(new EnchantCardRules.Selection(EnchantCardRules.Action.Reroll,
                            _enchantSelection.Slot, steer: steer)));
                }
                _secondary = CardText(_bonuses.Content, "Secondary attack");
                _rarity = CardSection(content, Lang.T("crafting.enchant_rarity", "Rarity"), out _rarityHeading);
                _upgrade = MakeRow(_rarity.Content, EnchantActionLabel(EnchantCardRules.Action.Upgrade),
                    () => SelectEnchantAction(new EnchantCardRules.Selection(EnchantCardRules.Action.Upgrade)));
                Fuse = CraftingSection(content, EnchantActionLabel(EnchantCardRules.Action.Fuse), null, false);
                Status = CardText(content, "Outcome");
                _cost = CardText(content, "Cost");
                _cost.color = Theme.TextDim;
                Main = CraftingButton(content, "", PressEnchantCard, true);
                // The language is recorded before Clear, so BindItem rewrites labels only after
                // the language actually changes.
                _labelLanguage = _language;
                Clear();
            }
            private static KitButton CompactButton(Transform parent, string label, Action click)
            {
                var button = CraftingButton(parent, label, click, false);
                button.Compact = true;
                return button;
            }
            /// <summary>
            /// Rows keep their children at preferred height instead of stretching them to the row.
            /// </summary>
            private static ActionRow MakeRow(Transform parent, string label, Action click)
            {
                var root = SurfaceRow(parent, "Enchant row", false);
                root.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = false;
                return new ActionRow
                {
                    Root = root, Text = CardText(root, "Effect"),
                    Button = CompactButton(root, label, click)
                };
            }
            /// <summary>
            /// The row is moved to its index before it is shown.
            /// </summary>
            private static void PlaceRow(ActionRow row, int index)
            {
                PlaceCardPart(row.Root, index);
                SetCardActive(row.Root, true);
            }

            private static void PlaceCardPart(Transform part, int index)
            {
                // SetSiblingIndex dirties the parent's layout, so a part already in
                // place is left alone.
                if (part.GetSiblingIndex() != index) part.SetSiblingIndex(index);
            }
            internal void ScrollToTop() { ScrollCardToTop(_tier); }
            /// <summary>
            /// The five content parts are hidden, and the action line is reset through PaintAction
            /// with empty texts and false.
            /// </summary>
            internal void Clear()
            {
                Item = null;
                foreach (var part in new Component[] { _tier, _sockets, _bonuses, _rarity, Fuse })
                    SetCardActive(part, false);
                PaintAction("", "", "", "", false);
            }
            internal void BindItem(ItemDrop.ItemData item, string tier, EnchantCardRules.Selection selection, string stamp)
            {
                // Headings and action labels are rewritten only when the language has changed
                // since the last relabel, not on every bind.
                if (_labelLanguage != _language)
                {
                    _labelLanguage = _language;
                    _socketHeading.Label = Lang.T("crafting.enchant_sockets", "Sockets");
                    _bonusHeading.Label = Lang.T("crafting.enchant_bonuses", "Bonuses");
                    _rarityHeading.Label = Lang.T("crafting.enchant_rarity", "Rarity");
                    Fuse.Label = EnchantActionLabel(EnchantCardRules.Action.Fuse);
                    _cut.Label = EnchantActionLabel(EnchantCardRules.Action.Cut);
                    _upgrade.Button.Label = EnchantActionLabel(EnchantCardRules.Action.Upgrade);
                }
                Item = item;
                Selection = selection;
                PreviewStamp = stamp;
                // Only the tier line is painted here; the other sections keep whatever visibility
                // they have.
                ShowNeedLine(_tier, tier);
            }
        }

        // The viewport places visible recipe rows absolutely and keeps only the
        // visible range wired.
        private sealed partial class CraftViewport : MonoBehaviour
        {
            /// <summary>
            /// One pooled visual that can show a recipe row, a group header or a grid line of up to
            /// four slots; Index is the line it is bound to, or -1 when unused.
            /// </summary>
            private sealed class Cell
            {
                internal RecipeRow Parts;
                internal KitSection Header;
                internal RectTransform Grid;
                internal readonly KitSlot[] Slots = new KitSlot[4];
                internal readonly RecipeControl[] Controls = new RecipeControl[4];
                internal int Index = -1;
            }
            /// <summary>
            /// The pool only grows in Paint; cells beyond the visible range stay alive but hidden.
            /// </summary>
            private readonly List<Cell> cells = new List<Cell>();
            private readonly RecipeViewportRules layout = new RecipeViewportRules();
            private RecipeRowKey[] keys = Array.Empty<RecipeRowKey>();
            /// <summary>
            /// The range [first, end) of lines painted last time; -1 marks that no range has been
            /// painted yet.
            /// </summary>
            private int first = -1, end = -1;

            // Wrapped subtext: only measured text knows how many lines it takes.
            private float SubHeight(RecipeRowKey key, float textWidth)
            {
                // A key without needs adds no subtext height.
                if (key.Needs.Length == 0) return 0f;
                // A chip strip measures each chip's count text, turns it into a chip width, and
                // counts how many lines those widths fill at textWidth to get the height.
                if (key.Chips is KitNeed[] chips && NeedStripMath.CanShow(chips))
                {
                    var widths = new float[chips.Length];
                    for (int i = 0; i < widths.Length; i++)
                        widths[i] = NeedStripMath.ChipWidth(sub.GetPreferredValues(NeedStripMath.Count(chips[i].Amount)).x);
                    return NeedStripMath.Height(NeedStripMath.LineCount(widths, textWidth));
                }
                // Otherwise the needs text is measured wrapped at textWidth with no height limit,
                // and its preferred height is used.
                return sub.GetPreferredValues(key.Needs, textWidth, float.PositiveInfinity).y;
            }

            private void LateUpdate()
            {
                // Nothing is measured or moved while Unity is in a layout or graphics rebuild
                // pass.
                if (CanvasUpdateRegistry.IsRebuildingLayout() || CanvasUpdateRegistry.IsRebuildingGraphics()) return;
                // A change in viewport width or theme re-measures all lines and marks every
                // visible cell for rebinding.
                if (width != scroll.viewport.rect.width || themeChanged)
                {
                    Measure();
                    dirty = true;
                }
                Paint();
            }
            /// <summary>
            /// Only marks the view dirty; the next LateUpdate repaints with fresh bindings.
            /// </summary>
            internal void RefreshSelection() { dirty = true; }
            internal void RevealSelected()
            {
                // FindIndex gives -1 when no key matches the selected recipe and item; then no
                // line is found and nothing scrolls.
                int selected = Array.FindIndex(keys, key => key.Recipe == _owner.m_selectedRecipe.Recipe && key.Item == _owner.m_selectedRecipe.ItemData);
                RecipeViewportRules.Line line = layout.Lines.Find(candidate => candidate.Items.Contains(selected));
                if (line == null) return;
                float y = list.Content.anchoredPosition.y;
                // Scrolls as little as possible: align the line's top when it sits above the view,
                // or its bottom when it runs below. Example: view height 300, offset 0, line Top
                // 400, Height 60 gives offset 460 - 300 = 160.
                if (line.Top < y) y = line.Top;
                if (line.Top + line.Height > y + scroll.viewport.rect.height)
                    y = line.Top + line.Height - scroll.viewport.rect.height;
                SurfaceScroll.Restore(list, new Vector2(0f, layout.Clamp(y, scroll.viewport.rect.height)));
            }
            /// <summary>
            /// Lines are anchored to the top and stretched to full width. Example: Top 120 and
            /// Height 48 give anchored y -120 and height 46, leaving a 2-unit gap below each line.
            /// </summary>
            private static void Place(RectTransform rect, RecipeViewportRules.Line line)
            {
                rect.anchorMin = new Vector2(0f, 1f); rect.anchorMax = Vector2.one;
                rect.pivot = new Vector2(.5f, 1f);
                rect.anchoredPosition = new Vector2(0f, -line.Top);
                rect.sizeDelta = new Vector2(0f, line.Height - 2f);
            }
            private void Paint()
            {
                // Only a list in the live hierarchy hosts rows.
                if (!list.gameObject.activeInHierarchy) return;
                // The offset is clamped to the content and written back only when it differs, so
                // an unchanged position is not reassigned.
                float y = layout.Clamp(list.Content.anchoredPosition.y, scroll.viewport.rect.height);
                if (list.Content.anchoredPosition.y != y)
                    list.Content.anchoredPosition = new Vector2(0f, y);
                // The visible range is [from, to) in line indices.
                int from = layout.First(y), to = layout.End(y, scroll.viewport.rect.height);
                if (!dirty && from == first && to == end) return; // same offset, same keys: same result
                // The pool grows until it holds one cell per visible line.
                while (cells.Count < to - from)
                    AddCell();
                first = from; end = to;
                // Controls are re-registered from scratch on every pass that gets past the early
                // return.
                RecipeControls.Clear();
                for (int i = 0; i < cells.Count; i++)
                {
                    var cell = cells[i];
                    int index = from + i;
                    bool used = index < to;
                    var line = used ? layout.Lines[index] : null;
                    // A used cell shows exactly one of its three visuals: a header, a grid line,
                    // or a list row; unused cells show none.
                    cell.Parts.Row.gameObject.SetActive(used && !line.Header && !grid);
                    cell.Header.gameObject.SetActive(used && line.Header);
                    cell.Grid.gameObject.SetActive(used && !line.Header && grid);
                    if (!used) { cell.Index = -1; continue; }
                    // A cell still showing the same line keeps its binding and is only
                    // registered again.
                    if (!dirty && cell.Index == index) { Register(cell, line); continue; }
                    cell.Index = index;
                    if (line.Header)
                    {
                        Place(cell.Header.Rect, line);
                        cell.Header.Label = CraftingPanelRules.Group(line.Ready);
                        cell.Header.SetMeta(line.Count.ToString());
                    }
                    else if (grid)
                    {
                        Place(cell.Grid, line);
                        for (int j = 0; j < 4; j++)
                        {
                            KitSlot slot = cell.Slots[j];
                            // Slots beyond the line's item count are hidden and skipped.
                            slot.gameObject.SetActive(j < line.Items.Count);
                            if (j >= line.Items.Count) continue;
                            int item = line.Items[j];
                            var control = cell.Controls[j];
                            BindControl(control, item);
                            slot.Icon = Icon(item);
                            slot.Dimmed = !keys[item].Ready;
                            slot.Chosen = Chosen(item);
                            slot.BindSockets(keys[item].Item as ItemDrop.ItemData);
                            RecipeTip(slot, control.Recipe, control.Item);
                            // control and item are declared inside the loop, so each handler keeps
                            // its own slot; the recipe and item are read from control at click
                            // time.
                            slot.OnClick = () => PickRecipe(control.Recipe, control.Item, true);
                            slot.OnFocus = on => { if (on) FocusedRecipe(control); };
                            slot.GetComponent<OperationNavigation>().Move = data => Navigate(item, data);
                        }
                    }
                    else
                    {
                        // A list line holds one recipe, so only its first item is used.
                        int item = line.Items[0];
                        var parts = cell.Parts;
                        RecipeRowKey key = keys[item];
                        Place((RectTransform)parts.Row.transform, line);
                        parts.Operation = null;
                        BindControl(parts.Control, item);
                        BindControl(parts.StarControl, item);
                        parts.Row.Label = key.Label;
                        parts.Row.SetNeeds(key.Chips as KitNeed[], key.Needs, !key.Ready);
                        parts.Row.Selected = Chosen(item);
                        parts.Lead.Icon = Icon(item);
                        parts.Lead.Dimmed = !key.Ready;
                        parts.Star.On = key.Favourite;
                        // Gear keeps its sockets and tier visible in the list.
                        parts.Lead.BindSockets(key.Item as ItemDrop.ItemData);
                        RecipeTip(parts.Row, parts.Control.Recipe, parts.Control.Item);
                        parts.Row.OnNavigate = data => Navigate(item, data);
                        // The navigation component is added to the star once and reused after
                        // that.
                        if (parts.Star.GetComponent<OperationNavigation>() == null)
                            parts.Star.gameObject.AddComponent<OperationNavigation>();
                        parts.Star.GetComponent<OperationNavigation>().Move = data => Navigate(item, data, true);
                        // Left and right move between the row and its star explicitly; up and down
                        // go through Navigate.
                        parts.Row.navigation = new Navigation
                        { mode = Navigation.Mode.Explicit, selectOnRight = parts.Star };
                        parts.Star.navigation = new Navigation
                        { mode = Navigation.Mode.Explicit, selectOnLeft = parts.Row };
                    }
                    Register(cell, line);
                }
                // dirty is cleared only after the full pass, so a pass that stops early repaints
                // again next frame.
                dirty = false;
                list.Touch();
            }
            private void Register(Cell cell, RecipeViewportRules.Line line)
            {
                // Header lines carry no controls.
                if (line.Header) return;
                // A grid line registers one control per item; a list row registers its row control
                // and its star control.
                if (grid) { for (int i = 0; i < line.Items.Count; i++) RecipeControls.Add(cell.Controls[i]); }
                else { RecipeControls.Add(cell.Parts.Control); RecipeControls.Add(cell.Parts.StarControl); }
            }
            private void Navigate(int index, AxisEventData data, bool star = false)
            {
                // Up is -1 and Down is +1; a column step exists only in grid mode.
                int step = data.moveDir == MoveDirection.Up ? -1 : data.moveDir == MoveDirection.Down ? 1 : 0;
                int column = grid && data.moveDir == MoveDirection.Left ? -1 : grid && data.moveDir == MoveDirection.Right ? 1 : 0;
                int target = layout.Navigate(index, column, step);
                // A negative target means there is nowhere to move, and the event is left unused.
                if (target < 0) return;
                RecipeViewportRules.Line targetLine = layout.Lines.Find(value => value.Items.Contains(target));
                float y = list.Content.anchoredPosition.y;
                // Same minimal scroll as RevealSelected, but written directly, unclamped, with
                // scroll inertia stopped first.
                if (targetLine.Top < y) y = targetLine.Top;
                if (targetLine.Top + targetLine.Height > y + scroll.viewport.rect.height)
                    y = targetLine.Top + targetLine.Height - scroll.viewport.rect.height;
                scroll.StopMovement();
                list.Content.anchoredPosition = new Vector2(0f, y);
                // The repaint is forced so the target line is bound before its control is looked
                // up.
                dirty = true;
                Paint();
                RecipeRowKey key = keys[target];
                // Select the rebuilt control for the target so focus follows the move.
                RecipeControl control = RecipeControls.Find(candidate => candidate.Recipe == key.Recipe
                    && candidate.Item == key.Item && candidate.Star == star);
                if (control != null)
                {
                    control.Control.Select();
                    FocusedRecipe(control);
                }
                // Consuming the event stops default UI navigation from moving focus a second time.
                data.Use();
            }
            private void BindControl(RecipeControl control, int index)
            {
                // Keys store recipe and item untyped, so each binding casts them back.
                control.Recipe = (Recipe)keys[index].Recipe;
                control.Item = (ItemDrop.ItemData)keys[index].Item;
            }
            private Sprite Icon(int index)
            {
                // A key with a concrete item uses that item's icon; otherwise the default icon of
                // the recipe's item is used.
                if (keys[index].Item is ItemDrop.ItemData item) return IconOf(item);
                return ItemIcons.Default(((Recipe)keys[index].Recipe).m_item);
            }
            private bool Chosen(int index)
            {
                // A key counts as chosen only when both its recipe and its item match the window's
                // selected recipe.
                return keys[index].Recipe == _owner.m_selectedRecipe.Recipe && keys[index].Item == _owner.m_selectedRecipe.ItemData;
            }
        }
    }
}
