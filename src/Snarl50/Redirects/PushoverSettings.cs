/*
 * Holds named sets of Pushover credentials and posts a message as form fields to the Pushover
 * messages endpoint. PushoverSettings keeps the base URL and the list of schemes. A scheme's Send
 * builds the request fields, shapes the text according to its SourceFormat and reports Success or
 * Failed.
 */
using Melon;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Xml.Serialization;
using Newtonsoft.Json.Linq;
using Snarl50.Redirects;
using SnarlSupport;

namespace Snarl50.Redirects {
    class PushoverSchemeSettings {
        public string Guid = "";
        public string Name = "";
        public string AppToken = "";
        public string UserKey = "";
        public SourceFormat SourceFormat = SourceFormat.AfterMessage;

        public PushoverSchemeSettings() { }

        /// <summary>
        /// Only this constructor assigns a fresh Guid; the parameterless one leaves Guid empty.
        /// </summary>
        public PushoverSchemeSettings(string name, string appToken, string userKey) {
            this.Guid = System.Guid.NewGuid().ToString();
            this.Name = name;
            this.AppToken = appToken;
            this.UserKey = userKey;
        }

        public string SafeName() {
            if (!string.IsNullOrEmpty(this.Name)) {
                return this.Name;
            }
            return "(no name)";
        }

        public SnarlStatusCodes Send(string baseUrl, string appToken, string userKey, string title, string text, int priority, string callback, string icon, string source) {
            SnarlStatusCodes result = SnarlStatusCodes.Success;
            string url = baseUrl + "1/messages.json";
            System.Collections.Specialized.NameValueCollection reqparm = new System.Collections.Specialized.NameValueCollection();
            reqparm.Add("token", appToken);
            reqparm.Add("user", userKey);
            reqparm.Add("title", title);
            reqparm.Add("priority", priority.ToString());
            // we process the source...
            string textToSend = text;
            // A null or empty source leaves the text untouched. With text "Hi" and source "App",
            // AfterMessage sends "Hi", a blank line, then "App"; Inline sends "App:Hi" with no
            // space; Off sends "Hi".
            if (!string.IsNullOrEmpty(source)) {
                switch (this.SourceFormat) {
                    case SourceFormat.Off:
                        break;
                    case SourceFormat.AfterMessage:
                        textToSend += "\n\n" + source;
                        break;
                    case SourceFormat.Inline:
                        textToSend = string.Format("{0}:", source) + textToSend;
                        break;
                }
            }
            reqparm.Add("message", textToSend);
            // The url field is added only when Web.IsUrl accepts the callback.
            if (Web.IsUrl(callback)) {
                reqparm.Add("url", callback);
            }
            using (WebClient wc = new WebClient()) {
                try {
                    wc.Headers.Add("X-Clacks-Overhead: GNU Terry Pratchett");
                    // Only a WebException turns the result into Failed. The response body is
                    // logged but not inspected, and any other exception escapes to the caller.
                    byte[] responsebytes = wc.UploadValues(url, reqparm);
                    // decode the response...
                    string responsebody = Encoding.UTF8.GetString(responsebytes);
                    SnarlGlobals.Debug("PUSHOVER: " + responsebody);
                }
                catch (WebException we) {
                    SnarlGlobals.Debug("PUSHOVER: " + we.Message);
                    result = SnarlStatusCodes.Failed;
                }
            }
            return result;
        }
    }

    class PushoverSettings {
        public List<PushoverSchemeSettings> Schemes;
        public string BaseUrl = "https://api.pushover.net/";

        public PushoverSettings() {
            this.Schemes = new List<PushoverSchemeSettings>();
        }
    }

}
