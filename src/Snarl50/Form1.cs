/*
 * Puts the tray icon and its right-click menu on the main form, and keeps the icon's image and
 * tooltip in step with the global running and presence state. The constructor reads the admin
 * flags to decide whether the icon shows and whether a menu is built. Each time the menu opens,
 * its check marks and the add-ons submenu are refreshed from global state. Most handlers flip one
 * global value. ChangeIcon can be called from any thread and moves itself onto the form's thread
 * before touching the icon.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Snarl50.Properties;

namespace Snarl50 {
	public partial class Form1 : Form {
		/// <summary>
		/// Stays null when InhibitMenu is set; only the Popup handler reads it, and that handler is
		/// wired only when the menu is built.
		/// </summary>
		private ContextMenu _menu;
		/// <summary>
		/// These items are kept as fields so the Popup handler can update their check marks or
		/// text. Separators and fixed items are not kept.
		/// </summary>
		private MenuItem _stickyItem, _userAwayItem, _userBusyItem, _consoleItem, _addonsParentItem, _stopStartItem;

		public Form1() {
			InitializeComponent();

			// has the notification icon been disabled before we got the chance to show ourselves?
			notifyIcon1.Visible = !SnarlGlobals.Env.Admin.HideIcon;

			// With InhibitMenu set, no ContextMenu is attached, so right-clicking the icon shows
			// nothing and every item field stays null.
			if (!SnarlGlobals.Env.Admin.InhibitMenu) {
				// build our icon tray context menu
				_menu = new ContextMenu();
				_menu.Popup += _menu_Popup;
				_menu.MenuItems.Add(new MenuItem("About Snarl...", DoAboutSnarl));
				_menu.MenuItems.Add("-");
				_menu.MenuItems.Add(new MenuItem("Hide all notifications", DoHideAll));
				_stickyItem = new MenuItem("Sticky notifications", DoToggleSticky);
				_menu.MenuItems.Add(_stickyItem);

				_menu.MenuItems.Add("-");
				_userBusyItem = new MenuItem("Do not disturb", DoToggleBusy);
				_menu.MenuItems.Add(_userBusyItem);
				_userAwayItem = new MenuItem("Appear away", DoToggleAway);
				_menu.MenuItems.Add(_userAwayItem);
				_menu.MenuItems.Add("-");

				// An inhibited console item is still shown, but greyed out, just like Settings and
				// Quit below.
				_consoleItem = new MenuItem("Console", DoToggleConsole) { Enabled = !SnarlGlobals.Env.Admin.InhibitConsole };
				_menu.MenuItems.Add(_consoleItem);
				_stopStartItem = new MenuItem("Stop Snarl", DoToggleRunning);
				_menu.MenuItems.Add(_stopStartItem);
				_menu.MenuItems.Add("-");

				// add our add-ons menu
				_addonsParentItem = new MenuItem("Addons");
				_menu.MenuItems.Add(_addonsParentItem);

				var v = new MenuItem("Settings...", DoSettings) { Enabled = !SnarlGlobals.Env.Admin.InhibitPrefs };
				_menu.MenuItems.Add(v);
				_menu.MenuItems.Add("-");

				v = new MenuItem("Quit Snarl", DoExitSnarl) { Enabled = !SnarlGlobals.Env.Admin.InhibitQuit };
				_menu.MenuItems.Add(v);

				notifyIcon1.ContextMenu = _menu;
			}
		}

		/// <summary>
		/// Runs on each opening, so the check marks and the Start/Stop caption come from current
		/// state and not from the last click.
		/// </summary>
		private void _menu_Popup(object sender, EventArgs e) {
			_stickyItem.Checked = SnarlGlobals.MasterSettings.Config.Display.StickyNotifications;
			_userAwayItem.Checked = SnarlGlobals.PresenceMonitor.IsUserAway;
			_userBusyItem.Checked = SnarlGlobals.PresenceMonitor.IsUserBusy;
			_consoleItem.Checked = SnarlGlobals.ConsoleWindow.Visible;
			_stopStartItem.Text = SnarlGlobals.IsRunning ? "Stop Snarl" : "Start Snarl";

			_refreshAddOnsMenu();
		}

		/// <summary>
		/// Rebuilds the submenu from scratch on every popup. It clears the old children, then adds
		/// one child for each extension whose HasMenu is true and lets that extension fill it. For
		/// example, three extensions of which one has a menu give one child and an enabled parent;
		/// none gives an empty, disabled parent.
		/// </summary>
		public void _refreshAddOnsMenu() {
			_addonsParentItem.MenuItems.Clear();

			foreach (LoadedExtension x in SnarlGlobals.AddOnsRoster.Extensions) {
				if (x.HasMenu) {
					var v = new MenuItem(x.Info.Name);
					_addonsParentItem.MenuItems.Add(v);
					x.BuildMenu(v);
				}
			}

			// if we have no items then disable the parent
			_addonsParentItem.Enabled = _addonsParentItem.MenuItems.Count > 0;
		}

		private void DoExitSnarl(object sender, EventArgs e) {
			Application.Exit();
		}

		private void DoSettings(object sender, EventArgs e) {
			SnarlGlobals.LaunchMgmtServer();
		}

		private void DoAboutSnarl(object sender, EventArgs e) {
			SnarlGlobals.DoHelloMessage();
		}

		private void DoHideAll(object sender, EventArgs e) {
			SnarlGlobals.NotificationRoster.HideAll();
		}

		private void DoToggleConsole(object sender, EventArgs e) {
			SnarlGlobals.ConsoleWindow.Visible = !SnarlGlobals.ConsoleWindow.Visible;
		}

		private void DoToggleRunning(object sender, EventArgs e) {
			// The icon is refreshed straight away so the tray shows the stopped or running state
			// without waiting for anything else.
			SnarlGlobals.SetIsRunning(!SnarlGlobals.IsRunning);
			ChangeIcon();
		}

		private void DoToggleBusy(object sender, EventArgs e) {
			// Only the user-set busy flag is added or removed; any other presence flags stay as
			// they are.
			if (SnarlGlobals.PresenceMonitor.Flags.HasFlag(PresenceFlags.BusySetByUser)) {
				SnarlGlobals.PresenceMonitor.RemovePresence(PresenceFlags.BusySetByUser);
			} else {
				SnarlGlobals.PresenceMonitor.AddPresence(PresenceFlags.BusySetByUser);
			}
		}

		private void DoToggleAway(object sender, EventArgs e) {
			// Same as the busy toggle, but for the user-set away flag only.
			if (SnarlGlobals.PresenceMonitor.Flags.HasFlag(PresenceFlags.AwaySetByUser)) {
				SnarlGlobals.PresenceMonitor.RemovePresence(PresenceFlags.AwaySetByUser);
			} else {
				SnarlGlobals.PresenceMonitor.AddPresence(PresenceFlags.AwaySetByUser);
			}
		}

		private void DoToggleSticky(object sender, EventArgs e) {
			// The new value is written to settings at once, so the menu state does not depend on a
			// later save.
			SnarlGlobals.MasterSettings.Config.Display.StickyNotifications = !SnarlGlobals.MasterSettings.Config.Display.StickyNotifications;
			SnarlGlobals.WriteSettings();
		}


		private MenuItem _menuItem(string tag, string label, bool isEnabled = true, bool isChecked = false, EventHandler handler = null) {
			return new MenuItem(label, handler) {
				Checked = isChecked,
				Enabled = isEnabled,
				Tag = tag
			};
		}

		/// <summary>
		/// Chooses the icon and tooltip in priority order: stopped, then missed notifications, then
		/// busy, then away, else the form's own icon. For example, a running Snarl that is both
		/// busy and has missed notifications shows the missed icon and the count text.
		/// </summary>
		public void ChangeIcon() {
			// called from timer and listener threads too: the icon belongs to the form's thread
			if (InvokeRequired) {
				BeginInvoke(new MethodInvoker(ChangeIcon));
				return;
			}

			var text = "Snarl";
			var icon = this.Icon;

			if (!SnarlGlobals.IsRunning) {
				icon = Snarl50.Properties.Resources.STOPPED;
				text = "Snarl (stopped)";

			} else if (SnarlGlobals.PresenceMonitor.HaveMissedNotifications) {
				text += " - " + Melon.Formatting.MakePlural(" missed notification", SnarlGlobals.PresenceMonitor.TransientMissedCount);
				icon = Snarl50.Properties.Resources.MISSED;

			} else if (SnarlGlobals.PresenceMonitor.IsUserBusy) {
				icon = Snarl50.Properties.Resources.BUSY;
			} else if (SnarlGlobals.PresenceMonitor.IsUserAway) {
				icon = Snarl50.Properties.Resources.AWAY;
			}

			notifyIcon1.Icon = icon;
			notifyIcon1.Text = text;
		}

		private void notifyIcon1_DoubleClick(object sender, EventArgs e) {
			SnarlGlobals.LaunchMgmtServer();
		}
	}
}
