/*
 * Runs the crafting surface's craft action, its craft queue and its enchant card on top of the
 * native InventoryGui. A craft request is snapshotted from the native selection into a
 * QueuedCraft. StartCraft then replays it by reselecting the recipe and pressing the native craft
 * button with a temporary multi-craft amount. Requests made while a craft runs go into Queue, and
 * TickQueue starts its head once the native craft timer is idle. The enchant card keeps one
 * selection in _enchantSelection, and RefreshEnchantCard repaints it from the current item and
 * station. PressEnchantCard rechecks that the painted card still matches before a confirmed press
 * runs a socket action or a paid enchant request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BepInEx.Bootstrap;
using HarmonyLib;
using CyriBex.Core;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using UITheme = CyriBex.Core.Theme;

namespace CyriBex.Crafting
{
    public static partial class CraftingPanel
    {
		/// <summary>
		/// Progress is the craft timer over the bar maximum, with the maximum floored at 0.01 to
		/// avoid dividing by zero. A timer of 1.5 against a maximum of 3 gives 0.5. A negative
		/// timer means no craft is running, and the button gets null instead.
		/// </summary>
		private static void RefreshCraftProgress()
		{
			if (_owner == null || _detailCraft == null) return;
			bool known = _owner.m_craftTimer >= 0f;
			float progress = known
				? _owner.m_craftTimer / Math.Max(0.01f, _owner.m_craftProgressBar.m_maxValue)
				: -1f;
			// SetProgress runs only when CraftProgress.Changed accepts the new button and progress
			// pair.
			if (CraftProgress.Changed((_detailCraft, progress)))
				_detailCraft.SetProgress(known ? progress : null);
			ShowCraftHint();
		}

		/// <summary>
		/// The hint's visibility comes from the gamepad state and whether the craft button is
		/// selected. The action area's height is then recomputed with the hint's preferred height,
		/// at least 20, or 0 when the hint is hidden.
		/// </summary>
		private static void ShowCraftHint()
		{
			if (_craftHint == null) return;
			bool show = CraftingPanelRules.ShowCraftHint(
				ZInput.IsGamepadActive(), IsSelected(_detailCraft));
			if (_craftHint.gameObject.activeSelf != show)
				_craftHint.gameObject.SetActive(show);
			if (_actionSize == null) return;
			float hintHeight = show
				? Math.Max(20f, LayoutUtility.GetPreferredHeight(_craftHint))
				: 0f;
			float height = CraftingLayoutRules.ActionHeight(
				UITheme.ControlHeight, _actionQuantity, hintHeight);
			// Heights are written only when they differ, so an unchanged layout is not marked for
			// rebuild every call.
			if (!Mathf.Approximately(_actionSize.preferredHeight, height))
				_actionSize.minHeight = _actionSize.preferredHeight = height;
        }

		/// <summary>
		/// Snapshots the native selection, including the station in use now, so StartCraft can
		/// refuse an entry once the player has moved. New items have no ItemData and get quality 1.
		/// </summary>
		private static QueuedCraft SelectedCraft(bool once = false)
		{
			var pair = _owner.m_selectedRecipe;
			return new QueuedCraft
			{
				Recipe = pair.Recipe,
				Item = pair.ItemData,
				Player = Player.m_localPlayer,
				Station = Player.m_localPlayer?.GetCurrentCraftingStation(),
				Quantity = CraftingPanelRules.StartQuantity(
					_quantity, pair.ItemData != null, once),
				Quality = pair.ItemData?.m_quality ?? 1,
				Variant = _owner.m_selectedVariant
			};
		}

		/// <summary>
		/// Gives CraftingPanelRules.RouteNativeCraft the facts it needs. These are whether
		/// StartCraft itself is pressing the native button, whether gui is the owned screen with a
		/// visible host panel, whether the strip shows Craft or Upgrade, and whether the detail
		/// button can be pressed. StartSelected is passed as the action to run.
		/// </summary>
		internal static bool NativeCraft(InventoryGui gui)
		{
			bool craftable = gui == _owner && _hostPanel != null
				&& _hostPanel.gameObject.activeInHierarchy;
			return CraftingPanelRules.RouteNativeCraft(
				_callingNativeCraft, craftable,
				_hostStrip != null && _hostStrip.Active == "crafting"
					&& (_surfaceTab == "Craft" || _surfaceTab == "Upgrade"),
				_detailCraft != null && _detailCraft.IsActive()
					&& _detailCraft.IsInteractable(),
				StartSelected);
		}

		// Route the facade's confirmation through the native screen so queue,
		// account and cast use the exact route of every other opening. The
		// custom amount only ever lasts this one call.
		private static void StartSelected()
		{
			// Controls are refreshed first so the interactable check below reads current state.
			RefreshDetailControls();
			if (_detailCraft == null || !_detailCraft.IsInteractable()) return;
			// While a craft is already running, the selection is appended to the queue instead of
			// started.
			if (CraftBusy)
			{
				EnqueueSelected();
				return;
			}
			StartCraft(SelectedCraft());
		}

        /// <summary>
        /// The warning text is localized and cleaned only when needed. The card shows only when the
        /// warning is needed and the text is non-empty, so without a Localization instance it stays
        /// hidden.
        /// </summary>
        private static void ShowUpgraderWarning(bool needed)
        {
            if (_upgraderCard == null || _upgraderWarning == null) return;
            string message = "";
            if (needed && Localization.instance != null)
                message = CraftingEnglish(PlainCraftingText(
                    Localization.instance.Localize("$inventory_upgraderwarning")));
            if (_upgraderWarning.text != message) _upgraderWarning.text = message ?? "";
            bool show = needed && !string.IsNullOrEmpty(_upgraderWarning.text);
            if (_upgraderCard.gameObject.activeSelf != show)
                _upgraderCard.gameObject.SetActive(show);
        }

        /// <summary>
        /// StartCraft uses this as a gate: an upgrade at an upgrader station goes ahead only once
        /// this warning card is on screen.
        /// </summary>
        private static bool UpgraderWarningVisible()
        {
            return _upgraderCard != null && _upgraderCard.gameObject.activeSelf
                && _upgraderWarning != null && !string.IsNullOrEmpty(_upgraderWarning.text);
        }

		/// <summary>
		/// Because of the Conditional attribute, calls to this method and the evaluation of their
		/// arguments are removed from builds without DEBUG.
		/// </summary>
		[Conditional("DEBUG")]
		private static void Refused(string why)
		{
		}

		// Selects the entry's recipe natively and presses the native craft
		// button with the entry's amount and variant.
		private static bool StartCraft(QueuedCraft entry)
		{
			// Nothing starts while chest items are being fetched. ChestSource is invalidated
			// before any other check.
			if (ChestCharge.Fetching) return false;
			ChestSource.Invalidate();
			// An entry is refused if the local player or their current station differs from the
			// one captured when the entry was made.
			if (entry.Player == null || entry.Player != Player.m_localPlayer) return false;
			if (entry.Station != entry.Player.GetCurrentCraftingStation()) return false;
			if (entry.Recipe == null) return false;
			// Upgrading an existing item at an upgrader station requires the upgrader warning to
			// be visible first.
			if (CraftingPanelRules.NeedsUpgraderWarning(
				    entry.Item != null,
			    entry.Station != null && entry.Station.m_upgrader)
			    && !UpgraderWarningVisible()) return false;
            if (entry.Item != null)
            {
				// For upgrades, the item must still be in the inventory at the captured quality,
				// so an entry whose item was dropped or already upgraded fails.
				if (!entry.Player.GetInventory().ContainsItem(entry.Item)
					|| entry.Item.m_quality != entry.Quality) return false;
            }
			// The entry is matched to the native recipe list by both recipe and item, and a
			// missing pair refuses the craft.
			int index = _owner.m_availableRecipes.FindIndex(p =>
				p.Recipe == entry.Recipe && p.ItemData == entry.Item);
			if (index < 0) return false;
			if (MaximumQuantity(entry.Recipe, entry.Item) < entry.Quantity) return false;
			// SetRecipe followed by UpdateRecipe makes the native craft button's interactable
			// state reflect this entry before it is checked.
			_owner.SetRecipe(index, false);
			_owner.UpdateRecipe(entry.Player, 0f);
			if (!_owner.m_craftButton.interactable) return false;

			// The native multi-craft amount is captured before being overwritten.
			// RestoreNativeAmount puts it back once the craft timer is idle, either in the finally
			// block below when no craft started or later from TickQueue.
			NativeAmount.Capture(_owner.m_multiCraftAmount);
			_multiOwner = _owner;
			_owner.m_multiCraftAmount = entry.Quantity;
			// Touch multi-crafting is enabled only for new items with a quantity above one.
			_owner.m_touchMultiCrafting = entry.Item == null && entry.Quantity > 1;
			_owner.m_selectedVariant = entry.Variant;
			// The currently selected UI object is remembered because the native press can move
			// selection. It is reselected afterwards if it is still active.
			var eventSystem = EventSystem.current;
			var selected = eventSystem == null ? null : eventSystem.currentSelectedGameObject;
			try
			{
				// The flag marks the native press as the panel's own, so NativeCraft can tell it
				// apart. The finally block clears it even if OnCraftPressed throws.
				_callingNativeCraft = true;
				_owner.OnCraftPressed();
			}
			finally
			{
				_callingNativeCraft = false;
				if (_owner.m_craftTimer < 0f) RestoreNativeAmount();
				if (selected != null && selected.activeInHierarchy
					&& eventSystem.currentSelectedGameObject != selected)
					eventSystem.SetSelectedGameObject(selected);
			}
			SyncDetail();
			// Success means the native press actually started the craft timer.
			return _owner.m_craftTimer >= 0f;
		}

		/// <summary>
		/// Checks whether the selected recipe could be crafted now at the chosen quantity.
		/// ResultQuality starts from quality 0 for new items.
		/// </summary>
		private static bool QueueRecipeReady()
		{
			var pair = _owner.m_selectedRecipe;
			var player = Player.m_localPlayer;
			if (pair.Recipe == null || player == null) return false;
			int quality = CraftingPanelRules.ResultQuality(
				pair.ItemData?.m_quality ?? 0);
			var station = player.GetCurrentCraftingStation();
			// && binds tighter than ||, so this refuses when ForgeQuality blocks, or when the
			// result quality exceeds the item's maximum quality and the station is not an
			// upgrader.
			if (ForgeQuality.Blocked(pair.ItemData, station)
				|| quality > pair.Recipe.m_item.m_itemData.m_shared.m_maxQuality
					&& (station == null || !station.m_upgrader)) return false;
			var required = pair.Recipe.GetRequiredStation(quality);
			if (required != null && (station == null || !station.CheckUsable(player, false)))
				return false;
			// Requirements are skipped entirely when CostsNothing holds for the player.
			return CostsNothing(player)
				|| player.HaveRequirements(pair.Recipe, false, quality, _quantity);
		}

		/// <summary>
		/// Nothing is added when the queue is at CraftQueueRules.Limit or no recipe is selected.
		/// The toast appears only when Add reports success, but the queue view refreshes either
		/// way.
		/// </summary>
		private static void EnqueueSelected()
		{
			if (Queue.Count >= CraftQueueRules.Limit
				|| _owner.m_selectedRecipe.Recipe == null) return;
			if (CraftQueueRules.Add(Queue, SelectedCraft()))
				SurfaceToast(Lang.T("crafting.added_to_queue", "Added to queue"));
			ShowQueue();
		}

		private static void TickQueue()
		{
			if (ChestCharge.Fetching) return;
            // The native amount is restored whenever the timer is idle, before any visibility
            // check, so leaving the screen still undoes the temporary amount.
            if (_owner != null && _owner.m_craftTimer < 0f) RestoreNativeAmount();
			if (_owner == null || !InventoryGui.IsVisible() || _owner.m_craftTimer >= 0f) return;
			if (Queue.Count == 0 || _hostStrip == null
				|| _hostStrip.Active != "crafting"
				|| (_surfaceTab != "Craft" && _surfaceTab != "Upgrade")) return;
			// The head is removed before StartCraft runs, so an entry that fails is dropped with a
			// toast rather than retried.
			var entry = Queue[0];
			CraftQueueRules.Remove(Queue, 0);
			if (!StartCraft(entry))
				SurfaceToast(Lang.T("crafting.queued_craft_unavailable", "Queued craft unavailable"));
			ShowQueue();
		}

		// Feedback pinned to the bottom-right corner of the surface panel.
		private static void SurfaceToast(string message)
		{
			if (_hostPanel == null) return;
			var toast = Kit.Toast(_hostPanel.transform, message, "check");
			toast.GetComponent<LayoutElement>().ignoreLayout = true;
			toast.Rect.pivot = toast.Rect.anchorMin = toast.Rect.anchorMax =
				new Vector2(1f, 0f);
			toast.Rect.anchoredPosition = new Vector2(-12f, 12f);
		}
		private static bool EnchantCardOpen => OperationsOnSurface
			&& _surfaceTab == "Runes" && InventoryGui.IsVisible();

		/// <summary>
		/// Clearing the selection also drops any pending confirmation, so a half-confirmed action
		/// never carries over.
		/// </summary>
		private static void ResetEnchantAction()
		{
			_enchantSelection = default;
			ClearEnchantConfirmation();
		}

		private static EnchantCardRules.Selection CurrentEnchantAction()
		{
			return EnchantCardRules.Visible(_pickItem != null, _fuseKey != null, _enchantSelection);
		}

		/// <summary>
		/// A picked fuse gem takes precedence over the picked item. Null is returned when
		/// OperationSelectionRules says the shown target no longer matches the fuse key or item.
		/// </summary>
		private static ItemDrop.ItemData EnchantTarget()
		{
			var item = _fuseKey == null ? _pickItem : SelectedFuse().Item;
			if (!OperationSelectionRules.Shows(_shownTarget,
				(object)_fuseKey ?? item)) return null;
			return OperationSelectionRules.Target(item, item, BagItems());
		}

		/// <summary>
		/// Put and Take map to null, which callers treat as socket actions routed to
		/// SocketActionState and RunSocket. A reroll with steer 2 becomes "Reroll:" followed by
		/// SteerNames[2].
		/// </summary>
		private static string EnchantRequest(EnchantCardRules.Selection selection)
		{
			switch (selection.Action)
			{
				case EnchantCardRules.Action.Fuse: return FuseRequest;
				case EnchantCardRules.Action.Cut: return CutRequest;
				case EnchantCardRules.Action.Upgrade: return "Upgrade";
				case EnchantCardRules.Action.Reroll:
					return selection.Steer == 0 ? "Reroll" : "Reroll:" + SteerNames[selection.Steer];
				default: return null;
			}
		}

		private static string EnchantActionLabel(EnchantCardRules.Action action)
		{
			switch (action)
			{
				case EnchantCardRules.Action.Put: return Lang.T("crafting.put_gem_in", "Insert gem");
				case EnchantCardRules.Action.Take: return Lang.T("crafting.take_gem_out", "Extract gem");
				case EnchantCardRules.Action.Reroll: return Lang.T("crafting.reroll", "Reroll");
				case EnchantCardRules.Action.Upgrade: return Lang.T("crafting.ascend", "Ascend");
				// Cut and Fuse use their request strings as fallback label text.
				case EnchantCardRules.Action.Cut: return Lang.T("crafting.cut_socket", CutRequest);
				case EnchantCardRules.Action.Fuse: return Lang.T("crafting.fuse_gems", FuseRequest);
				default: return "";
			}
		}

		/// <summary>
		/// The key ties a confirmation to one exact action, slot and gem. An upgrade in slot 0 with
		/// no gem gives "Upgrade:0:", because a null gem concatenates as empty.
		/// </summary>
		private static string EnchantConfirmKey(EnchantCardRules.Selection selection)
		{
			return (EnchantRequest(selection) ?? selection.Action.ToString())
				+ ":" + selection.Slot + ":" + selection.Gem;
		}

		/// <summary>
		/// The row's selection gets no gem and steer 0. It is skipped when the same action and slot
		/// are already selected, so the chosen gem and steer are kept.
		/// </summary>
		private static void SelectEnchantRow(EnchantCardRules.Action action, int slot)
		{
			if (_enchantSelection.Action != action || _enchantSelection.Slot != slot)
				SelectEnchantAction(new EnchantCardRules.Selection(action, slot, null, 0));
		}

		/// <summary>
		/// Ignored when no item is picked or the selection is unchanged. Otherwise the pending
		/// confirmation is cleared before the new selection is stored and the card repainted.
		/// </summary>
		private static void SelectEnchantAction(EnchantCardRules.Selection selection)
		{
			if (_pickItem == null || _enchantSelection.Equals(selection)) return;
			ResetEnchantAction();
			_enchantSelection = selection;
			RefreshEnchantCard();
		}

		/// <summary>
		/// Checks in order: station present, sockets enabled, slot in range on gear, then
		/// action-specific rules. Each check returns the first blocking reason, and an empty ready
		/// state is returned when all pass.
		/// </summary>
		private static OpState SocketActionState(ItemDrop.ItemData item,
			EnchantCardRules.Selection selection,
			(string Name, bool Filled, bool Removable)[] rows,
			bool gemAvailable)
		{
			int slot = selection.Slot;
			bool hasStation = CurrentStation() != null;
			bool socketsEnabled = SocketsEnabled();
			if (!hasStation) return State("Station");
			if (!socketsEnabled) return State("Disabled");
			if (slot < 0 || slot >= rows.Length || !Gear(item))
				return State("Sockets");
			var row = rows[slot];
			if (selection.Action == EnchantCardRules.Action.Take)
			{
				if (!row.Removable
					|| !CraftingPanelRules.CanUnsocket(
						hasStation, socketsEnabled, slot, rows.Length, row.Filled))
					return State("Sockets");
				return State("", true);
			}
			// Inserting is refused for harvest tools and wherever CanSocket rejects the slot.
			if (GearEligibilityRules.HarvestToolOf(item, null) != HarvestToolKind.None
				|| !CraftingPanelRules.CanSocket(
					hasStation, socketsEnabled, slot, rows.Length, row.Filled))
				return State("Sockets");
			if (!gemAvailable)
			{
				// The reason tells apart having no gems at all from having gems but none selected.
				return State(_gemChoices.Length == 0
					? Lang.T("crafting.requires_a_gem_in_your_bag", "Gem required in bag")
					: Lang.T("crafting.enchant_select_gem", "Select a gem"));
			}
			return State("", true);
		}

		private static string EnchantStationBlock()
        {
            // The block comes from a reflected Enchant method. "Disabled" is used when that method
            // is missing or returns a non-string, and an empty string means unblocked.
            return EquipmentMethod("Enchant", "StationBlock", null, false)
                ?.Invoke(null, new object[] { Player.m_localPlayer }) as string ?? "Disabled";
        }

		/// <summary>
		/// Runs at most every 0.25 seconds of unscaled time. It repaints only when the block text
		/// changed and hands the fetched block over to avoid a second reflective call.
		/// </summary>
		private static void FollowEnchantStation()
		{
			if (!EnchantCardOpen || _enchantCard?.Item == null
				|| CurrentEnchantAction().Action == EnchantCardRules.Action.None
				|| Time.unscaledTime < _nextEnchantStationCheck) return;
			_nextEnchantStationCheck = Time.unscaledTime + 0.25f;
			string block = EnchantStationBlock();
			if (_enchantStationBlock != block) RefreshEnchantCard(block);
		}

		private static void PressEnchantCard()
		{
			if (!EnchantCardOpen || _enchantCard == null) return;
			var item = EnchantTarget();
			var selection = CurrentEnchantAction();
			// A press acts only if the card still shows this item, this selection and the same
			// item stamp as when painted. Otherwise confirmation is dropped and the rune UI
			// refreshed.
			if (item == null || selection.Action == EnchantCardRules.Action.None
				|| item != _enchantCard.Item || !_enchantCard.Selection.Equals(selection)
				|| _enchantCard.PreviewStamp != ItemDataStamp(item))
			{
				ClearEnchantConfirmation();
				RefreshRuneUi(false);
				return;
			}
			string request = EnchantRequest(selection);
			var state = request == null
				? SocketActionState(item, selection, ReadSocketRows(item),
					selection.Gem != null && ReadGemChoices(Player.m_localPlayer)
						.Any(gem => gem.Name == selection.Gem))
				: EnchantState(item, request, selection.Slot);
			if (!state.Ready || EnchantStationBlock().Length != 0)
			{
				ClearEnchantConfirmation();
				RefreshRuneUi(false);
				return;
			}
			// When ConfirmPress does not accept the press, the card is repainted and nothing runs.
			if (!ConfirmPress(item, EnchantConfirmKey(selection))) { RefreshEnchantCard(); return; }
			if (request == null)
			{
				RunSocket(item, selection);
				return;
			}

			// Enchant requests are paid first, and RunEnchant is handed over as the callback.
			PayEnchant(item, request, () => RunEnchant(item, request, selection.Slot),
				EnchantIdentity);
			RefreshEnchantCard();
		}

		/// <summary>
		/// Format arguments are name, amount, bag and chests. Iron, 3, 2 and 5 renders "Iron · 2/3
		/// in bag · 5 in chests".
		/// </summary>
		private static string CostPart(string name, int amount, int bag, int chests)
		{
			return Lang.T("crafting.enchant_cost_sources", "{0} · {2}/{1} in bag · {3} in chests",
				name, amount, bag, chests);
		}

		/// <summary>
		/// Put costs one of the chosen gem from the bag, or no line at all if that gem is gone.
		/// Fuse costs three, with the chest share computed as the count including chests minus the
		/// bag count, floored at 0. Take lists "None".
		/// </summary>
		private static string EnchantCost(ItemDrop.ItemData item,
			EnchantCardRules.Selection selection, string request)
		{
			var player = Player.m_localPlayer;
			var parts = new List<string>();
			switch (selection.Action)
			{
				case EnchantCardRules.Action.Put:
				{
					var choice = Array.Find(_gemChoices, c => c.Name == selection.Gem);
					if (choice.Item == null) return "";
					parts.Add(CostPart(choice.Label, 1, choice.Bag, 0));
					break;
				}
				case EnchantCardRules.Action.Fuse:
				{
					var gem = SelectedFuse();
					parts.Add(CostPart(gem.Label, 3,
						gem.Bag, Math.Max(0, GemCount(player, gem.Name, true)
							- GemCount(player, gem.Name, false))));
					break;
				}
				case EnchantCardRules.Action.Take: break;
				default:
				{
					if (CostsOf(item, request, out var costs))
						foreach (var cost in costs)
							parts.Add(CostPart(CraftingName(Localize(cost.Shared)), cost.Amount,
								CountByPrefab(player, cost.Prefab), ChestSource.Count(player, cost.Shared,
									-1)));
					if (selection.Action == EnchantCardRules.Action.Reroll
						&& selection.Steer > 0)
					{
						// A steered reroll adds a trophy line from the reflected (amount, held)
						// tuple when the method returns one.
						object steer = EquipmentMethod("Enchant", "CardSteerCost", null, false)
							?.Invoke(null, new object[] { player, item });
						if (steer is ValueTuple<int, int> tuple)
							parts.Add(CostPart(
								Lang.T("crafting.enchant_steer_trophies", "Non-boss trophies"),
								tuple.Item1, tuple.Item2, 0));
					}
					break;
				}
			}
			var total = parts.Count == 0
				? Lang.T("crafting.none", "None")
				: string.Join(" · ", parts);
			return Lang.T("crafting.cost", "Cost: {0}", total);
		}

		private static void RefreshEnchantCard(string stationBlock = null)
		{
			var card = _enchantCard;
			if (card == null) return;
			// In fuse mode the card shows no socket rows, bonus rows, cut or upgrade, only the
			// fuse section.
			bool fuse = _fuseKey != null;
			var item = fuse ? SelectedFuse().Item : _pickItem;
			if (item == null) { card.Clear(); return; }
			string tier = CardTier(item);
			bool canInsert = GearEligibilityRules.HarvestToolOf(item, null) == HarvestToolKind.None;
			var rows = fuse ? Array.Empty<(string Name, bool Filled, bool Removable)>()
				: ReadSocketRows(item);
			var bonus = fuse ? Array.Empty<(string Label, bool Active)>()
				: ReadBonusRows(item);
			bool canCut = !fuse && CanCut(item);
			var upgrade = fuse || !ActionEligible(item) ? Array.Empty<string>()
                : EnchantOutcome(item, "Upgrade", 0).Split('\n');
			bool haveGems = _enchantSelection.Gem != null
				&& _gemChoices.Any(gem => gem.Name == _enchantSelection.Gem);
			// Keep adjusts the stored selection to what the item still offers. A changed selection
			// resets the pending confirmation.
			var selection = EnchantCardRules.Keep(_enchantSelection, rows, bonus, canCut,
				upgrade.Length > 1, haveGems, canInsert);
			if (!_enchantSelection.Equals(selection))
			{
				ResetEnchantAction();
				_enchantSelection = selection;
			}
			selection = CurrentEnchantAction();
			string request = EnchantRequest(selection);
			card.BindItem(item, tier, selection, ItemDataStamp(item));
			card.PaintSockets(!fuse && (canInsert || rows.Any(row => row.Filled)),
				rows, canCut, canInsert, selection);
			string perks = fuse ? null
				: EquipmentMethod("SecondaryAttacks", "CardEffect", null, false)
					?.Invoke(null, new object[] { item }) as string;
			card.PaintBonuses(!fuse && (canInsert || !string.IsNullOrEmpty(perks)),
				bonus, perks, selection);
			card.PaintRarity(!fuse, tier, upgrade, selection);
			SetCardActive(card.Fuse, fuse);
			if (selection.Action == EnchantCardRules.Action.None)
			{
				card.PaintAction("", "", "", "", false);
				return;
			}
			var state = request == null
				? SocketActionState(item, selection, rows, haveGems)
				: EnchantState(item, request, selection.Slot);
			// The block is stored so FollowEnchantStation can spot changes. A ready action is
			// overridden by a non-empty block reason.
			_enchantStationBlock = stationBlock ?? EnchantStationBlock();
			if (state.Ready && _enchantStationBlock.Length != 0)
				state = State(_enchantStationBlock);
			string consequence;
			switch (selection.Action)
			{
				case EnchantCardRules.Action.Put:
					consequence = "";
					if (haveGems)
					{
						string effect = EquipmentMethod("Sockets", "GemEffect", null, false)
							?.Invoke(null, new object[] { item, selection.Gem }) as string;
						consequence = Lang.T("crafting.enchant_socket_outcome",
							"Socket {0} · {1}", selection.Slot + 1, effect);
					}
					break;
				case EnchantCardRules.Action.Take:
					consequence = Lang.T("crafting.enchant_remove_outcome",
						"Returns {0}", rows[selection.Slot].Name);
					break;
				case EnchantCardRules.Action.Upgrade:
					// With only two upgrade lines, no risk is listed, so the outcome reads as
					// certain success.
					consequence = upgrade.Length > 2
						? string.Join(" · ", upgrade.Skip(2))
						: Lang.T("crafting.enchant_sure_success", "100% success");
					break;
				default:
					consequence = string.Join(" · ", EnchantOutcome(item, request, selection.Slot)
						.Split('\n'));
					break;
			}
			string action = EnchantActionLabel(selection.Action);
			// The label switches to a confirm prompt only when the pending confirmation matches
			// the item, station, key and preview stamp. In English, the action word is lowercased.
			if (state.Ready && CraftingPanelRules.ConfirmationMatches(_confirmItem, item,
				    _confirmStation, CurrentStation(), _confirmKey,
				EnchantConfirmKey(selection), _confirmData, card.PreviewStamp))
			    action = Lang.T("crafting.confirm_action",
				    "Confirm {0}", EnglishCrafting ? action.ToLowerInvariant() : action);
			card.PaintAction(action, consequence, EnchantCost(item, selection, request),
			    state.Ready ? "" : RuneOperationRules.NeedLine(state.Reason, null), state.Ready);
		}

		/// <summary>
		/// Skips SetActive when the state already matches.
		/// </summary>
		private static void SetCardActive(Component part, bool active)
		{
			if (part.gameObject.activeSelf != active) part.gameObject.SetActive(active);
		}

		/// <summary>
		/// The section panel has its size fitter and panel component disabled and its surface
		/// hidden, so only the heading and content remain.
		/// </summary>
		private static KitPanel CardSection(Transform parent, string label,
			out KitSection heading)
		{
			var panel = Kit.Panel(parent, null, 0f);
			panel.GetComponent<ContentSizeFitter>().enabled = false;
			panel.BodySpacing = 3f;
			panel.enabled = false;
			HidePanelSurface(panel);
			heading = CraftingSection(panel.Content, label, null, true);
			return panel;
		}

		private static TextMeshProUGUI CardText(Transform parent, string name)
		{
			var text = CraftingLabel(parent, name, "",
				CyriBex.Core.TextRole.CostLine, UITheme.Text);
			Kit.WrapText(text);
			return text;
		}

		private static string CardTier(ItemDrop.ItemData item)
		{
			return EquipmentMethod("Enchant", "CardTier", null, false)
				?.Invoke(null, new object[] { item }) as string ?? "";
		}

		/// <summary>
		/// Cells take the bag slot side with 6 units of spacing.
		/// </summary>
		private static GridLayoutGroup CardItemGrid(Transform parent, string name)
		{
			var row = new GameObject(name, typeof(RectTransform), typeof(GridLayoutGroup));
			row.transform.SetParent(parent, false);
			var grid = row.GetComponent<GridLayoutGroup>();
			grid.cellSize = Vector2.one * SlotMath.Side(SlotSize.Bag);
			grid.spacing = Vector2.one * 6f;
			grid.constraint = GridLayoutGroup.Constraint.Flexible;
			return grid;
		}

		/// <summary>
		/// The count label stretches over the slot, inset 3 from the right and 1 from the top, with
		/// text at the bottom right.
		/// </summary>
		private static TMP_Text CardItemCount(KitSlot slot)
		{
			var count = Kit.Label(slot.transform, "Item count", "");
			UITheme.StyleText(count, CyriBex.Core.TextRole.CostLine);
			count.alignment = TextAlignmentOptions.BottomRight;
			count.rectTransform.anchorMin = Vector2.zero;
			count.rectTransform.anchorMax = Vector2.one;
			count.rectTransform.offsetMin = Vector2.zero;
			count.rectTransform.offsetMax = new Vector2(-3f, -1f);
			return count;
		}

		/// <summary>
		/// Movement is stopped before the content position is reset, so scroll inertia cannot carry
		/// it away again.
		/// </summary>
		private static void ScrollCardToTop(Component part)
		{
			var scroll = part.GetComponentInParent<ScrollRect>(true);
			if (scroll == null) return;
			scroll.StopMovement();
			scroll.content.anchoredPosition = Vector2.zero;
		}

		private static OpState State(string reason, bool ready = false)
		{
			return new OpState { Reason = reason, Ready = ready };
		}

		/// <summary>
		/// The key changes whenever the content version, language, ObjectDB instance or
		/// availability changes. _availability is read through Volatile.Read so the most recently
		/// written value is used.
		/// </summary>
		private static object OperationContentKey()
		{
			return (_operationContentVersion, _language, ObjectDB.instance, Volatile.Read(ref _availability));
		}
	}
}
