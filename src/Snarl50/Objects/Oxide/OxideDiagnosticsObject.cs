/*
 * Captures diagnostic state for reporting. The outer object gathers version, build, telemetry and
 * admin settings from global state, and nests a presence object that combines live presence
 * readings with the configured presence settings. All values are read by field initialisers when
 * each object is constructed, so a new instance is needed to see current state.
 */
using System;
using Snarl.CoreServices;

namespace Snarl50.Objects.Oxide {

    public class OxideDiagnosticsPresenceObject {
        public bool         IsForegroundWindowFullscreen = SnarlGlobals.PresenceMonitor.IsForegroundAppFullscreen;
        public bool         IsUserAway                   = SnarlGlobals.PresenceMonitor.IsUserAway;
        public bool         IsUserBusy                   = SnarlGlobals.PresenceMonitor.IsUserBusy;
        /// <summary>
        /// The flags value is stored in its string form rather than as the flags value itself.
        /// </summary>
        public string       Flags                        = SnarlGlobals.PresenceMonitor.Flags.ToString();
        public string       AwayMode                     = SnarlGlobals.MasterSettings.Config.Presence.AwayMode;
        public string       BusyMode                     = SnarlGlobals.MasterSettings.Config.Presence.BusyMode;
        public bool         AwayWhenComputerLocked       = SnarlGlobals.MasterSettings.Config.Presence.AwayWhenComputerLocked;
        public bool         AwayWhenScreensaverRunning   = SnarlGlobals.MasterSettings.Config.Presence.AwayWhenScreensaverRunning;
        public bool         BusyWhenFullscreenAppRunning = SnarlGlobals.MasterSettings.Config.Presence.BusyWhenFullScreenAppRunning;
        public int          MinutesBeforeConsideredAway  = SnarlGlobals.MasterSettings.Config.Presence.IdleMinutes;
        public OxideDiagnosticsPresenceObject() {
        }
    }

    public class OxideDiagnosticsObject {
        public PublicVersionInfo                Version        = SnarlGlobals.Version;
        public BuildInfo                        Build          = SnarlGlobals.BuildInfo;
        public PublicTelemetry                  Telemetry      = SnarlGlobals.InternalSettings;
        /// <summary>
        /// A fresh presence snapshot is built with each outer object rather than shared between
        /// instances.
        /// </summary>
        public OxideDiagnosticsPresenceObject   Presence       = new OxideDiagnosticsPresenceObject();
        public SysAdminSettingsPack             SysAdmin       = SnarlGlobals.Env.Admin;
        public OxideDiagnosticsObject() {
        }
    }

}
