/*
 * Wraps a list of shortcuts; the constructor leaves Shortcuts null until it is assigned.
 */
using System.Collections.Generic;

namespace Snarl50.XBus
{
    public class SnarlShortcuts
    {
        public List<SnarlShortcut> Shortcuts;

        public SnarlShortcuts()
        {
        }
    }
}
