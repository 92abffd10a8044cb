/*
 * Extension that shows a notification at the top of each hour, decided each time Pulse runs.
 * Initialise fills in the descriptive info and registers the one event class whose id Pulse uses.
 */
using System;
using System.Collections.Generic;

using Melon;

using Snarl50;
using Snarl50.Objects;

namespace Snarl50.TestExtensions
{
    public class HourlyChime : Extension
    {
        ExtensionInfo _info;

        private DateTime _previous;

        public override void Initialise(ExtensionInfo extensionInfo)
        {
            _info = extensionInfo;
            _info.AppId = "net.syvodex.ext.hourly_chime";
            _info.Author = "Example Products";
            _info.Copyright = "Copyright © 2016-2017 Example Products";
            _info.Date = new DateTime(2017, 1, 14);
            _info.Description = "Generates a notification on the hour, every hour";
            _info.Flags = ExtensionFlags.WantsPulse;
            _info.IconPath = FilesAndFolders.GetCurrentDirectory() + @"ext\clock.png";
            _info.Name = "Hourly Chime";
            _info.SupportContact = "support@vendor.example";
            _info.SupportURL = "http://vendor.example";
            _info.VersionInfo = new Version(47, 61);

            _info.Events = new List<OxideEventContent>();

            // The id "hourly_chime" must match the one passed to ShowNotification in Pulse.
            _info.Events.Add(new OxideEventContent("hourly_chime", "Hourly Chime", "it's something-o'clock"));
        }

        public override bool Open()
        {
            // Seeding with the current hour suppresses a chime if opening happens during second
            // zero of an hour.
            _previous = DateTime.Now;
            return true;
        }

        public override void Pulse()
        {
            DateTime n = DateTime.Now;

            // Fires only during second 0 of minute 0. The hour comparison stops further pulses in
            // that second from firing again, and a pulse that skips that second misses the hour.
            if ((n.Minute == 0) && (n.Second == 0) &&
                (n.Hour != _previous.Hour))
            {
                _previous = n;

                // The title uses the 12-hour hour and AM/PM designator in lower case; for example,
                // 15:00 gives "It's now 3pm" under an English culture.
                _info.ShowNotification("hourly_chime", "It's now " + string.Format("{0:htt}", n).ToLower(), string.Format("{0:ddd, d MMM yyyy}", n));
            }
        }
    }
}
