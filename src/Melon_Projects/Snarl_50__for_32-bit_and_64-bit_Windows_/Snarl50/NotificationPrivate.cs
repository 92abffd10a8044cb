using System;

using Snarl50.Objects;

namespace Snarl50
{
    /// <summary>
    /// Snarl's own bookkeeping for a notification: its identities and timings, and
    /// where Win32 callbacks for it go.
    /// </summary>
    public class NotificationPrivate
    {
        public NotificationPrivate(OxideNotificationContent content)
        {
            Guid = System.Guid.NewGuid().ToString();
            PrivateGuid = System.Guid.NewGuid().ToString();
            Token = SnarlGlobals.GetNextNotificationToken();
            CreatedOn = DateTime.Now;
        }

        public NotificationPrivate(Request request) : this((OxideNotificationContent)null)
        {
            ReplyTo = request.ReplyTo;
            ReplyWith = request.ReplyWith;
        }

        /// <summary>
        /// Identifies the notification to clients
        /// </summary>
        public string Guid { get; private set; }

        /// <summary>
        /// Identifies the notification to the OSD
        /// </summary>
        public string PrivateGuid { get; private set; }

        public int Token { get; private set; }

        public DateTime CreatedOn { get; private set; }

        /// <summary>
        /// Updated whenever the notification is shown
        /// </summary>
        public DateTime LastSeen { get; set; }

        /// <summary>
        /// Window to post Win32 callbacks to (0 to use the application's)
        /// </summary>
        public int ReplyTo { get; private set; }

        /// <summary>
        /// Message to post Win32 callbacks with (0 to use the application's)
        /// </summary>
        public int ReplyWith { get; private set; }
    }
}
