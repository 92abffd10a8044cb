using System;

using Melon;
using SnarlSupport;

namespace Snarl50.Transports
{
    /// <summary>
    /// The built-in transport: requests arrive as WM_COPYDATA messages sent to Snarl's
    /// window by applications on this computer, and callbacks go back as window messages.
    /// </summary>
    public class TransportWin32 : Transport
    {
        public override string Name
        {
            get { return "win32"; }
        }

        public override string Protocol
        {
            get { return "Win32"; }
        }

        public override string Description
        {
            get { return "Handles requests sent by applications on this computer using Windows messages"; }
        }

        public override TransportFlags Flags
        {
            get { return TransportFlags.SupportsCallbacks; }
        }

        /// <summary>
        /// Sends a callback to a V5 Win32 client: the notification's reply-with message is posted to
        /// its reply-to window with the callback code in the low word of wParam, the selected action's
        /// identifier (if any) in the high word and the notification token in lParam.
        /// </summary>
        /// <param name="statusCode">Callback raised by the OSD</param>
        /// <param name="notification">Notification the callback is for</param>
        /// <param name="action">Action selected, if the callback is ActionSelected</param>
        /// <returns>True if the message was posted</returns>
        public bool SendV5Callback(SnarlStatusCodes statusCode, Notification notification, Action action)
        {
            if (notification.ReplyTo == 0 || notification.ReplyWith == 0)
                return false;

            short data = 0;
            if (statusCode == SnarlStatusCodes.ActionSelected)
            {
                if (action == null || !action.IsWin32DynamicCallback(out data))
                    return false;
            }

            Win32.PostMessage(notification.ReplyTo, notification.ReplyWith, Goodies.MakeLong((short)Math.Abs((int)statusCode), data), notification.Token);

            return true;
        }
    }
}
