// Stand-in for the game: the host's helpers (not game API) that set up a small world for the example and tests.
using System;
using System.Collections.Generic;
using UnityEngine;

public static partial class GameHost
{
    public static GameObject s_main;
    public static long s_sessionID = 7001L;

    // One call: object manager, network, scene, zones, item database, game, HUD, minimap, camera, console and the inventory window.
    // Each start is a new session, so object ids of an earlier world never name objects of this one.
    public static GameObject StartWorld()
    {
        new ZDOMan(++s_sessionID);
        s_main = new GameObject("_GameMain");
        s_main.AddComponent<ZNet>();
        s_main.AddComponent<ZNetScene>();
        s_main.AddComponent<ZoneSystem>();
        s_main.AddComponent<ObjectDB>();
        s_main.AddComponent<Game>();
        s_main.AddComponent<EnvMan>();
        s_main.AddComponent<MessageHud>();
        s_main.AddComponent<Console>();
        new GameObject("Hud", typeof(RectTransform)).AddComponent<Hud>();
        new GameObject("Minimap", typeof(RectTransform)).AddComponent<Minimap>();
        new GameObject("InventoryGui", typeof(RectTransform), typeof(Canvas)).AddComponent<InventoryGui>();
        GameObject camera = new GameObject("Main Camera");
        camera.tag = "MainCamera";
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();
        return s_main;
    }

    // Destroys every object and clears the game's static state.
    public static void StopWorld()
    {
        Host.UnloadScene();
        ZDOMan.instance = null;
        Player.m_localPlayer = null;
        ItemDrop.s_instances.Clear();
        Piece.m_allPieces.Clear();
        PrivateArea.m_allAreas.Clear();
        Character.s_characters.Clear();
        Player.s_players.Clear();
        ZInput.s_held.Clear();
        ZRpc.s_pending.Clear();
        Game.m_worldLevel = 0;
        s_main = null;
    }

    // Instantiates a prefab at a place, its ZDO there too, and activates it.
    public static GameObject Spawn(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        GameObject go = UnityEngine.Object.Instantiate(prefab, position, rotation);
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            view.GetZDO().SetPosition(position);
            view.GetZDO().SetRotation(rotation);
        }
        go.SetActive(true);
        return go;
    }

    static void Register(GameObject prefab)
    {
        if (ZNetScene.instance != null) ZNetScene.instance.m_prefabs.Add(prefab);
    }

    // An item prefab (inactive template) in the ObjectDB and the scene.
    public static ItemDrop MakeItem(string prefabName, string token, int maxStack = 1, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material)
    {
        var go = new GameObject(prefabName);
        go.SetActive(false);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = token;
        shared.m_maxStackSize = maxStack;
        shared.m_itemType = type;
        drop.m_itemData.m_dropPrefab = go;
        if (ObjectDB.instance != null) ObjectDB.instance.m_items.Add(go);
        Register(go);
        return drop;
    }

    public static Piece.Requirement Req(ItemDrop item, int amount, int amountPerLevel = 1) =>
        new Piece.Requirement { m_resItem = item, m_amount = amount, m_amountPerLevel = amountPerLevel };

    // A recipe in the ObjectDB, known to the local player when there is one.
    public static Recipe AddRecipe(ItemDrop item, int amount, CraftingStation station, params Piece.Requirement[] resources)
    {
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item.name;
        recipe.m_item = item;
        recipe.m_amount = amount;
        recipe.m_craftingStation = station;
        recipe.m_resources = resources;
        if (ObjectDB.instance != null) ObjectDB.instance.m_recipes.Add(recipe);
        if (Player.m_localPlayer != null) Player.m_localPlayer.AddKnownRecipe(recipe);
        return recipe;
    }

    // A buildable piece prefab (inactive template) with a networked view.
    public static Piece MakePiece(string prefabName, string token, CraftingStation station, params Piece.Requirement[] resources)
    {
        var go = new GameObject(prefabName);
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_craftingStation = station;
        piece.m_resources = resources;
        Register(go);
        return piece;
    }

    // The local player at a place, with the profile's id and name.
    public static Player SpawnPlayer(Vector3 position)
    {
        var go = new GameObject("Player");
        go.SetActive(false);
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        Player player = go.AddComponent<Player>();
        PlayerProfile profile = Game.instance == null ? null : Game.instance.GetPlayerProfile();
        if (profile != null) { player.m_playerID = profile.GetPlayerID(); player.m_playerName = profile.GetName(); }
        go.SetActive(true);
        ZNetView view = go.GetComponent<ZNetView>();
        if (view.IsValid()) view.GetZDO().Set(ZDOVars.s_playerID, player.m_playerID);
        player.SetLocalPlayer();
        if (ObjectDB.instance != null) foreach (Recipe recipe in ObjectDB.instance.m_recipes) player.AddKnownRecipe(recipe);
        return player;
    }

    // A chest placed by the local player, filled with (prefab name, amount) pairs.
    public static Container SpawnContainer(Vector3 position, int width = 3, int height = 2, params (string prefab, int amount)[] items)
    {
        var go = new GameObject("piece_chest");
        go.SetActive(false);
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = "$piece_chest";
        Container chest = go.AddComponent<Container>();
        chest.m_width = width;
        chest.m_height = height;
        go.SetActive(true);
        if (Player.m_localPlayer != null) piece.SetCreator(Player.m_localPlayer.GetPlayerID());
        foreach ((string prefab, int amount) in items)
            chest.GetInventory().AddItem(prefab, amount, 1, 0, 0L, "");
        return chest;
    }
}
