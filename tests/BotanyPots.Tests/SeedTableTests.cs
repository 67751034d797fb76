/*
 * Checks the Seed Table through the player's paths: learning a crop, opening stations with
 * Interact, clicking catalog buttons, typing into its search field and pressing keys. Results are
 * read from the recipe list InventoryGui shows and from its private m_availableRecipes. The
 * catalog is found by its BotanySeedCatalog component, so Catalog, Status and Search only work
 * while a Seed Table window is open. LearnEveryCrop makes every seed recipe known before the
 * catalog tests count pages, and Press and Type step a frame per key so the game sees each one.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimBotanyPots;
using Xunit;

namespace BotanyPots.Tests
{
    // Jobs 4, 5 and 6: seed recipe discovery, the seed catalog and crafting at the Seed Table.
    public sealed class SeedTableTests : GameTest
    {
        InventoryGui Gui => InventoryGui.instance;
        /// <summary>
        /// Null when no BotanySeedCatalog is under InventoryGui, which is how a closed or replaced
        /// catalog shows up.
        /// </summary>
        Transform Catalog => Gui.GetComponentsInChildren<BotanySeedCatalog>().FirstOrDefault()?.transform;
        List<string> Rows => Gui.m_recipeListRoot.GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToList();
        /// <summary>
        /// The page status is the last Text under the pages control: "1 / 5  ·  279" gives the
        /// page, the page count and the number of matches.
        /// </summary>
        string Status => Catalog.Find("Seed results controls/Recipe pages").GetComponentsInChildren<Text>().Last().text;
        /// <summary>
        /// The recipes InventoryGui currently offers, read from a private field through Traverse.
        /// </summary>
        List<Recipe> Listed => Traverse.Create(Gui).Field<List<Recipe>>("m_availableRecipes").Value;

        void Give(string item, int amount) => Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), amount);
        /// <summary>
        /// Counts by the shared m_name taken from the item prefab, the name CountItems matches on.
        /// </summary>
        int Count(string item) => Player.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        /// <summary>
        /// First throws if no recipe makes that seed, so the test fails at the lookup.
        /// </summary>
        static Recipe SeedRecipe(string crop) => ObjectDB.instance.m_recipes.First(r => r.m_item && r.m_item.name == "botany_seed_" + crop);

        // Picks up and drops each crop once, so its material is known.
        void LearnEveryCrop()
        {
            // ToList fixes the list before the loop touches the inventory; each crop is added and
            // then removed again, so the bag ends as it began.
            foreach (Recipe recipe in ObjectDB.instance.m_recipes.Where(BotanySeedTableCrafting.OwnRecipe).ToList())
            {
                BotanyPotsPlugin.TryGetCropForSeed(recipe.m_item.name, out string crop);
                Give(crop, 1);
                Player.GetInventory().RemoveItem(ObjectDB.instance.GetItemPrefab(crop).GetComponent<ItemDrop>().m_itemData.m_shared.m_name, 1);
            }
        }

        GameObject OpenStation(string prefab)
        {
            // The station goes 2 units along z, and Interact opens its window one frame later.
            GameObject station = Place(prefab, new Vector3(0, 0, 2));
            Assert.True(Player.Interact(station, false, false));
            FrameLoop.Step(0.02f);
            return station;
        }

        // As a pointer press does: the pressed object becomes the selection, then it gets the click.
        void Click(Transform node)
        {
            EventSystem.current.SetSelectedGameObject(node.gameObject);
            node.GetComponent<Button>().OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
            FrameLoop.Step(0.02f);
        }

        /// <summary>
        /// Clicks the parent of the first Text starting with the label, the object that carries the
        /// Button; "Valheim" matches the "Valheim  ›" group entry.
        /// </summary>
        void ClickText(Transform root, string label) => Click(root.GetComponentsInChildren<Text>().First(t => t.text.StartsWith(label)).transform.parent);

        void Press(KeyCode key)
        {
            Input.SetKey(key, true);
            FrameLoop.Step(0.02f);
            Input.SetKey(key, false);
        }

        InputField Search => Catalog.GetComponentInChildren<InputField>();

        void Type(string text)
        {
            // A pointer click focuses the field, then each character is pressed for one frame. The
            // KeyCode arithmetic holds only for lowercase letters: 'w' gives KeyCode.A + 22, which
            // is KeyCode.W.
            Search.OnPointerClick(new PointerEventData(EventSystem.current));
            foreach (char c in text) Press(KeyCode.A + (c - 'a'));
        }

        [Fact]
        public void Knowing_the_crop_discovers_its_seed_recipe_though_the_ingredients_are_missing()
        {
            Launch();
            string wood = SeedRecipe("Wood").m_item.m_itemData.m_shared.m_name, stone = SeedRecipe("Stone").m_item.m_itemData.m_shared.m_name;
            // Only Wood is given, so the Wood seed's recipe becomes known and Stone's does not,
            // even though no BeechSeeds are in the bag.
            Give("Wood", 1);
            Assert.True(Player.IsRecipeKnown(wood));
            Assert.False(Player.IsRecipeKnown(stone));
            Assert.Equal(0, Count("BeechSeeds"));
        }

        [Fact]
        public void The_catalog_lists_a_group_in_pages_and_searches_by_name()
        {
            // The language is set before Launch so the row labels and the status come out in
            // German.
            PlayerPrefs.SetString("language", "German");
            Launch();
            LearnEveryCrop();
            OpenStation(BotanyPotsPlugin.SeedTablePrefabName);
            // Before a group is chosen the recipe list is empty, and Valheim is the only group.
            Assert.Empty(Rows);
            Assert.Equal(new[] { "Valheim  ›" }, Catalog.Find("Mod group list").GetComponentsInChildren<Text>().Select(t => t.text));

            ClickText(Catalog, "Valheim");
            // Pages hold 60 rows: 279 recipes make 5 pages, four full ones and a last one of 279 -
            // 240 = 39, ordered by recipe name ignoring case.
            Assert.Equal(60, Rows.Count);
            Assert.Equal(Listed.Select(r => r.name).OrderBy(n => n, System.StringComparer.OrdinalIgnoreCase), Listed.Select(r => r.name));
            Assert.Equal("1 / 5  ·  279", Status);
            for (int i = 0; i < 4; i++) ClickText(Catalog, "›");
            Assert.Equal("5 / 5  ·  279", Status);
            Assert.Equal(279 - 240, Rows.Count);

            // Typing does not filter at once; the rows stay at 39 until 0.2 s have run, after
            // which every listed seed has "wood" in its item name.
            Type("wood");
            Assert.Equal(279 - 240, Rows.Count);
            FrameLoop.Run(0.2f, 0.02f);
            Assert.Contains("Holzsamen", Rows);
            Assert.All(Listed, r => Assert.Contains("wood", r.m_item.name.ToLowerInvariant()));
            // Escape while the search is in use keeps the window open and keeps the typed text.
            Press(KeyCode.Escape);
            Assert.True(InventoryGui.IsVisible());
            Assert.Equal("wood", Search.text);

            // The text is cleared directly before the next query; "trophaen" matches 72 trophy
            // seeds over two pages.
            Search.text = "";
            Type("trophaen");
            FrameLoop.Run(0.2f, 0.02f);
            Assert.Equal("1 / 2  ·  72", Status);
            Assert.All(Listed, r => Assert.StartsWith("botany_seed_Trophy", r.m_item.name));
            // A query matching nothing shows the empty-result status instead of a page count.
            Search.text = "zzq";
            FrameLoop.Run(0.2f, 0.02f);
            Assert.Equal("Keine Rezepte", Status);

            // The back button returns to the group list and empties the rows; Escape then closes
            // the window, the catalog is gone and the list's parent has offsetMax (-20, 0).
            ClickText(Catalog, "‹");
            Assert.Empty(Rows);
            Assert.True(Catalog.Find("Mod group list").gameObject.activeSelf);
            Press(KeyCode.Escape);
            Assert.False(InventoryGui.IsVisible());
            Assert.Null(Catalog);
            Assert.Equal(new Vector2(-20f, 0f), ((RectTransform)Gui.m_recipeListRoot.parent).offsetMax);
        }

        [Fact]
        public void Crafting_at_the_seed_table_takes_the_ingredients_and_gives_the_seed()
        {
            Launch();
            Give("Wood", 10);
            OpenStation(BotanyPotsPlugin.SeedTablePrefabName);
            ClickText(Catalog, "Valheim");
            // With only Wood known, the single row is the Wood seed: one page, one match.
            Assert.Equal(new[] { "Seeds: Wood" }, Rows);
            Assert.Equal("1 / 1  ·  1", Status);
            Click(Gui.m_recipeListRoot.GetComponentsInChildren<TMP_Text>().First(t => t.text == "Seeds: Wood").transform.parent);
            Click(Gui.m_craftButton.transform);
            // Ten Wood alone do not make the seed, so after 3 s there is none.
            FrameLoop.Run(3f);
            Assert.Equal(0, Count("botany_seed_Wood"));

            Give("BeechSeeds", 1);
            // With one BeechSeeds added, the craft succeeds and takes all 10 Wood and the
            // BeechSeeds.
            Click(Gui.m_craftButton.transform);
            FrameLoop.Run(3f);
            Assert.Equal(1, Count("botany_seed_Wood"));
            Assert.Equal(0, Count("Wood"));
            Assert.Equal(0, Count("BeechSeeds"));
            Assert.Empty(Errors);
        }

        [Fact]
        public void Only_seed_recipes_are_offered_and_crafted_at_the_table_and_none_at_a_workbench()
        {
            Launch();
            Give("Wood", 10);
            Give("Stone", 2);
            GameObject bench = OpenStation("piece_workbench");
            // At a workbench the list has Recipe_Club and none of the seed recipes.
            Assert.Contains(Listed, r => r.name == "Recipe_Club");
            Assert.DoesNotContain(Listed, BotanySeedTableCrafting.OwnRecipe);
            Press(KeyCode.Escape);

            // Tab opens the inventory with no station, a Hammer craft is started there and the
            // Seed Table is opened at once; after 3 s no Hammer exists and Wood is still 10.
            Press(KeyCode.Tab);
            Click(Gui.m_recipeListRoot.GetComponentsInChildren<TMP_Text>().First(t => t.text == "Hammer").transform.parent);
            Click(Gui.m_craftButton.transform);
            OpenStation(BotanyPotsPlugin.SeedTablePrefabName);
            Recipe hammer = ObjectDB.instance.m_recipes.First(r => r.name == "Recipe_Hammer");
            Assert.False(Player.RequiredCraftingStation(hammer, 1, true));
            Assert.True(Player.RequiredCraftingStation(SeedRecipe("Wood"), 1, true));
            FrameLoop.Run(3f);
            Assert.Equal(0, Count("Hammer"));
            Assert.Equal(10, Count("Wood"));
            // At the table only the seeds of the two crops in the bag are listed; going back to
            // the bench removes the catalog and brings back the workbench recipes.
            ClickText(Catalog, "Valheim");
            Assert.Equal(new[] { "botany_seed_Stone", "botany_seed_Wood" }, Listed.Select(r => r.m_item.name).OrderBy(n => n));
            Player.Interact(bench, false, false);
            FrameLoop.Step(0.02f);
            Assert.Null(Catalog);
            Assert.Contains(Listed, r => r.name == "Recipe_Club");
        }

        [Fact]
        public void The_page_is_clamped_when_the_matches_shrink()
        {
            Launch();
            LearnEveryCrop();
            OpenStation(BotanyPotsPlugin.SeedTablePrefabName);
            ClickText(Catalog, "Valheim");
            // Two clicks on the next arrow reach page 3 of 5.
            ClickText(Catalog, "›");
            ClickText(Catalog, "›");
            Assert.Equal("3 / 5  ·  279", Status);
            List<Recipe> seeds = ObjectDB.instance.m_recipes.Where(BotanySeedTableCrafting.OwnRecipe).OrderBy(r => r.name).ToList();
            // Filter pages the given list by the catalog's current page: page 3 would start at row
            // 120, but 70 recipes make only two pages, so it clamps to page 2 and returns rows 61
            // to 70. Five recipes clamp to the first page, and an empty list gives nothing.
            Assert.Equal(seeds.Skip(60).Take(10), BotanySeedCatalog.Filter(seeds.Take(70).ToList()));
            Assert.Equal(seeds.Take(5), BotanySeedCatalog.Filter(seeds.Take(5).ToList()));
            Assert.Empty(BotanySeedCatalog.Filter(new List<Recipe>()));
        }

        [Fact]
        public void While_the_search_is_focused_typing_keys_do_not_reach_the_game_on_that_frame_too()
        {
            Launch();
            OpenStation(BotanyPotsPlugin.SeedTablePrefabName);
            var probe = new GameObject("probe").AddComponent<KeyProbe>();
            Search.OnPointerClick(new PointerEventData(EventSystem.current));
            // E and F1 are pressed with no frame between focusing and pressing: E must be hidden
            // from Input, ZInput and the Use and Inventory buttons, while F1 still gets through.
            Input.SetKey(KeyCode.E, true);
            Input.SetKey(KeyCode.F1, true);
            Assert.False(Input.GetKeyDown(KeyCode.E) || Input.GetKey("e") || ZInput.GetKey(KeyCode.E) || ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("Inventory"));
            Assert.True(Input.GetKeyDown(KeyCode.F1) && ZInput.GetKeyDown(KeyCode.F1));
            FrameLoop.Step(0.02f);
            Input.SetKey(KeyCode.E, false);
            // One frame later the E press shows up as text in the field.
            Assert.Equal("e", Search.text);

            // The first Return only leaves the field, and the probe does not see it; the next
            // Return reaches the game, and so does E once the field is unfocused.
            Press(KeyCode.Return);
            Assert.False(Search.isFocused);
            Assert.False(probe.Enter);
            Press(KeyCode.Return);
            Assert.True(probe.Enter);
            Input.SetKey(KeyCode.E, true);
            Assert.True(ZInput.GetKeyDown(KeyCode.E));
        }

        /// <summary>
        /// Reads in LateUpdate, after the frame's Update calls, and records whether Return went
        /// down as the game sees it through ZInput.
        /// </summary>
        sealed class KeyProbe : MonoBehaviour
        {
            public bool Enter;
            void LateUpdate() => Enter = ZInput.GetKeyDown(KeyCode.Return);
        }

        [Fact]
        public void While_a_pot_window_is_open_craft_does_nothing_and_a_running_craft_is_cancelled()
        {
            Launch();
            Give("Wood", 3);
            Give("Stone", 2);
            Press(KeyCode.Tab);
            Click(Gui.m_recipeListRoot.GetComponentsInChildren<TMP_Text>().First(t => t.text == "Hammer").transform.parent);
            Click(Gui.m_craftButton.transform);
            // Opens a pot window while a Hammer craft runs: the window is open, a click on Craft
            // leaves m_craftTimer below zero, and after 3 s more no Hammer is made and Wood stays
            // at 3.
            Assert.True(Player.Interact(Place(BotanyPotsPlugin.PotPrefabName, new Vector3(1, 0, 1)), false, false));
            Assert.True(BotanyPrivatePot.IsSeedWindowOpen);
            FrameLoop.Run(3f);
            Gui.m_craftButton.onClick.Invoke();
            Assert.True(Traverse.Create(Gui).Field<float>("m_craftTimer").Value < 0f);
            FrameLoop.Run(3f);
            Assert.Equal(0, Count("Hammer"));
            Assert.Equal(3, Count("Wood"));
        }
    }
}
