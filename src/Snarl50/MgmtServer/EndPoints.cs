using System;
using System.Linq;
using System.Text;

namespace Snarl50.MgmtServer
{
	public static class EndPoints
	{
		/// <summary>
		/// Serves /network and its subpages. Any path the roster does not recognise ends in a
		/// NotFound error page.
		/// </summary>
		public static HtmlContent NetworkEndPoint(Melon.WebHttpUtility.Uri uri)
		{
			// check our settings - if we've made the network page hidden we won't serve it
			if (SnarlGlobals.Env.Admin.HideNetworkPage == true)
				return ManagementServer.ErrorResponse(AdminServerErrors.NotAuthorised);

			HtmlContent html = null;

			// pop the first entry on mgmt/network - we don't need it again
			uri.Pop();

			// if this is empty, we're given the default page..
			if (String.IsNullOrEmpty(uri.Next))
			{
				StringBuilder sb = new StringBuilder();

				sb.Append("<h2>Network</h2><center>");

				sb.Append("<table>");
				sb.Append("<tr><td class='b'>Snarl provides several mechanisms for sending and receiving notifications via a network; <b>Listeners</b> allow this instance of Snarl to receive notifications using different ports and protocols; <b>Forwards</b> will send notifications received by this instance of Snarl to other computers; <b>Subscriptions</b> allow Snarl to receive notifications from remote computers.</td></tr>");
				sb.Append("<tr><td class='b' colspan='2'>&nbsp;</td></tr>"); // creates a small gap each side
				sb.Append("<tr><th><a href='/network/listeners'>Listeners</a></th></tr>");
				sb.Append("<tr><th><a href='/network/subscribers'>Subscribers</a></th></tr>");
				sb.Append("<tr><th><a href='/network/transports'>Transports</a></th></tr>");
				sb.Append("</table></center>");

				html = new HtmlContent(sb.ToString());
			}
			else
			{
				// The roster consumes further path segments itself and returns null for names it
				// does not handle.
				html = SnarlGlobals.NetworkRoster.MgmtEndPoint(uri);
			}

			// Covers both an unknown subpage and a handler that produced nothing.
			if (html == null)
				html = ManagementServer.ErrorResponse(AdminServerErrors.NotFound);

			return html;
		}

	}
}
