using System;

using Snarl50.Objects;

namespace Snarl50
{
    public class NotificationPrivate
    {
        /// <summary>
        /// Gives each notification a public guid and a separate private guid, both fresh random
        /// values, plus a token from the global counter and its creation time.
        /// </summary>
        public NotificationPrivate(OxideNotificationContent content)
        {
            Guid = System.Guid.NewGuid().ToString();
            PrivateGuid = System.Guid.NewGuid().ToString();
            Token = SnarlGlobals.GetNextNotificationToken();
            CreatedOn = DateTime.Now;
        }

        /// <summary>
        /// Chains to the first constructor, so identifiers and token are set before the Win32 reply
        /// fields are copied from the request.
        /// </summary>
        public NotificationPrivate(Request request) : this((OxideNotificationContent)null)
        {
            ReplyTo = request.ReplyTo;
            ReplyWith = request.ReplyWith;
        }

        // identifies the notification to clients
        public string Guid { get; private set; }

        // identifies it to the OSD
        public string PrivateGuid { get; private set; }

        public int Token { get; private set; }

        public DateTime CreatedOn { get; private set; }

        /// <summary>
        /// Settable by anyone and left at the DateTime default until assigned.
        /// </summary>
        public DateTime LastSeen { get; set; }

        // where Win32 callbacks go; 0 to use the application's
        public int ReplyTo { get; private set; }

        public int ReplyWith { get; private set; }
    }
}
