/*
 * Provides the application's UI text. Load reads a catalog of keys mapped to per-language strings,
 * plus an optional table of technical phrases, from the "app" folder under root. T looks up a key
 * for the current Language. M rewrites technical messages when English is selected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace IxdaDor
{
    public static class I18n
    {
        public static string Language = "sr";
        public static Dictionary<string, Dictionary<string, string>> Catalog;
        public static Dictionary<string, string> Technical = new Dictionary<string, string>();
        public static void Load(string root)
        {
            Catalog = Json.Read<Dictionary<string, Dictionary<string, string>>>(
                File.ReadAllText(Path.Combine(root, "app", "translations.json"), System.Text.Encoding.UTF8));
            string technical = Path.Combine(root, "app", "technical-en.json");
            if (File.Exists(technical))
                Technical = Json.Read<Dictionary<string, string>>(File.ReadAllText(technical, System.Text.Encoding.UTF8));
        }
        public static string T(string key)
        {
            // If nothing is loaded or the key is unknown, the key itself is returned. A known key
            // with no entry for Language throws from the dictionary indexer.
            if (Catalog == null || !Catalog.ContainsKey(key)) return key;
            return Catalog[key][Language];
        }
        public static string M(string text)
        {
            if (text == null) return "";
            if (Language != "en") return text;
            // Longer keys are replaced first, so a short key that sits inside a longer phrase does
            // not break that phrase before it is matched.
            foreach (var pair in Technical.OrderByDescending(p => p.Key.Length)) text = text.Replace(pair.Key, pair.Value);
            return text;
        }
    }
}
