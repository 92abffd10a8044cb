/*
 * Gives a request a command, a meta object and three named-string collections for content, headers
 * and data; every collection is created with the object, so none starts null.
 */
using System.Collections.Generic;


namespace Snarl50 {
    /// <summary>
    /// Simple helper for named string values
    /// </summary>
    class ManagedDictionary
    {
        private Dictionary<string, string> _dict = new Dictionary<string, string>();


        /// <summary>
        /// Exposes the live dictionary, so callers add and change values directly through it.
        /// </summary>
        public Dictionary<string, string> Values
        {
            get { return _dict; }
        }


        public bool Exists( string name)
        {
            return _dict.ContainsKey( name);
        }


        /// <summary>
        /// Returns alt when the name is absent; names match exactly and case-sensitively under the
        /// default string comparer.
        /// </summary>
        public string ValueOf( string name, string alt="")
        {
            string result = alt;

            if (_dict.ContainsKey(name)) result = _dict[name];

            return result;
        }
    }



    /// <summary>
    /// An object representation of a request, for easier processing
    /// </summary>
    class RequestObject
    {
        public SnarlCommands Command;

        public syvodex.Oxide.MetaObject Meta = new syvodex.Oxide.MetaObject();
        public ManagedDictionary Content = new ManagedDictionary();
        public ManagedDictionary Headers = new ManagedDictionary();
        public ManagedDictionary Data = new ManagedDictionary();


        public RequestObject()
        {
        }


        /// <summary>
        /// Only sets the command; the collections come from the field initialisers.
        /// </summary>
        public RequestObject(SnarlCommands command)
        {
            Command = command;
        }
    }
}
