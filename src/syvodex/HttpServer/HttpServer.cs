/*
 * Wraps an HttpListener to receive HTTP requests on pool threads and offers helpers to build and
 * send replies. Run starts the listener and queues one pool item that loops on GetContext,
 * queueing each context to a handler that raises HandleRequest and then closes the response
 * stream, so subscribers must write their reply through SendReply, Send404 or SendImage before
 * returning. HttpServerRequest and HttpServerRequest4 each parse one listener context, reading any
 * body once in their constructors, and the reply classes hold a status with a body.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Web;
using System.Text;
using System.Threading;
using Melon;

namespace syvodex.HttpServer
{
	public class HttpServer
	{
		private HttpListener _listener;
		private string _name;
		public bool LocalOnly = true;

		public delegate void RequestHandler(HttpServer server, HttpListenerContext context);
		/// <summary>
		/// Raised on a pool thread for each incoming request; handlers may run concurrently, and
		/// exceptions they throw are swallowed.
		/// </summary>
		public event RequestHandler HandleRequest = null;

		/// <summary>
		/// Each prefix must be in a form HttpListener accepts; a malformed one throws from this
		/// constructor.
		/// </summary>
		public HttpServer(string name, List<string> prefixes)
		{
			_name = name;
			_listener = new HttpListener();

			foreach (string p in prefixes)
				_listener.Prefixes.Add(p);
		}

		/// <summary>
		/// Returns false if the listener cannot start; otherwise returns true at once while
		/// requests are served in the background.
		/// </summary>
		public bool Run()
		{
			try
			{
				_listener.Start();
			}
			catch (HttpListenerException e)
			{
				long errorCode = e.ErrorCode;
				return false;
			}
			catch (Exception)
			{
				return false;
			}

			ThreadPool.QueueUserWorkItem((o) =>
				{
					WaitCallback work = null;

					try
					{
						while (_listener.IsListening)
						{
							// The per-request delegate is built once and reused for every context.
							if (work == null)
								work = (c) => 
									{
										HttpListenerContext context = c as HttpListenerContext;

										try
										{
											// Any exception from a handler is discarded, and the
											// finally block still closes the output stream so the
											// client gets its response.
											if (this.HandleRequest != null)
												HandleRequest(this, context);
										}
										catch (Exception)
										{
										}
										finally
										{
											context.Response.OutputStream.Close();
										}
									};
							// GetContext blocks until a request arrives; once Quit stops the
							// listener it throws, the outer catch ends the loop and the pool
							// thread exits.
							ThreadPool.QueueUserWorkItem(work, _listener.GetContext());
						}
					}
					catch (Exception)
					{
					}
				});

			return true;
		}

		/// <summary>
		/// Stops and then closes the listener; errors are ignored, so calling Quit twice or before
		/// Run has no visible effect.
		/// </summary>
		public void Quit()
		{
			try
			{
				_listener.Stop();
				_listener.Close();
			}
			catch (Exception)
			{
			}
		}

		public string Name
		{
			get
			{
				return _name;
			}
		}

		public bool IsRunning
		{
			get
			{
				bool r = false;
				if (_listener != null)
					r = _listener.IsListening;
				return r;
			}
		}

		/// <summary>
		/// The page shows the error code and name in its body while the HTTP status stays 200 OK;
		/// NotFound gives the heading "404: NotFound".
		/// </summary>
		public static HttpServerReply ErrorMessage(HttpStatusCode error, string detail)
		{
			return new HttpServerReply(HttpStatusCode.OK,
				string.Format("<h2>{0}: {1}</h2><p><font class='bad'><b>{2}</b></font></p>",
					((int)error).ToString(), error.ToString(), detail), "");
		}

		/// <summary>
		/// Writes status, length and body but does not close the stream; the Run loop closes it
		/// after the handler returns.
		/// </summary>
		public void SendReply(HttpListenerContext context, HttpServerReply reply)
		{
			context.Response.StatusCode = (int)reply.StatusCode;

			switch (reply.StatusCode)
			{
			// A 204 reply never carries a body, even if Body is set.
			case HttpStatusCode.NoContent:
				context.Response.ContentLength64 = 0;
				break;

			default:
				if (string.IsNullOrEmpty(reply.Body))
				{
					context.Response.ContentLength64 = 0;
				}
				else
				{
					// Length comes from the UTF-8 byte count, not the string length, so non-ASCII
					// text is sent in full.
					var buffer = System.Text.Encoding.UTF8.GetBytes(reply.Body);
					context.Response.ContentLength64 = buffer.Length;
					context.Response.OutputStream.Write(buffer, 0, buffer.Length);
				}
				break;
			}
		}

		/// <summary>
		/// Sets only the status and a zero length; nothing is written to the body.
		/// </summary>
		public void Send404(HttpListenerContext context)
		{
			context.Response.StatusCode = (int)HttpStatusCode.NotFound;
			context.Response.ContentLength64 = 0;
		}

		/// <summary>
		/// Returns true only if an image was loaded and written; a missing path, or one outside the
		/// current directory, is replaced by the fallback icon path.
		/// </summary>
		public bool SendImage(string url, HttpListenerContext context, string pathToMissingFileIcon)
		{
			bool retVal = false;

			url = HttpUtility.UrlDecode(url);

			string localPath = pathToMissingFileIcon;

			// "img." paths are relative to the current directory, "img:" paths are
			// used as they are; either must name a file in the current directory

			if (url.StartsWith("img."))
				localPath = FilesAndFolders.GetCurrentDirectory() + url.Substring(4).TrimStart(new char[] { '/' });
			else
			if (url.StartsWith("img:"))
			{
				// After the prefix is removed the rest is used as a full path, but the folder
				// check below still limits it to the current directory.
				url = url.Substring(4);
				if (System.IO.File.Exists(url))
					localPath = url;
			}

			// A file that is missing or outside the current directory is swapped for the fallback,
			// which is not itself checked.
			if (!System.IO.File.Exists(localPath) || !FilesAndFolders.IsInsideFolder(FilesAndFolders.GetCurrentDirectory(), localPath))
				localPath = pathToMissingFileIcon;

			// An empty fallback means nothing is sent and false is returned.
			if (localPath != "")
			{
				System.Drawing.Image i = System.Drawing.Image.FromFile(localPath);
				if (i != null)
				{
					System.IO.MemoryStream m = new System.IO.MemoryStream();
					// Saving in the image's raw format re-encodes it into memory so the byte
					// length is known before writing.
					i.Save(m, i.RawFormat);
					byte[] b = m.ToArray();
					m.Close();

					// send image
					context.Response.ContentLength64 = b.Length;
					context.Response.ContentType = "image/png";
					context.Response.OutputStream.Write(b, 0, b.Length);

					i.Dispose();
					retVal = true;
				}
			}
			return retVal;
		}
	}

	public class HttpServerRequest
	{
		private HttpListenerContext _context;
		private WebHttpUtility.UriWithPath _uri;
		private string _method = "";
		private string _content = "";
		private string _rawUrl = "";

		public HttpServerRequest(HttpListenerContext context)
		{
			_context = context;
			_method = context.Request.HttpMethod;

			// RawUrl keeps the query string and loses only its leading slashes, while Uri is
			// parsed from the untrimmed raw URL.
			_rawUrl = context.Request.RawUrl.TrimStart(new char[] { '/' });

			_uri = new WebHttpUtility.UriWithPath(context.Request.RawUrl);

			// has content?
			if (context.Request.ContentLength64 > 0)
			{
				// read content
				System.IO.StreamReader s = new System.IO.StreamReader(context.Request.InputStream, System.Text.Encoding.UTF8);
				// The body is read once as UTF-8 here, so later readers of the input stream find
				// it already consumed.
				_content = s.ReadToEnd();

				s.Close();
			}
		}

		public bool IsValid
		{
			get
			{
				return (_uri != null);
			}
		}

		public string Method
		{
			get
			{
				return _method;
			}
		}

		public string Content
		{
			get
			{
				return _content;
			}
		}

		public string RawUrl
		{
			get
			{
				return _rawUrl;
			}
		}

		public string ContentType
		{
			get
			{
				return _context.Request.ContentType;
			}
		}

		public System.Collections.Specialized.NameValueCollection Headers
		{
			get
			{
				return _context.Request.Headers;
			}
		}

		public IPEndPoint EndPoint
		{
			get
			{
				return _context.Request.RemoteEndPoint;
			}
		}

		public WebHttpUtility.UriWithPath Uri
		{
			get
			{
				return _uri;
			}
		}

		public string IPAddress
		{
			get
			{
				IPEndPoint ep = _context.Request.RemoteEndPoint;
				// The remote address is read on each call, not cached.
				return ep.Address.ToString();
			}
		}
	}

	/// <summary>
	/// Splits the raw URL itself instead of using UriWithPath, and keeps a root folder that limits
	/// what SendImage may serve.
	/// </summary>
	public class HttpServerRequest4
	{
		private Dictionary<string, string> _queryParams = null;
		private HttpListenerContext _context;
		private string _method = "";
		private string _path = "";
		private string _query = "";
		private string _content = "";
		private string _rawUrl = "";
		private List<string> _segments = new List<string>();
		private string _rootPath = "";

		public HttpServerRequest4(HttpListenerContext context, string rootPath)
		{
			_context = context;
			_method = context.Request.HttpMethod;

			_rawUrl = context.Request.RawUrl.TrimStart(new char[] { '/' });
			_rootPath = rootPath;

			// For raw URL "/v2/app/list?x=1" the trimmed form "v2/app/list?x=1" gives path
			// "v2/app/list" and query "x=1"; without a '?' the whole URL is the path and the query
			// is empty.
			int qbase = _rawUrl.IndexOf('?');
			if (qbase > -1)
			{
				_path = _rawUrl.Substring(0, qbase);
				_query = _rawUrl.Substring(qbase + 1);
			}
			else
				_path = _rawUrl;

			// chop up 'segments'
			_segments = new List<string>();
			// Empty segments are dropped, so "v2//app/" yields the two segments v2 and app.
			foreach (string s in _path.Trim(new char[] { '/' }).Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
				_segments.Add(s);

			// get query
			_queryParams = WebHttpUtility.GetQueryParams(_query);

			// has content?
			if (context.Request.ContentLength64 > 0)
			{
				// read content
				System.IO.StreamReader s = new System.IO.StreamReader(context.Request.InputStream, System.Text.Encoding.UTF8);
				_content = s.ReadToEnd();

				s.Close();
			}
		}

		public bool IsValid
		{
			get
			{
				return (_path != null);
			}
		}

		public string Method
		{
			get
			{
				return _method;
			}
		}

		public string Content
		{
			get
			{
				return _content;
			}
		}

		public string RawUrl
		{
			get
			{
				return _rawUrl;
			}
		}

		public string ContentType
		{
			get
			{
				return _context.Request.ContentType;
			}
		}

		public System.Collections.Specialized.NameValueCollection Headers
		{
			get
			{
				return _context.Request.Headers;
			}
		}

		public Dictionary<string, string> Query
		{
			get
			{
				return _queryParams;
			}
		}

		public string Uri
		{
			get
			{
				return _path;
			}
		}

		public IPEndPoint EndPoint
		{
			get
			{
				return _context.Request.RemoteEndPoint;
			}
		}

		public string IPAddress
		{
			get
			{
				IPEndPoint ep = _context.Request.RemoteEndPoint;
				return ep.Address.ToString();
			}
		}

		public List<string> Path
		{
			get
			{
				return _segments;
			}
		}

		public bool SendImage(string path, string pathToMissingFileIcon)
		{
			if (string.IsNullOrEmpty(path))
				return false;

			// Slashes become backslashes before decoding, so "/icons/a%20b.png" becomes "icons\a
			// b.png".
			path = HttpUtility.UrlDecode(path.TrimStart(new char[] { '/' }).Replace('/', '\\'));

			// Relative paths are joined to the root folder; rooted paths are kept as they are and
			// must pass the folder check below.
			if (!System.IO.Path.IsPathRooted(path))
				path = FilesAndFolders.MakeSafePath(_rootPath) + path;

			if (!FilesAndFolders.IsInsideFolder(_rootPath, path))
				path = "";

			bool retVal = false;

			if (path != "")
			{
				System.Drawing.Image img = null;

				// Only a missing file is caught; an unreadable or non-image file still throws to
				// the caller.
				try
				{
					img = System.Drawing.Image.FromFile(path);
				}
				catch (System.IO.FileNotFoundException)
				{
				}

				if (img != null)
				{
					System.IO.MemoryStream m = new System.IO.MemoryStream();
					img.Save(m, img.RawFormat);
					byte[] b = m.ToArray();
					m.Close();

					// send image
					_context.Response.ContentLength64 = b.Length;
					_context.Response.ContentType = "image/png";
					_context.Response.OutputStream.Write(b, 0, b.Length);

					img.Dispose();
					retVal = true;
				}
			}
			return retVal;
		}

	}

	public class HttpServerReply
	{
		/// <summary>
		/// Defaults to a 200 reply with an empty body and redirect URL.
		/// </summary>
		public HttpServerReply(HttpStatusCode statusCode = HttpStatusCode.OK) : this(statusCode, "", "")
		{
		}

		private string _body = "";
		private string _redirectURL = "";
		public HttpStatusCode StatusCode = HttpStatusCode.InternalServerError;

		public HttpServerReply(HttpStatusCode statusCode, string body, string redirectUrl = "")
		{
			_body = body;
			_redirectURL = redirectUrl;
			StatusCode = statusCode;
		}

		public string Body
		{
			get
			{
				return _body;
			}
		}

		public string RedirectURL
		{
			get
			{
				return _redirectURL;
			}
		}

		/// <summary>
		/// Every tilde in body and redirect is replaced, so with base "/app" the link "~/x" becomes
		/// "/app/x".
		/// </summary>
		public void DereferenceLinks(string basePath)
		{
			_body = _body.Replace("~", basePath);
			_redirectURL = _redirectURL.Replace("~", basePath);
		}
	}

	/// <summary>
	/// A plain status and content pair with public fields, defaulting to 200 with empty content.
	/// </summary>
	public class HttpServerReply4
	{
		public HttpServerReply4(HttpStatusCode statusCode = HttpStatusCode.OK) : this(statusCode, "")
		{
		}

		public string Content = "";
		public HttpStatusCode StatusCode = HttpStatusCode.InternalServerError;

		public HttpServerReply4(HttpStatusCode statusCode, string content)
		{
			Content = content;
			StatusCode = statusCode;
		}
	}
}
