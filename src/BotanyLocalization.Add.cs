namespace ValheimBotanyPots
{
    internal static partial class BotanyLocalization
    {
        /// <summary>
        /// The texts follow the order of Languages: English, German, Spanish, French.
        /// </summary>
        private static void Add(string key, string english, string german, string spanish, string french)
        {
            var texts = new[] { english, german, spanish, french };
            for (var i = 0; i < Languages.Length; i++)
            {
                // Passed by reference, so each language gets its own copies of the name and token.
                var language = Languages[i];
                var token = Token(key);
                localization.AddTranslation(ref language, ref token, texts[i]);
            }
        }
    }
}
