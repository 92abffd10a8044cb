/*
 * Translates GNTP 1.0 traffic into the program's own request strings and formats GNTP replies.
 * Incoming text is split into blocks at blank lines, each block into lines, and each line into a
 * name and value at the first ": "; the first line of the first block must be the "GNTP/1.0 VERB
 * ..." header. REGISTER yields a register request plus one addclass request per notification block
 * and writes any binary resources to the temp folder, while NOTIFY yields a single notify request.
 * Replies are a single "-OK" or "-ERROR" header followed by a blank line.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SnarlSupport;

namespace Snarl50.Transports
{
	class GNTP : Transport
	{
		public override string Description
		{
			get { return "Handles GNTP notifications"; }
		}

		public override TransportFlags Flags
		{
			get
			{
				return TransportFlags.CloseAfterSend | TransportFlags.WaitForSmallPacket;
			}
		}

		/// <summary>
		/// checks if a message ends with the designated ending for this transport
		/// </summary>
		/// <param name="message"></param>
		/// <returns></returns>
		public override bool GotMessageEnd(string message)
		{
			// end with \r\n\r\n
			return message.EndsWith("\r\n\r\n");
		}

		/// <summary>
		/// Each spawn is a fresh instance with no state carried over.
		/// </summary>
		public override Transport Spawn()
		{
			return new GNTP();
		}

		public override string Protocol
		{
			get { return "GNTP 1.0"; }
		}

		public override string Name
		{
			get { return "gntp"; }
		}

		private class Message
		{
			private List<Block> _blocks = new List<Block>();

			/// <summary>
			/// typically send up the entire incoming message here
			/// </summary>
			/// <param name="message"></param>
			public Message(string message)
			{
				string[] chunks = message.Split(new string[] { "\r\n\r\n" }, StringSplitOptions.RemoveEmptyEntries);
			}
		}

		private class GntpEntry
		{
			private string _name = "";
			private string _value = "";

			/// <summary>
			/// Splits at the first ": ", so "Notification-Name: Mail: new" gives name
			/// "Notification-Name" and value "Mail: new".
			/// </summary>
			public GntpEntry(string data)
			{
				int linkPos = data.IndexOf(": ");
				// A line without ": ", or one starting with it, becomes a name with an empty
				// value; this is how the request line of the first block is stored.
				if ((linkPos == -1) || (linkPos == 0))
				{
					_name = data;
					return;
				}

				_name = data.Substring(0, linkPos);
				_value = data.Substring(linkPos + 2);
			}

			public string Name
			{
				get
				{
					return _name;
				}
			}

			public string Value
			{
				get
				{
					return _value;
				}
			}
		}

		private class Block
		{
			public List<GntpEntry> Entries = new List<GntpEntry>();

			public Block(string chunkData)
			{
				// Lines are split without dropping empties, so a trailing CRLF adds an entry whose
				// name is empty.
				string[] entries = chunkData.Split(new string[] { "\r\n" }, StringSplitOptions.None);
				foreach (string s in entries)
					Entries.Add(new GntpEntry(s));
			}

			public bool HasEntry(string name)
			{
				GntpEntry entry = Entries.Find(r => r.Name == name);
				return (entry != null);
			}

			public string ValueOf(string name)
			{
				GntpEntry entry = Entries.Find(r => r.Name == name);
				if (entry != null)
					return entry.Value;
				return "";
			}
		}

		/// <summary>
		/// Only response and failure types produce text; any other type returns an empty string.
		/// </summary>
		public override string CreateMessage(MessageTypes messageType, MessageContent message)
		{
			StringBuilder retVal = new StringBuilder();

			switch (messageType)
			{
				case MessageTypes.Response:
				case MessageTypes.FailureResponse:
					// a bad request, or a request Snarl refused, is INVALID_REQUEST (300)
					Result failed = message.Results.Find(r => r.StatusCode < SnarlStatusCodes.Success);
					SnarlStatusCodes code = failed != null ? failed.StatusCode : message.StatusCode;
					// Any failing code, or an explicit failure type, gives a GNTP error with code
					// 300, the status name, and the hint in brackets when it is non-empty.
					if (code < SnarlStatusCodes.Success || messageType == MessageTypes.FailureResponse)
					{
						retVal.Append("GNTP/1.0 -ERROR NONE\r\n");
						retVal.Append("Error-Code: 300\r\n");
						retVal.Append("Error-Description: " + General.StatusName(code) + (message.Hint != "" ? " (" + message.Hint + ")" : "") + "\r\n\r\n");
						break;
					}
					// Success is reported as "GNTP/1.0 -OK NONE" followed by a blank line.
					retVal.Append("GNTP/1.0 ");
					retVal.Append("-OK");
					retVal.Append(" NONE");
					retVal.Append("\r\n\r\n");
					break;
			}

			return retVal.ToString();
		}

		public override DecodedMessage DecodeMessage(MessageInfo messageInfo)
		{
			// The result starts as a BadPacket request with an empty hint, so every early return
			// or unmatched case reports BadPacket; only the two successful paths set Success.
			var retVal = new DecodedMessage(SnarlStatusCodes.BadPacket, "");
			retVal.MessageType = MessageTypes.Request;

			// remove the double-EOL, split it into header and body, then split the header into sections
			string[] blocks = messageInfo.Content.Split(new string[] { "\r\n\r\n" }, StringSplitOptions.RemoveEmptyEntries);
			// Empty text, or text made only of blank-line separators, leaves no blocks.
			if (blocks.Length == 0)
				return retVal;

			Block firstBlock = new Block(blocks[0]);

			// get request line (first line of the first block)
			string header = firstBlock.Entries[0].Name;

			// chop it up; expect three fields
			string[] headerChunks = header.Split(new char[] { ' ' });
			// For "GNTP/1.0 REGISTER NONE" the chunks are the protocol, the verb and the
			// encryption field; fewer than three fields are rejected.
			if (headerChunks.Length < 3)
			{
				retVal.ErrorHint = "Bad header " + Melon.Formatting.Quotify(header);
				return retVal;
			}

			// check the protocol
			if (headerChunks[0] != "GNTP/1.0")
			{
				retVal.ErrorHint = "Bad header " + Melon.Formatting.Quotify(header);
				return retVal;
			}

			// determine the verb
			switch (headerChunks[1])
			{
				// -------------- REGISTER
				case "REGISTER":
					if (firstBlock.HasEntry("Application-Name") && firstBlock.HasEntry("Notifications-Count"))
					{
						string appName = firstBlock.ValueOf("Application-Name");
						Request r = new Request("register");
						r.Add("app-title", appName);
						// Spaces become underscores, so application "My App" gets signature
						// "local.protocol.gntp.My_App"; NOTIFY builds the same signature so its
						// notifications match the registration.
						string appSig = "local.protocol.gntp." + appName.Replace(' ', '_');
						r.Add("app-sig", appSig);
						int notifyCount = 0;
						int.TryParse(firstBlock.ValueOf("Notifications-Count"), out notifyCount);
						// A zero or unparsable count, or one needing more blocks than exist, is
						// rejected; with 3 blocks at most 2 notification blocks fit.
						if ((notifyCount == 0) || (notifyCount >= blocks.Length))
						{
							retVal.ErrorHint = "Zero blocks or block count mismatch";
							break;
						}

						// The register request is queued before the addclass requests, so
						// registration comes ahead of the class definitions.
						retVal.Requests.Add(r.ToString());

						// get the notification definition blocks
						for (int i = 1; i <= notifyCount; i++)
						{
							Block b = new Block(blocks[i]);

							Request classRequest = new Request("addclass");
							classRequest.Add("app-sig", appSig);
							classRequest.Add(new Entry("id", b.ValueOf("Notification-Name")));
							classRequest.Add(new Entry("name", b.ValueOf("Notification-Name")));
							string iconResource = b.ValueOf("Notification-Icon");
							// A resource icon is mapped to the temp-folder file name that the
							// resource loop below writes, using the identifier after the
							// 19-character scheme prefix.
							if (iconResource.StartsWith("x-growl-resource://"))
								classRequest.Add("icon", System.IO.Path.GetTempPath() + "gntp-" + iconResource.Substring(19) + ".png");
							retVal.Requests.Add(classRequest.ToString());
						}

						// any remaining blocks should be resources
						for (int i = notifyCount + 1; i < blocks.Length; i++)
						{
							Block b = new Block(blocks[i]);
							// A block whose first line is not Identifier, or an Identifier with no
							// following block, is skipped.
							if (b.Entries[0].Name == "Identifier" && i + 1 < blocks.Length)
							{
								// the resource is kept inside the temp folder
								string filename = System.IO.Path.GetTempPath() + "gntp-" + b.Entries[0].Value + ".png";
								// The file is written only if its path stays inside the temp
								// folder, with the data converted by the system default encoding;
								// the data block is skipped either way.
								if (Melon.FilesAndFolders.IsInsideFolder(System.IO.Path.GetTempPath(), filename))
									System.IO.File.WriteAllBytes(filename, Encoding.Default.GetBytes(blocks[i + 1]));
								i++;
							}
						}

						// Success is set only after every remaining block has been processed.
						retVal.StatusCode = SnarlStatusCodes.Success;
						break;
					}

					retVal.ErrorHint = "Missing 'application-name' or 'notifications-count' entries";

					break;

				// -------------- NOTIFY
				case "NOTIFY":
					// Without both entries the message keeps BadPacket with an empty hint and no
					// requests.
					if (firstBlock.HasEntry("Application-Name") && firstBlock.HasEntry("Notification-Name"))
					{
						Request r = new Request("notify");
						r.Add("app-sig", "local.protocol.gntp." + firstBlock.ValueOf("Application-Name").Replace(' ', '_'));
						r.Add("event-id", firstBlock.ValueOf("Notification-Name"));
						r.Add("title", firstBlock.ValueOf("Notification-Title"));
						r.Add("text", firstBlock.ValueOf("Notification-Text"));
						// Only "yes" or "true", in any case, add a zero duration; any other value
						// leaves duration unset.
						switch (firstBlock.ValueOf("Notification-Sticky").ToLower())
						{
							case "yes":
							case "true":
								r.Add("duration", "0");
								break;
						}
						r.Add("priority", firstBlock.ValueOf("Notification-Priority"));
						r.Add("callback", firstBlock.ValueOf("Notification-Callback-Target"));

						// pass in any 'headers' we can
						foreach (GntpEntry e in firstBlock.Entries)
							if (e.Name.StartsWith("Data-") || e.Name.StartsWith("X-"))
								r.Add(e.Name, e.Value);

						retVal.Requests.Add(r.ToString());
						retVal.StatusCode = SnarlStatusCodes.Success;
					}
					break;

				// unknown request
				default:
					retVal.ErrorHint = "Unknown request type " + Melon.Formatting.Quotify(headerChunks[1]);
					break;
			}

			return retVal;
		}
	}
}
