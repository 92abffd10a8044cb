/*
 * Copies an Event's guid, id, name, action, enabled state and defaults into public fields, read
 * once when constructed.
 */
using System;

namespace Snarl50.Objects
{
    public class OxideEventInfo
    {
        public string Guid;
        public string Id;
        public string Name;
        public string Action;
        public bool Enabled;

        public OxideNotificationContent Defaults;

        public OxideEventInfo() { }
        public OxideEventInfo(Event e)
        {
            this.Guid = e.Guid;
            this.Id = e.Id;
            this.Name = e.Name;
            this.Action = e.Action;
            this.Enabled = e.IsEnabled;
            this.Defaults = e.Defaults;
        }
    }
}
