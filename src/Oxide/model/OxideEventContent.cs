using System;

namespace Snarl50.Objects
{
    /// <summary>
    /// Definition of an event (notification class) an application can raise
    /// </summary>
    public class OxideEventContent : OxideContent
    {
        public string Id;
        public string Name;
        public string Action;
        public OxideNotificationContent Defaults;

        public OxideEventContent()
        {
        }

        /// <param name="id">Event identifier</param>
        /// <param name="name">Friendly name</param>
        /// <param name="action">What happens, as in "when [action]"</param>
        public OxideEventContent(string id, string name, string action)
        {
            this.Id = id;
            this.Name = name;
            this.Action = action;
        }

        /// <summary>
        /// Builds the event from an "addclass" request; any title, text, icon etc. it carries
        /// become the event's defaults
        /// </summary>
        public OxideEventContent(Request request)
        {
            this.Id = request.EventId;
            this.Name = request.EventName;
            this.Action = request.SafeGetValue("action");
            this.Defaults = new OxideNotificationContent(request);
        }

        public bool IsValid
        {
            get { return !String.IsNullOrEmpty(Id); }
        }

        /// <summary>
        /// True for the application's default event
        /// </summary>
        public bool IsDefault
        {
            get { return Id == "*"; }
        }
    }
}
