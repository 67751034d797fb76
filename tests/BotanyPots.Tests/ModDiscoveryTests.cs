/*
 * Tests how Botany Pots finds another plug-in's items and gives them seed items and recipes, using
 * a small test plug-in that registers through Jotunn. Each test writes the ModDiscovery settings,
 * and optionally a tier overrides file, then fills the test plug-in's static item lists and
 * launches. The mod writes ModScanReport.csv, which Report parses into rows keyed by prefab, and
 * Recipe reads a seed's crafting recipe back from ObjectDB. A menu pass scans the items registered
 * before a world loads. Entering the world scans again, re-evaluating tiers with the world's
 * recipes and picking up late items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BotanyPotsHost;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValheimBotanyPots;
using Xunit;
using Kind = ItemDrop.ItemData.ItemType;

namespace BotanyPots.Tests
{
    // Another plug-in beside Botany Pots: it adds its items through Jotunn once vanilla prefabs exist,
    // and late items (plus its world-only recipe changes) as the world's items register.
    [BepInPlugin(Guid, "More Metals", "1.0.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public sealed class MoreMetalsPlugin : BaseUnityPlugin
    {
        public const string Guid = "botanytest.moremetals";
        /// <summary>
        /// Static so each test can fill the list before the plug-in is created; Needs, when given,
        /// becomes a workbench recipe with two of each named item.
        /// </summary>
        internal static (string Name, Kind Type, int Stack, string[] Needs)[] Items = { };
        /// <summary>
        /// ZNetSceneOnly names become bare prefabs that never reach ObjectDB, while LateItems are
        /// added only once the world's items have registered.
        /// </summary>
        internal static string[] ZNetSceneOnly = { }, LateItems = { };
        /// <summary>
        /// Called with the world's ObjectDB after the late items are added, so it can change
        /// recipes that exist only in the world.
        /// </summary>
        internal static Action<ObjectDB> WorldRecipes;

        private void Awake()
        {
            // Items are added only when Jotunn raises these events, not in Awake itself.
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
            ItemManager.OnItemsRegistered += AddLateItems;
        }

        private void OnDestroy()
        {
            // These events are static, so both handlers are removed to keep a destroyed instance
            // from adding its items again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
            ItemManager.OnItemsRegistered -= AddLateItems;
        }

        private void AddItems()
        {
            foreach (var (name, type, stack, needs) in Items) ItemManager.Instance.AddItem(Make(name, type, stack, needs));
            // AddPrefab registers only the prefab, which the scan reports as
            // DEFERRED:not-in-ObjectDB.
            foreach (string name in ZNetSceneOnly) PrefabManager.Instance.AddPrefab(Make(name, Kind.Material, 50, null).ItemPrefab);
        }

        private void AddLateItems()
        {
            foreach (string name in LateItems) ItemManager.Instance.AddItem(Make(name, Kind.Material, 50, null));
            // Runs after the late items are in, so recipe changes can refer to them as well as to
            // the earlier items.
            WorldRecipes?.Invoke(ObjectDB.instance);
        }

        private static CustomItem Make(string name, Kind type, int stack, string[] needs)
        {
            // A null config gives the item no recipe, so items without Needs have no producing
            // recipe to take a tier from.
            Jotunn.Configs.ItemConfig config = null;
            if (needs != null)
            {
                config = new Jotunn.Configs.ItemConfig { CraftingStation = "piece_workbench" };
                foreach (string need in needs) config.AddRequirement(need, 2);
            }
            // Every item is cloned from the vanilla Iron prefab, and its shared data is then
            // overwritten so that the scan sees the chosen token name, type and stack size.
            var item = new CustomItem(name, "Iron", config);
            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_name = "$item_" + name.ToLowerInvariant();
            shared.m_itemType = type;
            shared.m_maxStackSize = stack;
            return item;
        }
    }

    public sealed class ModDiscoveryTests : GameTest
    {
        string BotanyDir => Path.Combine(ConfigPath, "BotanyPots");

        void Configure(string modDiscovery, string overrides = null)
        {
            Directory.CreateDirectory(BotanyDir);
            // Deep tracing is switched on in every test alongside the given ModDiscovery lines;
            // the overrides file is written, with its Prefab;Tier header, only when rows are
            // given.
            File.WriteAllText(Path.Combine(ConfigPath, BotanyPotsPlugin.GUID + ".cfg"), "[ModDiscovery]\n" + modDiscovery + "\n[Diagnostics]\nDeepTraceEnabled = true\n");
            if (overrides != null) File.WriteAllText(Path.Combine(BotanyDir, "TierOverrides.csv"), "Prefab;Tier\n" + overrides + "\n");
        }

        // Report rows by prefab: Prefab;Mod;ItemType;Tier;Confidence;SeedPrefab;Ingredients;Evidence;Status
        Dictionary<string, string[]> Report() => File.ReadAllLines(Path.Combine(BotanyDir, "ModScanReport.csv")).Skip(1)
            .Select(line => line.Trim('"').Split("\";\"")).ToDictionary(r => r[0]);

        static string Recipe(string seed)
        {
            // Single fails the test when the seed has no recipe or more than one, so a duplicated
            // registration shows up here; the recipe must also name a crafting station.
            var recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item && r.m_item.name == seed);
            Assert.NotNull(recipe.m_craftingStation);
            // Each requirement reads as "Name xAmount", joined with " + ", e.g. "Glimmer x8 + Iron
            // x9".
            return string.Join(" + ", recipe.m_resources.Select(r => r.m_resItem.name + " x" + r.m_amount));
        }

        public ModDiscoveryTests()
        {
            // xUnit makes a new instance for every test, but these fields are static, so each test
            // starts with empty lists and no world hook.
            MoreMetalsPlugin.Items = new (string, Kind, int, string[])[0];
            MoreMetalsPlugin.ZNetSceneOnly = MoreMetalsPlugin.LateItems = new string[0];
            MoreMetalsPlugin.WorldRecipes = null;
        }

        void Start(params (string, Kind, int, string[])[] items)
        {
            // Launch goes on into the world, which is why the rows read after Start carry
            // world-pass statuses.
            MoreMetalsPlugin.Items = items;
            Launch(typeof(MoreMetalsPlugin));
        }

        [Fact]
        public void Menu_and_world_passes_give_seeds_for_another_plugins_materials_and_trophies()
        {
            Configure("UnknownTier = 3");
            // A material, a trophy and a one-handed weapon cover two seeded types and one excluded
            // type.
            MoreMetalsPlugin.Items = new (string, Kind, int, string[])[] { ("Glimmer", Kind.Material, 50, null),
                ("TrophyGlimmerWraith", Kind.Trophy, 20, null), ("GlimmerSword", Kind.OneHandedWeapon, 1, null) };
            MoreMetalsPlugin.ZNetSceneOnly = new[] { "GlimmerDust" };
            MoreMetalsPlugin.LateItems = new[] { "GlimmerShard" };
            // In the world the plug-in smelts Glimmer from Black metal and drops the trophy seed's recipe.
            MoreMetalsPlugin.WorldRecipes = db =>
            {
                // A recipe from BlackMetal exists only in the world and lifts Glimmer to T4 on the
                // world pass; removing the trophy seed's recipe checks that the mod restores it.
                var smelt = ScriptableObject.CreateInstance<Recipe>();
                smelt.m_item = db.GetItemPrefab("Glimmer").GetComponent<ItemDrop>();
                smelt.m_resources = new[] { new Piece.Requirement { m_resItem = db.GetItemPrefab("BlackMetal").GetComponent<ItemDrop>(), m_amount = 2 } };
                db.m_recipes.Add(smelt);
                db.m_recipes.RemoveAll(r => r.m_item && r.m_item.name == "botany_seed_TrophyGlimmerWraith");
            };
            // GameStart is driven step by step instead of through Launch so that the report can be
            // read between the main menu and entering the world.
            Game = new GameStart(Root);
            Game.LoadPlugins(typeof(MoreMetalsPlugin));
            Game.StartMenu();

            var menu = Report();
            // In the menu Glimmer has no producing recipe, so UnknownTier 3 gives T3 with LOW
            // confidence; the second ingredient follows the tier, Iron x9 at T3.
            Assert.Equal(new[] { "Glimmer", "More Metals", "Material", "T3", "LOW", "botany_seed_Glimmer", "Glimmer x8 + Iron x9" }, menu["Glimmer"].Take(7));
            Assert.Equal("REGISTERED:menu", menu["Glimmer"][8]);
            Assert.Equal(new[] { "T3", "LOW", "botany_seed_TrophyGlimmerWraith", "TrophyGlimmerWraith x1 + Iron x9" }, menu["TrophyGlimmerWraith"].Skip(3).Take(4));
            Assert.Equal("EXCLUDED:equipment/tool", menu["GlimmerSword"][8]);
            // GlimmerDust exists only as a prefab, so no seed is made for it.
            Assert.Equal("DEFERRED:not-in-ObjectDB", menu["GlimmerDust"][8]);
            Assert.Equal("Glimmer x8 + Iron x9", Recipe("botany_seed_Glimmer"));
            // The mod writes TierOverrides.csv itself when the test gave no overrides; a byte
            // order mark is trimmed before the header is checked.
            Assert.StartsWith("Prefab;Tier", File.ReadAllText(Path.Combine(BotanyDir, "TierOverrides.csv")).TrimStart('\uFEFF'));
            Assert.Contains(Log, l => l.Contains("[AutoScan] More Metals | Glimmer | Material | T3 | LOW | Glimmer x8 + Iron x9"));

            Game.EnterWorld();
            var world = Report();
            // With the smelting recipe, Glimmer moves to T4 MEDIUM and its seed to YggdrasilWood
            // x12, three per tier as Iron x9 is at T3.
            Assert.Equal(new[] { "T4", "MEDIUM", "botany_seed_Glimmer", "Glimmer x8 + YggdrasilWood x12" }, world["Glimmer"].Skip(3).Take(4));
            Assert.Equal("REGISTERED:world-reevaluated", world["Glimmer"][8]);
            // GlimmerShard was added after the menu pass, so it is only registered in the world.
            Assert.Equal("REGISTERED:late-world", world["GlimmerShard"][8]);
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("botany_seed_GlimmerShard"));
            Assert.Equal("GlimmerShard x8 + Iron x9", Recipe("botany_seed_GlimmerShard"));
            Assert.Equal("Glimmer x8 + YggdrasilWood x12", Recipe("botany_seed_Glimmer"));
            // The trophy seed's recipe, removed by the world hook, is back with its menu
            // ingredients.
            Assert.Equal("TrophyGlimmerWraith x1 + Iron x9", Recipe("botany_seed_TrophyGlimmerWraith"));
            // More Metals=3 counts the Glimmer, the wraith trophy and GlimmerShard seeds.
            Assert.Contains(Log, l => l.Contains("[AutoScan] Seed catalog: Valheim=") && l.EndsWith(", More Metals=3"));
            var shardSeed = ObjectDB.instance.GetItemPrefab("botany_seed_GlimmerShard").GetComponent<ItemDrop>().m_itemData.m_shared;
            // The test adds no translation for the shard's token, yet the seed must show this
            // name.
            Assert.Equal("Seeds: Glimmer Shard", Localization.instance.Localize(shardSeed.m_name));
            Assert.Contains(Log, l => l.Contains("[BotanyDiscovery] Refreshed recipes after 1 late seed registrations and 1 restored recipes."));
            Assert.Empty(Errors);
        }

        [Fact]
        public void Tier_comes_from_producing_recipes_then_biome_words_then_the_capped_fallback()
        {
            // UnknownTier 5 is above the cap of 3 that unverified tiers get by default, so Mystery
            // shows the cap at work.
            Configure("UnknownTier = 5");
            // CopperAlloy and MountainAlloy have the same Copper recipe; only the mountain word in
            // the second name sets it apart.
            Start(("CopperAlloy", Kind.Material, 50, new[] { "Copper" }), ("MountainAlloy", Kind.Material, 50, new[] { "Copper" }),
                ("SwampMoss", Kind.Material, 50, null), ("Mystery", Kind.Material, 10, null));
            var rows = Report();
            string Row(string prefab) => string.Join(" | ", rows[prefab].Skip(3).Take(4)) + " | " + rows[prefab][8];
            // Copper is T2, so the seed costs RoundLog x6, two per tier step as seen at the higher
            // tiers.
            Assert.Equal("T2 | MEDIUM | botany_seed_CopperAlloy | CopperAlloy x8 + RoundLog x6 | REGISTERED:world-reevaluated", Row("CopperAlloy"));
            Assert.Contains("crafted-using:ingredient:Copper(T2)", rows["CopperAlloy"][7]);
            Assert.Equal("T3 | MEDIUM | botany_seed_MountainAlloy | MountainAlloy x8 + Iron x9 | REGISTERED:world-reevaluated", Row("MountainAlloy"));
            Assert.Contains("biome-name:mountain(T3)", rows["MountainAlloy"][7]);
            // SwampMoss has no recipe, yet it gets T3 with MEDIUM confidence rather than the LOW
            // fallback.
            Assert.Equal("T3 | MEDIUM | botany_seed_SwampMoss | SwampMoss x8 + Iron x9 | REGISTERED:world-reevaluated", Row("SwampMoss"));
            // Mystery falls back to T5 and is capped to T3; with a stack size of 10, its own
            // amount is x3 instead of the x8 seen on stack-50 items.
            Assert.Equal("T3 | LOW | botany_seed_Mystery | Mystery x3 + Iron x9 | REGISTERED:world-reevaluated", Row("Mystery"));
            Assert.Contains("config-fallback:T5;uncertain-tier-cap:T3", rows["Mystery"][7]);
            Assert.Equal("Mystery x3 + Iron x9", Recipe("botany_seed_Mystery"));
            Assert.Empty(Errors);
        }

        [Fact]
        public void Gear_unused_consumables_and_technical_items_are_excluded()
        {
            // With consumables included, a consumable counts as a resource when another item's
            // recipe uses it, which is how GlimmerTonic differs from the unused SpareTonic.
            Configure("IncludeCraftingConsumables = true");
            Start(("GlimmerSword", Kind.TwoHandedWeapon, 1, null), ("GlimmerHelm", Kind.Helmet, 1, null), ("GlimmerPick", Kind.Tool, 1, null),
                ("GlimmerBar", Kind.Material, 50, new[] { "GlimmerTonic" }), ("GlimmerTonic", Kind.Consumable, 10, null),
                ("SpareTonic", Kind.Consumable, 10, null), ("PT_Room_Vault", Kind.Material, 50, null), ("debug_Ore", Kind.Material, 50, null));
            var rows = Report();
            foreach (string gear in new[] { "GlimmerSword", "GlimmerHelm", "GlimmerPick" })
                Assert.Equal("EXCLUDED:equipment/tool", rows[gear][8]);
            Assert.Equal("REGISTERED:world-reevaluated", rows["GlimmerTonic"][8]);
            Assert.Equal("GlimmerTonic x3 + Iron x9", Recipe("botany_seed_GlimmerTonic"));
            Assert.Equal("EXCLUDED:non-resource-type", rows["SpareTonic"][8]);
            // PT_Room_Vault and debug_Ore are excluded by their names, although both are
            // materials.
            Assert.Equal("EXCLUDED:procedural-room-token", rows["PT_Room_Vault"][8]);
            Assert.Equal("EXCLUDED:debug-or-test-item", rows["debug_Ore"][8]);
            // Excluded items get no seed item in ObjectDB.
            Assert.Null(ObjectDB.instance.GetItemPrefab("botany_seed_GlimmerSword"));
            Assert.Null(ObjectDB.instance.GetItemPrefab("botany_seed_SpareTonic"));
            Assert.Empty(Errors);
        }

        [Fact]
        public void Tier_overrides_file_sets_a_manual_tier_and_config_switches_take_effect()
        {
            // Of the override rows only "MyOre;5" sets a MANUAL tier: "mystery;x" gives no number,
            // "GlimmerBar;9" does not apply and the "#" row is a comment.
            Configure("UnknownTier = 5\nCapUnverifiedTierAt3 = false\nIncludeCraftingConsumables = false", "MyOre;5\nmystery;x\nGlimmerBar;9\n# Glimmer;1");
            Start(("MyOre", Kind.Material, 50, new[] { "Copper" }), ("Mystery", Kind.Material, 50, null),
                ("GlimmerBar", Kind.Material, 50, new[] { "GlimmerTonic" }), ("GlimmerTonic", Kind.Consumable, 10, null));
            var rows = Report();
            // MANUAL confidence and the T5 cost, FlametalNew x15, come from the override, not from
            // the Copper recipe that gave CopperAlloy T2.
            Assert.Equal(new[] { "T5", "MANUAL", "botany_seed_MyOre", "MyOre x8 + FlametalNew x15" }, rows["MyOre"].Skip(3).Take(4));
            Assert.StartsWith("user-configured-tier", rows["MyOre"][7]);
            Assert.Equal("MyOre x8 + FlametalNew x15", Recipe("botany_seed_MyOre"));
            // With the cap switched off, the T5 fallback stands.
            Assert.Equal(new[] { "T5", "LOW" }, rows["Mystery"].Skip(3).Take(2));
            Assert.DoesNotContain("uncertain-tier-cap", rows["Mystery"][7]);
            // GlimmerBar keeps the LOW fallback: its override row is not applied and, with
            // consumables left out, its GlimmerTonic ingredient is excluded.
            Assert.Equal(new[] { "T5", "LOW" }, rows["GlimmerBar"].Skip(3).Take(2));
            Assert.Equal("EXCLUDED:non-resource-type", rows["GlimmerTonic"][8]);
            Assert.Empty(Errors);
        }
    }
}
