/*
 * Holds an icon as up to four sources (a file path, a URL, a stock name and Pellario64-encoded
 * data) and turns them into one displayable file path. A legacy icon string, or the "icon-"
 * entries of a Request, are sorted into those fields. The Request and object overloads then call
 * Rebuild, which fills File from the first non-empty of Stock, Encoded and Url when File is not
 * already set. The string overload sets the fields but does not call Rebuild.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Snarl50
{
    // File is what gets displayed; Rebuild() resolves the others into it
    public class OxideIconContent
    {
        public string File;
        public string Url;
        public string Stock;
        public string Encoded;

        public OxideIconContent()
        {
        }

        // a legacy icon: "!stock-name", ".name", a URL, "file:", "stock:", "url:", "pid:", "%hicon", "resource,index" or a path
        public void UpdateFrom(string icon)
        {
            // Null or empty input leaves every field as it was.
            if (String.IsNullOrEmpty(icon)) return;

            Dictionary<IconTypes, string> icons = SnarlGlobals.DecodeLegacyIconType(icon);
            if (icons.Count == 0) return;

            // Keys missing from the decoded dictionary come back as null through valueOf. Each
            // field is therefore overwritten, with null where the string had no such part, and
            // Encoded is cleared.
            this.File = valueOf(icons, IconTypes.File);
            this.Url = valueOf(icons, IconTypes.Url);
            this.Stock = valueOf(icons, IconTypes.Stock);
            this.Encoded = null;
        }

        public void UpdateFrom(Request request)
        {
            bool found = false;
            // Values are gathered in a scratch object, so this one keeps its old icon unless the
            // request carries at least one recognised icon entry. A later entry of the same type
            // replaces an earlier one.
            OxideIconContent icons = new OxideIconContent();

            foreach (Entry entry in request.ContentUseWithCare)
            {
                if (!entry.Key.StartsWith("icon-")) continue;

                switch (SnarlGlobals.GetIconType(entry.Key))
                {
                    case IconTypes.File:
                        icons.File = entry.Value;
                        found = true;
                        break;
                    case IconTypes.Url:
                        icons.Url = entry.Value;
                        found = true;
                        break;
                    case IconTypes.Stock:
                        icons.Stock = entry.Value;
                        found = true;
                        break;
                    case IconTypes.Pellario64:
                        icons.Encoded = entry.Value;
                        found = true;
                        break;
                }
            }

            if (found)
                UpdateFrom(icons);
        }

        public void UpdateFrom(OxideIconContent icons)
        {
            // An all-empty source is ignored rather than copied, so it cannot wipe the current
            // icon.
            if (icons == null || icons.isEmpty) return;

            this.File = icons.File;
            this.Url = icons.Url;
            this.Stock = icons.Stock;
            this.Encoded = icons.Encoded;

            Rebuild();
        }

        public void Rebuild()
        {
            // An explicit file wins; otherwise the order is Stock, then Encoded, then Url.
            // Example: with Stock "info" and a Url both set, File comes from decoding "stock:info"
            // and the URL is not fetched.
            if (!String.IsNullOrEmpty(this.File)) return;

            if (!String.IsNullOrEmpty(this.Stock))
            {
                Dictionary<IconTypes, string> icons = SnarlGlobals.DecodeLegacyIconType("stock:" + this.Stock);
                // If the decoded dictionary has no File entry, File becomes null.
                this.File = valueOf(icons, IconTypes.File);
            }
            else if (!String.IsNullOrEmpty(this.Encoded))
            {
                this.File = Melon.Encoders.Pellario64.WriteToTempFolder(this.Encoded);
            }
            else if (!String.IsNullOrEmpty(this.Url))
            {
                this.File = SnarlGlobals.DownloadIconFromUrl(this.Url, true);
            }
        }

        private bool isEmpty
        {
            get
            {
                return String.IsNullOrEmpty(File) && String.IsNullOrEmpty(Url) &&
                    String.IsNullOrEmpty(Stock) && String.IsNullOrEmpty(Encoded);
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the type is absent.
        /// </summary>
        private static string valueOf(Dictionary<IconTypes, string> icons, IconTypes type)
        {
            string value = null;
            icons.TryGetValue(type, out value);
            return value;
        }
    }
}
