using System;
using System.Collections.Generic;
using System.Text;
using System.Web;

namespace Melon
{
    public static class WebHttpUtility
    {
        // a later duplicate key replaces an earlier one (a checkbox posted after its hidden "0")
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

            // A leading '?' is ignored and empty items are skipped. Items with an empty key are
            // dropped below.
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
            // "/a//b/" gives ["a", "b"], and a null path gives an empty list.
            return new List<string>((path ?? "").Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
        }

        // a request path walked one segment at a time
        public class Uri
        {
            private List<string> _path;
            private Dictionary<string, string> _query = new Dictionary<string, string>();
            private int _index = 0;

            public Uri(string absolutePath, string query)
            {
                _path = splitPath(absolutePath);

                // A later duplicate key replaces an earlier one. Keys and values stay encoded.
                foreach (KeyValuePair<string, string> kv in splitQuery(query ?? ""))
                    _query[kv.Key] = kv.Value;
            }

            public string Next
            {
                // Past the last segment Next is "" and Pop no longer advances.
                get { return (_index < _path.Count) ? _path[_index] : ""; }
            }

            public string Pop()
            {
                string s = Next;
                if (_index < _path.Count)
                    _index++;

                return s;
            }

            public List<string> Path
            {
                get { return _path; }
            }

            // as received: callers URL-decode them
            public Dictionary<string, string> Query
            {
                get { return _query; }
            }

            public string BreadcrumbTrail
            {
                // This holds the segments popped so far: "/" before any Pop, and "/a" after
                // popping "a" from /a/b.
                get { return "/" + string.Join("/", _path.GetRange(0, _index).ToArray()); }
            }
        }

        // a raw request URL whose segments are popped off the front
        public class UriWithPath
        {
            private List<string> _path;
            private string _query = "";

            /// <summary>
            /// Unlike Uri, popping removes segments, so Path holds only what is left.
            /// </summary>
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

            public string Next
            {
                get { return (_path.Count > 0) ? _path[0] : ""; }
            }

            public string Pop()
            {
                string s = Next;
                if (_path.Count > 0)
                    _path.RemoveAt(0);

                return s;
            }

            public List<string> Path
            {
                get { return _path; }
            }

            // rest of the path and query as a Request takes it: values decoded, & and = written as && and ==
            public override string ToString()
            {
                List<string> items = new List<string>();
                // In the raw query "&&" and "==" stand for a literal & and =. They become %26 and
                // %3d so they don't split here, and snpEscape restores them: "a=x&&y" gives key
                // "a", value "x&y", written back as "a=x&&y".
                foreach (KeyValuePair<string, string> kv in splitQuery(_query.Replace("&&", "%26").Replace("==", "%3d")))
                    items.Add(snpEscape(kv.Key) + "=" + snpEscape(kv.Value));

                // The result always contains '?': remaining path "a/b" with no query gives "a/b?".
                return string.Join("/", _path.ToArray()) + "?" + string.Join("&", items.ToArray());
            }

            private static string snpEscape(string s)
            {
                // Decoding first, then doubling, means an encoded %26 in the input comes out as
                // "&&".
                return HttpUtility.UrlDecode(s).Replace("&", "&&").Replace("=", "==");
            }
        }
    }
}
