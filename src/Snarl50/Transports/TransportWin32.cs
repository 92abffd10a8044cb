using System;

using Melon;
using SnarlSupport;

namespace Snarl50.Transports
{
    // requests arrive as WM_COPYDATA sent to Snarl's window; callbacks go back as window messages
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

        // reply-with is posted to reply-to: the callback in the low word of wParam, the action id in the high word, the token in lParam
        public bool SendV5Callback(SnarlStatusCodes statusCode, Notification notification, Action action)
        {
            // No callback unless the sender gave both a window and a message to post.
            if (notification.ReplyTo == 0 || notification.ReplyWith == 0)
                return false;

            short data = 0;
            // An action selection is only sent when the action carries a Win32 callback id; every
            // other code goes out with 0 in the high word.
            if (statusCode == SnarlStatusCodes.ActionSelected)
            {
                if (action == null || !action.IsWin32DynamicCallback(out data))
                    return false;
            }

            // The status is sent as its absolute value cut to 16 bits. PostMessage doesn't wait
            // for the receiver, and true is returned whatever it reports.
            Win32.PostMessage(notification.ReplyTo, notification.ReplyWith, Goodies.MakeLong((short)Math.Abs((int)statusCode), data), notification.Token);

            return true;
        }
    }
}
