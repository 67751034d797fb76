// Stand-in for the game's Localization (not the real game): English words by token, $tokens replaced, unknown ones shown as [token].
using System.Collections.Generic;
using System.Text;

public class Localization
{
    private static Localization m_instance;
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance => m_instance ??= new Localization();

    private Localization()
    {
        foreach (KeyValuePair<string, string> word in VanillaData.Words()) m_translations[word.Key] = word.Value;
    }

    public void AddWord(string key, string text)
    {
        if (string.IsNullOrEmpty(key)) return;
        m_translations[key.TrimStart('$')] = text;
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        var sb = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] != '$') { sb.Append(text[i]); continue; }
            int end = i + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            if (end == i + 1) { sb.Append('$'); continue; }
            string token = text.Substring(i + 1, end - i - 1);
            sb.Append(m_translations.TryGetValue(token, out string word) ? word : "[" + token + "]");
            i = end - 1;
        }
        return sb.ToString();
    }
}
