/*
 * Supplies the event-class identifiers that SnarlGlobals.Notify assigns to anonymous local,
 * anonymous remote and forwarded notifications in place of the sender's event id.
 */
namespace Snarl50
{
    public static class SpecialEventClasses
    {
        public static string AnonymousLocalNotification
        {
            get
            {
                return "AnonymousLocalNotification";
            }
        }

        public static string AnonymousRemoteNotification
        {
            get
            {
                return "AnonymousRemoteNotification";
            }
        }

        public static string AnonymousForwardedNotification
        {
            get
            {
                return "ForwardedNotification";
            }
        }
    }
}
