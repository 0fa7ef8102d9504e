/*
 * Tracks and rebuilds the recycle and rune tabs of the crafting panel, keeping each tab's item
 * list and selection in step with the player's bag. A fingerprint of the player, station, recipes
 * and every bag item decides when cached rows, readiness results and the tab's content key go
 * stale. Opening a tab either rebuilds its pick list with open-time selection rules or only
 * refreshes its action card, and every rebuild ends in OperationsRebuilt, which stores the key and
 * redraws the visible surface. Rune actions reach the Sockets and Enchant types only through
 * reflection, with found types and methods cached until ForgetEquipment clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CyriBex.Core;
using CyriBex.UI;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using static CyriBex.Core.MwLog;
using static CyriBex.Core.Lang;
using static CyriBex.Core.GearEligibilityRules;
using static CyriBex.Core.ItemLookup;
using static CyriBex.UI.Kit;
using ItemData = ItemDrop.ItemData;

namespace CyriBex.Crafting
{
    /// Recycle and rune operations of the crafting panel.
    public static partial class CraftingPanel
    {
        /// <summary>
        /// Feeds OperationContent with everything that can change what the two tabs show: player,
        /// station and its level, language, availability, recipe count, return share, free-cost
        /// mode, bag size, and every non-null bag item with its custom data. Only when
        /// OperationContent reports a difference does it keep the new fingerprint, bump the content
        /// version, mark the bag dirty and empty both caches, so an unchanged call costs no
        /// rebuild.
        /// </summary>
        private static void ObserveOperationContent()
        {
            var player = Player.m_localPlayer;
            var station = player?.GetCurrentCraftingStation();
            OperationContent.Begin();
            ChestSource.Content(player, OperationContent);
            OperationContent.Item(player);
            OperationContent.Item(station);
            OperationContent.Item(ObjectDB.instance);
            OperationContent.Mark(station == null ? 0 : station.GetLevel(true));
            OperationContent.Mark(_language);
            // Read through Volatile.Read so the latest stored availability value is seen.
            OperationContent.Mark(System.Threading.Volatile.Read(ref _availability));
            OperationContent.Mark(ObjectDB.instance?.m_recipes?.Count ?? 0);
            OperationContent.Mark(Recycle.ReturnShare.GetHashCode());
            OperationContent.Mark(player != null && CostsNothing(player) ? 1 : 0);
            var bag = player?.GetInventory();
            OperationContent.Mark(bag?.GetWidth() ?? 0);
            OperationContent.Mark(bag?.GetHeight() ?? 0);
            if (bag != null)
                foreach (var item in bag.GetAllItems())
                {
                    if (item == null) continue;
                    OperationContent.Item(item);
                    OperationContent.Item(item.m_shared);
                    OperationContent.Item(item.m_dropPrefab);
                    OperationContent.Mark(item.m_stack);
                    OperationContent.Mark(item.m_quality);
                    OperationContent.Mark(item.m_variant);
                    OperationContent.Mark(item.m_worldLevel);
                    // Durability is a float, so its hash is marked to keep the fingerprint
                    // integer-based.
                    OperationContent.Mark(item.m_durability.GetHashCode());
                    OperationContent.Mark(item.m_equipped ? 1 : 0);
                    OperationContent.Mark(item.m_gridPos.x);
                    OperationContent.Mark(item.m_gridPos.y);
                    if (item.m_customData != null)
                        foreach (var data in item.m_customData)
                        {
                            OperationContent.Item(data.Key);
                            OperationContent.Item(data.Value);
                        }
                }
            // Keep runs before the version bump so the next call compares against this
            // fingerprint.
            if (!OperationContent.Differs) return;
            OperationContent.Keep();
            _operationContentVersion++; _bagDirty = true;
            OperationItems.Clear(); ReadyCache.Clear();
        }

        /// <summary>
        /// Observes content first so the key checked below is current. A stale key rebuilds the
        /// tab's picks with opened set, which applies open-time selection rules; a matching key
        /// only refreshes the tab's action card.
        /// </summary>
        private static void OpenOperation(string tab)
        {
            ObserveOperationContent();
            if (OperationState.NeedsContent(tab, OperationContentKey()))
            {
                if (tab == "Recycle") RefreshRecyclePicker(true);
                else RefreshRuneUi(true);
            }
            else if (tab == "Recycle") RefreshRecycleOps();
            else RefreshEnchantCard();
        }

        /// <summary>
        /// Handler for the inventory's m_onChanged event; it only invalidates, and the rebuild
        /// waits for FollowBag.
        /// </summary>
        private static void BagTouched()
        {
            _operationContentVersion++;
            _bagDirty = true;
            OperationItems.Clear();
            ReadyCache.Clear();
        }
        /// <summary>
        /// Moves the change subscription to a new inventory. The same bag returns early, and when
        /// both are null the dirty flag is cleared. Unsubscribing from the old bag first keeps a
        /// replaced inventory from still calling BagTouched; a switch also clears equipped state
        /// and both caches.
        /// </summary>
        private static void WatchBag(Inventory bag)
        {
            if (_bag == bag) { if (bag == null) _bagDirty = false; return; }
            if (_bag != null) _bag.m_onChanged -= BagTouched;
            _bag = bag; _operationContentVersion++; _bagDirty = bag != null;
            EquippedState.Clear();
            ReadyCache.Clear();
            OperationItems.Clear();
            if (_bag != null) _bag.m_onChanged += BagTouched;
        }
        /// <summary>
        /// Returns null when there is no local player or inventory.
        /// </summary>
        private static List<ItemData> BagItems()
        {
            var bag = Player.m_localPlayer == null ? null : Player.m_localPlayer.GetInventory();
            return bag?.GetAllItems();
        }
        /// <summary>
        /// True only when the crafting strip is active, the surface list exists and the Recycle or
        /// Runes tab is showing.
        /// </summary>
        private static bool OperationsOnSurface => _hostStrip != null
            && _hostStrip.Active == "crafting" && _surfaceList != null
            && (_surfaceTab == "Recycle" || _surfaceTab == "Runes");
        private static void OperationsStale() { BagTouched(); }
        /// <summary>
        /// Consumes the dirty flag once; it is cleared before the surface check, so a change seen
        /// while the surface is hidden is not replayed here.
        /// </summary>
        private static void FollowBag()
        {
            if (!_bagDirty) return;
            _bagDirty = false;
            if (!OperationsOnSurface) return;
            if (_surfaceTab == "Recycle") RefreshRecyclePicker();
            else RefreshRuneUi();
        }
        /// <summary>
        /// Stores the tab's content key so a later OpenOperation with the same key skips the
        /// rebuild, and redraws only when that tab is the one on the surface.
        /// </summary>
        private static void OperationsRebuilt(string tab)
        {
            _bagDirty = false;
            _listVersion++;
            OperationState.KeepContent(tab, OperationContentKey());
            if (OperationsOnSurface && _surfaceTab == tab) RefreshOperationSurface();
        }

        private static void ShowPick()
        {
            if (OperationsOnSurface) RefreshOperationSurface();
        }
        /// <summary>
        /// An index of -1 or Count gives null, so a stale row index clears the selection instead of
        /// throwing.
        /// </summary>
        private static T At<T>(List<T> list, int index) where T : class =>
            index < 0 || index >= list.Count ? null : list[index];
        /// <summary>
        /// opened uses the open-time rule, otherwise the keep rule; both see the candidates and the
        /// whole bag.
        /// </summary>
        private static T Repick<T>(T picked, List<T> candidates, List<T> bag, bool opened)
            where T : class =>
            opened ? OperationSelectionRules.Open(picked, candidates, bag)
            : OperationSelectionRules.Keep(picked, candidates, bag);

        private static string PickLabel(ItemData item) =>
            CraftingPanelRules.PickerLabel(Localize(item.m_shared.m_name), item.m_quality);
        /// <summary>
        /// Writes only properties that change; a null label leaves the current label.
        /// </summary>
        private static void SetButton(KitButton button, string label, bool on)
        {
            if (button == null) return;
            if (label != null && button.Label != label) button.Label = label;
            if (button.Interactable != on) button.Interactable = on;
        }
        /// <summary>
        /// Skips null values and unchanged text, so nothing is reassigned when the value is the
        /// same.
        /// </summary>
        private static void SetText(TMP_Text text, string value)
        {
            if (text != null && value != null && text.text != value) text.text = value;
        }

        /// <summary>
        /// Confirmation is cleared and the card scrolled up only when the item really changes; any
        /// non-null item counts as an explicit pick.
        /// </summary>
        private static void SelectRecycle(ItemData item)
        {
            if (_recycleItem != item)
            {
                ClearEnchantConfirmation();
                _recycleCard?.ScrollToTop();
            }
            _recycleItem = item;
            _explicitlyPicked = item != null;
        }
        /// <summary>
        /// An out-of-range index selects nothing, then the surface is redrawn.
        /// </summary>
        private static void PickRecycle(int index)
        {
            SelectRecycle(At(RecyclePicks, index));
            ShowPick();
        }
        /// <summary>
        /// Skips work while the "Recycle candidates" key still matches. A rebuild restarts
        /// readiness warming at index 0 and keeps bag items whose cached row has a recipe or that
        /// can be recycled without one; rows are cached per item, language, quality and ObjectDB.
        /// </summary>
        private static void ReadRecyclePicks()
        {
            var key = OperationContentKey();
            if (!OperationState.NeedsContent("Recycle candidates", key)) return;
            _recycleReadinessIndex = 0;
            RecyclePicks.Clear();
            var bag = BagItems();
            if (bag != null && ObjectDB.instance != null)
                foreach (var item in bag)
                {
                    if (item == null || item.m_shared == null) continue;
                    var row = OperationItems.Get(item, _language, item.m_quality,
                        ObjectDB.instance, () => ReadOperationItem(item));
                    if (row.Recipe != null || Recycle.CanRecycleWithoutRecipe(item)) RecyclePicks.Add(item);
                }
            OperationState.KeepContent("Recycle candidates", key);
        }
        /// <summary>
        /// Order matters: candidates are read first, the selection is re-picked from them,
        /// confirmation is cleared when the item changed, the explicit flag is recomputed from old
        /// and new item, and only then is the tab recorded and redrawn.
        /// </summary>
        private static void RefreshRecyclePicker(bool opened = false)
        {
            ReadRecyclePicks();
            var bag = BagItems();
            var previous = _recycleItem;
            _recycleItem = Repick(_recycleItem, RecyclePicks, bag, opened);
            if (previous != _recycleItem) ClearEnchantConfirmation();
            _explicitlyPicked = OperationSelectionRules.KeepsExplicit(
                _explicitlyPicked, opened, previous, _recycleItem);
            OperationsRebuilt("Recycle");
        }

        /// <summary>
        /// line must not be null; an empty line hides the text without rewriting it, a non-empty
        /// one sets and shows it.
        /// </summary>
        private static void ShowNeedLine(TMP_Text text, string line)
        {
            if (text == null) return;
            var on = line.Length > 0;
            if (on) SetText(text, line);
            if (text.gameObject.activeSelf != on) text.gameObject.SetActive(on);
        }
        private static CraftingStation CurrentStation()
        {
            var player = Player.m_localPlayer;
            return player == null ? null : player.GetCurrentCraftingStation();
        }

        // Rune channel
        private static void RefreshRuneUi(bool opened = false)
        {
            // Gem choices are read first so a fuse key whose gem is no longer offered can be
            // dropped. Picks are bag items that are gear or action-eligible. A fuse selection and
            // an item selection exclude each other, so a kept fuse key leaves no item picked; any
            // change to either resets the enchant action.
            var player = Player.m_localPlayer;
            var bag = BagItems();
            _gemChoices = ReadGemChoices(player);
            var previousFuse = _fuseKey;
            if (!_gemChoices.Any(gem => gem.Name == _fuseKey)) _fuseKey = null;
            Picks.Clear();
            if (bag != null)
                foreach (var item in bag) if (Gear(item) || ActionEligible(item)) Picks.Add(item);
            var previousPick = _pickItem;
            // fresh is true only on open when no fuse was selected before.
            var fresh = opened && previousFuse == null;
            // Pre-pick equipped weapon or shield on open with no explicit selection.
            var autoPick = fresh && !_pickedByPlayer
                ? Picks.Find(item => item.m_equipped && (item.IsWeapon()
                    || item.m_shared.m_itemType == ItemData.ItemType.Shield))
                : null;
            _pickItem = _fuseKey != null ? null
                : (autoPick ?? Repick(_pickItem, Picks, bag, fresh));
            if (previousPick != _pickItem || previousFuse != _fuseKey)
                ResetEnchantAction();
            OperationsRebuilt("Runes");
        }
        /// <summary>
        /// Null item or shared data is not gear; otherwise item type, stack size, durability
        /// settings and harvest tool go to the eligibility rule.
        /// </summary>
        private static bool Gear(ItemData item)
        {
            var shared = item == null ? null : item.m_shared;
            return shared != null && CraftingPanelRules.EligibleItem(
                shared.m_itemType.ToString(), shared.m_maxStackSize,
                shared.m_useDurability, shared.m_durabilityDrain,
                HarvestToolOf(item, null));
        }
        /// <summary>
        /// Picking an item clears any fuse choice, and _pickedByPlayer stops a later open from
        /// auto-picking the equipped weapon over it.
        /// </summary>
        private static void SelectSocketItem(ItemData item)
        {
            if (item != _pickItem || _fuseKey != null)
            {
                ResetEnchantAction();
                _enchantCard?.ScrollToTop();
            }
            _pickItem = item; _fuseKey = null; _pickedByPlayer = item != null; ShowPick();
        }
        private static void PickSocketItem(int index) { SelectSocketItem(At(Picks, index)); }

        /// <summary>
        /// Choosing a fuse gem clears the item pick and the player-pick flag; the action resets
        /// only when the choice really changes.
        /// </summary>
        private static void SelectFuse(string key)
        {
            if (_fuseKey != key || _pickItem != null)
            {
                ResetEnchantAction();
                _enchantCard?.ScrollToTop();
            }
            _fuseKey = key; _pickItem = null; _pickedByPlayer = false; ShowPick();
        }

        /// <summary>
        /// With no matching gem Array.Find returns the default tuple, whose Name is null.
        /// </summary>
        private static (string Name, string Label, int Bag, ItemData Item) SelectedFuse() =>
            Array.Find(_gemChoices, gem => gem.Name == _fuseKey);

        /// <summary>
        /// Calls Sockets.CardGems(player) by reflection; a missing method or a result of another
        /// type gives an empty array.
        /// </summary>
        private static (string Name, string Label, int Bag, ItemData Item)[]
            ReadGemChoices(Player player) =>
            EquipmentMethod("Sockets", "CardGems")?.Invoke(null, new object[] { player })
                as (string, string, int, ItemData)[] ?? Array.Empty<(string, string, int, ItemData)>();
        /// <summary>
        /// False when the type or property is missing or the value is not a bool.
        /// </summary>
        private static bool SocketsEnabled() =>
            EquipmentType("Sockets")?.GetProperty("Enabled")?.GetValue(null, null) is bool enabled
            && enabled;
        /// <summary>
        /// Same pattern as the gem read: Sockets.CardSockets(item), empty on any mismatch.
        /// </summary>
        private static (string Name, bool Filled, bool Foreign)[]
            ReadSocketRows(ItemData item) =>
            EquipmentMethod("Sockets", "CardSockets")?.Invoke(null, new object[] { item })
                as (string, bool, bool)[] ?? Array.Empty<(string, bool, bool)>();
        private static (string Name, bool Removable)[] ReadBonusRows(ItemData item) =>
            EquipmentMethod("Enchant", "CardBonuses")?.Invoke(null, new object[] { item })
                as (string, bool)[] ?? Array.Empty<(string, bool)>();
        /// <summary>
        /// A missing method, null item or any exception from the call all count as not cuttable.
        /// </summary>
        private static bool CanCut(ItemData item)
        {
            var method = EquipmentMethod("Enchant", "CanCut");
            if (method == null || item == null) return false;
            try { return (bool)method.Invoke(null, new object[] { item }); }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// The item is passed as its bag index and the slot as a string, matching Invoke's string
        /// arguments; Put also passes the gem. The rune UI is re-read afterwards so picks follow
        /// the changed bag.
        /// </summary>
        private static void RunSocket(ItemData item, EnchantCardRules.Selection selection)
        {
            var index = BagItems().IndexOf(item).ToString();
            var slot = selection.Slot.ToString();
            if (selection.Action == EnchantCardRules.Action.Put)
                Invoke("StationSocket", slot, selection.Gem, index);
            else
                Invoke("StationUnsocket", slot, index);
            RefreshRuneUi();
        }

        // Rune equipment channel (Sockets calls, Enchant reads; CyriBex.Crafting has no reference)
        private static void ForgetEquipment()
        {
            _sockets = null; _socketsKnown = false;
            _providerEnabled = null; _providerKnown = false;
            EquipmentTypes.Clear();
            EquipmentMethods.Clear();
        }
        /// <summary>
        /// _socketsKnown caches a null result too, so a missing assembly is searched once until
        /// ForgetEquipment.
        /// </summary>
        private static Type SocketsType()
        {
            if (_socketsKnown) return _sockets;
            _socketsKnown = true;
            _sockets = null;
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            // Scans from the last loaded assembly backwards, so the most recently loaded assembly
            // whose name starts with cyribex.equipment (ordinal, case-sensitive) wins.
            for (var index = assemblies.Length - 1; index >= 0 && _sockets == null; index--)
                if (assemblies[index].GetName().Name.StartsWith("cyribex.equipment",
                                                                 StringComparison.Ordinal))
                    _sockets = assemblies[index].GetType("CyriBex.Equipment.Sockets", false);
            return _sockets;
        }
        /// <summary>
        /// Other equipment types are looked up in the Sockets assembly; misses are cached as null.
        /// </summary>
        private static Type EquipmentType(string name)
        {
            if (EquipmentTypes.TryGetValue(name, out var cached)) return cached;
            var sockets = SocketsType();
            cached = sockets == null ? null : sockets.Assembly.GetType("CyriBex.Equipment." + name);
            EquipmentTypes[name] = cached;
            return cached;
        }
        /// <summary>
        /// The cache key is only type and method name, so the first lookup's parameter types and
        /// visibility decide what later calls with that name get. Overloads found without parameter
        /// types raise AmbiguousMatchException, which is cached as null.
        /// </summary>
        private static MethodInfo EquipmentMethod(string type, string method,
            Type[] parameters = null, bool nonPublic = false)
        {
            var fullName = type + "." + method;
            if (EquipmentMethods.TryGetValue(fullName, out var cached)) return cached;
            var owner = EquipmentType(type);
            var flags = BindingFlags.Static | (nonPublic
                ? BindingFlags.NonPublic : BindingFlags.Public);
            try
            {
                cached = owner == null ? null
                    : parameters == null ? owner.GetMethod(method, flags)
                    : owner.GetMethod(method, flags, null, parameters, null);
            }
            catch (AmbiguousMatchException) { cached = null; }
            EquipmentMethods[fullName] = cached;
            return cached;
        }
        /// <summary>
        /// Needs a local player and a current station, otherwise a station-required toast is shown.
        /// Arguments are the player followed by the string values. The returned string is kept in
        /// LastMessage (a non-string becomes ""), shown centre-screen and toasted when ShowAnswer
        /// accepts it.
        /// </summary>
        private static void Invoke(string method, params string[] values)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            if (CurrentStation() == null)
            {
                SurfaceToast(T("crafting.station_required", "station required"));
                return;
            }
            var target = EquipmentMethod("Sockets", method);
            if (target == null) return;
            var arguments = new object[values.Length + 1];
            arguments[0] = player;
            for (var index = 0; index < values.Length; index++) arguments[index + 1] = values[index];
            try
            {
                LastMessage = target.Invoke(null, arguments) as string ?? "";
                player.Message(MessageHud.MessageType.Center, LastMessage);
                if (CraftingPanelRules.ShowAnswer(LastMessage))
                    SurfaceToast(LastMessage);
            }
            catch (Exception error)
            {
                // Reflection wraps errors in TargetInvocationException, so the inner exception is
                // reported when present.
                var cause = error is TargetInvocationException && error.InnerException != null
                    ? error.InnerException : error;
                WarnOnce("crafting.runes-operation",
                    "Runes operation unavailable: " + cause.GetType().Name + " " + cause.Message);
            }
        }
        /// <summary>
        /// False without the Sockets type. Enchant.Enabled is looked up once; a missing property
        /// counts as enabled, and a getter that throws counts as disabled.
        /// </summary>
        private static bool HasProvider()
        {
            if (SocketsType() == null) return false;
            if (!_providerKnown)
            {
                _providerKnown = true;
                _providerEnabled = EquipmentType("Enchant")
                    ?.GetProperty("Enabled", BindingFlags.Public | BindingFlags.Static);
            }
            if (_providerEnabled == null) return true;
            try { return (bool)_providerEnabled.GetValue(null, null); }
            catch (Exception) { return false; }
        }

        private static void OperationTip(Component target, OperationPick pick)
        {
            // Gem picks carry a string Target, so their TooltipItem is used; item picks fall back
            // to Target as ItemData.
            var item = pick?.TooltipItem ?? pick?.Target as ItemData;
            ItemTooltip(target, item);
        }
        /// <summary>
        /// Shows the given item, or the recipe's result item; quality comes from the item's
        /// quality, or 0 without one.
        /// </summary>
        private static void RecipeTip(Component target, Recipe recipe, ItemData item)
        {
            var tooltipItem = item ?? recipe?.m_item?.m_itemData;
            ItemTooltip(target, tooltipItem,
                tooltipItem == null ? 0 : CraftingPanelRules.ResultQuality(item?.m_quality ?? 0));
        }
        /// <summary>
        /// Outside ready-only mode every pick counts as ready and check never runs. Results are
        /// cached per key and tab, so one item keeps separate recycle and rune answers.
        /// </summary>
        private static bool Ready(object key, Func<bool> check) =>
            !_readyOnly || ReadyCache.Get((key, _surfaceTab), _language, 0, ObjectDB.instance, check);
        /// <summary>
        /// Warms recycle readiness at most budget items per call, resuming from
        /// _recycleReadinessIndex, which ReadRecyclePicks resets on rebuild.
        /// </summary>
        private static bool PrepareRecycleReadiness(int budget)
        {
            if (!_readyOnly) return true;
            ReadRecyclePicks();
            return ReadyCache.Warm(RecyclePicks, ref _recycleReadinessIndex,
                item => ((object)item, "Recycle"), _language, ObjectDB.instance,
                item => RecycleReady(item), budget);
        }
        /// <summary>
        /// Ready when gear at a station with sockets enabled has a foreign socket or an empty one
        /// while gems are offered, when a cut is possible and ready, or, for action-eligible items,
        /// when an upgrade or a reroll of any removable bonus is ready.
        /// </summary>
        private static bool GearEnchantReady(ItemData item)
        {
            if (Gear(item) && CurrentStation() != null && SocketsEnabled())
                foreach (var socket in ReadSocketRows(item))
                    if (socket.Foreign || !socket.Filled && _gemChoices.Length != 0) return true;
            if (CanCut(item) && EnchantState(item, CutRequest).Ready) return true;
            if (!ActionEligible(item)) return false;
            if (EnchantState(item, "Upgrade").Ready) return true;
            var rows = ReadBonusRows(item);
            for (var index = 0; index < rows.Length; index++)
                if (rows[index].Removable && EnchantState(item, "Reroll", index).Ready) return true;
            return false;
        }
        // Wraps the panel's rows in a bare list under a header, moves the actions into a
        // 0-min Foot and hides the panel surface. Repeat calls do nothing.
        private static void PrepareOperationPanel(KitPanel panel, params Component[] actions)
        {
            // OperationTitles doubles as the marker that a panel was already prepared.
            if (OperationTitles.ContainsKey(panel)) return;
            // Rows are copied to an array before List adds the wrapper under Content, so the
            // wrapper is not moved into itself.
            var rows = panel.Content.Cast<Transform>().ToArray();
            var wrapper = List(panel.Content);
            wrapper.Bare = true;
            wrapper.GetComponent<LayoutElement>().flexibleHeight = 1f;
            var header = new OperationHeader();
            var title = DetailHead(wrapper.Content, out header.Icon);
            header.Favourite = CraftingButton(title, "", () =>
                ToggleOperationFavourite(header.Key), false);
            header.Favourite.HoverName = T("crafting.favorite", "Favorite");
            header.Favourite.Glyph = "star";
            header.Favourite.Square = true;
            StyleDetailTitle(header.Title = Label(wrapper.Content, "Name", ""));
            OperationTitles[panel] = header;
            foreach (var row in rows) row.SetParent(wrapper.Content, false);
            // Marked text elements get -1 heights, which leaves their height unset so they size to
            // content.
            foreach (var text in wrapper.Content.GetComponentsInChildren<TMP_Text>(true))
            {
                if (text.gameObject.name != "CyriBex.Text") continue;
                var element = text.GetComponent<LayoutElement>();
                if (element != null) element.minHeight = element.preferredHeight = -1f;
            }
            var foot = panel.Foot;
            // Unity allows one layout group per object, so the horizontal group is removed
            // immediately before the vertical one is added.
            UnityEngine.Object.DestroyImmediate(foot.GetComponent<HorizontalLayoutGroup>());
            var stack = foot.gameObject.AddComponent<VerticalLayoutGroup>();
            stack.spacing = 6f;
            stack.childControlWidth = stack.childControlHeight = true;
            stack.childForceExpandWidth = true; stack.childForceExpandHeight = false;
            var footElement = foot.GetComponent<LayoutElement>();
            footElement.minHeight = 0f; footElement.preferredHeight = -1f;
            foreach (var action in actions)
                if (action != null) action.transform.SetParent(foot, false);
            // With the fitter and panel off, zero minimum and preferred sizes plus flexible 1 let
            // the panel fill whatever space its parent gives.
            panel.GetComponent<ContentSizeFitter>().enabled = false;
            panel.enabled = false;
            HidePanelSurface(panel);
            panel.Content.GetComponent<VerticalLayoutGroup>().padding = new RectOffset();
            var contentElement = panel.Content.GetComponent<LayoutElement>();
            contentElement.minHeight = contentElement.preferredHeight = 0f;
            contentElement.flexibleHeight = 1f;
            var panelElement = panel.GetComponent<LayoutElement>();
            panelElement.minWidth = panelElement.preferredWidth =
                panelElement.minHeight = panelElement.preferredHeight = 0f;
            panelElement.flexibleWidth = panelElement.flexibleHeight = 1f;
        }
        /// <summary>
        /// Expects a RoundedBox on the panel; the shadow is optional.
        /// </summary>
        private static void HidePanelSurface(KitPanel panel)
        {
            var round = panel.GetComponent<RoundedBox>();
            round.enabled = false;
            round.Fill.gameObject.SetActive(false);
            if (round.Shadow != null) round.Shadow.gameObject.SetActive(false);
        }

        /// <summary>
        /// Rows come from the operation item cache; the icon is read lazily, and Select captures
        /// this item.
        /// </summary>
        private static OperationPick ItemPick(ItemData item, ItemData selected,
            Action<ItemData> select, Func<bool> ready)
        {
            var data = OperationItems.Get(item, _language, item.m_quality,
                ObjectDB.instance, () => ReadOperationItem(item));
            return new OperationPick
            {
                Name = data.Name, ReadIcon = () => data.Icon.Value,
                Category = data.Category, Favourite = data.Favourite,
                Target = item, Selected = item == selected,
                Ready = Ready(item, ready), Equipped = item.m_equipped,
                Select = () => select(item)
            };
        }
        /// <summary>
        /// The favourite key is the recipe name when a recipe exists, else the drop prefab name,
        /// else the shared item name.
        /// </summary>
        private static OperationItem ReadOperationItem(ItemData item)
        {
            var recipe = ObjectDB.instance?.GetRecipe(item);
            return new OperationItem
            {
                Recipe = recipe, Name = PickLabel(item),
                Icon = new Lazy<Sprite>(() => IconOf(item)),
                Category = CraftingPanelRules.Category(item.m_shared.m_itemType.ToString(),
                    HarvestToolOf(item, null) != HarvestToolKind.None),
                Favourite = recipe == null ? item.m_dropPrefab?.name ?? item.m_shared.m_name
                    : recipe.name
            };
        }
        /// <summary>
        /// Ready only when Evaluate reports no ineligibility reason.
        /// </summary>
        private static bool RecycleReady(ItemData item)
        {
            return Recycle.Evaluate(Player.m_localPlayer, item,
                out _, out _, out _) == RecycleIneligibleReason.None;
        }
        /// <summary>
        /// Recycle lists its candidates; the rune tab lists gear picks followed by one fuse pick
        /// per gem, whose Target is the gem name.
        /// </summary>
        private static List<OperationPick> OperationPicks()
        {
            if (_surfaceTab == "Recycle")
                return RecyclePicks.Select(item => ItemPick(item, _recycleItem,
                    SelectRecycle, () => RecycleReady(item))).ToList();
            var targets = Picks.Select(item => ItemPick(item, _pickItem,
                SelectSocketItem, () => GearEnchantReady(item))).ToList();
            targets.AddRange(_gemChoices.Select(gem => new OperationPick
            {
                Name = gem.Label, ReadIcon = () => IconOf(gem.Item), Category = "Other",
                Favourite = gem.Item.m_dropPrefab?.name ?? gem.Label, Target = gem.Name,
                TooltipItem = gem.Item, Selected = gem.Name == _fuseKey,
                Ready = Ready(gem.Name, () => EnchantState(gem.Item, FuseRequest).Ready),
                Select = () => SelectFuse(gem.Name)
            }));
            return targets;
        }
        /// <summary>
        /// Clears only the current tab's selection; recycle also drops its confirmation and the
        /// rune tab resets its action.
        /// </summary>
        private static void DropPick()
        {
            if (_surfaceTab == "Recycle")
            {
                ClearEnchantConfirmation();
                _recycleItem = null; _explicitlyPicked = false;
            }
            else { _pickItem = null; _fuseKey = null; _pickedByPlayer = false; ResetEnchantAction(); }
        }
    }
}
