/*
 * Watches physical memory and raises host notifications when available RAM falls to a set
 * percentage or runs out, and on demand through a key combination. Initialise fills in the host's
 * info record, and that record is then used to read settings and show notifications, so it must
 * run first. Pulse checks memory on each host tick and uses two latch flags so that each alert
 * fires once per drop. ReadyToRun loads the settings and starts a background thread that polls the
 * keyboard every half second.
 */
using Melon;
using static Melon.Win32;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Input;

namespace Snarl50.TestExtensions
{
    public class MemoryMonitor : Extension
    {
        private const string EVENT_MEM_LOW = "memory_low";
        private const string EVENT_MEM_OUT = "memory_out";
        private const string EVENT_MEM_INFO = "memory_info";
        /// <summary>
        /// Starts at 20 and is replaced from the LowThresholdPercent setting in SettingsUpdated.
        /// </summary>
        private int _lowThresholdPercent = 20;
        private List<ExtensionSetting> _settings = new List<ExtensionSetting>();
        private ExtensionInfo _info;
        private Thread _thread;
        /// <summary>
        /// Latches that stop repeat notifications. Each one is set when its alert fires and cleared
        /// when memory recovers or the settings change.
        /// </summary>
        private bool _notifiedLowMemory;
        private bool _notifiedNoMemory;
        /// <summary>
        /// Set by the first poll that sees the combination held. The notification fires on the
        /// second poll in a row and clears the flag, so holding the keys shows about one
        /// notification a second.
        /// </summary>
        private bool _keyComboDown;

        public override void Initialise(ExtensionInfo extensionInfo)
        {
            _info = extensionInfo;
            _info.AppId = "net.syvodex.ext.memory_monitor";
            _info.Author = "Example Works";
            _info.Copyright = "Copyright © 2018 Example Works";
            _info.Date = new DateTime(2017, 1, 14);
            _info.Description = "Watches available physical RAM and notifies when it's low or exhausted";
            _info.Flags = ExtensionFlags.WantsPulse | ExtensionFlags.SupportsConsole;
            _info.IconPath = FilesAndFolders.GetCurrentDirectory() + "\\ext\\mem.png";
            _info.Name = "Memory Monitor";
            _info.SupportContact = "info@syvodex.example";
            _info.SupportURL = "http://syvodex.example";
            _info.VersionInfo = new Version(5, 0, 1);
            _info.Events = new List<Objects.OxideEventContent>();
            _info.Events.Add(new Objects.OxideEventContent(EVENT_MEM_LOW, "Memory low", "physical RAM is getting low"));
            _info.Events.Add(new Objects.OxideEventContent(EVENT_MEM_OUT, "Memory gone", "physical RAM has run out"));
            _info.Events.Add(new Objects.OxideEventContent(EVENT_MEM_INFO, "Memory info", "current physical RAM status is displayed"));
            _info.Settings = new List<ExtensionSetting>();
            // The setting name must match the key that SettingsUpdated reads, and "20" is its
            // default.
            _info.Settings.Add(new ExtensionSetting(ExtensionSettingType.Number, "LowThresholdPercent", "Low Memory Alert Threshold Percent", "Enter a whole number between 0 and 100 (entering zero will disable this feature).  You'll get a notification when available physical RAM drops below this amount.", "20"));
        }

        public override bool Open()
        {
            return true;
        }

        public override void Pulse()
        {
            checkRam();
        }

        public override void ReadyToRun()
        {
            // The threshold is loaded before the keyboard thread starts.
            SettingsUpdated();
            _thread = new Thread(keyboardThread);
            // As a background thread, the endless polling loop does not keep the process alive on
            // shutdown.
            _thread.IsBackground = true;
            // Apartment state has to be set before Start, because it cannot be changed once the
            // thread is running.
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
        }

        public override void SettingsUpdated()
        {
            // Clearing both latches means a memory state that is still low is announced again
            // under the new threshold.
            _notifiedLowMemory = false;
            _notifiedNoMemory = false;
            string value = "";
            // If the setting cannot be read, the current threshold is kept. Otherwise the value is
            // parsed with 20 as the fallback.
            if(_info.ReadSetting("LowThresholdPercent", out value))
            {
                _lowThresholdPercent = Melon.Goodies.StringToNumber(value, 20);
            }
        }

        public override void ArgsReceived(string[] argv, StdOut stdOut)
        {
            base.ArgsReceived(argv, stdOut);
        }

        private void keyboardThread()
        {
            while (true)
            {
                // Both Escape and M must be down at the same poll.
                bool down = Keyboard.IsKeyDown(Key.Escape) && Keyboard.IsKeyDown(Key.M);
                if (down)
                {
                    if (_keyComboDown)
                    {
                        string title = string.Format("Current memory load is {0}%", Memory.UsedPhysicalPercent);
                        ulong availPhys = 0, totPhys = 0, availPagefile = 0, totalPagefile = 0, availVirt = 0, totVirtual = 0;
                        bool pfOk = Memory.GetPageFile(out totalPagefile, out availPagefile);
                        bool physOk = Memory.GetPhysicalMemory(out availPhys, out totPhys);
                        bool virtOk = Memory.GetVirtualMemory(out availVirt, out totVirtual);
                        string text = "";
                        // Details are shown only when all three queries succeed; otherwise a fixed
                        // message is used.
                        if (pfOk && physOk && virtOk)
                        {
                            text = string.Format("Physical: {0} available, {1} installed\nPage file: {2} available, {3} configured\nVirtual: {4} available, {5} configured",
                                Formatting.BytesToString(availPhys, 0, "", "0 bytes"),
                                Formatting.BytesToString(totPhys, 0, "", "0 bytes"),
                                Formatting.BytesToString(availPagefile, 0, "", "0 bytes"),
                                Formatting.BytesToString(totalPagefile, 0, "", "0 bytes"),
                                Formatting.BytesToString(availVirt, 0, "", "0 bytes"),
                                Formatting.BytesToString(totVirtual, 0, "", "0 bytes")
                                );
                        }
                        else
                        {
                            text = "Detailed memory information is not available";
                        }
                        _info.ShowNotification(EVENT_MEM_INFO, title, text, "!system-info", "meminfo");
                        _keyComboDown = false;
                    }
                    else
                    {
                        _keyComboDown = true;
                    }
                }
                else
                {
                    _keyComboDown = false;
                }
                Thread.Sleep(500);
            }
        }

        private void checkRam()
        {
            // Available percentage, so 85% used gives 15.
            int pct = 100 - Memory.UsedPhysicalPercent;
            // Setting the low latch as well stops a second "low" alert on top of the "exhausted"
            // one. For example, with pct 0 and threshold 20, the low check below finds its latch
            // already set.
            if(pct <=0 && !_notifiedNoMemory)
            {
                _notifiedNoMemory = true;
                _notifiedLowMemory = true;
                string str = "These is no physical memory available.  Closing unused applications, browser tabs or background services will help restore physical memory.";
                _info.ShowNotification(EVENT_MEM_OUT, "Physical memory exhausted", str, "!system-warning");
            }
            else if(pct>0 && _notifiedNoMemory)
            {
                // Only the exhausted latch is cleared here; the low latch waits until pct rises
                // above the threshold.
                _notifiedNoMemory = false;
            }
            // A threshold outside 1 to 100, such as 0, turns off the low-memory alert completely.
            if(_lowThresholdPercent > 0 && _lowThresholdPercent < 101)
            {
                // With threshold 20, pct 18 notifies, 15 stays silent, 25 re-arms the alert, and a
                // later 19 notifies again. A pct of exactly 20 neither notifies again nor re-arms.
                if(pct <= _lowThresholdPercent && !_notifiedLowMemory)
                {
                    _notifiedLowMemory = true;
                    string str = "Available physical memory is getting low.  Closing unused applications, browser tabs or background services will help restore physical memory.";
                    _info.ShowNotification(EVENT_MEM_LOW, "Physical memory low", str, "!system-warning");
                }
                else if(pct > _lowThresholdPercent)
                {
                    _notifiedLowMemory = false;
                }
            }
        }
    }
}
