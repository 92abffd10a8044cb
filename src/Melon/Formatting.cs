using System;
using System.Collections.Generic;
using System.Globalization;

namespace Melon
{
    public static class Formatting
    {
        public static string Quotify(this string text)
        {
            return "\"" + text + "\"";
        }

        public static string Capitalise(string text, bool lowerTheRest = false)
        {
            if (string.IsNullOrEmpty(text))
                return "";

            string rest = text.Substring(1);
            return char.ToUpper(text[0]) + (lowerTheRest ? rest.ToLower() : rest);
        }

        // MakePlural(" minute", 5) gives "5 minutes"
        public static string MakePlural(string noun, int count)
        {
            return count.ToString() + noun + (count == 1 ? "" : "s");
        }

        public static string SimpleDateTime(DateTime dateTime, string alt)
        {
            if (dateTime == DateTime.MinValue || dateTime == DateTime.MaxValue)
                return alt;

            return dateTime.ToString("yyyy'-'MM'-'dd HH':'mm':'ss", CultureInfo.InvariantCulture);
        }

        public static string DateTimeToUniversalTime(DateTime dateTime)
        {
            return dateTime.ToUniversalTime().ToString("u", CultureInfo.InvariantCulture);
        }

        public static KeyValuePair<string, string> SplitPair(string text, char separator)
        {
            if (text == null)
                return new KeyValuePair<string, string>("", "");

            int i = text.IndexOf(separator);
            if (i < 0)
                return new KeyValuePair<string, string>(text, "");

            return new KeyValuePair<string, string>(text.Substring(0, i), text.Substring(i + 1));
        }

        public static int UIntToInt(uint value)
        {
            return unchecked((int)value);
        }

        // an empty unit picks the largest that fits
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
