/*
 * Serves the settings pages of the management web console, applies the changes posted back from
 * them, and reads a few password and legacy values from an INI file. GetSettingsPage routes a
 * request path either to getSettingSubPage, which wraps HTML from one of the get*Page builders,
 * or, for update paths, to a handler. That handler writes the query values into the shared
 * SnarlGlobals.MasterSettings.Config objects and then persists them with
 * SnarlGlobals.WriteSettings. INI values are read through GetValue, which falls back to a defaults
 * table, and written through _setValue. Field names in each form must match the keys its update
 * handler looks for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Melon;

namespace Snarl50
{
    public class GlobalSettings
    {
        /// <summary>
        /// INI file behind GetValue and _setValue; every read and write here uses its "general"
        /// section.
        /// </summary>
        private IniFile _config;
        /// <summary>
        /// Fallback values for GetValue when a key is not in the INI file. All values are strings,
        /// with booleans stored as "1" or "0".
        /// </summary>
        private Dictionary<string, string> _defaults;

        public GlobalSettings()
        {
            // The path is relative to the process's current working directory, not the
            // executable's folder, so starting the program from another directory points at a
            // different settings.rc.
            _config = new IniFile(
                System.IO.Directory.GetCurrentDirectory() + @"\etc\settings.rc");

            _defaults = new Dictionary<string, string>();
            // Keys missing from this table, such as require_password, network_password,
            // win32_password and show_missed_notifications, make GetValue return "" when the INI
            // file lacks them.
            _defaults.Add("show_msg_on_start", "1");
            _defaults.Add("run_on_logon", "1");
            _defaults.Add("log_only", "0");
            // Stored as a numeric string; callers that need a number must parse it themselves.
            _defaults.Add("duplicates_quantum", "2000");
            _defaults.Add("notify_on_first_register", "0");
            _defaults.Add("do_not_disturb", "0");
            _defaults.Add("auto_sticky_on_screensaver", "1");
            _defaults.Add("allow_admin_server_on_all", "0");

            _defaults.Add("only_allow_secure_apps", "0");
            _defaults.Add("apps_must_register", "0");
            _defaults.Add("auto_detect_url", "0");
            _defaults.Add("no_callback_urls", "0");
            _defaults.Add("block_null_pid", "0");
            _defaults.Add("block_dos_attempt", "1");
            _defaults.Add("ignore_style_requests", "0");
            _defaults.Add("ignore_no_log", "0");

        }

        public bool OnlyAllowSecureApps
        {
            // Reads the in-memory master config rather than the INI file, so the
            // only_allow_secure_apps default below does not affect this property.
            get { return SnarlGlobals.MasterSettings.Config.Security.OnlyAllowSecureApps; }
        }

        public bool RequireNetworkPassword
        {
            // Only the exact string "1" counts as true; any other stored value, or an absent key,
            // gives false.
            get { return (this.GetValue("require_password") == "1"); }
        }

        /// <summary>
        /// Raw protected value as stored in the INI file; it is "" when the key is absent because
        /// it has no default.
        /// </summary>
        private string win32password
        {
            get { return this.GetValue("win32_password"); }
        }

        public bool IsWin32TransportSecured
        {
            // Treats any non-empty stored value as secured, without checking that it can be
            // unprotected.
            get { return win32password != ""; }
        }

        /// <summary>
        /// Returns the unprotected password, or "" when none is stored. The empty check keeps
        /// UnprotectString from being called on an empty value.
        /// </summary>
        public string Win32TransportPassword
        {
            get
            {
                string p = win32password;
                if (p != "") p = Melon.Crypto.CryptoHelpers.UnprotectString(p);
                return p;
            }
        }

        /// <summary>
        /// Expects the stored value to split on '.' into exactly two parts, which go to
        /// UnprotectString as two arguments. Anything else, including "" or a value with a second
        /// dot, makes this return "".
        /// </summary>
        public string DecryptedNetworkPassword
        {
            get
            {
                var encandsalt = this.GetValue("network_password").Split('.');
                if (2 == encandsalt.Length)
                {
                    return Melon.Crypto.CryptoHelpers.UnprotectString(encandsalt[0], encandsalt[1]);
                }
                return "";
            }
        }

        public bool IsNetworkPasswordRequired
        {
            get
            {
                // Both conditions must hold: a stored password and require_password set to "1".
                // After PrivateChangePassword("") the password stays stored, but this returns
                // false because require_password is "0".
                return ((this.GetValue("network_password") != "") && RequireNetworkPassword);
            }
        }

        /// <summary>
        /// Returns the raw string; there is no default entry, so an unset value comes back as "".
        /// </summary>
        public string ReturnMode
        {
            get { return this.GetValue("show_missed_notifications"); }
        }

        /// <summary>
        /// An empty string turns password checking off without deleting the stored password. Any
        /// other value turns checking on and stores the text, which _setValue protects before
        /// writing. Either way a system notification reports the new state.
        /// </summary>
        public void PrivateChangePassword(string plainText)
        {
            if (plainText == "")
            {
                _setValue("require_password", "0");
                SnarlGlobals.DoSnarlNotification("Password test", "Password disabled", "!system-info", "", "");
            }
            else
            {
                _setValue("require_password", "1");
                // Passes plain text; the network_password case in _setValue protects it before it
                // reaches the file.
                _setValue("network_password", plainText);
                SnarlGlobals.DoSnarlNotification("Password test", "Password enabled", "!system-info", "", "");
            }

        } // end PrivateChangePassword

        /// <summary>
        /// Lookup order is the INI "general" section, then _defaults, then "". For example,
        /// "duplicates_quantum" with no INI entry returns "2000", and an unknown key returns "".
        /// </summary>
        public string GetValue(string name)
        {

            if (_config.KeyExists(name, "general"))
            {
                return _config.Read(name, "general");
            }
 

            if (_defaults.ContainsKey(name))
            {
                return _defaults[name];
            }
            return "";
        }

        /// <summary>
        /// Every key goes to the "general" section. Only network_password is protected before
        /// writing; all other values are written as given.
        /// </summary>
        private void _setValue(string name, string value)
        {
            switch (name)
            {
                case "network_password":
                    // When the value equals this one fixed literal, nothing is written and the
                    // previously stored password stays as it was.
                    if (value != "InTheJungleTheMightyJungle")
                    {
                        _config.Write(name, Melon.Crypto.CryptoHelpers.ProtectString(value), "general");
                    }
                    break;

                default:
                    _config.Write(name, value, "general");
                    break;
            }
        }

        /// <summary>
        /// Sets members of one Config section by name from a query string such as
        /// "?d.StickyNotifications=1&amp;d.Sound=beep". The part before the first dot is dropped
        /// and the rest must name a member of the section object. Each member's JSON token type
        /// picks how its value is converted, then all settings are saved once at the end.
        /// </summary>
        private void update(string pageName, string queryString)
        {
            queryString = queryString.TrimStart('?');
            string[] entries = queryString.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
            // An empty or "?"-only query returns here without saving anything.
            if (0 == entries.Length) return;

            object o = null;
            switch (pageName)
            {
                case "display": o = SnarlGlobals.MasterSettings.Config.Display; break;
                case "general": o = SnarlGlobals.MasterSettings.Config.General; break;
                case "network": o = SnarlGlobals.MasterSettings.Config.Network; break;
                case "presence": o = SnarlGlobals.MasterSettings.Config.Presence; break;
            }

            // Page names other than the four listed return here without saving.
            if (null == o) return;

            // The section is serialised only to learn each member's type and current value;
            // changes are made on o itself, not on this JSON copy.
            var jo = Newtonsoft.Json.Linq.JObject.FromObject(o);

            foreach (var entry in entries)
            {
                var kvp = Lists.SplitEntry(entry, '=');
                // The count of 2 keeps any later dots in the member name; "p.IdleMinutes" gives {
                // "p", "IdleMinutes" }.
                var keyParts = kvp.Key.Split(new char[] { '.' }, 2);

                var jm = jo[keyParts[1]];

                switch (jm.Type)
                {
                    case Newtonsoft.Json.Linq.JTokenType.Boolean:
                        Goodies.SetObjectMember<bool>(o, keyParts[1], Goodies.StringToBool(kvp.Value)); 
                        break;

                    case Newtonsoft.Json.Linq.JTokenType.Integer:
                        // The member's current integer value is passed as the second argument to
                        // StringToNumber.
                        Goodies.SetObjectMember<int>(o, keyParts[1], Goodies.StringToNumber(kvp.Value, (int)jm));
                        break;

                    case Newtonsoft.Json.Linq.JTokenType.String:
                        // String values are URL-decoded here, so a sound path posted as
                        // "C%3A%5Cx.wav" is stored as "C:\x.wav".
                        Goodies.SetObjectMember<string>(o, keyParts[1], System.Web.HttpUtility.UrlDecode(kvp.Value));
                        break;

                    // Members of any other token type, such as arrays, objects or floats, are left
                    // unchanged.
                    default: 
                        break;
                }
            }
            SnarlGlobals.WriteSettings();
        }

        /// <summary>
        /// path[0] is taken to be the "settings" segment. With one segment or an unrecognised
        /// second segment, the response redirects to /settings/general.
        /// </summary>
        public HtmlContent GetSettingsPage(string[] path)
        {
            var response = new HtmlContent("<h2>Redirecting...</h2>", "/settings/general", HtmlContent.HttpStatusCodes.Success);

            if (1 < path.Length)
            {
                switch (path[1])
                {
                    case "admin":
                    case "display":
                    case "osd":
                    case "general":
                    case "network":
                    case "presence":
                    case "security":
                        response = getSettingSubPage(path[1]);
                        break;

                    case "update":
                        if (2 < path.Length)
                        {
                            // The page name and query travel together in the third segment.
                            // "display?d.Sound=beep" gives page "display" and query
                            // "d.Sound=beep", and with no '?' the query is "".
                            var pageAndQuery = path[2].Split(new char[] { '?' }, 2);

                            string page = pageAndQuery[0];
                            string queryString = pageAndQuery.Length > 1 ? pageAndQuery[1] : "";

                            // Default reply for a save: it redirects back to the page that was
                            // edited. Cases that return their own response replace it.
                            response = new HtmlContent("<h2>Saving settings...</h2>", "/settings/" + page, HtmlContent.HttpStatusCodes.Success);

                            switch (page)
                            {
                                case "display":
                                case "presence":
                                    update(page, queryString);
                                    break;

                                case "network":
                                    update(page, queryString);
                                    // The new discovery flag is pushed to the network roster right
                                    // away, because update() only changes the stored config.
                                    SnarlGlobals.NetworkRoster.SetServiceDiscovery(SnarlGlobals.MasterSettings.Config.Network.AllowServiceDiscovery);
                                    break;

                                case "general":
                                    // General, admin and security use explicit key switches
                                    // instead of update(), so their form fields carry no prefix.
                                    response = updateGeneralSettings(
                                        Melon.WebHttpUtility.GetQueryParams(queryString));
                                    break;

                                case "admin":
                                    response = updateAdminSettings(
                                        Melon.WebHttpUtility.GetQueryParams(queryString));
                                    break;

                                case "security":
                                    response = updateSecuritySettings(
                                        Melon.WebHttpUtility.GetQueryParams(queryString));
                                    break;

                                case "osd":

                                    // The OSD query goes to the notification roster unparsed, and
                                    // the default "Saving settings" redirect is kept.
                                    SnarlGlobals.NotificationRoster.GuiUpdateOSD(queryString);
                                    break;

                                case "osdpreset":
                                    response = SnarlGlobals.NotificationRoster.GuiSelectPreset(queryString);
                                    break;
                                
                                default:
                                    response = ManagementServer.ErrorResponse(AdminServerErrors.InvalidQuery, "", "");
                                    break;
                            }
                        }
                        else
                            response = ManagementServer.ErrorResponse(AdminServerErrors.InvalidQuery, "", "");
                        break;
                }
            }

            return response;
        }

        /// <summary>
        /// Refuses the whole request when the environment hides the security page, so a hand-built
        /// update URL cannot change these settings either. Unknown keys are ignored, and settings
        /// are written once even if nothing matched.
        /// </summary>
        private HtmlContent updateSecuritySettings(Dictionary<string, string> values)
        {
            if (SnarlGlobals.Env.Admin.HideSecurityPage) return ManagementServer.ErrorResponse(AdminServerErrors.NotAuthorised);
            foreach (var p in values)
            {
                switch (p.Key)
                {
                    case "apps_must_register":
                        SnarlGlobals.MasterSettings.Config.Security.AppsMustRegister = Goodies.StringToBool(p.Value);
                        break;
                    case "only_allow_secure_apps":
                        SnarlGlobals.MasterSettings.Config.Security.OnlyAllowSecureApps = Goodies.StringToBool(p.Value);
                        break;
                    case "no_callback_urls":
                        SnarlGlobals.MasterSettings.Config.Security.NoCallbackUrls = Goodies.StringToBool(p.Value);
                        break;
                    case "ignore_style_requests":
                        SnarlGlobals.MasterSettings.Config.Security.IgnoreStyleRequests = Goodies.StringToBool(p.Value);
                        break;
                    case "ignore_no_log":
                        SnarlGlobals.MasterSettings.Config.Security.IgnoreDoNotLog = Goodies.StringToBool(p.Value);
                        break;
                }
            }
            SnarlGlobals.WriteSettings();
            return ManagementServer.SavingSettingsResponse("/settings/security");
        }

        /// <summary>
        /// Keys must match the field names used in getGeneralPage; unknown keys are ignored, and
        /// settings are written once after the loop.
        /// </summary>
        private HtmlContent updateGeneralSettings(Dictionary<string, string> values)
        {
            foreach (var p in values)
            {
                switch (p.Key)
                {
                    case "ShowWelcomeMessageOnStart":
                        SnarlGlobals.MasterSettings.Config.General.ShowWelcomeMessageOnStart = Goodies.StringToBool(p.Value);
                        break;

                    case "AutoUpdate":
                        SnarlGlobals.MasterSettings.Config.General.AutoUpdate = Goodies.StringToBool(p.Value);
                        break;

                    case "AllowRightClicks":
                        SnarlGlobals.MasterSettings.Config.General.AllowRightClicks = Goodies.StringToBool(p.Value);
                        break;

                    case "LogOnly":
                        SnarlGlobals.MasterSettings.Config.General.LogOnly = Goodies.StringToBool(p.Value);
                        break;

                    case "RegularGarbageCollection":
                        SnarlGlobals.MasterSettings.Config.General.RegularGarbageCollection = Goodies.StringToBool(p.Value);
                        break;

                }
            }
            SnarlGlobals.WriteSettings();
            return ManagementServer.SavingSettingsResponse("/settings/general");
        }

        /// <summary>
        /// Unlike the other handlers, nothing is saved after the loop. UseFancyFont saves on its
        /// own, and the port is handed to ChangeAdminServerPort.
        /// </summary>
        private HtmlContent updateAdminSettings(Dictionary<string, string> values)
        {
            var response = ManagementServer.SavingSettingsResponse("/settings/admin");

            foreach (var p in values)
            {
                switch (p.Key)
                {
                    case "UseFancyFont":
                        SnarlGlobals.MasterSettings.Config.Admin.UseFancyFont = Goodies.StringToBool(p.Value);
                        SnarlGlobals.WriteSettings();
                        break;

                    case "AdminServerPort":

                        // A value that does not parse is given 0 as the second argument, which the
                        // range check below then rejects.
                        var port = Goodies.StringToNumber(p.Value, 0);

                        // Only 1–65535 is accepted. For example, "70000" turns the response into
                        // an error, but the loop still goes on and applies any other keys in the
                        // same request.
                        if (port < 1 || port > 65535)
                        {
                            response = ManagementServer.ErrorResponse(AdminServerErrors.InvalidQuery, "The port number entered is invalid.", "");
                        }
                        else
                        {
                            SnarlGlobals.ChangeAdminServerPort(port);
                        }
                        break;
                }
            }
            return response;
        }

        private HtmlContent getSettingSubPage(string name)
        {
            // Checked before building any markup, so a hidden security page cannot be viewed by
            // typing its URL.
            if (name == "security" && SnarlGlobals.Env.Admin.HideSecurityPage) return ManagementServer.ErrorResponse(AdminServerErrors.NotAuthorised);

            var title = "";
            var content = "";

            switch (name)
            {
                case "admin":
                    title = "Management Server";
                    content = this.getAdminPage();
                    break;

                case "display":
                    title = "Notification";
                    content = this.getNotificationPage();
                    break;

                case "osd":
                    title = "OSD";
                    content = SnarlGlobals.NotificationRoster.GuiOSDPage();
                    break;

                case "general":
                    title = "General";
                    content = this.getGeneralPage();
                    break;

                case "network":
                    title = "Network";
                    content = this.getNetworkPage();
                    break;

                case "presence":
                    title = "Presence";
                    content = this.getPresencePage();
                    break;

                case "security":
                    title = "Security";
                    content = this.getSecurityPage();
                    break;
            }

            // The page builders in this class open a table and a form and leave both open. This
            // trailing markup adds the Save button and closes them, so each builder must leave its
            // markup unclosed.
            var template = new StringBuilder();
            template.AppendFormat("<h2>{0} Settings</h2><center>", title);
            template.Append(content);
            template.Append("<tr><td class='b'><input type='submit' value='Save'></th></tr></form></table></center>");
            return new HtmlContent(template.ToString(), "", HtmlContent.HttpStatusCodes.Success);
        }

        private string getPresencePage()
        {
            var markup = new StringBuilder();

            // The form posts to /settings/update/presence, which GetSettingsPage hands to
            // update(). The "p." prefix on each field name is stripped there to find the Presence
            // member.
            markup.Append("<table><form action='/settings/update/presence'>");

            markup.Append("<tr><th>Assume I'm away...</th></tr>");

            markup.Append(HtmlHelpers.Mk2.Number("p.IdleMinutes", "After the following minutes inactivity",
                SnarlGlobals.MasterSettings.Config.Presence.IdleMinutes, "Enter a number between 1 and 30, or zero to ignore any inactivity", 10));

            markup.Append(HtmlHelpers.Mk2.Checkbox("p.AwayWhenComputerLocked", "When the computer is locked",
                SnarlGlobals.MasterSettings.Config.Presence.AwayWhenComputerLocked, ""));

            markup.Append(HtmlHelpers.Mk2.Checkbox("p.AwayWhenScreensaverRunning", "When the screensaver starts",
                SnarlGlobals.MasterSettings.Config.Presence.AwayWhenScreensaverRunning, ""));

            // List options use "Label=value" pairs separated by '|'; the part after '=' is what
            // gets saved into AwayMode.
            markup.Append(HtmlHelpers.Mk2.List("p.AwayMode", "While I'm away:",
                "Display normally=normal|Log as missed=log_missed|Display sticky=sticky|Discard notification=discard|Make high priority=bump",
                        SnarlGlobals.MasterSettings.Config.Presence.AwayMode, ""));

            markup.Append("<tr><th>Assume I'm busy...</th></tr>");

            markup.Append(HtmlHelpers.Mk2.Checkbox("p.BusyWhenFullScreenAppRunning", "When the foreground application is fullscreen",
                SnarlGlobals.MasterSettings.Config.Presence.BusyWhenFullScreenAppRunning, ""));

            markup.Append(HtmlHelpers.Mk2.List("p.BusyMode", "While I'm busy:",
                "Display normally=normal|Log as missed=log_missed|Display sticky=sticky|Discard notification=discard|Make high priority=bump",
                        SnarlGlobals.MasterSettings.Config.Presence.BusyMode, ""));

            markup.Append("<tr><th>When I'm back...</th></tr>");
            markup.Append(HtmlHelpers.Mk2.List("p.IfMissedNotifications", "And there are missed notifications:",
                "Do nothing=nothing|Tell me=notify|Show missed notifications=show",
                        SnarlGlobals.MasterSettings.Config.Presence.IfMissedNotifications, ""));
            return markup.ToString();
        }

        private string getAdminPage()
        {
            var markup = new StringBuilder();

            // Posts to updateAdminSettings, whose switch looks for the bare field names
            // AdminServerPort and UseFancyFont.
            markup.Append("<table><form action='/settings/update/admin'>");

            markup.Append("<tr><th colspan='2'><b>General</b></th></tr>");

            // The field shows the MgmtServerPort value, but it is submitted as AdminServerPort,
            // which is the key updateAdminSettings checks.
            markup.Append(HtmlHelpers.Mk2.Number("AdminServerPort", "Management console port", SnarlGlobals.MasterSettings.Config.Admin.MgmtServerPort,
                "<font class='bad'>IMPORTANT: Changing the management port will cause temporary loss of access to this console.  You can reconnect by altering the URL to include the new port, or you can re-launch the console by right-clicking the Snarl tray icon and selecting the 'Settings...' option.</font>", 8));


            markup.Append(HtmlHelpers.Mk2.Checkbox("UseFancyFont", "Use custom font", SnarlGlobals.MasterSettings.Config.Admin.UseFancyFont, ""));

            return markup.ToString();
        }

        private string getGeneralPage()
        {
            var markup = new StringBuilder();

            // Posts to updateGeneralSettings, so each checkbox name must match one of its case
            // labels exactly.
            markup.Append("<table width='90%'><form action='/settings/update/general'>");

            markup.Append("<tr><th><b>Launch Options</b></th></tr>");

            markup.Append(HtmlHelpers.Mk2.Checkbox("ShowWelcomeMessageOnStart", "Show Welcome Message on startup?",
                SnarlGlobals.MasterSettings.Config.General.ShowWelcomeMessageOnStart, ""));

            markup.Append(HtmlHelpers.Mk2.Checkbox("AutoUpdate", "Check for updates on launch?",
                SnarlGlobals.MasterSettings.Config.General.AutoUpdate, ""));


            markup.Append("<tr><th><b>Legacy Support</b></th></tr>");

            markup.Append(HtmlHelpers.Mk2.Checkbox("AllowRightClicks", "Allow notification right- and middle-clicks?",
                SnarlGlobals.MasterSettings.Config.General.AllowRightClicks, "This only applies to notifications created using the V42 API; notifications created using a previous version of the API always receive these events."));

            markup.Append("<tr><th><b>Miscellaneous</b></th></tr>");

            markup.Append(HtmlHelpers.Mk2.Checkbox("LogOnly", "Log only (don't display)?",
                SnarlGlobals.MasterSettings.Config.General.LogOnly, ""));

            markup.Append(HtmlHelpers.Mk2.Checkbox("RegularGarbageCollection", "Periodically unregister orphaned applications?",
                SnarlGlobals.MasterSettings.Config.General.RegularGarbageCollection, ""));


            return markup.ToString();
        }

        private string getNetworkPage()
        {
            var markup = new StringBuilder();

            // Saved through update() on the Network section, after which GetSettingsPage reapplies
            // service discovery.
            markup.Append("<table><form action='/settings/update/network'>");

            markup.Append("<tr><th>General</th></tr>");
            markup.Append(HtmlHelpers.Mk2.Checkbox("n.AllowServiceDiscovery", "Respond to service discovery requests?",
                SnarlGlobals.MasterSettings.Config.Network.AllowServiceDiscovery, "You can hide specific transports from service discovery on the Network Management page."));

            return markup.ToString();
        }

        private string getNotificationPage()
        {
            var markup = new StringBuilder();

            // The form posts to the "display" page name, which update() maps to Config.Display.
            // The "d." prefix is dropped there.
            markup.Append("<table><form action='/settings/update/display'>");

            markup.Append("<tr><th>General</th></tr>");
            markup.Append(HtmlHelpers.Mk2.Checkbox("d.StickyNotifications", "Sticky notifications?",
                SnarlGlobals.MasterSettings.Config.Display.StickyNotifications, "You can also quickly enable and disable sticky notifications by right-clicking the Snarl icon in the tray."));

            markup.Append("<tr><th>Sounds</th></tr>");
            markup.Append(HtmlHelpers.Mk2.List("d.Sound", "Sound", getSystemSoundList(),
                SnarlGlobals.MasterSettings.Config.Display.Sound, ""));
            markup.Append(HtmlHelpers.Mk2.Text("d.CustomSound", "Custom Sound",
                SnarlGlobals.MasterSettings.Config.Display.CustomSound, "Enter the path to the sound to play.", 10));

            return markup.ToString();
        }

        /// <summary>
        /// Returns a fixed option list in the same "Label=value|..." format that Mk2.List takes;
        /// the values are what Display.Sound stores.
        /// </summary>
        private string getSystemSoundList()
        {
            var l = new StringBuilder();

            l.Append("None=none|Asterisk=asterisk|Exclamation=exclamation|Hand=hand|Question=question|Beep=beep|Other...=other");

            return l.ToString();
        }

        private string getSecurityPage()
        {
            var markup = new StringBuilder();

            // Field names here are snake_case to match the case labels in updateSecuritySettings
            // rather than the Security member names.
            markup.Append("<table width='90%'><form action='/settings/update/security'>");

            markup.Append("<tr><th>General</th></tr>");


            markup.Append(HtmlHelpers.Mk2.Checkbox("apps_must_register", "Applications must register before creating notifications?",
                SnarlGlobals.MasterSettings.Config.Security.AppsMustRegister,
                ("Snarl usually allows applications to create notifications without first registering, however this can make it easy for rogue applications to generate spurious notifications.  Enabling this feature requires all applications to register before they can generate notifications.")));

            markup.Append(HtmlHelpers.Mk2.Checkbox("only_allow_secure_apps", "Only allow password-protected applications?",
                SnarlGlobals.MasterSettings.Config.Security.OnlyAllowSecureApps,
                "Applications can provide a password when registering with Snarl which makes it harder for rogue applications to generate notifications by spoofing a legitimate application.  Note that enabling this setting will prevent existing non-password protected applications from registering."));

            markup.Append(HtmlHelpers.Mk2.Checkbox("no_callback_urls", "Prevent URLs being used as the default callback?",
                SnarlGlobals.MasterSettings.Config.Security.NoCallbackUrls,
                "Malcious applications may include URLs which will direct you to compromised websites.  Enabling this features ignores any URLs supplied as callbacks."));

            markup.Append(HtmlHelpers.Mk2.Checkbox("ignore_style_requests", "Ignore requests for specific styles?",
                SnarlGlobals.MasterSettings.Config.Security.IgnoreStyleRequests, ""));
            markup.Append(HtmlHelpers.Mk2.Checkbox("ignore_no_log", "Ignore requests to not log a notification?",
                SnarlGlobals.MasterSettings.Config.Security.IgnoreDoNotLog,
                "Applications can request that a notification is not logged as missed (for example, a notification may be time-sensitive).  Enabling this setting causes Snarl to record all notifications irrespective of this setting."));

            return markup.ToString();
        }
    }
}
