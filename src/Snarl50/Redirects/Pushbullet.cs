/*
 * Forwards notifications to the Pushbullet service as link pushes and manages the destination
 * schemes through web admin pages. Open loads an INI file from the settings path, and every
 * section except "service" becomes one RedirectScheme keyed by its section name. Send finds the
 * scheme by that key and posts the notification over HTTP with the scheme's API key. The admin
 * commands add, edit, update, delete and test schemes, writing changes back to the same file. A
 * failed request stores its message in a shared field that the test page reports.
 */
using Melon;
using Newtonsoft.Json.Linq;
using Snarl;
using Snarl50;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web;

namespace Snarl50.Redirects
{
	public class Pushbullet : Redirect
	{
        /// <summary>
        /// Holds one entry per INI section other than "service"; each scheme's guid is its section
        /// name.
        /// </summary>
        private List<RedirectScheme> _schemes = new List<RedirectScheme>();
	    private RedirectInfo _info;
		private IniFile _config;
	    /// <summary>
	    /// Holds the exception message from the most recent failed request in _send or _getDevices.
	    /// _testScheme clears it before sending.
	    /// </summary>
	    private string _lastTestError = "";
		#region Base class overrides

		/// <summary>
		/// Must run before the other members, because _info and _config stay null until then. It
		/// returns true whatever the file holds.
		/// </summary>
		public override bool	Open()
		{
			_info = new RedirectInfo();
			_info.BuildDate = new DateTime(2016, 9, 2);
            _info.IconPath = FilesAndFolders.GetCurrentDirectory() + @"redirect\pushbullet.png";
            _info.Copyright = "Copyright © 2016 Example Works";
			_info.Summary = "Sends notifications to your Pushbullet inbox";
			_info.Flags = RedirectFlags.SupportsWebAdmin | RedirectFlags.SupportsArgV;
			_info.Name = "Pushbullet";
			_info.SupportEmail = "";
			_info.SupportURL = "http://snarl.syvodex.example/";
			_info.Version = new System.Version(5, 0, 27);

			_config = new IniFile(SnarlGlobals.GetSettingsPath() + "pushbullet.rc");
		    var sections = _config.GetSections();
		    foreach (var section in sections)
		    {
                // The "service" section only holds settings such as base_url, so it is not loaded
                // as a scheme.
                if (section != "service") _addScheme(section);
		    }
		    return true;
		}

		public override void	Close()
		{
			base.Close();
		}

		public override RedirectInfo	Info
		{
			get { return _info; }
		}

		public override void ArgsReceived(string[] argv, StdOut stdOut)
		{
			if (argv.Length == 0)
			{
				stdOut.SetColours(Color.FromArgb(94, 181, 104), Color.White);
				stdOut.Print(string.Format("\r\n\r\n{0} Redirect {1:0.00}", _info.Name, _info.Version));
				stdOut.Print(string.Format("\r\nBuilt on: {0:dd MMM yy}", _info.BuildDate));
				stdOut.Print("\r\n");
			}
			stdOut.Print("\r\n$ ");
		}

		//	Schemes

		public override List<Scheme>	Schemes
		{
			get
			{
				// Each read builds new Scheme objects from the current list, with a description
				// made from the scheme name.
				return (from s in _schemes
					select new Scheme(s.guid, s.Name, "Send to my " + s.Name + " Pushbullet inbox")).ToList();
			}
		}

		public override SnarlSupport.SnarlStatusCodes	Send(NotificationInfo notification, string schemeId)
		{
			// This reserved id returns NotImplemented at once, without looking up a scheme or
			// sending anything.
			if (schemeId == "___test___")
			{
				return SnarlSupport.SnarlStatusCodes.NotImplemented;
			}
			var scheme = _schemes.Find(r => r.guid == schemeId);
			if (scheme == null)
			{
				return SnarlSupport.SnarlStatusCodes.SchemeNotFound;
			}
			// Priority and icon are passed along, but the request that _send builds only uses the
			// API key, title, text and callback.
			return _send(scheme.ApiKey, notification.Title, notification.Text, notification.Priority, notification.Callback, notification.Icon(IconTypes.Url));
		}
		#endregion

		// the service's address: base_url in the [service] section of pushbullet.rc, else the real one
		private string _baseUrl
		{
			get
			{
				// The value is read on every access. An empty value falls back to the built-in API
				// address.
				var s = _config.Read("base_url", "service");
				return s != "" ? s : "https://api.pushbullet.com/";
			}
		}

		private void _addScheme(string guid)
		{
			_schemes.Add(new RedirectScheme(_config, guid));
		}

		private SnarlSupport.SnarlStatusCodes	_send(string apiKey, string title, string text, int priority, string callback, string icon)
		{
			var ret = SnarlSupport.SnarlStatusCodes.Success;
			var apiUrl = _baseUrl + "v2/";
			// The body is a link push whose url field is the notification's callback.
			var json = new JObject
			{
				{"type", "link"},
				{"title", title},
				{"body", text},
				{"url", callback}
			};
			// ContentLength is set from the UTF-8 byte count rather than the character count, so
			// it stays correct for non-ASCII titles.
			var bytes = Encoding.UTF8.GetBytes(json.ToString());
			var request = WebRequest.Create(apiUrl + "pushes") as HttpWebRequest;
			request.Method = "POST";
			// For example, an assembly file version of 5.0.x gives
			// "snarl_47_pushbullet_service/5/0".
			request.UserAgent = _userAgentString(Assembly.GetExecutingAssembly(), "snarl_47_pushbullet_service");
			request.Headers.Add("Authorization", $"Bearer {apiKey}");
			request.Headers.Add("X-Clacks-Overhead: GNU Terry Pratchett");
			request.ContentType = "application/json";
			request.ContentLength = bytes.Length;
			// A failure while writing the body is caught here without changing ret. The result
			// then depends only on the GetResponse step below.
			try
			{
				var stream = request.GetRequestStream();
				stream.Write(bytes, 0, bytes.Length);
				stream.Close();
			}
			catch (Exception)
			{
			}

			WebResponse response = null;
			try
			{
				// HttpWebRequest throws a WebException for error HTTP statuses, so a rejected key
				// also ends as Failed, with its message kept in _lastTestError.
				response = request.GetResponse();
			}
			catch (Exception ex)
			{
	            ret = SnarlSupport.SnarlStatusCodes.Failed;
                _lastTestError = ex.Message;
			}
			finally
			{
				// The response is closed in finally so that its connection is released on both
				// success and failure.
				if (response != null)
				{
					response.Close();
				}
			}
			return ret;
		}

		private string _userAgentString(Assembly assembly, string userAgent)
		{
			var versionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
			return userAgent + "/" + versionInfo.FileMajorPart + "/" + versionInfo.FileMinorPart;
		}

		/// <summary>
		/// Sends a GET for the devices list and reads the body to its end without using it. Only
		/// success or failure is returned.
		/// </summary>
		private SnarlSupport.SnarlStatusCodes	_getDevices(string apiKey)
		{
			var ret = SnarlSupport.SnarlStatusCodes.Success;
			var apiUrl = _baseUrl + "v2/";
			var request = WebRequest.Create(apiUrl + "devices") as HttpWebRequest;
			request.Method = "GET";
			request.UserAgent = _userAgentString(Assembly.GetExecutingAssembly(), "snarl_47_pushbullet_service");
			request.Headers.Add("Authorization", $"Bearer {apiKey}");
			request.Headers.Add("X-Clacks-Overhead: GNU Terry Pratchett");
			WebResponse response = null;
			try
			{
				response = request.GetResponse();
				var srcStream = response.GetResponseStream();
				var streamReader = new StreamReader(srcStream);
				streamReader.ReadToEnd();
			}
			catch (Exception ex)
			{
				ret = SnarlSupport.SnarlStatusCodes.Failed;
                _lastTestError = ex.Message;
            }
			finally
			{
				if (response != null)
				{
					response.Close();
				}
			}
			return ret;
		}

		public override HtmlContent	HandleWebAdminRequest(WebAdminRequest request)
		{
			// An unrecognised or empty command falls through to the home page.
			switch (request.Command)
			{
                case "add":
                    return _addNewScheme();

				case "edit":
					return _getEditPage(request.Parameters);

                case "test":
                    return _testScheme(request.Parameters);

                case "devices":
					// The result of _getDevices is not used, so this command answers 204 whether
					// the scheme exists or not.
					if (!request.Parameters.ContainsKey("scheme")) return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing);
		            var scheme = _schemes.Find(r => r.guid == request.Parameters["scheme"]);
		            if (scheme != null)
		            {
		                _getDevices(scheme.ApiKey);
		            }
		            return new HtmlContent(204);

                case "update":
                    return _updateScheme(request.Parameters);

                case "delete":
                    return _deleteScheme(request.Parameters);

                default:
                    return _getHomePage();
			}
		}

		private HtmlContent _updateScheme(Dictionary<string,string> parameters)
		{
		    if (!parameters.ContainsKey("guid")) return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing);
		    var scheme = _schemes.Find(r => r.guid == parameters["guid"]);
		    if (scheme == null) return ManagementServer.ErrorResponse(AdminServerErrors.NotFound);
		    // Assumes the edit form's field names (name, api_key, template) match the keys that
		    // _addNewScheme writes.
		    scheme.Update(parameters);
		    return new HtmlContent("<h2>Saving...</h2>", "~", HtmlContent.HttpStatusCodes.Success);
		}

        private HtmlContent _testScheme(Dictionary<string,string> parameters)
        {
            // Cleared first so that an error from an earlier send is never reported for this test.
            _lastTestError = "";
            if (!parameters.ContainsKey("scheme")) return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing);
            var scheme = _schemes.Find(r => r.guid == parameters["scheme"]);
            if (scheme != null)
            {
                // The fixed title, text, priority 0 and callback make the test independent of any
                // real notification.
                var t = _send(scheme.ApiKey, "Scheme test", "This is a test of the " + scheme.Name + " scheme", 0, "http://snarl.syvodex.example/", "http://www.syvodex.example/callback/snarl.png");
                if (t == SnarlSupport.SnarlStatusCodes.Success)
                {
                    return new HtmlContent(204);
                }
                else
                {
                    return ManagementServer.ErrorResponse(AdminServerErrors.RedirectFailure, _lastTestError);
                }
            }
            return ManagementServer.ErrorResponse(AdminServerErrors.NotFound);
        }

        private HtmlContent _deleteScheme(Dictionary<string, string> parameters)
        {
            if (!parameters.ContainsKey("scheme")) return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing);
            var scheme = _schemes.Find(r => r.guid == parameters["scheme"]);
            if (scheme == null) return ManagementServer.ErrorResponse(AdminServerErrors.NotFound);
            // The INI section is deleted as well as the list entry, so the scheme is not loaded
            // again by the next Open.
            _config.DeleteSection(scheme.guid);
            _schemes.Remove(scheme);
            return new HtmlContent("<h2>Deleting scheme...</h2>", "~", HtmlContent.HttpStatusCodes.Success);
        }

        private HtmlContent _getEditPage(Dictionary<string, string> parameters)
		{
			if (!parameters.ContainsKey("scheme")) return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing);
			var scheme = _schemes.Find(r => r.guid == parameters["scheme"]);
			if (scheme == null) return ManagementServer.ErrorResponse(AdminServerErrors.NotFound);
			var sb = new StringBuilder();
			sb.Append("<h3>Edit Scheme</h3><form action='~update'>");
			sb.Append("<table width='60%'>");
			// The hidden guid field tells _updateScheme which scheme to change. Every value is
			// HTML-encoded so that quotes in names or keys cannot break out of the attribute.
			sb.Append("<input type='hidden' name='guid' value='" + WebUtility.HtmlEncode(scheme.guid) + "'>");
			sb.Append("<tr><td><b>Scheme name:</b></td><td><input type='text' size='60' name='name' value='" + WebUtility.HtmlEncode(scheme.Name) + "'></td></tr>");
			sb.Append("<tr><td><b>Access token:</b></td><td><input type='text' size='60' name='api_key' value='" + WebUtility.HtmlEncode(scheme.ApiKey) + "'></td></tr>");
			sb.Append("<tr><td><b>Source name:</b></td><td><input type='text' size='60' name='template' value='" + WebUtility.HtmlEncode(scheme.Template) + "'></td></tr>");
			sb.Append("<tr><td colspan='2'><input type='submit' value='Submit'></td></tr>");
			sb.Append("</table></form>");
			return new HtmlContent(sb.ToString(), "", HtmlContent.HttpStatusCodes.Success);
		}

		private HtmlContent _getHomePage()
		{
			var stbl = new StringBuilder();
            foreach (var scheme in _schemes)
            {
                var guid = WebUtility.HtmlEncode(scheme.guid);
                stbl.Append("<tr>");
                // A scheme with an empty name is listed as "(no name)" so that its edit link still
                // has text to click.
                stbl.Append("<td nowrap><img src='/imx/" + _info.IconPath + "' width='24' height='24'> <a href='~edit?scheme=" + guid + "'>" + (scheme.Name == "" ? "(no name)" : WebUtility.HtmlEncode(scheme.Name)) + "</a></td>");
                stbl.Append("<td nowrap>" + WebUtility.HtmlEncode(scheme.Template) + "</td>");
				// The "Get devices" link is only offered when Goodies.IsInVisualStudio is true.
				if (Goodies.IsInVisualStudio)
				{
	                stbl.Append("<td nowrap>[ <a href='~delete?scheme=" + guid + "'>Delete</a> ] [ <a href='~test?scheme=" + guid + "'>Test</a> ] [ <a href='~devices?scheme=" + guid + "'>Get devices</a> ]</td>");
				}
				else
				{
					stbl.Append("<td nowrap>[ <a href='~delete?scheme=" + guid + "'>Delete</a> ] [ <a href='~test?scheme=" + guid + "'>Test</a> ]</td>");
				}
                stbl.Append("</tr>");
            }
			var sb = new StringBuilder();
			sb.Append("<h2>Pushbullet Settings</h2>");
			sb.Append("<p>Pushbullet bridges the gap between your phone, tablet, and computer, enabling them to work better together. From seeing your phone's notifications on your computer, to easily transferring links, files, and more between devices, Pushbullet saves you time by making what used to be difficult or impossible, easy.</p>");
			sb.Append("<p>[ <a href='https://www.pushbullet.com'>Pushbullet Home</a> ]</p>");
			sb.Append("<table width='90%'><tr><th>Name</th><th>Source Template</th><th>Options</th></tr>");
            sb.Append("<tr><td colspan='3'><a href='~add'><a href='~add'><img src='/img/add.png' width='24' height='24'> <b>Add new scheme...</b></a></td></tr>");
			sb.Append(stbl.ToString());
			sb.Append("</table>");
			return new HtmlContent(sb.ToString(), "", HtmlContent.HttpStatusCodes.Success);
		}

        private HtmlContent _addNewScheme()
        {
            // The new scheme's guid names the INI section that the defaults below are written to.
            // The page then redirects to that scheme's edit page.
            var scheme = new RedirectScheme(_config, "");
            _config.Write("name", "New scheme", scheme.guid);
            _config.Write("api_key", "(enter your Pushbullet API key here)", scheme.guid);
            _config.Write("template", "{app} on {computer}", scheme.guid);
            _schemes.Add(scheme);
            return new HtmlContent("<h2>Add new scheme...</h2>", "~edit?scheme=" + scheme.guid, HtmlContent.HttpStatusCodes.Success);
        }
	}
}
