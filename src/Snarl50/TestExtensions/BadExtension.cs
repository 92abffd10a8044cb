/*
 * Test extension that fills in its info, including two example settings, but refuses to start:
 * Open always returns false and LastError returns a fixed message.
 */
using System;
using System.Collections.Generic;
using Melon;
using Snarl50.Objects;
using static Snarl50.Extension;

namespace Snarl50.TestExtensions
{
    public class BadExtension : Extension
    {
        private ExtensionInfo _info;

        public override void Initialise(ExtensionInfo extensionInfo)
        {
            _info = extensionInfo;
            _info.AppId = "ext/bad_dog";
            _info.Author = "Sample Works";
            _info.Copyright = "Copyright 2016";
            _info.Date = DateTime.Now;
            _info.Description = "Just a test extension.  It doesn't do anything: not even start...";
            _info.Flags = ExtensionFlags.None;
            _info.IconPath = FilesAndFolders.GetCurrentDirectory() + @"ext\bad.png";
            _info.Name = "Bad Extension";
            _info.SupportContact = "me";
            _info.SupportURL = "www.vendor.example";
            _info.VersionInfo = new Version(5, 666, 666);

            // Two settings: a checkbox keyed "a" with default "1" and a text field keyed "b" with
            // default "Hello, world!".
            _info.Settings = new List<Extension.ExtensionSetting>();
            _info.Settings.Add(new ExtensionSetting(ExtensionSettingType.Checkbox, "a", "Checkbox", "A checkbox", "1"));
            _info.Settings.Add(new ExtensionSetting(ExtensionSettingType.Text, "b", "Some text", "Just text...", "Hello, world!"));
        }

        public override bool Open()
        {
            // Always fails, so none of this extension's behaviour goes beyond initialisation.
            return false;
        }

        public override String LastError
        {
            get
            {
                // Same text on every call, regardless of any state.
                return "There's no way I'm starting up - no sir...";
            }
        }
    }
}
