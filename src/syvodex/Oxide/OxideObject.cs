using System;
using Newtonsoft.Json;

namespace syvodex.Oxide
{
    // functional anchor object with appropriate data contents
    public class RootObject
    {
        public object Data = null;
        public MetaObject Meta = new MetaObject();

        public RootObject()
        {
        }

        public RootObject(SnarlSupport.SnarlStatusCodes code)
            : this(code, "")
        {
        }

        public RootObject(SnarlSupport.SnarlStatusCodes code, string message)
        {
            // Data stays null here and is serialized as null.
            Meta = new MetaObject(code, message);
        }

        public RootObject(SnarlSupport.SnarlStatusCodes code, object data)
        : this(code, "", data)
        {
        }

        public RootObject(SnarlSupport.SnarlStatusCodes code, string message, object data)
        {
            Meta = new MetaObject(code, message);
            Data = data;
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }
    }

    // provides minimal diagnoistic/detail info on the result of a given call to the API
    public class MetaObject
    {
        public int Code;
        public string Text = "";
        public string Message = "";
        /// <summary>
        /// Stays DateTime.MinValue when the parameterless constructor is used. Only the status-code
        /// constructors stamp local time.
        /// </summary>
        public DateTime Timestamp = DateTime.MinValue;

        /// <summary>
        /// Read from the environment when the object is built, so every serialized reply carries
        /// this machine's name and OS version.
        /// </summary>
        public string Host = System.Environment.MachineName;
        public string Platform = System.Environment.OSVersion.Platform.ToString();
        public string PlatformVersion = System.Environment.OSVersion.Version.ToString();

        public MetaObject()
        {
        }

        public MetaObject(SnarlSupport.SnarlStatusCodes code)
            : this(code, "")
        {
        }

        public MetaObject(SnarlSupport.SnarlStatusCodes code, string reason)
        {
            // by using Math.Abs a negative status code is always reported as a positive Code, the specifics are in the Text property
            Code = System.Math.Abs((int)code);
            // Holds the enum name, which keeps the sign of the code that Code drops. An undefined
            // value gives its number as text instead.
            Text = code.ToString();
            Message = reason;
            Timestamp = DateTime.Now;
        }
    }

    // basic wrapper for a rule object
    public class RuleObject
    {
        public bool Enabled = false;
        public string Guid = "";
        public string EventId = "";

        public RuleObject()
        {
        }

        /// <summary>
        /// Both rule and rule.Source must be non-null.
        /// </summary>
        public RuleObject(Snarl50.Rule rule)
        {
            Guid = rule.Guid;
            EventId = rule.Source.EventId;
            Enabled = rule.IsEnabled;
        }
    }
}
