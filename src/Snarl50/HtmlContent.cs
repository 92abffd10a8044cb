/*
 * Wraps an HTTP server reply for admin page handlers. Every constructor ends in the (body,
 * redirectUrl, int) one, which turns a null body or redirect into "" and casts the int to
 * HttpStatusCode.
 */
using System.Net;

namespace Snarl50
{
	//* HtmlContent

	/// <summary>
	/// The result of an admin page handler
	/// </summary>

	public class HtmlContent : syvodex.HttpServer.HttpServerReply
	{
		public enum HttpStatusCodes
		{
			Success = 200,
			NoContent = 204,
			NotFound = 404
		}

		public HtmlContent( string body ) : this( body, "", 200 )
		{
		}

		public HtmlContent( string body, string redirectUrl ) : this( body, redirectUrl, 200 )
		{
		}

		public HtmlContent( string body, string redirectUrl, HttpStatusCodes statusCode ) : this( body, redirectUrl, ( int )statusCode )
		{
		}

		public HtmlContent( int statusCode ) : this( "", "", statusCode )
		{
		}

		public HtmlContent( string body, string redirectUrl, int statusCode ) : base( ( HttpStatusCode )statusCode, body ?? "", redirectUrl ?? "" )
		{
		}

		/// <summary>
		/// Hides the base property so callers get a plain int, for example 404 for NotFound.
		/// </summary>
		public new int StatusCode
		{
			get
			{
				return ( int )base.StatusCode;
			}
		}
	}
}
