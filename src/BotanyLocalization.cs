/*
 * Registers the mod's translated UI text through Jotunn and keeps each seed's display name in step
 * with the game's own localization. Register has to run first. It fetches the Jotunn
 * CustomLocalization, finds the game's Localization singleton and its Localize and AddWord methods
 * by reflection, adds the fixed texts, and subscribes RefreshSeedNames to Jotunn's localization
 * event. RegisterSeed stores each seed's crop label and fallbacks in the shared Seeds map and
 * works out its names at once. RefreshSeedNames recomputes them later, and Unregister detaches the
 * event and empties the map.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using HarmonyLib;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace ValheimBotanyPots
{
    internal static partial class BotanyLocalization
    {
        /// <summary>
        /// Every key starts with '$', so the token is a localization reference; UpdateSeedName
        /// depends on this when it strips the first character before calling AddWord.
        /// </summary>
        private const string Prefix = "$botanypots_";
        /// <summary>
        /// Four language names, in the same order as the four texts passed after the key in each
        /// Add call below.
        /// </summary>
        private static readonly string[] Languages = { "English", "German", "Spanish", "French" };
        /// <summary>
        /// Set by Register; Text dereferences it, so Text must not be called before Register.
        /// </summary>
        private static CustomLocalization localization = null!;
        /// <summary>
        /// These three stay null if the game's Localization type is not found. GameText and
        /// UpdateSeedName check for null and fall back to the raw label or to Jotunn.
        /// </summary>
        private static FieldInfo gameInstance = null!;
        private static MethodInfo gameLocalize = null!;
        private static MethodInfo gameAddWord = null!;

        /// <summary>
        /// Example: Token("silo") gives "$botanypots_silo".
        /// </summary>
        internal static string Token(string name) => Prefix + name;

        internal static void Register()
        {
            // Must come before the Add calls and before any RegisterSeed call, which use this
            // object.
            localization = LocalizationManager.Instance.GetLocalization();
            // AccessTools.TypeByName returns null when the type is missing, and the reflection
            // lookups are then skipped.
            var type = AccessTools.TypeByName("Localization");
            if (type != null)
            {
                gameInstance = AccessTools.Field(type, "m_instance");
                gameLocalize = AccessTools.Method(type, "Localize", new[] { typeof(string) });
                gameAddWord = AccessTools.Method(type, "AddWord", new[] { typeof(string), typeof(string) });
            }
            Add("silo", "Botany Silo", "Botany-Silo", "Silo botánico", "Silo botanique");
            Add("silo_desc", "Collects harvests from nearby Botany Pots. Set its range to 10–60 m from the silo window.",
                "Sammelt die Ernte aus Botany-Töpfen. Im Silo lässt sich die Reichweite auf 10–60 m einstellen.",
                "Recoge la cosecha de las macetas botánicas cercanas. Ajusta el alcance de 10 a 60 m en la ventana del silo.",
                "Collecte les récoltes des pots botaniques à proximité. Réglez la portée de 10 à 60 m dans la fenêtre du silo.");
            Add("silo_pots", "Pots: {0}", "Töpfe: {0}", "Macetas: {0}", "Pots : {0}");
            Add("annex_bronze", "Black Forest Silo Annex", "Grauwald-Siloanbau", "Anexo de silo del Bosque Negro", "Extension de la Forêt noire");
            Add("annex_iron", "Swamp Silo Annex", "Sumpf-Siloanbau", "Anexo de silo del Pantano", "Extension du Marais");
            Add("annex_silver", "Mountain Silo Annex", "Gebirgs-Siloanbau", "Anexo de silo de la Montaña", "Extension de la Montagne");
            Add("annex_desc", "Adds 40 storage slots on its assigned side of the Botany Silo.",
                "Bringt 40 zusätzliche Lagerplätze an seiner festen Seite des Botany-Silos.",
                "Añade 40 espacios en su lado asignado del silo botánico.",
                "Ajoute 40 emplacements sur son côté attitré du silo botanique.");
            Add("annex_socket_unavailable", "Aim at a nearby silo with the matching socket free.",
                "Ziele auf ein nahes Silo mit freiem Anschluss für diesen Anbau.",
                "Apunta a un silo cercano con la conexión correspondiente libre.",
                "Visez un silo proche dont la prise correspondante est libre.");
            Add("seed_chest", "Seed Chest", "Saatgutkiste", "Cofre de semillas", "Coffre à graines");
            Add("seed_chest_desc", "Stores only Botany seeds. A Pot Board within 10 m can use its 200 slots.",
                "Lagert nur Botany-Samen. Eine Topfverwaltung in bis zu 10 m Entfernung kann auf die 200 Plätze zugreifen.",
                "Guarda solo semillas de Botany. Un tablero a 10 m o menos puede usar sus 200 espacios.",
                "Contient uniquement des graines Botany. Un tableau à 10 m ou moins peut utiliser ses 200 places.");
            Add("seed_chest_unlinked", "Build a Seed Chest within 10 m of this Pot Board.",
                "Baue eine Saatgutkiste im Umkreis von 10 m um die Topfverwaltung.",
                "Construye un cofre de semillas a 10 m o menos de este tablero.",
                "Construisez un coffre à graines à 10 m ou moins de ce tableau.");
            Add("seed_chest_empty", "The Seed Chest is empty.", "Die Saatgutkiste ist leer.",
                "El cofre de semillas está vacío.", "Le coffre à graines est vide.");
            Add("seed_chest_controls",
                "Drag to store · Click to select · Ctrl-click to plant · Right-click to take one",
                "Ziehen zum Lagern · Klick zum Wählen · Strg-Klick zum Pflanzen · Rechtsklick für einen Samen",
                "Arrastra para guardar · Clic para elegir · Ctrl+clic para plantar · Clic derecho para retirar una",
                "Glisser pour ranger · Cliquer pour choisir · Ctrl-clic pour planter · Clic droit pour en prendre une");
            Add("seed_chest_selected", "{0} · Click a planting slot or click here to cancel",
                "{0} · Saatplatz anklicken oder hier abbrechen", "{0} · Haz clic en un espacio para plantar o aquí para cancelar",
                "{0} · Cliquez sur un emplacement pour planter ou ici pour annuler");
            Add("seed_chest_transfer_failed", "Seed transfer failed. Check seed stock, storage space and access.",
                "Samen nicht übertragen. Prüfe den Samenvorrat, freien Platz und den Zugriff.",
                "No se pudo transferir la semilla. Revisa tu reserva, el espacio y el acceso.",
                "Transfert impossible. Vérifiez le stock, la place et les droits d’accès.");
            Add("remote_title", "Pot Board", "Topfverwaltung", "Tablero de macetas", "Tableau des pots");
            Add("remote_desc", "Manage pots within range of a nearby Botany Silo.", "Verwalte Töpfe in Reichweite eines nahen Botany-Silos.", "Gestiona las macetas al alcance de un silo botánico cercano.", "Gérez les pots à portée d’un silo botanique proche.");
            Add("remote_open", "Manage pots", "Töpfe verwalten", "Gestionar macetas", "Gérer les pots");
            Add("remote_no_silo", "Build within silo range", "In Silo-Reichweite bauen", "Construye al alcance de un silo", "Construisez à portée d’un silo");
            Add("remote_harvest", "Harvest", "Ernte", "Cosecha", "Récolte");
            Add("remote_empty", "No pots in range", "Keine Töpfe in Reichweite", "No hay macetas cerca", "Aucun pot à portée");
            Add("remote_back", "Planting slots", "Saatplätze", "Espacios de plantación", "Emplacements");
            Add("remote_no_seeds", "No seeds in your inventory", "Keine Samen im Inventar", "No tienes semillas", "Aucune graine en inventaire");
            Add("remote_read_only", "Currently read-only", "Derzeit nur Ansicht", "Solo lectura por ahora", "Lecture seule pour le moment");
            Add("remote_no_free_slot", "No free planting slot", "Kein freier Saatplatz", "No hay espacios de plantación libres", "Aucun emplacement de plantation libre");
            Add("remote_quick_plant", "Choose seed · Ctrl-click to plant", "Samen wählen · Strg-Klick zum Pflanzen", "Elegir semilla · Ctrl+clic para plantar", "Choisir une graine · Ctrl-clic pour planter");
            Add("remote_remove", "Take seed", "Samen entnehmen", "Retirar semilla", "Retirer la graine");
            Add("remote_failed", "Seed transfer failed. Check inventory space and pot access.", "Samen nicht übertragen. Prüfe Inventarplatz und Zugriff.", "No se pudo transferir la semilla. Revisa el inventario y el acceso.", "Transfert impossible. Vérifiez la place et l’accès au pot.");
            Add("basic_pot", "Basic Pot", "Einfacher Topf", "Maceta básica", "Pot simple");
            Add("advanced_pot", "Advanced Pot", "Verbesserter Topf", "Maceta avanzada", "Pot amélioré");
            Add("elite_pot", "Elite Pot", "Elite-Topf", "Maceta de élite", "Pot d’élite");
            Add("mega_pot", "Mega Pot", "Mega-Topf", "Maceta mega", "Méga-pot");
            Add("ultra_pot", "Ultra Pot", "Ultra-Topf", "Maceta ultra", "Ultra-pot");
            Add("fat_pot", "Fat Pot", "Riesentopf", "Maceta gigante", "Pot géant");
            Add("pot_desc_1", "One planting slot. Harvest by hand or with a Botany Silo.", "Ein Saatplatz. Ernte von Hand oder mit einem Botany-Silo.", "Un espacio de plantación. Recoge la cosecha a mano o con un silo botánico.", "Un emplacement de plantation. Récoltez à la main ou avec un silo botanique.");
            // Counts 2, 3, 4, 5 and 10 share one plural template with the count inserted, such as
            // "pot_desc_10". The single-slot text is added separately above.
            foreach (var n in new[] { 2, 3, 4, 5, 10 })
            {
                Add("pot_desc_" + n, $"{n} independent planting slots. Harvest by hand or with a Botany Silo.", $"{n} unabhängige Saatplätze. Ernte von Hand oder mit einem Botany-Silo.", $"{n} espacios de plantación independientes. Recoge la cosecha a mano o con un silo botánico.", $"{n} emplacements de plantation indépendants. Récoltez à la main ou avec un silo botanique.");
            }
            Add("pot_use", "Open planting slots", "Saatplätze öffnen", "Abrir espacios de plantación", "Ouvrir les emplacements");
            Add("recover_seeds", "Recover old seeds", "Alte Samen zurückholen", "Recuperar semillas antiguas", "Récupérer les anciennes graines");
            Add("seed_table", "Seed Table", "Saatgutwerkbank", "Mesa de semillas", "Table à graines");
            Add("seed_table_desc", "A flower-decorated workbench for Botany Pots seed recipes.", "Blumenverzierte Werkbank für die Saatgutrezepte von Botany Pots.", "Banco decorado con flores para fabricar las semillas de Botany Pots.", "Établi fleuri pour fabriquer les graines de Botany Pots.");
            Add("search", "Search seeds …", "Samen suchen …", "Buscar semillas…", "Rechercher des graines…");
            Add("groups", "Mod groups", "Modgruppen", "Grupos de mods", "Groupes de mods");
            Add("no_recipes", "No recipes", "Keine Rezepte", "Sin recetas", "Aucune recette");
            Add("seed_format", "Seeds: {0}", "Samen: {0}", "Semillas de {0}", "Graines : {0}");
            Add("seed_desc", "Plant in a Botany Pot to repeatedly produce this resource.", "In einen Botany-Topf einsetzen, um diese Ressource dauerhaft zu produzieren.", "Plántala en una maceta botánica para producir este recurso de forma continua.", "Plantez ces graines dans un pot botanique pour produire cette ressource en continu.");
            // Adds keys mod_seed_desc_1 through mod_seed_desc_5, each with the tier number written
            // into every language's text.
            for (var t = 1; t <= 5; t++)
                Add("mod_seed_desc_" + t, $"Tier {t} seed from a detected mod. Plant in a Botany Pot to produce this resource.", $"Saatgut aus einer erkannten Mod (Stufe {t}). In einem Botany-Topf einsetzen, um diese Ressource zu produzieren.", $"Semilla de nivel {t} de un mod detectado. Plántala en una maceta botánica para producir este recurso.", $"Graines de niveau {t} issues d’un mod détecté. Plantez-les dans un pot botanique pour produire cette ressource.");
            // Seed names depend on the active translations, so they are recomputed whenever Jotunn
            // reports that a localization was added.
            LocalizationManager.OnLocalizationAdded += RefreshSeedNames;
        }

        internal static void Unregister()
        {
            // Detaches the handler added in Register; without this, a later Register would
            // subscribe it a second time.
            LocalizationManager.OnLocalizationAdded -= RefreshSeedNames;
            Seeds.Clear();
        }

        /// <summary>
        /// Looks up the prefixed token, so callers pass the short key, such as
        /// Text("remote_harvest").
        /// </summary>
        internal static string Text(string key) => localization.TryTranslate(Token(key));
        /// <summary>
        /// Only labels containing '$' are sent to the game's Localize, and only when both the
        /// singleton and the method are available. In every other case, and when Localize returns
        /// something other than a string, the label comes back unchanged.
        /// </summary>
        internal static string GameText(string label) => !string.IsNullOrEmpty(label) && label.IndexOf('$') >= 0 && gameInstance?.GetValue(null) is { } game && gameLocalize is not null ? gameLocalize.Invoke(game, new object[] { label }) as string ?? label : label;

        private sealed class SeedText
        {
            /// <summary>
            /// CropLabel may hold '$' tokens for the game to translate. FallbackCrop is used when
            /// that fails. GermanName may be null. DisplayName and CropName are filled in by
            /// UpdateSeedName.
            /// </summary>
            internal string CropLabel = null!, FallbackCrop = null!, GermanName = null!, DisplayName = null!, CropName = null!;
        }

        internal static string RegisterSeed(string prefab, string crop, string cropLabel, string germanName)
        {
            // The prefab name is turned into uppercase hex of its UTF-8 bytes, so the key contains
            // only 0-9 and A-F. For example, prefab "AB" gives bytes 41 42, BitConverter gives
            // "41-42", and the key is "$botanypots_seed_name_4142".
            var key = Token("seed_name_" + System.BitConverter.ToString(Encoding.UTF8.GetBytes(prefab)).Replace("-", ""));
            var seed = new SeedText { CropLabel = cropLabel, FallbackCrop = ReadablePrefab(crop), GermanName = germanName };
            // For this one crop, the label gets an extra game token and a fixed readable fallback
            // instead of the one derived from the prefab name.
            if (crop == "FishAnglerRaw") { seed.CropLabel += " ($animal_fish9)"; seed.FallbackCrop = "Raw Fish (Anglerfish)"; }
            // Registering the same prefab again replaces the earlier entry under the same key.
            Seeds[key] = seed;
            // The game singleton may still be null at this point, and UpdateSeedName then writes
            // the name into Jotunn's localization instead.
            UpdateSeedName(key, seed, gameInstance?.GetValue(null));
            return key;
        }

        /// <summary>
        /// A null key or an unregistered key returns the fallback; otherwise this returns the name
        /// cached by the last UpdateSeedName.
        /// </summary>
        internal static string SeedName(string key, string fallback) => key != null && Seeds.TryGetValue(key, out var seed) ? seed.DisplayName : fallback;
        internal static string CropName(string key, string fallback) => key != null && Seeds.TryGetValue(key, out var seed) ? seed.CropName : fallback;

        internal static void RefreshSeedNames()
        {
            // The value may be null if the game's localization is not up yet; UpdateSeedName
            // handles that case.
            object game = gameInstance?.GetValue(null)!;
            foreach (var entry in Seeds) UpdateSeedName(entry.Key, entry.Value, game);
        }

        private static void UpdateSeedName(string key, SeedText seed, object game)
        {
            var crop = GameText(seed.CropLabel);
            // The game translation is rejected in favour of the prefab-based fallback in three
            // cases: it is blank, it is the unchanged '$' token, or it is wrapped in square
            // brackets.
            if (string.IsNullOrWhiteSpace(crop) || crop == seed.CropLabel && crop.StartsWith("$", System.StringComparison.Ordinal) ||
                crop.StartsWith("[", System.StringComparison.Ordinal) && crop.EndsWith("]", System.StringComparison.Ordinal)) crop = seed.FallbackCrop;
            seed.CropName = crop;
            // With a German name and the "language" preference set to German, that name is used as
            // is. Otherwise the crop goes through seed_format, for example "Seeds: Raw Fish
            // (Anglerfish)" in English.
            seed.DisplayName = seed.GermanName != null && PlayerPrefs.GetString("language", "English") == "German" ? seed.GermanName : string.Format(Text("seed_format"), crop);
            // AddWord takes the key without its leading '$', so "$botanypots_seed_name_4142" is
            // stored as "botanypots_seed_name_4142".
            if (game is not null && gameAddWord is not null)
                gameAddWord.Invoke(game, new object[] { key.Substring(1), seed.DisplayName });
            else
            {
                // Without the game's AddWord, the name is added to Jotunn's localization under
                // English only.
                var language = "English"; localization.AddTranslation(ref language, ref key, seed.DisplayName);
            }
        }

        private static string ReadablePrefab(string prefab)
        {
            var text = new StringBuilder();
            for (var i = 0; i < prefab.Length; i++)
            {
                var character = prefab[i];
                // Underscores and hyphens become spaces, and a space is inserted where an
                // uppercase letter follows a lowercase one. For example, "FishAnglerRaw" becomes
                // "Fish Angler Raw" and "Wood_core" becomes "Wood core".
                if (character == '_' || character == '-') text.Append(' ');
                else { if (i > 0 && char.IsUpper(character) && char.IsLower(prefab[i - 1])) text.Append(' '); text.Append(character); }
            }
            // Trim removes spaces produced by leading or trailing separators. Repeated separators
            // inside the name still leave several spaces.
            return text.ToString().Trim();
        }
        /// <summary>
        /// Maps each seed key from RegisterSeed to its cached text. Lookups are case-sensitive
        /// because of the ordinal comparer, and the map is emptied by Unregister.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, SeedText> Seeds = new System.Collections.Generic.Dictionary<string, SeedText>(System.StringComparer.Ordinal);
    }
}
