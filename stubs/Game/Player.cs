// Stand-in for the game: characters, the player (inventory, equipment, requirements, placement), profile and skills.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Skills
{
    public enum SkillType { None, Crafting, Building, WoodCutting, Pickaxes, Run, Jump, Blocking }
}

public partial class HitData
{
    public float m_damage;
}

// A living thing: health, stamina, eitr, messages shown to it and skills it raised (both kept for reading).
public partial class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Boss }

    public static List<Character> s_characters = new List<Character>();
    [NonSerialized] public ZNetView m_nview;
    public string m_name = "";
    public float m_health = 100f;
    public float m_stamina = 100f;
    public float m_maxStamina = 100f;
    public float m_eitr = 100f;
    public bool m_dead;
    public bool m_teleporting;
    public bool m_inAttack;
    public bool m_inDodge;
    public bool m_attached;
    public bool m_inBed;
    public List<string> m_messages = new List<string>();
    public List<MessageHud.MessageType> m_messageTypes = new List<MessageHud.MessageType>();
    public Dictionary<Skills.SkillType, float> m_raisedSkills = new Dictionary<Skills.SkillType, float>();

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
    }

    public virtual void OnDestroy() { s_characters.Remove(this); }

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character character in s_characters)
            if (character != null && Vector3.Distance(character.transform.position, point) < radius) characters.Add(character);
    }

    public bool IsDead() => m_dead || m_health <= 0f;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsTeleporting() => m_teleporting;
    public bool InAttack() => m_inAttack;
    public bool InDodge() => m_inDodge;
    public bool IsAttached() => m_attached;
    public bool InBed() => m_inBed;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool playSound = true)
    {
        m_messages.Add(msg);
        m_messageTypes.Add(type);
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public virtual bool HaveStamina(float amount = 0f) => m_stamina >= amount;
    public virtual void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);
    public virtual bool HaveEitr(float amount = 0f) => m_eitr >= amount;
    public virtual void UseEitr(float v) => m_eitr = Mathf.Max(0f, m_eitr - v);

    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        m_raisedSkills.TryGetValue(skill, out float sum);
        m_raisedSkills[skill] = sum + value;
    }

    /// <summary>
    /// Unlike the game, whose Damage sends the hit by RPC to the owner of the character's ZDO and
    /// applies resistances there, this stub subtracts the raw m_damage locally and at once.
    /// </summary>
    public void Damage(HitData hit)
    {
        m_health -= hit.m_damage;
        OnDamaged(hit);
    }

    public virtual void OnDamaged(HitData hit) { }
}

// A character with an inventory (8 x 4) and equipment.
public partial class Humanoid : Character
{
    [NonSerialized] public Inventory m_inventory;
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public Dictionary<ItemDrop.ItemData.ItemType, ItemDrop.ItemData> m_wornItems = new Dictionary<ItemDrop.ItemData.ItemType, ItemDrop.ItemData>();

    public override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", 8, 4);
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetLeftItem() => m_leftItem;

    /// <summary>
    /// Unlike the game, this stub puts a two-handed weapon in the right hand only and leaves a
    /// shield in the left hand.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable() || !m_inventory.ContainsItem(item)) return false;
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        if (type == ItemDrop.ItemData.ItemType.Shield)
        {
            if (m_leftItem != null) UnequipItem(m_leftItem, triggerEquipEffects);
            m_leftItem = item;
        }
        else if (item.IsWeapon() || type == ItemDrop.ItemData.ItemType.Tool)
        {
            if (m_rightItem != null) UnequipItem(m_rightItem, triggerEquipEffects);
            m_rightItem = item;
        }
        else
        {
            if (m_wornItems.TryGetValue(type, out ItemDrop.ItemData worn)) UnequipItem(worn, triggerEquipEffects);
            m_wornItems[type] = item;
        }
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_wornItems.TryGetValue(item.m_shared.m_itemType, out ItemDrop.ItemData worn) && worn == item) m_wornItems.Remove(item.m_shared.m_itemType);
        item.m_equipped = false;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) =>
        item != null && (m_rightItem == item || m_leftItem == item || m_wornItems.ContainsValue(item));
}

// The player: requirements, crafting station, known recipes, placement of pieces.
public partial class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, PrivateZone, ExtensionMissingStation }
    public enum RequirementMode { CanBuild, CanAlmostBuild }

    public static Player m_localPlayer;
    public static List<Player> s_players = new List<Player>();
    public long m_playerID = 1001L;
    public string m_playerName = "Player";
    public Transform m_eye;
    public float m_maxInteractDistance = 5f;
    public float m_maxPlaceDistance = 8f;
    public float m_buildStamina = 10f;
    public bool m_noPlacementCost;
    public bool m_pvp;
    public bool m_targeted;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public CraftingStation m_currentStation;
    public Piece m_selectedPiece;
    public Piece m_hoveringPiece;
    public GameObject m_placementGhost;
    public bool m_placementGhostValid;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public float m_placePressedTime = -1000f;
    public Vector3 m_moveDir;
    public Vector2 m_lookInput;
    public bool m_run;
    public bool m_crouch;

    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        if (m_eye == null)
        {
            m_eye = new GameObject("EyePos").transform;
            m_eye.SetParent(transform, false);
            m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
            m_eye.localRotation = Quaternion.Euler(30f, 0f, 0f);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
        if (m_placementGhost != null) UnityEngine.Object.Destroy(m_placementGhost);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLocalPlayer() { m_localPlayer = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (m_localPlayer != this) return;
        bool takeInput = TakeInput();
        UpdatePlacementGhost(false);
        UpdatePlacement(takeInput, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (m_localPlayer == this) m_stamina = Mathf.Min(m_maxStamina, m_stamina + Time.deltaTime);
    }

    /// <summary>
    /// Unlike the game, this stub keeps only movedir, crouch and run; attack, block, jump, autoRun
    /// and dodge are ignored, so no attack, block, jump or dodge ever starts from these inputs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir;
        m_crouch = crouch;
        m_run = run;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(Vector2 mouseLook) { m_lookInput = mouseLook; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDamaged(HitData hit) { m_inAttack = false; }

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public bool IsTargeted() => m_targeted;
    public bool IsPVPEnabled() => m_pvp;
    public bool CanSwitchPVP() => !IsDead();
    public void SetPVP(bool enabled) { if (CanSwitchPVP()) m_pvp = enabled; }
    public float GetBuildStamina() => m_buildStamina;
    public bool NoCostCheat() => m_noPlacementCost;
    public bool PlacementCostDisabled => m_noPlacementCost || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost);

    public bool TakeInput() =>
        !InventoryGui.IsVisible() && !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen()
        && !(Chat.instance != null && Chat.instance.HasFocus());

    // ----- crafting -----
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCraftingStation(CraftingStation station) { m_currentStation = station; }

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public void AddKnownRecipe(Recipe recipe) { if (recipe != null && recipe.m_item != null) m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name); }

    // Station and level checks, then the items.
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (recipe == null) return false;
        bool noWorkbench = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench);
        CraftingStation required = recipe.GetRequiredStation(qualityLevel);
        if (required != null && !noWorkbench && !NoCostCheat())
        {
            CraftingStation current = GetCurrentCraftingStation();
            if (current == null || current.m_name != required.m_name || current.GetLevel() < recipe.GetRequiredStationLevel(qualityLevel)) return false;
        }
        return HaveRequirementItems(recipe, discover, qualityLevel, amount);
    }

    static bool CountsAt(CraftingStation station, Piece.Requirement req) =>
        station != null ? station.m_upgrader == req.m_upgraderResource : !req.m_upgraderResource;

    // Held items against the recipe's requirements (one-ingredient recipes need any one of them).
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        if (NoCostCheat() || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)) return true;
        CraftingStation station = GetCurrentCraftingStation();
        bool anyOne = false;
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req == null || req.m_resItem == null || !CountsAt(station, req)) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            int need = req.GetAmount(qualityLevel) * amount;
            if (need <= 0) continue;
            int have = m_inventory.CountItems(name, -1, true);
            if (discover)
            {
                if (have <= 0 && !m_knownMaterial.Contains(name)) return false;
                continue;
            }
            if (piece.m_requireOnlyOneIngredient)
            {
                if (have >= need) anyOne = true;
            }
            else if (have < need) return false;
        }
        return !piece.m_requireOnlyOneIngredient || anyOne || discover;
    }

    // For a one-ingredient recipe: the first held item that covers its requirement, lowest quality first.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount, int craftMultiplier)
    {
        amount = 0;
        extraAmount = 0;
        CraftingStation station = GetCurrentCraftingStation();
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            if (req == null || req.m_resItem == null || !CountsAt(station, req)) continue;
            ItemDrop.ItemData.SharedData shared = req.m_resItem.m_itemData.m_shared;
            int need = req.GetAmount(qualityLevel) * craftMultiplier;
            if (need <= 0) continue;
            for (int q = 0; q <= shared.m_maxQuality; q++)
            {
                if (inventory.CountItems(shared.m_name, q) < need) continue;
                ItemDrop.ItemData item = inventory.GetItem(shared.m_name, q);
                if (item == null) continue;
                amount = need;
                extraAmount = req.m_extraAmountOnlyOneIngredient;
                return item;
            }
        }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements)
        {
            if (req == null || req.m_resItem == null) continue;
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }

    // ----- building -----
    public List<Piece> GetBuildPieces() => m_rightItem == null ? null : m_rightItem.m_shared.m_buildPieces;
    public bool InPlaceMode() { List<Piece> pieces = GetBuildPieces(); return pieces != null && pieces.Count > 0; }
    public Piece GetSelectedPiece() => m_selectedPiece;
    public Piece GetHoveringPiece() => m_hoveringPiece;

    // Selects the build piece of the same kind as the given piece or prefab.
    public bool SetSelectedPiece(Piece p)
    {
        List<Piece> pieces = GetBuildPieces();
        if (p == null || pieces == null) return false;
        string name = Utils.GetPrefabName(p.gameObject);
        Piece found = pieces.Find(x => x != null && Utils.GetPrefabName(x.gameObject) == name);
        if (found == null) return false;
        m_selectedPiece = found;
        if (m_placementGhost != null) UnityEngine.Object.Destroy(m_placementGhost);
        m_placementGhost = null;
        return true;
    }

    public void CopyPiece()
    {
        Piece hovering = GetHoveringPiece();
        if (hovering == null) return;
        if (SetSelectedPiece(hovering)) Message(MessageHud.MessageType.TopLeft, "$msg_copied " + hovering.m_name);
    }

    public void SetPlacementGhostValid(bool valid) { m_placementGhostValid = valid; }

    static readonly RaycastHit[] s_hits = new RaycastHit[64];

    bool FindPlacementPoint(out Vector3 point, out Collider under)
    {
        Vector3 from = m_eye.position, dir = m_eye.forward;
        float best = m_maxPlaceDistance;
        bool found = false;
        point = Vector3.zero;
        under = null;
        int hitCount = Physics.SphereCastNonAlloc(from, 0.01f, dir, s_hits, m_maxPlaceDistance, -1);
        for (int i = 0; i < hitCount; i++)
        {
            RaycastHit hit = s_hits[i];
            if (hit.collider == null || hit.distance > best || hit.collider.transform.IsChildOf(transform)) continue;
            if (m_placementGhost != null && hit.collider.transform.IsChildOf(m_placementGhost.transform)) continue;
            best = hit.distance;
            point = hit.point;
            under = hit.collider;
            found = true;
        }
        if (found || dir.y >= -0.0001f) return found;
        Heightmap.GetHeight(from, out float ground);
        float distance = (ground - from.y) / dir.y;
        if (distance < 0f || distance > m_maxPlaceDistance) return false;
        point = from + dir * distance;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece piece = InPlaceMode() ? m_selectedPiece : null;
        if (piece == null)
        {
            if (m_placementGhost != null) m_placementGhost.SetActive(false);
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        if (m_placementGhost == null) m_placementGhost = MakeGhost(piece);
        if (!FindPlacementPoint(out Vector3 point, out Collider under))
        {
            m_placementGhost.SetActive(false);
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        m_placementGhost.SetActive(true);
        m_placementGhost.transform.position = point;
        m_placementStatus = !PrivateArea.CheckAccess(point, 0f, flashGuardStone) ? PlacementStatus.PrivateZone
            : Refuses(m_placementGhost.GetComponent<Piece>(), under == null ? null : under.GetComponentInParent<Piece>()) ? PlacementStatus.Invalid
            : PlacementStatus.Valid;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    // The ghost: an instance of the selected piece's prefab, all its parts, none of them registered as placed.
    static GameObject MakeGhost(Piece piece)
    {
        ZNetView.s_ghost = true;
        GameObject go = UnityEngine.Object.Instantiate(piece.gameObject);
        go.SetActive(true);
        ZNetView.s_ghost = false;
        return go;
    }

    // A ground-only ghost refuses any piece below it; one kept off wood refuses a wooden piece.
    static bool Refuses(Piece ghost, Piece below)
    {
        if (ghost == null || below == null) return false;
        if (ghost.m_groundOnly || ghost.m_groundPiece) return true;
        WearNTear wear = below.GetComponent<WearNTear>();
        return ghost.m_notOnWood && wear != null && (wear.m_materialType == WearNTear.MaterialType.Wood || wear.m_materialType == WearNTear.MaterialType.HardWood);
    }

    // A place press (button "Attack") places the selected piece when its requirements are met, then pays for it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode()) return;
        if (takeInput && ZInput.GetButtonDown("Attack")) m_placePressedTime = Time.time;
        if (Time.time - m_placePressedTime > 0.2f) return;
        m_placePressedTime = -1000f;
        Piece piece = GetSelectedPiece();
        if (piece == null) return;
        if (HaveRequirements(piece, RequirementMode.CanBuild))
        {
            if (TryPlacePiece(piece))
            {
                if (!PlacementCostDisabled) ConsumeResources(piece.m_resources, 0, -1, 1);
                UseStamina(GetBuildStamina());
            }
        }
        else
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece == null) return false;
        if (PlacementCostDisabled || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())) return true;
        if (piece.m_craftingStation != null && (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)))
        {
            if (CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null) return false;
        }
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req == null || req.m_resItem == null) continue;
            int need = req.GetAmount(0);
            if (need <= 0) continue;
            int have = m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name, -1, true);
            if (mode == RequirementMode.CanAlmostBuild ? have <= 0 : have < need) return false;
        }
        return true;
    }

    // Places the piece at the ghost; the caller pays for it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (piece == null || m_placementGhost == null || !m_placementGhost.activeSelf) return false;
        if (m_placementStatus == PlacementStatus.ExtensionMissingStation)
        {
            Message(MessageHud.MessageType.Center, "$msg_extensionmissingstation");
            return false;
        }
        if (m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            return false;
        }
        Piece placed = GameHost.Spawn(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation).GetComponent<Piece>();
        if (placed != null) placed.SetCreator(GetPlayerID());
        return true;
    }

    // Asks for the build station a piece needs near the player.
    public bool CheckCanRemovePiece(Piece piece)
    {
        if (piece == null) return false;
        if (!m_noPlacementCost && piece.m_craftingStation != null)
        {
            if (CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null)
            {
                Message(MessageHud.MessageType.Center, "$msg_missingstation");
                return false;
            }
        }
        return true;
    }
}

// The local player's saved profile: id, name and craft statistics.
public partial class PlayerProfile
{
    public static bool s_bypassCheatChecks;
    public long m_playerID = 1001L;
    public string m_playerName = "Player";
    public Dictionary<string, float> m_itemCraftStats = new Dictionary<string, float>();

    public long GetPlayerID() => m_playerID;
    public string GetName() => m_playerName;

    // Cheated crafts are not counted unless cheat checks are bypassed.
    public void IncrementStatItemCraft(string name, float amount, bool cheated)
    {
        if (cheated && !s_bypassCheatChecks) return;
        m_itemCraftStats.TryGetValue(name, out float sum);
        m_itemCraftStats[name] = sum + amount;
    }
}

public partial class PlayerController : MonoBehaviour
{
    public static float m_mouseSens = 1f;
    public static float m_gamepadSens = 1f;
    public static float m_switchMouseSens = 1f;
    public static bool m_invertMouse;
    public static bool m_invertCameraX;
    public static bool m_invertCameraY;
}
