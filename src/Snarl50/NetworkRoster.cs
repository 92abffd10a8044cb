using System;
using System.Net;
using System.Text;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;
using Melon;

namespace Snarl50
{
    /// <summary>
    /// Owns every network object. Subscribers are remote hosts receiving from us; subscriptions are
    /// us receiving from remote hosts. The list properties return the live lists, so callers share
    /// and modify the same instances.
    /// </summary>
    public class NetworkRoster
    {
        /// <summary>
        /// True only while Start is running, so other code can tell start-up from later changes.
        /// </summary>
        bool _starting = false;

        List<Transport> _transports = new List<Transport>();
        List<Listener> _listeners = new List<Listener>();
        List<Subscriber> _subscribers = new List<Subscriber>();
        List<Subscription> _subscriptions = new List<Subscription>();
        List<Forwarder> _forwards = new List<Forwarder>();

        // definitions for service discovery (snpd/zeroconfig)
        #region Service Discovery
        private syvodex.ServiceDiscovery.SnpdServer _discoveryServer = null;
        #endregion	// service discovery

        /// <summary>
        /// Maps IP-address strings to hostnames. It is filled by background lookups and guarded by
        /// locking the dictionary itself.
        /// </summary>
        Dictionary<string, string> _dnsLookup = new Dictionary<string, string>();
        public bool IsStarting
        {
            get
            {
                return _starting;
            }
        }
        /// <summary>
        /// Order matters: transports are registered before anything that looks them up by protocol,
        /// and all listeners are created before any of them runs. Service discovery comes last, so
        /// the listeners it advertises are already running.
        /// </summary>
        public void Start()
        {
            this._starting = true;

            // Add our transports which are industry-standard; these are what actually define the protocols R5 uses, with transports defining
            // a named protocol type; the roster is then searchable by type in order to spawn new receivers as needed.
            //
            // add new network transports here
            addTransport(new Transports.SNP1());
            addTransport(new Transports.SNP2());
            addTransport(new Transports.SNP3());
            addTransport(new Transports.SNPHTTP());
            addTransport(new Transports.GNTP());
            addTransport(new Transports.SNP31transport());

            // initialise any custom transports
            Trace.WriteLine("NetworkRoster.Start(): loading custom transports...");
            foreach (Transport a in _transports)
            {
                // Only custom transports get Initialise here. Every transport has already received
                // Initialise2 in addTransport.
                if (a.Flags.HasFlag(TransportFlags.CustomTransport))
                {
                    a.Initialise();
                }
            }

            // add our static listeners
            Trace.WriteLine("NetworkRoster.Start(): loading listeners...");
            // The Win32 listener is always first in the list and does not come from user settings.
            _listeners.Add(new Listener(SnarlGlobals.Win32Transport,true));

            // add any user listeners
            Listener newListener;
            foreach (SnarlShared.ListenerSettingsPack l in SnarlGlobals.MasterSettings.Network.Listeners)
            {
                // ensure we have a guid
                if (string.IsNullOrEmpty(l.Guid))
                {
                    // The new guid is saved straight away, so the listener keeps the same identity
                    // on the next start.
                    l.Guid = Guid.NewGuid().ToString();
                    SnarlGlobals.WriteSettings();
                }

                // load the listener & add it to the list
                newListener = new Listener(l.Guid);
                _listeners.Add(newListener);
            }

            // run listeners - start AFTER they've all been defined to avoid a race condition
            Trace.WriteLine("NetworkRoster.Start(): starting listeners...");
            foreach (Listener l in _listeners)
            {
                l.Run();
            }

            // add subscriptions
            Trace.WriteLine("NetworkRoster.Start(): loading subscriptions...");
            foreach (SnarlShared.SubscriptionSettingsPack l in SnarlGlobals.MasterSettings.Network.Subscriptions)
            {
                Subscription s = new Subscription(l);
                _subscriptions.Add(s);
                s.Start(false);
            }

            // load any forwards
            Trace.WriteLine("NetworkRoster.Start(): loading forwarders...");
            foreach (SnarlShared.ForwardSettingsPack l in SnarlGlobals.MasterSettings.Network.Forwards)
            {
                // Forwarders are created from their guid only; nothing is started for them here.
                _forwards.Add(new Forwarder(l.Guid));
            }

            SetServiceDiscovery(SnarlGlobals.MasterSettings.Config.Network.AllowServiceDiscovery);

            _starting = false;
        }
        /// <summary>
        /// Discovery stops first, so nothing more is advertised while the rest shuts down.
        /// Listeners quit before custom transports tidy up. Forwarders are not touched, and entries
        /// stay in their lists.
        /// </summary>
        public void Stop()
        {
            stopServiceDiscovery();

            // end any connected subscribers
            foreach (Subscriber s in _subscribers)
            {
                s.Disconnect();
            }

            // end any ongoing subscriptions
            foreach (Subscription s in _subscriptions)
            {
                s.Stop();
            }
            
            // remove listeners so they stop accepting further connections
            foreach (Listener l in _listeners)
            {
                l.Quit();
            }

            // allow any custom transports to clean up
            foreach (Transport t in _transports)
            {
                if (t.Flags.HasFlag(TransportFlags.CustomTransport))
                {
                    t.TidyUp();
                }
            }
        }
        //*****************************************************************************
        #region Management Interface
        public HtmlContent MgmtEndPoint(WebHttpUtility.Uri uri)
        {
            // Takes the next segment and pops it, so each handler sees only the rest of the path.
            // An unmatched name leaves hc null.
            string next = uri.Next;
            uri.Pop();

            HtmlContent hc = null;

            switch (next)
            {
                case "listeners":
                    hc = mgmtListenersEndPoint(uri);
                    break;
                case "forwards":
                    hc = mgmtForwardsEndPoint(uri);
                    break;
                case "subscriptions":
                    hc = mgmtSubscriptionsEndPoint(uri);
                    break;
                case "subscribers":
                    hc = mgmtSubscribersPage();
                    break;
                case "transports":
                    hc = mgmtTransportsPage();
                    break;
            }
            return hc;
        }
        #endregion
        //*****************************************************************************
        #region DNS Lookup
        public void AsyncDNSQuery(IPEndPoint endPoint)
        {
            // The background thread keeps a slow reverse lookup from blocking the caller and does
            // not hold the process open on exit.
            new Thread(new ParameterizedThreadStart(dnsQueryThread)) { IsBackground = true }.Start(endPoint);
        }
        void dnsQueryThread(object endPoint)
        {
            IPEndPoint ep = (IPEndPoint)endPoint;
            string hostname = "";
            try
            {
                // On failure hostname stays empty and nothing is stored, so any earlier result for
                // that address is kept.
                hostname = System.Net.Dns.GetHostEntry(ep.Address).HostName;
            }
            catch (Exception)
            {
            }
            if (!string.IsNullOrEmpty(hostname))
            {
                lock (_dnsLookup)
                {
                    // Remove then Add replaces an existing entry. Add alone would throw on a
                    // duplicate key.
                    _dnsLookup.Remove(ep.Address.ToString());
                    _dnsLookup.Add(ep.Address.ToString(), hostname);
                }
            }
        }
        /// <summary>
        /// Returns an empty string while the address has not been resolved; the indexer's
        /// KeyNotFoundException is swallowed.
        /// </summary>
        public string LookupHostname(string ipAddress)
        {
            string hostname = "";
            try
            {
                lock (_dnsLookup)
                {
                    hostname = _dnsLookup[ipAddress];
                }
            }
            catch
            {
            }
            return hostname;
        }
        #endregion
        //*****************************************************************************
        #region Subscriptions (client, receiving)

        public List<Subscription> Subscriptions
        {
            get
            {
                return _subscriptions;
            }
        }
        /// <summary>
        /// Always returns true. The new subscription is added to the in-memory list only, not to
        /// MasterSettings.
        /// </summary>
        public bool AddSubscription(out Subscription subscription)
        {
            subscription = new Subscription();
            _subscriptions.Add(subscription);
            return true;
        }
        /// <summary>
        /// Stopping comes first so nothing more arrives. The subscription is then dropped from the
        /// list and settings, and the events it already delivered are deleted last.
        /// </summary>
        private void deleteSubscription(Subscription subscription)
        {
            // disconnect us from this subscription
            subscription.Stop();

            // remove it from the list we're managing
            _subscriptions.Remove(subscription);

            // remove it from the settings
            var s = SnarlGlobals.MasterSettings.Network.Subscriptions.Find(r => r.Guid == subscription.Guid);
            if (s != null)
            {
                SnarlGlobals.MasterSettings.Network.Subscriptions.Remove(s);
                SnarlGlobals.WriteSettings();
            }

            // finally, delete any notifications we still have from it too; it's been removed by the remote user and we don't want to see anything from it
            SnarlGlobals.SubsManagerApp.DeleteEvent(subscription.Guid);
        }
        /// <summary>
        /// The path is empty (list page), "add", or "&lt;guid&gt;/&lt;action&gt;". An unknown guid
        /// or action returns null, which the caller turns into NotFound.
        /// </summary>
        HtmlContent mgmtSubscriptionsEndPoint(WebHttpUtility.Uri uri)
        {
            Subscription sub = null;
            switch (uri.Next)
            {
                case "": 
                    return mgmtSubscriptionsPage;
                case "add":
                    // add a new subscription
                    SnarlGlobals.NetworkRoster.AddSubscription(out sub);
                    // Redirects to the new item's edit page, built as the breadcrumb trail plus
                    // "/<guid>/edit".
                    return new HtmlContent("<h2>Creating new subscription...</h2>", uri.BreadcrumbTrail + "/" + sub.Guid + "/edit");
            }
            sub = SnarlGlobals.NetworkRoster.Subscriptions.Find(r => r.Guid == uri.Next);
            if (sub == null)
            {
                return null;
            }
            uri.Pop();

            HtmlContent hc = null;
            switch (uri.Next)
            {
                case "connect":
                    sub.Start(true);
                    hc = new HtmlContent("<h2>Retrying subscription...</h2>", "/network/subscriptions");
                    break;
                case "delete":
                    deleteSubscription(sub);
                    hc = new HtmlContent("<h2>Deleting subscription...</h2>", "/network/subscriptions");
                    break;
                case "disable":
                    sub.SetEnabled(false);
                    hc = new HtmlContent("<h2>Disabling...</h2>", "/network/subscriptions");
                    break;
                case "edit":
                    hc = sub.MgmtEditPage;
                    break;
                case "enable":
                    sub.SetEnabled(true);
                    hc = new HtmlContent("<h2>Enabling...</h2>", "/network/subscriptions");
                    break;
                case "end":
                    sub.Stop();
                    hc = new HtmlContent("<h2>Unsubscribing...</h2>", "/network/subscriptions");
                    break;
                case "update":
                    hc = sub.UpdateSettings(uri.Query);
                    break;
            }
            return hc;
        }
        HtmlContent mgmtSubscriptionsPage
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(HtmlHelpers.Mk2.InfoText(string.Format(
                    "Snarl can subscribe to notifications issued from remote sources, which appear to Snarl as trusted forwarded items.  These incoming notifications can be managed from within the <a href='/app/{0}/show'>Subscriptions Manager</a> instance.",
                    SnarlGlobals.SubsManagerApp.guid)));

                // Only the add button is hidden when adding is inhibited; existing items are still
                // listed.
                if (!SnarlGlobals.Env.Admin.InhibitAddingNetworkItems)
                {
                    sb.Append("<tr><td class='b' colspan='2'><a href='/network/subscriptions/add'><img src='/img/add.png' width='48' height='48'></a></td></tr>");
                }

                if (_subscriptions.Count > 0)
                {
                    foreach (Subscription s in _subscriptions)
                    {
                        sb.Append(s.MgmtSummary);
                    }
                }
                else
                {
                    sb.Append("<tr><td class='c'>None</td></tr>");
                }
                return new HtmlContent("<h2>Subscriptions</h2><center><table>" + sb.ToString() + "</table></center>");
            }
        }
        #endregion
        //*****************************************************************************
        #region Forwarding (client, sending)
        public List<Forwarder> Forwards
        {
            get
            {
                return _forwards;
            }
        }
        public void AddForward(out Forwarder forwarder)
        {
            forwarder = new Forwarder();
            _forwards.Add(forwarder);
        }
        /// <summary>
        /// Returns false only for a null forwarder. Otherwise it removes the forwarder from the
        /// list and settings and writes the settings.
        /// </summary>
        bool deleteForward(Forwarder forwarder)
        {
            bool success = false;
            if (forwarder != null)
            {
                _forwards.Remove(forwarder);

                // remove the forward from the settings
                SnarlGlobals.MasterSettings.Network.Forwards.Remove(SnarlGlobals.MasterSettings.Network.Forwards.Find(r => r.Guid == forwarder.Guid));
                SnarlGlobals.WriteSettings();

                success = true;
            }
            return success;
        }
        HtmlContent mgmtForwardsEndPoint(WebHttpUtility.Uri uri)
        {
            Forwarder sub = null;
            switch (uri.Next)
            {
                case "":
                    return mgmtForwardsPage;
                case "add":
                    // add a new forward
                    SnarlGlobals.NetworkRoster.AddForward(out sub);
                    return new HtmlContent("<h2>Creating new forward...</h2>", uri.BreadcrumbTrail + "/" + sub.Guid + "/edit");
            }
            // Anything other than "" or "add" is treated as a forwarder guid.
            sub = SnarlGlobals.NetworkRoster.Forwards.Find(r => r.Guid == uri.Next);
            if (sub == null)
            {
                return null;
            }
            uri.Pop();

            HtmlContent hc = null;
            switch (uri.Next)
            {
                case "edit":
                    hc = sub.MgmtEditPage;
                    break;
                case "update":
                    hc = sub.MgmtUpdate(uri);
                    break;
                case "delete":
                    deleteForward(sub);
                    hc = new HtmlContent("<h2>Deleting...</h2>", FilesAndFolders.StripFilename(uri.BreadcrumbTrail));
                    break;
                case "enable":
                    sub.Enabled = true;
                    hc = new HtmlContent("<h2>Enabling...</h2>", FilesAndFolders.StripFilename(uri.BreadcrumbTrail));
                    break;
                case "disable":
                    sub.Enabled = false;
                    hc = new HtmlContent("<h2>Disabling...</h2>", FilesAndFolders.StripFilename(uri.BreadcrumbTrail));
                    break;
                case "test":
                    SnarlSupport.SnarlResult res = sub.Test();
                    SnarlGlobals.DoSnarlNotification("Forward test", res.Success ? "Succeeded" : "Failed: " + res.Message, res.Success ? "!system-yes" : "!system-no");
                    // The test result is reported as a Snarl notification, so the HTTP reply is
                    // 204 with no body.
                    hc = new HtmlContent(204);
                    break;
            }
            return hc;
        }
        HtmlContent mgmtForwardsPage
        {
            get
            {
                StringBuilder sb = new StringBuilder();

                sb.Append(HtmlHelpers.Mk2.InfoText(string.Format(
                    "Snarl can forward notifications it receives to remote sources.  You can select which notifications are forwarded using the <a href='/redirect/{0}/show'>Forwarding</a> Service.",
                    SnarlGlobals.ForwardService.guid)));

                if (!SnarlGlobals.Env.Admin.InhibitAddingNetworkItems)
                {
                    sb.Append("<tr><td class='b' colspan='2'><a href='/network/forwards/add'><img src='/img/add.png' width='48' height='48'></a></td></tr>");
                }

                if (_forwards.Count > 0)
                {
                    foreach (Forwarder f in _forwards)
                    {
                        sb.Append(f.MgmtSummary);
                    }
                }
                else
                {
                    sb.Append("<tr><td class='c'>None</td></tr>");
                }
                return new HtmlContent("<h2>Notification Forwarding</h2><center><table>" + sb.ToString() + "</table></center>");
            }
        }
        #endregion
        //*****************************************************************************
        #region Listeners (server, receiving)
        public List<Listener> Listeners
        {
            get
            {
                return _listeners;
            }
        }
        public void AddListener(out Listener newListener)
        {
            newListener = new Listener();
            _listeners.Add(newListener);
        }
        /// <summary>
        /// The listener quits before it is removed, so it stops accepting connections. Returns
        /// false only for null.
        /// </summary>
        bool deleteListener (Listener listener)
        {
            bool success = false;
            if (listener != null)
            {
                listener.Quit();
                _listeners.Remove(listener);

                // remove the listener from the settings
                SnarlGlobals.MasterSettings.Network.Listeners.Remove(SnarlGlobals.MasterSettings.Network.Listeners.Find(r => r.Guid == listener.Guid));
                SnarlGlobals.WriteSettings();

                success = true;
            }
            return success;
        }
        public bool FindListener(string guid, out Listener listener)
        {
            listener = _listeners.Find(r => r.Guid == guid);
            return listener != null ? true : false;
        }
        /// <summary>
        /// Unlike subscriptions and forwards, the redirect after "add" uses a fixed
        /// "/network/listeners/" path, not the breadcrumb trail.
        /// </summary>
        HtmlContent mgmtListenersEndPoint(WebHttpUtility.Uri uri)
        {
            // get the next resource request path element
            Listener l = null;

            switch (uri.Next)
            {
                case "":
                    return mgmtListenersPage();
                case "add":
                    // add a new listener
                    SnarlGlobals.NetworkRoster.AddListener(out l);
                    return new HtmlContent("<h2>Creating new listener...</h2>", "/network/listeners/" + l.Guid + "/edit");
            }

            // anything else should be a GUID, so try to find our object based on it
            SnarlGlobals.NetworkRoster.FindListener(uri.Next, out l);
            if (l == null)
            {
                return null;
            }
            uri.Pop();
            HtmlContent hc = null;
            switch (uri.Next)
            {
                case "edit":
                    hc = l.MgmtEditPage(uri);
                    break;
                case "enable":
                    l.Enabled = true;
                    hc = new HtmlContent("<h2>Enabling...</h2>", FilesAndFolders.StripFilename(uri.BreadcrumbTrail));
                    break;
                case "disable":
                    l.Enabled = false;
                    hc = new HtmlContent("<h2>Disabling...</h2>", FilesAndFolders.StripFilename(uri.BreadcrumbTrail));
                    break;
                case "update":
                    hc = l.UpdateSettings(uri);
                    break;
                case "delete":
                    if (SnarlGlobals.NetworkRoster.deleteListener(l))
                    {
                        hc = new HtmlContent("<h2>Deleting...</h2>", FilesAndFolders.StripFilename(uri.BreadcrumbTrail));
                    }
                    break;
            }

            return hc;
        }
        HtmlContent mgmtListenersPage()
        {
            StringBuilder sb = new StringBuilder();
            if (!SnarlGlobals.Env.Admin.InhibitAddingNetworkItems)
            {
                sb.Append("<tr><td class='b' colspan='2'><a href='/network/listeners/add'><img src='/img/add.png' width='48' height='48'></a></td></tr>");
            }

            if (_listeners.Count > 0)
            {
                foreach (Listener l in _listeners)
                {
                    sb.Append(l.MgmtSummary);
                }
            }
            else
            {
                sb.Append("<tr><td class='c'>None</td></tr>");
            }
            StringBuilder output = new StringBuilder();
            output.Append("<h2>Listeners</h2>");
            output.Append("<center><table>");
            output.Append(sb.ToString());
            output.Append("</table></center>");

            return new HtmlContent(output.ToString());
        }
        #endregion
        //*****************************************************************************
        #region Transports
        public List<Transport> Transports
        {
            get
            {
                return _transports;
            }
        }
        /// <summary>
        /// Each transport gets its own R5OxideApiBridge before it joins the pool.
        /// </summary>
        private void addTransport(Transport implementer)
        {
            // send it the helper functions
            implementer.Initialise2(new R5OxideApiBridge());
            // add it to the pool - this provides us with an enumerable list we can
            // search by protocol name to find which transport is required
            _transports.Add(implementer);
        }

        /// <summary>
        /// Return the list of transports as a formatted string
        /// </summary>
        /// <param name="filter">A bit string identifying which transports to return</param>
        /// <returns>The formatted string</returns>
        public string GetFormattedTransportsList(TransportFlags filter, bool includeNullTransport=false)
        {
            // Output is "Protocol=Name" pairs joined by '|' with the trailing bar trimmed. For
            // example, two transports and includeNullTransport give "(Not set)=null|P1=N1|P2=N2".
            StringBuilder protocols = new StringBuilder();
            if (includeNullTransport)
            {
                protocols.AppendFormat(@"(Not set)=null|");
            }
            foreach (Transport t in _transports)
            {
                // we can't do an bitwise AND directly on transport flags to see if a type is compatible, because what we really
                // want to do is find out if any of the bits we've asked for are present on a transport implementer; if we used
                // AND we'd only get a positive response if they all were, and that's not what we're trying to find out, so...
                if (filter == TransportFlags.AllFeatures)
                {
                    protocols.AppendFormat(@"{0}={1}|", t.Protocol, t.Name.ToString());
                }
                else if ((t.Flags & filter) != 0)
                {
                    protocols.AppendFormat(@"{0}={1}|", t.Protocol, t.Name.ToString());
                }
            }
            return protocols.ToString().TrimEnd ('|');
        }

        /// <summary>
        /// Matches on Name. Returns a fresh instance from Spawn when the transport provides one,
        /// otherwise the shared registered instance. Returns false for an empty or unknown name.
        /// </summary>
        public bool GetTransport(string name, out Transport instance)
        {
            instance = null;
            if (string.IsNullOrEmpty (name))
            {
                return false;
            }
            Transport actualInstance = SnarlGlobals.NetworkRoster.Transports.Find(r => r.Name.ToString() == name);
            if (actualInstance == null)
            {
                return false;
            }
            instance = actualInstance.Spawn();
            if (instance == null)
            {
                instance = actualInstance;
            }
            return true;
        }
        /// <summary>
        /// Maps a transport Name to its Protocol text, or to ifNotFound when no transport matches.
        /// </summary>
        public string GetProtocolFriendlyName(string protocol, string ifNotFound="")
        {
            string actual = ifNotFound;
            Transport t = _transports.Find(r => r.Name == protocol);
            if (t != null)
            {
                actual = t.Protocol;
            }
            return actual;
        }
        /// <summary>
        /// Check that the protocol identified in a request is supported by us
        /// </summary>
        /// <param name="request">The request</param>
        /// <returns>Success when protocol is supported, ArgMissing when protocol hasn't been specified or UnsupportedProtocol otherwise</returns>
        public SnarlSupport.SnarlStatusCodes CheckProtocolSupport(Request request)
        {
            // A missing key gives ArgMissing; a key that is present but unmatched gives
            // UnsupportedProtocol.
            if (!request.ContainsKey ("protocol"))
            {
                return SnarlSupport.SnarlStatusCodes.ArgMissing;
            }
            string protocol = request.SafeGetValue("protocol", "");
            Transport t = _transports.Find(r => r.Name.ToString() == protocol);
            if (t != null)
            {
                return SnarlSupport.SnarlStatusCodes.Success;
            }
            return SnarlSupport.SnarlStatusCodes.UnsupportedProtocol;
        }
        HtmlContent mgmtTransportsPage()
        {
            StringBuilder sb = new StringBuilder();
            // Sorted by Protocol for display only; the underlying list order is unchanged.
            foreach (Transport t in SnarlGlobals.NetworkRoster.Transports.OrderBy(r => r.Protocol))
            {
                sb.Append(t.AdminInfo);
            }

            StringBuilder output = new StringBuilder();
            output.Append("<h2>Transports</h2>");
            output.Append("<center><table><tr><td class='b' colspan='2'>Transports allow Snarl to send and receive notifications using various network protocols</td></tr>");
            output.Append(sb.ToString());
            output.Append("</table></center>");

            return new HtmlContent(output.ToString());
        }
        #endregion
        //*****************************************************************************
        #region Subscribers (server, sending)
        public List<Subscriber> Subscribers
        {
            get
            {
                return _subscribers;
            }
        }
        /// <summary>
        /// The duplicate check compares uid exactly as passed, and no endpoint is appended here. A
        /// non-URL forwardTo or an empty uid is rejected with ArgMissing.
        /// </summary>
        public SnarlSupport.SnarlStatusCodes AddSubscriber(string forwardTo, string uid, string filter, Transport transport, IPEndPoint remoteEndPoint, out Subscriber subscriber)
        {
            // NB; identical subscriptions can be issued by more than one remote IP, in some cases (e.g. using a different remote port
            // number); to combat this, our "unique identifier" combines the user-supplied UID and the remote end point
            subscriber = null;

            if (!Web.IsUrl(forwardTo) || uid == "")
            {
                return SnarlSupport.SnarlStatusCodes.ArgMissing;
            }

            // if we already know about this subscription, report it
            var existingSubscription = _subscribers.Find(r => r.Uid == uid);
            if (existingSubscription != null)
            {
                return SnarlSupport.SnarlStatusCodes.ERROR_ALREADY_SUBSCRIBED;
            }

            // create the subscription
            subscriber = new Subscriber(forwardTo, uid, filter, transport, remoteEndPoint);

            _subscribers.Add(subscriber);

            return SnarlSupport.SnarlStatusCodes.Success;
        }
        public SnarlSupport.SnarlStatusCodes AddSubscriber(Request request)
        {
            Subscriber newSubscriber;

            // first, make sure this transport is capable of supporting subscriptions, otherwise it means
            // we've probably been forced to use SNP/1.0 in legacy mode
            if ((request.Transport.Flags & TransportFlags.SupportsSubscriptions) == 0)
            {
                return SnarlSupport.SnarlStatusCodes.UnknownCommand;
            }

            // create a unique identifier based on the remote endpoint and the user-supplied value
            // NB; identical subscriptions can be issued by more than one remote IP, in some cases
            // (e.g. using a different remote port number); to combat this, our "unique identifier"
            // combines the user-supplied UID and the remote end point
            string uuid = request.UID;
            // Local endpoints keep the bare UID. A remote one gets its IP string appended, so UID
            // "abc" becomes "abc" followed by that IP. RemSubscriber must build the same key.
            if (request.RemoteEndpoint != null && !Melon.Network.IsEndpointLocal(request.RemoteEndpoint))
            {
                uuid += request.RemoteEndpoint.Address.ToString();
            }

            // get an existing subscriber, if there is one
            newSubscriber = _subscribers.Find(r => r.Uid == uuid);
            if (newSubscriber != null)
            {
                return SnarlSupport.SnarlStatusCodes.ERROR_ALREADY_SUBSCRIBED;
            }

            // create new subscriber and add to list
            newSubscriber = new Subscriber(request);

            // The subscriber is kept only if its constructor left Status at Success. That status
            // is returned either way.
            if (newSubscriber.Status == SnarlSupport.SnarlStatusCodes.Success)
            {
                _subscribers.Add(newSubscriber);
                if (request.Listener != null && request.Listener.NotifyWhenSubscriberAdded)
                {
                    SnarlGlobals.DoSnarlNotification("Subscriber added", newSubscriber.SubscriberInfo + " subscribed to notifications from this computer", SnarlGlobals.AppEtcPath + @"icons/subscription.png");
                }
            }

            return newSubscriber.Status;
        }
        public SnarlSupport.SnarlStatusCodes RemSubscriber(Request request)
        {
            if (request != null)
            {
                return RemSubscriber(request, request.RemoteEndpoint, request.UID);
            }
            return SnarlSupport.SnarlStatusCodes.InvalidArg;
        }
        /// <summary>
        /// Builds the key the same way as AddSubscriber(Request), otherwise the subscriber is not
        /// found. A null remoteEndpoint leaves uid unchanged, and an empty uid gives ArgMissing.
        /// </summary>
        public SnarlSupport.SnarlStatusCodes RemSubscriber(Request request, IPEndPoint remoteEndpoint, string uid)
        {
            if (uid == "")
            {
                return SnarlSupport.SnarlStatusCodes.ArgMissing;
            }

            // if the remote side isn't a local one, we'll need to add their IP to the UID
            if (remoteEndpoint != null)
            {
                string rip = "";
                if (!Melon.Network.IsEndpointLocal(remoteEndpoint))
                {
                    rip = remoteEndpoint.Address.ToString();
                }
                uid += rip;
            }

            // see if we know about this UID
            var subscriber = _subscribers.Find(r => r.Uid == uid);
            if (subscriber == null)
            {
                return SnarlSupport.SnarlStatusCodes.ERROR_NOT_SUBSCRIBED;
            }

            _subscribers.Remove(subscriber);
            // request may be null on this path, so it is checked before reading Listener.
            if (request != null && request.Listener != null && request.Listener.NotifyWhenSubscriberRemoved)
            {
                SnarlGlobals.DoSnarlNotification("Subscriber removed", subscriber.SubscriberInfo + " unsubscribed from this computer", SnarlGlobals.AppEtcPath + @"icons/subscription.png");
            }
            return SnarlSupport.SnarlStatusCodes.Success;
        }
        /// <summary>
        /// Remove a subscriber from our list - the overhaul of R5's networking model means that a single class handles both
        /// packaging and sending, and as such we don't actually have any real way of identifying the remote endpoint;
        /// we therefore have to create a special function to deal with its slightly unusual requirements in comparison to the
        /// old function, which works directly on a Listener object, and on parsed requests.
        /// </summary>
        /// <param name="uid">The unique id</param>
        /// <param name="listener">The listener to deal with the request</param>
        /// <param name="remoteEndpoint">The remote end point</param>
        /// <returns></returns>
        public SnarlSupport.SnarlResult RemSubscriber(string uid, Listener listener, IPEndPoint remoteEndpoint)
        {
            // All three arguments are required; any missing one gives ArgMissing.
            if (string.IsNullOrEmpty(uid) || listener == null || remoteEndpoint == null)
            {
                return new SnarlSupport.SnarlResult (SnarlSupport.SnarlStatusCodes.ArgMissing);
            }

            // if the remote side isn't a local one, we'll need to add their IP to the UID
            if (remoteEndpoint != null)
            {
                string rip = "";
                if (!Melon.Network.IsEndpointLocal(remoteEndpoint))
                {
                    rip = remoteEndpoint.Address.ToString();
                }
                uid += rip;
            }

            // see if we know about this UID
            var subscriber = _subscribers.Find(r => r.Uid == uid);
            if (subscriber == null)
            {
                return new SnarlSupport.SnarlResult (SnarlSupport.SnarlStatusCodes.ERROR_NOT_SUBSCRIBED);
            }

            _subscribers.Remove(subscriber);
            if (listener.NotifyWhenSubscriberRemoved)
            {
                SnarlGlobals.DoSnarlNotification("Subscriber removed", subscriber.SubscriberInfo + " unsubscribed from this computer", SnarlGlobals.AppEtcPath + @"icons/subscription.png");
            }
            return new SnarlSupport.SnarlResult (SnarlSupport.SnarlStatusCodes.Success);
        }
        HtmlContent mgmtSubscribersPage()
        {
            StringBuilder sb = new StringBuilder();
            if (_subscribers.Count > 0)
            {
                foreach (Subscriber s in _subscribers)
                {
                    sb.Append(s.AdminInfo);
                }
            }
            else
            {
                sb.Append(HtmlHelpers.Mk2.Info("<img src='/imx/"+SnarlGlobals.InternalSettings.UnknownAppIconPath+"' width='48px' height='48px'>", "No subscribers"));
            }

            StringBuilder output = new StringBuilder();
            output.Append("<h2>Subscribers</h2>");
            output.Append("<center><table>");
            output.Append(sb.ToString());
            output.Append("</table></center>");

            return new HtmlContent(output.ToString());
        }
        #endregion
        #region "Service discovery"
        /// <summary>
        /// Has no effect if a server already exists, so enabling discovery twice does not create a
        /// second one.
        /// </summary>
        void startServiceDiscovery()
        {
            if (_discoveryServer != null)
            {
                Trace.WriteLine("NetworkRoster.startServiceDiscovery(): server already running");
                return;
            }
            Trace.WriteLine("NetworkRoster.startServiceDiscovery(): starting snpd server...");
            _discoveryServer = new syvodex.ServiceDiscovery.SnpdServer (9523);
            _discoveryServer.OnDiscoverRequest += new syvodex.ServiceDiscovery.SnpdServer.DiscoverRequest(serviceDiscovery_OnDiscoverRequest);
            _discoveryServer.Start();
        }
        /// <summary>
        /// Does nothing if no server exists. Clearing the field lets a later start create a fresh
        /// server.
        /// </summary>
        void stopServiceDiscovery()
        {
            if (_discoveryServer == null)
            {
                return;
            }
            _discoveryServer.Stop();
            _discoveryServer = null;
        }
        /// <summary>
        /// Event called by the discovery object when a discovery request has been issued; we should use it to populate the message on the 'info'
        /// object which will then be sent back to the source
        /// </summary>
        private void serviceDiscovery_OnDiscoverRequest(ref syvodex.ServiceDiscovery.SnpdDiscoveryInfo info)
        {
            // build the new object
            info = new syvodex.ServiceDiscovery.SnpdDiscoveryInfo();
            // The machine name is lower-cased before it is reported.
            info.HostInfo = new syvodex.ServiceDiscovery.SnpdHostInfo(Environment.MachineName.ToLower(), "", SnarlGlobals.FullName, Environment.OSVersion.VersionString, SnarlGlobals.Version.SystemVersion);

            // tell it our R5 service bind point - download and subscription are handled the same way,
            // according to the SNP standard, so we don't actually have to differentiate between the two
            syvodex.ServiceDiscovery.SnpdNetworkService s;
            foreach (Listener l in _listeners)
            {
                s = l.AsNetworkService();
                if (s != null)
                {
                    info.Services.Add(s);
                }
            }
        }
        /// <summary>
        /// Turn service discovery on or off
        /// </summary>
        /// <param name="enabled">If true, turns service discovery on; if false, turns it off</param>
        public void SetServiceDiscovery(bool enabled)
        {
            if (enabled)
            {
                startServiceDiscovery();
            }
            else
            {
                stopServiceDiscovery();
            }
        }
        #endregion
        //*****************************************************************************
        #region Shell

        public void ConsoleDoNet(List<string> args)
        {
            // args[0] is the "net" command word. After removal, args[0] is the subcommand, matched
            // on its first letter only, so "f" and "forwards" both select forwards.
            args.RemoveAt(0);

            if (args.Count == 0)
            {
                SnarlGlobals.Con.Print("net [f|s|u|l|t]");
                return;
            }

            switch (args[0].Substring (0,1))
            {
                case "f":
                    consoleDoNetForwards(args);
                    break;
                case "l":
                    consoleDoNetListeners(args);
                    break;
                default:
                    SnarlGlobals.Con.Error(SnarlGlobals.Con.ConsoleErrors.InvalidArgument);
                    break;
            }
        }
        void consoleDoNetForwards(List<string> args)
        {
            // Drops the subcommand. With nothing left, forwards are listed with zero-based
            // indexes, which the selector below accepts.
            args.RemoveAt(0);

            // no argument case
            if (args.Count == 0)
            {
                int i = 0;
                foreach (Forwarder f in _forwards)
                {
                    SnarlGlobals .Con.Print (string.Format ("{0,3}: {1}",i.ToString(),f.ConsoleSummary));
                    i++;
                }
                return;
            }

            Forwarder r = null;
            // resolve forwarder
            int forwarderIndex = Goodies.StringToNumber(args[0], -1);
            if (forwarderIndex == -1)
            {
                r = _forwards.Find(t => t.Name == args[0]);
            }
            else if (forwarderIndex < _forwards.Count)
            {
                r = _forwards[forwarderIndex];
            }
            if (r == null)
            {
                SnarlGlobals .Con.Error (SnarlGlobals.Con.ConsoleErrors.NotFound);
                return;
            }
            r.DoConsole(args);
        }
        void consoleDoNetListeners(List<string> args)
        {
            args.RemoveAt(0);

            // no argument case
            if (args.Count == 0)
            {
                int i = 0;
                foreach (Listener l in _listeners)
                {
                    SnarlGlobals.Con.Print(string.Format("{0,3}: {1}", i.ToString(), l.ConsoleSummary));
                    i++;
                }
                return;
            }

            Listener r = null;
            // resolve listener
            int listenerIndex = Goodies.StringToNumber(args[0], -1);
            if (listenerIndex == -1)
            {
                r = _listeners.Find(t => t.Name == args[0]);
            }
            else if (listenerIndex < _listeners.Count)
            {
                r = _listeners[listenerIndex];
            }
            if (r == null)
            {
                SnarlGlobals.Con.Error(SnarlGlobals.Con.ConsoleErrors.NotFound);
                return;
            }
            r.DoConsole(args);
        }
        public string ConsoleSubscriptions()
        {
            StringBuilder sb = new StringBuilder();
            if (_subscriptions.Count == 0)
            {
                sb.Append("\r\nNo subscriptions");
            }
            else
            {
                // Numbers start at 01, the same 1-based index ConsoleSubscription expects.
                sb.Append("\r\n\r\nSubscriptions");
                sb.Append("\r\n-------------");
                int i = 0;
                foreach (Subscription s in _subscriptions)
                {
                    i++;
                    sb.AppendFormat("\r\n{0}:{1} {2} {3}",i.ToString("00"), s.Guid, s.Protocol.PadRight(12), s.Status.ToString());
                }
            }
            sb.Append("\r\n");
            return sb.ToString();
        }
        public string ConsoleSubscription(int index)
        {
            // index is 1-based; zero or anything past Count returns "\r\nDATA ERROR".
            if (index > 0 && index <= _subscriptions.Count)
            {
                return _subscriptions[index - 1].ConsoleInfo();
            }
            return "\r\nDATA ERROR";
        }
        #endregion
    }
}
