/*
 * Parses a web admin request string of the form command?key=value&key=value into a command name
 * and a parameter dictionary, and ToString rebuilds that form from them.
 */
using Melon;
using System;
using System.Collections.Generic;
using System.Text;

namespace Snarl50
{
    public class WebAdminRequest
    {
        #region Fields

        string _command = "";
        Dictionary<string, string> _params = new Dictionary<string, string>();

        #endregion Fields

        #region Construction

        public WebAdminRequest(string data)
        {
            // Only the first '?' splits the string. For example, "status?a=1&b=2" gives the
            // command "status" and the text "a=1&b=2", which is parsed with '&' and '=' as
            // separators.
            int n = data.IndexOf('?');
            if (n == -1)
            {
                // no parameters
                _command = data;
            }
            else
            {
                // A leading '?' leaves the command empty and parses only the parameters.
                if (n == 0)
                {
                    // remove and convert leading ?
                    _params = Lists.DictionaryFromPackedString(data.Substring(n + 1), "&", "=");
                }
                else
                {
                    if (n > 0)
                    {
                        _command = data.Substring(0, n);
                        _params = Lists.DictionaryFromPackedString(data.Substring(n + 1), "&", "=");
                    }
                }
            }
        }

        #endregion Construction

        #region Overrides 

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            if (_params != null)
            {
                foreach (KeyValuePair<string, string> k in _params)
                {
                    sb.AppendFormat("{0}={1}&", k.Key, k.Value);
                }
            }

            // A '?' is always added, so a request made from "status" comes back as "status?". The
            // trailing '&' left by the loop is trimmed off.
            return _command + '?' + sb.ToString().TrimEnd('&');
        }

        #endregion Overrides

        #region Accessors

        public string Command
        {
            get { return _command; }
        }

        public Dictionary<string, string> Parameters
        {
            get { return _params; }
        }

        #endregion Accessors
    }
}
