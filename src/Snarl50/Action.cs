/*
 * Builds a menu action from a label and a callback spec, sorts the callback into a uid, url or
 * file kind, and resolves an icon path for it. Both constructors call setCallback and then
 * getIcon, in that order, because getIcon falls back to an icon named after the prefix that
 * setCallback chose. ToString packs the label, a fixed hint and the icon, separated by the
 * character 0xFF.
 */
using System;
using Melon;
using System.Drawing.Imaging;

namespace Snarl50 {
    public class Action {
        private string _label = "";
        private string _callbackPrefix = "";
        private string _callbackData = "";
        private string _args = "";
        private string _customIcon = "";

        public Action(string label, string callback, string args, string icon) {
            _label = label;
            _customIcon = icon;
            _args = args;
            // Must come before getIcon: with no custom icon, the default icon is chosen from
            // _callbackPrefix.
            setCallback(callback);

            getIcon();
        }

        public Action(string packed) {
            // A count of 2 keeps any later commas in the spec, so "Open,C:\a,b.txt" gives label
            // "Open" and spec "C:\a,b.txt".
            string[] parts = packed.Split(new char[] { ',' }, 2);
            string specBuf = "";
            if (parts.Length == 2) {
                _label = parts[0];
                specBuf = parts[1];
            }
            else {
                // With no comma the whole text serves as both label and spec, so "@12" gives label
                // "@12" and a uid callback with data "12".
                _label = packed;
                specBuf = packed;
            }

            setCallback(specBuf);
            getIcon();
        }

        private void setCallback(string specBuf) {
            // An empty spec matches no branch and leaves prefix and data empty, so Callback then
            // returns just ":".
            if (specBuf.StartsWith("@")) {
                _callbackPrefix = "uid";
                _callbackData = specBuf.Substring(1);
            }
            else if (Web.IsUrl(specBuf)) {
                _callbackPrefix = "url";
                _callbackData = specBuf;
            }
            else if (specBuf != "") {
                _callbackPrefix = "file";
                _callbackData = specBuf;
            }
        }

        private void getIcon() {
            string dir = Melon.FilesAndFolders.GetCurrentDirectory() + @"etc\icons\menu\{0}.png";
            string prefix = "";
            string value = "";
            // A custom icon that fails the prefix check, or whose prefix has no case here, is kept
            // unchanged.
            if (_customIcon != "") {
                if (SnarlGlobals.IsValidMenuIconPrefix(_customIcon, out prefix, out value)) {
                    switch (prefix) {
                        case "file":
                            _customIcon = value;
                            break;
                        case "stock":
                            _customIcon = string.Format(dir, value);
                            break;
                        case "url":
                            _customIcon = SnarlGlobals.DownloadIconFromUrl(value, true);
                            break;
                    }
                }
            }
            else {
                // With no custom icon the icon file is named after the callback kind, e.g.
                // "url.png"; an empty prefix yields ".png".
                _customIcon = string.Format(dir, _callbackPrefix);
            }
        }

        public string Label {
            get {
                return _label;
            }
        }

        public string Prefix {
            get {
                return _callbackPrefix;
            }
        }

        public string Data {
            get {
                return _callbackData;
            }
        }

        public string Args {
            get {
                return _args;
            }
        }


        public string Callback {
            get {
                return _callbackPrefix + ":" + _callbackData;
            }
        }


        public bool IsValid {
            get {
                return _label != "";
            }
        }

        public bool IsWin32DynamicCallback(out short data) {
            data = 0;
            bool result = false;
            if (_callbackPrefix == "uid") {
                result = Int16.TryParse(_callbackData, out data);
            }
            return result;
        }

        public override string ToString() {
            string icon = _customIcon;
            if (icon == "") {
                icon = "null";
            }

            return string.Format("{0}{3}{1}{3}{2}",
                _label,
                "null", //hint
                icon,
                '\xff'
            );
        }
    }
}
