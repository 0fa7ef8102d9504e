using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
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
        /// Build the Crafting surface into the host panel: the station row, the tabs, search and filters,
        /// and the recipe list and detail columns.
        /// </summary>
        ///
        /// <param name="body">Container under the host panel that the surface is built into.</param>
        private static void BuildCraftSurface(RectTransform body)
        {
            // Nothing is torn down unless the body sits under the host panel and the overlays
            // exist, so a rejected call leaves the previous surface and its state untouched.
            if (_owner == null || _hostPanel == null || !body.IsChildOf(_hostPanel.transform) ||
                !EnsureOverlays(_owner)) return;
            // A rebuild makes new controls, so every reference and chip map from the previous
            // build is dropped first; otherwise refreshes and lookups would reach the old
            // controls.
            SurfaceState.Retire(); _operationStamp = null;
            OperationState = new OperationVersions();
            ListState.Reset(); RecipeControls.Clear(); _focusPick = null;
            _operationViewport = null; ForgetDetailParts();
            SurfaceChips.Clear();

            RectTransform stationRow = SurfaceRow(body, "Station", vertical: false);
            _stationLabel = CraftingLabel(stationRow, "Station", "", TextRole.Heading, Theme.Text);
            _stationLevelLabel = CraftingLabel(stationRow, "Station level", "", TextRole.Caption, Theme.TextDim);
            _stationLevelLabel.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;  // push Repair all right
            _repairAll = CraftingButton(stationRow, Lang.T("crafting.repair_all", "Repair all"),
                RepairAll, false);
            _repairAll.Compact = true;
            _repairAll.Glyph = "wrench";
            // An invisible cover over the button, so hovering it still has a hit box while it is greyed.
            GameObject costHover = new GameObject("Repair cost", typeof(RectTransform), typeof(Image));
            _repairCostHover = (RectTransform)costHover.transform;
            _repairCostHover.SetParent(_repairAll.transform, false);
            _repairCostHover.anchorMin = Vector2.zero;
            _repairCostHover.anchorMax = Vector2.one;
            _repairCostHover.offsetMin = _repairCostHover.offsetMax = Vector2.zero;
            costHover.GetComponent<Image>().color = Color.clear;
            // The cover stretches over the whole button but takes no slot in the button's own
            // layout.
            costHover.AddComponent<LayoutElement>().ignoreLayout = true;

            // Craft / Upgrade / Recycle / Enchant as real tabs, not raw buttons pretending to be tabs.
            // They drive the native ones underneath.
            KitTabStrip strip = Kit.TabStrip(body);
            _craftTab = strip.Tab(Lang.T("crafting.craft", "Craft"), () => SurfaceTab("Craft"));
            _upgradeTab = strip.Tab(Lang.T("crafting.upgrade", "Upgrade"), () => SurfaceTab("Upgrade"));
            _recycleTab = strip.Tab(Lang.T("crafting.recycle", "Recycle"), () => SurfaceTab("Recycle"));
            // The Enchant tab is known internally as "Runes"; TabOf and DetailPage use that name.
            _runeTab = strip.Tab(Lang.T("crafting.enchant", "Enchant"), () => SurfaceTab("Runes"));
            foreach (KitTab kitTab in new[] { _craftTab, _upgradeTab, _recycleTab, _runeTab })
                kitTab.LabelRole = TextRole.Body;

            RectTransform top = SurfaceRow(body, "Recipe search", vertical: false);
            _filterSearchRow = top;
            _surfaceSearch = Kit.Search(top, Lang.T("crafting.search", "Search"), query => {
                _search = query;
                RefreshRecipeFilters();
            });
            _surfaceSearch.Query = _search;
            LayoutElement searchSize = _surfaceSearch.GetComponent<LayoutElement>();
            searchSize.minWidth = CraftingLayoutRules.MinSearch;
            searchSize.flexibleWidth = 1;
            _favouritesButton = CraftingButton(top, Lang.T("crafting.favorites", "Favorites"),
                () => {
                    _favouritesOnly = !_favouritesOnly;
                    RefreshRecipeFilters();
                }, false);
            _favouritesButton.Compact = true;
            _favouritesButton.Glyph = "star";
            _favouritesButton.Fit = true;
            Hold(Kit.Segmented(top, new[] { Lang.T("crafting.list", "List"), Lang.T("crafting.grid", "Grid") },
                _gridView ? 1 : 0, i => {
                    _gridView = i == 1;
                    RefreshSurface(true);
                }).gameObject, CraftingLayoutRules.ViewWidth());

            KitWrap filters = _categoryFilters = Kit.Wrap(body);
            filters.Within = (RectTransform)_hostPanel.transform;
            filters.padding = new RectOffset(0, 0, 1, 1);
            foreach (string category in CraftingLayoutRules.FilterLabels())
            {
                // The "Can craft" chip becomes "Ready" and toggles a separate flag, so it combines
                // with whichever category chip is set.
                string value = category == "Can craft" ? "Ready" : category;
                KitChip chip = Kit.Chip(filters.transform, CraftingLayoutRules.FilterText(category), () => {
                    if (value == "Ready") _readyOnly ^= true; else _category = value;
                    RefreshRecipeFilters();
                });
                LayoutElement chipSize = chip.GetComponent<LayoutElement>();
                // -1 leaves these sizes unset, so the chip takes its width from its content.
                chipSize.minWidth = chipSize.preferredWidth = -1;
                if (value == "Ready") _readyFilter = chip;
                SurfaceChips[chip] = value;
            }

            RectTransform columns = SurfaceRow(body, "Recipe columns", vertical: false);
            _surfaceColumns = columns;
            _surfaceColumnsSize = columns.gameObject.AddComponent<LayoutElement>();
            _surfaceColumnsSize.flexibleHeight = 1;
            _listSlot = PageSlot(columns, "Recipe list slot", flexible: false);
            _surfaceListSize = _listSlot.GetComponent<LayoutElement>();
            _surfaceListSize.preferredWidth = 230;
            _surfaceListSize.flexibleWidth = 0;
            _operationListRoot = PageBoundary(_listSlot, "Operation list root", false);
            // The craft list root outlives a rebuild: when one exists it is moved into the new
            // slot rather than recreated, so the list and its viewport carry over.
            bool retainedList = _craftListRoot != null;
            if (!retainedList)
            {
                _craftListRoot = PageBoundary(_listSlot, "Craft list root", false);
                _surfaceList = Kit.List(_craftListRoot, 0);
                _surfaceList.Bare = true;
                _surfaceList.EveryPass = true;
                // With the content's layout group and size fitter off, Unity's layout pass no
                // longer positions or sizes the rows.
                _surfaceList.Content.GetComponent<VerticalLayoutGroup>().enabled = false;
                _surfaceList.Content.GetComponent<ContentSizeFitter>().enabled = false;
                _craftViewport = _surfaceList.gameObject.AddComponent<CraftViewport>();
                _craftViewport.Init();
            }
            else
            {
                _craftListRoot.SetParent(_listSlot, false); FillPage(_craftListRoot);
            }
            // The list is refitted every build because a retained list has just been reparented.
            FillPage((RectTransform)_surfaceList.transform);

            _detailSlot = PageSlot(columns, "Recipe detail slot", flexible: true);
            // Root order must match DetailPage: 0 for Craft and Upgrade, 1 for Recycle, 2 for
            // Runes. All start inactive until a page is selected.
            for (int i = 0; i < DetailRoots.Length; i++)
                DetailRoots[i] = PageBoundary(_detailSlot,
                    new[] { "Craft detail root", "Recycle detail root", "Enchant detail root" }[i], false);

            // The craft detail is built under root 0, shared by Craft and Upgrade.
            _surfaceDetail = SurfaceRow(DetailRoots[0], "Recipe detail", vertical: true);
            FillPage(_surfaceDetail);
            _surfaceDetailLayout = _surfaceDetail.GetComponent<VerticalLayoutGroup>();

            AttachOperationPage(_recyclePanel, DetailRoots[1]);
            AttachOperationPage(_runes, DetailRoots[2]);
            Pages = new SurfacePages();
            _operationViewport = _listSlot.gameObject.AddComponent<OperationViewport>();
            _operationViewport.Init();
            SurfaceState.BodyBuilt();
            // A host reopen still pending suspends the surface straight after it is built.
            if (_hostStrip.ReopenPending) SurfaceState.Suspend();
            // A fresh list has no earlier view to match, so the remembered view key and station
            // are dropped; a retained list keeps them.
            if (!retainedList) { _surfaceViewKey = null; _surfaceViewStation = null; }
            CraftingStation opening = Player.m_localPlayer?.GetCurrentCraftingStation();
            _bodyStation = opening;
            // The host's pad group is read before any tab switch, because the switches below call
            // native tab handlers that can move it; it is put back at the end.
            int hostFocus = _owner != null ? _owner.ActiveGroup : -1;

            // Forge, Inventory Station, Cauldron: what each station offers decides the first tab.
            string tab = CraftingPanelRules.OpeningTab(
                    _craftOnOpen, _surfaceTab, opening != null,
                    opening == null || opening.m_hasCraftTab, opening != null && opening.m_upgrader,
                    GearStation(opening), HasProvider());
            // The open-on-craft request is used by this one build only.
            _craftOnOpen = false;
            // m_hasCraftTab and m_upgrader are separate: an upgrader with Craft off is upgrade-only.
            if (opening != null && !opening.m_hasCraftTab)
                SurfaceTab("Upgrade");
            else
            {
                SurfaceTab("Craft");                    // back on the base recipe list first
                // The second switch runs only when the opening tab differs from Craft.
                if (tab != "Craft") SurfaceTab(tab);
            }
            if (hostFocus >= 0 && _owner != null && _owner.ActiveGroup != hostFocus) RestoreGroup(_owner, hostFocus);
        }

        private static RectTransform PageSlot(Transform parent, string name, bool flexible)
        {
            RectTransform slot = PageBoundary(parent, name);
            LayoutElement size = slot.gameObject.AddComponent<LayoutElement>();
            size.minWidth = size.minHeight = 0;
            size.flexibleWidth = flexible ? 1 : 0;
            size.flexibleHeight = 1;
            return slot;
        }
        private static RectTransform PageBoundary(Transform parent, string name, bool active = true)
        {
            GameObject boundary = new GameObject(name, typeof(RectTransform));
            boundary.SetActive(active);
            RectTransform rect = (RectTransform)boundary.transform;
            rect.SetParent(parent, false); FillPage(rect);
            return rect;
        }
        private static void FillPage(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }
        private static void AttachOperationPage(KitPanel panel, RectTransform root)
        {
            panel.transform.SetParent(root, false);
            FillPage((RectTransform)panel.transform);
            panel.gameObject.SetActive(true);
        }

        /// <summary>
        /// Craft, Upgrade and any unknown name all map to page 0.
        /// </summary>
        private static int DetailPage(string tab) =>
            tab == "Recycle" ? 1 : tab == "Runes" ? 2 : 0;

        private static void ActivatePage(int page, bool active)
        {
            SetPageActive(DetailRoots[page], active);
            // Recycle and Runes share the operation list root; page 0 uses the craft list root.
            SetPageActive(page == 0 ? _craftListRoot : _operationListRoot, active);
        }
        private static void SetPageActive(RectTransform root, bool active)
        {
            if (root.gameObject.activeSelf == active) return;
            root.gameObject.SetActive(active);
        }

        /// <summary>
        /// Put the inventory's pad group back through its <c>SetActiveGroup</c>.
        /// </summary>
        ///
        /// <param name="gui"><see cref="InventoryGui"/> being patched.</param>
        /// <param name="group">Pad group to restore.</param>
        private static void RestoreGroup(InventoryGui gui, int group)
        {
            // SetGroup is invoked by reflection; when it is null nothing happens. A failure is
            // logged once under its key and otherwise ignored.
            try { SetGroup?.Invoke(gui, new object[] { group, false }); }
            catch (Exception e) { MwLog.WarnOnce("crafting.group", "Crafting could not restore the inventory pad group: " + e.Message); }
        }
        private static bool IsSelected(Selectable control)
        {
            EventSystem events = EventSystem.current;
            return control != null && events != null && events.currentSelectedGameObject == control.gameObject;
        }

        /// <summary>
        /// Select a recipe in the native list, keeping the current UI focus where it was.
        /// </summary>
        ///
        /// <param name="recipe"><see cref="Recipe"/> to select.</param>
        /// <param name="item">Item selected; null chooses the unupgraded variant.</param>
        /// <param name="sound">Whether selection playback should be audible.</param>
        private static void PickRecipe(Recipe recipe, ItemDrop.ItemData item, bool sound)
        {
            if (_owner == null) return;
            // ItemData is compared by reference, so a null item matches only the unupgraded entry,
            // never an upgrade of the same recipe.
            int index = _owner.m_availableRecipes.FindIndex(p => p.Recipe == recipe && ReferenceEquals(p.ItemData, item));
            if (index < 0) return;
            EventSystem events = EventSystem.current;
            // Focus is saved before SetActiveGroup, which moves the selection. It is put back only
            // if that object is still active.
            GameObject focus = events == null ? null : events.currentSelectedGameObject;
            // Group 3 is the crafting group, the same index CraftingGroupActive checks.
            if (_owner.m_uiGroups != null && _owner.m_uiGroups.Length > 3)
                _owner.SetActiveGroup(3, sound);
            if (focus != null && focus.activeInHierarchy && events.currentSelectedGameObject != focus)
                events.SetSelectedGameObject(focus);
            ClearPinned();
            HideUsedIn();
            _owner.SetRecipe(index, false);
            ShowSelection();
        }

        /// <summary>Remember the preview a pad cursor holds, without selecting it or making a sound.</summary>
        private static void FocusedRecipe(RecipeControl entry)
        {
            // Only gamepad focus is recorded; with a mouse, selection goes straight through
            // PickRecipe.
            if (!ZInput.IsGamepadActive() || _owner == null) return;
            if (_owner.m_selectedRecipe.Recipe == entry.Recipe &&
                ReferenceEquals(_owner.m_selectedRecipe.ItemData, entry.Item)) return;
            _focusPick = entry;
        }

        /// <summary>Promote a focus left by pad navigation, if its control is still selected.</summary>
        private static void ApplyFocusPick()
        {
            // The pending focus is cleared before any check, so one pad focus is promoted at most
            // once.
            RecipeControl entry = _focusPick; _focusPick = null;
            // A focus whose control lost selection since it was recorded is dropped.
            if (entry == null || _owner == null || !IsSelected(entry.Control)) return;
            if (_owner.m_selectedRecipe.Recipe == entry.Recipe &&
                ReferenceEquals(_owner.m_selectedRecipe.ItemData, entry.Item)) return;
            PickRecipe(entry.Recipe, entry.Item, false);
        }

        private static void SurfaceTab(string tab)
        {
            ObservePageGeometry();
            if (tab == "Recycle" ||
                tab == "Runes") ObserveOperationContent();
            if (_operationViewport != null)
            {
                // A tab asked for before the pages settle this frame is parked in PendingTab and
                // nothing else changes. Recycle and Runes also wait for the operation viewport
                // and, for Recycle, its readiness.
                if (!Pages.Settled(Time.frameCount)) { _operationViewport.PendingTab = tab; return; }
                if (tab == "Recycle" || tab == "Runes")
                {
                    if (!_operationViewport.Prepared ||
                        (tab == "Recycle" && !PrepareRecycleReadiness(0)))
                    {
                        _operationViewport.PendingTab = tab; return;
                    }
                }
                _operationViewport.PendingTab = null;
            }
            if (tab == "Craft" || tab == "Upgrade") _operationViewport?.SetVisible(false);
            Follow.Reset();
            Pages.Select(DetailPage(tab), Time.frameCount, ActivatePage);
            if (tab == "Recycle" || tab == "Runes") HideOverlayPanels(false);
            var key = CraftingPanelRules.ViewKey(
                    "Craft", _search, _category, _favouritesOnly,
                    _readyOnly, _gridView);
            object station = Player.m_localPlayer?.GetCurrentCraftingStation();
            // The key is always built for "Craft", with the current station, so the saved scroll
            // belongs to the base recipe list whatever tab is left or entered. A null result means
            // there is no scroll to restore.
            float? listScroll = CraftReturn.Switch(_surfaceTab, tab, _owner.m_selectedRecipe.Recipe,
                _surfaceList.Content.anchoredPosition.y, System.Tuple.Create(station, key), () => {
                    _surfaceTab = tab;
                    if (tab == "Craft") _owner.OnTabCraftPressed();
                    if (tab == "Upgrade") _owner.OnTabUpgradePressed();
                    if (tab == "Recycle") ShowRecycleTab();
                    if (tab == "Runes") ShowRunesTab();
                }, recipe => {
                    // Only the entry with null ItemData, the unupgraded one, counts. Without it
                    // the callback reports false and selects nothing.
                    int index = _owner.m_availableRecipes.FindIndex(p => ReferenceEquals(p.Recipe, recipe) && p.ItemData == null);
                    if (recipe == null || index < 0) return false;
                    // SetRecipe is skipped when that exact unupgraded entry is already selected.
                    if (!ReferenceEquals(_owner.m_selectedRecipe.Recipe, recipe) || _owner.m_selectedRecipe.ItemData != null)
                        _owner.SetRecipe(index, false);
                    return true;
                });
            RefreshSurface(false);
            // The scroll is restored after RefreshSurface, so it applies to the rebuilt content.
            if (listScroll != null) SurfaceScroll.Restore(_surfaceList, new Vector2(0, listScroll.Value));
        }

        /// <summary>The native tab changed underneath; follow it once the pages allow.</summary>
        ///
        /// <param name="tab">Native tab selected.</param>
        private static void NativeTabChanged(string tab)
        {
            if (_operationViewport != null)
            {
                // The native tab already switched, so only page 0 has to come up here. If the
                // surface is not ready or the page cannot switch this frame, the tab is parked
                // rather than lost.
                if (!SurfaceState.Ready || !Pages.Select(0, Time.frameCount, ActivatePage))
                {
                    _operationViewport.PendingTab = tab; return;
                }
                _operationViewport.SetVisible(false);
            }
            HideOverlayPanels(true);
            _surfaceTab = tab;
            // The surface is marked stale instead of redrawn here.
            SurfaceState.Invalidate();
        }

        private static void RefreshRecipeFilters()
        {
            if (_owner == null) return;
            // The native panel is recomputed only on tabs that show its recipe list.
            if (CraftingPanelRules.ListUsed(_surfaceTab)) _owner.UpdateCraftingPanel();
            RefreshSurface(true);
        }

        /// <summary>Favourites live on the character, like a filter choice.</summary>
        ///
        /// <returns>Recipe names stored as favourites.</returns>
        private static HashSet<string> Favourites()
        {
            Player player = Player.m_localPlayer;
            string raw = null;
            // With no player the raw value stays null and FavouriteSet.Get receives that.
            if (player != null) player.m_customData.TryGetValue(FavouritesKey, out raw);
            return FavouriteSet.Get(raw);
        }

        /// <summary>Add or remove one recipe from this character's Favorites set.</summary>
        ///
        /// <param name="recipe"><see cref="Recipe"/> whose membership to toggle.</param>
        private static void Favourite(Recipe recipe)
        {
            Player player = Player.m_localPlayer;
            if (player == null || recipe == null) return;
            // The toggle works on a new set, not the one Favourites returned.
            HashSet<string> all = new HashSet<string>(Favourites(), StringComparer.Ordinal);
            if (!all.Remove(recipe.name)) all.Add(recipe.name);        // a toggle
            // Names are sorted ordinally before joining, so the same set always saves the same
            // text, e.g. {"b", "a"} is stored as "a\nb".
            player.m_customData[FavouritesKey] = string.Join("\n", all.OrderBy(s => s, StringComparer.Ordinal));
            RefreshRecipeFilters();
        }

        /// <summary>Whether a recipe counts as ready for the Can craft filter.</summary>
        ///
        /// <param name="pair"><see cref="InventoryGui.RecipeDataPair"/> to evaluate.</param>
        /// <returns>True when it can be made here.</returns>
        private static bool RecipeReady(InventoryGui.RecipeDataPair pair)
        {
            Player player = Player.m_localPlayer;
            CraftingStation station = player == null ? null : player.GetCurrentCraftingStation();
            return CraftingPanelRules.RecipeReady(
                pair.CanCraft, player != null && CostsNothing(player),
                CraftingPanelRules.ResultQuality(pair.ItemData?.m_quality ?? 0),
                pair.Recipe.m_item.m_itemData.m_shared.m_maxQuality, station != null && station.m_upgrader);
        }

        /// <summary>Whether a station yields equipment, so <c>Upgrade</c> can reach infusion.</summary>
        ///
        /// <param name="station"><see cref="CraftingStation"/> to inspect.</param>
        /// <returns>True when at least one of its recipes builds gear.</returns>
        private static bool GearStation(CraftingStation station)
        {
            // With no station or no ObjectDB, gear is assumed and nothing is cached.
            if (station == null || ObjectDB.instance == null) return true;
            bool gear;
            // Results are cached per station name, so stations sharing a name share one answer.
            if (GearStations.TryGetValue(station.m_name, out gear)) return gear;
            gear = ObjectDB.instance.m_recipes.Any(r => r != null && r.m_item != null && r.m_craftingStation != null &&
                r.m_craftingStation.m_name == station.m_name &&
                CraftingPanelRules.MakesGear(
                    r.m_item.m_itemData.m_shared.m_maxQuality,
                    r.m_item.m_itemData.IsEquipable()));
            GearStations[station.m_name] = gear;
            return gear;
        }

        /// <summary>The tab drawn for a surface tab name.</summary>
        ///
        /// <param name="name">Tab name.</param>
        /// <returns>The matching tab, or null for an unknown name.</returns>
        private static KitTab TabOf(string name)
        {
            switch (name)
            {
                case "Craft": return _craftTab;
                case "Upgrade": return _upgradeTab;
                case "Recycle": return _recycleTab;
                case "Runes": return _runeTab;
                default: return null;
            }
        }

        /// <summary>
        /// A shown, unlocked crafting tab.
        /// </summary>
        ///
        /// <param name="name">Tab label.</param>
        /// <returns>True when that tab would accept input.</returns>
        private static bool TabUsable(string name)
        {
            KitTab tab = TabOf(name);
            // The tab's own active flag is checked, not whether its parents are active.
            return tab != null && tab.gameObject.activeSelf && !tab.Locked;
        }

        /// <summary>Which Q/E step crafting wants.</summary>
        ///
        /// <returns>-1, 0 or 1.</returns>
        private static int PadDirection() =>
            ZInput.GetButtonDown("JoyTabLeft") ? -1 : ZInput.GetButtonDown("JoyTabRight") ? 1 : 0;

        /// <summary>True while the crafting group holds the pad on a visible inventory.</summary>
        ///
        /// <returns>True when crafting owns the pad.</returns>
        private static bool CraftingGroupActive() => _owner != null && _hostStrip != null &&
            _hostStrip.Active == "crafting" && _owner.m_uiGroups != null &&
            _owner.m_uiGroups.Length > 3 && _owner.ActiveGroup == 3 &&
            InventoryGui.IsVisible() && _craftTab != null && _surfaceList != null;

        /// <summary>
        /// Step the crafting tabs with the gamepad's tab buttons, and show their key hints while they apply.
        /// </summary>
        private static void PadTabs()
        {
            // The run-off direction lasts one call; it is set only when a step finds no tab that
            // way.
            _padEnd = 0;
            bool active = CraftingGroupActive();
            int direction = active ? PadDirection() : 0;
            int usable = 0;
            if (active) for (int i = 0; i < CraftingPanelRules.SurfaceTabs.Length; i++)
                    if (TabUsable(CraftingPanelRules.SurfaceTabs[i])) usable++;
            bool hint = CraftingPanelRules.PadHint(
                    CraftingPanelRules.PadInUse(ZInput.IsGamepadActive(), direction), active, usable);
            int hintChange = CraftingPanelRules.HintChange(
                    hint, _padHint, KeyHints.Shows(PadHintOwner));
            _padHint = hint;
            // A positive change shows the hints, a negative one hides them, zero leaves them.
            if (hintChange != 0) PadHint(hintChange > 0);
            if (direction == 0) return;
            string target = CraftingPanelRules.PadStep(_surfaceTab, direction, TabUsable);
            // No usable tab in that direction: the direction is kept so PadHandedOver can pass the
            // pad to a neighbouring group.
            if (target == null) { _padEnd = direction; return; }
            _padHold = true; SurfaceTab(target);
        }

        /// <summary>Give the pad back to a neighbouring group, without slamming a cursor onto its grid.</summary>
        ///
        /// <param name="gui"><see cref="InventoryGui"/> taking the pad.</param>
        private static void PadHandedOver(InventoryGui gui)
        {
            // The stored direction is consumed, so one run-off hands over at most once.
            int direction = _padEnd; _padEnd = 0;
            if (direction == 0 || gui == null) return;
            int group = CraftingPanelRules.HandOverGroup(
                direction, gui.ActiveGroup, gui.IsContainerOpen());
            // A group outside the inventory's groups is ignored.
            if (group < 0 || group >= gui.m_uiGroups.Length) return;
            gui.SetActiveGroup(group, false);
            // SetActiveGroup always selects the first slot; a gamepad player winding past crafting does not
            // want their cursor dropped on the inventory grid, so give it back.
            EventSystem events = EventSystem.current;
            if (events != null) events.SetSelectedGameObject(null);
        }

        /// <summary>Show the pad's tab key hints, or take them down.</summary>
        ///
        /// <param name="on">True to show; false to hide.</param>
        private static void PadHint(bool on)
        {
            if (!on) { KeyHints.Hide(PadHintOwner); return; }
            List<KeyHint> hints = new List<KeyHint>(WindowHintRules.Entries(
                WindowHintContext.Pad, true, false));
            hints.Add(KeyHint.Native("JoyTabLeft", Lang.T("crafting.pad_tab_previous", "Previous tab")));
            hints.Add(KeyHint.Native("JoyTabRight", Lang.T("crafting.pad_tab_next", "Next tab")));
            KeyHints.Show(PadHintOwner, hints);
        }

        /// <summary>Light the tab behind the current selection and dim the rest.</summary>
        ///
        /// <param name="tab">Tab to light or dim.</param>
        /// <param name="name">Surface tab name it stands for.</param>
        private static void OpenTab(KitTab tab, string name)
        {
            bool on = _surfaceTab == name;
            // Open is written only when it differs.
            if (tab.Open != on) tab.Open = on;
        }
    }
}
