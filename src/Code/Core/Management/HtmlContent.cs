namespace Snarl50
{
	//* HtmlContent

	/// <summary>
	/// The result of an admin page handler: the page body, an optional URL to
	/// go on to (sent as a meta refresh) and the HTTP status code to reply with
	/// </summary>

	public class HtmlContent
	{
		public enum HttpStatusCodes
		{
			Success = 200,
			NoContent = 204,
			NotFound = 404
		}

		private string _body = "";
		private string _redirectURL = "";
		public int StatusCode = 200;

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

		public HtmlContent( string body, string redirectUrl, int statusCode )
		{
			_body = body ?? "";
			_redirectURL = redirectUrl ?? "";
			StatusCode = statusCode;
		}

		public string Body
		{
			get
			{
				return _body;
			}
		}

		public string RedirectURL
		{
			get
			{
				return _redirectURL;
			}
		}

		/// <summary>
		/// Replace the "~" in links and in the redirect URL with the path the page is served from
		/// </summary>
		public void DereferenceLinks( string basePath )
		{
			_body = _body.Replace( "~", basePath );
			_redirectURL = _redirectURL.Replace( "~", basePath );
		}
	}
}
