using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using syvodex.Oxide;

namespace syvodex.Oxide
{
    // public summary of a notification as returned by the Oxide/Web API
    public class NotificationInfo
    {
        private int _priority = 0;
        private DateTime _timestamp;
        private string _guid = "";
        private string _appName = "";
        private string _eventName = "";
        private string _source = "";
        private string _title = "";
        private string _text = "";
        private string _callback = "";
        private string _uid = "";
        private string _appGuid = "";
        private Dictionary<string, string> _data = new Dictionary<string, string>();
        private Dictionary<string, string> _xHeaders = new Dictionary<string, string>();

        public NotificationInfo()
        {
        }

        /// <summary>
        /// A null notification leaves every field at its default: empty strings, priority 0 and
        /// empty dictionaries. Timestamp is set only by the history item constructor.
        /// </summary>
        public NotificationInfo(Snarl50.Notification notification)
        {
            if (notification == null)
                return;

            _guid = notification.PublicGuid;
            _title = notification.Title;
            _text = notification.Text;
            _priority = notification.Priority;
            _uid = notification.Uid;
            // Only an empty Source falls back to the app title; a null Source is kept as it is.
            _source = notification.Source == "" ? notification.App.Title : notification.Source;
            _callback = notification.CallbackPrivate;
            _eventName = notification.Event.Name;
            _appName = notification.App.Title;
            _appGuid = notification.App.guid;

            // the data and custom header entries (the content holds them for every API version)
            foreach (KeyValuePair<string, string> entry in notification.ContentPrivate.Data)
                _data.Add("data-" + entry.Key, entry.Value);

            foreach (KeyValuePair<string, string> entry in notification.ContentPrivate.Headers)
                _xHeaders.Add("x-" + entry.Key, entry.Value);
        }

        /// <summary>
        /// The chained constructor runs first, so the notification fields are filled before the
        /// timestamp. A history item whose Notification is null still gets its timestamp.
        /// </summary>
        public NotificationInfo(Snarl50.HistoryItem historyItem)
            : this(historyItem != null ? historyItem.Notification : null)
        {
            if (historyItem == null)
                return;

            _timestamp = historyItem.TimeStamp;
        }

        public string Guid { get { return _guid; } }

        public string Title { get { return _title; } }

        public string Text { get { return _text; } }

        public int Priority { get { return _priority; } }

        public DateTime Timestamp { get { return _timestamp; } }

        public string Callback { get { return _callback; } }

        public string AppGuid { get { return _appGuid; } }

        /// <summary>
        /// This and Headers return the live dictionaries, so changes made by callers show up in
        /// this instance.
        /// </summary>
        public Dictionary<string, string> Data { get { return _data; } }

        public Dictionary<string, string> Headers { get { return _xHeaders; } }
    }
}

namespace Snarl50
{
    /// <summary>
    /// Every default does nothing useful: Open fails, Send reports NotInitialised, web admin
    /// answers 404 and there are no schemes. Info and Schemes build a new object on each get.
    /// </summary>
    public abstract class Redirect
    {
        // open the redirect; typically starts up a comms-related instance and establishes a device registration
        public virtual bool Open()
        {
            return false;
        }

        // called when the redirect is about to close
        public virtual void Close()
        {
        }

        // main info the redirect, called during start up
        public virtual RedirectInfo Info
        {
            get { return new RedirectInfo(); }
        }

        // these are the command-line args
        public virtual void ArgsReceived(string[] argv, StdOut stdOut)
        {
        }

        // called when Snarl is about to activate or update a notification
        public virtual SnarlSupport.SnarlStatusCodes Send(NotificationInfo notification, string schemeId)
        {
            // if the redirect doesn't explicity handle this then it's not initialised
            return SnarlSupport.SnarlStatusCodes.NotInitialised;
        }

        // there is an expectation that this WILL be overwritten by any real redirect...
       public virtual HtmlContent HandleWebAdminRequest(WebAdminRequest request)
        {
            return new HtmlContent(404);
        }

       public virtual List<Scheme> Schemes
        {
            get { return new List<Scheme>(); }
        }
    }

}
