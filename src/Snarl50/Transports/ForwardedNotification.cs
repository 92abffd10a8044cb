/*
 * Turns a notification into the key/value list sent to another computer, and can render that list
 * as a "notify?key=value&..." request string. Entries puts the fixed fields first, then Data, then
 * XHeaders, and drops every empty value. AsRequest walks that same list, so both forms share one
 * order and one filter.
 */
using System;
using System.Collections.Generic;
using System.Text;

using SnarlSupport;

namespace Snarl50.Transports
{
    // the receiving end handles it as a "notify" request; "source" marks it as forwarded
    static class ForwardedNotification
    {
        public static List<KeyValuePair<string, string>> Entries(NotificationInfo info)
        {
            List<KeyValuePair<string, string>> entries = new List<KeyValuePair<string, string>>();

            // a file path means nothing on the other computer, so send the stock name or the url
            string icon = info.Icon(IconTypes.Stock);
            // a stock icon wins and gets a "!" prefix, so stock "info" is sent as "!info"; without
            // one the url icon is used, and if that is empty too, _add drops the field.
            icon = (icon != "") ? "!" + icon : info.Icon(IconTypes.Url);

            _add(entries, "source", info.Source);
            _add(entries, "title", info.Title);
            _add(entries, "text", info.Text);
            _add(entries, "icon", icon);
            // zero becomes "" so that _add leaves priority out; 1 is sent as "1" and -1 as "-1".
            _add(entries, "priority", info.Priority != 0 ? info.Priority.ToString() : "");
            _add(entries, "uid", info.Uid);

            // Data and XHeaders are added after the fixed fields without any check for repeats, so
            // a "title" key in Data appears a second time.
            foreach (KeyValuePair<string, string> item in info.Data)
                _add(entries, item.Key, item.Value);

            foreach (KeyValuePair<string, string> item in info.XHeaders)
                _add(entries, item.Key, item.Value);

            return entries;
        }


        public static string AsRequest(NotificationInfo info)
        {
            StringBuilder sb = new StringBuilder("notify");
            string sep = "?";

            foreach (KeyValuePair<string, string> item in Entries(info))
            {
                // CRLF is collapsed to "\n" before MakeSnarlFriendly runs on the value. The first
                // pair is joined with "?" and the rest with "&"; with no entries at all the result
                // is just "notify".
                sb.Append(sep + item.Key + "=" + General.MakeSnarlFriendly(item.Value.Replace("\r\n", "\n")));
                sep = "&";
            }

            return sb.ToString();
        }


        /// <summary>
        /// a null or empty value leaves the key out entirely rather than sending "key=".
        /// </summary>
        private static void _add(List<KeyValuePair<string, string>> entries, string key, string value)
        {
            if (!string.IsNullOrEmpty(value))
                entries.Add(new KeyValuePair<string, string>(key, value));
        }
    }
}
