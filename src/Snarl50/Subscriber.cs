/*
 * Represents one remote subscriber that receives forwarded notifications, built either from an
 * incoming Request or directly from its parts. The Request path validates the arguments into
 * Status, resolves a display hostname, and picks one destination: an HTTP forward-to URL or the
 * caller's address on its reply port. Forward applies the block flag and the application filter,
 * then send hands the notification to a background thread. That thread either uploads JSON to the
 * URL or sends a Forward message through the transport. Test sets a flag so that thread reports
 * the outcome as a local notification, and AdminInfo renders the subscriber as an HTML table row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using Melon;
using System.Threading;

namespace Snarl50
{
    public class Subscriber
    {
        /// <summary>
        /// Set only when no forward-to URL is given; Disconnect and the socket branch of
        /// threadSender send to it.
        /// </summary>
        IPEndPoint _destinationEndpoint;
        string _guid = "";
        string _uid = "";
        SubscriberFilterTypes _filterType;
        /// <summary>
        /// The Request constructor overwrites this on each failed check, so the last failing check
        /// decides the value; the other constructor does no checks and leaves it NotInitialised.
        /// </summary>
        SnarlSupport.SnarlStatusCodes _status = SnarlSupport.SnarlStatusCodes.NotInitialised;
        string _subscriberHostname = "";
        string _subscriberIpAddress = "";
        List<string> _filters = new List<string>();
        Transport _transport;
        string _subscriberNode = "";
        bool _isBlocked = false;
        string _forwardTo = "";
        /// <summary>
        /// Set by Test and cleared by threadSender after it has reported the result.
        /// </summary>
        bool _wantResultNotification = false;

        public Subscriber(Request request)
        {
            initialise(
                request.SafeGetValue("forward-to", ""), 
                request.SafeGetValue("reply-port", ""), 
                request.UID, 
                request.SafeGetValue("filter", ""),
                request.SafeGetValue("filter-type", ""),
                request.Transport,
                request.RemoteEndpoint);
        }

        /// <summary>
        /// Builds a subscriber without validation: the hostname and IP stay empty, no destination
        /// endpoint is made, and the filter type keeps the enum's default value.
        /// </summary>
        public Subscriber(string forwardTo, string uid, string filter, Transport transport, IPEndPoint remoteEndPoint)
        {
            _guid = System.Guid.NewGuid().ToString();
            _forwardTo = forwardTo;
            _uid = uid;
            _transport = transport;
            getFilter(filter);
        }

        void initialise(string forwardTo, string replyPort, string uid, string filter, string filterType, Transport transport, IPEndPoint remoteEndPoint)
        {
            // The checks do not return early, so later checks can replace an earlier status.
            if (uid == "")
            {
                _status = SnarlSupport.SnarlStatusCodes.ArgMissing;
            }

            // Exactly one of reply-port and forward-to must be given: neither gives ArgMissing,
            // both give InvalidArg.
            if ((replyPort == "") && (forwardTo == ""))
            {
                _status = SnarlSupport.SnarlStatusCodes.ArgMissing;
            }

            if ((replyPort != "") && (forwardTo != ""))
            {
                _status = SnarlSupport.SnarlStatusCodes.InvalidArg;
            }

            int port = 0;
            // The port is parsed only for reply-port subscribers; a reply port of "70000" is over
            // 65535 and gives InvalidArg.
            if (forwardTo == "")
            {
                port = replyPort.StringToNumber(0);
                if ((port == 0) || (port > 65535))
                {
                    _status = SnarlSupport.SnarlStatusCodes.InvalidArg;
                }
            }

            // A local endpoint leaves the IP address empty, so Uid, SubscriberInfo and Details
            // carry no address for it.
            if (remoteEndPoint != null)
            {
                if (remoteEndPoint.IsEndpointLocal())
                {
                    _subscriberHostname = "(Local computer)";
                }
                else
                {
                    try
                    {
                        // Reverse DNS lookup for display only; the address itself is always kept
                        // as the IP.
                        _subscriberHostname = Dns.GetHostEntry(remoteEndPoint.Address).HostName;
                    }
                    catch (SocketException)
                    {
                        // no reverse entry: the address stands for the name
                        _subscriberHostname = remoteEndPoint.Address.ToString();
                    }
                    _subscriberIpAddress = remoteEndPoint.Address.ToString();
                }
            }
            else
            {
                _subscriberHostname = "(Local computer)";
            }

            // A forward URL takes precedence; without one, a missing endpoint leaves nowhere to
            // reply and gives BadSocket.
            if (forwardTo != "")
            {
                _forwardTo = forwardTo;
            }
            else if (remoteEndPoint == null)
            {
                _status = SnarlSupport.SnarlStatusCodes.BadSocket;
            }
            else
            {
                // Replies go to the caller's address on the port it asked for, not the port it
                // connected from.
                _destinationEndpoint = new IPEndPoint(remoteEndPoint.Address, port);
            }
            
            _guid = System.Guid.NewGuid().ToString();
            _uid = uid;
            _transport = transport;
           
            // Any value other than "exclusive", including an empty one, gives an inclusive filter.
            if (filterType == "exclusive")
            {
                _filterType = SubscriberFilterTypes.Exclusive;
            }
            else
            {
                _filterType = SubscriberFilterTypes.Inclusive;
            }

            getFilter(filter);

            // Success only when no check above set a status.
            if (_status == SnarlSupport.SnarlStatusCodes.NotInitialised)
            {
                _status = SnarlSupport.SnarlStatusCodes.Success;
            }
        }

        public string Guid
        {
            get
            {
                return _guid;
            }
        }

        public SnarlSupport.SnarlStatusCodes Status
        {
            get
            {
                return _status;
            }
        }
        
        public string Uid
        {
            get 
            {
                // Appending the IP keeps the same UID from different machines apart; local
                // subscribers add nothing.
                return _uid+_subscriberIpAddress; 
            }
        }

        public bool IsBlocked
        {
            get
            {
                return _isBlocked;
            }
            set
            {
                _isBlocked = value;
            }
        }

        public string IPAddress
        {
            get
            {
                return _subscriberIpAddress;
            }
        }

        public string SubscriberInfo
        {
            
            get
            {
                string si = _subscriberHostname;
                if (_subscriberIpAddress != "")
                {
                    si+=" ("+_subscriberIpAddress+")";
                }
                return si;
            }
        }
        
        public string Details
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                if (_forwardTo != "")
                {

                    sb.AppendFormat("{0} [Forward to {1}]", _subscriberHostname, _forwardTo);
                }
                else
                {
                    sb.AppendFormat("{0}", _subscriberHostname);
                    
                    if (_subscriberIpAddress != "")
                    {
                        sb.AppendFormat(" ({0})", _subscriberIpAddress);
                    }
                }

                return sb.ToString();
               
            }
        }        
        
        public void Disconnect()
        {
            // Only reply-port subscribers are sent a Goodbye; forward-to subscribers are sent
            // nothing.
            if (_destinationEndpoint != null)
            {
                MessageContent content = new MessageContent(SnarlSupport.SnarlStatusCodes.Success);
                content.Add("uid", _uid);
                Network.SendData(_destinationEndpoint, _transport.CreateMessage(MessageTypes.Goodbye, content));
            }
        }

        /// <summary>
        /// Rebuilds the filter list: empty or "*" means no filter. For example "AppA;AppB, AppC"
        /// becomes "AppA AppB  AppC", splits into four parts, and the empty part is dropped,
        /// leaving three names.
        /// </summary>
        void getFilter(string filter)
        {
            _filters = new List<string>();
            if (filter == "" || filter == "*")
            {
                return;
            }

            filter = filter.Replace(';',' ');
            filter = filter.Replace(',', ' ');
            string[] f = filter.Split( new char[]{' '} );
            foreach (string s in f ) 
	        {
                if (s.Trim() != "")
                {
                    _filters.Add(s);
                }
	        }
        }

        /// <summary>
        /// Success means the send thread was started, not that delivery succeeded; blocking is
        /// checked before the filter.
        /// </summary>
        public SnarlSupport.SnarlStatusCodes Forward(Notification notification)
        {
            SnarlSupport.SnarlStatusCodes state = SnarlSupport.SnarlStatusCodes.NotInitialised;

            if (_isBlocked)
            {
                state = SnarlSupport.SnarlStatusCodes.AccessDenied;
            }
            else if (matchesFilter(notification))
            {
                send(notification);
                state = SnarlSupport.SnarlStatusCodes.Success;
            }
            else
            {
                state = SnarlSupport.SnarlStatusCodes.ERROR_NOT_SUBSCRIBED;
            }
            
            return state;
        }
        
        public void Test()
        {
            Request request;
            // Both branches build the same request.
            if (_forwardTo != "")
            {
                request = RequestBuilder.EZNotifyRequest(
                        "Subscriber test notification",
                        "Hello from " + Environment.MachineName,
                        "!system-info",
                        "",
                        "",
                        "");

            }
            else
            {
                request = RequestBuilder.EZNotifyRequest(
                        "Subscriber test notification", 
                        "Hello from " + Environment.MachineName,
                        "!system-info",
                        "",
                        "",
                        "");
            }

            request.Add("data-clacks-overhead", "GNU Terry Pratchett");
            request.Add("data-speedlock", "LOADING: Please wait");
            request.Add("data-basic", "SHARP BASIC SP-5025");

            _wantResultNotification = true;
            // The test goes out as a notification from Snarl's own app using its first event, and
            // it bypasses the block flag and the filter.
            send(new Notification(SnarlGlobals.SnarlApp, SnarlGlobals.SnarlApp.Events[0],request));
        }
        
        bool matchesFilter(Notification notification)
        {
            // With filters, the Contains result is compared against the exclusive flag: inclusive
            // matches listed signatures, exclusive matches unlisted ones. An empty list matches
            // every app.
            return (_filters.Count == 0) || (_filters.Contains(notification.App.Signature) != (_filterType == SubscriberFilterTypes.Exclusive));
        }
        
        void send(Notification notification)
        {
            // Each notification gets its own background thread, so the caller is not held up and
            // the thread does not keep the process alive.
            Thread senderThread = new Thread(new ParameterizedThreadStart(threadSender));
            senderThread.IsBackground = true;
            senderThread.Start(notification);
        }
        
        void threadSender(object o)
        {
            Notification notification = o as Notification;
            
            bool result = false;
            // WebClient.UploadString sends the JSON body as a POST; any exception counts as a
            // failure.
            if (!string.IsNullOrEmpty(_forwardTo))
            {
                
                using (var client = new WebClient())
                {
                    try
                    {
                        client.UploadString(_forwardTo, notification.ToJObject().ToString() );
                        result = true;
                    }
                    catch (Exception)
                    {
                        result = false;
                    }
                }
            }
            else
            {
                string outgoing = _transport.CreateMessage(
                                        MessageTypes.Forward,
                                        new MessageContent(SnarlSupport.SnarlStatusCodes.NotInitialised,
                                                    "",
                                                    notification));

                // For socket delivery, result becomes true once a non-empty message is handed to
                // SendData.
                if (!string.IsNullOrEmpty(outgoing))
                {
                    Network.SendData(_destinationEndpoint, outgoing);
                    result = true;
                }
            }

            // Only a send started by Test reports its outcome; clearing the flag keeps later
            // forwards silent.
            if (_wantResultNotification)
            {
                if (result)
                {
                    SnarlGlobals.DoSnarlNotification("Subscriber test sent successfully","", "!system-yes","","");
                }
                else
                {
                    SnarlGlobals.DoSnarlNotification("Subscriber test failed", "There was an error sending the notification to the destination computer", "!system-no", "",""); ;
                }




                _wantResultNotification = false;
            }
              
        }
        
        public string AdminInfo
        {
            get
            {
                StringBuilder sb = new StringBuilder();

                sb.Append("<tr>");
                // Details and the filter text are HTML-encoded; the Guid forms the enable, block
                // and test link paths.
                sb.Append("<td align='left'><img src='/imx/"+ _transport.Icon+"' width='48' height='48'>&nbsp;" + WebUtility.HtmlEncode(Details) + "</td>");
                sb.Append("<td colspan='2' nowrap>"+WebUtility.HtmlEncode(filterDetails)+"</td>");
                sb.Append("<td nowrap>"+_transport.Protocol+"</td>");
                sb.Append("<td nowrap>");
                if (_isBlocked)
                {
                    sb.Append("<font class='bad'><b>Blocked</b></font> [<a href='/subscriber/" + _guid + "/enable'> Enable</a> ]");
                }
                else
                {
                    sb.Append("<font class='ok'><b>Enabled</b></font> [<a href='/subscriber/" + _guid + "/block'> Block</a> ]");
                }
                sb.Append("</td>");

                sb.Append("<td nowrap>[ <a href='/subscriber/"+Guid+"/test'>Send test</a> ]</td>");
                sb.Append("</tr>");
                return sb.ToString();
            }
        }

        string filterDetails
        {
            get
            {
                // An empty list matches every app, as in matchesFilter.
                if (_filters.Count == 0)
                {
                    return "All applications";
                }

                StringBuilder sb = new StringBuilder();
                foreach (string s in _filters)
                {
                    // Each name is followed by a comma and a space, so exclusive filters AppA and
                    // AppB read "All but AppA, AppB, ".
                    sb.Append(s + ", ");
                }
                if (_filterType == SubscriberFilterTypes.Exclusive)
                {
                    return "All but "+sb.ToString();
                }
                return "Only "+sb.ToString();
            }
        }
   }
}
