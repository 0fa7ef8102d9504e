/*
 * Builds the list of player-built crafting stations around the player, both as loaded components
 * and as rows scanned from world objects. On a server, Read scans ZDOs near the local player and
 * filters them by wards. On a client, it sends a request id to the server, whose OnRequest scans
 * around that peer's character and answers in pages that OnResult feeds into the shared Snapshot.
 * Handlers are registered per peer connection and tracked in Registered, and the Harmony patches
 * plus Clear tie that state to the current ZNet instance. Scan results are cached for a few
 * seconds, keyed by scene, origin and range.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using CyriBex.Core;
using CyriBex.Crafting;
using UnityEngine;

namespace CyriBex.Crafting {
  // Stations near the player. The server scans world objects and sends the
  // visible ones to clients in pages.
  static class StationCatalogue {
    const string RequestRpc = "MW_CraftingStations.Request.1";
    const string ResultRpc = "MW_CraftingStations.Result.1";
    static ZNet _session;
    /// <summary>
    /// Connections that already have both handlers, so Register never registers twice; Clear and
    /// Disconnected unregister from these.
    /// </summary>
    static readonly HashSet<ZRpc> Registered = new HashSet<ZRpc>();
    /// <summary>
    /// Server-side time of each connection's last accepted request; OnRequest ignores requests that
    /// arrive within 5 seconds of it.
    /// </summary>
    static readonly Dictionary<ZRpc, float> LastRequest = new Dictionary<ZRpc, float>();
    /// <summary>
    /// Client-side assembly of the paged answer; Rows keeps the last complete list while a new
    /// request is pending.
    /// </summary>
    static StationCatalogueRules.Snapshot<Entry> Snapshot =
      new StationCatalogueRules.Snapshot<Entry>();
    /// <summary>
    /// Id of the latest request; OnResult drops pages carrying any other id, so late answers to
    /// older requests are ignored.
    /// </summary>
    static string _request;
    /// <summary>
    /// _next is the earliest time Read may send again; _unanswered counts consecutive requests
    /// whose answer never completed and drives the back-off.
    /// </summary>
    static float _next;
    static int _unanswered;

    /// <summary>
    /// One station row as sent over the wire: object id, prefab hash, position and stored fuel.
    /// </summary>
    internal sealed class Entry {
      internal ZDOID Id;
      internal int Prefab;
      internal Vector3 Position;
      internal float Fuel;
    }

    internal static void Init() {
      var harmony = new Harmony("miteren.cyribex.crafting.stationcatalogue");
      harmony.PatchAll(typeof(Patches));
      LedgerTrack.Patch(harmony, "crafting station catalog");
      Ledger.Add("crafting station catalog state", Clear);
      EnsureSession();
    }

    /// <summary>
    /// Resets every static field, including the scan caches declared further down, and unregisters
    /// the handlers from every tracked connection so a new session starts empty.
    /// </summary>
    static void Clear() {
      foreach (var rpc in Registered) {
        rpc.Unregister(RequestRpc);
        rpc.Unregister(ResultRpc);
      }
      Registered.Clear();
      LastRequest.Clear();
      Snapshot = new StationCatalogueRules.Snapshot<Entry>();
      _request = null;
      _next = 0f;
      _unanswered = 0;
      _session = null;
      _world = new Entry[0];
      _wards = new StationCatalogueRules.Ward[0];
      _worldNext = 0f;
      _worldPosition = Vector3.zero;
      _worldRange = 0f;
      _prefabScene = null;
      LoadedPrefabs.Clear();
      WorldPrefabs.Clear();
      WardPrefabs.Clear();
      LoadedStations.Clear();
      _loadedScene = null;
      _loadedNext = 0f;
      _loadedPosition = Vector3.zero;
      _loadedRange = 0f;
    }

    static void EnsureSession() {
      // A different or missing ZNet means a new session; everything from the old one is discarded
      // before the new instance is stored.
      if (!ReferenceEquals(_session, ZNet.instance)) {
        Clear();
        _session = ZNet.instance;
      }
      if (_session == null) return;
      foreach (ZNetPeer peer in _session.GetPeers()) Register(peer);
    }

    static void Register(ZNetPeer peer) {
      // HashSet.Add returns false for a connection already handled, which prevents registering the
      // same RPC names twice on it.
      if (peer?.m_rpc == null || !Registered.Add(peer.m_rpc)) return;
      peer.m_rpc.Register<string>(RequestRpc, OnRequest);
      peer.m_rpc.Register<ZPackage>(ResultRpc, OnResult);
    }

    internal static Entry[] Read() {
      EnsureSession();
      Player local = Player.m_localPlayer;
      if (_session == null || local == null) return new Entry[0];
      // The host answers from its own world scan directly, with no round trip.
      if (_session.IsServer())
        return Visible(WorldStations(local.transform.position), local.GetPlayerID());
      ZNetPeer peer = _session.GetServerPeer();
      // A request goes out only when the server has the crafting module, its connection is ready
      // and the retry time has passed; otherwise the last snapshot is reused.
      if (!ModuleSetParity.ServerLacksCyriBex &&
          ModuleSetParity.ServerModule(
            "crafting") != ModulePresence.Unsupported &&
          peer != null && peer.IsReady() && Time.unscaledTime >= _next) {
        // Computed before _request is replaced, so it sees whether the previous request got a
        // complete answer.
        _unanswered = StationCatalogueRules.Unanswered(
          _unanswered, _request != null, Snapshot.Pending);
        _next = Time.unscaledTime + StationCatalogueRules.RetryDelay(
          _unanswered);
        // Format N gives 32 hex digits, the exact length OnRequest requires.
        _request = Guid.NewGuid().ToString("N");
        // Begin drops partial pages from the previous request but keeps Rows, so callers keep
        // seeing the last complete list meanwhile.
        Snapshot.Begin();
        peer.m_rpc.Invoke(RequestRpc, _request);
      }
      // Rows were scanned around where the player stood when the server handled the request, so
      // they are filtered again against the current position.
      return Snapshot.Rows.Where(r => NearbyObjects.Within(
        local.transform.position, r.Position, Automation.StationRange)).ToArray();
    }

    /// <summary>
    /// Checks the types in this fixed order and returns the first match, so an object with several
    /// of them is reported by the earliest one.
    /// </summary>
    internal static Component Station(GameObject go) {
      if (go == null) return null;
      Component station = go.GetComponent<Smelter>();
      if (station == null) station = go.GetComponent<Fermenter>();
      if (station == null) station = go.GetComponent<CookingStation>();
      if (station == null) station = go.GetComponent<Beehive>();
      if (station == null) station = go.GetComponent<Fireplace>();
      if (station == null) station = go.GetComponent<ShieldGenerator>();
      return station;
    }

    /// <summary>
    /// Rebuilt only when the scene object changes. LoadedPrefabs holds every station prefab,
    /// WorldPrefabs those InWorldList admits (fireplaces are left out), and WardPrefabs maps each
    /// ward prefab to its radius.
    /// </summary>
    static void Prefabs(ZNetScene scene) {
      if (ReferenceEquals(_prefabScene, scene)) return;
      _prefabScene = scene;
      LoadedPrefabs.Clear();
      WorldPrefabs.Clear();
      WardPrefabs.Clear();
      foreach (GameObject prefab in scene.m_prefabs) {
        if (prefab == null) continue;
        int id = prefab.name.GetStableHashCode();
        Component station = Station(prefab);
        if (station != null) {
          LoadedPrefabs.Add(id);
          if (StationCatalogueRules.InWorldList(station is Fireplace))
            WorldPrefabs.Add(id);
        }
        var ward = prefab.GetComponent<PrivateArea>();
        if (ward != null) WardPrefabs[id] = ward.m_radius;
      }
    }

    /// <summary>
    /// Cache for Loaded; the same list instance is returned on every call.
    /// </summary>
    static readonly List<Component> LoadedStations = new List<Component>();
    static ZNetScene _loadedScene;
    static float _loadedNext;
    static Vector3 _loadedPosition;
    static float _loadedRange;

    internal static List<Component> Loaded() {
      ZNetScene scene = ZNetScene.instance;
      Player local = Player.m_localPlayer;
      if (scene == null || local == null) {
        LoadedStations.Clear();
        _loadedScene = null;
        return LoadedStations;
      }
      Vector3 origin = local.transform.position;
      float range = Automation.StationRange;
      // Prefab hashes are rebuilt when the scene changes.
      Prefabs(scene);
      // A full rescan happens when the scene, position or range changes or the timer runs out;
      // Vector3.Equals is exact, so any player movement triggers one.
      if (!ReferenceEquals(scene, _loadedScene) || Time.unscaledTime >= _loadedNext ||
        !_loadedPosition.Equals(origin) || _loadedRange != range) {
        _loadedScene = scene;
        _loadedNext = Time.unscaledTime + StationCatalogueRules.LoadedScanSeconds;
        _loadedPosition = origin;
        _loadedRange = range;
        LoadedStations.Clear();
        foreach (ZDO zdo in NearbyObjects.Sectors(origin, range)) {
          if (zdo == null || !LoadedPrefabs.Contains(zdo.GetPrefab()) ||
            !NearbyObjects.Within(origin, zdo.GetPosition(), range)) continue;
          // Only objects with a live view, a nonzero creator and ward access at their position are
          // kept.
          if (!scene.m_instances.TryGetValue(zdo, out ZNetView view) ||
            view == null || !view.IsValid() ||
            zdo.GetLong(ZDOVars.s_creator, 0L) == 0L ||
            !PrivateArea.CheckAccess(zdo.GetPosition(), 0f, false, false))
            continue;
          Component station = Station(view.gameObject);
          if (station != null) LoadedStations.Add(station);
        }
      } else {
        // Between rescans the list is only pruned of destroyed objects, invalid views and stations
        // whose ward access is lost; new stations appear only at the next rescan.
        LoadedStations.RemoveAll(s =>
          s == null || s.GetComponent<ZNetView>() is not { } v || !v.IsValid() ||
          v.GetZDO() == null || !PrivateArea.CheckAccess(s.transform.position, 0f, false, false));
      }
      return LoadedStations;
    }

    static StationCatalogueRules.Ward[] _wards =
      new StationCatalogueRules.Ward[0];
    static Entry[] _world = new Entry[0];
    static readonly HashSet<int> LoadedPrefabs = new HashSet<int>();
    static readonly HashSet<int> WorldPrefabs = new HashSet<int>();
    static readonly Dictionary<int, float> WardPrefabs = new Dictionary<int, float>();
    static ZNetScene _prefabScene;
    static float _worldNext;
    static Vector3 _worldPosition;
    static float _worldRange;

    /// <summary>
    /// Returns the cached rows unless the timer ran out or origin or range changed, and stores the
    /// wards from the same scan for Visible.
    /// </summary>
    static Entry[] WorldStations(Vector3 origin) {
      if (ZDOMan.instance == null || ZNetScene.instance == null) return new Entry[0];
      float range = Automation.StationRange;
      if (Time.unscaledTime < _worldNext && _worldPosition.Equals(origin) && _worldRange == range) return _world;
      _worldNext = Time.unscaledTime + StationCatalogueRules.LoadedScanSeconds;
      _worldPosition = origin;
      _worldRange = range;
      Prefabs(ZNetScene.instance);
      var stations = new List<Entry>();
      var wards = new List<StationCatalogueRules.Ward>();
      // Sectors are searched out to range plus the largest ward radius so a ward outside the range
      // is still found when it covers a station inside it. Example: range 20 with ward radii 10
      // and 32 searches 52.
      var area = WardPrefabs.Count == 0 ? 0f : WardPrefabs.Values.Max();
      var wardZdos = new List<ZDO>();
      foreach (ZDO zdo in NearbyObjects.Sectors(origin, range + area)) {
        int prefab = zdo.GetPrefab();
        if (WorldPrefabs.Contains(prefab)) {
          if (NearbyObjects.Within(origin, zdo.GetPosition(), range) && zdo.IsValid() &&
            zdo.GetLong(ZDOVars.s_creator, 0L) != 0L)
            stations.Add(new Entry { Id = zdo.m_uid, Prefab = prefab,
              Position = zdo.GetPosition(), Fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f) });
        } else if (WardPrefabs.TryGetValue(prefab, out _) && zdo.IsValid() &&
          zdo.GetBool(ZDOVars.s_enabled))
          wardZdos.Add(zdo);
      }
      foreach (ZDO zdo in wardZdos) {
        Vector3 at = zdo.GetPosition(); float radius = WardPrefabs[zdo.GetPrefab()];
        // Only wards that cover a listed station are kept.
        if (!stations.Any(r => SearchRangeRules.Within(
          r.Position.x - at.x, 0f, r.Position.z - at.z, radius))) continue;
        // The stored permitted count is clamped to 0..MaxPermitted, so a negative or huge value
        // reads at most 64 entries.
        int rows = Math.Max(0, Math.Min(StationCatalogueRules.MaxPermitted,
          zdo.GetInt(ZDOVars.s_permitted, 0)));
        long[] permitted = new long[rows];
        for (var j = 0; j < rows; j++)
          permitted[j] = zdo.GetLong("pu_id" + j, 0L);
        wards.Add(new StationCatalogueRules.Ward {
          X = at.x, Z = at.z, Radius = radius,
          Creator = zdo.GetLong(ZDOVars.s_creator, 0L),
          Permitted = permitted
        });
      }
      // _wards comes from this same scan, which is why Visible must run after WorldStations.
      _world = stations.ToArray(); _wards = wards.ToArray(); return _world;
    }

    /// <summary>
    /// Drops rows that a stored ward hides from this player id; with no wards, the input array is
    /// returned as is.
    /// </summary>
    static Entry[] Visible(Entry[] rows, long player) {
      var wards = _wards;
      if (wards.Length == 0) return rows;
      return rows.Where(r =>
        !StationCatalogueRules.Hidden(r.Position.x, r.Position.z, wards, player)
      ).ToArray();
    }

    static void OnRequest(ZRpc rpc, string id) {
      ZNet znet = ZNet.instance; ZNetPeer peer = znet == null ? null : znet.GetPeer(rpc);
      // Served only on the server, for ready peers, with a 32-character id.
      if (znet == null || !znet.IsServer() || id == null || id.Length != 32 || peer?.IsReady() != true) return;
      float last; float now = Time.unscaledTime;
      // Requests under 5 seconds after the last accepted one get no reply; the client's retry
      // delay is never below 10 seconds.
      if (LastRequest.TryGetValue(rpc, out last) && now - last < 5f) return;
      LastRequest[rpc] = now;
      // The scan centres on the requesting peer's character, and its player id decides ward
      // access.
      ZDO player = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
      if (player == null || !player.IsValid()) return;
      Entry[] rows = Visible(WorldStations(player.GetPosition()), player.GetLong(ZDOVars.s_playerID, 0L));
      // Ceiling division with a minimum of one, so an empty list still sends one zero-row page
      // that completes the client's snapshot. Example: 300 rows give (300+127)/128 = 3 pages of
      // 128, 128 and 44.
      int pages = Math.Max(1, (rows.Length + StationCatalogueRules.PageSize - 1) / StationCatalogueRules.PageSize);
      // An oversized catalogue gets no reply at all, leaving the client pending until its retry.
      if (pages > StationCatalogueRules.MaxPages) { MwLog.WarnOnce("crafting station catalog size", "Station catalog exceeds the snapshot limit"); return; }
      for (var page = 0; page < pages; page++) {
        Entry[] part = rows.Skip(page * StationCatalogueRules.PageSize).Take(StationCatalogueRules.PageSize).ToArray();
        var pkg = new ZPackage(); pkg.Write(id); pkg.Write(page); pkg.Write(pages);
        pkg.Write(part.Length);
        foreach (Entry row in part) { pkg.Write(row.Id); pkg.Write(row.Prefab);
          pkg.Write(row.Position); pkg.Write(row.Fuel);
          // Two constant flags are written per row; OnResult reads and discards them, so both
          // sides must keep this exact field order.
          pkg.Write(true); pkg.Write(true); }
        rpc.Invoke(ResultRpc, pkg);
      }
    }

    static void OnResult(ZRpc rpc, ZPackage pkg) {
      ZNet znet = ZNet.instance;
      // Accepted only on a client, only from its server connection and only while a request is
      // pending; packets above MaxPacket are dropped unread.
      if (znet == null || !StationCatalogueRules.AcceptServer(
        znet.IsServer(), ReferenceEquals(
        znet.GetServerPeer()?.m_rpc, rpc), Snapshot.Pending) || pkg == null || pkg.Size() > StationCatalogueRules.MaxPacket) return;
      try {
        if (pkg.ReadString() != _request) return;
        int page = pkg.ReadInt(), pageCount = pkg.ReadInt(), rowCount = pkg.ReadInt();
        if (rowCount < 0 || rowCount > StationCatalogueRules.PageSize) return;
        Entry[] rows = new Entry[rowCount];
        for (var i = 0; i < rowCount; i++) {
          rows[i] = new Entry { Id = pkg.ReadZDOID(), Prefab = pkg.ReadInt(),
            Position = pkg.ReadVector3(), Fuel = pkg.ReadSingle() }; pkg.ReadBool(); pkg.ReadBool();
          // Any non-finite coordinate or fuel drops the whole page.
          if (!Finite(rows[i].Position.x) || !Finite(rows[i].Position.y) ||
            !Finite(rows[i].Position.z) || !Finite(rows[i].Fuel)) return;
        }
        // Unread trailing bytes mean the layout does not match, so the page is dropped.
        if (pkg.GetPos() != pkg.Size()) return;
        // A page that Add rejects leaves the snapshot pending until the next request.
        Snapshot.Add(page, pageCount, rows);
      } catch (Exception e) when (e is IOException ||
          e is ArgumentException || e is FormatException ||
          e is OverflowException) {}
    }

    static bool Finite(float value) {
      return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    static class Patches {
      /// <summary>
      /// Each new connection gets the handlers, after EnsureSession has made sure the current ZNet
      /// is the tracked one.
      /// </summary>
      [HarmonyPatch(typeof(ZNet), "OnNewConnection"), HarmonyPostfix]
      static void Connected(ZNetPeer peer) { EnsureSession(); Register(peer); }
      [HarmonyPatch(typeof(ZNet), "OnDestroy"), HarmonyPrefix]
      static void Destroyed(ZNet __instance) { if (ReferenceEquals(_session, __instance)) Clear(); }
      [HarmonyPatch(typeof(ZNet), "Disconnect"), HarmonyPrefix]
      static void Disconnected(ZNetPeer peer) {
        // Unregisters both handlers and forgets the connection's rate-limit entry.
        if (peer?.m_rpc == null || !Registered.Remove(peer.m_rpc)) return;
        peer.m_rpc.Unregister(RequestRpc); peer.m_rpc.Unregister(ResultRpc);
        LastRequest.Remove(peer.m_rpc);
      }
    }
  }
}
