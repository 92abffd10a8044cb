/*
 * Implements the line-based SNP 2.0 transport. DecodeMessage turns each non-blank "SNP#?..." line
 * into a request string "<action>?key=value&...", and CreateMessage writes one response line per
 * result. A single bad line fails the whole message and throws away the requests already decoded
 * from earlier lines.
 */
using System;
using System.Collections.Generic;
using System.Text;

using SnarlSupport;

namespace Snarl50.Transports
{
    // one request per line, "SNP#?version=2.0&action=<command>&key=value&...", one "SNP/2.0/<code>/<NAME>[/<data>]" line back for each
    class SNP2 : Transport
    {
        private const string PREFIX = "SNP#?";


        public override string Name
        {
            get { return "snp2"; }
        }


        public override string Protocol
        {
            get { return "SNP 2.0"; }
        }


        public override string Description
        {
            get { return "Handles SNP 2.0 requests"; }
        }


        public override TransportFlags Flags
        {
            get { return TransportFlags.SupportsMultipleResponses; }
        }


        public override bool GotMessageEnd(string message)
        {
            // the whole buffer is decoded once any newline has arrived, and any text after the
            // last newline is split and decoded along with the rest.
            return message.IndexOf('\n') > -1;
        }


        public override string CreateMessage(MessageTypes messageType, MessageContent message)
        {
            switch (messageType)
            {
                case MessageTypes.Response:
                case MessageTypes.SuccessResponse:
                case MessageTypes.FailureResponse:
                    // with no results, the one line is built from the message's own status code,
                    // with no data.
                    if (message.Results.Count == 0)
                        return _responseLine((int)message.StatusCode, 0);

                    StringBuilder sb = new StringBuilder();
                    // each result becomes its own CRLF-terminated line, in the order of Results.
                    foreach (Result r in message.Results)
                        sb.Append(_responseLine((int)r.StatusCode, r.Data));

                    return sb.ToString();

                // request and other message types produce no text on this transport.
                default:
                    return "";
            }
        }


        private string _responseLine(int code, int data)
        {
            // the code is printed without its sign and the name is upper-cased, and data is added
            // only when positive. For example, -109 with data 0 gives "SNP/2.0/109/<NAME>\r\n",
            // while Success with data 42 gives "SNP/2.0/0/<NAME>/42\r\n".
            return "SNP/2.0/" + Math.Abs(code).ToString() + "/" + General.StatusName((SnarlStatusCodes)code).ToUpper() + (data > 0 ? "/" + data.ToString() : "") + "\r\n";
        }


        public override DecodedMessage DecodeMessage(MessageInfo messageInfo)
        {
            DecodedMessage m = new DecodedMessage();
            m.MessageType = MessageTypes.Request;

            foreach (string line in messageInfo.Content.Split('\n'))
            {
                // splitting on '\n' and then trimming removes the '\r' of CRLF lines, and blank
                // lines are skipped.
                string l = line.Trim();
                if (l == "")
                    continue;

                string request;
                // StatusCode is overwritten on each line, so after the loop it is Success only if
                // every line passed.
                m.StatusCode = _decodeLine(l, out request);
                if (m.StatusCode != SnarlStatusCodes.Success)
                {
                    m.ErrorHint = "Bad request '" + l + "'";
                    // clearing the list also drops the earlier good lines, so nothing from a
                    // partly bad message is carried out.
                    m.Requests.Clear();
                    return m;
                }

                m.Requests.Add(request);
            }

            // a message made only of blank lines ends up here as BadPacket.
            if (m.Requests.Count == 0)
                return new DecodedMessage(SnarlStatusCodes.BadPacket, "No request");

            return m;
        }


        // escaped ampersands ("&&", "\&") are left for the Request to decode
        private SnarlStatusCodes _decodeLine(string line, out string request)
        {
            request = "";
            if (!line.StartsWith(PREFIX))
                return SnarlStatusCodes.InvalidHeader;

            // escaped ampersands become "%26" before the split, so they stay inside their value;
            // "text=a&&b" becomes one item, "text=a%26b".
            string content = line.Substring(PREFIX.Length).Replace("&&", "%26").Replace("\\&", "%26");
            string version = null;
            string action = null;
            List<string> items = new List<string>();

            foreach (string item in content.Split('&'))
            {
                int p = item.IndexOf('=');
                // an item without '=' counts as a key with the value "", so a bare "version" is
                // found but then fails the "2.0" test.
                string key = p > -1 ? item.Substring(0, p) : item;
                string value = p > -1 ? item.Substring(p + 1) : "";

                // the first action= is the command; any later ones belong to it (e.g. notification actions)
                if (key == "version" && version == null)
                    version = value;

                else if (key == "action" && action == null)
                    action = value;

                else if (item != "")
                    items.Add(item);
            }

            // only the first version= and action= are taken out; an empty action is treated like a
            // missing one.
            if (version == null || string.IsNullOrEmpty(action))
                return SnarlStatusCodes.ArgMissing;

            if (version != "2.0")
                return SnarlStatusCodes.UnsupportedVersion;

            // "SNP#?version=2.0&action=notify&title=Hi" gives "notify?title=Hi", and with no other
            // items just "notify". Empty items, such as one left by a trailing "&", were already
            // dropped.
            request = action + (items.Count > 0 ? "?" + string.Join("&", items) : "");
            return SnarlStatusCodes.Success;
        }
    }
}
