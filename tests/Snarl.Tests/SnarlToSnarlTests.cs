/*
 * Tests Snarl-to-Snarl networking over SNP 3.1 against the fixture's SNP 3.1 listener, with the
 * test playing the remote peer through plain sockets. Send makes one request and reads the reply
 * until the connection closes. Peer, Accept and Collect act as the peer's listener, answering each
 * message with SUCCESS. The tests cover subscribers (the peer subscribes and Snarl forwards to
 * it), subscriptions (Snarl subscribes to the peer and takes its forwards in), forwards, and SNPD
 * service discovery over UDP. Every setting a test creates through the admin pages is deleted in a
 * finally block, and the discovery setting is switched back off, because the fixture is shared by
 * the collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Snarl50;
using Xunit;

namespace Snarl.Tests
{
    // Snarl to Snarl over SNP 3.1 on 127.0.0.1: the test plays the peer with its own sockets
    [Collection("snarl")]
    public class SnarlToSnarlTests
    {
        private readonly SnarlFixture _snarl;
        /// <summary>
        /// The port of the fixture's SNP 3.1 listener, taken from the ports it wrote into
        /// settings.json.
        /// </summary>
        private int Snp31 { get { return _snarl.Ports["snp31"]; } }

        public SnarlToSnarlTests(SnarlFixture snarl) { _snarl = snarl; }

        private static string Send(int port, string message)
        {
            using (var c = new TcpClient("127.0.0.1", port))
            {
                var s = c.GetStream();
                // Without the timeout, a reply that never ends would hang ReadToEnd; with it, the
                // read throws after 10 seconds.
                s.ReadTimeout = 10000;
                var b = Encoding.UTF8.GetBytes(message);
                s.Write(b, 0, b.Length);
                // Reads until Snarl closes the connection, so the result is the whole reply to
                // this one message.
                return new StreamReader(s).ReadToEnd();
            }
        }

        private static TcpListener Peer()
        {
            // Port 0 gives each peer its own free loopback port, which is what the subscribe's
            // reply-port or the subscription's port points at.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            return l;
        }

        private static int Port(TcpListener peer) { return ((IPEndPoint)peer.LocalEndpoint).Port; }

        // the next message that comes to the peer, answered with SUCCESS
        private static string Accept(TcpListener peer)
        {
            var a = peer.AcceptTcpClientAsync();
            // Waits at most 10 seconds for Snarl to connect to the peer.
            Assert.True(a.Wait(10000), "nothing came to the peer");
            using (var c = a.Result)
            {
                var s = c.GetStream();
                s.ReadTimeout = 10000;
                var sb = new StringBuilder();
                var b = new byte[4096];
                int n;
                // Reads until the text ends in "END\r\n" or the other side closes the stream. The
                // message is only returned after the SUCCESS reply has gone out.
                while (!sb.ToString().EndsWith("END\r\n") && (n = s.Read(b, 0, b.Length)) > 0)
                    sb.Append(Encoding.UTF8.GetString(b, 0, n));
                // 22 is the byte length of the SUCCESS reply. An IOException is ignored because
                // the sender may already have closed the connection.
                try { s.Write(Encoding.UTF8.GetBytes("SNP/3.1 SUCCESS\r\nEND\r\n"), 0, 22); } catch (IOException) { }
                return sb.ToString();
            }
        }

        // all that came to the peer within the wait
        private static string Collect(TcpListener peer, int wait = 3000)
        {
            // First waits the full time so that all the connections Snarl makes can arrive, then
            // drains every pending one. An empty result means nothing came.
            Thread.Sleep(wait);
            string all = "";
            while (peer.Pending()) all += Accept(peer);
            return all;
        }

        private string Subscribe(TcpListener peer, string uid, string more = "")
        {
            // reply-port tells Snarl where to forward to; more adds header lines such as filter
            // lines before END.
            return Send(Snp31, "SNP/3.1 SUBSCRIBE\r\nreply-port: " + Port(peer) + "\r\nuid: " + uid + "\r\n" + more + "END\r\n");
        }

        private string Unsubscribe(string uid)
        {
            return Send(Snp31, "SNP/3.1 UNSUBSCRIBE\r\nuid: " + uid + "\r\nEND\r\n");
        }

        private void Notify(string app, string title)
        {
            // The register's reply is not checked, so repeating it for an app that already exists
            // does no harm. Only the notify must succeed.
            Send(Snp31, "SNP/3.1 REGISTER\r\napp-sig: " + app + "\r\ntitle: " + app + "\r\nEND\r\n");
            Assert.StartsWith("SNP/3.1 SUCCESS", Send(Snp31, "SNP/3.1 NOTIFY\r\napp-sig: " + app + "\r\ntitle: " + title + "\r\nEND\r\n"));
        }

        private static void Until(Func<bool> condition)
        {
            // Checks up to 100 times, 100 ms apart, and the final assert checks the condition once
            // more.
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition());
        }

        // a notification of the Subscription Manager app (forwarded in) is in the history
        private static void ForwardedIn(Func<Notification, bool> match)
        {
            // Forwarded notifications enter the history under the Subscription Manager app's
            // signature, whatever their source.
            Until(() => SnarlGlobals.NotificationHistory.Items.ToArray().Any(h => h.Notification.App.Signature == "int/subscription_manager" && match(h.Notification)));
        }

        [Fact]
        public void ASubscriberGetsEachNotificationUntilItUnsubscribes()
        {
            var peer = Peer();
            try
            {
                Assert.StartsWith("SNP/3.1 SUCCESS", Subscribe(peer, "s2s-next"));
                // A second subscribe with the same uid is refused and does not add a second
                // subscriber.
                Assert.Contains("error-name: AlreadySubscribed", Subscribe(peer, "s2s-next"));
                Notify("test/s2s", "S2sNext");
                Assert.Contains("title: S2sNext", Accept(peer));

                // The admin pages address subscribers by their Guid, which is looked up here from
                // the uid.
                string guid = SnarlGlobals.NetworkRoster.Subscribers.Find(s => s.Uid == "s2s-next").Guid;
                Assert.Contains("/subscriber/" + guid + "/block", _snarl.Get("/network/subscribers"));
                _snarl.Get("/subscriber/" + guid + "/test");
                Assert.Contains("title: Subscriber test notification", Accept(peer));

                Assert.StartsWith("SNP/3.1 SUCCESS", Unsubscribe("s2s-next"));
                Assert.Contains("error-name: NotSubscribed", Unsubscribe("s2s-next"));
                Notify("test/s2s", "S2sGone");
                // Collect waits 3 seconds, so this checks that nothing reaches the peer after the
                // unsubscribe.
                Assert.DoesNotContain("S2sGone", Collect(peer));
            }
            finally
            {
                peer.Stop();
            }
        }

        [Fact]
        public void FiltersChooseTheAppsForwardedAndABlockedSubscriberGetsNone()
        {
            var only = Peer();
            var allBut = Peer();
            var blocked = Peer();
            try
            {
                Subscribe(only, "s2s-only", "filter: test/s2s-a\r\n");
                // A filter alone keeps only the named app. filter-type exclusive turns the same
                // filter into every app except that one.
                Subscribe(allBut, "s2s-allbut", "filter: test/s2s-a\r\nfilter-type: exclusive\r\n");
                Subscribe(blocked, "s2s-blocked");
                // A subscribe without a reply-port fails, and no subscriber is added for it.
                Assert.StartsWith("SNP/3.1 FAILED", Send(Snp31, "SNP/3.1 SUBSCRIBE\r\nuid: s2s-noport\r\nEND\r\n"));
                Assert.DoesNotContain(SnarlGlobals.NetworkRoster.Subscribers, s => s.Uid == "s2s-noport");
                _snarl.Get("/subscriber/" + SnarlGlobals.NetworkRoster.Subscribers.Find(s => s.Uid == "s2s-blocked").Guid + "/block");
                Assert.Contains("All but test/s2s-a", _snarl.Get("/network/subscribers"));
                // This subscriber uses the blocked peer's port, and its filter is markup that must
                // appear escaped on the page. It matches neither app notified below, so it sends
                // nothing to that port.
                Subscribe(blocked, "s2s-markup", "filter: test/<b>\r\n");
                Assert.Contains("Only test/&lt;b&gt;", _snarl.Get("/network/subscribers"));

                Notify("test/s2s-a", "S2sFromA");
                Notify("test/s2s-b", "S2sFromB");
                // Only the first Collect waits; the 3 seconds have passed by the time the other
                // two drain their peers.
                string o = Collect(only), a = Collect(allBut, 0), b = Collect(blocked, 0);
                Assert.Contains("S2sFromA", o);
                Assert.DoesNotContain("S2sFromB", o);
                Assert.Contains("S2sFromB", a);
                Assert.DoesNotContain("S2sFromA", a);
                Assert.DoesNotContain("S2sFrom", b);
            }
            finally
            {
                foreach (string uid in new[] { "s2s-only", "s2s-allbut", "s2s-blocked", "s2s-markup" }) Unsubscribe(uid);
                only.Stop();
                allBut.Stop();
                blocked.Stop();
            }
        }

        [Fact]
        public async Task ASubscriptionBringsThePeersForwardsInUntilGoodbye()
        {
            var peer = Peer();
            // The new subscription's GUID is read from the edit link on the page that the add
            // returns.
            string guid = Regex.Match(_snarl.Get("/network/subscriptions/add"), @"subscriptions/([-0-9a-f]{36})/edit").Groups[1].Value;
            Func<Subscription> sub = () => SnarlGlobals.NetworkRoster.Subscriptions.Find(s => s.Guid == guid);
            try
            {
                Assert.Contains("Not configured", _snarl.Get("/network/subscriptions"));
                _snarl.Get("/network/subscriptions/" + guid + "/update?name=Peer&hostname=127.0.0.1&port=" + Port(peer) + "&protocol=snp31");
                _snarl.Get("/network/subscriptions/" + guid + "/connect");
                // On connect, Snarl sends SUBSCRIBE to the peer with this subscription's GUID as
                // the uid, and a reply-port where it takes the peer's forwards.
                string subscribe = Accept(peer);
                Assert.Contains("uid: " + guid, subscribe);
                int replyPort = int.Parse(Regex.Match(subscribe, @"reply-port: (\d+)").Groups[1].Value);
                Until(() => sub().Status == SubscriptionStatus.Active);
                Assert.Matches(guid + " snp31 +Active", SnarlGlobals.NetworkRoster.ConsoleSubscriptions());

                // a peer that connects and sends nothing in time ends only its own connection
                using (new TcpClient("127.0.0.1", replyPort)) Thread.Sleep(1500);
                Assert.StartsWith("SNP/3.1 SUCCESS", Send(replyPort, "SNP/3.1 FORWARD\r\nsource: Peer host\r\ntitle: S2sIn\r\nEND\r\n"));
                ForwardedIn(n => n.Title == "S2sIn");

                // this side ends it, and subscribes again
                var end = Task.Run(() => _snarl.Get("/network/subscriptions/" + guid + "/end"));
                Assert.StartsWith("SNP/3.1 UNSUBSCRIBE\r\nuid: " + guid, Accept(peer));
                await end;
                Assert.Equal(SubscriptionStatus.NotConnected, sub().Status);
                _snarl.Get("/network/subscriptions/" + guid + "/connect");
                // The new SUBSCRIBE may name a different reply-port, so the port is read again.
                replyPort = int.Parse(Regex.Match(Accept(peer), @"reply-port: (\d+)").Groups[1].Value);
                Until(() => sub().Status == SubscriptionStatus.Active);

                // the peer goes away
                Send(replyPort, "SNP/3.1 GOODBYE\r\nEND\r\n");
                // After a GOODBYE the status becomes Disconnected rather than NotConnected, and
                // the page shows the reason.
                Until(() => sub().Status == SubscriptionStatus.Disconnected);
                Assert.Contains("Remote server disconnected", _snarl.Get("/network/subscriptions"));
            }
            finally
            {
                _snarl.Get("/network/subscriptions/" + guid + "/delete");
                peer.Stop();
            }
            // After the delete, settings.json must no longer contain the subscription's GUID.
            Assert.DoesNotContain(guid, File.ReadAllText(Path.Combine(_snarl.SettingsFolder, "settings.json")));
        }

        [Fact]
        public void AForwardSendsTheNotificationToThePeer()
        {
            string guid = Regex.Match(_snarl.Get("/network/forwards/add"), @"forwards/([-0-9a-f]{36})/edit").Groups[1].Value;
            try
            {
                // The forward points at this Snarl's own SNP 3.1 port, so what it sends comes back
                // in and lands in the history.
                _snarl.Get("/network/forwards/" + guid + "/update?name=S2sFwd&destination_host=127.0.0.1&destination_port=" + Snp31 + "&protocol=snp31");
                _snarl.Get("/network/forwards/" + guid + "/enable");
                _snarl.Get("/network/forwards/" + guid + "/test");
                ForwardedIn(n => n.Title == "Forwarding Test");

                // as a rule sends it through the Forwarding redirect
                _snarl.Get("/test/redirect/" + SnarlGlobals.ForwardService.guid + "/" + guid);
                ForwardedIn(n => n.Text == "Forwarding, S2sFwd");

                int i = SnarlGlobals.NetworkRoster.Forwards.FindIndex(f => f.Guid == guid);
                // The console command has the form net f <index> disable, so the forward is
                // addressed by its position in the Forwards list.
                SnarlGlobals.NetworkRoster.ConsoleDoNet(new List<string> { "net", "f", i.ToString(), "disable" });
                Assert.False(SnarlGlobals.NetworkRoster.Forwards[i].Enabled);
            }
            finally
            {
                _snarl.Get("/network/forwards/" + guid + "/delete");
            }
            Assert.DoesNotContain(guid, File.ReadAllText(Path.Combine(_snarl.SettingsFolder, "settings.json")));
        }

        [Fact]
        public void DiscoverIsAnsweredWithTheListeners()
        {
            // Discovery replies go to UDP port 9524, so the test binds that port before it sends
            // the DISCOVER to 9523.
            using (var reply = new UdpClient(new IPEndPoint(IPAddress.Loopback, 9524)))
            {
                reply.Client.ReceiveTimeout = 10000;
                _snarl.Get("/settings/update/network?n.AllowServiceDiscovery=1");
                try
                {
                    var b = Encoding.UTF8.GetBytes("SNPD/1.0 DISCOVER\r\nEND\r\n");
                    new UdpClient().Send(b, b.Length, "127.0.0.1", 9523);
                    IPEndPoint from = null;
                    string services = Encoding.UTF8.GetString(reply.Receive(ref from));
                    Assert.StartsWith("SNPD/1.0 SERVICES\r\n", services);
                    // The text between the SERVICES line and the last END is parsed as JSON, and
                    // its services must list the SNP 3.1 listener on this fixture's port.
                    var json = Newtonsoft.Json.Linq.JObject.Parse(services.Substring(18, services.LastIndexOf("END") - 18));
                    Assert.Contains(json["services"], l => (string)l["Protocol"] == "SNP 3.1" && (int)l["Port"] == Snp31);
                }
                finally
                {
                    // Discovery is switched off again so that no other test gets answers on these
                    // ports.
                    _snarl.Get("/settings/update/network?n.AllowServiceDiscovery=0");
                }
            }
        }

        [Fact]
        public void DiscoverFindsThisSnarlPastRepliesItCannotRead()
        {
            var found = new List<syvodex.ServiceDiscovery.SnpdDiscoveryInfo>();
            var done = new ManualResetEvent(false);
            var discover = new syvodex.ServiceDiscovery.SnpdDiscover();
            discover.OnDiscoverReply += r => found.Add(r);
            discover.OnDiscoveryComplete += r => done.Set();
            _snarl.Get("/settings/update/network?n.AllowServiceDiscovery=1");
            try
            {
                // this Snarl answers the broadcast; replies it can't read are passed over
                discover.Start(3000);
                // Three replies that cannot be read: a null host, services as an object, and a
                // service that is a number. Each is sent to 9524, where the discoverer listens,
                // and the discoverer must skip it and still report this Snarl.
                foreach (string json in new[] { "{'host':null,'services':[]}", "{'host':{'Hostname':'h'},'services':{}}", "{'host':{'Hostname':'h'},'services':[1]}" })
                {
                    var b = Encoding.UTF8.GetBytes("SNPD/1.0 SERVICES\r\n" + json + "\r\nEND\r\n");
                    new UdpClient().Send(b, b.Length, "127.0.0.1", 9524);
                }
                // OnDiscoveryComplete sets done, and the real reply must be among those found by
                // then.
                Assert.True(done.WaitOne(10000));
                Assert.Contains(found, r => r.Services.Any(l => l.Protocol == "SNP 3.1" && l.Port == Snp31));
            }
            finally
            {
                discover.Stop();
                _snarl.Get("/settings/update/network?n.AllowServiceDiscovery=0");
            }

            // stopped while it polls
            for (int i = 0; i < 500; i++)
            {
                discover = new syvodex.ServiceDiscovery.SnpdDiscover();
                // Starting and stopping 500 times with 5 ms between them puts Stop in the middle
                // of polling. The test passes as long as no call throws.
                discover.Start(3000, 0);
                Thread.Sleep(5);
                discover.Stop();
            }
        }
    }
}
