// Stand-in for the game: the host's helpers (not game API) that place stations and pieces in the world.
using System;
using UnityEngine;

// Each helper builds the object inactive (a ZNetView, a Piece placed by the local player, the component),
// sets its fields, registers a same-built prefab under the name in ZNetScene, then activates it so Awake runs.
public static partial class StationHost
{
    public static T Place<T>(string prefab, Vector3 pos, Action<T> setup) where T : Component
    {
        T Build(bool live)
        {
            var go = new GameObject(prefab);
            go.SetActive(false);
            go.transform.position = pos;
            go.AddComponent<ZNetView>();
            var piece = go.AddComponent<Piece>();
            piece.m_name = "$" + prefab;
            T component = go.AddComponent<T>();
            setup?.Invoke(component);
            if (!live) return component;
            go.SetActive(true);
            piece.SetCreator(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 1L);
            return component;
        }
        if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(prefab) == null)
            ZNetScene.instance.m_prefabs.Add(Build(false).gameObject);
        return Build(true);
    }

    static Transform Point(Component component, string name) => Stations.Child<Transform>(component.transform, name);

    public static CraftingStation Station(string prefab, Vector3 pos, string name, bool upgrader = false, float buildRange = 20f)
        => Place<CraftingStation>(prefab, pos, s => { s.m_name = name; s.m_upgrader = upgrader; s.m_buildRange = buildRange; });

    public static StationExtension Extension(string prefab, Vector3 pos, CraftingStation kind, float maxDistance = 5f)
        => Place<StationExtension>(prefab, pos, e => { e.m_craftingStation = kind; e.m_maxStationDistance = maxDistance; });

    public static Smelter Smelter(string prefab, Vector3 pos, ItemDrop fuel, int maxOre, int maxFuel, float secPerProduct,
        params Smelter.ItemConversion[] conversions)
        => Place<Smelter>(prefab, pos, s =>
        {
            s.m_name = "$" + prefab;
            s.m_fuelItem = fuel;
            s.m_maxOre = maxOre;
            s.m_maxFuel = maxFuel;
            s.m_secPerProduct = secPerProduct;
            s.m_conversion.AddRange(conversions);
            s.m_outputPoint = Point(s, "output");
            s.m_enabledObject = Point(s, "enabled").gameObject;
        });

    public static CookingStation Cooking(string prefab, Vector3 pos, int slots, ItemDrop fuel, int maxFuel, bool requireFire,
        params CookingStation.ItemConversion[] conversions)
        => Place<CookingStation>(prefab, pos, s =>
        {
            s.m_name = "$" + prefab;
            s.m_slots = new Transform[slots];
            for (int i = 0; i < slots; i++) s.m_slots[i] = Point(s, "slot" + i);
            s.m_useFuel = fuel != null;
            s.m_fuelItem = fuel;
            s.m_maxFuel = maxFuel;
            s.m_requireFire = requireFire;
            s.m_conversion.AddRange(conversions);
            s.m_spawnPoint = Point(s, "spawn");
        });

    public static Fermenter Fermenter(Vector3 pos, float duration, params Fermenter.ItemConversion[] conversions)
        => Place<Fermenter>("fermenter", pos, f =>
        {
            f.m_fermentationDuration = duration;
            f.m_conversion.AddRange(conversions);
            f.m_outputPoint = Point(f, "output");
        });

    public static Beehive Beehive(Vector3 pos, ItemDrop honey, int maxHoney, float secPerUnit)
        => Place<Beehive>("piece_beehive", pos, b =>
        {
            b.m_honeyItem = honey;
            b.m_maxHoney = maxHoney;
            b.m_secPerUnit = secPerUnit;
            b.m_spawnPoint = Point(b, "spawn");
        });

    public static SapCollector Sap(Vector3 pos, ItemDrop item, float secPerUnit, int maxLevel)
        => Place<SapCollector>("piece_sapcollector", pos, s =>
        {
            s.m_spawnItem = item;
            s.m_secPerUnit = secPerUnit;
            s.m_maxLevel = maxLevel;
            s.m_spawnPoint = Point(s, "spawn");
        });

    public static Fireplace Fire(string prefab, Vector3 pos, ItemDrop fuel, float maxFuel, float startFuel, float secPerFuel)
        => Place<Fireplace>(prefab, pos, f =>
        {
            f.m_name = "$" + prefab;
            f.m_fuelItem = fuel;
            f.m_maxFuel = maxFuel;
            f.m_initialFuel = startFuel;
            f.m_secondsPerFuel = secPerFuel;
            f.m_enabledObject = Point(f, "enabled").gameObject;
            f.m_smoke = Point(f, "smoke").gameObject.AddComponent<SmokeSpawner>();
        });

    public static ShieldGenerator Shield(Vector3 pos, ItemDrop fuel, int maxFuel, float fuelPerDamage)
        => Place<ShieldGenerator>("piece_shieldgenerator", pos, s =>
        {
            s.m_fuelKinds.Add(fuel);
            s.m_maxFuel = maxFuel;
            s.m_fuelPerDamage = fuelPerDamage;
        });

    public static Door Door(string prefab, Vector3 pos, ItemDrop key = null)
        => Place<Door>(prefab, pos, d => { d.m_keyItem = key; d.m_checkGuardStone = true; });

    public static WearNTear Wear(string prefab, Vector3 pos, WearNTear.MaterialType material, float health = 100f)
        => Place<WearNTear>(prefab, pos, w => { w.m_materialType = material; w.m_health = health; });

    // A tamed creature (not a piece) that eats the given items.
    public static Tameable Tame(string prefab, Vector3 pos, float fedDuration, params ItemDrop[] eats)
    {
        var go = new GameObject(prefab);
        go.SetActive(false);
        go.transform.position = pos;
        go.AddComponent<ZNetView>();
        go.AddComponent<MonsterAI>().m_consumeItems.AddRange(eats);
        var tame = go.AddComponent<Tameable>();
        tame.m_fedDuration = fedDuration;
        go.SetActive(true);
        tame.Tame();
        return tame;
    }
}
