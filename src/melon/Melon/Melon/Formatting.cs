using System;
using System.Collections.Generic;
using System.Globalization;

namespace Melon
{
    /// <summary>
    /// Text formatting helpers.
    /// </summary>
    public static class Formatting
    {
        /// <summary>
        /// Wraps the text in double quotes.
        /// </summary>
        public static string Quotify(this string text)
        {
            return "\"" + text + "\"";
        }

        /// <summary>
        /// Upper-cases the first letter of the text; if <paramref name="lowerTheRest"/> is set,
        /// the rest of the text is lower-cased.
        /// </summary>
        public static string Capitalise(string text, bool lowerTheRest = false)
        {
            if (string.IsNullOrEmpty(text))
                return "";

            string rest = text.Substring(1);
            return char.ToUpper(text[0]) + (lowerTheRest ? rest.ToLower() : rest);
        }

        /// <summary>
        /// Returns the count followed by the noun, with an "s" added unless the count is one,
        /// e.g. MakePlural(" minute", 5) gives "5 minutes".
        /// </summary>
        public static string MakePlural(string noun, int count)
        {
            return count.ToString() + noun + (count == 1 ? "" : "s");
        }

        /// <summary>
        /// Returns the date and time as "yyyy-MM-dd HH:mm:ss", or <paramref name="alt"/> if it was never set.
        /// </summary>
        public static string SimpleDateTime(DateTime dateTime, string alt)
        {
            if (dateTime == DateTime.MinValue || dateTime == DateTime.MaxValue)
                return alt;

            return dateTime.ToString("yyyy'-'MM'-'dd HH':'mm':'ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the date and time converted to UTC, as "yyyy-MM-dd HH:mm:ssZ".
        /// </summary>
        public static string DateTimeToUniversalTime(DateTime dateTime)
        {
            return dateTime.ToUniversalTime().ToString("u", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Splits "key=value" at the first separator; with no separator the whole text is the key.
        /// </summary>
        public static KeyValuePair<string, string> SplitPair(string text, char separator)
        {
            if (text == null)
                return new KeyValuePair<string, string>("", "");

            int i = text.IndexOf(separator);
            if (i < 0)
                return new KeyValuePair<string, string>(text, "");

            return new KeyValuePair<string, string>(text.Substring(0, i), text.Substring(i + 1));
        }

        /// <summary>
        /// Reinterprets the bits of an unsigned 32-bit value as a signed one.
        /// </summary>
        public static int UIntToInt(uint value)
        {
            return unchecked((int)value);
        }

        /// <summary>
        /// Returns a byte count as text in binary units (e.g. "8 GB").
        /// </summary>
        /// <param name="bytes">The byte count</param>
        /// <param name="decimalPlaces">Number of decimal places shown</param>
        /// <param name="unit">Unit to use ("bytes", "KB", "MB", "GB", "TB"); empty picks the largest that fits</param>
        /// <param name="zeroText">Returned when the count is zero</param>
        public static string BytesToString(ulong bytes, int decimalPlaces, string unit, string zeroText)
        {
            if (bytes == 0)
                return zeroText;

            string[] units = { "bytes", "KB", "MB", "GB", "TB", "PB" };
            double value = bytes;
            int i = 0;

            if (string.IsNullOrEmpty(unit))
            {
                while (value >= 1024.0 && i < units.Length - 1)
                {
                    value /= 1024.0;
                    i++;
                }
            }
            else
            {
                while (i < units.Length - 1 && !units[i].Equals(unit, StringComparison.OrdinalIgnoreCase))
                {
                    value /= 1024.0;
                    i++;
                }
            }

            if (i == 0)
                return bytes.ToString() + " bytes";

            return value.ToString("F" + Math.Max(0, decimalPlaces).ToString()) + " " + units[i];
        }
    }
}
