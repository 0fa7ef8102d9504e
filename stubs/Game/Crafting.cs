// Stand-in for the game: recipes and the inventory window's crafting column (recipe list, requirements, craft timer, repair).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    // How many one craft makes; a one-ingredient recipe also names the held item it takes.
    public int GetAmount(int quality, out int need, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1)
    {
        int amount = m_amount * craftMultiplier;
        need = 0;
        singleReqItem = null;
        Player player = Player.m_localPlayer;
        if (m_requireOnlyOneIngredient && player != null)
        {
            singleReqItem = player.GetFirstRequiredItem(player.GetInventory(), this, quality, out need, out int extra, craftMultiplier);
            amount += extra;
        }
        return amount;
    }

    public CraftingStation GetRequiredStation(int quality) =>
        m_craftingStation != null ? m_craftingStation : quality > 1 ? m_repairStation : null;

    // Each upgrade level needs one station level more.
    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + Mathf.Max(0, quality - 1);
}

// A pad/keyboard focus group of the window.
public partial class UIGroupHandler : MonoBehaviour
{
    public bool m_active;
    public void SetActive(bool active) { m_active = active; }
    public bool IsActive() => m_active;
}

public partial class GuiBar : MonoBehaviour
{
    public float m_maxValue = 1f;
    public float m_value;
    public void SetMaxValue(float value) { m_maxValue = value; }
    public void SetValue(float value) { m_value = value; }
}

// The inventory window; its crafting column lists the recipes at the current station and crafts over time.
public partial class InventoryGui : MonoBehaviour
{
    public struct RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData data, GameObject element, bool canCraft)
        {
            Recipe = recipe; ItemData = data; InterfaceElement = element; CanCraft = canCraft;
        }

        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public GameObject InterfaceElement { get; }
        public bool CanCraft { get; }
    }

    public static InventoryGui instance;
    public bool m_visible;
    public RectTransform m_player;
    public RectTransform m_container;
    public RectTransform m_crafting;
    public RectTransform m_recipeListRoot;
    public float m_recipeListSpace = 30f;
    public float m_recipeListBaseSize = 300f;
    public Button m_tabCraft;
    public Button m_tabUpgrade;
    public Button m_repairButton;
    public Button m_craftButton;
    public Button m_variantButton;
    public Image m_repairButtonGlow;
    public Transform m_repairPanel;
    public Transform m_repairPanelSelection;
    public GameObject[] m_recipeRequirementList;
    public Toggle m_pvp;
    public UIGroupHandler[] m_uiGroups;
    public GuiBar m_craftProgressBar;
    public TextMeshProUGUI m_recipeName;
    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    public RecipeDataPair m_selectedRecipe;
    public int m_selectedVariant;
    public float m_craftDuration = 2f;
    public float m_craftTimer = -1f;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public int m_craftVariant;
    public bool m_multiCrafting;
    public int m_multiCraftAmount = 1;
    public bool m_touchMultiCrafting;
    public ItemDrop.ItemData m_dragItem;
    public Container m_currentContainer;
    public bool m_upgradeTab;
    public int m_activeGroup = 1;

    public int ActiveGroup => m_activeGroup;

    static RectTransform Rect(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    static T Child<T>(string name, Transform parent) where T : Component => Rect(name, parent).gameObject.AddComponent<T>();

    Button MakeButton(string name, Transform parent, Action onClick)
    {
        RectTransform rt = Rect(name, parent);
        Image image = rt.gameObject.AddComponent<Image>();
        Button button = rt.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        button.onClick.AddListener(() => onClick());
        Child<TextMeshProUGUI>("Text", rt).text = name;
        return button;
    }

    // Builds the window's objects with the names the game uses.
    public void Awake()
    {
        // The window's panels, tab buttons, requirement rows, craft and repair buttons and focus
        // groups are created here as bare objects under this one root. In the game, the window's
        // objects come from its prefab, so they carry layout and art that these objects lack.
        instance = this;
        Transform root = transform;
        m_player = Rect("Player", root);
        m_container = Rect("Container", root);
        m_crafting = Rect("Crafting", root);
        RectTransform tabs = Rect("TabsButtons", m_crafting);
        m_tabCraft = MakeButton("Craft", tabs, OnTabCraftPressed);
        m_tabUpgrade = MakeButton("Upgrade", tabs, OnTabUpgradePressed);
        RectTransform list = Rect("RecipeList", m_crafting);
        RectTransform recipes = Rect("Recipes", list);
        ScrollRect scroll = recipes.gameObject.AddComponent<ScrollRect>();
        m_recipeListRoot = Rect("ListRoot", recipes);
        scroll.content = m_recipeListRoot;
        Rect("RecipeScroll", list).gameObject.AddComponent<Scrollbar>();
        RectTransform description = Rect("Decription", m_crafting);
        m_recipeName = Child<TextMeshProUGUI>("recipeName", description);
        RectTransform requirements = Rect("Requirements", description);
        m_recipeRequirementList = new GameObject[4];
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            RectTransform row = Rect("res_" + i, requirements);
            Child<Image>("res_icon", row);
            Child<TextMeshProUGUI>("res_name", row);
            Child<TextMeshProUGUI>("res_amount", row);
            m_recipeRequirementList[i] = row.gameObject;
        }
        m_craftButton = MakeButton("CraftButton", description, OnCraftPressed);
        m_variantButton = MakeButton("VariantButton", description, () => m_selectedVariant++);
        m_craftProgressBar = Rect("CraftProgress", description).gameObject.AddComponent<GuiBar>();
        m_repairButton = MakeButton("RepairButton", m_crafting, OnRepairPressed);
        Child<Image>("Image", m_repairButton.transform);
        m_repairButtonGlow = Child<Image>("Glow", m_repairButton.transform);
        m_repairPanel = Rect("RepairPanel", m_crafting);
        m_repairPanelSelection = Rect("Selected", m_repairPanel);
        m_pvp = Rect("PVP", m_player).gameObject.AddComponent<Toggle>();
        m_pvp.onValueChanged.AddListener(on => { if (Player.m_localPlayer != null) Player.m_localPlayer.SetPVP(on); });
        m_uiGroups = new[]
        {
            m_container.gameObject.AddComponent<UIGroupHandler>(),
            m_player.gameObject.AddComponent<UIGroupHandler>(),
            Rect("Info", root).gameObject.AddComponent<UIGroupHandler>(),
            m_crafting.gameObject.AddComponent<UIGroupHandler>(),
            Rect("Split", root).gameObject.AddComponent<UIGroupHandler>()
        };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() { if (instance == this) instance = null; }

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (!m_visible || player == null) return;
        UpdateGamepad();
        UpdateRecipe(player, Time.deltaTime);
        UpdateRepair();
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
    public bool IsContainerOpen() => m_currentContainer != null;
    public bool InCraftTab() => !m_upgradeTab;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
        if (container != null) container.SetInUse(true);
        SetActiveGroup(activeGroup, false);
        UpdateCraftingPanel(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_craftTimer = -1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetActiveGroup(int index, bool playSound)
    {
        m_activeGroup = Mathf.Clamp(index, 0, m_uiGroups.Length - 1);
        for (int i = 0; i < m_uiGroups.Length; i++) m_uiGroups[i].SetActive(i == m_activeGroup);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGamepad()
    {
        if (!m_visible) return;
        if (ZInput.GetButtonDown("JoyTabLeft")) SetActiveGroup(m_activeGroup - 1, true);
        if (ZInput.GetButtonDown("JoyTabRight")) SetActiveGroup(m_activeGroup + 1, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTabCraftPressed()
    {
        m_upgradeTab = false;
        UpdateCraftingPanel();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTabUpgradePressed()
    {
        m_upgradeTab = true;
        UpdateCraftingPanel();
    }

    static bool AtStation(CraftingStation station, CraftingStation required) =>
        required == null ? station == null || station.m_showBasicRecipies : station != null && station.m_name == required.m_name;

    // The known recipes that belong to the current station (or to no station when crafting by hand).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCraftingPanel(bool focusView = false)
    {
        Player player = Player.m_localPlayer;
        if (player == null || ObjectDB.instance == null) return;
        CraftingStation station = player.GetCurrentCraftingStation();
        bool allKnown = player.NoCostCheat() || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.AllRecipesUnlocked);
        bool anywhere = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench);
        m_tabCraft.interactable = !InCraftTab();
        m_tabUpgrade.interactable = InCraftTab();
        var recipes = new List<Recipe>();
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe == null || !recipe.m_enabled || recipe.m_item == null) continue;
            if (!allKnown && !player.IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name)) continue;
            CraftingStation required = recipe.m_craftingStation != null ? recipe.m_craftingStation : recipe.m_repairStation;
            if (anywhere || AtStation(station, required)) recipes.Add(recipe);
        }
        Recipe selected = m_selectedRecipe.Recipe;
        ItemDrop.ItemData selectedItem = m_selectedRecipe.ItemData;
        UpdateRecipeList(recipes);
        int index = m_availableRecipes.FindIndex(p => p.Recipe == selected && p.ItemData == selectedItem);
        SetRecipe(index >= 0 ? index : m_availableRecipes.Count > 0 ? 0 : -1, focusView);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipeList(List<Recipe> recipes)
    {
        Player player = Player.m_localPlayer;
        foreach (RecipeDataPair pair in m_availableRecipes)
            if (pair.InterfaceElement != null) UnityEngine.Object.Destroy(pair.InterfaceElement);
        m_availableRecipes.Clear();
        foreach (Recipe recipe in recipes)
        {
            if (InCraftTab())
            {
                AddRecipeToList(player, recipe, null, player.HaveRequirements(recipe, false, 1));
                continue;
            }
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name && item.m_quality < item.m_shared.m_maxQuality)
                    AddRecipeToList(player, recipe, item, player.HaveRequirements(recipe, false, item.m_quality + 1));
            }
        }
        m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(m_recipeListBaseSize, m_availableRecipes.Count * m_recipeListSpace));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        RectTransform element = Rect("RecipeElement", m_recipeListRoot);
        element.anchoredPosition = new Vector2(0f, m_availableRecipes.Count * -m_recipeListSpace);
        Child<Image>("icon", element).sprite = item != null ? item.GetIcon() : recipe.m_item.m_itemData.GetIcon();
        string name = Localization.instance != null ? Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name) : recipe.m_item.m_itemData.m_shared.m_name;
        TextMeshProUGUI label = Child<TextMeshProUGUI>("name", element);
        label.text = item != null ? name + " " + (item.m_quality + 1) : name;
        label.color = canCraft ? Color.white : Color.gray;
        Child<Image>("selected", element).gameObject.SetActive(false);
        GameObject go = element.gameObject;
        Button button = go.AddComponent<Button>();
        button.onClick.AddListener(() => OnSelectedRecipe(go));
        m_availableRecipes.Add(new RecipeDataPair(recipe, item, go, canCraft));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedRecipe(GameObject button)
    {
        SetRecipe(m_availableRecipes.FindIndex(p => p.InterfaceElement == button), false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRecipe(int index, bool center)
    {
        m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : default(RecipeDataPair);
        m_selectedVariant = 0;
        for (int i = 0; i < m_availableRecipes.Count; i++)
        {
            Transform mark = m_availableRecipes[i].InterfaceElement == null ? null : m_availableRecipes[i].InterfaceElement.transform.Find("selected");
            if (mark != null) mark.gameObject.SetActive(i == index);
        }
    }

    public int GetSelectedRecipeIndex(bool acceptOneLevelHigher = false)
    {
        Recipe recipe = m_selectedRecipe.Recipe;
        ItemDrop.ItemData item = m_selectedRecipe.ItemData;
        int index = m_availableRecipes.FindIndex(p => p.Recipe == recipe && p.ItemData == item);
        if (index < 0 && acceptOneLevelHigher) index = m_availableRecipes.FindIndex(p => p.Recipe == recipe);
        return index;
    }

    int CraftTimes() => m_multiCrafting || m_touchMultiCrafting ? Mathf.Max(1, m_multiCraftAmount) : 1;

    // Shows the selected recipe's costs and runs the craft timer; at the craft duration the item is made.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipe(Player player, float dt)
    {
        Recipe recipe = m_selectedRecipe.Recipe;
        int quality = m_selectedRecipe.ItemData != null ? m_selectedRecipe.ItemData.m_quality + 1 : 1;
        m_recipeName.text = recipe == null ? "" : recipe.m_item.m_itemData.m_shared.m_name;
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            Transform row = m_recipeRequirementList[i].transform;
            if (recipe != null && i < recipe.m_resources.Length) SetupRequirement(row, recipe.m_resources[i], player, true, quality, CraftTimes());
            else HideRequirement(row);
        }
        m_craftButton.interactable = recipe != null && m_craftTimer < 0f && player.HaveRequirements(recipe, false, quality, CraftTimes());
        if (m_craftTimer < 0f) return;
        m_craftTimer += dt;
        m_craftProgressBar.SetMaxValue(m_craftDuration);
        m_craftProgressBar.SetValue(m_craftTimer);
        if (m_craftTimer >= m_craftDuration)
        {
            DoCrafting(player);
            m_craftTimer = -1f;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier = 1)
    {
        Image icon = elementRoot.Find("res_icon").GetComponent<Image>();
        TMP_Text name = elementRoot.Find("res_name").GetComponent<TMP_Text>();
        TMP_Text amount = elementRoot.Find("res_amount").GetComponent<TMP_Text>();
        int need = req == null || req.m_resItem == null ? 0 : req.GetAmount(quality) * craftMultiplier;
        if (need <= 0)
        {
            HideRequirement(elementRoot);
            return false;
        }
        ItemDrop.ItemData.SharedData shared = req.m_resItem.m_itemData.m_shared;
        icon.gameObject.SetActive(true);
        name.gameObject.SetActive(true);
        amount.gameObject.SetActive(true);
        icon.sprite = req.m_resItem.m_itemData.GetIcon();
        name.text = Localization.instance != null ? Localization.instance.Localize(shared.m_name) : shared.m_name;
        amount.text = need.ToString();
        amount.color = player.GetInventory().CountItems(shared.m_name) < need ? Color.red : Color.white;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void HideRequirement(Transform elementRoot)
    {
        elementRoot.Find("res_icon").gameObject.SetActive(false);
        elementRoot.Find("res_name").gameObject.SetActive(false);
        TMP_Text amount = elementRoot.Find("res_amount").GetComponent<TMP_Text>();
        amount.text = "";
        amount.gameObject.SetActive(false);
    }

    // Starts the craft timer when the player has what the selected recipe needs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_selectedRecipe.Recipe == null) return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_craftVariant = m_selectedVariant;
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        if (player.HaveRequirements(m_craftRecipe, false, quality, CraftTimes())) m_craftTimer = 0f;
        else player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCraftCancelPressed()
    {
        if (m_craftTimer >= 0f) m_craftTimer = -1f;
    }

    // Pays the requirements (times the multi-craft amount) and adds the crafted item, or raises the upgraded item's quality.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        if (recipe == null || player == null) return;
        Inventory inventory = player.GetInventory();
        ItemDrop.ItemData upgrade = m_craftUpgradeItem;
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        int times = upgrade != null ? 1 : CraftTimes();
        if (quality > recipe.m_item.m_itemData.m_shared.m_maxQuality || upgrade != null && !inventory.ContainsItem(upgrade)) return;
        if (!player.HaveRequirements(recipe, false, quality, times)) return;
        int amount = recipe.m_amount * times;
        if (upgrade == null && !inventory.CanAddItem(recipe.m_item.gameObject, amount))
        {
            player.Message(MessageHud.MessageType.Center, "$inventory_full");
            return;
        }
        bool free = player.NoCostCheat() || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
        if (!free && recipe.m_requireOnlyOneIngredient)
        {
            ItemDrop.ItemData first = player.GetFirstRequiredItem(inventory, recipe, quality, out int need, out int extra, times);
            if (first == null) return;
            inventory.RemoveItem(first.m_shared.m_name, need, first.m_quality);
            amount += extra;
        }
        else if (!free)
        {
            player.ConsumeResources(recipe.m_resources, quality, -1, times);
        }
        if (upgrade != null)
        {
            upgrade.m_quality = quality;
            upgrade.m_variant = m_craftVariant;
            upgrade.m_durability = upgrade.GetMaxDurability();
            inventory.Changed();
        }
        else
        {
            inventory.AddItem(recipe.m_item.gameObject.name, amount, quality, m_craftVariant, player.GetPlayerID(), player.GetPlayerName(), false, player.NoCostCheat());
        }
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if (profile != null) profile.IncrementStatItemCraft(recipe.m_item.m_itemData.m_shared.m_name, times, player.NoCostCheat());
        player.RaiseSkill(Skills.SkillType.Crafting, times);
        player.Message(MessageHud.MessageType.TopLeft, (upgrade != null ? "$msg_upgraded " : "$msg_crafted ") + recipe.m_item.m_itemData.m_shared.m_name, amount);
        UpdateCraftingPanel();
    }

    // Repair at a station: items that wear, below full, whose recipe belongs to this station.
    public bool CanRepair(ItemDrop.ItemData item)
    {
        Player player = Player.m_localPlayer;
        CraftingStation station = player == null ? null : player.GetCurrentCraftingStation();
        if (station == null || item == null || !item.m_shared.m_canBeReparied || !item.m_shared.m_useDurability || item.m_durability >= item.GetMaxDurability()) return false;
        Recipe recipe = ObjectDB.instance == null ? null : ObjectDB.instance.GetRecipe(item);
        CraftingStation required = recipe == null ? null : recipe.m_repairStation != null ? recipe.m_repairStation : recipe.m_craftingStation;
        return required == null || required.m_name == station.m_name;
    }

    public bool HaveRepairableItems()
    {
        Player player = Player.m_localPlayer;
        return player != null && player.GetInventory().GetAllItems().Exists(CanRepair);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRepair()
    {
        Player player = Player.m_localPlayer;
        bool atStation = player != null && player.GetCurrentCraftingStation() != null;
        bool any = atStation && HaveRepairableItems();
        m_repairButton.gameObject.SetActive(atStation);
        m_repairButton.interactable = any;
        m_repairButtonGlow.gameObject.SetActive(any);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RepairOneItem()
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.GetCurrentCraftingStation() == null) return;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            if (!CanRepair(item)) continue;
            // Durability is set straight to the maximum and a message is shown, but no effect
            // plays. In the game, the current station's repair-done effect also plays when an item
            // is repaired.
            item.m_durability = item.GetMaxDurability();
            player.Message(MessageHud.MessageType.Center, "$msg_repaired " + item.m_shared.m_name);
            return;
        }
        player.Message(MessageHud.MessageType.Center, "$msg_doesnotneedrepair");
    }

    public void OnRepairPressed()
    {
        RepairOneItem();
        UpdateRepair();
    }
}
