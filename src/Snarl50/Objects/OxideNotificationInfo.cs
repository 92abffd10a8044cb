/*
 * Takes a flat snapshot of a Notification for output: its guid, the owning app and event names,
 * the source, the visible content and the timing. Source falls back to the app title when the
 * notification has none. Data and Headers are copied into new dictionaries, so both are always
 * non-null even when the notification has none.
 */
using System;
using System.Collections.Generic;
using SnarlShared;
using Newtonsoft.Json;

namespace Snarl50.Objects
{
    public class OxideNotificationInfo
    {

        public OxideNotificationInfo() { }
        public OxideNotificationInfo(Notification n)
        {
            Guid = n.PublicGuid;
            Application = n.App.Title;
            Event = n.Event.Name;
            // An empty or null source is reported as the owning app's title.
            Source = String.IsNullOrEmpty(n.Source) ? n.App.Title : n.Source;

            Title = n.Title;
            Text = n.Text;

            Icon = n.IconPrivate;

            Sticky = n.Sticky;
            Priority = n.Priority;
            Sound = n.SoundPrivate;

            ScheduledFor = n.Due;


            // Each pair is copied into a dictionary owned by this object; later additions to the
            // notification's own collections do not show up here.
            Data = new Dictionary<string, string>();

            if (n.Data != null)
            {
                foreach (KeyValuePair<string, string> pair in n.Data)
                {
                    Data[pair.Key] = pair.Value;
                }
            }

            Headers = new Dictionary<string, string>();
            if (n.Headers != null)
            {
                foreach (KeyValuePair<string, string> pair in n.Headers)
                {
                    Headers[pair.Key] = pair.Value;
                }
            }


        }

        public string Application;
        public string Event;
        public string Source;
        public string Guid;

        public string Title;
        public string Text;

        public string Icon;

        public bool? Sticky = null;
        public int? Priority = null;
        public string Sound;

        public Dictionary<string, string> Data;
        public Dictionary<string, string> Headers;

        public DateTime? ScheduledFor=null;

    }

}
