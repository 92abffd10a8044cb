using System;
using System.Globalization;
using System.Reflection;

namespace Melon
{
    /// <summary>
    /// Odds and ends: string/number/bool conversion, date helpers and the like.
    /// </summary>
    public static class Goodies
    {
        /// <summary>
        /// Converts a string to a whole number, returning <paramref name="defaultValue"/> if it isn't one.
        /// </summary>
        public static int StringToNumber(this string value, int defaultValue = 0)
        {
            int result;
            if (value != null && int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
                return result;

            return defaultValue;
        }

        /// <summary>
        /// Converts a string to a boolean: "1", "true", "yes" and "on" (or any non-zero number) are true,
        /// anything else is false.
        /// </summary>
        public static bool StringToBool(this string value)
        {
            if (value == null)
                return false;

            switch (value.Trim().ToLowerInvariant())
            {
                case "true":
                case "yes":
                case "on":
                    return true;
            }

            return StringToNumber(value, 0) != 0;
        }

        /// <summary>
        /// Converts a boolean to "1" or "0" (the form used in .rc files).
        /// </summary>
        public static string BoolToString(bool value)
        {
            return value ? "1" : "0";
        }

        /// <summary>
        /// Returns the date and time as a readable string, or <paramref name="alt"/> if it was never set.
        /// </summary>
        public static string SafeDateTime(DateTime dateTime, string alt = "")
        {
            return Formatting.SimpleDateTime(dateTime, alt);
        }

        /// <summary>
        /// Returns the date and time as an RFC 3339 UTC timestamp (e.g. "2017-01-14T12:00:00Z"),
        /// or <paramref name="alt"/> if it was never set.
        /// </summary>
        public static string SafeDateTimeToRFC(DateTime dateTime, string alt = "")
        {
            if (dateTime == DateTime.MinValue || dateTime == DateTime.MaxValue)
                return alt;

            return dateTime.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns "Today, 14:05", "Yesterday, 14:05" or "14 Jan 2017, 14:05" for the given date and time.
        /// </summary>
        public static string DateTimeToTodayOrYesterday(DateTime dateTime, bool includeSeconds)
        {
            if (dateTime == DateTime.MinValue)
                return "n/a";

            string time = dateTime.ToString(includeSeconds ? "HH:mm:ss" : "HH:mm", CultureInfo.InvariantCulture);

            if (dateTime.Date == DateTime.Today)
                return "Today, " + time;

            if (dateTime.Date == DateTime.Today.AddDays(-1))
                return "Yesterday, " + time;

            return dateTime.ToString("d MMM yyyy", CultureInfo.InvariantCulture) + ", " + time;
        }

        /// <summary>
        /// Packs two 16-bit values into a 32-bit one, as the Win32 MAKELONG macro does.
        /// </summary>
        public static int MakeLong(int low, int high)
        {
            return (int)(((uint)(ushort)high << 16) | (uint)(ushort)low);
        }

        /// <summary>
        /// Sets the named public property (or field) of an object.
        /// </summary>
        public static bool SetObjectMember<T>(object target, string name, T value)
        {
            PropertyInfo pi = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (pi != null && pi.CanWrite)
            {
                pi.SetValue(target, value, null);
                return true;
            }

            FieldInfo fi = target.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance);
            if (fi != null)
            {
                fi.SetValue(target, value);
                return true;
            }

            return false;
        }

        /// <summary>
        /// True when running under the Visual Studio debugger host.
        /// </summary>
        public static bool IsInVisualStudio
        {
            get { return Snarl.CoreLibrary.Utilities.IsInVisualStudio; }
        }
    }
}
