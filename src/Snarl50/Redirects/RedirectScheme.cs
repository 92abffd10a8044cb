/*
 * Represents one redirect scheme stored in an INI file, under a section named by its guid. The
 * named properties, GetProperty and SetProperty all read or write that section. Sender turns the
 * stored template into a sender string for a given notification.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Melon;

namespace Snarl50.Redirects {

    internal class RedirectScheme {

        private string           _guid;
        private IniFile _config;

        public RedirectScheme(IniFile config,string guid) {
            _config = config;
            if (guid == "") guid = System.Guid.NewGuid().ToString();
            _guid = guid;
        }

        public string guid {
            get {
                return _guid;
            }
        }

        public string ApiKey {
            get {
                return _config.Read("api_key",_guid);
            }
        }

        public string Template {
            get {
                return _config.Read("template",_guid);
            }
        }

        public string Name {
            get {
                return _config.Read("name",_guid);
            }
        }

        /// <summary>
        /// Returns an empty string without reading when there is no config or the guid is empty.
        /// </summary>
        public string GetProperty(string name) {
            string    v = "";
            if ((_config != null) && (_guid != "")) v = _config.Read(name,_guid);
            return v;
        }

        public void SetProperty(string name,string value) {
            if ((_config != null) && (_guid != "")) _config.Write(name,value,_guid);
        }

        public string Sender(NotificationInfo info) {
            string    msg = "";
            if ((info != null) && (_config != null)) {
                msg = Template;
                // Placeholders are replaced in sequence, and {origin} and {source} both give the
                // notification's source. For example, the template "{app} on {computer-lower}"
                // with app Mail on machine PC1 gives "Mail on pc1".
                msg = msg.Replace("{app}"           ,info.AppName);
                msg = msg.Replace("{origin}"        ,info.Source);
                msg = msg.Replace("{source}"        ,info.Source);
                msg = msg.Replace("{computer}"      ,System.Environment.MachineName);
                msg = msg.Replace("{computer-lower}",System.Environment.MachineName.ToLower());
                msg = msg.Replace("{computer-upper}",System.Environment.MachineName.ToUpper());
            } else {
                // A fixed error text is returned, rather than an exception, when the notification
                // or the config is null.
                return "RedirectScheme.Sender(): ERROR";
            }
            return msg;
        }

        public void Update(Dictionary<string,string> parameters) {
            foreach (KeyValuePair<string,string> pair in parameters) {
                // Works like MailScheme.Update: keys and values are decoded, the guid key is
                // skipped, and entries are written to this scheme's section.
                if (pair.Key != "guid") _config.Write(HttpUtility.UrlDecode(pair.Key),HttpUtility.UrlDecode(pair.Value),_guid);
            }
        }

    }
}
