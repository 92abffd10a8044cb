/*
 * Two holders for a reply's status. MessageContent2 is read-only once built and carries a status
 * code, message text and notification info. MessageContent is mutable and adds a hint, a selected
 * action, a result list and a string key/value store. MessageContent is either filled from a
 * DecodedMessage, copying its status, error hint and every data pair through Add, or built
 * directly from a status with an optional hint, notification and action.
 */
using Snarl50.Objects;
using SnarlSupport;
using System.Collections.Generic;

namespace Snarl50 {
    public class MessageContent2 {
        /// <summary>
        /// The parameterless constructor keeps these defaults: NotInitialised, an empty message and
        /// null info.
        /// </summary>
        private SnarlStatusCodes _statusCode = SnarlStatusCodes.NotInitialised;
        private string _message = "";
        private OxideNotificationInfo _info;

        public MessageContent2() { }

        public MessageContent2(SnarlStatusCodes statusCode, string message, OxideNotificationInfo notificationInfo) {
            this._statusCode = statusCode;
            this._message = message;
            this._info = notificationInfo;
        }

        public SnarlStatusCodes StatusCode {
            get { return this._statusCode; }
        }

        public string Message {
            get { return this._message; }
        }

        public OxideNotificationInfo Info {
            get { return this._info; }
        }
        
    }

    public class MessageContent {
        public SnarlStatusCodes StatusCode = SnarlStatusCodes.NotInitialised;
        public string Hint = "";
        public Action SelectedAction = null;
        private List<Result> _results = new List<Result>();
        private Dictionary<string, string> _content = new Dictionary<string, string>();
        private NotificationInfo _info = null;
        public string KeyTypeHashAndSalt = "";

        public int StatusCodeAsInt {
            // Gives the magnitude of the status code, so a code whose numeric value is negative is
            // reported as its positive counterpart (for example -3 becomes 3), while a
            // non-negative code is unchanged.
            get { return System.Math.Abs((int)this.StatusCode); }
        }

        /// <summary>
        /// The shorter constructors forward to the four-argument one with an empty hint and a null
        /// notification and action. Info is created only when a notification is given, so
        /// HasNotificationInfo is false otherwise.
        /// </summary>
        public MessageContent(SnarlStatusCodes statusCode) : this(statusCode, "", null, null) { }
        public MessageContent(SnarlStatusCodes statusCode, string hint) : this(statusCode, hint, null, null) { }
        public MessageContent(SnarlStatusCodes statusCode, string hint, Notification notification) : this(statusCode, hint, notification, null) { }
        public MessageContent(SnarlStatusCodes statusCode, string hint, Notification notification, Action selectedAction) {
            this.StatusCode = statusCode;
            this.SelectedAction = selectedAction;
            this.Hint = hint;
            if (notification != null) {
                this._info = new NotificationInfo(notification);
            }
        }

        public MessageContent(DecodedMessage decodedMessage) {
            // A null message leaves every default in place: NotInitialised, an empty hint and no
            // stored pairs.
            if (decodedMessage == null) {
                return;
            }
            this.StatusCode = decodedMessage.StatusCode;
            this.Hint = decodedMessage.ErrorHint;
            // fill our dictionary...
            foreach (KeyValuePair<string, string> kvp in decodedMessage.Data) {
                // Pairs go through Add, so a repeated key keeps its last value instead of
                // throwing.
                this.Add(kvp.Key, kvp.Value);
            }
        }

        public void AddResult(Result result) {
            this._results.Add(result);
        }

        public List<Result> Results {
            get { return this._results; }
        }

        public NotificationInfo NotificationInfo {
            get { return this._info; }
            set { this._info = value; }
        }

        public bool HasNotificationInfo {
            get { return (this._info != null); }
        }

        public bool HasValue(string key) {
            return this._content.ContainsKey(key);
        }

        /// <summary>
        /// Returns alt, which is an empty string unless given, when the key is absent. Only
        /// HasValue tells a missing key apart from one stored with that same value.
        /// </summary>
        public string GetValue(string key, string alt = "") {
            if (!this._content.ContainsKey(key)) {
                return alt;
            }
            return this._content[key];
        }

        public void Add(string key, string value) {
            this._content[key] = value;
        }

    }
}
