/*
 * Manages one outgoing subscription to a remote notification server. Its persisted settings pack
 * supplies the host, port, protocol, name, password and guid. validate turns these into a
 * transport and a remote endpoint. Start opens a local TCP listener on a free port and sends a
 * subscribe request carrying that port and the guid, using one background thread to send and
 * another to accept forwarded notifications. Those notifications are passed to SubsManagerApp
 * under the subscription's guid. Status moves from Connecting to Active or NotConnected, and a
 * Goodbye from the server sets Disconnected. The management HTML and console text are built from
 * the same state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Net;
using System.Net.Sockets;
using System.Threading;


using SnarlShared;

namespace Snarl50
{
	public class Subscription
	{
		// For management purposes

		private Transport _transport;
		/// <summary>
		/// Persisted configuration; each change made here is followed by
		/// SnarlGlobals.WriteSettings.
		/// </summary>
		private SubscriptionSettingsPack _settingsPack;
		/// <summary>
		/// Set only by validate, and checked by Start and SetEnabled so that an unusable
		/// configuration never opens a connection.
		/// </summary>
		private bool _valid;
		private SubscriptionStatus _status;
		/// <summary>
		/// Created afresh by each Start call; its OS-assigned port is what the server is told to
		/// send notifications to.
		/// </summary>
		private TcpListener _listener;
		private IPEndPoint _remoteEndpoint;
		/// <summary>
		/// Set on each Start call; threadSubscribe reads it to decide whether to show a success or
		/// failure notification.
		/// </summary>
		private bool _notifyWhenConnected;

		// For logging and/or debugging

        private int _goodMessages;
        private int _badMessages;
        private DateTime _lastMessageReceived;
        private DateTime _lastGoodMessageReceived;

        public Subscription()
            : this(null)
		{
		}

        /// <summary>
        /// A null pack creates a new enabled "snp31" pack and adds it to the master settings list.
        /// A pack without a guid gets a new one, which is saved at once. validate then runs so that
        /// _valid reflects the settings.
        /// </summary>
        public Subscription(SubscriptionSettingsPack settingsPack)
		{
			if (settingsPack == null)
			{
				_settingsPack = new SubscriptionSettingsPack();
				_settingsPack.Enabled = true;
				_settingsPack.Protocol = "snp31";
				SnarlGlobals.MasterSettings.Network.Subscriptions.Add(_settingsPack);
			}
			else
				_settingsPack = settingsPack;

			if (string.IsNullOrEmpty(_settingsPack.Guid))
			{
				_settingsPack.Guid = System.Guid.NewGuid().ToString();
				SnarlGlobals.WriteSettings();
			}

			validate();
		}

		/// <summary>
		/// Checks in order that a transport exists for the protocol, that the hostname is an IP
		/// address or resolves to one, and that the port is non-zero. Any failure returns with
		/// _valid still false, and only a full pass builds the endpoint.
		/// </summary>
		private void validate()
		{
			 _valid = false;

			 if (!SnarlGlobals.NetworkRoster.GetTransport(Protocol, out _transport))
				return;

			 IPAddress address;

			 if (!IPAddress.TryParse(_settingsPack.Hostname, out address))
			{
				address = Melon.Network.ResolveHostname(_settingsPack.Hostname);

				if (address == null)
					return;
			}

			if (_settingsPack.Port == 0)
				return;

			_remoteEndpoint = new IPEndPoint(address,_settingsPack.Port);
			_valid = true;
        }

        /// <summary>
        /// Reports "(not set)" when validate found no transport for the configured protocol.
        /// </summary>
        private string protocolName
        {
            get
            {
                if (_transport != null)
                    return _transport.Protocol;
                else
                    return "(not set)";
            }
        }

        public string Guid
        {
            get
            {
                return _settingsPack.Guid;
            }
        }

		public bool IsEnabled
		{
			get
			{
				return _settingsPack.Enabled;
			}
		}

        public string Protocol
        {
            get
            {
                return _settingsPack.Protocol;
            }
        }

        public SubscriptionStatus Status
        {
            get
            {
                return _status;
            }
        }

        /// <summary>
        /// Only an empty string is shown as "(None)"; any other value is returned unchanged.
        /// </summary>
        public string Name
        {
            get
            {
                if (_settingsPack.Name == "")
                    return "(None)";
                else
                    return _settingsPack.Name;
            }
        }

        #region Liten stuff

        /// <summary>
        /// Does nothing when the subscription is invalid, disabled, or already Connecting or
        /// Active, so repeated calls don't open a second listener.
        /// </summary>
        public void Start(bool notifyWhenConnected)
        {
            if (!_valid)
                return;

            if (!IsEnabled)
                return;

            if (_status == SubscriptionStatus.Connecting || _status == SubscriptionStatus.Active)
                return;

			// Port 0 lets the OS choose a free port, which is read back from LocalEndpoint and
			// sent as "reply-port".
			_listener = new TcpListener(IPAddress.Any, 0);

			_listener.Start();

			MessageContent content = new MessageContent(SnarlSupport.SnarlStatusCodes.Success);

			content.Add("reply-port", ((IPEndPoint)_listener.LocalEndpoint).Port.ToString());
			content.Add("uid", _settingsPack.Guid);

			string request = _transport.CreateMessage(MessageTypes.SubscribeRequest, content);

			// If the transport can't build a subscribe message, the listener is closed again and
			// the status stays unchanged.
			if (request == "")
			{
				_listener.Stop();
				return;
			}

			_status = SubscriptionStatus.Connecting;

			_notifyWhenConnected = notifyWhenConnected;

			// Both threads are background threads, so neither keeps the process alive on exit.
			Thread listener = new Thread(threadListener);

			listener.IsBackground = true;

			listener.Start();

			Thread sender = new Thread(threadSubscribe);

			sender.IsBackground = true;

			sender.Start(request);
		}

        /// <summary>
        /// Sends an unsubscribe request only while Active, and waits for its reply on the calling
        /// thread. Stopping the listener ends threadListener through its outer catch. A
        /// Disconnected status is kept so the page still shows that the server went away; any other
        /// status becomes NotConnected.
        /// </summary>
        public void Stop()
        {
            if (_status == SubscriptionStatus.Active)
            {
                MessageContent content = new MessageContent(SnarlSupport.SnarlStatusCodes.Success);

                content.Add("uid", _settingsPack.Guid);

                string message = _transport.CreateMessage(MessageTypes.UnsubscribeRequest, content);

                Melon.Network.SendDataAndGetReply(_remoteEndpoint, message);
            }

            if (_listener != null)
                _listener.Stop();
            
            if (_status != SubscriptionStatus.Disconnected)
                _status = SubscriptionStatus.NotConnected;
        }

		/// <summary>
		/// Runs on the sender thread. The status is set to NotConnected before the reply is
		/// decoded, so only a SuccessResponse makes it Active. An empty or null reply is turned
		/// into a ConnectionFailed message whose hint appears in the failure notification.
		/// </summary>
		private void threadSubscribe(object request)
		{
			string reply = Melon.Network.SendDataAndGetReply(_remoteEndpoint.Address.ToString(), _remoteEndpoint.Port, request as string);

            _status = SubscriptionStatus.NotConnected; // Assume!

			DecodedMessage decoded = null;

			if (string.IsNullOrEmpty(reply))
				decoded = new DecodedMessage(SnarlSupport.SnarlStatusCodes.ConnectionFailed, "No reply from server");
			else
				decoded = _transport.DecodeMessage(new MessageInfo(MessageTypes.Unknown, reply,""));

			if (decoded.MessageType == MessageTypes.SuccessResponse)
			{
				_status = SubscriptionStatus.Active;
                // Registers an event class whose id is the subscription guid, the same id
                // threadListener later passes to SubsManagerApp.Notify.
                SnarlGlobals.SubsManagerApp.AddEvent(new Snarl50.Objects.OxideEventContent(_settingsPack.Guid, string.Format("Notifications from {0}", _settingsPack.Name), string.Format("notifications are received from {0}", _settingsPack.Name)));
			}

			if (_notifyWhenConnected)
			{
				if (_status == SubscriptionStatus.Active)
					SnarlGlobals.DoSnarlNotification("Subscription completed", "Snarl is now subscribed to " + Melon.Formatting.Quotify(this.Name), "!system-yes", "", "");
				else
					SnarlGlobals.DoSnarlNotification("Subscription failed", string.Format("Snarl couldn't subscribe to {0}: {1}", Melon.Formatting.Quotify(this.Name), decoded.ErrorHint), "!system-no", "", "");
			}
		}

		/// <summary>
		/// Accepts one connection at a time and reads one message from it, with 800 ms send and
		/// receive timeouts. Reading stops when the transport reports the message end or the peer
		/// closes the connection. An error inside one connection closes only that client. An error
		/// from the listener itself, such as after Stop, ends the thread.
		/// </summary>
		private void threadListener()
		{
			try { 

				while (true)
				{
					TcpClient client = _listener.AcceptTcpClient();

					try
					{
						client.SendTimeout = 800;
						client.ReceiveTimeout = 800;

						IPEndPoint remote = (IPEndPoint)client.Client.RemoteEndPoint;

						NetworkStream stream = client.GetStream();

                        string data = "";

                        bool gotLast = false;

                        while (!gotLast)
                        {
                            // The buffer is sized to the socket's receive buffer on each pass, and
                            // chunks are appended until the message is complete.
                            byte[] receivebuffer = new byte[client.ReceiveBufferSize];

                            int got = stream.Read(receivebuffer, 0, client.ReceiveBufferSize);

                            if (got == 0)
                                break;

                            data += Encoding.UTF8.GetString(receivebuffer, 0, got);

                            gotLast = _transport.GotMessageEnd(data);
                        }

						// Recorded for every message, including bad ones and Goodbye.
						_lastMessageReceived = DateTime.Now;

						DecodedMessage decoded = _transport.DecodeMessage(new MessageInfo(MessageTypes.Unknown, data,""));

						string reply = "";

						if (decoded.MessageType == MessageTypes.Goodbye)
						{
							// Remote server has gone away.

							stream.Close();
							client.Close();

							// Setting Disconnected before Stop means Stop skips the unsubscribe
							// request, since the status is no longer Active, and keeps this
							// status.
							_status = SubscriptionStatus.Disconnected; // Used to be NotConnected

							Stop(); 

							SnarlGlobals.DoSnarlNotification("Subscription ended", 
                                string.Format("Snarl is no longer subscribed to {0} because the server disconnected", Melon.Formatting.Quotify(this.Name)), 
                                "!system-no", 
                                "", 
                                ""); 

                            return;
						}
						else if (decoded.Requests.Count > 0 && decoded.MessageType == MessageTypes.Forward)
                        {
							// Some kind of notification. Send it off for handling, which will verify that the remote
							// can do things.

                            _goodMessages++;
                            _lastGoodMessageReceived = DateTime.Now; 
                            Request request = new Request(decoded.Requests[0], System.Diagnostics.Process.GetCurrentProcess().Id, 
                                _transport, remote, 
                                decoded.TransportVersion); // Our PID for proper logging

							request.SetAsForward();

                            SnarlSupport.SnarlStatusCodes status = SnarlGlobals.SubsManagerApp.Notify(Guid, request).LegacyResultAsStatusCode;

							reply = _transport.CreateMessage(MessageTypes.Response, new MessageContent(status));
                        }
                        else
                        {
                            // Anything other than a Goodbye or a forward with requests is counted
                            // as bad and answered with BadPacket.
                            _badMessages++;
                            reply = _transport.CreateMessage(MessageTypes.FailureResponse, new MessageContent(SnarlSupport.SnarlStatusCodes.BadPacket));
                        }

						// Write reply
						byte[] sendBuffer = System.Text.Encoding.UTF8.GetBytes(reply);

						try
						{
							stream.Write(sendBuffer, 0, sendBuffer.Length);
							stream.Close();
						}
						catch (SocketException)
						{
							client.Close();
						}
						catch (Exception)
						{
							client.Close();
						}
					}
					catch (Exception)
					{
						// a client that sends nothing in time, or a message that can't be read, ends only its own connection
						client.Close();
					}
				}
			}
			catch (SocketException)
			{
				// doesn't matter
			}
			catch (Exception)
			{
				// doesn't matter
			}

		}
		#endregion

		/// <summary>
		/// Ignored when invalid or when the value is unchanged. Otherwise the change is saved, then
		/// Start(true) runs with a result notification, or Stop runs.
		/// </summary>
		public void SetEnabled(bool enabled)
		{
			if (!_valid)
				return;

			if (enabled != this.IsEnabled)
			{
				this._settingsPack.Enabled = enabled;

				SnarlGlobals.WriteSettings();

				if (enabled)
					Start(true);
				else
					Stop();
			}
		}

		/// <summary>
		/// Each value is URL-decoded before use, and unknown keys are ignored. A port that doesn't
		/// parse becomes 0, which makes validate fail. The settings are saved and revalidated, but
		/// a running connection is not restarted.
		/// </summary>
		public HtmlContent UpdateSettings(Dictionary<string, string> items)
		{
			foreach (KeyValuePair<string, string> item in items)
			{
				string value = System.Web.HttpUtility.UrlDecode(item.Value);

				switch (item.Key)
				{
					case "protocol":
						_settingsPack.Protocol = value;
						break;

					case "enabled":
						_settingsPack.Enabled = Melon.Goodies.StringToBool(value);
						break;

					case "name":
						_settingsPack.Name = value;
						break;

					case "hostname":
						_settingsPack.Hostname = value;
						break;

					case "port":
						_settingsPack.Port = Melon.Goodies.StringToNumber(value, 0);
						break;

					// "password" is the placeholder the edit page shows when a password is stored,
					// so receiving it keeps the stored value. An empty value clears the password,
					// and anything else is stored protected.
					case "password":
						if (value != "password")
						{
							if (value == "")
								_settingsPack.Password = "";
							else
								_settingsPack.Password = Melon.Crypto.CryptoHelpers.ProtectString(value);
						}

						break;
				}
			}

			SnarlGlobals.WriteSettings();

			validate();

			return new HtmlContent("<h2>Saving...</h2>", "/network/subscriptions", HtmlContent.HttpStatusCodes.Success);
		}

		/// <summary>
		/// For example, guid "abc" gives "/network/subscriptions/abc", to which action suffixes
		/// such as "/edit" or "/delete" are appended.
		/// </summary>
		private string guidUrl
		{ 
			get{
				return "/network/subscriptions/" + _settingsPack.Guid;
			}
		}

		public HtmlContent MgmtEditPage
		{
			get
			{
				System.Text.StringBuilder sb = new System.Text.StringBuilder();
				
				sb.Append("<h2>Edit Subscription</h2>");

				sb.Append("<center><table>");

				sb.AppendFormat("<form action='{0}/update'>", guidUrl);

				sb.Append(HtmlHelpers.Mk2.Text("name", "Name", Name, "", 10));

				sb.Append(HtmlHelpers.Mk2.Text("hostname", "Hostname", _settingsPack.Hostname, "", 10));

				sb.Append(HtmlHelpers.Mk2.Number("port", "Port", _settingsPack.Port, "", 10));

				sb.Append(HtmlHelpers.Mk2.List("protocol", "Protocol",
					SnarlGlobals.NetworkRoster.GetFormattedTransportsList(TransportFlags.SupportsSubscriptions, false),
					this.Protocol, ""));

				// Shows the placeholder "password" instead of the stored value whenever one
				// exists, which UpdateSettings recognises.
				sb.Append(HtmlHelpers.Mk2.Password("password", "Password", _settingsPack.Password == "" ? "" : "password", "", 10));

				sb.Append("<tr><td class='c'><input type='submit' value='Save'></td></tr>");

				sb.Append("</form>");

				// Delete link
				sb.Append("<tr><td>&nbsp;</td></tr>");

				// The Delete link is left out when the admin settings inhibit deleting network
				// items.
				if (!SnarlGlobals.Env.Admin.InhibitDeletingNetworkItems)
					sb.AppendFormat("<tr><td class='warn'>[ <a href='{0}/delete'>Delete</a> ]</td></tr>", guidUrl);

				sb.Append("</table></center>");

				return new HtmlContent(sb.ToString(), "", HtmlContent.HttpStatusCodes.Success);
			}
		}

		/// <summary>
		/// An invalid subscription offers only Edit, and a disabled one only Enable. Active offers
		/// Disable and Unsubscribe, NotConnected and Disconnected offer Disable and Retry, and
		/// Connecting gets an empty list.
		/// </summary>
		private string adminOptions
		{
			get
			{
				List<string> options = new List<string>();

				if (!_valid)
					options.Add(string.Format("<a href='{0}/edit'>Edit</a>", guidUrl));
				else if (!IsEnabled)
					options.Add(string.Format("<a href='{0}/enable'>Enable</a>", guidUrl));
				else
					switch (_status)
					{
						case SubscriptionStatus.Active:
							options.Add(string.Format("<a href='{0}/disable'>Disable</a>", guidUrl));
                            options.Add(string.Format("<a href='{0}/end'>Unsubscribe</a>", guidUrl));
                            break;
                        case SubscriptionStatus.NotConnected:
                        case SubscriptionStatus.Disconnected:
							options.Add(string.Format("<a href='{0}/disable'>Disable</a>", guidUrl));
							options.Add(string.Format("<a href='{0}/connect'>Retry</a>", guidUrl));
							break;
					}

				return HtmlHelpers.Mk2.OptionsList(options);
			}
		}

		/// <summary>
		/// Invalid is checked before Disabled, so an invalid disabled subscription shows "Invalid".
		/// </summary>
		private string adminStatus
		{
			get
			{
				if (!_valid)
					return "<font class='bad'><b>Invalid</b></font>";

				if (!IsEnabled)
					return "<font class='warn'><b>Disabled</b></font>";

				string status = "<font class='bad'><b>Unknown</b></font>";

				switch (_status)
				{
					case SubscriptionStatus.Active:
						status = "<font class='ok'><b>Connected</b></font>";
						break;
					case SubscriptionStatus.Connecting:
						status = "<font class='warn'><b>Connecting...</b></font>";
						break;
					case SubscriptionStatus.NotConnected:
						status = "<font class='bad'><b>Not connected</b></font>";
						break;
                    case SubscriptionStatus.Disconnected:
                        status = "<font class='bad'><b>Remote server disconnected</b></font>";
						break;
				}

				return status;
			}
		}

		public bool isValid
		{
			get
			{
				return _valid;
			}
		}

		/// <summary>
		/// The valid branch can use _transport.Icon because validate sets _valid only after finding
		/// a transport; an invalid subscription shows "Not configured" instead.
		/// </summary>
		public string MgmtSummary
		{
			get
			{
				System.Text.StringBuilder sb = new System.Text.StringBuilder();

				sb.AppendFormat("<tr><th colspan='2'><a href='/network/subscriptions/{0}/edit'>{1}</a></th></tr>", _settingsPack.Guid, Name);

				if (isValid)
				{
					sb.Append("<tr>");
					sb.AppendFormat("<td class='big' align='center' nowrap width='60px'><a href='/network/subscriptions/{0}/edit'>"+
						"<img src='/imx/{1}' width='48' height='48'></a></td>", _settingsPack.Guid, _transport.Icon);
					sb.Append("<td class='big'>");
					sb.AppendFormat("<b>Host: </b>{0}" +
						"<br><b>Port: </b>{1}" +
						"<br><b>Protocol: </b>{2}",
						_settingsPack.Hostname,
						_settingsPack.Port.ToString(),
						this.protocolName);
						
					sb.AppendFormat("<br><br><b>{0}</b> {1}",
							this.adminStatus,
							this.adminOptions);

					sb.Append("</td>");
					sb.Append("</tr>");
				}
				else
				{
					sb.Append("<tr>");
					sb.Append("<td class='warn' align='center' nowrap width='60px'><img src='/img/unknown.png' width='48' height='48'></td>");
					sb.Append("<td class='warn'><b>Not configured</b></td>");
					sb.Append("</tr>");
				}

				return sb.ToString();
			}
		}

        /// <summary>
        /// Each field is written on its own line, with the line break before it.
        /// </summary>
        public string ConsoleInfo()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.AppendFormat("\r\nGuid:                       {0}", _settingsPack.Guid);
            sb.AppendFormat("\r\nName:                       {0}", this.Name);
            sb.AppendFormat("\r\nStatus:                     {0}", _status.ToString());
            sb.AppendFormat("\r\nProtocol:                   {0}", this.Protocol);
            sb.AppendFormat("\r\nRemote endpoint:            {0}", this.remoteEndpoint);
            sb.AppendFormat("\r\nReply port:                 {0}", this.listeningPort);
            sb.AppendFormat("\r\nGood messages received:     {0}", _goodMessages.ToString());
            sb.AppendFormat("\r\nBad messages received:      {0}", _badMessages.ToString());
            sb.AppendFormat("\r\nLast message received:      {0}", Melon.Goodies.SafeDateTime(_lastMessageReceived, "n/a"));
            sb.AppendFormat("\r\nLast good message received: {0}", Melon.Goodies.SafeDateTime(_lastGoodMessageReceived, "n/a"));

            sb.Append("\r\n");

            return sb.ToString();
        }


        /// <summary>
        /// "n/a" until validate has succeeded at least once.
        /// </summary>
        private string remoteEndpoint
        {
            get
            {
                if (_remoteEndpoint == null)
                    return "n/a";
                else
                    return _remoteEndpoint.Address.ToString() + ":" + _remoteEndpoint.Port.ToString();
            }
        }

        /// <summary>
        /// "n/a" until Start has created a listener.
        /// </summary>
        private string listeningPort
        {
            get
            {
                if (_listener == null)
                    return "n/a";
                else
                    return ((IPEndPoint)_listener.LocalEndpoint).Port.ToString();
            }
        }

    }
}
