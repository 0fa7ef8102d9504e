// Stand-in for the game: world objects' shared data (ZDO, ids, the object manager, zones, data keys).
using System;
using System.Collections.Generic;
using UnityEngine;

public static partial class StringExtensionMethods
{
    // A deterministic string hash (djb2 with xor).
    public static int GetStableHashCode(this string str)
    {
        // The hash runs one djb2-style chain over every character. So its values, and every
        // ZDOVars key built from them, differ from the game's. The game runs two chains over
        // alternate characters and combines them.
        unchecked
        {
            int hash = 5381;
            foreach (char c in str) hash = (hash * 33) ^ c;
            return hash;
        }
    }
}

public partial struct ZDOID : IEquatable<ZDOID>
{
    long m_userID;
    uint m_id;

    public ZDOID(long userID, uint id) { m_userID = userID; m_id = id; }

    public static ZDOID None => default(ZDOID);
    public long UserID => m_userID;
    public uint ID => m_id;
    public bool IsNone() => m_userID == 0 && m_id == 0;
    public bool Equals(ZDOID other) => m_userID == other.m_userID && m_id == other.m_id;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => m_userID.GetHashCode() ^ m_id.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => m_userID + ":" + m_id;
}

public partial struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

// How many zones around a centre zone a sector search covers.
public partial class SimulationDistance
{
    public int m_area;
    public int m_distantArea;
    public bool m_includeDistant;

    public SimulationDistance(int area, int distantArea, bool includeDistant)
    {
        m_area = area; m_distantArea = distantArea; m_includeDistant = includeDistant;
    }

    public int Radius => m_includeDistant ? Math.Max(m_area, m_distantArea) : m_area;
}

// One world object's shared data: typed values by key hash, a revision that moves on every write.
public partial class ZDO
{
    public ZDOID m_uid;
    /// <summary>
    /// All types share one dictionary, unlike the game, which keeps a separate map per value type.
    /// Here, writing a float under a hash replaces an int stored under it, and GetInt then returns
    /// the default.
    /// </summary>
    public Dictionary<int, object> m_values = new Dictionary<int, object>();
    public bool m_persistent = true;
    public bool m_destroyed;
    int m_prefab;
    Vector3 m_position;
    Quaternion m_rotation = Quaternion.identity;
    long m_owner;

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; }

    public uint DataRevision { get; set; }
    public uint OwnerRevision { get; set; }

    public bool IsValid() => !m_destroyed;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { m_prefab = prefab; DataRevision++; }
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) { m_position = position; }
    public void SetRotation(Quaternion rotation) { m_rotation = rotation; }
    public Vector2i GetSector() => ZoneSystem.GetZone(m_position);
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) { if (m_owner != owner) { m_owner = owner; OwnerRevision++; } }
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object stored) && stored is T typed ? typed : defaultValue;
    void Put(int hash, object value) { m_values[hash] = value; DataRevision++; }

    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => m_values.TryGetValue(hash, out object stored) && stored is int number ? number != 0 : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(int hash) => Get(hash, ZDOID.None);
    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());

    public void Set(int hash, int value) => Put(hash, value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, bool value) => Put(hash, value ? 1 : 0);
    public void Set(int hash, string value) => Put(hash, value ?? "");
    public void Set(int hash, Vector3 value) => Put(hash, value);
    public void Set(int hash, ZDOID value) => Put(hash, value);
    public void Set(int hash, byte[] value) => Put(hash, value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID value) => Set(name.GetStableHashCode(), value);

    public override string ToString() => "ZDO " + m_uid;
}

// Keeps every ZDO of the world; the local peer's id is the session id.
public partial class ZDOMan
{
    public static ZDOMan instance;
    public static long s_sessionID;
    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public uint m_nextUid = 1;

    public ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position);
        zdo.SetOwner(s_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        zdo.m_destroyed = true;
        m_objectsByID.Remove(zdo.m_uid);
    }

    // Every ZDO in the zones within the distance's radius of the given zone.
    public void FindSectorObjects(Vector2i sector, SimulationDistance distance, List<ZDO> sectorObjects)
    {
        int radius = distance == null ? 0 : distance.Radius;
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2i zone = zdo.GetSector();
            if (Math.Abs(zone.x - sector.x) <= radius && Math.Abs(zone.y - sector.y) <= radius) sectorObjects.Add(zdo);
        }
    }

    public List<ZDO> GetAllZDOs() => new List<ZDO>(m_objectsByID.Values);
}

// Hashes of the data keys the game's objects keep in their ZDOs.
public static partial class ZDOVars
{
    public static int s_fuel = "fuel".GetStableHashCode();
    public static int s_level = "level".GetStableHashCode();
    public static int s_cheatedQueued = "cheatedQueued".GetStableHashCode();
    public static int s_creator = "creator".GetStableHashCode();
    public static int s_enabled = "enabled".GetStableHashCode();
    public static int s_permitted = "permitted".GetStableHashCode();
    public static int s_playerID = "playerID".GetStableHashCode();
    public static int s_content = "content".GetStableHashCode();
    public static int s_startTime = "startTime".GetStableHashCode();
    public static int s_lastTime = "lastTime".GetStableHashCode();
    public static int s_state = "state".GetStableHashCode();
    public static int s_queued = "queued".GetStableHashCode();
    public static int s_bakeTimer = "bakeTimer".GetStableHashCode();
    public static int s_accTime = "accTime".GetStableHashCode();
    public static int s_spawnOre = "spawnOre".GetStableHashCode();
    public static int s_spawnAmount = "spawnAmount".GetStableHashCode();
    public static int s_items = "items".GetStableHashCode();
    public static int s_inUse = "inUse".GetStableHashCode();
    public static int s_tamed = "tamed".GetStableHashCode();
    public static int s_tameLastFeeding = "tameLastFeeding".GetStableHashCode();
    public static int s_health = "health".GetStableHashCode();
}

// World keys that change the rules.
public enum GlobalKeys
{
    NoWorkbench,
    NoMap,
    NoCraftCost,
    NoBuildCost,
    AllRecipesUnlocked
}

// The world's zones (64 units square) and its global keys.
public partial class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;
    public static ZoneSystem instance;
    public HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }

    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key);
    public void RemoveGlobalKey(GlobalKeys key) => m_globalKeys.Remove(key);
}
