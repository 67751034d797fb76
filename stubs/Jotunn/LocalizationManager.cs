// Stand-in for Jotunn's Jotunn.Managers.LocalizationManager (not the real library): one CustomLocalization per plug-in, pushed to the game.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Extensions;
using UnityEngine;

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        private static LocalizationManager instance;
        public static LocalizationManager Instance => instance ??= new LocalizationManager();

        public static event Action OnLocalizationAdded;

        private readonly List<CustomLocalization> localizations = new List<CustomLocalization>();

        internal static void ResetState() => instance = null;

        public CustomLocalization GetLocalization()
        {
            var localization = new CustomLocalization();
            localizations.Add(localization);
            return localization;
        }

        // Every plug-in's words for the selected language (English where missing) go to the game's Localization.
        internal void PushToGame()
        {
            string language = PlayerPrefs.GetString("language", "English");
            foreach (CustomLocalization localization in localizations)
                foreach (var word in localization.Words(language))
                    Localization.instance.AddWord(word.Key, word.Value);
            OnLocalizationAdded.SafeInvoke();
        }
    }
}
