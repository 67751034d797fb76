// Stand-in for Jotunn's Jotunn.Entities (not the real library): CustomPiece, CustomItem, CustomRecipe, CustomLocalization.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public string PieceTable { get; }

        public CustomPiece(string name, string basePrefabName, PieceConfig config)
        {
            PiecePrefab = Entity.CloneBase(name, basePrefabName, "piece");
            PieceTable = config?.PieceTable ?? PieceTables.Hammer;
            if (!PiecePrefab || config == null) return;
            Piece piece = PiecePrefab.GetComponent<Piece>();
            if (!piece)
            {
                Main.Log.LogWarning($"Piece {name}: base {basePrefabName} has no Piece component");
                return;
            }
            if (config.Name != null) piece.m_name = config.Name;
            if (config.Description != null) piece.m_description = config.Description;
            piece.m_resources = config.Requirements.Select(r => new Piece.Requirement
            {
                m_resItem = Entity.ResolveItem(r.Item, name),
                m_amount = r.Amount,
                m_recover = r.Recover
            }).ToArray();
            if (config.Category != null)
            {
                if (Enum.TryParse(config.Category, true, out Piece.PieceCategory category)) piece.m_category = category;
                else Main.Log.LogWarning($"Piece {name}: unknown category {config.Category}");
            }
        }
    }

    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; set; }

        public CustomItem(string name, string basePrefabName, ItemConfig config)
        {
            ItemPrefab = Entity.CloneBase(name, basePrefabName, "item");
            if (!ItemPrefab) return;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (!ItemDrop)
            {
                Main.Log.LogWarning($"Item {name}: base {basePrefabName} has no ItemDrop component");
                return;
            }
            // Own item data and shared data, so edits never reach the base item or its other clones.
            ItemDrop baseDrop = PrefabManager.Instance.GetPrefab(basePrefabName).GetComponent<ItemDrop>();
            if (ItemDrop.m_itemData == null || ReferenceEquals(ItemDrop.m_itemData, baseDrop.m_itemData))
                ItemDrop.m_itemData = Entity.Copy(baseDrop.m_itemData) ?? new ItemDrop.ItemData();
            if (ItemDrop.m_itemData.m_shared == null || ReferenceEquals(ItemDrop.m_itemData.m_shared, baseDrop.m_itemData?.m_shared))
                ItemDrop.m_itemData.m_shared = Entity.Copy(baseDrop.m_itemData?.m_shared) ?? new ItemDrop.ItemData.SharedData();
            if (ItemDrop.m_itemData.m_dropPrefab == baseDrop.gameObject) ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            if (config == null) return;
            ItemDrop.ItemData.SharedData shared = ItemDrop.m_itemData.m_shared;
            if (config.Name != null) shared.m_name = config.Name;
            if (config.Description != null) shared.m_description = config.Description;
            if (config.StackSize >= 1) shared.m_maxStackSize = config.StackSize;
            Recipe = new CustomRecipe(name, ItemDrop, config);
        }
    }

    public class CustomRecipe
    {
        public Recipe Recipe { get; }
        private readonly string craftingStation;
        private readonly string[] requirementItems;

        internal CustomRecipe(string itemName, ItemDrop output, ItemConfig config)
        {
            Recipe = ScriptableObject.CreateInstance<Recipe>();
            Recipe.name = "Recipe_" + itemName;
            Recipe.m_item = output;
            Recipe.m_amount = config.Amount;
            Recipe.m_enabled = true;
            Recipe.m_minStationLevel = 1;
            craftingStation = config.CraftingStation;
            requirementItems = config.Requirements.Select(r => r.Item).ToArray();
            Recipe.m_craftingStation = Entity.ResolveStation(craftingStation);
            Recipe.m_resources = config.Requirements.Select(r => new Piece.Requirement
            {
                m_resItem = Entity.ResolveItem(r.Item, null),
                m_amount = r.Amount,
                m_amountPerLevel = r.AmountPerLevel,
                m_recover = true
            }).ToArray();
        }

        // Fills only what is still unset; references set by the mod are kept.
        internal void ResolveMissing(ItemDrop output)
        {
            if (!Recipe.m_item) Recipe.m_item = output;
            if (!Recipe.m_craftingStation && !string.IsNullOrEmpty(craftingStation)) Recipe.m_craftingStation = Entity.ResolveStation(craftingStation);
            if (Recipe.m_resources == null) return;
            for (int i = 0; i < Recipe.m_resources.Length && i < requirementItems.Length; i++)
                if (Recipe.m_resources[i] != null && !Recipe.m_resources[i].m_resItem)
                    Recipe.m_resources[i].m_resItem = Entity.ResolveItem(requirementItems[i], null);
        }
    }

    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> languages = new Dictionary<string, Dictionary<string, string>>();
        public BepInPlugin SourceMod { get; }

        internal CustomLocalization(BepInPlugin sourceMod) => SourceMod = sourceMod;

        public void AddTranslation(ref string language, ref string token, string translation)
        {
            if (string.IsNullOrEmpty(language) || string.IsNullOrEmpty(token)) return;
            if (!languages.TryGetValue(language, out var words)) languages[language] = words = new Dictionary<string, string>();
            words[Strip(token)] = translation;
        }

        // Current language (PlayerPrefs "language"), then English, then the game's Localization, then "[token]".
        public string TryTranslate(string token)
        {
            string key = Strip(token ?? "");
            string language = PlayerPrefs.GetString("language", "English");
            if (Lookup(language, key, out string text) || Lookup("English", key, out text)) return text;
            string game = LocalizationManager.GameLocalize("$" + key);
            return game != null && game != "$" + key && game != "[" + key + "]" ? game : "[" + key + "]";
        }

        // The words for a language, English where it has none.
        internal Dictionary<string, string> Words(string language)
        {
            var words = languages.TryGetValue("English", out var english) ? new Dictionary<string, string>(english) : new Dictionary<string, string>();
            if (language != "English" && languages.TryGetValue(language, out var own))
                foreach (var word in own) words[word.Key] = word.Value;
            return words;
        }

        private bool Lookup(string language, string key, out string text)
        {
            text = null;
            return languages.TryGetValue(language, out var words) && words.TryGetValue(key, out text) && text != null;
        }

        private static string Strip(string token) => token.StartsWith("$", StringComparison.Ordinal) ? token.Substring(1) : token;
    }

    internal static class Entity
    {
        private static readonly MethodInfo MemberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static GameObject CloneBase(string name, string basePrefabName, string kind)
        {
            if (string.IsNullOrEmpty(name))
            {
                Main.Log.LogError($"Cannot create a custom {kind} without a name");
                return null;
            }
            if (PrefabManager.Instance.Prefabs.TryGetValue(name, out GameObject existing) && existing)
            {
                Main.Log.LogError($"Cannot create custom {kind} {name}: a custom prefab of that name exists");
                return null;
            }
            GameObject basePrefab = PrefabManager.Instance.GetPrefab(basePrefabName);
            if (!basePrefab)
            {
                Main.Log.LogError($"Cannot create custom {kind} {name}: base prefab {basePrefabName} not found");
                return null;
            }
            return PrefabManager.Instance.CreateClone(name, basePrefab);
        }

        internal static ItemDrop ResolveItem(string item, string piece)
        {
            ItemDrop drop = PrefabManager.Instance.GetPrefab(item)?.GetComponent<ItemDrop>();
            if (!drop && piece != null) Main.Log.LogWarning($"Piece {piece}: requirement {item} is not an item");
            return drop;
        }

        internal static CraftingStation ResolveStation(string name)
            => string.IsNullOrEmpty(name) ? null : PrefabManager.Instance.GetPrefab(name)?.GetComponentInChildren<CraftingStation>(true);

        // A shallow copy with its own arrays and lists.
        internal static T Copy<T>(T source) where T : class
        {
            if (source == null) return null;
            var copy = (T)MemberwiseClone.Invoke(source, null);
            foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                object value = field.GetValue(copy);
                if (value is Array array) field.SetValue(copy, array.Clone());
                else if (value != null && field.FieldType.IsGenericType && field.FieldType.GetGenericTypeDefinition() == typeof(List<>))
                    field.SetValue(copy, Activator.CreateInstance(field.FieldType, value));
            }
            return copy;
        }
    }
}
