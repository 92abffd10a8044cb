using System;
using System.Globalization;
using System.Reflection;

namespace Melon
{
    public static class Goodies
    {
        public static int StringToNumber(this string value, int defaultValue = 0)
        {
            int result;
            if (value != null && int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
                return result;

            return defaultValue;
        }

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

        // the form used in .rc files
        public static string BoolToString(bool value)
        {
            return value ? "1" : "0";
        }

        public static string SafeDateTime(DateTime dateTime, string alt = "")
        {
            return Formatting.SimpleDateTime(dateTime, alt);
        }

        public static string SafeDateTimeToRFC(DateTime dateTime, string alt = "")
        {
            if (dateTime == DateTime.MinValue || dateTime == DateTime.MaxValue)
                return alt;

            return dateTime.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'", CultureInfo.InvariantCulture);
        }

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

        // as the Win32 MAKELONG macro
        public static int MakeLong(int low, int high)
        {
            return (int)(((uint)(ushort)high << 16) | (uint)(ushort)low);
        }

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

        public static bool IsInVisualStudio
        {
            get { return Snarl.CoreLibrary.Utilities.IsInVisualStudio; }
        }
    }
}
