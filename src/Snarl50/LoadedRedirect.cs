/*
 * Wraps one Redirect so the host can open and close it, list its schemes, pass it console input,
 * send notifications through it and render its admin pages. The guid is derived once from the
 * redirect's full type name in the constructor. Open records success, or a failure message in
 * _lastError. The members below check _isOpen first, so a redirect that failed to open offers no
 * schemes, sends nothing and refuses console and admin requests. Info is read fresh from the
 * redirect each time, and its name is filled from the type when empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Web;
using Melon;
using SnarlSupport;

namespace Snarl50 {
    public class LoadedRedirect : ConsoleHandler {
        private Redirect _redirect;
        private bool _isOpen = false;
        private string _lastError = "";
        private string _guid;

        public LoadedRedirect(Redirect redirect) {
            _redirect = redirect;
            // The guid depends only on the redirect's full type name.
            _guid = StableGuid(redirect.GetType().FullName);
        }

        public void Open() {
            try {
                _isOpen = _redirect.Open();
                if (!_isOpen) {
                    // A false return gets a fixed message, while an exception keeps its own
                    // message.
                    _lastError = "Failed to start";
                }
            }
            catch (Exception e) {
                _isOpen = false;
                _lastError = e.Message;
            }

            if (!_isOpen) {
                Trace.WriteLine(string.Format("redirect: {0} failed to open: {1}", _redirect.GetType().Name, _lastError));
            }
        }

        public void Close() {
            // The redirect's Close is called only while open, so repeated calls do nothing.
            if (_isOpen) {
                _isOpen = false;
                _redirect.Close();
            }
        }

        public RedirectInfo Info {
            get {
                // A null Info becomes an empty RedirectInfo. When the redirect returns its own
                // object, the default name is written into that object.
                RedirectInfo info = _redirect.Info;
                if (info == null) {
                    info = new RedirectInfo();
                }
                if (string.IsNullOrEmpty(info.Name)) {
                    info.Name = _redirect.GetType().Name;
                }
                return info;
            }
        }

        public string guid {
            get {
                return _guid;
            }
        }

        public string LastError {
            get {
                return _lastError;
            }
        }

        public List<Scheme> Schemes {
            get {
                // A closed redirect reports an empty list rather than asking the redirect.
                return _isOpen ? _redirect.Schemes : new List<Scheme>();
            }
        }

        public bool SupportsConsole {
            get {
                // Info is fetched again on every call.
                return (Info.Flags & RedirectFlags.SupportsArgV) != 0;
            }
        }

        public override void ArgsReceived(string[] argv, StdOut stdOut) {
            if (!_isOpen) {
                stdOut.Print(string.Format("\r\n{0} is not running: type 'exit' to leave\r\n", Info.Name));
                return;
            }
            _redirect.ArgsReceived(argv, stdOut);
        }

        // on a thread of its own, so a slow service doesn't hold up the caller
        public void SendAsync(Notification notification, string schemeId, bool isTest) {
            // A closed redirect drops the send silently, so no test result notification appears
            // either.
            if (!_isOpen) {
                return;
            }

            // The NotificationInfo is built on the caller's thread, before the worker starts.
            NotificationInfo info = new NotificationInfo(notification);
            Thread t = new Thread(() => {
                SnarlStatusCodes result;
                try {
                    result = _redirect.Send(info, schemeId);
                }
                catch (Exception e) {
                    Trace.WriteLine(string.Format("redirect: {0} failed to send: {1}", Info.Name, e.Message));
                    // An exception from Send is logged and counted as Failed.
                    result = SnarlStatusCodes.Failed;
                }

                // A test reports its outcome as a notification with a yes or no icon; a Failed
                // result reads "Failed: Failed".
                if (isTest) {
                    bool ok = result == SnarlStatusCodes.Success;
                    SnarlGlobals.DoSnarlNotification(Info.Name + " test", ok ? "Succeeded" : "Failed: " + result.ToString(), ok ? "!system-yes" : "!system-no");
                }
            });
            // Background threads don't keep the process alive at exit.
            t.IsBackground = true;
            t.Start();
        }

        public HtmlContent DoWebAdminRequest(WebAdminRequest request) {
            // Needs both an open redirect and the SupportsWebAdmin flag.
            if (!_isOpen || (Info.Flags & RedirectFlags.SupportsWebAdmin) == 0) {
                return ManagementServer.ErrorResponse(AdminServerErrors.NotImplemented, "", "");
            }
            return _redirect.HandleWebAdminRequest(request);
        }

        private string mgmtIcon(int size) {
            return string.Format("<img{2} src='/imx/{0}' width='{1}' height='{1}'>", Info.IconPath, size, _isOpen ? "" : " class='grey'");
        }

        private string mgmtSettingsUrl {
            get {
                // A closed redirect has no settings link. The redirect's own SettingsUrl wins over
                // the built-in configure page.
                if (!_isOpen) {
                    return "";
                }
                if (!string.IsNullOrEmpty(Info.SettingsUrl)) {
                    return Info.SettingsUrl;
                }
                if ((Info.Flags & RedirectFlags.SupportsWebAdmin) != 0) {
                    return "/redirect/" + _guid + "/configure";
                }
                return "";
            }
        }

        private string mgmtStatus {
            get {
                if (!_isOpen) {
                    return "<b><font class='bad'>Failed to start: " + HttpUtility.HtmlEncode(_lastError) + "</font></b><br>";
                }
                return "";
            }
        }

        public string MgmtSummary {
            get {
                StringBuilder sb = new StringBuilder();
                // Icon and name link to the redirect's show page, keyed by its guid.
                sb.AppendFormat("<tr><td class='topc'><a href='/redirect/{0}/show'>{1}<br>{2}</a></td><td class='top'>", _guid, mgmtIcon(48), HttpUtility.HtmlEncode(Info.Name));
                if (!string.IsNullOrEmpty(Info.Summary)) {
                    sb.Append(HttpUtility.HtmlEncode(Info.Summary));
                }
                sb.Append("<br>" + mgmtStatus);
                // mgmtSettingsUrl is evaluated twice here, each time reading Info afresh.
                if (mgmtSettingsUrl != "") {
                    sb.AppendFormat("[ <a href='{0}'>Settings</a> ]<br>", mgmtSettingsUrl);
                }
                sb.Append("</td></tr>");
                return sb.ToString();
            }
        }

        public HtmlContent MgmtInfoPage {
            get {
                RedirectInfo info = Info;
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("<h2>{0}<br>{1}</h2>", mgmtIcon(64), HttpUtility.HtmlEncode(info.Name));
                sb.Append("<center><table width='90%'>");
                // The full description is preferred, with the summary as fallback.
                sb.Append(HtmlHelpers.Mk2.Info("", HttpUtility.HtmlEncode(string.IsNullOrEmpty(info.FullDescription) ? info.Summary : info.FullDescription), ""));
                if (info.Version != null) {
                    sb.Append(HtmlHelpers.Mk2.Info("Version", info.Version.ToString(), ""));
                }
                // DateTime.MinValue is treated as no build date.
                if (info.BuildDate != DateTime.MinValue) {
                    sb.Append(HtmlHelpers.Mk2.Info("Built", info.BuildDate.ToString("d MMM yyyy"), ""));
                }
                sb.Append(HtmlHelpers.Mk2.Info("Copyright", HttpUtility.HtmlEncode(info.Copyright), ""));
                if (!string.IsNullOrEmpty(info.SupportURL)) {
                    sb.Append(HtmlHelpers.Mk2.Info("Support", string.Format("<a href='{0}'>{0}</a>", info.SupportURL), ""));
                }
                if (!string.IsNullOrEmpty(info.SupportEmail)) {
                    sb.Append(HtmlHelpers.Mk2.Info("Email", HttpUtility.HtmlEncode(info.SupportEmail), ""));
                }
                sb.Append(HtmlHelpers.Mk2.Info("Status", _isOpen ? "Running" : mgmtStatus, ""));
                if (mgmtSettingsUrl != "") {
                    sb.Append(HtmlHelpers.Mk2.Info("", string.Format("<a href='{0}'>Settings...</a>", mgmtSettingsUrl), ""));
                }
                sb.Append("</table>");

                // Schemes is empty while closed, so the scheme table is left out.
                List<Scheme> schemes = Schemes;
                if (schemes.Count > 0) {
                    sb.Append("<table width='90%'><tr><th>Scheme</th><th>Action</th><th>Options</th></tr>");
                    foreach (Scheme scheme in schemes) {
                        // Each Test link carries the redirect guid and the scheme id in its path.
                        sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td nowrap>[ <a href='/test/redirect/{2}/{3}'>Test</a> ]</td></tr>",
                            HttpUtility.HtmlEncode(scheme.Name), HttpUtility.HtmlEncode(scheme.Action), _guid, scheme.Id);
                    }
                    sb.Append("</table>");
                }
                sb.Append("</center>");
                return new HtmlContent(sb.ToString(), "", HtmlContent.HttpStatusCodes.Success);
            }
        }
    }
}
