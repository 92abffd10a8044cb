/*
 * Sends notifications as email through SMTP servers, with its schemes and servers kept in two
 * settings files and edited through the web admin. Open reads every section of mail-hosts.rc into
 * MailHost objects and every section of mail.rc into MailScheme objects. Each object is bound to
 * its own section, so later reads and writes go straight to that file's data. Send finds the
 * scheme by id and its server by the scheme's hostguid, expands the subject and body templates and
 * hands everything to Melon.MailHelpers.SendEmail. HandleWebAdminRequest dispatches the admin
 * commands, which change the lists and the files together, and _lastError carries a failure from
 * Send to the test command.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Web;
using SnarlSupport;

namespace Snarl50.Redirects {

    // schemes are the sections of mail.rc; the SMTP hosts they name by hostguid are the sections of mail-hosts.rc
    public class Mail : Redirect {

        /// <summary>
        /// Null until Open runs; Info and ArgsReceived read it.
        /// </summary>
        private RedirectInfo _info;
        private IniFile _config;
        /// <summary>
        /// Mirrors the sections of _config. Adds and deletes have to change both the list and the
        /// file, as the admin commands do, or the two drift apart.
        /// </summary>
        private List<MailScheme> _schemes;
        private IniFile _hostConfig;
        /// <summary>
        /// Mirrors the sections of _hostConfig; a MailHost keeps no copies, so edits to its section
        /// show at once.
        /// </summary>
        private List<MailHost> _hosts;
        /// <summary>
        /// Last failure text from Send, read by the "test" command. It is not cleared on success,
        /// so it only has meaning right after a failed Send.
        /// </summary>
        private string _lastError = "";

        public override bool Open() {
            _info = new RedirectInfo();
            _info.Name = "Email";
            _info.Summary = "Sends notifications as email messages via an SMTP server";
            _info.IconPath = Melon.FilesAndFolders.GetCurrentDirectory() + "redirect\\mail.png";
            _info.BuildDate = new DateTime(2017, 4, 28);
            _info.Copyright = "Copyright © 2017 full pellario products";
            _info.SupportEmail = "";
            _info.SupportURL = "http://snarl.syvodex.net/";
            _info.Version = new Version(5, 0, 3);
            _info.Flags = RedirectFlags.SupportsWebAdmin | RedirectFlags.SupportsArgV;

            _hosts = new List<MailHost>();
            _hostConfig = new IniFile(SnarlGlobals.GetSettingsPath() + "mail-hosts.rc");
            // Each section name becomes that host's Guid.
            foreach (string section in _hostConfig.GetSections()) _hosts.Add(new MailHost(_hostConfig.Section(section)));

            _schemes = new List<MailScheme>();
            _config = new IniFile(SnarlGlobals.GetSettingsPath() + "mail.rc");
            // The section name is passed as the scheme's guid, which Schemes publishes as the id
            // and Send looks up.
            foreach (string section in _config.GetSections()) _schemes.Add(new MailScheme(_config.Section(section), section));

            return true;
        }

        public override void Close() {
            base.Close();
        }

        public override RedirectInfo Info {
            get {
                return _info;
            }
        }

        /// <summary>
        /// With no arguments, prints a coloured banner with the name, version and build date; every
        /// call ends with the "$ " prompt.
        /// </summary>
        public override void ArgsReceived(string[] argv, StdOut stdOut) {
            if (argv.Length == 0) {
                stdOut.SetColours(Color.FromArgb(0, 84, 147), Color.White);
                stdOut.Print(string.Format("\r\n\r\n{0} Redirect {1:0.00}", _info.Name, _info.Version));
                stdOut.Print(string.Format("\r\nBuilt on: {0:dd MMM yy}", _info.BuildDate));
                stdOut.Print("\r\n");
            }

            stdOut.Print("\r\n$ ");
        }

        public override List<Scheme> Schemes {
            get {
                List<Scheme> schemes = new List<Scheme>();
                // Built fresh from _schemes on each read, so added or deleted schemes show up at
                // once.
                foreach (MailScheme scheme in _schemes) schemes.Add(new Scheme(scheme.guid, scheme.Name, "Email " + scheme.Recipient));
                return schemes;
            }
        }

        public override SnarlStatusCodes Send(NotificationInfo notification, string schemeId) {
            // The reserved "___test___" id is answered with NotImplemented without looking up any
            // scheme.
            if (schemeId == "___test___") return SnarlStatusCodes.NotImplemented;

            MailScheme scheme = _schemes.Find(r => r.guid == schemeId);
            // Unknown ids give SchemeNotFound rather than Failed.
            if (scheme == null) return SnarlStatusCodes.SchemeNotFound;

            // A scheme whose server was deleted keeps its old hostguid, finds no host here and
            // fails with the message below.
            MailHost host = _hosts.Find(r => r.Guid == scheme.HostGuid);
            if ((!scheme.IsValid) || (host == null)) {
                _lastError = "Check the scheme's recipient, sender and SMTP server";
                return SnarlStatusCodes.Failed;
            }

            // An empty template falls back to the plain title or text. Example: with
            // SubjectTemplate "", "{title}" is expanded, so a notification titled "Disk full" gets
            // the subject "Disk full".
            string subject = notification.DecodeTagTemplate(scheme.SubjectTemplate == "" ? "{title}" : scheme.SubjectTemplate);
            string body = notification.DecodeTagTemplate(scheme.BodyTemplate == "" ? "{text}" : scheme.BodyTemplate);

            try {
                // The user name and password are read from the host's section at this moment, so
                // the latest saved values are used.
                Melon.MailHelpers.SendEmail(scheme.Recipient, body, subject, scheme.SenderEmail, scheme.SenderFriendly,
                    host.Host, host.Username, host.Password, notification.Priority, null);
            } catch (Exception e) {
                // The innermost exception's message is kept for the admin page, while the trace
                // line shows both the outer and the innermost messages.
                _lastError = e.GetBaseException().Message;
                System.Diagnostics.Trace.WriteLine("Mail: " + e.Message + " (" + _lastError + ")");
                return SnarlStatusCodes.Failed;
            }

            return SnarlStatusCodes.Success;
        }

        /// <summary>
        /// Dispatches on request.Command, and an unknown or empty command falls through to the home
        /// page. Scheme commands take the scheme's guid in "scheme" and host commands take it in
        /// "host". The two update commands take it in "guid", which is the field the edit forms
        /// post.
        /// </summary>
        public override HtmlContent HandleWebAdminRequest(WebAdminRequest request) {
            Dictionary<string, string> parameters = request.Parameters;

            switch (request.Command) {
                case "add": {
                    // A new random guid names both the new section and the scheme. Update writes
                    // the default settings into it before the scheme joins the list, and the reply
                    // sends the browser to its edit page.
                    string guid = Guid.NewGuid().ToString();
                    MailScheme scheme = new MailScheme(_config.Section(guid), guid);
                    scheme.Update(_newSchemeSettings());
                    _schemes.Add(scheme);
                    return new HtmlContent("<h2>Creating scheme...</h2>", "~edit?scheme=" + scheme.guid, HtmlContent.HttpStatusCodes.Success);
                }

                case "duplicate": {
                    MailScheme scheme = _findScheme(parameters);
                    // A missing "scheme" parameter also ends here as NotFound, since _findScheme
                    // returns null for it.
                    if (scheme == null) return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");

                    string guid = Guid.NewGuid().ToString();
                    MailScheme copy = new MailScheme(_config.Section(guid), guid);
                    // The copy is bound to its own new section under a fresh guid before it joins
                    // the list.
                    copy.DuplicateFrom(scheme);
                    _schemes.Add(copy);
                    return new HtmlContent("<h2>Copying scheme...</h2>", "~edit?scheme=" + copy.guid, HtmlContent.HttpStatusCodes.Success);
                }

                case "edit":
                    return _getEditSchemePage(parameters);

                case "update": {
                    // The edit form sends the scheme id in the hidden "guid" field, so a missing
                    // field is reported as RequiredArgumentMissing.
                    if (!parameters.ContainsKey("guid")) return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing, "", "");

                    MailScheme scheme = _schemes.Find(r => r.guid == parameters["guid"]);
                    if (scheme == null) return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");

                    // The whole posted parameter set, guid included, goes to the scheme's Update.
                    scheme.Update(parameters);
                    return new HtmlContent("<h2>Saving...</h2>", "~", HtmlContent.HttpStatusCodes.Success);
                }

                case "delete": {
                    MailScheme scheme = _findScheme(parameters);
                    if (scheme == null) return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");

                    // The section is deleted from the file and the scheme from the list. Rules
                    // that used its id then no longer find it among Schemes.
                    _config.DeleteSection(scheme.guid);
                    _schemes.Remove(scheme);
                    return new HtmlContent("<h2>Deleting scheme...</h2>", "~", HtmlContent.HttpStatusCodes.Success);
                }

                case "test": {
                    MailScheme scheme = _findScheme(parameters);
                    if (scheme == null) return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");

                    // Sends a test notification through Send itself, so it runs the same lookups
                    // and SMTP call as a real one. Success gives an empty 204 reply; failure
                    // returns the text left in _lastError.
                    if (Send(new NotificationInfo(SnarlGlobals.CreateTestNotification("This is a test of the " + scheme.Name + " scheme")), scheme.guid) == SnarlStatusCodes.Success) return new HtmlContent(204);
                    return ManagementServer.ErrorResponse(AdminServerErrors.RedirectFailure, _lastError, "");
                }

                case "addhost": {
                    string guid = Guid.NewGuid().ToString();
                    // Writing the name and a placeholder server gives the new section its content
                    // before a MailHost is bound to it.
                    _hostConfig.Write("name", "New SMTP server", guid);
                    _hostConfig.Write("host", "(enter host name or host:port here)", guid);
                    _hosts.Add(new MailHost(_hostConfig.Section(guid)));
                    return new HtmlContent("<h2>Creating SMTP server...</h2>", "~edithost?host=" + guid, HtmlContent.HttpStatusCodes.Success);
                }

                case "edithost":
                    return _getEditHostPage(parameters);

                case "updatehost": {
                    if (!parameters.ContainsKey("guid")) return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing, "", "");

                    // Found through the hidden "guid" field of the host form, not through "host".
                    MailHost host = _hosts.Find(r => r.Guid == parameters["guid"]);
                    if (host == null) return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");

                    // Every posted field except guid is written into the host's section.
                    host.Update(parameters);
                    return new HtmlContent("<h2>Saving...</h2>", "~", HtmlContent.HttpStatusCodes.Success);
                }

                case "deletehost": {
                    MailHost host = _findHost(parameters);
                    if (host == null) return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");

                    // Schemes still pointing at this host keep its guid. Send then fails for them,
                    // and the home page lists their server as "(none)".
                    _hostConfig.DeleteSection(host.Guid);
                    _hosts.Remove(host);
                    return new HtmlContent("<h2>Deleting SMTP server...</h2>", "~", HtmlContent.HttpStatusCodes.Success);
                }
            }

            return _getHomePage();
        }

        /// <summary>
        /// Defaults for a new scheme, using the same keys the edit form posts. The server defaults
        /// to the first listed host, or to "" when there is none, in which case Send fails until a
        /// server is picked.
        /// </summary>
        private Dictionary<string, string> _newSchemeSettings() {
            Dictionary<string, string> settings = new Dictionary<string, string>();
            settings.Add("name", "New scheme");
            settings.Add("recipient", "");
            settings.Add("sender_email", "");
            settings.Add("sender_friendly", "Snarl");
            settings.Add("subject_template", "{title}");
            settings.Add("body_template", "{text}");
            settings.Add("hostguid", _hosts.Count > 0 ? _hosts[0].Guid : "");
            return settings;
        }

        /// <summary>
        /// Returns null both when the parameter is missing and when no scheme has that guid.
        /// </summary>
        private MailScheme _findScheme(Dictionary<string, string> parameters) {
            if (!parameters.ContainsKey("scheme")) return null;
            return _schemes.Find(r => r.guid == parameters["scheme"]);
        }

        private MailHost _findHost(Dictionary<string, string> parameters) {
            if (!parameters.ContainsKey("host")) return null;
            return _hosts.Find(r => r.Guid == parameters["host"]);
        }

        /// <summary>
        /// Gives "(none)" for a guid that matches no host, including "".
        /// </summary>
        private string _hostName(string guid) {
            MailHost host = _hosts.Find(r => r.Guid == guid);
            return host == null ? "(none)" : host.SafeName;
        }

        /// <summary>
        /// Encodes a value for the single-quoted value attributes of the edit forms.
        /// </summary>
        private static string _attr(string value) {
            return HttpUtility.HtmlAttributeEncode(value);
        }

        /// <summary>
        /// Lists every scheme and every server, with links that come back through
        /// HandleWebAdminRequest as the add, edit, delete, duplicate, test, addhost, edithost and
        /// deletehost commands.
        /// </summary>
        private HtmlContent _getHomePage() {
            StringBuilder html = new StringBuilder();
            html.Append("<h2>Email Settings</h2>");
            html.Append("<p>Sends the notification as an email.  Each scheme says who the email goes to, who it's from and which SMTP server sends it.  ");
            html.Append("The subject and body are templates which can include the notification content using tags such as {title}, {text}, {app}, {source} and {computer}.</p>");

            html.Append("<h2>Schemes</h2>");
            html.Append("<table width='90%'><tr><th>Name</th><th>Recipient</th><th>SMTP server</th><th>Options</th></tr>");
            html.Append("<tr><td colspan='4'><a href='~add'><img src='/img/add.png' width='24' height='24'> <b>Add new scheme...</b></a></td></tr>");
            foreach (MailScheme scheme in _schemes) {
                html.Append("<tr>");
                // Every scheme row shows the redirect's own icon, and an empty name is shown as
                // "(no name)".
                html.Append("<td><img src='/imx/" + _info.IconPath + "' width='24' height='24'> <a href='~edit?scheme=" + scheme.guid + "'>" + (scheme.Name == "" ? "(no name)" : HttpUtility.HtmlEncode(scheme.Name)) + "</a></td>");
                html.Append("<td nowrap>" + HttpUtility.HtmlEncode(scheme.Recipient) + "</td>");
                html.Append("<td nowrap>" + HttpUtility.HtmlEncode(_hostName(scheme.HostGuid)) + "</td>");
                html.Append("<td nowrap>[ <a href='~delete?scheme=" + scheme.guid + "'>Delete</a> ] [ <a href='~duplicate?scheme=" + scheme.guid + "'>Duplicate</a> ] [ <a href='~test?scheme=" + scheme.guid + "'>Test</a> ]</td>");
                html.Append("</tr>");
            }
            html.Append("</table>");

            html.Append("<h2>SMTP Servers</h2>");
            html.Append("<table width='90%'><tr><th>Name</th><th>Server</th><th>Options</th></tr>");
            html.Append("<tr><td colspan='3'><a href='~addhost'><img src='/img/add.png' width='24' height='24'> <b>Add new SMTP server...</b></a></td></tr>");
            foreach (MailHost host in _hosts) {
                html.Append("<tr>");
                html.Append("<td><a href='~edithost?host=" + host.Guid + "'>" + HttpUtility.HtmlEncode(host.SafeName) + "</a></td>");
                html.Append("<td nowrap>" + HttpUtility.HtmlEncode(host.Host) + "</td>");
                html.Append("<td nowrap>[ <a href='~deletehost?host=" + host.Guid + "'>Delete</a> ]</td>");
                html.Append("</tr>");
            }
            html.Append("</table>");

            return new HtmlContent(html.ToString(), "", HtmlContent.HttpStatusCodes.Success);
        }

        private HtmlContent _getEditSchemePage(Dictionary<string, string> parameters) {
            if (!parameters.ContainsKey("scheme")) return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing, "", "");

            MailScheme scheme = _schemes.Find(r => r.guid == parameters["scheme"]);
            if (scheme == null) return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");

            StringBuilder hosts = new StringBuilder();
            // The dropdown takes "label=value|label=value", so any '|' or '=' in a name becomes a
            // space. Example: a host named "A=B|C" with guid g adds "A B C=g|", and the trailing
            // '|' is trimmed below.
            foreach (MailHost host in _hosts) hosts.AppendFormat("{0}={1}|", host.SafeName.Replace('|', ' ').Replace('=', ' '), host.Guid);

            StringBuilder html = new StringBuilder();
            html.Append("<h2>Edit Scheme</h2><form action='~update'>");
            html.Append("<table width='60%'>");
            html.Append("<input type='hidden' name='guid' value='" + scheme.guid + "'>");
            html.Append("<tr><td><b>Name:</b></td><td><input type='text' size='60' name='name' value='" + _attr(scheme.Name) + "'></td></tr>");
            html.Append("<tr><td><b>Recipient:</b></td><td><input type='text' size='60' name='recipient' value='" + _attr(scheme.Recipient) + "'></td></tr>");
            html.Append("<tr><td><b>Sender email:</b></td><td><input type='text' size='60' name='sender_email' value='" + _attr(scheme.SenderEmail) + "'></td></tr>");
            html.Append("<tr><td><b>Sender name:</b></td><td><input type='text' size='60' name='sender_friendly' value='" + _attr(scheme.SenderFriendly) + "'></td></tr>");
            html.Append("<tr><td><b>Subject:</b></td><td><input type='text' size='60' name='subject_template' value='" + _attr(scheme.SubjectTemplate) + "'></td></tr>");
            html.Append("<tr><td><b>Body:</b></td><td><input type='text' size='60' name='body_template' value='" + _attr(scheme.BodyTemplate) + "'></td></tr>");
            // The scheme's current hostguid is passed in as the selected value.
            html.Append(HtmlHelpers.DropdownListManual("hostguid", hosts.ToString().TrimEnd('|'), "<b>SMTP server:</b>", scheme.HostGuid));
            html.Append("<tr><td colspan='2'><input type='submit' value='Submit'></td></tr>");
            html.Append("</table></form>");

            return new HtmlContent(html.ToString(), "", HtmlContent.HttpStatusCodes.Success);
        }

        /// <summary>
        /// The fields are named after the ini keys name, host, username and password, because
        /// MailHost.Update writes each posted name straight in as a key.
        /// </summary>
        private HtmlContent _getEditHostPage(Dictionary<string, string> parameters) {
            if (!parameters.ContainsKey("host")) return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing, "", "");

            MailHost host = _hosts.Find(r => r.Guid == parameters["host"]);
            if (host == null) return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");

            StringBuilder html = new StringBuilder();
            html.Append("<h2>Edit SMTP Server</h2><form action='~updatehost'>");
            html.Append("<table width='60%'>");
            html.Append("<input type='hidden' name='guid' value='" + host.Guid + "'>");
            html.Append("<tr><td><b>Name:</b></td><td><input type='text' size='60' name='name' value='" + _attr(host.Name) + "'></td></tr>");
            html.Append("<tr><td><b>Server:</b></td><td><input type='text' size='60' name='host' value='" + _attr(host.Host) + "'> (host name, or host:port)</td></tr>");
            html.Append("<tr><td><b>User name:</b></td><td><input type='text' size='60' name='username' value='" + _attr(host.Username) + "'></td></tr>");
            html.Append("<tr><td><b>Password:</b></td><td><input type='password' size='60' name='password' value='" + _attr(host.Password) + "'></td></tr>");
            html.Append("<tr><td colspan='2'><input type='submit' value='Submit'></td></tr>");
            html.Append("</table></form>");

            return new HtmlContent(html.ToString(), "", HtmlContent.HttpStatusCodes.Success);
        }

        // an SMTP server the schemes send through
        internal class MailHost {

            /// <summary>
            /// The host's section. Its name is the host's Guid, and every property reads from it on
            /// demand.
            /// </summary>
            private INISection _config;

            public MailHost(INISection config) {
                _config = config;
            }

            public string Guid { get { return _config.Name; } }
            public string Name { get { return _config.Read("name"); } }
            /// <summary>
            /// Name with "(no name)" in place of an empty string, for display.
            /// </summary>
            public string SafeName { get { return Name == "" ? "(no name)" : Name; } }
            public string Host { get { return _config.Read("host"); } }
            public string Username { get { return _config.Read("username"); } }
            public string Password { get { return _config.Read("password"); } }

            /// <summary>
            /// URL-decodes each key and value and writes it into the section. Only "guid" is
            /// skipped, so any other posted key is stored too.
            /// </summary>
            public void Update(Dictionary<string, string> parameters) {
                foreach (KeyValuePair<string, string> pair in parameters) {
                    if (pair.Key != "guid") _config.Write(HttpUtility.UrlDecode(pair.Key), HttpUtility.UrlDecode(pair.Value));
                }
            }
        }
    }
}
