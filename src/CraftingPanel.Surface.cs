/*
 * Puts a custom crafting surface over the game's native crafting window and runs its recycle and
 * enchant operation views. BuildSurface records and hides the native graphics, canvas groups and
 * recipe list, then stretches a host panel over the same rect; ClearSurface puts those saved
 * values back and resets every piece of static state. RefreshOperationSurface builds a composite
 * key from the view filters, list version, language, selection and stored favourites, and does a
 * full rebuild only when that key changes. RefreshRecycleOps paints the recycle card and works out
 * whether a confirmation is armed. DoRecycle repeats the same evaluation and acts only when the
 * card still matches it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CyriBex.Core;
using CyriBex.UI;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Crafting
{
    public static partial class CraftingPanel
    {
        /// <summary>
        /// Favourites live in the local player's custom data as one newline-joined string sorted by
        /// ordinal. For example, stored "a\nc" toggled with "b" becomes "a\nb\nc", and toggling "a"
        /// instead leaves "c". Does nothing when there is no local player or the key is empty.
        /// </summary>
        private static void ToggleOperationFavourite(string key)
        {
            var player = Player.m_localPlayer;
            if (player == null || string.IsNullOrEmpty(key)) return;
            var favourites = new HashSet<string>(Favourites(), StringComparer.Ordinal);
            // Remove returns false when the key is absent, so that branch adds it instead, which
            // makes this a toggle in one step.
            if (!favourites.Remove(key)) favourites.Add(key);
            // Sorting makes the stored string depend only on which keys are members, not on the
            // order they were added. That string feeds RefreshOperationSurface's key, so it
            // changes only when membership does.
            player.m_customData[FavouritesKey] = string.Join("\n",
                favourites.OrderBy(s => s, StringComparer.Ordinal));
            // The stored string has just changed, so the key differs and this call always does a
            // full rebuild.
            RefreshOperationSurface();
        }

        private static void RefreshOperationSurface()
        {
            string stored = null;
            // stored stays null when there is no local player or no entry, and that null is part
            // of the key.
            Player.m_localPlayer?.m_customData.TryGetValue(FavouritesKey, out stored);
            var stamp = (_recycleItem, _explicitlyPicked, _pickItem, _fuseKey);
            // A value tuple compares component by component. Any change in tab, search, category,
            // the three toggles, list version, language, recycle or pick state, or the favourites
            // string therefore forces the full path.
            var key = (CraftingPanelRules.ViewKey(_surfaceTab, _search, _category,
                _favouritesOnly, _readyOnly, _gridView), _listVersion, _language,
                stamp, stored);
            // Fast path: nothing has changed, so the viewport is only shown again if it was
            // hidden, using the count cached from the last full pass.
            if (Equals(key, _operationStamp))
            {
                if (!_operationViewport.Showing)
                {
                    _surfaceSearch.HitCount = _ => _operationVisibleCount;
                    _surfaceSearch.Recount();
                    _operationViewport.SetVisible(true);
                }
                return;
            }
            // When PrepareRecycleReadiness(0) returns false, the viewport is flagged for a later
            // retry and _operationStamp is left as it was, so the next call recomputes everything.
            if (_surfaceTab == "Recycle" && !PrepareRecycleReadiness(0))
            {
                _operationViewport.PendingRefresh = true;
                return;
            }

            var recycle = _surfaceTab == "Recycle";
            var panel = recycle ? _recyclePanel : _runes;
            if (recycle)
                PrepareOperationPanel(panel, new Component[] { _recycleCard.Status,
                    _recycleCard.Main });
            else
                PrepareOperationPanel(panel, new Component[] { _enchantCard.Status,
                    _enchantCard.Main });
            var all = OperationPicks();
            var favourite = Favourites();
            var visible = all.Where(p => CraftingPanelRules.Filter(p.Name, _search,
                                             p.Category, _category,
                                             favourite.Contains(p.Favourite),
                                             _favouritesOnly, p.Ready,
                                             _readyOnly)).ToList();
            // A selected pick that the current filters hide is dropped and deselected, so the
            // title and card never describe an item the list is not showing.
            var pick = all.Find(p => p.Selected);
            if (pick != null && !visible.Contains(pick))
            {
                DropPick();
                pick.Selected = false;
                pick = null;
            }
            // RefreshRecycleOps reads _shownTarget, so it has to be set before the card refresh
            // below.
            _shownTarget = pick?.Target;
            if (recycle) RefreshRecycleOps();
            else RefreshEnchantCard(null);
            var title = OperationTitles[panel];
            // On the recycle tab the title uses the recycle item's localized name plus its
            // quality. Everywhere else it is the pick's name, which is null when nothing is
            // picked.
            title.Title.text = recycle && pick != null
                ? RecycleCardRules.Title(CraftingName(Localize(_recycleItem.m_shared.m_name)),
                    _recycleItem.m_quality)
                : CraftingName(pick?.Name);
            title.Icon.Icon = pick?.Icon;
            title.Icon.BindSockets((pick?.Target) as ItemDrop.ItemData);
            OperationTip(title.Icon, pick);
            title.Icon.Worn = pick != null && pick.Equipped;
            title.Key = pick?.Favourite;
            title.Favourite.Interactable = pick != null;
            title.Favourite.On = pick != null && favourite.Contains(pick.Favourite);
            // Cached for the fast path above, which has no filtered list to count.
            _operationVisibleCount = visible.Count;
            _surfaceSearch.HitCount = _ => visible.Count;
            _surfaceSearch.Recount();
            // The stamp is saved last, so the fast path is only taken after a full pass has
            // completed.
            OperationState.Bind(key, () => _operationViewport.Show(visible, favourite, _gridView));
            _operationStamp = key;
        }

        /// <summary>
        /// True only while operations are on the surface, the Recycle tab is active and the
        /// inventory is visible; DoRecycle refuses to act otherwise.
        /// </summary>
        private static bool RecycleCardOpen =>
            OperationsOnSurface && _surfaceTab == "Recycle" && InventoryGui.IsVisible();

        /// <summary>
        /// Any change to quality, stack size, equipped state or return share produces a different
        /// key, and an armed confirmation made under the old values stops matching.
        /// </summary>
        private static string RecycleConfirmationKey(ItemDrop.ItemData item)
        {
            return RecycleRules.ConfirmationKey(item.m_quality, item.m_stack,
                item.m_equipped, Recycle.ReturnShare);
        }

        /// <summary>
        /// Calls Inscriptions.TryGet(item, out bonuses) through reflection, and the out value comes
        /// back in call[1]. Returns true only if the method exists and returns true, the result has
        /// an array field Fills whose element type has a bool field Empty, and at least one element
        /// has Empty false. If any step is missing the result is false.
        /// </summary>
        private static bool HasRecycleBonuses(ItemDrop.ItemData item)
        {
            object[] call = { item, null };
            var value = EquipmentMethod("Inscriptions", "TryGet", null, false)
                ?.Invoke(null, call);
            if (!(value is bool ok) || !ok) return false;
            var bonuses = call[1];
            if (!(bonuses.GetType().GetField("Fills")?.GetValue(bonuses) is Array fills))
                return false;
            var empty = fills.GetType().GetElementType().GetField("Empty");
            return empty != null && fills.Cast<object>().Any(fill =>
                empty.GetValue(fill) is bool isEmpty && !isEmpty);
        }


        /// <summary>
        /// Paints the card only when the shown target is the recycle item itself; any other target
        /// or a null target clears the card.
        /// </summary>
        private static void RefreshRecycleOps()
        {
            if (_recycleCard is null) return;
            var picked = _shownTarget == _recycleItem
                ? _recycleItem
                : null;
            if (picked is null)
            {
                _recycleCard.Clear();
                return;
            }
            // Evaluate reports eligibility and fills the return list, the tradable subset and the
            // held count that the card displays.
            var status = Recycle.Evaluate(Player.m_localPlayer, picked,
                out var returns, out var tradables, out var held);
            var recipe = ObjectDB.instance?.GetRecipe(picked);
            var station = recipe?.m_craftingStation;
            var line = RecycleCardRules.Status(status,
                station != null ? CraftingName(Localize(station.m_name)) : null,
                recipe?.m_minStationLevel ?? 0, recipe?.m_amount ?? 0);
            var tier = CardTier(picked);
            var key = RecycleConfirmationKey(picked);
            var data = ItemDataStamp(picked);
            // The fee is the entry just after the tradables, when returns is longer. With 4
            // returns and 3 tradables it is returns[3].Amount; with equal counts it is 0.
            // DoRecycle uses the same formula, so Matches compares like with like.
            var fee = returns.Count > tradables.Count
                ? returns[tradables.Count].Amount : 0;
            // Armed means the item is eligible, is the item being confirmed, the card still shows
            // these exact figures, and the stored station, key and data all match the current
            // ones. A change to any of them disarms it.
            var armed = status == RecycleIneligibleReason.None &&
                        _confirmItem == picked &&
                        _recycleCard.Matches(picked, key, data, tradables,
                            fee, held) &&
                        CraftingPanelRules.ConfirmationMatches(_confirmItem,
                            picked, _confirmStation,
                            ConfirmationStation(key), _confirmKey, key,
                            _confirmData, data);
            // Only a confirmation that belongs to this item is cleared; a confirmation for some
            // other item is left alone.
            if (!armed && _confirmItem == picked) ClearEnchantConfirmation();
            var label = armed ? Lang.T("crafting.confirm_recycle", "Confirm recycle")
                : Lang.T("crafting.recycle", "Recycle");
            // A downgrade, or holding fewer than the stack, leaves tierStep and bonusLost false,
            // and short-circuiting skips the reflection calls in those cases.
            var downgrade = RecycleRules.Downgrades(picked.m_quality);
            var tierStep = !downgrade && held >= picked.m_stack &&
                           (EquipmentMethod("Rarity", "TryGetTier", null, false)
                               ?.Invoke(null, new object[] { picked, null }) is bool hasTier && hasTier);
            var bonusLost = !downgrade && held >= picked.m_stack && HasRecycleBonuses(picked);
            // With no item the result is empty strings and false, and the quality and stack are
            // not read.
            var result = status == RecycleIneligibleReason.NoItem
                ? ("", "", false)
                : RecycleCardRules.Result(picked.m_quality, picked.m_stack, held,
                    tierStep, bonusLost);
            _recycleCard.Paint(picked, key, data, tier, result, tradables,
                fee, held, line, label, status);
        }

        /// <summary>
        /// Performs the recycle only when the card the player pressed still agrees with a fresh
        /// evaluation. Otherwise it repaints so the player sees the current figures first.
        /// </summary>
        private static void DoRecycle()
        {
            if (!RecycleCardOpen || _recycleCard is null) return;
            var player = Player.m_localPlayer;
            // The target is resolved from the shown target, the recycle item and the bag contents,
            // so a stale target can come back null.
            var picked = OperationSelectionRules.Target<ItemDrop.ItemData>(
                _shownTarget, _recycleItem, BagItems());
            // With nothing to act on, the confirmation is dropped and the picker is rebuilt
            // instead of the card.
            if (player == null || picked is null)
            {
                ClearEnchantConfirmation();
                RefreshRecyclePicker(false);
                return;
            }
            var key = RecycleConfirmationKey(picked);
            var status = Recycle.Evaluate(player, picked, out var returns,
                out var tradables, out var held);
            var fee = returns.Count > tradables.Count
                ? returns[tradables.Count].Amount : 0;
            // If the item is ineligible, or the card's key, data, tradables, fee or held count
            // differ from what a recycle would use now, the card is repainted and nothing is
            // recycled.
            if (status != RecycleIneligibleReason.None ||
                !_recycleCard.Matches(picked, key, ItemDataStamp(picked),
                    tradables, fee, held))
            {
                ClearEnchantConfirmation();
                RefreshRecycleOps();
                return;
            }
            // When RecycleAsks is true for the setting, the equipped state and a top-row grid
            // position, the press goes to ConfirmPress. If that returns false the card is
            // repainted, which can switch it to the confirm label, and nothing is recycled.
            if (CraftingPanelRules.RecycleAsks(ConfirmRecycle,
                    picked.m_equipped, picked.m_gridPos.y == 0) &&
                !ConfirmPress(picked, key))
            {
                RefreshRecycleOps();
                return;
            }

            // The confirmation is cleared before TryRecycle, whatever the outcome.
            ClearEnchantConfirmation();
            // On success the player gets a centre message and the picker is rebuilt; on failure
            // only the card is repainted.
            if (Recycle.TryRecycle(player, picked, true, out var taken))
            {
                player.Message(MessageHud.MessageType.Center,
                    Lang.T("crafting.recycled", "Recycled {0}",
                        Localize(picked.m_shared.m_name)));
                if (_owner != null) _owner.UpdateCraftingPanel();
                RefreshRecyclePicker(false);
            }
            else
                RefreshRecycleOps();
        }

        /// <summary>
        /// One row serves both recipes and operations: a null parts.Operation means recipe mode.
        /// The closures read parts when clicked, so rebinding Operation or Control switches the
        /// row's behaviour without replacing its handlers.
        /// </summary>
        private static RecipeRow MakeRecipeRow(KitList list)
        {
            var parts = new RecipeRow();
            var row = parts.Row = list.AddRow("");
            Action pick = () =>
            {
                if (parts.Operation is null)
                {
                    PickRecipe(parts.Control.Recipe, parts.Control.Item, true);
                    return;
                }
                parts.Operation.Select();
                RefreshOperationSurface();
            };
            row.OnClick = pick;
            var icon = parts.Lead = Kit.Slot(row.Lead, SlotSize.Recipe);
            icon.OnClick = pick;
            // The icon shares the row's click action but has no navigation of its own, so it is
            // not a separate stop when navigating by keyboard or controller.
            icon.navigation = new Navigation { mode = Navigation.Mode.None };
            // Focus is reported only in recipe mode; operation rows ignore it.
            row.OnFocus = on =>
            {
                if (on && parts.Operation is null)
                    FocusedRecipe(parts.Control);
            };
            // The star toggles the recipe favourite in recipe mode and the operation's favourite
            // key otherwise.
            var star = parts.Star = CraftingButton(row.Slot, "", () =>
            {
                if (parts.Operation is null)
                    Favourite(parts.Control.Recipe);
                else
                    ToggleOperationFavourite(parts.Operation.Favourite);
            }, false);
            star.HoverName = Lang.T("crafting.favorite", "Favorite");
            star.Glyph = "star";
            star.Square = true;
            star.Compact = true;
            row.UseFixedLayout(32f, ButtonMath.Height(ButtonSize.Small));
            parts.Control.Control = row;
            parts.StarControl.Control = star;
            return parts;
        }

        /// <summary>
        /// False as soon as any control has no bound component; an empty list gives true.
        /// </summary>
        private static bool RecipeRowsShown()
        {
            foreach (var control in RecipeControls)
                if (control.Control == null) return false;
            return true;
        }

        /// <summary>
        /// Updates selection flags on the existing controls without rebuilding them, writing only
        /// values that differ. Returns the transform of the last chosen non-star control, or null
        /// when none matches the owner's selected recipe and item.
        /// </summary>
        private static RectTransform SelectInPlace()
        {
            RectTransform anchor = null;
            _craftViewport?.RefreshSelection();
            var pair = _owner.m_selectedRecipe;
            foreach (var control in RecipeControls)
            {
                if (control.Star) continue;
                var chosen = control.Recipe == pair.Recipe && control.Item == pair.ItemData;
                // The extra null checks after the type patterns catch destroyed Unity objects,
                // which match a type pattern but compare equal to null through Unity's overloaded
                // ==.
                if (control.Control is KitRow row && row != null && row.Selected != chosen) row.Selected = chosen;
                if (control.Control is KitSlot tile && tile != null && tile.Chosen != chosen) tile.Chosen = chosen;
                if (chosen) anchor = (RectTransform)control.Control.transform;
            }
            return anchor;
        }

        private static void AvailabilityChanged()
        {
            // The increment is atomic, so counts from concurrent calls are not lost.
            Interlocked.Increment(ref _availability);
        }

        /// <summary>
        /// _language is part of the operation key, so bumping it forces the next full refresh. The
        /// detail revision of -1 and the dirty flag force the detail view to be redrawn and the
        /// host to be measured again.
        /// </summary>
        private static void LanguageChanged()
        {
            _language++;
            _detailRevision = -1;
            _hostMeasureDirty = true;
            OperationsStale();
        }

        /// <summary>
        /// True only while the host panel is active in the hierarchy and the target sits under one
        /// of the native canvas groups that BuildSurface hid.
        /// </summary>
        internal static bool NativeHidden(Transform target)
        {
            if (_hostPanel == null || !_hostPanel.gameObject.activeInHierarchy)
                return false;
            foreach (var entry in NativeGroups)
                if (entry.Key != null && target.IsChildOf(entry.Key.transform)) return true;
            return false;
        }

        /// <summary>
        /// Maps a hidden native control to the surface control that stands in for it, on the Craft
        /// and Upgrade tabs while the crafting strip is active. Returns null when there is no
        /// counterpart or the counterpart is inactive or not interactable.
        /// </summary>
        internal static GameObject NativeReplacement(Transform target)
        {
            if (!NativeHidden(target)) return null;
            if (_hostStrip.Active != "crafting") return null;
            if (_surfaceTab == "Craft" || _surfaceTab == "Upgrade")
            {
                if (_owner.m_craftButton != null && target == _owner.m_craftButton.transform &&
                    _detailCraft != null && _detailCraft.isActiveAndEnabled &&
                    _detailCraft.IsInteractable()) return _detailCraft.gameObject;
                if (_owner.m_repairButton != null && target == _owner.m_repairButton.transform &&
                    _repairAll != null && _repairAll.isActiveAndEnabled &&
                    _repairAll.IsInteractable()) return _repairAll.gameObject;
                if (_owner.m_tabCraft != null && target == _owner.m_tabCraft.transform &&
                    _craftTab != null && _craftTab.isActiveAndEnabled &&
                    _craftTab.IsInteractable()) return _craftTab.gameObject;
                if (_owner.m_tabUpgrade != null && target == _owner.m_tabUpgrade.transform &&
                    _upgradeTab != null && _upgradeTab.isActiveAndEnabled &&
                    _upgradeTab.IsInteractable()) return _upgradeTab.gameObject;
                // A native recipe element is matched to the non-star control bound to the same
                // recipe and item.
                foreach (var pair in _owner.m_availableRecipes)
                {
                    if (pair.InterfaceElement == null ||
                        !target.IsChildOf(pair.InterfaceElement.transform)) continue;
                    var control = RecipeControls.Find(candidate => !candidate.Star &&
                        candidate.Recipe == pair.Recipe && candidate.Item == pair.ItemData &&
                        candidate.Control != null && candidate.Control.isActiveAndEnabled &&
                        candidate.Control.IsInteractable());
                    if (control != null) return control.Control.gameObject;
                }
            }
            return null;
        }

        /// <summary>
        /// Vertical rows stretch their children to full width; horizontal rows size children to
        /// their preferred width. Both control child sizes and never force height.
        /// </summary>
        private static RectTransform SurfaceRow(Transform parent, string name, bool vertical = false)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            HorizontalOrVerticalLayoutGroup group = vertical
                ? go.AddComponent<VerticalLayoutGroup>()
                : go.AddComponent<HorizontalLayoutGroup>();
            group.spacing = CraftingLayoutRules.RowGap;
            group.childControlWidth = group.childControlHeight = true;
            group.childForceExpandWidth = vertical;
            group.childForceExpandHeight = false;
            return (RectTransform)go.transform;
        }

        /// <summary>
        /// Pins the object to exactly width, reusing an existing LayoutElement if there is one, and
        /// gives it no flexible share.
        /// </summary>
        private static void Hold(GameObject go, float width)
        {
            var holder = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            holder.minWidth = holder.preferredWidth = width;
            holder.flexibleWidth = 0f;
        }

        /// <summary>
        /// BuildSurface and ClearSurface are a pair: everything saved here into NativeGraphics,
        /// NativeGroups, AddedGroups and the native list flags is read back there.
        /// </summary>
        private static void BuildSurface(InventoryGui gui)
        {
            foreach (var graphic in gui.m_crafting.GetComponents<Graphic>())
            {
                NativeGraphics[graphic] = graphic.enabled;
                graphic.enabled = false;
            }
            foreach (Transform child in gui.m_crafting)
            {
                // Overlay children stay visible; every other child is hidden through a
                // CanvasGroup. Groups added here are tracked so teardown can remove them.
                if (IsOverlay(child)) continue;
                var group = child.GetComponent<CanvasGroup>();
                if (group == null)
                {
                    group = child.gameObject.AddComponent<CanvasGroup>();
                    AddedGroups.Add(group);
                }
                // The array is laid out as alpha, blocksRaycasts as 1 or 0, and interactable as 1
                // or 0, and ClearSurface reads it in that order. Interactable is saved but not
                // changed here.
                NativeGroups[group] = new[] { group.alpha,
                    group.blocksRaycasts ? 1f : 0f, group.interactable ? 1f : 0f };
                group.alpha = 0f;
                group.blocksRaycasts = false;
            }
            if (gui.m_recipeListRoot != null)
            {
                _nativeList = gui.m_recipeListRoot.gameObject;
                _nativeListShown = _nativeList.activeSelf;
                if (_nativeListShown) _nativeList.SetActive(false);
            }
            _hostPanel = Kit.Panel(gui.m_crafting, width: gui.m_crafting.rect.width);
            _hostPanel.IsolateCanvas();
            KitInventoryGroup.Attach(gui, 3, _hostPanel, false);
            _hostBodyLayout = _hostPanel.Content.GetComponent<VerticalLayoutGroup>();
            var root = gui.m_crafting.GetComponentInParent<Canvas>();
            _hostCanvas = root != null ? root.rootCanvas : null;
            // With the fitter disabled, the zero-to-one anchors and zero offsets make the host
            // fill the native crafting rect.
            _hostPanel.GetComponent<ContentSizeFitter>().enabled = false;
            var host = (RectTransform)_hostPanel.transform;
            host.anchorMin = Vector2.zero;
            host.anchorMax = Vector2.one;
            host.offsetMin = host.offsetMax = Vector2.zero;
            _hostStrip = Kit.HostStrip(_hostPanel);
            Kit.Label(_hostStrip.End, "PvP label", "PvP");
            // The toggle starts from the player's PvP state, and a change is passed to the native
            // toggle only when the player can switch PvP.
            _pvp = Kit.Toggle(_hostStrip.End, value: Player.m_localPlayer != null &&
                Player.m_localPlayer.IsPVPEnabled(), onChanged: value =>
            {
                var player = Player.m_localPlayer;
                if (player != null && player.CanSwitchPVP()) gui.m_pvp.isOn = value;
            });
            var pvpSlot = _pvp.GetComponent<LayoutElement>();
            pvpSlot.minWidth = pvpSlot.preferredWidth = BatchWidth;
            _hostPanel.gameObject.AddComponent<SurfaceDriver>();
            PlaceHost();
            _hostStrip.Open("crafting");
        }

        /// <summary>
        /// Teardown order matters: the runes and recycle panels go back under the native crafting
        /// object before the host is destroyed, because destroying a GameObject also destroys its
        /// children.
        /// </summary>
        private static void ClearSurface()
        {
            KitInventoryGroup.Detach(_hostPanel);
            SurfaceState.Retire();
            ClearQueue();
            ForgetDetailParts();
            _detailRecipe = null;
            _detailItem = null;
            if (_owner != null && !_windowGone)
            {
                if (_runes != null) _runes.transform.SetParent(_owner.m_crafting, false);
                if (_recyclePanel != null)
                    _recyclePanel.transform.SetParent(_owner.m_crafting, false);
            }
            if (_hostStrip != null) UnityEngine.Object.DestroyImmediate(_hostStrip);
            if (_hostPanel != null)
            {
                // Deactivating first hides the host straight away, since Destroy only takes effect
                // at the end of the frame.
                _hostPanel.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(_hostPanel.gameObject);
            }
            foreach (var entry in NativeGroups)
            {
                if (entry.Key == null) continue;
                entry.Key.alpha = entry.Value[0];
                entry.Key.blocksRaycasts = entry.Value[1] != 0f;
                entry.Key.interactable = entry.Value[2] != 0f;
                // Saved values are restored on every group, but only groups this code added are
                // destroyed; groups that already existed are kept.
                if (AddedGroups.Contains(entry.Key)) UnityEngine.Object.Destroy(entry.Key);
            }
            NativeGroups.Clear();
            AddedGroups.Clear();
            foreach (var entry in NativeGraphics)
                if (entry.Key != null) entry.Key.enabled = entry.Value;
            NativeGraphics.Clear();
            // The native list is reactivated only if it was active when the surface was built.
            if (_nativeList != null && _nativeListShown) _nativeList.SetActive(true);
            _nativeList = null;
            _nativeListShown = false;
            // Every field goes back to its initial value so that the next BuildSurface starts from
            // a clean state.
            _hostPanel = null; _hostStrip = null; _surfaceList = null;
            _surfaceDetail = _surfaceColumns = null; _hostCanvas = null;
            _operationListRoot = _craftListRoot = null;
            _detailSlot = _listSlot = null;
            _craftViewport = null;
            System.Array.Clear(DetailRoots, 0, DetailRoots.Length);
            Pages = new SurfacePages();
            _hostBodyLayout = null; _surfaceDetailLayout = null;
            _surfaceColumnsSize = _surfaceListSize = null; _hostPlaced = false;
            _hostMeasureDirty = true;
            _surfaceSearch = null; _pvp = null; _stationLabel = _stationLevelLabel = null;
            Follow.Reset();
            RecipeControls.Clear();
            _focusPick = null;
            CraftReturn = new CraftingPanelRules.RecipeTabState<Recipe>();
            ListState.Reset();
            _operationViewport = null;
            NeedsKept.Clear();
            _needsStation = null;
            HaveCounts.Clear();
            _haveRevision = -1;
            _surfaceTab = "Craft";
            SurfaceChips.Clear();
            OperationTitles.Clear();
            _operationStamp = null;
            OperationState = new OperationVersions();
            OperationContent.Forget();
        }

        /// <summary>
        /// Clearing _bodyStation makes the next ResumeCraftSurface pass a null station to
        /// ReuseBody. The craft list is parked, inactive, under the host rather than destroyed.
        /// </summary>
        private static void HideCraftSurface()
        {
            SurfaceState.Retire();
            _bodyStation = null;
            // The craft list is not moved once the window has gone.
            if (_craftListRoot != null && !_windowGone)
            {
                _craftListRoot.gameObject.SetActive(false);
                _craftListRoot.SetParent(_hostPanel.transform, false);
            }
            HideOverlayPanels(true);
            if (_owner == null || _windowGone) return;
            if (_runes != null) _runes.transform.SetParent(_owner.m_crafting, false);
            if (_recyclePanel != null) _recyclePanel.transform.SetParent(_owner.m_crafting, false);
        }

        /// <summary>
        /// Returns false when a pending open-on-craft request conflicts with a tab other than Craft
        /// (the flag is then kept), or when ReuseBody rejects the current body. Otherwise it
        /// resumes the existing surface and refreshes it.
        /// </summary>
        private static bool ResumeCraftSurface()
        {
            var station = Player.m_localPlayer?.GetCurrentCraftingStation();
            if (_craftOnOpen && _surfaceTab != "Craft") return false;
            _craftOnOpen = false;
            if (!CraftingRefreshRules.ReuseBody(_owner != null && _surfaceList != null &&
                    _surfaceDetail != null, _bodyStation, station)) return false;
            SurfaceState.Resume();
            ChestSource.Invalidate();
            WatchBag(Player.m_localPlayer?.GetInventory());
            OperationsStale();
            PlaceHost();
            // Whether the detail view can be reused depends on the stored and current detail keys
            // and on the stored scale compared with the current horizontal scale of the crafting
            // window.
            _detailStanding = CraftingRefreshRules.ReuseDetailOnResume(_detailStanding,
                _detailKey, CurrentDetailKey(), _detailScale,
                _owner.m_crafting.lossyScale.x);
            RefreshSurface(false);
            return true;
        }
    }
}
