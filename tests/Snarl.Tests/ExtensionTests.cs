/*
 * Tests the extensions loaded into the running program by driving them the way a user would:
 * typing into the console window, clicking items in the tray's Addons submenu, and fetching
 * management pages through the fixture. Every control is touched on the main form's thread through
 * UI. Results are read from the text the console prints, the OSD log, settings and .rc files, and
 * private fields reached by reflection. The fixture is shared by the whole "snarl" collection, so
 * tests that disable T-Minus or add a failing extension undo it in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Melon;
using Newtonsoft.Json.Linq;
using Snarl50;
using Snarl50.TestExtensions;
using Xunit;
using static Snarl.Tests.SnarlFixture;

namespace Snarl.Tests
{
    // Snarl's own extensions as AddOnsRoster loads them, driven through the console, the tray's Addons menu and /extension pages.
    [Collection("snarl")]
    public class ExtensionTests
    {
        /// <summary>
        /// Flags for reaching the private instance fields and protected methods of forms, controls
        /// and extensions by reflection.
        /// </summary>
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;
        private readonly SnarlFixture _snarl;

        /// <summary>
        /// xUnit passes in the single SnarlFixture shared by every class in the "snarl" collection.
        /// </summary>
        public ExtensionTests(SnarlFixture snarl) { _snarl = snarl; }

        /// <summary>
        /// Runs a on the thread that owns the main form and blocks until it returns, so values
        /// captured inside are set by the time the caller reads them.
        /// </summary>
        private static void UI(MethodInvoker a)
        {
            while (!SnarlGlobals.form.IsHandleCreated)      // the fixture may not be in its message loop yet
                Thread.Sleep(50);
            // Invoke is synchronous, so an exception thrown inside a reaches the test on its own
            // thread.
            SnarlGlobals.form.Invoke(a);
        }

        // Types each line into the console and presses Enter; returns what it printed.
        private static string Console(params string[] lines)
        {
            // Gathers the output of every line, in order, across the single UI call.
            var sb = new StringBuilder();
            UI(() =>
            {
                SnarlGlobals.ConsoleWindow.Visible = true;
                // The console's private input box is read by reflection: commands are typed into
                // it and the replies come back into the same text.
                var tb = (TextBox)typeof(frmConsole).GetField("tbInput", Hidden).GetValue(SnarlGlobals.ConsoleWindow);
                foreach (string line in lines)
                {
                    string before = tb.Text;
                    tb.AppendText(line);
                    // Calls the protected OnKeyPress with a carriage return, which raises KeyPress
                    // as a real Enter key would, so the console runs the line.
                    typeof(Control).GetMethod("OnKeyPress", Hidden).Invoke(tb, new object[] { new KeyPressEventArgs('\r') });
                    // Only what follows the old text counts as this line's output; if the console
                    // rewrote its text so it no longer starts with the old text, the whole text is
                    // taken.
                    sb.Append(tb.Text.StartsWith(before) ? tb.Text.Substring(before.Length) : tb.Text);
                }
                // Hidden again so each call opens and closes the console the same way.
                SnarlGlobals.ConsoleWindow.Visible = false;
            });
            return sb.ToString();
        }

        // The tray's Addons submenu, as it pops up.
        private static MenuItem Addons()
        {
            MenuItem addons = null;
            UI(() =>
            {
                // The tray icon lives in the form's private notifyIcon1 field; its context menu is
                // the one the user right-clicks.
                var menu = ((NotifyIcon)SnarlGlobals.form.GetType().GetField("notifyIcon1", Hidden).GetValue(SnarlGlobals.form)).ContextMenu;
                // Raises Popup as a right-click would, so items built by popup handlers reflect
                // the current state, which the disable test relies on.
                typeof(ContextMenu).GetMethod("OnPopup", Hidden).Invoke(menu, new object[] { EventArgs.Empty });
                // First throws if the menu has no item captioned exactly "Addons".
                addons = menu.MenuItems.Cast<MenuItem>().First(m => m.Text == "Addons");
            });
            return addons;
        }

        /// <summary>
        /// Clicks item in the extension's own submenu under Addons; First throws if either caption
        /// is missing, which fails the test.
        /// </summary>
        private static void Click(string extension, string item)
        {
            MenuItem addons = Addons();
            // The menu is rebuilt by Addons() first, then looked up and clicked in a second UI
            // call.
            UI(() => addons.MenuItems.Cast<MenuItem>().First(m => m.Text == extension).MenuItems.Cast<MenuItem>().First(m => m.Text == item).PerformClick());
        }

        /// <summary>
        /// Polls the OSD log up to 100 times, 100 ms apart (about 10 seconds), then asserts so a
        /// timeout reports the missing text.
        /// </summary>
        private void WaitOsd(string text)
        {
            for (int i = 0; i < 100 && !_snarl.ReadOsdLog().Contains(text); i++)
                Thread.Sleep(100);
            Assert.Contains(text, _snarl.ReadOsdLog());
        }

        [Fact]
        public void ListsEachExtensionRunning()
        {
            // The /addons page lists each extension as a link whose text ends with its name.
            string page = _snarl.Get("/addons");
            foreach (string name in new[] { "Hourly Chime", "Scheduled Tasks", "T-Minus", "Disk Monitor", "Volume-o-Matic", "Eject-a-tron", "KeyWatcher", "ISS Tracker" })
            {
                Assert.Contains("<br>" + name + "</a>", page);
                // Ext looks up the LoadedExtension by its name; its show page must report it
                // running.
                Assert.Contains("Running", _snarl.Get("/extension/" + Ext(name).Guid + "/show"));
            }
            // the chime and the key watcher are driven by Pulse: a timer is running for each
            Assert.NotNull(typeof(LoadedExtension).GetField("_pulseTimer", Hidden).GetValue(Ext("Hourly Chime")));
            // A non-null private _pulseTimer shows the timer was created.
            Assert.NotNull(typeof(LoadedExtension).GetField("_pulseTimer", Hidden).GetValue(Ext("KeyWatcher")));

            // each registers as an extension: its app page leads to the extension's own settings
            Registration app;
            // The extension's AppId is also its app signature in the roster; the registration
            // found gives the app's guid.
            Assert.True(SnarlGlobals.AppRoster.PrivateFindBySignature(Ext("Scheduled Tasks").Info.AppId, out app));
            // The app page links to the extension's configure page rather than an app page of its
            // own.
            Assert.Contains("/extension/" + Ext("Scheduled Tasks").Guid + "/configure", _snarl.Get("/app/" + app.guid + "/show"));
        }

        [Fact]
        public void TMinusCountsDownFromTrayAndConsole()
        {
            // The tray item sets a 30000 ms interval, which the status command reports.
            Click("T-Minus", "30 second timer");
            // The timer is stopped before leaving the console so the 30-second countdown does not
            // add a notification later.
            string status = Console("t-minus", "|status", "|stop", "exit");
            Assert.Contains("Interval: 30000\r\nRunning: yes", status);

            // A 1-second timer is started; when it ends its notification text appears in the OSD
            // log.
            Console("t-minus", "|start 1", "exit");
            WaitOsd("title=Countdown finished&text=It's been 1 second!");
        }

        [Fact]
        public void NightmareStartsWithItsIntroductionAndFollowsTheMap()
        {
            // The moves nw, ne, se, ne, w trace the map, including one blocked move.
            string game = Console("nightmare", "nw", "ne", "se", "ne", "w", "exit");
            // Line breaks become spaces because "." in the pattern does not match a newline, and
            // the expected texts are on separate lines.
            Assert.Matches("NIGHTMARE 6.*Dank Wood.*Clearing.*You can't go that way.*Dank Wood.*Tree.*North Wood", game.Replace("\r\n", " "));

            // a move sent before the empty command that starts a game is made from the start
            string early = "";
            UI(() =>
            {
                // A fresh console is used and disposed so only this one reply is read.
                using (var console = new frmConsole())
                {
                    // A new Nightmare gets "n" as its very first input, with no empty command
                    // before it.
                    new Snarl50.Extensions.Nightmare().ArgsReceived(new[] { "n" }, new StdOut(console));
                    early = console.Controls.OfType<TextBox>().First().Text;
                }
            });
            // The reply ends with the prompt ">".
            Assert.EndsWith(">", early);
        }

        [Fact]
        public void ScheduledTasksAreEditedFromTheConsoleAndFireFromTheirPage()
        {
            // Entries are minute, hour, day, month, weekday, year: here 03:05 on the 31st of every
            // month.
            string added = Console("\"scheduled tasks\"", "add 5 3 31 * * *", "exit");
            // The guid is the 36 characters after "Added new task ", which is 15 characters long.
            string guid = added.Substring(added.IndexOf("Added new task ") + 15, 36);
            // Works out the expected next due time: starting at 03:05 on the 1st of this month, it
            // moves on a month while that month has fewer than 31 days or its 31st (the 1st plus
            // 30 days) is already past; in a 30-day month it lands on the next month's 31st.
            DateTime month = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1, 3, 5, 0);
            while (DateTime.DaysInMonth(month.Year, month.Month) < 31 || month.AddDays(30) < DateTime.Now)
                month = month.AddMonths(1);

            // %20 in the new title is decoded, so the task is saved as "Milk round".
            string info = Console("\"scheduled tasks\"", "explain " + guid, "info " + guid, "set-title " + guid + " Milk%20round", "exit");
            Assert.Contains("on the 31st of every month, at 03:05", info);
            Assert.Contains("Type:      Monthly", info);
            // The expected date is formatted with DateTime.ToString in the current culture, as the
            // console prints it.
            Assert.Contains("Next due:  " + month.AddDays(30), info);
            // Tasks are saved in scheduled_tasks.rc in the settings folder, so the rename must be
            // there.
            Assert.Contains("title=Milk round", File.ReadAllText(Path.Combine(_snarl.SettingsFolder, "scheduled_tasks.rc")));

            string page = "/extension/" + Ext("Scheduled Tasks").Guid + "/configure";
            Assert.Contains("On the 31st of every month, at 03:05", _snarl.Get(page));
            // The test page fires the task at once, whatever its schedule.
            _snarl.Get(page + "/test?guid=" + guid);
            WaitOsd("title=Milk round");

            Assert.Contains("Deleted task " + guid, Console("\"scheduled tasks\"", "delete " + guid, "exit"));
            // Deleting removes the task from the console, the .rc file and the configure page.
            Assert.DoesNotContain(guid, File.ReadAllText(Path.Combine(_snarl.SettingsFolder, "scheduled_tasks.rc")));
            Assert.DoesNotContain(guid, _snarl.Get(page));
        }

        // A task in its own section of an .rc file, as ScheduledTasks loads them.
        private object Task(string entry)
        {
            var ini = new IniFile(Path.Combine(_snarl.SettingsFolder, "i10_tasks.rc"));
            // The type is looked up by name in the program's assembly; the section name is a new
            // guid so tasks never share one.
            object task = Activator.CreateInstance(typeof(LoadedExtension).Assembly.GetType("Snarl50.Extensions.ScheduledTask"), ini.Section(Guid.NewGuid().ToString()));
            // Entry is set after construction; Recurrence, NextDue and Action are then read from
            // it.
            Set(task, "Entry", entry);
            return task;
        }

        private static object Get(object o, string property) { return o.GetType().GetProperty(property).GetValue(o); }
        private static void Set(object o, string property, object value) { o.GetType().GetProperty(property).SetValue(o, value); }
        /// <summary>
        /// Each call builds a fresh task, so no state carries over between assertions.
        /// </summary>
        private string Recurrence(string entry) { return Get(Task(entry), "Recurrence").ToString(); }
        private DateTime Due(string entry) { return (DateTime)Get(Task(entry), "NextDue"); }

        [Fact]
        public void ScheduledTaskRecurrenceAndNextDue()
        {
            DateTime now = DateTime.Now;
            // Only the minute fixed makes an hourly task, due within the next 60 minutes.
            Assert.Equal("Hourly", Recurrence("5 * * * * *"));
            Assert.InRange((Due("5 * * * * *") - now).TotalMinutes, 0, 60);
            Assert.Equal("Daily", Recurrence("5 3 * * * *"));
            // A fixed weekday of 2 makes it weekly, due on a Tuesday, so weekdays count from
            // Sunday as 0, like DayOfWeek.
            Assert.Equal("Weekly", Recurrence("5 3 * * 2 *"));
            Assert.Equal(DayOfWeek.Tuesday, Due("5 3 * * 2 *").DayOfWeek);

            // the day of the month: its suffix, and the 31st skips the short months
            Assert.Equal("03:05 every 1st of the month", Get(Task("5 3 1 * * *"), "Action"));
            Assert.Equal("03:05 every 11th of the month", Get(Task("5 3 11 * * *"), "Action"));
            // Short months are skipped, so the next due date always falls on a 31st and in the
            // future.
            Assert.Equal(31, Due("5 3 31 * * *").Day);
            Assert.True(Due("5 3 31 * * *") > now);

            // yearly: 29 February comes round in a leap year; 31 April never does
            Assert.Equal("Yearly", Recurrence("0 12 29 2 * *"));
            Assert.True(DateTime.IsLeapYear(Due("0 12 29 2 * *").Year));
            // A date that never exists gives DateTime.MinValue as its next due time.
            Assert.Equal(DateTime.MinValue, Due("0 12 31 4 * *"));

            // a one-off task is due once, in its minute (made and asked well inside one minute)
            while (DateTime.Now.Second > 55)
                Thread.Sleep(1000);
            now = DateTime.Now;
            // A year in the last field, with this minute, hour, day and month, makes a one-off
            // task due right now.
            object oneOff = Task(string.Format("{0} {1} {2} {3} * {4}", now.Minute, now.Hour, now.Day, now.Month, now.Year));
            Assert.Equal("OneOff", Get(oneOff, "Recurrence").ToString());
            MethodInfo dueNow = oneOff.GetType().GetMethod("IsDueNow");
            // IsDueNow is true the first time and false the second: a one-off fires only once.
            Assert.True((bool)dueNow.Invoke(oneOff, null));
            Assert.False((bool)dueNow.Invoke(oneOff, null));
        }

        [Fact]
        public void DiskMonitorListsMountPointsAndWarnsOfLowSpace()
        {
            // _extension holds the extension object itself inside its LoadedExtension; its private
            // _timer must be enabled for regular scans.
            object monitor = typeof(LoadedExtension).GetField("_extension", Hidden).GetValue(Ext("Disk Monitor"));
            Assert.True(((System.Timers.Timer)monitor.GetType().GetField("_timer", Hidden).GetValue(monitor)).Enabled);

            // After forcing 5% free space on "/", the scan reports it and the notify step sends
            // the notification.
            string output = Console("\"disk monitor\"", "list", "force / 5", "set / changed", "notify", "scan", "reset", "exit");
            // The list shows "/" at the start of a line.
            Assert.Contains("\r\n/ ", output);
            Assert.Contains("/: space has dropped below 10%", output);
            WaitOsd("title=Disk space very low&text=/ is down to 5% free");
        }

        [Fact]
        public void VolumeOMaticAndEjectATronFindNoMediaHere()
        {
            // this machine has no CD or removable drive: nothing is monitored, and the CD tray can't be opened
            Assert.Contains("\r\nNone", Console("volume-o-matic", "list", "exit"));
            Assert.Contains("\r\nNone", Console("eject-a-tron", "list", "exit"));
            // The tray item runs the eject, and its failure comes back as a notification.
            Click("Eject-a-tron", "Open CD tray");
            WaitOsd("title=Couldn't eject CD tray");
        }

        [Fact]
        public void DisabledExtensionIsStoppedAndSaysSo()
        {
            LoadedExtension tminus = Ext("T-Minus");
            try
            {
                // Disabling goes through the extension's own management URL.
                _snarl.Get("/extension/" + tminus.Guid + "/disable");
                // The /addons row keeps the description and adds "Disabled".
                Assert.Contains("<br>T-Minus</a></td><td class='top'>Notifies when a timer expires<br><b>Disabled</b>", _snarl.Get("/addons"));
                var settings = JObject.Parse(File.ReadAllText(Path.Combine(_snarl.SettingsFolder, "settings.json")));
                Assert.Equal(0, (int)settings["Extensions"].First(e => (string)e["Guid"] == tminus.Guid)["StartMode"]);   // Manual
                // A disabled extension has no submenu under Addons.
                Assert.DoesNotContain(Addons().MenuItems.Cast<MenuItem>(), m => m.Text == "T-Minus");
                Assert.Contains("T-Minus is not running", Console("t-minus", "exit"));
            }
            finally
            {
                // Enabled again even on failure, because the other tests share this running
                // program and need T-Minus running.
                _snarl.Get("/extension/" + tminus.Guid + "/enable");
            }
            Assert.Contains("Running", _snarl.Get("/extension/" + tminus.Guid + "/show"));
            Assert.Contains(Addons().MenuItems.Cast<MenuItem>(), m => m.Text == "T-Minus");
        }

        [Fact]
        public void FailedOpenIsListedWithItsErrorAndItsSettingsAreSaved()
        {
            // BadExtension fails when it starts; its LoadedExtension stays valid and lists the
            // error.
            var bad = new LoadedExtension(new BadExtension());
            try
            {
                Assert.True(bad.IsValid);
                Assert.False(bad.IsConfigurable);
                // The apostrophes in the error are HTML-encoded as &#39; in the summary.
                Assert.Contains("Failed to start: There&#39;s no way I&#39;m starting up", bad.MgmtSummary);

                // an unticked checkbox isn't sent: it's saved as "0"
                bad.MgmtSaveSettings(new WebHttpUtility.Uri("/extension/" + bad.Guid + "/save", "?b=Goodbye"));
                // The checkbox "a" was not in the query, so it was stored as "0"; "b" took the
                // value sent.
                Assert.Equal("0", bad.CustomSettings["a"]);
                var settings = JObject.Parse(File.ReadAllText(Path.Combine(_snarl.SettingsFolder, "settings.json")));
                // The extension's custom settings are written to settings.json under its Id,
                // "ext/bad_dog".
                Assert.Equal("Goodbye", (string)settings["Extensions"].First(e => (string)e["Id"] == "ext/bad_dog")["CustomSettings"]["b"]);
            }
            finally
            {
                // Undoes everything the new extension left behind: closes it, drops its app
                // registration and its settings entry, and rewrites settings.json.
                bad.Close();
                SnarlGlobals.AppRoster.DeleteRegistration("ext/bad_dog", "");
                SnarlGlobals.MasterSettings.Extensions.RemoveAll(p => p.Id == "ext/bad_dog");
                SnarlGlobals.WriteSettings();
            }
        }
    }
}
