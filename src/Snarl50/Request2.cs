/*
 * Holds one request as a command, a JSON object of named values and a separate meta object; the
 * parameterless constructor uses SnarlCommands.Null.
 */
using Newtonsoft.Json.Linq;
using System.Linq;

namespace Snarl50
{
    public class Request2
    {
        private Snarl50.SnarlCommands _command;
        private syvodex.Oxide.MetaObject _meta;
        private JObject _content;

        public Request2() : this( SnarlCommands.Null)
        {
        }


        public Request2(Snarl50.SnarlCommands command)
        {
            _command = command;
            _meta = new syvodex.Oxide.MetaObject();
            _content = new JObject();
        }


        public JObject Content
        {
            get { return _content; }
        }

        /// <summary>
        /// Original command from the sender
        /// </summary>
        public Snarl50.SnarlCommands Command
        {
            get { return _command; }
        }

        
        public syvodex.Oxide.MetaObject Meta
        {
            get { return _meta; }
        }


        public bool Exists( string name)
        {
            // A name counts as present whenever the JSON property exists, even if its value is
            // JSON null.
            return _content[name] == null ? false : true;
        }


        /// <summary>
        /// Returns alt when the property is missing; otherwise returns the token's ToString, which
        /// is the bare text for a string value and JSON text for an object or array.
        /// </summary>
        public string ValueOf(string name, string alt="")
        {
            string result = alt;

            JToken tok = _content[name];
            if (tok != null) result = tok.ToString();

            return result;
        }
    }
}
