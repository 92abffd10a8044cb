/*
 * Abstract base whose members all return fixed defaults: "" for strings and for every icon kind, 0
 * for numbers, null for the two dictionaries and DateTime.MinValue for the timestamp. None of them
 * are virtual, so derived classes can only hide them.
 */
namespace syvodex.Snarl
{
    using System;
    using Snarl50;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;

    public abstract class NotificationContent
    {
        protected NotificationContent()
        {
        }

        public string AppName =>
            "";

        public string Callback =>
            "";

        public Dictionary<string, string> Data =>
            null;

        public string EventName =>
            "";

        public string Icon(IconTypes icon) =>
            "";

        public string Source =>
            "";

        public string Text =>
            "";

        public string Title =>
            "";

        public int Token =>
            0;

        public string Uid =>
            "";

        public Dictionary<string, string> XHeaders =>
            null;

        public int Priority { get { return 0; } }
        public int Sensitivity { get { return 0; } }
        public DateTime Timestamp { get { return DateTime.MinValue; } }
    }
}
