// Stand-in for the game's items, inventories and chests (ItemDrop, Inventory, Container, ObjectDB,
// Recipe, HitData): only what src/ calls and what the host's part needs to fill a chest. A chest keeps
// its items in its ZDO's s_items bytes, which a loaded chest reads on load and writes on Save.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public struct DamageTypes
    {
        public float m_blunt;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        // The copy shares its SharedData, as an item's copies do in the game.
        public ItemData Clone() { return (ItemData)MemberwiseClone(); }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public int m_maxQuality = 1;
            public bool m_useDurability = true;
            public HitData.DamageTypes m_damages;
            public int m_toolTier;
        }
    }
}

public class Recipe
{
    public ItemDrop m_item;
    public string m_craftingStation;
    public Requirement[] m_resources;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount;
    }
}

public class ObjectDB
{
    public static ObjectDB instance;

    public readonly List<GameObject> m_items = new List<GameObject>();
    public readonly List<Recipe> m_recipes = new List<Recipe>();

    public GameObject GetItemPrefab(string name) { return m_items.Find(item => item.name == name); }
}

// Width x height slots, one stack a slot.
public class Inventory
{
    private readonly int m_slots;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h) { m_slots = w * h; }

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        int max = drop.m_itemData.m_shared.m_maxStackSize;
        int room = (m_slots - m_inventory.Count) * max;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_dropPrefab.name == prefab.name) room += Math.Max(0, max - item.m_stack);
        }
        return room >= (stack < 0 ? drop.m_itemData.m_stack : stack);
    }

    // Fills the stacks of that item first, then free slots; gives null, adding nothing, when the
    // whole amount does not fit. The last two flags are passed by src/ and not used here.
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool pickedUp, bool flag2, bool flag3)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null || !CanAddItem(prefab, stack)) return null;
        ItemDrop.ItemData last = null;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (stack == 0) break;
            if (item.m_dropPrefab != prefab) continue;
            int n = Math.Min(stack, item.m_shared.m_maxStackSize - item.m_stack);
            if (n <= 0) continue;
            item.m_stack += n;
            stack -= n;
            last = item;
        }
        while (stack > 0)
        {
            last = NewItem(prefab, Math.Min(stack, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize));
            stack -= last.m_stack;
            m_inventory.Add(last);
        }
        return last;
    }

    private static ItemDrop.ItemData NewItem(GameObject prefab, int stack)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack;
        item.m_dropPrefab = prefab;
        return item;
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab.name);
            pkg.Write(item.m_stack);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(pkg.ReadString());
            int stack = pkg.ReadInt();
            if (prefab != null) m_inventory.Add(NewItem(prefab, stack));
        }
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public Sprite m_bkg;
    public int m_width = 5;
    public int m_height = 2;
    public ZNetView m_nview;
    private Inventory m_inventory;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_items, null);
        if (data != null) m_inventory.Load(new ZPackage(data));
    }

    public Inventory GetInventory() { return m_inventory; }

    // Another player has it open.
    public bool IsInUse() { return m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1; }

    public void Save()
    {
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return m_name + (m_inventory.GetAllItems().Count == 0 ? " ( empty )" : "") + "\n[<color=yellow><b>E</b></color>] Open";
    }
}
