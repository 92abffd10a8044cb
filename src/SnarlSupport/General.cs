/*
 * Static helpers for Snarl requests. They build a temp-path prefix for image files, escape the two
 * characters that would split key=value pairs, and convert between StatusCodes and
 * SnarlStatusCodes. Conversion negates the integer value one way and takes the absolute value the
 * other. GenericErrorHint maps a SnarlStatusCodes value to a readable explanation.
 */
using System;
using System.IO;
using syvodex.libSnarl;

namespace SnarlSupport
{
	/// <summary>
	/// General purpose functions
	/// </summary>
	public static class General
	{
        /// <summary>
        /// Name for a temporary folder in which to save images for sending via SNP
        /// </summary>
        public static string GetPrefixedTempFolderName()
        {
            // Trailing backslashes are trimmed before one is added, so a temp path of X:\Temp\
            // gives X:\Temp\snarl-icon-. The result is a name prefix that callers complete; it is
            // not a finished folder name.
            return Path.GetTempPath().TrimEnd('\\') + "\\snarl-icon-";
        }

        /// <summary>
        /// Performs any substitutions required by string content for use in SNP/SNP requests
        /// </summary>
        public static string MakeSnarlFriendly(string str)
        {
            // Null and empty input both return "", so callers always get a non-null string.
            if (string.IsNullOrEmpty(str))
                return "";

            // Percent-encodes & and =, which would otherwise split or break key=value pairs; for
            // example "a=b&c" becomes "a%3db%26c".
            str = str.Replace("&", "%26");
            str = str.Replace("=", "%3d");
            return str;
        }

        /// <summary>
        /// Returns a common result/status code for a Snarl status after complicated math regarding
        /// whether it was a positive or negative value
        /// </summary>
        public static SnarlStatusCodes ConvertStatus(StatusCodes statusCode)
        {
            // Negates the integer value: a StatusCodes member with value n maps to the
            // SnarlStatusCodes value -n. A value with no matching member is still cast and
            // returned as a plain number.
            return (SnarlStatusCodes)(-(int)statusCode);
        }

        public static string StatusName(SnarlStatusCodes statusCode)
        {
            // Math.Abs makes the sign irrelevant, so passing the output of ConvertStatus back here
            // gives the original StatusCodes name. A value with no matching member prints as its
            // number.
            return ((StatusCodes)Math.Abs((int)statusCode)).ToString();
        }

        public static string GenericErrorHint(SnarlStatusCodes statusCode)
        {
            // Each listed code has a fixed English hint; every other value, including codes not in
            // this switch, falls to "(Unknown)".
            switch (statusCode)
            {
                case SnarlStatusCodes.ERROR_USER_AWAY:
                    return "The user is currently away.  The notification may have been displayed, ignored, or logged as missed";
                case SnarlStatusCodes.ERROR_ALREADY_SUBSCRIBED:
                    return "The client is already subscribed to notifications";
                case SnarlStatusCodes.ERROR_NOT_SUBSCRIBED:
                    return "Subscriber not found";
                case SnarlStatusCodes.ERROR_DISCARDED:
                    return "The notification was discarded";
                case SnarlStatusCodes.AuthenticationFailure:
                    return "Password mismatch or other authentication failure";
                case SnarlStatusCodes.ERROR_COULD_NOT_DISPLAY:
                    return "Unable to display notification due to lack of screen space";
                case SnarlStatusCodes.ERROR_DO_NOT_DISTURB:
                    return "User is set to Do Not Disturb";
                case SnarlStatusCodes.ERROR_FLOODING:
                    return "Too many requests received from the client";
                case SnarlStatusCodes.NotificationNotFound:
                    return "The specified notification wasn't found";
                case SnarlStatusCodes.EventNotFound:
                    return "The specified event class wasn't found";
                case SnarlStatusCodes.EventMuted:
                    return "The specified event has been blocked by the user";
                case SnarlStatusCodes.ERROR_CLASS_ALREADY_EXISTS:
                    return "The specified event class already exists";
                case SnarlStatusCodes.ERROR_ALREADY_REGISTERED:
                    return "The specified application is already registered with Snarl";
                case SnarlStatusCodes.NotRegistered:
                    return "The specified application is not registered with Snarl";
                case SnarlStatusCodes.NotRunning:
                    return "Snarl is not accepting requests at this time";
                case SnarlStatusCodes.HashTypeMismatch:
                    return "The request hash type is invalid";
                case SnarlStatusCodes.UnsupportedHashing:
                    return "The provided authorisation type isn't supported";
                case SnarlStatusCodes.UnsupportedEncryption:
                    return "The provided encryption type isn't supported";
                case SnarlStatusCodes.NoActionsProvided:
                    return "No actionable commands were supplied";
                case SnarlStatusCodes.UnsupportedVersion:
                    return "The request version is not supported";
                case SnarlStatusCodes.Success:
                    return "Request completed successfully";
                case SnarlStatusCodes.NotInitialised:
                    return "The object wasn't initialised correctly";
                case SnarlStatusCodes.Failed:
                    return "A general error occurred";
                case SnarlStatusCodes.UnknownCommand:
                    return "The command or action provided wasn't recognised";
                // This member still has a hint here, so a request carrying it gets readable text
                // rather than "(Unknown)".
                case SnarlStatusCodes.ERROR_TIMED_OUT_DO_NOT_USE:
                    return "The request took too long to process";
                case SnarlStatusCodes.NotImplemented:
                    return "Not implemented";
                case SnarlStatusCodes.BadSocket:
                    return "The sending computer disconnected unexpectedly";
                case SnarlStatusCodes.BadPacket:
                    return "The request message content is invalid";
                case SnarlStatusCodes.InvalidHeader:
                    return "The request header contains an invalid entry";
                case SnarlStatusCodes.InvalidArg:
                    return "An invalid argument or parameter was provided";
                case SnarlStatusCodes.ArgMissing:
                    return "A required argument or parameter was not provided";
                case SnarlStatusCodes.AccessDenied:
                    return "The client doesn't have sufficient permissions";
                case SnarlStatusCodes.ERROR_SYSTEM_DO_NOT_USE:
                    return "An internal system error occurred";
                default:
                    return "(Unknown)";
            }
        } // GenericErrorHint
    } // General
}
