/*
 * Builds HTML fragments for a management page: coloured status labels, table rows from a list, and
 * framed pages for saved settings or failed requests. Every page is wrapped in an HtmlContent with
 * a redirect URL and a success HTTP status, so a failure is reported in the page body, not by the
 * status code.
 */
using System.Text;
using System.Web;
using System.Net.Sockets;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using Snarl50.Transports;

namespace Snarl50
{
	public static class ManagementServer
	{
		public static string Status(bool ok)
		{
			return "<b><font class='" + (ok ? "ok'>Ok" : "bad'>Failed") + "</font></b>";
		}

		/// <summary>
		/// When ok is false, enabled is ignored and the red Failed label is returned; otherwise
		/// enabled picks the green Enabled or the amber Disabled label.
		/// </summary>
		public static string Status(bool ok, bool enabled)
		{
			string retVal = "";

			if (ok)
				retVal = "<b><font class='" + (enabled ? "ok'>Enabled" : "warn'>Disabled") + "</font></b>";
			else
				return "<b><font class='bad'>Failed</font></b>";

			return retVal;
		}

		/// <summary>
		/// The checks run in order, so a running service shows Ok even if it is disabled or
		/// invalid, a stopped disabled one shows Disabled before validity is looked at, and only an
		/// enabled, invalid, stopped one shows Failed.
		/// </summary>
		public static string Status(bool running, bool enabled, bool valid)
		{
			if (running)
				return "<b><font class='ok'>Ok</font></b>";
			if (!enabled)
				return "<b><font class='warn'>Disabled</font></b>";
			if (!valid)
				return "<b><font class='bad'>Failed</font></b>";
			return "<b>Stopped</b>";
		}

		public static string ListToItems(List<string> list)
		{
			StringBuilder r = new StringBuilder();
			foreach (string t in list)
				r.AppendFormat("<tr><td class='c'>{0}</td></tr>", t);
			return r.ToString();
		}

		public static HtmlContent SavingSettingsResponse(string redirectUrl)
		{
			return new HtmlContent("<h2>Saving settings...</h2>", redirectUrl, HtmlContent.HttpStatusCodes.Success);
		}

		/// <summary>
		/// The error is shown by its enum name followed by its numeric value, and the details row
		/// is added only when details are non-empty.
		/// </summary>
		public static HtmlContent ErrorResponse(AdminServerErrors error, string specificDetails = "", string redirectUrl = "")
		{
			StringBuilder retVal = new StringBuilder();
			retVal.Append("<h2>Request failed</h2>");
			retVal.Append("<center><table><tr><td class='warn'>&nbsp;</td></tr>");
			retVal.AppendFormat("<tr><td class='c'><font class='bad'><b>{0} ({1})</b></font></td></tr>", error.ToString(), ((int)error).ToString());
			if (specificDetails != "")
				retVal.AppendFormat("<tr><td class='c'>{0}</td></tr>", specificDetails);
			retVal.Append("</table></center>");
			return new HtmlContent(retVal.ToString(), redirectUrl, HtmlContent.HttpStatusCodes.Success);
		}

		public static HtmlContent OldCreateErrorResponse(string errorText, string redirectUrl = "")
		{
			StringBuilder retVal = new StringBuilder();
			retVal.Append("<h2>Request failed</h2><p><font class='bad'><b>");
			retVal.Append(errorText);
			retVal.Append("</b></font></p>");
			return new HtmlContent(retVal.ToString(), redirectUrl, HtmlContent.HttpStatusCodes.Success);
		}
	}
}
