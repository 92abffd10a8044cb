/*
 * Drives a live Snarl instance end to end and checks the results in status codes, the fixture's
 * OSD log, the notification roster, the history and the settings file. Most tests register a fresh
 * app under a random "test/" signature and send text requests through the fixture's Do. Register,
 * Find, Osd and ExpireAll all work on the shared SnarlGlobals state, so tests that change security
 * settings put them back in finally blocks. User actions on a notification are played by calling
 * the main window's CustomWndProc on the UI thread. Later tests reach the same request handling
 * through the V2 object API, raw window-message payloads built in unmanaged memory, HTTP callbacks
 * and a recording window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using Melon.Crypto;
using Snarl50;
using Snarl50.Objects;
using SnarlSupport;
using Xunit;
using static Snarl.Tests.SnarlFixture;

namespace Snarl.Tests
{
    /// <summary>
    /// xUnit never runs tests of one collection in parallel with each other, which these tests rely
    /// on because every one of them reads or mutates the same global Snarl state.
    /// </summary>
    [Collection("snarl")]
    public class NotificationApiTests
    {
        /// <summary>
        /// Supplies ReadOsdLog and SettingsFolder, which the tests use to inspect what Snarl wrote
        /// out.
        /// </summary>
        private readonly SnarlFixture _snarl;

        public NotificationApiTests(SnarlFixture snarl) { _snarl = snarl; }

        // registers a new app "test/<guid>" with password "pw"; returns its signature
        internal static string Register()
        {
            // The "N" format gives 32 hex digits with no hyphens, so every call yields a signature
            // no other test has used in the shared app roster.
            string sig = "test/" + Guid.NewGuid().ToString("N");
            var r = Do("register?app-sig=" + sig + "&title=Tester&password=pw");
            Assert.True(r.Success, r.Message);
            return sig;
        }

        // plays SnarlOSD reporting what the user did with a notification, on Snarl's UI thread
        internal static void Osd(int msg, Notification n, int extra = 0)
        {
            // Invoke blocks until the UI thread has run the delegate, so the roster and the log
            // already reflect the action when Osd returns; extra goes in as wParam and the
            // notification's token as lParam.
            SnarlGlobals.form.Invoke(new System.Windows.Forms.MethodInvoker(() => SnarlGlobals.mainWindow.CustomWndProc(SnarlGlobals.mainWindow.hWnd, (uint)msg, (IntPtr)extra, (IntPtr)n.Token)));
        }

        internal static Notification Find(SnarlResult r)
        {
            // Matches on the token carried by the request's result, so it returns the very object
            // Snarl keeps, and tests can read its live fields.
            return SnarlGlobals.NotificationRoster.Notifications.Find(n => n.Token == r.Token);
        }

        // lets every notification on screen expire, so nothing coalesces into it
        internal static void ExpireAll()
        {
            // ToList takes a snapshot first, so the loop does not depend on any change that Osd
            // makes to the roster while it runs.
            foreach (var n in SnarlGlobals.NotificationRoster.Notifications.Where(n => n.IsActive).ToList())
                Osd(1067, n);
        }

        [Fact]
        public void RegisteredAppsNotificationReachesOsdAndHistoryWithItsFields()
        {
            string sig = Register();
            // The doubled ampersand reaches the event name as a single "&", which the OSD log line
            // later shows as "Mail %26 News".
            Assert.Equal(SnarlStatusCodes.Created, Do("addevent?app-sig=" + sig + "&password=pw&id=mail&name=Mail && News").StatusCode);

            // The data- and x- arguments land in Data and Headers with their prefix removed, as
            // the "colour" and "mailer" checks below show.
            var r = Do("notify?app-sig=" + sig + "&password=pw&id=mail&title=Hello&text=World&icon=!system-info&priority=1" +
                "&uid=u1&callback=@42&callback-label=Open&action=Reply,@7&data-colour=red&x-mailer=me");
            Assert.Equal(SnarlStatusCodes.Created, r.StatusCode);
            var n = Find(r);
            // Single demands exactly one notify line for this notification's guid, so a second
            // notify line for the same guid would also fail the test.
            string line = _snarl.ReadOsdLog().Split('\n').Single(l => l.Contains("guid=" + n.PrivateGuid) && l.StartsWith("notify?"));
            foreach (var field in new[] { "title=Hello", "text=World", "priority=1", "callback-label=Open", "action=Reply", "event-name=Mail %26 News", "system-info" })
                Assert.Contains(field, line);
            Assert.Equal("red", n.Data["colour"]);
            Assert.Equal("me", n.Headers["mailer"]);
            Assert.Contains(SnarlGlobals.NotificationHistory.Items, i => i.Notification == n);
            // Checks that the registration was written into settings.json under the settings
            // folder.
            Assert.Contains("\"Signature\": \"" + sig + "\"", File.ReadAllText(Path.Combine(_snarl.SettingsFolder, "settings.json")));
        }

        [Fact]
        public void UpdateHideIsVisibleAndReplay()
        {
            string sig = Register();
            // The uid lets isvisible, update, replay and hide address the notification without its
            // token.
            string id = "app-sig=" + sig + "&password=pw&uid=u2";
            var n = Find(Do("notify?" + id + "&title=Before"));

            Assert.Equal(SnarlStatusCodes.Success, Do("isvisible?" + id).StatusCode);
            Assert.Equal(SnarlStatusCodes.Success, Do("update?" + id + "&title=After").StatusCode);
            // An update is written to the log as an "nu?" line for the same guid, and a hide as an
            // "xn?" line.
            Assert.Contains("nu?guid=" + n.PrivateGuid, _snarl.ReadOsdLog());
            Assert.Contains("title=After", _snarl.ReadOsdLog());
            Do("update?" + id + "&text=Fish && Chips");
            // Last picks the newest update line for this guid; the assertion shows that it carries
            // only the changed text, as the final field, with its ampersand written as %26.
            Assert.EndsWith("&text=Fish %26 Chips", _snarl.ReadOsdLog().Split('\n').Last(l => l.StartsWith("nu?guid=" + n.PrivateGuid)));
            Assert.Equal(SnarlStatusCodes.Success, Do("replay?" + id).StatusCode);
            Assert.Equal(SnarlStatusCodes.Success, Do("hide?" + id).StatusCode);
            Assert.Contains("xn?guid=" + n.PrivateGuid, _snarl.ReadOsdLog());
            // Once hidden, the same uid is reported as NotificationNotFound rather than as an
            // error.
            Assert.Equal(SnarlStatusCodes.NotificationNotFound, Do("isvisible?" + id).StatusCode);
        }

        [Fact]
        public void FailuresGiveTheirStatusCodes()
        {
            string sig = Register();
            Assert.True(Do("addevent?app-sig=" + sig + "&password=pw&id=quiet").Success);
            Registration app;
            // The event is muted directly on the registration, so the notify below only tests how
            // a disabled event is reported.
            SnarlGlobals.AppRoster.PrivateFindBySignature(sig, out app);
            app.GetEvent("quiet").SetEnabled(false);

            Assert.Equal(SnarlStatusCodes.AuthenticationFailure, Do("notify?app-sig=" + sig + "&password=bad&title=x").StatusCode);
            Assert.Equal(SnarlStatusCodes.EventMuted, Do("notify?app-sig=" + sig + "&password=pw&id=quiet&title=x").StatusCode);
            Assert.Equal(SnarlStatusCodes.EventNotFound, Do("notify?app-sig=" + sig + "&password=pw&id=none&title=x").StatusCode);
            // An unknown signature yields NotRegistered even when no password is given.
            Assert.Equal(SnarlStatusCodes.NotRegistered, Do("notify?app-sig=test/unknown&title=x").StatusCode);
            // A register without app-sig, an addevent without id and a hide without any identifier
            // all report ArgMissing.
            Assert.Equal(SnarlStatusCodes.ArgMissing, Do("register?password=pw").StatusCode);
            Assert.Equal(SnarlStatusCodes.ArgMissing, Do("addevent?app-sig=" + sig + "&password=pw").StatusCode);
            Assert.Equal(SnarlStatusCodes.ArgMissing, Do("hide?password=pw").StatusCode);
            Assert.Equal(SnarlStatusCodes.UnknownCommand, Do("frobnicate?x=1").StatusCode);
        }

        [Fact]
        public void NewAppNoticeMutesTheAppWhenInvoked()
        {
            // Clears the screen first so that the notice raised by Register is a notification of
            // its own, which Last can then find by its title.
            ExpireAll();
            string sig = Register();
            Registration app;
            SnarlGlobals.AppRoster.PrivateFindBySignature(sig, out app);
            var notice = SnarlGlobals.NotificationRoster.Notifications.Last(n => n.Title == "New Application Registered");
            // The notice's private callback names the new app's guid, and its label in the log is
            // Mute.
            Assert.Equal("block:" + app.guid, notice.CallbackPrivate);
            Assert.Contains("callback-label=Mute", _snarl.ReadOsdLog());

            // Acting on the notice with message 1068 withdraws the app's authorisation, so its
            // next notify gets AccessDenied.
            Osd(1068, notice);
            Assert.False(app.IsAuthorised);
            Assert.Equal(SnarlStatusCodes.AccessDenied, Do("notify?app-sig=" + sig + "&password=pw&title=x").StatusCode);
        }
   
        [Fact]
        public void RegistrationPasswordRules()
        {
            string sig = Register();
            Registration app;
            SnarlGlobals.AppRoster.PrivateFindBySignature(sig, out app);
            // Registering again with the same signature and password returns the existing
            // registration's token rather than creating a new app.
            var first = Do("register?app-sig=" + sig + "&title=Tester&password=pw");
            Assert.Equal(app.Token, first.Token);
            Assert.True(app.Token > 0);

            // Under the default protocol a different password is refused, while the request with
            // protocol 4 below is accepted and swaps the password.
            Assert.Equal(SnarlStatusCodes.AuthenticationFailure, Do("register?app-sig=" + sig + "&title=Tester&password=other").StatusCode);
            Assert.True(Do("register?app-sig=" + sig + "&title=Tester&password=other", 4).Success);  // legacy: allowed, password replaced
            Assert.True(app.PasswordMatches("other"));

            // Unregister only makes the app inactive: deregister still checks the replaced
            // password, and only a successful deregister makes notify report NotRegistered.
            Assert.True(Do("unregister?app-sig=" + sig + "&password=other").Success);
            Assert.False(app.IsActive);
            Assert.Equal(SnarlStatusCodes.AuthenticationFailure, Do("deregister?app-sig=" + sig + "&password=pw").StatusCode);
            Assert.True(Do("deregister?app-sig=" + sig + "&password=other").Success);
            Assert.Equal(SnarlStatusCodes.NotRegistered, Do("notify?app-sig=" + sig + "&password=other&title=x").StatusCode);

            // The finally block resets the global flag even when the assertion fails, which keeps
            // it from leaking into other tests; with it set, a register without a password is
            // refused.
            SnarlGlobals.MasterSettings.Config.Security.OnlyAllowSecureApps = true;
            try { Assert.Equal(SnarlStatusCodes.AccessDenied, Do("register?app-sig=test/open&title=Open").StatusCode); }
            finally { SnarlGlobals.MasterSettings.Config.Security.OnlyAllowSecureApps = false; }
        }

        [Fact]
        public void SameUidUpdatesAndReplaceUidReplaces()
        {
            string sig = Register();
            string app = "notify?app-sig=" + sig + "&password=pw&";
            var first = Find(Do(app + "uid=a&title=One"));
            // Taken here so that the check below proves an update by uid adds no new notification.
            int count = SnarlGlobals.NotificationRoster.Notifications.Count;

            var same = Do(app + "uid=a&title=Two");
            // A notify with a uid that is already shown returns Updated and the old token, and
            // changes the title of the existing object itself.
            Assert.Equal(SnarlStatusCodes.Updated, same.StatusCode);
            Assert.Equal(first.Token, same.Token);
            Assert.Equal("Two", first.Title);
            Do(app + "uid=a&title=Tom && Jerry");
            // The trailing "&" in the expected text proves that the title ends right after
            // "Jerry".
            Assert.Contains("nu?guid=" + first.PrivateGuid + "&title=Tom %26 Jerry&", _snarl.ReadOsdLog());
            Assert.Equal(count, SnarlGlobals.NotificationRoster.Notifications.Count);

            // replace-uid hides the old notification, as its "xn?" line shows, and gives the uid
            // to a new, active one.
            var second = Find(Do(app + "replace-uid=a&title=Three"));
            Assert.Contains("xn?guid=" + first.PrivateGuid, _snarl.ReadOsdLog());
            Assert.False(first.IsActive);
            Assert.Equal("a", second.Uid);
            Assert.True(second.IsActive);
        }

        [Fact]
        public void SameEventCoalescesUntilTheSummaryIsInvoked()
        {
            string sig = Register();
            string app = "notify?app-sig=" + sig + "&password=pw&";
            var first = Find(Do(app + "title=One"));
            // With no id both go to the default event; while the first is visible the second
            // returns CoalescedExisting, and the first turns into a summary titled with the
            // default event name, reading "1 new notification" for the one it absorbed.
            var r = Do(app + "title=Two");
            Assert.Equal(SnarlStatusCodes.CoalescedExisting, r.StatusCode);
            Assert.Contains("nu?guid=" + first.PrivateGuid + "&title=" + SnarlGlobals.DEFAULT_EVENT_NAME + "&text=1 new notification&", _snarl.ReadOsdLog());

            // Acting on the summary with message 1068 brings the absorbed notification up as a
            // fresh notify line with its own title.
            Osd(1068, first);
            Assert.Contains("title=Two", _snarl.ReadOsdLog().Split('\n').Last(l => l.StartsWith("notify?")));
        }

        [Fact]
        public void AppsMustRegisterRefusesAnonymousNotifications()
        {
            SnarlGlobals.MasterSettings.Config.Security.AppsMustRegister = true;
            // With AppsMustRegister set, a notify without any app-sig is refused with
            // AccessDenied.
            try { Assert.Equal(SnarlStatusCodes.AccessDenied, Do("notify?title=Anon&text=blocked").StatusCode); }
            finally { SnarlGlobals.MasterSettings.Config.Security.AppsMustRegister = false; }

            // Clears the screen so that the anonymous notification is not coalesced into an
            // earlier one of Snarl's own app.
            ExpireAll();
            // After the flag is reset, an anonymous notification is accepted and filed under
            // Snarl's own app with the special anonymous event.
            var n = Find(Do("notify?title=Anon&text=allowed"));
            Assert.Same(SnarlGlobals.SnarlApp, n.App);
            Assert.Equal(SpecialEventClasses.AnonymousLocalNotification, n.Event.Id);
        }

        [Fact]
        public void V2NotifyGoesThroughTheRosterByAppId()
        {
            string sig = "test/" + Guid.NewGuid().ToString("N");
            Registration app;
            // Registers straight through AppRoster.Register, skipping the text request parser.
            var reg = SnarlGlobals.AppRoster.Register(new OxideRegistrationContent { Title = "V2" },
                new RegistrationMetadata(sig, SnarlGlobals.Win32Transport, 5, null, 0, "pw"), out app);
            Assert.Equal(SnarlStatusCodes.Created, reg.StatusCode);

            // Each call builds fresh metadata around the given password, so the rejected and
            // accepted calls differ in nothing else.
            Func<string, SnarlResult> notify = pw => SnarlGlobals.Notify(new OxideNotificationContent { Title = "V2 title", Text = "V2 text" },
                new NotificationMetadata(sig, "", "", SnarlGlobals.Win32Transport, 5, null, 0, pw, false));
            Assert.Equal(SnarlStatusCodes.AuthenticationFailure, notify("bad").StatusCode);
            var r = notify("pw");
            Assert.Equal(SnarlStatusCodes.Created, r.StatusCode);
            Assert.Contains("title=V2 title&text=V2 text", _snarl.ReadOsdLog());

            // Deleting the registration with its password makes later notifies from the same
            // signature report NotRegistered.
            Assert.True(SnarlGlobals.AppRoster.DeleteRegistration(sig, "pw").Success);
            Assert.Equal(SnarlStatusCodes.NotRegistered, notify("pw").StatusCode);
        }

        /// <summary>
        /// Stores each message it receives as msg, wParam and lParam, in order of arrival, and
        /// answers zero.
        /// </summary>
        private class Recorder : CustomWindow
        {
            public readonly List<long[]> Got = new List<long[]>();
            public override IntPtr CustomWndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
            {
                Got.Add(new long[] { msg, (long)wParam, (long)lParam });
                return IntPtr.Zero;
            }
        }

        [Fact]
        public void Win32CallbacksArePostedToTheReplyWindow()
        {
            using (var win = new Recorder())
            {
                // The window is created first so that its handle is valid when it is passed in
                // reply-to below.
                win.Go("test-recorder", "recorder");
                string sig = Register();
                // reply-to names the recording window and reply-with the message number used for
                // replies; action 1 carries the callback value 5.
                var n = Find(Do("notify?app-sig=" + sig + "&password=pw&uid=w&reply-to=" + win.hWnd + "&reply-with=1234" +
                    "&action-1-id=1&action-1-label=Reply&action-1-callback=@5"));

                // Selecting action 1 sends message 1234 with wParam packing 308 and the action's
                // value 5 through MakeLong, while plain message 1068 sends 304; in both replies
                // lParam is the token.
                Osd(1072, n, 1);
                Osd(1068, n);
                Assert.Equal(new[] { 1234L, Melon.Goodies.MakeLong(308, 5), n.Token }, win.Got[0]);
                Assert.Equal(new[] { 1234L, 304L, n.Token }, win.Got[1]);

                // a legacy (V4) client's notification callbacks carry the legacy codes
                string legacy = "test/" + Guid.NewGuid().ToString("N");
                // An app registered with protocol 4 gets code 37 when message 1071 is played on
                // its notification, on its own reply message 99.
                Do("register?app-sig=" + legacy + "&title=Legacy&reply-to=" + win.hWnd + "&reply-with=99", 4);
                var old = Find(Do("notify?app-sig=" + legacy + "&title=Old", 4));
                Osd(1071, old);
                Assert.Equal(new[] { 99L, 37L, old.Token }, win.Got[2]);
            }
        }

        [Fact]
        public void TwoWindowsOfOneClassEachGetTheirOwnMessages()
        {
            using (var first = new Recorder())
            using (var second = new Recorder())
            {
                first.Go("test-shared", "first");
                second.Go("test-shared", "second");
                // Both windows share one class name, yet the posted message must reach only the
                // instance that owns the second handle.
                Melon.Win32.PostMessage((int)second.hWnd, 1234, 1, 2);
                Assert.Empty(first.Got);
                Assert.Equal(new[] { 1234L, 1L, 2L }, second.Got.Single());
            }
        }

        [Fact]
        public void HttpCallbacksAndSnoozeRequeue()
        {
            var http = new HttpListener();
            // Binding to port 0 makes the OS choose a free loopback port; it is released again so
            // that HttpListener can take it.
            var free = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            try
            {
                string sig = Register();
                // The GET callback gets the notification's data as its query, so data-k=v shows up
                // as "/cb?k=v".
                var n = Find(Do("notify?app-sig=" + sig + "&password=pw&uid=h&data-k=v&callback-invoked=get:http://127.0.0.1:" + port + "/cb" +
                    "&callback-dismissed=post:http://127.0.0.1:" + port + "/gone"));
                Osd(1068, n);
                // GetContext blocks until Snarl's request arrives, and closing the response lets
                // that request finish.
                var get = http.GetContext();
                get.Response.Close();
                Assert.Equal("/cb?k=v", get.Request.RawUrl);
                // Invoking the callback directly also returns true; its request is taken off the
                // listener on the next line.
                Assert.True(new OxideCallback("get:http://127.0.0.1:" + port + "/cb", "").Invoke(n, SnarlStatusCodes.NotificationInvoked));
                http.GetContext().Response.Close();

                var n2 = Find(Do("notify?app-sig=" + sig + "&password=pw&uid=h2&callback-dismissed=post:http://127.0.0.1:" + port + "/gone"));
                // Message 1071 fires the dismissed callback as a POST whose body is "{}", because
                // this notification has no data.
                Osd(1071, n2);
                var post = http.GetContext();
                Assert.Equal("POST", post.Request.HttpMethod);
                Assert.Equal("{}", new StreamReader(post.Request.InputStream).ReadToEnd());
                post.Response.Close();

                var n3 = Find(Do("notify?app-sig=" + sig + "&password=pw&uid=s&title=Snooze"));
                // Message 1073 takes the notification off screen and sets it due again 4 to 5
                // minutes from now.
                Osd(1073, n3);
                Assert.False(n3.IsActive);
                Assert.InRange((n3.Due - DateTime.Now).TotalMinutes, 4, 5);
            }
            finally { http.Close(); }
        }

        /// <summary>
        /// Hands a byte payload to Snarl's main window procedure as message 0x4A and returns that
        /// procedure's answer as an int.
        /// </summary>
        private static int Send(uint kind, byte[] data, IntPtr wParam)
        {
            // Both blocks are freed in the finally block right after the synchronous call, so the
            // receiver has to copy whatever it keeps before returning.
            IntPtr buf = Marshal.AllocHGlobal(data.Length), cds = Marshal.AllocHGlobal(IntPtr.Size * 3);
            try
            {
                Marshal.Copy(data, 0, buf, data.Length);
                // The record holds three pointer-sized slots: kind first, the payload length as an
                // Int32 at offset IntPtr.Size, and the payload pointer at twice that offset.
                Marshal.WriteIntPtr(cds, (IntPtr)kind);
                Marshal.WriteInt32(cds, IntPtr.Size, data.Length);
                Marshal.WriteIntPtr(cds, IntPtr.Size * 2, buf);
                return (int)SnarlGlobals.mainWindow.CustomWndProc(SnarlGlobals.mainWindow.hWnd, 0x4A, wParam, cds);
            }
            finally { Marshal.FreeHGlobal(buf); Marshal.FreeHGlobal(cds); }
        }

        /// <summary>
        /// The current process id, passed as wParam to the window procedure by the requests below
        /// that use it.
        /// </summary>
        private static IntPtr Pid { get { return (IntPtr)Process.GetCurrentProcess().Id; } }

        [Fact]
        public void Win32V5TextRequestsEndInDoRequest()
        {
            string sig = "test/" + Guid.NewGuid().ToString("N");
            // Kind 0x534E4C05 takes a request with or without a trailing NUL; register answers 0
            // and notify answers the Created code, while kind 0x534E4C03 answers 0.
            Assert.Equal(0, Send(0x534E4C05, Encoding.UTF8.GetBytes("register?app-sig=" + sig + "&title=Ipc&password=pw\0"), Pid));
            Assert.Equal((int)SnarlStatusCodes.Created, Send(0x534E4C05, Encoding.UTF8.GetBytes("notify?app-sig=" + sig + "&password=pw&title=Via IPC"), Pid));
            Assert.Contains("title=Via IPC", _snarl.ReadOsdLog());
            Assert.Equal(0, Send(0x534E4C03, Encoding.UTF8.GetBytes("notify?app-sig=" + sig + "&password=pw&uid=v3&title=V3"), Pid));

            // Sets a Win32 password for the duration of the block; the finally block deletes it so
            // that later requests need no key.
            var rc = new IniFile(Directory.GetCurrentDirectory() + @"\etc\settings.rc");
            rc.Write("win32_password", CryptoHelpers.ProtectString("secret"), "general");
            try
            {
                string body = "?app-sig=" + sig + "&password=pw&uid=sec&title=Secured";
                // With the password set, no key gives AuthenticationMismatch, a well-formed wrong
                // key gives AuthenticationFailure and "00.0" gives InvalidArg.
                Assert.Equal((int)SnarlStatusCodes.AuthenticationMismatch, Send(0x534E4C05, Encoding.UTF8.GetBytes("notify" + body), Pid));
                Assert.Equal((int)SnarlStatusCodes.AuthenticationFailure, Send(0x534E4C05, Encoding.UTF8.GetBytes("notify SHA256:00.00" + body), Pid));
                Assert.Equal((int)SnarlStatusCodes.InvalidArg, Send(0x534E4C05, Encoding.UTF8.GetBytes("notify SHA256:00.0" + body), Pid));
                // The key is "SHA256:" plus the hash and salt computed from the password,
                // separated from the command by a space, and it yields Created.
                string key = "SHA256:" + CryptoHelpers.CalculateKeyHashAndSalt("secret", "SHA256");
                Assert.Equal((int)SnarlStatusCodes.Created, Send(0x534E4C05, Encoding.UTF8.GetBytes("notify " + key + body), Pid));
            }
            finally { rc.DeleteKey("win32_password", "general"); }
        }

        [Fact]
        public void Win32LegacyStructsEndInDoRequest()
        {
            // SNARLMSG (IPC 1.0): cmd, token, 4096 chars of "key::value#?" pairs
            string sig = "test/" + Guid.NewGuid().ToString("N");
            // Builds an 8-byte header, the command at offset 0 and the token at offset 4, followed
            // by the ASCII text; the bytes left as zero end the text.
            Func<int, int, string, byte[]> msg = (cmd, token, text) =>
            {
                var b = new byte[8 + 4096];
                BitConverter.GetBytes(cmd).CopyTo(b, 0);
                BitConverter.GetBytes(token).CopyTo(b, 4);
                Encoding.ASCII.GetBytes(text).CopyTo(b, 8);
                return b;
            };
            // Command 1 registers the app and returns a positive token, which command 7 then uses
            // to notify.
            int token = Send(0x534E4C02, msg(1, 0, "app-sig::" + sig + "#?title::Snarlmsg#?"), Pid);
            Assert.True(token > 0);
            int nt = Send(0x534E4C02, msg(7, token, "title::From SNARLMSG#?text::hi#?"), Pid);
            Assert.True(nt > 0);
            Assert.Contains("title=From SNARLMSG", _snarl.ReadOsdLog());

            // SNARLSTRUCT (classic): cmd, id, timeout, data2, then title, text, icon of 1024 chars each
            Func<int, string, byte[]> classic = (cmd, title) =>
            {
                // The header holds the command at offset 0 and -1 at offset 8, with the title at
                // offset 16 and the text at 16 + 1024.
                var b = new byte[16 + 3 * 1024];
                BitConverter.GetBytes(cmd).CopyTo(b, 0);
                BitConverter.GetBytes(-1).CopyTo(b, 8);
                Encoding.ASCII.GetBytes(title).CopyTo(b, 16);
                return b;
            };
            // Here wParam is Snarl's own main window handle rather than the process id; command
            // 0xF answers 0 and command 1 a positive value.
            Assert.Equal(0, Send(2, classic(0xF, "Classic"), SnarlGlobals.mainWindow.hWnd));
            Assert.True(Send(2, classic(1, "From SNARLSTRUCT"), SnarlGlobals.mainWindow.hWnd) > 0);
            Assert.Contains("title=From SNARLSTRUCT", _snarl.ReadOsdLog());
            // An "&" in a struct field reaches the history unchanged, with no escaping as in text
            // requests.
            Send(2, classic(1, "Salt & Pepper"), SnarlGlobals.mainWindow.hWnd);
            Assert.Contains(SnarlGlobals.NotificationHistory.AsOxideList, n => n.Title == "Salt & Pepper");

            // SNARLSTRUCTEX (extended): the same, then class, extra (sound) and extra2 of 1024 chars each and two ints
            var ex = new byte[16 + 6 * 1024 + 8];
            // Copies the classic header and title into the larger buffer, then puts the text into
            // the second 1024-character field, where it arrives as Text.
            classic(0x20, "From SNARLSTRUCTEX").CopyTo(ex, 0);
            Encoding.ASCII.GetBytes("Bread & Butter").CopyTo(ex, 16 + 1024);
            Send(2, ex, SnarlGlobals.mainWindow.hWnd);
            Assert.Contains(SnarlGlobals.NotificationHistory.AsOxideList, n => n.Title == "From SNARLSTRUCTEX" && n.Text == "Bread & Butter");
        }
    }
}
