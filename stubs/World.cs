// Host helpers for the stand-in game, not part of its API: start a world with a few of the game's own
// prefabs and the player at the origin, place a piece, load and unload it, and leave the world.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class World
{
    private static readonly Dictionary<int, Func<GameObject>> s_builders = new Dictionary<int, Func<GameObject>>();

    // A dedicated server has no player of its own.
    public static void Start(bool dedicated = false)
    {
        ZNet.instance = new ZNet { m_dedicated = dedicated };
        ZDOMan.instance = new ZDOMan();
        ZNetScene.instance = new ZNetScene();
        ObjectDB.instance = new ObjectDB();
        Chat.instance = new Chat();
        MessageHud.instance = new MessageHud();
        InventoryGui.s_visible = false;
        TextInput.s_visible = false;
        new GameObject("Menu").AddComponent<Menu>();

        AddItem("Club", 1).m_damages.m_blunt = 12f;
        foreach (string item in new[] { "Wood", "Resin", "SurtlingCore", "Coal", "CopperOre", "Copper" }) AddItem(item, 50);
        AddPrefab("smelter", () => BuildSmelter().gameObject);
        AddPrefab("chest", () => Piece("chest").AddComponent<Container>().gameObject);

        if (!dedicated) Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
    }

    private static ItemDrop.ItemData.SharedData AddItem(string name, int maxStack)
    {
        GameObject prefab = new GameObject(name);
        prefab.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(prefab);
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = prefab;
        drop.m_itemData.m_shared.m_name = name;
        drop.m_itemData.m_shared.m_maxStackSize = maxStack;
        ObjectDB.instance.m_items.Add(prefab);
        return drop.m_itemData.m_shared;
    }

    public static ItemDrop Item(string name) { return ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>(); }

    // A builder makes an inactive copy of the piece; the first copy is the prefab, which, like the
    // game's assets, outlasts the world.
    public static void AddPrefab(string name, Func<GameObject> build)
    {
        GameObject prefab = build();
        prefab.name = name;
        UnityEngine.Object.DontDestroyOnLoad(prefab);
        ZNetScene.instance.m_namedPrefabs[name.GetStableHashCode()] = prefab;
        s_builders[name.GetStableHashCode()] = build;
    }

    public static GameObject Piece(string name)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        return go;
    }

    public static Smelter BuildSmelter()
    {
        Smelter smelter = Piece("smelter").AddComponent<Smelter>();
        smelter.m_addWoodSwitch = Child(smelter, "fuel");
        smelter.m_emptyOreSwitch = Child(smelter, "empty");
        smelter.m_fuelItem = Item("Coal");
        smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Item("CopperOre"), m_to = Item("Copper") });
        return smelter;
    }

    private static Switch Child(Smelter smelter, string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(smelter.transform);
        return go.AddComponent<Switch>();
    }

    // A piece built by this player, loaded.
    public static ZDO Place(string prefab, Vector3 position)
    {
        ZDO zdo = ZDOMan.instance.CreateNewZDO(position, prefab.GetStableHashCode());
        zdo.SetOwner(ZDOMan.instance.m_sessionID);
        Load(zdo);
        return zdo;
    }

    public static GameObject Load(ZDO zdo)
    {
        GameObject go = s_builders[zdo.GetPrefab()]();
        go.transform.position = zdo.GetPosition();
        ZNetView view = go.GetComponent<ZNetView>();
        view.m_zdo = zdo;
        ZNetScene.instance.m_instances[zdo] = view;
        go.SetActive(true);
        return go;
    }

    public static void Unload(ZDO zdo)
    {
        if (!ZNetScene.instance.m_instances.TryGetValue(zdo, out ZNetView view)) return;
        ZNetScene.instance.m_instances.Remove(zdo);
        UnityEngine.Object.Destroy(view.gameObject);
    }

    // The player stores items in a loaded chest; false when they do not all fit.
    public static bool Store(Container chest, string item, int amount)
    {
        if (chest.GetInventory().AddItem(item, amount, 1, 0, 0L, "", new Vector2i(-1, -1), false, false, false) == null) return false;
        chest.Save();
        return true;
    }

    // A chest's items as stored on its ZDO, whether or not it is loaded.
    public static Inventory Stored(ZDO chest)
    {
        Container prefab = ZNetScene.instance.GetPrefab(chest.GetPrefab()).GetComponent<Container>();
        Inventory inventory = new Inventory(prefab.m_name, prefab.m_bkg, prefab.m_width, prefab.m_height);
        byte[] data = chest.GetByteArray(ZDOVars.s_items, null);
        if (data != null) inventory.Load(new ZPackage(data));
        return inventory;
    }

    public static GameObject Instance(ZDO zdo)
    {
        return ZNetScene.instance.m_instances.TryGetValue(zdo, out ZNetView view) ? view.gameObject : null;
    }

    // The game shuts its network down, then the scene goes.
    public static void Stop()
    {
        ZNet.instance.Shutdown();
        Frames.UnloadScene();
        ZNet.instance = null;
        ZDOMan.instance = null;
        ZNetScene.instance = null;
        ObjectDB.instance = null;
        Chat.instance = null;
        MessageHud.instance = null;
        Player.m_localPlayer = null;
    }
}
