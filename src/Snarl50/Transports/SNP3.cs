using System;
using System.Text;
using System.Collections.Generic;
using System.Net.Sockets;

using syvodex.Oxide;



namespace Snarl50.Transports
{
    /// <summary>
    /// Multi-line messages ending in an END line. Each connection needs its own instance, because
    /// _buffer carries leftover text between calls.
    /// </summary>
    class SNP3 : Transport
    {
        private const string END = "\r\nEND\r\n";
        /// <summary>
        /// Text received after the first END, prepended to the next message decoded.
        /// </summary>
        private string _buffer = "";


        public override string Name
        {
            get { return "snp3"; }
        }


        public override string Protocol
        {
            get { return "SNP 3.0"; }
        }


        public override string Description
        {
            get { return "Handles connections using SNP 3.0"; }
        }


        public override TransportFlags Flags
        {
            get { return TransportFlags.SupportsCallbacks | TransportFlags.SupportsMultipleResponses; }
        }


        public override Transport Spawn()
        {
            // A fresh instance, so one connection's leftover text never mixes into another's.
            return new SNP3();
        }



        public override bool GotMessageEnd(string message)
        {
            return message.IndexOf(END) > -1;
        }


        private string _getHeader(string message)
        {
            string r = "";
            // Returns the first non-empty line, but only when there are at least two such lines;
            // otherwise it returns "".
            if (message != "")
            {
                string[] b = message.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                if (b.Length > 1)
                {
                    r = b[0];
                }
            }
            return r;
        }


        /// <summary>
        /// Create a "CIL" response from a "modern" message type
        /// </summary>
        /// <param name="messageType"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public override string CreateMessage(MessageTypes messageType, MessageContent message)
        {
            // Message types not listed below produce an empty string.
            StringBuilder sb = new StringBuilder();

            switch (messageType)
            {
                // a response to a request - use SNP3Response
                case MessageTypes.Response:
                case MessageTypes.FailureResponse:
                    SNP3Response r = new SNP3Response(message);
                    return r.ToString();


                case MessageTypes.Callback:
                    SNP3Response cb = new SNP3Response(message);
                    return cb.ToString();


                case MessageTypes.Forward:
                    sb.Append("SNP/3.0 FORWARD\r\n");
                    // The forwarded notification travels as one line; CRLFs inside values are
                    // reduced to LF before escaping.
                    sb.Append(ForwardedNotification.AsRequest(message.NotificationInfo) + "\r\n");
                    sb.Append("END\r\n");

                    break;


                case MessageTypes.SubscribeRequest:
                    sb.Append("SNP/3.0\r\n");
                    sb.Append("subscribe\r\n");
                    sb.Append("END\r\n");

                    break;
            }

            return sb.ToString();
        }


        public override DecodedMessage DecodeMessage(MessageInfo messageInfo)
        {
            DecodedMessage decoded = new DecodedMessage();
            decoded.MessageType = MessageTypes.Unknown;

            // Leftover text from the previous call comes first, so a message split across reads is
            // rejoined.
            messageInfo.Content = _buffer + messageInfo.Content;
            _buffer = "";

            int p = messageInfo.Content.IndexOf(END);
            if (p == -1)
            {
                System.Diagnostics.Debug.WriteLine("this shouldn't happen");
                return decoded;
            }
            // Only the first message is decoded now. "A\r\nEND\r\nB" handles A, keeps "B" for the
            // next call and sets MoreToDo so the caller decodes again.
            if ((p + END.Length) < messageInfo.Content.Length)
            {
                _buffer = messageInfo.Content.Substring(p + END.Length);
                messageInfo.Content = messageInfo.Content.Substring(0, p + END.Length);
                decoded.MoreToDo = true;
            }

            // After trimming, the header is the first line and END the last.
            messageInfo.Content = messageInfo.Content.Trim();
            if (string.IsNullOrEmpty(messageInfo.Content))
            {
                System.Diagnostics.Debug.WriteLine("content empty");
                return decoded;
            }

            // Microsoft's XMLHTTPRequest bundles an update of its own internal string with the \r\nEND\r\n, meaning it ends up being
            // two requests sent as one message. Boo. The fix is to split and drop the second (blank) string
            string[] s = messageInfo.Content.Split(new string[] {"\r\n"}, StringSplitOptions.RemoveEmptyEntries);
            string hdr = s[0].Trim();
            if (!hdr.StartsWith("SNP/3.0")) return decoded;
            // Fewer than three lines means a header and END with nothing between them.
            if (s.Length < 3)
            {
                decoded.StatusCode = SnarlSupport.SnarlStatusCodes.NoActionsProvided;
                return decoded;
            }


            // check it's a notification and not other
            string[] parts = hdr.Split(new char[] { ' ' } );
            
            if (parts.Length > 1)
            {
                switch (parts[1])
                {
                    case "NOTIFY":
                        decoded.MessageType = MessageTypes.Request;
                        break;

                    case "FORWARD":
                        decoded.MessageType = MessageTypes.Forward;
                        break;

                    case "OK":
                        decoded.MessageType = MessageTypes.SuccessResponse;
                        break;



                    case "FAILED":
                        decoded.MessageType = MessageTypes.FailureResponse;
                        break;


                    default:
                        decoded.StatusCode = SnarlSupport.SnarlStatusCodes.InvalidHeader;
                        return decoded;
                }
            }
            else
                decoded.MessageType = MessageTypes.Request;


            // if we have a password set up, check for it if this is a request
            switch (decoded.MessageType)
            {
                case MessageTypes.Forward:
                case MessageTypes.Request:
                case MessageTypes.SubscribeRequest:
                    decoded.StatusCode = _checkAuth( parts);
                    if (decoded.StatusCode != SnarlSupport.SnarlStatusCodes.Success) return decoded;
                    break;
            }


            _checkEncryption(parts);


            // Step through the options and get what we're after. We skip the first and don't process
            // the last as they're vital elements and we don't need them
            List<string> lines = new List<string>();
            // Skips s[0], the header, and the last line, END.
            for (int i = 1; i < s.Length - 1; i++)
                lines.Add(s[i]);

            switch (decoded.MessageType)
            {
                // if we have a request, then dump the lines into the request list
                case MessageTypes.Request:
                    decoded.StatusCode = SnarlSupport.SnarlStatusCodes.Success;
                    foreach (string l in lines)
                    {
                        decoded.Requests.Add(l);
                    }


                    break;


                // if forwarding, we need to ignore responses (so we don't loop)
                case MessageTypes.Forward:
                    foreach (string l in lines)
                    {
                        // Only notify lines are forwarded. A forward carrying none is refused with
                        // BlockedByRedirect.
                        if (l.StartsWith("notify?")) decoded.Requests.Add(l);
                    }
                    decoded.StatusCode = decoded.Requests.Count > 0 ? SnarlSupport.SnarlStatusCodes.Success : SnarlSupport.SnarlStatusCodes.BlockedByRedirect;
                    break;


                // if it's a success response, extract any data- or x- headers that the other end has provided
                case MessageTypes.SuccessResponse:
                    foreach (string l in lines)
                    {
                        // Only "x-" and "data-" lines are kept from a response; all other lines
                        // are ignored.
                        if (l.StartsWith("x-") || l.StartsWith("data-"))
                        {
                            Entry en = new Entry(l, true);
                            decoded.Add(en);
                        }
                    }
                    decoded.StatusCode = SnarlSupport.SnarlStatusCodes.Success;
                    break;
            }

            return decoded;
        }


        private SnarlSupport.SnarlStatusCodes _checkEncryption( string[] messageHeader)
        {
            // Encryption not currently implemented, so...
            return SnarlSupport.SnarlStatusCodes.Success;
        }


        /// <summary>
        /// Check authentication in the supplied request, if network passwords are turned on
        /// </summary>
        /// <param name="messageHeader">Array of header lines containing authentication data if required</param>
        /// <returns>SNARL_SUCCESS if authenticated, otherwise a suitable failure code</returns>
        private SnarlSupport.SnarlStatusCodes _checkAuth(string[] messageHeader)
        {
            // Don't bother checking unless required
            if (!SnarlGlobals.Settings.IsNetworkPasswordRequired)
                return SnarlSupport.SnarlStatusCodes.Success;

            // If there are suitable entries in the header data, then check it
            if (messageHeader.Length < 3)
            {
                // The key is expected as the third header token. Without it, the local user is
                // told and the request is refused.
                SnarlGlobals.DoSnarlNotification("Password Required", "Authentication is required for SNP 3", "!system-no");
                return SnarlSupport.SnarlStatusCodes.InvalidHeader;
            }

            Melon.KeyComparator cmp = new Melon.KeyComparator(SnarlGlobals.Settings.DecryptedNetworkPassword, messageHeader[2]);
            if (cmp.Matches)
                return SnarlSupport.SnarlStatusCodes.Success;

            SnarlGlobals.DoSnarlNotification("Password Mismatch", "Authentication is required for SNP 3: " + cmp.Why.ToString(), "!system-no");

            // Failures not listed here become a plain authentication failure.
            switch (cmp.Why)
            {
                case Melon.KeyCompareFailures.UnsupportedHashing:
                    return SnarlSupport.SnarlStatusCodes.UnsupportedHashing;

                case Melon.KeyCompareFailures.InvalidKeyHashAndSalt:
                    return SnarlSupport.SnarlStatusCodes.InvalidHeader;

                case Melon.KeyCompareFailures.InvalidSalt:
                case Melon.KeyCompareFailures.InvalidKeyHash:
                    return SnarlSupport.SnarlStatusCodes.HashTypeMismatch;

                default:
                    return SnarlSupport.SnarlStatusCodes.AuthenticationFailure;
            }
        }


        /// <summary>
        /// Determine whether this is a "forward" request
        /// </summary>
        /// <param name="header">Request header</param>
        /// <returns>True for a forward request</returns>
        private bool _isForward(string header)
        {
            // Only a header with at least one space and "FORWARD" as its second token counts.
            if (!header.StartsWith("SNP/3.0") || header.IndexOf(' ')==-1) return false;
            string[] parts = header.Split(new char[] { ' ' });
            if (parts.Length < 2) return false;
            return parts[1] == "FORWARD";
        }
    }
}
