// Stand-in for the game: build pieces and their costs, wards, roof cover, ground height, chests.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// A built (or buildable) piece: cost, station, creator kept in its ZDO.
public partial class Piece : MonoBehaviour
{
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table }
    public enum PieceCategory { Misc, Crafting, Building, Furniture }

    public static List<Piece> m_allPieces = new List<Piece>();
    public string m_name = "";
    public PieceCategory m_category = PieceCategory.Building;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_repairPiece;
    public EffectList m_placeEffect = new EffectList();
    public bool m_notOnWood;
    public bool m_groundOnly;
    public bool m_groundPiece;
    public ComfortGroup m_comfortGroup;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public long m_creator;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!ZNetView.s_ghost) m_allPieces.Add(this);
    }

    public void OnDestroy() { m_allPieces.Remove(this); }

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) : m_creator;

    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public bool IsPlacedByPlayer() => GetCreator() != 0L;
    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in m_allPieces)
            if (piece != null && piece.gameObject.activeInHierarchy && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }

    // One item cost: the amount at quality level 1 (and for pieces, level 0), per level above that.
    [Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public int m_extraAmountOnlyOneIngredient;
        public bool m_recover = true;
        public bool m_upgraderResource;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

// A ward: inside its radius only its creator and permitted players have access while it is enabled.
public partial class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public string m_name = "Guarded zone";
    public float m_radius = 32f;
    public Character.Faction m_ownerFaction = Character.Faction.Players;
    [NonSerialized] public Piece m_piece;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public int m_flashes;

    public void Awake()
    {
        m_piece = GetComponent<Piece>();
        m_nview = GetComponent<ZNetView>();
        if (!ZNetView.s_ghost) m_allAreas.Add(this);
    }

    public void OnDestroy() { m_allAreas.Remove(this); }

    public bool IsEnabled() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled);
    public void SetEnabled(bool enabled) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_enabled, enabled); }

    public bool IsInside(Vector3 point, float radius)
    {
        Vector3 offset = point - transform.position;
        return new Vector2(offset.x, offset.z).magnitude < m_radius + radius;
    }

    public bool IsPermitted(long playerID)
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        ZDO zdo = m_nview.GetZDO();
        int permitted = zdo.GetInt(ZDOVars.s_permitted);
        for (int i = 0; i < permitted; i++)
            if (zdo.GetLong("pu_id" + i) == playerID) return true;
        return false;
    }

    public bool HaveAccess(long playerID) => (m_piece != null && m_piece.GetCreator() == playerID) || IsPermitted(playerID);

    // Whether the local player may act at the point; a refusing ward flashes when asked.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        Player player = Player.m_localPlayer;
        long id = player == null ? 0L : player.GetPlayerID();
        bool access = true;
        foreach (PrivateArea area in m_allAreas)
        {
            if (area == null || !area.IsEnabled() || !area.IsInside(point, radius) || area.HaveAccess(id)) continue;
            if (flash) area.m_flashes++;
            access = false;
        }
        return access;
    }
}

public partial class Cover : MonoBehaviour
{
    static readonly RaycastHit[] s_hits = new RaycastHit[16];

    // Under a roof when anything solid and not leaky lies straight above within 30 units.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsUnderRoof(Vector3 startPos)
    {
        int hitCount = Physics.SphereCastNonAlloc(startPos + Vector3.up * 0.1f, 0.01f, Vector3.up, s_hits, 30f, -1, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hitCount; i++)
            if (s_hits[i].collider != null && !s_hits[i].collider.gameObject.CompareTag("leaky")) return true;
        return false;
    }
}

// The ground: flat at a height the host may set.
public partial class Heightmap : MonoBehaviour
{
    public static float s_groundHeight;

    /// <summary>
    /// Unlike the game, which samples the loaded terrain under worldPos and returns false where
    /// none is loaded, this stub ignores the position and always returns true with s_groundHeight.
    /// </summary>
    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        height = s_groundHeight;
        return true;
    }
}

// A chest: its inventory is saved into its ZDO on every change and loaded from it.
public partial class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Chest";
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone = true;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Piece m_piece;
    [NonSerialized] public Inventory m_inventory;
    [NonSerialized] public uint m_lastRevision = uint.MaxValue;
    [NonSerialized] public bool m_loading;
    [NonSerialized] public bool m_inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview != null && m_nview.IsValid()) Load();
    }

    // A chest held by another peer follows the data that peer writes.
    public void Update()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner() && m_nview.GetZDO().DataRevision != m_lastRevision) Load();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) { m_inUse = inUse; }

    public bool CheckAccess(long playerID)
    {
        switch (m_privacy)
        {
            case PrivacySetting.Public: return true;
            case PrivacySetting.Private: return m_piece == null || m_piece.GetCreator() == playerID;
            default: return m_piece == null || m_piece.GetCreator() == playerID || !PrivateArea.m_allAreas.Exists(a => a != null && a.IsEnabled() && a.IsInside(transform.position, 0f) && !a.HaveAccess(playerID));
        }
    }

    void OnContainerChanged()
    {
        if (!m_loading) Save();
    }

    // Writes the items into the ZDO (owner only) and records the revision written.
    public void Save()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_items, pkg.GetBase64());
        m_lastRevision = zdo.DataRevision;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        string data = zdo.GetString(ZDOVars.s_items, "");
        m_loading = true;
        try
        {
            if (data.Length > 0) m_inventory.Load(new ZPackage(data));
            else if (m_inventory.NrOfItems() > 0) m_inventory.RemoveAll();
        }
        finally
        {
            m_loading = false;
        }
        m_lastRevision = zdo.DataRevision;
    }
}
