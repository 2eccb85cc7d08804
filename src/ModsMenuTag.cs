/*
 * Stores a mod's MODS menu label, translations and descriptions as prefixed strings in an object
 * array, and reads them back. Find picks a language's label and falls back to English, while
 * Description finds description text or returns the caller's fallback.
 */
using System;
using System.Collections.Generic;

namespace MycopunkShared
{
    public static class ModsMenuTag
    {
        public const string Tag = "MycopunkShared.ModsMenu";

        public static object[] Label(string key,
                                     IDictionary<string, Dictionary<string, string>> names,
                                     IDictionary<string, Dictionary<string, string>> descriptions = null)
        {
            Dictionary<string, string> english;
            string label;
            // English text is required: a null table, no "en" entry, or no entry for the key
            // throws ArgumentException.
            if (names == null || !names.TryGetValue("en", out english) || !english.TryGetValue(key, out label))
            {
                throw new ArgumentException("Missing English MODS menu text: " + key);
            }

            // The bare Tag marks ownership and Tag:label carries English, so a label "Stats"
            // yields "MycopunkShared.ModsMenu:Stats".
            List<object> tags = new List<object> { Tag, Tag + ":" + label };
            foreach (var language in names)
            {
                string translated;
                // Empty translations are skipped, so Find falls back to English for that language.
                if (language.Key != "en" && language.Value.TryGetValue(key, out translated) && !string.IsNullOrEmpty(translated))
                {
                    tags.Add(Tag + "." + language.Key + ":" + translated);
                }
            }
            if (descriptions != null)
            {
                foreach (var language in descriptions)
                {
                    string description;
                    // Descriptions need no English entry, and every language, en included, is
                    // stored under the .description. prefix.
                    if (language.Value.TryGetValue(key, out description) && !string.IsNullOrEmpty(description))
                    {
                        tags.Add(Tag + ".description." + language.Key + ":" + description);
                    }
                }
            }
            return tags.ToArray();
        }

        public static string Language(int gameLanguageIndex)
        {
            // Only game language index 8 maps to Japanese; every other index uses English.
            return gameLanguageIndex == 8 ? "ja" : "en";
        }

        public static string Description(object[] tags, string language, string fallback)
        {
            string prefix = Tag + ".description." + language + ":";
            if (tags != null)
            {
                foreach (object tagValue in tags)
                {
                    string tag = tagValue as string;
                    // The first matching non-empty description wins; with no match the fallback is
                    // returned.
                    if (tag != null && tag.StartsWith(prefix, StringComparison.Ordinal) && tag.Length > prefix.Length)
                    {
                        return tag.Substring(prefix.Length);
                    }
                }
            }
            return fallback;
        }

        public static string Find(object[] tags, string language = "en")
        {
            if (tags == null)
            {
                return null;
            }
            string english = null;
            string translated = null;
            bool owned = false;
            foreach (object tagValue in tags)
            {
                string tag = tagValue as string;
                if (tag == null)
                {
                    continue;
                }
                // Ownership needs the bare tag or an English label tag; a translation on its own
                // still returns null.
                if (tag == Tag)
                {
                    owned = true;
                }
                else if (tag.StartsWith(Tag + ":", StringComparison.Ordinal))
                {
                    owned = true;
                    english = tag.Substring(Tag.Length + 1);
                }
                else if (tag.StartsWith(Tag + "." + language + ":", StringComparison.Ordinal))
                {
                    // Skips the Tag, the dot, the language and the colon, hence the +2.
                    translated = tag.Substring(Tag.Length + language.Length + 2);
                }
            }
            // Returns the translation if non-empty, else the English label, else an empty string
            // when only the bare tag is present; later duplicate tags overwrite earlier ones.
            return owned ? (string.IsNullOrEmpty(translated) ? english ?? "" : translated) : null;
        }
    }
}
