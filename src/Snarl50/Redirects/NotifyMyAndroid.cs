/*
 * Forwards notifications to a web notification service as form-encoded HTTP POSTs, one set of
 * settings per configured scheme, and serves admin pages to manage those schemes. Schemes live as
 * sections of an INI file, and NMAScheme reads each value from that file on every access, so edits
 * and deletions take effect at once. Open must run before anything else, since it builds the info
 * block and loads the scheme list that Send and every admin page search by GUID. _send is shared
 * by real sends and admin tests, and leaves its last error message in a field that the test page
 * reads back.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using System.Reflection;
using System.Diagnostics;
using Newtonsoft.Json;

namespace Snarl50.Redirects
{
	public class NotifyMyAndroid : Redirect
	{
		private RedirectInfo		_info;
		/// <summary>
		/// The path is built from the process working directory when the object is constructed, so
		/// the file resolves relative to wherever the host was started.
		/// </summary>
		private IniFile				_config = new IniFile(System.IO.Directory.GetCurrentDirectory() + "\\etc\\nma.conf");
		private List<NMAScheme>		_schemes = new List<NMAScheme>();
		/// <summary>
		/// Set by _send on any request or response failure and cleared only by _testScheme, so
		/// outside a test it keeps the message from the most recent failed send.
		/// </summary>
		private string				_lastTestError = "";

		public override bool Open()
		{
			_info = new RedirectInfo();
			_info.BuildDate = new System.DateTime( 2017, 11, 24 );
			_info.IconPath = Melon.FilesAndFolders.GetCurrentDirectory() + "\\redirect\\nma.png";
			_info.Copyright = "Copyright (C) 2017 Example Software";
			_info.Summary = "Sends notifications to Android devices using Notify My Android (https://www.notifymyandroid.com)";
			_info.Name = "Notify My Android";
			_info.SupportEmail = "";
			_info.SupportURL = "http://snarl.example/";
			_info.Version = new System.Version(5, 0, 1);
			_info.Flags = RedirectFlags.SupportsWebAdmin;

			//	Find all sections in the file. Each corresponds to a redirect scheme:
				
			List<string> sections = _config.GetSections();
			foreach(string s in sections)
			{
				// Every section except "service" is taken as a scheme whose section name is its
				// GUID; "service" holds shared settings such as base_url.
				if(s != "service") _addScheme(s);
			}

			return true;
		}

		//	The service's address: base_url in the [service] section of nma.conf, else the real one

		private string _baseUrl
		{
			get
			{
				// Read on every request, so a changed base_url applies without reopening; an empty
				// value selects the built-in address, which must end in a slash because
				// "publicapi/notify" is appended directly.
				string s = _config.Read("base_url", "service");
				return s != "" ? s : "https://www.notifymyandroid.com/";
			}
		}

		private void _addScheme(string guid)
		{
			_schemes.Add(new NMAScheme(_config, guid));
		}

		public override void Close()
		{
			base.Close();
		}

		public override RedirectInfo Info { get { return _info; } }

		/// <summary>
		/// Gets a collection of our schemes
		/// </summary>
		public override List<Scheme> Schemes
		{
			get
			{
				// A new list of plain Scheme objects is built on each read, so callers get a
				// snapshot and changing it does not touch _schemes.
				List<Scheme> schemes = new List<Scheme>();
				foreach(NMAScheme s in _schemes)
				{
					schemes.Add(new Scheme(s.guid, s.Name));
				}
				return schemes;
			}
		}

		/// <summary>
		/// Passed a notification by Snarl, the redirect should send it to the device.
		/// </summary>
		/// <param name="notification">A reference to a NotificationInfo structure containing all details of the notification to be sent</param>
		/// <param name="schemeId">The ID of the scheme that Snarl has chosen for us to use to send it.</param>
		public override SnarlSupport.SnarlStatusCodes Send(NotificationInfo notification, string schemeId)
		{
			//	Get the specified scheme:

			if(schemeId == "___test___")
			{
				// The reserved test ID is refused here; admin tests call _send directly instead.
				return SnarlSupport.SnarlStatusCodes.NotImplemented;
			}

			NMAScheme scheme = _schemes.Find(r => r.guid == schemeId);
			if(scheme == null)
			{
				return SnarlSupport.SnarlStatusCodes.SchemeNotFound;
			}

			// The sender name comes from the scheme's template filled with this notification's
			// details, and the API key is read from the config file at this moment.
			return _send(scheme.ApiKey, scheme.Sender(notification), notification.Title, notification.Text, notification.Priority, notification.Callback);
		}

		private SnarlSupport.SnarlStatusCodes _send(string apiKey, string sender, string title, string text, int priority, string callback)
		{
			SnarlSupport.SnarlStatusCodes r = SnarlSupport.SnarlStatusCodes.Success;

			string url = _baseUrl + "publicapi/notify";
				
			StringBuilder sb = new StringBuilder();
			// Carriage returns are stripped from title and text before encoding, so a CRLF pair
			// arrives as a lone newline; the API key is inserted as stored, without URL encoding.
			sb.AppendFormat("apikey={0}&application={1}&event={2}&description={3}&priority={4}",
				apiKey, HttpUtility.UrlEncode(sender),
				HttpUtility.UrlEncode(title.Replace("\r", "")),
				HttpUtility.UrlEncode(text.Replace("\r", "")),
				priority.ToString());
			// The url field is added only for a non-empty callback, so a null callback would throw
			// here rather than be skipped.
			if(callback != "")
			{
				sb.Append("&url=" + HttpUtility.UrlEncode(callback));
			}
			//	Prepare message that will be sent

			byte[] buffer = Encoding.UTF8.GetBytes(sb.ToString());

			//	Prepare the HTTP POST request:

			var webRequest = WebRequest.Create(url) as HttpWebRequest;

			webRequest.Method = "POST";
			webRequest.UserAgent = _userAgentString(Assembly.GetExecutingAssembly(), "Snarl5NMARedirect");
				
			webRequest.Headers.Add("X-Clacks-Overhead: GNU Terry Pratchett");

			webRequest.ContentType = "application/x-www-form-urlencoded";
			// ContentLength is the UTF-8 byte count, not the character count; for a title "Café"
			// the é takes two bytes, so the two differ.
			webRequest.ContentLength = buffer.Length;

			//	Write data to the request stream:
				
			Stream postStream;
			try
			{
				postStream = webRequest.GetRequestStream();
				postStream.Write(buffer, 0, buffer.Length);
				postStream.Close();
			}
			catch(Exception e)
			{
				// A failure while opening or writing the body aborts the request and returns
				// before any response is read.
				webRequest.Abort();
				_lastTestError = e.Message;
				return SnarlSupport.SnarlStatusCodes.Failed;
			}

			//	Get a reply:

			WebResponse response = null;

			try
			{
				// HttpWebRequest throws a WebException for error HTTP statuses, so only a
				// successful status reaches the finally block without setting Failed; the reply
				// body is never examined.
				response = webRequest.GetResponse();
			}
			catch(Exception e)
			{
				r = SnarlSupport.SnarlStatusCodes.Failed;
				_lastTestError = e.Message;
			}
			finally
			{
				//	If we received a response close the stream:

				if(response != null)
				{
					Stream responseStream = response.GetResponseStream();
					// The reply is read to the end and discarded before the response is closed.
					responseStream.CopyTo(Stream.Null);
					responseStream.Close();
					response.Close();
				}
			}

			return r;
		}

		/// <summary>
		/// Produces a properly formatted, standard UserAgent string.
		/// </summary>
		/// <param name="assembly">The main assembly of your application</param>
		/// <param name="userAgent">Your application's name</param>
		/// <returns>The formatted UserAgent string</returns>
		private string _userAgentString(Assembly assembly, string userAgent)
		{
			FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(assembly.Location);
			return userAgent + "/" + fvi.FileMajorPart + "/" + fvi.FileMinorPart;
		}

		public override HtmlContent HandleWebAdminRequest(WebAdminRequest request)
		{
			switch(request.Command)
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

			}
				// Unknown commands fall through to a page that only shows the HTML-encoded command
				// name.
				return new HtmlContent("<h2>" + HttpUtility.HtmlEncode(request.Command) + "</h2>", "", HtmlContent.HttpStatusCodes.Success);
		}

		/// <summary>
		/// Unlike the other handlers, this one expects the scheme ID in "guid", the hidden field
		/// the edit form posts, not in "scheme".
		/// </summary>
		private HtmlContent _updateScheme(Dictionary<string, string> parameters)
		{
			//	Scheme query parameter is compulsory:

			if(parameters.ContainsKey("guid") == false)
			{
				return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing, "", "");
			}

			//	Find scheme:

			NMAScheme scheme = _schemes.Find(r => r.guid == parameters["guid"]);
			if(scheme == null)
			{
				return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");
			}

			// Every other submitted field is written into the scheme's section, so the form's
			// field names must match the config keys name, api_key and template.
			scheme.Update(parameters);

			return new HtmlContent("<h2>Saving...</h2>", "~", HtmlContent.HttpStatusCodes.Success);
		}


		private HtmlContent _testScheme(Dictionary<string, string> parameters)
		{
			_lastTestError = "";

			//	Scheme query parameter is compulsory:

			if(parameters.ContainsKey("scheme") == false)
			{
				return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing, "", "");
			}

			//	Find scheme:

			NMAScheme scheme = _schemes.Find(r => r.guid == parameters["scheme"]);
			if(scheme != null)
			{
				// A test always sends priority 0 and no callback, with a sender made from the
				// lowercased machine name instead of the scheme's template.
				SnarlSupport.SnarlStatusCodes r = _send(scheme.ApiKey, "Snarl R5.0 on " + Environment.MachineName.ToLower(), "Scheme test", "This is a test of the " + scheme.Name + " scheme", 0, "");
				if(r == SnarlSupport.SnarlStatusCodes.Success)
				{
					// Success returns 204 with no body; on failure the message _send saved is
					// passed into the error response.
					return new HtmlContent(204);	//	no content
				}
				else
				{
					return ManagementServer.ErrorResponse(AdminServerErrors.RedirectFailure, _lastTestError, "");
				}
			}
			else
			{
				return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");
			}
		}

		private HtmlContent _deleteScheme(Dictionary<string, string> parameters)
		{
			//	Scheme query parameter is compulsory:

			if(parameters.ContainsKey("scheme") == false)
			{
				return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing, "", "");
			}

			//	Find scheme:

			NMAScheme scheme = _schemes.Find(r => r.guid == parameters["scheme"]);
			if(scheme == null)
			{
				return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");
			}

			// The section is deleted from the config file as well as from the list, so the scheme
			// does not come back at the next Open.
			_config.DeleteSection(scheme.guid);
			_schemes.Remove(scheme);

			return new HtmlContent("<h2>Deleting scheme...</h2>", "~", HtmlContent.HttpStatusCodes.Success);
		}

		private HtmlContent _getEditPage(Dictionary<string, string> parameters)
		{
			//	Scheme query parameter is compulsory:

			if(parameters.ContainsKey("scheme") == false)
			{
				return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing, "", "");
			}

			//	Find scheme:

			NMAScheme scheme = _schemes.Find(r => r.guid == parameters["scheme"]);
			if(scheme == null)
			{
				return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");
			}

			StringBuilder sb = new StringBuilder();
			sb.Append("<h3>Edit Scheme</h3><form action='~update'>");
			sb.Append("<table width='60%'>");
			// The hidden guid field carries the scheme's identity into _updateScheme, and each
			// visible input is named after the config key it edits.
			sb.Append("<input type='hidden' name='guid' value='" + HttpUtility.HtmlEncode(scheme.guid) + "'>");
			sb.Append("<tr><td><b>Scheme name:</b></td><td><input type='text' size='60' name='name' value='" + HttpUtility.HtmlEncode(scheme.Name) + "'></td></tr>");
			sb.Append("<tr><td><b>Access token:</b></td><td><input type='text' size='60' name='api_key' value='" + HttpUtility.HtmlEncode(scheme.ApiKey) + "'></td></tr>");
			sb.Append("<tr><td><b>Source name:</b></td><td><input type='text' size='60' name='template' value='" + HttpUtility.HtmlEncode(scheme.Template) + "'></td></tr>");
			sb.Append("<tr><td colspan='2'><input type='submit' value='Submit'></td></tr>");
			sb.Append("</table></form>");
			return new HtmlContent(sb.ToString(), "", HtmlContent.HttpStatusCodes.Success);
		}

		private HtmlContent _getHomePage()
		{
			StringBuilder sb = new StringBuilder();
			foreach(NMAScheme s in _schemes)
			{
				sb.Append("<tr>");
				string guidAttr = HttpUtility.HtmlEncode(s.guid);
				// Each row links to edit, delete and test using the scheme GUID; an empty name is
				// shown as "(no name)" so the edit link still has text.
				sb.Append("<td nowrap><a href='~edit?scheme=" + guidAttr + "'>" + (s.Name == "" ? "(no name)" : HttpUtility.HtmlEncode(s.Name)) + "</a></td>");
				sb.Append("<td nowrap>" + HttpUtility.HtmlEncode(s.Template) + "</td>");
				sb.Append("<td nowrap>[ <a href='~delete?scheme=" + guidAttr + "'>Delete</a> ] [ <a href='~test?scheme=" + guidAttr + "'>Test</a> ]</td>");
				sb.Append("</tr>");
			}

			StringBuilder content = new StringBuilder();
			content.Append("<h2>Notify My Android Settings</h2>");
			content.Append("<p>Sends notifications to Android devices</p>");
			content.Append("<table width='90%'><tr><th>Name</th><th>Source Template</th><th>Options</th></tr>");
			content.Append("<tr><td colspan='3'><a href='~add'><b>Add new scheme...</b></a></td></tr>");
			content.Append(sb.ToString());
			content.Append("</table>");
			return new HtmlContent(content.ToString(), "", HtmlContent.HttpStatusCodes.Success);
		}

		private HtmlContent _addNewScheme()
		{
			// An empty GUID makes NMAScheme generate a new one, and the three writes below create
			// its section with defaults, so Open will find it again later.
			NMAScheme scheme = new NMAScheme(_config, "");
			_config.Write("name", "New scheme", scheme.guid);
			_config.Write("api_key", "(enter your API key here)", scheme.guid);
			_config.Write("template", "{app} on {computer}", scheme.guid);
			_schemes.Add(scheme);

			// Passes the edit page for the new scheme as the second argument, so the user goes
			// straight on to fill in the API key.
			return new HtmlContent("<h2>Creating...</h2>", "~edit?scheme=" + scheme.guid, HtmlContent.HttpStatusCodes.Success);
		}

	}

	/// <summary>
	/// Represents a configured scheme test
	/// </summary>
	internal class NMAScheme
	{
		private string _guid;
		private IniFile _config;

		/// <summary>
		/// An empty GUID is replaced with a freshly generated one; any other value is kept as
		/// given, with no check that its section exists.
		/// </summary>
		public NMAScheme(IniFile config, string guid)
		{
			_config = config;
			if(guid == "")
			{
				guid = System.Guid.NewGuid().ToString();
			}
			_guid = guid;
		}

			
		public string guid
		{
			get { return _guid; }
		}

		public string ApiKey
		{
			// Each read goes to the config file, so values always reflect the latest Update or
			// external edit.
			get { return _config.Read("api_key", _guid); }
		}

		public string Template
		{
			get { return _config.Read("template", _guid); }
		}

		public string Name
		{
			get { return _config.Read("name", _guid); }
		}

		/// <summary>
		/// Update the scheme from the data submitted via thr web admin
		/// </summary>
		/// <param name="parameters">Parameters from the web admin page</param>
		public void Update(Dictionary<string, string> parameters)
		{
			foreach(var p in parameters)
			{
				if(p.Key != "guid")
				{
					// Keys and values are URL-decoded before saving, and any key other than guid
					// is written, including ones the form does not define.
					_config.Write(HttpUtility.UrlDecode(p.Key), HttpUtility.UrlDecode(p.Value), _guid);
				}
			}
		}

		public string Sender(NotificationInfo info)
		{
			string r = "";
			if((info != null) && (_config != null))
			{
				r = Template;
			   	// Placeholders are replaced in turn; {origin} and {source} both become the
			   	// notification source, so "{app} on {computer-lower}" with app "Mail" on machine
			   	// "DESK" gives "Mail on desk".
			   	r = r.Replace("{app}", info.AppName); 
			   	r = r.Replace("{origin}", info.Source);
			   	r = r.Replace("{source}", info.Source);
			    r = r.Replace("{computer}", System.Environment.MachineName);
			    r = r.Replace("{computer-lower}", System.Environment.MachineName.ToLower());
				r = r.Replace("{computer-upper}", System.Environment.MachineName.ToUpper());
			}
			else
			{
				// With no notification or no config the error text itself becomes the sender name.
				return "NMAScheme.Sender(): ERROR";
			}
			return r;
		}
	}
}
