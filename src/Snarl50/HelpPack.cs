/*
 * Collects command and description pairs in the order they are added, then renders them as a text
 * page with every description lined up after the widest command.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Snarl50
{
    public class HelpPack
    {
        private List<KeyValuePair<string, string>> _items = new List<KeyValuePair<string, string>>();

        public void Add(string command, string description)
        {
            _items.Add(new KeyValuePair<string, string>(command, description));
        }

        public string GetHelpPage(string header)
        {
            // The width is the length of the longest command. For example, with "list" and
            // "version" the width is 7, so "list" is padded with three spaces and both dashes fall
            // in the same column.
            int width = 0;
            foreach (KeyValuePair<string, string> item in _items)
            {
                width = Math.Max(width, item.Key.Length);
            }

            StringBuilder sb = new StringBuilder(header);
            foreach (KeyValuePair<string, string> item in _items)
            {
                sb.AppendFormat("\r\n{0} - {1}", item.Key.PadRight(width), item.Value);
            }
            // An empty pack yields the header followed by a single "\r\n".
            sb.Append("\r\n");

            return sb.ToString();
        }
    }
}
