using System.Collections.Generic;
using System;
using Snarl50.Transports;
using System.Text;
using System.Net.Sockets;
using System.Linq;
using System.Web;
using System.Net;
using System.Threading;
using syvodex;

/// Create a Request based on the content passed to us by a Client
///
/// Requests are made up of a "command" and optional content.  A "Notify" action is
/// a Request that follows the form: "notify?title=Title&text=Text&icon=Icon"
///

namespace Snarl50
{
	public class Request
	{
		private Transport	_transport	= null;		// transport type
		private string		_raw		= "";		// raw command sent by the client
		private string		_command	= "";		// command part extracted from raw command
		private List<Entry>	_content	= new List<Entry>();	// optional key-value data list
		private string		_source		= "";		// private: where the Request came from
		private int			_pid		= 0;		// private: the PID of the sending application
		private string		_remoteIPAddress	= "";

		private Socket			_socket		= null;
		private bool			_isForward	= false;
		private IPEndPoint		_remoteEndpoint;		// information about the remote application
		private string			_remoteComputerName	= "";	// resolved hostname of remote application
		private string			_hashTypeKeyAndSalt		= "";	// signature hash type, public key and salt string
		private int				_transportVersion		= 0;	// the transport version

		public Listener			Listener				= null;	// the listener object that owns this request

		//---------------------------------------------------------------------------------------

		/// Create an empty request
		public Request()
		{
		}
		public Request( int transportVersion )
		{
			// The transport stays null here. The Transport property then hands out a new Win32
			// transport on each call, and transportName is "".
			_transportVersion	= transportVersion;
		}

		/// Create a request for the given command using the default (Win32) transport type
		public Request( string command )
		{
			_command = command;
			// Requests built locally are always tagged as current Win32 requests, so IsNewAPI is
			// true for them.
			_transport = SnarlGlobals.Win32Transport;
			_transportVersion = SnarlGlobals.Version.Win32IPCVersion;
		}

		/// Create a Request from raw content received from a Client using the default Win32 transport
		public Request( string rawContent, int sourcePid, int transportVersion ) : this( rawContent, sourcePid, SnarlGlobals.Win32Transport, null, null, transportVersion )
		{
		}

		/// Create a Request from the given raw content and Transport details
		public Request( string rawContent, int sourcePid, Transport transport, IPEndPoint remoteEndpoint, int transportVersion ) : this( rawContent, sourcePid, transport, null, remoteEndpoint, transportVersion )
		{
		}

		/// Create a Request from the given raw data, also supplying network information if it was recieved
		/// from the network Transport.
		public Request( string rawContent, int sourcePid, Transport transport, Socket sender, IPEndPoint remoteEndpoint, int transportVersion )
		{
			_raw		= rawContent;
			_pid		= sourcePid;
			_transport	= transport;
			_socket		= sender;

			_transportVersion	= transportVersion;

			updateEndpointInfo( sender, remoteEndpoint );

			// SNP contents use both the URI indicator and the SNP-specific delimiters and
			// this just makes it much easier to parse as we can now split between '?' and '='
			_raw = _raw.Replace( "&&", "%26" );
			// The escapes are rewritten before the split on '?' and '&' below, so an escaped '&'
			// or '=' cannot be taken as a separator. For example, "notify?text=a&&b" becomes
			// "text=a%26b", one item whose '%26' is turned back into '&' when the item is read.
			_raw = _raw.Replace( "==", "%3d" );
			_raw = _raw.Replace( "\\&", "%26" );
			_raw = _raw.Replace( "\\=", "%3d" );
			_raw = _raw.Replace( "\\\\", "%5c" );

			// find the first '?' and assume it's a URI separator; now everything
			// before the '?' is the command
			int pos = _raw.IndexOf( '?' );
			// With no '?' the whole raw string, untrimmed, becomes the command, and the content
			// list stays empty.
			if( pos < 0 ) _command = _raw;
			else
			{
				// Only this branch trims the command. The signature, if any, is split off from it
				// below.
				_command = _raw.Substring( 0, pos ).Trim();

				string content = _raw.Substring( pos + 1 ).Trim();
				if( content != "" )
				{
					// split the content across both & and =
					string[] items = content.Split( '&' );
					foreach( string s in items )
					{
						// Only '%26' is turned back into '&' here. The item then goes through
						// Add(Entry), so a pair whose value is empty is dropped, and repeated keys
						// are all kept in order.
						Entry res = new Entry( s.Replace( "%26", "&" ) );
						Add( res );
					}
				}
			}

			// split the command as it can have optional <authtype> <key> indicated
			string[] parts = _command.Split( ' ' );
			// Only the first two space-separated tokens are used and any further tokens are
			// ignored. Two spaces in a row give an empty second token, so the signature string
			// becomes "".
			if( parts.Length > 1 )
			{
				/// the command will always be in the first element of the split string; the
				/// signature type (if any) will be in the second
				_command				= parts[ 0 ];
				_hashTypeKeyAndSalt		= parts[ 1 ];
			}
		}

		//---------------------------------------------------------------------------------------

		/// Returns the transport version
		public int TransportVersion { get { return _transportVersion; } }

		/// return the name of the current transport as a string
		private string transportName
		{
			get
			{
				if( _transport == null ) return "";
				return _transport.Name.ToString();
			}
		}

		/// Returns true when this request was received by a Win32-based transport and
		/// the transport is passing v5.3+ API format (i.e. with syntax such as app-sig=
		/// instead of just id=)
		public bool IsWin32V5 { get { return transportName == "win32" && TransportVersion == 5; } }

		/// Returns true when the request was received on a transport and API version that
		/// can support all of the current Snarl API requests.
		public bool IsNewAPI
		{
			get
			{
				switch( transportName )
				{
					case "win32":
						// Win32 requests from transport version 5 on use the current API. An
						// unknown or empty transport name falls through to false.
						return TransportVersion > 4;

					case "gntp":		return false;

					case "snphttp":		return TransportVersion > 1;

					case "snp1":
					case "snp2":
					case "snp3":		return false;
					case "snp31":		return true;
				}

				// if we don't recognise it, assume it's old
				return false;
			}
		}

		//---------------------------------------------------------------------------------------

		/// Return the socket object (if any).
		public Socket Socket { get { return _socket; } }

		/// Called from the constructor to set the class member variables
		private void updateEndpointInfo( Socket socket, IPEndPoint endPoint )
		{
			_socket			= socket;
			_remoteEndpoint	= endPoint;

			_remoteComputerName	= "";
			_remoteIPAddress		= "";

			// The socket's remote endpoint is cast straight to IPEndPoint, so a socket whose
			// endpoint is of another type throws here.
			if( _remoteEndpoint == null && _socket != null ) _remoteEndpoint = ( IPEndPoint )_socket.RemoteEndPoint;
			if( _remoteEndpoint != null )
			{
				_remoteIPAddress = _remoteEndpoint.Address.ToString();

				// The host lookup runs on a background thread, so it never delays construction or
				// process exit. Until it finishes, RemoteComputerName falls back to the IP
				// address.
				Thread thread = new Thread( new ThreadStart( resolveHostnameWorker ) );
				thread.IsBackground = true;
				thread.Start();
			}
		}

		private void resolveHostnameWorker()
		{
			if( _remoteEndpoint != null )
			{
				// This is set to the address before the lookup, so a failed lookup or an "UNKNOWN"
				// reply still leaves a usable name.
				_remoteComputerName = _remoteEndpoint.Address.ToString();

				IPHostEntry entry = null;
				int tick	= Environment.TickCount;
				try
				{
					entry = Dns.GetHostEntry( _remoteEndpoint.Address );
					if( ( entry != null ) && ( entry.HostName != "UNKNOWN" ) ) _remoteComputerName = entry.HostName;
				}
				catch( SocketException ) { }
				catch( Exception ) { }
				tick = Environment.TickCount - tick;
			}
		}

		/// Set the current content as a forwarded request.
		public bool SetAsForward()
		{
			// Both fields are reset first, so calling this on a request without "source=" clears
			// any earlier forward state.
			_isForward	= false;
			_source		= "";

			string source = SafeGetValue( "source", "" );
			if( source == "" ) return false;

			_isForward	= true;
			_source		= source;

			return true;
		}

		/// Returns true when the request was sent from another hub (i.e. contains a
		/// source= filed)
		public bool IsForward { get { return _isForward; } }

		/// Return the "source=" field without any processing
		public string SourcePrivate { get { return SafeGetValue( "source", "" ); } }
	
		/// Return the sender's PID
		public int SenderPID { get { return _pid; } }


		//---------------------------------------------------------------------------------------

		/// Returns information about the IP endpoint if the request was recieved from the network
		/// Transport.
		public IPEndPoint RemoteEndpoint
		{
			get
			{
				IPEndPoint endPoint = _remoteEndpoint;
				// When no endpoint was stored, this falls back to the socket's endpoint each time
				// it is read.
				if( ( endPoint == null ) && ( _socket != null ) ) endPoint = ( IPEndPoint )_socket.RemoteEndPoint;

				return endPoint;
			}
		}

		public string RemoteIPAddress { get { return _remoteIPAddress; } }

		/// Return the computer name (if resolved) of the remote network peer.  If the name has not yet been
		/// resolved, this method returns the IP address instead.
		public string RemoteComputerName { get { return _remoteComputerName == "" ? _remoteIPAddress : _remoteComputerName; } }


		//---------------------------------------------------------------------------------------

		/// Returns the command part of the request
		public string Command { get { return _command.ToLower(); } }
		
		/// Overrides the existing command with a new one.  Does not change the version,
		/// so is only suitable for changing one "format" of command into another supported
		/// by the same API.
		public void SetCommand( string command ) { _command = command; }

		//---------------------------------------------------------------------------------------

		/// Return the "reply-to" field, originally there to support synchronous responses
		/// but now (assuming something has replaced the original Snarl.exe) can be used
		/// to indicate where asynchronous responses should be REPORTED to...
		public int ReplyTo
		{
			get
			{
				int pid = 0;
				string target = SafeGetValue( "reply-to", "" );

				// alt for <=v42
				if( target == "" ) target = SafeGetValue( "hwnd", "" );

				if( target != "" ) int.TryParse( target, out pid );

				return pid;
			}
		}

		/// Return the message we need to send back information to
		public int ReplyWith
		{
			get
			{
				int umsg = 0;

				// reply= was for v41-42 and umsg= for <40
				string id = SafeGetValue( "reply-with", "" );
				// The keys are tried in order: "reply-with", then "reply", then "umsg". The first
				// non-empty one wins, even if it does not parse.
				if( id == "" ) id = SafeGetValue( "reply", "" );
				if( id == "" ) id = SafeGetValue( "umsg", "" );
				if( id != "" ) int.TryParse( id, out umsg );

				return umsg;
			}
		}

		/// Return the contents of this request as a list
		public List<Entry> ContentUseWithCare { get { return _content; } }

		/// Updates the value of the corresponding entry in the internal list
		public void Update( string key, string value, bool addIfMissing = true )
		{
			// Only the first entry with this key is changed. When the key is missing, the new pair
			// goes through Add, so an empty value adds nothing.
			Entry res = _content.Find( r => r.Key == key );
			if( res != null ) res.Value = value;
			else if( addIfMissing ) this.Add( key, value );
		}

		/// Return the value for a given key or alt if missing
		public string SafeGetValue( string key, string alt = "" )
		{
			string value = alt;

			Entry entry = _content.Find( r => r.Key == key );
			if( entry != null ) value = entry.Value;

			return value;
		}

		/// Add an Entry to the request's item list
		public void Add( Entry entry )
		{
			if( entry != null )	this.Add( entry.Key, entry.Value );
		}

		/// Adds an entire list of key/value pairs to the request contnt
		public void Add( List<Entry> entries )
		{
			foreach( Entry entry in entries ) this.Add( entry.Key, entry.Value );
		}

		/// Add an Entry for a given key and value to the request's item list
		public void Add( string key, string value )
		{
			// An empty value is never stored, so optional builder arguments left as "" do not
			// appear in the output. A null value is not "" and is stored.
			if( value == "" ) return; // don't add empty entries

			Entry entry = new Entry( key, value );
			_content.Add( entry );
		}

		/// True if the request has content
		public bool HasContent { get { return _content.Count > 0; } }

		/// Return true if the request contains the given key
		public bool ContainsKey( string key )
		{
			Entry entry = _content.Find( r => r.Key == key );
			return entry != null;
		}

		/// Remove the given key if it exists in the content; return true when it is succesfully
		/// removed or false when it isn't found.  (Note: this is NOT if the key can't be removed;
		/// in that scenario an exception will be thrown.)
		public bool RemoveKey( string key )
		{
			bool removed = false;

			Entry entry = _content.Find( r => r.Key == key );
			if( entry != null )
			{
				// Only the first matching entry is removed, so with duplicate keys ContainsKey can
				// still be true afterwards.
				_content.Remove( entry );
				removed = true;
			}

			return removed;
		}

		//---------------------------------------------------------------------------------------

		/// Return the thread ID for the message
		public int Token
		{
			get
			{
				int token = 0;
				string t = SafeGetValue( "token", "" );
				int.TryParse( t, out token );

				return token;
			}
		}

		public string UID { get { return SafeGetValue( "uid", "" ); } }
		public string UIDOrToken
		{
			get
			{
				string uid = this.SafeGetValue( "uid", "" );
				// When "uid" is present it takes precedence over "token". A token of 0 or less is
				// treated as absent.
				if( uid != "" ) return "app-sig=" + this.AppSignature + "&uid=" + uid;
				if( this.Token > 0 ) return "token=" + this.Token.ToString();
				return "";
			}
		}
		//---------------------------------------------------------------------------------------

		/// Returns the socket or Win32-based Transport object for the listener that created
		/// the request.
		public Transport Transport { get { return _transport == null ? new Snarl50.Transports.TransportWin32() : _transport; } }


		//---------------------------------------------------------------------------------------
		// convenience members

		/// True when the request was sent across the network (i.e. has an endpoint)
		public bool IsNetworkBased { get { return ( _remoteEndpoint != null ); } }

		/// Returns "true" when the reply port was set to the special case "*".
		public bool EchoToSamePort { get { return SafeGetValue( "reply-port", "" ) == "*"; } }

		/// Returns the reply port as an integer; 0 if the value wasn't there or the
		/// value was illegal.
		public int ReplyPort
		{
			get
			{
				int port = 0;
				string p = SafeGetValue( "reply-port", "" );
				int.TryParse( p, out port );
				// A missing, non-numeric or out-of-range value gives 0. This includes "*", which
				// EchoToSamePort reports instead.
				if( port < 0 || port > 65535 ) port = 0;

				return port;
			}
		}
		public bool IsRemote
		{
			get
			{
				bool remote = false;
				// With no endpoint the request counts as local. Otherwise the address text is
				// compared against the local address list.
				if( _remoteEndpoint != null ) remote = !Melon.Network.GetLocalIPAddressList().Contains( _remoteEndpoint.Address.ToString() );

				return remote;
			}
		}

		public bool AppIdMissing { get { return string.IsNullOrEmpty( this.AppSignature ); } }
		public string AppSignature
		{
			get
			{
				string id = SafeGetValue( "app-sig", "" );
				// "id=" is the fallback for requests that have no "app-sig=".
				if( id == "" ) id = SafeGetValue( "id", "" );
				// GNTPScanner adds "GNTP-Forward" as the computer name, we test for
				// that (any any other "@" character) and failing it then it must bonafide
				// be a correct id
				if( ( id != "" ) && ( id.Contains( "@" ) ) ) id = "";

				return id;
			}
		}

		private string PrivateAppTitle
		{
			get
			{
				string title = SafeGetValue( "app-title" );
				if( title == "" ) title = SafeGetValue( "title" );

				return title;
			}
		}
		public string AppTitle
		{
			get
			{
				string title = this.PrivateAppTitle;
				if( title == "" )
				{
					// With no title, the signature is used instead, cut to the part after its
					// first '/'. For example, "publisher/app" gives "app".
					title = this.AppSignature;
					// remove the name from the path
					if( title.IndexOf( '@' ) > -1 )  title = title.Substring( 0, title.IndexOf( '@' ) );

					// remove the publisher from the path
					if( title.IndexOf( '/' ) > -1 )  title = title.Substring( title.IndexOf( '/' ) + 1 );
				}

				return title;
			}
		}

		public string EventId
		{
			// 4.1 sends id= in a notify
			// 4.2 sends id= in an addclass
			// 5.0 changes to class-id=
			get
			{
				string id = SafeGetValue( "event-id", "" );
				if( id == "" ) id = SafeGetValue( "class-id", "" );
				if( id == "" ) id = SafeGetValue( "class", "" );
				// The keys are tried from newest to oldest API naming, and the first non-empty one
				// wins.
				if( id == "" ) id = SafeGetValue( "id" );

				return id;
			}
			set
			{
				// The setter removes the first "event-id" and appends the new one at the end. It
				// bypasses Add, so an empty value is stored.
				Entry entry = _content.Find( r => r.Key == "event-id" );
				if( entry != null ) _content.Remove( entry );
				_content.Add( new Entry( "event-id", value ) );
			}
		}

		public string EventName { get { return ContainsKey( "class-name" ) ? SafeGetValue( "class-name" ) : SafeGetValue( "name" ); } }

		public string AuthTypeKeyAndSalt { get { return _hashTypeKeyAndSalt; } }

		/// <summary>
		/// Values are URL-decoded only when read, so '+' comes back as a space and '%xx' sequences
		/// are decoded.
		/// </summary>
		public string Title { get { return HttpUtility.UrlDecode( SafeGetValue( "title" ) ); } }
		public string Text { get { return HttpUtility.UrlDecode( SafeGetValue( "text" ) ); } }

		/// <summary>
		/// Title and text are tested after decoding, while the icon is tested as stored.
		/// </summary>
		public bool IsNull { get { return String.IsNullOrEmpty( this.Title ) && String.IsNullOrEmpty( this.Text ) && String.IsNullOrEmpty( this.SafeGetValue( "icon" ) ) ; } }

		/// Returns the requested duration; -1 if not present or not requested,
		/// 0 if "sticky".
		public int Duration
		{
			get
			{
				// by default, remain onscreen until actioned
				int duration = -1;

				// does the notification request have a specific duration set, or ask that it
				// remains "stickied"?
				if( ContainsKey( "duration" ) == true ) int.TryParse( SafeGetValue( "duration" ), out duration );
				else if( ContainsKey( "timeout" ) == true ) int.TryParse( SafeGetValue( "timeout" ), out duration );

				return duration;
			}
		}

		/// Sets the current notification as being "sticky" i.e. a duration of 0
		public void MakeSticky()
		{
			// An existing "timeout" is updated in place, so a request that used that key keeps it.
			// Otherwise "duration" is set or added.
			if( ContainsKey( "timeout" ) == true ) Update( "timeout", "0", false );
			else Update( "duration", "0", true );
		}

		/// Sets the priority for a notification.
		public void SetPriority( int priority )
		{
			Update( "priority", priority.ToString(), true );
		}

		/// If present, the priority setting for the notification
		public int Priority
		{
			get
			{
				string v = SafeGetValue( "priority", "" );
				if( v != "" )
				{
					// Named levels are case-sensitive and map to 2 down to -2. Any other value is
					// parsed as a number and clamped to -63..63, and an unparsable value gives 0.
					switch( v )
					{
						case "urgent": return 2;
						case "high": return 1;
						case "normal": return 0;
						case "low": return -1;
						case "adhoc": return -2;
					}
				}

				int pri = 0;
				if( int.TryParse( v, out pri ) == true )
				{
					if( pri > 63 ) pri = 63;
					else if( pri < -63 ) pri = -63;
				}

				return pri;
			}
		}

		public string Password { get { return SafeGetValue( "password", "" ); } }

		//---------------------------------------------------------------------------------------

		/// Convert the request to a Snarl version ONE-style "command?key=value&key=value" request string
		public override string ToString()
		{
			StringBuilder str = new StringBuilder();
			str.Append( _command );
			if( _content.Count > 0 )
			{
				str.Append( "?" );
				// Values are written exactly as stored, with no re-escaping. Entries appear in
				// insertion order, and duplicate keys are all written.
				foreach( Entry r in _content ) str.AppendFormat( "{0}={1}&", r.Key, r.Value );
			}

			return str.ToString().TrimEnd( '&' );
		}

		//2.0b - this was "key1=value1¬key2=value2 etc" and the ¬ sign seems to have got the
		//auto-format upset :) anyway, swap it for a simple & now...
		public string RawContent
		{
			get
			{
				StringBuilder str = new StringBuilder();
				if( _content.Count > 0 )
				foreach( Entry r in _content ) str.AppendFormat( "{0}={1}&", r.Key, r.Value );

				return str.ToString().TrimEnd( '&' );
			}
		}

		/// Note:  this replaces '&' with '/' in case the debug logging screws it up
		public string PrivateRawContent() { return this.ToString().Replace( '&', '/' ); }
	}

	//-------------------------------------------------------------------------------------------
	// Allow for strongly-typed building of Snarl requests.

	/// Simple interface to build Snarl 4+ commands
	public class RequestBuilder
	{
		private Request _req = null;

		// Construct the request for the given command
		public RequestBuilder( string command ) { _req = new Request( command ); }

		/// returns the final command (without app membership) as a string
		public override string ToString() { return _req.ToString(); }

		public Request request { get { return _req; } }
		
		// interface for building system messages

		///
		/// AddClass
		///
		/// Adds a new notification class for an app.  App must already be registered!  (New for 4.2)
		///
		public static Request AddEvent( string appSignature, string id, string name = "", string action = "", bool enabled = true, string password = "", string defaultTitle = "", string defaultText = "", string defaultIcon = "" )
		{
			// "enabled" is always sent as "1" or "0". The other arguments appear only when they
			// are non-empty.
			Request res = new Request( "addclass" );
			res.Add( "app-sig", appSignature );
			res.Add( "id", id );
			res.Add( "name", name );
			res.Add( "action", action );
			res.Add( "enabled", enabled ? "1" : "0" );
			res.Add( "password", password );
			res.Add( "title", defaultTitle );
			res.Add( "text", defaultText );
			res.Add( "icon", defaultIcon );

			return res;
		}

		///
		/// RemClass
		///
		/// Removes a class from an app; app must be registered.  Removing the last class
		/// will remove the data for the app from Snarl's database.  (New for 4.2)
		///
		public static Request DeleteEvent( string appSignature, string id, string password = "" )
		{
			Request res = new Request( "remclass" );
			res.Add( "app-sig", appSignature );
			res.Add( "id", id );
			res.Add( "password", password );

			return res;
		}

		/// Support EZ mode notification made _without_ an application trying to register eventId's first (New for 4.2)
		public static Request EZNotifyRequest( string title, string text, string icon = ".", string uid = "", string callback = "", string password = "" )
		{
			// we use NOTIFY in preference of SIMPLE only because it is supported on all versions of Snarl; 4.0+
			Request req = new Request( "notify" );

			req.Add( "title", title );
			req.Add( "text", text );
			// The default icon "." is non-empty, so an icon is sent unless "" is passed.
			req.Add( "icon", icon );
			req.Add( "uid", uid );
			req.Add( "callback", callback );
			req.Add( "password", password );

			return req;
		}

		///
		/// Notify
		///
		/// Request a notification for an application and its class.  This can be done on a registered or
		/// unregistered application, in which case simple notification is used with no actions etc.  OR
		/// it can be on a registered application and defined class.  Remember, a class can only be defined
		/// on a prior-registered application!  The signature is "app@computer" where app is the application name
		/// on the computer or just "some-computer/app" on non-Windows platforms where the "@computer" syntax
		/// is invalid.
		///
		public static Request Notify( string appSignature, string eventId, string password, string title, string text, string icon )
		{
			return Notify( appSignature, eventId, password, title, text, icon, "" );
		}

		public static Request Notify( string appSignature, string eventId, string password, string title, string text, string icon, string uid )
		{
			return Notify( appSignature, eventId, password, title, text, icon, uid, "" );
		}

		public static Request Notify( string appSignature, string eventId, string password, string title, string text, string icon, string uid, string callback )
		{
			Request rq = new Request( "notify" );
			rq.Add( "app-sig", appSignature );
			rq.Add( "event-id", eventId );
			rq.Add( "password", password );
			rq.Add( "title", title );
			rq.Add( "text", text );
			rq.Add( "icon", icon );
			rq.Add( "uid", uid );
			rq.Add( "callback", callback );

			return rq;
		}

		public static Request Notify( App app, string eventId, string title, string text, string icon, string uid, string callback )
		{
			// A null app gives a null request rather than an exception.
			if( app == null ) return null;

			return Notify( app.Signature, eventId, app.Password, title, text, icon, uid, callback );
		}

	}
}
