/*
 * Feature list that holds the single entry "console" right after construction.
 */
using System;
using System.Collections.Generic;

namespace Snarl50.XBus
{
    public class SnarlConsoleSupport
    {
        public List<String> Features = new List<string>();


        public SnarlConsoleSupport()
        {
            Features.Add("console");
        }

    }
}
