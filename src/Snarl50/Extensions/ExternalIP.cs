/*
 * Tracks the machine's public IP address. It downloads the address from a configurable web service
 * at intervals and notifies when the address changes or has stayed the same for over a day.
 * Initialise fills in the extension's details and registers its two notification classes. Open
 * resets state, seeds the settings file, and creates the WebClient and the repeating timer.
 * ReadyToRun makes the first request and each timer tick repeats it. Every download finishes in
 * clientDownloadStringCompleted, which updates the stored address and timestamps and picks the
 * notification to send, if any. Console commands can show status, toggle the reminder, force a
 * refresh or fire either notification by hand.
 */
using Melon;
using Snarl50.Objects;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Net;
using System.Timers;
using System.Windows.Forms;

namespace Snarl50.Extensions
{
    public class ExternalIP : Extension
    {
        #region Constants

        /// <summary>
        /// Event class ids registered in Initialise and passed to ShowNotification, so each
        /// notification is raised under its own event.
        /// </summary>
        private const string CLASS_ID       = "external_ip_changed";
        private const string EVENT_REMINDER = "external_ip_reminder";
        private const int WAIT_TIME = 1800000; // 30 minutes

        #endregion Constants

        #region Fields

        /// <summary>
        /// Stays empty until the first non-empty download. Each later result is compared against
        /// it, and it is also printed in the console prompt.
        /// </summary>
        private string _currentExternalIP   = "";
        /// <summary>
        /// Suppresses the changed notification for the first address found after Open, since there
        /// is no earlier address to compare against.
        /// </summary>
        private bool _firstRun              = true;

        private ExtensionInfo _info;
        private IniFile _config;

        /// <summary>
        /// Set only by a successful download; failed or cancelled requests leave it unchanged.
        /// </summary>
        private DateTime _lastChecked;
        private DateTime _lastChanged;
        /// <summary>
        /// Start of the reminder period. It is reset on Open, on every address change and on every
        /// reminder, so a reminder fires only after a full day without any of these.
        /// </summary>
        private DateTime _lastReminder;

        /// <summary>
        /// With AutoReset on, Elapsed is raised on a thread pool thread every WAIT_TIME
        /// milliseconds until Close stops it.
        /// </summary>
        private System.Timers.Timer _timer;
        /// <summary>
        /// One client is reused for every request; its IsBusy flag is what keeps requests from
        /// overlapping.
        /// </summary>
        private WebClient _client;

        #endregion Fields

        #region Extension overrides

        /// <summary>
        /// Sets up the extension's properties and preferred settings
        /// </summary>
        public override void Initialise(ExtensionInfo extensionInfo)
        {
            _info = extensionInfo;

            _info.AppId         = "net.syvodex.ext.external_ip";
            _info.Author        = "full pellario products";
            _info.Copyright     = "Copyright © 2017 full pellario products";
            _info.Date          = new System.DateTime(2017, 2, 25);
            _info.Description   = "Tells you what your external IP address is";
            _info.Flags         = ExtensionFlags.SupportsConsole;
            _info.IconPath      = FilesAndFolders.GetCurrentDirectory() + @"\ext\external_ip.png";
            _info.Name          = "External IP";
            _info.SupportContact = "info@syvodex.net";
            _info.SupportURL    = "http://syvodex.net";
            _info.VersionInfo   = new Version(5, 0, 2);

            // Two event classes are registered here, matching the two ids used by notifyChanged
            // and notifyReminder.
            _info.Events = new List<OxideEventContent>();
            _info.Events.Add(new OxideEventContent(CLASS_ID, "External IP address changed", "my external IP address changes"));
            _info.Events.Add(new OxideEventContent(EVENT_REMINDER, "External IP address reminder", "my external IP address hasn't changed in over a day"));
        }

        /// <summary>
        /// Called when our extension should start its normal venting operation
        /// </summary>
        public override bool Open()
        {
            // Resetting here makes a reopened extension behave like a fresh start, including a
            // silent first lookup.
            _currentExternalIP = "";
            _firstRun = true;
            _lastChanged = DateTime.Now;
            _lastReminder = DateTime.Now;

            _config = new IniFile(SnarlGlobals.GetSettingsPath() + "external_ip.rc");
            // Defaults are written only when a key is missing, so values already in the settings
            // file are kept.
            if (!_config.KeyExists("enabled", "daily_reminder")) _config.Write("enabled", "1", "daily_reminder");
            if (!_config.KeyExists("url", "service")) _config.Write("url", "https://ipinfo.io/ip", "service");

            _client = new WebClient();
            _client.DownloadStringCompleted += new DownloadStringCompletedEventHandler(clientDownloadStringCompleted);

            _timer = new System.Timers.Timer(WAIT_TIME);
            _timer.AutoReset = true;
            // The timer's first tick comes only after a full WAIT_TIME; the immediate first lookup
            // comes from ReadyToRun.
            _timer.Elapsed += new ElapsedEventHandler(workerElapsed);
            _timer.Start();

            return true;
        }

        /// <summary>
        /// Called once all extensions are loaded but before the network is started
        /// </summary>
        public override void ReadyToRun()
        {
            getExternalIP();
        }

        public override void Close()
        {
            // Stops further periodic lookups and cancels any download in progress; a cancelled
            // download completes with Cancelled set, which the completion handler ignores.
            _timer.Stop();

            if (_client.IsBusy) _client.CancelAsync();
        }

        #region ConsoleReceived handling

        public override void ArgsReceived(string[] argv, StdOut stdOut)
        {
            if (argv.Length == 0)
            {
                stdOut.SetColours(Color.FromArgb(0, 135, 81), Color.FromArgb(255, 163, 0));
                stdOut.Cls();

                stdOut.Print(string.Format("\r\n{0} {1}", _info.Name, _info.VersionInfo.ToString()));
                stdOut.Print(string.Format("\r\n{0}\r\n", _info.Copyright));
            }
            else
            {
                // The command word is matched case-insensitively, but the on/off argument of
                // setrem is matched as typed.
                switch (argv[0].ToLower())
                {
                    // empty command (just shows the prompt)
                    case "":
                        break;

                    // help (displays help)
                    case "help":
                        stdOut.Print("\r\n\r\nHelp Page");
                        stdOut.Print("\r\n-------------------------------------");
                        stdOut.Print("\r\nchanged  - Generate changed notification");
                        stdOut.Print("\r\nrefresh  - Refresh IP address info");
                        stdOut.Print("\r\nreminder - Generate reminder notification");
                        stdOut.Print("\r\nsetrem   - Enable or disable the daily reminder");
                        stdOut.Print("\r\nstatus   - Display status");
                        stdOut.Print("\r\nversion  - Version info");
                        stdOut.Print("\r\n");
                        break;

                    // version (displays version information)
                    case "version":
                        stdOut.Print("\r\n\r\nVersion Information");
                        stdOut.Print("\r\n-------------------------------------");
                        stdOut.Print(string.Format("\r\nVersion:    {0}", _info.VersionInfo.ToString()));
                        stdOut.Print(string.Format("\r\nBuild Date: {0}", _info.Date.ToShortDateString()));
                        stdOut.Print(string.Format("\r\nContact:    {0}\r\n", _info.SupportContact));
                        break;

                    case "setrem":
                        if (argv.Length < 2)
                        {
                            stdOut.Print("\r\nUse 'setrem [on|off]'");
                        }
                        else
                        {
                            switch (argv[1])
                            {
                                case "on":
                                    stdOut.Print("\r\nDaily reminder enabled");
                                    // The setter writes straight to the settings file, so the
                                    // choice persists across restarts.
                                    reminderEnabled = true;
                                    break;

                                case "off":
                                    stdOut.Print("\r\nDaily reminder disabled");
                                    reminderEnabled = false;
                                    break;

                                default:
                                    stdOut.Print("\r\nUse 'setrem [on|off]'");
                                    break;
                            }
                        }
                        stdOut.Print("\r\n");
                        break;

                    case "reminder":
                        stdOut.Print("\r\nGenerating reminder notification...\r\n");
                        // Manual notifications use whatever address is stored, which is empty if
                        // no lookup has succeeded yet.
                        notifyReminder();
                        break;

                    case "changed":
                        stdOut.Print("\r\nGenerating changed notification...\r\n");
                        notifyChanged();
                        break;

                    case "refresh":
                        stdOut.Print("\r\nStarting asynchronous refresh...\r\n");
                        // Returns at once; the result arrives later in the completion handler, and
                        // the request is dropped if a download is already running.
                        getExternalIP();
                        break;

                    case "status":
                        stdOut.Print("\r\n\r\nStatus");
                        stdOut.Print("\r\n-------------------------------------");
                        stdOut.Print(string.Format("\r\nCurrent IP address:  {0}", _currentExternalIP));
                        stdOut.Print(string.Format("\r\nLast checked:        {0}", _lastChecked));
                        stdOut.Print(string.Format("\r\nLast changed:        {0}", _lastChanged));
                        stdOut.Print(string.Format("\r\nSend daily reminder: {0}", reminderEnabled ? "Yes" : "No"));
                        stdOut.Print(string.Format("\r\nLast reminder:       {0}", _lastReminder));
                        stdOut.Print("\r\n");
                        break;

                    // unknown
                    default:
                        stdOut.Print("\r\nUnknown command: try 'help' for more information");
                        break;
                }
            }
            // Every path ends by printing a prompt that shows the current address.
            stdOut.Print(string.Format("\r\n{0}> ", _currentExternalIP));
        }

        #endregion ConsoleReceived handling

        #endregion Extension overrides

        #region Accessors

        /// <summary>
        /// Not cached: every read and write goes to the settings file. Only the value "1" counts as
        /// enabled; any other value means disabled.
        /// </summary>
        private bool reminderEnabled
        {
            get { return _config.Read("enabled", "daily_reminder") == "1"; }
            set { _config.Write("enabled", value ? "1" : "0", "daily_reminder"); }
        }

        #endregion Accessors

        #region IP handling

        void getExternalIP()
        {
            // A lookup already in flight causes this one to be skipped, not queued.
            if (_client.IsBusy) return;
            // The URL is read from the settings file on every call, so editing it takes effect on
            // the next lookup.
            _client.DownloadStringAsync(new Uri(_config.Read("url", "service")));
        }

        #endregion IP handling

        #region Events handling

        void clientDownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            // Errors and cancellations are ignored completely, leaving the address and all
            // timestamps untouched.
            if ((e.Cancelled != true) && (e.Error == null))
            {
                _lastChecked = DateTime.Now;

                // Trim removes surrounding whitespace, such as a trailing newline, so it cannot
                // cause a false change.
                string s = e.Result.Trim();
                // An empty response never replaces the stored address. For example, a first result
                // "A" is stored silently; a later "B" is stored and raises the changed
                // notification.
                if ((s != string.Empty) && (s != _currentExternalIP))
                {
                    _currentExternalIP = s;
                    _lastChanged = DateTime.Now;
                    _lastReminder = DateTime.Now;
                    if (!_firstRun) notifyChanged();
                    _firstRun = false;
                }
                else
                {
                    if (s != string.Empty)
                    {
                        // Checked only when a lookup succeeds, so the reminder lands at the first
                        // successful tick after the day has passed. For example, with
                        // _lastReminder 25 hours ago, TotalDays is about 1.04, the reminder fires,
                        // and the clock restarts.
                        if (((DateTime.Now - _lastReminder).TotalDays > 1) && (reminderEnabled))
                        {
                            _lastReminder = DateTime.Now;
                            notifyReminder();
                        }
                    }
                }
            }
        }

        void notifyChanged()
        {
            Dictionary<string, string> extras = new Dictionary<string, string>();
            extras.Add("icon-16", "!network-wireless");
            _info.ShowNotification(CLASS_ID, "External IP address changed", _currentExternalIP, "!system-info", "", null, extras);
        }

        void notifyReminder()
        {
            Dictionary<string, string> extras = new Dictionary<string, string>();
            extras.Add("icon-16", "!network-wireless");
            _info.ShowNotification(EVENT_REMINDER, "External IP address reminder", _currentExternalIP, "!system-info", "", null, extras);
        }

        /// <summary>
        /// Runs on each timer tick; overlap with a running download is handled inside
        /// getExternalIP.
        /// </summary>
        void workerElapsed(object sender, ElapsedEventArgs e)
        {
            getExternalIP();
        }

        #endregion Events handling

    }

}
