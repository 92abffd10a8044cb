/*
 * Argument count and list for a console call; nothing here keeps ArgC equal to Args.Count.
 */
using System;
using System.Collections.Generic;

namespace Snarl50.XBus
{
    public class SnarlConsoleArgs
    {
        public int ArgC;

        public List<String> Args = new List<string>();

        public SnarlConsoleArgs() { }
    }
}
