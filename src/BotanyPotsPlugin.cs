/*
 * Registers the Botany Pots content with Valheim through Jotunn: hammer pieces for pots, seed
 * table, silo, silo annexes, pot board and seed chest, plus one craftable seed item per supported
 * resource or trophy. Awake binds configuration, enables mod-prefab tracking and subscribes to
 * Jotunn events. RegisterAll then builds the pieces and the fixed seed list once vanilla prefabs
 * exist, registering the seed table first because every seed recipe binds to its CraftingStation.
 * Later item-registration events run ScanModResources, which turns eligible items from other mods
 * into extra seeds with an estimated tier and writes a CSV report. The static SeedsByPrefab and
 * SeedsByCrop dictionaries share each SeedDef and back the internal lookup helpers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimBotanyPots
{
    /// <summary>
    /// The Jotunn dependency makes BepInEx load this plugin after Jotunn, which Awake needs because
    /// it subscribes to Jotunn's ItemManager and PrefabManager events and uses its localization and
    /// piece managers.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public sealed class BotanyPotsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Besides identifying the plugin, GUID is the Harmony instance id, so UnpatchSelf in
        /// OnDestroy removes only these patches. ScanModResources also compares it with each
        /// prefab's source mod GUID to skip this plugin's own items.
        /// </summary>
        public const string GUID = "independent.valheim.botanypots";
        public const string NAME = "Botany Pots";
        public const string VERSION = "0.7.70";
        /// <summary>
        /// Prefab name of the Basic Pot only; the tier pots use the ids listed in RegisterTierPots.
        /// </summary>
        public const string PotPrefabName = "botany_pot_storage_v1";
        /// <summary>
        /// Besides naming the workbench clone, this string is the CraftingStation name in every
        /// seed ItemConfig, and RegisterPieceWithIcon compares it to pick a different icon pitch.
        /// </summary>
        public const string SeedTablePrefabName = "botany_seed_table_v1";
        /// <summary>
        /// Compared by RegisterPieceWithIcon to give the silo its own, flatter icon pitch.
        /// </summary>
        public const string SiloPrefabName = "botany_silo_v1";
        /// <summary>
        /// One seed definition. Ingredients is a flat list of name/amount pairs whose amounts are
        /// strings parsed with int.Parse later. Index 0 is the crop itself and index 2 the support
        /// material, for example Copper, 6, RoundLog, 5, which RefreshRegisteredTier relies on when
        /// it rewrites indices 2 and 3.
        /// </summary>
        private sealed class SeedDef
        {
            /// <summary>
            /// Prefab name of the item the seed stands for. It keys SeedsByCrop and forms
            /// SeedPrefab.
            /// </summary>
            public string Crop;
            /// <summary>
            /// May be null: many AdditionalVanillaSeeds entries and every scanned mod seed pass
            /// null, and the value is handed on to BotanyLocalization.RegisterSeed unchanged.
            /// </summary>
            public string GermanName;
            /// <summary>
            /// Stays null until registration succeeds and RegisterSeed returns a token. MatchSeed
            /// and GetSeedDisplayName pass it together with Crop to the localization helpers.
            /// </summary>
            public string NameToken;
            public string[] Ingredients;
            /// <summary>
            /// Derived, never stored. Crop "Iron" gives "botany_seed_Iron". Because every seed
            /// starts with "botany_", ScanModResources skips these names and a seed never becomes a
            /// crop of another seed.
            /// </summary>
            public string SeedPrefab { get { return "botany_seed_" + Crop; } }
            /// <summary>
            /// Vanilla entries keep these defaults. ScanModResources overwrites both with the
            /// source mod's GUID and name, and GetSeedSources groups on SourceId.
            /// </summary>
            public string SourceId = "vanilla";
            public string SourceName = "Valheim";
            public SeedDef(string crop, string germanName, params string[] ingredients)
            { Crop = crop; GermanName = germanName; Ingredients = ingredients; }
        }
        /// <summary>
        /// Incremented after the vanilla seed pass and after any scan that created at least one
        /// seed, so code that remembers an older value can tell the catalog has grown. Tier
        /// refreshes of existing seeds do not change it.
        /// </summary>
        internal static int SeedCatalogRevision { get; private set; }
        /// <summary>
        /// Builds one entry per source by grouping all registered seeds case-insensitively on
        /// SourceId, taking the display name from the first seed of the group. "vanilla" sorts
        /// first, then the rest by name in the current culture. With vanilla seeds and three seeds
        /// from one mod, the result holds two entries, the second with Count 3.
        /// </summary>
        internal static List<SeedSource> GetSeedSources()
        {
            return SeedsByPrefab.Values
                .GroupBy(seed => seed.SourceId, StringComparer.OrdinalIgnoreCase)
                .Select(group => new SeedSource
                {
                    Id = group.Key,
                    Name = group.First().SourceName,
                    Count = group.Count()
                })
                .OrderBy(source => source.Id == "vanilla" ? 0 : 1)
                .ThenBy(source => source.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        /// <summary>
        /// Tests one item prefab name against the catalog and a filter. A null sourceId accepts any
        /// source. query is read without a null check, so an empty string means no text filter.
        /// </summary>
        internal static bool MatchSeed(string prefab, string sourceId, string query)
        {
            // Instance names carry a "(Clone)" suffix of seven characters;
            // "botany_seed_Iron(Clone)" becomes "botany_seed_Iron" before the lookup.
            if (prefab.EndsWith("(Clone)", StringComparison.Ordinal))
                prefab = prefab.Substring(0, prefab.Length - 7).TrimEnd();
            SeedDef seed;
            // Names that are not registered seeds never match, whatever the filter.
            if (!SeedsByPrefab.TryGetValue(prefab, out seed))
                return false;
            if (sourceId != null && !string.Equals(seed.SourceId, sourceId, StringComparison.OrdinalIgnoreCase))
                return false;
            if (query.Length == 0)
                return true;
            // The text match is a culture-aware substring search that ignores case and non-spacing
            // marks, so "a" also finds "ä". It is tried against the localized seed name, the
            // localized crop name and finally the raw crop prefab, and any hit is enough.
            var compareInfo = System.Globalization.CultureInfo.CurrentCulture.CompareInfo;
            var options = System.Globalization.CompareOptions.IgnoreCase |
                          System.Globalization.CompareOptions.IgnoreNonSpace;
            return compareInfo.IndexOf(BotanyLocalization.SeedName(seed.NameToken, seed.Crop), query, options) >= 0 ||
                   compareInfo.IndexOf(BotanyLocalization.CropName(seed.NameToken, seed.Crop), query, options) >= 0 ||
                   compareInfo.IndexOf(seed.Crop, query, options) >= 0;
        }
        /// <summary>
        /// Plain result row for GetSeedSources: source id, display name and number of registered
        /// seeds.
        /// </summary>
        internal sealed class SeedSource { public string Id; public string Name; public int Count; }

        /// <summary>
        /// Input for CreateTrophySeed. Tier must be one of the eight tier strings in its switch,
        /// and Rare selects the one-trophy recipe with a costlier second material.
        /// </summary>
        private sealed class TrophySpec
        {
            public readonly string Prefab, Name, Tier;
            public readonly bool Rare;
            public TrophySpec(string prefab, string name, string tier, bool rare)
            { Prefab = prefab; Name = name; Tier = tier; Rare = rare; }
        }
        /// <summary>
        /// Turns a trophy into a seed definition whose crop is the trophy itself and whose label
        /// prefixes the trophy name. Common trophies cost two trophies plus a tier material; rare
        /// ones cost one trophy plus a separate rare material and amount. Every VanillaTrophies
        /// entry uses one of the eight tier strings, so the default branch that throws is not
        /// reached for them.
        /// </summary>
        private static SeedDef CreateTrophySeed(TrophySpec trophy)
        {
            string tierMaterial;
            int tierStack;
            // Tier material and stack for common trophies, for example a common Schwarzwald trophy
            // costs 2 trophies + 6 RoundLog.
            switch (trophy.Tier)
            {
                case "Wiesen": tierMaterial = "DeerHide"; tierStack = 4; break;
                case "Schwarzwald": tierMaterial = "RoundLog"; tierStack = 6; break;
                case "Sumpf": tierMaterial = "ElderBark"; tierStack = 8; break;
                case "Gebirge": tierMaterial = "Obsidian"; tierStack = 8; break;
                case "Ebenen": tierMaterial = "Barley"; tierStack = 10; break;
                case "Nebellande": tierMaterial = "YggdrasilWood"; tierStack = 10; break;
                case "Aschenlande": tierMaterial = "Blackwood"; tierStack = 12; break;
                case "Hoher Norden": tierMaterial = "Frostwood"; tierStack = 12; break;
                default: throw new ArgumentOutOfRangeException("Tier");
            }
            // Common path returns here. A common Hoher Norden trophy becomes trophy, "2",
            // Frostwood, "12".
            if (!trophy.Rare)
                return new SeedDef(trophy.Prefab, "Trophäensamen: " + trophy.Name,
                    trophy.Prefab, "2", tierMaterial, tierStack.ToString());
            // Since the switch already threw for any other tier, the final "Gold" branch is
            // reached only by Hoher Norden.
            string rareMaterial = trophy.Tier == "Wiesen" ? "Stone"
                : trophy.Tier == "Schwarzwald" ? "Bronze"
                : trophy.Tier == "Sumpf" ? "Iron"
                : trophy.Tier == "Gebirge" ? "Silver"
                : trophy.Tier == "Ebenen" ? "BlackMetal"
                : trophy.Tier == "Nebellande" ? "Eitr"
                : trophy.Tier == "Aschenlande" ? "FlametalNew" : "Gold";
            // Rare amounts: Wiesen 20, Schwarzwald 10, Sumpf, Gebirge and Ebenen 12, the rest 10.
            // A rare Nebellande trophy therefore costs 1 trophy + 10 Eitr, a rare Wiesen trophy 1
            // trophy + 20 Stone.
            int rareStack = trophy.Tier == "Wiesen" ? 20
                : trophy.Tier == "Schwarzwald" ? 10
                : trophy.Tier == "Sumpf" || trophy.Tier == "Gebirge" || trophy.Tier == "Ebenen" ? 12 : 10;
            return new SeedDef(trophy.Prefab, "Trophäensamen: " + trophy.Name,
                trophy.Prefab, "1", rareMaterial, rareStack.ToString());
        }

        // Keep every native item or material that can improve a pot. Excluding
        // weapons, armor, tools and ammunition keeps equipment out of the seed
        // catalog without losing crafted resources, vanilla loot, or resources
        // added by other mods.
        private static bool IsForbiddenGear(ItemDrop drop)
        {
            // Missing item data counts as forbidden, so both the vanilla pass and the scan skip
            // such prefabs instead of dereferencing null later.
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return true;
            // The item type is compared as its enum name text. Any name containing Weapon, Armor
            // or Tool is caught by substring, and the switch below catches the remaining gear
            // names that lack those words.
            string type = drop.m_itemData.m_shared.m_itemType.ToString();
            if (type.IndexOf("Weapon", StringComparison.OrdinalIgnoreCase) >= 0 ||
                type.IndexOf("Armor", StringComparison.OrdinalIgnoreCase) >= 0 ||
                type.IndexOf("Tool", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            switch (type)
            {
                case "Bow": case "Crossbow": case "Shoulder": case "Shield": case "Helmet":
                case "Arrows": case "Chest": case "Torch": case "Legs": case "Ammo":
                case "Utility": case "Ammunition":
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Static so other classes can read the production settings. They stay null until Awake
        /// binds them.
        /// </summary>
        internal static ConfigEntry<int> SecondsPerItem;
        internal static ConfigEntry<int> MaxOutputItems;
        // Internal shipping defaults. Use performance mode for normal
        // play and leave deep tracing off unless investigating a repro.
        internal static ConfigEntry<bool> PerfDiagnostics;
        internal static ConfigEntry<bool> DeepTraceEnabled;
        /// <summary>
        /// Read by the trace helper as a per-minute line budget; the range keeps it between 100 and
        /// 20000.
        /// </summary>
        internal static ConfigEntry<int> DeepTraceMaxPerMinute;
        internal static ConfigEntry<float> DeepTraceUiInterval;

        // Runtime discovery of modded resources. Registration remains stable
        // once created; Valheim recipes and Jotunn config cannot be cleanly removed.
        internal static ConfigEntry<bool> AutoScanEnabled;
        /// <summary>
        /// Used only by EvaluateStage when no anchor, recipe or name evidence exists, where it is
        /// clamped to 1 to 5 again and possibly capped at 3.
        /// </summary>
        internal static ConfigEntry<int> UnknownModTier;
        /// <summary>
        /// When true, EvaluateStage lowers a LOW-confidence fallback above 3 to 3; it has no effect
        /// on HIGH, MEDIUM or MANUAL tiers.
        /// </summary>
        internal static ConfigEntry<bool> CapUnverifiedTier;
        /// <summary>
        /// When true, a Consumable mod item is eligible only if GetCraftIngredients found it as an
        /// ingredient in some recipe.
        /// </summary>
        internal static ConfigEntry<bool> IncludeCraftingConsumables;
        /// <summary>
        /// One row per scanned mod prefab, keyed case-insensitively. Rows outlive a single scan, so
        /// the world pass sees the status the menu pass wrote, and WriteScanReport dumps all of
        /// them.
        /// </summary>
        private readonly Dictionary<string, ScanRow> scanRows = new Dictionary<string, ScanRow>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled once from TierOverrides.csv. An entry here replaces the evaluated tier in both
        /// new registrations and world re-checks.
        /// </summary>
        private readonly Dictionary<string, int> tierOverrides = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Every field is text exactly as written to the CSV. Status starts with REGISTERED:,
        /// EXCLUDED:, DEFERRED: or FAILED:, and only REGISTERED: rows are eligible for
        /// RefreshRegisteredTier.
        /// </summary>
        private sealed class ScanRow
        {
            public string Prefab, Source, Type, Tier, Confidence, Evidence, Status, Ingredients;
        }

        /// <summary>
        /// Created in Awake, used again by Start for the optional extra patch, and removed in
        /// OnDestroy.
        /// </summary>
        private Harmony harmony;
        /// <summary>
        /// Set by RegisterSeedTable. BindSeedRecipe throws while it is null, which is why
        /// RegisterAll registers the seed table before the seed items.
        /// </summary>
        private CraftingStation seedTableStation;
        /// <summary>
        /// Makes LoadTierOverrides run once per plugin instance even though ScanModResources calls
        /// it on every pass.
        /// </summary>
        private bool tierOverridesLoaded;
        /// <summary>
        /// Binds configuration first, since later code reads these entries. ModQuery.Enable runs
        /// before any event is subscribed so prefabs registered afterwards can be attributed to
        /// their mod, and the two Jotunn item events are hooked before the vanilla-prefab event
        /// that triggers RegisterAll.
        /// </summary>
        private void Awake()
        {
            // AcceptableValueRange makes BepInEx keep the value within the range, so production
            // code can rely on at least one second per item and at least one output slot.
            SecondsPerItem = Config.Bind("Production", "SecondsPerItem", 60,
                new ConfigDescription("Seconds to produce one item (minimum 1).", new AcceptableValueRange<int>(1, 86400)));
            MaxOutputItems = Config.Bind("Production", "MaxOutputItems", 100,
                new ConfigDescription("Max produced items in a pot (minimum 1).", new AcceptableValueRange<int>(1, 10000)));
            PerfDiagnostics = Config.Bind("Diagnostics", "ProductionPerformance", false,
                "Log one aggregated production performance summary about every 60 seconds while pot production is running. Disable after testing to minimize log noise.");
            DeepTraceEnabled = Config.Bind("Diagnostics", "DeepTraceEnabled", false,
                "Detailed logging of seed discovery, UI, inventories, and production.");
            DeepTraceMaxPerMinute = Config.Bind("Diagnostics", "DeepTraceMaxLinesPerMinute", 1200,
                new ConfigDescription("Safety cap for detailed trace lines per minute.",
                    new AcceptableValueRange<int>(100, 20000)));
            DeepTraceUiInterval = Config.Bind("Diagnostics", "UiSnapshotSeconds", 0.75f,
                new ConfigDescription("Throttle periodic UI snapshots, not transition events.",
                    new AcceptableValueRange<float>(0.2f, 10f)));
            AutoScanEnabled = Config.Bind("ModDiscovery", "Enabled", true,
                "Automatically detect modded resources and trophies from registered prefabs.");
            UnknownModTier = Config.Bind("ModDiscovery", "UnknownTier", 3,
                new ConfigDescription("Fallback tier when a mod resource has no reliable biome or crafting evidence (default 3; preexisting config values remain unchanged).",
                    new AcceptableValueRange<int>(1, 5)));
            CapUnverifiedTier = Config.Bind("ModDiscovery", "CapUnverifiedTierAt3", true,
                "Unverified resources cannot automatically cost tier 4/5 materials. Applies even if an old config still has UnknownTier=5. A per-item TierOverrides.csv entry still takes precedence.");
            IncludeCraftingConsumables = Config.Bind("ModDiscovery", "IncludeCraftingConsumables", true,
                "Allow modded consumables only when used as crafting ingredients.");
            // Enable tracking of mod prefabs before any item is registered so
            // the discovery scan can attribute them to their source mod.
            ModQuery.Enable();
            BotanyLocalization.Register();
            // The main-menu event runs the scan with inWorld false; the world event below runs it
            // with inWorld true, which also writes recipes directly into the live ObjectDB.
            ItemManager.OnItemsRegisteredFejd += OnModItemsRegisteredMenu;
            ItemManager.OnItemsRegistered += OnModItemsRegisteredWorld;
            harmony = new Harmony(GUID);
            // PatchAll applies every Harmony-attributed patch class in this assembly under the
            // plugin's GUID.
            harmony.PatchAll(typeof(BotanyPotsPlugin).Assembly);
            // RegisterAll unsubscribes itself on entry, so the pieces and vanilla seeds are built
            // once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterAll;
            Logger.LogInfo(NAME + " " + VERSION + ": Seed Table search focus and edit exits");
        }
        /// <summary>
        /// Optional integration with another plugin's CraftCategories type, found by name through
        /// reflection. The patch is applied only when the type exists and Active is a static bool
        /// method taking an InventoryGui; any mismatch returns silently. Start runs after Awake, so
        /// harmony is already set.
        /// </summary>
        private void Start()
        {
            Type categories = AccessTools.TypeByName("PassiveTree.UI.CraftCategories");
            if (categories == null)
                return;
            MethodInfo active = AccessTools.DeclaredMethod(categories, "Active", new[] { typeof(InventoryGui) });
            if (active == null || !active.IsStatic || active.ReturnType != typeof(bool))
                return;
            try
            {
                // A patch failure is logged and swallowed, so the plugin keeps working without the
                // integration.
                harmony.Patch(active, prefix: new HarmonyMethod(
                    typeof(BotanyPotsPlugin), "UseBotanyCategoriesAtSeedTable"));
            }
            catch (Exception error)
            {
                Logger.LogWarning("Could not reserve the Seed Table recipe list in Path of Valheiman: " +
                    error.Message);
            }
        }
        /// <summary>
        /// Harmony prefix for the Active method found in Start. Away from the seed table it returns
        /// true and the original runs unchanged. At the seed table it sets the result to false and
        /// returns false, which makes Harmony skip the original and report false to its callers.
        /// </summary>
        private static bool UseBotanyCategoriesAtSeedTable(ref bool __result)
        {
            if (!BotanySeedTableCrafting.IsSeedTable(Player.m_localPlayer)) return true;
            __result = false;
            return false;
        }
        /// <summary>
        /// Reverses Awake: closes the seed catalog, unregisters localization and event handlers,
        /// and removes the Harmony patches. The null-conditional call covers the case where Awake
        /// ended before harmony was created.
        /// </summary>
        private void OnDestroy()
        {
            BotanySeedCatalog.Close();
            BotanyLocalization.Unregister();
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterAll;
            ItemManager.OnItemsRegisteredFejd -= OnModItemsRegisteredMenu;
            ItemManager.OnItemsRegistered -= OnModItemsRegisteredWorld;
            harmony?.UnpatchSelf();
        }
        /// <summary>
        /// Runs once when vanilla prefabs become available. The seed table must come before
        /// RegisterSeedItems because BindSeedRecipe needs seedTableStation; each register method
        /// handles its own failures, so one failing piece does not stop the rest.
        /// </summary>
        private void RegisterAll()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterAll;
            RegisterPot();
            RegisterTierPots();
            RegisterSeedTable();
            RegisterSilo();
            RegisterSiloAnnexes();
            RegisterPotBoard();
            RegisterSeedChest();
            RegisterSeedItems();
        }

        /// <summary>
        /// Renders a 128 by 128 build-menu icon from a temporary copy of the prefab's visible
        /// meshes, then adds the piece. The piece is added whether rendering succeeds, fails or is
        /// skipped; without a render it keeps the icon cloned from its base piece.
        /// </summary>
        private void RegisterPieceWithIcon(CustomPiece piece, GameObject prefab)
        {
            // Headless builds intentionally do not create a GPU renderer.
            if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                // Declared outside the try so the finally block can destroy the temporary root
                // even after an exception.
                GameObject iconRoot = null;
                try
                {
                    Piece catalogPiece = prefab.GetComponent<Piece>();
                    if (catalogPiece != null)
                    {
                        // Copy only enabled mesh renderers into a
                        // standalone icon root, so hidden meshes stay out of
                        // the build-menu icon.
                        iconRoot = new GameObject(prefab.name + "_Icon");
                        // Inactive children are included by the true argument, but renderers whose
                        // enabled flag is off are skipped.
                        foreach (MeshRenderer source in prefab.GetComponentsInChildren<MeshRenderer>(true))
                        {
                            if (!source.enabled) continue;
                            MeshFilter sourceFilter = source.GetComponent<MeshFilter>();
                            if (sourceFilter == null || sourceFilter.sharedMesh == null) continue;
                            Transform sourceTransform = source.transform;
                            GameObject copy = new GameObject(sourceTransform.name,
                                typeof(MeshFilter), typeof(MeshRenderer));
                            copy.transform.SetParent(iconRoot.transform, false);
                            // Each copy is placed relative to the prefab root: position through
                            // InverseTransformPoint, rotation relative to the root's rotation, and
                            // scale as the lossy scale of the combined matrix, so the icon matches
                            // the prefab's layout regardless of the prefab's own world pose.
                            copy.transform.localPosition = prefab.transform.InverseTransformPoint(sourceTransform.position);
                            copy.transform.localRotation = Quaternion.Inverse(prefab.transform.rotation) * sourceTransform.rotation;
                            copy.transform.localScale = (prefab.transform.worldToLocalMatrix * sourceTransform.localToWorldMatrix).lossyScale;
                            copy.GetComponent<MeshFilter>().sharedMesh = sourceFilter.sharedMesh;
                            copy.GetComponent<MeshRenderer>().sharedMaterials = source.sharedMaterials;
                        }
                        // Default camera pitch for pieces; the silo uses -10 and the seed table
                        // -17, all with a yaw of 170 degrees.
                        float pitch = -23;
                        if (prefab.name == SiloPrefabName)
                        {
                            pitch = -10;
                        }
                        else if (prefab.name == SeedTablePrefabName)
                        {
                            pitch = -17;
                        }
                        // UseCache false asks RenderManager for a fresh render rather than a
                        // previously cached sprite.
                        RenderManager.RenderRequest request = new RenderManager.RenderRequest(iconRoot)
                        {
                            Width = 128,
                            Height = 128,
                            Rotation = Quaternion.Euler(pitch, 170, 0),
                            DistanceMultiplier = 1.06f,
                            UseCache = false
                        };
                        Sprite icon = RenderManager.Instance.Render(request);
                        // A null sprite leaves the cloned icon in place and only logs a warning.
                        if (icon != null) catalogPiece.m_icon = icon;
                        else Logger.LogWarning("No build icon rendered for " + prefab.name);
                    }
                }
                catch (Exception renderError)
                {
                    Logger.LogWarning("Could not render build icon for " + prefab.name + ": " + renderError.Message);
                }
                finally
                {
                    // Runs after success and failure alike. Destroy is deferred by Unity, which is
                    // enough because the root is not used again.
                    if (iconRoot != null) UnityEngine.Object.Destroy(iconRoot);
                }
            }

            PieceManager.Instance.AddPiece(piece);
        }
        /// <summary>
        /// Installs the custom building model on the prefab and logs its triangle count. On any
        /// exception it falls back to the code-built silo or bench. The caller must pass a
        /// Container when isSilo is true and a CraftingStation otherwise, because the fallback
        /// casts target accordingly.
        /// </summary>
        private void InstallBlenderBuilding(GameObject prefab, MonoBehaviour target, bool isSilo)
        {
            try
            {
                int triangles = BotanyBlenderModels.Install(prefab, target, isSilo);
                Logger.LogInfo("Loaded Blender model for " + prefab.name + " (" + triangles + " triangles)");
            }
            catch (Exception modelError)
            {
                Logger.LogWarning("Blender model failed for " + prefab.name + ": " + modelError);
                if (isSilo) BotanyBuildings.Silo(prefab, (Container)target);
                else BotanyBuildings.Bench(prefab, (CraftingStation)target);
            }
        }

        /// <summary>
        /// Clones the wooden chest, keeps its native Container with an 8 by 10 grid, and adds the
        /// collector and annex sockets. The icon is rendered last so it captures the installed
        /// model and fittings.
        /// </summary>
        private void RegisterSilo()
        {
            try
            {
                PieceConfig c = new PieceConfig();
                c.Name = BotanyLocalization.Token("silo");
                c.Description = BotanyLocalization.Token("silo_desc");
                c.PieceTable = PieceTables.Hammer;
                c.Category = "Furniture";
                c.Usage = new[] { PieceUsages.Furniture, PieceUsages.Storage };
                c.AddRequirement("Wood", 20);
                c.AddRequirement("Stone", 5);
                CustomPiece piece = new CustomPiece(SiloPrefabName, "piece_chest_wood", c);
                GameObject prefab = piece.PiecePrefab;
                Container cont = prefab.GetComponentInChildren<Container>(true);
                // The cloned chest must carry a Container; without one the silo is not registered
                // at all.
                if (cont == null)
                {
                    Logger.LogError("Botany Silo registration failed: chest prefab without Container");
                    return;
                }
                cont.m_name = BotanyLocalization.Token("silo");
                cont.m_width = 8;
                cont.m_height = 10;          // 80 slots
                // The model replaces the chest's visuals before the collector and sockets are
                // added to the same prefab.
                InstallBlenderBuilding(prefab, cont, true);
                prefab.AddComponent<BotanySiloCollector>();
                BotanySiloAnnex.AddSiloSockets(prefab.transform);
                RegisterPieceWithIcon(piece, prefab);
                Logger.LogInfo("Registered Botany Silo (80 slots / range 10-60m, custom roof and colliders)");
            }
            catch (Exception e) { Logger.LogError("Silo registration failed: " + e); }
        }
        // Each stage is a separately craftable piece without an inventory of
        // its own; the cloned chest container is removed.
        private void RegisterSiloAnnexes()
        {
            // Parallel arrays indexed by tier 0 to 2: tier 0 costs 20 Wood + 6 Bronze, tier 1 20
            // ElderBark + 8 Iron, tier 2 20 Stone + 6 Silver. tierName serves both as the metal
            // requirement and as the name suffix.
            string[] material = { "Wood", "ElderBark", "Stone" };
            string[] tierName = { "Bronze", "Iron", "Silver" };
            int[] amount = { 6, 8, 6 };
            for (int tier = 0; tier < tierName.Length; ++tier)
            {
                try
                {
                    // For tier 0 this gives "annex_bronze", the localization key, and the prefab
                    // id "botany_silo_annex_bronze_v1".
                    string suffix = "annex_" + tierName[tier].ToLowerInvariant();
                    PieceConfig c = new PieceConfig();
                    c.Name = BotanyLocalization.Token(suffix);
                    c.Description = BotanyLocalization.Token("annex_desc");
                    c.PieceTable = PieceTables.Hammer;
                    c.Category = "Furniture";
                    c.Usage = new[] { PieceUsages.Furniture };
                    c.AddRequirement(material[tier], 20);
                    c.AddRequirement(tierName[tier], amount[tier]);
                    CustomPiece piece = new CustomPiece("botany_silo_" + suffix + "_v1", "piece_chest_wood", c);
                    GameObject prefab = piece.PiecePrefab;
                    // DestroyImmediate removes the chest inventory at once, so no Container
                    // remains on the prefab during the setup and icon rendering that follow.
                    foreach (Container container in prefab.GetComponentsInChildren<Container>(true))
                        UnityEngine.Object.DestroyImmediate(container);
                    // The annex keeps its zero-based tier index, the same index passed to
                    // BotanyFittings.SiloAnnex below.
                    prefab.AddComponent<BotanySiloAnnex>().Tier = tier;
                    Piece addition = prefab.GetComponent<Piece>();
                    addition.m_groundPiece = false;      // sit on the existing silo
                    addition.m_groundOnly = false;
                    addition.m_notOnTiltingSurface = false;
                    addition.m_noClipping = false;
                    // With no support wear, the annex does not take damage from lacking structural
                    // support, which suits a piece placed on top of the silo.
                    WearNTear wear = prefab.GetComponent<WearNTear>();
                    if (wear != null) wear.m_noSupportWear = true;
                    BotanyFittings.SiloAnnex(prefab, tier);
                    BotanySiloAnnex.AddSnapPoint(prefab.transform, "AnnexMount", Vector3.zero);
                    RegisterPieceWithIcon(piece, prefab);
                }
                catch (Exception error) { Logger.LogError("Silo annex registration failed for " + tierName[tier] + ": " + error); }
            }
        }
        // Custom storage for seeds. It uses native Container interactions but omits the
        // CraftingStation component so it cannot become a seed-crafting exploit station.
        private void RegisterSeedChest()
        {
            try
            {
                PieceConfig c = new PieceConfig();
                c.Name = BotanyLocalization.Token("seed_chest");
                c.Description = BotanyLocalization.Token("seed_chest_desc");
                c.PieceTable = PieceTables.Hammer;
                c.Category = "Furniture";
                c.Usage = new[] { PieceUsages.Furniture, PieceUsages.Storage };
                c.AddRequirement("Wood", 12);
                c.AddRequirement("Resin", 2);
                CustomPiece piece = new CustomPiece("botany_seed_chest_v1", "piece_chest_wood", c);
                GameObject prefab = piece.PiecePrefab;
                Container container = prefab.GetComponentInChildren<Container>(true);
                // Throwing here lands in the catch below, which logs the failure and leaves the
                // chest unregistered.
                if (container == null) throw new InvalidOperationException("Missing native Container");
                container.m_name = BotanyLocalization.Token("seed_chest");
                // Grid size comes from constants on BotanySeedChest, which keeps the container
                // dimensions in one place.
                container.m_width = BotanySeedChest.Width;
                container.m_height = BotanySeedChest.Rows;
                prefab.AddComponent<BotanySeedChest>();
                BotanyFittings.SeedChest(prefab, container);
                RegisterPieceWithIcon(piece, prefab);
            }
            catch (Exception e) { Logger.LogError("Seed Chest registration failed: " + e); }
        }

        // Remote board for pots; the cloned chest inventory is removed.
        private void RegisterPotBoard()
        {
            try
            {
                PieceConfig c = new PieceConfig();
                c.Name = BotanyLocalization.Token("remote_title");
                c.Description = BotanyLocalization.Token("remote_desc");
                c.PieceTable = PieceTables.Hammer;
                c.Category = "Furniture";
                c.Usage = new[] { PieceUsages.Furniture };
                c.AddRequirement("Wood", 10);
                c.AddRequirement("Stone", 3);
                CustomPiece piece = new CustomPiece("botany_pot_board_v1", "piece_chest_wood", c);
                GameObject prefab = piece.PiecePrefab;
                foreach (Container container in prefab.GetComponentsInChildren<Container>(true))
                    UnityEngine.Object.DestroyImmediate(container);
                BotanyPotBoard board = prefab.AddComponent<BotanyPotBoard>();
                BotanyFittings.PotBoard(prefab, board);
                RegisterPieceWithIcon(piece, prefab);
            }
            catch (Exception e) { Logger.LogError("Pot Board registration failed: " + e); }
        }
        /// <summary>
        /// Uses piece_pot3 as the clone base only when that prefab exists and has a Container,
        /// otherwise the wooden chest. The Container check after cloning only confirms the clone is
        /// usable; ConfigurePot then removes every Container anyway.
        /// </summary>
        private void RegisterPot()
        {
            GameObject basePrefab = PrefabManager.Instance.GetPrefab("piece_pot3");
            string cloneBase = basePrefab != null && basePrefab.GetComponentInChildren<Container>(true) != null
                ? "piece_pot3" : "piece_chest_wood";
            PieceConfig c = new PieceConfig();
            c.Name = BotanyLocalization.Token("basic_pot");
            c.Description = BotanyLocalization.Token("pot_desc_1");
            c.PieceTable = PieceTables.Hammer;
            c.Category = "Furniture";
            c.Usage = new[] { PieceUsages.Furniture, PieceUsages.Storage };
            c.AddRequirement("Wood", 5);
            c.AddRequirement("Stone", 2);
            CustomPiece piece = new CustomPiece(PotPrefabName, cloneBase, c);
            GameObject prefab = piece.PiecePrefab;
            if (prefab.GetComponentInChildren<Container>(true) == null)
            {
                Logger.LogError("Botany Pot registration failed: no vanilla Container found.");
                return;
            }
            // The Basic Pot has one seed slot; its description key pot_desc_1 follows the same
            // pattern as the tier pots.
            ConfigurePot(prefab, 1, BotanyLocalization.Token("basic_pot"));
            RegisterPieceWithIcon(piece, prefab);
            Logger.LogInfo("Registered Basic Pot with private ZDO output (not a chest).");
        }
        /// <summary>
        /// Registers the higher pots with 2, 3, 4, 5 and 10 seed slots on the same clone base as
        /// the Basic Pot. The slot count also selects the description key, for example pot_desc_10
        /// for the largest pot.
        /// </summary>
        private void RegisterTierPots()
        {
            GameObject basePrefab = PrefabManager.Instance.GetPrefab("piece_pot3");
            string cloneBase = basePrefab != null && basePrefab.GetComponentInChildren<Container>(true) != null
                ? "piece_pot3" : "piece_chest_wood";
            PotTier[] tiers = new[] {
                new PotTier("botany_advanced_pot_v1", "advanced_pot", 2, "Wood", "9", "Stone", "4", "Bronze", "4"),
                new PotTier("botany_elite_pot_v1", "elite_pot", 3, "Wood", "15", "Stone", "7", "Iron", "10", "ElderBark", "5"),
                new PotTier("botany_mega_pot_v1", "mega_pot", 4, "Wood", "19", "Stone", "9", "Silver", "12", "Obsidian", "6"),
                new PotTier("botany_ultra_pot_v1", "ultra_pot", 5, "Wood", "25", "Stone", "12", "BlackMarble", "20", "YggdrasilWood", "10"),
                new PotTier("botany_fat_pot_v1", "fat_pot", 10, "Wood", "55", "Stone", "27", "FlametalNew", "30", "Grausten", "20", "AskHide", "10")
            };
            foreach (PotTier tier in tiers)
            {
                try
                {
                    PieceConfig c = new PieceConfig();
                    c.Name = BotanyLocalization.Token(tier.NameKey);
                    c.Description = BotanyLocalization.Token("pot_desc_" + tier.Slots);
                    c.PieceTable = PieceTables.Hammer;
                    c.Category = "Furniture";
                    c.Usage = new[] { PieceUsages.Furniture, PieceUsages.Storage };
                    // Requirements are read in name/amount pairs; the i + 1 bound means an
                    // unpaired trailing name is ignored. The largest pot's ten strings give five
                    // requirements.
                    for (int i = 0; i + 1 < tier.ExtraRequirements.Length; i += 2)
                        c.AddRequirement(tier.ExtraRequirements[i], int.Parse(tier.ExtraRequirements[i + 1]));
                    CustomPiece piece = new CustomPiece(tier.Id, cloneBase, c);
                    GameObject prefab = piece.PiecePrefab;
                    if (prefab.GetComponentInChildren<Container>(true) == null)
                    {
                        Logger.LogError(tier.NameKey + ": missing native container");
                        // Skips this pot only; the remaining tiers are still registered.
                        continue;
                    }
                    ConfigurePot(prefab, tier.Slots, BotanyLocalization.Token(tier.NameKey));
                    RegisterPieceWithIcon(piece, prefab);
                    Logger.LogInfo("Registered " + tier.NameKey + ": private output, " + tier.Slots + " seed slots");
                }
                catch (Exception error) { Logger.LogError("Pot tier registration " + tier.NameKey + ": " + error); }
            }
        }
        /// <summary>
        /// Static description of one pot tier: prefab id, localization key, seed slot count and its
        /// requirement pairs.
        /// </summary>
        private sealed class PotTier
        {
            internal readonly string Id, NameKey;
            internal readonly int Slots;
            internal readonly string[] ExtraRequirements;
            internal PotTier(string id, string nameKey, int slots, params string[] requirements)
            { Id = id; NameKey = nameKey; Slots = slots; ExtraRequirements = requirements; }
        }
        /// <summary>
        /// Strips every Container and CraftingStation from the clone so only BotanyPrivatePot
        /// handles the pot. BotanyModels.Pot builds the model and returns the planting field
        /// positions, which then each receive a seedling copy.
        /// </summary>
        private void ConfigurePot(GameObject prefab, int slots, string displayName)
        {
            foreach (Container c in prefab.GetComponentsInChildren<Container>(true))
                UnityEngine.Object.DestroyImmediate(c);
            foreach (CraftingStation cs in prefab.GetComponentsInChildren<CraftingStation>(true))
                UnityEngine.Object.DestroyImmediate(cs);
            BotanyPrivatePot pot = prefab.AddComponent<BotanyPrivatePot>();
            pot.SeedSlotCapacity = slots;
            pot.PotDisplayName = displayName;
            // Seedlings show on the Basic Pot as well as every tier.
            Vector3[] fields = BotanyModels.Pot(prefab, pot);
            AddSaplingVisuals(prefab, fields);
        }

        // One inactive seedling copy per planting field, placed under
        // the pot prefab in a BotanySaplings root.
        private void AddSaplingVisuals(GameObject prefab, Vector3[] fields)
        {
            // The seedling look is borrowed from the vanilla beech sapling; without it pots are
            // still registered, only without seedlings.
            GameObject source = PrefabManager.Instance.GetPrefab("Beech_Sapling");
            if (source == null)
            {
                Logger.LogWarning("Beech_Sapling unavailable. Planting fields will show without seedlings.");
                return;
            }
            GameObject root = new GameObject("BotanySaplings");
            root.transform.SetParent(prefab.transform, false);
            // The first seedling is built inactive, and the copies below are instantiated from it,
            // so every seedling starts inactive.
            GameObject first = new GameObject("BotanySeedling_0");
            first.SetActive(false);
            first.transform.SetParent(root.transform, false);
            // Copy only meshes, their local TRS and their native
            // materials, so no sapling growth behaviour comes along. The
            // Beech_Sapling prefab itself remains untouched.
            if (CopyMeshTree(source.transform, first.transform, "BotanyGrowthMesh_", 1f) == 0 ||
                !NormalizeCopiedSapling(first.transform))
            {
                // Removing the whole holder means a failed copy leaves no empty BotanySaplings
                // root on the pot.
                UnityEngine.Object.DestroyImmediate(root);
                Logger.LogWarning("Beech_Sapling mesh has no usable bounds.");
                return;
            }
            // fields must hold at least one position; the first seedling takes fields[0] and each
            // further field gets an instantiated copy.
            first.transform.localPosition = fields[0];
            for (int i = 1; i < fields.Length; ++i)
            {
                // Instantiate copies the already normalized first seedling, including its inactive
                // state and its wrapper transform.
                GameObject copy = UnityEngine.Object.Instantiate(first, root.transform, false);
                copy.name = "BotanySeedling_" + i;
                copy.transform.localPosition = fields[i];
            }
        }
        // Measure the copied meshes relative to the seedling root and
        // wrap them in one transform that removes their offset and scale.
        private static bool NormalizeCopiedSapling(Transform root)
        {
            bool found = false;
            Bounds all = new Bounds(Vector3.zero, Vector3.zero);
            // Each mesh contributes the eight corners of its local bounds, produced by the three
            // sign loops. Each corner is taken to world space and back into root space, so
            // rotations and scales of nested transforms are reflected in the measured box.
            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null) continue;
                Bounds local = filter.sharedMesh.bounds;
                for (int sx = -1; sx <= 1; sx += 2)
                    for (int sy = -1; sy <= 1; sy += 2)
                        for (int sz = -1; sz <= 1; sz += 2)
                        {
                            Vector3 point = local.center + Vector3.Scale(local.extents,
                                new Vector3(sx, sy, sz));
                            Vector3 relative = root.InverseTransformPoint(filter.transform.TransformPoint(point));
                            // The first corner seeds the box instead of starting from a zero-size
                            // box at the origin, which would wrongly stretch the bounds to include
                            // the root's origin.
                            if (!found) { all = new Bounds(relative, Vector3.zero); found = true; }
                            else all.Encapsulate(relative);
                        }
            }
            // No mesh or a practically flat result means no usable height; the caller then
            // discards the copy.
            if (!found || all.size.y <= 0.00001f) return false;
            // Scale the sapling to a height of 0.83 m and put its base on the
            // root's origin.
            float scale = Mathf.Clamp(0.83f / all.size.y, 0.001f, 5000f);
            // The support point is the bottom centre of the measured box: centred in x and z,
            // lowest in y.
            Vector3 support = new Vector3(all.center.x, all.min.y, all.center.z);
            GameObject normalization = new GameObject("BotanyNormalizedBeechMesh");
            normalization.transform.SetParent(root, false);
            // Children are collected into a list first because reparenting while enumerating the
            // root's transform would change the list being enumerated.
            var original = new List<Transform>();
            foreach (Transform child in root)
                if (child != normalization.transform) original.Add(child);
            foreach (Transform child in original)
                child.SetParent(normalization.transform, false);
            normalization.transform.localScale = Vector3.one * scale;
            // A mesh point p ends at (p - support) * scale, so the bottom centre lands on the
            // root's origin. With support y 0.2 and scale 2 the wrapper moves to y -0.4, and the
            // lowest point, at 0.2 * 2, ends at 0.
            normalization.transform.localPosition = -support * scale;
            return true;
        }
        /// <summary>
        /// Clones the workbench, keeps its CraftingStation under the seed table name, and remembers
        /// it in seedTableStation before the model install. A failed install only logs a warning
        /// and leaves the workbench look, and the piece is registered either way.
        /// </summary>
        private void RegisterSeedTable()
        {
            if (PrefabManager.Instance.GetPrefab("piece_workbench") == null)
            {
                Logger.LogError("Seed Table registration failed: missing piece_workbench.");
                return;
            }
            PieceConfig c = new PieceConfig();
            c.Name = BotanyLocalization.Token("seed_table");
            c.Description = BotanyLocalization.Token("seed_table_desc");
            c.PieceTable = PieceTables.Hammer;
            c.Category = "Crafting";
            c.Usage = new[] { PieceUsages.Crafting };
            c.AddRequirement("Wood", 10);
            c.AddRequirement("Stone", 4);
            c.AddRequirement("Dandelion", 2);
            CustomPiece piece = new CustomPiece(SeedTablePrefabName, "piece_workbench", c);
            GameObject prefab = piece.PiecePrefab;
            CraftingStation station = prefab.GetComponentInChildren<CraftingStation>(true);
            if (station == null)
            {
                Logger.LogError("Seed Table registration failed: workbench clone has no CraftingStation.");
                return;
            }
            station.m_name = BotanyLocalization.Token("seed_table");
            // Must be set here, before RegisterSeedItems runs, because BindSeedRecipe throws when
            // it is null.
            seedTableStation = station;
            try
            {
                BotanyNativeBench.Install(prefab, station,
                    message => Logger.LogInfo(message), message => Logger.LogWarning(message));
                Logger.LogInfo("Loaded Seed Table with native Valheim timber and separate decorations.");
            }
            catch (Exception error)
            {
                Logger.LogWarning("Seed Table is using the native workbench fallback: " + error.Message);
            }
            RegisterPieceWithIcon(piece, prefab);
            Logger.LogInfo("Registered Seed Table (workbench-derived crafting station).");
        }
        /// <summary>
        /// Recursively mirrors the source hierarchy under destination, creating a GameObject for
        /// every transform even without a mesh. The scale factor applies only to the top copy,
        /// since children are passed 1f. Returns how many meshes were copied, so zero means the
        /// sapling had nothing drawable.
        /// </summary>
        private static int CopyMeshTree(Transform source, Transform destination,
            string prefix, float scale)
        {
            // The prefix marks copies so they can be told apart from other children of the
            // destination.
            GameObject copy = new GameObject(prefix + source.name);
            copy.transform.SetParent(destination, false);
            copy.transform.localPosition = source.localPosition;
            copy.transform.localRotation = source.localRotation;
            copy.transform.localScale = source.localScale * scale;
            int count = 0;
            MeshFilter filter = source.GetComponent<MeshFilter>();
            MeshRenderer renderer = source.GetComponent<MeshRenderer>();
            if (filter != null && renderer != null)
            {
                copy.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                copy.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
                ++count;
            }
            // Skinned meshes are copied as static meshes as well.
            SkinnedMeshRenderer skinned = source.GetComponent<SkinnedMeshRenderer>();
            if (skinned != null && skinned.sharedMesh != null)
            {
                copy.AddComponent<MeshFilter>().sharedMesh = skinned.sharedMesh;
                copy.AddComponent<MeshRenderer>().sharedMaterials = skinned.sharedMaterials;
                ++count;
            }
            // Children of the source are walked in order, and their counts add to this node's
            // count.
            foreach (Transform child in source)
                count += CopyMeshTree(child, copy.transform, prefix, 1f);
            return count;
        }
        /// <summary>
        /// Builds a 64 by 64 seed icon from the crop's sprite: Blit copies the sprite's region of
        /// its texture into a temporary render texture, ReadPixels brings it back to the CPU, and a
        /// badge and leaf shapes are blended on top. Returns null on missing or empty input and on
        /// any failure, which leaves the seed's cloned icon in place.
        /// </summary>
        private Sprite MakeSeedInventoryIcon(Sprite targetIcon, string seedPrefab)
        {
            if (targetIcon == null || targetIcon.texture == null)
                return null;
            // The previously active render texture is restored in finally, since ReadPixels below
            // needs rt to be active.
            var prior = RenderTexture.active;
            RenderTexture rt = null;
            Texture2D output = null;
            try
            {
                Rect source = targetIcon.textureRect;
                Texture input = targetIcon.texture;
                // A zero-sized sprite or texture would give a zero or invalid scale below, so it
                // returns null; the finally block still runs.
                if (source.width <= 0 || source.height <= 0 || input.width <= 0 || input.height <= 0)
                    return null;
                rt = RenderTexture.GetTemporary(64, 64, 0, RenderTextureFormat.ARGB32);
                rt.filterMode = FilterMode.Bilinear;

                // Deliberately do NOT glow or subtract from the icon. Averaging a
                // source pixel with the green seal turned BoneFragments' yellow
                // frame into vanilla BronzeNails' orange frame.
                var scale = new Vector2(source.width / input.width,
                    source.height / input.height);
                var offset = new Vector2(source.x / input.width,
                    source.y / input.height);
                Graphics.Blit(input, rt, scale, offset);
                RenderTexture.active = rt;
                output = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                // ReadPixels copies from the active render texture, which is why rt was made
                // active just before.
                output.ReadPixels(new Rect(0, 0, 64, 64), 0, 0, false);
                Color32[] pixels = output.GetPixels32();
                // Pixel rows start at the bottom, so the badge sits near the lower right: a filled
                // disc centred at x 51, y 12 up to a squared distance of 112, about 10.6 pixels,
                // then a ring out to 139, about 11.8 pixels. Pixels outside both are left
                // untouched.
                for (int y = 0; y < 64; y++)
                {
                    for (int x = 0; x < 64; x++)
                    {
                        float dx = x - 51, dy = y - 12;
                        float distanceSquared = dx * dx + dy * dy;
                        Color32 color;
                        if (distanceSquared <= 112f)
                            color = new Color32(42, 32, 19, 235);
                        else if (distanceSquared <= 139f)
                            color = new Color32(212, 166, 81, 240);
                        else
                            continue;
                        AlphaBlendSeedPixel(pixels, y * 64 + x, color);
                    }
                }
                // Two vector grain leaves (no sprite glow or source-owned yellow).
                for (int x = 1; x < 27; x++)
                {
                    for (int y = 37; y < 64; y++)
                    {
                        // One ellipse with half-axes of 4.5 and 6.4 pixels is blended first, then
                        // two smaller ellipses with half-axes 4.4 and 2.6, centred 8 pixels apart,
                        // on top of it.
                        float a1 = (y - 51f) / 4.5f, b1 = (x - 10f) / 6.4f;
                        if (a1 * a1 + b1 * b1 < 1f)
                            AlphaBlendSeedPixel(pixels, x * 64 + y,
                                new Color32(238, 188, 94, 255));
                        float a2 = (y - 47f) / 4.4f, b2 = (x - 19f) / 2.6f;
                        float a3 = (y - 55f) / 4.4f, b3 = (x - 19f) / 2.6f;
                        if (a2 * a2 + b2 * b2 < 1f || a3 * a3 + b3 * b3 < 1f)
                            AlphaBlendSeedPixel(pixels, x * 64 + y,
                                new Color32(119, 195, 85, 255));
                    }
                }
                output.SetPixels32(pixels);
                // Apply uploads the edited pixels without mipmaps and keeps the texture readable.
                output.Apply(false, false);
                output.filterMode = FilterMode.Bilinear;
                output.wrapMode = TextureWrapMode.Clamp;
                output.name = "BotanySeedIcon_" + seedPrefab;
                // The sprite covers the whole texture with a centred pivot at 100 pixels per unit.
                return Sprite.Create(output, new Rect(0f, 0f, 64f, 64f),
                    new Vector2(0.5f, 0.5f), 100f);
            }
            catch (Exception iconError)
            {
                // On failure the partial texture is destroyed and execution falls through to the
                // final return null.
                LogIconFailure(seedPrefab, iconError.Message);
                if (output != null) UnityEngine.Object.Destroy(output);
            }
            finally
            {
                RenderTexture.active = prior;
                if (rt != null)
                    RenderTexture.ReleaseTemporary(rt);
            }
            return null;
        }
        /// <summary>
        /// Standard "over" compositing of one colour onto a pixel in place. Over an opaque pixel
        /// with alpha 235, outAlpha is 1 and the result is about 92 percent new colour and 8
        /// percent old. Over a fully transparent pixel the result is exactly the new colour.
        /// </summary>
        private static void AlphaBlendSeedPixel(Color32[] pixels, int index, Color32 over)
        {
            Color32 under = pixels[index];
            float alpha = over.a / 255f;
            float bottomAlpha = under.a / 255f;
            float outAlpha = alpha + bottomAlpha * (1f - alpha);
            // Both colours fully transparent would divide by zero below, so the pixel is set to
            // transparent black instead.
            if (outAlpha <= 0)
            {
                pixels[index] = new Color32(0, 0, 0, 0);
                return;
            }
            pixels[index] = new Color32(
                (byte)((over.r * alpha + under.r * bottomAlpha * (1f - alpha)) / outAlpha),
                (byte)((over.g * alpha + under.g * bottomAlpha * (1f - alpha)) / outAlpha),
                (byte)((over.b * alpha + under.b * bottomAlpha * (1f - alpha)) / outAlpha),
                (byte)(outAlpha * 255f));
        }
        
        private void LogIconFailure(string seed, string message)
        {
            Logger.LogWarning("[SeedIcons] Fallback for " + seed + ": " + message);
        }
        /// <summary>
        /// Replaces the seed's icon list with a single generated sprite based on the crop's first
        /// icon. It returns without changes when any input is missing or generation fails, so the
        /// seed keeps the icon cloned from BeechSeeds.
        /// </summary>
        private void AttachSeedIcon(GameObject seedPrefab, ItemDrop cropDrop, string seedName)
        {
            if (seedPrefab == null || cropDrop == null || cropDrop.m_itemData == null ||
                cropDrop.m_itemData.m_shared == null)
                return;

            Sprite[] cropIcons = cropDrop.m_itemData.m_shared.m_icons;
            if (cropIcons == null || cropIcons.Length == 0 || cropIcons[0] == null)
                return;

            // Use the real item icon path, but never touch the item's own
            // material or desaturate its resource-specific colors.
            Sprite generated = MakeSeedInventoryIcon(cropIcons[0], seedName);
            if (generated == null)
                return;
            ItemDrop itemDrop = seedPrefab.GetComponent<ItemDrop>();
            if (itemDrop != null && itemDrop.m_itemData != null &&
                itemDrop.m_itemData.m_shared != null)
                itemDrop.m_itemData.m_shared.m_icons = new[] { generated };
        }
        /// <summary>
        /// Clears both dictionaries, merges the two seed lists with the trophy seeds, and registers
        /// each definition whose crop and ingredients exist. A seed enters the dictionaries only
        /// after Jotunn accepts it, so failed seeds never appear in lookups. Skips and exceptions
        /// are counted separately for the summary log.
        /// </summary>
        private void RegisterSeedItems()
        {
            SeedsByPrefab.Clear();
            SeedsByCrop.Clear();
            var vanillaSeeds = new List<SeedDef>(VanillaSeeds);
            vanillaSeeds.AddRange(AdditionalVanillaSeeds);
            foreach (TrophySpec trophy in VanillaTrophies)
                vanillaSeeds.Add(CreateTrophySeed(trophy));
            int skipped = 0, errors = 0;
            foreach (SeedDef def in vanillaSeeds)
            {
                try
                {
                    GameObject cropPrefab = PrefabManager.Instance.GetPrefab(def.Crop);
                    ItemDrop cropDrop = cropPrefab != null ? cropPrefab.GetComponent<ItemDrop>() : null;
                    // The crop must be an existing item that is not gear. Ingredients are checked
                    // by their even-index names only.
                    bool ok = cropDrop != null && !IsForbiddenGear(cropDrop);
                    // Trophy seeds require the crop to be a real Trophy item.
                    if (ok && def.Crop.StartsWith("Trophy", StringComparison.Ordinal))
                        ok = string.Equals(cropDrop.m_itemData.m_shared.m_itemType.ToString(),
                            "Trophy", StringComparison.OrdinalIgnoreCase);
                    for (int i = 0; ok && i < def.Ingredients.Length; i += 2)
                    {
                        GameObject ingredient = PrefabManager.Instance.GetPrefab(def.Ingredients[i]);
                        ok = ingredient != null && ingredient.GetComponent<ItemDrop>() != null;
                    }
                    if (!ok)
                    {
                        Logger.LogWarning("Skipping vanilla seed " + def.Crop + ": missing item prefab/ingredient or forbidden item type.");
                        skipped++; continue;
                    }
                    // RegisterSeed returns the token later used as the item name and by the
                    // display-name helpers; it also receives the crop's own name token and the
                    // optional German label.
                    def.NameToken = BotanyLocalization.RegisterSeed(def.SeedPrefab, def.Crop,
                                cropDrop.m_itemData.m_shared.m_name, def.GermanName);
                    ItemConfig ic = new ItemConfig();
                    ic.Name = def.NameToken;
                    ic.Description = BotanyLocalization.Token("seed_desc");
                    ic.CraftingStation = SeedTablePrefabName;
                    ic.Amount = 1;
                    ic.StackSize = 50;
                    for (int i = 0; i < def.Ingredients.Length; i += 2)
                        ic.AddRequirement(def.Ingredients[i], int.Parse(def.Ingredients[i + 1]));
                    // Each seed is a clone of the vanilla BeechSeeds item with a stack size of 50,
                    // crafted one at a time at the seed table.
                    CustomItem item = new CustomItem(def.SeedPrefab, "BeechSeeds", ic);
                    AttachSeedIcon(item.ItemPrefab, cropDrop, def.SeedPrefab);
                    // With no ObjectDB yet, BindSeedRecipe resolves every ingredient through
                    // PrefabManager instead.
                    BindSeedRecipe(item, def, null);
                    if (!ItemManager.Instance.AddItem(item))
                        throw new InvalidOperationException("Jotunn rejected " + def.SeedPrefab);
                    // Indexer assignment means a repeated crop would keep its last definition in
                    // both maps rather than throwing.
                    SeedsByPrefab[def.SeedPrefab] = def;
                    SeedsByCrop[def.Crop] = def;
                }
                catch (Exception e) { errors++; Logger.LogError("Could not register vanilla seed " + def.Crop + ": " + e); }
            }
            SeedCatalogRevision++;
            Logger.LogInfo("Registered " + SeedsByPrefab.Count + " / " + vanillaSeeds.Count +
                           " vanilla resource and trophy seeds (missing/forbidden " + skipped + ", errors " + errors + "). " +
                           "Trophy entries configured: " + VanillaTrophies.Length +
                           ". Seed Table: " + SeedTablePrefabName);
        }

        // --- Automatic discovery for installed-after-creation mods ---
        private void OnModItemsRegisteredMenu()
        {
            if (AutoScanEnabled != null && AutoScanEnabled.Value) ScanModResources(false);
        }
        private void OnModItemsRegisteredWorld()
        {
            if (AutoScanEnabled != null && AutoScanEnabled.Value) ScanModResources(true);
        }
        /// <summary>
        /// Removes "(Clone)" anywhere in the object name and trims it; a missing item gives an
        /// empty string.
        /// </summary>
        private static string PrefabName(ItemDrop item)
        {
            if (item == null || item.gameObject == null) return "";
            return item.gameObject.name.Replace("(Clone)", "").Trim();
        }
        /// <summary>
        /// Collects every item name used as a requirement in any recipe. ScanModResources uses the
        /// set to admit Consumable mod items only when they are crafting inputs.
        /// </summary>
        private static HashSet<string> GetCraftIngredients(IEnumerable<Recipe> recipes)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Recipe recipe in recipes)
            {
                if (recipe == null || recipe.m_resources == null) continue;
                foreach (Piece.Requirement req in recipe.m_resources)
                    if (req != null && req.m_resItem != null)
                        result.Add(PrefabName(req.m_resItem));
            }
            return result;
        }
        // Reject Valheim/worldgen container ingredients such as PT_* room tokens.
        // They may become ItemDrop prefabs in some mod/patch combinations, but are
        // not material tags from the procedural-dungeon content and contributed no
        // obtainability evidence in a runtime scan.
        private static string TechnicalResourceReason(string prefab, ItemDrop item)
        {
            if (string.IsNullOrEmpty(prefab)) return "empty-prefab";
            // Names are lower-cased and hyphens and spaces become underscores before matching, so
            // "PT-Room X" is tested as "pt_room_x". The first matching category is returned as the
            // exclusion reason; null means the prefab passes.
            string p = prefab.ToLowerInvariant().Replace("-", "_").Replace(" ", "_");
            if (p.StartsWith("pt_hallroom_") || p.StartsWith("pt_hallroomu_") ||
                p.StartsWith("pt_room_") || p.StartsWith("pt_corridor_") ||
                p.StartsWith("pt_dungeonroom_") || p.StartsWith("pt_floorplan_"))
                return "procedural-room-token";
            if (p.StartsWith("debug_") || p.StartsWith("devonly_") || p.StartsWith("testonly_") ||
                p.StartsWith("dummy_") || p.EndsWith("_debug") || p.EndsWith("_dummy"))
                return "debug-or-test-item";
            if (p.Contains("_spawnmarker") || p.Contains("_spawner_marker") ||
                p.Contains("_worldgen_marker") || p.Contains("_roomtemplate") ||
                p.Contains("_dungeontemplate") || p.Contains("_prefabplaceholder"))
                return "internal-worldgen-item";
            return null;
        }
        /// <summary>
        /// Returns the anchor tier from StageAnchors, or 0 for a null or unknown name.
        /// </summary>
        private static int IngredientStage(string prefab)
        {
            int tier;
            return prefab != null && StageAnchors.TryGetValue(prefab, out tier) ? tier : 0;
        }
        /// <summary>
        /// Derives a tier from the crafting station's object name. The checks for blackforge,
        /// magetable and eitr come before plain "forge", since "blackforge" also contains "forge".
        /// Stations matching none of them give 0, meaning no station evidence.
        /// </summary>
        private static int StationStage(CraftingStation station)
        {
            if (station == null) return 0;
            string name = station.gameObject.name.ToLowerInvariant();
            if (name.Contains("blackforge") || name.Contains("magetable") || name.Contains("eitr")) return 4;
            if (name.Contains("forge")) return 2;
            if (name.Contains("artisan")) return 3;
            return 0;
        }
        // Explicit tier tokens are useful evidence for a new mod resource and cost
        // only as much as that tier. Unknown names do not imply the fallback tier.
        private static int BiomeNameStage(string prefab, out string explanation)
        {
            explanation = "";
            if (string.IsNullOrEmpty(prefab)) return 0;
            // Separators are removed before matching, so "Black_Forest_Ore" becomes
            // "blackforestore" and matches blackforest at tier 2.
            string p = prefab.ToLowerInvariant().Replace("_", "").Replace("-", "").Replace(" ", "");
            string[] tokens = { "meadows", "meadow", "blackforest", "darkforest", "swamp", "mountain", "plains", "mistlands", "mistland", "ashlands", "ashland", "deepnorth" };
            int[] tiers = { 1, 1, 2, 2, 3, 3, 4, 4, 4, 5, 5, 5 };
            // Tokens are tried in array order and the first hit wins; "meadows" precedes "meadow"
            // so the explanation records the longer token. "MistlandsCrystal" gives tier 4 with
            // explanation "biome-name:mistlands(T4)".
            for (int i = 0; i < tokens.Length; i++)
            {
                if (p.Contains(tokens[i]))
                {
                    explanation = "biome-name:" + tokens[i] + "(T" + tiers[i] + ")";
                    return tiers[i];
                }
            }
            return 0;
        }
        /// <summary>
        /// Estimates a tier from 1 to 5 with three evidence levels. A vanilla anchor gives HIGH.
        /// Production recipes or a biome token in the name give MEDIUM, taking the larger of the
        /// two. Without either, the configured fallback gives LOW. Evidence text records which path
        /// was taken and how many recipes merely use the item.
        /// </summary>
        private int EvaluateStage(string prefab, List<Recipe> recipes, out string confidence, out string evidence)
        {
            int known = IngredientStage(prefab);
            if (known > 0) { confidence = "HIGH"; evidence = "known-vanilla-anchor:T" + known; return known; }

            string nameExplanation;
            int biome = BiomeNameStage(prefab, out nameExplanation);
            // A resource can itself be crafted from T2 material. Name evidence
            // may raise obvious late-game materials, but a weaker T2 recipe must
            // not erase an explicit biome token in the item name.
            int ownRecipe = 0;
            int productionRecipes = 0;
            int usageRecipes = 0;
            var evidenceParts = new List<string>();
            foreach (Recipe recipe in recipes)
            {
                if (recipe == null || recipe.m_resources == null) continue;
                // Ignore self-consumption ("1 item turns into 2"), which is powerful
                // evidence of usage but not obtainability tier.
                bool producesTarget = recipe.m_item != null && string.Equals(PrefabName(recipe.m_item), prefab, StringComparison.OrdinalIgnoreCase);
                // Recipes that do not produce the target only count as usage, once per recipe
                // because of the break, and never raise the tier.
                if (!producesTarget)
                {
                    foreach (Piece.Requirement req in recipe.m_resources)
                        if (req != null && req.m_resItem != null && string.Equals(PrefabName(req.m_resItem), prefab, StringComparison.OrdinalIgnoreCase)) { usageRecipes++; break; }
                    continue;
                }
                productionRecipes++;
                // A production recipe's tier starts at its station tier and rises to the highest
                // ingredient tier, using anchors first and biome tokens second. An item made at a
                // forge from Iron gives station 2, then Iron's anchor 3, so local is 3 with reason
                // "ingredient:Iron".
                int local = StationStage(recipe.m_craftingStation);
                string localReason = local > 0 ? "station" : "";
                foreach (Piece.Requirement req in recipe.m_resources)
                {
                    if (req == null || req.m_resItem == null) continue;
                    string ingredient = PrefabName(req.m_resItem);
                    if (string.Equals(ingredient, prefab, StringComparison.OrdinalIgnoreCase)) continue;
                    int ingredientStage = IngredientStage(ingredient);
                    if (ingredientStage == 0) { string ignored; ingredientStage = BiomeNameStage(ingredient, out ignored); }
                    if (ingredientStage > local) { local = ingredientStage; localReason = "ingredient:" + ingredient; }
                }
                // The item's recipe tier is the highest over all its production recipes, not the
                // lowest.
                if (local > ownRecipe) ownRecipe = local;
                if (local > 0) evidenceParts.Add("crafted-using:" + localReason + "(T" + local + ")");
            }
            if (ownRecipe > 0)
            {
                // Recipe and name evidence are combined by maximum, clamped to 1 to 5, and at most
                // three distinct recipe reasons are kept in the evidence text.
                int combined = Math.Max(ownRecipe, biome);
                confidence = "MEDIUM"; evidence = "craft-output-evidence:" + productionRecipes + ";" + string.Join("|", evidenceParts.Distinct().Take(3).ToArray()) + (biome > 0 ? ";" + nameExplanation : "") + ";used-in-recipes:" + usageRecipes + "(not-tier-evidence)"; return Math.Max(1, Math.Min(5, combined));
            }
            // Only the name carried evidence; its tier is returned with MEDIUM confidence.
            if (biome > 0) { confidence = "MEDIUM"; evidence = nameExplanation + ";used-in-recipes:" + usageRecipes + "(not-tier-evidence)"; return biome; }

            confidence = "LOW";
            // The fallback is clamped to 1 to 5 and, with the cap enabled, lowered to 3.
            // UnknownTier 5 therefore yields 3, and the evidence notes the cap.
            int effectiveUnknown = Math.Max(1, Math.Min(5, UnknownModTier.Value));
            if (CapUnverifiedTier != null && CapUnverifiedTier.Value && effectiveUnknown > 3)
                effectiveUnknown = 3;
            evidence = (productionRecipes > 0 ? "craft-recipe-without-known-anchors" :
                "no-crafting-origin-evidence") + ";used-in-recipes:" + usageRecipes +
                "(not-tier-evidence);config-fallback:T" + UnknownModTier.Value +
                (effectiveUnknown < UnknownModTier.Value ? ";uncertain-tier-cap:T3" : "");
            return effectiveUnknown;
        }
        /// <summary>
        /// Maps a tier to the support ingredient of a mod seed; any tier other than 1 to 4,
        /// including 5, maps to FlametalNew. Callers pair it with tier * 3 items, so tier 4 costs
        /// 12 YggdrasilWood.
        /// </summary>
        private static string SupportResource(int tier)
        {
            switch (tier)
            {
                case 1: return "Wood";
                case 2: return "RoundLog";
                case 3: return "Iron";
                case 4: return "YggdrasilWood";
                default: return "FlametalNew";
            }
        }
        /// <summary>
        /// Reads TierOverrides.csv from the BotanyPots config folder, creating the folder and a
        /// template file with a UTF-8 byte order mark when missing. The flag is set before the try,
        /// so a failing read is not retried. Blank lines, lines starting with # and the header are
        /// skipped; "MyMat;4" maps MyMat to 4, tiers outside 1 to 5 are ignored, and a later line
        /// for the same prefab wins.
        /// </summary>
        private void LoadTierOverrides()
        {
            if (tierOverridesLoaded) return;
            tierOverridesLoaded = true;
            try
            {
                string dir = System.IO.Path.Combine(Paths.ConfigPath, "BotanyPots");
                System.IO.Directory.CreateDirectory(dir);
                string file = System.IO.Path.Combine(dir, "TierOverrides.csv");
                if (!System.IO.File.Exists(file))
                    System.IO.File.WriteAllText(file, "Prefab;Tier\r\n# Example: MyCustomMaterial;5\r\n", new System.Text.UTF8Encoding(true));
                foreach (string raw in System.IO.File.ReadAllLines(file))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#") || line.StartsWith("Prefab", StringComparison.OrdinalIgnoreCase)) continue;
                    string[] parts = line.Split(new[] { ';' });
                    int tier;
                    if (parts.Length >= 2 && int.TryParse(parts[1].Trim(), out tier) && tier >= 1 && tier <= 5)
                        tierOverrides[parts[0].Trim()] = tier;
                }
            }
            catch (Exception e) { Logger.LogWarning("[AutoScan] Could not load tier overrides: " + e.Message); }
        }
        /// <summary>
        /// Wraps every value in quotes, doubles embedded quotes and turns line breaks into spaces,
        /// so a"b becomes "a""b" and each row stays on one line; null becomes an empty quoted
        /// field.
        /// </summary>
        private static string EscapeCsv(string value)
        {
            return "\"" + (value ?? "").Replace("\"", "\"\"").Replace("\r", " ").Replace("\n", " ") + "\"";
        }
        /// <summary>
        /// Rewrites the whole report on each scan: one semicolon-separated row per scan row,
        /// ordered by mod name then prefab, with the seed prefab filled in only for crops that have
        /// a seed. Write errors are logged and ignored.
        /// </summary>
        private void WriteScanReport()
        {
            try
            {
                string dir = System.IO.Path.Combine(Paths.ConfigPath, "BotanyPots");
                System.IO.Directory.CreateDirectory(dir);
                var lines = new List<string> { "Prefab;Mod;ItemType;Tier;Confidence;SeedPrefab;Ingredients;Evidence;Status" };
                foreach (ScanRow row in scanRows.Values.OrderBy(r => r.Source).ThenBy(r => r.Prefab))
                {
                    string seed = SeedsByCrop.ContainsKey(row.Prefab) ? SeedForCrop(row.Prefab) : "";
                    lines.Add(string.Join(";", new[] { row.Prefab, row.Source, row.Type, row.Tier, row.Confidence, seed, row.Ingredients, row.Evidence, row.Status }.Select(EscapeCsv).ToArray()));
                }
                System.IO.File.WriteAllLines(System.IO.Path.Combine(dir, "ModScanReport.csv"), lines.ToArray(), new System.Text.UTF8Encoding(true));
            }
            catch (Exception e) { Logger.LogWarning("[AutoScan] Report write failed: " + e.Message); }
        }
        // A late/world registration pass can find recipes that did not
        // exist in the menu snapshot. Never replace stronger evidence with a LOW
        // estimate, but correct the paired ingredient of the seed recipe when
        // newly available recipe evidence identifies the right tier.
        private bool RefreshRegisteredTier(string crop, ScanRow row, List<Recipe> recipes, ObjectDB db)
        {
            // Only rows this scanner registered are touched; crops with seeds from elsewhere have
            // no REGISTERED: status.
            if (row == null || !row.Status.StartsWith("REGISTERED:", StringComparison.Ordinal)) return false;
            string confidence, evidence;
            int stage = EvaluateStage(crop, recipes, out confidence, out evidence);
            int configured;
            if (tierOverrides.TryGetValue(crop, out configured))
            {
                stage = configured; confidence = "MANUAL"; evidence = "user-configured-tier";
            }
            // A LOW result never replaces a row that already had stronger evidence; MANUAL from an
            // override is not LOW, so overrides always proceed.
            if (confidence == "LOW" && row.Confidence != "LOW") return false;
            string support = SupportResource(stage);
            GameObject supportPrefab = db.GetItemPrefab(support);
            // The support material must exist in the live ObjectDB; otherwise the recipe is left
            // as it was.
            if (supportPrefab == null || supportPrefab.GetComponent<ItemDrop>() == null) return false;
            SeedDef def;
            if (!SeedsByCrop.TryGetValue(crop, out def)) return false;
            CustomItem seedItem = ItemManager.Instance.GetItem(def.SeedPrefab);
            if (seedItem == null || seedItem.Recipe == null || seedItem.Recipe.Recipe == null ||
                seedItem.Recipe.Recipe.m_resources == null || seedItem.Recipe.Recipe.m_resources.Length < 2) return false;
            // Index 1 is the support requirement because ScanModResources adds the crop
            // requirement first and the support second. The recipe is rewritten even when the tier
            // is unchanged.
            Piece.Requirement supportRequirement = seedItem.Recipe.Recipe.m_resources[1];
            if (supportRequirement == null) return false;
            supportRequirement.m_resItem = supportPrefab.GetComponent<ItemDrop>();
            supportRequirement.m_amount = stage * 3;
            // The definition's ingredient pairs are updated too, so later rebinding through
            // BindSeedRecipe uses the same support and amount as the live recipe.
            def.Ingredients[2] = support;
            def.Ingredients[3] = (stage * 3).ToString();
            row.Tier = "T" + stage;
            row.Confidence = confidence;
            row.Evidence = evidence + ";world-rechecked";
            row.Ingredients = def.Ingredients[0] + " x" + def.Ingredients[1] + " + " + support + " x" + (stage * 3);
            row.Status = "REGISTERED:world-reevaluated";
            return true;
        }
        /// <summary>
        /// Makes the Jotunn recipe of a seed produce the seed's ItemDrop at the seed table and
        /// resolves each ingredient to an ItemDrop, preferring the live ObjectDB when one is passed
        /// and falling back to PrefabManager. The recipe must have one requirement per ingredient
        /// pair, so four ingredient strings need two requirements; any gap throws for the caller to
        /// catch.
        /// </summary>
        private Recipe BindSeedRecipe(CustomItem item, SeedDef def, ObjectDB db)
        {
            Recipe recipe = item.Recipe != null ? item.Recipe.Recipe : null;
            ItemDrop output = item.ItemPrefab ? item.ItemPrefab.GetComponent<ItemDrop>() : null;
            CraftingStation station = seedTableStation;
            if (recipe == null || output == null || station == null ||
                recipe.m_resources == null || recipe.m_resources.Length != def.Ingredients.Length / 2)
                throw new InvalidOperationException("Incomplete recipe for " + def.SeedPrefab);
            recipe.m_item = output;
            recipe.m_craftingStation = station;
            for (int i = 0; i < recipe.m_resources.Length; ++i)
            {
                string resource = def.Ingredients[2 * i];
                GameObject prefab = db != null ? db.GetItemPrefab(resource) : null;
                if (prefab == null) prefab = PrefabManager.Instance.GetPrefab(resource);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null || recipe.m_resources[i] == null)
                    throw new InvalidOperationException("Missing recipe ingredient " + resource);
                recipe.m_resources[i].m_resItem = drop;
            }
            return recipe;
        }
        /// <summary>
        /// Finds every registered seed that has no complete recipe in the live ObjectDB, rebinds
        /// its Jotunn recipe and adds it. Returns how many recipes were restored. Failures are
        /// logged and, for scanned mod seeds, recorded as FAILED:world-recipe in the scan row;
        /// vanilla seeds have no row.
        /// </summary>
        private int EnsureLiveSeedRecipes(ObjectDB db)
        {
            var recipeOutputs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Recipe candidate in db.m_recipes)
            {
                // A recipe with a missing station, output or any null requirement does not count
                // as present, so its seed is rebound.
                if (candidate == null || candidate.m_item == null || candidate.m_craftingStation == null ||
                    candidate.m_resources == null || candidate.m_resources.Any(req => req == null || req.m_resItem == null))
                    continue;
                recipeOutputs.Add(PrefabName(candidate.m_item));
            }
            int created = 0;
            foreach (SeedDef def in SeedsByPrefab.Values)
            {
                if (recipeOutputs.Contains(def.SeedPrefab)) continue;
                try
                {
                    GameObject outputObject = db.GetItemPrefab(def.SeedPrefab);
                    ItemDrop output = outputObject != null ? outputObject.GetComponent<ItemDrop>() : null;
                    if (output == null) throw new InvalidOperationException("Seed output is missing from ObjectDB");
                    CustomItem item = ItemManager.Instance.GetItem(def.SeedPrefab);
                    if (item == null) throw new InvalidOperationException("Seed is missing from Jotunn");
                    Recipe recipe = BindSeedRecipe(item, def, db);
                    // A menu-phase failed/exception recipe may already be bound to
                    // the same prefab. Refresh its output and only then attach it.
                    recipe.m_item = output;
                    // The Contains check keeps the same Recipe object from being added twice when
                    // it is already listed but was incomplete.
                    if (!db.m_recipes.Contains(recipe)) db.m_recipes.Add(recipe);
                    created++;
                    if (BotanyDeepTrace.Enabled)
                        Logger.LogInfo("[AutoScan] Restored world recipe " + def.SeedPrefab);
                }
                catch (Exception error)
                {
                    Logger.LogWarning("[AutoScan] Recipe not available for " + def.SeedPrefab + ": " + error.Message);
                    ScanRow row;
                    if (scanRows.TryGetValue(def.Crop, out row))
                        row.Status = "FAILED:world-recipe:" + error.GetType().Name;
                }
            }
            return created;
        }
        /// <summary>
        /// Turns eligible items from other mods into seed items. Each prefab passes through source
        /// checks, the already-seeded check, gear, type and technical filters and an ObjectDB
        /// presence check, then gets a tier, a support material and a recipe. In the world phase
        /// the new item and recipe are also written into the live ObjectDB, missing seed recipes
        /// are restored, and the local player's known recipes are refreshed. Each pass ends with a
        /// CSV report.
        /// </summary>
        private void ScanModResources(bool inWorld)
        {
            LoadTierOverrides();
            ObjectDB db = ObjectDB.instance;
            // Without an ObjectDB nothing is scanned and no report is written; a later
            // registration event runs the scan again.
            if (db == null) { Logger.LogWarning("[AutoScan] ObjectDB not ready; scan deferred."); return; }
            // A snapshot copy, so recipes added during this pass do not change the evidence that
            // later prefabs are evaluated against.
            var recipes = db.m_recipes != null ? new List<Recipe>(db.m_recipes) : new List<Recipe>();
            var craftIngredients = GetCraftIngredients(recipes);
            int scanned = 0, created = 0, excluded = 0, failed = 0, previous = 0;
            try
            {
                // ToList snapshots the prefab list before iterating.
                foreach (IModPrefab modPrefab in ModQuery.GetPrefabs().ToList())
                {
                    if (modPrefab == null || modPrefab.Prefab == null || modPrefab.SourceMod == null) continue;
                    if (modPrefab.SourceMod.GUID == GUID) continue; // do not scan our own resources back as modded output
                    GameObject prefab = modPrefab.Prefab;
                    ItemDrop drop = prefab.GetComponent<ItemDrop>();
                    if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                    string name = prefab.name.Replace("(Clone)", "").Trim();
                    // Seeds start with "botany_", so this keeps seeds from being seeded again.
                    if (name.StartsWith("botany_", StringComparison.OrdinalIgnoreCase)) continue;
                    scanned++;
                    string type = drop.m_itemData.m_shared.m_itemType.ToString();
                    ScanRow row;
                    // A row is created once per prefab and reused by later passes, which keeps
                    // status and evidence from the menu phase available in the world phase.
                    if (!scanRows.TryGetValue(name, out row)) { row = new ScanRow { Prefab = name, Source = modPrefab.SourceMod.Name, Type = type, Tier = "-", Confidence = "-", Ingredients = "", Evidence = "", Status = "" }; scanRows[name] = row; }

                    // Crops that already have a seed are counted as previous. During the world
                    // pass, rows this scanner registered are re-evaluated with the new recipe
                    // evidence, and a refresh error is only logged.
                    if (SeedsByCrop.ContainsKey(name)) { if (inWorld && row.Status.StartsWith("REGISTERED:", StringComparison.Ordinal)) { try { if (RefreshRegisteredTier(name, row, recipes, db) && BotanyDeepTrace.Enabled) Logger.LogInfo("[AutoScan] Revalidated " + name + " -> " + row.Tier + " (" + row.Confidence + ") " + row.Evidence); } catch (Exception refreshError) { Logger.LogWarning("[AutoScan] Could not refresh tier for " + name + ": " + refreshError.Message); } } previous++; continue; }
                    if (IsForbiddenGear(drop)) { row.Status = "EXCLUDED:equipment/tool"; excluded++; continue; }
                    // Materials and trophies are eligible; consumables only with the option on and
                    // only when some recipe uses them as an ingredient.
                    bool eligibleType = type.Equals("Material", StringComparison.OrdinalIgnoreCase) ||
                        type.Equals("Trophy", StringComparison.OrdinalIgnoreCase) ||
                        (IncludeCraftingConsumables.Value && type.Equals("Consumable", StringComparison.OrdinalIgnoreCase) && craftIngredients.Contains(name));
                    if (!eligibleType) { row.Status = "EXCLUDED:non-resource-type"; excluded++; continue; }
                    string technicalReason = TechnicalResourceReason(name, drop);
                    if (technicalReason != null)
                    {
                        row.Status = "EXCLUDED:" + technicalReason;
                        row.Evidence = "technical-prefab-filter";
                        excluded++;
                        continue;
                    }
                    // A prefab missing from ObjectDB is marked DEFERRED; since it has no seed yet,
                    // a later pass evaluates it again.
                    if (db.GetItemPrefab(name) == null) { row.Status = "DEFERRED:not-in-ObjectDB"; excluded++; continue; }

                    // Confidence and evidence are written straight into the row through the out
                    // parameters, then replaced when an override applies.
                    int stage = EvaluateStage(name, recipes, out row.Confidence, out row.Evidence);
                    int configured;
                    if (tierOverrides.TryGetValue(name, out configured)) { stage = configured; row.Confidence = "MANUAL"; row.Evidence = "user-configured-tier"; }
                    row.Tier = "T" + stage;
                    string support = SupportResource(stage);
                    GameObject supportPrefab = db.GetItemPrefab(support) ?? PrefabManager.Instance.GetPrefab(support);
                    if (supportPrefab == null || supportPrefab.GetComponent<ItemDrop>() == null)
                    {
                        row.Status = "DEFERRED:missing-tier-material:" + support;
                        excluded++;
                        continue;
                    }
                    // Trophies cost one, small-stack items three, others eight of the crop. A tier
                    // 3 material with stack size 50 costs 8 of itself + 9 Iron.
                    int mainAmount = type.Equals("Trophy", StringComparison.OrdinalIgnoreCase) ? 1 :
                        (drop.m_itemData.m_shared.m_maxStackSize <= 10 ? 3 : 8);
                    int supportAmount = stage * 3;
                    // Crop first and support second; RefreshRegisteredTier depends on that order
                    // when it rewrites requirement index 1.
                    SeedDef def = new SeedDef(name, null, name, mainAmount.ToString(), support, supportAmount.ToString());
                    def.SourceId = modPrefab.SourceMod.GUID;
                    def.SourceName = modPrefab.SourceMod.Name;
                    row.Ingredients = name + " x" + mainAmount + " + " + support + " x" + supportAmount;
                    try
                    {
                        def.NameToken = BotanyLocalization.RegisterSeed(def.SeedPrefab, name,
                                    drop.m_itemData.m_shared.m_name, null);
                        ItemConfig cfg = new ItemConfig();
                        cfg.Name = def.NameToken;
                        // The description key follows the tier, for example mod_seed_desc_3.
                        cfg.Description = BotanyLocalization.Token("mod_seed_desc_" + stage);
                        cfg.CraftingStation = SeedTablePrefabName;
                        cfg.Amount = 1;
                        cfg.StackSize = 50;
                        cfg.AddRequirement(name, mainAmount);
                        cfg.AddRequirement(support, supportAmount);
                        CustomItem item = new CustomItem(def.SeedPrefab, "BeechSeeds", cfg);
                        AttachSeedIcon(item.ItemPrefab, drop, def.SeedPrefab);
                        Recipe recipe = BindSeedRecipe(item, def, db);
                        if (!ItemManager.Instance.AddItem(item)) throw new InvalidOperationException("Jotunn rejected " + def.SeedPrefab);
                        // In the world phase the item is placed into the live ObjectDB and the
                        // recipe is pointed at the registered ItemDrop, then added once.
                        if (inWorld)
                        {
                            ItemManager.Instance.RegisterItemInObjectDB(item.ItemPrefab);
                            GameObject registeredOutput = db.GetItemPrefab(def.SeedPrefab);
                            ItemDrop registeredDrop = registeredOutput != null ? registeredOutput.GetComponent<ItemDrop>() : null;
                            if (registeredDrop == null) throw new InvalidOperationException("Late seed is missing from ObjectDB");
                            recipe.m_item = registeredDrop;
                            if (!db.m_recipes.Contains(recipe)) db.m_recipes.Add(recipe);
                        }
                        // The maps are updated only after every step above succeeded, so a failed
                        // seed never appears in lookups or in the catalog revision.
                        SeedsByPrefab[def.SeedPrefab] = def;
                        SeedsByCrop[name] = def;
                        row.Status = inWorld ? "REGISTERED:late-world" : "REGISTERED:menu";
                        created++;
                        if (BotanyDeepTrace.Enabled)
                            Logger.LogInfo("[AutoScan] " + row.Source + " | " + name + " | " + type + " | T" + stage + " | " + row.Confidence + " | " + row.Ingredients + " | " + row.Evidence);
                    }
                    catch (Exception itemError)
                    {
                        failed++; row.Status = "FAILED:" + itemError.GetType().Name;
                        Logger.LogWarning("[AutoScan] Failed to create seed for " + name + ": " + itemError);
                    }
                }
            }
            catch (Exception e) { Logger.LogError("[AutoScan] Could not enumerate modded prefabs: " + e); }
            int restored = inWorld ? EnsureLiveSeedRecipes(db) : 0;
            if (inWorld && (created > 0 || restored > 0) && Player.m_localPlayer != null)
            {
                try
                {
                    // Reflection looks up Player.UpdateKnownRecipesList without parameters and
                    // invokes it on the local player so new seed recipes show up; when the method
                    // is absent, only a warning is logged.
                    MethodInfo refreshRecipes = AccessTools.Method(typeof(Player), "UpdateKnownRecipesList", Type.EmptyTypes);
                    if (refreshRecipes != null)
                    {
                        refreshRecipes.Invoke(Player.m_localPlayer, null);
                        Logger.LogInfo("[BotanyDiscovery] Refreshed recipes after " + created + " late seed registrations and " + restored + " restored recipes.");
                    }
                    else
                    {
                        Logger.LogWarning("[BotanyDiscovery] Valheim has no UpdateKnownRecipesList method; automatic recipe refresh will follow the game's normal discovery events.");
                    }
                }
                catch (Exception error) { Logger.LogWarning("[BotanyDiscovery] Could not refresh known recipes: " + error.Message); }
            }
            // Only newly created seeds bump the revision; restored recipes and tier refreshes do
            // not.
            if (created > 0) SeedCatalogRevision++;
            if (inWorld) BotanyLocalization.RefreshSeedNames();
            if (inWorld)
                Logger.LogInfo("[AutoScan] Seed catalog: " + string.Join(", ", GetSeedSources()
                    .Select(source => source.Name + "=" + source.Count).ToArray()));
            WriteScanReport();
            Logger.LogInfo("[AutoScan] phase=" + (inWorld ? "WORLD" : "MENU") + " detected=" + scanned + " created=" + created + " previous=" + previous + " excluded/deferred=" + excluded + " failed=" + failed + " report=" + System.IO.Path.Combine(Paths.ConfigPath, "BotanyPots", "ModScanReport.csv"));
        }
        /// <summary>
        /// Strips "(Clone)" anywhere in the name before the lookup, so "botany_seed_Iron(Clone)"
        /// yields crop "Iron". Returns false with a null crop for null or unknown names.
        /// </summary>
        internal static bool TryGetCropForSeed(string seedPrefab, out string crop)
        {
            crop = null; SeedDef def;
            if (seedPrefab != null && SeedsByPrefab.TryGetValue(seedPrefab.Replace("(Clone)", "").Trim(), out def))
            { crop = def.Crop; return true; }
            return false;
        }
        /// <summary>
        /// Returns the seed prefab for a crop, or null when the crop has no seed.
        /// </summary>
        internal static string SeedForCrop(string crop)
        {
            SeedDef def;
            return crop != null && SeedsByCrop.TryGetValue(crop, out def) ? def.SeedPrefab : null;
        }
        /// <summary>
        /// No "(Clone)" stripping here. An unknown prefab is shown by its own name, and null gives
        /// an empty string.
        /// </summary>
        internal static string GetSeedDisplayName(string seedPrefab)
        {
            SeedDef def;
            return seedPrefab == null ? "" :
                (SeedsByPrefab.TryGetValue(seedPrefab, out def) ?
                    BotanyLocalization.SeedName(def.NameToken, def.Crop) :
                    seedPrefab);
        }

        /// <summary>
        /// Both maps are case-insensitive and hold the same SeedDef objects, so changes
        /// RefreshRegisteredTier makes to Ingredients are visible through either one.
        /// </summary>
        private static readonly Dictionary<string, SeedDef> SeedsByPrefab = new Dictionary<string, SeedDef>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, SeedDef> SeedsByCrop = new Dictionary<string, SeedDef>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Arguments after the German label are the crop amount and the support material with its
        /// amount: Copper costs 6 Copper + 5 RoundLog.
        /// </summary>
        private static readonly SeedDef[] VanillaSeeds = new[] {
            new SeedDef("Wood", "Holzsamen", "Wood", "10", "BeechSeeds", "1"),
            new SeedDef("Stone", "Steinsamen", "Stone", "10", "BeechSeeds", "1"),
            new SeedDef("Resin", "Harzsamen", "Resin", "8", "BeechSeeds", "1"),
            new SeedDef("LeatherScraps", "Lederrestesamen", "LeatherScraps", "6", "BeechSeeds", "1"),
            new SeedDef("DeerHide", "Hirschfellsamen", "DeerHide", "5", "BeechSeeds", "1"),
            new SeedDef("Feathers", "Federsamen", "Feathers", "8", "BeechSeeds", "1"),
            new SeedDef("FineWood", "Edelholzsamen", "FineWood", "10", "BirchSeeds", "1"),
            new SeedDef("Copper", "Kupfersamen", "Copper", "6", "RoundLog", "5"),
            new SeedDef("Tin", "Zinnsamen", "Tin", "6", "RoundLog", "5"),
            new SeedDef("Coal", "Kohlesamen", "Coal", "10", "RoundLog", "4"),
            new SeedDef("Iron", "Eisensamen", "Iron", "8", "ElderBark", "6"),
            new SeedDef("Obsidian", "Obsidiansamen", "Obsidian", "10", "WolfPelt", "3"),
            new SeedDef("Silver", "Silbersamen", "Silver", "8", "WolfPelt", "5"),
            new SeedDef("BlackMetal", "Schwarzmetallsamen", "BlackMetal", "10", "YggdrasilWood", "6")
        };
        /// <summary>
        /// Each tier string here must be one of the eight in CreateTrophySeed's switch, which
        /// throws for any other value.
        /// </summary>
        private static readonly TrophySpec[] VanillaTrophies = new[] {
            new TrophySpec("TrophyBoar","Wildschwein","Wiesen",false), new TrophySpec("TrophyDeer","Hirsch","Wiesen",false),
            new TrophySpec("TrophyNeck","Neck","Wiesen",false), new TrophySpec("TrophyEikthyr","Eikthyr","Wiesen",true),
            new TrophySpec("TrophyGreydwarf","Grauzwerg","Schwarzwald",false), new TrophySpec("TrophyGreydwarfBrute","Grauzwerg-Brut","Schwarzwald",false),
            new TrophySpec("TrophyGreydwarfShaman","Grauzwerg-Schamane","Schwarzwald",false), new TrophySpec("TrophyForestTroll","Troll (alt)","Schwarzwald",false),
            new TrophySpec("TrophyFrostTroll","Troll","Schwarzwald",false), new TrophySpec("TrophySkeleton","Skelett","Schwarzwald",false),
            new TrophySpec("TrophySkeletonPoison","Verrottetes Skelett","Schwarzwald",false), new TrophySpec("TrophyGhost","Geist","Schwarzwald",false),
            new TrophySpec("TrophyBjorn","Bär","Schwarzwald",true), new TrophySpec("TrophySkeletonHildir","Brenna","Schwarzwald",true),
            new TrophySpec("TrophyTheElder","Der Älteste","Schwarzwald",true), new TrophySpec("TrophySerpent","Seeschlange","Sumpf",true),
            new TrophySpec("TrophyAbomination","Abscheulichkeit","Sumpf",true), new TrophySpec("TrophyBlob","Schleim","Sumpf",false),
            new TrophySpec("TrophyDraugr","Draugr","Sumpf",false), new TrophySpec("TrophyDraugrFem","Draugr (Variante)","Sumpf",false),
            new TrophySpec("TrophyDraugrElite","Draugr-Elite","Sumpf",true), new TrophySpec("TrophyLeech","Blutegel","Sumpf",false),
            new TrophySpec("TrophySurtling","Surtling","Sumpf",false), new TrophySpec("TrophyWraith","Geist der Sümpfe","Sumpf",false),
            new TrophySpec("TrophyBonemass","Knochenwanst","Sumpf",true), new TrophySpec("TrophyCultist","Kultist","Gebirge",false),
            new TrophySpec("TrophyCultist_Hildir","Geirrhafa","Gebirge",true), new TrophySpec("TrophyFenring","Fenring","Gebirge",false),
            new TrophySpec("TrophyHatchling","Drache","Gebirge",false), new TrophySpec("TrophySGolem","Steingolem","Gebirge",true),
            new TrophySpec("TrophyUlv","Ulv","Gebirge",false), new TrophySpec("TrophyWolf","Wolf","Gebirge",false),
            new TrophySpec("TrophyDragonQueen","Moder","Gebirge",true), new TrophySpec("TrophyDeathsquito","Todesmücke","Ebenen",false),
            new TrophySpec("TrophyGoblin","Fuling","Ebenen",false), new TrophySpec("TrophyGoblinBrute","Fuling-Berserker","Ebenen",true),
            new TrophySpec("TrophyGoblinBruteBrosBrute","Thungr","Ebenen",true), new TrophySpec("TrophyGoblinBruteBrosShaman","Zil","Ebenen",true),
            new TrophySpec("TrophyGoblinShaman","Fuling-Schamane","Ebenen",false), new TrophySpec("TrophyGrowth","Teerwesen","Ebenen",false),
            new TrophySpec("TrophyLox","Lox","Ebenen",false), new TrophySpec("TrophyGoblinKing","Yagluth","Ebenen",true),
            new TrophySpec("TrophyDvergr","Dvergr","Nebellande",false), new TrophySpec("TrophyGjall","Gjall","Nebellande",true),
            new TrophySpec("TrophyHare","Hase","Nebellande",false), new TrophySpec("TrophySeeker","Sucher","Nebellande",false),
            new TrophySpec("TrophySeekerBrute","Sucher-Soldat","Nebellande",true), new TrophySpec("TrophySeekerQueen","Die Königin","Nebellande",true),
            new TrophySpec("TrophyTick","Zecke","Nebellande",false), new TrophySpec("TrophyAsksvin","Asksvin","Aschenlande",false),
            new TrophySpec("TrophyBlob_Lava","Lavaschleim","Aschenlande",false), new TrophySpec("TrophyBonemawSerpent","Knochenmaul","Aschenlande",true),
            new TrophySpec("TrophyCharredArcher","Verkohlter Schütze","Aschenlande",false), new TrophySpec("TrophyCharredMage","Verkohlter Magier","Aschenlande",false),
            new TrophySpec("TrophyCharredMelee","Verkohlter Krieger","Aschenlande",false), new TrophySpec("TrophyFader","Fader","Aschenlande",true),
            new TrophySpec("TrophyFallenValkyrie","Gefallene Walküre","Aschenlande",true), new TrophySpec("TrophyMorgen","Morgen","Aschenlande",true),
            new TrophySpec("TrophyVolture","Volture","Aschenlande",false), new TrophySpec("TrophyBarka","Barka","Hoher Norden",true),
            new TrophySpec("TrophyBjornUndead","Verfluchter Bär","Hoher Norden",true), new TrophySpec("TrophyBlob_Frost","Frostschleim","Hoher Norden",false),
            new TrophySpec("TrophyBlob_Morkhalla","Fleischbrei","Hoher Norden",false), new TrophySpec("TrophyDeerWhite","Weißer Hirsch","Hoher Norden",true),
            new TrophySpec("TrophyElaking","Elaking","Hoher Norden",false), new TrophySpec("TrophyJotunWarrior","Krigen","Hoher Norden",true),
            new TrophySpec("TrophyJotunWitch","Hexen","Hoher Norden",true), new TrophySpec("TrophyKvastur","Kvastur","Hoher Norden",false),
            new TrophySpec("TrophyMole","Augenloser","Hoher Norden",false), new TrophySpec("TrophyMoose","Elch","Hoher Norden",false),
            new TrophySpec("TrophySeal","Robbe","Hoher Norden",false), new TrophySpec("TrophyWrithan","Writhan","Hoher Norden",true)
        };
        /// <summary>
        /// Entries whose prefabs the running game lacks are skipped by RegisterSeedItems with a
        /// warning rather than failing the pass; entries with a null German label rely on
        /// localization alone.
        /// </summary>
        private static readonly SeedDef[] AdditionalVanillaSeeds = new[] {
            new SeedDef("Flint","Feuersteinsamen","Flint","10","BeechSeeds","1"),
            new SeedDef("Raspberry","Himbeerensamen","Raspberry","10","BeechSeeds","1"),
            new SeedDef("Mushroom","Pilzsamen","Mushroom","10","BeechSeeds","1"),
            new SeedDef("Dandelion","Loewenzahnsamen","Dandelion","10","BeechSeeds","1"),
            new SeedDef("Honey","Honigsamen","Honey","10","BeechSeeds","1"),
            new SeedDef("RawMeat","Wildschweinfleischsamen","RawMeat","8","BeechSeeds","1"),
            new SeedDef("DeerMeat","Hirschfleischsamen","DeerMeat","8","BeechSeeds","1"),
            new SeedDef("NeckTail","Nackenschwanzsamen","NeckTail","8","BeechSeeds","1"),
            new SeedDef("BeechSeeds","Buchensamen-Pflanzsamen","BeechSeeds","5","Wood","4"),
            new SeedDef("Acorn","Eichelsamen","Acorn","6","BeechSeeds","1"),
            new SeedDef("QueenBee","Bienenkoeniginsamen","QueenBee","6","BeechSeeds","1"),
            new SeedDef("RoundLog","Kernholzsamen","RoundLog","10","Wood","6"),
            new SeedDef("PineCone","Kiefernzapfensamen","PineCone","8","RoundLog","5"),
            new SeedDef("FirCone","Tannenzapfensamen","FirCone","8","RoundLog","5"),
            new SeedDef("BirchSeeds","Birkensamen-Pflanzsamen","BirchSeeds","6","RoundLog","5"),
            new SeedDef("Carrot","Karottesamen","Carrot","10","RoundLog","5"),
            new SeedDef("CarrotSeeds","Karottensamen-Pflanzsamen","CarrotSeeds","8","RoundLog","5"),
            new SeedDef("Blueberries","Blaubeeresamen","Blueberries","10","RoundLog","5"),
            new SeedDef("Thistle","Distelsamen","Thistle","10","RoundLog","5"),
            new SeedDef("MushroomYellow","Gelber Pilzsamen","MushroomYellow","10","RoundLog","5"),
            new SeedDef("BoneFragments","Knochensplittersamen","BoneFragments","10","RoundLog","5"),
            new SeedDef("GreydwarfEye","Grauzwergenaugesamen","GreydwarfEye","10","RoundLog","5"),
            new SeedDef("TrollHide","Trollledersamen","TrollHide","8","RoundLog","5"),
            new SeedDef("SurtlingCore","Surtlingkernsamen","SurtlingCore","8","RoundLog","5"),
            new SeedDef("CopperOre","Kupfererzsamen","CopperOre","10","RoundLog","5"),
            new SeedDef("TinOre","Zinnerzsamen","TinOre","10","RoundLog","5"),
            new SeedDef("Bronze","Bronzesamen","Bronze","8","RoundLog","5"),
            new SeedDef("BronzeNails","Bronzenaegelsamen","BronzeNails","10","RoundLog","5"),
            new SeedDef("Amber","Bernsteinsamen","Amber","8","RoundLog","5"),
            new SeedDef("AmberPearl","Bernsteinperlesamen","AmberPearl","8","RoundLog","5"),
            new SeedDef("Ruby","Rubinsamen","Ruby","6","RoundLog","5"),
            new SeedDef("ElderBark","Uralte Rindesamen","ElderBark","10","IronScrap","3"),
            new SeedDef("Bloodbag","Blutbeutelsamen","Bloodbag","8","ElderBark","6"),
            new SeedDef("Entrails","Eingeweidesamen","Entrails","8","ElderBark","6"),
            new SeedDef("Ooze","Schleimsamen","Ooze","8","ElderBark","6"),
            new SeedDef("Guck","Glibbersamen","Guck","8","ElderBark","6"),
            new SeedDef("Chain","Kettesamen","Chain","8","ElderBark","6"),
            new SeedDef("Root","Wurzelsamen","Root","8","ElderBark","6"),
            new SeedDef("IronScrap","Alteisensamen","IronScrap","10","ElderBark","6"),
            new SeedDef("IronOre","Eisenerzsamen","IronOre","10","ElderBark","6"),
            new SeedDef("IronNails","Eisennaegelsamen","IronNails","12","ElderBark","6"),
            new SeedDef("Turnip","Ruebesamen","Turnip","10","ElderBark","6"),
            new SeedDef("TurnipSeeds","Ruebensamen-Pflanzsamen","TurnipSeeds","8","ElderBark","6"),
            new SeedDef("WolfPelt","Wolfsfellsamen","WolfPelt","8","Obsidian","5"),
            new SeedDef("WolfMeat","Wolfsfleischsamen","WolfMeat","8","Obsidian","5"),
            new SeedDef("WolfFang","Wolfszahnsamen","WolfFang","8","Obsidian","5"),
            new SeedDef("WolfClaw","Fenrisklauesamen","WolfClaw","10","Obsidian","5"),
            new SeedDef("WolfHairBundle","Fenrishaarsamen","WolfHairBundle","10","Obsidian","5"),
            new SeedDef("Crystal","Kristallsamen","Crystal","10","Obsidian","5"),
            new SeedDef("FreezeGland","Frostdruesesamen","FreezeGland","8","Obsidian","5"),
            new SeedDef("SilverOre","Silbererzsamen","SilverOre","10","Obsidian","5"),
            new SeedDef("Onion","Zwiebelsamen","Onion","10","Obsidian","5"),
            new SeedDef("OnionSeeds","Zwiebelsamen-Pflanzsamen","OnionSeeds","8","Obsidian","5"),
            new SeedDef("SpiceMountains","Berggewuerzsamen","SpiceMountains","12","Obsidian","5"),
            new SeedDef("Flax","Flachssamen","Flax","12","Barley","8"),
            new SeedDef("Barley","Gerstesamen","Barley","12","Flax","6"),
            new SeedDef("BarleyFlour","Gerstenmehlsamen","BarleyFlour","12","Barley","8"),
            new SeedDef("LinenThread","Leinenfadensamen","LinenThread","10","Barley","8"),
            new SeedDef("Needle","Nadelsamen","Needle","10","Barley","8"),
            new SeedDef("LoxMeat","Loxfleischsamen","LoxMeat","10","Barley","8"),
            new SeedDef("LoxPelt","Loxfellsamen","LoxPelt","10","Barley","8"),
            new SeedDef("Cloudberry","Moltebeeresamen","Cloudberry","12","Barley","8"),
            new SeedDef("Tar","Teersamen","Tar","12","Barley","8"),
            new SeedDef("BlackMetalScrap","Schwarzmetallschrottsamen","BlackMetalScrap","12","Barley","8"),
            new SeedDef("ChickenMeat","Huehnerfleischsamen","ChickenMeat","12","Barley","8"),
            new SeedDef("ChickenEgg","Eisamen","ChickenEgg","8","Barley","8"),
            new SeedDef("SpicePlains","Ebenengewuerzsamen","SpicePlains","12","Barley","8"),
            new SeedDef("FishRaw","Roher Fischsamen","FishRaw","10","Tin","7"),
            new SeedDef("Chitin","Chitinsamen","Chitin","12","Tin","7"),
            new SeedDef("SerpentMeat","Schlangenfleischsamen","SerpentMeat","12","Tin","7"),
            new SeedDef("SerpentScale","Schlangenschuppesamen","SerpentScale","12","Tin","7"),
            new SeedDef("FreshSeaweed","Seetangsamen","FreshSeaweed","12","Tin","7"),
            new SeedDef("YggdrasilWood","Yggdrasilholzsamen","YggdrasilWood","12","BlackMarble","5"),
            new SeedDef("Sap","Saftsamen","Sap","12","YggdrasilWood","7"),
            new SeedDef("Softtissue","Weichgewebesamen","Softtissue","12","YggdrasilWood","7"),
            new SeedDef("BlackMarble","Schwarzer Marmorsamen","BlackMarble","12","YggdrasilWood","7"),
            new SeedDef("BlackCore","Schwarzer Kernsamen","BlackCore","10","YggdrasilWood","7"),
            new SeedDef("Eitr","Verfeinertes Eitrsamen","Eitr","10","YggdrasilWood","7"),
            new SeedDef("Carapace","Panzerplattesamen","Carapace","10","YggdrasilWood","7"),
            new SeedDef("Mandible","Kiefersamen","Mandible","10","YggdrasilWood","7"),
            new SeedDef("Bilebag","Gallebeutelsamen","Bilebag","10","YggdrasilWood","7"),
            new SeedDef("BugMeat","Sucherfleischsamen","BugMeat","12","YggdrasilWood","7"),
            new SeedDef("HareMeat","Hasenfleischsamen","HareMeat","12","YggdrasilWood","7"),
            new SeedDef("MushroomMagecap","Magierkappesamen","MushroomMagecap","12","YggdrasilWood","7"),
            new SeedDef("MushroomJotunPuffs","Jotun-Pilzsamen","MushroomJotunPuffs","12","YggdrasilWood","7"),
            new SeedDef("RoyalJelly","Koenigsgeleesamen","RoyalJelly","10","YggdrasilWood","7"),
            new SeedDef("JuteRed","Rote Jutesamen","JuteRed","10","YggdrasilWood","7"),
            new SeedDef("Wisp","Irrlichtsamen","Wisp","10","YggdrasilWood","7"),
            new SeedDef("MechanicalSpring","Mechanische Federsamen","MechanicalSpring","10","YggdrasilWood","7"),
            new SeedDef("GiantBloodSack","Blutklumpensamen","GiantBloodSack","10","YggdrasilWood","7"),
            new SeedDef("SpiceMistlands","Nebelgewuerzsamen","SpiceMistlands","12","YggdrasilWood","7"),
            new SeedDef("Blackwood","Aschenholzsamen","Blackwood","12","Grausten","6"),
            new SeedDef("Grausten","Grausteinsamen","Grausten","12","Blackwood","8"),
            new SeedDef("FlametalOreNew","Flammenerzsamen","FlametalOreNew","12","Blackwood","8"),
            new SeedDef("FlametalNew","Flammenmetallsamen","FlametalNew","10","Blackwood","8"),
            new SeedDef("CharredBone","Verkohlter Knochensamen","CharredBone","12","Blackwood","8"),
            new SeedDef("AskHide","Asksvinhautsamen","AskHide","10","Blackwood","8"),
            new SeedDef("AskBladder","Asksvinblasesamen","AskBladder","10","Blackwood","8"),
            new SeedDef("AsksvinMeat","Asksvinschwanzsamen","AsksvinMeat","10","Blackwood","8"),
            new SeedDef("VoltureMeat","Geierfleischsamen","VoltureMeat","12","Blackwood","8"),
            new SeedDef("MorgenSinew","Morgensehnesamen","MorgenSinew","12","Blackwood","8"),
            new SeedDef("MorgenHeart","Morgenherzsamen","MorgenHeart","10","Blackwood","8"),
            new SeedDef("JuteBlue","Blaue Jutesamen","JuteBlue","12","Blackwood","8"),
            new SeedDef("GemstoneRed","Blutsteinsamen","GemstoneRed","12","Blackwood","8"),
            new SeedDef("GemstoneBlue","Iolithsamen","GemstoneBlue","12","Blackwood","8"),
            new SeedDef("GemstoneGreen","Jadesamen","GemstoneGreen","12","Blackwood","8"),
            new SeedDef("CharredCogwheel","Verkohltes Zahnradsamen","CharredCogwheel","10","Blackwood","8"),
            new SeedDef("MushroomSmokePuff","Rauchpilzsamen","MushroomSmokePuff","10","Blackwood","8"),
            new SeedDef("Vineberry","Rebenbeerensamen","Vineberry","12","Blackwood","8"),
            new SeedDef("VineberrySeeds","Rebensamen-Pflanzsamen","VineberrySeeds","10","Blackwood","8"),
            new SeedDef("SpiceAshlands","Aschlandgewuerzsamen","SpiceAshlands","12","Blackwood","8"),
            new SeedDef("BoneMawSerpentMeat","Knochenmaul-Fleischsamen","BoneMawSerpentMeat","12","Blackwood","8"),
            new SeedDef("BonemawSerpentTooth","Knochenmaul-Zahnsamen","BonemawSerpentTooth","12","Blackwood","8"),
            new SeedDef("BonemawSerpentScale","Knochenmaul-Schuppesamen","BonemawSerpentScale","12","Blackwood","8"),
            new SeedDef("Frostwood","Nordholzsamen","Frostwood","12","BjornHide","5"),
            new SeedDef("FirConeFrost","Nordholz-Zapfensamen","FirConeFrost","10","Frostwood","8"),
            new SeedDef("BjornHide","Baerenfellsamen","BjornHide","12","Frostwood","8"),
            new SeedDef("BjornMeat","Baerenfleischsamen","BjornMeat","12","Frostwood","8"),
            new SeedDef("BjornPaw","Baerenpfotesamen","BjornPaw","10","Frostwood","8"),
            new SeedDef("MooseHide","Elchfellsamen","MooseHide","12","Frostwood","8"),
            new SeedDef("MooseMeat","Elchfleischsamen","MooseMeat","12","Frostwood","8"),
            new SeedDef("MooseSinew","Elchsehnesamen","MooseSinew","10","Frostwood","8"),
            new SeedDef("SealHide","Robbenfellsamen","SealHide","12","Frostwood","8"),
            new SeedDef("SealBlubber","Robbenspecksamen","SealBlubber","12","Frostwood","8"),
            new SeedDef("Ice","Eissamen","Ice","12","Frostwood","8"),
            new SeedDef("Gold","Blutgoldsamen","Gold","10","Frostwood","8"),
            new SeedDef("GoldOre","Versteinertes Gewebesamen","GoldOre","12","Frostwood","8"),
            new SeedDef("FrostCore","Frostkernsamen","FrostCore","10","Frostwood","8"),
            new SeedDef("OrbFrostFire","Frostfeuer-Essenzsamen","OrbFrostFire","10","Frostwood","8"),
            new SeedDef("OrbThunderBlood","Donnerblut-Essenzsamen","OrbThunderBlood","10","Frostwood","8"),
            new SeedDef("BarkaBranch","Gefrorener Astsamen","BarkaBranch","12","Frostwood","8"),
            new SeedDef("SpiceDeepNorth","Nordgewuerzsamen","SpiceDeepNorth","12","Frostwood","8"),
            new SeedDef("Oat","Hafersamen","Oat","12","Frostwood","8"),
            new SeedDef("OatSeeds","Hafersamen-Pflanzsamen","OatSeeds","10","Frostwood","8"),
            new SeedDef("Poteitr","Poteitrsamen","Poteitr","12","Frostwood","8"),
            new SeedDef("PoteitrSeeds","Poteitr-Samensamen","PoteitrSeeds","10","Frostwood","8"),
            new SeedDef("Kale","Gruenkohlsamen","Kale","12","Frostwood","8"),
            new SeedDef("KaleSeeds","Gruenkohlsamen-Pflanzsamen","KaleSeeds","10","Frostwood","8"),
            new SeedDef("Lingonberry","Preiselbeerensamen","Lingonberry","12","Frostwood","8"),
            new SeedDef("MoleClaws","Lange Klauensamen","MoleClaws","10","Frostwood","8"),
            new SeedDef("WrithanRoots","Writhan-Wurzelnsamen","WrithanRoots","10","Frostwood","8"),
            new SeedDef("NornThread","Nornengarnsamen","NornThread","10","Frostwood","8"),
            new SeedDef("CuredSquirrelHamstring","Gehaertete Sehnesamen","CuredSquirrelHamstring","10","Frostwood","8"),
            new SeedDef("UndeadBjornRibcage","Verfluchter Rippenbogensamen","UndeadBjornRibcage","10","Frostwood","8"),
            new SeedDef("CeramicPlate","Keramikplattesamen","CeramicPlate","10","Frostwood","8"),
            new SeedDef("Ectoplasm","Ektoplasmasamen","Ectoplasm","10","Frostwood","8"),
            new SeedDef("ProustitePowder","Proustitpulversamen","ProustitePowder","12","Frostwood","8"),
            new SeedDef("PungentPebbles","Scharfe Kieselsamen","PungentPebbles","12","Frostwood","8"),
            new SeedDef("Thunderstone","Donnersteinsamen","Thunderstone","10","Frostwood","8"),
            new SeedDef("SulfurStone","Schwefelsamen","SulfurStone","12","Frostwood","8"),
            new SeedDef("HardAntler", null, "HardAntler","2","DeerHide","6"),
            new SeedDef("AncientSeed", null, "AncientSeed","3","RoundLog","5"),
            new SeedDef("WitheredBone", null, "WitheredBone","5","ElderBark","6"),
            new SeedDef("VineGreenSeeds", null, "VineGreenSeeds","5","ElderBark","6"),
            new SeedDef("YmirRemains", null, "YmirRemains","4","Obsidian","5"),
            new SeedDef("DragonEgg", null, "DragonEgg","1","Silver","8"),
            new SeedDef("GoblinTotem", null, "GoblinTotem","2","BlackMetal","8"),
            new SeedDef("CopperScrap", null, "CopperScrap","10","YggdrasilWood","7"),
            new SeedDef("ScaleHide", null, "ScaleHide","8","YggdrasilWood","7"),
            new SeedDef("DvergrNeedle", null, "DvergrNeedle","1","Eitr","10"),
            new SeedDef("Hook", null, "Hook","4","YggdrasilWood","7"),
            new SeedDef("ShieldCore", null, "ShieldCore","2","Eitr","8"),
            new SeedDef("BronzeScrap", null, "BronzeScrap","10","Blackwood","8"),
            new SeedDef("CharcoalResin", null, "CharcoalResin","10","Blackwood","8"),
            new SeedDef("Fiddleheadfern", null, "Fiddleheadfern","10","Blackwood","8"),
            new SeedDef("CelestialFeather", null, "CelestialFeather","4","Blackwood","8"),
            new SeedDef("Charredskull", null, "Charredskull","4","Blackwood","8"),
            new SeedDef("MoltenCore", null, "MoltenCore","2","Blackwood","8"),
            new SeedDef("AsksvinEgg", null, "AsksvinEgg","2","Blackwood","8"),
            new SeedDef("VoltureEgg", null, "VoltureEgg","2","Blackwood","8"),
            new SeedDef("OatFlour", null, "OatFlour","10","Frostwood","8"),
            new SeedDef("Leatherstraps", null, "Leatherstraps","8","Frostwood","8"),
            new SeedDef("OozeMork", null, "OozeMork","8","Frostwood","8"),
            new SeedDef("ElakingHairBundle", null, "ElakingHairBundle","6","Frostwood","8"),
            new SeedDef("AncientGemstoneBlack", null, "AncientGemstoneBlack","3","Gold","8"),
            new SeedDef("AncientGemstoneGreen", null, "AncientGemstoneGreen","3","Gold","8"),
            new SeedDef("AncientGemstoneOrange", null, "AncientGemstoneOrange","3","Gold","8"),
            new SeedDef("AncientGemstonePurple", null, "AncientGemstonePurple","3","Gold","8"),
            new SeedDef("Fish1", null, "Fish1","4","BeechSeeds","1"),
            new SeedDef("Fish2", null, "Fish2","4","BeechSeeds","1"),
            new SeedDef("Fish3", null, "Fish3","4","Chitin","5"),
            new SeedDef("Fish4_cave", null, "Fish4_cave","3","Obsidian","5"),
            new SeedDef("Fish5", null, "Fish5","4","RoundLog","5"),
            new SeedDef("Fish6", null, "Fish6","4","ElderBark","6"),
            new SeedDef("Fish7", null, "Fish7","4","Barley","8"),
            new SeedDef("Fish8", null, "Fish8","4","Chitin","5"),
            new SeedDef("Fish9", null, "Fish9","4","YggdrasilWood","7"),
            new SeedDef("Fish10", null, "Fish10","4","Frostwood","8"),
            new SeedDef("Fish11", null, "Fish11","4","Blackwood","8"),
            new SeedDef("Fish12", null, "Fish12","4","Chitin","5"),
            new SeedDef("FishAnglerRaw","Samen: Roher Fisch (Anglerfisch)","FishAnglerRaw","8","YggdrasilWood","7"),
            new SeedDef("SpiceForests", null, "SpiceForests","5","ElderBark","6"),
            new SeedDef("SpiceOceans", null, "SpiceOceans","5","Chitin","5")
        };
        // Known obtainability tiers of vanilla materials, used as anchors when
        // estimating the tier of modded resources.
        private static readonly Dictionary<string, int> StageAnchors = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) {
            {"Wood",1},{"Stone",1},{"Flint",1},{"DeerHide",1},{"BeechSeeds",1},
            {"RoundLog",2},{"Copper",2},{"CopperOre",2},{"Tin",2},{"Bronze",2},
            {"Iron",3},{"IronScrap",3},{"IronOre",3},{"ElderBark",3},{"Obsidian",3},
            {"Silver",3},{"SilverOre",3},{"WolfPelt",3},
            {"Barley",4},{"Flax",4},{"BlackMetal",4},{"BlackMetalScrap",4},
            {"YggdrasilWood",4},{"BlackMarble",4},{"Sap",4},{"Eitr",4},
            {"FlametalNew",5},{"Blackwood",5},{"Frostwood",5},{"Gold",5}
        };
    }
}
