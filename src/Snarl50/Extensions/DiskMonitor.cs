/*
 * Watches free space on ready local drives and raises a low-space notification when a drive falls
 * below 20% or 10% free. Open builds the volume list and starts a one-minute timer whose handler
 * rescans the drives and then notifies. Console commands in ArgsReceived read and change the same
 * list. Both the timer handler and ArgsReceived lock the list, so periodic refreshes and console
 * commands do not interleave. Each SimpleVolume keeps its last free percentage, a changed flag set
 * by the scan, and two flags that stop the same warning from repeating.
 */
using Melon;
using Snarl50.Objects;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Timers;


namespace Snarl50.Extensions
{
    public class DiskMonitor : Extension
    {
        /// <summary>
        /// Event identifier registered in Initialise and passed to every ShowNotification call, so
        /// all warnings from this extension share one event.
        /// </summary>
        private const string DISK_SPACE_LOW = "DiskSpaceLow";

        private ExtensionInfo _info;
        private Timer _timer;

        /// <summary>
        /// Tracked volumes, matched by drive name; also the lock object shared by the timer handler
        /// and ArgsReceived. _scan never removes entries, so drives that stop being reported stay
        /// in the list with their last values.
        /// </summary>
        private List<SimpleVolume> _volumes;

        public override void Initialise(ExtensionInfo extensionInfo)
        {
            _info = extensionInfo;

            _info.AppId = "ext/disk_space_monitor";
            _info.Author = "Sample Works";
            _info.Copyright = "Copyright © 2017 sample works";
            _info.Date = new DateTime(2017, 1, 10);
            _info.Description = "Notifies when capacity on a drive is low";
            _info.Flags = ExtensionFlags.SupportsConsole;
            _info.IconPath = FilesAndFolders.GetCurrentDirectory() + @"ext\diskmon.png";
            _info.Name = "Disk Monitor";
            _info.SupportContact = "support@vendor.example";
            _info.SupportURL = "www.vendor.example";
            _info.VersionInfo = new Version(5, 0, 201);

            // Registers the single event that _notify raises; its id must match DISK_SPACE_LOW.
            _info.Events = new List<OxideEventContent>();
            _info.Events.Add(new OxideEventContent(DISK_SPACE_LOW, "Low disk space", "disk space is low"));
        }

        public override bool Open()
        {
            //  create a list of all the mounted disks
            _volumes = new List<SimpleVolume>();
            // The first scan only adds volumes, each with HasChanged false, so no warning is
            // raised at start-up even on a nearly full drive; the first warning can only come
            // after a later scan sees a changed percentage.
            _scan(null);

            // 60000 ms, so the drives are rescanned once a minute.
            _timer = new Timer(60000);
            // System.Timers.Timer raises Elapsed on a thread-pool thread, hence the lock; passing
            // a null console makes the periodic refresh print nothing.
            _timer.Elapsed += (sender, e) => { lock (_volumes) _refresh(null); };
            _timer.Start();

            return true;
        }

        public override void Close()
        {
            _timer.Stop();
        }

        public override void ArgsReceived(string[] argv, StdOut stdOut)
        {
            // With no arguments, prints a banner and the prompt and returns without taking the
            // lock.
            if (argv.Length == 0)
            {
                stdOut.SetColours(Color.FromArgb(29, 43, 83), Color.FromArgb(255, 119, 168));
                stdOut.Cls();
                stdOut.Print(string.Format("\r\nDisk Monitor {0}", _info.VersionInfo.ToString()));
                stdOut.Print(string.Format("\r\n{0}\r\n{1}\r\n", _info.Copyright, _info.Author));
                stdOut.Print("\r\nA>");

                return;
            }

            // Only the command name is lower-cased; the flag names checked by set and unset must
            // already be typed in lower case.
            string command = argv[0].ToLower();
            lock (_volumes)
            switch (command)
            {
                // An empty command does nothing except fall through to the prompt.
                case "":
                    break;
                case "help":
                    stdOut.Print("\r\nclear   - clear all changed flags");
                    stdOut.Print("\r\nforce   - forceably set a volume percentage");
                    stdOut.Print("\r\nlist    - list monitored volumes");
                    stdOut.Print("\r\nnotify  - raise notifications for any changes");
                    stdOut.Print("\r\nrefresh - run a complete refresh");
                    stdOut.Print("\r\nreset   - reset notification flags");
                    stdOut.Print("\r\nscan    - scan current mounted volumes");
                    stdOut.Print("\r\nset     - set a volume flag");
                    stdOut.Print("\r\nunset   - unset a volume flag");
                    break;
                case "clear":
                    foreach (SimpleVolume item in _volumes)
                    {
                        item.HasChanged = false;
                    }
                    stdOut.Print("\r\nChanged flags reset");
                    break;
                case "force":
                    if (argv.Length != 3)
                    {
                        _error(stdOut, "usage: force <drive letter> <percent free>");
                        break;
                    }
                    else
                    {
                        // A bare letter becomes a drive root, for example "c" → "C:\"; an argument
                        // starting with "/" is used unchanged as the volume name.
                        string name = argv[1].StartsWith("/") ? argv[1] : argv[1].ToUpper() + ":\\";
                        SimpleVolume vol = _volumes.Find(r => r.Name == name);
                        if (vol == null)
                        {
                            _error(stdOut, string.Format("volume {0} not found", name));
                        }
                        else
                        {
                            double freeP = 0;
                            if (!double.TryParse(argv[2], out freeP))
                            {
                                _error(stdOut, string.Format("{0} is invalid", argv[2]));
                            }
                            else
                            {
                                // Written as negated comparisons so NaN, which fails both, is
                                // rejected along with values outside 0–100.
                                if (!(freeP >= 0) || !(freeP <= 100))
                                {
                                    _error(stdOut, "<percent free> must be between 0.0 and 100.0");
                                }
                                else
                                {
                                    // Only the stored percentage changes, not HasChanged. The next
                                    // scan compares the real reading with this forced value, sees
                                    // a difference and overwrites it. The forced value itself is
                                    // only judged by _notify if 'set <drive> changed' and 'notify'
                                    // run before the timer fires.
                                    vol.FreePercent = Math.Round(freeP, 2);
                                }
                            }
                        }
                    }
                    break;
                case "set":
                    {
                        if (argv.Length != 3)
                        {
                            _error(stdOut, "usage: set <drive letter> <lowspace|verylowspace|changed>");
                            break;
                        }
                        string name = argv[1].StartsWith("/") ? argv[1] : argv[1].ToUpper() + ":\\";
                        SimpleVolume vol = _volumes.Find(r => r.Name == name);
                        if (vol == null)
                        {
                            _error(stdOut, string.Format("volume {0} not found", name));
                        }
                        else
                        {
                            switch (argv[2])
                            {
                                case "lowspace":
                                    vol.DoneLowWarning = true;
                                    break;
                                case "verylowspace":
                                    vol.DoneVeryLowWarning = true;
                                    break;
                                case "changed":
                                    vol.HasChanged = true;
                                    break;
                                default:
                                    _error(stdOut, string.Format("unknown flag '{0}'", argv[2]));
                                    break;
                            }
                        }
                        break;
                    }
                case "refresh":
                    _refresh(stdOut);
                    break;
                case "reset":
                    foreach (SimpleVolume item in _volumes)
                    {
                        item.DoneVeryLowWarning = false;
                        item.DoneLowWarning = false;
                    }
                    stdOut.Print("\r\nWarnings reset");
                    break;
                case "scan":
                    _scan(stdOut);
                    break;
                case "notify":
                    {
                        // Checked here so the console prints a message instead of nothing when no
                        // volume is flagged.
                        List<SimpleVolume> changed = _volumes.FindAll(r => r.HasChanged);
                        if (changed.Count == 0)
                        {
                            stdOut.Print("\r\nNo volumes have changed");
                            break;
                        }
                        _notify(stdOut);
                        break;
                    }
                case "list":
                    foreach (SimpleVolume item in _volumes)
                    {
                        // Example row: "C:\  15.25%*L " — the percentage is right-aligned in six
                        // characters, then "*" for changed, "L" for low warning done and "V" for
                        // very-low warning done, with blanks otherwise.
                        stdOut.Print(string.Format("\r\n{0} {1,6:##0.00}%{2}{3}{4}", item.Name, item.FreePercent, item.HasChanged ? "*" : " ", item.DoneLowWarning ? "L" : " ", item.DoneVeryLowWarning ? "V" : " "));
                    }
                    break;
                case "unset":
                    {
                        if (argv.Length != 3)
                        {
                            _error(stdOut, "usage: unset <drive letter> <lowspace|verylowspace|changed>");
                            break;
                        }
                        string name = argv[1].StartsWith("/") ? argv[1] : argv[1].ToUpper() + ":\\";
                        SimpleVolume vol = _volumes.Find(r => r.Name == name);
                        if (vol == null)
                        {
                            _error(stdOut, string.Format("volume {0} not found", name));
                        }
                        else
                        {
                            switch (argv[2])
                            {
                                case "lowspace":
                                    vol.DoneLowWarning = false;
                                    break;
                                case "verylowspace":
                                    vol.DoneVeryLowWarning = false;
                                    break;
                                case "changed":
                                    vol.HasChanged = false;
                                    break;
                                default:
                                    _error(stdOut, string.Format("unknown flag '{0}'", argv[2]));
                                    break;
                            }
                        }
                        break;
                    }
                default:
                    stdOut.Print("\r\nUnknown command: try 'help' for more information");
                    break;
            }
            // Every command path, including errors and unknown commands, ends here with a fresh
            // prompt.
            stdOut.Print("\r\nA>");
        }

        private void _error(StdOut stdOut, string hint)
        {
            stdOut.Print("\r\n" + hint);
        }

        /// <summary>
        /// Scans first so HasChanged reflects the latest readings before _notify decides what to
        /// show. stdOut may be null, in which case both steps run silently.
        /// </summary>
        private void _refresh(StdOut stdOut)
        {
            _scan(stdOut);
            _notify(stdOut);
        }

        /// <summary>
        /// Only volumes with HasChanged set are considered, so a drive that stays below a threshold
        /// without its reading changing raises nothing. The Done flags make each threshold fire
        /// once per crossing.
        /// </summary>
        private void _notify(StdOut stdOut)
        {
            foreach (SimpleVolume vol in _volumes)
            {
                if (!vol.HasChanged)
                {
                    continue;
                }

                string title = "";
                string icon = "";

                var text = new StringBuilder();
                text.Append(vol.Name);
                // The message is built for every changed volume but used only when a title is
                // chosen below.
                text.AppendFormat(" is down to {0}% free ({1})",
                    vol.FreePercent,
                    FilesAndFolders.FilesizeToString(vol.Info.AvailableFreeSpace, "", "", "0.00", true, true, "0"));

                //  if the system had removed the lowwarning flag, allow it to notify again.
                if ((vol.DoneVeryLowWarning) && (vol.FreePercent >= 10.0))
                {
                    // Re-arming rule: the very-low flag clears at 10% or more and the low flag at
                    // 20% or more. Example: a drive at 8% has both flags set. Back at 15%, only
                    // the very-low flag clears, so no low warning fires. Dropping to 9% then
                    // raises the very-low warning again.
                    vol.DoneVeryLowWarning = false;
                }
                if ((vol.DoneLowWarning) && (vol.FreePercent >= 20.0))
                {
                    vol.DoneLowWarning = false;
                }

                //  check very low warning first, it's the most important
                if ((vol.FreePercent < 10.0) && (!vol.DoneVeryLowWarning))
                {
                    if (stdOut != null) stdOut.Print("\r\n" + vol.Name + ": space has dropped below 10%");
                    title = "Disk space very low";
                    icon = "!system-critical";
                    // Setting the low flag too stops a separate low warning once the drive
                    // recovers above 10% but stays under 20%.
                    vol.DoneVeryLowWarning = true;
                    vol.DoneLowWarning = true;
                }
                else
                {
                    //  check low warning
                    if ((vol.FreePercent < 20.0) && (!vol.DoneLowWarning))
                    {
                        if (stdOut != null) stdOut.Print("\r\n" + vol.Name + ": space has dropped below 20%");
                        title = "Disk space low";
                        icon = "!system-warning";
                        // Example: a drive falling from 25% to 18% gets this warning once; a later
                        // scan at 17% finds the flag set and stays quiet.
                        vol.DoneLowWarning = true;
                    }
                }

                //  show notification - if there's something to show.
                if (title != "")
                {
                    if (stdOut != null) stdOut.Print("\r\n" + vol.Name + ": displaying notification");
                    // Passes the registered event id, the title chosen above, the text built
                    // earlier and the matching icon.
                    _info.ShowNotification(DISK_SPACE_LOW,
                        title,
                        text.ToString(),
                        icon);
                }
            }
        }

        private void _scan(StdOut stdOut)
        {
            var volumes = _getVolumes();

            foreach (var volumeInfo in volumes)
            {
                if (stdOut != null) stdOut.Print("\r\nChecking " + volumeInfo.Name + "...");

                //  try and find it in our own list
                SimpleVolume vol = _volumes.Find(r => r.Name == volumeInfo.Name);
                // Matching is by exact name, so a drive that appears under another letter is
                // tracked as a new volume.
                if (vol == null)
                {
                    if (stdOut != null) stdOut.Print("\r\nAdding new volume at " + volumeInfo.Name + "to list...");
                    // A new volume starts with HasChanged false, so it is not notified until a
                    // later scan sees its percentage change.
                    _volumes.Add(new SimpleVolume(volumeInfo));
                }
                else
                {
                    //  found it
                    double newValue = FilesAndFolders.GetFreeSpacePercent(volumeInfo);
                    // Exact double comparison, so any difference in the reading counts as a
                    // change. The flag is overwritten on every scan, which clears one set from the
                    // console if the reading is unchanged.
                    vol.HasChanged = vol.FreePercent != newValue;

                    //  if it's changed, set new percentage and reload the info object
                    if (vol.HasChanged)
                    {
                        if (stdOut != null) stdOut.Print("\r\nFree space on " + volumeInfo.Name + " has changed to " + newValue + "%");
                        vol.FreePercent = newValue;
                        // The stored DriveInfo is replaced with the newly fetched one, which
                        // _notify reads for the free-space figure in the message.
                        vol.Info = volumeInfo;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the list of drives to monitor from every drive the system reports.
        /// </summary>
        private List<System.IO.DriveInfo> _getVolumes()
        {
            var volumes = new List<System.IO.DriveInfo>();

            var drives = System.IO.DriveInfo.GetDrives();
            foreach (var drive in drives)
            {
                //  ignore floppies and CDROMs
                if (drive.Name.ToLower().StartsWith("a")) continue;
                if (drive.Name.ToLower().StartsWith("b")) continue;
                // Drives that are not ready are skipped, so they are never added or rescanned
                // until they become ready.
                if (!drive.IsReady) continue;
                if (drive.DriveType == System.IO.DriveType.CDRom) continue;

                volumes.Add(drive);
            }

            return volumes;
        }

        /// <summary>
        /// A simple locally-held internal class used to store a simple summary of a volume
        /// </summary>
        private class SimpleVolume
        {
            public string Name = "";
            public double FreePercent = 0.0;
            /// <summary>
            /// Set by _scan when the percentage differs from the previous reading; _notify only
            /// looks at volumes with it set.
            /// </summary>
            public bool HasChanged = false;
            public System.IO.DriveInfo Info = null;
            /// <summary>
            /// Set once a low warning (under 20%) has been raised. It is cleared when free space is
            /// back at 20% or more, or by the reset and unset commands.
            /// </summary>
            public bool DoneLowWarning = false;
            public bool DoneVeryLowWarning = false;

            public SimpleVolume(System.IO.DriveInfo info)
            {
                this.Name = info.Name;
                // Percentage taken when the volume is first seen; later scans compare new readings
                // against it.
                this.FreePercent = FilesAndFolders.GetFreeSpacePercent(info);
                this.Info = info;
            }
        }
    }
}
