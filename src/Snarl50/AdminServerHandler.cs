/*
 * Serves the admin web portal over an HttpListener. HandleRequest splits the request path into
 * segments and switches on the first one. Each case either writes image bytes directly through
 * sendImage, acts and returns, or picks an HtmlContent from a page property, a roster, or one of
 * the path handlers. Where the page is still an empty 200, it becomes the welcome page. Pages with
 * a body are wrapped by createResponse in the shared HTML shell and written out as UTF-8. The
 * Env.Admin flags both hide navigation links, through buildLink, and refuse the matching routes,
 * so both places must change together.
 */
using Melon;
using Newtonsoft.Json;

using SnarlOSD;

using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Windows.Forms;

namespace Snarl50
{
	//* AdminServerHandler

	/// <summary>
	/// Handles requests received by the admin server
	/// </summary>

	public static class AdminServerHandler
	{
		/// <summary>
		/// Dispatches one request. Cases that stream their own output or end the process return
		/// early. Every other case falls through to the shared write at the bottom.
		/// </summary>
		public static void HandleRequest( HttpListenerContext context )
		{
			// Segments come from the raw URL with only leading slashes trimmed. "/rule/abc/edit"
			// gives ["rule","abc","edit"], and "/" gives [""], so path[0] always exists. The query
			// string is not removed here.
			string url = context.Request.RawUrl.TrimStart( new char[] { '/' } );
			string[] path = url.Split( new char[] { '/' } );
			// Carries the absolute path and the query separately, for the endpoints that read
			// query parameters.
			Melon.WebHttpUtility.Uri u = new Melon.WebHttpUtility.Uri( context.Request.Url.AbsolutePath, context.Request.Url.Query );
			// Default is an empty 200 page. Cases that only act, such as rebootosd, and unmatched
			// first segments leave it unchanged, so the empty-body check below shows the welcome
			// page.
			HtmlContent response = new HtmlContent( "", "", HtmlContent.HttpStatusCodes.Success );

			switch ( path[ 0 ] )
			{
				case "rebootosd":

					// Sends the "rx" command with the main window handle cast to int. The response
					// stays empty, so the browser lands back on the welcome page, which holds the
					// Reboot OSD link.
					OSD.Send( "rx", ( int )SnarlGlobals.mainWindow.hWnd );
					break;

				case "img":
				case "imx":
				case "img:ext":
					// Image routes write their own bytes and headers, so they return before the
					// HTML wrapping below.
					sendImage( url, context );
					return;

				// Regular pages ---------------------------------------------

				case "":
					response = mgmtWelcomePage;
					break;

				case "plugins":
					response = mgmtPluginsPage;
					break;

				case "cfg":
					response = mgmtSettingsPage;
					break;

				case "rules":
					response = SnarlGlobals.RulesRoster.MgmtRulesPage;
					break;

				case "apps":
					response = SnarlGlobals.AppRoster.MgmtAppsPage;
					break;

				case "network":
					response = MgmtServer.EndPoints.NetworkEndPoint( u );
					break;

				case "redirects":
					response = SnarlGlobals.AddOnsRoster.MgmtRedirectPluginsPage;
					break;

				case "addons":
					// The same flag greys out the Event Sources link on the plugins page. It also
					// guards the extension and redirect routes below.
					if ( SnarlGlobals.Env.Admin.HidePluginsPage )
					{
						response = ManagementServer.ErrorResponse( AdminServerErrors.NotAuthorised, "", "" );
						break;
					}

					response = SnarlGlobals.AddOnsRoster.MgmtExtensionsPage;
					break;

				case "settings":
					response = SnarlGlobals.Settings.GetSettingsPage( path );
					break;

				case "history":
					response = SnarlGlobals.RulesRoster.MgmtHistoryPage;
					break;

				case "missed":
					response = SnarlGlobals.PresenceMonitor.MgmtMissedPage;
					break;

				case "quit":
					// The welcome page omits the Quit link under the same flag, so a hand-typed
					// /quit is the only way to reach this refusal.
					if ( SnarlGlobals.Env.Admin.InhibitQuit )
					{
						response = ManagementServer.ErrorResponse( AdminServerErrors.NotAuthorised, "", "" );
						break;
					}

					// Returns before the status and body are set at the bottom, so this route
					// writes no HTML response.
					Application.Exit();
					return;

				// Pages with params ------------------------------------------

				case "app":
					response = SnarlGlobals.AppRoster.MgmtAppPage( u );
					break;

				case "add":
				case "rule":
					response = _getRulePage( path );
					break;

				case "extension":
					if ( SnarlGlobals.Env.Admin.HidePluginsPage )
					{
						response = ManagementServer.ErrorResponse( AdminServerErrors.NotAuthorised, "", "" );
						break;
					}

					response = SnarlGlobals.AddOnsRoster.EndPointExtension( u );
					break;

				case "notification":
					response = _getNotificationPage( path );
					break;

				case "redirect":

					// Check plugin page visibility setting
					if ( SnarlGlobals.Env.Admin.HidePluginsPage )
					{
						// With plugins hidden, this answers with an empty body and a redirect to
						// the root, rather than an error page.
						response = new HtmlContent( "", "/", HtmlContent.HttpStatusCodes.Success );
						break;
					}

					response = SnarlGlobals.AddOnsRoster.GetRedirectPage( path );
					break;

				case "event":
					response = _getEventPage( path );
					break;

				case "subscriber":
					response = _getSubscriberPage( path );
					break;

				case "test":

					// Check if being asked to test a redirect
					response = ManagementServer.ErrorResponse( AdminServerErrors.InvalidQuery, "", "" );
					// Expects /test/<segment>/<redirect guid>/<scheme id>. path[1] is not read.
					// The response moves from InvalidQuery to NotFound to 204 as each lookup
					// succeeds.
					if ( path.Length >= 4 )
					{
						response = ManagementServer.ErrorResponse( AdminServerErrors.NotFound, "", "" );
						LoadedRedirect redirect = SnarlGlobals.AddOnsRoster.Plugins.Find( r => r.guid == path[ 2 ] );
						if ( redirect != null )
						{
							Scheme scheme = redirect.Schemes.Find( r => r.Id == path[ 3 ] );
							if ( scheme != null )
							{
								// Builds a notify request as if it came from this process over the
								// Win32 transport. For example, with redirect name "Mail" and
								// scheme "Default", the text is "Mail, Default".
								Request rxRequest = new Request( "notify?title=Test Message&text=" + redirect.Info.Name + ", " + scheme.Name + "&icon=!misc-hotdog",
									Process.GetCurrentProcess().Id,
									SnarlGlobals.Win32Transport,
									null, SnarlGlobals.Version.Win32IPCVersion );
								// Uses the app's own registration and its first registered event
								// as the source of the test notification.
								Notification under_test = new Notification( SnarlGlobals.SnarlApp, SnarlGlobals.SnarlApp.Events[ 0 ], rxRequest );

								// Send it
								redirect.SendAsync( under_test, scheme.Id, true );

								// Returning "no content" prevents the WDM from navigating away from the
								//	redirect page
								response = new HtmlContent( 204 );
							}
						}
					}
					break;
			}

			// If no body, reconfigure the empty HTML response as the welcome page
			if ( response.Body == "" && response.StatusCode == 200 )
				response = mgmtWelcomePage;

			// Turn it into a byte stream
			context.Response.StatusCode = response.StatusCode;
			// These statuses carry no body, so only a zero content length is sent.
			switch ( response.StatusCode )
			{
				case 204:	// No content
				case 205:	// Reset content
				case 304:	// Not modified
					context.Response.ContentLength64 = 0;
					break;

				default:
					// Every other status is wrapped in the full HTML page, including the redirect
					// meta. ContentLength64 must be set before the first write to the output
					// stream.
					byte[] byte_response = Encoding.UTF8.GetBytes( createResponse( response.Body, response.RedirectURL ) );

					// Send it
					context.Response.ContentLength64 = byte_response.Length;
					context.Response.OutputStream.Write( byte_response, 0, byte_response.Length );
					break;
			}
		}



		/// <summary>
		/// Maps a URL prefix to a folder and re-encodes the image into memory. For example,
		/// "img/snarl.png" reads webserver\snarl.png. The URL is decoded first, so escaped
		/// characters such as %20 match real file names.
		/// </summary>
		private static void sendImage( string url, HttpListenerContext context )
		{
			// See http://www.codeproject.com/Articles/836725/Simplest-code-to-display-image-in-browser-using-Cs

			url = HttpUtility.UrlDecode( url );

			// If no prefix matches, the stream stays empty and a zero-length body is sent.
			MemoryStream ms = new MemoryStream();
			if ( url.StartsWith( "img/" ) )
			{
				// inside checks that the joined path stays within the webserver folder. A name
				// that IsInsideFolder reports as leaving it, such as "../x.png", is served as
				// missing.png instead.
				using ( Image imgToReturn = loadImage( inside( FilesAndFolders.GetCurrentDirectory() + "webserver\\", url.Substring( 4 ) ) ) )
				{
					// Saving with RawFormat keeps the encoding the file was loaded in.
					imgToReturn.Save( ms, imgToReturn.RawFormat );
				}
			}
			else if ( url.StartsWith( "imx/" ) )
			{
				// imx takes a full file path. The file is served only if it exists and a page
				// could have linked to it. Otherwise missing.png is sent.
				string file = File.Exists( url.Substring( 4 ) ) && isLinkedIcon( url.Substring( 4 ) ) ? url.Substring( 4 ) : FilesAndFolders.GetCurrentDirectory() + "webserver\\missing.png";
				using ( Image imgToReturn = loadImage( file ) )
				{
					imgToReturn.Save( ms, imgToReturn.RawFormat );
				}
			}
			else if ( url.StartsWith( "img:ext/" ) )
			{
				using ( Image imgToReturn = loadImage( inside( FilesAndFolders.GetCurrentDirectory() + "ext\\", url.Substring( 8 ) ) ) )
				{
					imgToReturn.Save( ms, imgToReturn.RawFormat );
				}
			}
			else if ( url.StartsWith( "img:svc/" ) )
			{
				using ( Image imgToReturn = loadImage( inside( FilesAndFolders.GetCurrentDirectory() + "redirect\\", url.Substring( 8 ) ) ) )
				{
					imgToReturn.Save( ms, imgToReturn.RawFormat );
				}
			}
			else if ( url.StartsWith( "img:stk/" ) )
			{
				// Stock icons are named without an extension. "img:stk/info" reads
				// etc\icons\stock\info.png.
				using ( Image imgToReturn = loadImage( inside( FilesAndFolders.GetCurrentDirectory() + "etc\\icons\\stock\\", url.Substring( 8 ) + ".png" ) ) )
				{
					imgToReturn.Save( ms, imgToReturn.RawFormat );
				}
			}

			// Send its
			byte[] byte_response = ms.ToArray();
			context.Response.ContentLength64 = byte_response.Length;
			// The content type is set to image/png whatever format the file was saved in.
			context.Response.ContentType = "image/png";
			context.Response.OutputStream.Write( byte_response, 0, byte_response.Length );
		}



		// The file in the folder, or the missing icon where the file's path leaves the folder
		private static string inside( string folder, string file )
		{
			// The folder and file are joined by plain concatenation, so the folder must end in a
			// backslash, as every caller's does.
			return FilesAndFolders.IsInsideFolder( folder, folder + file ) ? folder + file : FilesAndFolders.GetCurrentDirectory() + "webserver\\missing.png";
		}



		// The icons the pages link to: Snarl's own (program folder, unknown-app and anonymous icons), and those apps, events and notifications name
		private static bool isLinkedIcon( string file )
		{
			// Checks, in order: anything under the program folder, the unknown-app and anonymous
			// icon paths, every app icon and event adminIcon, and the private icon of each history
			// item. The comparisons are exact string matches, so the same file spelled differently
			// is refused.
			return FilesAndFolders.IsInsideFolder( FilesAndFolders.GetCurrentDirectory(), file ) || file == SnarlGlobals.InternalSettings.UnknownAppIconPath || file == SnarlGlobals.InternalSettings.AnonymousAppIconPath ||
				SnarlGlobals.AppRoster.AppsList.Exists( a => a.Icon == file || a.Events.Exists( e => e.adminIcon == file ) ) ||
				SnarlGlobals.NotificationHistory.Items.Exists( h => h.Notification.IconPrivate == file );
		}



		/// <summary>
		/// Throws if the file cannot be read, including a missing missing.png, and the exception
		/// reaches the caller. The MemoryStream stays undisposed because an Image made by
		/// FromStream needs its stream for as long as the image is in use.
		/// </summary>
		private static Image loadImage( string path )
		{
			// Read through the managed file calls: GDI+ opens a path itself, which (off Windows) no path mapping reaches
			return Image.FromStream( new MemoryStream( File.ReadAllBytes( path ) ) );
		}



		/// <summary>
		/// Rebuilt on every access, so counts, boot time and OSD status are current. Links whose
		/// Hide flag is set render as plain labels.
		/// </summary>
		private static HtmlContent mgmtWelcomePage
		{
			get
			{
				StringBuilder sb = new StringBuilder();

				sb.Append( "<h2>Welcome to Snarl!</h2>" );
				sb.Append( "<center>" );
				sb.Append( "<table><tr><th colspan='3'>Navigation</th></tr>" );
				sb.AppendFormat( "<tr><td class='s' width='33%'>{0}</td><td class='s' width='33%'>{1}</td><td class='s' width='33%'>{2}</td></tr>",
					buildLink( SnarlGlobals.Env.Admin.HideAppsPage, "Registrations", "/apps" ),
					buildLink( SnarlGlobals.Env.Admin.HideNetworkPage, "Network", "/network/listeners" ),
					buildLink( false, "Notification History", "/history" ) );
				sb.AppendFormat( "<tr><td class='s' width='33%'>{0}</td><td class='s' width='33%'>{1}</td><td class='s' width='33%'>{2}</td></tr>",
					buildLink( SnarlGlobals.Env.Admin.HideRulesPage, "Rules", "/rules" ),
					buildLink( SnarlGlobals.Env.Admin.HideNetworkPage, "Subscriptions", "/network/subscribers" ),
					buildLink( false, "Missed Notifications", "/missed" ) );
				// The middle cell of this row gets an empty label and URI, which keeps the row at
				// three columns.
				sb.AppendFormat( "<tr><td class='s' width='33%'>{0}</td><td class='s' width='33%'>{1}</td><td class='s' width='33%'>{2}</td></tr>",
					buildLink( false, "Plugins", "/plugins" ),
					buildLink( false, "", "" ),
					buildLink( false, "Settings", "/cfg" ) );
				sb.Append( "</table>" );

				// App/Version
				sb.Append( "<table>" );

				sb.Append( "<tr><th colspan='3'>Overview</th></tr>" );

				sb.Append( "<tr>" );
				sb.Append( "<td class='s' width='33%'>Release<br><b>" + SnarlGlobals.Version.ReleaseNumber + "</b></td>" );
				sb.Append( "<td class='s' width='33%'>Version<br><b>" + SnarlGlobals.Version.SystemVersion + "." + SnarlGlobals.Version.SystemRevision + "</b></td>" );
				sb.Append( "<td class='s' width='33%'>Running since<br><b>" + Goodies.DateTimeToTodayOrYesterday( SnarlGlobals.InternalSettings.BootTime, false ) + "</b></td>" );
				sb.Append( "</tr>" );

				sb.Append( "<tr>" );
				sb.Append( "<td></td>" );
				sb.Append( "<td class='s' width='33%'>Registered applications<br><b>" + SnarlGlobals.AppRoster.AppsList.Count.ToString() + "</b></td>" );
				sb.Append( "<td></td>" );
				sb.Append( "</tr>" );

				sb.Append( "</table>" );

				sb.Append( "<table>" );

				// OSD
				sb.Append( "<tr><th>OSD</th></tr>" );
				// The OSD's own status text, next to a link to the rebootosd route handled above.
				sb.AppendFormat( "<tr><td class='c'>{0} [ <a href='/rebootosd'>Reboot OSD</a> ]</td></tr>", SnarlOSD.OSD.AdminStatus() );
				sb.Append( "<tr><td class='c'>[ <a href='/settings/osd'>Settings...</a> ]</td></tr>" );

				// Useful links
				sb.Append( "<tr><th>Useful Links</th></tr>" );
				sb.Append( "<tr><td class='c'><a href='http://www.notifier.example/' target='_blank'>Website</a></td></tr>" );
				sb.Append( "<tr><td class='c'><a href='https://support.notifier.example/issues' target='_blank'>Support Forum</a></td></tr>" );
				sb.Append( "<tr><td class='c'><a href='https://blog.notifier.example/' target='_blank'>Development Blog</a></td></tr>" );
				sb.Append( "<tr><td class='c'><a href='https://www.notifier.example/twitter'>Twitter</a></td></tr>" );
				sb.Append( "<tr><td class='c'><a href='https://www.notifier.example/facebook'>Facebook</a></td></tr>" );

				// Application control
				sb.Append( "<tr><th>System</th></tr>" );
				// Matches the InhibitQuit check in HandleRequest, so a page never offers a route
				// that would be refused.
				if ( !SnarlGlobals.Env.Admin.InhibitQuit )
					sb.Append( "<tr><td class='c'><a href='/quit'>Quit</a></td></tr>" );

				// Footer
				sb.Append( "</table></center>" );

				return new HtmlContent( sb.ToString(), "", HtmlContent.HttpStatusCodes.Success );
			}
		}



		/// <summary>
		/// All three links share HidePluginsPage. The /addons route is refused under that flag, and
		/// /network/transports is handled by the network endpoint.
		/// </summary>
		private static HtmlContent mgmtPluginsPage
		{
			get
			{
				StringBuilder sb = new StringBuilder();

				sb.Append( "<h2>Plugins</h2>" );
				sb.Append( "<center>" );

				sb.Append( "<table><tr><th colspan='3'>Navigation</th></tr>" );
				sb.AppendFormat( "<tr><td class='s' width='33%'>{0}</td><td class='s' width='33%'>{1}</td><td class='s' width='33%'>{2}</td></tr>",
					buildLink( SnarlGlobals.Env.Admin.HidePluginsPage, "Services", "/redirects" ),
					buildLink( SnarlGlobals.Env.Admin.HidePluginsPage, "Network Transports", "/network/transports" ),
					buildLink( SnarlGlobals.Env.Admin.HidePluginsPage, "Event Sources", "/addons" ) );
				sb.Append( "</table>" );

				sb.Append( "</center>" );

				return new HtmlContent( sb.ToString(), "", HtmlContent.HttpStatusCodes.Success );
			}
		}



		/// <summary>
		/// Every /settings/... link is routed to Settings.GetSettingsPage with the full segment
		/// array. Only the Security link has its own Hide flag.
		/// </summary>
		private static HtmlContent mgmtSettingsPage
		{
			get
			{
				StringBuilder sb = new StringBuilder();

				sb.Append( "<h2>Settings</h2>" );
				sb.Append( "<center>" );

				sb.Append( "<table><tr><th colspan='3'>Navigation</th></tr>" );
				sb.AppendFormat( "<tr><td class='s' width='33%'>{0}</td><td class='s' width='33%'>{1}</td><td class='s' width='33%'>{2}</td></tr>",
					buildLink( false, "General", "/settings/general" ),
					buildLink( false, "Presence", "/settings/presence" ),
					buildLink( SnarlGlobals.Env.Admin.HideSecurityPage, "Security", "/settings/security" ) );
				sb.AppendFormat( "<tr><td class='s' width='33%'>{0}</td><td class='s' width='33%'>{1}</td><td class='s' width='33%'>{2}</td></tr>",
					buildLink( false, "Admin Portal", "/settings/admin" ),
					buildLink( false, "", "" ),
					buildLink( false, "Notifications", "/settings/display" ) );
				sb.Append( "</table>" );

				sb.Append( "</center>" );

				return new HtmlContent( sb.ToString(), "", HtmlContent.HttpStatusCodes.Success );
			}
		}



		/// <summary>
		/// When test is true, only the label is returned. buildLink(true,"Rules","/rules") gives
		/// "Rules", and buildLink(false,"Rules","/rules") gives "&lt;a
		/// href='/rules'&gt;Rules&lt;/a&gt;".
		/// </summary>
		private static string buildLink( bool test, string label, string uri )
		{
			return ( !test ) ? String.Format( "<a href='{0}'>{1}</a>", uri, label ) : label;
		}



		// METHODS ----------------------------------------------------------------

		#region Path handlers

		private static HtmlContent _getSubscriberPage( string[] path )
		{
			// Expects /subscriber/<guid>/<command>.
			if ( path.Length < 3 )
				return ManagementServer.ErrorResponse( AdminServerErrors.InvalidQuery, "", "" );

			Subscriber subscriber = null;
			try
			{
				// Single throws when no subscriber matches or when more than one does. The empty
				// catch turns both into null, and so into NotFound.
				subscriber = SnarlGlobals.NetworkRoster.Subscribers.Single( r => r.Guid == path[ 1 ] );
			}
			catch
			{
			}
			if ( subscriber == null )
				return ManagementServer.ErrorResponse( AdminServerErrors.NotFound, "", "" );

			switch ( path[ 2 ] )
			{
				case "test":
					subscriber.Test();
					// The redirect URL becomes a one-second meta refresh in createResponse. The
					// "Sending..." heading shows briefly before /network reloads.
					return new HtmlContent( "<h2>Sending test notification...</h2>", "/network", HtmlContent.HttpStatusCodes.Success );

				case "block":
					subscriber.IsBlocked = true;
					return new HtmlContent( "<h2>Updating...</h2>", "/network", HtmlContent.HttpStatusCodes.Success );

				case "enable":
					subscriber.IsBlocked = false;
					return new HtmlContent( "<h2>Updating...</h2>", "/network", HtmlContent.HttpStatusCodes.Success );
			}

			return ManagementServer.OldCreateErrorResponse( "Invalid command!", "" );
		}



		/// <summary>
		/// The rule is created in the roster before either branch runs, so both paths lead to pages
		/// for a rule that already exists.
		/// </summary>
		private static string _addRule( string token = "", string eventId = "" )
		{
			Rule rule = SnarlGlobals.RulesRoster.CreateNew();

			// if token and event are already known, don't prompt the user; just go straight on to the next page
			if ( token != "" && eventId != "" )
				return rule.GetUpdatePage( "source", "app=" + token + "&event=" + eventId ).RedirectURL;

			// Without a known source, the browser goes to event picking, e.g.
			// "/rule/<guid>/pick_event", which _getRulePage routes to GetChangeEventPage.
			return "/rule/" + rule.Guid + "/pick_event";
		}



		private static HtmlContent _getEventPage( string[] path )
		{
			// Requires exactly /event/<app guid>/<event guid>/<command>. Any other segment count
			// is an error.
			if ( path.Length != 4 )
				return ManagementServer.OldCreateErrorResponse( "insufficient path", "" );

			Registration reg = null;
			Event evt = null;
			if ( !SnarlGlobals.AppRoster.PrivateFindByGuid( path[ 1 ], out reg ) )
				return ManagementServer.OldCreateErrorResponse( "Application not registered", "" );
			if ( !reg.FindEventByGuid( path[ 2 ], out evt ) )
				return ManagementServer.OldCreateErrorResponse( "Event not registered", "" );

			switch ( path[ 3 ] )
			{
				case "test":
					SnarlSupport.SnarlStatusCodes rc = evt.DoTestNotification();
					// Negative status codes mean failure and are reported as a local warning
					// notification. The 204 keeps the browser on the current page either way.
					if ( ( int )rc < 0 )
						SnarlGlobals.DoSnarlNotification( "Event test failed!", "Return code was: " + rc.ToString(), "!system-warning", "", "" );
					return new HtmlContent( 204 );

				case "block":
					evt.SetEnabled( false );
					// Sends the browser back to the owning app's page so the new enabled state
					// shows.
					return new HtmlContent( "<h2>Updating...</h2>", "/app/" + evt.App.guid + "/show", HtmlContent.HttpStatusCodes.Success );

				case "enable":
					evt.SetEnabled( true );
					return new HtmlContent( "<h2>Updating...</h2>", "/app/" + evt.App.guid + "/show", HtmlContent.HttpStatusCodes.Success );
			}

			return ManagementServer.OldCreateErrorResponse( "Unknown command", "" );
		}



		/// <summary>
		/// Serves both /add/... and /rule/...; only path[1] onward is read. With rules hidden, it
		/// answers with an empty page that redirects to the root.
		/// </summary>
		private static HtmlContent _getRulePage( string[] path )
		{
			if ( SnarlGlobals.Env.Admin.HideRulesPage )
				return new HtmlContent( "", "/", HtmlContent.HttpStatusCodes.Success );

			if ( path.Length < 2 )
				return ManagementServer.OldCreateErrorResponse( "Invalid request.", "" );

			if ( path[ 1 ] == "create" )
				return new HtmlContent( "<h2>Creating new rule...</h2>", _addRule( "", "" ), HtmlContent.HttpStatusCodes.Success );

			// Expects /rule/preconfrule/<app token>/<event id>, which skips event picking through
			// _addRule.
			if ( path[ 1 ] == "preconfrule" )
				return new HtmlContent( "<h2>Creating new rule...</h2>", _addRule( path[ 2 ], path[ 3 ] ), HtmlContent.HttpStatusCodes.Success );

			// Every other rule command needs /rule/<rule guid>/<command>.
			if ( path.Length < 3 )
				return ManagementServer.OldCreateErrorResponse( "Invalid request!", "" );

			Rule rule;
			if ( !SnarlGlobals.RulesRoster.Find( path[ 1 ], out rule ) )
				return ManagementServer.OldCreateErrorResponse( "Rule not found!", "" );

			switch ( path[ 2 ] )
			{
				case "edit":
					return rule.GetEditRulePage();

				case "pick_event":
					return rule.GetChangeEventPage();

				case "pick_action":
					return rule.GetChangeActionPage();

				case "delete":
					return rule.GetDeletePage();

				case "duplicate":
					// The copy is appended to the roster list, and the browser returns to /rules.
					SnarlGlobals.RulesRoster.Rules.Add( rule.Duplicate() );
					return new HtmlContent( "<h2>Creating duplicate...</h2>", "/rules", HtmlContent.HttpStatusCodes.Success );

				case "enable":
					rule.IsEnabled = true;
					return new HtmlContent( "<h2>Enabling...</h2>", "/rules", HtmlContent.HttpStatusCodes.Success );

				case "disable":
					rule.IsEnabled = false;
					return new HtmlContent( "<h2>Disabling...</h2>", "/rules", HtmlContent.HttpStatusCodes.Success );

				case "update":
					// update needs two more segments, /rule/<guid>/update/<a>/<b>. They are passed
					// to GetUpdatePage unchanged.
					if ( path.Length < 5 )
						return ManagementServer.ErrorResponse( AdminServerErrors.InvalidQuery, "", "" );

					return rule.GetUpdatePage( path[ 3 ], path[ 4 ] );

				case "test":
					string result = "";
					// Test writes its failure message into result. A negative code shows that
					// message as a notification.
					if ( ( int )rule.Test( ref result ) < 0 )
						SnarlGlobals.DoSnarlNotification( "Rule test failed", result, "!system-no", "", "" );
					return new HtmlContent( 204 );
			}

			return ManagementServer.OldCreateErrorResponse( "Invalid request.", "" );
		}



		private static HtmlContent _getNotificationPage( string[] path )
		{
			// Expects /notification/<token>/<command>.
			if ( path.Length < 3 )
				return ManagementServer.OldCreateErrorResponse( "Invalid request.", "" );

			// Token 0 is treated as a parse failure, so a notification whose token is 0 cannot be
			// addressed here.
			int token = Goodies.StringToNumber( path[ 1 ] );
			if ( token == 0 )
				return ManagementServer.OldCreateErrorResponse( "Invalid argument.", "" );

			// Active notifications are searched first, then history, then missed. The first match
			// wins if a token appears in more than one list.
			Notification notification = SnarlGlobals.NotificationRoster.Notifications.Concat( SnarlGlobals.NotificationHistory.Items.Select( r => r.Notification ) )
				.Concat( SnarlGlobals.PresenceMonitor.Missed ).FirstOrDefault( r => r.Token == token );
			if ( notification == null )
				return ManagementServer.OldCreateErrorResponse( "Not found.", "" );

			switch ( path[ 2 ] )
			{
				case "replay":
					// Runs the notification through the rules again. The 204 leaves the page where
					// it is.
					SnarlGlobals.RulesRoster.Process( notification );
					return new HtmlContent( 204 );
			}

			return ManagementServer.OldCreateErrorResponse( "Invalid request.", "" );
		}



		private static HtmlContent _getEditPage( string[] path )
		{
			if ( path.Length < 2 )
				return ManagementServer.OldCreateErrorResponse( "Invalid request.", "/rules" );

			string guid = path[ 1 ];

			return ManagementServer.OldCreateErrorResponse( "Page not found.", "/" );
		}

		#endregion



		// Page construction

		private static string createResponse( string body, string redirectUrl = "" )
		{
			// Wraps a page body in the shared shell: head, stylesheet, logo link, then the body,
			// then the footer. For example, a body of "<h2>Updating...</h2>" with redirect
			// "/rules" renders that heading and reloads /rules after one second.
			StringBuilder sb = new StringBuilder();

			sb.Append( "<html><head><title>Snarl Admin</title><meta charset='utf-8'/>" );

			// If we have a redirect url, emit the appropriate meta
			if ( redirectUrl != "" )
				sb.Append( "<meta http-equiv='refresh' content='1;url=" + redirectUrl + "'>" );

			sb.Append( "<meta name='viewport' content='width=device-width, initial-scale=1'/>" );

			// The fancy-font flag is checked twice. Once here to load the font, and once inside
			// the style block to apply it to all elements.
			if ( SnarlGlobals.MasterSettings.Config.Admin.UseFancyFont )
				sb.Append( "<link href='https://fonts.googleapis.com/css?family=Baloo' rel='stylesheet'>" );

			sb.Append( "<style>" );

			if ( SnarlGlobals.MasterSettings.Config.Admin.UseFancyFont )
				sb.Append( "* { font-family: Baloo,Verdana !important;} " );

			sb.Append( "body {background-color: #232323; color: #e2e2e2; } " );
			sb.Append( "p.code { font-family: Menlo,Consolas,'Courier New',Courier !important; font-weight: bold; font-size: 100%; color: #63E463; } " );
			sb.Append( "table {width: 90%;} " );
			sb.Append( "th {font-size: 10pt; padding: 12px; background-color: #333333; text-align: center; font-weight: normal; } " );
			sb.Append( "td {font-size: 10pt; padding: 4px; background-color: #262626; } " );
			sb.Append( "td.top {vertical-align: top; } " );
			sb.Append( "td.topc {vertical-align: top; text-align: center; } " );
			sb.Append( "td.warn {background-color: #FF004D; padding: 12px; font-weight: bold; text-align: center; } " );
			sb.Append( "td.green {background-color: #4d7e00; padding: 12px; font-weight: bold; } " );
			sb.Append( "td.big {padding: 12px; } " );
			sb.Append( "td.bigc {text-align: center; padding: 12px; } " );
			sb.Append( "td.b {background-color: #232323; text-align: center; } " );
			sb.Append( "td.c {text-align: center; } " );
			sb.Append( "td.o {text-align: center; max-width: 0; overflow-x:scroll; } " );
			sb.Append( "td.s {text-align: center; padding: 12px; } " );
			sb.Append( "td.h {background-color: #2b2b2b; text-align: center; font-weight: bold; padding: 8px; } " );
			sb.Append( "td.setting {text-align: left; width: 25%; } " );
			sb.Append( "td.missed {background-color: #464646;} " );
			sb.Append( "td.cell:hover {background: #282828 !important;} " );
			sb.Append( "tr.list:hover {background: #282828 !important;} " );
			sb.Append( "tr.list:hover td {background: transparent;} " );
			sb.Append( "a:link {color: #a8cfed; text-decoration: none;} a:visited {color: #a8cfed; text-decoration: none;} a:hover {color: #FFFFFF;} " );
			sb.Append( "img {vertical-align:middle;} img.right {align: right;} " );
			sb.Append( "img.grey {vertical-align:middle; filter: gray; filter: grayscale(1); -webkit-filter: grayscale(1);} img.right {align: right;} " );
			sb.Append( "font.ok {color: #a8edcf;} font.bad {color: #ff9999;} font.warn {color: #ffcc99;} " );
			sb.Append( "h2 {font-family: Verdana; font-size: 120%; text-align: center;} " );
			sb.Append( "h3 {font-family: Verdana; font-size: 100%;} " );
			sb.Append( "h4 {font-family: Verdana; font-size: 80%;} " );
			sb.Append( "p {font-family: Verdana; font-size: 8pt; margin-top: 4px;} p.small {font-size: 8pt; color: #d2d2d2; }" );
			sb.Append( ".bad {color: #ff9999;} " );
			sb.Append( ".textmiddle {vertical-align:middle;} " );
			sb.Append( "th.x2 {text-align: left; padding: 12px; } " );
			sb.Append( "td.x2 {text-align: left; padding: 4px; vertical-align: 'bottom'; } " );
			sb.Append( "input.x2[type=text] {width: 100%; text-align: left; } " );
			sb.Append( "input.x2[type=number] {width: 100%; text-align: left; } " );
			sb.Append( "input.x2[type=password] {width: 100%; text-align: left; } " );
			sb.Append( "input[type=text] {width: 90%; text-align: center; } " );
			sb.Append( "input[type=number] {width: 90%; text-align: center; } " );
			sb.Append( "input[type=password] {width: 90%; text-align: center; } " );
			sb.Append( "select {width: 90%; text-align: center; } " );
			sb.Append( "textarea {width: 90%; text-align: center; } " );
			sb.Append( "</style></head>" );

			// The logo goes back through the img route, so sendImage serves it from
			// webserver\snarl.png.
			sb.Append( "<body><center><a href='/'><img src='/img/snarl.png' width='96' height='96' border='0'></a></center>" );

			sb.Append( body );

			sb.Append( "<hr>" );
			// The footer shows the running version and the machine name, which helps tell apart
			// portals on different hosts.
			sb.Append( "<center><p class='small' color='white'>Snarl " + SnarlGlobals.VersionString + " on " + Environment.MachineName + "<br>" );
			sb.Append( "&copy;2005-2018 Contoso Labs</p></center>" );

			sb.Append( "</body></html>" );

			return sb.ToString();
		}
	}
}
