/*
 * Exposes two fixed application signature strings as read-only properties: one under the Snarl
 * name and one for the subscription manager.
 */
namespace Snarl50
{
    public static class SpecialSignatures
    {
        public static string Snarl
        {
            get
            {
                return "application/x-vnd.syvodex-snarl";
            }
        }

        public static string SubscriptionManager
        {
            get
            {
                return "int/subscription_manager";
            }
        }
    }
}
