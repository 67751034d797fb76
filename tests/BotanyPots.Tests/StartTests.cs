/*
 * Integration tests that start the game with the BotanyPots plugin through the shared GameTest
 * harness, then check what loading produced. The tests cover config keys and clamping, localized
 * texts, Harmony patch owners, the hammer pieces and their parts, the generated seed items with
 * their recipes and icons, and model colliders that forward interaction. The last test destroys
 * the plugin to check that unloading leaves no patches, catalog windows or event handlers behind.
 * Each test calls Launch (or writes files it must see first) before reading any game state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using ValheimBotanyPots;
using Xunit;

namespace BotanyPots.Tests
{
    public sealed class StartTests : GameTest
    {
        /// <summary>
        /// Looks up an item prefab's ItemDrop by prefab name; the helpers below compare against it
        /// by reference.
        /// </summary>
        static ItemDrop Item(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>();

        /// <summary>
        /// Single throws unless exactly one recipe produces the seed, so a missing or duplicated
        /// recipe fails the test.
        /// </summary>
        static Recipe RecipeOf(string seed) => ObjectDB.instance.m_recipes.Single(r => r.m_item == Item(seed));

        /// <summary>
        /// Renders a recipe as "name amount" pairs joined by spaces, e.g. "Wood 10 BeechSeeds 1",
        /// so whole ingredient lists compare as one string.
        /// </summary>
        static string Ingredients(Recipe recipe) =>
            string.Join(" ", recipe.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount));

        /// <summary>
        /// Same format as Ingredients, but for a building's Piece requirements.
        /// </summary>
        static string Requirements(GameObject piece) =>
            string.Join(" ", piece.GetComponent<Piece>().m_resources.Select(r => r.m_resItem.name + " " + r.m_amount));

        [Fact]
        public void Load_binds_the_config_registers_texts_and_applies_every_patch()
        {
            Launch();
            // The config file is named after the plugin GUID; each key must appear as "key = " to
            // prove it was bound and written out.
            string config = File.ReadAllText(Path.Combine(ConfigPath, BotanyPotsPlugin.GUID + ".cfg"));
            foreach (string key in new[] { "SecondsPerItem", "MaxOutputItems", "ProductionPerformance", "DeepTraceEnabled",
                "DeepTraceMaxLinesPerMinute", "UiSnapshotSeconds", "Enabled", "UnknownTier", "CapUnverifiedTierAt3", "IncludeCraftingConsumables" })
                Assert.Contains(key + " = ", config);
            Assert.Equal(60, BotanyPotsPlugin.SecondsPerItem.Value);
            Assert.Equal("Seed Table", BotanyLocalization.Text("seed_table"));
            // Patch owners are Harmony ids, so finding the GUID here shows the plugin's own
            // Harmony instance patched the method.
            Assert.Contains(BotanyPotsPlugin.GUID, Harmony.GetPatchInfo(AccessTools.Method(typeof(Container), "GetHoverText")).Owners);
            Assert.Contains(BotanyPotsPlugin.GUID, Harmony.GetPatchInfo(AccessTools.Method(typeof(InventoryGui), "DoCrafting")).Owners);
            Assert.Empty(Errors);
        }

        [Fact]
        public void A_config_value_outside_its_range_is_clamped()
        {
            // The file is written before Launch so that the plugin reads these out-of-range values
            // when binding.
            Directory.CreateDirectory(ConfigPath);
            File.WriteAllText(Path.Combine(ConfigPath, BotanyPotsPlugin.GUID + ".cfg"),
                "[Production]\nSecondsPerItem = 0\nMaxOutputItems = 20000\n");
            Launch();
            // 0 is raised to 1 and 20000 is lowered to 10000, so these are the lower and upper
            // bounds of the two settings.
            Assert.Equal(1, BotanyPotsPlugin.SecondsPerItem.Value);
            Assert.Equal(10000, BotanyPotsPlugin.MaxOutputItems.Value);
        }

        [Fact]
        public void Buildings_are_on_the_hammer_table_with_their_parts()
        {
            Launch();
            var table = PrefabManager.Instance.GetPrefab("_HammerPieceTable").GetComponent<PieceTable>();
            // Keyed by prefab name; 13 = six pots, seed table, silo, three annexes, pot board and
            // seed chest.
            var pieces = table.m_pieces.Where(p => p.name.StartsWith("botany_")).ToDictionary(p => p.name);
            Assert.Equal(13, pieces.Count);
            // slots[i] belongs to pots[i]: a pot's seed slot count, and its number of sapling
            // children, follow its tier, e.g. the fat pot has 10.
            int[] slots = { 1, 2, 3, 4, 5, 10 };
            string[] pots = { "botany_pot_storage_v1", "botany_advanced_pot_v1", "botany_elite_pot_v1", "botany_mega_pot_v1", "botany_ultra_pot_v1", "botany_fat_pot_v1" };
            for (int i = 0; i < pots.Length; i++)
            {
                GameObject pot = pieces[pots[i]];
                Assert.Equal(slots[i], pot.GetComponent<BotanyPrivatePot>().SeedSlotCapacity);
                // Pots keep seeds through BotanyPrivatePot rather than a Container; the true
                // argument also searches inactive children.
                Assert.Null(pot.GetComponentInChildren<Container>(true));
                Assert.Equal(slots[i], pot.transform.Find("BotanySaplings").childCount);
            }
            Assert.Equal("Wood 15 Stone 7 Iron 10 ElderBark 5", Requirements(pieces["botany_elite_pot_v1"]));

            GameObject seedTable = pieces["botany_seed_table_v1"];
            Assert.Equal("$botanypots_seed_table", seedTable.GetComponentInChildren<CraftingStation>(true).m_name);
            Assert.Equal("Wood 10 Stone 4 Dandelion 2", Requirements(seedTable));

            Container silo = pieces["botany_silo_v1"].GetComponentInChildren<Container>(true);
            Assert.Equal((8, 10), (silo.m_width, silo.m_height));
            Assert.NotNull(silo.GetComponent<BotanySiloCollector>());
            Assert.Contains(Log, line => line.Contains("Loaded Blender model for botany_silo_v1"));
            // The placeholder surface stores a roughness of 0.8: smoothness is one minus it.
            Material surface = pieces["botany_silo_v1"].transform.Find("BotanyBlender_Silo/Placeholder").GetComponent<MeshRenderer>().sharedMaterial;
            // Compared to four decimal places, since 1 - 0.8 is not exact in float.
            Assert.Equal(0.2f, surface.GetFloat("_Glossiness"), 4);
            string[] annexes = { "bronze", "iron", "silver" };
            for (int tier = 0; tier < 3; tier++)
            {
                GameObject annex = pieces["botany_silo_annex_" + annexes[tier] + "_v1"];
                Assert.Null(annex.GetComponentInChildren<Container>(true));
                // Annex Tier is the zero-based index into bronze, iron, silver.
                Assert.Equal(tier, annex.GetComponent<BotanySiloAnnex>().Tier);
                Assert.NotNull(annex.transform.Find("AnnexMount"));
            }
            Assert.Equal("ElderBark 20 Iron 8", Requirements(pieces["botany_silo_annex_iron_v1"]));
            Assert.NotNull(pieces["botany_pot_board_v1"].GetComponent<BotanyPotBoard>());
            Assert.Null(pieces["botany_pot_board_v1"].GetComponentInChildren<Container>(true));
            Container chest = pieces["botany_seed_chest_v1"].GetComponentInChildren<Container>(true);
            Assert.Equal((8, 25), (chest.m_width, chest.m_height));
            Assert.NotNull(pieces["botany_seed_chest_v1"].GetComponent<BotanySeedChest>());

            Sprite chestIcon = ZNetScene.instance.GetPrefab("piece_chest_wood").GetComponent<Piece>().m_icon;
            foreach (GameObject piece in pieces.Values)
            {
                Sprite icon = piece.GetComponent<Piece>().m_icon;
                // Every building needs its own 128-pixel icon, not the wood chest's; the piece
                // name is the failure message.
                Assert.True(icon != null && icon != chestIcon && icon.texture.width == 128, piece.name);
            }
        }

        [Fact]
        public void Seeds_are_crafted_at_the_seed_table_with_an_icon_and_a_name()
        {
            Launch();
            // 279 is the count of vanilla resource and trophy candidates;
            // Gear_never_becomes_a_seed expects 278 when one is excluded.
            Assert.Contains(Log, line => line.Contains("Registered 279 / 279 vanilla resource and trophy seeds"));
            ItemDrop seed = Item("botany_seed_Wood");
            Assert.Equal(50, seed.m_itemData.m_shared.m_maxStackSize);
            // The seed's shared data is a separate object from BeechSeeds', so the stack size of
            // 50 is the seed's own.
            Assert.NotSame(Item("BeechSeeds").m_itemData.m_shared, seed.m_itemData.m_shared);
            Recipe recipe = RecipeOf("botany_seed_Wood");
            Assert.Equal("Wood 10 BeechSeeds 1", Ingredients(recipe));
            Assert.Equal(BotanyPotsPlugin.SeedTablePrefabName, recipe.m_craftingStation.name);
            Assert.Equal("Seeds: Wood", Localization.instance.Localize(seed.m_itemData.m_shared.m_name));

            Texture2D crop = Item("Wood").m_itemData.m_shared.m_icons[0].texture;
            Texture2D icon = seed.m_itemData.m_shared.m_icons[0].texture;
            Assert.Equal(64, icon.width);
            // Unity lists pixels row by row from the bottom: plain is pixel 136 of the crop icon,
            // corner is row 12 column 44 of the 64-wide seed icon, away is row 50 column 10.
            Color32 plain = crop.GetPixels32()[8 * 16 + 8], corner = icon.GetPixels32()[12 * 64 + 44], away = icon.GetPixels32()[50 * 64 + 10];
            // The seed icon keeps the crop's colour away from the lower right and differs near it,
            // so any mark is drawn only over that area.
            Assert.Equal((plain.r, plain.g, plain.b), (away.r, away.g, away.b));
            Assert.NotEqual((plain.r, plain.g, plain.b), (corner.r, corner.g, corner.b));
        }

        [Fact]
        public void Trophy_seeds_cost_two_trophies_and_the_tier_material_or_one_rare_trophy_and_a_metal()
        {
            Launch();
            // Common trophies take two of themselves plus a tier material; boss trophies such as
            // Eikthyr and the dragon queen take one trophy plus a larger material stack.
            Assert.Equal("TrophyBoar 2 DeerHide 4", Ingredients(RecipeOf("botany_seed_TrophyBoar")));
            Assert.Equal("TrophyEikthyr 1 Stone 20", Ingredients(RecipeOf("botany_seed_TrophyEikthyr")));
            Assert.Equal("TrophyDragonQueen 1 Silver 12", Ingredients(RecipeOf("botany_seed_TrophyDragonQueen")));
        }

        [Fact]
        public void Seed_names_follow_the_chosen_language()
        {
            // The language preference is set before Launch, which is when the test expects it to
            // be read.
            PlayerPrefs.SetString("language", "German");
            Launch();
            Assert.Equal("Holzsamen", Localization.instance.Localize(Item("botany_seed_Wood").m_itemData.m_shared.m_name));
        }

        [BepInPlugin("aaa.tests.gear", "Gear maker", "1.0")]
        public sealed class GearMaker : BaseUnityPlugin
        {
            /// <summary>
            /// The handler is removed in OnDestroy so it stops changing Resin once this helper
            /// plugin is gone.
            /// </summary>
            void Awake() => PrefabManager.OnVanillaPrefabsAvailable += MakeGear;
            void OnDestroy() => PrefabManager.OnVanillaPrefabsAvailable -= MakeGear;
            /// <summary>
            /// Turns Resin into a one-handed weapon before seeds are generated, so the seed scan
            /// must skip it.
            /// </summary>
            static void MakeGear() =>
                PrefabManager.Instance.GetPrefab("Resin").GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        }

        [Fact]
        public void Gear_never_becomes_a_seed()
        {
            Launch(typeof(GearMaker));
            Assert.Null(ObjectDB.instance.GetItemPrefab("botany_seed_Resin"));
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("botany_seed_Wood"));
            // One of the 279 candidates, Resin, is now gear, so only 278 are registered.
            Assert.Contains(Log, line => line.Contains("Registered 278 / 279"));
        }

        [Fact]
        public void A_building_collider_forwards_hover_and_use_to_the_building()
        {
            Launch();
            GameObject silo = Place(BotanyPotsPlugin.SiloPrefabName, new Vector3(3, 0, 3));
            Container storage = silo.GetComponentInChildren<Container>();
            BotanyModelInteraction collider = silo.GetComponentInChildren<BotanyModelInteraction>();
            // The collider sits on a different object from the Container, so equal hover text and
            // an opened inventory show it forwarding to the container.
            Assert.NotSame(storage.gameObject, collider.gameObject);
            Assert.Equal(storage.GetHoverText(), collider.GetHoverText());
            Assert.True(Player.Interact(collider.gameObject, false, false));
            Assert.True(InventoryGui.IsVisible());
            // InventoryGui keeps its open container in a private field, read by reflection to
            // confirm the silo's own storage is shown.
            Assert.Same(storage, AccessTools.Field(typeof(InventoryGui), "m_currentContainer").GetValue(InventoryGui.instance));
        }

        [Fact]
        public void Unload_removes_patches_and_event_handlers_and_closes_the_catalog()
        {
            Launch();
            GameObject table = Place(BotanyPotsPlugin.SeedTablePrefabName, new Vector3(2, 0, 0));
            Assert.True(Player.Interact(table.GetComponentInChildren<CraftingStation>().gameObject, false, false));
            // One frame step lets the catalog window opened by the interaction appear.
            FrameLoop.Step(0.1f);
            Assert.Single(UnityEngine.Object.FindObjectsByType<BotanySeedCatalog>(FindObjectsSortMode.None));
            // Destroying the plugin's GameObject unloads it as the game would, without stopping
            // the test process.
            UnityEngine.Object.DestroyImmediate(Chainloader.PluginInfos[BotanyPotsPlugin.GUID].Instance.gameObject);
            FrameLoop.Step(0.1f);
            Assert.Empty(UnityEngine.Object.FindObjectsByType<BotanySeedCatalog>(FindObjectsSortMode.None));
            Assert.Empty(Harmony.GetPatchInfo(AccessTools.Method(typeof(Container), "GetHoverText")).Owners);
            Assert.Empty(Harmony.GetPatchInfo(AccessTools.Method(typeof(InventoryGui), "DoCrafting")).Owners);
            // Only log lines after this point count, so scans from the first load are ignored.
            int before = Log.Count;
            // A fresh ObjectDB would start a new auto-scan if the plugin's handlers were still
            // subscribed; no "[AutoScan]" line proves they were removed.
            new GameObject("_ObjectDB").AddComponent<ObjectDB>();
            Assert.DoesNotContain(Log.Skip(before), line => line.Contains("[AutoScan]"));
        }
    }
}
