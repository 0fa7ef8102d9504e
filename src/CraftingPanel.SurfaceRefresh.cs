/*
 * Keeps the crafting panel's own surface in step with the game's InventoryGui and the local
 * player. RefreshSurface is the central pass. It reads the current station, updates the labels,
 * the repair and PvP controls and the tab visibility and locks. It then hands off to the operation
 * surface, refreshes only the detail, or rebuilds the recipe row keys and the list. Needs builds
 * each unready recipe's requirement text, kept by NeedsKept per chest revision. BuildSurfaceDetail
 * tears the detail down and rebuilds it, with HeldIndex and HoldAgain carrying gamepad focus
 * across the rebuild. PlaceHost, PlaceReadyFilter and FixedCraftChrome size and place the host
 * panel over the game's crafting cell, and ListMade records a content snapshot through Look
 * whenever the game rebuilds its recipe list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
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
        /// force is handed to SurfaceState.NeedsFullPass, so it only matters once the early exits,
        /// the tab fallback and the operation tabs have been passed.
        /// </summary>
        private static void RefreshSurface(bool force = false)
        {
            // Every later step dereferences _owner, the list and the labels, so the pass stops
            // unless the crafting strip is active, the list slot is visible in the hierarchy and
            // SurfaceState is ready.
            if (_owner == null || _hostStrip == null || _hostStrip.Active != "crafting" || _surfaceList == null || _listSlot == null ||
                !_listSlot.gameObject.activeInHierarchy || !SurfaceState.Ready)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            // With no player the station stays null, which the rules below treat as crafting by
            // hand: crafts becomes true and upgrader false.
            CraftingStation station = player == null ? null : player.GetCurrentCraftingStation();
            _stationLabel.text = CraftingLayoutRules.StationTitle(station == null ? null : CraftingName(Localize(station.m_name)));
            // The bool tells StationLevel whether a station exists; level 0 is passed when none
            // does.
            _stationLevelLabel.text = CraftingLayoutRules.StationLevel(station != null, station == null ? 0 : station.GetLevel(true));
            _stationLevelLabel.color = Theme.TextDim;
            // Records which player the availability belongs to; UpdateHandRepair enables the
            // button only while this is still the same object as the current local player.
            _handRepairPlayer = player;
            _handRepairAvailable = HandRepair.Available(player);

            // Must run before repairable is read, since it may switch the game's repair button on
            // and set its interactable state.
            UpdateHandRepair(_owner);
            bool repairable = _owner.m_repairButton != null && _owner.m_repairButton.interactable && _owner.m_repairButton.gameObject.activeSelf;
            // Each control property here is written only when it differs, so a refresh with
            // nothing new leaves the controls as they are.
            if (_repairAll.Interactable != repairable) { _repairAll.Interactable = repairable; }
            // When nothing can be repaired, the button stops accepting the pointer, so the
            // cost hover takes the pointer instead.
            _repairCostHover.GetComponent<Image>().raycastTarget = !repairable;
            string reason;
            // Describe also fills reason. The reason reaches the label only when nothing is
            // repairable, because Label gets null otherwise, while the cost text always becomes
            // the hover of both the button and the cost hover.
            string repairCost = HandRepair.Describe(player, out reason);
            string repairLine = HandRepairRules.Label(repairable ? null : reason);
            if (_repairAll.Label != repairLine) { _repairAll.Label = repairLine; }
            _repairAll.HoverName = repairCost;
            Kit.HoverName(_repairCostHover, repairCost);
            // Without a player, PvP shows as off and the toggle is disabled on the next lines.
            _pvp.SetValueWithoutNotify(player != null && player.IsPVPEnabled());
            bool canSwitchPvp = player != null && player.CanSwitchPVP();
            if (_pvp.Interactable != canSwitchPvp) { _pvp.Interactable = canSwitchPvp; }

            // The upgrade lock is asked with true as its third argument, the rune lock with
            // HasProvider(), so only the rune tab depends on a provider.
            bool upgradeLocked = CraftingPanelRules.TabLocked("Upgrade", station != null, true);
            if (_upgradeTab.Locked != upgradeLocked) { _upgradeTab.Locked = upgradeLocked; }
            bool runesLocked = CraftingPanelRules.TabLocked("Runes", station != null, HasProvider());
            if (_runeTab.Locked != runesLocked) { _runeTab.Locked = runesLocked; }

            // These four flags feed every visibility rule below; with no station they are false,
            // true, false and whatever GearStation returns for null.
            bool atStation = station != null;
            bool crafts = station == null || station.m_hasCraftTab;
            bool upgrader = station != null && station.m_upgrader;
            bool gearStation = GearStation(station);
            bool craftTab = CraftingPanelRules.CraftShown(atStation, crafts);
            if (_craftTab.gameObject.activeSelf != craftTab) { _craftTab.gameObject.SetActive(craftTab); }
            bool upgradeTab = CraftingPanelRules.UpgradeShown(atStation, crafts, upgrader, gearStation);
            if (_upgradeTab.gameObject.activeSelf != upgradeTab) { _upgradeTab.gameObject.SetActive(upgradeTab); }
            // Recycle and Runes share one rule, so they always appear or vanish together.
            bool ops = CraftingPanelRules.OperationTabsShown(upgrader, gearStation);
            if (_recycleTab.gameObject.activeSelf != ops) { _recycleTab.gameObject.SetActive(ops); }
            if (_runeTab.gameObject.activeSelf != ops) { _runeTab.gameObject.SetActive(ops); }
            // A hidden tab falls back to another one: SurfaceTab opens it.
            string fallback = CraftingPanelRules.TabWhenHidden(_surfaceTab, atStation, crafts, upgrader, gearStation);
            if (fallback != null)
            {
                SurfaceTab(fallback);
                // The rest of this pass was for the tab that is now hidden, so it is abandoned
                // here.
                return;
            }
            if (_favouritesButton.On != _favouritesOnly) { _favouritesButton.On = _favouritesOnly; }
            OpenTab(_craftTab, "Craft");
            OpenTab(_upgradeTab, "Upgrade");
            OpenTab(_recycleTab, "Recycle");
            OpenTab(_runeTab, "Runes");

            // The "Ready" chip follows _readyOnly; every other chip is on when its value equals
            // _category. Null chips are skipped.
            foreach (KeyValuePair<KitChip, string> chip in SurfaceChips)
            {
                if (chip.Key == null)
                {
                    continue;
                }
                bool on = chip.Value == "Ready" ? _readyOnly : chip.Value == _category;
                if (chip.Key.On != on) { chip.Key.On = on; }
            }
            // The recycle and rune tabs have their own surface; the recipe list below serves the
            // other tabs.
            if (_surfaceTab == "Recycle" || _surfaceTab == "Runes")
            {
                RefreshOperationSurface();
                return;
            }
            int recipeIndex = _owner.GetSelectedRecipeIndex(false);
            // When no full pass is needed the rows stay as they are and only the detail state is
            // refreshed.
            if (!SurfaceState.NeedsFullPass(force, recipeIndex))
            {
                RefreshDetailState();
                return;
            }
            HashSet<string> favourites = Favourites();
            // Recipes without an item, and those whose name starts with RecycleRecipePrefix, are
            // left out, so they never get a row.
            InventoryGui.RecipeDataPair[] pairs = _owner.m_availableRecipes.Where(p =>
                p.Recipe != null && p.Recipe.m_item != null && !p.Recipe.name.StartsWith(RecycleRecipePrefix, StringComparison.Ordinal)).ToArray();
            // Readiness is worked out once per pair and used both for the needs text and for the
            // row key.
            bool[] ready = pairs.Select(RecipeReady).ToArray();
            SurfaceState.Keep(recipeIndex);

            RecipeControl selected = null;
            foreach (RecipeControl entry in RecipeControls) { if (IsSelected(entry.Control)) { selected = entry; break; } }
            // The selected control's recipe, item and star are copied into a fresh RecipeControl,
            // so the match after the rows are shown again does not depend on the old entry.
            RecipeControl refocus = selected == null ? null : new RecipeControl
            {
                Recipe = selected.Recipe,
                Item = selected.Item,
                Star = selected.Star
            };
            Tuple<string, string, string, bool, bool, bool> viewKey =
                CraftingPanelRules.ViewKey(_surfaceTab, _search, _category, _favouritesOnly, _readyOnly, _gridView);
            // SameRecipeView compares the previous key and station with the new ones, so it must
            // run before the next lines overwrite them.
            bool sameView = CraftingPanelRules.SameRecipeView(_surfaceViewKey, viewKey, _surfaceViewStation, station);
            // Stations are compared by reference, so a different station object counts as another
            // station.
            bool otherStation = !ReferenceEquals(_surfaceViewStation, station);
            _surfaceViewKey = viewKey;
            _surfaceViewStation = station;
            RecipeRowKey[] keys = new RecipeRowKey[pairs.Length];
            object needChips = null;
            // Kept texts depend on the station, since ChargedRequirement is checked against it,
            // and on the language, so a change of either empties NeedsKept.
            if (!ReferenceEquals(_needsStation, station) || _needsLanguage != _language) { NeedsKept.Clear(); _needsStation = station; _needsLanguage = _language; }
            // Begin and End bracket the loop, so every Needs call of this pass goes through one
            // NeedsKept session.
            NeedsKept.Begin();
            for (int i = 0; i < pairs.Length; i++)
            {
                // Reset each time so a row that skips Needs, in grid view or when ready, carries
                // null rather than the previous row's chips.
                needChips = null;
                // Grid view and ready recipes get no needs text; grid view also gets an empty
                // label.
                string needsRow = _gridView || ready[i] ? "" : Needs(pairs[i], player, out needChips);
                keys[i] = new RecipeRowKey(pairs[i].Recipe, pairs[i].ItemData, ready[i],
                    favourites.Contains(pairs[i].Recipe.name), _gridView ? "" : CraftingPanelRules.RecipeLabel(
                        CraftingName(Localize(pairs[i].Recipe.m_item.m_itemData.m_shared.m_name)), pairs[i].Recipe.m_amount),
                    needsRow, needChips);
            }
            NeedsKept.End();
            // Rows are rebuilt when ListState reports a different view key or keys, or when the
            // recipe rows are not shown at the moment.
            bool resort = ListState.Changed(viewKey, keys) || !RecipeRowsShown();
            // A different view opens at the top, not at wherever the last one was scrolled.
            Vector2 listScroll = sameView ? _surfaceList.Content.anchoredPosition : Vector2.zero;
            // The count ignores the query and reports the rows of this pass through the captured
            // keys array.
            _surfaceSearch.HitCount = query => keys.Length;
            RectTransform selectedRow;
            // Only a resort rebuilds the viewport; both branches then select the current row in
            // place and get its RectTransform back.
            if (resort)
            {
                _craftViewport.Show(keys, _gridView);
                selectedRow = SelectInPlace();
            }
            else
            {
                selectedRow = SelectInPlace();
            }
            SyncDetail();
            // Focus and scroll are restored only after a rebuild or a change of view; otherwise
            // the user's place stays untouched.
            if (resort || !sameView)
            {
                if (refocus != null)
                {
                    // The match needs the same recipe, the same item object and the same star; a
                    // matched control is selected only when it is interactable.
                    RecipeControl entry = RecipeControls.Find(e => e.Recipe == refocus.Recipe && ReferenceEquals(e.Item, refocus.Item) && e.Star == refocus.Star);
                    if (entry != null && entry.Control.IsInteractable()) { entry.Control.Select(); }
                }
                SurfaceScroll.Restore(_surfaceList, listScroll);
            }
            InventoryGui.RecipeDataPair current = _owner.m_selectedRecipe;
            // ShouldFollow gets the station, recipe and item as one tuple; FollowRecipe then
            // weighs it with the view and station changes and whether a row was found.
            bool autoFollow = Follow.ShouldFollow(Tuple.Create(station, current.Recipe, current.ItemData));
            if (CraftingPanelRules.FollowRecipe(sameView, otherStation, selectedRow != null, autoFollow))
            {
                SurfaceScroll.Follow(_surfaceList, selectedRow);
            }
        }

        /// <summary>The station requirement still unmet, translated, with the station's
        /// own name translated inside it too.</summary>
        private static string RecipeStationNeed(Recipe recipe, int quality, Player player)
        {
            // The quality decides both the required station and the level it needs.
            CraftingStation required = recipe.GetRequiredStation(quality);
            CraftingStation current = player.GetCurrentCraftingStation();
            string needName = required == null ? null : required.m_name;
            string need = CraftingLayoutRules.StationNeed(needName, recipe.GetRequiredStationLevel(quality),
                current == null ? null : current.m_name, current == null ? 0 : current.GetLevel(true), current != null && current.m_upgrader, CostsNothing(player));
            // An empty need is returned as is. Otherwise the station's raw name inside the text is
            // swapped for its translated display name before the whole text is localized and
            // passed through CraftingEnglish.
            return need.Length == 0 ? need : CraftingEnglish(Localize(need.Replace(needName, CraftingName(Localize(needName)))));
        }

        /// <summary>What the recipe still needs, as text; <c>chips</c> receives the kept
        /// requirement chips, or null.</summary>
        private static string Needs(InventoryGui.RecipeDataPair pair, Player player, out object chips)
        {
            chips = null;
            // No player or recipe gives empty text and null chips.
            if (player == null || pair.Recipe == null)
            {
                return "";
            }
            // A pair without item data counts as quality 0 before ResultQuality maps it.
            int quality = CraftingPanelRules.ResultQuality(pair.ItemData == null ? 0 : pair.ItemData.m_quality);
            string stationNeed = RecipeStationNeed(pair.Recipe, quality, player);
            // A missing station wins over materials: such a recipe shows only the station need.
            if (stationNeed.Length > 0)
            {
                return stationNeed;
            }
            // A craftable recipe, or a player for whom crafting costs nothing, needs no text and
            // gets no chips.
            if (pair.CanCraft || CostsNothing(player))
            {
                return "";
            }
            // Texts are kept per recipe, item and quality for one revision of the chests.
            NeedsKey key = new NeedsKey(pair.Recipe, pair.ItemData, quality);
            int revision = ChestSource.Revision(player);
            // On a hit, both the text and the chips come back from NeedsKept and nothing is
            // counted.
            if (NeedsKept.TryKept(key, revision, out string kept, out chips))
            {
                return kept;
            }
            // One count per item per revision, inventory and chests together.
            if (_haveRevision != revision)
            {
                // Counts survive from recipe to recipe within one revision, so a material shared
                // by several recipes is counted once.
                HaveCounts.Clear();
                _haveRevision = revision;
            }
            // Four lists are filled in step, one entry per charged requirement at the same index,
            // and reused between calls.
            NeedNames.Clear();
            NeedLacking.Clear();
            NeedHave.Clear();
            NeedItems.Clear();
            Piece.Requirement[] requirements = pair.Recipe.m_resources;
            CraftingStation currentStation = player.GetCurrentCraftingStation();
            for (int r = 0; requirements != null && r < requirements.Length; r++)
            {
                Piece.Requirement requirement = requirements[r];
                // Requirements ChargedRequirement rejects at this quality and station appear
                // nowhere in the text or chips.
                if (!ChargedRequirement(requirement, quality, currentStation)) { continue; }
                string name = requirement.m_resItem.m_itemData.m_shared.m_name;
                if (!HaveCounts.TryGetValue(name, out int have))
                {
                    HaveCounts[name] = have = player.GetInventory().CountItems(name) + CountChests(player, name);
                }
                NeedNames.Add(name);
                NeedItems.Add(requirement.m_resItem.m_itemData);
                // Never below zero: needing 5 with 3 held gives 2; with 8 held it gives 0.
                NeedLacking.Add(Math.Max(0, requirement.GetAmount(quality) - have));
                NeedHave.Add(have);
            }
            // Keep stores the result under key and revision, builds text and chips through
            // WriteNeeds and WriteChips, and returns the text.
            return NeedsKept.Keep(key, revision, NeedLacking, WriteNeeds, WriteChips, out chips);
        }

        /// <summary>
        /// Reacts to a new selection; when PickNeedsRows reports that rows must be built first, a
        /// forced full refresh does the job instead.
        /// </summary>
        private static void ShowSelection()
        {
            if (_surfaceList == null || _hostStrip == null || _hostStrip.Active != "crafting") { return; }
            if (CraftingPanelRules.PickNeedsRows(SurfaceState.Rendered, RecipeRowsShown(), _surfaceTab))
            {
                RefreshSurface(true);
                return;
            }
            int selectedIndex = _owner.GetSelectedRecipeIndex(false);
            // The index is recorded on SurfaceState before the row is selected in place and the
            // detail synced.
            SurfaceState.Selected = selectedIndex;
            SelectInPlace();
            SyncDetail();
            InventoryGui.RecipeDataPair pick = _owner.m_selectedRecipe;
            if (Follow.ShouldFollow(Tuple.Create(Player.m_localPlayer?.GetCurrentCraftingStation(), pick.Recipe, pick.ItemData)))
            {
                _craftViewport?.RevealSelected();
            }
        }

        // The current recipe's result, cost and actions, destroyed and rebuilt on every
        // recipe change.
        private static void BuildSurfaceDetail()
        {
            // keepView needs an existing detail scroll, the same recipe and the very same item
            // object.
            Recipe recipe = _owner.m_selectedRecipe.Recipe;
            bool keepView = _detailScroll != null && _detailRecipe == recipe && ReferenceEquals(_detailItem, _owner.m_selectedRecipe.ItemData);
            Vector2 reading = keepView ? _detailScroll.Content.anchoredPosition : Vector2.zero;
            // Which control of the detail has the gamepad, so a rebuild of the same shape
            // hands it straight back.
            int gamepadIndex = HeldIndex(_surfaceDetail);
            foreach (Transform child in _surfaceDetail)
            {
                if (!IsOverlay(child))
                {
                    // Object.Destroy only takes effect later in the frame, so each child is
                    // deactivated first and vanishes at once; overlays are kept.
                    child.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(child.gameObject);
                }
            }
            ForgetDetailParts();
            if (recipe == null)
            {
                ShowEmptyDetail();
                return;
            }
            _detailRevision = ChestSource.Revision(Player.m_localPlayer);
            // Busy while the game's craft timer is zero or above.
            _detailBusy = _owner.m_craftTimer >= 0f;
            RenderDetail(recipe);
            _detailKey = CurrentDetailKey();
            _detailStanding = _detailCraft != null;
            _detailScale = _owner.m_crafting.lossyScale.x;
            // Runs after RenderDetail, so the index points into the new selectables.
            HoldAgain(_surfaceDetail, gamepadIndex);
            // A rebuild of the same recipe hands the reading place back.
            if (_detailScroll != null && keepView) { SurfaceScroll.Restore(_detailScroll, reading); }
        }

        // The index of the selectable under a root that holds gamepad focus, or -1 when
        // the gamepad is not active or none of them holds it. Counted over every
        // selectable under the root rather than just its children.
        private static int HeldIndex(Transform root)
        {
            EventSystem events = EventSystem.current;
            if (!ZInput.IsGamepadActive() || events == null || events.currentSelectedGameObject == null || root == null)
            {
                return -1;
            }
            // Only active selectables count, in hierarchy order; HoldAgain gathers them the same
            // way, so the index lines up when the shape is unchanged.
            Selectable[] all = root.GetComponentsInChildren<Selectable>(false);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].gameObject == events.currentSelectedGameObject)
                {
                    return i;
                }
            }
            return -1;
        }

        // The same position again; when there are fewer selectables now, the last one
        // takes the hold.
        private static void HoldAgain(Transform root, int index)
        {
            if (index < 0 || root == null)
            {
                return;
            }
            Selectable[] all = root.GetComponentsInChildren<Selectable>(false);
            // With index 5 and three selectables, the third one is picked; with none, nothing is.
            Selectable again = all.Length == 0 ? null : all[Math.Min(index, all.Length - 1)];
            // A control that is not interactable receives nothing, and the focus is left as it is.
            if (again != null && again.IsInteractable())
            {
                again.Select();
            }
        }

        // Repairs as long as the game has repairable items, at most once per item.
        private static void RepairAll()
        {
            if (_owner == null)
            {
                return;
            }
            List<ItemDrop.ItemData> items = Player.m_localPlayer?.GetInventory().GetAllItems();
            if (items == null)
            {
                return;
            }
            // With hand repair, the whole job goes to HandRepair.RepairAll.
            if (HandRepair.Personal(Player.m_localPlayer))
            {
                HandRepair.RepairAll(Player.m_localPlayer);
            }
            else
            {
                // The bound is the item count taken at the start. With 10 items and 2 repairable
                // ones, the loop presses up to 10 times but stops once HaveRepairableItems turns
                // false.
                for (int count = items.Count, i = 0; i < count && _owner.HaveRepairableItems(); i++)
                {
                    _owner.OnRepairPressed();
                }
            }
            // Forced refresh so the repair button, label and cost take in the new state.
            OperationsStale();
            RefreshSurface(true);
        }

        // With hand repair, the repair button is shown and enabled while the player may
        // repair and holds nothing on the cursor.
        private static void UpdateHandRepair(InventoryGui gui)
        {
            Player player = Player.m_localPlayer;
            // The game's button is left alone unless the option is on, hand repair is personal for
            // this player and the button exists.
            if (_enabled == null || !_enabled.Value || !HandRepair.Personal(player) || gui.m_repairButton == null)
            {
                return;
            }
            gui.m_repairButton.gameObject.SetActive(true);
            // _handRepairPlayer and _handRepairAvailable are set by RefreshSurface; a different
            // player object, or an item held on the cursor, disables the button.
            gui.m_repairButton.interactable = ReferenceEquals(_handRepairPlayer, player) && _handRepairAvailable && gui.m_dragItem == null;
            // The glow is shown exactly while the button is interactable.
            gui.m_repairButtonGlow.gameObject.SetActive(gui.m_repairButton.interactable);
        }

        // The panel's fixed height: the head, the body's padding, every active row but
        // the recipe columns, and the spacing between the rows.
        private static float FixedCraftChrome()
        {
            float chrome = LayoutUtility.GetPreferredHeight(_hostPanel.Head) + 1f;
            VerticalLayoutGroup vertical = _hostBodyLayout;
            chrome += vertical.padding.vertical;
            int active = 0;
            foreach (RectTransform child in _hostPanel.Content)
            {
                if (!child.gameObject.activeSelf)
                {
                    continue;
                }
                // Only the recipe columns are left out, since PlaceHost sets their height from the
                // measured viewport.
                if (child.name != "Recipe columns")
                {
                    chrome += LayoutUtility.GetPreferredHeight(child);
                }
                // The columns' row counts for the spacing too.
                active++;
            }
            // N active rows have N-1 gaps: four rows with spacing 6 add 18. The Max guards zero
            // rows.
            return chrome + Mathf.Max(0, active - 1) * vertical.spacing;
        }

        // Every size the page depends on, in one tuple.
        private static void ObservePageGeometry()
        {
            if (_listSlot == null || _detailSlot == null || _hostCanvas == null)
            {
                return;
            }
            RectTransform reference = (RectTransform)_hostCanvas.transform;
            // The list and detail slot sizes, the canvas size and scale and the language go
            // together with the current frame number.
            Pages.ObserveGeometry((_listSlot.rect.size, _detailSlot.rect.size, reference.rect.size, reference.lossyScale, _language),
                Time.frameCount);
        }

        // Ready sits in the category row while that row has room for the whole set, and in
        // the search row otherwise; the search box is wider while Ready is not beside it.
        private static void PlaceReadyFilter()
        {
            // The dirty flag is cleared only once a positive width is measured, so a call before
            // layout, at width 0, is tried again later.
            if (!_filterPlacementDirty || _categoryFilters == null || _readyFilter == null || _filterSearchRow == null)
            {
                return;
            }
            FilterMeasures.Clear();
            foreach (KitChip chip in SurfaceChips.Keys)
            {
                // Preferred widths of the chips in SurfaceChips, in dictionary order, for
                // ReadyOnCategoryRow.
                FilterMeasures.Add(LayoutUtility.GetPreferredWidth((RectTransform)chip.transform));
            }
            // The row may be no wider than the host panel minus 32.
            float width = Mathf.Min(((RectTransform)_categoryFilters.transform).rect.width, ((RectTransform)_hostPanel.transform).rect.width - 32f);
            if (width <= 0f)
            {
                return;
            }
            _filterPlacementDirty = false;
            bool onCategoryRow = CraftingLayoutRules.ReadyOnCategoryRow(width, FilterMeasures);
            _surfaceSearch.GetComponent<LayoutElement>().minWidth = onCategoryRow ? CraftingLayoutRules.MinSearch : CraftingLayoutRules.MinSearchBeside;
            Transform row = onCategoryRow ? _categoryFilters.transform : _filterSearchRow;
            // Reparenting happens only when the row changes; SetAsLastSibling then puts Ready at
            // the end of its new row.
            if (_readyFilter.transform.parent == row)
            {
                return;
            }
            _readyFilter.transform.SetParent(row, false);
            _readyFilter.transform.SetAsLastSibling();
        }

        private static void PlaceHost()
        {
            // The filter row is placed first, even when the host panel itself cannot be placed
            // yet.
            PlaceReadyFilter();
            if (_owner == null || _hostPanel == null) { return; }
            RectTransform crafting = _owner.m_crafting;
            if (_hostCanvas == null) { return; }
            RectTransform reference = (RectTransform)_hostCanvas.transform;
            // The inventory panel beside the window.
            RectTransform player = _owner.m_player;
            ObservePageGeometry();
            var measurement = (canvasSize: reference.rect.size, canvasScale: reference.lossyScale,
                cellSize: crafting.rect.size, cellPosition: crafting.position, cellScale: crafting.lossyScale,
                playerPosition: player != null ? player.position : Vector3.zero, playerSize: player != null ? player.rect.size : Vector2.zero,
                playerScale: player != null ? player.lossyScale : Vector3.one, language: _language,
                topInset: CyriBex.UI.SideColumn.TopInset, leftEdge: CyriBex.UI.SideColumn.LeftEdge,
                zoom: CyriBex.UI.SideColumn.Zoom, rightMargin: CyriBex.UI.SideColumn.RightMargin);
            // Nothing is recomputed while every measured value equals the last placement and no
            // remeasure is pending.
            if (_hostPlaced && _hostPlacement == measurement && !_hostMeasureDirty)
            {
                return;
            }
            // GetWorldCorners returns bottom-left, top-left, top-right and bottom-right, so
            // corners 0, 1 and 2 give the canvas bounds in the cell's own space.
            reference.GetWorldCorners(HostCorners);
            float cellTop = crafting.InverseTransformPoint(HostCorners[1]).y, cellBottom = crafting.InverseTransformPoint(HostCorners[0]).y;
            float cellRight = crafting.InverseTransformPoint(HostCorners[2]).x, cellLeft = crafting.InverseTransformPoint(HostCorners[0]).x;
            // Without an inventory panel, its right edge falls back to the canvas's left edge.
            float inventoryRight = cellLeft;
            if (_owner.m_player != null)
            {
                _owner.m_player.GetWorldCorners(HostCorners);
                inventoryRight = crafting.InverseTransformPoint(HostCorners[2]).x;
            }
            // Item9 is the language in the tuple; the chrome is remeasured only when dirty, at
            // first placement or after a language change.
            if (_hostMeasureDirty || !_hostPlaced || measurement.language != _hostPlacement.Item9)
            {
                _hostMeasureDirty = false;
                _hostChrome = FixedCraftChrome();
            }
            // Zoom is held to 0.1..1, and room is divided by it because the panel is scaled by it:
            // 600 units of room at zoom 0.5 allow a 1200-unit panel.
            float corrected = Mathf.Clamp(measurement.zoom, 0.1f, 1f);
            float batchStep = BatchStep * corrected;
            CraftingLayoutRules.WindowMeasurement sizes = CraftingLayoutRules.Measure(0, 0f, _hostChrome, 0f, 0f,
                (cellTop - cellBottom - CraftingLayoutRules.HudBand() - batchStep - 8f - measurement.topInset) / corrected);
            float right = cellRight - measurement.rightMargin;
            float trailWidth = (cellRight - cellLeft - 16f) / corrected;
            float width;
            // With a left edge set, HostSpan decides width and right from that edge in cell space.
            // Otherwise the width fits between the inventory's right edge plus 12 and the right
            // margin, at least NeededHost and at most trailWidth, which wins if they clash.
            if (measurement.leftEdge.HasValue)
            {
                (width, right) = CraftingLayoutRules.HostSpan(
                    crafting.InverseTransformPoint(new Vector3(measurement.leftEdge.Value, crafting.position.y, crafting.position.z)).x,
                    right, crafting.rect.width, corrected, CraftingLayoutRules.NeededHost(), trailWidth);
            }
            else
            {
                width = _owner.m_player != null ? Mathf.Min(crafting.rect.width, (right - inventoryRight - 12f) / corrected) : crafting.rect.width;
                width = Mathf.Min(Mathf.Max(CraftingLayoutRules.NeededHost(), width), trailWidth);
            }
            float top = CraftingLayoutRules.HostTop(cellTop - batchStep - measurement.topInset, sizes.Height * corrected, cellTop, cellBottom);
            RectTransform rect = (RectTransform)_hostPanel.transform;
            // The position is taken from the cell's top-right corner, matching the anchors and
            // pivot set below.
            Vector2 size = new Vector2(width, sizes.Height), position = new Vector2(right - crafting.rect.xMax, top - crafting.rect.yMax);
            // Taken before sizeDelta is written, so it tells whether this call changes the size.
            bool changed = rect.sizeDelta != size;
            if (_surfaceColumns != null && _surfaceColumns.gameObject.activeInHierarchy)
            {
                // The recipe columns take the measured viewport height.
                LayoutElement columns = _surfaceColumnsSize;
                // A new viewport height counts as a size change too.
                changed |= !Mathf.Approximately(columns.preferredHeight, sizes.Viewport);
                if (columns.minHeight != 0f ) { columns.minHeight = 0f; }
                if (columns.preferredHeight != sizes.Viewport) { columns.preferredHeight = sizes.Viewport; }
                if (columns.flexibleHeight != 0f ) { columns.flexibleHeight = 0f; }
            }
            Vector3 scale = Vector3.one * corrected;
            // Movement also covers a new position or scale, and it decides whether the screen
            // windows are invalidated.
            bool moved = changed || rect.anchoredPosition != position || rect.localScale != scale;
            if (rect.localScale != scale) { rect.localScale = scale; }
            // Anchored and pivoted at the top right corner of the cell.
            if (rect.anchorMin != Vector2.one) { rect.anchorMin = Vector2.one; }
            if (rect.anchorMax != Vector2.one) { rect.anchorMax = Vector2.one; }
            if (rect.pivot != Vector2.one) { rect.pivot = Vector2.one; }
            if (rect.sizeDelta != size) { rect.sizeDelta = size; }
            if (rect.anchoredPosition != position) { rect.anchoredPosition = position; }
            // The first placement marks the layout for a rebuild.
            bool firstPlacement = !_hostPlaced;
            _hostPlacement = measurement;
            _hostPlaced = true;
            if (changed && firstPlacement)
            {
                // Only the first placement with a size change marks the layout; later changes rely
                // on the writes alone.
                LayoutRebuilder.MarkLayoutForRebuild(rect);
            }
            if (moved)
            {
                CyriBex.UI.ScreenWindows.Invalidate();
            }
        }

        private static void Look(ContentSnapshot look, Player player, CraftingStation station, int level, bool free)
        {
            // Begin opens the snapshot, then chest content and context values are added into it.
            look.Begin();
            // The chests' content is part of the key.
            ChestSource.Content(player, look);
            ObjectDB database = ObjectDB.instance;
            // No station contributes 0, as does a missing database or recipe list. The recipe
            // count, known recipes, the all-recipes global key and the language all become part of
            // the content.
            CraftingRefreshRules.Context(look, station == null ? 0 : station.GetInstanceID(), level, free,
                database == null || database.m_recipes == null ? 0 : database.m_recipes.Count,
                Volatile.Read(ref _availability),
                player == null ? 0 : player.m_knownRecipes.Count,
                ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.AllRecipesUnlocked),
                _language);
        }

        // Valheim rebuilt the recipe list: record the content it was built from.
        private static void ListMade(InventoryGui gui)
        {
            Player player = Player.m_localPlayer;
            // Only the panel's own InventoryGui counts; other instances, a missing host panel or a
            // missing player are ignored.
            if (!ReferenceEquals(gui, _owner) || _hostPanel == null || player == null)
            {
                return;
            }
            CraftingStation station = player.GetCurrentCraftingStation();
            Look(SurfaceContent, player, station, station == null ? 0 : station.GetLevel(true),
                player.NoCostCheat() || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost));
            // The snapshot is kept and the rebuild time stamped in unscaled time, so a paused game
            // does not stop the clock.
            SurfaceContent.Keep();
            _surfaceRebuilt = Time.unscaledTime;
        }

        /// <summary>
        /// True only when Lang.Language is exactly "English".
        /// </summary>
        private static bool EnglishCrafting => Lang.Language == "English";
    }
}
