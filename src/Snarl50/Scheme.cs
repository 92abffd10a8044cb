/*
 * Holds an id, a name and an action; the two-argument constructor leaves Action as an empty
 * string.
 */
using System;

namespace Snarl50
{
    public class Scheme
    {
        public string Id = "";
        public string Name = "";
        public string Action = "";

        public Scheme(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public Scheme(string id, string name, string action)
        {
            Id = id;
            Name = name;
            Action = action;
        }

    }
}
