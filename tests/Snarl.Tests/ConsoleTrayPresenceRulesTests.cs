/*
 * Drives one running Snarl instance through its tray menu, its console window, its management web
 * pages (_snarl.Get) and its request API (Do), then checks the effects. It looks for those effects
 * in the OSD log, the notification history, settings.json in the fixture's settings folder, the
 * presence flags and the /missed page. UI work is marshalled onto the form's thread, and private
 * fields and handlers are reached by reflection. Presence flags, modes, rules, the stopped state
 * and the console are shared by every test, so each test undoes what it sets in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Snarl50;
using SnarlSupport;
using Xunit;
using static Snarl.Tests.SnarlFixture;

namespace Snarl.Tests
{
    [Collection("snarl")]
    public class ConsoleTrayPresenceRulesTests
    {
        /// <summary>
        /// Tests in the same xUnit collection, here "snarl", do not run in parallel. That keeps the
        /// shared presence, rule and running state from being changed by two tests at once.
        /// </summary>
        private readonly SnarlFixture _snarl;

        public ConsoleTrayPresenceRulesTests(SnarlFixture snarl) { _snarl = snarl; }

        /// <summary>
        /// Finds only private or protected instance fields declared on the object's runtime type. A
        /// name that is not there makes GetField return null, so GetValue then throws
        /// NullReferenceException.
        /// </summary>
        private static object Field(object o, string name)
        {
            return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        private static void OnUi(System.Action a)
        {
            // Control.Invoke runs the action on the form's UI thread and blocks until it finishes.
            // An exception thrown there is rethrown to the test.
            SnarlGlobals.form.Invoke(new MethodInvoker(() => a()));
        }

        // the tray icon's menu item with this text, clicked on the form's thread
        private static void Click(string text)
        {
            // First throws if no top-level item has exactly this text. PerformClick raises the
            // item's Click as a user's click would.
            OnUi(() => ((ContextMenu)Field(SnarlGlobals.form, "_menu")).MenuItems.Cast<MenuItem>().First(m => m.Text == text).PerformClick());
        }

        // a key typed into the console; returns what the console printed
        private static string Key(char key, string line = "")
        {
            string text = null;
            // The KeyPress handler is invoked directly by reflection, so no real key event is
            // involved.
            OnUi(() =>
            {
                var console = SnarlGlobals.ConsoleWindow;
                var tb = (TextBox)Field(console, "tbInput");
                tb.AppendText(line);
                string before = tb.Text;
                console.GetType().GetMethod("tbInput_KeyPress", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(console, new object[] { tb, new KeyPressEventArgs(key) });
                // Returns only what the handler added after the typed text. For example, if "help"
                // becomes "help\r\nlist - ...", the result is "\r\nlist - ...". If the handler
                // replaced the text so the old text is no longer a prefix, the whole box is
                // returned.
                text = tb.Text.StartsWith(before, StringComparison.Ordinal) ? tb.Text.Substring(before.Length) : tb.Text;
            });
            return text;
        }

        /// <summary>
        /// Appends the line and presses Enter ('\r').
        /// </summary>
        private static string Type(string line) { return Key('\r', line); }

        private static string Register()
        {
            // A fresh GUID in the signature keeps every registration distinct, so tests never see
            // each other's apps or events. Each app gets password pw and one event, ev1, named
            // One.
            string sig = "test/" + Guid.NewGuid().ToString("N");
            Assert.True(Do("register?app-sig=" + sig + "&title=Tester&password=pw").Success);
            Assert.True(Do("addevent?app-sig=" + sig + "&password=pw&id=ev1&name=One").Success);
            return sig;
        }

        private static SnarlResult Notify(string sig, string title, string ev = "ev1")
        {
            // The uid equals the title, and the title goes into the query unencoded. The titles
            // used here are letters and hex digits.
            return Do("notify?app-sig=" + sig + "&password=pw&id=" + ev + "&title=" + title + "&text=t&uid=" + title);
        }

        private string OsdLine(string title)
        {
            // The trailing "&" after the title stops a title from matching a longer one that
            // starts with it. The result is null when the notification never reached the display.
            return _snarl.ReadOsdLog().Split('\n').FirstOrDefault(l => l.StartsWith("notify?") && l.Contains("&title=" + title + "&"));
        }

        private static bool InHistory(string title)
        {
            return SnarlGlobals.NotificationHistory.Items.Any(i => i.Notification.Title == title);
        }

        [Fact]
        public void ConsoleRunsTypedLines()
        {
            // The same tray item both shows and hides the console, so the finally block clicks it
            // again and the check after it expects the console hidden.
            Click("Console");
            try
            {
                Assert.True(SnarlGlobals.ConsoleWindow.Visible);
                Assert.Contains("\r\nlist - List available connections", Type("help"));

                // "regs" and "reg <index>" count the same way
                string sig = SnarlGlobals.AppRoster.AppsList[1].Signature;
                Assert.Contains("\r\n1    " + sig + "\r\n", Type("regs"));
                Assert.Contains("Signature:                    \"" + sig + "\"", Type("reg 1"));
                // Looks the app up by its signature rather than its index; the "events" reply
                // lists its ev1.
                Assert.Contains("\r\nev1 ", Type("reg " + Register() + " events"));

                // "list" numbers its items, and a name two add-ons share is listed once
                var redirect = SnarlGlobals.AddOnsRoster.Plugins.First(r => r.SupportsConsole);
                // Adds the same redirect a second time so two entries share one name. The finally
                // block removes the last entry, bringing the roster back to its own count.
                SnarlGlobals.AddOnsRoster.Plugins.Add(redirect);
                try
                {
                    string list = Type("list");
                    // The listing starts on a new line with item 1, spaces, then a one-letter kind
                    // (a, x or s).
                    Assert.Matches(@"^\r\n1 +[axs] \S", list);
                    Assert.Single(Regex.Matches(list, " s " + Regex.Escape(redirect.Info.Name) + "\r\n"));
                }
                finally
                {
                    SnarlGlobals.AddOnsRoster.Plugins.RemoveAt(SnarlGlobals.AddOnsRoster.Plugins.Count - 1);
                }

                Assert.Contains("\r\n0 listed", Type("apps"));
                Assert.Contains(redirect.Info.Name, Type("services"));
                Assert.Contains("No subscriptions", Type("subs"));
                // A quoted name that matches no add-on or redirect is an unknown command, as is an
                // unquoted word.
                Assert.Contains("UnknownCommand", Type("\"bogus"));
                OnUi(() => ((TextBox)Field(SnarlGlobals.ConsoleWindow, "tbInput")).Clear());
                // Enter on the emptied box prints only a new "* " prompt.
                Assert.EndsWith("\r\n* ", Key('\r'));
                Assert.Contains("UnknownCommand", Type("bogus"));
                Key((char)27);
                // Here an Enter after Escape, with nothing newly typed, is still answered
                // UnknownCommand, unlike the Enter on the cleared box above.
                Assert.Contains("UnknownCommand", Type(""));

                Type("demo");
                // "demo" posts the three notifications found in the history by title.
                Assert.True(InHistory("Launch Detected") && InHistory("Inbound Threat Confirmed") && InHistory("System Normal"));

                // an extension's and a redirect's own consoles, entered by name and left by "exit"
                var ext = SnarlGlobals.AddOnsRoster.Extensions.First(x => (x.Info.Flags & ExtensionFlags.SupportsConsole) != 0);
                foreach (ConsoleHandler handler in new ConsoleHandler[] { ext, redirect })
                {
                    // Typing a handler's quoted name switches the console to that handler (its
                    // private _handler field). "exit" prints the main banner and clears the field
                    // again.
                    Type("\"" + (handler == ext ? ext.Info.Name : redirect.Info.Name) + "\"");
                    Assert.Same(handler, Field(SnarlGlobals.ConsoleWindow, "_handler"));
                    Assert.Contains("Snarl Monitor", Type("exit"));
                    Assert.Null(Field(SnarlGlobals.ConsoleWindow, "_handler"));
                }
            }
            finally
            {
                Click("Console");
            }
            Assert.False(SnarlGlobals.ConsoleWindow.Visible);
        }

        [Fact]
        public void TrayItemsDoTheirJobs()
        {
            // Multiline makes ^ match at every line start, so this counts the "xa" requests
            // already logged; the click must add exactly one.
            int xa = Regex.Matches(_snarl.ReadOsdLog(), "^xa", RegexOptions.Multiline).Count;
            Click("Hide all notifications");
            Assert.Equal(xa + 1, Regex.Matches(_snarl.ReadOsdLog(), "^xa", RegexOptions.Multiline).Count);

            int welcomes = SnarlGlobals.NotificationHistory.Items.Count(i => i.Notification.Title == "Welcome to Snarl!");
            Click("About Snarl...");
            Assert.Equal(welcomes + 1, SnarlGlobals.NotificationHistory.Items.Count(i => i.Notification.Title == "Welcome to Snarl!"));

            string settings = Path.Combine(_snarl.SettingsFolder, "settings.json");
            // Each toggle is written to settings.json at once, so two clicks return it to false.
            Click("Sticky notifications");
            Assert.Contains("\"StickyNotifications\": true", File.ReadAllText(settings));
            Click("Sticky notifications");
            Assert.Contains("\"StickyNotifications\": false", File.ReadAllText(settings));

            Click("Do not disturb");
            Assert.True(SnarlGlobals.PresenceMonitor.Flags.HasFlag(PresenceFlags.BusySetByUser));
            // Busy is switched off before Away is set, so the last check can expect neither mode
            // active.
            Click("Do not disturb");
            Click("Appear away");
            Assert.True(SnarlGlobals.PresenceMonitor.Flags.HasFlag(PresenceFlags.AwaySetByUser));
            Click("Appear away");
            Assert.False(SnarlGlobals.PresenceMonitor.IsUserAway || SnarlGlobals.PresenceMonitor.IsUserBusy);

            var icon = (NotifyIcon)Field(SnarlGlobals.form, "notifyIcon1");
            string sig = Register();
            Click("Stop Snarl");
            try
            {
                Assert.False(SnarlGlobals.IsRunning);
                Assert.Equal("Snarl (stopped)", icon.Text);
                // While stopped, a registered app's notify is refused with NotRunning and the tray
                // tooltip says so.
                Assert.Equal(SnarlStatusCodes.NotRunning, Notify(sig, "stopped").StatusCode);
            }
            finally
            {
                // Clicking again restarts Snarl, which the later tests need running.
                Click("Stop Snarl");
            }
            Assert.True(SnarlGlobals.IsRunning);
            Assert.NotEqual("Snarl (stopped)", icon.Text);

            // the Addons submenu has one submenu per extension with a menu, holding its items
            OnUi(() => SnarlGlobals.form._refreshAddOnsMenu());
            var addons = ((ContextMenu)Field(SnarlGlobals.form, "_menu")).MenuItems.Cast<MenuItem>().First(m => m.Text == "Addons");
            var tminus = addons.MenuItems.Cast<MenuItem>().First(m => m.Text == "T-Minus");
            Assert.Contains(tminus.MenuItems.Cast<MenuItem>(), m => m.Tag is AddOnMenuItem);
        }

        [Fact]
        public void DoNotDisturbLogsNotificationsAsMissedAndTellsOnReturn()
        {
            string sig = Register();
            string title = "dnd" + Guid.NewGuid().ToString("N");
            Click("Do not disturb");
            try
            {
                Assert.True(Notify(sig, title).Success);
                // Under Do not disturb the request succeeds but nothing reaches the display. It
                // appears only on /missed, with the title in bold and the event name One.
                Assert.Null(OsdLine(title));
                string missed = _snarl.Get("/missed");
                Assert.Contains("<b>" + title + "</b>", missed);
                Assert.Contains("</a>&nbsp;One</th>", missed);
                var forward = new Request("notify?title=" + title + "&source=<b>Lab</b>", Process.GetCurrentProcess().Id, 5);
                forward.SetAsForward();
                SnarlGlobals.DoRequest(forward);
                // A forwarded request's source is shown HTML-escaped, so "<b>Lab</b>" appears as
                // text rather than markup.
                Assert.Contains("<b>Source: </b>&lt;b&gt;Lab&lt;/b&gt;", _snarl.Get("/missed"));
            }
            finally
            {
                Click("Do not disturb");
            }
            // Leaving Do not disturb posts a "While you were away..." notification and clears the
            // missed flag.
            Assert.True(InHistory("While you were away..."));
            Assert.False(SnarlGlobals.PresenceMonitor.HaveMissedNotifications);
        }

        [Theory]
        [InlineData(PresenceFlags.BusySetByUser, "sticky", "&timeout=0")]
        [InlineData(PresenceFlags.BusySetByUser, "bump", "&priority=1&")]
        [InlineData(PresenceFlags.BusySetByUser, "normal", "&priority=0&timeout=10")]
        [InlineData(PresenceFlags.BusySetByUser, "discard", null)]
        [InlineData(PresenceFlags.AwaySetByUser, "sticky", "&timeout=0")]
        [InlineData(PresenceFlags.AwaySetByUser, "discard", null)]
        public void AwayAndBusyModesDecideHowANotificationIsShown(PresenceFlags flag, string mode, string shownWith)
        {
            var presence = SnarlGlobals.MasterSettings.Config.Presence;
            string sig = Register();
            string title = mode + Guid.NewGuid().ToString("N");
            // Both modes get the same value, so whichever flag the case sets, this mode applies.
            // They are set to log_missed again in finally.
            presence.AwayMode = presence.BusyMode = mode;
            SnarlGlobals.PresenceMonitor.AddPresence(flag);
            try
            {
                Notify(sig, title);
            }
            finally
            {
                SnarlGlobals.PresenceMonitor.RemovePresence(flag);
                presence.AwayMode = presence.BusyMode = "log_missed";
            }
            // A null shownWith is the discard case: nothing is shown. Otherwise the display
            // request carries the mode's settings: sticky has timeout=0, bump has priority=1, and
            // normal has priority=0 with timeout=10. No mode here logs the notification as missed.
            if (shownWith == null)
                Assert.Null(OsdLine(title));
            else
                Assert.Contains(shownWith, OsdLine(title));
            Assert.DoesNotContain(title, _snarl.Get("/missed"));
        }

        // a rule made through its pages, as the management site's links make it; returns its guid
        private string MakeRule(string appId, string eventId, string target, string apply = "always")
        {
            // The create page refreshes to the new rule's pick_event page, and the rule's guid is
            // taken from that URL.
            string guid = Regex.Match(_snarl.Get("/rule/create"), "url=/rule/([^/']+)/pick_event").Groups[1].Value;
            string source = "/rule/" + guid + "/update/source/app=" + appId + "&event=" + eventId;
            Assert.Contains(source, _snarl.Get("/rule/" + guid + "/pick_event"));
            _snarl.Get(source);
            Assert.Contains(target, _snarl.Get("/rule/" + guid + "/pick_action"));
            _snarl.Get("/rule/" + guid + "/update/target/" + target);
            // The apply value decides under which presence the rule matches, and suppress_osd is
            // sent as both 0 and 1.
            _snarl.Get("/rule/" + guid + "/update/options/?apply=" + apply + "&suppress_osd=0&suppress_osd=1");
            return guid;
        }

        private static string AppId(string sig)
        {
            // The roster record's guid, not the signature, names the app in rule URLs. An
            // unregistered signature makes Find return null and this throw.
            return SnarlGlobals.AppRoster.AppsList.Find(r => r.Signature == sig).guid;
        }

        [Fact]
        public async System.Threading.Tasks.Task RuleMadeOnItsPagesDiscardsOrRedirectsMatchingNotifications()
        {
            string sig = Register();
            // "*" as the event makes the rule match every event of this app.
            string discard = MakeRule(AppId(sig), "*", "type=display&action=discard");
            try
            {
                Assert.Contains("\"Guid\": \"" + discard + "\"", File.ReadAllText(Path.Combine(_snarl.SettingsFolder, "settings.json")));
                Assert.Contains("discard notification", _snarl.Get("/rules"));
                Assert.Equal(SnarlStatusCodes.ERROR_DISCARDED, Notify(sig, "gone").StatusCode);
                // The rule is tied to one app, so another app's notification still succeeds, and
                // after the delete this app's does too.
                Assert.True(Notify(Register(), "kept").Success);
            }
            finally
            {
                _snarl.Get("/rule/" + discard + "/delete");
            }
            Assert.True(Notify(sig, "back").Success);

            // the HTTP redirect, with a scheme that sends to a listener here
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var http = SnarlGlobals.AddOnsRoster.Plugins.First(r => r.Info.Name == "HTTP");
            string config = "/redirect/" + http.guid + "/configure/";
            string scheme = Regex.Match(_snarl.Get(config + "add"), "scheme=([^']+)'").Groups[1].Value;
            // {title} in the URL template is replaced by the notification's title, so the redirect
            // requests /redirected.
            _snarl.Get(config + "update?guid=" + scheme + "&url=" + WebUtility.UrlEncode("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/{title}"));
            string redirect = MakeRule(AppId(sig), "ev1", "type=redirect&action=" + http.guid + "&scheme=" + scheme);
            try
            {
                var accept = listener.AcceptTcpClientAsync();
                var r = Notify(sig, "redirected");
                Assert.Equal("Succeeded, but on-screen display was suppressed", r.Message);
                // The 10-second delay bounds the wait, so the test fails rather than hangs if the
                // redirect never connects.
                Assert.Same(accept, await System.Threading.Tasks.Task.WhenAny(accept, System.Threading.Tasks.Task.Delay(10000)));
                using (var client = await accept)
                {
                    Assert.StartsWith("GET /redirected ", new StreamReader(client.GetStream()).ReadLine());
                    // The 19 bytes are exactly "HTTP/1.0 200 OK\r\n\r\n": 15 for the status line
                    // and 4 for the two line ends.
                    client.GetStream().Write(System.Text.Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\n\r\n"), 0, 19);
                }
                Assert.Null(OsdLine("redirected"));
            }
            finally
            {
                listener.Stop();
                _snarl.Get("/rule/" + redirect + "/delete");
                _snarl.Get(config + "delete?scheme=" + scheme);
            }
        }

        [Fact]
        public void ReplayOfAMissedNotificationShowsItOnceTheUserIsBack()
        {
            string sig = Register();
            string title = "missed" + Guid.NewGuid().ToString("N");
            // This rule logs ev1 as missed only while the user is away, so the notification below
            // is kept off the display.
            string guid = MakeRule(AppId(sig), "ev1", "type=display&action=log_missed", "away");
            SnarlGlobals.PresenceMonitor.AddPresence(PresenceFlags.AwaySetByUser);
            try
            {
                Notify(sig, title);
            }
            finally
            {
                SnarlGlobals.PresenceMonitor.RemovePresence(PresenceFlags.AwaySetByUser);
            }
            Assert.Null(OsdLine(title));
            // Singleline lets .*? cross lines, and being lazy it takes the first replay link after
            // this title. Opening that link shows the notification now that away is cleared.
            _snarl.Get(Regex.Match(_snarl.Get("/missed"), title + "</b>.*?(/notification/\\d+/replay)", RegexOptions.Singleline).Groups[1].Value);
            Assert.NotNull(OsdLine(title));
            _snarl.Get("/rule/" + guid + "/delete");
        }

        [Theory]
        [InlineData("always", (PresenceFlags)0, true)]
        [InlineData("away", (PresenceFlags)0, false)]
        [InlineData("away", PresenceFlags.AwaySetByUser, true)]
        [InlineData("busy", PresenceFlags.AwaySetByUser, false)]
        [InlineData("away_or_busy", PresenceFlags.BusySetByUser, true)]
        [InlineData("present", PresenceFlags.BusySetByUser, false)]
        [InlineData("present", (PresenceFlags)0, true)]
        public void RuleMatchesItsEventOnlyWhenItsApplyHolds(string apply, PresenceFlags flag, bool matches)
        {
            string sig = Register();
            Assert.True(Do("addevent?app-sig=" + sig + "&password=pw&id=ev2&name=Two").Success);
            // The rule covers ev1 only, so the ev2 notification below is never discarded, whatever
            // the apply and presence.
            string guid = MakeRule(AppId(sig), "ev1", "type=display&action=discard", apply);
            // A flag of 0 adds no presence, which stands for the user being present. For example,
            // "busy" with AwaySetByUser does not match, so nothing is discarded.
            SnarlGlobals.PresenceMonitor.AddPresence(flag);
            try
            {
                Assert.Equal(matches, Notify(sig, "a" + Guid.NewGuid().ToString("N")).StatusCode == SnarlStatusCodes.ERROR_DISCARDED);
                Assert.NotEqual(SnarlStatusCodes.ERROR_DISCARDED, Notify(sig, "b" + Guid.NewGuid().ToString("N"), "ev2").StatusCode);
            }
            finally
            {
                SnarlGlobals.PresenceMonitor.RemovePresence(flag);
                _snarl.Get("/rule/" + guid + "/delete");
            }
        }
    }
}
