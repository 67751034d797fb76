// Stand-in for Jotunn's Jotunn.Managers.ItemManager (not the real library): custom items and their recipes in ObjectDB.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Utils;
using UnityEngine;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        private static ItemManager instance;
        public static ItemManager Instance => instance ??= new ItemManager();

        public static event Action OnItemsRegisteredFejd;
        public static event Action OnItemsRegistered;

        internal readonly Dictionary<string, CustomItem> Items = new Dictionary<string, CustomItem>();

        internal static void ResetState() => instance = null;

        internal static void InvokeOnItemsRegistered(bool menu)
        {
            if (menu) OnItemsRegisteredFejd.SafeInvoke();
            else OnItemsRegistered.SafeInvoke();
        }

        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || !customItem.ItemPrefab || !customItem.ItemPrefab.GetComponent<ItemDrop>())
            {
                Main.Log.LogError("Cannot add an item without a prefab holding an ItemDrop");
                return false;
            }
            string name = customItem.ItemPrefab.name;
            if (Items.ContainsKey(name))
            {
                Main.Log.LogWarning($"Item {name} already added");
                return false;
            }
            if (!PrefabManager.Instance.Register(customItem.ItemPrefab, BepInExUtils.GetSourceModMetadata())) return false;
            Items[name] = customItem;
            if (ObjectDB.instance) RegisterInObjectDB(ObjectDB.instance, customItem);
            return true;
        }

        public CustomItem GetItem(string itemName) => itemName != null && Items.TryGetValue(itemName, out CustomItem item) ? item : null;

        // Into the live ObjectDB at once; adding the same prefab again changes nothing.
        public void RegisterItemInObjectDB(GameObject prefab) => RegisterItemInObjectDB(ObjectDB.instance, prefab);

        private static void RegisterItemInObjectDB(ObjectDB db, GameObject prefab)
        {
            if (!db) { Main.Log.LogWarning($"No ObjectDB to register {(prefab ? prefab.name : "null")} in"); return; }
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop) { Main.Log.LogError("Cannot register a prefab without ItemDrop in ObjectDB"); return; }
            if (drop.m_itemData != null && !drop.m_itemData.m_dropPrefab) drop.m_itemData.m_dropPrefab = prefab;
            GameObject existing = db.GetItemPrefab(prefab.name);
            if (existing && existing != prefab) { Main.Log.LogWarning($"ObjectDB already holds another {prefab.name}"); return; }
            if (!db.m_items.Contains(prefab)) db.m_items.Add(prefab);
            if (ZNetScene.instance && !ZNetScene.instance.m_prefabs.Contains(prefab)) ZNetScene.instance.m_prefabs.Add(prefab);
        }

        internal void RegisterAllInObjectDB(ObjectDB db)
        {
            foreach (CustomItem item in Items.Values) RegisterInObjectDB(db, item);
        }

        private void RegisterInObjectDB(ObjectDB db, CustomItem item)
        {
            if (!item.ItemPrefab) return;
            RegisterItemInObjectDB(db, item.ItemPrefab);
            if (item.Recipe?.Recipe == null) return;
            item.Recipe.ResolveMissing(item.ItemDrop);
            if (!db.m_recipes.Contains(item.Recipe.Recipe)) db.m_recipes.Add(item.Recipe.Recipe);
        }
    }
}
