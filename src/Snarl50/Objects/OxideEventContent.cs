/*
 * Describes one event class by id, name and action, with optional default notification content.
 */
using System;

namespace Snarl50.Objects
{
    public class OxideEventContent : OxideContent
    {
        public string Id;
        public string Name;
        public string Action;
        public OxideNotificationContent Defaults;

        public OxideEventContent()
        {
        }

        public OxideEventContent(string id, string name, string action)
        {
            this.Id = id;
            this.Name = name;
            this.Action = action;
        }

        // from an "addclass" request: its title, text, icon etc. become the defaults
        public OxideEventContent(Request request)
        {
            this.Id = request.EventId;
            this.Name = request.EventName;
            this.Action = request.SafeGetValue("action");
            // The same request also supplies the default content, built by
            // OxideNotificationContent.
            this.Defaults = new OxideNotificationContent(request);
        }

        public bool IsValid
        {
            // Any non-empty id is valid, including "*".
            get { return !String.IsNullOrEmpty(Id); }
        }

        public bool IsDefault
        {
            // The id "*" marks the default event.
            get { return Id == "*"; }
        }
    }
}
