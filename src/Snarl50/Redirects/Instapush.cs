/*
 * Forwards Snarl notifications to the Instapush web service, and lets a user manage delivery
 * schemes through web admin pages and a command console. Each scheme is a section of instapush2.rc
 * named by a GUID. Open loads every section except [service] into _schemes, and the admin handlers
 * add, edit, test and delete schemes while keeping the list and the file in step. Send looks up a
 * scheme by id and passes its app id, secret and event to instapushSendNotification, which builds
 * the JSON body. instapushSend then picks the path, HTTP method and auth headers for each command
 * and returns a success flag with the reply text or error.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Drawing;

using Newtonsoft.Json.Linq;
using SnarlSupport;
using Melon;

namespace Snarl50.Redirects
{
    public class Instapush : Redirect
    {
        // the service's address: base_url in the [service] section of instapush2.rc, else the real one
        private string API_BASE
        {
            get
            {
                string s = _config.Read("base_url", "service");
                // base_url is joined directly before "v1/", so an override must end with a slash.
                // An empty value falls back to the public root, so a send goes to root + "v1/" +
                // "post".
                return (s != "" ? s : "https://api.instapush.im/") + "v1/";
            }
        }

        /// <summary>
        /// Paths relative to API_BASE; instapushSend appends one of them per command.
        /// </summary>
        const string LIST_APPS = "apps/list";
        const string ADD_APP = "apps/add";
        const string LIST_EVENTS = "events/list";
        const string ADD_EVENT = "events/add";
        const string SEND_NOTIFICATION = "post";

        /// <summary>
        /// Selects the path, the HTTP method and which set of authentication headers instapushSend
        /// uses.
        /// </summary>
        enum InstapushCommands
        {
            ListApps,
            AddApp,
            ListEvents,
            AddEvent,
            SendNotification,
        }

        /// <summary>
        /// In-memory schemes, one per GUID-named section of _config. The add and delete handlers
        /// change the list and the file together, so a lookup by guid matches what a reload would
        /// produce.
        /// </summary>
        private List<InstapushScheme> _schemes = new List<InstapushScheme>();

        private RedirectInfo _info;
        /// <summary>
        /// Settings file shared with every scheme; each scheme reads and writes only its own
        /// section.
        /// </summary>
        private IniFile _config;

        public Instapush()
        {

        }

		/// <summary>
		/// Fills the descriptive info, opens the settings file and builds the schemes. Every other
		/// member that touches _config or _info needs this to have run first, since both stay null
		/// until here.
		/// </summary>
		public override bool Open()
		{
            _info = new RedirectInfo();
            _info.BuildDate = new DateTime(2017, 5, 26);
            _info.IconPath = FilesAndFolders.GetCurrentDirectory() + "redirect\\instapush.png";
            _info.Copyright = "Copyright © 2017 full pellario products";
            _info.Summary = "Send notifications to Instapush";
            _info.FullDescription = "Get instant notifications for transactions you care about.  Instapush will keep you updated with events when they happen.  Find out more at https://twitter.com/getInstapush";
            _info.Flags = RedirectFlags.SupportsWebAdmin | RedirectFlags.SupportsArgV;
            _info.Name = "Instapush";
            _info.SupportEmail = "support@syvodex.net";
            _info.SupportURL = "http://snarl.syvodex.net/";
            _info.Version = new Version(5, 0, 15);

            _config = new IniFile(SnarlGlobals.GetSettingsPath() + "instapush2.rc");

            // get schemes...
            List<string> entries = _config.GetSections();
            foreach (string s in entries)
            {
                // [service] holds only the base_url override, so it is not a scheme.
                if (s != "service") addScheme(s);
            }

			return true;
		}

        /// <summary>
        /// Wraps an existing section id in a scheme and registers it; the section's values are read
        /// only when a property is asked for.
        /// </summary>
        private InstapushScheme addScheme(string guid)
        {
            InstapushScheme s = new InstapushScheme(_config, guid);
            _schemes.Add(s);
            return s;
        }

		public override void Close()
		{
			base.Close();
		}
		
		public override RedirectInfo Info
		{
			get
			{
				return _info;
			}
		}

        /// <summary>
        /// Console entry. With no words it prints a name and build banner; otherwise it dispatches
        /// on the first word, case-insensitively. Every path ends by printing the "$ " prompt.
        /// </summary>
        public override void ArgsReceived(string[] argv, StdOut stdOut)
        {
            if (argv.Length == 0)
            {
                stdOut.SetColours(Color.FromArgb(95, 87, 79), Color.FromArgb(255, 236, 39));
                stdOut.Print(String.Format("\r\n\r\n{0} Redirect {1:0.00}", this._info.Name, this._info.Version));
                stdOut.Print(String.Format("\r\nBuilt on: {0:dd MMM yy}", this._info.BuildDate));
            }
            else
            {
                switch (argv[0].ToLower())
                {
                    // A blank command does nothing except reprint the prompt below.
                    case "":
                        break;
                    case "help":
                    case "?":
                        stdOut.Print("\r\n");
                        stdOut.Print("\r\ncreate_app <user_token> <app_name>");
                        stdOut.Print("\r\nlist_apps <user_token> [RAW]");
                        stdOut.Print("\r\nsend <app_id> <app_secret> <event_name> [title] [text] [callback]");
                        break;
                    case "list_apps":
                        monListApps(argv, stdOut);
                        break;
                    case "create_app":
                        monCreateApp(argv, stdOut);
                        break;
                    case "send":
                        monSend(argv, stdOut);
                        break;
                    default:
                        stdOut.Print("\r\nunknown command");
                        break;
                }
            }
            stdOut.Print("\r\n\r\n$ ");
        }

		/// <summary>
		/// Rebuilt from _schemes on each read, so it reflects adds and deletes made since. SafeName
		/// keeps a scheme with an empty name presentable in the list.
		/// </summary>
		public override List<Scheme> Schemes
		{
			get
			{
                List<Scheme> schemes = new List<Scheme>();
                foreach(InstapushScheme s in this._schemes)
                {
                    schemes.Add(new Scheme(s.guid, s.SafeName, String.Format("Send to my {0} Instapush account", s.SafeName)));
                }
                return schemes;
			}
		}

		/// <summary>
		/// Only the success flag is kept. The reply text or error message from send is dropped
		/// here, unlike in testScheme, which shows it.
		/// </summary>
		public override SnarlStatusCodes Send(NotificationInfo notification, string schemeId)
		{
            Tuple<bool, string> r = send(notification, schemeId);
            return r.Item1 ? SnarlStatusCodes.Success : SnarlStatusCodes.Failed;
		}

        private Tuple<bool, string> send(NotificationInfo notification, string schemeId)
        {
            // Schemes are matched by exact, case-sensitive guid comparison.
            InstapushScheme s = this._schemes.Find(r => r.guid == schemeId);
            if (s == null) return new Tuple<bool,string>(false, "Scheme not found");

            return instapushSendNotification(s.AppId, s.AppSecret, s.Event, notification);
        }

        /// <summary>
        /// User-token overload: the token travels in the appId slot and the secret is empty. This
        /// fits AddApp and ListApps, which send only the x-instapush-token header.
        /// </summary>
        private Tuple<bool, string> instapushSend(InstapushCommands command, string userToken, string content)
        {
            return instapushSend(command, userToken, "", content);
        }

        /// <summary>
        /// Returns (true, body) when the request succeeds. An HTTP error with a reply gives (false,
        /// that reply's body); no reply gives (false, "No ResponseStream"); any other exception
        /// gives (false, its message). For example, SendNotification POSTs JSON to API_BASE +
        /// "post" with the app id and secret headers.
        /// </summary>
        private Tuple<bool, string> instapushSend(InstapushCommands command, string appId, string appSecret, string content)
        {
            // True for commands authenticated by a user token, false for those that need an app id
            // and secret.
            bool fetchTokenFromUserTokenNotEvent = false;
            string httpMethod = "POST";
            string uri = "";
            switch (command)
            {
                case InstapushCommands.AddApp:
                    uri = API_BASE + ADD_APP;
                    fetchTokenFromUserTokenNotEvent = true;
                    break;
                case InstapushCommands.ListApps:
                    uri = API_BASE + LIST_APPS;
                    fetchTokenFromUserTokenNotEvent = true;
                    httpMethod = "GET";
                    break;
                case InstapushCommands.ListEvents:
                    uri = API_BASE + LIST_EVENTS;
                    httpMethod = "GET";
                    break;
                case InstapushCommands.AddEvent:
                    uri = API_BASE + ADD_EVENT;
                    break;
                case InstapushCommands.SendNotification:
                    uri = API_BASE + SEND_NOTIFICATION;
                    break;
                default:
                    return new Tuple<bool, string>(false, "Unknown command");
            }
            using WebClient w = new WebClient();
            w.Headers.Add("X-Clacks-Overhead", "GNU Terry Pratchett");
            if (fetchTokenFromUserTokenNotEvent)
            {
                // For user-token commands the appId parameter holds the user token.
                w.Headers.Add("x-instapush-token", appId);
            }
            else
            {
                w.Headers.Add("x-instapush-appid", appId);
                w.Headers.Add("x-instapush-appsecret", appSecret);
            }

            // Only POST carries content; the GET commands ignore it.
            if (httpMethod == "POST")
            {
                w.Headers.Add("Content-Type", "application/json");
                try
                {
                    Byte[] result = w.UploadData(uri, "POST", Encoding.UTF8.GetBytes(content));
                    return new Tuple<bool, string>(true, Encoding.UTF8.GetString(result));
                }
                catch (WebException e)
                {
                    // The service's error reply body becomes the message, so console and test
                    // callers can show why it failed.
                    if (e.Response != null)
                    {
                        using (System.IO.StreamReader r = new System.IO.StreamReader(e.Response.GetResponseStream()))
                        {
                            string o = r.ReadToEnd();
                            return new Tuple<bool, string>(false, o);
                        }
                    }
                    return new Tuple<bool, string>(false, "No ResponseStream");
                }
                catch (Exception e)
                {
                    return new Tuple<bool, string>(false, e.Message);
                }
            }
            else if (httpMethod == "GET")
            {
                try
                {
                    string s = w.DownloadString(uri);
                    return new Tuple<bool, string>(true, s);
                }
                catch (WebException e)
                {
                    // Same error mapping as the POST branch.
                    if (e.Response == null)
                        return new Tuple<bool, string>(false, "No ResponseStream");

                    using (System.IO.StreamReader r = new System.IO.StreamReader(e.Response.GetResponseStream()))
                    {
                        string o = r.ReadToEnd();
                        return new Tuple<bool, string>(false, o);
                    }
                }
                catch (Exception e)
                {
                    return new Tuple<bool, string>(false, e.Message);
                }
            }
            return new Tuple<bool, string>(false, "Bad method: " + httpMethod);
        }

        private Tuple<bool, string> instapushSendNotification(string appId, string appSecret, string eventName, NotificationInfo notification)
        {
            // Body shape: {"event": eventName, "trackers": {title, text, callback, source, app,
            // machine}}.
            JObject o = new JObject();
            o["event"] = eventName;

            JObject trackers = new JObject();
            // An empty field is sent as a single space, so every tracker key carries a non-empty
            // value. For example, a notification whose Text is "" sends "text": " ".
            trackers["title"] = notification.Title == "" ? " " : notification.Title;
            trackers["text"] = notification.Text == "" ? " " : notification.Text;
            trackers["callback"] = notification.Callback == "" ? " " : notification.Callback;
            trackers["source"] = notification.Source == "" ? " " : notification.Source;
            trackers["app"] = notification.AppName == "" ? " " : notification.AppName;
            // The machine name is lowercased, so "PC1" goes out as "pc1".
            trackers["machine"] = Environment.MachineName.ToLower();
            o["trackers"] = trackers;

            return instapushSend(InstapushCommands.SendNotification, appId, appSecret, o.ToString());
        }

        /// <summary>
        /// Any command not listed, including the empty one, shows the home page.
        /// </summary>
        public override HtmlContent HandleWebAdminRequest(WebAdminRequest request)
        {
            switch (request.Command)
            {
                case "add":
                    return addNewScheme();
                case "edit":
                    return getEditPage(request.Parameters);
                case "test":
                    return testScheme(request.Parameters);
                case "update":
                    return updateScheme(request.Parameters);
                case "delete":
                    return deleteScheme(request.Parameters);
                default:
                    return getHomePage();
            }
        }

        /// <summary>
        /// The edit form posts its hidden guid plus the name, app_id, app_secret and event fields;
        /// Update writes each of them under the scheme's section.
        /// </summary>
        private HtmlContent updateScheme(Dictionary<string, string> parameters)
        {
            // check for required guid string...
            if (!parameters.ContainsKey("guid")) return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing, "", "");
            // find scheme...
            InstapushScheme s = _schemes.Find(r => r.guid == parameters["guid"]);
            if (s == null) return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");

            // pass all parameters to scheme so it can do the necessary...
            s.Update(parameters);

            // The "~" target sends the client back to the home page, as in deleteScheme.
            return new HtmlContent("<h2>Saving...</h2>", "~", HtmlContent.HttpStatusCodes.Success);
        }

        /// <summary>
        /// Sends a fixed test notification through the chosen scheme and reports the outcome as a
        /// Snarl notification rather than in the HTTP reply. Once the scheme is found, the page
        /// always gets 204. On failure, the notification text is the service's reply or the
        /// exception message.
        /// </summary>
        private HtmlContent testScheme(Dictionary<string, string> parameters)
        {
            // check for required guid string...
            if (!parameters.ContainsKey("scheme")) return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing, "", "");
            // find scheme...
            InstapushScheme s = _schemes.Find(r => r.guid == parameters["scheme"]);
            if (s == null) return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");

            NotificationInfo n = new NotificationInfo("Instapush", "Scheme Test", "Snarl on " + Environment.MachineName.ToLower(), "Scheme Test", "This is a test of the " + s.SafeName + " scheme", "http://www.syvodex.net/callback/snarl.png", 0, "", 0);
            Tuple<bool, string> t = send(n, parameters["scheme"]);
            if (t.Item1)
            {
                SnarlGlobals.DoSnarlNotification("Test completed", "Check Instapush!", "!system-ok", "", "");
            }
            else
            {
                SnarlGlobals.DoSnarlNotification("Test failed", t.Item2, "!system-bad", "", "");
            }

            return new HtmlContent(204);
        }

        private HtmlContent deleteScheme(Dictionary<string, string> parameters)
        {
            // check for required guid string...
            if (!parameters.ContainsKey("scheme")) return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing, "", "");
            // find scheme...
            InstapushScheme s = _schemes.Find(r => r.guid == parameters["scheme"]);
            if (s == null) return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");

            // The section is removed from the file as well as from the list, so the scheme does
            // not come back when Open runs again.
            _config.DeleteSection(s.guid);
            _schemes.Remove(s);

            // return OS to home page on delete...
            return new HtmlContent("<h2>Deleting scheme...</h2>", "~", HtmlContent.HttpStatusCodes.Success);
        }

        /// <summary>
        /// Form fields are named after the INI keys (name, app_id, app_secret, event), because
        /// Update writes each posted pair under its own key.
        /// </summary>
        private HtmlContent getEditPage(Dictionary<string, string> parameters)
        {
            // check for required guid string...
            if (!parameters.ContainsKey("scheme")) return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing, "", "");
            // find scheme...
            InstapushScheme s = _schemes.Find(r => r.guid == parameters["scheme"]);
            if (s == null) return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");

            StringBuilder sb = new StringBuilder();
            sb.Append("<h2>Edit Scheme</h2><form action='~update'>");
            sb.Append("<table width='60%'>");

            // The hidden guid is how updateScheme finds the scheme, and it is the one pair Update
            // skips.
            sb.Append("<input type='hidden' name='guid' value='" + System.Web.HttpUtility.HtmlEncode(s.guid) + "'>");
            sb.Append("<tr><th class='x2'><b>Scheme Details</b></th></tr>");
            sb.Append("<tr><td class='x2'><b>Name</b></td><tr>");
            sb.Append("<tr><td class='x2'><input class='x2' type='text' name='name' value='" + System.Web.HttpUtility.HtmlEncode(s.Name) + "'></td></tr>");
            sb.Append("<tr><td class='x2'></td></tr>");
            sb.Append("<tr><th class='x2'><b>Instapush Details</b></th></tr>");
            sb.Append("<tr><td class='x2'><b>App Id</b></td></tr><tr><td class='2'><input class='x2' type='password' name='app_id' value='" + System.Web.HttpUtility.HtmlEncode(s.AppId) + "'></td></tr>");
            sb.Append("<tr><td class='x2'><b>App Secret</b></td></tr><tr><td class='2'><input class='x2' type='password' name='app_secret' value='" + System.Web.HttpUtility.HtmlEncode(s.AppSecret) + "'><p class='small'><b>Enter your Instapush Application ID and Secret above.  You can find these details here:<br><a href='https://instapush.im/dashboard'>Instapush Dashboard</a> &gt; Apps &gt; <i>your app</i> &gt; Basic Info</p></td></tr>");
            sb.Append("<tr><td class='x2'><b>Event</b></td></tr><tr><td class='2'><input class='x2' type='text' name='event' value='" + System.Web.HttpUtility.HtmlEncode(s.Event) + "'><p class='small'><b>The name of the Instapush event to use:<br><a href='https://instapush.im/dashboard'>Instapush Dashboard</a> &gt; Apps &gt; <i>your app</i> &gt; Events</p></td></tr>");
            sb.Append("<tr><td class='x2'></td></tr>");
            sb.Append("<tr><td class='x2'><input type='submit' value='Submit'></td></tr>");
            sb.Append("</table></form>");

            return new HtmlContent(sb.ToString(), "", HtmlContent.HttpStatusCodes.Success);
        }

        /// <summary>
        /// One row per scheme, with edit, delete and test links keyed by guid. Each value is
        /// HTML-encoded before it goes into the markup.
        /// </summary>
        private HtmlContent getHomePage()
        {
            StringBuilder rows = new StringBuilder();
            foreach (InstapushScheme s in _schemes)
            {
                rows.Append("<tr>");
                rows.AppendFormat("<td nowrap><img src='/imx/{0}' width='24' height='24'> <a href='~edit?scheme={1}'>{2}</a></td>", System.Web.HttpUtility.HtmlEncode(this._info.IconPath), System.Web.HttpUtility.HtmlEncode(s.guid), System.Web.HttpUtility.HtmlEncode(s.SafeName));
                rows.AppendFormat("<td nowrap>{0}</td>", System.Web.HttpUtility.HtmlEncode(s.Event));
                rows.AppendFormat("<td nowrap>[ <a href='~delete?scheme={0}'>Delete</a> ] [ <a href='~test?scheme={0}'>Test</a> ]</td>", System.Web.HttpUtility.HtmlEncode(s.guid));
                rows.Append("</tr>");
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("<h2>Instapush Settings</h2>");
            sb.Append("<p>Get instant notifications for transactions you care about.  Gone are the times of checking your logs or emails every night, between analytics, payment gateways and your custom-made control panel to discover what happened in your product or service.  Instapush will keep you updated with events when they happen.</p>");
            sb.Append("<table width='90%'><tr><th>Name</th><th>Event Name</th><th>Options</th></tr>");
            sb.Append("<tr><td colspan='3'><a href='~add'><img src='/img/add.png' width='24' height='24'> <b>Add new scheme...</b></a></td></tr>");
            sb.Append(rows.ToString());
            sb.Append("</table>");
            return new HtmlContent(sb.ToString(), "", HtmlContent.HttpStatusCodes.Success);
        }

        /// <summary>
        /// Writing a name creates the section, so the scheme survives a reload; the client then
        /// lands on its edit page to fill in the rest.
        /// </summary>
        private HtmlContent addNewScheme()
        {
            InstapushScheme s = new InstapushScheme(_config);
            _config.Write("name", "New scheme", s.guid);
            _schemes.Add(s);

            // send client to edit page...
            return new HtmlContent("<h2>Creating scheme...</h2>", "~edit?scheme=" + s.guid, HtmlContent.HttpStatusCodes.Success);
        }

        /// <summary>
        /// Expects exactly three words. For example, "create_app TOKEN MyApp" POSTs {"title":
        /// "MyApp"} with TOKEN as x-instapush-token and prints the reply.
        /// </summary>
        private void monCreateApp(string[] argv, StdOut stdOut)
        {
            if (argv.Length == 3)
            {
                JObject jo = new JObject();
                jo["title"] = argv[2];

                Tuple<bool, string> r = instapushSend(InstapushCommands.AddApp, argv[1], jo.ToString());
                if (r.Item1)
                    stdOut.Print("\r\nOk: " + r.Item2);
                else
                    stdOut.Print("\r\nFailed: " + r.Item2);
            }
            else
            {
                stdOut.Print("\r\nusage: create_app <user_token> <app_name>");
            }
        }

        /// <summary>
        /// Needs at least the token. The RAW option is read only when exactly three words are
        /// given; with four or more it is not looked at.
        /// </summary>
        private void monListApps(string[] argv, StdOut stdOut)
        {
            bool returnRaw = false;

            if (argv.Length < 2)
            {
                stdOut.Print("\r\nusage: list_apps <user_token>");
                return;
            }

            if (argv.Length == 3)
            {
                returnRaw = argv[2].ToLower() == "raw";
            }

            Tuple<bool, string> r = instapushSend(InstapushCommands.ListApps, argv[1], "");
            if (!r.Item1)
            {
                stdOut.Print("\r\nFailed: " + r.Item2);
                return;
            }

            if (returnRaw)
            {
                stdOut.Print("\r\n" + r.Item2);
            }
            else
            {
                try
                {
                    // The reply is parsed as a JSON array of app objects. Any parse or field error
                    // lands in the catch and is printed instead of the list.
                    JArray jArray = JArray.Parse(r.Item2);
                    foreach (JObject jObject in jArray.Children())
                    {
                        InstapushApp app = new InstapushApp(jObject);

                        stdOut.Print("\r\n");
                        stdOut.Print("\r\n" + Formatting.Quotify(app.Title));
                        stdOut.Print("\r\nApp Id: " + app.ID);
                        stdOut.Print("\r\nSecret: " + app.Secret);
                    }
                }
                catch (Exception e)
                {
                    stdOut.Print("\r\n*monListApps: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Optional arguments fill from the left. For example, "send ID SECRET ev Hello" has five
        /// words, so only the title is set; text and callback stay empty and go out as single
        /// spaces.
        /// </summary>
        private void monSend(string[] argv, StdOut stdOut)
        {
            if (argv.Length < 4)
            {
                stdOut.Print("\r\nusage: send <app_id> <app_secret> <event_name> [title] [text] [callback]");
                return;
            }

            string callback = "";
            string text = "";
            string title = "";
            if (argv.Length > 6)
                callback = argv[6];
            if (argv.Length > 5)
                text = argv[5];
            if (argv.Length > 4)
                title = argv[4];

            // Source and app name are left empty, so those trackers are sent as a single space.
            NotificationInfo info = new NotificationInfo("", "", "", title, text, "", 0, callback, 0);
            Tuple<bool, string> r = instapushSendNotification(argv[1], argv[2], argv[3], info);
            if (r.Item1)
                stdOut.Print("\r\nOk: " + r.Item2);
            else
                stdOut.Print("\r\nFailed: " + r.Item2);
        }
    }

    /// <summary>
    /// Holds only its guid and the shared IniFile. Every property reads its section afresh, so
    /// values written by Update show up at once.
    /// </summary>
    class InstapushScheme
    {
        private string _guid;
        private IniFile _config;

        public InstapushScheme(IniFile config) : this(config, Guid.NewGuid().ToString())
        {

        }

        public InstapushScheme(IniFile config, string guid)
        {
            _config = config;
            // An empty id is replaced by a fresh GUID.
            if (guid == "")
                guid = Guid.NewGuid().ToString();
            _guid = guid;
        }
        public string guid
        {
            get
            {
                return _guid;
            }
        }

        /// <summary>
        /// The name of the scheme as selectable in a Notification Assist's schemes
        /// </summary>
        public string Name
        {
            get
            {
                return _config.Read("name", _guid);
            }
        }

        public string UserToken
        {
            get
            {
                return _config.Read("user_token", _guid);
            }
        }

        public string AppId
        {
            get
            {
                return _config.Read("app_id", _guid);
            }
        }

        public string AppSecret
        {
            get
            {
                return _config.Read("app_secret", _guid);
            }
        }


        public string Event
        {
            get
            {
                return _config.Read("event", _guid);
            }
        }

        /// <summary>
        /// Name with a fixed placeholder when it is empty, used for the admin list and the scheme
        /// titles.
        /// </summary>
        public string SafeName
        {
            get
            {
                return Name == "" ? "Llama" : Name;
            }
        }
        /// <summary>
        /// Writes each posted pair except guid as a key in this scheme's section, URL-decoding both
        /// key and value. Keys that no property reads are written as well.
        /// </summary>
        public void Update(Dictionary<string, string> parameters)
        {
            foreach (KeyValuePair<string, string> pair in parameters)
            {
                if (pair.Key != "guid")
                    _config.Write(System.Web.HttpUtility.UrlDecode(pair.Key), System.Web.HttpUtility.UrlDecode(pair.Value), _guid);
            }
        }
    }
}
