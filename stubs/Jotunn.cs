// Stand-in for the Jotunn library (Jotunn, Jotunn.Managers, Jotunn.Configs, Jotunn.Entities): a custom
// item cloned from one of the game's item prefabs, added to ObjectDB with its recipe. The host's part
// raises OnVanillaPrefabsAvailable once the game's prefabs are ready.
using System;
using System.Linq;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }

    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig ItemConfig { get; }

        // A clone of the base item with item data of its own; without the base, ItemDrop is null.
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemConfig = itemConfig;
            GameObject source = ObjectDB.instance.GetItemPrefab(basePrefabName);
            if (source == null) return;

            ItemPrefab = new GameObject(name);
            ItemPrefab.SetActive(false);
            ItemDrop = ItemPrefab.AddComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData baseShared = source.GetComponent<ItemDrop>().m_itemData.m_shared;
            ItemDrop.m_itemData = source.GetComponent<ItemDrop>().m_itemData.Clone();
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            ItemDrop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData();
            foreach (FieldInfo field in typeof(ItemDrop.ItemData.SharedData).GetFields()) field.SetValue(ItemDrop.m_itemData.m_shared, field.GetValue(baseShared));
            if (itemConfig.Name != null) ItemDrop.m_itemData.m_shared.m_name = itemConfig.Name;
            if (itemConfig.Description != null) ItemDrop.m_itemData.m_shared.m_description = itemConfig.Description;
        }
    }
}

namespace Jotunn.Managers
{
    public static class PrefabManager
    {
        public static event Action OnVanillaPrefabsAvailable;

        // Host: the game's prefabs are ready.
        public static void RaiseVanillaPrefabsAvailable()
        {
            if (OnVanillaPrefabsAvailable != null) OnVanillaPrefabsAvailable();
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        /// <summary>
        /// Adds the prefab and recipe to ObjectDB.instance at once; Jotunn instead keeps the item
        /// and registers it when the game's ObjectDB loads.
        /// </summary>
        public bool AddItem(CustomItem customItem)
        {
            if (customItem.ItemDrop == null) return false;
            ObjectDB.instance.m_items.Add(customItem.ItemPrefab);
            ObjectDB.instance.m_recipes.Add(new Recipe
            {
                m_item = customItem.ItemDrop,
                m_craftingStation = customItem.ItemConfig.CraftingStation,
                m_resources = customItem.ItemConfig.Requirements
                    .Select(r => new Recipe.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>(), m_amount = r.Amount })
                    .ToArray()
            });
            return true;
        }
    }
}
