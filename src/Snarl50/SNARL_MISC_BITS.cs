/*
 * Supplies four fixed event-class identifiers as read-only string properties. SnarlGlobals uses
 * the welcome one for the hello message and the general one as its default event class.
 */
namespace Snarl50
{
    public static class SNARL_MISC_BITS
    {
        public static string SNARL_CLASS_WELCOME
        {
            get
            {
                return "WelcomeMessage";
            }
        }

        public static string SNARL_CLASS_APP
        {
            get
            {
                return "ApplicationMessages";
            }
        }

        public static string SNARL_CLASS_GENERAL
        {
            get
            {
                return "OtherMessages";
            }
        }

        public static string SNARL_CLASS_DEBUG
        {
            get
            {
                return "GuruMeditation";
            }
        }
    }
}
