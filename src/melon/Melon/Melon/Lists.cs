using System;
using System.Collections.Generic;

namespace Melon
{
    /// <summary>
    /// List and dictionary helpers.
    /// </summary>
    public static class Lists
    {
        /// <summary>
        /// Splits "key=value" at the first separator; with no separator the whole entry is the key.
        /// </summary>
        public static KeyValuePair<string, string> SplitEntry(string entry, char separator = '=')
        {
            return Formatting.SplitPair(entry, separator);
        }

        /// <summary>
        /// Turns packed text such as "a=1&amp;b=2" into a dictionary.  Values are taken as they are
        /// (no URL-decoding); a later duplicate key replaces an earlier one.
        /// </summary>
        /// <param name="packed">The packed text</param>
        /// <param name="itemSeparator">Separator between entries, e.g. "&amp;"</param>
        /// <param name="valueSeparator">Separator between each key and value, e.g. "="</param>
        public static Dictionary<string, string> DictionaryFromPackedString(string packed, string itemSeparator, string valueSeparator)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();

            if (string.IsNullOrEmpty(packed))
                return result;

            foreach (string item in packed.Split(new string[] { itemSeparator }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = item.Split(new string[] { valueSeparator }, 2, StringSplitOptions.None);
                if (kv[0] == "")
                    continue;

                result[kv[0]] = (kv.Length > 1) ? kv[1] : "";
            }

            return result;
        }

        /// <summary>
        /// Gets the item at the given index, returning false if there isn't one.
        /// </summary>
        public static bool SafeGetFromIndex<T>(IList<T> list, int index, out T value)
        {
            if (list != null && index >= 0 && index < list.Count)
            {
                value = list[index];
                return true;
            }

            value = default(T);
            return false;
        }

        /// <summary>
        /// Gets the value for a key, or <paramref name="alt"/> if the key isn't there.
        /// </summary>
        public static string SafeGetValueFromDictionary(Dictionary<string, string> dictionary, string key, string alt)
        {
            string value;
            if (dictionary != null && dictionary.TryGetValue(key, out value))
                return value;

            return alt;
        }
    }
}
