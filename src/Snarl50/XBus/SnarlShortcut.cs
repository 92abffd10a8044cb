/*
 * Pairs a command with its display text; both default to empty strings when built without
 * arguments.
 */
namespace Snarl50.XBus
{
    public class SnarlShortcut
    {
        public string Command="";
        public string Text="";

        public SnarlShortcut()
        {
        }

        public SnarlShortcut( string command, string text)
        {
            Command = command;
            Text = text;
        }
    }
}
