/*
 * Forwards Snarl notifications to the Prowl service and manages delivery schemes through web admin
 * pages. Schemes come from the GUID-named sections of prowl.rc, which Open loads except for
 * [service]. Each Send finds a scheme by id and passes its API key and sender name to _send. _send
 * packs the fields into a Content object and POSTs them from a background thread to publicapi/add.
 * Ordinary sends return at once, while a test joins the thread and checks _lastTestError, which
 * the thread sets on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Diagnostics;
using System.Web;
using System.Threading;
using System.Text;

using Melon;
using SnarlSupport;

namespace Snarl50.Redirects
{
    public class Prowl : Redirect
    {
        private List<RedirectScheme> _schemes = new List<RedirectScheme>();
        /// <summary>
        /// Last failure message from a sender thread. _testScheme clears it before a waited send,
        /// so only that send's error counts.
        /// </summary>
        private string _lastTestError = "";

        private RedirectInfo _info;
        private IniFile _config;

        public Prowl()
        {

        }
        
		/// <summary>
		/// Every other member that uses _config or _info needs this to have run first, since both
		/// are set only here.
		/// </summary>
		public override bool Open()
		{
            _info = new RedirectInfo();
            _info.BuildDate = new DateTime(2016, 12, 29);
            _info.IconPath = FilesAndFolders.GetCurrentDirectory() + "\\redirect\\prowl.png";
            _info.Copyright = "Copyright © 2017 full pellario products";
            _info.Summary = "Sends notifications to iOS devices using Prowl (http://www.prowlapp.com)";
            _info.Flags = RedirectFlags.SupportsWebAdmin;
            _info.Name = "Prowl";
            _info.SupportEmail = "support@syvodex.net";
            _info.SupportURL = "http://snarl.syvodex.net/";
            _info.Version = new Version(5, 0, 876);

            // get config file...
            _config = new IniFile(SnarlGlobals.GetSettingsPath() + "prowl.rc");

            // add all schemes...
            List<string> schemes = _config.GetSections();
            foreach(string s in schemes)
            {
                if (s != "service") _addScheme(s);
            }

			return true;
		}

        // the service's address: base_url in the [service] section of prowl.rc, else the real one
        private string _baseUrl
        {
            get
            {
                string s = _config.Read("base_url", "service");
                // An override must end with a slash, because senderThread appends "publicapi/"
                // directly.
                return s != "" ? s : "https://api.prowlapp.com/";
            }
        }

        private void _addScheme(string guid)
        {
            _schemes.Add(new RedirectScheme(_config, guid));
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

		public override List<Scheme> Schemes
		{
			get
			{
                List<Scheme> schemes = new List<Scheme>();
                foreach(RedirectScheme s in _schemes)
                {
                    // Rebuilt on each read, so the list follows adds and deletes made through the
                    // admin pages.
                    schemes.Add(new Scheme(s.guid, s.Name, "Send to my Prowl " + s.Name + " inbox"));
                }
                return schemes;
			}
		}

		public override SnarlStatusCodes Send(NotificationInfo notification, string schemeId)
		{
            // The reserved id ___test___ is answered with NotImplemented rather than looked up.
            if (schemeId == "___test___") return SnarlStatusCodes.NotImplemented;
            RedirectScheme scheme = _schemes.Find(r => r.guid == schemeId);
            if (scheme == null) return SnarlStatusCodes.SchemeNotFound;

            // Does not wait, so Success only means the sender thread started; a later delivery
            // failure only sets _lastTestError.
            return _send(scheme.ApiKey, scheme.Sender(notification), notification.Title, notification.Text, notification.Priority, notification.Callback);
		}

        private SnarlStatusCodes _send(string apiKey, string sender, string title, string text, int priority, string callback, bool wait = false)
        {
            // A fresh Content per call is handed to the thread, so parallel sends never share
            // fields.
            Content info = new Content();
            info.apiKey = apiKey;
            info.sender = sender;
            info.title = title;
            info.text = text;
            info.priority = priority;
            info.callback = callback;
            info.userAgent = _userAgentString(Assembly.GetExecutingAssembly(), "Snarl 5.0 Prowl Service");

            Thread t = new Thread(new ParameterizedThreadStart(this.senderThread));
            // A background thread does not keep the process alive if it is still waiting on the
            // service at exit.
            t.IsBackground = true;
            t.Start(info);

            // a test waits for the service's answer, so that a failure shows on its page
            if (wait)
            {
                // Join blocks the admin request until the POST and its response have finished, so
                // _lastTestError is final when it is checked.
                t.Join();
                if (_lastTestError != "") return SnarlStatusCodes.Failed;
            }

            return SnarlStatusCodes.Success;
        }

        /// <summary>
        /// Appends the file's major and minor version; for example, file version 5.0 gives "Snarl
        /// 5.0 Prowl Service/5/0".
        /// </summary>
        private string _userAgentString(Assembly assembly, string userAgent)
        {
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(assembly.Location);
            return userAgent + "/" + info.FileMajorPart + "/" + info.FileMinorPart;
        }

        // thread to send the request asynchonously to the server...
        private void senderThread(object data)
        {
            Content info = (Content)data;
            // prepare the web page we will be asking for
            string BASE_URL = _baseUrl + "publicapi/";
            string API_METHOD = "add";
            StringBuilder sb = new StringBuilder();
            // Form body, for example
            // apikey=K&application=Snarl+on+pc&event=Hi&description=Body&priority=0. Carriage
            // returns are stripped from the title and text before encoding, while the api key and
            // priority go in as they are.
            sb.AppendFormat("apikey={0}&application={1}&event={2}&description={3}&priority={4}", info.apiKey, HttpUtility.UrlEncode(info.sender), HttpUtility.UrlEncode(info.title.Replace("\r", "")), HttpUtility.UrlEncode(info.text.Replace("\r", "")), info.priority.ToString());
            // The url field is added only when there is a callback.
            if (info.callback != "")
                sb.Append("&url=" + HttpUtility.UrlEncode(info.callback));
            Byte[] POSTData = Encoding.UTF8.GetBytes(sb.ToString());

            // create a request for the URL         
            HttpWebRequest request = WebRequest.Create(BASE_URL + API_METHOD) as HttpWebRequest;
            request.Method = "POST";
            request.UserAgent = info.userAgent;
            request.Headers.Add("X-Clacks-Overhead: GNU Terry Pratchett");
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = POSTData.Length;
            try
            {
                Stream dataStream = request.GetRequestStream();
                dataStream.Write(POSTData, 0, POSTData.Length);
                dataStream.Close();
            }
            catch (Exception e)
            {
                // A failed write abandons the request and records the error; no response is
                // awaited.
                request.Abort();
                _lastTestError = e.Message;
                return;
            }
            WebResponse response = null;

            try
            {
                response = request.GetResponse();
            }
            catch (Exception e)
            {
                _lastTestError = e.Message;
            }
            finally
            {
                // Any response obtained is closed without reading its body, so only an exception
                // from GetResponse counts as a failure.
                if (response != null) response.Close();
            }
        }

        public override HtmlContent HandleWebAdminRequest(WebAdminRequest request)
        {
            switch (request.Command)
            {
                case "":
                    return _getHomePage();
                case "add":
                    return _addNewScheme();
                case "edit":
                    return _getEditPage(request.Parameters);
                case "test":
                    return _testScheme(request.Parameters);
                case "update":
                    return _updateScheme(request.Parameters);
                case "delete":
                    return _deleteScheme(request.Parameters);
                default:
                    // Unknown commands get a page showing just the HTML-encoded command name.
                    return new HtmlContent("<h2>" + HttpUtility.HtmlEncode(request.Command) + "</h2>", "", HtmlContent.HttpStatusCodes.Success);

            }
        }

        private HtmlContent _updateScheme(Dictionary<string, string> parameters)
        {
            // check for required guid string...
            if (!parameters.ContainsKey("guid")) return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing, "", "");
            // find scheme...
            RedirectScheme s = _schemes.Find(r => r.guid == parameters["guid"]);
            if (s == null) return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");

            // pass all parameters to scheme so it can do the necessary...
            s.Update(parameters);

            return new HtmlContent("<h2>Saving...</h2>", "~", HtmlContent.HttpStatusCodes.Success);
        }

        /// <summary>
        /// Unlike ordinary sends, this waits for the service. Success returns 204; failure returns
        /// an error page carrying _lastTestError.
        /// </summary>
        private HtmlContent _testScheme(Dictionary<string, string> parameters)
        {
            // Cleared before the send, so a stale error from an earlier thread cannot fail this
            // test.
            _lastTestError = "";
            // check for required guid string...
            if (!parameters.ContainsKey("scheme")) return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing, "", "");
            // find scheme...
            RedirectScheme s = _schemes.Find(r => r.guid == parameters["scheme"]);
            if (s != null)
            {
                if (_send(s.ApiKey, "Snarl R5.0 on " + Environment.MachineName.ToLower(), "Scheme test", "This is a test of the " + s.Name + " scheme", 0, "", true) == SnarlStatusCodes.Success)
                    return new HtmlContent(204);

                return ManagementServer.ErrorResponse(AdminServerErrors.RedirectFailure, _lastTestError, "");
            }
            return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");
        }

        private HtmlContent _deleteScheme(Dictionary<string, string> parameters)
        {
            // check for required guid string...
            if (!parameters.ContainsKey("scheme")) return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing, "", "");
            // find scheme...
            RedirectScheme s = _schemes.Find(r => r.guid == parameters["scheme"]);
            if (s == null) return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");

            // The section is removed from the file as well as from the list, so the scheme does
            // not return when Open runs again.
            _config.DeleteSection(s.guid);
            _schemes.Remove(s);

            // return OS to home page on delete...
            return new HtmlContent("<h2>Deleting scheme...</h2>", "~", HtmlContent.HttpStatusCodes.Success);
        }

        private HtmlContent _getEditPage(Dictionary<string, string> parameters)
        {
            // check for required guid string...
            if (!parameters.ContainsKey("scheme")) return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing, "", "");
            // find scheme...
            RedirectScheme s = _schemes.Find(r => r.guid == parameters["scheme"]);
            if (s == null) return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");

            StringBuilder sb = new StringBuilder();
            sb.Append("<h2>Edit Scheme</h2><form action='~update'>");
            sb.Append("<table width='60%'>");

            sb.Append("<input type='hidden' name='guid' value='" + HttpUtility.HtmlEncode(s.guid) + "'>");
            // Field names match the keys _addNewScheme writes (name, api_key, template), and the
            // form posts them back to ~update.
            sb.Append("<tr><td><b>Scheme name:</b></td><td><input type='text' size='60' name='name' value='" + HttpUtility.HtmlEncode(s.Name) + "'></td></tr>");
            sb.Append("<tr><td><b>Access token:</b></td><td><input type='text' size='60' name='api_key' value='" + HttpUtility.HtmlEncode(s.ApiKey) + "'></td></tr>");
            sb.Append("<tr><td><b>Source name:</b></td><td><input type='text' size='60' name='template' value='" + HttpUtility.HtmlEncode(s.Template) + "'></td></tr>");
            sb.Append("<tr><td colspan='2'><input type='submit' value='Submit'></td></tr>");
            sb.Append("</table></form>");

            return new HtmlContent(sb.ToString(), "", HtmlContent.HttpStatusCodes.Success);
        }

        private HtmlContent _getHomePage()
        {
            StringBuilder rows = new StringBuilder();
            foreach(RedirectScheme s in _schemes)
            {
                rows.Append("<tr>");
                string guid = HttpUtility.HtmlEncode(s.guid);
                // An empty name shows as "(no name)" so the edit link still has text to click.
                rows.Append("<td nowrap><img src='/imx/" + HttpUtility.HtmlEncode(_info.IconPath) + "' width='24' height='24'> <a href='~edit?scheme=" + guid + "'>" + (s.Name == "" ? "(no name)" : HttpUtility.HtmlEncode(s.Name)) + "</a></td>");
                rows.Append("<td nowrap>" + HttpUtility.HtmlEncode(s.Template) + "</td>");
                rows.Append("<td nowrap>[ <a href='~delete?scheme=" + guid + "'>Delete</a> ] [ <a href='~test?scheme=" + guid + "'>Test</a> ]</td>");
                rows.Append("</tr>");
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("<h2>Prowl Settings</h2>");
            sb.Append("<p>Sends notifications to iOS devices using Prowl (http://www.prowlapp.com).</p>");
            sb.Append("<table width='90%'><tr><th>Name</th><th>Source Template</th><th>Options</th></tr>");
            sb.Append("<tr><td colspan='3'><a href='~add'><img src='/img/add.png' width='24' height='24'> <b>Add new scheme...</b></a></td></tr>");
            sb.Append(rows.ToString());
            sb.Append("</table>");
            
            return new HtmlContent(sb.ToString(), "", HtmlContent.HttpStatusCodes.Success);
        }

        private HtmlContent _addNewScheme()
        {
            // Seeds the new section with a placeholder name, key and template, so it has values to
            // show and survives a reload. The client is then sent to its edit page.
            RedirectScheme s = new RedirectScheme(_config, "");
            _config.Write("name", "New scheme", s.guid);
            _config.Write("api_key", "(enter your Prowl API key here)", s.guid);
            _config.Write("template", "{app} on {computer}", s.guid);

            _schemes.Add(s);

            // send client to edit page...
            return new HtmlContent("<h2>Adding new scheme...</h2>", "~edit?scheme=" + s.guid, HtmlContent.HttpStatusCodes.Success);
        }
    }

    /// <summary>
    /// One instance per send, passed to senderThread as its start argument.
    /// </summary>
    public class Content
    {
        public string apiKey;
        public string sender;
        public string title;
        public string text;
        public int priority;
        public string callback;
        public string userAgent;
    }
}
