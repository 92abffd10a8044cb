/*
 * Tracks whether the user is busy or away as a set of bit flags, and keeps the notifications that
 * arrived while they were away. A 250 ms timer polls three conditions: a fullscreen foreground
 * window, a running screensaver and input idle time. Windows session lock and unlock events add or
 * clear a fourth flag. Every flag change goes through AddPresence or RemovePresence, which refresh
 * the tray icon. When a removal leaves no away bit set and notifications were missed, the user is
 * told by a summary notification or by opening the local /missed page, and the count is reset.
 * Start must run before Stop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

using Melon;
using Microsoft.Win32;

namespace Snarl50
{
	public class PresenceMonitor
	{
        /// <summary>
        /// Every notification passed to AddToMissedList, in arrival order; the HTML pages walk it
        /// backwards so the newest shows first.
        /// </summary>
        private List<Notification> _missed = new List<Notification>();

		/// <summary>
		/// System.Timers.Timer raises Elapsed on a thread-pool thread, so the polling never runs on
		/// the UI thread.
		/// </summary>
		private System.Timers.Timer _idleTimer;
        /// <summary>
        /// Static, so all PresenceMonitor instances share one flag set.
        /// </summary>
        private static PresenceFlags _presence = new PresenceFlags();
        private static readonly object _presenceLock = new object();    // the timer and session-switch threads both change _presence
		/// <summary>
		/// Misses since the user last came back; unlike _missed, ResetTransientMissedCount sets it
		/// back to zero.
		/// </summary>
		private int _transientMissedCount = 0;

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(
            HandleRef hWnd,
            [In, Out] ref RECT rect);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd,
            out uint lpdwProcessId);

        /// <summary>
        /// GetWindowRect fills this by position, so the four ints must stay in the Win32 order
        /// left, top, right, bottom.
        /// </summary>
        private struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

		public void Start()
		{
			SystemEvents.SessionSwitch += new SessionSwitchEventHandler(SystemEvents_SessionSwitch);

			// Polls four times a second, so a change in any polled condition is seen within about
			// a quarter of a second.
			_idleTimer = new System.Timers.Timer(250);
			_idleTimer.Elapsed += new System.Timers.ElapsedEventHandler(_idleTimer_Elapsed);
			_idleTimer.Start();
		}

		public void Stop()
		{
			// Only the timer stops; the SessionSwitch handler stays subscribed, so lock and unlock
			// still change the flags.
			_idleTimer.Stop();
		}

        /// <summary>
        /// Are the specified flags currently set?
        /// </summary>
        private bool TestPresence(PresenceFlags flags)
        {
            // True if any of the given bits is set, not only when all of them are.
            return ((_presence & flags) != 0);
        }

        /// <summary>
        /// Add the given information about the user's presence - assumes passed value is correct type (busy/away)
        /// </summary>
        public void AddPresence(PresenceFlags flags)
        {
            // The lock covers the read-modify-write of the shared flags; the icon refresh runs
            // outside it.
            lock (_presenceLock) _presence |= flags;
            SnarlGlobals.form.ChangeIcon();
        }

        public void RemovePresence(PresenceFlags flags)
        {
            // Clears only the given bits: if the computer is locked and the user idle, removing
            // the idle bit still leaves the user away.
            lock (_presenceLock) _presence &= ~flags;

            SnarlGlobals.form.ChangeIcon();

            // Runs after any removal, busy bits included, so clearing a fullscreen flag while not
            // away also sends the summary if misses are pending.
            if ((IsUserAway == false) && (HaveMissedNotifications == true))
            {
                switch (SnarlGlobals.MasterSettings.Config.Presence.IfMissedNotifications)
                {
                    case "notify":
                        // The count is the transient count, not the length of _missed.
                        SnarlGlobals.DoSnarlNotification("While you were away...", "You missed " + Formatting.MakePlural(" notification", _transientMissedCount), "!system-info", "", "!missed");
                        break;
                    case "show":
                        // Opens the management server's /missed page on the configured port with
                        // the default URL handler.
                        Process.Start("http://localhost:" + SnarlGlobals.MasterSettings.Config.Admin.MgmtServerPort.ToString() + "/missed");
                        break;
                    default:
                        break;
                }

                // Resetting stops the next removal from repeating the same summary.
                SnarlGlobals.PresenceMonitor.ResetTransientMissedCount();
            }
        }

        public void AddToMissedList(Notification n)
        {
            // GetMissedPageOld reads this flag to highlight the row and clears it after rendering.
            n.WasMissed = true;
            _missed.Add(n);

            _transientMissedCount++;
            SnarlGlobals.form.ChangeIcon();
        }

		public void ResetTransientMissedCount()
		{
			_transientMissedCount = 0;
			SnarlGlobals.form.ChangeIcon();
		}

		public int TransientMissedCount { get { return _transientMissedCount; } }

		public bool HaveMissedNotifications
		{
			get
			{
				return (_transientMissedCount > 0);
			}
		}
        public bool IsUserAway { get { return ((_presence & PresenceFlags.AwayMask) != 0); } }
        public bool IsUserBusy { get { return ((_presence & PresenceFlags.BusyMask) != 0); } }
        public bool IsForegroundAppFullscreen { get { return TestPresence(PresenceFlags.BusyFullScreenApp); } }
        public PresenceFlags Flags { get { return _presence; } }
        public List<Notification> Missed { get { return _missed; } }

		/// <summary>
		/// Builds a new newest-first list; _missed itself is not reordered.
		/// </summary>
		private List<Notification> asReverseOrderList
		{
			get
			{
				List<Notification> l = new List<Notification>();

				if (_missed.Count > 0)
				{
					for (int i = _missed.Count - 1; i >= 0; i--)
						l.Add(_missed[i]);
				} // if _missed.Count

				return l;
			}
		} // asReverseOrderList

		public HtmlContent MgmtMissedPage
		{
			get
			{
				StringBuilder sb = new StringBuilder();

				sb.Append("<h2>Missed Notifications</h2>");

				sb.Append("<center><table>");

                List<Notification> l = asReverseOrderList;

                // An empty list shows a single info box with the unknown-app icon instead of table
                // rows.
                if (l.Count == 0)
                    sb.Append(HtmlHelpers.Mk2.Info(string.Format("<img src='/imx/{0}' width='48px' height='48px'>", SnarlGlobals.InternalSettings.UnknownAppIconPath), "No missed notifications", ""));
                else
                {
                    foreach (Notification n in l)
                    {
                        // Each notification becomes a header row (app icon, app link, event link),
                        // an icon and content row, an optional source row, and a timestamp row
                        // with a replay link.
                        sb.AppendFormat("<tr><th colspan='2'><img src='/imx/{0}' width=24px height=24px>&nbsp;{1}&nbsp;{2}</th></tr>", n.App.Icon, n.App.AdminURL, n.AdminEventUrl);
                        sb.AppendFormat("<tr><td align='center' width='28'>{0}</td><td>{1}</td></tr>", n.AdminIconSmall, n.AdminContent);

                        if (!string.IsNullOrEmpty(n.Source))
                            sb.AppendFormat("<tr><td></td><td><b>Source: </b>{0}</td></tr>", System.Net.WebUtility.HtmlEncode(n.Source));

                        sb.AppendFormat("<tr><td></td><td align='right'>{0}<br>", n.AdminTimestamp);
                        sb.AppendFormat("[ <a href='/notification/{0}/replay'>Replay</a> ]", n.Token.ToString());

                        // The Go link is added only when Web.IsUrl accepts the private callback.
                        if (Web.IsUrl(n.CallbackPrivate))
                            sb.AppendFormat("<br>[ <a href='{0}'>Go</a> ]", n.CallbackPrivate);

                        sb.Append("</td></tr>");
                    }
                } // if l.Count

                sb.Append("</table></center>");

                return new HtmlContent(sb.ToString());
            } // get
		} // MgmtMissedPage

		/// <summary>
		/// Older six-column layout, newest first. Clearing WasMissed after each row means a second
		/// call shows no row with the 'missed' class.
		/// </summary>
		public HtmlContent GetMissedPageOld()
		{
			StringBuilder sb = new StringBuilder();

			sb.Append("<h2>Missed Notifications</h2>");

			sb.Append("<table width='90%'>");
			sb.Append("<tr><th colspan='2'>Content</th><th nowrap>Generated By</th><th>Sender</th><th nowrap>Date</th><th nowrap>Options</th></tr>");

			if (_missed.Count == 0)
				sb.Append("<tr><td colspan='5'>None</td></tr>");
			else
			{
				for (int i = _missed.Count - 1; i >= 0; i--)
				{
					Notification n = _missed[i];

					sb.Append("<tr>");

					sb.Append("<td" + (n.WasMissed == true ? " class='missed'" : "") + " align='center' width='32'>" + n.AdminIconSmall + "</td>");
					sb.Append("<td" + (n.WasMissed == true ? " class='missed'" : "") + ">" + n.AdminContent + "</td>");
					sb.Append("<td" + (n.WasMissed == true ? " class='missed'" : "") + "><img src='/imx/" + n.App.Icon + "' width=24px height=24px>&nbsp;" + n.App.AdminURL + "</td>");
					sb.Append("<td" + (n.WasMissed == true ? " class='missed'" : "") + ">" + n.App.RemoteComputerName + "</td>");
					sb.Append("<td nowrap" + (n.WasMissed == true ? " class='missed'" : "") + ">" + n.AdminTimestamp + "</td>");
					sb.Append("<td nowrap" + (n.WasMissed == true ? " class='missed'" : "") + ">[ <a href='/replay/" + n.Token.ToString() + "'>Replay</a> ]</td>");
					sb.Append("</tr>");

					n.WasMissed = false;
				} // for
			} // if
			sb.Append("</table>");

			return new HtmlContent(sb.ToString());
		} // GetMissedPageOld

        private string getWindowProcessName(IntPtr hWnd)
        {
            uint processId;

            // The return value is ignored; the lookup below works from processId alone.
            GetWindowThreadProcessId(hWnd, out processId);

            try
            {
                Process p = Process.GetProcessById((int)processId);

                return p.ProcessName;
            }
            catch
            {
                // Any failure to find the process, for example if it has already exited, yields
                // "".
                return "";
            }
        } // getWindowProcessName

        /// <summary>
        /// Fullscreen means the window's width and height both equal the screen bounds exactly; its
        /// position is not checked. On a 1920x1080 screen, a rect of 0,0,1920,1080 counts, but a
        /// maximised window at -8,-8,1928,1088 measures 1936x1096 and does not.
        /// </summary>
        private bool isForegroundWindowFullScreen(Screen screen)
        {
            if (screen == null)
                screen = Screen.PrimaryScreen;

            RECT rect = new RECT();

            IntPtr hWnd = GetForegroundWindow();
            GetWindowRect(new HandleRef(null, hWnd), ref rect);

            bool fullscreen = false;

            switch (getWindowProcessName(hWnd))
            {
                // Windows owned by the explorer process are never treated as fullscreen.
                case "explorer":
                    break;
                default:
                    fullscreen = ((screen.Bounds.Width == (rect.right - rect.left))
                      && (screen.Bounds.Height == (rect.bottom - rect.top)));
                    break;
            }

            return fullscreen;
        } // isForegroundWindowFullScreen

		/// <summary>
		/// Check current conditions and update appropriately
		/// </summary>
		private void _idleTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
            bool detected;

            // do we want to check for foreground app fullscreen?
            if (SnarlGlobals.MasterSettings.Config.Presence.BusyWhenFullScreenAppRunning)
            {
                // Passing null makes the test use the primary screen.
                detected = isForegroundWindowFullScreen(null);

                // Each check acts only when the measured state differs from its flag, so the icon
                // refresh and the missed summary fire on transitions, not on every tick.
                if (detected != TestPresence(PresenceFlags.BusyFullScreenApp))
                {
                    if (detected)
                        AddPresence(PresenceFlags.BusyFullScreenApp);
                    else
                        RemovePresence(PresenceFlags.BusyFullScreenApp);
                } // if detected
            } // if BusyWhenFullScreenAppRunning

			// do we want to check for screensaver?
			if (SnarlGlobals.MasterSettings.Config.Presence.AwayWhenScreensaverRunning)
			{
				// get screensaver state
                detected = Melon.Win32.ScreensaverRunning;

                if (detected != TestPresence(PresenceFlags.AwayScreensaverActive))
                {
                    if (detected)
                        AddPresence(PresenceFlags.AwayScreensaverActive);
                    else
                        RemovePresence(PresenceFlags.AwayScreensaverActive);
                } // if _presence
			} // if AwayWhenScreensaverRunning

			// do we want to check for inactivity?
            int inactivity = SnarlGlobals.MasterSettings.Config.Presence.IdleMinutes;

            // Zero or a negative value turns the idle check off.
            if (inactivity > 0)
            {
                // Strictly greater than: with IdleMinutes 5, an idle time of exactly 5.0 minutes
                // is not away, but 5.01 is.
                detected = Melon.Win32.IdleTime.TotalMinutes > inactivity;

                if (detected != TestPresence(PresenceFlags.AwayUserIdle))
                {
                    if (detected)
                        AddPresence(PresenceFlags.AwayUserIdle);
                    else
                        RemovePresence(PresenceFlags.AwayUserIdle);
                } // if _presence
            } // if inactivity > 0
		}

		/// <summary>
		/// Called when windows reports that the user has locked or unlocked their computer
		/// </summary>
		private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
		{
			// Other switch reasons, such as logon or remote connect, leave the flags unchanged.
			if (e.Reason == SessionSwitchReason.SessionLock)
                AddPresence(PresenceFlags.AwayComputerLocked);
			else if (e.Reason == SessionSwitchReason.SessionUnlock)
                RemovePresence(PresenceFlags.AwayComputerLocked);
		} // SystemEvents_SessionSwitch
	} // PresenceMonitor Class
}
