/*
 * Builds and refreshes the crafting panel's detail column, meaning the chosen recipe's title,
 * stats, comparison, requirement cells, queue chips and the quantity-and-craft row. RenderDetail
 * builds the shell, then writes the recipe content (WriteDetailRecipe) and the button state
 * (WriteDetailState), then runs RefreshDetailState. Later passes use RefreshDetailCounts,
 * RefreshDetailControls and ShowQueue to update the same objects in place. The pieces share static
 * state: the shown recipe and upgrade item, the chosen quantity, the cached maximum and pooled
 * lists of stat rows, compare rows, requirement cells and queue chips. Pooled entries are reused
 * by index and hidden when surplus, never destroyed. QueueFree is the one place that decides
 * whether the craft button is enabled, and most refresh paths end by calling it.
 */
using System;
using System.Collections.Generic;
using CyriBex.Core;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


namespace CyriBex.Crafting
{
    /// <summary>
    /// The workbench's detail column: the chosen recipe with its stats and requirements, and a
    /// queue row above a quantity-and-craft row.
    /// </summary>
    public static partial class CraftingPanel
    {
        /// <summary>
        /// Updates the requirement cells in place without rebuilding them. It first clamps the
        /// quantity to the current maximum, then scales each requirement by that quantity: 3 per
        /// craft with a quantity of 4 gives a need of 12. It returns false only when a stored
        /// cell's UI object is missing, and true otherwise, including when there is nothing to
        /// refresh.
        /// </summary>
        private static bool RefreshDetailCounts()
        {
            Player player = Player.m_localPlayer;
            if (player == null || _detailRecipe == null) return true;
            int max = MaximumQuantity(_detailRecipe, _detailItem);
            // The third argument is true for upgrades. When clamping changes the quantity, the
            // detail key is stepped to record the new amount.
            int desired = CraftQueueRules.BoundQuantity(_quantity, max, _detailItem != null);
            if (desired != _quantity)
            {
                _quantity = desired;
                _detailKey = CraftingRefreshRules.Stepped(_detailKey, desired);
            }
            // Upgrades derive the result quality from the item's current quality. New crafts pass
            // 0.
            int quality = CraftingPanelRules.ResultQuality(_detailItem?.m_quality ?? 0);
            Inventory bag = player.GetInventory();
            for (int i = 0; i < DetailCells.Count; i++)
            {
                DetailCell cell = DetailCells[i];
                // A missing cell ends the pass at once, so cells after it keep their old numbers.
                if (cell.Cell == null) return false;
                string item = cell.Requirement.m_resItem.m_itemData.m_shared.m_name;
                int need = cell.Requirement.GetAmount(quality) * _quantity;
                int carried = bag.CountItems(item);
                int chests = CountChests(player, item);
                // A cell is rewritten only when its need, bag or chest count has moved since the
                // last pass.
                if (!CraftingRefreshRules.CountsDiffer(need, carried, chests, cell.Need, cell.Bag, cell.Chests)) continue;
                cell.Need = need;
                cell.Bag = carried;
                cell.Chests = chests;
                cell.Cell.Set(ItemIcons.Default(cell.Requirement.m_resItem), CraftingName(Localize(item)), need, carried, chests);
            }
            if (max != _detailMaximum)
            {
                _detailMaximum = max;
                // The upper bound is kept at least 1, so a maximum of 0 still gives the stepper a
                // 1..1 range.
                if (_quantityControl != null) _quantityControl.SetRange(1, Math.Max(1, max));
            }
            // Keeps the stepper showing the clamped quantity.
            if (_quantityControl != null && _quantityControl.Value != _quantity) _quantityControl.Value = _quantity;
            QueueFree(max);
            return true;
        }

        /// <summary>
        /// Decides whether the craft or queue button is enabled. While a craft runs, readiness
        /// comes from QueueRecipeReady. Otherwise it copies the native craft button's interactable
        /// state. That readiness is then combined with chest fetching, the maximum, the quantity
        /// and the queue length. The upgrader warning is shown only when an item is picked for
        /// upgrade at an upgrader station, and the final enabled state also depends on that warning
        /// and whether it is actually visible.
        /// </summary>
        private static void QueueFree(int max)
        {
            if (_owner == null || _detailCraft == null) return;
            bool busy = CraftBusy;
            bool ready = busy ? QueueRecipeReady() : _owner.m_craftButton.interactable;
            bool enabled = CraftQueueRules.ActionEnabled(busy, ChestCharge.Fetching, ready, max, _quantity, Queue.Count);
            ItemDrop.ItemData picked = _owner.m_selectedRecipe.ItemData;
            // Resolves to no station when there is no local player.
            CraftingStation at = Player.m_localPlayer == null ? null : Player.m_localPlayer.GetCurrentCraftingStation();
            bool warningNeeded = CraftingPanelRules.NeedsUpgraderWarning(picked != null, at != null && at.m_upgrader);
            ShowUpgraderWarning(warningNeeded);
            enabled = CraftingPanelRules.UpgraderCommit(enabled, warningNeeded, UpgraderWarningVisible());
            // Written only on change, so repeated refreshes leave the button untouched.
            if (_detailCraft.Interactable != enabled) _detailCraft.Interactable = enabled;
        }

        /// <summary>
        /// Redraws the queue chips from the pool. The loop runs to the larger of the shown count
        /// and the pool size. This creates missing chips on demand and hides surplus ones. Focus is
        /// handled after the redraw: if the selected object was a queue chip that is now inactive,
        /// selection moves to the last visible chip, or to the craft button when none remain.
        /// </summary>
        private static void ShowQueue()
        {
            if (_queueRow == null || _queueMore == null) return;
            int shown = CraftingLayoutRules.QueueShown(Queue.Count);
            var eventSystem = UnityEngine.EventSystems.EventSystem.current;
            // Captured before chips are hidden, so a focused chip that disappears can still be
            // detected afterwards.
            GameObject focused = eventSystem == null ? null : eventSystem.currentSelectedGameObject;
            for (int i = 0; i < shown || i < QueueChips.Count; i++)
            {
                if (i >= QueueChips.Count)
                {
                    // A fresh copy per iteration. A lambda capturing the for-loop variable itself
                    // would see its final value, and every chip would remove the wrong entry.
                    int chip = i;
                    var button = CraftingButton(_queueRow, "", () => RemoveQueued(chip), false);
                    // Inserting at the overflow label's index keeps the label after every chip.
                    button.transform.SetSiblingIndex(_queueMore.transform.GetSiblingIndex());
                    QueueChips.Add(button);
                }
                KitButton current = QueueChips[i];
                if (current == null) continue;
                if (current.gameObject.activeSelf != i < shown) current.gameObject.SetActive(i < shown);
                if (i >= shown) continue;
                var item = Queue[i];
                string label = Localize(item.Recipe.m_item.m_itemData.m_shared.m_name) + " ×" + item.Quantity + " ×";
                if (current.Label != label) current.Label = label;
            }
            // An empty overflow string hides the label.
            string more = CraftingLayoutRules.QueueOverflow(Queue.Count);
            if (_queueMore.text != more) _queueMore.text = more;
            if (_queueMore.gameObject.activeSelf != more.Length > 0) _queueMore.gameObject.SetActive(more.Length > 0);
            if (_queueRow.gameObject.activeSelf != Queue.Count > 0) _queueRow.gameObject.SetActive(Queue.Count > 0);
            _detailKey = CraftingRefreshRules.Queued(_detailKey, Queue.Count);
            // Uses the cached _detailMaximum rather than recomputing the cap.
            QueueFree(_detailMaximum);
            // Removing the chip the cursor was on would leave navigation empty — land somewhere useful.
            if (focused == null || focused.activeInHierarchy || !focused.transform.IsChildOf(_queueRow)) return;
            // Only an interactable target is selected. Otherwise selection is left as it is.
            KitButton target = shown > 0 ? QueueChips[shown - 1] : _detailCraft;
            if (target != null && target.IsInteractable()) target.Select();
        }

        private static void RemoveQueued(int index)
        {
            // The toast appears only when the removal succeeds. ShowQueue runs either way, so the
            // chips redraw even for a stale index.
            if (CraftQueueRules.Remove(Queue, index))
                SurfaceToast(Lang.T("crafting.removed_from_queue", "Removed from queue"));
            ShowQueue();
        }

        /// <summary>Puts the native multi-craft amount back.</summary>
        private static void RestoreNativeAmount()
        {
            // The restored value is written back to the owner that was changed. With no owner,
            // Restore is still called with 0 and its result is discarded.
            if (_multiOwner != null) _multiOwner.m_multiCraftAmount = NativeAmount.Restore(_multiOwner.m_multiCraftAmount);
            else NativeAmount.Restore(0);
            // Forgets the owner so a later restore cannot write into it again.
            _multiOwner = null;
        }

        /// <summary>
        /// Resets all queue state. It cancels any pending chest resume for the owner's current
        /// craft recipe, puts the native amount back, empties the queue and sets the quantity to 1.
        /// It also replaces the maximum cache and sets _detailRevision to -1, the value
        /// RefreshDetailState compares against the chest revision before redrawing. SurfaceState is
        /// then invalidated.
        /// </summary>
        private static void ClearQueue()
        {
            ChestCharge.CancelResume(_owner != null ? _owner.m_craftRecipe : null);
            RestoreNativeAmount();
            Queue.Clear();
            _quantity = 1;
            _maximum = new CraftQueueRules.QuantityCache();
            _detailRevision = -1;
            SurfaceState.Invalidate();
        }

        /// <summary>Cancel from the detail panel: drop the remaining queue and stop the running
        /// craft. The list's own values stay where the user left them.</summary>
        private static void CancelCraftQueue()
        {
            // Unlike ClearQueue, this keeps the quantity and the maximum cache and redraws the
            // queue row and detail straight away.
            ChestCharge.CancelResume(_owner != null ? _owner.m_craftRecipe : null);
            Queue.Clear();
            RestoreNativeAmount();
            ShowQueue();
            SyncDetail();
        }

        /// <summary>
        /// Decides whether a requirement gets a cell. Malformed requirements and those costing
        /// nothing at this quality are excluded. The rest are decided by whether a station is in
        /// use, whether it is an upgrader, and the requirement's upgrader-resource flag.
        /// </summary>
        private static bool ChargedRequirement(Piece.Requirement requirement, int quality, CraftingStation station)
        {
            if (requirement?.m_resItem?.m_itemData?.m_shared == null || requirement.GetAmount(quality) <= 0)
                return false;
            return CraftingPanelRules.Charged(
                station != null, station != null && station.m_upgrader, requirement.m_upgraderResource);
        }

        /// <summary>
        /// Gives the largest craftable quantity. Upgrades are fixed at 1, and a missing player or
        /// recipe gives 0. Otherwise the cache is keyed by chest revision, recipe and item and is
        /// handed a factory. That factory gives CraftQueueRules.Maximum probes, each taking a
        /// candidate count n. They test the any-one-ingredient rule, the full requirements, the
        /// output amount for n crafts, and whether the bag can hold that amount. Every probe uses
        /// quality 1.
        /// </summary>
        private static int MaximumQuantity(Recipe recipe, ItemDrop.ItemData item)
        {
            if (item != null) return 1;
            var player = Player.m_localPlayer;
            if (player == null || recipe == null) return 0;
            // Cached against the revision of inventories and chest content.
            return _maximum.Get(ChestSource.Revision(player), recipe, item,
                () =>
                {
                    // The inventory is read once per factory run and shared by the capacity probe.
                    var bag = player.GetInventory();
                    return CraftQueueRules.Maximum(
                        CostsNothing(player),
                        recipe.m_requireOnlyOneIngredient,
                        n => HoldsAnyOne(player, recipe, 1, n),
                        n => player.HaveRequirements(recipe, false, 1, n),
                        n => recipe.GetAmount(1, out _, out _, n),
                        amount => bag.CanAddItem(recipe.m_item.gameObject, amount));
                });
        }

        /// <summary>God mode or the world's NoCraftCost global key.</summary>
        private static bool CostsNothing(Player player)
            => player.NoCostCheat()
               || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost));

        /// <summary>
        /// Whether the player holds enough of any one alternative for <paramref name="times"/> crafts.
        /// </summary>
        private static bool HoldsAnyOne(Player player, Recipe recipe, int quality, int times)
        {
            // Used as the availability probe for recipes with m_requireOnlyOneIngredient. A
            // non-null first item means some alternative covers the requested number of crafts.
            return player.GetFirstRequiredItem(player.GetInventory(), recipe, quality, out _, out _, times) != null;
        }

        /// <summary>
        /// Runs the build, write and refresh steps in that order. The write steps need the objects
        /// the shell creates, and the refresh relies on the recipe and maximum they store. Nothing
        /// runs without a local player or result item data.
        /// </summary>
        private static void RenderDetail(Recipe recipe)
        {
            if (Player.m_localPlayer == null || recipe?.m_item?.m_itemData == null) return;
            BuildDetailShell();
            WriteDetailRecipe(recipe);
            WriteDetailState();
            RefreshDetailState();
        }

        /// <summary>
        /// Creates the detail column's objects and stores them in static fields that the write and
        /// refresh methods reuse. Later inserts depend on this layout. Stat rows go before the
        /// compare section, compare rows before the footer, and requirement rows straight after the
        /// Requires header. The action row is added to the detail surface beside the scroll list,
        /// so it stays out of the scrolled content. The scroll list takes the remaining height.
        /// </summary>
        private static void BuildDetailShell()
        {
            // Bare: the column inside the detail well is the only box.
            KitList scroll = Kit.List(_surfaceDetail, 0);
            scroll.Bare = true;
            scroll.GetComponent<LayoutElement>().flexibleHeight = 1;
            NoRail(scroll);
            _detailScroll = scroll;
            RectTransform body = scroll.Content;
            _detailBody = body;

            RectTransform head = DetailHead(body, out _detailIcon);
            _detailTitle = Kit.Label(body, "Recipe");
            StyleDetailTitle(_detailTitle);
            _detailRarity = CardText(body, "Rarity name");
            _detailRarity.richText = true;
            // The Track button is built only when both tracking callbacks are set. Without them
            // _detailTrack is not assigned here, and every use checks for null.
            if (TrackRequested != null && RecipeTracked != null)
            {
                _detailTrack = CraftingButton(head, Lang.T("crafting.track", "Track"), null, false);
                _detailTrack.Compact = true;
                _detailTrack.Glyph = "target";
                _detailTrack.Fit = true;
                _detailTrack.OnClick = TrackShown;
            }
            _detailFavourite = CraftingButton(head, "", () => Favourite(_detailRecipe), false);
            _detailFavourite.HoverName = Lang.T("crafting.favorite", "Favorite");
            _detailFavourite.Glyph = "star";
            _detailFavourite.Square = true;
            // Style forwards to the native variant button's click handler.
            _detailStyle = CraftingButton(body, Localize("$inventory_style"), () => _owner.m_variantButton.onClick.Invoke(), false);
            CraftingSection(body, Lang.T("crafting.stats", "Stats"));
            // Starts hidden. WriteDetailCompare shows it only when a comparison has lines.
            _detailCompare = CraftingSection(body, "");
            _detailCompare.gameObject.SetActive(false);

            RectTransform footer = SurfaceRow(body, "Detail options", true);
            _detailFooter = footer;
            _detailRequires = CraftingSection(footer, Lang.T("crafting.requires_2", "Requires"));
            // Derived from the detail width and the previous column count. RequirementCell uses it
            // to wrap cells into rows.
            _builtRequirementColumns = CraftingLayoutRules.RequirementColumns(
                _surfaceDetail.rect.width, _builtRequirementColumns);
            _detailOnlyOne = CraftingSection(footer, CraftingEnglish(PlainCraftingText(Localize("$inventory_onlyoneingredient"))), null, false);
            _detailStationNeed = CraftingLabel(footer, "Station requirement", "", TextRole.Detail, Theme.Bad);
            // Horizontal fit off: long warning text must wrap inside the card rather than
            // forcing it wider.
            _upgraderCard = Kit.Panel(_surfaceDetail, null, 280f);
            _upgraderCard.Tooltip = true;
            var cardFit = _upgraderCard.GetComponent<ContentSizeFitter>();
            if (cardFit != null) cardFit.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            var cardLayout = _upgraderCard.GetComponent<LayoutElement>();
            cardLayout.minWidth = 0f;
            cardLayout.flexibleWidth = 1f;
            cardLayout.flexibleHeight = 0f;
            _upgraderWarning = CraftingLabel(_upgraderCard.Content, "Upgrader warning", "", TextRole.Detail, Theme.Bad);
            _upgraderWarning.richText = false;
            _upgraderWarning.textWrappingMode = TextWrappingModes.Normal;
            // The warning card starts hidden. ShowUpgraderWarning toggles it from QueueFree.
            _upgraderCard.gameObject.SetActive(false);
            RectTransform actions = SurfaceRow(_surfaceDetail, "Craft action", true);
            _detailActions = actions;
            var actionSize = actions.gameObject.AddComponent<LayoutElement>();
            _actionSize = actionSize;
            _actionQuantity = true;
            actionSize.minHeight = actionSize.preferredHeight = CraftingLayoutRules.ActionHeight(Theme.ControlHeight, true);
            actionSize.flexibleHeight = 0f;
            // The stepper starts at 1..1. WriteDetailState widens the range once the maximum is
            // known.
            _quantityControl = Kit.Stepper(actions, 1, 1, 1, StepQuantity, "Max");
            (_minButton = CraftingButton(_quantityControl.transform, Lang.T("crafting.min", "Min"), () => StepQuantity(1))).Fit = true;
            var quantitySize = _quantityControl.gameObject.AddComponent<LayoutElement>();
            quantitySize.minWidth = quantitySize.preferredWidth = CraftingLayoutRules.QuantityWidth();
            quantitySize.flexibleWidth = 0f;
            _detailCraft = CraftingButton(actions, Lang.T("crafting.craft", "Craft"), StartSelected, true);
            var craftSize = _detailCraft.GetComponent<LayoutElement>();
            craftSize.minWidth = 0f;
            craftSize.preferredWidth = CraftingLayoutRules.CraftWidth;
            craftSize.flexibleWidth = 1f;
            // Cleared so WriteDetailState always creates a fresh key hint for this shell.
            _craftHint = null;
            // Cancel goes straight to the native cancel handler.
            _detailCancel = CraftingButton(footer, Lang.T("crafting.cancel", "Cancel"), () => _owner.OnCraftCancelPressed());

            // Holds the Next label, then the chips ShowQueue inserts, then the overflow label
            // last.
            _queueRow = SurfaceRow(footer, "Queue row", true);
            CraftingLabel(_queueRow, "Next", Lang.T("crafting.next", "Next"), TextRole.Detail, Theme.TextDim);
            _queueMore = CraftingLabel(_queueRow, "More", "", TextRole.Detail, Theme.TextDim);
        }

        private static void TrackShown()
        {
            Recipe recipe = _detailRecipe;
            if (recipe == null || TrackRequested == null || RecipeTracked == null) return;
            ItemDrop.ItemData item = _detailItem ?? recipe.m_item.m_itemData;
            // An already-tracked recipe is passed a quantity of 0. Otherwise the current quantity
            // is passed. The name is the upgraded item's when one is picked.
            TrackRequested(recipe.name, Localize(item.m_shared.m_name), RecipeTracked(recipe.name) ? 0 : _quantity);
        }

        /// <summary>
        /// Fills the shell for one recipe. It decides whether the recipe changed before the stored
        /// recipe and item are overwritten, and carries the quantity over through RecipeQuantity.
        /// The title uses the picker label with quality for upgrades, or appends the output count
        /// for multi-output recipes: an amount of 3 gives the name followed by ×3. Stat rows are
        /// reused through the _statsShown counter and surplus rows are hidden. The requirement
        /// cells and DetailCells are then rebuilt from the charged requirements.
        /// </summary>
        private static void WriteDetailRecipe(Recipe recipe)
        {
            Player player = Player.m_localPlayer;
            var selected = _owner.m_selectedRecipe;
            bool changedRecipe = _detailRecipe != recipe || !ReferenceEquals(_detailItem, selected.ItemData);
            _quantity = CraftingRefreshRules.RecipeQuantity(
                _detailRecipe, _detailItem, recipe, selected.ItemData, _quantity);
            _detailRecipe = recipe;
            _detailItem = selected.ItemData;
            int quality = CraftingPanelRules.ResultQuality(selected.ItemData?.m_quality ?? 0);
            ItemDrop.ItemData display = selected.ItemData ?? recipe.m_item.m_itemData;
            // Bounds the displayed quality by the item's maximum quality.
            int shownQuality = SlotMath.ShownQuality(quality, display.m_shared.m_maxQuality);
            _detailIcon.Icon = selected.ItemData != null ? IconOf(selected.ItemData) : ItemIcons.Default(recipe.m_item);
            _detailIcon.Quality = shownQuality;
            _detailIcon.BindSockets(selected.ItemData);
            RecipeTip(_detailIcon, recipe, selected.ItemData);
            string itemName = CraftingName(Localize(display.m_shared.m_name));
            _detailTitle.text = selected.ItemData != null ? CraftingPanelRules.PickerLabel(itemName, quality)
                : recipe.m_amount > 1 ? itemName + " " + CraftingColor("×" + recipe.m_amount, Theme.Text) : itemName;
            string rarity = selected.ItemData != null ? CardTier(selected.ItemData) : "";
            // The rarity line is kept only when the tier text starts with a color tag. Any other
            // text shows as empty.
            ShowNeedLine(_detailRarity, rarity.StartsWith("<color=", StringComparison.Ordinal) ? rarity : "");
            // Style is offered only for new crafts of recipes with more than one variant.
            Show(_detailStyle, recipe.m_item.m_itemData.m_shared.m_variants > 1 && selected.ItemData == null);
            _statsShown = 0;
            foreach (ItemOutputStats.Line line in ItemOutputStats.Read(display, selected.ItemData != null ? selected.ItemData.m_quality : 1, quality, Game.m_worldLevel))
            {
                // The block power label is replaced by the block armor label. Every other label is
                // passed through CraftingLabelText.
                string label = line.Label == ItemOutputStats.BlockPowerLabel
                    ? ItemOutputStats.BlockArmorLabel : CraftingLabelText(line.Label);
                if (line.Text != null) WriteStat(label, CraftingEnglish(line.Text), null, StatMath.Tone.Neutral);
                else AddDetailStat(label, line.Before, line.Value, line.Unit, selected.ItemData != null && line.Compare);
            }
            for (int i = _statsShown; i < DetailStats.Count; i++) Show(DetailStats[i], false);
            WriteDetailCompare();

            // Also stored in _detailMaximum, which WriteDetailState uses for the stepper range and
            // ShowQueue passes to QueueFree.
            int maximum = _detailMaximum = MaximumQuantity(recipe, selected.ItemData);
            _quantity = CraftQueueRules.BoundQuantity(_quantity, maximum, selected.ItemData != null);
            DetailCells.Clear();
            int shown = 0;
            // Guards against a column count of zero before it reaches the row arithmetic.
            int columns = Math.Max(1, _builtRequirementColumns);
            Piece.Requirement[] required = recipe.m_resources;
            CraftingStation station = player.GetCurrentCraftingStation();
            // Skip the REQUIREMENT, not the cell: a cell left hidden between real neighbours
            // leaves a gap in the middle of the row, however many times it is re-packed.
            for (int i = 0; required != null && i < required.Length; i++)
            {
                Piece.Requirement requirement = required[i];
                if (!ChargedRequirement(requirement, quality, station)) continue;
                ItemDrop.ItemData item = requirement.m_resItem.m_itemData;
                // Post-incrementing packs charged requirements into consecutive cells whatever
                // their index in the recipe.
                KitReqCell cell = RequirementCell(shown++, columns);
                var detail = new DetailCell { Cell = cell, Requirement = requirement,
                    Need = requirement.GetAmount(quality) * _quantity,
                    Bag = player.GetInventory().CountItems(item.m_shared.m_name),
                    Chests = CountChests(player, item.m_shared.m_name) };
                DetailCells.Add(detail);
                cell.Set(ItemIcons.Default(requirement.m_resItem), CraftingName(Localize(item.m_shared.m_name)), detail.Need, detail.Bag, detail.Chests);
                Arm(cell.transform, Utils.GetPrefabName(requirement.m_resItem.gameObject));
            }
            // Cells left over from a longer recipe are hidden rather than destroyed.
            for (int i = shown; i < RequirementCells.Count; i++) Show(RequirementCells[i], false);
            int rows = CraftingRefreshRules.CellRows(shown, columns);
            // Rows beyond the count this recipe needs are hidden.
            for (int i = 0; i < RequirementRows.Count; i++) Show(RequirementRows[i], i < rows);
            Show(_detailOnlyOne, recipe.m_requireOnlyOneIngredient);
            // The same recipe being rewritten keeps its scroll position.
            if (!changedRecipe) return;
            // A new recipe starts at the top: stop any momentum and set the position back.
            var scrollRect = _detailScroll.GetComponent<ScrollRect>();
            if (scrollRect != null) scrollRect.StopMovement();
            _detailScroll.Content.anchoredPosition = Vector2.zero;
        }

        /// <summary>The requirement cell at <paramref name="index"/>, creating wrapped rows on
        /// demand so the block takes the height the recipe asks and no more.</summary>
        private static KitReqCell RequirementCell(int index, int columns)
        {
            // An existing pooled cell is shown again and returned.
            if (index < RequirementCells.Count)
            {
                Show(RequirementCells[index], true);
                return RequirementCells[index];
            }
            int row = CraftingRefreshRules.CellRow(index, columns);
            // Rows are created until the wanted row exists. Each new row is placed directly after
            // the Requires header plus the rows already made, keeping them in order.
            while (RequirementRows.Count <= row)
            {
                RectTransform made = SurfaceRow(_detailFooter, "Requirements", false);
                made.SetSiblingIndex(_detailRequires.transform.GetSiblingIndex() + 1 + RequirementRows.Count);
                RequirementRows.Add(made);
            }
            KitReqCell cell = Kit.ReqCell(RequirementRows[row]);
            cell.ShowSourceCounts = true;
            // Lets the cell's box receive pointer events.
            cell.GetComponent<RoundedBox>().Fill.raycastTarget = true;
            RequirementCells.Add(cell);
            return cell;
        }

        /// <summary>
        /// Writes the per-recipe button state and assumes _detailRecipe is set, since its name is
        /// read at once. Upgrades hide the quantity stepper. The action reads Queue while a craft
        /// runs, and Upgrade or Craft otherwise. Cancel is shown only while busy, and the queue row
        /// is redrawn last.
        /// </summary>
        private static void WriteDetailState()
        {
            Recipe recipe = _detailRecipe;
            bool upgrading = _detailItem != null;
            if (_detailTrack != null && RecipeTracked != null) _detailTrack.On = RecipeTracked(recipe.name);
            _detailFavourite.On = Favourites().Contains(recipe.name);
            _actionQuantity = !upgrading;
            Show(_quantityControl, !upgrading);
            _quantityControl.SetRange(1, Math.Max(1, _detailMaximum));
            if (_quantityControl.Value != _quantity) _quantityControl.Value = _quantity;
            string action = CraftBusy ? Lang.T("crafting.queue", "Queue")
                : upgrading ? Lang.T("crafting.upgrade", "Upgrade") : Lang.T("crafting.craft", "Craft");
            if (_detailCraft.Label != action) _detailCraft.Label = action;
            if (_craftHint == null || _hintAction != action)
            {
                // Object.Destroy takes effect only at the end of the frame. Deactivating first
                // removes the old hint from view and layout immediately.
                if (_craftHint != null)
                {
                    _craftHint.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(_craftHint.gameObject);
                }
                // A new hint is made only when none exists or the action text changed.
                _craftHint = Kit.KeyHints(_detailActions, new[] { new[] { "A", action } }, false);
                _hintAction = action;
            }
            ShowCraftHint();
            Show(_detailCancel, CraftBusy);
            ShowQueue();
        }

        private static void StyleDetailTitle(TextMeshProUGUI title)
        {
            // Zero minimum and preferred width with flexible width 1 make long names wrap instead
            // of widening the column.
            Theme.StyleText(title, TextRole.Section);
            title.color = Theme.ItemName;
            title.richText = true;
            var size = Kit.WrapText(title);
            size.minWidth = size.preferredWidth = 0f;
            size.flexibleWidth = 1f;
        }

        /// <summary>The detail header row: the subject icon, then a flexible gap. The icon is
        /// returned through <paramref name="icon"/>.</summary>
        private static RectTransform DetailHead(Transform body, out KitSlot icon)
        {
            RectTransform head = SurfaceRow(body, "Chosen recipe", false);
            icon = Kit.Slot(head, SlotSize.Medium);
            var gap = new GameObject("Gap", typeof(RectTransform), typeof(LayoutElement));
            gap.transform.SetParent(head, false);
            var gapLayout = gap.GetComponent<LayoutElement>();
            gapLayout.minWidth = gapLayout.preferredWidth = 0f;
            gapLayout.flexibleWidth = 1f;
            return head;
        }

        /// <summary>Removes the visible ScrollRect rail from the list.</summary>
        private static void NoRail(KitList list)
        {
            var scroll = list.GetComponent<ScrollRect>();
            if (scroll != null) scroll.verticalScrollbar = null;
            // Inactive scrollbars are included, so hidden rails are destroyed as well.
            foreach (KitScrollbar rail in list.GetComponentsInChildren<KitScrollbar>(true))
                UnityEngine.Object.Destroy(rail.gameObject);
        }

        /// <summary>
        /// Formats the value with at most one decimal: 12.0 shows as 12 and 12.5 as 12.5. The
        /// signed difference such as +3 or -1.5 is shown only for upgrades whose delta is non-zero.
        /// In that case the tone comes from comparing after with before, and otherwise it stays
        /// neutral.
        /// </summary>
        private static void AddDetailStat(string label, float before, float after, string unit, bool upgrade)
        {
            float difference = CraftQueueRules.Delta(before, after);
            bool changed = upgrade && difference != 0f;
            WriteStat(label, after.ToString("0.#") + unit, changed ? difference.ToString("+0.#;-0.#") + unit : null,
                      changed ? StatMath.Compare(after, before, false) : StatMath.Tone.Neutral);
        }

        private static void WriteStat(string label, string value, string difference, StatMath.Tone tone)
        {
            KitStat row;
            // Rows are reused in order through _statsShown. New ones are inserted just before the
            // compare section.
            if (_statsShown < DetailStats.Count) row = DetailStats[_statsShown];
            else
            {
                row = Kit.Stat(_detailBody, label, value);
                row.transform.SetSiblingIndex(_detailCompare.transform.GetSiblingIndex());
                DetailStats.Add(row);
            }
            _statsShown++;
            Show(row, true);
            if (row.Label != label) row.Label = label;
            row.SetDifference(value, difference, tone);
        }

        /// <summary>
        /// Shows the comparison for the upgraded item, or for the recipe's item at the result
        /// quality. A null comparison, or one without lines, hides the section. Compare rows are
        /// pooled and inserted before the footer. Each line is toned good or bad by its Better
        /// flag.
        /// </summary>
        private static void WriteDetailCompare()
        {
            if (_detailCompare == null) return;
            ItemComparison comparison = null;
            Recipe recipe = _detailRecipe;
            if (recipe != null && recipe.m_item != null && recipe.m_item.m_itemData != null)
                comparison = ItemComparisons.For(_detailItem ?? recipe.m_item.m_itemData, CraftingPanelRules.ResultQuality(_detailItem?.m_quality ?? 0));
            int shown = comparison == null ? 0 : comparison.Lines.Count;
            Show(_detailCompare, shown > 0);
            if (shown > 0)
            {
                if (_detailCompare.Label != comparison.Heading)
                    _detailCompare.Label = comparison.Heading;
                _detailCompare.SetMeta(CraftingName(comparison.Name));
            }
            for (int i = 0; i < shown || i < CompareRows.Count; i++)
            {
                if (i >= CompareRows.Count)
                {
                    KitStat row = Kit.Stat(_detailBody, "", "");
                    row.transform.SetSiblingIndex(_detailFooter.GetSiblingIndex());
                    CompareRows.Add(row);
                }
                KitStat current = CompareRows[i];
                Show(current, i < shown);
                if (i >= shown) continue;
                ComparisonLine line = comparison.Lines[i];
                string label = CraftingLabelText(line.Label);
                if (current.Label != label) current.Label = label;
                current.SetDifference(CraftingEnglish(line.Text), null,
                                      line.Better ? StatMath.Tone.Good : StatMath.Tone.Bad);
            }
        }

        /// <summary>
        /// Refreshes the controls without rewriting the recipe. It updates the station-requirement
        /// line, the enabled state, the action label, the stepper's interactability and the Min
        /// button. Min is disabled when the quantity is already 1. Unlike ShowQueue, it passes a
        /// freshly looked-up maximum to QueueFree.
        /// </summary>
        private static void RefreshDetailControls()
        {
            if (_owner == null || _detailCraft == null) return;
            var selected = _owner.m_selectedRecipe;
            Player player = Player.m_localPlayer;
            if (_detailStationNeed != null && selected.Recipe != null && player != null)
                ShowNeedLine(_detailStationNeed, RecipeStationNeed(selected.Recipe, CraftingPanelRules.ResultQuality(selected.ItemData?.m_quality ?? 0), player));
            bool busy = CraftBusy;
            // Station changes can change the cap too, not just resource counts or chests.
            QueueFree(MaximumQuantity(selected.Recipe, selected.ItemData));
            string baseAction = busy ? Lang.T("crafting.queue", "Queue")
                : selected.ItemData != null ? Lang.T("crafting.upgrade", "Upgrade") : Lang.T("crafting.craft", "Craft");
            if (_detailCraft.Label != baseAction) _detailCraft.Label = baseAction;
            if (!_quantityControl.Interactable) _quantityControl.Interactable = true;
            if (_minButton != null && _minButton.Interactable != _quantity > 1)
                _minButton.Interactable = _quantity > 1;
            RefreshCraftProgress();
        }

        /// <summary>
        /// Controls are refreshed on every call. The full SyncDetail runs only when the chest
        /// revision or the busy flag differs from the stored pair, and both are stored first.
        /// </summary>
        private static void RefreshDetailState()
        {
            if (_owner == null || _detailCraft == null) return;
            RefreshDetailControls();
            bool busy = CraftBusy;
            if (_owner.m_selectedRecipe.Recipe == null) return;
            var player = Player.m_localPlayer;
            if (player == null) return;
            // Redraw only when the chest revision or busyness changed.
            int revision = ChestSource.Revision(player);
            if (_detailRevision == revision && _detailBusy == busy) return;
            _detailRevision = revision;
            _detailBusy = busy;
            SyncDetail();
        }

    }
}
