/*
 * Manages one outgoing forward of notifications to another Snarl host, backed by a
 * ForwardSettingsPack kept in the shared master settings and found by its Guid. The pack's
 * protocol name picks a Transport from the network roster, which builds each outgoing message and
 * decodes the reply, while host and port say where Net.Send delivers it. Forward sends on a
 * background thread; Test and the console use the same send path synchronously. The management
 * pages render and apply the settings as HTML, and each change is saved through
 * SnarlGlobals.WriteSettings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using Melon;
using System.Drawing;
using System.Web;
using Melon.Crypto;

using SnarlSupport;
using SnarlShared;


namespace Snarl50
{
	public class Forwarder
	{
		DateTime _lastForward = DateTime.MinValue;
		DateTime _lastTest = DateTime.MinValue;
		Transport _transport;

		ForwardSettingsPack _settingsPack;

		public Forwarder() : this(System.Guid.NewGuid().ToString()) {}

		/// <summary>
		/// Reuses the settings pack with this guid if one exists; otherwise a new pack is added and
		/// saved at once, so the parameterless constructor always leaves a fresh entry under a new
		/// random guid.
		/// </summary>
		public Forwarder(string guid)
		{
			_settingsPack = SnarlGlobals.MasterSettings.Network.Forwards.Find(r => r.Guid == guid);
			if(_settingsPack == null)
			{
				_settingsPack = new ForwardSettingsPack(guid);
				SnarlGlobals.MasterSettings.Network.Forwards.Add(_settingsPack);
				SnarlGlobals.WriteSettings();
			}

			setTransport();
		}

		public bool IsValid
		{
			// All three must hold before anything is sent; otherwise privateForward returns
			// NotInitialised and the pages show "Not configured".
			get { return (_transport != null) && (_settingsPack.Port > 0) && (_settingsPack.Hostname != ""); }
		}

		bool isPasswordProtected
		{
			get { return !string.IsNullOrEmpty(_settingsPack.Password); }
		}

		/// <summary>
		/// The password is stored in protected form and unprotected only here, when sending needs a
		/// key hash; an empty value is returned unchanged.
		/// </summary>
		string decryptedPassword
		{
			get
			{
				var p = _settingsPack.Password;
				if(p != "")
					p = CryptoHelpers.UnprotectString(p);
				return p;
			}
		}

		public string Guid
		{
			get { return _settingsPack.Guid; }
		}

		public string Name
		{
			get { return _settingsPack.Name; }
		}

		string mgmtSafeName
		{
			get { return (_settingsPack.Name == "") ? "(n/a)" : _settingsPack.Name; }
		}

		public bool Enabled
		{
			get { return _settingsPack.Enabled; }
			set
			{
				_settingsPack.Enabled = value;
				SnarlGlobals.WriteSettings();
			}
		}

		public string MgmtSummary
		{
			get
			{
				StringBuilder s = new StringBuilder();
				// _transport.Icon is read only when IsValid holds, which guarantees a non-null
				// transport; otherwise a generic image is shown.
				string icon = IsValid ? "/imx/" + _transport.Icon : "/img/unknown.png";


				s.AppendFormat("<tr><th colspan='2'><a href='/network/forwards/{0}/edit'>{1}</a></th></tr>",
					_settingsPack.Guid, mgmtSafeName);

				s.AppendFormat("<tr><td class='bigc' width='60'><img src='{0}' width='48' height='48'></td>", icon);
				s.Append("<td class='big'>");

				if(IsValid)
				{
					s.AppendFormat("<b>Host: </b>{0}<br><b>Port: </b>{1}<br><b>Protocol: </b>{2}",
						_settingsPack.Hostname,
						_settingsPack.Port.ToString(),
						SnarlGlobals.NetworkRoster.GetProtocolFriendlyName(_settingsPack.Protocol, ""));

					s.AppendFormat("<br><br><b>{0}</b> {1}",
						adminStatus,
						adminOptions);
				}
				else
				{
					s.Append("<b><font class='bad'>Not configured</b>");
				}


				s.Append("</td></tr>");

				return s.ToString();
			}
		}

		string guidUrl { get { return "/network/forwards/" + _settingsPack.Guid; } }
		string adminStatus { get { return ManagementServer.Status(true, Enabled); } }

		/// <summary>
		/// An invalid forward gets no links, a disabled one only Enable, an enabled one Disable and
		/// Test, all under this forward's guid URL.
		/// </summary>
		string adminOptions
		{
			get
			{
				var o = new List<string>();
				if(IsValid)
				{
					if(!Enabled)
						o.Add(string.Format("<a href='{0}/enable'>Enable</a>", guidUrl));
					else
					{
						o.Add(string.Format("<a href='{0}/disable'>Disable</a>", guidUrl));
						o.Add(string.Format("<a href='{0}/test'>Test</a>", guidUrl));
					}
				}

				return HtmlHelpers.Mk2.OptionsList(o);
			}
		}

		public HtmlContent MgmtEditPage
		{
			get
			{
				StringBuilder s = new StringBuilder();
				s.Append("<h2>Edit Forward</h2>");
				s.Append("<center><table>");
				s.AppendFormat("<form action='/network/forwards/{0}/update'><table>", _settingsPack.Guid);

				if(!IsValid)
					s.Append("<tr><td class='warn'><img src='/img/warning.png'><br><b>One or more settings are invalid or not configured</b></td></tr>");

				s.Append(HtmlHelpers.Mk2.Text("name", "Name", Name, "", 10));
				s.Append(HtmlHelpers.Mk2.Text("destination_host", "Destination server", _settingsPack.Hostname, "Can be a host name or IP address", 10));
				s.Append(HtmlHelpers.Mk2.Number("destination_port", "Destination port", _settingsPack.Port, "", 10));
				s.Append(HtmlHelpers.Mk2.List("protocol", "Protocol", SnarlGlobals.NetworkRoster.GetFormattedTransportsList(TransportFlags.SupportsForwards, true), _settingsPack.Protocol, ""));
				// The stored password is never sent to the page; the literal "password" stands in
				// for it, and MgmtUpdate reads that value back as "unchanged".
				s.Append(HtmlHelpers.Mk2.Password("password", "Password", (_settingsPack.Password == "") ? "" : "password", "", 10));
				s.Append("<tr><td class='c'><input type='submit' value='Save'></td></tr>");
				s.Append("</form>");
				s.Append("<tr><td>&nbsp;</td></tr>");
				if(!SnarlGlobals.Env.Admin.InhibitDeletingNetworkItems)
					s.AppendFormat("<tr><td class='warn'>[ <a href='/network/forwards/{0}/delete'>Delete</a> ]</td></tr>", _settingsPack.Guid);
				s.Append("</table></center>");
				return new HtmlContent(s.ToString(), "", HtmlContent.HttpStatusCodes.Success);
			}
		}


		/// <summary>
		/// Applies each recognised, URL-decoded query parameter; unknown keys are ignored and
		/// absent ones leave their setting as it was. Settings are saved once after the loop, then
		/// the transport is resolved again since the protocol may have changed.
		/// </summary>
		public HtmlContent MgmtUpdate(Melon.WebHttpUtility.Uri uri)
		{
			foreach(var p in uri.Query)
			{
				string v = HttpUtility.UrlDecode(p.Value);

				switch(p.Key)
				{
					case "enabled":
						_settingsPack.Enabled = Goodies.StringToBool(v);
						break;

					case "name":
						_settingsPack.Name = v;
						break;

					case "destination_host":
						_settingsPack.Hostname = v;
						break;

					case "destination_port":
						_settingsPack.Port = Goodies.StringToNumber(v);
						break;

					case "protocol":
						_settingsPack.Protocol = v;
						break;

					case "password":
						// "password" keeps the stored value, an empty string clears protection,
						// anything else is stored protected; e.g. submitting "s3cret" stores
						// ProtectString("s3cret").
						if(v != "password")
						{
							if(v == "")
								_settingsPack.Password = "";
							else
								_settingsPack.Password = CryptoHelpers.ProtectString(v);
						}
						break;
				}
			}

			SnarlGlobals.WriteSettings();
			setTransport();

			return new HtmlContent("<h2>Saving...</h2>", "/network/forwards", HtmlContent.HttpStatusCodes.Success);
		}

		/// <summary>
		/// Re-resolves the transport from the current Protocol name; IsValid and every send depend
		/// on the result, so it runs at construction and after each update.
		/// </summary>
		void setTransport()
		{
			_transport = null;
			SnarlGlobals.NetworkRoster.GetTransport(_settingsPack.Protocol, out _transport);
		}

		/// <summary>
		/// Returns at once when disabled. Each other call starts its own background thread, so the
		/// caller never waits on the network and a pending send doesn't keep the process alive; the
		/// send's result is only logged as completed.
		/// </summary>
		public void Forward(NotificationInfo notification)
		{
			if(!Enabled)
				return;

			_lastForward = DateTime.Now;

			new Thread(new ParameterizedThreadStart(senderThread))
            {
                IsBackground = true
            }
            .Start(notification);
		}

		void senderThread(object o)
		{
			privateForward(o as NotificationInfo);
			SnarlGlobals.SOS.Print(string.Format("senderThread {0} completed", Thread.CurrentThread.ManagedThreadId));
		}

		/// <summary>
		/// Unlike Forward, this ignores Enabled and runs on the caller's thread, returning the
		/// result of sending a fixed sample notification.
		/// </summary>
		public SnarlSupport.SnarlResult Test()
		{
			_lastTest = DateTime.Now;
			// Protocol data cannot be null (or so we believe :-), create something innocuous for the test
			var info = new NotificationInfo(
				"",
				"",
				"Snarl on " + Environment.MachineName.ToLower(),
				"Forwarding Test",
				Melon.Goodies.SafeDateTime(DateTime.Now),
				"stock:misc-wizard",
				0,
				"",
				0);

			return privateForward(info);
		}


		/// <summary>
		/// Fails fast at each step: invalid settings give NotInitialised, an empty message from the
		/// transport gives BadPacket, a failed Net.Send result is returned as is, and an
		/// undecodable reply gives NotInitialised.
		/// </summary>
		SnarlResult privateForward(NotificationInfo info)
		{
			if(!IsValid)
				return new SnarlResult(SnarlStatusCodes.NotInitialised);


			var mc = new MessageContent(SnarlStatusCodes.Success)
			{
				NotificationInfo = info
			};

			if(isPasswordProtected)
				mc.KeyTypeHashAndSalt = "SHA256:" + CryptoHelpers.CalculateKeyHashAndSalt(decryptedPassword, "SHA256");

			var message = _transport.CreateMessage(MessageTypes.Forward, mc);

			if(string.IsNullOrEmpty(message))
				return new SnarlResult(SnarlStatusCodes.BadPacket, "Transport didn't provide a message");

			string response;
			var res = Net.Send(
				_settingsPack.Hostname, _settingsPack.Port, message,
				2000, out response);
			if(!res.Success)
				return res;

			// Only attempt to decode the content; this will tell us success or failure in a protocol-correct way
			var decoded = _transport.DecodeMessage(new MessageInfo(MessageTypes.Response, response, ""));
			if(decoded == null)
				return new SnarlResult(SnarlStatusCodes.NotInitialised);

			// Success maps to Success, failure carries over the remote status code and error hint,
			// and any other decoded type gives UnknownCommand.
			switch(decoded.MessageType)
			{
				case MessageTypes.SuccessResponse:
					return new SnarlResult(SnarlStatusCodes.Success);

				case MessageTypes.FailureResponse:
					return new SnarlResult(decoded.StatusCode, decoded.ErrorHint);
			}

			return new SnarlResult(SnarlStatusCodes.UnknownCommand);
		}

		public string ConsoleSummary
		{
			get { return string.Format("{0,-20} {1,-6} {2,-6} {3}", _settingsPack.Hostname, _settingsPack.Port.ToString(), _settingsPack.Protocol, Melon.Formatting.Quotify(Name)); }
		}

		/// <summary>
		/// args[0] is dropped first, so the list must hold at least one item. With nothing left,
		/// the settings and last test and forward times are printed; otherwise the next word picks
		/// test, enable or disable, e.g. ["x", "disable"] turns the forward off and saves settings
		/// through Enabled.
		/// </summary>
		public void DoConsole(List<string> args)
		{
			args.RemoveAt(0);

			if(args.Count == 0)
			{
				SnarlGlobals.Con.Print(string.Format("Guid:      {0}", _settingsPack.Guid));
				SnarlGlobals.Con.Print(string.Format("Name:      {0}", Name));
				SnarlGlobals.Con.Print(string.Format("Host:      {0}", _settingsPack.Hostname));
				SnarlGlobals.Con.Print(string.Format("Port:      {0}", _settingsPack.Port.ToString()));
				SnarlGlobals.Con.Print(string.Format("Protocol:  {0}", _settingsPack.Protocol));
				SnarlGlobals.Con.Print(string.Format("Last test: {0}", (_lastTest == DateTime.MinValue) ? "n/a" : _lastTest.ToString()));
				SnarlGlobals.Con.Print(string.Format("Last fwd:  {0}", (_lastForward == DateTime.MinValue) ? "n/a" : _lastForward.ToString()));
				SnarlGlobals.Con.Print(string.Format("Enabled:   {0}", _settingsPack.Enabled.ToString()));
				return;
			}

			switch(args[0])
			{
				case "test":
					SnarlGlobals.Con.Print(Test().ToString());
					break;

				case "enable":
					Enabled = true;
					break;

				case "disable":
					Enabled = false;
					break;

				default:
					SnarlGlobals.Con.Error(SnarlGlobals.Con.ConsoleErrors.InvalidArgument);
					break;
			}
		}

	}
}
