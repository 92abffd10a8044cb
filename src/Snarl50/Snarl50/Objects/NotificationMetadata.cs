using System;
using System.Net;

namespace Snarl50.Objects
{
    /// <summary>
    /// Who sent a notification, for which application and event, and how it arrived
    /// </summary>
    public class NotificationMetadata : RequestMetadata
    {
        public NotificationMetadata(string appId, string eventId, string uid, Transport transport, int transportVersion, IPEndPoint endPoint, int pid, string password, bool echoToSamePort)
            : base(transport, transportVersion, endPoint, pid, password)
        {
            AppId = appId ?? "";
            EventId = eventId ?? "";
            Uid = uid ?? "";
            ReplyToSendingPort = echoToSamePort;
        }

        public string AppId { get; private set; }
        public string EventId { get; set; }
        public string Uid { get; set; }

        /// <summary>
        /// True when callbacks go back through the port the notification came in on ("reply-port=*")
        /// </summary>
        public bool ReplyToSendingPort { get; private set; }

        public bool IsAppIdMissing
        {
            get { return String.IsNullOrEmpty(AppId); }
        }

        /// <summary>
        /// Marks the notification as forwarded to us by another computer
        /// </summary>
        /// <param name="source">Where it was originally raised</param>
        public void SetAsForward(string source)
        {
            IsForwardedNotification = true;
            Source = source ?? "";
        }

        public bool IsForwardedNotification { get; private set; }

        /// <summary>
        /// Original source of a forwarded notification, otherwise an empty string
        /// </summary>
        public string Source { get; private set; } = "";
    }
}
