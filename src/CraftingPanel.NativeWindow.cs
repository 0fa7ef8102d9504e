using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using CyriBex.Core;
using CyriBex.UI;

namespace CyriBex.Crafting
{
    public static partial class CraftingPanel
    {
        // Tab-wide tab plates, like CharacterPanel's entry tabs: Craft opens the
        // native crafting tab, Upgrade the native upgrade tab, while Recycle and
        // Enchant own page-like overlays anchored over the native page.
        static void BuildTabs(InventoryGui gui)
        {
            var tabs = gui.m_crafting.Find("TabsButtons") as RectTransform;
            if (tabs == null || gui.m_tabCraft == null) return;

            // Native crafting/upgrade tabs clear the same right region as
            // CyriBex tabs. Hide their visual artwork while keeping their own
            // methods/native logic usable from the compact CyriBex tab plate.
            foreach (var tab in new[] { gui.m_tabCraft, gui.m_tabUpgrade })
            {
                if (tab == null) continue;
                // Alpha 0 and no raycasts hide the native tab while its GameObject stays active,
                // so its activeSelf and interactable state still drive RefreshTabs.
                var group = tab.GetComponent<CanvasGroup>() ?? tab.gameObject.AddComponent<CanvasGroup>();
                group.alpha = 0f;
                group.blocksRaycasts = false;
                HiddenTabs.Add(group);
            }

            var go = new GameObject("CyriBex.Tabs", typeof(RectTransform));
            go.transform.SetParent(tabs, false);
            _tabBox = (RectTransform)go.transform;

            var craftRect = gui.m_tabCraft.transform as RectTransform;
            _tabBox.anchorMin = craftRect.anchorMin;
            _tabBox.anchorMax = craftRect.anchorMax;
            _tabBox.pivot = new Vector2(0f, craftRect.pivot.y);
            _tabBox.sizeDelta = new Vector2(TabRowWidth, craftRect.rect.height);
            // Shifting by pivot.x times the width lands on the Craft tab's left edge. For example,
            // pivot 0.5 and width 160 move 80 left; the row is also raised by 3.
            _tabBox.anchoredPosition =
                craftRect.anchoredPosition - new Vector2(craftRect.pivot.x * craftRect.rect.width, -3f);
            // The tab row is positioned directly over Craft/Upgrade like a small
            // entry-tab row; siblings in TabsButtons must not reflow around it.
            go.AddComponent<LayoutElement>().ignoreLayout = true;

            var strip = Kit.TabStrip(go.transform);
            var stretch = (RectTransform)strip.transform;
            // The strip fills the whole tab box.
            stretch.anchorMin = Vector2.zero;
            stretch.anchorMax = Vector2.one;
            stretch.offsetMin = stretch.offsetMax = Vector2.zero;

            _craftTab = strip.Tab(Lang.T("crafting.craft", "Craft"), () =>
            {
                // Overlays are hidden before the native tab press, and tabs are refreshed after it
                // so Open reads the updated interactable state.
                HideOverlayPanels(true);
                gui.OnTabCraftPressed();
                RefreshTabs(gui);
            });
            _upgradeTab = strip.Tab(Lang.T("crafting.upgrade", "Upgrade"), () =>
            {
                HideOverlayPanels(true);
                gui.OnTabUpgradePressed();
                RefreshTabs(gui);
            });
            _recycleTab = strip.Tab(Lang.T("crafting.recycle", "Recycle"), ShowRecycleTab);
            _runeTab = strip.Tab(Lang.T("crafting.enchant", "Enchant"), ShowRunesTab);
            // An immediate rebuild gives the tab plates their sizes before the first frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_tabBox);
        }

        // Native Craft/Upgrade selection plus whether an overlay currently owns
        // the crafting region. Rune/recycle pages are full overlays either way.
        static void RefreshTabs(InventoryGui gui)
        {
            if (_hostPanel != null) return;
            if (gui == null || _craftTab == null ||
                gui.m_tabCraft == null) return;
            bool overlay = (_runes != null && _runes.gameObject.activeSelf) ||
                (_recyclePanel != null && _recyclePanel.gameObject.activeSelf);
            _craftTab.gameObject.SetActive(gui.m_tabCraft.gameObject.activeSelf);
            // The selected native tab is the one left non-interactable, so that marks the open
            // plate, unless an overlay owns the region.
            _craftTab.Open = !overlay && !gui.m_tabCraft.interactable;
            bool upgradeSensible = gui.m_tabUpgrade != null && gui.m_tabUpgrade.gameObject.activeSelf;
            _upgradeTab.gameObject.SetActive(upgradeSensible);
            _upgradeTab.Open = !overlay && upgradeSensible && !gui.m_tabUpgrade.interactable;
            _recycleTab.Open = _recyclePanel != null && _recyclePanel.gameObject.activeSelf;
            _runeTab.Open = _runes != null && _runes.gameObject.activeSelf;
            FitOverlay(gui, overlay);
        }

        // Runes/recycle own a page over the native recipe list column, hiding
        // that list while they are open.
        static void FitOverlay(InventoryGui gui, bool overlay)
        {
            var crafting = gui.m_crafting;
            var list = crafting == null ? null : crafting.Find("RecipeList") as RectTransform;
            if (list == null) return;
            if (_listGroup == null)
            {
                _listGroup = list.GetComponent<CanvasGroup>();
                if (_listGroup == null)
                {
                    _listGroup = list.gameObject.AddComponent<CanvasGroup>();
                    // Only a CanvasGroup added here is recorded in HiddenTabs; an existing one is
                    // reused as is.
                    HiddenTabs.Add(_listGroup);
                }
            }
            _listGroup.alpha = overlay ? 0f : 1f;
            _listGroup.blocksRaycasts = !overlay;
            _listGroup.interactable = !overlay;

            // Intentionally wider than the native recipe list: take every free
            // pixel up to the right edge of the crafting region.
            float width = OverlayWidth;
            if (overlay)
            {
                var corners = new Vector3[4];
                list.GetWorldCorners(corners);
                // corners[0] is the list's bottom-left corner in world space; it is converted into
                // crafting's local space to compare with crafting.rect.xMax.
                float listLeft = crafting.InverseTransformPoint(corners[0]).x;
                float available = crafting.rect.xMax - BatchGap - listLeft;
                // The overlay never gets narrower than OverlayWidth. For example, listLeft -200,
                // xMax 400 and BatchGap 10 give 590; when closed the width falls back to
                // OverlayWidth.
                if (available > OverlayWidth) width = available;
            }
            foreach (var panel in new[] { _runes, _recyclePanel })
            {
                if (panel != null)
                {
                    var layout = panel.GetComponent<LayoutElement>();
                    if (layout != null) layout.preferredWidth = width;
                }
            }
        }

        static void PlaceTabs(InventoryGui gui)
        {
            if (gui == null || gui.m_crafting == null ||
                gui.m_tabCraft == null || _tabBox == null) return;
            RefreshTabs(gui);
            PlaceRepair(gui);
        }

        // The repair button closes the tab gap as a compact fifth sibling.
        // CyriBex exclusively owns its placement while this component exists;
        // native code may still change visibility/interactability.
        static void PlaceRepair(InventoryGui gui)
        {
            var button = gui.m_repairButton;
            if (button == null) return;
            var rect = (RectTransform)button.transform;
            var icon = rect.Find("Image") as RectTransform;
            var border = rect.GetComponent<Image>();
            // Everything native is captured once; later calls reuse this snapshot.
            if (_repairHome == null)
            {
                // Capture Valheim's native parent/layout before, and never unless,
                // the CyriBex compact slot takes ownership.
                _repairHome = new RepairHome
                {
                    Button = rect,
                    Icon = icon,
                    Parent = rect.parent,
                    Sibling = rect.GetSiblingIndex(),
                    AnchorMin = rect.anchorMin,
                    AnchorMax = rect.anchorMax,
                    Pivot = rect.pivot,
                    Size = rect.sizeDelta,
                    Position = rect.anchoredPosition,
                    Box = border,
                    BoxColor = border != null ? border.color : Color.white,
                    Transition = button.transition
                };

                // Clear the native repair panel backgrounds once, before the
                // button moves into the tab row.
                ClearPlate(_repairHome, gui.m_repairPanel);
                ClearPlate(_repairHome, gui.m_repairPanelSelection);
            }
            // Reparenting only when the button has left the tab box avoids reshuffling the sibling
            // order on every call.
            if (rect.parent != _tabBox)
            {
                rect.SetParent(_tabBox, false);
                // Appear after all tab plates regardless of the final design.
                rect.SetAsLastSibling();
            }
            // Layout is recorded only when the LayoutElement was added here; a pre-existing one is
            // resized again on every call.
            if (_repairHome.Layout == null)
            {
                var layout = rect.GetComponent<LayoutElement>();
                if (layout == null) _repairHome.Layout = layout = rect.gameObject.AddComponent<LayoutElement>();
                layout.preferredWidth = Theme.ControlHeight;
                layout.minWidth = Theme.ControlHeight;
            }
            button.transition = Selectable.Transition.None; // suppress native highlight image
            // Clear the Image graphic entirely instead of hiding the whole button.
            if (border != null) border.color = new Color(0f, 0f, 0f, 0f);
            var frame = rect.Find("CyriBex.Border");
            if (frame != null && frame.gameObject.activeSelf)
            {
                frame.gameObject.SetActive(false);
                // The frame is remembered only on the call that hides it.
                _repairHome.Frame = frame.gameObject;
            }
            if (icon == null) return;
            // Native button has no text; hide only Image → blank button (no Text child).
            if (icon.gameObject.activeSelf) icon.gameObject.SetActive(false);

            // Our tinted copy of the hammer (no CyriBex border / plate for this button).
            if (_repairIcon == null)
            {
                var go = new GameObject("CyriBex.RepairIcon", typeof(RectTransform));
                go.transform.SetParent(rect, false);
                _repairIcon = go.AddComponent<Image>();
                _repairIcon.sprite = icon.GetComponent<Image>().sprite;
                _repairIcon.raycastTarget = false;
                var ir = _repairIcon.rectTransform;
                ir.anchorMin = ir.anchorMax = new Vector2(0.5f, 0.5f);
                ir.sizeDelta = new Vector2(22f, 22f);
                ir.anchoredPosition = Vector2.zero;
            }
            // The tint is reapplied on every call because native code may change interactability.
            _repairIcon.color = button.interactable ? Theme.Accent : Theme.TextDim;
        }

        // Panels we create must be hidden whenever the Crafting tab is deactivated.
        static void Track(GameObject go)
        {
            // Null objects are ignored.
            if (go != null) Owned.Add(go);
        }

        // --- native multi-craft bridge -------------------------------------------
        // m_craftTimer counts ONE craft only, then we restore the UI typed value.
        static void CraftBatch(int amount)
        {
            var gui = _owner;
            var player = Player.m_localPlayer;
            if (gui == null || player == null || amount <= 0) return;
            var recipe = gui.m_selectedRecipe.Recipe;
            // A non-null ItemData is an upgrade selection; batches only apply to new crafts.
            if (recipe == null || gui.m_selectedRecipe.ItemData != null) return;
            // Hooked affordability: a batch starts only when native CanCraft would pass.
            if (!CanAfford(player, recipe, amount)) return;
            if (recipe.m_requireOnlyOneIngredient && !HoldsAnyOne(player, recipe, 1, amount)) return;

            // The player's native amount is captured before it is overwritten with the batch size,
            // so RestoreNativeAmount can put it back afterwards.
            NativeAmount.Capture(gui.m_multiCraftAmount);
            _multiOwner = gui;
            gui.m_multiCraftAmount = amount;
            gui.m_touchMultiCrafting = true;
            try
            {
                // The flag is set only for the duration of the native call, and the finally block
                // clears it even if OnCraftPressed throws.
                _callingNativeCraft = true;
                gui.OnCraftPressed();
            }
            finally
            {
                _callingNativeCraft = false;
                // Native success normally starts its animation and leaves the
                // counter to OnCraftFinished. If nothing was inserted, no
                // completion event is coming, so restore immediately.
                if (gui.m_craftTimer < 0f) RestoreNativeAmount();
            }
        }

        static bool CanAfford(Player player, Recipe recipe, int amount)
        {
            // ReadCosts must run first: Affordable reads the BatchCosts and BatchHave lists that
            // ReadCosts fills for this recipe.
            return ReadCosts(player, recipe) && Affordable(player, amount);
        }

        static bool Affordable(Player player, int amount)
        {
            // Native resource predicate receives amount 1. Interpret the same
            // requirement data ourselves for all discrete batch amounts.
            return CraftingPanelRules.CanBatchAll(amount, BatchHave, BatchCosts)
                || player.NoCostCheat()
                || (ZoneSystem.instance != null &&
                    ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost));
        }

        // Inventory plus any linked chests, per item.
        static bool ReadCosts(Player player, Recipe recipe)
        {
            // These lists are shared and cleared on every call; on null input they stay empty and
            // the method returns false.
            var costs = BatchCosts; var have = BatchHave;
            costs.Clear(); have.Clear();
            if (player == null || recipe == null || recipe.m_resources == null) return false;
            // Upgrade ingredients use the native upgrader-aware condition exactly.
            var station = player.GetCurrentCraftingStation();
            foreach (var req in recipe.m_resources)
            {
                if (req == null || req.m_resItem == null) continue;
                // Charged decides whether this requirement is billed at the current station, based
                // on whether it is an upgrader and whether the resource is an upgrader resource.
                if (!CraftingPanelRules.Charged(station != null, station != null && station.m_upgrader,
                    req.m_upgraderResource)) continue;
                var name = req.m_resItem.m_itemData.m_shared.m_name;
                int per = req.GetAmount(1);
                // Zero-cost entries are skipped so that costs and have stay paired index by index
                // for CanBatchAll.
                if (per <= 0) continue;
                costs.Add(per);
                have.Add(player.GetInventory().CountItems(name, -1, true)
                    + CountChests(player, name));
            }
            return true;
        }

        // Each batch button is interactable only when that amount is affordable.
        static void RefreshBatch(InventoryGui gui)
        {
            if (_batch == null || gui == null) return;
            var player = Player.m_localPlayer;
            var recipe = gui.m_selectedRecipe.Recipe;
            // Costs are read once here; each batch amount then reuses the same lists through
            // Affordable.
            bool viable = gui.m_selectedRecipe.ItemData == null && ReadCosts(player, recipe);
            for (int i = 0; i < _batch.Length; i++)
            {
                bool on = viable && Affordable(player, CraftingPanelRules.BatchAmounts[i]);
                // The value is assigned only when it changes, to avoid redundant UI updates.
                if (_batch[i] != null && _batch[i].Interactable != on) _batch[i].Interactable = on;
            }
        }

        // Harvesting tools go under Tools; everything else under its native item type.
        static string RecipeCategory(ItemDrop.ItemData.SharedData shared)
        {
            var attack = shared.m_attack;
            if (attack != null && GearEligibilityRules.ClassifyHarvestTool(
                    null, attack.m_harvest, attack.m_snowShovel, attack.m_attackAnimation)
                != HarvestToolKind.None) return "Tools";
            return RecipeCategory(shared.m_itemType);
        }

        static string RecipeCategory(ItemDrop.ItemData.ItemType type)
        {
            string name;
            // Category names are computed once per item type and cached.
            if (!RecipeCategories.TryGetValue(type, out name))
                RecipeCategories[type] = name = CraftingPanelRules.Category(type.ToString());
            return name;
        }

        static void ApplySearch(InventoryGui gui)
        {
            if (gui == null || gui.m_availableRecipes == null) return;
            bool hasSearch = _enabled != null && _enabled.Value && !string.IsNullOrWhiteSpace(_search);
            bool filtered = _enabled != null && _enabled.Value;
            var favourites = filtered ? Favourites() : null;

            // Native repopulates this page periodically. Remove every rejected row
            // after native refresh so the list stays compact.
            var all = gui.m_availableRecipes;
            bool changed = false;
            // Iterating backwards keeps RemoveAt from shifting rows that have not been visited
            // yet.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                var data = all[i];
                // Recycle recipes are always removed, even when filtering is disabled.
                bool hide = data.Recipe != null && data.Recipe.name != null &&
                    data.Recipe.name.StartsWith(RecycleRecipePrefix, StringComparison.Ordinal);
                if (!hide && filtered && data.Recipe != null && data.Recipe.m_item != null && data.Recipe.m_item.m_itemData != null &&
                    data.Recipe.m_item.m_itemData.m_shared != null)
                {
                    var shared = data.Recipe.m_item.m_itemData.m_shared;
                    // Empty strings leave text search out of Filter; search runs separately below.
                    // With "All" selected, no category lookup is done.
                    hide = !CraftingPanelRules.Filter("", "",
                        _category == "All" ? "All" : RecipeCategory(shared), _category,
                        favourites.Contains(data.Recipe.name), _favouritesOnly,
                        RecipeReady(data), _readyOnly);
                }
                if (!hide && hasSearch)
                {
                    var shared = data.Recipe != null && data.Recipe.m_item != null ? data.Recipe.m_item.m_itemData.m_shared : null;
                    string itemName = shared != null ? shared.m_name : null;
                    string localized = Localization.instance != null && itemName != null
                        ? Localization.instance.Localize(itemName) : itemName;
                    var requirements = data.Recipe?.m_resources == null ? null : data.Recipe.m_resources
                        .Where(r => r != null && r.m_resItem != null && r.m_resItem.m_itemData != null && r.m_resItem.m_itemData.m_shared != null)
                        .Select(r => Localize(r.m_resItem.m_itemData.m_shared.m_name));
                    hide = !CraftingPanelRules.MatchesRecipe(localized, itemName, requirements, _search);
                }
                if (!hide) continue;
                // The row's UI element is destroyed together with its list entry so no orphan row
                // stays on screen.
                if (data.InterfaceElement != null) UnityEngine.Object.Destroy(data.InterfaceElement);
                all.RemoveAt(i); changed = true;
            }
            // Recompute native coordinates/scrollbar from the compact list.
            if (!changed) return;
            for (int i = 0; i < all.Count; i++)
            {
                var element = all[i].InterfaceElement; if (element == null) continue;
                // Native rows step downwards by m_recipeListSpace.
                if (element.transform is RectTransform rt) rt.anchoredPosition = new Vector2(0f, i * -gui.m_recipeListSpace);
            }
            if (gui.m_recipeListRoot != null)
            {
                // Size the list root to the remaining rows so the scrollbar matches.
                float required = Mathf.Max(gui.m_recipeListBaseSize,
                    all.Count * gui.m_recipeListSpace);
                gui.m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, required);
            }
        }

        // ---- crafting materials + creative chests --------------------------

        static int CountChests(Player player, string itemName)
        {
            return ChestSource.Count(player, itemName, -1);
        }

        // Native amount Text plus one sibling we own; the native label is
        // disabled and our copy shows the combined count.
        static AmountLabel AmountFor(Transform root)
        {
            int id = root.GetInstanceID();
            AmountLabel found;
            // An entry is reused only while both labels are alive; if either was destroyed, a
            // fresh clone replaces it under the same instance id.
            if (Amounts.TryGetValue(id, out found) && found.Game != null && found.Own != null)
                return found;
            var native = root.Find("res_amount");
            var source = native != null ? native.GetComponent<TMP_Text>() : null;
            if (source == null) return null;
            var own = UnityEngine.Object.Instantiate(source, source.transform.parent);
            own.name = "CyriBex.Amount";
            // The clone sits directly after the native label to keep row order.
            own.transform.SetSiblingIndex(source.transform.GetSiblingIndex() + 1);
            own.enabled = true;
            // Only the component is disabled, not its GameObject, so the native label's activeSelf
            // still carries native's visibility decision that PaintRequirement reads.
            source.enabled = false;
            found = new AmountLabel { Game = source, Own = own };
            Amounts[id] = found;
            return found;
        }

        // Native decides visibility before calling SetText; mirrors must copy
        // that decision instead of inventing their own (especially because we
        // disable native Text components below).
        static void ShowAmount(AmountLabel label, bool show)
        {
            if (label.Own != null && label.Own.gameObject.activeSelf != show)
                label.Own.gameObject.SetActive(show);
        }

        // Scene teardown: destroy the cloned amounts and reawaken the native labels.
        static void RestoreAmounts()
        {
            if (Amounts.Count == 0) return;
            foreach (var label in Amounts.Values)
            {
                if (label.Game != null) label.Game.enabled = true;
                if (label.Own != null) UnityEngine.Object.Destroy(label.Own.gameObject);
            }
            Amounts.Clear();
        }

        // Writes need/have on a requirement row, counting inventory and linked chests.
        static void PaintRequirement(Transform root, Piece.Requirement req,
            Player player, int quality, int multiplier)
        {
            if (root == null || req == null || req.m_resItem == null || player == null) return;
            var label = AmountFor(root);
            if (label == null) return;
            // Our label shows or hides only as the disabled native label does.
            bool show = label.Game.gameObject.activeSelf;
            ShowAmount(label, show);
            if (!show) return;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            // Multiplier 0 or less still shows a single craft. For example, a cost of 4 at this
            // quality times quantity 3 needs 12.
            int need = req.GetAmount(quality) * Math.Max(1, multiplier);
            int carried = player.GetInventory().CountItems(name, -1, true);
            int chests = CountChests(player, name);
            int have = CraftingPanelRules.TotalAvailable(carried, chests);
            // Text and colour are rewritten only when the need/have pair changed.
            if (!label.Value.Changed(CraftingPanelRules.AmountKey(need, have))) return;
            label.Own.text = CraftingPanelRules.RequirementText(need, have);
            label.Own.color = CraftingPanelRules.RequirementOk(need, have)
                ? Theme.Good : Theme.Health;
        }

        // ---- side-by-side preview reactivity --------------------------------

        // Busy while a craft is running or a charged craft is resuming.
        static bool CraftBusy
        {
            get { return _owner != null && CraftQueueRules.Busy(_owner.m_craftTimer >= 0f,
                ChestCharge.Resuming(_owner.m_craftRecipe)); }
        }
        /// <summary>
        /// Clearing every reference makes DetailPartsStand fail, so the next sync cannot take a
        /// stale detail for a standing one.
        /// </summary>
        static void ForgetDetailParts()
        {
            _detailScroll = null; _detailCraft = null; _upgraderCard = null; _upgraderWarning = null; _quantityControl = null;
            _minButton = null; _craftHint = null; DetailCells.Clear(); _detailStanding = false;
            _queueRow = null; _queueMore = null; QueueChips.Clear();
            _detailIcon = null; _detailTitle = null; _detailRarity = null; _detailStationNeed = null; _detailTrack = null;
            _detailFavourite = null; _detailStyle = null; _detailCancel = null; _detailBody = null; _detailFooter = null;
            _detailActions = null;
            _detailRequires = null; _detailOnlyOne = null; _detailCompare = null; CompareRows.Clear();
            _emptyDetail = null;
            DetailStats.Clear(); _statsShown = 0;
            RequirementRows.Clear(); RequirementCells.Clear();
        }
        static bool DetailPartsStand()
        {
            // Unity compares destroyed objects as null, so a destroyed part fails this check as
            // well as a missing one.
            if (_detailScroll == null || _detailCraft == null || _upgraderCard == null ||
                _upgraderWarning == null || _quantityControl == null || _detailIcon == null ||
                _detailTitle == null || _detailRarity == null || _detailFavourite == null ||
                _detailStyle == null || _detailCancel == null || _detailFooter == null ||
                _detailActions == null || _detailRequires == null || _detailOnlyOne == null ||
                _queueRow == null || _detailStationNeed == null || _detailCompare == null) return false;
            // Destroyed pooled cells must not look like a standing detail.
            for (int i = 0; i < CompareRows.Count; i++) if (CompareRows[i] == null) return false;
            for (int i = 0; i < DetailStats.Count; i++) if (DetailStats[i] == null) return false;
            for (int i = 0; i < RequirementRows.Count; i++) if (RequirementRows[i] == null) return false;
            for (int i = 0; i < RequirementCells.Count; i++) if (RequirementCells[i] == null) return false;
            return true;
        }
        // Activation is retained through pooled/deactivated root reuse. Guard it so
        // unchanged heartbeats do not dirty the panel.
        static void Show(Component part, bool on)
        {
            if (part.gameObject.activeSelf != on) part.gameObject.SetActive(on);
        }
        static DetailKey CurrentDetailKey()
        {
            var selected = _owner.m_selectedRecipe;
            // Tracking counts only when both tracking hooks are present.
            bool trackable = TrackRequested != null && RecipeTracked != null;
            return new DetailKey { Recipe = selected.Recipe, Item = selected.ItemData,
                Station = Player.m_localPlayer?.GetCurrentCraftingStation(),
                Quality = CraftingPanelRules.ResultQuality(selected.ItemData?.m_quality ?? 0),
                Quantity = _quantity, Columns = _builtRequirementColumns, Queue = Queue.Count,
                Busy = CraftBusy, Language = _language,
                Favourite = selected.Recipe != null && Favourites().Contains(selected.Recipe.name),
                Trackable = trackable,
                Tracked = trackable && selected.Recipe != null && RecipeTracked(selected.Recipe.name) };
        }
        static void SyncDetail()
        {
            if (_owner == null || _surfaceDetail == null) return;
            // The work depends on whether a detail stands and on how the stored key compares with
            // the current one.
            var work = CraftingRefreshRules.Detail(_detailStanding && _detailCraft != null,
                _detailKey, CurrentDetailKey());
            if (work == DetailWork.Empty) { ShowEmptyDetail(); return; }
            if (_emptyDetail != null) Show(_emptyDetail, false);
            if (_detailScroll != null) Show(_detailScroll, true);
            if (_detailActions != null) Show(_detailActions, true);
            CraftingRefreshRules.ApplyDetail(work,
                ReadDetailCounts, WriteDetail, BuildDetailFallback, DetailCountsReady);
        }
        static void CompleteDetailCounts()
        {
            RefreshDetailControls();
            // Chest revision and busy state are recorded alongside the counts they were written
            // with.
            _detailRevision = ChestSource.Revision(Player.m_localPlayer); _detailBusy = CraftBusy;
            WriteDetailCompare();
        }
        static void ShowEmptyDetail()
        {
            if (_detailScroll != null) Show(_detailScroll, false);
            if (_detailActions != null) Show(_detailActions, false);
            if (_upgraderCard != null) Show(_upgraderCard, false);
            if (_emptyDetail == null)
                _emptyDetail = CraftingSection(_surfaceDetail, Lang.T("crafting.no_recipe", "No recipe"), null, false);
            Show(_emptyDetail, true);
            // Reselecting either after an empty result rebuilds; an identical live
            // recipe with changing inventory/quantity must still take the write path.
            _detailKey.Recipe = null; _detailKey.Item = null;
        }
        // Same fixed frame, surgical writes: icon, title, rarity, exact
        // upgrader need, ingredient rows and crafting button — never a flash.
        static bool RewriteDetail(bool recipeToo)
        {
            var player = Player.m_localPlayer;
            var recipe = _owner.m_selectedRecipe.Recipe;
            if (player == null || recipe?.m_item?.m_itemData == null || !DetailPartsStand()) return false;
            // Remember which control of the detail held the selection.
            int heldIndex = HeldIndex(_surfaceDetail);
            _detailRevision = ChestSource.Revision(player); _detailBusy = CraftBusy;
            bool written = true;
            if (recipeToo) WriteDetailRecipe(recipe);
            else written = RefreshDetailCounts();
            if (written)
            {
                WriteDetailState();
                // Stepper intent must be written before CurrentDetailKey when native
                // selection/count/state changed at the same time; otherwise a button
                // pressed before the next tick keeps an already consumed key.
                RefreshDetailControls();
                // The key is snapshotted only after every write, so it matches what is now shown.
                _detailKey = CurrentDetailKey();
                // Restore the selection only when the write left the selected
                // control inactive.
                var es = UnityEngine.EventSystems.EventSystem.current;
                if (heldIndex >= 0 && es != null && es.currentSelectedGameObject != null &&
                    !es.currentSelectedGameObject.activeInHierarchy) HoldAgain(_surfaceDetail, heldIndex);
            }
            return written;
        }

        static void StepQuantity(int value)
        {
            // Stepped updates the stored key to the new quantity, so the next sync does not treat
            // the step as a change.
            _quantity = value; _detailKey = CraftingRefreshRules.Stepped(_detailKey, value);
            // When counts cannot be refreshed in place, the detail is marked not standing and its
            // revision reset, so the next sync does not reuse it.
            if (!RefreshDetailCounts()) { _detailStanding = false; _detailRevision = -1; }
            RefreshDetailControls();
        }
    }
}
