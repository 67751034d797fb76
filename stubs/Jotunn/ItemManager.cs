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

        private readonly Dictionary<string, CustomItem> items = new Dictionary<string, CustomItem>();

        internal static void ResetState() => instance = null;

        internal static void InvokeOnItemsRegistered(bool menu)
        {
            if (menu) OnItemsRegisteredFejd.SafeInvoke();
            else OnItemsRegistered.SafeInvoke();
        }

        // By prefab name, refused when that name is already added; into the live ObjectDB at once.
        public bool AddItem(CustomItem customItem)
        {
            if (!items.TryAdd(customItem.ItemPrefab.name, customItem)) return false;
            PrefabManager.Instance.Register(customItem.ItemPrefab, BepInExUtils.GetSourceModMetadata());
            if (ObjectDB.instance) RegisterInObjectDB(ObjectDB.instance, customItem);
            return true;
        }

        public CustomItem GetItem(string itemName) => items.GetValueOrDefault(itemName);

        // Into the live ObjectDB at once; adding the same prefab again changes nothing.
        public void RegisterItemInObjectDB(GameObject prefab) => RegisterItemInObjectDB(ObjectDB.instance, prefab);

        private static void RegisterItemInObjectDB(ObjectDB db, GameObject prefab)
        {
            if (!db.m_items.Contains(prefab)) db.m_items.Add(prefab);
        }

        internal void RegisterAllInObjectDB(ObjectDB db)
        {
            foreach (CustomItem item in items.Values) RegisterInObjectDB(db, item);
        }

        private static void RegisterInObjectDB(ObjectDB db, CustomItem item)
        {
            RegisterItemInObjectDB(db, item.ItemPrefab);
            if (item.Recipe == null) return;
            item.Recipe.ResolveMissing();
            if (!db.m_recipes.Contains(item.Recipe.Recipe)) db.m_recipes.Add(item.Recipe.Recipe);
        }
    }
}
