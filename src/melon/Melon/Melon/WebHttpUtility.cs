using System;
using System.Collections.Generic;
using System.Text;
using System.Web;

namespace Melon
{
    /// <summary>
    /// Helpers for taking apart the URLs received by the built-in web servers.
    /// </summary>
    public static class WebHttpUtility
    {
        /// <summary>
        /// Turns a query string ("a=1&amp;b=2", with or without the leading '?') into a dictionary of
        /// URL-decoded keys and values.  A later duplicate key replaces an earlier one (so a checkbox
        /// posted after its hidden "0" twin wins).
        /// </summary>
        public static Dictionary<string, string> GetQueryParams(string query)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();

            if (string.IsNullOrEmpty(query))
                return result;

            foreach (KeyValuePair<string, string> kv in splitQuery(query))
                result[HttpUtility.UrlDecode(kv.Key)] = HttpUtility.UrlDecode(kv.Value);

            return result;
        }

        // splits a query into raw (still encoded) key-value pairs
        private static List<KeyValuePair<string, string>> splitQuery(string query)
        {
            List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();

            foreach (string item in query.TrimStart('?').Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                KeyValuePair<string, string> kv = Formatting.SplitPair(item, '=');
                if (kv.Key != "")
                    result.Add(kv);
            }

            return result;
        }

        // splits a path into its non-empty segments
        private static List<string> splitPath(string path)
        {
            return new List<string>((path ?? "").Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// A request path that is walked one segment at a time: <see cref="Next"/> is the segment
        /// being handled, <see cref="Pop"/> moves past it and <see cref="BreadcrumbTrail"/> is the
        /// path walked so far.
        /// </summary>
        public class Uri
        {
            private List<string> _path;
            private Dictionary<string, string> _query = new Dictionary<string, string>();
            private int _index = 0;

            /// <summary>
            /// Creates a Uri from the absolute path ("/network/listeners") and the query ("?a=1", may be empty).
            /// </summary>
            public Uri(string absolutePath, string query)
            {
                _path = splitPath(absolutePath);

                foreach (KeyValuePair<string, string> kv in splitQuery(query ?? ""))
                    _query[kv.Key] = kv.Value;
            }

            /// <summary>
            /// The segment being handled, or "" when all have been popped.
            /// </summary>
            public string Next
            {
                get { return (_index < _path.Count) ? _path[_index] : ""; }
            }

            /// <summary>
            /// Moves past the segment being handled and returns it ("" when there are none left).
            /// </summary>
            public string Pop()
            {
                string s = Next;
                if (_index < _path.Count)
                    _index++;

                return s;
            }

            /// <summary>
            /// All the segments of the path.
            /// </summary>
            public List<string> Path
            {
                get { return _path; }
            }

            /// <summary>
            /// The query values, as received (callers URL-decode them).
            /// </summary>
            public Dictionary<string, string> Query
            {
                get { return _query; }
            }

            /// <summary>
            /// The path popped so far, e.g. "/network/forwards".
            /// </summary>
            public string BreadcrumbTrail
            {
                get { return "/" + string.Join("/", _path.GetRange(0, _index).ToArray()); }
            }
        }

        /// <summary>
        /// A raw request URL ("/v1/notify?title=hi") whose path segments are popped off the front
        /// as each handler takes its part.
        /// </summary>
        public class UriWithPath
        {
            private List<string> _path;
            private string _query = "";

            public UriWithPath(string rawUrl)
            {
                rawUrl = rawUrl ?? "";
                int i = rawUrl.IndexOf('?');
                if (i >= 0)
                {
                    _query = rawUrl.Substring(i + 1);
                    rawUrl = rawUrl.Substring(0, i);
                }

                _path = splitPath(rawUrl);
            }

            /// <summary>
            /// The first segment not yet popped, or "" when there are none.
            /// </summary>
            public string Next
            {
                get { return (_path.Count > 0) ? _path[0] : ""; }
            }

            /// <summary>
            /// Removes and returns the first segment ("" when there are none).
            /// </summary>
            public string Pop()
            {
                string s = Next;
                if (_path.Count > 0)
                    _path.RemoveAt(0);

                return s;
            }

            /// <summary>
            /// The segments not yet popped.
            /// </summary>
            public List<string> Path
            {
                get { return _path; }
            }

            /// <summary>
            /// The rest of the path and the query as a Request takes it, e.g. "notify?title=A&&B":
            /// each value decoded, with '&' and '=' written as Request's "&&" and "==".
            /// </summary>
            public override string ToString()
            {
                List<string> items = new List<string>();
                foreach (KeyValuePair<string, string> kv in splitQuery(_query.Replace("&&", "%26").Replace("==", "%3d")))
                    items.Add(snpEscape(kv.Key) + "=" + snpEscape(kv.Value));

                return string.Join("/", _path.ToArray()) + "?" + string.Join("&", items.ToArray());
            }

            private static string snpEscape(string s)
            {
                return HttpUtility.UrlDecode(s).Replace("&", "&&").Replace("=", "==");
            }
        }
    }
}
