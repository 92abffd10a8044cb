/*
 * Wraps a notification's uid and data list into a small object whose ToString returns it as
 * indented JSON.
 */
using SnarlShared;
using Newtonsoft.Json;
using System.Windows;

namespace Snarl50.Objects
{
    /// <summary>
    /// Holds the main content for a notification
    /// </summary>
    public class SignalContent
    {

        public SignalContent(Notification n)
        {
            Uid = n.Uid;
            Data = n.Data;
        }

        public string Uid;
        public NamedList Data;
        public override string ToString()
        {
            // Newtonsoft serialises the public fields, Uid and Data.
            return JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }
    }

}
