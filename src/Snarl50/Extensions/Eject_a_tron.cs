/*
 * Offers an eject command through the tray menu and the console. Menu lists one item per CD or
 * removable drive, plus an "Open CD tray" item when there is none. Clicking an item starts a
 * background thread that calls eject() and reports the outcome as a notification. The console
 * "eject" command calls the same eject() and prints the outcome. eject() runs an external eject
 * process and treats exit code 0 as success.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Melon;
using Snarl50.Objects;

namespace Snarl50.Extensions
{
	/// <summary>
	/// Ejects removable media, or opens the CD tray, from its entry in the tray icon's Addons menu
	/// </summary>
	public class Eject_a_tron : Extension
	{
		private const string CLASS_EJECTED = "media_ejected";
		private const string CLASS_FAILED = "eject_failed";

		private ExtensionInfo _info;

		#region base overrides
		public override void Initialise(ExtensionInfo extensionInfo)
		{
			_info = extensionInfo;

			_info.AppId = "example.vendor.ext.eject_a_tron";

			_info.Author = "Example Vendor";
			_info.Copyright = "Copyright © 2017 Example Vendor";
			_info.Date = new DateTime(2017, 5, 27);
			_info.Description = "Ejects removable media and opens the CD tray";

			// These two flags match the Menu and ArgsReceived overrides below.
			_info.Flags = ExtensionFlags.HasExtensionMenu | ExtensionFlags.SupportsConsole;

			_info.IconPath = Melon.FilesAndFolders.GetCurrentDirectory() + @"ext\eject-a-tron.png";
			_info.Name = "Eject-a-tron";
			_info.SupportContact = "info@vendor.example";
			_info.SupportURL = "http://vendor.example";

			_info.VersionInfo = new Version(5, 0, 0);

			_info.Events = new List<OxideEventContent>();
			// doEject raises CLASS_EJECTED or CLASS_FAILED, so both classes are declared here.
			_info.Events.Add(new OxideEventContent(CLASS_EJECTED, "Media ejected", "removable media is ejected"));
			_info.Events.Add(new OxideEventContent(CLASS_FAILED, "Eject failed", "removable media can't be ejected"));
		}

		public override bool Open()
		{
			return true;
		}

		/// <summary>
		/// Rebuilt on every read, so a drive inserted since the last read appears. Each item's Name
		/// holds the DriveInfo name, for example "E:\", which DoEject reads back; the fallback item
		/// carries "".
		/// </summary>
		public override List<AddOnMenuItem> Menu
		{
			get
			{
				List<AddOnMenuItem> menu = new List<AddOnMenuItem>();
				foreach (DriveInfo di in ejectableDrives())
				{
					menu.Add(new AddOnMenuItem("Eject " + di.Name, _info.MenuIcon, DoEject, di.Name));
				}

				// no drive to name: the CD drive may still be there, just empty
				if (menu.Count == 0)
				{
					menu.Add(new AddOnMenuItem("Open CD tray", _info.MenuIcon, DoEject, ""));
				}
				return menu;
			}
		}

		/// <summary>
		/// With no arguments it prints only the banner. Otherwise the first argument is matched
		/// case-insensitively, and "eject" without a drive passes "", which means the default CD
		/// drive. Every path ends by printing the prompt.
		/// </summary>
		public override void ArgsReceived(string[] argv, StdOut stdOut)
		{
			if (argv.Length == 0)
			{
				stdOut.SetColours(Color.FromArgb(32, 32, 32), Color.FromArgb(255, 176, 0));
				stdOut.Cls();
				stdOut.Print(String.Format("\r\n{0} {1}", _info.Name, _info.VersionInfo.ToString()));
				stdOut.Print(String.Format("\r\n{0}\r\n", _info.Copyright));
			}
			else
			{
				switch (argv[0].ToLower())
				{
					// An empty command prints nothing more than the next prompt.
					case "":
						break;

					case "help":
						stdOut.Print("\r\neject [drive] - Eject the drive (or open the CD tray)");
						stdOut.Print("\r\nlist          - List ejectable drives");
						stdOut.Print("\r\nversion       - Version info");
						stdOut.Print("\r\n");
						break;

					case "version":
						stdOut.Print(String.Format("\r\n{0} ({1})", _info.VersionInfo.ToString(), _info.Date.ToShortDateString()));
						stdOut.Print("\r\n");
						break;

					case "list":
						List<DriveInfo> drives = ejectableDrives();
						foreach (DriveInfo di in drives)
						{
							stdOut.Print(String.Format("\r\n{0} {1}", di.Name, di.DriveType.ToString()));
						}
						if (drives.Count == 0)
						{
							stdOut.Print("\r\nNone");
						}
						stdOut.Print("\r\n");
						break;

					case "eject":
						string error;
						if (eject(argv.Length > 1 ? argv[1] : "", out error))
						{
							stdOut.Print("\r\nEjected");
						}
						else
						{
							stdOut.Print("\r\nFailed: " + error);
						}
						stdOut.Print("\r\n");
						break;

					default:
						stdOut.Print("\r\nUnknown command: try 'help' for more information");
						break;
				}
			}

			// next prompt
			stdOut.Print("\r\n^ ");
		}
		#endregion

		#region Event handlers
		private void DoEject(object sender, EventArgs e)
		{
			// The sender is taken to be the clicked MenuItem, whose Tag holds the AddOnMenuItem
			// built in Menu.
			AddOnMenuItem item = (AddOnMenuItem)((MenuItem)sender).Tag;

			// the tray can take a while to open: don't hold up the menu
			Thread t = new Thread(() => doEject(item.Name));
			// As a background thread it does not keep the process alive if the eject command
			// hangs.
			t.IsBackground = true;
			t.Start();
		}
		#endregion

		#region Private functions
		/// <summary>
		/// Queries the drives on every call and keeps only CD and removable drives.
		/// </summary>
		private List<DriveInfo> ejectableDrives()
		{
			List<DriveInfo> drives = new List<DriveInfo>();
			foreach (DriveInfo di in DriveInfo.GetDrives())
			{
				if ((di.DriveType == DriveType.CDRom) || (di.DriveType == DriveType.Removable))
				{
					drives.Add(di);
				}
			}
			return drives;
		}

		private void doEject(string drive)
		{
			// Looks the drive up again only to choose the icon. A removable "E:\" gives
			// "!media-usb", while "" or a drive that has gone gives "!media-cd".
			DriveInfo di = ejectableDrives().Find(r => r.Name == drive);
			string icon = ((di != null) && (di.DriveType == DriveType.Removable)) ? "!media-usb" : "!media-cd";
			string what = drive == "" ? "CD tray" : drive;

			string error;
			if (eject(drive, out error))
			{
				_info.ShowNotification(CLASS_EJECTED, "Media ejected", what + " ejected", icon);
			}
			else
			{
				_info.ShowNotification(CLASS_FAILED, "Couldn't eject " + what, error, "!system-warning");
			}
		}

		// drive is a drive or mount point as DriveInfo names it; "" means the default CD drive
		private bool eject(string drive, out string error)
		{
			error = "";
			try
			{
				// nothing in the framework ejects media here: the eject command does
				ProcessStartInfo psi = new ProcessStartInfo("eject", drive == "" ? "" : "\"" + drive + "\"");
				psi.UseShellExecute = false;
				psi.CreateNoWindow = true;
				psi.RedirectStandardError = true;
				using (Process p = Process.Start(psi))
				{
					// Standard error is read to the end before WaitForExit, so a full pipe cannot
					// leave both processes waiting on each other.
					error = p.StandardError.ReadToEnd().Trim();
					p.WaitForExit();
					return p.ExitCode == 0;
				}
			}
			catch (Exception e)
			{
				error = e.Message;
				return false;
			}
		}
		#endregion
	}
}
