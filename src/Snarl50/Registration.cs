/*
 * Keeps one registered sender's state: a persisted settings pack plus runtime data such as its
 * token, reply window and config details, and builds the management pages for it. A registration
 * is either loaded from an existing settings pack at startup or created from a request, which adds
 * a fresh pack to the master settings. Re-registrations go through UpdateRegistrationInfo, which
 * hands out a token and merges in new content and events. Event changes, mute state and deletions
 * are written back through SnarlGlobals.WriteSettings. Notifications are routed to an Event, with
 * the default "*" event always kept at index 0 of the event list. Feature checks, shortcuts,
 * diagnostics and quit requests query the application over XBus.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

using System.Windows.Forms;

using SnarlShared;
using Melon;
using Melon.Crypto;

using SnarlSupport;

using Snarl50;
using Snarl50.Objects;

using Newtonsoft.Json;
using syvodex.Snarl.AppSettings;
using syvodex.XBus.Shared;
using Snarl50.XBus;

namespace Snarl50
{
    public class Registration
    {
        #region internal class SupportedFeatures
        /// <summary>
        /// Target type for the JSON that comes back from the "snarl:supported_features" XBus
        /// request; only the Features list is read, by Supports.
        /// </summary>
        private class SupportedFeatures
        {
            public List<string> Features = new List<string>();
        }
        #endregion

        #region Private data
        /// <summary>
        /// Zero means inactive; UpdateRegistrationInfo fills it from the roster once, and
        /// ClearToken resets it to zero.
        /// </summary>
        private int _token;
        private bool _protected;
        private string _resolvedDnsName = "";
        /// <summary>
        /// Metadata from the most recent registration, replaced as a whole on every update;
        /// ReplyTo, ReplyWith and SenderPid are read from it.
        /// </summary>
        private Snarl50.Objects.RegistrationMetadata _meta;
        /// <summary>
        /// Lazily filled cache for Supports; it stays null until a supported-features reply parses,
        /// so a failed query is retried on the next call.
        /// </summary>
        private Registration.SupportedFeatures _features;
        private List<Event> _events = new List<Event>();

        /// <summary>
        /// Persisted backing store for this registration; most public properties read straight
        /// through to it, so a change here survives a restart once WriteSettings runs.
        /// </summary>
        private SnarlShared.AppSettingsPack _settingsPack;
        // extra server-based information
        private int _configWindow;
        /// <summary>
        /// Set only from a non-null ConfigurationUrl in a registration; together with _configWindow
        /// it decides IsConfigurable.
        /// </summary>
        private string _configUrl = "";
        private string _configTool = "";
        private string _protocol = "";
        private bool _echoToSamePort;
        /// <summary>
        /// Overwritten on every registration update, even with zero when the content carries no
        /// reply port.
        /// </summary>
        private int _replyPort;
        #endregion

        #region Public variables
        public int Flags;
        public bool IsNew;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor taking an AppSettingsPack
        /// </summary>
        /// <param name="settingsPack"></param>
        public Registration(AppSettingsPack settingsPack)
        {
            // Loading path for a registration that already exists in saved settings; the token
            // stays zero, so IsActive is false until the application registers again.
            _settingsPack = settingsPack;

            // An empty metadata object, so ReplyTo and ReplyWith read as their defaults until a
            // real registration arrives.
            _meta = new RegistrationMetadata();

            // Rebuilds the runtime event list from the saved packs; packs with no Id are skipped
            // and do not appear in _events.
            foreach (EventSettingsPack e in _settingsPack.Events)
            {
                if (!string.IsNullOrEmpty(e.Id))
                    _events.Add(new Event(this, e));
            }

            // Must run after the loop, so that a saved "*" event is moved to the head of the list
            // instead of being duplicated.
            checkDefaultEvent();

            if (_settingsPack.Defaults == null)
                _settingsPack.Defaults = new OxideNotificationContent();

            // Called on both the existing and the newly created Defaults, so the runtime form of
            // the default notification content is rebuilt after loading.
            _settingsPack.Defaults.Rebuild();

        }

        /// <summary>
        /// Constructor - sets up the object and registers a new Settings object
        /// </summary>
        /// <param name="type"></param>
        /// <param name="content"></param>
        /// <param name="meta"></param>
        public Registration(RegistrationTypes type, OxideRegistrationContent content, RegistrationMetadata meta)
        {
            // Creation path for a first-time registration: a new pack with a random GUID is added
            // to the master settings before any field is set, so every later write, including the
            // one inside checkDefaultEvent, persists it.
            _settingsPack = new AppSettingsPack(Guid.NewGuid().ToString());
            SnarlGlobals.MasterSettings.Registrations.Add(_settingsPack);

            // Stored as the numeric enum value in string form, e.g. "1"; the Type property parses
            // it back.
            _settingsPack.Type = ((int)type).ToString();

            _settingsPack.Signature = meta.AppId;

            _settingsPack.Registered = DateTime.Now;

            // The password is kept only in protected form; the Password property unprotects it on
            // every read.
            if (!String.IsNullOrEmpty(meta.Password))
                _settingsPack.Password = CryptoHelpers.ProtectString(meta.Password);

            // New registrations start unmuted; the user can change this through SetAuthorised.
            _settingsPack.Authorised = true;

            if (_settingsPack.Defaults == null)
                _settingsPack.Defaults = new OxideNotificationContent();

            // _events is still empty in this constructor, so this call always creates and saves a
            // new "*" event.
            checkDefaultEvent();

            // Fills in the token, metadata, title, icons and events from the request; this also
            // performs the final settings write.
            UpdateRegistrationInfo(content, meta);
        }

        /// <summary>
        /// Constructor, creates a new Settings object and assigns registration data to the object.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="request"></param>
        public Registration(RegistrationTypes type, Request request) : this(type, new OxideRegistrationContent(request), new RegistrationMetadata(request))
        {
        }
        #endregion

        #region checkDefaultEvent
        /// <summary>
        /// Makes sure the default event exists and sits at the head of the event list.
        /// </summary>
        private void checkDefaultEvent()
        {
            // Keeps the rule that the default event is the first item in _events; GetEvent("*")
            // returns _events[0] without searching and depends on it.
            Event e = _events.Find(r => r.Id == "*");

            // No default event yet: a new "*" pack is added to the saved events and written to
            // disk at once, then wrapped in an Event.
            if (e == null)
            {
                EventSettingsPack esp = new EventSettingsPack("*");
                _settingsPack.Events.Add(esp);
                SnarlGlobals.WriteSettings();
                e = new Event(this, esp);
            }
            else
                _events.Remove(e);

            // In both branches the default event ends up at index 0; an existing one is removed
            // first so it is not listed twice.
            _events.Insert(0, e);
        }
        #endregion

        #region ValidatePassword
        /// <summary>
        /// Checks a re-registration's password against the stored one; the call only fails when
        /// both sides are not empty, they differ, and the request uses the new API.
        /// </summary>
        public SnarlResult ValidatePassword(RegistrationMetadata meta)
        {
            string existingPassword = Password;
            SnarlResult result = new SnarlResult(SnarlStatusCodes.Success);

            // When both passwords are null or empty there is nothing to compare and the result
            // stays Success.
            if (!String.IsNullOrEmpty(meta.Password) || !String.IsNullOrEmpty(existingPassword))
            {
                if (existingPassword != meta.Password)
                {
                    // New-API callers are refused: the user is told which process, by name and
                    // pid, tried to re-register, and AuthenticationFailure is returned.
                    if (meta.IsNewAPI)
                    {
                        SnarlGlobals.DoSnarlNotification("APPLICATION RE-REGISTRATION BLOCKED", String.Format("Process {0} has attempted to re-register application {1}, but an incorrect password was provided.  The request has been ignored.", safeGetProcessName(meta.SenderPid), Melon.Formatting.Quotify(_settingsPack.Title)), "!system-blocked", "", "");

                        result = new SnarlResult(SnarlStatusCodes.AuthenticationFailure, "Password mismatch");
                    }
                    else
                    {
                        // legacy password failure 
                        SnarlGlobals.DoSnarlNotification("Application authentication error", String.Format("Application {0} was previously registered using a different password.  Snarl has allowed the application to re-register, however you should contact the vendor and ask them to modify their application.", Melon.Formatting.Quotify(_settingsPack.Title)), "!system-warning", "", "");

                        // Legacy callers are let through with a warning, and the stored password
                        // is replaced by the one just supplied, so the next legacy registration
                        // with the same password matches; the result stays Success.
                        _settingsPack.Password = CryptoHelpers.ProtectString(meta.Password);
                    }
                }
            }

            // Success unless the new-API mismatch branch above replaced it.
            return result;
        }
        #endregion

        #region Public properties
        /// <summary>
        /// Returns the Settings object associated with this registration
        /// </summary>
        public AppSettingsPack Settings { get { return _settingsPack; } }
        /// <summary>
        /// Returns the application's GUID
        /// </summary>
        public string guid { get { return _settingsPack.Guid; } }
        /// <summary>
        /// Returns the application's token
        /// </summary>
        public int Token { get { return _token; } }
        /// <summary>
        /// Returns the application's signature
        /// </summary>
        public string Signature { get { return _settingsPack.Signature; } }

        /// <summary>
        /// Returns the application's title
        /// </summary>
        public string Title { get { return _settingsPack.Title; } }

        /// <summary>
        /// Exposes the saved icon set directly; Icon below resolves a usable file path from it.
        /// </summary>
        public OxideIconContent Icons { get { return _settingsPack.Icons; } }
        #region public string Icon
        /// <summary>
        /// Returns the application's icon file.
        /// If no icon file is set or the file doesn't exist, the internal 'unknown' icon is used.
        /// </summary>
        public string Icon
        {
            get
            {
                // Falls back to the built-in unknown-app icon when the path is empty or the file
                // is missing, e.g. after the application was uninstalled; File.Exists also returns
                // false for a null path.
                string iconFile = _settingsPack.Icons.File;
                if (iconFile == "" || !System.IO.File.Exists(iconFile))
                {
                    iconFile = SnarlGlobals.InternalSettings.UnknownAppIconPath;
                }

                return iconFile;
            }
        }
        #endregion

        /// <summary>
        /// Returns a short hint about the application. 
        /// </summary>
        public string Hint { get { return _settingsPack.Hint; } }
        /// <summary>
        /// Returns the application's version string. 
        /// </summary>
        public string Version { get { return _settingsPack.Version; } }
        /// <summary>
        /// Unprotects the stored value on each read; PasswordMatches, IsSecure and ValidatePassword
        /// all go through this.
        /// </summary>
        public string Password { get { return CryptoHelpers.UnprotectString(_settingsPack.Password); } }
        /// <summary>
        /// True if an incoming password matches this application's password.
        /// Always returns true for unprotected applications.
        /// </summary>
        /// <param name="password">Incoming password</param>
        /// <returns>True if incoming password matches application password</returns>
        public bool PasswordMatches(string password)
        {
            // Two empty values count as a match without unprotecting anything; any other case
            // compares the unprotected password exactly, case included, and a null input against a
            // stored password fails.
            if (string.IsNullOrEmpty(_settingsPack.Password) && string.IsNullOrEmpty(password))
                return true;

            return Password.Equals(password);
        }
        /// <summary>
        /// True if the application registered with a password.
        /// </summary>
        public bool IsSecure { get { return Password != string.Empty; } }
        /// <summary>
        /// True for Snarl itself and the subscription manager signatures, based on the signature
        /// alone.
        /// </summary>
        public bool IsProtected { get { return _settingsPack.Signature == SpecialSignatures.Snarl || _settingsPack.Signature == SpecialSignatures.SubscriptionManager; } }
        public bool IsComputer { get { return Type == RegistrationTypes.Computer; } }
        /// <summary>
        /// Date/time of first application registration with Snarl
        /// </summary>
        public DateTime FirstRegistration { get { return _settingsPack.Registered; } }

        /// <summary>
        /// Date/time of the most recent registration with Snarl.
        /// </summary>
        public DateTime MostRecentRegistration { get { return _settingsPack.MostRecentRegistration; } }

        /// <summary>
        /// Returns a field that is not assigned anywhere in this class, so it keeps its default
        /// value.
        /// </summary>
        public bool EchoToSamePort { get { return _echoToSamePort; } }
        /// <summary>
        /// Windows messages sent to this clients ReplyTo window will be sent to this port if non zero.
        /// </summary>
        public int ReplyPort { get { return _replyPort; } }

        /// <summary>
        /// Window handle and message number taken from the latest registration metadata;
        /// SendWin32Callback needs both to be non-zero.
        /// </summary>
        public int ReplyTo { get { return _meta.ReplyTo; } }
        public int ReplyWith { get { return _meta.ReplyWith; } }

        public string ConfigTool { get { return _configTool; } }
        /// <summary>
        /// Returns true if this registration is active
        /// </summary>
        public bool IsActive { get { return _token != 0; } }
        /// <summary>
        /// Returns true if this registration is from a remote host
        /// </summary>
        public bool IsRemote { get { return RemoteComputerIP != ""; } }
        /// <summary>
        /// Returns host name is this is a remote registration, otherwise returns an empty string
        /// </summary>
        public string RemoteComputerName { get { return _resolvedDnsName; } }
        /// <summary>
        /// Returns IP address of computer is this is a remote registration, otherwise returns an empty string
        /// </summary>
        public string RemoteComputerIP
        {
            get
            {
                // The source is written by UpdateRegistrationInfo as either the remote IP or
                // "localhost"; both "localhost" and an empty value map to "", which IsRemote
                // treats as local.
                string s = _settingsPack.MostRecentRegistrationSource;
                if (s == "localhost" || s == "") s = "";
                return s;
            }
        }
        /// <summary>
        /// Configurable when a config URL was supplied or a config window handle is set;
        /// getSettingsUrl and GuiSettings depend on this.
        /// </summary>
        public bool IsConfigurable { get { return !String.IsNullOrEmpty(_configUrl) || _configWindow != 0; } }
        public bool KeepAlive { get { return false; } } // KeepAlive is legacy only.

        #endregion

        #region MgmtSummary - HTML form for entry on Management page
        /// <summary>
        /// Builds one table row for the management list, with the icon and title linking to
        /// /app/{guid}/show, then the hint, the mute status and the mute toggle; the title and hint
        /// are HTML-encoded.
        /// </summary>
        public string MgmtSummary
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                // Links use the registration GUID, not the signature, so they stay stable across
                // re-registrations.
                string url = String.Format("/app/{0}/show", _settingsPack.Guid);

                sb.AppendFormat("<tr><td class='topc'><a href='{0}'>{1}<br>{2}</a></td><td class='top'>", url, mgmtIcon(48), System.Web.HttpUtility.HtmlEncode(this.Title));

                if (!string.IsNullOrEmpty(Hint))
                    sb.AppendFormat("{0}", System.Web.HttpUtility.HtmlEncode(Hint));

                sb.AppendFormat("<br>{0}{1}", mgmtStatus, mgmtOptions);

                sb.Append("</td></tr>");

                return sb.ToString();
            }
        }

        private string mgmtIcon(int size)
        {
            string file = Icon;
            // The icon path is attribute-encoded into an /imx/ URL, and the image gets the 'grey'
            // class when the application is muted.
            return String.Format("<img{2} src='/imx/{0}' width='{1}' height='{1}'>", System.Web.HttpUtility.HtmlAttributeEncode(file), size.ToString(), IsAuthorised ? "" : " class='grey'");
        }

        private string mgmtStatus
        {
            get
            {
                string s = "";
                // Snarl's own registration never shows a muted warning, which matches IsAuthorised
                // always being true for it.
                if (Signature != SpecialSignatures.Snarl)
                {
                    if (!IsAuthorised)
                        s += "<b><font class='bad'>Application is muted</font></b><br>";
                }
                return s;
            }
        }
        private string mgmtOptions
        {
            get
            {
                List<string> options = new List<string>();

                // No Mute or Unmute link is offered for Snarl itself; for others the link goes to
                // the opposite of the current state.
                if (Signature != SpecialSignatures.Snarl)
                {
                    if (IsAuthorised)
                        options.Add(String.Format("[ <a href='/app/{0}/unauthorise'>Mute</a> ]", _settingsPack.Guid));
                    else
                        options.Add(String.Format("[ <a href='/app/{0}/authorise'>Unmute</a> ]", _settingsPack.Guid));
                }

                // Returns an empty string rather than an empty block when there are no options, so
                // MgmtSummary adds nothing extra.
                if (options.Count == 0)
                    return "";

                StringBuilder sb = new StringBuilder();
                foreach (string s in options)
                    sb.Append(s + "<br>");
                return sb.ToString();
            }
        }
        #endregion

        #region ConsoleMain
        /// <summary>
        /// Diagnostic function, displays values of important internal variables.
        /// Called from the Snarl console when this registration is a target of the command.
        /// </summary>
        /// <param name="args">Arguments</param>
        public void ConsoleMain(List<string> args)
        {
            // The first argument is dropped before dispatch, so args must hold at least one item
            // or RemoveAt throws; what remains picks the sub-command.
            args.RemoveAt(0);

            if (args.Count == 0)
            {
                // console_main
                Dictionary<string, string> diag = new Dictionary<string, string>();
                // With no sub-command, every key added below must be distinct, because
                // Dictionary.Add throws on a duplicate key.
                diag.Add("Dynamic", "!");

                diag.Add("_guid", _settingsPack.Guid);
                diag.Add("_token", _token.ToString());
                diag.Add("_protected", _protected.ToString());
                diag.Add("_registeringPid", _meta.SenderPid.ToString());
                diag.Add("_replyTo", _meta.ReplyTo.ToString());
                diag.Add("_replyWith", _meta.ReplyWith.ToString());
                diag.Add("_configUrl", Melon.Formatting.Quotify(_configUrl));
                diag.Add("_configTool", Melon.Formatting.Quotify(_configTool));
                diag.Add("_configWindow", _configWindow.ToString());
                diag.Add("_protocol", _protocol);
                diag.Add("_resolvedDnsName", Melon.Formatting.Quotify(_resolvedDnsName));
                diag.Add("_echoToSamePort", _echoToSamePort.ToString());
                diag.Add("_replyPort", _replyPort.ToString());

                if (_settingsPack != null)
                {
                    diag.Add("SettingsPack->", "!");
                    diag.Add("Authorised", _settingsPack.Authorised.ToString());
                    diag.Add("Guid", _settingsPack.Guid);
                    diag.Add("Hint", Melon.Formatting.Quotify(_settingsPack.Hint));
                    diag.Add("Icon", Melon.Formatting.Quotify(_settingsPack.Icons.File));
                    diag.Add("MostRecentRegistration", Melon.Formatting.SimpleDateTime(_settingsPack.MostRecentRegistration, "n/a"));
                    diag.Add("MostRecentRegistrationSource", _settingsPack.MostRecentRegistrationSource);
                    // Only reports whether a password is stored and never prints its value.
                    diag.Add("Password", string.IsNullOrEmpty(_settingsPack.Password) ? "none" : "(set)");
                    diag.Add("Registered", Melon.Formatting.SimpleDateTime(_settingsPack.Registered, "n/a"));
                    diag.Add("Signature", Melon.Formatting.Quotify(_settingsPack.Signature));
                    diag.Add("Title", Melon.Formatting.Quotify(_settingsPack.Title));
                    diag.Add("Type", Melon.Formatting.Quotify(_settingsPack.Type));
                    diag.Add("Version", Melon.Formatting.Quotify(_settingsPack.Version));
                }
                else
                    diag.Add("WARNING: _settingsPack is Null!", "");

                SnarlGlobals.Con.PrintList(diag);

            }
            else switch (args[0])
                {

                    // Lists each event's Id padded to 24 characters, then its name, starting with
                    // the default "*" event at index 0.
                    case "events":
                        foreach (Event e in _events)
                            SnarlGlobals.Con.Print(e.Id.PadRight(24) + e.Name);
                        break;

                    default:
                        // Any sub-command other than "events" is reported as an invalid argument.
                        SnarlGlobals.Con.Error(SnarlGlobals.Con.ConsoleErrors.InvalidArgument);
                        break;
                }
        }
        #endregion

        #region DeleteRegistrationSettings
        /// <summary>
        /// Removes only the saved pack and writes settings; this object and its token are left as
        /// they are.
        /// </summary>
        public void DeleteRegistrationSettings()
        {
            SnarlGlobals.MasterSettings.Registrations.Remove(_settingsPack);
            SnarlGlobals.WriteSettings();
        }
        #endregion

        #region ClearToken
        /// <summary>
        /// Sets the token to zero.
        /// Does not modified registration data
        /// </summary>
        public void ClearToken()
        {
            _token = 0;
        }
        #endregion

        #region UpdateRegistrationInfo
        /// <summary>
        /// Updates this object with new registration data. 
        /// Called when an application re-registers.
        /// </summary>
        /// <param name="request">Registration request</param>
        public void UpdateRegistrationInfo(Request request)
        {
            // Convenience overload that builds the content and metadata from a raw request.
            UpdateRegistrationInfo(new OxideRegistrationContent(request), new RegistrationMetadata(request));
        }

        public void UpdateRegistrationInfo(OxideRegistrationContent content, RegistrationMetadata meta)
        {
            // A token is handed out once; re-registrations keep the same token unless ClearToken
            // has reset it to zero.
            if (_token == 0)
                _token = SnarlGlobals.AppRoster.GetNextToken();

            _meta = meta;

            // Stamps the time and source of this registration; remote senders store their endpoint
            // IP, which RemoteComputerIP and IsRemote read later.
            _settingsPack.MostRecentRegistration = DateTime.Now;
            _settingsPack.MostRecentRegistrationSource = (meta.IsFromRemoteHost) ? meta.EndPoint.Address.ToString() : "localhost";

            // Null fields in the content leave the previous values alone, so a re-registration can
            // send only what changed.
            if (content.ConfigurationUrl != null)
                _configUrl = content.ConfigurationUrl;
            
            if (content.Title != null)
                _settingsPack.Title = content.Title;
           
            if (content.Description != null)
                _settingsPack.Hint = content.Description;

            if (content.Version != null)
                _settingsPack.Version = content.Version;

            _replyPort = content.ReplyPort;

            // A single icon string is applied first, then the full icon set from the content.
            if (!String.IsNullOrEmpty(content.Icon))
                _settingsPack.Icons.UpdateFrom(content.Icon);

            _settingsPack.Icons.UpdateFrom(content.Icons);

            #region the following rely on the data set.
            // update the event/notification set.
            // an application re-registering may bring new events with it, so add or update them here.

            if (content.Events != null)
            {
                // Each incoming event goes through AddEvent, so new ids are added and known ids
                // are updated; invalid or default-event entries are rejected there, and the
                // results are discarded.
                foreach (OxideEventContent oec in content.Events)
                    AddEvent(oec);
            }

            #endregion

            if (_settingsPack.Defaults == null)
                _settingsPack.Defaults = new OxideNotificationContent();

            // Merges the incoming defaults into the saved ones after making sure a Defaults object
            // exists.
            _settingsPack.Defaults.UpdateFrom(content.Defaults);

            // One write covers all the changes made above.
            SnarlGlobals.WriteSettings();
        }
        #endregion

        #region Events/Notifications

        #region Defaults - shortcut to App.Defaults
        public OxideNotificationContent Defaults { get { return _settingsPack.Defaults; } }
        #endregion

        #region Events
        #region FindEvent
        /// <summary>
        /// Both finders return false with e set to null when nothing matches; a duplicate id or
        /// GUID returns the first match.
        /// </summary>
        public bool FindEventByGuid(string guid, out Event e)
        {
            e = _events.Find(r => r.Guid == guid);
            return e != null;
        }
        public bool FindEvent(string id, out Event e)
        {
            e = _events.Find(r => r.Id == id);
            return e != null;
        }
        #endregion

        #region Quit
        public void Quit()
        {
            // Uses the Win32 reply window when the sender registered one; otherwise the quit
            // request goes to the application over XBus using its signature.
            int replyto = ReplyTo;

            if (replyto != 0)
                Win32.SendMessage(replyto, 0x0010, 0, 0);
            else
                new XBusRequest("snarl:quit").SendTo(_settingsPack.Signature);
        }
        #endregion

        public HtmlContent GuiSettings(List<string> path)
        {
            // When a config window handle is known, the window is moved to (100,100) and shown,
            // and HTTP 204 is returned so the page does not change.
            IntPtr hWin = (IntPtr)_configWindow;

            if (hWin != IntPtr.Zero)
            {
                Win32.MoveWindow(hWin, 100, 100);
                Win32.ShowWindow(hWin);
                return new HtmlContent(204);
            }

            if (IsConfigurable == false) return ManagementServer.ErrorResponse(AdminServerErrors.NotImplemented, "Application is not configurable");

            return ManagementServer.ErrorResponse(AdminServerErrors.NotImplemented, "Application is not configurable");
        }

        /// <summary>
        /// Parses the saved numeric string back into the enum; anything that does not parse, e.g.
        /// "abc" or null, yields Unknown.
        /// </summary>
        public RegistrationTypes Type
        {
            get
            {
                RegistrationTypes type = RegistrationTypes.Unknown;
                try
                {
                    int t = Int32.Parse(_settingsPack.Type);
                    // A number that parses but is not a defined enum member is still cast, and
                    // TypeName then reports it as "Unknown".
                    type = (RegistrationTypes)t;
                }
                catch (Exception)
                {
                }
                return type;
            }
        }

        public string TypeName
        {
            get
            {
                switch (Type)
                {
                    case RegistrationTypes.Application:
                        return "Application";

                    case RegistrationTypes.Extension:
                        return "Extension";

                    case RegistrationTypes.Computer:
                        return "Computer";

                    default:
                        return "Unknown";
                }
            }
        }
        #endregion

        #region GetEvent
        /// <summary>
        /// The "*" shortcut reads index 0 directly, relying on checkDefaultEvent having put the
        /// default event there; any other id is searched and may return null.
        /// </summary>
        public Event GetEvent(string eventId)
        {
            Event e = null;

            if (eventId == "*")
                e = _events[0];
            else
                e = _events.Find(r => r.Id == eventId);

            return e;
        }

        public List<Event> Events { get { return _events; } }
        #endregion

        #region Notify

        /// <summary>
        /// Order matters: a muted application is refused before the event lookup, so even an
        /// unknown event id on a muted app returns AccessDenied.
        /// </summary>
        public SnarlResult Notify(OxideNotificationContent content, NotificationMetadata meta)
        {
            if (IsAuthorised == false)
                return new SnarlResult(SnarlStatusCodes.AccessDenied, "User has muted this application");

            Event e = null;

            // An empty event id means the default event; an explicit "*" also reaches it through
            // the search below.
            if (String.IsNullOrEmpty(meta.EventId))
                e = defaultEvent;
            else
                e = _events.Find(r => r.Id == meta.EventId);

            if (e == null)
                return new SnarlResult(SnarlStatusCodes.EventNotFound, String.Format("Event class '{0}' not found", meta.EventId));

            return e.Notify(content, meta);
        }

        /// <summary>
        /// Same routing as the overload above, for a raw request; the Event receives the request
        /// with false as its second argument.
        /// </summary>
        public SnarlResult Notify(string eventId, Request request)
        {
            if (IsAuthorised == false)
                return new SnarlResult(SnarlStatusCodes.AccessDenied, "User has muted this application");

            Event e = null;

            if (String.IsNullOrEmpty(eventId))
                e = defaultEvent;
            else
                e = _events.Find(r => r.Id == eventId);

            if (e == null)
                return new SnarlResult(SnarlStatusCodes.EventNotFound, String.Format("Event class '{0}' not found", eventId));

            return e.Notify(request, false);
        }

        private Event defaultEvent
        {
            get
            {
                // Searches by id instead of using index 0, so it finds the default event wherever
                // it sits.
                return _events.Find(r => r.Id == "*");
            }
        }

        /// <summary>
        /// Called when a notification has been expired, or its reply window has been suppressed.
        /// </summary>
        /// <param name="statusCode">Status code returned from notification window</param>
        /// <param name="data">Additional data sent to the application's registered callback window.</param>
        /// <param name="notificationToken">Token sent to the application in the response.</param>
        /// <returns>True if the response was sent to the application</returns>
        public bool SendWin32Callback(int statusCode, short data, int notificationToken)
        {
            /*
             * If both the host app and Snarl are on the same machine, then for compatibility
             * the callback data is provided through the ReplyTo/ReplyWith parameters received
             * in the registration transaction.
             */
            if (ReplyTo != 0 && ReplyWith != 0)
            {
                // The status code is cut to a short and made positive, e.g. -3 becomes 3; the
                // catch also covers the overflow Math.Abs throws for -32768, in which case nothing
                // is posted and the call returns false.
                short flags = 0;
                try
                {
                    flags = Math.Abs((short)statusCode);
                }
                catch
                {
                    return false;
                }

                // Posted, not sent, so Snarl does not wait for the application; flags and data are
                // packed into one value, with the notification token as the other parameter, and
                // the true result does not depend on PostMessage succeeding.
                Win32.PostMessage(ReplyTo, ReplyWith, Melon.Goodies.MakeLong(flags, data), notificationToken);

                return true;
            }

            return false;
        }
        #endregion

        #region Events
        #region AddEvent
        /// <summary>
        /// Adds a series of event definitions.
        /// </summary>
        /// <param name="events">Event definitiions</param>
        public void PrivateAddEvents(List<OxideEventContent> events)
        {
            // Results of the individual adds are discarded.
            foreach (OxideEventContent oec in events)
                AddEvent(oec);
        }

        /// <summary>
        /// Adds or updates an event.
        /// </summary>
        /// <param name="content">Event content</param>
        /// <returns>SnarlResult object</returns>
        public SnarlResult AddEvent(OxideEventContent content)
        {
            // Invalid content and the default event are refused before any lookup, so "*" can
            // never be replaced through this path.
            if (!content.IsValid)
                return new SnarlResult(SnarlStatusCodes.ArgMissing, "Required argument missing");

            if (content.IsDefault)
                return new SnarlResult(SnarlStatusCodes.InvalidArg, "Cannot modify default event");

            SnarlResult result = null;

            // The id is the key: a known id is updated in place, keeping its position in the list,
            // and a new one is appended.
            Event e = _events.Find(r => r.Id == content.Id);

            if (e == null)
            {
                _events.Add(new Event(this, content));
                result = new SnarlResult(SnarlStatusCodes.Created, String.Format("Event '{0}' added", content.Id));
            }
            else
            {
                e.Update(content);
                result = new SnarlResult(SnarlStatusCodes.Updated, String.Format("Event '{0}' updated", content.Id));
            }

            return result;
        }
        #endregion

        #region ClearEvents
        /// <summary>
        /// Clears all events for this application.
        /// </summary>
        /// <returns>SnarlResult indicating outcome</returns>
        public SnarlResult ClearEvents()
        {
            // GUIDs are gathered first because removing items from _events inside the foreach
            // would throw.
            List<string> events2delete = new List<string>();

            foreach (Event e in _events)
            {
                // The default event is always kept, so after clearing only "*" remains.
                if (e.IsDefaultEvent == false)
                    events2delete.Add(e.Guid);
            }

            if (events2delete.Count > 0)
            {
                foreach (string s in events2delete)
                {
                    // Each event is removed from both the runtime list and the saved packs by
                    // GUID, so the two stay in step.
                    _events.Remove(_events.Find(r => r.Guid == s));
                    _settingsPack.Events.Remove(_settingsPack.Events.Find(r => r.Guid == s));
                }

                // Settings are written once after all removals and only when something was
                // removed; otherwise NothingToDo is returned.
                SnarlGlobals.WriteSettings();

                return new SnarlResult(SnarlStatusCodes.Success, "Events deleted");
            }

            return new SnarlResult(SnarlStatusCodes.NothingToDo, "No events to delete");
        }

        #endregion

        #region DeleteEvent
        /// <summary>
        /// Deletes an event.
        /// </summary>
        /// <param name="request">Request containing event id in EventId field</param>
        /// <returns>SnarlStatusCode indicating outcome</returns>
        public SnarlStatusCodes DeleteEvent(Request request)
        {
            // Legacy-style wrapper that returns only the status code of the string overload.
            if (request == null) return SnarlStatusCodes.ArgMissing;

            return DeleteEvent(request.EventId).StatusCode;
        }

        public SnarlResult DeleteEvent(string id)
        {
            if (String.IsNullOrEmpty(id))
                return new SnarlResult(SnarlStatusCodes.ArgMissing, "Missing event id");

            // The default event cannot be deleted and is refused with AccessDenied.
            if (id == "*")
                return new SnarlResult(SnarlStatusCodes.AccessDenied);

            Event e = _events.Find(r => r.Id == id);
            if (e != null)
            {
                _events.Remove(e);
                // The saved pack is matched by the same id so that it is removed from disk as well
                // as from memory.
                _settingsPack.Events.Remove(_settingsPack.Events.Find(r => r.Id == e.Id));
                SnarlGlobals.WriteSettings();
                return new SnarlResult(SnarlStatusCodes.Success, String.Format("Event '{0}' deleted", id));
            }
            else return new SnarlResult(SnarlStatusCodes.EventNotFound, String.Format("Event '{0}' not found", id));
        }
        #endregion
        #endregion
        #endregion

        #region Messaging
        public void MgmtSendCommand(string command)
        {
            try
            {
                // Fire-and-forget: any failure in sending the command to the application is
                // swallowed.
                new XBusRequest(command).SendTo(Signature);
            }
            catch
            {
            }
        }
        #endregion

        #region HTTP Admin server functions

        #region MgmtSaveSettings
        public HtmlContent MgmtSaveSettings(Melon.WebHttpUtility.Uri uri)
        {
            return ManagementServer.ErrorResponse(AdminServerErrors.NotImplemented, "<<<<<<<<>>>>>>>");
        }
        #endregion

        #region MgmtInfoPage
        /// <summary>
        /// Assembles the full application page from its parts in a fixed order: details, settings,
        /// options, events, rules and history; parts with nothing to show return an empty string
        /// and are left out.
        /// </summary>
        public string MgmtInfoPage
        {

            get
            {
                StringBuilder sb = new StringBuilder();

                sb.AppendFormat("<h2>{0}<br>{1}</h2>", mgmtIcon(64), System.Web.HttpUtility.HtmlEncode(Title));
                sb.Append("<center>");

                // left column
                sb.Append(adminAppDetails);
                sb.Append(adminAppSettings);
                sb.Append(adminAppOptions);

                // right column
                sb.Append(adminAppEvents);

                // full list
                sb.Append(adminAppRules);

                // full list
                sb.Append(adminAppHistory);

                sb.Append("</center>");

                return sb.ToString();
            }
        }

        private string adminAppSettings
        {
            get
            {
                StringBuilder sbSettings = new StringBuilder();

                // settings

                XBusRequest xr = new XBusRequest("snarl:get_settings");
                // The settings form is built only when the application answers the
                // "snarl:get_settings" request with Ok.
                XBusReply reply = xr.SendTo(Signature);

                if (reply.StatusCode == XBusStatus.Ok)
                {
                    Newtonsoft.Json.Linq.JArray list = null;

                    if (list != null)
                    {
                        sbSettings.Append("<table>");

                        sbSettings.Append("<tr><th>Settings</th></tr>");

                        sbSettings.AppendFormat("<form action='/app/{0}/update/'>", _settingsPack.Guid);

                        foreach (Newtonsoft.Json.Linq.JObject jo in list)
                        {
                            Setting s = null;
                            try
                            {
                                // A settings entry that fails to deserialize is skipped rather
                                // than stopping the form.
                                s = JsonConvert.DeserializeObject<Setting>(jo.ToString());
                            }
                            catch (Exception)
                            {
                            }

                            if (s == null)
                                continue;

                            // Each setting type maps to one form control; unrecognised types are
                            // silently left out.
                            switch (s.Type)
                            {
                                case SettingType.Checkbox:
                                    sbSettings.Append(HtmlHelpers.Mk2.Checkbox(s.Name, s.Label, Melon.Goodies.StringToBool(s.Value), s.Hint));
                                    break;

                                case SettingType.List:
                                    sbSettings.Append(HtmlHelpers.Mk2.List(s.Name, s.Label, s.Data, s.Value, s.Hint));
                                    break;

                                case SettingType.Number:
                                    sbSettings.Append(HtmlHelpers.Mk2.Number(s.Name, s.Label, Melon.Goodies.StringToNumber(s.Value, 0), s.Hint, 10));
                                    break;

                                case SettingType.Text:
                                    sbSettings.Append(HtmlHelpers.Mk2.Text(s.Name, s.Label, s.Value, s.Hint, 10));
                                    break;

                                case SettingType.Info:
                                    sbSettings.Append(HtmlHelpers.Mk2.Info(s.Label, s.Value, s.Hint));
                                    break;

                                default: break;
                            }
                        }

                        sbSettings.Append(HtmlHelpers.Mk2.SaveButton);

                        sbSettings.Append("</table>");
                    }

                }

                return sbSettings.ToString();
            }
        }

        private string adminAppHistory
        {
            get
            {
                StringBuilder sb = new StringBuilder();

                sb.Append("<table width='90%'>");

                sb.Append("<a name='notifications'><tr><th colspan='4'>Notification History</th></tr></a>");

                int count = 0;

                // Walks the shared history backwards so the newest notifications come first,
                // keeping those whose app signature matches this one.
                for (int i = SnarlGlobals.NotificationHistory.Items.Count - 1; i >= 0; i--)
                {
                    Snarl50.Notification n = SnarlGlobals.NotificationHistory.Items[i].Notification;
                    if (n.App.Signature == this.Signature)
                    {
                        count++;
                        sb.AppendFormat("<tr><td width='40px' align='center'>{0}</td><td>{1}</td><td width='25%' align='center'>{2}</td></tr>", n.AdminIcon, n.AdminContent, Goodies.DateTimeToTodayOrYesterday(n.CreatedOn, true));
                    }
                }

                // Returns nothing at all, not an empty table, when there is no history for this
                // application.
                if (count == 0) return "";

                sb.Append("</table>");

                return sb.ToString();
            }
        }

        private string adminAppRules
        {
            get
            {
                StringBuilder sb = new StringBuilder();

                sb.Append("<table>");

                sb.Append("<tr><th colspan='4'>Rules</th></tr>");
                int count = 0;
                foreach (Snarl50.Rule r in SnarlGlobals.RulesRoster.Rules)
                {
                    // Rules are matched on the registration GUID, not the signature, and each one
                    // links to its edit page.
                    if (r.Source.AppId == _settingsPack.Guid)
                    {
                        count++;

                        sb.AppendFormat("<tr><td width='40px' align='center'><a href='/rule/{0}/edit'><img src='{1}' border='0' width='32' height='32'></a></td>", r.Guid, r.Target.Icon);

                        sb.AppendFormat("<td>When {0}</td></tr>", r.AdminDetails);
                        sb.Append("</tr>");
                    }
                }
                if (count == 0) return "";

                sb.Append("</table>");
                return sb.ToString();
            }
        }

        private string adminAppEvents
        {
            get
            {
                StringBuilder sb = new StringBuilder();

                sb.Append("<table>");
                sb.Append("<tr><th colspan='2'>Events</th></tr>");

                foreach (Event e in _events)
                {
                    // Events without an id are left off the page.
                    if (String.IsNullOrEmpty(e.Id)) continue;

                    sb.AppendFormat("<tr><td class='h' colspan='2'>{0}</td></tr>", System.Web.HttpUtility.HtmlEncode(Melon.Formatting.Capitalise(e.Name, false)));

                    List<string> actions = new List<string>();

                    // The Mute or Enable link reflects the event's own state, separate from the
                    // application-wide mute.
                    if (e.IsEnabled)
                    {
                        actions.Add("<font class='ok'><b>Enabled</b></font><br>");
                        actions.Add(String.Format("[ <a href='/event/{0}/{1}/block'>Mute</a> ]", _settingsPack.Guid, e.Guid));
                    }
                    else
                    {
                        actions.Add("<font class='bad'><b>Muted</b></font><br>");
                        actions.Add(String.Format("[ <a href='/event/{0}/{1}/enable'>Enable</a> ]", _settingsPack.Guid, e.Guid));
                    }

                    // A Test link is only offered while the application itself is unmuted, since
                    // Notify would refuse it otherwise.
                    if (IsAuthorised)
                        actions.Add(String.Format("[ <a href='/event/{0}/{1}/test'>Test</a> ]", _settingsPack.Guid, e.Guid));

                    // The event id is URL-encoded because ids are placed directly into the
                    // rule-creation path.
                    actions.Add(String.Format("[ <a href='/add/preconfrule/{0}/{1}'>Create Rule</a> ]", _settingsPack.Guid, System.Web.HttpUtility.UrlEncode(e.Id)));

                    StringBuilder sb2 = new StringBuilder();
                    foreach (string s in actions)
                        sb2.AppendFormat("{0} ", s);

                    sb.AppendFormat("<tr><td width='40px' align='center'><img src='/imx/{0}' width='32' height='32'></td><td>{1}</td></tr>", System.Web.HttpUtility.HtmlAttributeEncode(e.adminIcon), sb2.ToString());
                }

                sb.Append("</table>");

                return sb.ToString();
            }
        }
        #endregion

        #region adminAppsDetails - HTML for app details table
        private string adminAppDetails
        {
            get
            {
                StringBuilder sb = new StringBuilder();

                sb.Append("<table>");
                sb.Append("<tr><th>Overview</th></tr>");

                if (!String.IsNullOrEmpty(Hint))
                    sb.Append(HtmlHelpers.Mk2.Info("", System.Web.HttpUtility.HtmlEncode(Hint), ""));

                if (!String.IsNullOrEmpty(Version))
                    sb.Append(HtmlHelpers.Mk2.Info("Version", System.Web.HttpUtility.HtmlEncode(Version), ""));

                sb.Append(HtmlHelpers.Mk2.Info("Registered with Snarl", Goodies.DateTimeToTodayOrYesterday(_settingsPack.Registered, false), ""));

                StringBuilder sbRecent = new StringBuilder();

                // DateTime.MinValue marks a registration that has not yet arrived since the pack
                // was created, shown as "n/a".
                if (_settingsPack.MostRecentRegistration != DateTime.MinValue)
                {
                    sbRecent.Append(Goodies.DateTimeToTodayOrYesterday(_settingsPack.MostRecentRegistration, false));

                    if (IsRemote)
                    {
                        string host = RemoteComputerName;
                        // For remote sources an empty resolved name is shown as "unknown" next to
                        // the IP, and the protocol is added when known.
                        sbRecent.Append(String.Format(" from {0} ({1})", host == "" ? "unknown" : host, RemoteComputerIP));

                        if (!String.IsNullOrEmpty(_protocol))
                            sbRecent.Append(String.Format(" using {0}", _protocol));
                    }
                }
                else
                    sbRecent.Append("n/a");

                sb.Append(HtmlHelpers.Mk2.Info("Most recent registration", sbRecent.ToString(), ""));

                sb.Append("</table>");

                return sb.ToString();
            }
        }

        #region private strings: IsSecureString, IsAuthorisedString, AdminState

        /// <summary>
        /// Returns HTML describing the current authorisation state
        /// </summary>
        public string AdminState
        {
            get
            {
                // Snarl's own registration is always shown as authorised, with no toggle link.
                if (this.Signature == SpecialSignatures.Snarl)
                    return "<b><font class='ok'>Authorised</font></b>";
                
                if (IsAuthorised)
                    return "<b><font class='ok'>Authorised</font></b>" + " [ <a href='/app/" + _settingsPack.Guid + "/unauthorise'>Unauthorise</a> ]";

                return "<b><font class='bad'>Not authorised</font></b> [ <a href='/app/" + _settingsPack.Guid + "/authorise'>Authorise</a> ]";
            }
        }
        /// <summary>
        /// True if the app is allowed to send notifications
        /// </summary>
        public bool IsAuthorised
        {
            get
            {
                // Snarl itself can never be muted, whatever its saved Authorised flag says; every
                // other signature uses the saved flag.
                if (this.Signature == SpecialSignatures.Snarl)
                    return true;
                
                return _settingsPack.Authorised;
            }
        }
        /// <summary>
        /// Sets the Authorised state
        /// </summary>
        /// <param name="authorised">True to allow the app to send notifications</param>
        public void SetAuthorised(bool authorised)
        {
            // Saved straight away so the mute state survives a restart.
            _settingsPack.Authorised = authorised;
            SnarlGlobals.WriteSettings();
        }
        #endregion
        #region Json
        #region Admin URL
        public string AdminURL
        {
            get
            {
                // Title is HTML-encoded inside the link to the application page.
                return String.Format("<a href='/app/{0}/show'>{1}</a>", guid, System.Web.HttpUtility.HtmlEncode(Title));
            }
        }
        #endregion
        #endregion
        #region diaginfo - private
        #region getShortcuts
        /// <summary>
        /// Asks the application for its shortcuts over XBus; a failed request or an unreadable
        /// reply gives an empty list, and each shortcut becomes a relative do/ link.
        /// </summary>
        private List<string> getShortcuts()
        {
            List<string> options = new List<string>();

            XBusRequest xr = new XBusRequest("snarl:get_shortcuts");
            XBusReply reply = xr.SendTo(Signature);

            if (reply.StatusCode == XBusStatus.Ok)
            {
                try
                {
                    SnarlShortcuts shortcuts = JsonConvert.DeserializeObject<SnarlShortcuts>(reply.ToString());
                    if (shortcuts.Shortcuts != null)
                    {
                        foreach (SnarlShortcut s in shortcuts.Shortcuts)
                        {
                            options.Add(String.Format("[ <a href='do/{0}'>{1}</a> ]", System.Web.HttpUtility.HtmlAttributeEncode(s.Command), System.Web.HttpUtility.HtmlEncode(s.Text)));
                        }
                    }
                }
                catch
                {
                }
            }

            return options;
        }
        #endregion

        #region adminAppOptions
        private string adminAppOptions
        {
            get
            {
                StringBuilder sbOptions = new StringBuilder();

                sbOptions.Append("<table>");

                List<string> options = getShortcuts();

                string url = "";

                // Option order is shortcuts, Settings, Quit, then a blank separator and Delete
                // Registration; the separator is added only when something comes before it.
                if (getSettingsUrl(out url))
                {
                    options.Add(String.Format("[ <a href='{0}'>Settings...</a> ]", System.Web.HttpUtility.HtmlAttributeEncode(url)));
                }

                if (Supports("can_quit"))
                {
                    options.Add(String.Format("[ <a href='/app/{0}/quit'>Quit {1}</a> ]", _settingsPack.Guid, System.Web.HttpUtility.HtmlEncode(Title)));
                }

                // Delete is offered only when this registration is not protected and the admin has
                // not blocked deleting registrations.
                if (_protected == false && SnarlGlobals.Env.Admin.InhibitDeletingRegistrations == false)
                {
                    // separator
                    if (options.Count > 0)
                        options.Add(" ");

                    options.Add(String.Format("[ <a href='/app/{0}/delete'>Delete Registration</a> ]", _settingsPack.Guid));
                }

                if (options.Count > 0)
                {
                    sbOptions.Append("<tr><th>Options</th></tr>");

                    foreach (string s in options)
                    {
                        sbOptions.Append(HtmlHelpers.Mk2.Info("", s, ""));
                    }
                }

                // The diagnostics block is shown only when running inside Visual Studio, and each
                // Supports call there may query the application over XBus.
                if (Melon.Goodies.IsInVisualStudio)
                {
                    sbOptions.Append("<tr><th>Diagnostics</th></tr>");
                    sbOptions.Append(HtmlHelpers.Mk2.Info("AppId", Signature, ""));
                    sbOptions.Append(HtmlHelpers.Mk2.Info("Type", TypeName, ""));
                    sbOptions.Append(HtmlHelpers.Mk2.Info("Secure", IsSecure ? "Yes" : "No", ""));
                    sbOptions.Append(HtmlHelpers.Mk2.Info("Supports Console", Supports("console") ? "Yes" : "No", ""));
                    sbOptions.Append(HtmlHelpers.Mk2.Info("Supports Quit", Supports("can_quit") ? "Yes" : "No", ""));
                    sbOptions.Append(HtmlHelpers.Mk2.Info("Supports Settings", Supports("settings") ? "Yes":"No", ""));

                    string diag = diagnosticInfo;
                    if (!String.IsNullOrEmpty(diag))
                        sbOptions.Append(HtmlHelpers.Mk2.Code("Detail", diag, ""));
                }

                sbOptions.Append("</table>");

                return sbOptions.ToString();
            }
        }
        #endregion

        public bool SupportsConsole
        {
            get
            {
                return Supports("console");
            }
        }

        /// <summary>
        /// Queries the application once for its features and caches a parsed reply; the lookup is
        /// an exact, case-sensitive match, and false is returned while no features are cached.
        /// </summary>
        public bool Supports(string feature)
        {
            if (_features == null)
            {
                XBusRequest xr = new XBusRequest("snarl:supported_features");
                XBusReply reply = xr.SendTo(Signature);

                if (reply.StatusCode == XBusStatus.Ok)
                {
                    try
                    {
                        _features = JsonConvert.DeserializeObject<Registration.SupportedFeatures>(reply.ToString());
                    }
                    catch
                    {
                    }
                }
            }

            return _features != null && _features.Features.Contains(feature);
        }

        #region diagnosticInfo
        /// <summary>
        /// Returns the Text field of the application's diagnostics reply, or an empty string when
        /// the reply is not Ok.
        /// </summary>
        private string diagnosticInfo
        {
            get
            {
                string s = "";

                XBusRequest xr = new XBusRequest("snarl:get_diagnostics");
                XBusReply reply = xr.SendTo(Signature);

                if (reply.StatusCode == XBusStatus.Ok)
                {
                    SnarlGenericXBusReply response = JsonConvert.DeserializeObject<SnarlGenericXBusReply>(reply.ToString());
                    s = response.Text;
                }

                return s;
            }
        }
        #endregion

        #region getSettingsUrl
        private bool getSettingsUrl(out string url)
        {
            bool gotUrl = false;
            url = "";

            // Applications use their config URL when it is a real URL, otherwise the local
            // /app/{guid}/configure page; extensions are looked up among loaded add-ons by AppId;
            // every other type gets no URL.
            switch (Type)
            {
                case RegistrationTypes.Application:
                    if (this.IsConfigurable == true)
                    {
                        gotUrl = true;
                        url = Melon.Web.IsUrl(_configUrl) ? _configUrl : String.Format("/app/{0}/configure", _settingsPack.Guid);
                    }
                    break;

                case RegistrationTypes.Extension:
                    LoadedExtension e = SnarlGlobals.AddOnsRoster.Extensions.Find(r => r.Info.AppId == Signature);
                    if (e != null)
                    {
                        if (e.IsConfigurable == true)
                        {
                            gotUrl = true;
                            url = String.Format("/extension/{0}/configure", e.Guid);
                        }
                    }
                    break;
            }

            return gotUrl;
        }
        #endregion

        #region getVersionInfo
        private string getVersionInfo()
        {
            string v = "n/a";

            // Version lookup needs a live registration; inactive ones return "n/a" without
            // touching any process.
            if (!this.IsActive)
                return v;

            Process pRegistering = null;
            try
            {
                // GetProcessById throws when no process has that pid; the null check below then
                // returns "n/a".
                pRegistering = Process.GetProcessById(_meta.SenderPid);
            }
            catch (Exception)
            {
            }

            if (pRegistering == null)
                return v; // nothing at that pid

            // get the application file
            string app = "";

            try
            {
                // MainModule can throw when access to another process is denied, which leaves app
                // empty.
                app = pRegistering.MainModule.FileName;
            }
            catch (Exception)
            {
            }

            if (string.IsNullOrEmpty(app))
                return v; // probably no access to file

            FileVersionInfo fvi = null;
            try
            {
                fvi = FileVersionInfo.GetVersionInfo(app);
            }
            catch (Exception)
            {
            }

            if (fvi != null)
                v = String.Format("{0}.{1}.{2}.{3}", fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart, fvi.FilePrivatePart);

            return v;
        }
        #endregion
        #endregion

        #region AdminGetEvents
        /// <summary>
        /// Builds rule-source picker rows: a first row that matches any event via event=*, then one
        /// row per non-default event, with the GUID and id URL-encoded and the label HTML-encoded.
        /// </summary>
        public string AdminGetEvents(string ruleGuid)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat("<tr><td class='c'><a href='/rule/{0}/update/source/app={1}&event=*'>{2} notifies anything</a></td></tr>", ruleGuid, System.Web.HttpUtility.UrlEncode(_settingsPack.Guid), System.Web.HttpUtility.HtmlEncode(Title));

            foreach (Event e in _events)
            {
                if (e.Id != "*")
                {
                    sb.AppendFormat("<tr><td class='c'><a href='/rule/{0}/update/source/app={1}&event={2}'>{3}</a></td></tr>",
                        ruleGuid,
                        System.Web.HttpUtility.UrlEncode(_settingsPack.Guid), System.Web.HttpUtility.UrlEncode(e.Id),
                        System.Web.HttpUtility.HtmlEncode(Melon.Formatting.Capitalise(e.Label, false)));
                }
            }

            return sb.ToString();
        }
        #endregion

        #region safeGetProcessName
        /// <summary>
        /// Used in the blocked re-registration message; a pid with no running process yields e.g.
        /// "(Unknown) (1234)", and the pid is always appended.
        /// </summary>
        private string safeGetProcessName(int pid)
        {
            string name = "(Unknown)";

            Process p = null;
            try
            {
                p = Process.GetProcessById(pid);
                if (p != null)
                    name = p.ProcessName;
            }
            catch (Exception)
            {
            }

            return String.Format("{0} ({1})", name, pid);
        }
        #endregion
        #endregion

        #endregion
    }
}
