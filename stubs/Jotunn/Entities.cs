// Stand-in for Jotunn's Jotunn.Entities (not the real library): CustomPiece, CustomItem, CustomRecipe, CustomLocalization.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public string PieceTable { get; }

        public CustomPiece(string name, string basePrefabName, PieceConfig config)
        {
            PiecePrefab = Entity.CloneBase(name, basePrefabName);
            PieceTable = config.PieceTable;
            Piece piece = PiecePrefab.GetComponent<Piece>();
            piece.m_name = config.Name;
            piece.m_description = config.Description;
            piece.m_resources = config.Requirements.Select(r => new Piece.Requirement
            {
                m_resItem = Entity.ResolveItem(r.Item),
                m_amount = r.Amount,
                m_recover = true
            }).ToArray();
            // Only the game's own category names parse here, and a null Category throws; Jotunn
            // also accepts new category names and leaves the category alone when none is set.
            piece.m_category = Enum.Parse<Piece.PieceCategory>(config.Category, true);
        }
    }

    // The clone's item and shared data are its own: Instantiate copies them with the prefab.
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; }

        public CustomItem(string name, string basePrefabName, ItemConfig config)
        {
            ItemPrefab = Entity.CloneBase(name, basePrefabName);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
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
        private readonly string[] requirementItems;

        internal CustomRecipe(string itemName, ItemDrop output, ItemConfig config)
        {
            Recipe = ScriptableObject.CreateInstance<Recipe>();
            Recipe.name = "Recipe_" + itemName;
            Recipe.m_item = output;
            Recipe.m_amount = config.Amount;
            Recipe.m_enabled = true;
            Recipe.m_minStationLevel = 1;
            requirementItems = config.Requirements.Select(r => r.Item).ToArray();
            Recipe.m_craftingStation = PrefabManager.Instance.GetPrefab(config.CraftingStation)?.GetComponentInChildren<CraftingStation>(true);
            Recipe.m_resources = config.Requirements.Select(r => new Piece.Requirement
            {
                m_resItem = Entity.ResolveItem(r.Item),
                m_amount = r.Amount,
                m_recover = true
            }).ToArray();
        }

        // Requirement items added after the recipe was made; items set by the mod are kept.
        internal void ResolveMissing()
        {
            for (int i = 0; i < Recipe.m_resources.Length; i++)
                if (!Recipe.m_resources[i].m_resItem) Recipe.m_resources[i].m_resItem = Entity.ResolveItem(requirementItems[i]);
        }
    }

    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> languages = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(ref string language, ref string token, string translation)
        {
            if (!languages.TryGetValue(language, out var words)) languages[language] = words = new Dictionary<string, string>();
            words[Strip(token)] = translation;
        }

        // Current language (PlayerPrefs "language"), then English, then "[token]".
        public string TryTranslate(string token)
        {
            foreach (string language in new[] { PlayerPrefs.GetString("language", "English"), "English" })
                if (languages.TryGetValue(language, out var words) && words.TryGetValue(Strip(token), out string text)) return text;
            return "[" + Strip(token) + "]";
        }

        // The words for a language, English where it has none.
        internal Dictionary<string, string> Words(string language)
        {
            var words = languages.TryGetValue("English", out var english) ? new Dictionary<string, string>(english) : new Dictionary<string, string>();
            if (languages.TryGetValue(language, out var own))
                foreach (var word in own) words[word.Key] = word.Value;
            return words;
        }

        private static string Strip(string token) => token.StartsWith("$", StringComparison.Ordinal) ? token.Substring(1) : token;
    }

    internal static class Entity
    {
        internal static GameObject CloneBase(string name, string basePrefabName)
            => PrefabManager.Instance.CreateClone(name, PrefabManager.Instance.GetPrefab(basePrefabName));

        internal static ItemDrop ResolveItem(string item) => PrefabManager.Instance.GetPrefab(item)?.GetComponent<ItemDrop>();
    }
}
