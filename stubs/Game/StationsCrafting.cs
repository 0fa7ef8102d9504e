// Stand-in for the game: crafting stations, their extensions and the hover interface.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// Something the player can aim at; the offset widens the aim reach.
public partial interface Hoverable
{
    float GetHoverOffset();
}

// A crafting station: its level is 1 plus the distinct extensions connected to it.
public partial class CraftingStation : MonoBehaviour, Hoverable
{
    public static List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_buildRange = 10f;
    public bool m_craftRequireRoof;
    public bool m_upgrader;
    public bool m_hasCraftTab = true;
    public bool m_showBasicRecipies;
    public float m_useDistance = 2f;
    public float m_updateExtensionTimer = 2f;
    public List<StationExtension> m_extensions = new List<StationExtension>();
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!ZNetView.s_ghost) m_allStations.Add(this);
    }

    public void OnDestroy() => m_allStations.Remove(this);

    public void Update() => m_updateExtensionTimer += Time.deltaTime;

    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        var player = user as Player;
        if (repeat || player == null || !InUseDistance(player) || !CheckUsable(player, true)) return false;
        player.SetCraftingStation(this);
        return true;
    }

    // Refreshes the connected extensions when the timer has run for 2 s (the module sets it to 2 to force this).
    void CheckExtensions()
    {
        if (m_updateExtensionTimer < 2f) return;
        m_updateExtensionTimer = 0f;
        m_extensions.Clear();
        var names = new HashSet<string>();
        foreach (var ext in StationExtension.m_allExtensions)
            if (ext != null && ext.FindClosestStationInRange(ext.transform.position) == this
                && names.Add(Utils.GetPrefabName(ext.gameObject)))
                m_extensions.Add(ext);
    }

    public int GetLevel(bool checkExtensions = true)
    {
        if (checkExtensions) CheckExtensions();
        return 1 + m_extensions.Count;
    }

    /// <summary>
    /// Only the roof is checked in this stub; the game's crafting station can also refuse use when
    /// it needs a fire and none is burning near it.
    /// </summary>
    public bool CheckUsable(Player player, bool showMessage)
    {
        if (m_craftRequireRoof && !Cover.IsUnderRoof(transform.position))
        {
            if (showMessage) player.Message(MessageHud.MessageType.Center, "$station_needs_roof");
            return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InUseDistance(Humanoid human)
        => Vector3.Distance(human.transform.position, transform.position) < m_useDistance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetHoverOffset() => 0f;

    public float GetStationBuildRange() => m_buildRange;

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (var station in m_allStations)
            if (station != null && station.m_name == name && Vector3.Distance(station.transform.position, point) < station.GetStationBuildRange())
                return station;
        return null;
    }

    public static void FindStationsInRange(string name, Vector3 point, float range, List<CraftingStation> stations)
    {
        foreach (var station in m_allStations)
            if (station != null && station.m_name == name && Vector3.Distance(station.transform.position, point) < range)
                stations.Add(station);
    }
}

// A piece that raises the level of the closest station of its kind within m_maxStationDistance.
public partial class StationExtension : MonoBehaviour, Hoverable
{
    public static List<StationExtension> m_allExtensions = new List<StationExtension>();
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { if (!ZNetView.s_ghost) m_allExtensions.Add(this); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() => m_allExtensions.Remove(this);

    public float GetHoverOffset() => 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<CraftingStation> FindStationsInRange(Vector3 center)
    {
        var found = new List<CraftingStation>();
        if (m_craftingStation != null)
            CraftingStation.FindStationsInRange(m_craftingStation.m_name, center, m_maxStationDistance, found);
        return found;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public CraftingStation FindClosestStationInRange(Vector3 center)
    {
        CraftingStation best = null;
        float bestDistance = float.MaxValue;
        foreach (var station in FindStationsInRange(center))
        {
            float distance = Vector3.Distance(station.transform.position, center);
            if (distance < bestDistance) { best = station; bestDistance = distance; }
        }
        return best;
    }
}
