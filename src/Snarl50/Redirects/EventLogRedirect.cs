/*
 * Writes notifications to the Windows Application event log and serves the admin pages that
 * control how. Schemes and event sources live in two INI files under the settings path. Open loads
 * each section as one source or one scheme, and scheme properties read and write their section
 * directly, so edits persist at once. Send finds a scheme by Guid, resolves its source, maps
 * priority to an entry type and fills the text template. HandleWebAdminRequest handles commands
 * that add, edit, delete, test or register these entries, and falls back to a home page listing
 * both.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using SnarlSupport;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Snarl50.Redirects
{
	public class EventLogRedirect : Redirect
	{
		private RedirectInfo _info;
		/// <summary>
		/// Sources file: one section per source, named by its Guid and holding only a name key.
		/// </summary>
		private IniFile _sourceConfig;
		private List<EventLogSource> _sources;
		/// <summary>
		/// Schemes file: one section per scheme, named by its Guid, with name, template, source,
		/// event_id and category keys.
		/// </summary>
		private IniFile _schemeConfig;
		private List<EventLogScheme> _schemes;
		/// <summary>
		/// One shared Application log handle; Send sets its Source before every write.
		/// </summary>
		private EventLog _eventLog;

		/// <summary>
		/// Fills in the redirect's description, then opens the log and both configs. It returns
		/// false only if the log object cannot be created, and in that case the scheme and source
		/// lists stay null.
		/// </summary>
		public override bool Open()
		{
			this._info = new RedirectInfo();
			this._info.Name = "Event Log";
			this._info.Summary = "Writes the notification content to the computer's Application event log";
			this._info.IconPath = Melon.FilesAndFolders.GetCurrentDirectory() + "\\redirect\\eventlog.png";
			this._info.BuildDate = new DateTime(2016, 12, 28);
			this._info.Copyright = "Copyright (C) 2016 Example Products";
			this._info.SupportEmail = "support@vendor.example";
			this._info.SupportURL = "http://snarl.vendor.example/content/apps-and-services/event-log-service/";
			this._info.Version = new Version(5, 0, 27);
			this._info.Flags = RedirectFlags.SupportsWebAdmin;

			try {
				this._eventLog = new EventLog("Application");
			}
			catch (Exception) {
				return false;
			}

			//	Open the configs
			this._sources = new List<EventLogSource>();
			// Each section becomes a source, and the section name serves as its Guid.
			this._sourceConfig = new IniFile(SnarlGlobals.GetSettingsPath() + "eventlog-sources.rc");
			List<string> sections = this._sourceConfig.GetSections();
			foreach (string section in sections) {
				this._sources.Add(new EventLogSource(section, this._sourceConfig.Read("name", section)));
			}

			this._schemes = new List<EventLogScheme>();
			this._schemeConfig = new IniFile(SnarlGlobals.GetSettingsPath() + "eventlog.rc");
			sections = this._schemeConfig.GetSections();
			foreach (string section in sections) {
				// Schemes keep no copy of their values; they read the INI file each time a
				// property is used.
				this._schemes.Add(new EventLogScheme(this._schemeConfig, section));
			}

			return true;
		}

		public override void Close()
		{
			base.Close();
		}

		public override RedirectInfo Info { get { return this._info; } }

		/// <summary>
		/// Builds a new list on every read, describing each scheme by its current name.
		/// </summary>
		public override List<Scheme> Schemes
		{
			get
			{
				List<Scheme> schemes = new List<Scheme>();

				foreach (EventLogScheme evtscheme in this._schemes) {
					schemes.Add(new Scheme(evtscheme.Guid, evtscheme.Name, "Write to the event log using "+ evtscheme.Name));
				}

				return schemes;
			}
		}

		/// <summary>
		/// When schemeId matches no scheme, the defaults apply: source Application, event ID 0,
		/// category 0 and template "{title}, {text}".
		/// </summary>
		public override SnarlStatusCodes Send(NotificationInfo notification, string schemeId)
		{
			string sourceName = "Application";
			int eventId = 0;
			short eventCategory = 0;
			string template = "{title}, {text}";

			EventLogScheme eventScheme = this._schemes.Find(r => r.Guid == schemeId);
			if (eventScheme != null) {
				// TryParse writes 0 on failure, so a blank or non-numeric event_id or category
				// becomes 0.
				Int32.TryParse(eventScheme.EventId, out eventId);
				Int16.TryParse(eventScheme.Category, out eventCategory);

				if (eventScheme.Template != "") {
					template = eventScheme.Template;
				}

				// The scheme stores a source Guid. If no loaded source has that Guid, as normally
				// happens with the 0 stored by the (Default) choice, the name stays Application.
				EventLogSource source = this._sources.Find(r => r.Guid == eventScheme.Source);
				if (source != null) {
					sourceName = source.Name;
				}
			}

			// Priority maps to the entry type: below 1 gives Information, exactly 1 gives Warning,
			// above 1 gives Error; e.g. priority 2 is logged as Error.
			EventLogEntryType entryType = EventLogEntryType.Information;
			if(notification.Priority < 1) {
				entryType = EventLogEntryType.Information;
			}
			else if (notification.Priority == 1) {
				entryType = EventLogEntryType.Warning;
			}
			else if (notification.Priority > 1) {
				entryType = EventLogEntryType.Error;
			}

			// The x-event-id and x-event-category headers override the scheme. Because TryParse
			// writes 0 on failure, a header of "abc" turns a scheme ID of 42 into 0.
			if(notification.XHeaders.ContainsKey("x-event-id")) {
				Int32.TryParse(notification.XHeaders["x-event-id"], out eventId);
			}

			if(notification.XHeaders.ContainsKey("x-event-category")) {
				Int16.TryParse(notification.XHeaders["x-event-category"], out eventCategory);
			}

			// Placeholders are replaced in the order title, text, app. For example, "[{app}]
			// {title}, {text}" with app Mail, title New and text 3 items gives "[Mail] New, 3
			// items".
			template = template.Replace("{title}", notification.Title);
			template = template.Replace("{text}", notification.Text);
			template = template.Replace("{app}", notification.AppName);

			SnarlStatusCodes result = SnarlStatusCodes.Success;

			// Any exception from setting the source or writing the entry is reported as
			// AccessDenied.
			try {
				this._eventLog.Source = sourceName;
				this._eventLog.WriteEntry(template, entryType, eventId, eventCategory); 
				result = SnarlStatusCodes.Success;
			}
			catch (Exception) {
				result = SnarlStatusCodes.AccessDenied;
			}

			return result;
		}

		/// <summary>
		/// Dispatches on request.Command. Commands that change data return a short message plus a
		/// target such as "~edit?entry=...", and unknown commands fall through to the home page.
		/// </summary>
		public override HtmlContent HandleWebAdminRequest(WebAdminRequest request)
		{
			string resultHtml = "";

			switch (request.Command) {
				case "add":
				{
					//	Add a new scheme
					EventLogScheme scheme = new EventLogScheme(this._schemeConfig, Guid.NewGuid().ToString());
					// A new Guid names a new INI section, and each setter here writes to it at
					// once, so the scheme is saved before its edit page opens.
					scheme.Name = "New scheme";
					scheme.Template = "[{app}] {title}, {text}";
					scheme.EventId = "0";
					scheme.Category = "0";
					this._schemes.Add(scheme);
					return new HtmlContent("<h2>Creating scheme...</h2>", "~edit?entry="+scheme.Guid, HtmlContent.HttpStatusCodes.Success);
				}
				case "edit":
				{
					//	Is being asked to edit an existing scheme
					return this._getEditSchemePage(request.Parameters);
				}
				case "update":
				{
					//	Is trying to update some data
					if ((request.Parameters.ContainsKey("guid") == false) || (request.Parameters.ContainsKey("name") == false)) {
						return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing, "", "");
					}

					//	Find the scheme
					EventLogScheme evtScheme = this._schemes.Find(r => r.Guid == request.Parameters["guid"]);
					if (evtScheme == null) {
						return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");
					}

					// Every posted field except guid is stored under its own name as an INI key
					// after URL-decoding. This is how the form's name, template, source, event_id
					// and category fields map straight onto the scheme's properties.
					foreach (KeyValuePair<string, string> pair in request.Parameters) {
						if (pair.Key != "guid") {
							this._schemeConfig.Write(pair.Key, System.Web.HttpUtility.UrlDecode(pair.Value), evtScheme.Guid);
						}
					}

					return new HtmlContent("<h2>Saving...</h2>", "~", HtmlContent.HttpStatusCodes.Success);
				}
				case "delete":
				{
					//	Is being asked to delete an existing scheme
					if (request.Parameters.ContainsKey("entry") == false) {
						return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing, "", "");
					}


					//	Find the scheme
					EventLogScheme evtScheme = this._schemes.Find(r => r.Guid == request.Parameters["entry"]);
					if (evtScheme == null) {
						return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");
					}

					resultHtml = "<h2>Deleting " + Melon.Formatting.Quotify(System.Web.HttpUtility.HtmlEncode(evtScheme.Name)) + "...</h2>";

					// The scheme is removed from both the list and the INI file, so the in-memory
					// schemes stay in step with the file.
					this._schemes.Remove(evtScheme);
					this._schemeConfig.DeleteSection(evtScheme.Guid);

					return new HtmlContent(resultHtml, "~", HtmlContent.HttpStatusCodes.Success);
				}
				case "test":
				{
					//	Is being asked to test an existing scheme
					if (request.Parameters.ContainsKey("entry") == false) {
						return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing, "", "");
					}

					//	Find the scheme
					EventLogScheme evtScheme = this._schemes.Find(r => r.Guid == request.Parameters["entry"]);
					if (evtScheme == null) {
						return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");
					}

					// Runs a built-in test notification through Send. The 204 reply has no content
					// and does not reflect whether the write succeeded.
					this.Send(new NotificationInfo(SnarlGlobals.CreateTestNotification("")), evtScheme.Guid);

					return new HtmlContent(204);
				}
				case "addsource":
				{
					//	Add a new source
					string guid = Guid.NewGuid().ToString();
					string name = "New Source";
					// The name is written at once, so the new source is saved before its edit page
					// opens.
					this._sourceConfig.Write("name", name, guid);
					this._sources.Add(new EventLogSource(guid, name));

					return new HtmlContent("<h2>Creating new event log source...</h2>", "~editsource?entry=" + guid, HtmlContent.HttpStatusCodes.Success);
				}
				case "editsource":
				{
					//	Is being asked to edit an existing source
					return this._getEditSourcePage(request.Parameters);
				}
				case "updatesource":
				{
					//	Is trying to update a source
					if ((request.Parameters.ContainsKey("guid") == false) || (request.Parameters.ContainsKey("name") == false)) {
						return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing, "", "");
					}

					//	Find the source
					EventLogSource source = this._sources.Find(r => r.Guid == request.Parameters["guid"]);
					if (source == null) {
						return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");
					}

					// Updates both the in-memory name and the file; unlike update, this stores
					// only the name field.
					source.Name = System.Web.HttpUtility.UrlDecode(request.Parameters["name"]);
					this._sourceConfig.Write("name", source.Name, source.Guid);

					return new HtmlContent("<h2>Saving...</h2>", "~", HtmlContent.HttpStatusCodes.Success);
				}
				case "deletesource":
				{
					//	Is being asked to delete an existing source
					if (request.Parameters.ContainsKey("entry") == false) {
						return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing, "", "");
					}


					//	Find the source
					EventLogSource source = this._sources.Find(r => r.Guid == request.Parameters["entry"]);
					if (source == null) {
						return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");
					}

					resultHtml = "<h2>Deleting " + Melon.Formatting.Quotify(System.Web.HttpUtility.HtmlEncode(source.Name)) + "...</h2>";

					// Schemes that still point at this Guid are left unchanged. The home page then
					// shows their source as (Not found), and Send falls back to Application.
					this._sources.Remove(source);
					this._sourceConfig.DeleteSection(source.Guid);

					return new HtmlContent(resultHtml, "~", HtmlContent.HttpStatusCodes.Success);
				}
				case "registersource":
				{
					//	Is being asked to register an existing source
					if (request.Parameters.ContainsKey("entry") == false) {
						return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing, "", "");
					}

					//	Find the source
					EventLogSource eventSource = this._sources.Find(r => r.Guid == request.Parameters["entry"]);
					if (eventSource == null) {
						return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");
					}

					// An empty name is refused before any helper is launched; otherwise Register's
					// result decides between success and GeneralFailure.
					if ((eventSource.Name == "") || (!eventSource.Register())) {
						return ManagementServer.ErrorResponse(AdminServerErrors.GeneralFailure, "", "");
					}

					return new HtmlContent("<h2>Registering...</h2>", "~", HtmlContent.HttpStatusCodes.Success);
				}
				default:
					break;
			}

			return this._getHomePage();
		}

		/// <summary>
		/// Rebuilds both tables on every request, with names and templates HTML-encoded. Each
		/// source row calls Status, which asks the system about registration.
		/// </summary>
		private HtmlContent _getHomePage()
		{
			StringBuilder htmlOut = new StringBuilder();
			htmlOut.Append("<h2>Event Log Settings</h2>");
			htmlOut.Append("<p>Writes the notification content to the local Application event log.  You can tailor how the ");
			htmlOut.Append("events are written by creating different schemes below.  See <a href=''>this page</a> for more detailed ");
			htmlOut.Append("usage instructions.</p>");
			htmlOut.Append("<h2>Schemes</h2>");
			htmlOut.Append("<table width='90%'><tr><th>Name</th><th>Source</th><th>Template</th><th>Options</th></tr>");
			htmlOut.Append("<tr><td colspan='3'><a href='~add'><img src='/img/add.png' width='24' height='24'><b>Add new scheme...</b></a></td></tr>");
			foreach (EventLogScheme evtScheme in this._schemes) {
				htmlOut.Append("<tr>");
				htmlOut.Append("<td><a href='~edit?entry=" + evtScheme.Guid + "'>" + (evtScheme.Name == "" ? "(no name)" : System.Web.HttpUtility.HtmlEncode(evtScheme.Name)) + "</a></td>");
				// The scheme stores a source Guid, shown here by name through _getSourceName, or
				// as (Not found).
				htmlOut.Append("<td nowrap><a href='~editsource?entry="+ evtScheme.Source +"'>"+System.Web.HttpUtility.HtmlEncode(this._getSourceName(evtScheme.Source))+"</a></td>");
				htmlOut.Append("<td nowrap>" + System.Web.HttpUtility.HtmlEncode(evtScheme.Template) + "</td>");
				htmlOut.Append("<td nowrap>[ <a href='~delete?entry=" + evtScheme.Guid+"'>Delete</a> ] [ <a href='~test?entry="+evtScheme.Guid+"'>Test</a> ]</td>");
				htmlOut.Append("</tr>");
			}
			htmlOut.Append("</table>");

			htmlOut.Append("<h2>Event Sources</h2>");
			htmlOut.Append("<p>The table below shows which sources have been defined and whether or not they are registered on this machine.  Event sources must be registered with Windows before they can be used - you must have administrative privileges to register an event source.</p>");
			htmlOut.Append("<table width='90%'><tr><th>Name</th><th>Status</th><th>Options</th></tr>");
			htmlOut.Append("<tr><td colspan='3'><a href='~addsource'><img src='/img/add.png' width='24' height='24'><b>Add new source...</b></a></td></tr>");
			foreach (EventLogSource source in this._sources) {
				htmlOut.Append("<tr>");
				htmlOut.Append("<td><a href='~editsource?entry=" + source.Guid + "'>" + System.Web.HttpUtility.HtmlEncode(source.SafeName) + "</a></td>");
				htmlOut.Append("<td nowrap>"+source.Status()+"</td>");
				htmlOut.Append("<td nowrap>[ <a href='~deletesource?entry=" + source.Guid + "'>Delete</a> ] [ <a href='~registersource?entry="+ source.Guid+"'>Register</a> ]</td>");
				htmlOut.Append("</tr>");
			}
			htmlOut.Append("</table>");

			return new HtmlContent(htmlOut.ToString(), "", HtmlContent.HttpStatusCodes.Success);
		}

		/// <summary>
		/// Builds a form that posts guid and name back to updatesource.
		/// </summary>
		private HtmlContent _getEditSourcePage(Dictionary<string, string> parameters)
		{
			if (parameters.ContainsKey("entry") == false) {
				return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing, "", "");
			}

			//	Find the source
			EventLogSource source = this._sources.Find(r => r.Guid == parameters["entry"]);
			if (source == null) {
				return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");
			}

			StringBuilder htmlOut = new StringBuilder();
			htmlOut.Append("<h2>Edit Source</h2><form action='~updatesource'>");
			htmlOut.Append("<table width='60%'>");
			htmlOut.Append("<input type='hidden' name='guid' value='" + source.Guid + "'>");
			htmlOut.Append("<tr><td><b>Source name:</b></td><td><input type='text' size='60' name='name' value='" + System.Web.HttpUtility.HtmlEncode(source.Name) + "'></td></tr>");
			htmlOut.Append("<tr><td colspan='2'><input type='submit' value='Submit'></td></tr>");
			htmlOut.Append("</table></form>");

			return new HtmlContent(htmlOut.ToString(), "", HtmlContent.HttpStatusCodes.Success);
		}

		/// <summary>
		/// The form's field names match the scheme's INI keys, which is what lets update write each
		/// posted field straight through.
		/// </summary>
		private HtmlContent _getEditSchemePage(Dictionary<string, string> parameters)
		{
			if (parameters.ContainsKey("entry") == false) {
				return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing, "", "");
			}

			//	Find the scheme
			EventLogScheme evtScheme = this._schemes.Find(r => r.Guid == parameters["entry"]);
			if (evtScheme == null) {
				return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");
			}

			StringBuilder htmlOut = new StringBuilder();
			htmlOut.Append("<h2>Edit Scheme</h2><form action='~update'>");
			htmlOut.Append("<table width='60%'>");
			htmlOut.Append("<input type='hidden' name='guid' value='" + evtScheme.Guid + "'>");
			htmlOut.Append("<tr><td><b>Name:</b></td><td><input type='text' size='60' name='name' value='" + System.Web.HttpUtility.HtmlEncode(evtScheme.Name) + "'></td></tr>");
			htmlOut.Append("<tr><td><b>Template:</b></td><td><input type='text' size='60' name='template' value='" + System.Web.HttpUtility.HtmlEncode(evtScheme.Template) + "'></td></tr>");
			htmlOut.Append(HtmlHelpers.DropdownListManual("source", this._getSourcesComboList(), "<b>Source:</b>", evtScheme.Source));
			htmlOut.Append("<tr><td><b>Event ID:</b></td><td><input type='text' size='60' name='event_id' value='" + System.Web.HttpUtility.HtmlEncode(evtScheme.EventId) + "'></td></tr>");
			htmlOut.Append("<tr><td><b>Category:</b></td><td><input type='text' size='60' name='category' value='" + System.Web.HttpUtility.HtmlEncode(evtScheme.Category) + "'></td></tr>");
			htmlOut.Append("<tr><td colspan='2'><input type='submit' value='Submit'></td></tr>");
			htmlOut.Append("</table></form>");

			return new HtmlContent(htmlOut.ToString(), "", HtmlContent.HttpStatusCodes.Success);
		}

		/// <summary>
		/// Builds the label=value|... string for the source dropdown. It starts with (Default)=0
		/// and lists only sources registered at this moment. '|' and '=' in names become spaces
		/// because they delimit the list; e.g. a registered source "A|B" with Guid g1 gives
		/// "(Default)=0|A B=g1".
		/// </summary>
		private string _getSourcesComboList()
		{
			StringBuilder list = new StringBuilder();
			list.AppendFormat("{0}={1}|", "(Default)", "0");
			foreach (EventLogSource source in this._sources) {
				if (source.IsRegistered) {
					list.AppendFormat("{0}={1}|", source.Name.Replace('|', ' ').Replace('=', ' '), source.Guid);
				}
			}
			return list.ToString().TrimEnd(new char[] { '|' });
		}

		private string _getSourceName(string sourceGuid)
		{
			string name = "(Not found)";

			EventLogSource source = this._sources.Find(r => r.Guid == sourceGuid);
			if (source != null) {
				name = source.Name;
			}

			return name;
		}

		/// <summary>
		/// A named event source identified by its INI section Guid; its registration state is asked
		/// for each time, never stored.
		/// </summary>
		public class EventLogSource
		{
			public string Guid = "";
			public string Name = "";

			public string SafeName { get { return this.Name == "" ? "(No name)" : this.Name; } }

			public EventLogSource(string guid, string name)
			{
				Guid = guid; 
				Name = name;
			}

			/// <summary>
			/// Queries the system on every read. Any exception, including a SecurityException when
			/// the caller lacks rights to search the logs, gives false.
			/// </summary>
			public bool IsRegistered
			{
				get
				{
					bool exists = false;
					try {
						exists = EventLog.SourceExists(Name);
					}
					catch (System.Security.SecurityException) {
					}
					catch (Exception) {
					}
					return exists;
				}
			}

			public string Status()
			{
				string status = "";
				if (this.IsRegistered) {
					status = "<font class='ok'><b>Registered</b></font>";
				}
				else {
					status = "<font class='bad'><b>Not registered</b></font>";
				}
				return status;
			}

			/// <summary>
			/// Starts the bundled helper with the runas verb, which asks Windows to elevate it,
			/// passes the quoted name and waits for it to exit. Success is then decided only by
			/// writing a first entry under that name, and true is returned just when that write
			/// succeeds.
			/// </summary>
			public bool Register()
			{
				bool success = false;
				ProcessStartInfo startInfo = new ProcessStartInfo();
				startInfo.UseShellExecute = true;
				startInfo.WorkingDirectory = Environment.CurrentDirectory;
				startInfo.FileName = Melon.FilesAndFolders.GetCurrentDirectory() + "bin\\EventSourcerer.exe";
				startInfo.Arguments = Melon.Formatting.Quotify(this.Name);
				startInfo.Verb = "runas";

				try {
					//	the elevating helper is Windows' own: where it can't be started, the first entry registers the source
					try { Process.Start(startInfo).WaitForExit(); } catch (Exception) { }
					EventLog log = new EventLog("Application");
					log.Source = this.Name;
					log.WriteEntry("New source " + Melon.Formatting.Quotify(this.Name) + " registered", EventLogEntryType.Information);
					success = true;
				}
				catch (Exception) {
				}

				return success;
			}
		}

		/// <summary>
		/// A view over one INI section named by its Guid. Every property get reads the file and
		/// every set writes it, so no value is cached and changes persist at once.
		/// </summary>
		public class EventLogScheme
		{
			private IniFile _config;
			private string _guid;

			public EventLogScheme(IniFile config, string guid)
			{
				this._config = config;
				this._guid = guid;
			}

			public string Guid { get { return this._guid; } }
			public string Name
			{
				get { return this._config.Read("name", this._guid); }
				set { this._config.Write("name", value, this._guid); }
			}

			public string Template
			{
				get { return this._config.Read("template", this._guid); }
				set { this._config.Write("template", value, this._guid); }
			}

			public string EventId
			{
				get { return this._config.Read("event_id", this._guid); }
				set { this._config.Write("event_id", value, this._guid); }
			}

			public string Category
			{
				get { return this._config.Read("category", this._guid); }
				set { this._config.Write("category", value, this._guid); }
			}

			public string Source
			{
				get { return this._config.Read("source", this._guid); }
				set { this._config.Write("source", value, this._guid); }
			}
		}
	}
}
