/*
 * Broadcasts an SNPD discovery datagram over UDP and gathers the replies that arrive within a time
 * window. Start binds a reply socket, starts a background listener thread, broadcasts "SNPD/1.0
 * DISCOVER" to port 9523 and arms a one-shot timer. The listener checks each datagram's framing
 * with isValidResponse, parses its JSON body with decodeReply, adds accepted replies to a shared
 * list and raises OnDiscoverReply for each. When the timer fires, the listen flag is cleared and
 * OnDiscoveryComplete receives that list; Stop can end the session earlier.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Timers;
using syvodex;

// implementation of the Snarl Peering discovery protocol

namespace syvodex.ServiceDiscovery
{
	/// <summary>
	/// Host section of a discovery reply, filled by Json.NET from the reply's "host" object.
	/// </summary>
	public class SnpdHostInfo
	{
		public string		Hostname		= "";
		public string		Fqdn			= "";
		public string		ServerName		= "";
		public string		OperatingSystem	= "";
		public int			ApiVersion		= 0;
		
		public SnpdHostInfo( string hostname, string fqdn, string serverName, string operatingSystem, int apiVersion )
		{
			Hostname		= hostname;
			Fqdn			= fqdn;
			ServerName		= serverName;
			OperatingSystem	= operatingSystem;
			ApiVersion		= apiVersion;
		}
	}

	//---------------------------------------------------------------------------------------
	
	public class SnpdNetworkService
	{
		public SnpdNetworkServiceTypes		Type		= 0;
		public string						Protocol	= "";
		public string						IpAddress	= "";
		public int							Port		= 0;
		public SnpdNetworkServiceFlags		Flags		= SnpdNetworkServiceFlags.None;

		public SnpdNetworkService()
		{
		}
		
		public SnpdNetworkService( SnpdNetworkServiceTypes type, string protocol, string ipAddress, int port, SnpdNetworkServiceFlags flags = SnpdNetworkServiceFlags.None )
		{
			Type		= type;
			IpAddress	= ipAddress;
			Protocol	= protocol;
			Port		= port;
			Flags		= flags;
		}

		/// <summary>
		/// endPoint must not be null; its address is stored as text and its port copied.
		/// </summary>
		public SnpdNetworkService( SnpdNetworkServiceTypes type, string protocol, IPEndPoint endPoint, SnpdNetworkServiceFlags flags = SnpdNetworkServiceFlags.None )
		{
			Type		= type;
			Protocol	= protocol;
			Flags		= flags;
			IpAddress	= endPoint.Address.ToString();
			Port		= endPoint.Port;
		}
	}

	//---------------------------------------------------------------------------------------

	public class SnpdDiscoveryInfo
	{
		public SnpdHostInfo					HostInfo	= null;
		public List<SnpdNetworkService>		Services	= new List<SnpdNetworkService>();
	}

	//---------------------------------------------------------------------------------------

	public class SnpdDiscover
	{
		public delegate void DiscoverReply( SnpdDiscoveryInfo response );
		public event DiscoverReply OnDiscoverReply = null;

		public delegate void DiscoveryComplete( List<SnpdDiscoveryInfo> responses );
		public event DiscoveryComplete OnDiscoveryComplete = null;

		private Socket							_listener	= null;
		private bool							_listen		= false;
		private System.Timers.Timer				_timer		= null;
		private List<SnpdDiscoveryInfo>			_info		= null;

		///
		/// Start
		///
		/// timeToWait - in milliseconds larger than 2000.
		public void Start( int timeToWait, int replyPort = 9524 )
		{
			// A second Start during a running session is ignored; _listen is also the listener
			// thread's run flag.
			if( _listen == true ) return;
			_listen = true;

			_listener = new Socket( AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp );
			// Replies come back to replyPort on any local interface, while the request itself goes
			// to 9523.
			_listener.Bind( new IPEndPoint( IPAddress.Any, replyPort ) );
			Thread thread = new Thread(new ThreadStart(listenWorker));
			thread.IsBackground = true;
			thread.Start();
			
			/// receiving machines will learn about the port they should respond to when
			/// they receive this message so we don't need to worry about specifying it
			/// in the actual request.
			_info = new List<SnpdDiscoveryInfo>();
			Socket send = new Socket( AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp );
			send.EnableBroadcast = true;
			// Broadcasting needs EnableBroadcast; Connect fixes the destination so Send takes no
			// address.
			send.Connect( new IPEndPoint( IPAddress.Broadcast, 9523 ) );
			send.Send( ASCIIEncoding.UTF8.GetBytes( "SNPD/1.0 DISCOVER\r\nEND\r\n" ) );

			// AutoReset false makes the timer fire once, after timeToWait milliseconds.
			_timer			= new System.Timers.Timer( timeToWait );
			_timer.AutoReset = false;
			_timer.Elapsed	+= new System.Timers.ElapsedEventHandler( timer_Elapsed );
			_timer.Start();
		}
		/// <summary>
		/// Clearing _listen ends the worker loop, and closing the socket makes a pending socket
		/// call throw ObjectDisposedException, which the worker catches. OnDiscoveryComplete is not
		/// raised on this path.
		/// </summary>
		public void Stop()
		{
			if( _timer != null ) _timer.Stop();
			_timer = null;
			_listen = false;
			if( _listener != null ) _listener.Close();
		}
		/// <summary>
		/// Runs on a timer thread; the worker sees _listen cleared, leaves its loop and closes the
		/// socket itself.
		/// </summary>
		private void timer_Elapsed( object sender, ElapsedEventArgs e )
		{
			_listen = false;
			_timer = null;

			if( OnDiscoveryComplete != null ) OnDiscoveryComplete( _info );
		}

		private void listenWorker()
		{
			try
			{
				while( _listen == true )
				{
					// Polls Available instead of blocking, so the loop rechecks _listen on each
					// pass; the buffer sized to Available takes one datagram.
					int size = _listener.Available;
					if( size > 0 )
					{
						EndPoint sender = new IPEndPoint( IPAddress.Any, 0 );

						byte[] data = new byte[ size ];
						size = _listener.ReceiveFrom( data, 0, size, SocketFlags.None, ref sender );
						string rawString = ASCIIEncoding.UTF8.GetString( data, 0, size );

						string content = "";
						if( isValidResponse( rawString, out content ) == true )
						{
							SnpdDiscoveryInfo response;
							if( decodeReply( content, out response ) == true )
							{
								_info.Add( response );
								if( OnDiscoverReply != null ) OnDiscoverReply( response );
							}
						}
					}
				}
			}
			// Stop closed the socket while it was polled
			catch( ObjectDisposedException ) { }

			// shutdown receiver
			_listener.Close();
		}

		/// <summary>
		/// Accepts text that splits on CRLF into at least three non-empty lines, the first
		/// "SNPD/1.0 SERVICES" and the last "END". For "SNPD/1.0 SERVICES\r\n{...}\r\nEND\r\n",
		/// content becomes "{...}\r\n".
		/// </summary>
		private bool isValidResponse( string data, out string content )
		{
			content	= "";

			List<string> lines = data.Split( new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries ).ToList();
			if( lines.Count < 3 ) return false;

			/// last one should be "END"
			if( lines[ lines.Count - 1 ] != "END" ) return false;

			/// first one contains the proto version and command
			if( !lines[ 0 ].StartsWith( "SNPD/1.0" ) ) return false;

			string[] protocolParts = lines[ 0 ].Split( ' ' );
			// Exactly two space-separated tokens are required, so extra text on the first line
			// rejects the reply.
			if( protocolParts.Length != 2 ) return false;
			
			string serviceName = protocolParts[ 1 ];
			if( serviceName != "SERVICES" ) return false;

			// Removing the header and "END" leaves only the middle lines, which are rejoined with
			// CRLF as the JSON body.
			lines.RemoveAt( 0 );
			lines.RemoveAt( lines.Count - 1 );

			StringBuilder json = new StringBuilder();
			foreach( string s in lines )
				json.AppendFormat( "{0}\r\n", s );

			content = json.ToString();

			return true;
		}

		/// <summary>
		/// Both "host" and "services" must be present, and any parse or deserialization failure
		/// rejects the whole reply. A service with no port, address or protocol is only dropped.
		/// The reply is accepted only with a non-empty Hostname and at least one remaining service.
		/// </summary>
		private bool decodeReply( string content, out SnpdDiscoveryInfo info )
		{
			info = null;

			Newtonsoft.Json.Linq.JObject json;
			try { json = Newtonsoft.Json.Linq.JObject.Parse( content ); }
			catch( Exception ) { return false; }

			SnpdDiscoveryInfo res = new SnpdDiscoveryInfo();

			Newtonsoft.Json.Linq.JToken token = json[ "host" ];
			if( token != null )
			{
				try { res.HostInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<SnpdHostInfo>( token.ToString() ); }
				catch( Exception ) { return false; }
			}
			else return false;

			token = json[ "services" ];
			if( token != null )
			{
				Newtonsoft.Json.Linq.JArray services;
				// If "services" is not a JSON array, the cast throws and the reply is rejected.
				try { services = (Newtonsoft.Json.Linq.JArray)token; }
				catch( Exception ) { return false; }

				foreach( Newtonsoft.Json.Linq.JToken o in services )
				{
					try
					{
						SnpdNetworkService service = Newtonsoft.Json.JsonConvert.DeserializeObject<SnpdNetworkService>( o.ToString() );
						if( service.Port > 0 && service.IpAddress != "" && service.Protocol != "" ) res.Services.Add( service );
					}
					catch( Exception ) { return false; }
				}
			}
			else return false;

			if( res.HostInfo != null && res.HostInfo.Hostname != "" && res.Services.Count > 0 ) { info = res; return true; }

			return false;
		}
	}
}
