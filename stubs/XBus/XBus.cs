// Stand-in for the maker's XBus library (syvodex.XBus.Shared): the message bus Snarl uses to
// talk to other applications (consoles, settings, shortcuts, quit).  Those applications are
// not here, so the stand-in finds no servers: every request is answered ServerNotFound with
// a reply text that says so.

using System;
using System.Collections.Generic;

namespace syvodex.XBus.Shared
{
	public enum XBusStatus
	{
		Ok,
		ServerNotFound,
	}

	public class XBusReply
	{
		private readonly string _content;

		public XBusReply(XBusStatus statusCode, string content)
		{
			StatusCode = statusCode;
			_content = content ?? "";
		}

		public XBusStatus StatusCode { get; private set; }

		public override string ToString()
		{
			return _content;
		}
	}

	public class XBusRequest
	{
		private readonly string _command;
		private readonly object _payload;

		public XBusRequest(string command) : this(command, null)
		{
		}

		public XBusRequest(string command, object payload)
		{
			_command = command;
			_payload = payload;
		}

		public XBusReply SendTo(string server)
		{
			return new XBusReply(XBusStatus.ServerNotFound,
				String.Format("XBus server '{0}' not found (no XBus servers are available): '{1}' not sent", server, _command));
		}
	}

	public static class XBus
	{
		public static List<string> EnumServers()
		{
			return new List<string>();
		}
	}
}
