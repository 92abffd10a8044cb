using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SnarlShared;
using Melon;
using Melon.Crypto;
using SnarlSupport;
using syvodex.ServiceDiscovery;

namespace Snarl50
{
	/// <summary>
	/// Describes a listening instance of a transport that Snarl will wait for incoming messages on, using a transport with which it will attempt to ascertain the intention of each message
	/// </summary>
	public class Listener
	{
		#region "Private stuff"
		/// <summary>
		/// This is the thing where we store all our settings for this particular listener
		/// </summary>
		private ListenerSettingsPack _settingsPack;

		/// <summary>
		/// Are we the internal Windows listener?
		/// </summary>
		private bool _isWin32BuiltIn = false;

		/// <summary>
		/// The TcpListener object
		/// </summary>
		private TcpListener _tcpListener;

		/// <summary>
		/// Flag that controls the listening thread
		/// </summary>
		private bool _keepListening = false;

		/// <summary>
		/// Number of connections handled
		/// </summary>
		private int _connectionsHandled = 0;

		/// <summary>
		/// The last client that connected, or null if none yet
		/// </summary>
		private IPEndPoint _lastClient = null;

		/// <summary>
		/// The time of the last connection
		/// </summary>
		private DateTime _lastConnection;

		/// <summary>
		/// Transport object for handling messages
		/// </summary>
		private Transport _transport = new Transport();
		#endregion

		#region "Constructors and other initialisation"
		/// <summary>
		/// Initialise a new listener with the given transport. DO NOT call this with the transport that was defined in Snarl's settings as it won't do what you expect; it's only used for the internal Windows listener
		/// </summary>
		/// <param name="transport">Transport selected for this listener</param>
		public Listener(Transport transport, bool isWin32)
		{
			// Used for the built-in listener: the pack is never added to the master settings or
			// saved, and it starts enabled only when isWin32 is true.
			_transport = transport;
			_isWin32BuiltIn = isWin32;
			_settingsPack = new ListenerSettingsPack();
			_settingsPack.Enabled = isWin32;
			_settingsPack.Guid = System.Guid.NewGuid().ToString();
		}

		/// <summary>
		/// Initialise a new listener
		/// </summary>
		public Listener() :
			this(System.Guid.NewGuid().ToString())
		{
		}

		/// <summary>
		/// Initialise an existing listener instance
		/// </summary>
		/// <param name="guid">GUID</param>
		public Listener(string guid)
		{
			// An unknown GUID creates and saves a new pack; its transport stays the
			// field-initialiser default until a protocol is set.
			this._settingsPack = SnarlGlobals.MasterSettings.Network.Listeners.Find(r => r.Guid == guid);

			// did we get some settings?
			if (this._settingsPack == null)
			{
				// no... create a new settings pack
				this._settingsPack = new ListenerSettingsPack();
				this._settingsPack.Guid = guid;

				// add it to the global list
				SnarlGlobals.MasterSettings.Network.Listeners.Add(this._settingsPack);

				// save the settings
				SnarlGlobals.WriteSettings();
			}
			else
			{
				// yes... select the transport
				setTransport();
			}
		}

		/// <summary>
		/// The unique identifier for this listener
		/// </summary>
		public string Guid
		{
			get { return this._settingsPack.Guid; }
		}

		/// <summary>
		/// Returns the port we're supposed to be listening on
		/// </summary>
		public int Port
		{
			get
			{
				// Returns -1 for the built-in listener, which IsValid accepts before reaching the
				// Port > 0 check.
				return this._isWin32BuiltIn ? -1 : this._settingsPack.Port;
			}
		}

		/// <summary>
		/// Return our Transport instance
		/// </summary>
		public Transport Transport
		{
			get { return this._transport; }
		}

		/// <summary>
		/// Should we only allow secure connections?
		/// </summary>
		public bool UseSecureConnection
		{
			get
			{
				return this._settingsPack.RequireSecureConnection;
			}
		}

		/// <summary>
		/// Set the transport for this listener
		/// </summary>
		private void setTransport()
		{
			// GetTransport can hand back null through the out parameter; the fallback below keeps
			// _transport non-null after this call.
			SnarlGlobals.NetworkRoster.GetTransport(this._settingsPack.Protocol, out _transport);
			// did we find a transport OK?
			if (_transport == null)
			{
				// no - use the 'null' transport
				_transport = new Transport();
			}
		}

		/// <summary>
		/// Is this listener configuration valid? If not then it won't be started
		/// </summary>
		public bool IsValid
		{
			get
			{
				if (this._isWin32BuiltIn) return true; // internal listener is ALWAYS valid!

				/* listener is invalid if
				 * - no GUID set (should never happen)
				 * - no transport selected
				 * - no port number set (only if transport requires one -- we assume it does as let's face it how many custom transports won't use ports?
				 */
				if (this._transport == null) return false;
				// A transport named "null" counts as none selected, and a port of zero or less is
				// invalid.
				return this.Guid != "" && this._transport.Name != "null" && this.Port > 0;
			}
		}

		private bool isPasswordProtected
		{
			get
			{
				return !String.IsNullOrEmpty(this._settingsPack.Password);
			}
		}

		private bool allowSubscriptions
		{
			get
			{
				// Always true, so AsNetworkService always advertises Subscriptions; the configured
				// AllowSubscriptions is read from the settings pack directly.
				return true;
			}
		}

		private bool allowForwards
		{
			get { return this._settingsPack.AllowForwards; }
		}

		private string cfgPassword
		{
			get
			{
				// Stored protected and unprotected on each read; an empty stored password is
				// returned as "".
				string s = this._settingsPack.Password;
				if (s != "")
				{
					s = CryptoHelpers.UnprotectString(s);
				}
				return s;
			}
		}

		/// <summary>
		/// Get or set whether this listener is enabled
		/// </summary>
		public bool Enabled
		{
			get { return this._settingsPack.Enabled; }
			set
			{
				// Assigning the current value does nothing, not even a save.
				if (value != this._settingsPack.Enabled)
				{
					if (value)
					{
						// The new state is stored and saved only if start or stop succeeded.
						if (!start())
						{
							return;
						}
					}
					else
					{
						if (!stop())
						{
							return;
						}
					}
					this._settingsPack.Enabled = value;
					SnarlGlobals.WriteSettings();
				}
			}
		}

		/// <summary>
		/// Return the listener name
		/// </summary>
		public string Name
		{
			get
			{
				string s = (this._isWin32BuiltIn) ? "Built-in listener" : this._settingsPack.Name;
				return (s == "") ? "(None)" : s;
			}
		}

		/// <summary>
		/// Returns whether this listener is actually listening for connections.
		/// If the listener is disabled this should always return false; If it's
		/// not the status remains unchanged.
		/// </summary>
		public bool IsListening
		{
			get
			{
				// True for the built-in listener whenever it is valid; for others it follows
				// _keepListening, which only the TCP path sets.
				return !this.IsValid ? false :
					this._isWin32BuiltIn ? true : 
						this._keepListening;
			}
		}
		#endregion

		#region "Management console HTML outputs"
		/// <summary>
		/// Return the page for editing this listener's settings
		/// </summary>
		/// <param name="uri">URI</param>
		/// <returns>String</returns>
		public HtmlContent MgmtEditPage(Melon.WebHttpUtility.Uri uri)
		{
			StringBuilder sb = new StringBuilder();

			sb.Append("<h2>Edit Listener</h2>");
			sb.Append("<center><table>");

			if (!this.IsValid)
			{
				sb.Append("<tr><td class='c'><img src='/img/warning.png'>&nbsp;<b>One or more settings are invalid or not configured.</b></td></tr>");
			}

			sb.AppendFormat("<form action='{0}/update'>", uri.BreadcrumbTrail);
			sb.Append("<tr><th>Details</th></tr>");
			sb.Append(HtmlHelpers.Mk2.Text("name", "Name", this.Name, "", 10));
			if (!this._isWin32BuiltIn)
			{
				sb.Append(HtmlHelpers.Mk2.Number("port", "Port", this._settingsPack.Port, "If left at zero, the default port for the protocol will be used.", 10));
				sb.Append(HtmlHelpers.Mk2.List("protocol", "Protocol", SnarlGlobals.NetworkRoster.GetFormattedTransportsList(TransportFlags.AllFeatures, true), this._transport.Name.ToLower(),
					""));
				// Shows the literal "password" placeholder, never the stored value.
				sb.Append(HtmlHelpers.Mk2.Password("password", "Password", this._settingsPack.Password == "" ? "" : "password", "Setting a password will limit connecting clients to only those who also know the same password.",
					10));

				sb.Append("<tr><th>Options</th></tr>");
				sb.Append(HtmlHelpers.Mk2.Checkbox("use_secure_connection", "Require secure connection?", this._settingsPack.RequireSecureConnection, ""));
				sb.Append(HtmlHelpers.Mk2.Checkbox("allow_forwards", "Allow forwarded notifications?", this._settingsPack.AllowForwards, ""));
			}

			sb.Append("<tr><th>Subscriptions</th></tr>");
			sb.Append(HtmlHelpers.Mk2.Checkbox("allow_subscriptions", "Allow subscriptions?", this._settingsPack.AllowSubscriptions, ""));
			sb.Append(HtmlHelpers.Mk2.Checkbox("notify_when_subscribed", "Notify when computers subscribe?", this._settingsPack.NotifyWhenComputersSubscribe, ""));
			sb.Append(HtmlHelpers.Mk2.Checkbox("notify_when_unsubscribed", "Notify when computers unsubscribe?", this._settingsPack.NotifyWhenComputersUnsubscribe, ""));
			sb.Append("<tr><td class='c'><input type='submit' value='Save'></td></tr>");
			sb.Append("</form>");
			sb.Append("<tr><td>&nbsp;</td></tr>");
			if (!SnarlGlobals.Env.Admin.InhibitDeletingNetworkItems)
			{
				sb.AppendFormat("<tr><td class='warn'>[ <a href='{0}/delete'>Delete</a> ]</td></tr>", uri.BreadcrumbTrail);
			}

			sb.Append("</table></center>");

			return new HtmlContent(sb.ToString(), "", HtmlContent.HttpStatusCodes.Success);
		}

		private string adminType
		{
			get
			{
				List<string> types = new List<string>();
				if (isPasswordProtected) { types.Add("secure"); }
				if (!this._settingsPack.AllowForwards) { types.Add("no forwarded notifications"); }
				if (!this._settingsPack.AllowSubscriptions) { types.Add("no subscriptions"); }
				StringBuilder sb = new StringBuilder();
				if (types.Count > 0)
				{
					sb.Append("<b>");
					foreach (string s in types)
					{
						// The first entry is capitalised and ", " follows all but the last;
						// "secure" and "no subscriptions" give "Secure, no subscriptions".
						// Comparing by value works because the entries are distinct.
						sb.AppendFormat("{0}{1}", s == types.First() ? Formatting.Capitalise(s, false) : s, s == types.Last() ? "" : ", ");  //%1 %2(if needed)
					}
					sb.Append("</b>");
				}

				return sb.ToString();
			}
		}

		private string adminOptions
		{
			get
			{
				// Invalid listeners get no Enable or Disable link.
				if (!this.IsValid) return "";
				StringBuilder sb = new StringBuilder();
				if (!this.Enabled)
				{
					sb.Append("[ <a href='/network/listeners/" + this.Guid + "/enable'>Enable</a> ]");
				}
				else
				{
					sb.Append("[ <a href='/network/listeners/" + this.Guid + "/disable'>Disable</a> ]");
				}

				return sb.ToString();
			}
		}

		private string mgmtIcon
		{
			get
			{
				string s = (this.IsValid) ? "/imx/" + this._transport.Icon : "/img/unknown.png";
				return String.Format("<img src='{0}' width='48' height='48'>", s);
			}
		}

		/// <summary>
		/// Return the admin console summary information for this listener
		/// </summary>
		public string MgmtSummary
		{
			get
			{
				StringBuilder sb = new StringBuilder();

				sb.AppendFormat("<tr><th colspan='2'><a href='/network/listeners/{0}/edit'>{1}</a></th></tr>", this.Guid, this.Name);
				sb.Append("<tr>");
				sb.AppendFormat("<td class='big' align='center' nowrap width='60px'><a href='/network/listeners/{0}/edit'>{1}</a></td>", this.Guid, this.mgmtIcon);
				sb.Append("<td class='big'>");
				if (this.IsValid)
				{
					sb.AppendFormat("{0}", this._transport.Protocol);
					if (!this._isWin32BuiltIn)
					{
						sb.AppendFormat(" on port {0}<br>", this._settingsPack.Port.ToString());
					}
					else
					{
						sb.Append("<br>");
					}
					string adminType = this.adminType;
					if (!String.IsNullOrEmpty(adminType)) sb.AppendFormat("{0}<br>", adminType);
					sb.Append("<br>");
				}
				sb.AppendFormat("<b>{0}</b> {1}", this.adminStatus, this.adminOptions);
				sb.Append("</td>");
				sb.Append("</tr>");

				return sb.ToString();
			}
		}

		private ListenerStatus status
		{
			get
			{
				// Invalid outranks Disabled, and custom transports report their own status before
				// IsListening is consulted.
				if (!this.IsValid) return ListenerStatus.Invalid;
				if (!this.Enabled) return ListenerStatus.Disabled;

				if (this._transport.Flags.HasFlag(TransportFlags.CustomTransport)) return this._transport.Status(this);
				if (!this.IsListening) return ListenerStatus.NotRunning;

				return ListenerStatus.Ok;
			}
		}

		/// <summary>
		/// Return the administrative status of this listener
		/// </summary>
		private string adminStatus
		{
			get
			{
				switch (this.status)
				{
					case ListenerStatus.Disabled: return "<font class='warn'>Disabled</font>";
					case ListenerStatus.Invalid: return "<font class='bad'>Not configured</font>";
					case ListenerStatus.Limited: return "<font class='warn'>Local only</font>";
					case ListenerStatus.NotRunning: return "<font class='bad'>Not listening</font>";
					case ListenerStatus.Ok: return "<font class='ok'>Listening</font>";
				}
				// Any status without a case, including ones a custom transport returns, shows as
				// Unknown.
				return "<font class='bad'>Unknown</font>";
			}
		}

		/// <summary>
		/// Update the settings pack with new contents from the admin console
		/// </summary>
		/// <param name="uri">URI</param>
		/// <returns>HtmlContent</returns>
		public HtmlContent UpdateSettings(Melon.WebHttpUtility.Uri uri)
		{
			// Captured before the query is applied so the transport is reset only when port or
			// protocol actually changed.
			int oldPort = this._settingsPack.Port;
			string oldProtocol = this._settingsPack.Protocol;

			// loop through all supplied query variables
			foreach (KeyValuePair<string, string> kvp in uri.Query)
			{
				string s = System.Web.HttpUtility.UrlDecode(kvp.Value);
				switch (kvp.Key)
				{
					// Only the stored flag changes here; the socket is not started or stopped.
					case "enabled": this._settingsPack.Enabled = s.StringToBool(); break;

					case "name": this._settingsPack.Name = s; break;
					case "port": this._settingsPack.Port = s.StringToNumber(0); break;
					case "protocol": this._settingsPack.Protocol = s; break;
					case "allow_forwards":
						this._settingsPack.AllowForwards = s.StringToBool();
						break;
					case "allow_subscriptions":
						this._settingsPack.AllowSubscriptions = s.StringToBool();
						break;
					case "use_secure_connection":
						this._settingsPack.RequireSecureConnection = s.StringToBool();
						break;
					case "notify_when_subscribed":
						this._settingsPack.NotifyWhenComputersSubscribe = s.StringToBool();
						break;
					case "notify_when_unsubscribed":
						this._settingsPack.NotifyWhenComputersUnsubscribe = s.StringToBool();
						break;
					case "password":
						// "password" is the placeholder MgmtEditPage shows for an existing
						// password, so submitting it keeps the stored one; "" clears it.
						if (s != "password")
						{
							if (s == "")
							{
								_settingsPack.Password = "";
							}
							else
							{
								// Stored protected; cfgPassword reverses this whenever keys are
								// checked.
								_settingsPack.Password = CryptoHelpers.ProtectString(s);
							}
						}
						break;
				}
			}

			// get the default port for the selected transport and apply it if required.
			if (this._settingsPack.Port == 0)
			{
				// Port 0 means the protocol default; for any protocol not listed it stays 0 and
				// IsValid then fails.
				switch (this._settingsPack.Protocol)
				{
					case "snp31": 
						// Uses the secure flag already applied by the loop above: 9431 when
						// secure, 9731 otherwise.
						_settingsPack.Port = this._settingsPack.RequireSecureConnection ? 9431 : 9731;
						break;
					case "gntp":
						_settingsPack.Port = 23053;
						break;
					case "snp1":
					case "snp2":
					case "snp3":
						_settingsPack.Port = 9887;
						break;
				}
			}

			// Saved before the reset, so the new port and protocol are stored even if restarting
			// fails.
			SnarlGlobals.WriteSettings();

			// reset the transport if port or protocol changed
			if ((this._settingsPack.Port != oldPort) || (this._settingsPack.Protocol != oldProtocol))
			{
				resetTransport();
			}

			return new HtmlContent("<h2>Saving changes...</h2>", Melon.FilesAndFolders.StripFilename(uri.BreadcrumbTrail), HtmlContent.HttpStatusCodes.Success);
		}
		#endregion

		/// <summary>
		/// Tell the listener to reset the transport and listen on the new port/protocol
		/// </summary>
		private void resetTransport()
		{
			// Stops under the old transport first, since stop() picks the custom or TCP path from
			// _transport.
			if (this.Enabled)
			{
				stop();
			}

			setTransport();

			// start() builds a fresh TcpListener; the old worker sees the swap and exits.
			if (this.Enabled)
			{
				start();
			}
		}

		#region "TCP/IP stuff"
		/// <summary>
		/// Listening worker thread
		/// </summary>
		private void listenerWorker()
		{
			// a restart gives _tcpListener a new listener, which is not this worker's to stop
			TcpListener listener = _tcpListener;
			// The condition is only re-checked after AcceptTcpClient returns or throws, so stop()
			// has to close the socket for this thread to see _keepListening go false.
			while (_keepListening && listener == _tcpListener)
			{
				TcpClient client = null;
				try
				{
					// Blocks until a client connects; Stop() makes it throw, which leaves client
					// null.
					client = listener.AcceptTcpClient();
				}
				catch (Exception)
				{
					// most probably a 'host reset' exception as the
					// _tcpListener.Stop() is called
				}

				if (client != null)
				{
					// Start a new thread for each client
					_connectionsHandled++;
					// Only the accept thread writes these; client threads never touch them.
					_lastConnection = DateTime.Now;
					_lastClient = client.Client.RemoteEndPoint as IPEndPoint;

					// One background thread per client, so open connections never keep the process
					// alive at exit.
					Thread clientThread = new Thread(new ParameterizedThreadStart(connectionHandler));
					clientThread.IsBackground = true;
					clientThread.Start(client);
				}
			}
			listener.Stop();
		}

		/// <summary>
		/// Connection handler
		/// </summary>
		/// <param name="tcpClient">TcpClient object</param>
		private void connectionHandler(object tcpClient)
		{
			bool keepChecking = true;
			// NB: using System.Net.Sockets.TcpClient rather than the MelonLib one here!
			TcpClient client = tcpClient as TcpClient;
			NetworkStream stream = client.GetStream();

			byte[] buffer = new byte[4096];
			// a character split between two reads is kept until its last byte comes
			Decoder decoder = Encoding.UTF8.GetDecoder();
			// Each pass handles one message; a stop is only noticed between messages, not during a
			// blocked read.
			while (keepChecking && _keepListening)
			{
				// read the message
				string message = "";
				int bytes;

				// Reads until the transport recognises a complete message; a zero-byte read from a
				// closed peer or a read error keeps whatever arrived so far.
				while (!_transport.GotMessageEnd(message))
				{
					try
					{
						bytes = stream.Read(buffer, 0, buffer.Length);
						if (bytes == 0)
						{
							break;
						}
						// GetMaxCharCount sizes the array for the worst case; only the count
						// returned by GetChars is appended.
						char[] chars = new char[Encoding.UTF8.GetMaxCharCount(bytes)];
						message = message + new string(chars, 0, decoder.GetChars(buffer, 0, bytes, chars, 0));
					}
					catch (Exception)
					{
						break;
					}
				}

				// break out of the loop if there are no more messages
				if (message == "") break;

				// An empty result means no reply is due, and the else branch then closes the
				// connection.
				string result = decodeMessage(message, client.Client);

				if (result != "")
				{
					// respond to request
					byte[] sendBuffer = Encoding.UTF8.GetBytes(result);
					// Send failures are swallowed; the loop then tries to read the next message
					// from the same stream.
					try { 
						stream.Write(sendBuffer, 0, sendBuffer.Length); }
					catch { }

					// should we close the communication after this send?
					if (_transport.Flags.HasFlag(TransportFlags.CloseAfterSend)) keepChecking = false;
				}
				else
				{
					// was an ACK so close the communication now
					keepChecking = false;
				}

				// Pauses 100 ms between messages on a connection that stays open.
				Thread.Sleep(100);
			}
			client.Close();
		}
		#endregion

		#region "Startup/shutdown"
		/// <summary>
		/// Called from Main when Snarl starts
		/// </summary>
		public void Run()
		{
			if (this.Enabled)
			{
				start();
			}
		}

		private bool start()
		{
			// An invalid listener never binds; returning false leaves Enabled unchanged.
			if (!this.IsValid)
			{
				return false;
			}

			// The built-in listener has no socket; it reports success so Enabled can be stored.
			if (this._isWin32BuiltIn)
			{
				return true;
			}

			// Custom transports handle their own connections, and the TCP path below is skipped.
			if (_transport.Flags.HasFlag(TransportFlags.CustomTransport))
			{
				return _transport.AddListener(this);
			}
			else
			{
				// create the Tcp listener
				_tcpListener = new TcpListener(new IPEndPoint(IPAddress.Any, this._settingsPack.Port));
				try
				{
					_tcpListener.Start();
				}
				catch (SocketException)
				{
					// Nulled so AsNetworkService and consoleDetail report no socket for a start
					// that failed.
					_tcpListener = null;
					return false;
				}
				catch (Exception)
				{
					_tcpListener = null;
					return false;
				}
				// Set after Start succeeds and before the worker runs, since the worker exits at
				// once if it reads false.
				_keepListening = true;

				Thread listenThread = new Thread(new ThreadStart(listenerWorker));

				listenThread.IsBackground = true;
				listenThread.Start();
			}

			return true;
		}

		/// <summary>
		/// Called by Main when Snarl exits
		/// </summary>
		public void Quit()
		{
			if (this.Enabled)
			{
				stop();
			}
		}

		private bool stop()
		{
			// An invalid listener returns false, so disabling it through Enabled leaves the stored
			// flag set.
			if (!this.IsValid)
			{
				return false;
			}

			// The branch taken depends on the current _transport, so resetTransport must call stop
			// before setTransport replaces it.
			if (_transport.Flags.HasFlag(TransportFlags.CustomTransport))
			{
				_transport.RemListener(this);
			}
			else
			{
				if (!this._isWin32BuiltIn)
				{
					// Cleared before Stop() so the worker, woken by the exception from
					// AcceptTcpClient, leaves its loop instead of accepting again.
					_keepListening = false;
					if (_tcpListener != null)
					{
						_tcpListener.Stop();
						// Gives the worker time to exit; _tcpListener itself stays set.
						Thread.Sleep(100);
					}
				}
			}
			return true;
		}
		#endregion

		#region "Message processing"
		/// <summary>
		/// Decode an incoming message
		/// </summary>
		/// <param name="content">Request message</param>
		/// <param name="socket">ref: Socket for comms</param>
		/// <returns>Response message or empty string if none</returns>
		private string decodeMessage(string content, System.Net.Sockets.Socket socket)
		{
			if (!this.Enabled)
			{
				return _transport.CreateMessage(MessageTypes.FailureResponse, new MessageContent(SnarlStatusCodes.AccessDenied));
			}

			DecodedMessage dm = _transport.DecodeMessage(new MessageInfo(MessageTypes.Request, content, cfgPassword));
			// A null decode, like any empty result from this method, sends nothing and makes
			// connectionHandler close the connection.
			if (dm == null) return "";	// usually happens with a GNTP subscription keepalive

			// subscriptions allowed?
			if (dm.MessageType == MessageTypes.SubscribeRequest && !this._settingsPack.AllowSubscriptions)
			{
				return _transport.CreateMessage(MessageTypes.FailureResponse, new MessageContent(SnarlStatusCodes.AccessDenied));
			}

			// forwards allowed?
			if ((dm.MessageType== MessageTypes.Forward || dm.MessageType == MessageTypes.MultiForward) && allowForwards == false)
			{
				return _transport.CreateMessage(MessageTypes.FailureResponse, new MessageContent(SnarlStatusCodes.AccessDenied));
			}

			// authentication:
			if (this._transport.Flags.HasFlag(TransportFlags.SupportsAuthentication))
			{
				// With no configured password, a supplied key is rejected rather than ignored.
				if (isPasswordProtected == false)
				{
					// we don't have a password but a key has been supplied: deny
					if (dm.KeyTypeHashAndSalt != "")
					{
						return _transport.CreateMessage(MessageTypes.FailureResponse, new MessageContent(SnarlStatusCodes.AuthenticationMismatch));
					}
				}
				else
				{
					// we do have a password - use Melon to compare keys
					KeyComparator kc = new KeyComparator(cfgPassword, dm.KeyTypeHashAndSalt);
					// Failure reasons map to distinct codes: unsupported hashing, wrong key, and
					// anything else as a hash type mismatch.
					if (!kc.Matches)
					{
						switch (kc.Why)
						{
							case Melon.KeyCompareFailures.UnsupportedHashing:
								return _transport.CreateMessage(MessageTypes.FailureResponse, new MessageContent(SnarlStatusCodes.UnsupportedHashing));
							case Melon.KeyCompareFailures.KeyMismatch:
								return _transport.CreateMessage(MessageTypes.FailureResponse, new MessageContent(SnarlStatusCodes.AuthenticationFailure));
							default:
								return _transport.CreateMessage(MessageTypes.FailureResponse, new MessageContent(SnarlStatusCodes.HashTypeMismatch));
						}
					}
				}
			}

			// if the incoming message is a response, we don't do anything... so don't return anything either
			if (dm.IsResponse) return "";
			if (dm.MessageType == MessageTypes.InvalidMessage) return ""; 

			// create Snarl 4.1 message content - use this throughout so we have to handle less formatting types
			MessageContent snarlMsg = new MessageContent(dm);

			if (dm.MessageType == MessageTypes.Invalid)
			{
				 return _transport.CreateMessage(MessageTypes.FailureResponse, snarlMsg);
			}

			if (dm.StatusCode == SnarlStatusCodes.INFO_MESSAGE) 
			{
				// NB: we shouldn't keep adding new commands specific to informational requests,
				// so this is intended to be a catch-all and that the response code will echo back
				// what it gets so it's compatible with other requests... and if that changes,
				// then INFO_MESSAGE handling might not work either; but then again, as it mostly
				// generates a notification... the times when it behaves differently will be rare
				// and who knows what the other end will do.
				return _transport.CreateMessage(MessageTypes.Response, snarlMsg);
			}

			if (dm.StatusCode == SnarlStatusCodes.UnknownCommand)
			{
				return _transport.CreateMessage(MessageTypes.Response, snarlMsg);
			}
			else
			{
				// Any other non-success decode status is echoed back as a normal response without
				// running the requests.
				if (dm.StatusCode != SnarlStatusCodes.Success)
				{
					return _transport.CreateMessage(MessageTypes.Response, snarlMsg);
				}
			}

			if (dm.MessageType == MessageTypes.Forward || dm.MessageType == MessageTypes.MultiForward)
			{
				if (this.allowForwards == false)
				{
					return _transport.CreateMessage(MessageTypes.FailureResponse, new MessageContent(SnarlStatusCodes.AccessDenied));
				}
			}

			if (dm.MessageType == MessageTypes.SubscribeRequest)
			{
				if (!this.allowSubscriptions)
				{
					return _transport.CreateMessage(MessageTypes.FailureResponse, new MessageContent(SnarlStatusCodes.AccessDenied));
				}
			}

			switch (dm.MessageType)
			{

				case MessageTypes.MultiForward:
					// Every request in a multi-forward runs as a forward, and each result is added
					// to the one response.
					foreach (string s in dm.Requests)
					{
						Request r = new Request(s, Process.GetCurrentProcess().Id, _transport, socket, null, dm.TransportVersion);
						r.SetAsForward();
						r.Listener = this;
						snarlMsg.AddResult(new Result(r.Command, SnarlGlobals.DoRequest(r).LegacyResultAsStatusCode));
					}
					break;

				case MessageTypes.Request:
					foreach (string s in dm.Requests)
					{
						Request r = new Request(s, Process.GetCurrentProcess().Id, _transport, socket, null, dm.TransportVersion);
						r.Listener = this;
						SnarlStatusCodes stat = SnarlGlobals.DoRequest(r).LegacyResultAsStatusCode;
						snarlMsg.AddResult(new Result(r.Command, stat));
					}
					break;

				case MessageTypes.Forward:
				case MessageTypes.Notify:
					// Only the first request is used; an empty request list returns a response
					// with no results.
					if (dm.Requests.Count > 0)
					{
						Request r = new Request(dm.Requests[0], Process.GetCurrentProcess().Id, _transport, socket, null, dm.TransportVersion);
						if (dm.MessageType == MessageTypes.Forward)
						{
							r.SetAsForward();
						}
						r.Listener = this;
						SnarlStatusCodes sc = SnarlGlobals.DoRequest(r).LegacyResultAsStatusCode;
						// A positive status is taken as a notification token and used to attach
						// that notification's details.
						if (sc > 0)
						{
							Notification n = SnarlGlobals.NotificationRoster.Notifications.Find(x => x.Token == (int)sc);
							if (n != null) snarlMsg.NotificationInfo = new NotificationInfo(n);
						}
						snarlMsg.AddResult(new Result(r.Command, sc));
					}
					break;

				// to allow DNTP subscriptions to remain live we have to keep the socket when
				// sending responses back: therefore, we handle the result of the subscription
				// request in OnSubscriptionRequest and allow a Register command to proceed
				// here to complete the subscription.
				case MessageTypes.SubscribeRequest:
				case MessageTypes.UnsubscribeRequest:
				case MessageTypes.Register:
					if (dm.Requests.Count > 0)
					{
						// Only these pass the remote endpoint, so the subscriber can be replied to
						// later.
						Request r = new Request(dm.Requests[0], Process.GetCurrentProcess().Id, _transport, socket, (IPEndPoint)socket.RemoteEndPoint, dm.TransportVersion);
						r.Listener = this;
						snarlMsg.AddResult(new Result(r.Command, SnarlGlobals.DoRequest(r).LegacyResultAsStatusCode));
					}
					break;

				default:
					// Unhandled message types still get a Response, carrying UnknownCommand.
					snarlMsg.StatusCode = SnarlStatusCodes.UnknownCommand;
					break;
			}

			// create response based on user request

				return _transport.CreateMessage(MessageTypes.Response, snarlMsg);
		}
		#endregion

		public bool NotifyWhenSubscriberAdded
		{
			get { return this._settingsPack.NotifyWhenComputersSubscribe;  }
		}

		public bool NotifyWhenSubscriberRemoved
		{
			get { return this._settingsPack.NotifyWhenComputersUnsubscribe; }
		}

		/// <summary>
		/// Create SNP service object so this service can be advertised on the network
		/// </summary>
		/// <returns></returns>
		public SnpdNetworkService AsNetworkService()
		{
			SnpdNetworkServiceFlags flags = SnpdNetworkServiceFlags.Registrations | SnpdNetworkServiceFlags.Notifications;
			if (this.allowForwards) flags |= SnpdNetworkServiceFlags.Forwarding;
			if (this.allowSubscriptions) flags |= SnpdNetworkServiceFlags.Subscriptions;
			if (this.isPasswordProtected) flags |= SnpdNetworkServiceFlags.Secured;

			IPEndPoint ep;

			// Any address on the configured port when no socket is open; the bound endpoint once
			// listening.
			ep = new IPEndPoint(IPAddress.Any, this._settingsPack.Port);
			// listening?
			if (this._tcpListener != null)
			{
				ep = _tcpListener.LocalEndpoint as IPEndPoint;
			}

			return new SnpdNetworkService(
				SnpdNetworkServiceTypes.SnarlServer,
				_transport.Protocol, ep, flags);
		}

		public string ConsoleSummary
		{
			// Port and protocol are left-aligned in 6-character columns; port 9887 and "snp3" give
			// "9887   snp3   " before the name.
			get { return String.Format("{0,-6} {1,-6} {2}", this._settingsPack.Port.ToString(), this._settingsPack.Protocol, Formatting.Quotify(this.Name)); }
		}

		private void consoleDetail()
		{
			SnarlGlobals.Con.Print(String.Format("Guid:       {0}", this.Guid));
			SnarlGlobals.Con.Print(String.Format("Name:       {0}", this.Name));
			SnarlGlobals.Con.Print(String.Format("Port:       {0}", this._settingsPack.Port.ToString()));
			SnarlGlobals.Con.Print(String.Format("Protocol:   {0}", this._settingsPack.Protocol));
			SnarlGlobals.Con.Print(String.Format("State:      {0}", this.status.ToString()));
			SnarlGlobals.Con.Print(String.Format("Enabled:    {0}", this._settingsPack.Enabled.ToString()));
			SnarlGlobals.Con.Print(String.Format("Allow subs: {0}", this._settingsPack.AllowSubscriptions.ToString()));
			SnarlGlobals.Con.Print(String.Format("Allow fwds: {0}", this._settingsPack.AllowForwards.ToString()));
			SnarlGlobals.Con.Print(String.Format("Valid:      {0}", this.IsValid.ToString()));
			SnarlGlobals.Con.Print(String.Format("Listening:  {0}", this.IsListening.ToString()));
			SnarlGlobals.Con.Print(String.Format("Secured:    {0}", this.isPasswordProtected.ToString()));
			SnarlGlobals.Con.Print(String.Format("Listening:  {0}", _tcpListener == null ? "null" : (_tcpListener.LocalEndpoint as IPEndPoint).Port.ToString()));
		}

		public void DoConsole(List<string> args)
		{
			// args[0] is type 'listener'

			args.RemoveAt(0);

			// print details if no arguments
			if (args.Count == 0)
			{
				consoleDetail();
				return;
			}

			string s = "";
			// args was shortened in place above, so the caller's list loses its first entry and
			// args[0] is now the subcommand.
			switch (args[0])
			{
				case "enable":
					this.Enabled = true;
					break;
				case "disable":
					this.Enabled = false;
					break;
				case "enablesubs":
					// These toggles take effect on the next message, since decodeMessage reads the
					// settings pack each time; no restart is needed.
					this._settingsPack.AllowSubscriptions = true;
					SnarlGlobals.WriteSettings();
					break;
				case "enablefwds":
					this._settingsPack.AllowForwards = true;
					SnarlGlobals.WriteSettings();
					break;
				case "disablesubs":
					this._settingsPack.AllowSubscriptions = false;
					SnarlGlobals.WriteSettings();
					break;
				case "disablefwds":
					this._settingsPack.AllowForwards = false;
					SnarlGlobals.WriteSettings();
					break;
				case "port":
					if (!Lists.SafeGetFromIndex(args, 1, out s))
					{
						SnarlGlobals.Con.Error(SnarlGlobals.Con.ConsoleErrors.RequiredArgumentMissing);
					}
					else
					{
						int i = s.StringToNumber(0);
						// Only a positive number is accepted.
						if (i > 0)
						{
							this._settingsPack.Port = i;
							// Restarts the socket on the new port if the listener is enabled.
							resetTransport();
							SnarlGlobals.WriteSettings();
							consoleDetail();
						}
						else
						{
							SnarlGlobals.Con.Error(SnarlGlobals.Con.ConsoleErrors.InvalidArgument);
						}
					}
					break;
				default:
					SnarlGlobals.Con.Error(SnarlGlobals.Con.ConsoleErrors.InvalidArgument);
					break;
			}
		}

	}
}
