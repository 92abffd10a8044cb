/*
 * Wraps one Extension so the host can list, start, stop and configure it. The constructor asks the
 * extension to fill an ExtensionInfo. Only when that info has the minimum fields does it go on: it
 * finds or creates the matching settings pack in the master settings, seeds any missing custom
 * settings with their defaults, registers the extension as an app, and opens it if its start mode
 * is Automatic. The open flag, pulse timer, ready flag and last error are shared by open, close,
 * ReadyToRun, the Enabled setter and the management pages, which render HTML from that state.
 * ReadyToRun is remembered, so an extension enabled later still gets the call once it opens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Web;
using System.Windows.Forms;
using Melon;
using SnarlShared;
using SnarlSupport;

namespace Snarl50 {
    /// <summary>
    /// Console input reaches the wrapped extension through the ArgsReceived override below, which
    /// answers for it itself when it is listed but not running.
    /// </summary>
    public class LoadedExtension : ConsoleHandler {
        /// <summary>
        /// Pulse gaps in milliseconds, as System.Timers.Timer expects; HyperFastPulse picks 50 over
        /// 250.
        /// </summary>
        private const int PULSE_INTERVAL = 250;
        private const int HYPERFAST_PULSE_INTERVAL = 50;

        private Extension _extension;
        private ExtensionInfo _info;
        private ExtensionSettingsPack _settingsPack;
        private App _app;
        /// <summary>
        /// Stays false when the info lacks the minimum fields; the settings pack is then null, so
        /// Guid returns "" and Enabled returns false.
        /// </summary>
        private bool _isValid = false;
        private bool _isOpen = false;
        /// <summary>
        /// Set by ReadyToRun whether or not the extension is open, so the Enabled setter can
        /// deliver the call later.
        /// </summary>
        private bool _isReady = false;
        /// <summary>
        /// Shown by the status text after a failed open; open clears it first.
        /// </summary>
        private string _lastError = "";
        /// <summary>
        /// One-shot timer; null whenever the extension is closed or wants no pulse.
        /// </summary>
        private System.Timers.Timer _pulseTimer;

        public LoadedExtension(Extension extension) {
            _extension = extension;
            _info = new ExtensionInfo(this);
            // Initialise has to run before the HasMinimumInfo check because it is what fills
            // _info.
            _extension.Initialise(_info);

            // without a name, icon and app id there's nothing to list (the console's own handlers, e.g. Nightmare)
            if (!_info.HasMinimumInfo) {
                return;
            }
            _isValid = true;

            // Settings are matched by app id, so an existing pack keeps its saved StartMode and
            // custom values.
            _settingsPack = SnarlGlobals.MasterSettings.Extensions.Find(r => r.Id == _info.AppId);
            if (_settingsPack == null) {
                _settingsPack = new ExtensionSettingsPack();
                _settingsPack.Guid = StableGuid(_info.AppId);
                _settingsPack.Id = _info.AppId;
                // A newly seen extension starts as Automatic and so is opened straight away below.
                _settingsPack.StartMode = ExtensionStartMode.Automatic;
                SnarlGlobals.MasterSettings.Extensions.Add(_settingsPack);
            }
            if (_info.Settings != null) {
                foreach (Extension.ExtensionSetting s in _info.Settings) {
                    // Only names not yet stored get their default, so saved values survive; a
                    // setting defaulting to "5" but stored as "10" stays "10".
                    if (!_settingsPack.CustomSettings.ContainsKey(s.Name)) {
                        _settingsPack.CustomSettings[s.Name] = s.DefaultValue;
                    }
                }
            }

            // Registration happens whether or not the extension is enabled, so a disabled
            // extension is still registered as an app.
            register();

            if (Enabled) {
                open();
            }
        }

        private void register() {
            Request reg = new Request(SnarlGlobals.Version.Win32IPCVersion);
            reg.Add("app-sig", _info.AppId);
            reg.Add("app-title", _info.Name);
            reg.Add("icon", _info.IconPath);
            reg.Add("hint", _info.Description);
            reg.Add("version", _info.VersionInfo == null ? "" : _info.VersionInfo.ToString());

            // Declared events are added only when registration succeeds and the extension lists
            // any.
            if (SnarlGlobals.AppRoster.Register(reg, out _app, RegistrationTypes.Extension).Success && _info.Events != null) {
                _app.PrivateAddEvents(_info.Events);
            }
        }

        private void open() {
            // Cleared first, so an earlier failure message doesn't outlive a successful open.
            _lastError = "";
            try {
                // A false return takes the extension's own LastError and an exception takes its
                // message; either way no pulse timer is started.
                _isOpen = _extension.Open();
                if (!_isOpen) {
                    _lastError = _extension.LastError;
                }
            }
            catch (Exception e) {
                _isOpen = false;
                _lastError = e.Message;
            }

            if (!_isOpen) {
                Trace.WriteLine(string.Format("extension: {0} failed to open: {1}", _info.Name, _lastError));
                return;
            }

            // Either flag starts the timer; when HyperFastPulse is set it wins, even if WantsPulse
            // is set too.
            if ((_info.Flags & (ExtensionFlags.WantsPulse | ExtensionFlags.HyperFastPulse)) != 0) {
                _pulseTimer = new System.Timers.Timer((_info.Flags & ExtensionFlags.HyperFastPulse) != 0 ? HYPERFAST_PULSE_INTERVAL : PULSE_INTERVAL);
                // The timer fires once, and pulseElapsed restarts it after Pulse returns. Pulses
                // therefore never overlap, and the gap is counted from the end of the last one: a
                // 100 ms Pulse with the 250 ms interval gives about 350 ms between starts.
                _pulseTimer.AutoReset = false;
                _pulseTimer.Elapsed += pulseElapsed;
                _pulseTimer.Start();
            }
        }

        private void pulseElapsed(object sender, System.Timers.ElapsedEventArgs e) {
            // close sets _pulseTimer to null, so this comparison stops a timer that fires during
            // or after close from being restarted.
            System.Timers.Timer timer = (System.Timers.Timer)sender;
            try {
                // Exceptions are logged rather than thrown, so one failing pulse doesn't end the
                // pulse cycle.
                _extension.Pulse();
            }
            catch (Exception ex) {
                Trace.WriteLine(string.Format("extension: {0} pulse failed: {1}", _info.Name, ex.Message));
            }
            if (timer == _pulseTimer) {
                timer.Start();
            }
        }

        private void close() {
            // The timer is stopped before the extension's Close runs, and the field is cleared so
            // any late elapse won't restart it.
            if (_pulseTimer != null) {
                _pulseTimer.Stop();
                _pulseTimer = null;
            }
            // Close reaches the extension only once per open; a second close does nothing.
            if (_isOpen) {
                _isOpen = false;
                _extension.Close();
            }
        }

        // called by the roster once every extension has been loaded
        public void ReadyToRun() {
            // Readiness is recorded even for a closed extension, but only an open one is told now.
            _isReady = true;
            if (_isOpen) {
                _extension.ReadyToRun();
            }
        }

        /// <summary>
        /// Tidyup runs even when the extension never opened or was already closed.
        /// </summary>
        public void Close() {
            close();
            _extension.Tidyup();
        }

        public bool IsValid {
            get {
                return _isValid;
            }
        }

        public ExtensionInfo Info {
            get {
                return _info;
            }
        }

        public string Guid {
            get {
                // "" for an extension without minimum info, since it has no settings pack.
                return _settingsPack == null ? "" : _settingsPack.Guid;
            }
        }

        public bool Enabled {
            get {
                // False when there is no settings pack, i.e. for an extension without minimum
                // info.
                return _settingsPack != null && _settingsPack.StartMode == ExtensionStartMode.Automatic;
            }
            set {
                // Setting the current value does nothing, so the settings aren't rewritten.
                if (value == Enabled) {
                    return;
                }
                _settingsPack.StartMode = value ? ExtensionStartMode.Automatic : ExtensionStartMode.Manual;
                // The new start mode is saved before the extension is opened or closed.
                SnarlGlobals.WriteSettings();

                if (value) {
                    open();
                    // ReadyToRun is sent here only if the roster has already called ReadyToRun;
                    // otherwise that call delivers it later.
                    if (_isOpen && _isReady) {
                        _extension.ReadyToRun();
                    }
                }
                else {
                    close();
                }
            }
        }

        public Dictionary<string, string> CustomSettings {
            get {
                // Without a pack a fresh empty dictionary is returned each time, so writes to it
                // are not kept.
                return _settingsPack == null ? new Dictionary<string, string>() : _settingsPack.CustomSettings;
            }
        }

        public bool IsConfigurable {
            get {
                // Needs both a running extension and the SupportsWebAdmin flag.
                return _isOpen && (_info.Flags & ExtensionFlags.SupportsWebAdmin) != 0;
            }
        }

        public bool HasMenu {
            get {
                if (!_isOpen || (_info.Flags & ExtensionFlags.HasExtensionMenu) == 0) {
                    return false;
                }
                // The extension's Menu is read on each call, so the answer follows its current
                // items.
                List<AddOnMenuItem> menu = _extension.Menu;
                return menu != null && menu.Count > 0;
            }
        }

        // each item's Tag is the AddOnMenuItem it came from
        public void BuildMenu(MenuItem parent) {
            // Items are added in the extension's order, each wired to its own handler.
            foreach (AddOnMenuItem item in _extension.Menu) {
                MenuItem mi = new MenuItem(item.Text, item.Handler);
                mi.Tag = item;
                parent.MenuItems.Add(mi);
            }
        }

        public override void ArgsReceived(string[] argv, StdOut stdOut) {
            // a listed extension that isn't running has nothing set up to answer with
            if (_isValid && !_isOpen) {
                stdOut.Print(string.Format("\r\n{0} is not running: type 'exit' to leave\r\n", _info.Name));
                return;
            }
            _extension.ArgsReceived(argv, stdOut);
        }

        public HtmlContent DoWebAdminRequest(WebAdminRequest request) {
            // Extensions that are closed or lack SupportsWebAdmin get a NotImplemented error page.
            if (!IsConfigurable) {
                return ManagementServer.ErrorResponse(AdminServerErrors.NotImplemented, "", "");
            }
            return _extension.HandleWebAdminRequest(request);
        }

        public HtmlContent MgmtSaveSettings(Melon.WebHttpUtility.Uri uri) {
            // An extension that declares no settings has nothing to save and gets NotImplemented.
            if (_info.Settings == null || _info.Settings.Count == 0) {
                return ManagementServer.ErrorResponse(AdminServerErrors.NotImplemented, "", "");
            }

            Dictionary<string, string> query = new Dictionary<string, string>();
            foreach (var p in uri.Query) {
                // Values are URL-decoded; a later pair with the same key overwrites an earlier
                // one.
                query[p.Key] = HttpUtility.UrlDecode(p.Value);
            }

            // Only declared settings are stored, so unknown query keys are ignored. A non-checkbox
            // setting missing from the query keeps its old value. For a checkbox named "sound",
            // "?sound=on" stores "1" and a query without it stores "0".
            foreach (Extension.ExtensionSetting s in _info.Settings) {
                if (s.Type == Extension.ExtensionSettingType.Checkbox) {
                    // an unticked box isn't sent at all
                    _settingsPack.CustomSettings[s.Name] = query.ContainsKey(s.Name) ? "1" : "0";
                }
                else if (query.ContainsKey(s.Name)) {
                    _settingsPack.CustomSettings[s.Name] = query[s.Name];
                }
            }
            SnarlGlobals.WriteSettings();

            if (_isOpen) {
                // Only a running extension is told its settings changed; a closed one reads them
                // when it next opens.
                _extension.SettingsUpdated();
            }

            // The extension's name is HTML-encoded, and the second argument is its show page path.
            return new HtmlContent(string.Format("<h2>Saving {0}...</h2>", HttpUtility.HtmlEncode(_info.Name)), string.Format("/extension/{0}/show", Guid), HtmlContent.HttpStatusCodes.Success);
        }

        private string mgmtIcon(int size) {
            // The icon is greyed by a CSS class when the extension isn't open; IconPath goes into
            // the URL as given.
            return string.Format("<img{2} src='/imx/{0}' width='{1}' height='{1}'>", _info.IconPath, size, _isOpen ? "" : " class='grey'");
        }

        private string mgmtStatus {
            get {
                // Disabled is checked before failure, so an extension that is disabled and closed
                // shows "Disabled" rather than an error.
                if (!Enabled) {
                    return "<b>Disabled</b><br>";
                }
                if (!_isOpen) {
                    // The error text is HTML-encoded because it may come from an exception
                    // message.
                    return "<b><font class='bad'>Failed to start: " + HttpUtility.HtmlEncode(_lastError) + "</font></b><br>";
                }
                return "";
            }
        }

        private string mgmtOptions {
            get {
                StringBuilder sb = new StringBuilder();
                // Exactly one of Enable or Disable is offered, the opposite of the current start
                // mode.
                if (Enabled) {
                    sb.AppendFormat("[ <a href='/extension/{0}/disable'>Disable</a> ]", Guid);
                }
                else {
                    sb.AppendFormat("[ <a href='/extension/{0}/enable'>Enable</a> ]", Guid);
                }
                if (IsConfigurable) {
                    sb.AppendFormat(" [ <a href='/extension/{0}/configure'>Configure</a> ]", Guid);
                }
                sb.Append("<br>");
                return sb.ToString();
            }
        }

        public string MgmtSummary {
            get {
                StringBuilder sb = new StringBuilder();
                // Icon and name form one link to the show page; the second cell holds description,
                // status and options.
                sb.AppendFormat("<tr><td class='topc'><a href='/extension/{0}/show'>{1}<br>{2}</a></td><td class='top'>", Guid, mgmtIcon(48), HttpUtility.HtmlEncode(_info.Name));
                if (!string.IsNullOrEmpty(_info.Description)) {
                    sb.Append(HttpUtility.HtmlEncode(_info.Description));
                }
                sb.AppendFormat("<br>{0}{1}", mgmtStatus, mgmtOptions);
                sb.Append("</td></tr>");
                return sb.ToString();
            }
        }

        private string mgmtSettings {
            get {
                if (_info.Settings == null || _info.Settings.Count == 0) {
                    return "";
                }

                StringBuilder sb = new StringBuilder();
                sb.Append("<table width='90%'><tr><th colspan='2'>Settings</th></tr>");
                sb.AppendFormat("<form action='/extension/{0}/save'>", Guid);
                foreach (Extension.ExtensionSetting s in _info.Settings) {
                    string value = "";
                    // The stored value is used when present, otherwise the setting's default.
                    if (!_settingsPack.CustomSettings.TryGetValue(s.Name, out value)) {
                        value = s.DefaultValue;
                    }

                    switch (s.Type) {
                        case Extension.ExtensionSettingType.Checkbox:
                            // A checkbox is ticked for "1" or for "true" in any letter case.
                            sb.Append(HtmlHelpers.Mk2.Checkbox(s.Name, s.Label, value == "1" || value.ToLower() == "true", s.Hint));
                            break;

                        case Extension.ExtensionSettingType.List:
                            sb.Append(HtmlHelpers.Mk2.List(s.Name, s.Label, s.Data, value, s.Hint));
                            break;

                        case Extension.ExtensionSettingType.Number:
                            int n = 0;
                            // A value that isn't an integer shows as 0, since TryParse leaves n at
                            // 0 on failure.
                            int.TryParse(value, out n);
                            sb.Append(HtmlHelpers.Mk2.Number(s.Name, s.Label, n, s.Hint, 10));
                            break;

                        case Extension.ExtensionSettingType.Password:
                            sb.Append(HtmlHelpers.Mk2.Password(s.Name, s.Label, value, s.Hint, 10));
                            break;

                        default:
                            sb.Append(HtmlHelpers.Mk2.Text(s.Name, s.Label, value, s.Hint, 10));
                            break;
                    }
                }
                sb.Append(HtmlHelpers.Mk2.SaveButton);
                sb.Append("</form></table>");
                return sb.ToString();
            }
        }

        public HtmlContent MgmtInfoPage {
            get {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("<h2>{0}<br>{1}</h2>", mgmtIcon(64), HttpUtility.HtmlEncode(_info.Name));
                sb.Append("<center><table width='90%'>");
                sb.Append(HtmlHelpers.Mk2.Info("", HttpUtility.HtmlEncode(_info.Description), ""));
                if (_info.VersionInfo != null) {
                    sb.Append(HtmlHelpers.Mk2.Info("Version", _info.VersionInfo.ToString(), ""));
                }
                // Date is always listed, unlike Version, Support and Contact, which are skipped
                // when missing.
                sb.Append(HtmlHelpers.Mk2.Info("Date", _info.Date.ToString("d MMM yyyy"), ""));
                sb.Append(HtmlHelpers.Mk2.Info("Author", HttpUtility.HtmlEncode(_info.Author), ""));
                sb.Append(HtmlHelpers.Mk2.Info("Copyright", HttpUtility.HtmlEncode(_info.Copyright), ""));
                if (!string.IsNullOrEmpty(_info.SupportURL)) {
                    sb.Append(HtmlHelpers.Mk2.Info("Support", HttpUtility.HtmlEncode(_info.SupportURL), ""));
                }
                if (!string.IsNullOrEmpty(_info.SupportContact)) {
                    sb.Append(HtmlHelpers.Mk2.Info("Contact", HttpUtility.HtmlEncode(_info.SupportContact), ""));
                }
                sb.Append(HtmlHelpers.Mk2.Info("AppId", HttpUtility.HtmlEncode(_info.AppId), ""));
                // When running the status reads "Running"; otherwise it is the Disabled or failure
                // text.
                sb.Append(HtmlHelpers.Mk2.Info("Status", _isOpen ? "Running" : mgmtStatus, ""));
                sb.Append(HtmlHelpers.Mk2.Info("", mgmtOptions, ""));
                // The events link appears only when registration produced an app.
                if (_app != null) {
                    sb.Append(HtmlHelpers.Mk2.Info("", string.Format("<a href='/app/{0}/show'>Events and notifications...</a>", _app.guid), ""));
                }
                sb.Append("</table>");
                // The settings form follows the info table and is empty when nothing is declared.
                sb.Append(mgmtSettings);
                sb.Append("</center>");
                return new HtmlContent(sb.ToString(), "", HtmlContent.HttpStatusCodes.Success);
            }
        }
    }
}
