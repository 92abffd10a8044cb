// Stand-in for the web services Snarl's redirects send to: Pushover, Prowl, Notify My Android,
// Boxcar, Pushbullet and Instapush.  One HTTP listener on a given port takes each request on the
// path and in the form each service's API uses, checks the fields that service requires and the
// keys it is sent against the accounts the stand-in was started with, records what it received,
// and answers as the service does (its success reply, or its error).  Instapush apps are made by
// apps/add and listed by apps/list; a post must carry a made app's id and secret.
//
//   mono WebServices.exe <port> <key> [<key>...]     prints each request it takes, one a line

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WebServices
{
	// one request as the stand-in took it (JSON objects flattened as "trackers.title")
	public class Received
	{
		/// <summary>
		/// Takes HTTP requests through callbacks. The constructor starts the listener and asks for
		/// the first request, and take asks for the next one before handling the current one, so
		/// requests keep coming. take reads the body as JSON, flattened into dotted names, or as a
		/// form, and lets answer choose the reply by method and path, setting Status through reply.
		/// It then stores the record under a lock, raises OnReceived on the listener's thread and
		/// writes the response. Dispose closes the listener, so the pending EndGetContext throws
		/// and take returns.
		/// </summary>
		public string Method, Path;
		public Dictionary<string, string> Fields = new Dictionary<string, string>();
		public NameValueCollection Headers;
		public int Status;

		public string Field(string name)
		{
			string v;
			return Fields.TryGetValue(name, out v) ? v : null;
		}

		public override string ToString()
		{
			return Status + " " + Method + " " + Path + " " + string.Join(" ", Fields.Select(f => f.Key + "=" + JsonConvert.ToString(f.Value)));
		}
	}

	public class Server : IDisposable
	{
		private class App { public string Token, Title, AppID, AppSecret; }

		private readonly HttpListener _listener = new HttpListener();
		private readonly HashSet<string> _keys;
		private readonly List<Received> _received = new List<Received>();
		private readonly List<App> _apps = new List<App>();
		public readonly string Url;
		public event Action<Received> OnReceived;

		public Server(int port, params string[] keys)
		{
			_keys = new HashSet<string>(keys);
			Url = "http://127.0.0.1:" + port + "/";
			_listener.Prefixes.Add(Url);
			_listener.Start();
			_listener.BeginGetContext(take, null);
		}

		public List<Received> Received
		{
			get { lock (_received) return _received.ToList(); }
		}

		public void Dispose()
		{
			_listener.Close();
		}

		private void take(IAsyncResult ar)
		{
			HttpListenerContext c;
			try
			{
				c = _listener.EndGetContext(ar);
				_listener.BeginGetContext(take, null);
			}
			catch (Exception)
			{
				return;		// closed
			}

			Received r = new Received { Method = c.Request.HttpMethod, Path = c.Request.Url.AbsolutePath, Headers = c.Request.Headers };
			string body = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
			if ((c.Request.ContentType ?? "").StartsWith("application/json") && body != "")
				flatten(JToken.Parse(body), "", r.Fields);
			else
			{
				NameValueCollection form = HttpUtility.ParseQueryString(body);
				foreach (string k in form.AllKeys.Where(k => k != null))
					r.Fields[k] = form[k];
			}

			string type;
			string reply = answer(r, out type);
			lock (_received)
				_received.Add(r);
			if (OnReceived != null)
				OnReceived(r);

			byte[] bytes = Encoding.UTF8.GetBytes(reply);
			c.Response.StatusCode = r.Status;
			c.Response.ContentType = type;
			c.Response.ContentLength64 = bytes.Length;
			c.Response.OutputStream.Write(bytes, 0, bytes.Length);
			c.Response.Close();
		}

		private static void flatten(JToken t, string name, Dictionary<string, string> fields)
		{
			if (t is JObject)
				foreach (JProperty p in ((JObject)t).Properties())
					flatten(p.Value, name == "" ? p.Name : name + "." + p.Name, fields);
			else
				fields[name] = t.Type == JTokenType.String ? (string)t : t.ToString(Formatting.None);
		}

		private bool known(string key)
		{
			return key != null && _keys.Contains(key);
		}

		// the service's reply to the request, setting r.Status
		private string answer(Received r, out string type)
		{
			type = "application/json";
			switch (r.Method + " " + r.Path)
			{
				case "POST /1/messages.json":		// Pushover
					if (!known(r.Field("token")))
						return reply(r, 400, "{\"token\":\"invalid\",\"errors\":[\"application token is invalid\"],\"status\":0,\"request\":\"" + Guid.NewGuid() + "\"}");
					if (!known(r.Field("user")))
						return reply(r, 400, "{\"user\":\"invalid\",\"errors\":[\"user identifier is invalid\"],\"status\":0,\"request\":\"" + Guid.NewGuid() + "\"}");
					if (string.IsNullOrEmpty(r.Field("message")))
						return reply(r, 400, "{\"message\":\"cannot be blank\",\"errors\":[\"message cannot be blank\"],\"status\":0,\"request\":\"" + Guid.NewGuid() + "\"}");
					return reply(r, 200, "{\"status\":1,\"request\":\"" + Guid.NewGuid() + "\"}");

				case "POST /publicapi/add":			// Prowl
				case "POST /publicapi/notify":		// Notify My Android
					type = "text/xml";
					string root = r.Path.EndsWith("add") ? "prowl" : "nma";
					if (!known(r.Field("apikey")))
						return reply(r, 401, xml(root, "<error code=\"401\">Invalid API key</error>"));
					if (string.IsNullOrEmpty(r.Field("application")))
						return reply(r, 400, xml(root, "<error code=\"400\">Missing application</error>"));
					if (string.IsNullOrEmpty(r.Field("event")) && string.IsNullOrEmpty(r.Field("description")))
						return reply(r, 400, xml(root, "<error code=\"400\">Missing event or description</error>"));
					// Remaining is always 999 here, while Prowl counts down the caller's hourly
					// allowance.
					return reply(r, 200, xml(root, "<success code=\"200\" remaining=\"999\" resetdate=\"" + DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() + "\" />"));

				case "POST /api/notifications":		// Boxcar
					if (!known(r.Field("user_credentials")))
						return reply(r, 401, "{\"error\":{\"message\":\"Access denied: invalid user credentials\"}}");
					if (string.IsNullOrEmpty(r.Field("notification[title]")))
						return reply(r, 400, "{\"error\":{\"message\":\"notification[title] is required\"}}");
					return reply(r, 201, "{\"id\":" + (r.GetHashCode() & 0x7fffffff) + "}");

				case "POST /v2/pushes":				// Pushbullet
				case "GET /v2/devices":
					string auth = r.Headers["Authorization"] ?? "";
					if (!auth.StartsWith("Bearer ") || !known(auth.Substring(7)))
						return reply(r, 401, "{\"error\":{\"code\":\"invalid_access_token\",\"type\":\"invalid_request\",\"message\":\"Access token is missing or invalid.\"}}");
					// The device list is fixed, one made-up device whatever the account, where
					// Pushbullet lists the account's own devices.
					if (r.Method == "GET")
						return reply(r, 200, "{\"devices\":[{\"iden\":\"stand-in\",\"active\":true,\"nickname\":\"Stand-in phone\",\"type\":\"android\",\"pushable\":true}]}");
					if (!new[] { "note", "link", "file" }.Contains(r.Field("type")))
						return reply(r, 400, "{\"error\":{\"code\":\"invalid_request\",\"type\":\"invalid_request\",\"message\":\"Invalid push type.\"}}");
					JObject push = new JObject { { "active", true }, { "iden", Guid.NewGuid().ToString("N") }, { "created", DateTimeOffset.UtcNow.ToUnixTimeSeconds() } };
					foreach (var f in r.Fields)
						push[f.Key] = f.Value;
					return reply(r, 200, push.ToString(Formatting.None));

				case "POST /v1/apps/add":			// Instapush
				case "GET /v1/apps/list":
					string token = r.Headers["x-instapush-token"];
					if (!known(token))
						return reply(r, 401, "{\"msg\":\"Invalid token\",\"error\":true,\"status\":401}");
					lock (_apps)
					{
						if (r.Method == "GET")
							return reply(r, 200, JsonConvert.SerializeObject(_apps.Where(a => a.Token == token).Select(a => new { title = a.Title, appID = a.AppID, appSecret = a.AppSecret })));
						if (string.IsNullOrEmpty(r.Field("title")))
							return reply(r, 400, "{\"msg\":\"Title is required\",\"error\":true,\"status\":400}");
						App app = new App { Token = token, Title = r.Field("title"), AppID = Guid.NewGuid().ToString("N").Substring(0, 24), AppSecret = Guid.NewGuid().ToString("N") };
						_apps.Add(app);
						return reply(r, 200, JsonConvert.SerializeObject(new { msg = "App created", error = false, status = 200, appID = app.AppID, appSecret = app.AppSecret }));
					}

				case "POST /v1/post":
					bool found;
					lock (_apps)
						found = _apps.Any(a => a.AppID == r.Headers["x-instapush-appid"] && a.AppSecret == r.Headers["x-instapush-appsecret"]);
					if (!found)
						return reply(r, 401, "{\"msg\":\"Invalid app credentials\",\"error\":true,\"status\":401}");
					if (string.IsNullOrEmpty(r.Field("event")) || !r.Fields.Keys.Any(k => k.StartsWith("trackers.")))
						return reply(r, 400, "{\"msg\":\"Event and trackers are required\",\"error\":true,\"status\":400}");
					return reply(r, 200, "{\"msg\":\"Notification Sent Successfully\",\"error\":false,\"status\":200}");
			}
			type = "text/plain";
			return reply(r, 404, "Not found");
		}

		private static string xml(string root, string content)
		{
			return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<" + root + ">\n" + content + "\n</" + root + ">";
		}

		private static string reply(Received r, int status, string body)
		{
			r.Status = status;
			return body;
		}

		public static void Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.Error.WriteLine("usage: WebServices.exe <port> <key> [<key>...]");
				Environment.Exit(2);
			}
			using (Server s = new Server(int.Parse(args[0]), args.Skip(1).ToArray()))
			{
				s.OnReceived += r => Console.WriteLine(r);
				Console.WriteLine("listening on " + s.Url);
				System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
			}
		}
	}
}
