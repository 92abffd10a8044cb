using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Snarl50;
using Snarl50.Redirects;
using SnarlSupport;
using Xunit;
using static Snarl.Tests.SnarlFixture;

namespace Snarl.Tests
{
    // The redirects that work on this machine: URL, Email, Event Log, Say, and the debug-only Simple/Bad.
    // Each is set up through its admin pages and triggered by a rule (a real notification) or its test.
    [Collection("snarl")]
    public class RedirectTests
    {
        private const string Sig = "test/redirects";
        private readonly SnarlFixture _snarl;

        public RedirectTests(SnarlFixture snarl)
        {
            _snarl = snarl;
            // xUnit builds a new instance for each test, so the app is registered before every
            // test; the register must also succeed when the app already exists.
            Assert.True(Notify("", "register?app-sig=" + Sig + "&title=Redirect Tests").Success);
        }

        private static SnarlResult Notify(string args, string raw = null)
        {
            // When raw is given it is sent as is; otherwise args are appended to a notify for this
            // test app. The request goes in as API version 5 from this process.
            return SnarlGlobals.DoRequest(new Request(raw ?? "notify?app-sig=" + Sig + "&" + args, Process.GetCurrentProcess().Id, 5));
        }

        private static string Guid(string html, string key)
        {
            // Returns the 36-character GUID that follows key in the page, or an empty string if
            // nothing matches. The key is used as a regex pattern as given.
            return Regex.Match(html, key + "([0-9a-f-]{36})").Groups[1].Value;
        }

        private string Cfg(string name, string command)
        {
            // Goes to the configure page of the named redirect's plugin, for example
            // "/redirect/<plugin guid>/configure/add".
            return _snarl.Get("/redirect/" + Redirect(name).guid + "/configure/" + command);
        }

        // a rule: when this test app notifies anything, send it to the redirect's scheme; run, then delete it
        private void WithRule(string redirect, string scheme, System.Action run)
        {
            // The rule's GUID is read from the /rule/ link on the page that creation returns. The
            // app GUID comes from the roster entry that the constructor's register created.
            string rule = Guid(_snarl.Get("/rule/create"), "/rule/");
            string app = SnarlGlobals.AppRoster.AppsList.Find(r => r.Signature == Sig).guid;
            // The source is this app with event "*", so every notification from it matches the
            // rule.
            _snarl.Get("/rule/" + rule + "/update/source/app=" + app + "&event=*");
            _snarl.Get("/rule/" + rule + "/update/target/type=redirect&action=" + Redirect(redirect).guid + "&scheme=" + scheme);
            // The rule is deleted even when run throws, so no rule is left behind to send later
            // tests' notifications to this redirect.
            try { run(); }
            finally { _snarl.Get("/rule/" + rule + "/delete"); }
        }

        private static T WaitFor<T>(Func<T> f) where T : class
        {
            // Polls up to 100 times with a 100 ms sleep after each miss, which gives about 10
            // seconds before the TimeoutException. The first non-null value ends the wait.
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
            {
                T v = f();
                if (v != null) return v;
            }
            throw new TimeoutException();
        }

        private static string Esc(string s) { return Uri.EscapeDataString(s); }

        [Fact]
        public void UrlRuleSendsTheFilledInGet()
        {
            // Port 0 lets the system choose a free loopback port, which the URL template then
            // targets.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            int port = ((IPEndPoint)server.LocalEndpoint).Port;
            string scheme = Guid(Cfg("HTTP", "add"), "scheme=");
            // a tag at the very start, x- and data- tags, a missing header, text that needs encoding
            Cfg("HTTP", "update?guid=" + scheme + "&url=" + Esc("{x-proto}://127.0.0.1:" + port + "/n?t={title}&m={text}&f={x-foo}&d={data-id}&z={x-none}"));
            var reopened = new URL();     // as at the next start: the scheme is read back from http.rc
            Assert.True(reopened.Open() && reopened.Schemes.Exists(s => s.Id == scheme));
            try
            {
                WithRule("HTTP", scheme, () =>
                {
                    Assert.True(Notify("title=Hi there&text=a/b&x-proto=http&x-foo=bar&data-id=7").Success);
                    // The accept starts after the notify returns; the redirect's connection waits
                    // in the listener's backlog until then.
                    var accept = server.AcceptTcpClientAsync();
                    Assert.True(accept.Wait(10000));
                    using (var c = accept.Result)
                    {
                        var s = c.GetStream();
                        string line = new StreamReader(s).ReadLine();
                        // 38 is the byte length of this minimal empty 200 reply. The reply is
                        // written before the assert so the redirect's request completes.
                        s.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\n\r\n"), 0, 38);
                        // The expected line shows the filling: "Hi there" becomes Hi%20there,
                        // "a/b" becomes a%2fb, x-foo and data-id are filled in, and the absent
                        // x-none leaves z empty.
                        Assert.Equal("GET /n?t=Hi%20there&m=a%2fb&f=bar&d=7&z= HTTP/1.1", line);
                    }
                });
                // the test has no x-proto: a URL that is no URL gives the redirect's own error
                Assert.Contains("Invalid URI", Cfg("HTTP", "test?scheme=" + scheme));
            }
            finally
            {
                server.Stop();
                // Deleting the scheme leaves http.rc without it, so other tests and later opens do
                // not see it.
                Cfg("HTTP", "delete?scheme=" + scheme);
            }
        }

        [Fact]
        public void UrlPagesShowNamesUrlsAndCommandsAsText()
        {
            string scheme = Guid(Cfg("HTTP", "add"), "scheme=");
            Cfg("HTTP", "update?guid=" + scheme + "&name=" + Esc("Tom's <b>hook</b>") + "&url=" + Esc("http://example.invalid/n?t={title}&m={text}"));
            // The list page must HTML-encode both the name and the URL: the apostrophe becomes
            // &#39;, the tags become &lt;/&gt;, and the & in the URL becomes &amp;.
            Assert.Contains(">Tom&#39;s &lt;b&gt;hook&lt;/b&gt;</a></td><td nowrap>http://example.invalid/n?t={title}&amp;m={text}</td>", Cfg("HTTP", ""));
            string edit = Cfg("HTTP", "edit?scheme=" + scheme);
            Assert.Contains("value='Tom&#39;s &lt;b&gt;hook&lt;/b&gt;'", edit);
            Assert.Contains("value='http://example.invalid/n?t={title}&amp;m={text}'", edit);
            // A request whose path is markup must come back with that path escaped inside the page
            // heading.
            Assert.Contains("<h2>&lt;b&gt;</h2>", Redirect("HTTP").DoWebAdminRequest(new WebAdminRequest("<b>")).Body);
            Cfg("HTTP", "delete?scheme=" + scheme);
        }

        [Fact]
        public void MailRuleSendsTheTemplatedMessageThroughSmtp()
        {
            string folder = Path.Combine(Path.GetTempPath(), "smtp-" + System.Guid.NewGuid().ToString("N"));
            var smtp = new SmtpStandIn.SmtpServer(0, folder);
            smtp.Start();
            string host = Guid(Cfg("Email", "addhost"), "host=");
            string scheme = Guid(Cfg("Email", "add"), "scheme=");
            Cfg("Email", "updatehost?guid=" + host + "&name=Local&host=127.0.0.1%3A" + smtp.Port + "&username=me&password=pw");
            Cfg("Email", "update?guid=" + scheme + "&recipient=me%40example.invalid&sender_email=snarl%40example.invalid&hostguid=" + host +
                "&subject_template=" + Esc("[{app}] {title}") + "&body_template=" + Esc("{text} from {app}"));
            // Messages are numbered in the order they arrive, so mail(1) is the rule's message and
            // mail(2) is the configure-page test. Each call waits until the file exists.
            Func<int, string> mail = n => WaitFor(() => File.Exists(folder + "/mail-" + n + ".eml") ? File.ReadAllText(folder + "/mail-" + n + ".eml") : null);
            try
            {
                WithRule("Email", scheme, () =>
                {
                    Assert.True(Notify("title=Hello&text=World&priority=1").Success);
                    string m = mail(1);
                    Assert.Contains("X-Rcpt-To: <me@example.invalid>", m);
                    Assert.Contains("X-Auth: me pw", m);
                    // {app} is filled with the app's title from the register, not with its
                    // signature.
                    Assert.Contains("Subject: [Redirect Tests] Hello", m);
                    Assert.Contains("X-Priority: 1", m);
                    // The blank line marks the end of the headers, so this checks that the body
                    // begins with the filled body template.
                    Assert.Contains("\r\n\r\nWorld from Redirect Tests", m);
                });

                // empty templates are the title and the text
                Cfg("Email", "update?guid=" + scheme + "&subject_template=&body_template=");
                Assert.DoesNotContain("Request failed", Cfg("Email", "test?scheme=" + scheme));
                Assert.Contains("Subject: Test Message\r\n", mail(2));
                Assert.Contains("\r\n\r\nThis is a test of the New scheme scheme", mail(2));

                // a send that fails is reported, not hidden
                smtp.Stop();
                // After the stop there is no server to connect to, and the test page must show the
                // failure rather than a success.
                Assert.Contains("RedirectFailure", Cfg("Email", "test?scheme=" + scheme));

                // an HTML attachment keeps its text
                Assert.Equal("Café, 5 €", new StreamReader(new Melon.MailAttachment("Café, 5 €", "note.html").Data).ReadToEnd());
            }
            finally
            {
                smtp.Stop();
                Cfg("Email", "delete?scheme=" + scheme);
                Cfg("Email", "deletehost?host=" + host);
            }
        }

        [Fact]
        public void EventLogRuleWritesEntriesTypedByPriority()
        {
            // MONO_EVENTLOG_TYPE has the form "local:<folder>", and the local Mono event log
            // writes each entry as a file under <folder>/Application.
            string log = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE").Substring("local:".Length) + "/Application";
            string source = Guid(Cfg("Event Log", "addsource"), "entry=");
            // Both sources and schemes are identified by entry= in their links.
            string scheme = Guid(Cfg("Event Log", "add"), "entry=");
            // names and templates show as text on the pages
            Cfg("Event Log", "updatesource?guid=" + source + "&name=" + Esc("Tom's <b>app</b>"));
            Assert.Contains("value='Tom&#39;s &lt;b&gt;app&lt;/b&gt;'", Cfg("Event Log", "editsource?entry=" + source));
            Assert.Contains(">Tom&#39;s &lt;b&gt;app&lt;/b&gt;</a></td><td nowrap><font", Cfg("Event Log", ""));
            Cfg("Event Log", "update?guid=" + scheme + "&name=" + Esc("Tom's <b>log</b>") + "&source=" + source + "&template=" + Esc("<b>{title}</b>"));
            Assert.Contains(">Tom&#39;s &lt;b&gt;log&lt;/b&gt;</a></td><td nowrap><a href='/redirect/" + Redirect("Event Log").guid + "/configure/editsource?entry=" + source +
                "'>Tom&#39;s &lt;b&gt;app&lt;/b&gt;</a></td><td nowrap>&lt;b&gt;{title}&lt;/b&gt;</td>", Cfg("Event Log", ""));
            string edit = Cfg("Event Log", "edit?entry=" + scheme);
            Assert.Contains("value='Tom&#39;s &lt;b&gt;log&lt;/b&gt;'", edit);
            Assert.Contains("value='&lt;b&gt;{title}&lt;/b&gt;'", edit);
            Cfg("Event Log", "updatesource?guid=" + source + "&name=RedirectTests");
            // Registering only happens after the name is changed to a plain one, because the
            // Source field in the entries is expected to be "RedirectTests".
            Assert.Contains("Registering", Cfg("Event Log", "registersource?entry=" + source));
            Assert.Contains("RedirectTests</a></td><td nowrap><font class='ok'><b>Registered", Cfg("Event Log", ""));
            // The scheme's event_id is 1, but each notification below sends x-event-id=7, and the
            // entries must carry 7.
            Cfg("Event Log", "update?guid=" + scheme + "&name=T&source=" + source + "&event_id=1&template=" + Esc("{app}: {title} {text}"));
            try
            {
                WithRule("Event Log", scheme, () =>
                {
                    // priority -> entry type: below 1 Information (4), 1 Warning (2), above 1 Error (1)
                    foreach (var p in new[] { new[] { "-1", "4" }, new[] { "0", "4" }, new[] { "1", "2" }, new[] { "2", "1" } })
                    {
                        // A fresh GUID as the text picks out this notification's entry among all
                        // the files in the log folder.
                        string text = System.Guid.NewGuid().ToString();
                        Assert.True(Notify("title=P" + p[0] + "&text=" + text + "&priority=" + p[0] + "&x-event-id=7&x-event-category=3").Success);
                        string entry = WaitFor(() => Directory.GetFiles(log).Select(File.ReadAllText).FirstOrDefault(e => e.Contains(text)));
                        // For example, priority 1 must give EntryType 2 (Warning), and priority 2
                        // must give 1 (Error).
                        Assert.Contains("EntryType: " + p[1] + "\n", entry);
                        Assert.Contains("InstanceID: 7\n", entry);
                        Assert.Contains("Category: 3\n", entry);
                        Assert.Contains("Source: RedirectTests\n", entry);
                        Assert.Contains("Redirect Tests: P" + p[0] + " " + text, entry);
                    }
                });
            }
            finally
            {
                Cfg("Event Log", "delete?entry=" + scheme);
                Cfg("Event Log", "deletesource?entry=" + source);
            }
        }

        [Fact]
        public void SayTestSpeaksAndIsBusyWhileSpeaking()
        {
            string folder = Environment.GetEnvironmentVariable("SPEECH_WAV_DIR");
            // Counting the files first lets the wait recognise a new WAV from this test.
            int before = Directory.GetFiles(folder).Length;
            _snarl.Get("/test/redirect/" + Redirect("Say").guid + "/say");
            // The newest file by last write time is taken as the one this speech produced.
            string wav = WaitFor(() => Directory.GetFiles(folder).Length > before ? Directory.GetFiles(folder).OrderBy(File.GetLastWriteTime).Last() : null);
            // complete once espeak-ng has filled in the RIFF length; then not silent
            byte[] b = WaitFor(() => { byte[] w = File.ReadAllBytes(wav); return w.Length > 44 && BitConverter.ToInt32(w, 4) == w.Length - 8 ? w : null; });
            // The 16-bit samples start after the 44-byte header, at index 22 as shorts. For a
            // 1044-byte file that gives 500 samples, and at least one must exceed 1000 in
            // magnitude.
            Assert.Contains(Enumerable.Range(22, (b.Length - 44) / 2).Select(i => Math.Abs((int)BitConverter.ToInt16(b, i * 2))), s => s > 1000);

            var say = new SayRedirect();
            Assert.True(say.Open());
            var n = new Snarl50.NotificationInfo(SnarlGlobals.CreateTestNotification("busy"));
            // The first send starts speaking. The second send comes while that speech is still
            // running and must be refused with AccessDenied.
            Assert.Equal(SnarlStatusCodes.Success, say.Send(n, "say"));
            Assert.Equal(SnarlStatusCodes.AccessDenied, say.Send(n, "say"));
        }

        [Fact]
        public void DebugRedirectsOpenOrFailAndSimplePassesToTrace()
        {
            // A separate roster keeps these debug plugins out of the running program's roster.
            var roster = new AddOnsRoster();
            LoadedRedirect simple, bad;
            roster.AddPlugin(new SimpleRedirect(), out simple);
            roster.AddPlugin(new BadRedirect(), out bad);
            // BadRedirect fails to open, and its failure message appears HTML-encoded on the
            // management page.
            Assert.Contains("Failed to start: There&#39;s no way", roster.MgmtRedirectPluginsPage.Body);

            var trace = new StringWriter();
            var listener = new TextWriterTraceListener(trace);
            // The listener is removed in the finally so later tests do not write into this
            // StringWriter.
            Trace.Listeners.Add(listener);
            try
            {
                simple.SendAsync(SnarlGlobals.CreateTestNotification("to the trace"), "debug", false);
                // The send is asynchronous, so the wait flushes the listener on every poll and
                // returns "" as a non-null mark once the SimpleRedirect line appears.
                WaitFor(() => { listener.Flush(); return trace.ToString().Contains("SimpleRedirect: [Snarl/") ? "" : null; });
            }
            finally { Trace.Listeners.Remove(listener); }
        }
    }
}
