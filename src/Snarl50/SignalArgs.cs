/*
 * Holds the target endpoint, reply port, content and status number of one signal.
 */
using System.Net;
using SnarlSupport;
using Snarl50.Objects;

namespace Snarl50
{
	public class SignalArgs
	{
		public int ReplyPort;
		public IPEndPoint EndPoint;
		public SignalContent Content;
		public SnarlStatusCodes SignalNumber = SnarlStatusCodes.NotInitialised;

		/// <summary>
		/// Fields are set only when port, endpoint and content are all non-null; otherwise the
		/// defaults remain and IsValid is false.
		/// </summary>
		public SignalArgs(SnarlStatusCodes signalNumber, IPEndPoint endPoint, int? replyPort, SignalContent content)
		{
			if ((replyPort != null) && (endPoint != null) && (content != null))
			{
				EndPoint = endPoint;
				ReplyPort = replyPort.Value;
				Content = content;
				SignalNumber = signalNumber;
			}
		}

		/// <summary>
		/// Only ports 1 through 65535 pass.
		/// </summary>
		public bool IsValid
		{
			get
			{
				return (EndPoint != null) && (Content != null) && (ReplyPort > 0) && (ReplyPort < 65536);
			}
		}
	}
}
