/*
 * Single-text reply whose Text is an empty string when built without an argument.
 */
using System;

namespace Snarl50.XBus
{
    public class SnarlGenericXBusReply
    {
        public String Text = "";


        public SnarlGenericXBusReply() { }


        public SnarlGenericXBusReply( string text )
        {
            Text = text;
        }
    }
}
