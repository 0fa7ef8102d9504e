/*
 * Formats crafting text and runs the "used in" overlay, which lists the recipes that consume a
 * given ingredient. Text helpers strip markup, optionally swap British spellings for American
 * ones, and apply title or sentence case before labels are made. OpenUsedIn makes the inventory
 * GUI show its crafting group, then calls ShowUsedIn, which builds the overlay page once, collects
 * matches through Collect and UsedInRules.Find, and rebuilds the rows. Clicking a row calls
 * PickUsedIn, which selects that recipe in the native list or keeps it in _pinned so HoldPinned
 * can force it as the selection. The static fields _usedIn, _usedList, _usedIcon, _usedName,
 * _pinned and _owner are shared across these methods, and ClearUsedIn resets the overlay ones
 * together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using HarmonyLib;
using CyriBex.Core;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Crafting {
    public static partial class CraftingPanel {
    /// <summary>
    /// Returns the text unchanged when EnglishCrafting is off or the text is empty. Otherwise each
    /// BritishWords match is replaced by the AmericanSpellings entry for group 1, with group 2
    /// added as a suffix. The original casing is copied: all capitals stay all capitals, a
    /// lowercase start takes the table value as it is, and anything else gets a capital first
    /// letter.
    /// </summary>
    private static string CraftingEnglish(string text) {
        if (!EnglishCrafting || string.IsNullOrEmpty(text)) {
            return text;
        }
        return BritishWords.Replace(text, delegate (Match match) {
            string original = match.Value;
            string replacement = AmericanSpellings[match.Groups[1].Value] +
                match.Groups[2].Value;
            // A match with no letters also equals its upper-case form, so it takes this branch
            // too.
            if (original == original.ToUpperInvariant()) {
                return replacement.ToUpperInvariant();
            }
            if (!char.IsUpper(original[0])) {
                return replacement;
            }
            return char.ToUpperInvariant(replacement[0]) +
                replacement.Substring(1);
        });
    }

    /// <summary>
    /// Null becomes an empty string, so callers can index or measure the result without a null
    /// check.
    /// </summary>
    private static string PlainCraftingText(string text) {
        return CraftingMarkup.Replace(text ?? "", "").Trim();
    }

    /// <summary>
    /// Strips markup and swaps spellings first, then title-cases with en-US rules only in English
    /// mode, so "iron sword" becomes "Iron Sword". .NET's ToTitleCase leaves words that are
    /// entirely upper case as they are.
    /// </summary>
    private static string CraftingName(string text) {
        text = CraftingEnglish(PlainCraftingText(text));
        return EnglishCrafting
            ? CultureInfo.GetCultureInfo("en-US").TextInfo.
                ToTitleCase(text) : text;
    }

    /// <summary>
    /// Gives sentence case in English mode: "IRON SWORD" becomes "Iron sword". The length check
    /// stops text[0] from throwing on empty input once markup has been removed.
    /// </summary>
    private static string CraftingLabelText(string text) {
        text = CraftingEnglish(PlainCraftingText(text));
        if (!EnglishCrafting || text.Length == 0) {
            return text;
        }
        return char.ToUpperInvariant(text[0]) +
            text.Substring(1).ToLowerInvariant();
    }

    /// <summary>
    /// Colours only the part from the last " ★" to the end. The prefix keeps the space because it
    /// is cut at marker + 1, so "Sword ★3" becomes "Sword " followed by "★3" in the item-name
    /// colour. A label with no marker comes back unchanged.
    /// </summary>
    private static string CraftingQualityAccent(string label) {
        int marker = label.LastIndexOf(" ★", StringComparison.Ordinal);
        if (marker < 0) {
            return label;
        }
        return label.Substring(0, marker + 1) +
            CraftingColor(label.Substring(marker + 1), Theme.ItemName);
    }

    /// <summary>
    /// Builds a TextMeshPro colour tag from the RGB channels only, so any alpha in the colour is
    /// dropped.
    /// </summary>
    private static string CraftingColor(string text, Color color) {
        return "<color=#" + ColorUtility.ToHtmlStringRGB(color) + ">" +
            text + "</color>";
    }

    /// <summary>
    /// Rich text is turned off, so any tags in the text are shown as literal characters rather than
    /// read as markup.
    /// </summary>
    private static TextMeshProUGUI CraftingLabel(
        Transform parent, string name, string text, TextRole role,
        Color color) {
        TextMeshProUGUI label = Kit.Label(parent, name, text);
        Theme.StyleText(label, role);
        label.color = color;
        label.richText = false;
        return label;
    }

    /// <summary>
    /// Primary buttons are also marked quiet, and every crafting button uses the caption text role.
    /// </summary>
    private static KitButton CraftingButton(
        Transform parent, string text, Action click, bool primary = false) {
        KitButton button = Kit.Button(parent, text, click, primary);
        button.LabelRole = TextRole.Caption;
        button.QuietPrimary = primary;
        return button;
    }

    /// <summary>
    /// Same as Kit.Section, except the heading uses the eyebrow text role.
    /// </summary>
    private static KitSection CraftingSection(
        Transform parent, string text, string meta = null,
        bool rule = false) {
        KitSection section = Kit.Section(parent, text, meta, rule);
        section.LabelRole = TextRole.Eyebrow;
        return section;
    }

    /// <summary>
    /// Fill colour for the back button, read from the theme on each access.
    /// </summary>
    private static Color UsedInInner {
        get { return Theme.Slot; }
    }

    /// <summary>
    /// Destroys the overlay and forgets every cached piece and the pin. Because _usedIn becomes
    /// null, the next ShowUsedIn builds a new page through BuildUsedIn. Unity's Destroy happens
    /// later in the frame, but the references are cleared at once.
    /// </summary>
    private static void ClearUsedIn() {
        _pinned = null;
        if (_usedIn != null) {
            UnityEngine.Object.Destroy(_usedIn);
        }
        _usedIn = null;
        _usedList = null;
        _usedIcon = null;
        _usedName = null;
    }

    /// <summary>
    /// Only deactivates the page, so it and its rows stay built for the next ShowUsedIn.
    /// </summary>
    private static void HideUsedIn() {
        if (_usedIn != null) {
            _usedIn.SetActive(false);
        }
    }

    /// <summary>
    /// Does nothing without a pin or GUI. Otherwise it sets the GUI's selected recipe to the pinned
    /// recipe with no item data, which is the same shape FindCraft treats as a plain crafting
    /// entry.
    /// </summary>
    private static void HoldPinned(InventoryGui gui) {
        if (_pinned == null || gui == null) {
            return;
        }
        gui.m_selectedRecipe = new InventoryGui.RecipeDataPair(
            _pinned, null, null, false);
    }

    private static void ClearPinned() {
        _pinned = null;
    }

    /// <summary>
    /// Command entry point that returns a status string instead of throwing. Empty input returns
    /// the usage text, and a missing GUI or local player returns "no player".
    /// </summary>
    internal static string OpenUsedIn(string prefab) {
        if (string.IsNullOrEmpty(prefab)) {
            return "usage: mw.crafting usedin <itemPrefab>";
        }
        InventoryGui gui = InventoryGui.instance;
        Player player = Player.m_localPlayer;
        if (gui == null || player == null) {
            return "no player";
        }
        // A hidden GUI is opened on group 3. A visible GUI whose crafting panel is inactive is
        // switched to group 3 instead.
        if (!InventoryGui.IsVisible()) {
            gui.Show(null, 3);
        } else if (gui.m_crafting != null &&
            !gui.m_crafting.gameObject.activeInHierarchy) {
            gui.SetActiveGroup(3, false);
        }

        // Ensure the native crafting ownership layer is ready before replacing
        // its right panel with the command-requested recipe list.
        Show(gui);
        // If _owner is still null after Show, there is no crafting panel to place the overlay on.
        if (_owner == null) {
            return "panel not built";
        }
        // FindItem also accepts a case-insensitive prefab name, and GetPrefabName then gives the
        // stored spelling, so matching and the returned text use the canonical name.
        GameObject item = FindItem(prefab);
        if (item == null) {
            return "no item " + prefab;
        }

        string ingredient = Utils.GetPrefabName(item);
        int hits = ShowUsedIn(ingredient);
        return "usedin " + ingredient + " recipes=" + hits;
    }

    /// <summary>
    /// Returns the number of listed recipes, or 0 when there is no owner, no crafting panel, no
    /// prefab, or the page could not be built. The runes and recycle panels are hidden first so the
    /// overlay is the only thing covering the crafting area.
    /// </summary>
    private static int ShowUsedIn(string prefab) {
        if (_owner == null || _owner.m_crafting == null ||
            string.IsNullOrEmpty(prefab)) {
            return 0;
        }
        if (_runes != null) {
            _runes.gameObject.SetActive(false);
        }
        if (_recyclePanel != null) {
            _recyclePanel.gameObject.SetActive(false);
        }

        RefreshTabs(_owner);
        if (_usedIn == null) {
            BuildUsedIn(_owner);
        }
        // Checked again because BuildUsedIn can return early without creating the page.
        if (_usedIn == null) {
            return 0;
        }

        GameObject item = FindItem(prefab);
        ItemDrop drop = item == null ? null : item.GetComponent<ItemDrop>();
        ItemDrop.ItemData data = drop == null ? null : drop.m_itemData;
        // Uses the localized item name when shared data exists, otherwise the raw prefab string.
        string itemName = data != null && data.m_shared != null ?
            Localize(data.m_shared.m_name) : prefab;
        if (_usedName != null) {
            _usedName.text = itemName;
        }
        if (_usedIcon != null) {
            _usedIcon.sprite = ItemIcons.Default(drop);
            // With no sprite the image is disabled, because Unity draws an Image with no sprite as
            // a plain filled rectangle.
            _usedIcon.enabled = _usedIcon.sprite != null;
        }

        // Collect fills this map with one icon per recipe name, and FillRows then reads it by
        // UsedInHit.Key.
        Dictionary<string, Sprite> recipeIcons = new Dictionary<string, Sprite>();
        List<UsedInHit> hits = Collect(prefab, recipeIcons);
        FillRows(hits, recipeIcons);
        _usedIn.SetActive(true);
        // Moving the page to the last sibling draws it above the other children of the crafting
        // panel.
        _usedIn.transform.SetAsLastSibling();
        return hits.Count;
    }

    /// <summary>
    /// Builds the overlay only once; the _usedIn check stops a second copy. The page hangs from the
    /// top-right corner of the crafting panel, 10 units in from the right and 101 down, at
    /// OverlayWidth by OverlayHeight. A vertical layout stacks a header row (back button, icon,
    /// name) above a list 477 units high.
    /// </summary>
    private static void BuildUsedIn(InventoryGui gui) {
        if (gui == null || gui.m_crafting == null || _usedIn != null) {
            return;
        }
        GameObject page = new GameObject(
            "CyriBex.UsedIn", typeof(RectTransform));
        page.transform.SetParent(gui.m_crafting, false);
        RectTransform panel = (RectTransform)page.transform;
        panel.pivot = new Vector2(1f, 1f);
        panel.anchorMin = panel.anchorMax = new Vector2(1f, 1f);
        panel.anchoredPosition = new Vector2(-10f, -101f);
        panel.sizeDelta = new Vector2(OverlayWidth, OverlayHeight);
        RoundedBox surface = RoundedBox.Attach(page, false);
        surface.RadiusOverride = Theme.RadiusWindow;
        surface.BorderOverride = 1f;
        VerticalLayoutGroup layout = page.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(12, 12, 12, 12);
        layout.spacing = 8f;
        layout.childAlignment = TextAnchor.UpperLeft;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;

        GameObject headerObject = new GameObject(
            "Header", typeof(RectTransform));
        headerObject.transform.SetParent(page.transform, false);
        HorizontalLayoutGroup header = headerObject.AddComponent<
            HorizontalLayoutGroup>();
        header.spacing = 8f;
        header.childAlignment = TextAnchor.MiddleLeft;
        header.childControlWidth = true;
        header.childControlHeight = true;
        header.childForceExpandWidth = false;
        header.childForceExpandHeight = false;
        LayoutElement headerElement = headerObject.AddComponent<
            LayoutElement>();
        // The header's minimum height reuses the BatchWidth constant.
        headerElement.minHeight = BatchWidth;

        RoundedBox close = BackButton(headerObject.transform);

        GameObject iconObject = new GameObject(
            "Icon", typeof(RectTransform));
        iconObject.transform.SetParent(headerObject.transform, false);
        _usedIcon = iconObject.AddComponent<Image>();
        _usedIcon.preserveAspect = true;
        _usedIcon.raycastTarget = false;
        LayoutElement iconElement = iconObject.AddComponent<
            LayoutElement>();
        iconElement.preferredWidth = iconElement.preferredHeight = 28f;
        iconElement.minWidth = 28f;

        _usedName = Kit.Label(headerObject.transform, "Name", "");
        _usedName.alignment = TextAlignmentOptions.MidlineLeft;
        Kit.WrapText(_usedName);
        _usedName.color = Theme.Text;

        float listHeight = 477f;
        _usedList = Kit.List(page.transform, listHeight);
        // The skin gets the page surface, the list and the back button box, and Paint applies it
        // once straight away.
        CraftingPanel.UsedInSkin skin = _usedList.gameObject.AddComponent<
            CraftingPanel.UsedInSkin>();
        skin.Page = surface;
        skin.List = _usedList;
        skin.Back = close;
        skin.Paint();
        Track(page);
        _usedIn = page;
        // The page starts inactive; ShowUsedIn turns it on after filling it.
        page.SetActive(false);
    }

    /// <summary>
    /// Builds a 28 by 28 rounded button with an arrow inside. Clicking it only hides the overlay.
    /// The box is returned so the skin can style it later.
    /// </summary>
    private static RoundedBox BackButton(Transform parent) {
        GameObject button = new GameObject(
            "Back", typeof(RectTransform));
        button.transform.SetParent(parent, false);
        LayoutElement size = button.AddComponent<LayoutElement>();
        size.preferredWidth = size.preferredHeight = 28f;
        size.minWidth = size.minHeight = 28f;
        RoundedBox box = RoundedBox.Attach(button, false);
        box.RadiusOverride = Theme.Radius;
        box.BorderOverride = 1f;
        box.Fill.color = UsedInInner;
        box.Border.color = Theme.Border;
        box.Refresh();
        LeftArrow(button.transform);
        button.AddComponent<Click>().OnClick = HideUsedIn;
        return box;
    }

    /// <summary>
    /// Two bars start at the same left pivot and are rotated +32 and −32 degrees, so they spread to
    /// the right and form a "&lt;" chevron inside a 14 by 14 area.
    /// </summary>
    private static void LeftArrow(Transform parent) {
        GameObject arrow = new GameObject(
            "Arrow", typeof(RectTransform));
        arrow.transform.SetParent(parent, false);
        RectTransform arrowRect = (RectTransform)arrow.transform;
        arrowRect.anchorMin = arrowRect.anchorMax =
            new Vector2(0.5f, 0.5f);
        arrowRect.sizeDelta = new Vector2(14f, 14f);
        ArrowBar(arrow.transform, 32f);
        ArrowBar(arrow.transform, -32f);
    }

    /// <summary>
    /// The bar is BatchGap long and 2 units thick. Its pivot is at its left end, so rotating it
    /// turns it around the chevron's point.
    /// </summary>
    private static void ArrowBar(Transform parent, float angle) {
        GameObject bar = new GameObject(
            "Bar", typeof(RectTransform));
        bar.transform.SetParent(parent, false);
        Image image = bar.AddComponent<Image>();
        image.color = Theme.Text;
        image.raycastTarget = false;
        RectTransform rect = (RectTransform)bar.transform;
        rect.pivot = new Vector2(0f, 0.5f);
        rect.anchorMin = rect.anchorMax = new Vector2(0.12f, 0.5f);
        rect.sizeDelta = new Vector2(BatchGap, 2f);
        rect.anchoredPosition = Vector2.zero;
        rect.localEulerAngles = new Vector3(0f, 0f, angle);
    }

    /// <summary>
    /// Old rows are removed with DestroyImmediate so that childCount and the layout see only the
    /// new rows in this frame. The loop runs backwards so each removal leaves the lower indices
    /// unchanged. A null hit list leaves the list empty.
    /// </summary>
    private static void FillRows(
        List<UsedInHit> hits, Dictionary<string, Sprite> icons) {
        if (_usedList == null || _usedList.Content == null) {
            return;
        }
        for (int i = _usedList.Content.childCount - 1; i >= 0; i--) {
            UnityEngine.Object.DestroyImmediate(
                _usedList.Content.GetChild(i).gameObject);
        }
        if (hits == null) {
            return;
        }
        for (int i = 0; i < hits.Count; i++) {
            UsedInHit hit = hits[i];
            KitRow row = _usedList.AddRow(hit.ResultName);
            Sprite icon;
            // An icon is added only when Collect stored a non-null sprite for this recipe key.
            if (icons != null && icons.TryGetValue(
                hit.Key, out icon) && icon != null) {
                RowIcon(row.transform, icon);
            }

            // Cell widths are fixed.
            HorizontalLayoutGroup rowLayout = row.Slot
                .GetComponent<HorizontalLayoutGroup>();
            if (rowLayout != null) {
                rowLayout.spacing = 8f;
            }
            // The amount cell (32 wide) and the station cell (108 wide) are right-aligned, so the
            // numbers and station names line up in columns.
            SlotText(row.Slot, hit.Amount.ToString(), 32f,
                Theme.Text, TextAlignmentOptions.MidlineRight);
            SlotText(row.Slot, hit.Station, 108f, Theme.TextDim,
                TextAlignmentOptions.MidlineRight);
            string key = hit.Key;
            bool upgrade = hit.Upgrade;
            // The key and upgrade flag are copied into locals, and the row's click handler uses
            // them to pick the recipe.
            row.OnClick = () => PickUsedIn(key, upgrade);
        }
    }

    /// <summary>
    /// Placed as first sibling so the icon comes before the row's name text.
    /// </summary>
    private static void RowIcon(Transform row, Sprite sprite) {
        GameObject icon = new GameObject(
            "Icon", typeof(RectTransform));
        icon.transform.SetParent(row, false);
        icon.transform.SetAsFirstSibling();
        Image image = icon.AddComponent<Image>();
        image.sprite = sprite;
        image.preserveAspect = true;
        image.raycastTarget = false;
        LayoutElement size = icon.AddComponent<LayoutElement>();
        size.preferredWidth = size.preferredHeight = 28f;
        size.minWidth = 28f;
    }

    /// <summary>
    /// Makes a fixed-width cell: preferred and minimum width are the same, and flexibleWidth is 0,
    /// so the layout never stretches or shrinks it. A null value shows as an empty string.
    /// </summary>
    private static void SlotText(
        Transform parent, string value, float width, Color color,
        TextAlignmentOptions align) {
        TextMeshProUGUI label = Kit.Label(
            parent, "SlotText", value ?? "");
        label.alignment = align;
        label.color = color;
        LayoutElement layout = Kit.WrapText(label);
        layout.preferredWidth = width;
        layout.minWidth = width;
        layout.flexibleWidth = 0f;
    }

    /// <summary>
    /// Hides the overlay first, whatever happens next. An upgrade hit goes to the Upgrade tab and
    /// selects the matching upgrade entry. A craft hit is selected directly only when
    /// UsedInRules.AtStation accepts the current station. Otherwise the recipe is pinned and held
    /// as the selection, so the player can still see it.
    /// </summary>
    private static void PickUsedIn(
        string key, bool upgrade = false) {
        InventoryGui gui = _owner;
        Recipe recipe = FindRecipe(key);
        HideUsedIn();
        if (gui == null || recipe == null) {
            return;
        }
        Player player = Player.m_localPlayer;
        CraftingStation station = player == null ?
            null : player.GetCurrentCraftingStation();
        if (upgrade) {
            // If the rules say upgrading is not possible here, it returns without pinning, so
            // nothing is selected.
            if (!UsedInRules.OpensUpgrade(
                true, station != null && station.m_upgrader)) {
                return;
            }
            _pinned = null;
            if (_surfaceTab != "Upgrade" && _surfaceList != null) {
                SurfaceTab("Upgrade");
            } else if (gui.InCraftTab()) {
                gui.OnTabUpgradePressed();
            }
            int upgradeIndex = FindUpgrade(gui, recipe);
            // An active search can hide the entry. The search is cleared in the cached string, the
            // field and the surface search, the native list is rebuilt, and the lookup runs once
            // more.
            if (upgradeIndex < 0 && !string.IsNullOrEmpty(_search)) {
                _search = "";
                if (_searchField != null) {
                    _searchField.Value = "";
                }
                if (_surfaceSearch != null) {
                    _surfaceSearch.Query = "";
                }
                gui.UpdateCraftingPanel(false);
                upgradeIndex = FindUpgrade(gui, recipe);
            }
            if (upgradeIndex < 0) {
                return;
            }
            gui.SetRecipe(upgradeIndex, true);
            RefreshSurface(true);
            return;
        }
        // Compares station names, not objects, between the recipe's required station and the
        // station the player is using.
        string requiredStation = recipe.m_craftingStation == null ?
            null : recipe.m_craftingStation.m_name;
        string currentStation = station == null ? null : station.m_name;
        if (UsedInRules.AtStation(requiredStation, currentStation,
            station != null && station.m_showBasicRecipies,
            station != null && station.m_upgrader)) {
            _pinned = null;
            if (!gui.InCraftTab() && gui.m_tabCraft != null &&
                gui.m_tabCraft.gameObject.activeSelf) {
                gui.OnTabCraftPressed();
            }
            int index = FindCraft(gui, recipe);
            if (index < 0 && !string.IsNullOrEmpty(_search)) {
                _search = "";
                if (_searchField != null) {
                    _searchField.Value = "";
                }
                if (_surfaceSearch != null) {
                    _surfaceSearch.Query = "";
                }
                gui.UpdateCraftingPanel(false);
                index = FindCraft(gui, recipe);
            }
            if (index >= 0) {
                gui.SetRecipe(index, true);
                RefreshSurface(true);
                return;
            }
        }
        // Reached when the player is away from the right station or the recipe is not in the
        // rebuilt list. The pin is kept until ClearUsedIn, ClearPinned or a later successful pick.
        _pinned = recipe;
        HoldPinned(gui);
        RefreshSurface(true);
    }

    /// <summary>
    /// Upgrade entries are the ones with item data. The first craftable entry for the same recipe
    /// object wins, otherwise the first match, otherwise −1. For example, a non-craftable match at
    /// 2 and a craftable one at 5 give 5; with only 2 present, the result is 2.
    /// </summary>
    private static int FindUpgrade(InventoryGui gui, Recipe recipe) {
        List<InventoryGui.RecipeDataPair> recipes = gui == null ?
            null : gui.m_availableRecipes;
        if (recipes == null || recipe == null) {
            return -1;
        }
        int firstMatch = -1;
        for (int i = 0; i < recipes.Count; i++) {
            if (!ReferenceEquals(recipes[i].Recipe, recipe) ||
                recipes[i].ItemData == null) {
                continue;
            }
            if (firstMatch < 0) {
                firstMatch = i;
            }
            if (recipes[i].CanCraft) {
                return i;
            }
        }
        return firstMatch;
    }

    /// <summary>
    /// Returns the first entry for this exact recipe object with no item data (a plain crafting
    /// entry), or −1 if there is none.
    /// </summary>
    private static int FindCraft(InventoryGui gui, Recipe recipe) {
        List<InventoryGui.RecipeDataPair> recipes = gui == null ?
            null : gui.m_availableRecipes;
        if (recipes == null || recipe == null) {
            return -1;
        }
        for (int i = 0; i < recipes.Count; i++) {
            if (ReferenceEquals(recipes[i].Recipe, recipe) &&
                recipes[i].ItemData == null) {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Scans the scene's prefabs and returns the localized name of the first upgrader station that
    /// has a name. Returns null when no scene is loaded or no such station exists.
    /// </summary>
    private static string UpgraderStation() {
        ZNetScene scene = ZNetScene.instance;
        List<GameObject> prefabs = scene == null ?
            null : scene.m_prefabs;
        if (prefabs == null) {
            return null;
        }
        for (int i = 0; i < prefabs.Count; i++) {
            GameObject prefab = prefabs[i];
            if (prefab == null) {
                continue;
            }
            CraftingStation station = prefab.
                GetComponent<CraftingStation>();
            if (station != null && station.m_upgrader &&
                !string.IsNullOrEmpty(station.m_name)) {
                return Localize(station.m_name);
            }
        }
        return null;
    }

    /// <summary>
    /// Does a case-sensitive linear search on the recipe's object name and returns the first match.
    /// An empty key or a missing database gives null.
    /// </summary>
    private static Recipe FindRecipe(string key) {
        ObjectDB db = ObjectDB.instance;
        if (db == null || db.m_recipes == null ||
            string.IsNullOrEmpty(key)) {
            return null;
        }
        for (int i = 0; i < db.m_recipes.Count; i++) {
            Recipe recipe = db.m_recipes[i];
            if (recipe != null && recipe.name == key) {
                return recipe;
            }
        }
        return null;
    }

    /// <summary>
    /// Makes one UsedInRecipe for each usable recipe and lets UsedInRules.Find choose the ones that
    /// use the ingredient. Recipes with the recycle prefix, no result item, no shared data or no
    /// name are skipped. Without a database or local player, an empty record list is still passed
    /// to Find.
    /// </summary>
    private static List<UsedInHit> Collect(
        string ingredient, Dictionary<string, Sprite> icons) {
        var records = new List<UsedInRecipe>();
        ObjectDB db = ObjectDB.instance;
        Player player = Player.m_localPlayer;
        if (db == null || db.m_recipes == null || player == null) {
            return UsedInRules.Find(ingredient, records);
        }
        for (int i = 0; i < db.m_recipes.Count; i++) {
            Recipe recipe = db.m_recipes[i];
            if (recipe == null || recipe.m_item == null ||
                recipe.m_item.m_itemData == null) {
                continue;
            }
            if (recipe.name != null && recipe.name.StartsWith(
                RecycleRecipePrefix, StringComparison.Ordinal)) {
                continue;
            }
            ItemDrop.ItemData.SharedData data =
                recipe.m_item.m_itemData.m_shared;
            if (data == null || string.IsNullOrEmpty(recipe.name)) {
                continue;
            }

            var parts = new List<UsedInPart>();
            string upgradeStation = null;
            if (recipe.m_resources != null) {
                for (int c = 0; c < recipe.m_resources.Length; c++) {
                    Piece.Requirement requirement = recipe.m_resources[c];
                    if (requirement == null || requirement.m_resItem == null) {
                        continue;
                    }
                    string prefab = Utils.GetPrefabName(
                        requirement.m_resItem.gameObject);
                    // The level 1 amount is tried first and the level 2 amount is the fallback, so
                    // materials needed only for upgrades are still listed. A requirement with 0 at
                    // both levels is dropped.
                    int amount = requirement.GetAmount(1);
                    if (amount <= 0) {
                        amount = requirement.GetAmount(2);
                    }
                    if (amount <= 0 || string.IsNullOrEmpty(prefab)) {
                        continue;
                    }
                    // Valheim marks upgrade material, not the recipe. Tag only
                    // that child and resolve the native upgrader table once.
                    if (requirement.m_upgraderResource) {
                        // Stays null for recipes with no upgrader resource, and that null is what
                        // the record stores as its upgrade station.
                        if (upgradeStation == null) {
                            upgradeStation = UpgraderStation();
                        }
                        parts.Add(new UsedInPart(
                            prefab, amount, true));
                    } else {
                        parts.Add(new UsedInPart(
                            prefab, amount, false));
                    }
                }
            }
            string station = recipe.m_craftingStation == null ?
                null : Localize(recipe.m_craftingStation.m_name);
            records.Add(new UsedInRecipe(
                recipe.name, Localize(data.m_name), station,
                player.IsRecipeKnown(data.m_name), parts.ToArray(),
                upgradeStation));
            // For duplicate recipe names, the first icon stored is kept.
            if (icons != null && !icons.ContainsKey(recipe.name)) {
                icons[recipe.name] = ItemIcons.Default(recipe.m_item);
            }
        }
        return UsedInRules.Find(ingredient, records);
    }

    /// <summary>
    /// Only applies to rows in the GUI's requirement list. It tags the row, its res_icon and
    /// res_name children, and any amount label stored for the row's instance ID with the
    /// ingredient's prefab name. Returns false when the row is not a requirement or has no resource
    /// item.
    /// </summary>
    private static bool ArmIngredient(Transform root, Piece.Requirement req) {
        if (!IsCraftRequirement(root) || req == null ||
            req.m_resItem == null) {
            return false;
        }
        string prefab = Utils.GetPrefabName(
            req.m_resItem.gameObject);
        if (string.IsNullOrEmpty(prefab)) {
            return false;
        }
        Arm(root, prefab);
        Arm(root.Find("res_icon"), prefab);
        Arm(root.Find("res_name"), prefab);
        AmountLabel label;
        if (Amounts.TryGetValue(root.GetInstanceID(), out label) &&
            label.Own != null) {
            Arm(label.Own.transform, prefab);
        }
        return true;
    }

    /// <summary>
    /// Reuses an existing click component, so arming a row again only replaces Prefab instead of
    /// adding more components.
    /// </summary>
    private static void Arm(Transform target, string prefab) {
        if (target == null) {
            return;
        }
        IngredientClick click = target.GetComponent<IngredientClick>();
        if (click == null) {
            click = target.gameObject.AddComponent<IngredientClick>();
        }
        click.Prefab = prefab;
    }

    /// <summary>
    /// Falls back to the global inventory GUI when _owner is not set yet, and compares transforms
    /// by reference.
    /// </summary>
    private static bool IsCraftRequirement(Transform root) {
        InventoryGui gui = _owner != null ? _owner : InventoryGui.instance;
        if (gui == null || root == null ||
            gui.m_recipeRequirementList == null) {
            return false;
        }
        for (int i = 0; i < gui.m_recipeRequirementList.Length; i++) {
            GameObject requirement = gui.m_recipeRequirementList[i];
            if (requirement != null && requirement.transform == root) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Tries the database's direct lookup first. If that fails, it scans every item for a
    /// case-insensitive prefab name match, so "wood" and "Wood" find the same prefab.
    /// </summary>
    private static GameObject FindItem(string name) {
        ObjectDB db = ObjectDB.instance;
        if (db == null || string.IsNullOrEmpty(name)) {
            return null;
        }
        GameObject item = db.GetItemPrefab(name);
        if (item != null) {
            return item;
        }
        if (db.m_items == null) {
            return null;
        }
        for (int i = 0; i < db.m_items.Count; i++) {
            GameObject candidate = db.m_items[i];
            if (candidate != null && string.Equals(
                Utils.GetPrefabName(candidate), name,
                StringComparison.OrdinalIgnoreCase)) {
                return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// An empty token gives an empty string. With no localization instance, the raw token is
    /// returned.
    /// </summary>
    private static string Localize(string token) {
        if (string.IsNullOrEmpty(token)) {
            return "";
        }
        return Localization.instance != null ?
            Localization.instance.Localize(token) : token;
    }

    private static Sprite IconOf(ItemDrop.ItemData data) {
        return ItemIcons.Get(data);
    }

    internal static void ClearEnchantConfirmation() {
        _confirmItem = null;
        _confirmStation = null;
        _confirmData = null;
        _confirmKey = null;
    }

    /// <summary>
    /// Turns custom data into a fixed text form: keys sorted by ordinal order, each written as
    /// key=value, joined by newlines. For example {b:2, a:1} becomes "a=1\nb=2". Returns an empty
    /// string when there is no item or no custom data.
    /// </summary>
    private static string ItemDataStamp(ItemDrop.ItemData item) {
        if (item?.m_customData == null) {
            return "";
        }
        var names = new List<string>(item.m_customData.Keys);
        names.Sort(StringComparer.Ordinal);
        var pairs = new List<string>();
        foreach (string name in names) {
            pairs.Add(name + "=" + item.m_customData[name]);
        }
        return string.Join("\n", pairs);
    }

    /// <summary>
    /// Returns the current station if there is one. With no station, a key starting "Recycle:"
    /// gives the local player's inventory (null if there is no player), and any other key gives
    /// null.
    /// </summary>
    private static object ConfirmationStation(string key) {
        CraftingStation station = CurrentStation();
        return station != null || !key.StartsWith(
            "Recycle:", StringComparison.Ordinal) ?
            station : Player.m_localPlayer?.
            GetInventory();
    }
    }
}
