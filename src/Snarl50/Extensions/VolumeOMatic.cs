/*
 * Extension that polls the drives once a second and shows a notification when a CD-ROM or
 * removable drive becomes ready and is not yet tracked. Initialise fills the extension metadata
 * and declares the single event class. Open starts the timer, ReadyToRun seeds the tracked list
 * without notifying, and Close stops the timer. The seed scan and each timer tick run through
 * scanDrives, which shares _monitoredDrives with the console's list command in ArgsReceived.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Timers;
using Melon;
using Snarl50.Objects;

namespace Snarl50.Extensions
{
	public class VolumeOMatic : Extension
	{
		/// <summary>
		/// Used both to declare the event in Initialise and to raise it in scanDrives, so the two
		/// must share one id.
		/// </summary>
		private const string CLASS_ID = "something_inserted_or_otherwise_mounted";
		/// <summary>
		/// Timer interval in milliseconds, the unit System.Timers.Timer expects.
		/// </summary>
		private const int WAIT_TIME = 1000;

		/// <summary>
		/// Drives that were ready on an earlier scan; entries are matched by root directory string
		/// and dropped once they are no longer ready.
		/// </summary>
		private List<DriveInfo> _monitoredDrives = new List<DriveInfo>();
		private ExtensionInfo _info;
		private System.Timers.Timer _timer;

		#region base overrides
		public override void Initialise(ExtensionInfo extensionInfo)
		{
			_info = extensionInfo;

			_info.AppId = "example.vendor.ext.volume_o_matic";

			_info.Author = "Example Vendor";
			_info.Copyright = "Copyright © 2017 Example Vendor";
			_info.Date = new DateTime(2017, 5, 27);
			_info.Description = "Notifies when removable media is inserted";

			_info.Flags = ExtensionFlags.SupportsConsole;

			_info.IconPath = Melon.FilesAndFolders.GetCurrentDirectory() + @"\ext\volume-o-matic.png";
			_info.Name = "Volume-o-Matic";
			_info.SupportContact = "info@vendor.example";
			_info.SupportURL = "http://vendor.example";

			_info.VersionInfo = new Version(5, 0, 0);

			_info.Events = new List<OxideEventContent>();
			_info.Events.Add(new OxideEventContent(CLASS_ID, "Media inserted", "removable media is inserted"));
		}

		public override bool Open()
		{
			_timer = new System.Timers.Timer(WAIT_TIME);
			_timer.AutoReset = true;
			_timer.Elapsed += workerElapsed;
			_timer.Start();

			return true;
		}

		public override void ReadyToRun()
		{
			// get list of attached drives - shouldn't spam anyone over start-up
			this.scanDrives(notify: false);
		}

		/// <summary>
		/// Relies on Open having created _timer first.
		/// </summary>
		public override void Close()
		{
			_timer.Stop();
		}

		public override void ArgsReceived(string[] argv, StdOut stdOut)
		{
			if (argv.Length == 0)
			{
				stdOut.SetColours(Color.FromArgb(171, 82, 54), Color.FromArgb(255, 241, 232));
				stdOut.Cls();
				stdOut.Print(String.Format("\r\n{0} {1}", _info.Name, _info.VersionInfo.ToString()));
				stdOut.Print(String.Format("\r\n{0}\r\n", _info.Copyright));
			}
			else
			{
				// Commands are lower-cased before matching, so "LIST" and "list" behave the same;
				// an empty first argument prints only the prompt.
				switch (argv[0].ToLower())
				{
					case "":
						break;

					case "echo":
						// Prints every argument, including the word echo itself.
						foreach (string s in argv)
						{
							stdOut.Print("\r\n" + s);
						}
						stdOut.Print("\r\n");
						break;

					case "help":
						stdOut.Print("\r\nlist     - List monitored drives");
						stdOut.Print("\r\nversion  - Version info");
						stdOut.Print("\r\n");
						break;

					case "version":
						stdOut.Print(String.Format("\r\n{0} ({1})", _info.VersionInfo.ToString(), _info.Date.ToShortDateString()));
						stdOut.Print("\r\n");
						break;

					// Debug command to get a list of monitored drives
					case "list":
						if (_monitoredDrives.Count > 0)
						{
							foreach (DriveInfo di in _monitoredDrives)
							{
								stdOut.Print(String.Format("\r\n{0} {1}", di.RootDirectory.ToString(), di.VolumeLabel.Quotify()));
							}
						}
						else
						{
							stdOut.Print("\r\nNone");
						}
						stdOut.Print("\r\n");
						break;

					default:
						stdOut.Print("\r\nUnknown command: try 'help' for more information");
						break;
				}
			}

			// next prompt
			stdOut.Print(String.Format("\r\n{0}> ", ""));
		}
		#endregion

		#region Event handlers
		private void workerElapsed(object sender, ElapsedEventArgs e)
		{
			this.scanDrives(notify: true);
		}
		#endregion

		#region Private functions
		// get list of attached drives
		private void scanDrives(bool notify)
		{
			DriveInfo[] list = DriveInfo.GetDrives();
			foreach (DriveInfo di in list)
			{
				if ((di.DriveType == DriveType.CDRom) || (di.DriveType == DriveType.Removable))
				{
					// check if it's new...
					if (di.IsReady)
					{
						// media has been inserted
						DriveInfo foundDevice = _monitoredDrives.Find(delegate (DriveInfo lookingFor)
						{
							// Compares by root path because GetDrives returns new DriveInfo
							// objects on each scan, so reference equality would never match.
							return lookingFor.RootDirectory.ToString() == di.RootDirectory.ToString();
						});

						if (foundDevice == null)
						{
							this._monitoredDrives.Add(di);

							// make noise?
							if (notify)
							{
								this._info.ShowNotification(CLASS_ID, "Media inserted",
									di.VolumeLabel,
									di.DriveType == DriveType.CDRom ? "!media-cd" : "!media-usb",
									"",
									di.RootDirectory.ToString());
							}
						}
					}
				}
			}

			// now scan existing list to remove entries that are no longer valid...
			if (_monitoredDrives.Count > 0)
			{
				// Walks backwards so RemoveAt does not shift entries that have not been checked
				// yet.
				for (var i = _monitoredDrives.Count - 1; i >= 0; i--)
				{
					DriveInfo di = _monitoredDrives[i];
					// IsReady is read live from the stored object, so ejected media drops out and
					// the drive notifies again on re-insertion. For example, inserting media into
					// E:\ notifies, ejecting it removes the entry on the next tick, and inserting
					// it again notifies once more.
					if (!di.IsReady)
					{
						_monitoredDrives.RemoveAt(i);
					}
				}
			}
		}
		#endregion
	}
}
