// Stand-in for Jotunn's Jotunn.Managers.LocalizationManager (not the real library): one CustomLocalization per plug-in, pushed to the game.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Utils;
using UnityEngine;

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        private static LocalizationManager instance;
        public static LocalizationManager Instance => instance ??= new LocalizationManager();

        public static event Action OnLocalizationAdded;

        private readonly Dictionary<string, CustomLocalization> localizations = new Dictionary<string, CustomLocalization>();

        internal static void ResetState() => instance = null;

        // The same object on every call from the same plug-in.
        public CustomLocalization GetLocalization()
        {
            var plugin = BepInExUtils.GetSourceModMetadata();
            if (!localizations.TryGetValue(plugin.GUID, out CustomLocalization localization))
                localizations[plugin.GUID] = localization = new CustomLocalization(plugin);
            return localization;
        }

        // Every plug-in's words for the selected language (English where missing) go to the game's Localization.
        internal void PushToGame()
        {
            Localization game = Localization.instance;
            if (game == null) return;
            string language = PlayerPrefs.GetString("language", "English");
            foreach (CustomLocalization localization in localizations.Values)
                foreach (var word in localization.Words(language))
                    game.AddWord(word.Key, word.Value);
            OnLocalizationAdded.SafeInvoke();
        }

        internal static string GameLocalize(string text) => Localization.instance?.Localize(text);
    }
}
