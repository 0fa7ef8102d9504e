/*
 * Adds a search field, batch-craft buttons, recycle and rune overlay panels, and a relocated
 * repair button to the game's crafting panel inside the inventory window, and mounts the crafting
 * surface on a shared host strip. Init runs once. It registers the settings, Harmony patches,
 * event subscriptions and the host-strip entry, and pairs each with a Ledger entry that undoes it.
 * Show either refreshes an existing build for the same InventoryGui or calls Clear and builds
 * everything again. Clear reverses every change made to native objects using the saved originals.
 * All state lives in static fields shared across this partial class, so Clear must run before any
 * rebuild.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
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
    /// Null until Init runs and again after the ledger cleanup, so every reader checks it for null
    /// before reading Value.
    /// </summary>
    private static Setting<bool> _enabled;

    private static Setting<bool> _confirmRecycle;
    /// <summary>
    /// Falls back to true once the setting has been cleared, so recycling still asks for
    /// confirmation when no setting is present.
    /// </summary>
    internal static bool ConfirmRecycle => _confirmRecycle == null || _confirmRecycle.Value;

    private static CraftViewport _craftViewport;
    private static KitPanel _runes;
    private static KitTab _craftTab, _upgradeTab, _recycleTab, _runeTab;
    private static RectTransform _tabBox;
    private static KitPanel _hostPanel;
    private static KitHostStrip _hostStrip;
    private static KitList _surfaceList;
    private static RectTransform _surfaceDetail, _surfaceColumns, _listSlot, _detailSlot, _craftListRoot, _operationListRoot;
    private static VerticalLayoutGroup _hostBodyLayout, _surfaceDetailLayout;
    private static LayoutElement _surfaceColumnsSize, _surfaceListSize;
    private static bool _hostPlaced;
    private static float _hostChrome;
    private static (Vector2 canvasSize, Vector3 canvasScale, Vector2 cellSize,
      Vector3 cellPosition, Vector3 cellScale, Vector3 playerPosition,
      Vector2 playerSize, Vector3 playerScale, int language, float topInset,
      float? leftEdge, float zoom, float rightMargin) _hostPlacement;
    private static KitSearch _surfaceSearch;
    private static RectTransform _filterSearchRow;
    private static KitWrap _categoryFilters;
    private static KitChip _readyFilter;
    private static KitToggle _pvp;
    private static TextMeshProUGUI _stationLabel, _stationLevelLabel;
    private static KitButton _repairAll;
    private static Player _handRepairPlayer;
    private static bool _handRepairAvailable;
    private static RectTransform _repairCostHover;
    private static KitButton _favouritesButton;
    private static bool _favouritesOnly, _readyOnly, _gridView;
    private static object _surfaceViewKey, _surfaceViewStation, _bodyStation;
    private static RecipeControl _focusPick;
    private static float _surfaceRebuilt;
    private static int _availability, _language;
    private static GameObject _nativeList;
    private static bool _nativeListShown;
    private const string FavouritesKey = "cyribex.crafting.favourites";

    private static KitPanel _recyclePanel;
    private static RecycleCard _recycleCard;
    private static ItemDrop.ItemData _recycleItem;
    private static bool _explicitlyPicked;

    private static KitTextField _searchField;
    private static KitButton[] _batch;
    private static InventoryGui _owner;

    private static bool _windowGone;

    internal static bool _craftOnOpen;

    private const string PadHintOwner = "crafting.tabs";
    private static bool _padHold;
    private static bool _padHint;
    private static int _padEnd;

    private static string _fuseKey;

    private static ItemDrop.ItemData _pickItem;
    private static bool _pickedByPlayer;

    private const float SearchHeight = 34f;

    private const float BatchWidth = 36f;
    private const float BatchStep = 40f;
    private const float BatchGap = 10f;
    private static RectTransform _craftRect;
    private static float _craftRightOffset;
    private const float OverlayWidth = 354f;
    private const float OverlayHeight = 545f;
    private const float TabRowWidth = 480f;
    private const float TabRise = 3f;

    private static CanvasGroup _listGroup;
    internal const string RecycleRecipePrefix = "Recipe_Recycle_";

    private static RepairHome _repairHome;
    private static KitButton _minButton;
    private static Image _repairIcon;
    private static bool _callingNativeCraft;

    private static object _operationStamp;
    private static int _operationVisibleCount;
    private static object _shownTarget;
    private static OperationViewport _operationViewport;

    private static RectTransform _queueRow;
    private static TextMeshProUGUI _queueMore;

    private static DetailKey _detailKey;
    private static bool _detailStanding;
    private static float _detailScale;
    private static int _detailMaximum;
    private static KitSlot _detailIcon;
    private static TextMeshProUGUI _detailTitle, _detailRarity, _detailStationNeed;
    private static KitButton _detailTrack, _detailFavourite, _detailStyle, _detailCancel;
    private static RectTransform _detailBody, _detailFooter, _detailActions;
    private static KitSection _emptyDetail, _detailRequires, _detailOnlyOne, _detailCompare;
    private static string _hintAction;
    private static int _statsShown;
    private static KitButton _detailCraft;
    private static KitPanel _upgraderCard;
    private static TextMeshProUGUI _upgraderWarning;
    private static KitStepper _quantityControl;
    private static KitList _detailScroll;
    private static RectTransform _craftHint;
    private static LayoutElement _actionSize;
    private static bool _actionQuantity;
    private static Recipe _detailRecipe;
    private static ItemDrop.ItemData _detailItem;
    private static InventoryGui _multiOwner;
    private static bool _detailBusy;

    private const string FuseRequest = "Fuse gems";
    private const string CutRequest = "Cut socket";
    private static EnchantCard _enchantCard;
    private static EnchantCardRules.Selection _enchantSelection;

    private static string _enchantStationBlock = "";
    private static float _nextEnchantStationCheck;

    private static Inventory _bag;
    private static bool _bagDirty;

    private static int _listVersion;
    private static int _operationContentVersion;
    private static int _recycleReadinessIndex = -1;

    private static Type _sockets;
    private static bool _socketsKnown;
    private static PropertyInfo _providerEnabled;
    private static bool _providerKnown;

    private static GameObject _usedIn;
    private static KitList _usedList;
    private static Image _usedIcon;
    private static TextMeshProUGUI _usedName;
    private static Recipe _pinned;

    private static ItemDrop.ItemData _confirmItem;
    private static object _confirmStation;
    private static string _confirmKey;
    private static string _confirmData;

    private static bool _resultBound;

    private static object _needsStation;
    private static int _needsLanguage;

    private static UnityEngine.Canvas _hostCanvas;
    private static int _builtRequirementColumns;

    /// <summary>
    /// Public hooks for another component to handle recipe tracking; the ledger cleanup in Init
    /// sets both back to null.
    /// </summary>
    public static Action<string, string, int> TrackRequested;
    public static Func<string, bool> RecipeTracked;

    /// <summary>
    /// Always calls Clear first, so switching the setting off removes every added element. The
    /// panel is rebuilt only when the setting is on and the inventory is visible.
    /// UpdateCraftingPanel runs in both cases so the native list redraws without the additions.
    /// </summary>
    private static void PanelChanged()
    {
      Clear();
      var gui = InventoryGui.instance;
      if (gui == null || Player.m_localPlayer == null) return;
      if (_enabled.Value && InventoryGui.IsVisible()) Show(gui);
      gui.UpdateCraftingPanel();
    }

    public static void Init(SettingsPage page)
    {
      // Changed is wired to PanelChanged so that toggling the setting at runtime tears down or
      // rebuilds the panel at once.
      _enabled = page.Toggle("crafting_panel",
        "Crafting search, batch and tabs");
      _enabled.Changed += PanelChanged;
      _confirmRecycle = page.Toggle("recycle_confirm", "Confirm recycling");
      Ledger.Add("crafting panel setting", () => {
        _enabled.Changed -= PanelChanged;
        _enabled = null;
        _confirmRecycle = null;
      });

      var harmony = new Harmony("miteren.cyribex.crafting.panel");
      harmony.PatchAll(typeof(Patches));
      LedgerTrack.Patch(harmony, "crafting panel");
      WindowNotice.Handler = SurfaceToast;
      // The handler is reset only if it still points at SurfaceToast, so a handler installed later
      // by other code is left alone.
      Ledger.Add("crafting window notice", () => {
        if (WindowNotice.Handler == SurfaceToast)
          WindowNotice.Handler = null;
      });
      Ledger.Add("crafting panel state", Clear);
      Settings.AnyChanged += AvailabilityChanged;
      LedgerTrack.Subscription("crafting recipe availability",
        () => Settings.AnyChanged -= AvailabilityChanged);
      Localization.OnLanguageChange += LanguageChanged;
      LedgerTrack.Subscription("crafting language",
        () => Localization.OnLanguageChange -= LanguageChanged);
      Ledger.Add("crafting tracked recipe adapters", () => {
        TrackRequested = null;
        RecipeTracked = null;
      });
      // The visibility callback checks _enabled for null because the ledger cleanup clears it
      // while the strip entry may still be queried.
      KitHostStrip.Register("crafting", "Crafting", "hammer",
        BuildCraftSurface, HideCraftSurface, () => _enabled != null && _enabled.Value,
        -1000, null, null, null, 620f, ResumeCraftSurface);
    }

    /// <summary>
    /// Hides a plate by zeroing alpha and disabling input on its CanvasGroup. It first records the
    /// group's original values and whether the group had to be added, so RestoreRepair can either
    /// restore those values or destroy the added component. A null plate is ignored.
    /// </summary>
    private static void ClearPlate(RepairHome home, Transform plate)
    {
      if (plate == null) return;
      var group = plate.GetComponent<CanvasGroup>();
      var added = group == null;
      if (added) group = plate.gameObject.AddComponent<CanvasGroup>();
      home.Plates.Add(new Plate {
        Group = group,
        Added = added,
        Alpha = group.alpha,
        Interactable = group.interactable,
        Blocks = group.blocksRaycasts
      });
      group.alpha = 0f;
      group.interactable = false;
      group.blocksRaycasts = false;
    }

    /// <summary>
    /// Packs the visibility and interactability of the native tabs, repair button, rune panel and
    /// recycle panel into one int, treating any missing object as hidden and not interactable. Bits
    /// 256 (repair frame shown) and 512 (repair icon shown) are ORed on top of the value from
    /// CraftingPanelRules.TabState. For example, a shown frame with a hidden icon adds 256.
    /// </summary>
    private static int ReadTabState(InventoryGui gui)
    {
      var repair = gui.m_repairButton;
      var home = _repairHome;
      var frameShown = home != null && home.Frame != null && home.Frame.activeSelf;
      var iconShown = home != null && home.Icon != null && home.Icon.gameObject.activeSelf;
      return (frameShown ? 256 : 0) | (iconShown ? 512 : 0) | CraftingPanelRules.TabState(
        gui.m_tabCraft != null && gui.m_tabCraft.gameObject.activeSelf,
        gui.m_tabCraft != null && gui.m_tabCraft.interactable,
        gui.m_tabUpgrade != null && gui.m_tabUpgrade.gameObject.activeSelf,
        gui.m_tabUpgrade != null && gui.m_tabUpgrade.interactable,
        repair != null && repair.gameObject.activeSelf,
        repair != null && repair.interactable,
        _runes != null && _runes.gameObject.activeSelf,
        _recyclePanel != null && _recyclePanel.gameObject.activeSelf);
    }

    /// <summary>
    /// _repairHome is cleared before restoring, so a second call finds nothing to undo. Plates
    /// whose CanvasGroup was added are destroyed; the others get their recorded alpha, interactable
    /// and raycast values back.
    /// </summary>
    private static void RestoreRepair()
    {
      var home = _repairHome;
      _repairHome = null;
      TabState.Reset();
      if (home != null)
      {
        foreach (var plate in home.Plates)
        {
          if (plate.Group == null) continue;
          if (plate.Added) UnityEngine.Object.Destroy(plate.Group);
          else
          {
            plate.Group.alpha = plate.Alpha;
            plate.Group.interactable = plate.Interactable;
            plate.Group.blocksRaycasts = plate.Blocks;
          }
        }
      }
      if (_repairIcon != null) UnityEngine.Object.Destroy(_repairIcon.gameObject);
      _repairIcon = null;
      // Everything after this point puts the native repair button back. It is reparented at its
      // saved sibling index, its anchors, pivot, size and position are restored, and its
      // transition, box colour and icon are reinstated.
      if (home == null || home.Button == null) return;
      if (home.Layout != null) UnityEngine.Object.Destroy(home.Layout);
      if (home.Frame != null) home.Frame.SetActive(true);
      home.Button.SetParent(home.Parent, false);
      home.Button.SetSiblingIndex(home.Sibling);
      home.Button.anchorMin = home.AnchorMin;
      home.Button.anchorMax = home.AnchorMax;
      home.Button.pivot = home.Pivot;
      home.Button.sizeDelta = home.Size;
      home.Button.anchoredPosition = home.Position;
      var button = home.Button.GetComponent<Button>();
      if (button != null) button.transition = home.Transition;
      if (home.Box != null) home.Box.color = home.BoxColor;
      if (home.Icon != null) home.Icon.gameObject.SetActive(true);
    }

    private static void Clear()
    {
      // Passing null with HudRegion.None withdraws the HUD cover that SyncRightHud set up.
      MapHide.CoverInventoryWindow(CraftingLayoutRules.HudKey, null, HudRegion.None);
      ClearSurface();
      RestoreAmounts();
      RestoreRepair();
      // The craft button's right edge was pulled in by BuildBatch; it is restored from the saved
      // offset before the reference is dropped.
      if (_craftRect != null)
        _craftRect.offsetMax = new Vector2(_craftRightOffset, _craftRect.offsetMax.y);
      _craftRect = null;
      // Every tracked object is destroyed in reverse order of creation.
      for (var i = Owned.Count - 1; i >= 0; i--)
      {
        if (Owned[i] != null) UnityEngine.Object.Destroy(Owned[i]);
      }
      Owned.Clear();
      foreach (var top in ListTops)
      {
        if (top.Key != null) top.Key.offsetMax = top.Value;
      }
      ListTops.Clear();
      // _listBaseSize is -1 when BuildSearch has not changed the native base size, so the private
      // field is written back only after a real change and only while the owner is still known.
      if (_listBaseSize >= 0f && _owner != null)
        Traverse.Create(_owner).Field("m_recipeListBaseSize").SetValue(_listBaseSize);
      _listBaseSize = -1f;
      foreach (var group in HiddenTabs)
      {
        if (group != null) UnityEngine.Object.Destroy(group);
      }
      HiddenTabs.Clear();
      _listGroup = null;
      if (_tabBox != null) UnityEngine.Object.Destroy(_tabBox.gameObject);
      _tabBox = null;
      _runeTab = null;
      _recycleTab = null;
      _upgradeTab = null;
      _craftTab = null;
      if (_runes != null) UnityEngine.Object.Destroy(_runes.gameObject);
      if (_recyclePanel != null) UnityEngine.Object.Destroy(_recyclePanel.gameObject);
      if (_searchField != null) UnityEngine.Object.Destroy(_searchField.gameObject);
      // Each destroy is guarded by a null check, so Clear can run on a panel that was only partly
      // built.
      if (_batch != null)
      {
        foreach (var button in _batch)
        {
          if (button != null) UnityEngine.Object.Destroy(button.gameObject);
        }
      }
      _runes = null;
      _recyclePanel = null;
      _recycleCard = null;
      _recycleItem = null;
      _explicitlyPicked = false;
      RecyclePicks.Clear();
      WatchBag(null);
      EquippedState.Clear();
      ForgetEquipment();
      ReadyCache.Clear();
      _shownTarget = null;
      _searchField = null;
      _batch = null;
      _owner = null;
      _search = "";
      _enchantCard = null;
      ResetEnchantAction();
      _fuseKey = null;
      _gemChoices = Array.Empty<(string, string, int, ItemDrop.ItemData)>();
      _pickItem = null;
      _pickedByPlayer = false;
      Picks.Clear();
      Nearby.Clear();
      ClearUsedIn();
    }

    /// <summary>
    /// The host panel is passed only while the feature is enabled and the panel exists. Otherwise
    /// null is passed, which releases the right-hand HUD cover.
    /// </summary>
    private static void SyncRightHud()
    {
      MapHide.CoverInventoryWindow(CraftingLayoutRules.HudKey,
        _enabled != null && _enabled.Value && _hostPanel != null ? _hostPanel.gameObject : null,
        HudRegion.Right);
    }

    /// <summary>
    /// Has two paths. If the same InventoryGui already owns a built host panel, it re-watches the
    /// bag, invalidates cached surface state, opens the crafting strip only at a crafting station,
    /// and refreshes the existing UI. Any other case runs Clear and a full build.
    /// </summary>
    private static void Show(InventoryGui gui)
    {
      if (_enabled == null || !_enabled.Value || gui == null || gui.m_crafting == null) return;
      // Reset on every open, so a recycle pick from an earlier session does not carry over, and
      // the next refresh may craft on open.
      _explicitlyPicked = false;
      _craftOnOpen = true;
      ForgetEquipment();
      if (_owner == gui && _hostPanel != null)
      {
        WatchBag(Player.m_localPlayer?.GetInventory());
        SurfaceState.Invalidate();
        Follow.Reset();
        if (Player.m_localPlayer?.GetCurrentCraftingStation() != null)
          _hostStrip.Open("crafting");
        RefreshRuneUi(true);
        RefreshRecyclePicker(true);
        RefreshBatch(gui);
        PlaceTabs(gui);
        SyncRightHud();
        return;
      }
      Clear();
      _owner = gui;
      WatchBag(Player.m_localPlayer?.GetInventory());
      EnsureOverlays(gui);
      BuildSurface(gui);
      RefreshRuneUi(true);
      RefreshRecyclePicker(true);
      RefreshBatch(gui);
      PlaceTabs(gui);
      SyncRightHud();
    }

    /// <summary>
    /// Places the search field in RecipeList, or in m_crafting when that child is missing. The
    /// callback turns null into an empty string, redraws the native recipe list and scrolls it back
    /// to the top.
    /// </summary>
    private static void BuildSearch(InventoryGui gui)
    {
      var parent = gui.m_crafting.Find("RecipeList") ?? gui.m_crafting;
      var field = Kit.TextField(parent, _search, value => {
        _search = value ?? "";
        if (_owner != null)
        {
          _owner.UpdateCraftingPanel();
          ScrollTop(_owner);
        }
      });
      field.Placeholder = Lang.T("crafting.search", "Search");
      field.Live = true;
      _searchField = field;
      Track(field.gameObject);

      // Lowers the top edge of each list by SearchHeight plus 6, which is 40 units, to make room
      // for the field. The original offsets are stored in ListTops for Clear.
      foreach (var name in new[] { "Recipes", "RecipeScroll" })
      {
        var list = parent.Find(name) as RectTransform;
        if (list == null) continue;
        ListTops.Add(new KeyValuePair<RectTransform, Vector2>(list, list.offsetMax));
        list.offsetMax = new Vector2(list.offsetMax.x, list.offsetMax.y - SearchHeight - 6f);
      }

      // The game's private m_recipeListBaseSize is reduced by the same 40 units and clamped at
      // zero. For example, 500 becomes 460, and 30 becomes 0. The original is kept in
      // _listBaseSize.
      var baseSize = Traverse.Create(gui).Field("m_recipeListBaseSize");
      _listBaseSize = baseSize.GetValue<float>();
      baseSize.SetValue(Mathf.Max(0f, _listBaseSize - SearchHeight - 6f));
      if (gui.m_recipeListRoot != null)
        gui.m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
          Mathf.Max(0f, _listBaseSize - SearchHeight - 6f));
      ScrollTop(gui);

      var rect = (RectTransform)field.transform;
      rect.anchorMin = new Vector2(0f, 1f);
      rect.anchorMax = new Vector2(1f, 1f);
      rect.pivot = new Vector2(0.5f, 1f);
      var recipes = parent.Find("Recipes") as RectTransform;
      // The anchors set above are overridden here. The final anchor and pivot are both the
      // top-left corner, so the field sits at the list's top-left with a fixed size.
      rect.anchorMax = rect.anchorMin;
      rect.pivot = new Vector2(0f, 1f);
      // The width follows the Recipes list; 180 is used only when that child is absent.
      rect.sizeDelta = new Vector2(recipes != null ? recipes.rect.width : 180f, SearchHeight);
      rect.anchoredPosition = Vector2.zero;
      var layout = field.GetComponent<LayoutElement>();
      // ignoreLayout stops a parent layout group from moving or resizing the field.
      if (layout != null) layout.ignoreLayout = true;
    }

    /// <summary>
    /// Each lookup is null-guarded; a normalized position of 1 is the top of a ScrollRect.
    /// </summary>
    private static void ScrollTop(InventoryGui gui)
    {
      var list = gui.m_crafting == null ? null : gui.m_crafting.Find("RecipeList");
      var recipes = list == null ? null : list.Find("Recipes");
      var scroll = recipes == null ? null : recipes.GetComponent<ScrollRect>();
      if (scroll != null) scroll.verticalNormalizedPosition = 1f;
    }

    /// <summary>
    /// Narrows the craft button by BatchStep per batch amount plus BatchGap, then places one button
    /// per amount in the freed space. With three amounts this frees 40*3+10 = 130 units. The
    /// original right offset is saved for Clear.
    /// </summary>
    private static void BuildBatch(InventoryGui gui)
    {
      var craft = gui.m_craftButton;
      if (craft == null) return;
      var parent = craft.transform.parent != null ? craft.transform.parent : gui.m_crafting;
      var rect = (RectTransform)craft.transform;
      var height = rect.rect.height;
      _craftRect = rect;
      _craftRightOffset = rect.offsetMax.x;
      rect.offsetMax = new Vector2(
        _craftRightOffset - (BatchStep * CraftingPanelRules.BatchAmounts.Length + BatchGap),
        rect.offsetMax.y);
      _batch = new KitButton[CraftingPanelRules.BatchAmounts.Length];
      for (var i = 0; i < _batch.Length; i++)
      {
        var amount = CraftingPanelRules.BatchAmounts[i];
        // amount is a fresh local in each iteration, so each button's closure crafts its own batch
        // size.
        var button = Kit.Button(parent, amount + "x", () => CraftBatch(amount), false);
        _batch[i] = button;
        Track(button.gameObject);
        var buttonRect = (RectTransform)button.transform;
        // All buttons are anchored and pivoted at the parent's right-middle point.
        var corner = new Vector2(1f, 0.5f);
        buttonRect.pivot = corner;
        buttonRect.anchorMax = corner;
        buttonRect.anchorMin = corner;
        buttonRect.sizeDelta = new Vector2(BatchWidth, height);
        // The last button sits 4 units in from the right edge, and each earlier one is 40 units
        // further left. With three amounts the positions are -84, -44 and -4. A 36-unit width
        // leaves a 4-unit gap between buttons.
        buttonRect.anchoredPosition = new Vector2(-4f - (_batch.Length - 1 - i) * BatchStep, 0f);
        var layout = button.GetComponent<LayoutElement>();
        if (layout != null)
        {
          layout.ignoreLayout = true;
          layout.preferredWidth = BatchWidth;
          layout.preferredHeight = height;
        }
      }
    }

    /// <summary>
    /// Offsets the overlay from the top-right anchor that callers set before calling. The
    /// LayoutElement minHeight keeps it at least OverlayHeight tall.
    /// </summary>
    private static void PlaceOverlay(RectTransform rect)
    {
      rect.anchoredPosition = new Vector2(-10f, -101f);
      var layout = rect.GetComponent<LayoutElement>();
      if (layout != null) layout.minHeight = OverlayHeight;
    }

    /// <summary>
    /// Builds only the overlays that are missing. It returns false when there is no GUI or crafting
    /// root, and callers then stop.
    /// </summary>
    private static bool EnsureOverlays(InventoryGui gui)
    {
      if (gui == null || gui.m_crafting == null) return false;
      if (_recyclePanel == null) BuildRecycle(gui);
      if (_runes == null) BuildRunes(gui);
      return true;
    }

    /// <summary>
    /// True only for the root transforms of the rune and recycle overlays.
    /// </summary>
    private static bool IsOverlay(Transform child)
    {
      return child != null &&
        (_runes != null && child == _runes.transform ||
         _recyclePanel != null && child == _recyclePanel.transform);
    }

    /// <summary>
    /// Creates the recycle overlay under m_crafting, pinned to its top-right corner, tracked for
    /// cleanup and hidden until its tab is opened.
    /// </summary>
    private static void BuildRecycle(InventoryGui gui)
    {
      _recyclePanel = Kit.Panel(gui.m_crafting, null, OverlayWidth);
      Track(_recyclePanel.gameObject);
      var rect = (RectTransform)_recyclePanel.transform;
      var corner = new Vector2(1f, 1f);
      rect.pivot = corner;
      rect.anchorMax = corner;
      rect.anchorMin = corner;
      PlaceOverlay(rect);
      _recycleCard = new RecycleCard(_recyclePanel);
      _recyclePanel.gameObject.SetActive(false);
    }

    /// <summary>
    /// Same construction as BuildRecycle, but it holds the EnchantCard.
    /// </summary>
    private static void BuildRunes(InventoryGui gui)
    {
      _runes = Kit.Panel(gui.m_crafting, null, OverlayWidth);
      Track(_runes.gameObject);
      var rect = (RectTransform)_runes.transform;
      var corner = new Vector2(1f, 1f);
      rect.pivot = corner;
      rect.anchorMax = corner;
      rect.anchorMin = corner;
      PlaceOverlay(rect);
      _enchantCard = new EnchantCard(_runes);
      _runes.gameObject.SetActive(false);
    }

    /// <summary>
    /// Always clears the enchant confirmation, the used-in view and the pinned recipe. The overlay
    /// panels are deactivated only while the surface is not ready. With refreshTabs false, the
    /// caller refreshes the tabs once itself.
    /// </summary>
    private static void HideOverlayPanels(bool refreshTabs = true)
    {
      ClearEnchantConfirmation();
      if (!SurfaceState.Ready)
      {
        if (_runes != null && _runes.gameObject.activeSelf)
          _runes.gameObject.SetActive(false);
        if (_recyclePanel != null && _recyclePanel.gameObject.activeSelf)
          _recyclePanel.gameObject.SetActive(false);
      }
      HideUsedIn();
      ClearPinned();
      if (refreshTabs) RefreshTabs(_owner);
    }

    /// <summary>
    /// When operations run on the surface, the recycle operation is opened there. Otherwise the
    /// other overlays are hidden without a tab refresh and the picker is rebuilt. In both cases the
    /// panel is then activated and the tabs are refreshed once.
    /// </summary>
    private static void ShowRecycleTab()
    {
      if (!EnsureOverlays(_owner)) return;
      if (OperationsOnSurface) OpenOperation("Recycle");
      else
      {
        HideOverlayPanels(false);
        RefreshRecyclePicker(true);
      }
      if (!_recyclePanel.gameObject.activeSelf)
        _recyclePanel.gameObject.SetActive(true);
      RefreshTabs(_owner);
    }

    /// <summary>
    /// Same flow as ShowRecycleTab, for the rune panel.
    /// </summary>
    private static void ShowRunesTab()
    {
      if (!EnsureOverlays(_owner)) return;
      if (OperationsOnSurface) OpenOperation("Runes");
      else
      {
        HideOverlayPanels(false);
        RefreshRuneUi(true);
      }
      if (!_runes.gameObject.activeSelf)
        _runes.gameObject.SetActive(true);
      RefreshTabs(_owner);
    }
  }
}
