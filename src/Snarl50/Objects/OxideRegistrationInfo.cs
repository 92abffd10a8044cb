/*
 * Takes a snapshot of a Registration for reporting. It copies the registration's identity, first
 * and latest registration dates, title, type name, icons and notification defaults, and wraps each
 * of its events in an OxideEventInfo.
 */
using System;
using System.Collections.Generic;

namespace Snarl50.Objects
{
    public class OxideRegistrationInfo
    {
        public string Guid;
        public string Title;
        public DateTime FirstRegistered = DateTime.MinValue;
        public DateTime LastRegistered = DateTime.MinValue;
        public string Type;
        public bool Muted;

        public OxideIconContent Icons;
        public OxideNotificationContent Defaults;

        public List<OxideEventInfo> Events;

        public OxideRegistrationInfo(Registration app)
        {
            this.Guid = app.guid;
            this.FirstRegistered = app.FirstRegistration;
            this.LastRegistered = app.MostRecentRegistration;
            this.Title = app.Title;
            this.Type = app.Type.ToString();
            // Muted is true exactly when the registration is not authorised.
            this.Muted = !app.IsAuthorised;

            this.Events = new List<OxideEventInfo>();

            foreach (Event e in app.Events)
            {
                this.Events.Add(new OxideEventInfo(e));
            }

            this.Icons = app.Icons;
            this.Defaults = app.Settings.Defaults;
        }
    }
}
