/*
 * Holds process-wide state as static members: version and build details, settings, the rosters of
 * applications, networks, rules and notifications, the two built-in App instances, windows and
 * started services. Incoming requests enter through DoRequest, which matches the lowercased
 * command and hands off to a roster or to Notify. Notify chooses a Registration (the
 * subscription-manager app for forwarded items, SnarlApp for anonymous ones, otherwise a roster
 * lookup) and lets it handle the notification. DecodeLegacyIconType turns an icon specification
 * into local file, URL and stock entries, downloading or extracting images into temporary files.
 * MasterSettings, BuildInfo, SnarlApp and SubsManagerApp start null and must be assigned before
 * helpers that read them run.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using System.Web;


using Snarl.CoreServices;

using SnarlSupport;

using Melon;

namespace Snarl50
{
    public static class SnarlGlobals
    {
        public static string FullReleaseName
        {
            // Appends the beta label after a space only when it is non-empty. Release R with beta
            // label B gives "R B", and with an empty label just "R".
            get { return Version.ReleaseNumber + ((Version.BetaRelease != "") ? (" " + Version.BetaRelease) : ""); }
        }

        public static string FullName
        {
            get { return "Snarl " + SnarlGlobals.FullReleaseName; }
        }

        public static string VersionString
        {
            // Places the system version and revision, dot-separated after a "V", in brackets after
            // the full release name.
            get { return FullReleaseName + " (V" + SnarlGlobals.Version.SystemVersion.ToString() + "." + SnarlGlobals.Version.SystemRevision.ToString() + ")"; }
        }
        
        public static string BuildString
        {
            // Reads all four parts of BuildInfo.Version, and BuildInfo starts null. This property,
            // and DoHelloMessage which uses it, throws until BuildInfo is assigned.
            get { return string.Format("{0} ({1}.{2}.{3}.{4})", SnarlGlobals.FullReleaseName, BuildInfo.Version.Major, BuildInfo.Version.Minor, BuildInfo.Version.Build, BuildInfo.Version.Revision); }
        }

        public static PublicVersionInfo Version = new PublicVersionInfo();
        public static BuildInfo BuildInfo = null;
        public static PublicTelemetry InternalSettings = new PublicTelemetry();

        public static void Debug(string str)
        {
        }

        /// <summary>
        /// OpenService adds each service it is given to this list, and CloseService removes it
        /// again.
        /// </summary>
        public static List<CoreService> Services = new List<CoreService>();

        public static bool IsRunning
        {
            get
            {
                return _isRunning;
            }
        }

        /// <summary>
        /// The only writer of _isRunning. IsRunning reports the last value passed here, and false
        /// before the first call.
        /// </summary>
        public static void SetIsRunning(bool isRunning)
        {
            _isRunning = isRunning;
        }

        private static bool _isRunning = false;

        public static SnarlShared.MasterSettingsPack MasterSettings = null;

        public static void WriteSettings()
        {
            // When the telemetry marks settings as read-only, nothing is written and the call
            // returns silently. Otherwise the whole MasterSettings object is saved as indented
            // JSON, replacing any existing settings.json in the folder from GetSettingsPath.
            if (InternalSettings.SettingsAreReadOnly == false) {
                System.IO.File.WriteAllText(GetSettingsPath() + "\\settings.json", Newtonsoft.Json.JsonConvert.SerializeObject(MasterSettings, Newtonsoft.Json.Formatting.Indented).ToString());
            }
        }

        public static NotificationHistory NotificationHistory = new NotificationHistory();

        private static int _token = 400;

        public static int GetNextNotificationToken()
        {
            // Each call adds 4 before returning, so tokens run 404, 408, 412 and so on, all
            // multiples of 4 above 400.
            return _token += 4;
        }

        // --------------------------------------------------------------------

        public static AddOnsRoster AddOnsRoster = new AddOnsRoster();

        public static void Console(string str, StdOut stdout)
        {
            // A null writer makes the call a no-op. Otherwise the text is preceded by CRLF, so
            // each message starts on a fresh line.
            if (stdout != null) {
                stdout.Print("\r\n" + str);
            }
        }

        public static GlobalSettings Settings
        {
            get
            {
                return _settings;
            }
        }

        private static GlobalSettings _settings = new GlobalSettings();

        /// <summary>
        /// Return the full path to the 'etc' folder in the Snarl application folder.
        /// </summary>
        public static string AppEtcPath
        {
            get
            {
                // Appends "etc\" directly to whatever FilesAndFolders.GetCurrentDirectory returns,
                // with no separator inserted.
                return FilesAndFolders.GetCurrentDirectory() + "etc\\";
            }
        }

        /// <summary>
        /// Return the full path to the 'etc' folder in the user's application data folder.
        /// </summary>
        /// 
        public static string GetSettingsPath()
        {
            // The result ends with a backslash, so callers can append bare names.
            // GetServicesSettingsPath below returns its "services\" subfolder.
            return FilesAndFolders.MakeSafePath(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)) + "full pellario\\snarl 5.0\\etc\\";
        }

        public static string GetServicesSettingsPath()
        {
            return FilesAndFolders.MakeSafePath(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)) + "full pellario\\snarl 5.0\\etc\\services\\";
        }

        public static string MakeSnarlSafe(string s)
        {
            // Doubles every '&' and '=', e.g. "a=b&c" becomes "a==b&&c". These are the characters
            // that separate keys and values in request strings such as the one
            // CreateTestNotification builds.
            return s.Replace("&", "&&").Replace("=", "==");
        }

        public static void LaunchMgmtServer()
        {
            // Process.Start with a URL hands it to the shell, which opens the default browser at
            // the management server root. The overload below appends a page name after the
            // trailing slash.
            System.Diagnostics.Process.Start(MgmtServerUrl);
        }

        public static void LaunchMgmtServer(string page)
        {
            System.Diagnostics.Process.Start(MgmtServerUrl + page);
        }

        public static string MgmtServerUrl
        {
            get
            {
                return String.Format("http{0}://localhost:{1}/", (MasterSettings.Config.Admin.UseSslForMgmtServer ? "s" : ""), MasterSettings.Config.Admin.MgmtServerPort);
            }
        }

        public static bool ChangeAdminServerPort(int port)
        {
            bool changed = false;

            // Ports outside 1–65535, or equal to the current port, return false with nothing
            // changed. For example, 0, 70000 or the current port all leave the server untouched.
            if ((port > 0) && (port < 65536) && (port != MasterSettings.Config.Admin.MgmtServerPort)) {
                int oldPort = MasterSettings.Config.Admin.MgmtServerPort;
                // The new port is stored before StartManagementServer runs and is restored in the
                // failure branch. MasterSettings therefore keeps the old port unless the start
                // reports success.
                MasterSettings.Config.Admin.MgmtServerPort = port;
                // Held so it can be stopped once the replacement starts, or written back to
                // BootStrap.ManagementServer if the start fails.
                AsyncWebServer oldServer = BootStrap.ManagementServer;

                if (BootStrap.StartManagementServer()) {
                    // The old server is stopped only after the new one has started, and the
                    // settings file is written only on this success path.
                    if (oldServer != null) oldServer.Stop();
                    WriteSettings();
                    DoSnarlNotification(
                        "Management Server Updated",
                        String.Format("The management server can now be accessed at {0}\n\nClick this notification to re-launch the server now.", MgmtServerUrl),
                        "!system-yes",
                        "",
                        MgmtServerUrl
                    );
                    changed = true;
                } else {
                    DoSnarlNotification(
                        "Couldn't change management server port",
                        "The port specified may be in use by another service, or you may not have the right permissions to use the port.",
                        "!system-warning",
                        "",
                        ""
                    );
                    MasterSettings.Config.Admin.MgmtServerPort = oldPort;
                    BootStrap.ManagementServer = oldServer;
                }
            }

            return changed;
        }

        public static int OpenService(CoreService service)
        {
            int r = 0;

            if (service != null) {
                // Start's return value is passed back but does not decide whether the service is
                // listed: any non-null service is added after Start. A null service yields 0 and
                // nothing is added.
                r = service.Start();
                SnarlGlobals.Services.Add(service);
            }

            return r;
        }

        public static void CloseService(CoreService service)
        {
            if (service != null) {
                // List.Remove drops only the first matching entry, so a service opened twice stays
                // listed once after one close.
                service.Stop();
                SnarlGlobals.Services.Remove(service);
            }
        }

        public static string MakeFriendlyAppIdentifier(string s)
        {
            string[] tokens = { " ", "=", "&", "?" };

            // Null or empty input gives an empty string. Otherwise spaces, '=', '&' and '?' are
            // removed, e.g. "My App?v=1" becomes "MyAppv1".
            if (String.IsNullOrEmpty(s)) {
                return "";
            }

            foreach (string token in tokens) {
                s = s.Replace(token, "");
            }

            return s;
        }

        public static SnarlResult Notify(Snarl50.Objects.OxideNotificationContent content, Snarl50.Objects.NotificationMetadata meta)
        {
            Registration app = null;

            // Returned as is when no branch below picks an app and replaces it, so the caller sees
            // NotRegistered in that case.
            SnarlResult subResult = new SnarlResult(SnarlStatusCodes.NotRegistered, "Application not registered");

            // have to check the raw notification fields since I've altered these so
            // anonymous notifications get the sig set to the source of the notification
            // for internal forwardings

            // forwarded
            if (meta.IsForwardedNotification) {
                // Rewrites meta.EventId in place, so the caller's metadata carries the forwarded
                // class afterwards. The anonymous branch below does the same with its own classes.
                meta.EventId = SpecialEventClasses.AnonymousForwardedNotification;
                app = SnarlGlobals.SubsManagerApp;
            } else if (meta.IsAppIdMissing) {
                // if here the ap sig was not set which probably means it was a
                // V0 notification, or a new anonymous notification

                if (MasterSettings.Config.Security.AppsMustRegister) {
                    // Leaves app null, so this AccessDenied result is what the method returns.
                    subResult = new SnarlResult(SnarlStatusCodes.AccessDenied, "Anonymous notifications have been blocked");
                }
                else {
                    // Anonymous notifications use the main SnarlApp instance
                    app = SnarlGlobals.SnarlApp;
                    meta.EventId = meta.IsFromRemoteHost
                        ? SpecialEventClasses.AnonymousRemoteNotification
                        : SpecialEventClasses.AnonymousLocalNotification;
                }
            }
            else {
                // On failure the roster's own result is kept as the return value, so the caller
                // sees why the lookup failed.
                subResult = SnarlGlobals.AppRoster.FindByAppId(meta.AppId, meta.Password, out app);
                if (!subResult.Success) {
                    app = null;
                }
            }

            if (app != null) {
                subResult = app.Notify(content, meta);
            }

            return subResult;
        }

        public static SnarlResult Notify(Request request)
        {
            // Forwarded requests skip both the anonymous check and the roster lookup. They go to
            // SubsManagerApp under the forwarded event class.
            if (request.IsForward) {
                return SubsManagerApp.Notify(SpecialEventClasses.AnonymousForwardedNotification, request);
            }

            Registration app = null;

            // Starts as the sender's event id and is replaced only for anonymous requests.
            string e = request.EventId;

            // A request counts as anonymous only when it has no app id and its token is 0. One
            // that carries a token without an app id still goes through the roster lookup below.
            if (request.AppIdMissing && request.Token == 0) {
                if (MasterSettings.Config.Security.AppsMustRegister) {
                    return new SnarlResult(SnarlStatusCodes.AccessDenied, "Anonymous notifications have been blocked");
                }

                // Anonymous notifications use the main SnarlApp instance
                app = SnarlGlobals.SnarlApp;
                e = (request.IsRemote)
                ? SpecialEventClasses.AnonymousRemoteNotification
                : SpecialEventClasses.AnonymousLocalNotification;

                // -------------------------------------------------------------
                // LEGACY NOTE
                // -------------------------------------------------------------
                // V41 and earlier sent anonymous notifications as part of the
                // main SnarlApp signature; any earlier version used the specific
                // anonymous signatures (for local and remote notifications not
                // but forwarded notifications received by a proxy. In its current
                // form SnarlApp can handle anonymous notifications of any type.
                // -------------------------------------------------------------
            }
            else {
                // if here, the AP sig was *NOT* missing so we were supplied something - look
                // up the sub and handle no sub. This is a still a V0 notification but by the
                // other client (kntnotify)

                SnarlStatusCodes s = SnarlGlobals.AppRoster.Find(request, out app);
                // Any roster status other than Success is returned as is, before the null check
                // below.
                if (s != SnarlStatusCodes.Success) {
                    return new SnarlResult(s);
                }
            }

            // Reached with a null app if SnarlApp is unset, or if the roster reported success
            // without supplying an app.
            if (app == null) {
                return new SnarlResult(SnarlStatusCodes.NotRegistered, "Application not registered");
            }

            return app.Notify(e, request);
        }

        public static Notification CreateTestNotification(string text = "")
        {
            // An empty string, the default, is replaced with placeholder body text. The text is
            // placed in the request string exactly as given, after "text=".
            if (text == "") {
                text = "Test body text";
            }

            Request request = new Request("notify?title=Test Message&text=" + text, System.Diagnostics.Process.GetCurrentProcess().Id, SnarlGlobals.Version.Win32IPCVersion);
            // Uses SnarlApp's first event, so SnarlApp must be assigned and have at least one
            // event. The request is tagged with this process's id and the Win32 IPC version.
            return new Notification(SnarlApp, SnarlApp.Events[0], request);
        }

        public static SnarlStatusCodes DoHelloMessage()
        {
            System.Reflection.Assembly myAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            System.Diagnostics.FileVersionInfo info = System.Diagnostics.FileVersionInfo.GetVersionInfo(myAssembly.Location);

            // In DecodeLegacyIconType's leading-dot form, ".snarl" stands for etc\icons\snarl.png
            // under the working directory. The method returns the status of the welcome
            // notification.
            return DoSnarlNotification(
                "Welcome to Snarl!",
                "Snarl " + BuildString + "\r\n" + info.LegalCopyright + "\r\nhttp://www.getsnarl.info",
                ".snarl",
                SNARL_MISC_BITS.SNARL_CLASS_WELCOME,
                ""
            );
        }

        public static SnarlStatusCodes DoSnarlNotification(Request request, string eventId = "")
        {
            // An empty event id falls back to the general class, "OtherMessages". The notification
            // goes out through SnarlApp, and its SnarlResult is reduced to a legacy status code.
            if (eventId == "") {
                eventId = SNARL_MISC_BITS.SNARL_CLASS_GENERAL;
            }

            return SnarlGlobals.SnarlApp.Notify(eventId, request).LegacyResultAsStatusCode;
        }

        //
        // Generic notification - use this for telling users stuff, or when they ask for
        // testing
        //

        public static SnarlStatusCodes DoSnarlNotification(string title, string text, string icon = "!system-warning", string eventId = "", string callback = "")
        {
            // The event id is not part of the built request; it is handed to the overload above,
            // which chooses the event class. A call giving all six strings binds to the next
            // overload instead of this one.
            Request request = RequestBuilder.EZNotifyRequest(title, text, icon, "", callback, "");
            return DoSnarlNotification(request, eventId);
        }

        public static SnarlStatusCodes DoSnarlNotification(string title, string text, string icon, string eventId, string callback, string callbackLabel)
        {
            Request request = RequestBuilder.EZNotifyRequest(title, text, icon, "", callback, "");
            // Builds the same request as the overload above, with an extra "callback-label" entry
            // holding the label.
            request.Add("callback-label", callbackLabel);

            return DoSnarlNotification(request, eventId);
        }

        public static bool IsStaticCallbackPrefix(string prefix)
        {
            // Any prefix other than "uid" or the empty string counts as static, e.g. "http" gives
            // true and "uid" gives false.
            return (prefix != "uid") && (prefix != "");
        }

        public static bool IsValidMenuIconPrefix(string icon, out string prefix, out string data)
        {
            prefix = "";
            data = "";

            string[] prefixes = { "file", "stock", "url" };

            foreach (string p in prefixes) {
                // Matching is case-sensitive and the first listed prefix wins. "file:" with
                // nothing after it is still accepted, giving empty data. A null icon throws.
                if (icon.StartsWith(p + ":")) {
                    prefix = p;
                    try { data = icon.Substring(p.Length + 1); } catch { };
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Maps a source URL to the temporary file it was downloaded to. DownloadIconFromUrl adds
        /// entries and removes them again when a download fails.
        /// </summary>
        public static Dictionary<string, string> IconCache = new Dictionary<string, string>();


        private static bool isValidIconPrefix(string icon, out string prefix, out string data)
        {
            prefix = "";
            data = "";

            string[] prefixes = { "file", "stock", "url" };

            foreach (string p in prefixes) {
                // Stricter than IsValidMenuIconPrefix: at least two characters must follow the
                // colon. "url:x" (5 characters, needs more than 5) is rejected, while "url:xy" is
                // accepted.
                if (icon.StartsWith(p + ":") && (icon.Length > p.Length + 2)) {
                    prefix = p;
                    try { data = icon.Substring(p.Length + 1); } catch { }
                    return true;
                }
            }

            return false;
        }

        //
        // This method is tasked with downloading an icon from a URL and saving it
        // locally for passing to individual protocols. This local filename is what
        // we return
        //

        public static string DownloadIconFromUrl(string url, bool useCachedIcon = true)
        {
            // Anything Melon.Web.IsUrl rejects returns an empty string without touching the cache.
            if (!Melon.Web.IsUrl(url)) {
                return "";
            }

            if (useCachedIcon) {
                if (IconCache.ContainsKey(url)) {
                    // A cache hit returns the stored path without checking that the file still
                    // exists. Passing useCachedIcon as false makes the method download again and
                    // overwrite the entry.
                    return IconCache[url];
                }
            }

            // The target is the prefixed temp folder name followed by a new GUID, with no file
            // extension.
            string f = SnarlSupport.General.GetPrefixedTempFolderName() + Guid.NewGuid().ToString();
            IconCache[url] = f;

            using (System.Net.WebClient webClient = new System.Net.WebClient()) {
                try {
                    // The download runs synchronously, so the caller waits for it. On any failure
                    // the cache entry is removed and an empty string is returned.
                    webClient.DownloadFile(url, f);
                } catch (Exception) {
                    IconCache.Remove(url);
                    f = "";
                }
            }

            return f;
        }

        //
        // Get and save the icon from a process
        //

        public static string SaveIconFromPid(int pid)
        {
            System.Diagnostics.Process proc = null;

            // Some notification sources might lack the required permissions
            // to access their own modules etc, deep joy; or may have gone already

            System.Diagnostics.ProcessModule module = null;
            // Looking up a process that has exited, or reading MainModule without access rights,
            // throws; both cases return an empty string.
            try {
                proc = System.Diagnostics.Process.GetProcessById(pid);
                module = proc.MainModule;
            } catch (Exception) {
                return "";
            } finally {
                if (proc != null) proc.Dispose();
            }

            // ...and some don't have icons, despite being full GUI flagged...

            System.Drawing.Icon icon = null;

            try {
                // Takes the icon associated with the process's executable file.
                icon = System.Drawing.Icon.ExtractAssociatedIcon(module.FileName);
            } catch (Exception) {
                return "";
            }

            if (icon == null) {
                return "";
            }

            // Each call writes a new PNG named "a-" plus a GUID in the temp folder, so repeated
            // calls for one pid create separate files.
            string fname = FilesAndFolders.GetTempFolderPath() + "a-" + Guid.NewGuid().ToString() + ".png";

            System.Drawing.Bitmap b = null;

            try {
                b = icon.ToBitmap();

                b.Save(fname, System.Drawing.Imaging.ImageFormat.Png);
                return fname;
            } catch (Exception) {
                return "";
            } finally {
                // Runs on both success and failure, releasing the bitmap (if one was made) and the
                // icon. fname is returned only when Save succeeded.
                if (b != null) b.Dispose();
                icon.Dispose();
            }
        }

        //
        // Tell us what the various incarnations of the icon are
        // by parsing the legacy icon tag as seen in the various
        // protocol specifications
        //

        
        public static Dictionary<IconTypes, string> DecodeLegacyIconType(string value)
        {
            // Only one branch runs per call and each adds any key once, so Add never meets a
            // duplicate. When nothing resolves, the dictionary comes back empty.
            Dictionary<IconTypes, string> rv = new Dictionary<IconTypes, string>();

            string prefix = "";
            string data = "";

            // the 'preferred' way to set icons moving forward is to prefix
            // the value with 'file', 'stock' or 'url'

            if (isValidIconPrefix(value, out prefix, out data)) {
                // Prefixed forms take priority over every legacy rule below. "stock:system-info"
                // and "!system-info" reach the same stock lookup, while "file:<path>" is kept only
                // if that file exists.
                switch (prefix) {
                    case "file":
                        if (System.IO.File.Exists(data)) {
                            rv.Add(IconTypes.File, data);
                        }
                        break;

                    case "stock":
                        setStockIcon(rv, data);
                        break;

                    case "url":
                        setUrlIcon(rv, data);
                        break;

                    default:
                        break;
                }
            }

            // legacy way to fetch icons

            // use Growl-style private icon
            else if (value == ".") {
                // Exactly "." is passed through unchanged as the file value.
                rv.Add(IconTypes.File, value);
            }

            // Pass back the file name of a system icon as a File and its name as a stock
            else if (value.StartsWith("!") && (value.Length > 1)) {
                // The text after '!' is looked up as a stock icon, which adds File, Url and Stock
                // entries when the matching PNG exists.
                setStockIcon(rv, value.Substring(1));
            }

            // Pass back the file in the Growl etc folder
            else if (value.StartsWith(".") && (value.Length > 1)) {
                // Builds <working directory>\etc\icons\<name>.png, e.g. ".snarl" gives
                // ...\etc\icons\snarl.png. This rule runs before the file-exists check, so a
                // relative path starting with '.' is treated as an icon name rather than a file.
                rv.Add(IconTypes.File, System.IO.Directory.GetCurrentDirectory() + @"\etc\icons\" + value.Substring(1) + ".png");
            }

            // Don't look at the icon: it's a URI
            else if (Melon.Web.IsUrl(value)) {
                // A URL without the "url:" prefix is downloaded the same way as a prefixed one.
                setUrlIcon(rv, value);
            }

            // use raw HICON handle
            else if (value.StartsWith("%") && (value.Length > 1)) {
                // The text after '%' is converted to a handle value, and that icon is rendered to
                // a temp file. Only a non-empty file name is added.
                System.IntPtr iconPtr = (System.IntPtr)Melon.Goodies.StringToNumber(value.Substring(1), 0);
                string fname = Melon.Drawing.Images.SaveHIconToTempFolder(iconPtr);

                if (fname != "") {
                    rv.Add(IconTypes.File, fname);
                }
            }

            // use process icon
            else if (value.StartsWith("pid:") && (value.Length > 4)) {
                // The text after "pid:" is converted to a process id, and that process's icon is
                // saved to a temp file. An empty name means nothing is added.
                int pid = Melon.Goodies.StringToNumber(value.Substring(4), 0);
                string fname = Melon.Drawing.Images.SaveProcessIconToTempFolder(pid);

                if (fname != "") {
                    rv.Add(IconTypes.File, fname);
                }
            }

            // Check for a comma, which means we have a resource string so go extract that icon. We
            // do *NOT* to a recursive call with what we extract because this could in theory then
            // chain off into a loop if someone decides it suits them to do something stupid
            else if (value.IndexOf(',') > -1) {
                // Splits at the first comma only, so "icons.dll,3" gives the file "icons.dll" and
                // the number 3, and any later commas stay in the second part.
                string[] parts = value.Split(new char[] { ',' }, 2);

                if (parts.Length == 2) {
                    string fname = Melon.Drawing.Images.ExtractIconToTempFolder(parts[0], Melon.Goodies.StringToNumber(parts[1], 0), true);
                    if (fname != "") {
                        rv.Add(IconTypes.File, fname);
                    }
                }
            }

            // OK so maybe it's just a file. Return it anyway: it won't resolve to an icon if it
            // doesn't is all!
            else if (System.IO.File.Exists(value)) {
                // Last resort: an existing path is returned as given, without checking that it
                // holds an image.
                rv.Add(IconTypes.File, value);
            }

            return rv;
        }

        private static void setUrlIcon(Dictionary<IconTypes, string> icons, string url)
        {
            // Downloads with the raw URL but records the URL-decoded form, so a URL containing
            // "%20" is stored with a space. Neither entry is added if the download failed.
            string uri = DownloadIconFromUrl(url);

            if (uri != "") {
                icons.Add(IconTypes.File, uri);
                icons.Add(IconTypes.Url, HttpUtility.UrlDecode(url));
            }
        }

        private static void setStockIcon(Dictionary<IconTypes, string> icons, string iconName)
        {
            // Looks only in etc\icons\stock under the working directory. If no PNG with that name
            // exists, nothing is added and the spec yields an empty result.
            string name = System.IO.Directory.GetCurrentDirectory() + @"\etc\icons\stock\" + iconName + ".png";
            if (System.IO.File.Exists(name)) {
                icons.Add(IconTypes.File, name);
                icons.Add(IconTypes.Url, "http://www.syvodex.net/callback/icons/system/" + iconName + ".png");
                icons.Add(IconTypes.Stock, iconName);
            }
        }

        public static class SecuritySettings
        {
            public static bool AllowUnmanagedCallbacks = true;
            public static bool AllowLegacyCallbackParameter = true;
        }

        public static class SOS
        {
            public static void Print(string str)
            {
            }
        }

        public static IconTypes GetIconType(string key)
        {
            IconTypes t = IconTypes.Unknown;

            // SplitPair divides the key at '-' into a name and a value, and only a name of "icon"
            // leads to parsing.
            KeyValuePair<string, string> pair = Melon.Formatting.SplitPair(key, '-');

            if (pair.Key == "icon") {
                // Parsing ignores case, so "icon-url" and "icon-URL" both give IconTypes.Url.
                // TryParse leaves t at the enum's default on failure, hence the explicit reset to
                // Unknown.
                if (Enum.TryParse<IconTypes>(pair.Value, true, out t) == false) {
                    t = IconTypes.Unknown;
                }
            }

            return t;
        }

        public static bool HandleFormattedSystemCallback(string commandAndData)
        {
            bool handled = false;
            // Splits at the first colon only, so the id after "block:" may itself contain colons.
            string[] parts = commandAndData.Split(new char[] { ':' }, 2);

            if (parts.Length == 2) {
                if ((parts[0] == "block") && (parts[1] != "")) {
                    // Finds the registration whose guid equals the text after "block:" and
                    // deauthorises it. Other commands, an empty id or no match return false.
                    Registration app = AppRoster.AppsList.Find(r => r.guid == parts[1]);

                    if (app != null) {
                        app.SetAuthorised(false);
                        handled = true;
                    }
                }
            }

            return handled;
        }

        public static class Con
        {
            public enum ConsoleErrors
            {
                InvalidArgument,
                NotFound,
                RequiredArgumentMissing,
                UnknownCommand
            }

            public static void Print()
            {
                Print("");
            }

            public static void Print(string str)
            {
                // Output is dropped while the console window is not open. Each line is preceded by
                // CRLF.
                if (ConsoleWindow != null) {
                    ConsoleWindow.Print("\r\n" + str);
                }
            }

            public static void PrintList(Dictionary<string, string> list)
            {
                // The width is the longest key plus 2, leaving room for the colon and at least one
                // space. Keys "id" and "name" give 6, so "id:" is padded to "id:   " before its
                // value.
                int kmax = 0;

                // get longest key length
                foreach (KeyValuePair<string, string> kvp in list) {
                    if (kvp.Key.Length > kmax) {
                        kmax = kvp.Key.Length;
                    }
                }
                kmax += 2;

                // output pretty
                foreach (KeyValuePair<string, string> kvp in list) {
                    // A value of "!" marks a section header, printed as a blank line and then the
                    // key alone. Header keys still count toward the column width above.
                    if (kvp.Value == "!") {
                        SnarlGlobals.Con.Print();
                        SnarlGlobals.Con.Print(kvp.Key);
                    } else {
                        SnarlGlobals.Con.Print((kvp.Key + ":").PadRight(kmax) + kvp.Value);
                    }
                }
            }

            public static void Error(ConsoleErrors error)
            {
                if (ConsoleWindow != null) {
                    // Prints the enum member's name between marker characters and line breaks,
                    // e.g. "UnknownCommand".
                    ConsoleWindow.Print(String.Format("\r\n♦♦♦ {0}\r\n", error.ToString()));
                }
            }
        }

        /// <summary>
        /// Both start null and are used by Notify, the notification helpers and
        /// CreateTestNotification, so they must be assigned before those run.
        /// </summary>
        public static App SnarlApp;
        public static App SubsManagerApp;

        public static MainWindow mainWindow;
        public static frmConsole ConsoleWindow;
        public static frmSOS SosWindow;

        public static Form1 form;
        public static ApplicationRoster AppRoster = new ApplicationRoster();
        public static NetworkRoster NetworkRoster = new NetworkRoster();
        public static RulesRoster RulesRoster = new RulesRoster();

        public static string SnarlPassword = "";
        public static string SubsManagerAppPassword = "";

        public const string DEFAULT_EVENT_ID = "*";
        public const string DEFAULT_EVENT_NAME = "(Default)";
        public const int ICONS_PER_ROW = 6;

        public static Snarl50.Transports.TransportWin32 Win32Transport = new Snarl50.Transports.TransportWin32();

        //
        // convert our stronly-typed status codes to connectionless-style HTTP status codes
        //

        public static System.Net.HttpStatusCode StatusCodeToHttpStatus(SnarlStatusCodes statusCode)
        {
            // Any status not listed below maps to 500 Internal Server Error. Several non-error
            // outcomes, such as Logged, Scheduled and OsdNotRunning, map to 200, and NothingToDo
            // maps to 304.
            System.Net.HttpStatusCode rv = System.Net.HttpStatusCode.InternalServerError;

            switch (statusCode) {
                // Success codes
                case SnarlStatusCodes.Success:
                case SnarlStatusCodes.Logged:
                case SnarlStatusCodes.CoalescedExisting:
                case SnarlStatusCodes.OsdNotRunning:
                case SnarlStatusCodes.Scheduled:
                case SnarlStatusCodes.Updated:
                    rv = System.Net.HttpStatusCode.OK;
                    break;

                case SnarlStatusCodes.Created:
                    rv = System.Net.HttpStatusCode.Created;
                    break;

                // not modified (because nothing to do or because an update was missing
                // the 'text' element so couldn't be compiled)
                case SnarlStatusCodes.NothingToDo:
                    rv = System.Net.HttpStatusCode.NotModified;
                    break;

                // V0 protocol errors that map directly
                case SnarlStatusCodes.ArgMissing:
                case SnarlStatusCodes.InvalidArg:
                case SnarlStatusCodes.BadPacket:
                case SnarlStatusCodes.BadSocket:
                case SnarlStatusCodes.UnknownCommand:
                case SnarlStatusCodes.UnsupportedProtocol:
                case SnarlStatusCodes.HashTypeMismatch:
                case SnarlStatusCodes.UnsupportedHashing:
                case SnarlStatusCodes.UnsupportedEncryption:
                case SnarlStatusCodes.NoActionsProvided:
                case SnarlStatusCodes.UnsupportedVersion:
                case SnarlStatusCodes.InvalidHeader:
                    rv = System.Net.HttpStatusCode.BadRequest;
                    break;

                case SnarlStatusCodes.ERROR_USER_AWAY:
                case SnarlStatusCodes.ERROR_DO_NOT_DISTURB:
                case SnarlStatusCodes.ERROR_FLOODING:
                case SnarlStatusCodes.EventMuted:
                case SnarlStatusCodes.AccessDenied:
                case SnarlStatusCodes.AuthenticationFailure:
                    rv = System.Net.HttpStatusCode.Forbidden;
                    break;

                // Something missing that server expected to exist
                case SnarlStatusCodes.ERROR_NOT_FOUND:
                case SnarlStatusCodes.ERROR_NOT_SUBSCRIBED:
                case SnarlStatusCodes.NotificationNotFound:
                case SnarlStatusCodes.EventNotFound:
                case SnarlStatusCodes.NotRegistered:
                case SnarlStatusCodes.SchemeNotFound:
                    rv = System.Net.HttpStatusCode.NotFound;
                    break;

                // An object that's being set already exists
                case SnarlStatusCodes.RequestTypeConflict:
                    rv = System.Net.HttpStatusCode.NotAcceptable;
                    break;

                // Already done in another protocol... but NOT implemented in this one
                case SnarlStatusCodes.ERROR_ALREADY_SUBSCRIBED:
                case SnarlStatusCodes.ERROR_CLASS_ALREADY_EXISTS:
                case SnarlStatusCodes.ERROR_ALREADY_REGISTERED:
                case SnarlStatusCodes.NotImplemented:
                    rv = System.Net.HttpStatusCode.NotImplemented;
                    break;

                // Miscellaneous errors
                case SnarlStatusCodes.ERROR_DISCARDED:
                case SnarlStatusCodes.ERROR_COULD_NOT_DISPLAY:
                case SnarlStatusCodes.NotRunning:
                    rv = System.Net.HttpStatusCode.ServiceUnavailable;
                    break;
            }

            return rv;
        }

        //
        // Perform a request and return the status code as a string. No URL decoding here - the request
        // needs to be fully decoded before being passed in...
        //

        public static SnarlResult DoRequest(Request request)
        {
            // Any command without a case below keeps this UnknownCommand result. Matching uses the
            // lowercased command, so "Notify" and "NOTIFY" reach the same case.
            SnarlResult rv = new SnarlResult(SnarlStatusCodes.UnknownCommand, "Command '" + request.Command + "' not recognised");

            Registration foundApp = null;
            App foundSub = null;

            // dispatch

            switch (request.Command.ToLower()) {
                // System level commands

                case "version":
                    // Both "version" and "hello" return SystemVersion as the result value. "hello"
                    // also shows the welcome notification and ignores its status.
                    rv = SnarlResult.SuccessWithValue(Version.SystemVersion);
                    break;

                case "hello":
                    DoHelloMessage();
                    rv = SnarlResult.SuccessWithValue(Version.SystemVersion);
                    break;

                case "deregister":
                    // Uses the request's signature and password directly, whereas "unregister"
                    // passes the whole request to the roster.
                    rv = AppRoster.DeleteRegistration(request.AppSignature, request.Password);
                    break;

                // Init or shutdown application

                case "register":
                case "reg":
                    rv = AppRoster.Register(request, out foundSub, RegistrationTypes.Application);
                    break;

                case "unregister":
                case "unreg":
                    rv = new SnarlResult(AppRoster.Unregister(request, out foundApp));
                    break;

                // Notification class (event) support

                case "addclass":
                case "events-add":
                case "addevent":
                    // The event commands first resolve the app through AppRoster.Find. A failed
                    // lookup returns its status, and the app's events are not touched.
                    rv = new SnarlResult(AppRoster.Find(request, out foundApp));

                    if (rv.Success) {
                        rv = foundApp.AddEvent(new Snarl50.Objects.OxideEventContent(request));
                    }
                    break;

                case "remclass":
                case "events-remove":
                case "remevent":
                    rv = new SnarlResult(AppRoster.Find(request, out foundApp));

                    if (rv.Success) {
                        rv = new SnarlResult(foundApp.DeleteEvent(request));
                    }
                    break;

                case "clearclasses":
                case "events-clear":
                case "clearevents":
                    rv = new SnarlResult(AppRoster.Find(request, out foundApp));

                    if (rv.Success) {
                        // The outcome of ClearEvents is not inspected, so the result stays the
                        // successful lookup.
                        foundApp.ClearEvents();
                    }
                    break;

                // Notification-specific commands

                case "notify":
                    // Handled by Notify(Request), which picks the forwarded, anonymous or
                    // registered path.
                    rv = Notify(request);
                    break;

                case "update":
                    // Update, hide, isvisible and replay go to NotificationRoster, and its status
                    // codes are wrapped in a SnarlResult.
                    rv = new SnarlResult(NotificationRoster.LegacyUpdate(request));
                    break;

                case "hide":
                    rv = new SnarlResult(NotificationRoster.Hide(request));
                    break;

                case "isvisible":
                    rv = new SnarlResult(NotificationRoster.IsVisible(request));
                    break;

                case "replay":
                    rv = new SnarlResult(NotificationRoster.Replay(request));
                    break;

                // Notification forwarding/subscrptions support

                case "subscribe":
                    // Subscription and protocol-support commands go to NetworkRoster, wrapped the
                    // same way.
                    rv = new SnarlResult(NetworkRoster.AddSubscriber(request));
                    break;

                case "unsubscribe":
                    rv = new SnarlResult(NetworkRoster.RemSubscriber(request));
                    break;

                case "supported":
                    rv = new SnarlResult(NetworkRoster.CheckProtocolSupport(request));
                    break;

                // Testing

                case "it":
                    // simple notification
                    string iconSpec = request.SafeGetValue("icon", "");
                    // An empty or absent icon value falls back to ".", the pass-through form in
                    // DecodeLegacyIconType.
                    if (iconSpec == "") {
                        iconSpec = ".";
                    }

                    // Rewrites this request in place into a notify request and dispatches it
                    // again, so it ends in the "notify" case. Only the command, title, text and
                    // icon are changed.
                    request.SetCommand("notify");
                    request.Update("title", "Icon Test", true);
                    request.Update("text", "This is a test of the " + Melon.Formatting.Quotify(iconSpec) + " icon", true);
                    request.Update("icon", iconSpec, true);
                    rv = DoRequest(request);
                    break;

                case "at":
                    // actions test
                    request.SetCommand("notify");
                    request.Update("title", "Actions Test", true);
                    request.Update("text", "This is a test of some actions...", true);
                    request.Update("icon", "!system-info", true);
                    // Uses Add rather than Update, so the request carries three separate "action"
                    // entries, each a label and a target separated by a comma.
                    request.Add("action", "Static,explorer.exe");
                    request.Add("action", "Dynamic,@2300");
                    request.Add("action", "Web,http://www.google.com");
                    rv = DoRequest(request);
                    break;

                case "pt":
                    // protocol test
                    string passwdUsed = request.Password;
                    break;
            }

            return rv;
        }

        public static Snarl.CoreServices.EnvManager Env = null;

        public static NotificationRoster NotificationRoster = new NotificationRoster();

        public static PresenceMonitor PresenceMonitor = new PresenceMonitor();

        #region generics
        public static LoadedRedirect ForwardService = null;
        #endregion
    }
}
