/*
 * Drives each network transport (SNP 1.1, 2.0, 3.0 and 3.1, the HTTP variants and GNTP) by
 * connecting to the ports held in the fixture's Ports map, sending raw protocol text, and checking
 * the exact reply before confirming through the OSD log and notification history that the
 * notification appeared. Open, Read and Send wrap a raw socket exchange that reads until the
 * protocol's terminator. Http wraps HttpWebRequest and returns the status code even for error
 * replies. Key and AesBody build password headers and encrypted bodies. Tests that change the
 * password, listener settings or display duration restore them in finally blocks, because later
 * tests run against the same program. The last tests use CommsChannel and AsyncListener directly
 * on sockets opened here.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Melon;
using Snarl50;
using SnarlOSD;
using Xunit;

namespace Snarl.Tests
{
    // Each network transport through its listener from settings.json, talked to as a client would
    [Collection("snarl")]
    public class TransportTests
    {
        private readonly SnarlFixture _snarl;

        public TransportTests(SnarlFixture snarl) { _snarl = snarl; }

        /// <summary>
        /// Appends decoded chunks until the text ends with the terminator or the peer closes, when
        /// Read returns 0. The EndsWith check runs before each read, so a reply that is already
        /// complete never blocks on another read. A reply that never arrives fails with an
        /// IOException once Open's read timeout passes.
        /// </summary>
        private static string Read(NetworkStream s, string end)
        {
            var sb = new StringBuilder();
            var b = new byte[4096];
            int n;
            while (!sb.ToString().EndsWith(end) && (n = s.Read(b, 0, b.Length)) > 0)
                sb.Append(Encoding.UTF8.GetString(b, 0, n));
            return sb.ToString();
        }

        private static NetworkStream Open(int port, string message)
        {
            // A 10-second read timeout makes a missing reply fail the test instead of hanging it.
            var s = new TcpClient("127.0.0.1", port).GetStream();
            s.ReadTimeout = 10000;
            var b = Encoding.UTF8.GetBytes(message);
            s.Write(b, 0, b.Length);
            // The stream is returned still open so the caller can keep reading, for example an SNP
            // 3 callback that arrives after the first reply.
            return s;
        }

        /// <summary>
        /// Makes a one-shot exchange: disposing the stream closes the connection after the
        /// terminator is read. The default "\r\n" suits the single-line SNP 1 and SNP 2 replies.
        /// </summary>
        private static string Send(int port, string message, string end = "\r\n")
        {
            using (var s = Open(port, message))
                return Read(s, end);
        }

        private string Send(string protocol, string message, string end)
        {
            // Looks up the listener port by protocol name, such as "snp3", in the fixture's Ports
            // map.
            return Send(_snarl.Ports[protocol], message, end);
        }

        private void Shown(string title)
        {
            // The ampersands on both sides make the title match as a whole field, so "Expiry1"
            // would not match a line holding "Expiry10".
            Assert.Contains("&title=" + title + "&", _snarl.ReadOsdLog());
            Assert.Contains(SnarlGlobals.NotificationHistory.AsOxideList, n => n.Title == title);
        }

        // the user closes the notification, as SnarlOSD reports it to Snarl's window
        private static void Close(int token)
        {
            // The token is the number the transport returned in its success reply. The test finds
            // the live notification by that token and passes the Closed code through
            // NotificationApiTests.Osd.
            NotificationApiTests.Osd((int)OSDNotificationCodes.Closed, SnarlGlobals.NotificationRoster.Notifications.Find(n => n.Token == token));
        }

        private static string Key(string password, string salt = "0A1B2C3D", string hash = "SHA256")
        {
            // The salt is written as hex and converted to bytes before it reaches KeyGenerator.
            // The returned text goes after the command word in a header, as in "SNP/3.0 NOTIFY " +
            // Key("secret"). SHA512 is passed where the body is encrypted by AesBody, which also
            // uses SHA512.
            return new KeyGenerator(hash, password, Melon.Crypto.CryptoHelpers.ConvertFromHexEncodedString(salt)).ToString();
        }

        // " AES:<iv>" and the body encrypted as a sender does: the key is SHA512 of password and salt, cut to the 32 bytes AES-256 takes
        private static string AesBody(string body, string password, string salt = "0A1B2C3D")
        {
            using (var aes = new AesManaged())
            {
                aes.Key = SHA512.Create().ComputeHash(Encoding.UTF8.GetBytes(password).Concat(Melon.Crypto.CryptoHelpers.ConvertFromHexEncodedString(salt)).ToArray()).Take(32).ToArray();
                byte[] b = Encoding.UTF8.GetBytes(body);
                // BitConverter.ToString gives dash-separated hex, so the dashes are removed. The
                // random IV goes on the header line after "AES:" and the ciphertext goes on the
                // next line. AesManaged's defaults, CBC mode with PKCS7 padding, do the
                // encryption.
                return " AES:" + BitConverter.ToString(aes.IV).Replace("-", "") + "\r\n" + BitConverter.ToString(aes.CreateEncryptor().TransformFinalBlock(b, 0, b.Length)).Replace("-", "");
            }
        }

        [Fact]
        public void Snp1()
        {
            // SNP 1.1 separates fields with "#?". A register reply ends with a number, but
            // add_class returns no number, which is why it is compared exactly.
            Assert.Matches(@"^SNP/1.1/0/SUCCESS/\d+\r\n$", Send("snp1", "type=SNP#?version=1.1#?action=register#?app=test/snp1\r\n", "\r\n"));
            Assert.Equal("SNP/1.1/0/SUCCESS\r\n", Send("snp1", "type=SNP#?version=1.1#?action=add_class#?app=test/snp1#?class=c1#?title=Class 1\r\n", "\r\n"));
            Assert.Matches(@"^SNP/1.1/0/SUCCESS/\d+\r\n$", Send("snp1", "type=SNP#?version=1.1#?action=notification#?app=test/snp1#?class=c1#?title=Snp1Hi#?text=Hello\r\n", "\r\n"));
            Shown("Snp1Hi");
            Assert.StartsWith("SNP/1.1/0/SUCCESS/", Send("snp1", "type=SNP#?version=1.1#?action=version\r\n", "\r\n"));
            Assert.Equal("SNP/1.1/102/UNKNOWNCOMMAND\r\n", Send("snp1", "type=SNP#?version=1.1#?action=explode#?app=test/snp1\r\n", "\r\n"));
            Assert.Equal("SNP/1.1/113/UNSUPPORTEDVERSION\r\n", Send("snp1", "type=SNP#?version=4.2#?action=hello\r\n", "\r\n"));

            // regional settings with a decimal comma read the version as sent
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // de-DE writes decimals with a comma, so reading "1.1" through the current culture
            // would not give version 1.1. DecodeMessage is called directly on this thread because
            // only this thread's culture is changed, not the listener's threads.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Transport snp1;
                SnarlGlobals.NetworkRoster.GetTransport("snp1", out snp1);
                Assert.Equal(SnarlSupport.SnarlStatusCodes.Success, snp1.DecodeMessage(new MessageInfo(MessageTypes.Request, "type=SNP#?version=1.1#?action=version\r\n", "")).StatusCode);
            }
            finally
            {
                // Restored in finally so the rest of the test run on this thread is not parsed
                // under de-DE.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void Snp2()
        {
            // Two requests go in a single write and each gets its own reply line. "&&" inside a
            // value arrives as one literal ampersand, as the history check on "Tom & Jerry" shows.
            string reply = Send("snp2", "SNP#?version=2.0&action=register&app-sig=test/snp2&title=Snp2 app\r\nSNP#?version=2.0&action=notify&app-sig=test/snp2&title=Snp2Hi&text=Tom && Jerry\r\n", "\r\n");
            Assert.Matches(@"^SNP/2.0/0/SUCCESS/\d+\r\nSNP/2.0/0/SUCCESS/\d+\r\n$", reply);
            Shown("Snp2Hi");
            Assert.Contains(SnarlGlobals.NotificationHistory.AsOxideList, n => n.Text == "Tom & Jerry");
            // An HTTP request line sent to the SNP 2 port is rejected as a bad header.
            Assert.Equal("SNP/2.0/112/INVALIDHEADER\r\n", Send("snp2", "GET / HTTP/1.0\r\n", "\r\n"));
            Assert.Equal("SNP/2.0/113/UNSUPPORTEDVERSION\r\n", Send("snp2", "SNP#?version=1.0&action=notify\r\n", "\r\n"));
        }

        [Fact]
        public void Snp3AnswersEachLineAndCallsBackOnTheOpenSocket()
        {
            // Open keeps the socket open because the close callback for this notification comes
            // back on the same connection.
            using (var s = Open(_snarl.Ports["snp3"], "SNP/3.0 NOTIFY\r\nregister?app-sig=test/snp3&title=Snp3 app\r\nnotify?app-sig=test/snp3&title=Snp3Hi\r\nEND\r\n"))
            {
                // Each command line is answered as "#n: <command> <code> <name> <number>". Group 1
                // captures the notify's token, which is used later to close it.
                var m = Regex.Match(Read(s, "END\r\n"), @"^SNP/3.0 OK\r\n#1: register 0 Success \d+\r\n#2: notify 0 Success (\d+)\r\n");
                Assert.True(m.Success);
                Shown("Snp3Hi");
                Close(int.Parse(m.Groups[1].Value));
                // Closing the notification by token must push a CALLBACK block with a 30x event
                // code onto the still-open socket.
                Assert.Matches(@"^SNP/3.0 CALLBACK\r\nevent-code: 30\d\r\n", Read(s, "END\r\n"));
            }
            Assert.StartsWith("SNP/3.0 FAILED\r\nerror-code: 112\r\nerror-name: InvalidHeader\r\n", Send("snp3", "SNP/3.0 EXPLODE\r\nnotify?title=x\r\nEND\r\n", "END\r\n"));
            // A header line with no command word gets error 218.
            Assert.StartsWith("SNP/3.0 FAILED\r\nerror-code: 218\r\n", Send("snp3", "SNP/3.0\r\nEND\r\n", "END\r\n"));
        }

        [Fact]
        public void Snp3RefusesAForwardWhereForwardsAreNotAllowed()
        {
            // The live settings object for this listener is found by port. The test expects the
            // running listener to read AllowForwards on each request, and restores the setting in
            // finally.
            var settings = SnarlGlobals.MasterSettings.Network.Listeners.Find(l => l.Port == _snarl.Ports["snp3"]);
            settings.AllowForwards = false;
            try
            {
                Assert.StartsWith("SNP/3.0 FAILED\r\nerror-code: 121\r\nerror-name: AccessDenied\r\n",
                    Send("snp3", "SNP/3.0 FORWARD\r\nnotify?title=Snp3Fwd\r\nEND\r\n", "END\r\n"));
            }
            finally
            {
                settings.AllowForwards = true;
            }
        }

        [Fact]
        public void Snp3NotificationExpiresAfterItsTimeoutAndTheNextOfItsEventIsShownAnew()
        {
            // A duration of 1 makes the notification time out quickly. The second Read then waits,
            // up to Open's 10-second timeout, for the callback with event-code 303.
            SnarlGlobals.MasterSettings.Config.Display.DefaultDuration = 1;
            try
            {
                using (var s = Open(_snarl.Ports["snp3"], "SNP/3.0\r\nregister?app-sig=test/expiry&title=Expiry app\r\nnotify?app-sig=test/expiry&title=Expiry1&callback=@1\r\nEND\r\n"))
                {
                    Assert.StartsWith("SNP/3.0 OK\r\n", Read(s, "END\r\n"));
                    Assert.StartsWith("SNP/3.0 CALLBACK\r\nevent-code: 303\r\n", Read(s, "END\r\n"));
                }
                Send("snp3", "SNP/3.0\r\nnotify?app-sig=test/expiry&title=Expiry2\r\nEND\r\n", "END\r\n");
                // The regex is multiline and must find a fresh "notify?" line for the second title
                // in the OSD log.
                Assert.Matches(@"(?m)^notify\?.*&title=Expiry2&", _snarl.ReadOsdLog());
            }
            finally
            {
                // Set back to 10 in finally, so the short duration does not affect later tests.
                SnarlGlobals.MasterSettings.Config.Display.DefaultDuration = 10;
            }
        }

        [Fact]
        public void Snp3ChecksTheNetworkPassword()
        {
            // Sets the network password that SNP 3 headers are checked against; the finally block
            // below runs PrivateChangePassword("") even when an assertion fails.
            SnarlGlobals.Settings.PrivateChangePassword("secret");
            try
            {
                // The header line is passed in, so each case differs only in what follows "SNP/3.0
                // NOTIFY".
                Func<string, string> notify = hdr => Send("snp3", hdr + "\r\nnotify?title=Snp3Pw\r\nEND\r\n", "END\r\n");
                Assert.Contains("error-name: InvalidHeader", notify("SNP/3.0 NOTIFY"));
                Assert.Contains("error-name: AuthenticationFailure", notify("SNP/3.0 NOTIFY " + Key("wrong")));
                // This hand-written key has the expected shape but does not match what
                // KeyGenerator produces, and gets HashTypeMismatch rather than
                // AuthenticationFailure.
                Assert.Contains("error-name: HashTypeMismatch", notify("SNP/3.0 NOTIFY SHA256:AB12.salty"));
                Assert.StartsWith("SNP/3.0 OK\r\n", notify("SNP/3.0 NOTIFY " + Key("secret")));
            }
            finally
            {
                SnarlGlobals.Settings.PrivateChangePassword("");
            }
        }

        [Fact]
        public void Snp31()
        {
            // SNP 3.1 uses "name: value" lines. The blank line separates the application fields
            // from the event block that follows.
            Assert.Matches(@"^SNP/3.1 SUCCESS\r\ntoken: \d+\r\nEND\r\n$", Send("snp31", "SNP/3.1 REGISTER\r\napp-sig: test/snp31\r\ntitle: Snp31 app\r\n\r\nid: ev1\r\nname: Event 1\r\nEND\r\n", "END\r\n"));
            // The "¬" character in the text arrives as a newline, as the history check on
            // "one\ntwo" shows.
            Assert.Matches(@"^SNP/3.1 SUCCESS\r\ntoken: \d+\r\nEND\r\n$", Send("snp31", "SNP/3.1 NOTIFY\r\napp-sig: test/snp31\r\nid: ev1\r\ntitle: Snp31Hi\r\ntext: one¬two\r\nEND\r\n", "END\r\n"));
            Shown("Snp31Hi");
            Assert.Contains(SnarlGlobals.NotificationHistory.AsOxideList, n => n.Text == "one\ntwo");
            Assert.StartsWith("SNP/3.1 FAILED\r\nerror-code: 102\r\n", Send("snp31", "SNP/3.1 EXPLODE\r\nEND\r\n", "END\r\n"));
            // A body line without a colon gets error 108.
            Assert.StartsWith("SNP/3.1 FAILED\r\nerror-code: 108\r\n", Send("snp31", "SNP/3.1 NOTIFY\r\nno colon here\r\nEND\r\n", "END\r\n"));
        }

        [Fact]
        public void Snp31ChecksTheListenerPasswordByHashAndSalt()
        {
            // The listener's Guid is looked up by port so its password can be set through the
            // admin pages.
            string guid = SnarlGlobals.NetworkRoster.Listeners.Find(l => l.Port == _snarl.Ports["snp31"]).Guid;
            Func<string, string> notify = key => Send("snp31", "SNP/3.1 NOTIFY " + key + "\r\ntitle: Snp31Pw\r\nEND\r\n", "END\r\n");
            // Before this listener has a password, sending any key gets AuthenticationMismatch,
            // while a malformed key gets InvalidHeader.
            Assert.Contains("error-name: AuthenticationMismatch", notify(Key("secret")));
            Assert.Contains("error-name: InvalidHeader", notify("SHA256:AB12.salty"));
            _snarl.Get("/network/listeners/" + guid + "/update?password=secret");
            try
            {
                Assert.StartsWith("SNP/3.1 SUCCESS\r\n", notify(Key("secret")));
                Assert.Contains("error-name: AuthenticationFailure", notify(Key("wrong")));
                // Once the listener has a password, a NOTIFY with nothing after the command word
                // gets HashTypeMismatch.
                Assert.Contains("error-name: HashTypeMismatch", notify(""));
                // The test/aes app is registered first so the encrypted notify that follows refers
                // to a known app.
                Assert.StartsWith("SNP/3.1 SUCCESS\r\n", Send("snp31", "SNP/3.1 REGISTER " + Key("secret") + "\r\napp-sig: test/aes\r\ntitle: Aes app\r\nEND\r\n", "END\r\n"));
                // The key header uses SHA512 to match AesBody's key derivation. The plain body
                // separates its lines with "\n" before encryption.
                Assert.StartsWith("SNP/3.1 SUCCESS\r\n", Send("snp31", "SNP/3.1 NOTIFY " + Key("secret", hash: "SHA512") + AesBody("app-sig: test/aes\ntitle: Snp31Aes\n", "secret") + "\r\nEND\r\n", "END\r\n"));
                Shown("Snp31Aes");
            }
            finally
            {
                // Runs in finally so the listener's password change does not outlast the test.
                _snarl.Get("/network/listeners/" + guid + "/update?password=");
            }
        }

        [Fact]
        public void Gntp()
        {
            // GNTP replies end with a blank line, so Read stops at "\r\n\r\n". This REGISTER
            // declares one notification type, named ev1.
            Assert.Equal("GNTP/1.0 -OK NONE\r\n\r\n", Send("gntp", "GNTP/1.0 REGISTER NONE\r\nApplication-Name: Growl Test\r\nNotifications-Count: 1\r\n\r\nNotification-Name: ev1\r\nNotification-Enabled: True\r\n\r\n", "\r\n\r\n"));
            Assert.Equal("GNTP/1.0 -OK NONE\r\n\r\n", Send("gntp", "GNTP/1.0 NOTIFY NONE\r\nApplication-Name: Growl Test\r\nNotification-Name: ev1\r\nNotification-Title: GntpHi\r\n\r\n", "\r\n\r\n"));
            Shown("GntpHi");
            // The app signature is built from "local.protocol.gntp." and the application name,
            // with its space turned into an underscore.
            Assert.Contains("app-sig=local.protocol.gntp.Growl_Test&app-icon", _snarl.ReadOsdLog());
            // Three inputs must all get error 300: a REGISTER that announces one notification but
            // sends no block for it, an empty message, and a NOTIFY from an unregistered
            // application.
            foreach (string bad in new[] { "GNTP/1.0 REGISTER NONE\r\nApplication-Name: Growl Test\r\nNotifications-Count: 1\r\n\r\n", "\r\n\r\n", "GNTP/1.0 NOTIFY NONE\r\nApplication-Name: Nobody\r\nNotification-Name: ev1\r\n\r\n" })
                Assert.StartsWith("GNTP/1.0 -ERROR NONE\r\nError-Code: 300\r\n", Send("gntp", bad, "\r\n\r\n"));
            // The bytes after the "Identifier: abc" block are expected in the temp folder as
            // gntp-abc.png, which the next line checks.
            Assert.Equal("GNTP/1.0 -OK NONE\r\n\r\n", Send("gntp", "GNTP/1.0 REGISTER NONE\r\nApplication-Name: Growl Test\r\nNotifications-Count: 1\r\n\r\nNotification-Name: ev1\r\n\r\nIdentifier: abc\r\n\r\nxyz\r\n\r\nIdentifier: def\r\n\r\n", "\r\n\r\n"));
            Assert.Equal("xyz", File.ReadAllText(Path.Combine(Path.GetTempPath(), "gntp-abc.png")));
        }

        private int Http(string method, string path, string body, out string reply, string password = "pw", string type = "application/json")
        {
            // Targets the snphttp listener and sends the password in the "oxide-password" header.
            var rq = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + _snarl.Ports["snphttp"] + path);
            rq.Method = method;
            rq.Timeout = 10000;
            rq.Headers["oxide-password"] = password;
            if (body != null)
            {
                rq.ContentType = type;
                // Disposing the writer closes the request stream, which finishes the body before
                // GetResponse is called.
                using (var w = new StreamWriter(rq.GetRequestStream())) w.Write(body);
            }
            HttpWebResponse rs;
            try { rs = (HttpWebResponse)rq.GetResponse(); }
            catch (WebException e) { rs = (HttpWebResponse)e.Response; }
            using (rs)
            using (var r = new StreamReader(rs.GetResponseStream()))
            {
                reply = r.ReadToEnd();
                return (int)rs.StatusCode;
            }
        }

        [Fact]
        public async Task SnpHttpV0AndV1CallBackToTheReplyPort()
        {
            string reply;
            Http("GET", "/register?app-sig=test/http&title=Http app", null, out reply);
            // The unversioned paths reply in plain text as "SNP/1/0/OK/<number>".
            Assert.Matches(@"^SNP/1/0/OK/\d+$", reply);
            // "%26" decodes to "&" inside the text value, giving "A&B" in history.
            Assert.Equal(200, Http("GET", "/notify?app-sig=test/http&title=Lemon%20curd&text=A%26B", null, out reply));
            Assert.StartsWith("SNP/1/0/OK/", reply);
            Shown("Lemon curd");
            Assert.Contains(SnarlGlobals.NotificationHistory.AsOxideList, n => n.Text == "A&B");
            Assert.Equal(400, Http("GET", "/v1/explode", null, out reply));
            Assert.Contains("\"UnknownCommand\"", reply);

            // Port 0 makes the listener take a free port, which is then sent as reply-port.
            // Closing the notification should make the program connect back to that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                Http("GET", "/v1/register?app-sig=test/v1&title=V1 app", null, out reply);
                Assert.Equal(201, Http("GET", "/v1/notify?app-sig=test/v1&title=Http%20V1&reply-port=" + ((IPEndPoint)listener.LocalEndpoint).Port, null, out reply));
                Shown("Http V1");
                // The token is read from the JSON reply at Content.Value.
                Close(Newtonsoft.Json.Linq.JObject.Parse(reply)["Content"].Value<int>("Value"));
                var accept = listener.AcceptTcpClientAsync();
                // Racing the accept against a 10-second delay keeps the test from hanging.
                // Assert.Same fails if the delay finishes first.
                Assert.Same(accept, await Task.WhenAny(accept, Task.Delay(10000)));
                using (var c = await accept)
                {
                    c.GetStream().ReadTimeout = 10000;
                    // The callback is an HTTP POST with a JSON body, so reading until "}" collects
                    // it.
                    Assert.StartsWith("POST / HTTP/1.1", Read(c.GetStream(), "}"));
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void SnpHttpV2StatusCodes()
        {
            string reply;
            Assert.Equal(201, Http("POST", "/v2/registrations/test.v2", "{\"Title\":\"V2 app\"}", out reply));
            // The registration reply's Data.Guid is kept because later GET requests address the
            // app by Guid, not by its signature.
            string app = Newtonsoft.Json.Linq.JObject.Parse(reply)["Data"]["Guid"].ToString();
            Assert.Equal(200, Http("POST", "/v2/events/test.v2", "[{\"Id\":\"ev1\",\"Name\":\"Event 1\"}]", out reply));
            Assert.Equal(201, Http("POST", "/v2/notifications/test.v2/ev1", "{\"Title\":\"V2Hi\",\"Data\":{\"k\":\"v\"}}", out reply));
            Shown("V2Hi");
            Assert.Equal(200, Http("GET", "/v2/notifications", null, out reply));
            // A Data field "k" shows up in the notification listing as "data-k".
            Assert.Contains("\"data-k\": \"v\"", reply);
            Assert.Equal(200, Http("GET", "/v2/events/" + app, null, out reply));
            Assert.Contains("Event 1", reply);

            // A wrong password gets 403, and the next line checks that nothing reached the OSD.
            Assert.Equal(403, Http("POST", "/v2/notifications/test.v2/ev1", "{\"Title\":\"V2Bad\"}", out reply, "wrong"));
            Assert.DoesNotContain("V2Bad", _snarl.ReadOsdLog());
            // These cases check status codes for a wrong content type, broken JSON, an unsupported
            // method, an unknown path and an unknown Guid.
            Assert.Equal(400, Http("POST", "/v2/notifications", "{\"Title\":\"x\"}", out reply, type: "text/plain"));
            Assert.Equal(400, Http("POST", "/v2/notifications", "{not json", out reply));
            Assert.Equal(406, Http("PUT", "/v2/notifications", "{}", out reply));
            Assert.Equal(404, Http("GET", "/v2/nothing", null, out reply));
            Assert.Equal(404, Http("GET", "/v2/registrations/" + Guid.NewGuid(), null, out reply));
            Assert.Equal(200, Http("GET", "/v2/info/version", null, out reply));
            Assert.Equal(200, Http("GET", "/v2/diagnostics/rules", null, out reply));
            Assert.Equal(200, Http("DELETE", "/v2/registrations/test.v2", null, out reply));
            // After DELETE by signature, the same app is no longer found by its Guid.
            Assert.Equal(404, Http("GET", "/v2/registrations/" + app, null, out reply));
        }

        [Fact]
        public void ListenersAreManagedFromThePages()
        {
            string page = _snarl.Get("/network/listeners");
            Assert.Contains("Built-in listener", page);
            Assert.Contains("SNP 3.1 on port " + _snarl.Ports["snp31"], page);
            foreach (string p in new[] { "SNP 1.0", "SNP 2.0", "SNP 3.0", "SNP 3.1", "GNTP 1.0", "Snarl/Web" })
                Assert.Contains("<th colspan='2'>" + p + "</th>", _snarl.Get("/network/transports"));

            // The add page links to the new listener's edit page, and the 36-character GUID is
            // taken from that link.
            string guid = Regex.Match(_snarl.Get("/network/listeners/add"), @"/network/listeners/([-0-9a-f]{36})/edit").Groups[1].Value;
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            // Binding port 0 and stopping at once gives a port number that is free at that moment,
            // which the new listener then uses.
            free.Stop();
            _snarl.Get("/network/listeners/" + guid + "/update?name=Paged&protocol=snp2&port=" + port);
            _snarl.Get("/network/listeners/" + guid + "/enable");
            // The version reply shows that the listener is really serving SNP 2.0 on the chosen
            // port.
            Assert.Equal("SNP/2.0/0/SUCCESS/" + SnarlGlobals.Version.SystemVersion + "\r\n", Send(port, "SNP#?version=2.0&action=version\r\n"));
            _snarl.Get("/network/listeners/" + guid + "/disable");
            // Once the listener is disabled, the connection is refused and the TcpClient
            // constructor throws a SocketException.
            Assert.Throws<SocketException>(() => Send(port, "SNP#?version=2.0&action=version\r\n"));
            _snarl.Get("/network/listeners/" + guid + "/delete");
            // After delete, the listener's GUID must be gone from settings.json on disk.
            Assert.DoesNotContain(guid, File.ReadAllText(Path.Combine(_snarl.SettingsFolder, "settings.json")));
        }

        [Fact]
        public void CommsChannelReadsUtf8SplitBetweenReadsAndClosesWithNoHandlerAttached()
        {
            Transport snp2;
            // The snp2 transport is only needed as the owner passed to the CommsChannel.
            SnarlGlobals.NetworkRoster.GetTransport("snp2", out snp2);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
                var got = new TaskCompletionSource<string>();
                new CommsChannel(listener.AcceptSocket(), snp2).DataReceived += d => got.TrySetResult(d);
                // the two bytes of the é fall either side of the channel's 1024-byte read
                byte[] b = Encoding.UTF8.GetBytes(new string('a', 1023) + "é\n");
                // 1023 'a' bytes plus the two-byte é and "\n" make 1026 bytes. The first write of
                // 1024 bytes ends halfway through é.
                client.GetStream().Write(b, 0, 1024);
                // The pause lets the channel take the first 1024 bytes in a read of their own.
                Thread.Sleep(200);
                client.GetStream().Write(b, 1024, b.Length - 1024);
                Assert.True(got.Task.Wait(10000));
                // The text ends in "aé\n" only if the channel joined both halves of é before
                // decoding.
                Assert.EndsWith("aé\n", got.Task.Result);
                // no one listens for Disconnected
                client.Close();
                // The pause lets the channel see the close while the test is still running.
                Thread.Sleep(500);
            }
            finally
            {
                listener.Stop();
            }
        }

        // a listener whose reply waits until the client has reset the connection
        private class LateReplier : AsyncListener
        {
            /// <summary>
            /// Asked signals that content reached ProcessContent. Gone holds back the reply until
            /// the test has reset the connection.
            /// </summary>
            public readonly ManualResetEvent Asked = new ManualResetEvent(false), Gone = new ManualResetEvent(false);

            public LateReplier(int port) : base(port) { }

            public override string ProcessContent(string content)
            {
                Asked.Set();
                // Blocks the listener's handling of this client for up to 10 seconds, so the reply
                // is written to a connection the client has already reset.
                Gone.WaitOne(10000);
                return "late\r\n";
            }
        }

        [Fact]
        public void AsyncListenerDropsAClientThatResetsBeforeTheReply()
        {
            var l = new LateReplier(SnarlFixture.FreePort());
            // Start returns whether the listener began listening.
            Assert.True(l.Start());
            try
            {
                var c = new TcpClient("127.0.0.1", l.Port);
                c.GetStream().Write(Encoding.UTF8.GetBytes("hi"), 0, 2);
                Assert.True(l.Asked.WaitOne(10000));
                // A linger time of zero makes Close send a reset instead of a normal shutdown.
                c.LingerState = new LingerOption(true, 0);
                c.Close();
                Thread.Sleep(200);
                l.Gone.Set();
                // Polls for up to 5 seconds, 50 checks of 100 ms each, for the listener to drop
                // the connection from Connections.
                for (int i = 0; i < 50 && l.Connections.Count > 0; i++)
                    Thread.Sleep(100);
                Assert.Empty(l.Connections);
            }
            finally
            {
                l.Stop();
            }
        }
    }
}
