/*
 * Adds a notification's app id, event id and uid to the sender details kept by RequestMetadata.
 * Null strings are stored as empty. It also records whether callbacks go back to the sending port,
 * and marks notifications forwarded from elsewhere along with their source.
 */
using System;
using System.Net;

namespace Snarl50.Objects
{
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

        // callbacks go back through the port the notification came in on ("reply-port=*")
        public bool ReplyToSendingPort { get; private set; }

        /// <summary>
        /// Because the constructor turns null into "", only an empty id counts as missing in
        /// practice.
        /// </summary>
        public bool IsAppIdMissing
        {
            get { return String.IsNullOrEmpty(AppId); }
        }

        /// <summary>
        /// Marking is one-way: no member clears IsForwardedNotification once set.
        /// </summary>
        public void SetAsForward(string source)
        {
            IsForwardedNotification = true;
            Source = source ?? "";
        }

        public bool IsForwardedNotification { get; private set; }

        public string Source { get; private set; } = "";
    }
}
