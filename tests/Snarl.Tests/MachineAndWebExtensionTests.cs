/*
 * Tests the memory monitor, AudioBlart, External IP and ISS tracker extensions inside the shared
 * running program. Console commands go straight to LoadedExtension.ArgsReceived with a new
 * frmConsole on the main form's thread, and the reply is the console's text box. Notifications are
 * counted by regular expression across the whole OSD log, so each test compares counts before and
 * after rather than totals, polling with WaitFor. Private fields and methods are reached by
 * reflection to backdate times and run checks directly. Thresholds, volume, lookup URL, reminder
 * setting and watch places are put back in finally blocks.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Snarl50;
using Snarl50.Extensions;
using Xunit;
using static Snarl.Tests.SnarlFixture;

namespace Snarl.Tests
{
    // Memory monitor, AudioBlart, External IP and ISS tracker as AddOnsRoster loads them; their web
    // look-ups go to the WebLookups stand-in the fixture starts.
    [Collection("snarl")]
    public class MachineAndWebExtensionTests
    {
        /// <summary>
        /// The collection's shared fixture, injected by xUnit.
        /// </summary>
        private readonly SnarlFixture _snarl;

        public MachineAndWebExtensionTests(SnarlFixture snarl) { _snarl = snarl; }

        // what the extension prints in a console window for one command line
        private static string Console(LoadedExtension le, params string[] argv)
        {
            string text = "";
            // Invoke needs the form's handle, so wait for the fixture's message loop first.
            while (!SnarlGlobals.form.IsHandleCreated)
                Thread.Sleep(50);
            SnarlGlobals.form.Invoke(new MethodInvoker(() =>
            {
                // A new console per call is disposed afterwards, so its text is only this
                // command's reply.
                using (var console = new frmConsole())
                {
                    le.ArgsReceived(argv, new StdOut(console));
                    text = console.Controls.OfType<TextBox>().First().Text;
                }
            }));
            return text;
        }

        /// <summary>
        /// Counts matches in the whole OSD log, including earlier tests' notifications.
        /// </summary>
        private int Count(string pattern)
        {
            return Regex.Matches(_snarl.ReadOsdLog(), pattern).Count;
        }

        /// <summary>
        /// Polls done up to 100 times, 100 ms apart, then returns its last result for the caller to
        /// assert.
        /// </summary>
        private bool WaitFor(Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++)
                Thread.Sleep(100);
            return done();
        }

        /// <summary>
        /// The extension object held privately by its LoadedExtension.
        /// </summary>
        private static object Extension(LoadedExtension le)
        {
            return typeof(LoadedExtension).GetField("_extension", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(le);
        }

        [Fact]
        public void MemoryMonitorWarnsOnceWhenAvailableMemoryIsBelowItsThreshold()
        {
            // Saving the threshold is a GET with LowThresholdPercent in the query.
            string save = "/extension/" + Ext("Memory Monitor").Guid + "/save?LowThresholdPercent=";
            // Free memory now, as a percentage; for example 60% used gives 40 available.
            int available = 100 - Melon.Win32.Memory.UsedPhysicalPercent;
            // Titles are matched case-insensitively, with or without "physical".
            int before = Count("(?i)title=(physical )?memory low");
            try
            {
                // A threshold 3 below free memory (37 in the example) must give no warning within
                // 800 ms.
                _snarl.Get(save + (available - 3));
                Thread.Sleep(800);
                Assert.Equal(before, Count("(?i)title=(physical )?memory low"));

                // A threshold 3 above free memory (43), capped at 100, must give a warning.
                _snarl.Get(save + Math.Min(100, available + 3));
                Assert.True(WaitFor(() => Count("(?i)title=(physical )?memory low") > before));
                // After a further 800 ms there is still exactly one more warning: it warns once,
                // not on each check.
                Thread.Sleep(800);
                Assert.Equal(before + 1, Count("(?i)title=(physical )?memory low"));
            }
            finally
            {
                // Put back to 20 percent.
                _snarl.Get(save + "20");
            }
        }

        [Fact]
        public void AudioBlartReportsTheSpeakersVolumeAndMuteAndAnswersItsConsole()
        {
            // The speaker whose volume and mute the test changes; the extension reports each
            // change as a notification.
            var speaker = new SoundBlart.SpeakerMax303();
            try
            {
                speaker.SetMasterVolume(37);
                // The volume change notification is titled with the percentage.
                Assert.True(WaitFor(() => Count("title=37%&") > 0));
                Assert.Matches(@"title=37%&icon=[^&]*\\audio-volume-mid\.png&", _snarl.ReadOsdLog());  // the stock icon, not the app's in its place
                speaker.SetMute(true);
                Assert.True(WaitFor(() => Count("title=Volume muted&") > 0));
                // The reply to help, taken while muted at volume 37, ends with the prompt "X37> ".
                Assert.EndsWith("X37> ", Console(Ext("AudioBlart"), "help"));
                speaker.SetMute(false);
                Assert.True(WaitFor(() => Count("title=Volume unmuted&") > 0));
                Assert.Contains("AudioBlart 5.0.0 (", Console(Ext("AudioBlart"), "version"));
            }
            finally
            {
                // Unmuted and set back to full volume before Tidyup releases the speaker.
                speaker.SetMute(false);
                speaker.SetMasterVolume(100);
                speaker.Tidyup();
            }
        }

        [Fact]
        public void ExternalIPNotifiesAChangedAddressAndTheDailyReminderWhenOn()
        {
            LoadedExtension le = Ext("External IP");
            // The lookup URL is the "url" value in the "service" section of external_ip.rc.
            IniFile rc = new IniFile(System.IO.Path.Combine(_snarl.SettingsFolder, "external_ip.rc"));
            // The IPv4 lookup URL served on the fixture's lookups port, written back at the end.
            string v4 = "http://127.0.0.1:" + _snarl.LookupsPort + "/ip";
            // Refreshes, then polls status until it shows ip as the current address; the trailing
            // line break stops a longer address from matching.
            Func<string, bool> refreshTo = ip =>
            {
                Console(le, "refresh");
                return WaitFor(() => Console(le, "status").Contains("Current IP address:  " + ip + "\r\n"));
            };
            try
            {
                Assert.True(refreshTo("127.0.0.1"));
                int changed = Count("title=External IP address changed&");
                // Switching to the IPv6 loopback URL makes the next lookup report "::1", a changed
                // address.
                rc.Write("url", "http://[::1]:" + _snarl.LookupsPort + "/ip", "service");
                Assert.True(refreshTo("::1"));
                // The change is notified exactly once.
                Assert.True(WaitFor(() => Count("title=External IP address changed&") == changed + 1));

                // same address: a reminder once a day has passed, only when it's on
                int reminders = Count("title=External IP address reminder&");
                Assert.Contains("Daily reminder disabled", Console(le, "setrem", "off"));
                // Backdates the private _lastReminder by two days so a day has passed.
                typeof(ExternalIP).GetField("_lastReminder", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Extension(le), DateTime.Now.AddDays(-2));
                Console(le, "refresh");
                // With the reminder off there is nothing to wait for, so a fixed 1.5 seconds is
                // allowed before checking that none came.
                Thread.Sleep(1500);
                Assert.Equal(reminders, Count("title=External IP address reminder&"));
                Assert.Contains("Daily reminder enabled", Console(le, "setrem", "on"));
                Console(le, "refresh");
                // With it on, the same refresh sends exactly one reminder.
                Assert.True(WaitFor(() => Count("title=External IP address reminder&") == reminders + 1));
                Assert.Contains("Send daily reminder: Yes", Console(le, "status"));
            }
            finally
            {
                rc.Write("url", v4, "service");
                Console(le, "setrem", "on");
                refreshTo("127.0.0.1");
            }
        }

        [Fact]
        public void IssTrackerGeocodesAndEditsItsWatchPlacesFromConsoleAndPages()
        {
            LoadedExtension le = Ext("ISS Tracker");
            // Latitude -20, longitude 145 resolve to Queensland.
            Assert.Contains("That appears to be \"Queensland, Australia\" (Australia,AU).", Console(le, "translate_coordinates", "-20", "145"));
            // Coordinates with no place found are reported as possibly water.
            Assert.Contains("It may be water", Console(le, "translate_coordinates", "0", "-150"));
            Assert.Contains("Australia (AU)", Console(le, "get_country_info", "Australia"));
            Melon.JSON.Geo.Place queensland = Melon.JSON.Geo.PlaceFromName("Queensland");
            // PlaceFromName returns the place's coordinates as numbers.
            Assert.Equal(-19.5, queensland.Latitude);
            Assert.Equal(146, queensland.Longitude);
            // The reply to refresh_location includes the position JSON with "message": "success".
            Assert.Contains("\"message\": \"success\"", Console(le, "refresh_location"));

            // add leads to the new entry's edit page; update and delete act on it
            string page = "/extension/" + le.Guid + "/configure/";
            // The add page links to the new entry's edit page; the regex captures its guid.
            string entry = Regex.Match(_snarl.Get(page + "add"), "configure/edit\\?entry=([-0-9a-f]+)").Groups[1].Value;
            Assert.NotEqual("", entry);
            Assert.Contains("name='guid' value='" + entry + "'", _snarl.Get(page + "edit?entry=" + entry));
            // The name is URL-encoded: %2C a comma, + a space, %26 an ampersand.
            _snarl.Get(page + "update?guid=" + entry + "&name=Texas%2C+United+%26+Co&matches=starts_with");
            // The watch list shows the decoded name with its match rule.
            Assert.Contains(entry + ": starts_with('Texas, United & Co')", Console(le, "watch_list"));
            _snarl.Get(page + "delete?entry=" + entry);
            Assert.DoesNotContain(entry, Console(le, "watch_list"));
        }

        [Fact]
        public void IssPositionIsReadAlikeWhereCommaIsTheDecimalSeparator()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // In de-DE the comma is the decimal separator and the point groups thousands, so a
                // culture-sensitive parse would misread "-20.5000".
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                // Calls the private parseData directly with a JSON reply, so no web request or
                // timer is involved.
                var iss = (ISSLocation)typeof(ISSBackgroundWorker).GetMethod("parseData", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new ISSBackgroundWorker(),
                    new object[] { "{\"message\": \"success\", \"timestamp\": 1, \"iss_position\": {\"latitude\": \"-20.5000\", \"longitude\": \"145.2500\"}}", "" });
                Assert.Equal(-20.5, iss.Latitude);
                Assert.Equal(145.25, iss.Longitude);
                // The position is also resolved to its place name.
                Assert.Equal("Queensland, Australia", iss.Text);
            }
            finally
            {
                // Restores the thread's own culture for later tests.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void IssTrackerStopsItsTimerWhenDisabledAndTakesItUpOnceWhenEnabled()
        {
            LoadedExtension le = Ext("ISS Tracker");
            string page = "/extension/" + le.Guid + "/";
            // The private timer that fetches the current position.
            var timer = (System.Timers.Timer)typeof(ISSTracker).GetField("_currentLocationTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Extension(le));
            // A watch place is added so a duplicate made by re-enabling would show on the
            // configure page.
            Console(le, "add_watch", "Texas", "is");
            try
            {
                _snarl.Get(page + "disable");
                Assert.False(timer.Enabled);
                _snarl.Get(page + "enable");
                Assert.True(timer.Enabled);
                // The timer's private Elapsed delegate; a single handler means enabling did not
                // subscribe a second one.
                var elapsed = (Delegate)typeof(System.Timers.Timer).GetField("onIntervalElapsed", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(timer);
                Assert.Single(elapsed.GetInvocationList());
                // The watch place is listed once after disable and enable.
                Assert.Single(Regex.Matches(_snarl.Get(page + "configure"), "Is &quot;Texas&quot;").Cast<Match>());
            }
            finally
            {
                // Enabled again and every Texas "is" watch removed, even if the test failed
                // half-way.
                _snarl.Get(page + "enable");
                foreach (Match m in Regex.Matches(Console(le, "watch_list"), "([-0-9a-f]{36}): is\\('Texas'\\)"))
                    Console(le, "remove_watch", m.Groups[1].Value);
            }
        }

        [Fact]
        public void IssWatchPlacesFireByTheirMatchRule()
        {
            LoadedExtension le = Ext("ISS Tracker");
            string before = Console(le, "watch_list");
            // The list must not mention "debug" before the test starts.
            Assert.DoesNotContain("debug", before);
            // Each entry is a place and a rule separated by a space, with underscores for spaces
            // in the place; these four match "Queensland, Australia" regardless of case.
            string[] matching = { "Queensland,_Australia is", "land,_Aus contains", "queens starts_with", "AUSTRALIA ends_with" };
            // These four do not: not the whole name, not contained, not its start, not its end.
            string[] others = { "Queensland is", "Tasmania contains", "Australia starts_with", "Queens ends_with" };
            foreach (string w in matching.Concat(others))
                Console(le, "add_watch", w.Split(' ')[0], w.Split(' ')[1]);
            try
            {
                // Runs the private watch check directly with a made-up position, so no timer or
                // lookup is needed.
                typeof(ISSTracker).GetMethod("checkWatchList", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(Extension(le), new object[] { new ISSLocation("Queensland, Australia") });
                foreach (string w in matching)
                    Assert.True(WaitFor(() => Count("title=Over " + w.Split(' ')[0].Replace('_', ' ') + "&") > 0), w);
                foreach (string w in others)
                    Assert.Equal(0, Count("title=Over " + w.Split(' ')[0] + "&"));
            }
            finally
            {
                // Removes only the entries whose guids were not in the list before the test.
                foreach (Match m in Regex.Matches(Console(le, "watch_list"), "([-0-9a-f]{36}): "))
                    if (!before.Contains(m.Groups[1].Value))
                        Console(le, "remove_watch", m.Groups[1].Value);
            }
        }
    }
}
