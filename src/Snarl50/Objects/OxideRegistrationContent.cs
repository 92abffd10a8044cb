/*
 * Builds a registration record from an incoming Request. The constructor copies the title, icon,
 * hint, version, config URL and reply port, then scans the request's entries twice. The first scan
 * turns "event-<id>-<field>" keys into an event list. The second turns "icon-..." keys into the
 * Icons object. When no valid icon file results, an encoded icon is written to a temp file, or
 * failing that the icon URL is downloaded, so that Icons.File is filled where possible.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Snarl50.Objects
{
    public class OxideRegistrationContent : OxideContent
    {
        public string Title;
        public string Icon;
        public string Description;
        public string Version;
        public string ConfigurationUrl;
        public int ReplyPort;
        public List<OxideEventContent> Events;
        public OxideNotificationContent Defaults;
        public OxideIconContent Icons;

        public int ReplyTo;
        public int ReplyWith;

        /// <summary>
        /// Leaves every field at its default, including null Events, Defaults and Icons.
        /// </summary>
        public OxideRegistrationContent()
        {
        }


        public OxideRegistrationContent(Request request)
            : base()
        {
            this.Title = request.AppTitle;

            this.Icon = request.SafeGetValue("icon");
            this.Description = request.SafeGetValue("hint");
            this.Version = request.SafeGetValue("version");
            this.ConfigurationUrl = request.SafeGetValue("config-url");

            this.ReplyPort = request.ReplyPort;

            // These collections must exist before getEvents and getIcons run, because both write
            // into them.
            this.Events = new List<OxideEventContent>();
            this.Defaults = new OxideNotificationContent();
            this.Icons = new OxideIconContent();

            getEvents(request);
            getIcons(request);
        }

        /// <summary>
        /// Strips the six-character "event-" prefix and splits the rest. For example,
        /// "event-new-mail-name" gives "new-mail-name", which splits into id "new-mail" and field
        /// "name". Entries that share an id update one OxideEventContent. Fields other than name
        /// and action are ignored, and keys that don't split into two parts are skipped.
        /// </summary>
        private void getEvents(Request request)
        {
            foreach (Entry item in request.ContentUseWithCare)
            {
                if (item.Key.StartsWith("event-"))
                {
                    List<string> parts = splitEventEntry(item.Key.Substring(6));

                    if (parts.Count != 2)
                        continue;

                    OxideEventContent eventContent = Events.Find(e => e.Id == parts[0]);

                    if (eventContent == null)
                    {
                        eventContent = new OxideEventContent(parts[0], "", "");

                        Events.Add(eventContent);
                    }

                    switch (parts[1])
                    {
                        case "name":
                            eventContent.Name = item.Value;
                            break;
                        case "action":
                            eventContent.Action = item.Value;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Splits at the last dash, so ids may contain dashes. A name with no dash, or whose only
        /// dash is its first character, yields an empty list. A trailing dash yields an empty field
        /// name.
        /// </summary>
        private List<string> splitEventEntry(string name)
        {
            List<string> parts = new List<string>();

            int pos = name.LastIndexOf('-');

            if (pos > 0)
            {
                parts.Add(name.Substring(0, pos));
                parts.Add(name.Substring(pos + 1));
            }

            return parts; 
        }

        /// <summary>
        /// The legacy "icon" value is applied first, and any valid "icon-..." entries then override
        /// the matching Icons fields. The fallback at the end runs only when no file was set. In
        /// that case encoded data takes precedence over a URL.
        /// </summary>
        private void getIcons(Request request)
        {
            // 1) legacy icon handling - constructing URIs. An icon here can be an HTTP address
            // or a "file:///..." URL.

            this.Icon = request.SafeGetValue("icon");

            if (!string.IsNullOrEmpty(this.Icon))
                this.Icons.UpdateFrom(Icon);

            // 2) Newer icon methods. Easy then!

            foreach (Entry item in request.ContentUseWithCare)
            {
                if (item.Key.StartsWith("icon-"))
                    decodeNewIconType(item.Key, item.Value);
            }

            if (string.IsNullOrEmpty(this.Icons.File))
            {
                if (!string.IsNullOrEmpty(this.Icons.Encoded))
                {
                    this.Icons.File = Melon.Encoders.Pellario64.WriteToTempFolder(Icons.Encoded);
                }
                else
                    if (!string.IsNullOrEmpty(Icons.Url))
                    {
                        this.Icons.File = SnarlGlobals.DownloadIconFromUrl(Icons.Url, true);
                    }
            }
        }

        /// <summary>
        /// Each icon type is stored only when its value passes a check: the file exists, the stock
        /// icon exists, or the value is a URL. Encoded data is stored without a check. Unrecognised
        /// types are ignored, and a later valid entry of the same type replaces an earlier one.
        /// </summary>
        private void decodeNewIconType(string key, string value)
        {
            IconTypes type = SnarlGlobals.GetIconType(key);

            switch (type)
            {
                case IconTypes.File:
                    if (File.Exists(value))
                        Icons.File = value;
                    break;
                case IconTypes.Pellario64:
                    this.Icons.Encoded = value;
                    break;
                case IconTypes.Stock:
                    if (stockIconExists(value))
                        this.Icons.Stock = value;
                    break;
                case IconTypes.Url:
                    if (Melon.Web.IsUrl(value))
                        this.Icons.Url = value;
                    break;
            }
        }

        /// <summary>
        /// Resolves the name to a ".png" file under etc\icons\stock in the current directory. The
        /// prefix check rejects names such as "..\x" that resolve outside that folder. Any
        /// exception, for example from invalid path characters, is treated as not found.
        /// </summary>
        private bool stockIconExists(string value)
        {
            try
            {
                string stockFolder = Path.GetFullPath(Directory.GetCurrentDirectory() + "\\etc\\icons\\stock\\");
                string p = Path.GetFullPath(stockFolder + value + ".png");

                return p.StartsWith(stockFolder, StringComparison.OrdinalIgnoreCase) && File.Exists(p);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
