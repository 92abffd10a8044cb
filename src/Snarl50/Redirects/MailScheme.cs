/*
 * Represents one mail redirect scheme whose settings live in an INI section. Every property reads
 * its key from the section on each access, so writes are visible at once.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace Snarl50.Redirects {

    internal class MailScheme {

        private string           _guid;
        private INISection _config;

        public MailScheme(INISection config,string guid) {
            _config = config;
            // An empty id is replaced by a newly generated GUID.
            if (guid == "") guid = System.Guid.NewGuid().ToString();
            _guid = guid;
        }

        public string guid {
            get {
                return _guid;
            }
        }

        public string         Name             { get { return _config.Read("name"            );} }
        public string         Recipient        { get { return _config.Read("recipient"       );} }
        public string         BodyTemplate     { get { return _config.Read("body_template"   );} }
        public string         SubjectTemplate  { get { return _config.Read("subject_template");} }
        public string         SenderEmail      { get { return _config.Read("sender_email"    );} }
        public string         SenderFriendly   { get { return _config.Read("sender_friendly" );} }
        public string         HostGuid         { get { return _config.Read("hostguid"        );} }
        /// <summary>
        /// The scheme is valid only when both the recipient and the sender address are non-empty.
        /// </summary>
        public bool           IsValid          { get { return (Recipient != string.Empty) && (SenderEmail != string.Empty);} }

        /// <summary>
        /// Copies every key from the other scheme, then overwrites the name; for example, a source
        /// named Alerts becomes Copy of Alerts. A null argument is ignored.
        /// </summary>
        public void DuplicateFrom(MailScheme scheme) {
            if (scheme == null) return;
            foreach (KeyValuePair<string,string> p in scheme.Settings) _config.Write(p.Key,p.Value);
            _config.Write("name","Copy of " + scheme.Name);
            return;
        }

        public Dictionary<string,string> Settings {
            get {
                return _config.Contents();
            }
        }

        /// <summary>
        /// Keys and values are URL-decoded before writing. The guid key is skipped, so a submitted
        /// guid is never written into the section; the check uses the key as sent, before decoding.
        /// </summary>
        public void Update(Dictionary<string,string> parameters) {
            foreach (KeyValuePair<string,string> pair in parameters) {
                if (pair.Key != "guid") _config.Write(HttpUtility.UrlDecode(pair.Key),HttpUtility.UrlDecode(pair.Value));
            }
        }
    }
}
