/*
 * Raises a notification when Caps, Scroll or Num Lock turns on and hides it when that key turns
 * off. Open records the current lock states. Each Pulse uses checkKey to compare live states with
 * the stored ones, updating them and reporting only changes. doNotification turns each change into
 * a show or hide call.
 */
using System;
using System.Windows.Forms;
using Melon;

namespace Snarl50.TestExtensions
{
    public class KeyWatcher : Snarl50.Extension
    {
        private Snarl50.ExtensionInfo _info;
        private bool _numLock = false;
        private bool _capsLock = false;
        private bool _scrollLock = false;

        public override void Initialise(ExtensionInfo extensionInfo)
        {
            _info = extensionInfo;

            _info.AppId = "net.syvodex.ext.key_watcher";
            _info.Author = "Sample Works";
            _info.Copyright = "Copyright 2017 sample works";
            _info.Date = DateTime.Now;
            _info.Description = "Notifies when any of Caps, Scroll or Num Lock are active";
            _info.Flags = ExtensionFlags.HyperFastPulse;
            _info.IconPath = Melon.FilesAndFolders.GetCurrentDirectory() + @"ext\key.png";
            _info.Name = "KeyWatcher";
            _info.SupportContact = "";
            _info.SupportURL = "www.vendor.example";
            _info.VersionInfo = new Version(5, 0, 17);
        }

        public override bool Open()
        {
            // Capturing the states here means keys already locked when the extension opens raise
            // nothing until they change.
            _numLock = Control.IsKeyLocked(Keys.NumLock);
            _scrollLock = Control.IsKeyLocked(Keys.Scroll);
            _capsLock = Control.IsKeyLocked(Keys.CapsLock);
            return true;
        }

        public override void Pulse()
        {
            if (checkKey(Keys.CapsLock, ref _capsLock)) doNotification("Caps", _capsLock);
            if (checkKey(Keys.Scroll, ref _scrollLock)) doNotification("Scroll", _scrollLock);
            if (checkKey(Keys.NumLock, ref _numLock)) doNotification("Num", _numLock);
        }

        void doNotification(string keyName, bool isLocked)
        {
            if (isLocked)
            {
                // The last argument, for example "caps-lock-on", is the same string passed to
                // HideNotification below, which ties the show and hide calls to one notification.
                _info.ShowNotification("",
                    string.Format("{0} Lock on", keyName),
                    "",
                    "!system-warning",
                    string.Format("{0}-lock-on", keyName.ToLower()));
            }
            else
            {
                _info.HideNotification(string.Format("{0}-lock-on", keyName.ToLower()));
            }
        }

        /// <summary>
        /// Returns true only when the live state differs from currentState, and updates
        /// currentState through the ref so the next pulse compares against the new value.
        /// </summary>
        bool checkKey(Keys key, ref bool currentState)
        {
            bool returnValue = false;

            bool state = Control.IsKeyLocked(key);
            if (state != currentState)
            {
                returnValue = true;
                currentState = state;
            }

            return returnValue;
        }
    }
}
