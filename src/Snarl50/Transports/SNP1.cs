/*
 * Translates SNP 1.x text packets into internal requests and formats status replies in the SNP
 * text form. GotMessageEnd decides when a packet is complete. DecodeMessage validates the header
 * fields and maps each SNP action to one request string. CreateMessage renders only the response
 * message types.
 */
using syvodex;
using syvodex.libSnarl;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

using SnarlSupport;

namespace Snarl50.Transports
{
  class SNP1 : Transport
  {

    #region Subclassed properties

    public override string Name
    {
      get
      {
        return "snp1";
      }
    }

    public override string Protocol
    {
      get
      {
        return "SNP 1.0";
      }
    }

    public override string Description
    {
      get
      {
        return "Handles SNP 1.x requests";
      }
    }
    #endregion

    #region Subclassed methods

    public override bool GotMessageEnd( string packet )
    {
      // A packet counts as complete as soon as it contains a CRLF.
      return (packet.IndexOf( "\r\n" ) > -1);
    }

    public override string CreateMessage( MessageTypes messageType, MessageContent message )
    {
      switch ( messageType )
      {
        // A reply takes its code and data from the first result if there is one, otherwise from
        // the message status. For example, code -5 with data 0 gives "SNP/1.1/5/" followed by the
        // upper-case status name and CRLF. Data is appended only when it is greater than zero.
        case MessageTypes.Response:
        case MessageTypes.SuccessResponse:
        case MessageTypes.FailureResponse:
          int code = 0;
          int data = 0;
          if ( message.Results.Count > 0 )
          {
            code = (int)message.Results[0].StatusCode;
            data = message.Results[0].Data;
          }
          else
          {
            code = (int)message.StatusCode;
          }
          return "SNP/1.1/" + Math.Abs( code ).ToString() + "/" + General.StatusName( (SnarlStatusCodes)code ).ToUpper() + (data > 0 ? "/" + data.ToString() : "") + "\r\n";
          
        default:
          return "";
      }
    }

    public override DecodedMessage DecodeMessage( MessageInfo messageInfo )
    {
      DecodedMessage m = new DecodedMessage();
      m.MessageType = MessageTypes.Request;
      Dictionary<string, string> parms = null;
      try
      {
        // The trimmed content is split using "#?" and "=" as separators. A parse failure is
        // reported as BadPacket, without requests.
        parms = Melon.Lists.DictionaryFromPackedString( messageInfo.Content.Trim(), "#?", "=" );
      }
      catch ( Exception )
      {
        m.StatusCode = SnarlStatusCodes.BadPacket;
        return m;
      }

      // type, version and action are all required before anything else is checked.
      if ( !(parms.ContainsKey( "type" ) && parms.ContainsKey( "version" ) && parms.ContainsKey( "action" )) )
      {
        m.StatusCode = SnarlStatusCodes.ArgMissing;
        return m;
      }

      if ( parms["type"] != "SNP" )
      {
        m.StatusCode = SnarlStatusCodes.InvalidHeader;
        return m;
      }

      double version = 0;
      // The version is parsed with the invariant culture, so "1.1" is accepted anywhere, while
      // "1,1" fails to parse, stays 0 and is reported as unsupported.
      double.TryParse( parms["version"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out version );
      if ( version != 1.0 && version != 1.1 )
      {
        m.StatusCode = SnarlStatusCodes.UnsupportedVersion;
        return m;
      }

      string appId = Melon.Lists.SafeGetValueFromDictionary( parms, "app", "" );
      string action = parms["action"];
      // Every action except version and hello needs an app id; those two still carry an empty
      // app-sig.
      if ( !(action == "version" || action == "hello") && appId == "" )
      {
        m.StatusCode = SnarlStatusCodes.ArgMissing;
        return m;
      }

      Request r = new Request( action );
      r.Add( "app-sig", appId );

      m.StatusCode = SnarlStatusCodes.Success;

      switch ( r.Command )
      {
        // The app id also serves as the title, and a fixed transport icon is supplied.
        case "register":
          r.Add( "app-title", appId );
          r.Add( "icon", ".transport-snp1" );
          m.Requests.Add( r.ToString() );
          break;

        case "unregister":
          m.Requests.Add( r.ToString() );
          break;

        case "add_class":
          r.SetCommand( "addclass" );
          r.Add( "id", Melon.Lists.SafeGetValueFromDictionary( parms, "class", "" ) );
          r.Add( "name", Melon.Lists.SafeGetValueFromDictionary( parms, "title", "" ) );
          r.Add( "icon", Melon.Lists.SafeGetValueFromDictionary( parms, "icon", "" ) );
          m.Requests.Add( r.ToString() );
          break;

        // SNP names are renamed to the internal fields: timeout becomes duration (-1 when absent)
        // and default_ack becomes callback.
        case "notification":
          r.SetCommand( "notify" );
          r.Add( "id", Melon.Lists.SafeGetValueFromDictionary( parms, "class", "" ) );
          r.Add( "title", Melon.Lists.SafeGetValueFromDictionary( parms, "title", "" ) );
          r.Add( "text", Melon.Lists.SafeGetValueFromDictionary( parms, "text", "" ) );
          r.Add( "duration", Melon.Lists.SafeGetValueFromDictionary( parms, "timeout", "-1" ) );
          r.Add( "icon", Melon.Lists.SafeGetValueFromDictionary( parms, "icon", "" ) );
          r.Add( "callback", Melon.Lists.SafeGetValueFromDictionary( parms, "default_ack", "" ) );
          m.Requests.Add( r.ToString() );
          break;

        case "hello":
          m.Requests.Add( r.ToString() );
          break;

        case "version":

          m.Requests.Add( r.ToString() );
          break;

        // An unknown action produces UnknownCommand and no request, even though the header was
        // valid.
        default:
          m.StatusCode = SnarlStatusCodes.UnknownCommand;
          break;
      }

      return m;
    }
    #endregion
  }
}
