/*
 * Redirect that forwards notifications to Boxcar's HTTP API. Each section of boxcar.rc other than
 * [service] is one scheme, holding a name, an access token and a source template. Open loads the
 * info and the config, and must run before anything else, because _info and _config are only set
 * there. Send builds a form-encoded POST for the chosen scheme. The web admin commands add, edit,
 * update, delete and test change schemes and keep the list and the ini file in step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Text;
using System.Web;

namespace Snarl50.Redirects {
	public class Boxcar : Redirect {
		private RedirectInfo _info;
		/// <summary>
		/// In-memory list of schemes, matched by guid. Add and delete change both this list and the
		/// ini sections.
		/// </summary>
		private List<RedirectScheme> _schemes = new List<RedirectScheme>();
		private IniFile _config;

		/// <summary>
		/// Always returns true. Until it runs, Info returns null and any use of _config fails.
		/// </summary>
		public override bool Open() {
			_info = new RedirectInfo();
			_info.BuildDate = new DateTime(2017, 5, 6);
			_info.IconPath = Melon.FilesAndFolders.GetCurrentDirectory() + "redirect\\boxcar.png";
			_info.Copyright = "Copyright © 2017 Example Vendor";
			_info.Summary = "Sends notifications to your Boxcar inbox";
			_info.Flags = RedirectFlags.SupportsWebAdmin | RedirectFlags.SupportsArgV | RedirectFlags.SupportsTesting;
			_info.Name = "Boxcar";
			_info.SupportEmail = "support@vendor.example";
			_info.SupportURL = "http://www.vendor.example/";
			_info.Version = new Version(5, 0, 242);

			// load our configuration
			_config = new IniFile(SnarlGlobals.GetSettingsPath() + "boxcar.rc");

			// load in any schemes and for each then add a scheme structure
			var sections = _config.GetSections();
			foreach (var item in sections) {
				// The section name itself becomes the scheme's guid.
				if (item != "service") _addScheme(item);
			}

			return true;
		}

		// the service's address: base_url in the [service] section of boxcar.rc, else the real one
		private string _baseUrl {
			get {
				var s = _config.Read("base_url", "service");
				return s != "" ? s : "https://new.boxcar.io/";
			}
		}

		private void _addScheme(string guid) {
			_schemes.Add(
				new RedirectScheme(_config, guid)
			);
		}

		public override void Close() {
			base.Close();
		}

		public override RedirectInfo Info {
			get { return _info; }
		}

		/// <summary>
		/// The banner is printed only when no arguments are given. The "$ " prompt is printed in
		/// every case.
		/// </summary>
		public override void ArgsReceived(string[] argv, StdOut stdOut) {
			// no parameters just report the console version banner
			if (argv.Length == 0) {
				stdOut.SetColours(Color.FromArgb(0xda, 0x00, 0x1d), Color.White);
				stdOut.Print(string.Format("\r\n\r\n{0} Redirect {1:0.00}", _info.Name, _info.Version));
				stdOut.Print(string.Format("\r\nBuilt on: {0:dd MMM yy}", _info.BuildDate));

				stdOut.Print("\r\n");
			}


			stdOut.Print("\r\n$ ");
		}

		/// <summary>
		/// Builds fresh Scheme objects on each read, one for each entry in _schemes, with the
		/// description "Send to my Boxcar &lt;name&gt; inbox".
		/// </summary>
		public override List<Scheme> Schemes {
			get {
				var schemes = new List<Scheme>();
				foreach (var item in _schemes) {
					schemes.Add(
						new Scheme(item.guid, item.Name, "Send to my Boxcar " + item.Name + " inbox")
						);
				}
				return schemes;
			}
		}

		/// <summary>
		/// Returns a status code plus error text. Send keeps only the code, while the admin test
		/// shows the text in a notification.
		/// </summary>
		private Tuple<SnarlSupport.SnarlStatusCodes, string> send(NotificationInfo notification, string schemeId) {
			// handle test requests
			if (schemeId == "___test___") {
				return Tuple.Create(SnarlSupport.SnarlStatusCodes.NotImplemented, "Native tests are not supported.");
			}

			// otherwise we need to check that schemeId is valid
			var scheme = _schemes.Find(r => r.guid == schemeId);
			if (scheme == null) {
				return Tuple.Create(SnarlSupport.SnarlStatusCodes.SchemeNotFound, "Scheme \"" + schemeId + "\"wasn't found.");
			}

			// assume we don't have custom content to use; these will be populated from the normal content fields and then
			// overridden by any custom content provided
			string message, icon, source;
			// The x-text-html, x-icon-url and x-source headers, when present, replace the text,
			// the URL icon and the source that would otherwise come from the template.
			if (!notification.XHeaders.TryGetValue("x-text-html", out message)) message = notification.Text;
			if (!notification.XHeaders.TryGetValue("x-icon-url", out icon)) icon = notification.Icon(IconTypes.Url);
			if (!notification.XHeaders.TryGetValue("x-source", out source)) source = notification.DecodeTagTemplate(scheme.Template);

			// Applied after any header override. For example, the admin test text with a scheme
			// named "Phone" becomes: This is a test of the "Phone" scheme.
			message = message.Replace("{scheme_name}", scheme.Name);

#region Building the request
			// Form-encoded body. CR characters are dropped from the title and message before
			// URL-encoding, so CRLF line breaks arrive as LF. The token is inserted as stored.
			var data = new StringBuilder();

			// Example message request from documentation:
			//	user_credentials=[your_token]
			//	&notification[title]=Someone+mentioned+you
			//	&notification[long_message]=%40test%2C+sup+guys%3F
			//  &notification[source_name]=New+Tweet
			//	&notification[open_url]=http%3A%2F%2Ftwitter.com%2F...
			//	&notification[icon_url]=https%3A%2F%2Ftwitter.com%2Favatar.png

			data.AppendFormat(
				"user_credentials={0}&notification[title]={1}&notification[long_message]={2}&notification[source_name]={3}",
				scheme.ApiKey, HttpUtility.UrlEncode(notification.Title.Replace("\r", "")), HttpUtility.UrlEncode(message.Replace("\r", "")),
				HttpUtility.UrlEncode(source)
			);

			// open_url is sent only when a callback is set.
			if (notification.Callback != "") {
				data.Append("&notification[open_url]=" + HttpUtility.UrlEncode(notification.Callback));
			}

			// we only want to add an icon url if we have one and we've supplied a remote one; otherwise Boxcar will
			// force one on us
			if (icon.StartsWith("http://") || icon.StartsWith("https://")) {
				// Local or empty icon paths are left out, so only http and https URLs are passed
				// on.
				data.Append("&notification[icon_url]=" + HttpUtility.UrlEncode(icon));
			}
#endregion

			// make a new web client and post our request in a using block so we don't end up with web clients hanging
			// around waiting for garbage collection
			using (WebClient http = new WebClient()) {
				http.Headers.Add("X-Clacks-Overhead", "GNU Terry Pratchett");
				// Matches the form-encoded body built above.
				http.Headers.Add("content-type", "application/x-www-form-urlencoded");

				// WebClient throws on an HTTP error status as well as on network failure. Every
				// exception becomes Failed, with its message.
				try {
					http.UploadData(
						_baseUrl + "api/notifications",
						"POST",
						Encoding.UTF8.GetBytes(data.ToString())
					);

					return Tuple.Create(SnarlSupport.SnarlStatusCodes.Success, "");

				} catch (Exception e) {
					return Tuple.Create(SnarlSupport.SnarlStatusCodes.Failed, e.Message);
				}
			}
		}

		public override SnarlSupport.SnarlStatusCodes Send(NotificationInfo notification, string schemeId) {
			var response = send(notification, schemeId);
			return response.Item1;
		}

		public override HtmlContent HandleWebAdminRequest(WebAdminRequest request) {

			// An unknown or empty command falls through to the home page.
			switch (request.Command) {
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

			return _getHomePage();
		}

		/// <summary>
		/// Takes the scheme id from "guid", the hidden field of the edit form, while the other
		/// commands use "scheme". Passes all parameters to the scheme to apply.
		/// </summary>
		private HtmlContent _updateScheme(Dictionary<string, string> parameters) {
			// check we've been provided with a key
			if (!parameters.ContainsKey("guid")) {
				return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing);
			}

			// check we can find the command
			var scheme = _schemes.Find(r => r.guid == parameters["guid"]);
			if (scheme == null) {
				return ManagementServer.ErrorResponse(AdminServerErrors.NotFound);
			}

			scheme.Update(parameters);
			return new HtmlContent("<h2>Saving...</h2>", "~", HtmlContent.HttpStatusCodes.Success);
		}

		private HtmlContent _testScheme(Dictionary<string, string> parameters) {
			// check we've been provided with a scheme guid
			if (!parameters.ContainsKey("scheme")) {
				return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing);
			}

			// The text holds {scheme_name}, which send replaces with the chosen scheme's name.
			var n = new NotificationInfo(_info.Name,
				"RedirectTest",
				_info.Name + " " + _info.Version,
				"Test",
				"This is a test of the \"{scheme_name}\" scheme",
				"http://www.vendor.example/callback/snarl.png",
				0,
				"http://www.vendor.example",
				0
			);

			// do the test...
			var response = send(n, parameters["scheme"]);
			// The outcome is reported as a Snarl notification. The HTTP reply is 204, so the admin
			// page stays where it is.
			if (response.Item1 == SnarlSupport.SnarlStatusCodes.Success) {
				SnarlGlobals.DoSnarlNotification("Test succeded", "", "!system-yes");
			} else {
				SnarlGlobals.DoSnarlNotification("Test failed", response.Item2, "!system-no");
			}
			return new HtmlContent(204);
		}

		/// <summary>
		/// Removes the ini section first, then the list entry, so a later Open will not load the
		/// scheme again.
		/// </summary>
		private HtmlContent _deleteScheme(Dictionary<string, string> parameters) {
			// check we've been provided with a key
			if (!parameters.ContainsKey("scheme")) {
				return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing);
			}

			// check we can find the command
			var scheme = _schemes.Find(r => r.guid == parameters["scheme"]);
			if (scheme == null) {
				return ManagementServer.ErrorResponse(AdminServerErrors.NotFound);
			}

			// remove the appropriate settings section
			_config.DeleteSection(scheme.guid);

			// remove this item then go back to the home page
			_schemes.Remove(scheme);
			return new HtmlContent("<h2>Deleting scheme...</h2>", "~", HtmlContent.HttpStatusCodes.Success);
		}

		private HtmlContent _getEditPage(Dictionary<string, string> parameters) {
			// check we've been provided with a command
			if (!parameters.ContainsKey("scheme")) {
				return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing);
			}

			// check we can find the command
			var scheme = _schemes.Find(r => r.guid == parameters["scheme"]);
			if (scheme == null) {
				return ManagementServer.ErrorResponse(AdminServerErrors.NotFound);
			}

			// The field names guid, name, api_key and template are the keys that _updateScheme
			// receives. Every value is HTML-encoded before it goes into an attribute.
			var html = new StringBuilder();
			html.Append("<h2>Edit Scheme</h2><form action='~update'>");
			html.Append("<table width='60%'>");
			html.Append("<input type='hidden' name='guid' value='" + HttpUtility.HtmlEncode(scheme.guid) + "'>");
			html.Append("<tr><td><b>Scheme name:</b></td><td><input type='text' size='60' name='name' value='" + HttpUtility.HtmlEncode(scheme.Name) + "'></td></tr>");
			html.Append("<tr><td><b>Access token:</b></td><td><input type='text' size='60' name='api_key' value='" + HttpUtility.HtmlEncode(scheme.ApiKey) + "'></td></tr>");
			html.Append("<tr><td><b>Source name:</b></td><td><input type='text' size='60' name='template' value='" + HttpUtility.HtmlEncode(scheme.Template) + "'></td></tr>");
			html.Append("<tr><td colspan='2'><input type='submit' value='Submit'></td></tr>");
			html.Append("</table></form>");

			return new HtmlContent(html.ToString());
		}

		/// <summary>
		/// Lists each scheme with edit, delete and test links keyed by guid. A scheme with an empty
		/// name is shown as "(no name)".
		/// </summary>
		private HtmlContent _getHomePage() {
			var rows = new StringBuilder();
			foreach (var item in _schemes) {
				rows.Append("<tr>");
				rows.Append("<td nowrap><img src='/imx/" + _info.IconPath + "' width='24' height='24'> <a href='~edit?scheme=" + HttpUtility.HtmlEncode(item.guid) + "'>" + (item.Name == "" ? "(no name)" : HttpUtility.HtmlEncode(item.Name)) + "</a></td>");
				rows.Append("<td nowrap>" + HttpUtility.HtmlEncode(item.Template) + "</td>");
				rows.Append("<td nowrap>[ <a href='~delete?scheme=" + HttpUtility.HtmlEncode(item.guid) + "'>Delete</a> ] [ <a href='~test?scheme=" + HttpUtility.HtmlEncode(item.guid) + "'>Test</a> ]</td>");
				rows.Append("</tr>");
			}

			var html = new StringBuilder();
			html.Append("<h2>Boxcar Settings</h2>");
			html.Append("<p>Boxcar is a push service that allows developers to integrate push notifications to their applications. It can be integrated in developer’s applications through the use of a SDK, available for Android, Kindle Fire and iOS.  Push notifications are typically sent to mobile users when some events occurs on the developer servers / back-end. An HTTPS publisher API is available to allow developer to send notification to either a single device, a single user or a group of users.</p>");

			html.Append("<table width='90%'><tr><th>Name</th><th>Source Template</th><th>Options</th></tr>");
			html.Append("<tr><td colspan='3'><a href='~add'><img src='/img/add.png' width='24' height='24'> <b>Add new scheme...</b></a></td></tr>");
			html.Append(rows.ToString());
			html.Append("</table>");

			return new HtmlContent(html.ToString());
		}

		private HtmlContent _addNewScheme() {
			// The defaults are written under a section named by the new item's guid. The browser
			// is then sent to that scheme's edit page.
			var item = new RedirectScheme(_config, "");
			_config.Write("name", "New scheme", item.guid);
			_config.Write("api_key", "(enter your Boxcar API key here)", item.guid);
			_config.Write("template", "{app} on {computer}", item.guid);
			_schemes.Add(item);
			return new HtmlContent("<h2>Creating scheme...</h2>", "~edit?scheme=" + item.guid, HtmlContent.HttpStatusCodes.Success);
		}
	}
}
