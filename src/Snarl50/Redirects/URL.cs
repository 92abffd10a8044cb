/*
 * Forwards notifications as HTTP GET requests to URLs that are configured per scheme, with one INI
 * section per scheme keyed by its guid. Open loads a RedirectScheme for every section of the
 * settings file. Send looks up the scheme, picks the text and icon, and hands off to _send, which
 * substitutes the URL's tags and issues the request. The web admin commands add, edit, update,
 * delete and test schemes against the same _config and _schemes list. _send records the message of
 * any failure in _lastTestError, and _testScheme reports that message back.
 */
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using SnarlSupport;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web;
using System.Text;
using System.Net;
using System.Reflection;

namespace Snarl50.Redirects
{
  public class URL : Redirect
  {
    private RedirectInfo _info;
    private IniFile _config;
    /// <summary>
    /// Kept in step with the sections of _config: add, delete and Open change both.
    /// </summary>
    private List<RedirectScheme> _schemes = new List<RedirectScheme>();
    /// <summary>
    /// Written by _send on failure and cleared at the start of _testScheme, so a test reports only
    /// its own error.
    /// </summary>
    private string _lastTestError = "";

    public override bool Open()
    {
      _info = new RedirectInfo();
      _info.BuildDate = new DateTime( 2016, 11, 24 );
      _info.IconPath = Melon.FilesAndFolders.GetCurrentDirectory() + "redirect\\http.png";
      _info.Copyright = "Copyright © 2016 Example Software";
      _info.Summary = "Forwards notifications to web servers via a customisable HTTP or HTTPS GET request";
      _info.Flags = RedirectFlags.SupportsWebAdmin | RedirectFlags.SupportsArgV;
      _info.Name = "HTTP";
      _info.SupportEmail = "support@vendor.example";
      _info.SupportURL = "http://www.vendor.example/";
      _info.Version = new Version( 5, 0, 19 );

      // Each section name in the file is a scheme guid, and the RedirectScheme reads its own
      // values from that section.
      string filename = SnarlGlobals.GetSettingsPath() + "http.rc";
      _config = new IniFile( filename );
      List<string> schemeIds = _config.GetSections();
      foreach ( string id in schemeIds )
      {
        _addScheme( id );
      }

      return true;
    }

    private void _addScheme( string guid )
    {
      _schemes.Add( new RedirectScheme( _config, guid ) );
    }

    public override void Close()
    {
      base.Close();
    }

    public override RedirectInfo Info
    {
      get { return _info; }
    }

    /// <summary>
    /// Prints the header only when called with no arguments; the "$ " prompt follows in every case.
    /// </summary>
    public override void ArgsReceived( string[] argv, StdOut stdOut )
    {
      //  If the argument count if zero we must have been invoked from the command
      //  "prompt", indicating we're operating with no arguments so show our header...

      if ( argv.Length == 0 )
      {
        stdOut.SetColours( Color.FromArgb( 218, 0, 29 ), Color.White );
        stdOut.Print( string.Format( "\r\n\r\n{0} Redirect {1:0.00}", _info.Name, _info.Version ) );
        stdOut.Print( string.Format( "\r\nBuilt on: {0:dd MMM yy}", _info.BuildDate ) );
        stdOut.Print( "\r\n" );
      }

      //  ...and then always print our "prompt" ready for input
      stdOut.Print( "\r\n$ " );
    }

    public override List<Scheme> Schemes
    {
      get
      {
        List<Scheme> schemes = new List<Scheme>();
        foreach ( RedirectScheme scheme in _schemes )
        {
          // The guid becomes the scheme id that Send later receives, and the name is used for both
          // display fields.
          schemes.Add( new Scheme( scheme.guid, scheme.Name, scheme.Name ) );
        }
        return schemes;
      }
    }

    public override SnarlStatusCodes Send( NotificationInfo notification,
                                           string schemeId )
    {
      // The reserved test id is answered without a request; admin tests go through _testScheme
      // instead.
      if ( schemeId == "___test___" )
      {
        //  the name to pass does not, of course, exist...
        return SnarlStatusCodes.NotImplemented;
      }

      RedirectScheme scheme = _schemes.Find(
        delegate( RedirectScheme r )
        {
          return r.guid == schemeId;
        }
      );

      if ( scheme == null )
      {
        return SnarlStatusCodes.SchemeNotFound;
      }

      //  Support links?  Default to plain text
      string text;
      // An HTML body supplied in the x-text-html header takes precedence over the plain
      // notification text.
      if ( notification.XHeaders.ContainsKey( "x-text-html" ) )
      {
        text = notification.XHeaders["x-text-html"];
      }
      else
      {
        text = notification.Text;
      }

      string icon;
      // An explicit x-icon-url header wins over the notification's own icon URL.
      if ( !notification.XHeaders.TryGetValue( "x-icon-url", out icon ) )
      {
        icon = notification.Icon( IconTypes.Url );
      }

      return _send( scheme,
                    scheme.Sender( notification ),
                    notification.Title,
                    text,
                    notification.Priority,
                    notification.Callback,
                    icon,
                    notification.XHeaders,
                    notification.Data );
    }

    /// <summary>
    /// The icon, priority, sender and callback are accepted but not placed in the URL; only tags
    /// found in the url property are substituted.
    /// </summary>
    private SnarlStatusCodes _send( RedirectScheme scheme,
                                  string sender,
                                  string title,
                                  string text,
                                  int priority,
                                  string callback,
                                  string icon,
                                  Dictionary<string, string> xHeaders,
                                  Dictionary<string, string> data )
    {
      string url = scheme.GetProperty( "url" );
      if ( url == "" )
      {
        return SnarlStatusCodes.Failed;
      }

      SnarlStatusCodes status = SnarlStatusCodes.Success;

      string proc = scheme.GetProperty( "url" );

      //  Do tags processing...

      try
      {
        Uri uri = new Uri( proc );
      }
      catch ( Exception ) { }

      // Each tag is replaced in every place it occurs, because string.Replace replaces all
      // occurrences.
      TaggedString ts = new TaggedString( proc );

      foreach ( string tag in ts.Tags )
      {
        // "{x-foo}" looks up the x-header "x-foo" (the braces are stripped). A missing key leaves
        // s null, _urlEncode returns null, and Replace with null removes the tag from the URL.
        if ( tag.StartsWith( "{x-" ) )
        {
          string s = "";
          xHeaders.TryGetValue( tag.Substring( 1, tag.Length - 2 ), out s );
          proc = proc.Replace( tag, _urlEncode( s ) );
        }
        else if ( tag.StartsWith( "{data-" ) )
        {
          string s = "";
          data.TryGetValue( tag.Substring( 1, tag.Length - 2 ), out s );
          proc = proc.Replace( tag, _urlEncode( s ) );
        }
        else
        {
          // Tags that are neither title, text, x- nor data- are left in the URL unchanged.
          switch ( tag )
          {
            case "{title}":
              proc = proc.Replace( tag, _urlEncode( title ) );
              break;

            case "{text}":
              proc = proc.Replace( tag, _urlEncode( text ) );
              break;
          }
        }

      }

      //  OK, do it
      // Send the request, don't do anything with the body
      WebResponse resp = null;
      try
      {
        // GetResponse throws for connection errors and for non-success HTTP status codes, such as
        // 404. Both land in the catch block, which returns Failed and keeps the message.
        HttpWebRequest client = WebRequest.Create( proc ) as HttpWebRequest;
        client.Method = "GET";
        client.UserAgent = _userAgentString( Assembly.GetExecutingAssembly(), "snarl5.0-url-redirect" );
        client.Headers.Add( "X-Clacks-Overhead: GNU Terry Pratchett" );
        client.ContentLength = 0;  // We don't have a request body, just the header

        resp = client.GetResponse();
      }
      catch ( Exception e )
      {
        status = SnarlStatusCodes.Failed;
        _lastTestError = e.Message;
      }
      finally
      {
        // Only the response is closed; its body is never read.
        if ( resp != null )
        {
          resp.Close();
        }
      }

      return status;
    }

    /// <summary>
    /// UrlEncode turns a space into "+", so it is rewritten as "%20": "a b" becomes "a%20b". A
    /// literal "+" is already encoded as "%2B" and is not affected.
    /// </summary>
    private string _urlEncode( string value )
    {
      if ( string.IsNullOrEmpty( value ) )
      {
        return value;
      }

      return HttpUtility.UrlEncode( value ).Replace( "+", "%20" );
    }

    /// <summary>
    /// Builds "name/major/minor" from the assembly's file version; for example, file version 2.3
    /// gives "snarl5.0-url-redirect/2/3".
    /// </summary>
    private string _userAgentString( Assembly assembly, string userAgent )
    {
      System.Diagnostics.FileVersionInfo infoVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo( assembly.Location );
      return userAgent + "/" + infoVersion.FileMajorPart + "/" + infoVersion.FileMinorPart;
    }

    public override HtmlContent HandleWebAdminRequest(WebAdminRequest request)
    {
      // An unrecognised command returns a heading that shows the HTML-encoded command rather than
      // an error.
      switch ( request.Command )
      {
        case "":
          return _getHomePage();

        case "add":
          return _addNewScheme();

        case "edit":
          return _getEditPage( request.Parameters );

        case "test":
          return _testScheme( request.Parameters );

        case "update":
          return _updateScheme( request.Parameters );

        case "delete":
          return _deleteScheme( request.Parameters );
      }

      return new HtmlContent( "<h2>" + HttpUtility.HtmlEncode( request.Command ) + "</h2>", "", HtmlContent.HttpStatusCodes.Success );
    }

    private HtmlContent _updateScheme( Dictionary<string, string> parameters )
    {
      // Expects the id as "guid", the hidden field posted by the form from _getEditPage, while
      // edit, test and delete use "scheme".
      if ( !parameters.ContainsKey( "guid" ) )
      {
        return ManagementServer.ErrorResponse( AdminServerErrors.RequiredArgumentMissing, "", "" );
      }

      RedirectScheme scheme = _schemes.Find(
        delegate( RedirectScheme r )
        {
          return r.guid == parameters["guid"];
        }
      );

      if ( scheme == null )
      {
        return ManagementServer.ErrorResponse( AdminServerErrors.NotFound, "", "" );
      }

      scheme.Update( parameters );
      return new HtmlContent( "<h2>Saving...</h2>", "~", HtmlContent.HttpStatusCodes.Success );
    }

    private HtmlContent _testScheme( Dictionary<string, string> parameters )
    {
      _lastTestError = "";

      if ( !parameters.ContainsKey( "scheme" ) )
      {
        return ManagementServer.ErrorResponse( AdminServerErrors.RequiredArgumentMissing, "", "" );
      }

      RedirectScheme scheme = _schemes.Find(
        delegate( RedirectScheme r )
        {
          return r.guid == parameters["scheme"];
        }
      );

      if ( scheme != null )
      {
        // Sends a fixed title and text through the normal _send path with empty header and data
        // dictionaries, so any x- or data- tags are removed from the URL.
        if ( _send( scheme,
                    "Snarl R5.0 on " + Environment.MachineName.ToLower(),
                    "Scheme test",
                    "This is a test of the " + scheme.Name + " scheme",
                   0,
                   "",
                   "http://www.vendor.example/callback/snarl.png",
                   new Dictionary<string, string>(),
                   new Dictionary<string, string>() ) == SnarlStatusCodes.Success )
        {
          return new HtmlContent( 204 );
        }

        return ManagementServer.ErrorResponse( AdminServerErrors.RedirectFailure, _lastTestError, "" );
      }

      return ManagementServer.ErrorResponse( AdminServerErrors.NotFound, "", "" );
    }

    private HtmlContent _deleteScheme( Dictionary<string, string> parameters )
    {
      if ( !parameters.ContainsKey( "scheme" ) )
      {
        return ManagementServer.ErrorResponse( AdminServerErrors.RequiredArgumentMissing, "", "" );
      }

      RedirectScheme scheme = _schemes.Find(
        delegate( RedirectScheme r )
        {
          return r.guid == parameters["scheme"];
        }
      );

      if ( scheme == null )
      {
        return ManagementServer.ErrorResponse( AdminServerErrors.NotFound, "", "" );
      }

      // Removing the INI section and the list entry together keeps the scheme from returning on
      // the next Open.
      _config.DeleteSection( scheme.guid );
      _schemes.Remove( scheme );

      return new HtmlContent( "<h2>Deleting scheme...</h2>", "~", HtmlContent.HttpStatusCodes.Success );
    }

    private HtmlContent _getEditPage( Dictionary<string, string> parameters )
    {
      if ( !parameters.ContainsKey( "scheme" ) )
      {
        return ManagementServer.ErrorResponse( AdminServerErrors.RequiredArgumentMissing, "", "" );
      }

      RedirectScheme scheme = _schemes.Find( 
        delegate(RedirectScheme r) 
        { 
          return r.guid == parameters["scheme"]; 
        }
      );

      if ( scheme == null )
      {
        return ManagementServer.ErrorResponse( AdminServerErrors.NotFound, "", "" );
      }

      StringBuilder sb = new StringBuilder();

      sb.Append( "<h2>Edit Scheme</h2><form action='~update'>" );
      sb.Append( "<table width='60%'>" );
      // The guid goes into a hidden field, so submitting to ~update identifies which scheme to
      // change.
      sb.Append( "<input type='hidden' name='guid' value='" + scheme.guid + "'>" );
      sb.Append( "<tr><td><b>Scheme name:</b></td><td><input type='text' size='60' name='name' value='" + HttpUtility.HtmlEncode( scheme.Name ) + "'></td></tr>" );
      sb.Append( "<tr><td><b>URL:</b></td><td><input type='text' size='60' name='url' value='" + HttpUtility.HtmlEncode( scheme.GetProperty( "url" ) ) + "'></td></tr>" );
      sb.Append( "<tr><td colspan='2'><input type='submit' value='Submit'></td></tr>" );
      sb.Append( "</table></form>" );

      return new HtmlContent( sb.ToString(), "", HtmlContent.HttpStatusCodes.Success );
    }

    private HtmlContent _getHomePage()
    {
      StringBuilder sb = new StringBuilder();
      foreach ( RedirectScheme scheme in _schemes )
      {
        sb.Append( "<tr>" );
        // The name and URL are HTML-encoded before they are placed in the page, and a blank name
        // is shown as "(no name)".
        sb.Append( "<td><img src='/imx/" + _info.IconPath + "' width='24' height='24'> <a href='~edit?scheme=" + scheme.guid + "'>" + (scheme.Name == "" ? "(no name)" : HttpUtility.HtmlEncode( scheme.Name )) + "</a></td>" );
        sb.Append( "<td nowrap>" + HttpUtility.HtmlEncode( scheme.GetProperty("url") ) + "</td>" );
        sb.Append( "<td nowrap>[ <a href='~delete?scheme=" + scheme.guid + "'>Delete</a> ] [ <a href='~test?scheme=" + scheme.guid + "'>Test</a> ]</td>" );
        sb.Append( "</tr>" );
      }

      StringBuilder body = new StringBuilder();
      body.Append( "<h2>URL Redirect Settings</h2>" );
      body.Append("<p>This redirect allows you to send notification content to a customisable URL using a simple HTTP request.  You can include the notification content in the URL using tags, as follows (note that content is URL-encoded before sending):</p>");
      body.Append("<p>http://myserver.net/some/path/{title}/{x-content-custom}</p>");
      body.Append("<p>http://myserver.net/some/path/with/query?title={title}&content={x-content-custom}</p>");
      body.Append( "<table width='90%'><tr><th>Name</th><th>Destination URL</th><th>Options</th></tr>" );
      body.Append( "<tr><td colspan='3'><a href='~add'><img src='/img/add.png' width='24' height='24'> <b>Add new scheme...</b></a></td></tr>" );
      body.Append( sb.ToString() );
      body.Append( "</table>" );

      return new HtmlContent( body.ToString(), "", HtmlContent.HttpStatusCodes.Success );
    }

    private HtmlContent _addNewScheme()
    {
      // The new scheme's guid names the INI section that receives the default name and URL. The
      // response then points the browser at the edit page for that guid.
      RedirectScheme scheme = new RedirectScheme( _config, "" );

      _config.Write( "name", "New scheme", scheme.guid );
      _config.Write( "url", "(Enter the full URL here)", scheme.guid );
      _schemes.Add( scheme );
      return new HtmlContent( "<h2>Add new scheme...</h2>", "~edit?scheme=" + scheme.guid, HtmlContent.HttpStatusCodes.Success );
    }
  }
}
