using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Melon
{
    public static class Web
    {
        public class HttpResponse
        {
            public bool Success { get; set; }
            public string Content { get; set; }
            public string Error { get; set; }

            public HttpResponse()
            {
                // These defaults mean a failed request still returns non-null Content and Error.
                Success = false;
                Content = "";
                Error = "";
            }
        }

        public static bool IsUrl(string text)
        {
            System.Uri uri;
            if (string.IsNullOrEmpty(text) || !System.Uri.TryCreate(text, UriKind.Absolute, out uri))
                return false;

            return (uri.Scheme == System.Uri.UriSchemeHttp || uri.Scheme == System.Uri.UriSchemeHttps);
        }

        public static string DownloadTextFromUrl(string url, int timeoutMs)
        {
            HttpResponse response = SynchronousGetRequest(url, timeoutMs, "");
            // Any failure, including an HTTP error status, becomes "".
            return response.Success ? response.Content : "";
        }

        public static HttpResponse SynchronousGetRequest(string url, int timeoutMs, string userAgent)
        {
            return send("GET", url, "", null, null, null, timeoutMs, userAgent);
        }

        public static HttpResponse SynchronousGETRequest(string url, string contentType, Dictionary<string, string> args, Dictionary<string, string> headers)
        {
            return send("GET", url, contentType, args, headers, null, DefaultTimeout, "");
        }

        public static HttpResponse SynchronousPOSTRequest(string url, string contentType, Dictionary<string, string> args, Dictionary<string, string> headers, string content)
        {
            // Null content becomes "", so a POST always writes a body, with ContentLength 0 if
            // empty. GETs pass null and write none.
            return send("POST", url, contentType, args, headers, content ?? "", DefaultTimeout, "");
        }

        // timeout used by requests that don't give one, in milliseconds
        private const int DefaultTimeout = 10000;

        private static HttpResponse send(string method, string url, string contentType, Dictionary<string, string> args, Dictionary<string, string> headers, string content, int timeoutMs, string userAgent)
        {
            HttpResponse result = new HttpResponse();

            try
            {
                if (args != null && args.Count > 0)
                {
                    StringBuilder sb = new StringBuilder(url);
                    // Arguments are appended to any existing query: "p?x=1" with {y:"2"} gives
                    // "p?x=1&y=2".
                    char sep = url.Contains("?") ? '&' : '?';
                    foreach (KeyValuePair<string, string> kv in args)
                    {
                        // Keys and values are escaped, and a null value is sent as empty.
                        sb.Append(sep).Append(System.Uri.EscapeDataString(kv.Key)).Append('=').Append(System.Uri.EscapeDataString(kv.Value ?? ""));
                        sep = '&';
                    }
                    url = sb.ToString();
                }

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = method;
                // Timeout bounds GetResponse and GetRequestStream. ReadWriteTimeout bounds each
                // later stream read or write.
                request.Timeout = timeoutMs;
                request.ReadWriteTimeout = timeoutMs;

                if (!string.IsNullOrEmpty(userAgent))
                    request.UserAgent = userAgent;

                if (!string.IsNullOrEmpty(contentType))
                    request.ContentType = contentType;

                if (headers != null)
                {
                    foreach (KeyValuePair<string, string> kv in headers)
                        request.Headers[kv.Key] = kv.Value;
                }

                if (content != null)
                {
                    byte[] body = Encoding.UTF8.GetBytes(content);
                    // ContentLength must be set before GetRequestStream is called.
                    request.ContentLength = body.Length;
                    using (Stream s = request.GetRequestStream())
                    {
                        s.Write(body, 0, body.Length);
                    }
                }

                // A non-success status code throws WebException, handled below.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    result.Content = readBody(response);
                    result.Success = true;
                }
            }
            catch (WebException ex)
            {
                result.Error = ex.Message;
                // For an HTTP error status the body is still read into Content, while Success
                // stays false.
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response != null)
                {
                    try
                    {
                        result.Content = readBody(response);
                    }
                    catch (Exception)
                    {
                    }
                    // Closing the error response releases its connection.
                    response.Close();
                }
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
            }

            return result;
        }

        private static string readBody(HttpWebResponse response)
        {
            // UTF-8 unless the server names another character set
            Encoding encoding = Encoding.UTF8;
            string contentType = response.ContentType ?? "";
            int i = contentType.IndexOf("charset=", StringComparison.OrdinalIgnoreCase);
            if (i >= 0)
            {
                try
                {
                    // The 8 skips "charset=", so "text/html; charset=\"utf-16\"" yields "utf-16".
                    // An unknown name throws ArgumentException and keeps UTF-8.
                    encoding = Encoding.GetEncoding(contentType.Substring(i + 8).Split(';')[0].Trim().Trim('"'));
                }
                catch (ArgumentException)
                {
                }
            }

            using (StreamReader reader = new StreamReader(response.GetResponseStream(), encoding))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
