/*
 * Console reply text, with Paper and Pen strings kept alongside it.
 */
using System;

namespace Snarl50.XBus
{
    public class SnarlConsoleReply
    {
        public String Text;
        public String Paper;
        public String Pen;
    }
}
