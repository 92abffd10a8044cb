using System;
using System.Collections.Generic;

namespace Melon
{
    public static class Lists
    {
        public static KeyValuePair<string, string> SplitEntry(string entry, char separator = '=')
        {
            return Formatting.SplitPair(entry, separator);
        }

        // values are not URL-decoded; a later duplicate key replaces an earlier one
        public static Dictionary<string, string> DictionaryFromPackedString(string packed, string itemSeparator, string valueSeparator)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();

            if (string.IsNullOrEmpty(packed))
                return result;

            // Empty items from leading, trailing or repeated separators are skipped.
            foreach (string item in packed.Split(new string[] { itemSeparator }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The count of 2 splits only at the first value separator, so "a=b=c" gives key
                // "a" and value "b=c". An item without a separator maps to "".
                string[] kv = item.Split(new string[] { valueSeparator }, 2, StringSplitOptions.None);
                if (kv[0] == "")
                    continue;

                result[kv[0]] = (kv.Length > 1) ? kv[1] : "";
            }

            return result;
        }

        public static bool SafeGetFromIndex<T>(IList<T> list, int index, out T value)
        {
            // A null list or out-of-range index gives false and default(T) instead of throwing.
            if (list != null && index >= 0 && index < list.Count)
            {
                value = list[index];
                return true;
            }

            value = default(T);
            return false;
        }

        public static string SafeGetValueFromDictionary(Dictionary<string, string> dictionary, string key, string alt)
        {
            string value;
            // A null dictionary or missing key returns alt.
            if (dictionary != null && dictionary.TryGetValue(key, out value))
                return value;

            return alt;
        }
    }
}
