/*
 * Implements the SNP 3.1 transport, where a message ends at a line that reads exactly END.
 * DecodeMessage checks the header and salt, decrypts AES256 bodies with the connection's password,
 * groups "key: value" lines into blocks, and maps the header action to a message type plus one
 * request string per block. SUCCESS, FAILED and GOODBYE come back as response types instead.
 * CreateMessage goes the other way, writing responses, forwards and subscription messages, and
 * takes a forward's fields from ForwardedNotification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using SnarlSupport;
using syvodex.libSnarl;
using libSNP31X;

namespace Snarl50.Transports
{
	// one message per connection: "SNP/3.1 <ACTION> [<HASH>:<keyhash>.<salt> [AES:<iv>]]", "key: value" lines, "END";
	// a blank line starts another notification (or, after REGISTER, an event); line breaks in values are sent as '¬'
	class SNP31transport : Transport
	{
		private const string END = "END";

		public override string Name
		{
			get { return "snp31"; }
		}

		public override string Protocol
		{
			get { return "SNP 3.1"; }
		}

		public override string Description
		{
			get { return "Handles SNP 3.1 requests, forwarded notifications and subscriptions"; }
		}

		public override TransportFlags Flags
		{
			get { return TransportFlags.SupportsAuthentication | TransportFlags.SupportsSubscriptions | TransportFlags.SupportsForwards | TransportFlags.CloseAfterSend; }
		}

		public override bool GotMessageEnd(string message)
		{
			// CRs are removed first so CRLF and LF both match. END must have a newline before and
			// after it, so an END that is not yet followed by a line break doesn't complete the
			// message.
			return message.Replace("\r", "").Contains("\n" + END + "\n");
		}

		public override string CreateMessage(MessageTypes messageType, MessageContent message)
		{
			StringBuilder sb = new StringBuilder();

			switch (messageType)
			{
				case MessageTypes.Response:
				case MessageTypes.SuccessResponse:
				case MessageTypes.FailureResponse:
					// responses return here and skip the END added below, because createResponse
					// writes its own.
					return createResponse(message);

				case MessageTypes.Forward:
					sb.Append(header("FORWARD", message));
					// each value goes through swizle so a multi-line value stays on its one "key:
					// value" line.
					foreach (KeyValuePair<string, string> item in ForwardedNotification.Entries(message.NotificationInfo))
						sb.AppendFormat("{0}: {1}\r\n", item.Key, swizle(item.Value));
					break;

				case MessageTypes.SubscribeRequest:
					sb.Append(header("SUBSCRIBE", message));
					sb.AppendFormat("reply-port: {0}\r\n", message.GetValue("reply-port"));
					sb.AppendFormat("uid: {0}\r\n", message.GetValue("uid"));
					break;

				case MessageTypes.UnsubscribeRequest:
					sb.Append(header("UNSUBSCRIBE", message));
					sb.AppendFormat("uid: {0}\r\n", message.GetValue("uid"));
					break;

				case MessageTypes.Goodbye:
					// the goodbye text comes whole from SNP31GoodbyeResponse and gets no END from
					// this method.
					return new SNP31GoodbyeResponse(message.GetValue("uid")).ToString();

				default:
					return "";
			}

			// forward and subscription messages share this one terminator.
			sb.Append(END + "\r\n");
			return sb.ToString();
		}

		private string header(string action, MessageContent message)
		{
			// the hash and salt part is added only when it isn't empty, so an unauthenticated
			// forward starts with "SNP/3.1 FORWARD\r\n".
			return "SNP/3.1 " + action + (message.KeyTypeHashAndSalt != "" ? " " + message.KeyTypeHashAndSalt : "") + "\r\n";
		}

		// SUCCESS (with the token, if any) or FAILED (with the code of the first request that failed)
		private string createResponse(MessageContent message)
		{
			SnarlStatusCodes code = message.StatusCode;
			// a positive status is itself a token, so 1234 starts token at 1234, while Success and
			// failures start it at 0.
			int token = (int)code > 0 ? (int)code : 0;

			// results are scanned only when the message itself didn't fail. The first non-success
			// result decides the code, and each successful result with positive data replaces the
			// token, so the last one before any failure wins.
			if (code >= SnarlStatusCodes.Success)
			{
				foreach (Result r in message.Results)
				{
					if (r.StatusCode != SnarlStatusCodes.Success)
					{
						code = r.StatusCode;
						break;
					}
					if (r.Data > 0) token = r.Data;
				}
			}

			StringBuilder sb = new StringBuilder();
			// results Success(7) then InvalidArg give FAILED with "error-code: 109"; Success(7)
			// then Success(9) give SUCCESS with "token: 9".
			if (code < SnarlStatusCodes.Success)
			{
				sb.Append("SNP/3.1 FAILED\r\n");
				sb.AppendFormat("error-code: {0}\r\n", Math.Abs((int)code));
				sb.AppendFormat("error-name: {0}\r\n", General.StatusName(code));
				if (message.Hint != "") sb.AppendFormat("error-hint: {0}\r\n", swizle(message.Hint));
			}
			else
			{
				sb.Append("SNP/3.1 SUCCESS\r\n");
				if (token > 0) sb.AppendFormat("token: {0}\r\n", token);
			}
			sb.Append(END + "\r\n");
			return sb.ToString();
		}

		public override DecodedMessage DecodeMessage(MessageInfo messageInfo)
		{
			// trimming drops leading blank lines, so lines[0] is the header line, and Split always
			// returns at least one element.
			string[] lines = messageInfo.Content.Replace("\r", "").Trim().Split('\n');

			SNP31Header hdr = new SNP31Header(lines[0]);
			if (hdr.Status != StatusCodes.Success)
				return new DecodedMessage(General.ConvertStatus(hdr.Status), "Bad header '" + lines[0] + "'");

			// the salt goes to KeyComparator as hex
			if (hdr.HashType != HashTypes.None && !isHex(hdr.Salt))
				return new DecodedMessage(SnarlStatusCodes.InvalidHeader, "Bad salt '" + hdr.Salt + "'");

			// the match is against a whole line after CR removal, so "END " with a trailing space
			// doesn't count. Anything after the first END is ignored.
			int end = Array.IndexOf(lines, END);
			if (end == -1)
				return new DecodedMessage(SnarlStatusCodes.BadPacket, "No END line");

			List<string> body = lines.Skip(1).Take(end - 1).ToList();

			// encrypted: the body is the hex-encoded cipher text of the "key: value" lines
			if (hdr.EncryptionType == EncryptionTypes.AES256)
			{
				string plain = "";
				bool ok = false;
				try
				{
					// the cipher lines are joined without separators, so the text may be wrapped
					// over several lines. An exception from the decryptor is treated as a failed
					// decrypt.
					ok = new SnpDecryptoMatic().Decrypt(hdr.HashType, messageInfo.Password, hdr.Salt, hdr.EncryptionType, hdr.IV, string.Join("", body).Trim(), out plain);
				}
				catch (Exception) { }

				if (!ok)
					return new DecodedMessage(SnarlStatusCodes.UnsupportedEncryption, "Couldn't decrypt the message");

				// the decrypted text replaces the body and is parsed exactly like a plain one.
				body = plain.Replace("\r", "").Split('\n').ToList();
			}

			// "key: value" lines; a blank line ends a block
			List<List<Entry>> blocks = new List<List<Entry>>();
			List<Entry> block = new List<Entry>();
			foreach (string l in body)
			{
				if (l.Trim() == "")
				{
					// runs of blank lines don't produce empty blocks.
					if (block.Count > 0) blocks.Add(block);
					block = new List<Entry>();
					continue;
				}

				int p = l.IndexOf(':');
				// p < 1 rejects lines with no colon and lines with an empty key. Only the first
				// colon splits, so values may contain colons; keys are lower-cased.
				if (p < 1)
					return new DecodedMessage(SnarlStatusCodes.BadPacket, "Bad line '" + l + "'");

				block.Add(new Entry(l.Substring(0, p).Trim().ToLower(), l.Substring(p + 1).Trim().Replace('¬', '\n')));
			}
			if (block.Count > 0) blocks.Add(block);
			// a request with no entries still gets one empty block, so blocks[0] below exists and,
			// for example, a bare NOTIFY still yields "notify".
			if (hdr.IsRequest && blocks.Count == 0) blocks.Add(block);

			DecodedMessage decoded = new DecodedMessage();
			decoded.HashType = hdr.HashType;
			decoded.KeyHash = hdr.KeyHash;
			decoded.Salt = hdr.Salt;
			// the hash type, key hash and salt are copied from the header as they are. Status
			// stays Success unless the FAILED case changes it.
			decoded.StatusCode = SnarlSupport.SnarlStatusCodes.Success;

			switch (hdr.Action)
			{
				case "NOTIFY":
					// several blocks make a multi-request message, while a single block is a plain
					// Notify.
					decoded.MessageType = blocks.Count > 1 ? MessageTypes.Request : MessageTypes.Notify;
					foreach (List<Entry> b in blocks)
						decoded.Requests.Add(toRequest("notify", b));
					break;

				case "FORWARD":
					decoded.MessageType = blocks.Count > 1 ? MessageTypes.MultiForward : MessageTypes.Forward;
					foreach (List<Entry> b in blocks)
						decoded.Requests.Add(toRequest("notify", b));
					break;

				case "REGISTER":
					// any further blocks are the application's events
					decoded.MessageType = blocks.Count > 1 ? MessageTypes.Request : MessageTypes.Register;
					decoded.Requests.Add(toRequest("register", blocks[0]));
					for (int i = 1; i < blocks.Count; i++)
					{
						// password and app-sig from the register block are put at the front of
						// each event block that lacks its own. The same Entry object is inserted,
						// so an event block "id: e1" becomes an addclass request that starts with
						// the app's app-sig.
						foreach (string key in new string[] { "password", "app-sig" })
						{
							Entry e = blocks[0].Find(r => r.Key == key);
							if (e != null && !blocks[i].Exists(r => r.Key == key)) blocks[i].Insert(0, e);
						}
						decoded.Requests.Add(toRequest("addclass", blocks[i]));
					}
					break;

				case "SUBSCRIBE":
					decoded.MessageType = MessageTypes.SubscribeRequest;
					// only the first block is used for SUBSCRIBE and UNSUBSCRIBE.
					decoded.Requests.Add(toRequest("subscribe", blocks[0]));
					break;

				case "UNSUBSCRIBE":
					decoded.MessageType = MessageTypes.UnsubscribeRequest;
					decoded.Requests.Add(toRequest("unsubscribe", blocks[0]));
					break;

				case "SUCCESS":
					decoded.MessageType = MessageTypes.SuccessResponse;
					// from a success reply only keys starting "x-" or "data-" are kept, across all
					// blocks; a repeated key keeps its last value.
					foreach (Entry e in blocks.SelectMany(b => b))
						if (e.Key.StartsWith("x-") || e.Key.StartsWith("data-")) decoded.Data[e.Key] = e.Value;
					break;

				case "FAILED":
					decoded.MessageType = MessageTypes.FailureResponse;
					List<Entry> all = blocks.SelectMany(b => b).ToList();
					Entry code = all.Find(r => r.Key == "error-code");
					// error-hint is preferred, with error-name as the fallback.
					Entry hint = all.Find(r => r.Key == "error-hint") ?? all.Find(r => r.Key == "error-name");
					int n = 0;
					// the wire code is made negative whatever its sign, so "error-code: 108" gives
					// BadPacket. A missing, unparsable or zero code gives Failed.
					decoded.StatusCode = (code != null && int.TryParse(code.Value, out n) && n != 0) ? (SnarlStatusCodes)(-Math.Abs(n)) : SnarlStatusCodes.Failed;
					decoded.ErrorHint = hint != null ? hint.Value : "";
					break;

				case "GOODBYE":
					decoded.MessageType = MessageTypes.Goodbye;
					break;
			}

			// any other action leaves MessageType at its default, Requests empty and StatusCode at
			// Success.
			return decoded;
		}

		private string toRequest(string command, List<Entry> entries)
		{
			StringBuilder sb = new StringBuilder(command);
			string sep = "?";
			foreach (Entry e in entries)
			{
				// keys are already lower-cased and trimmed by DecodeMessage. Values go through
				// MakeSnarlFriendly in block order, the first joined with "?" and the rest with
				// "&".
				sb.Append(sep + e.Key + "=" + General.MakeSnarlFriendly(e.Value));
				sep = "&";
			}
			return sb.ToString();
		}

		private string swizle(string value)
		{
			// CRLF is collapsed to LF first, so a Windows line break is handled as a single break.
			return SNP31X.SwizleCRLFs(value.Replace("\r\n", "\n"));
		}

		private bool isHex(string s)
		{
			// an odd length fails because hex digits come in pairs; both cases of a to f are
			// accepted.
			return s.Length % 2 == 0 && s.All(c => Uri.IsHexDigit(c));
		}
	}
}
