/*
 * Holds the loaded extensions and redirect plugins, creates them, and serves their management web
 * pages. Start registers a fixed set of add-ons, plus test ones when Goodies.IsInVisualStudio is
 * true. It then sorts both lists by name and only after that calls ReadyToRun on each extension.
 * Redirects are opened one by one as they are added. Stop closes extensions and then redirects,
 * emptying each list. The endpoint methods find an add-on by the guid in the second path segment
 * and act on the command in the third.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.IO;
using Melon;
using Snarl50.Extensions;
using Snarl50.Redirects;

namespace Snarl50 {
    public class AddOnsRoster {
        private List<LoadedExtension> _extensions = new List<LoadedExtension>();
        private List<LoadedRedirect> _redirects = new List<LoadedRedirect>();

        public AddOnsRoster() {
        }

        public void Start() {
            ///add-ons with a top-level menu item
            AddExtension(new TestExtensions.HourlyChime());
            AddExtension(new TestExtensions.KeyWatcher());
            AddExtension(new TestExtensions.MemoryMonitor());
            AddExtension(new Snarl50.Extensions.DiskMonitor());
            AddExtension(new Snarl50.Extensions.ScheduledTasks());
            AddExtension(new Snarl50.Extensions.ExternalIP());
            AddExtension(new Snarl50.Extensions.Eject_a_tron());
            AddExtension(new Snarl50.Extensions.VolumeOMatic());
            AddExtension(new Snarl50.Extensions.AudioBlart());
            AddExtension(new Snarl50.Extensions.ISSTracker());
            AddExtension(new Snarl50.Extensions.TMinus());

            //add-ons within the Redirect page of options
            AddPlugin(new Prowl());
            AddPlugin(new SayRedirect());
            AddPlugin(new EventLogRedirect());
            AddPlugin(new NotifyMyAndroid());
            AddPlugin(new Boxcar());
            AddPlugin(new Pushbullet());
            AddPlugin(new Instapush());
            AddPlugin(new URL());
            AddPlugin(new Mail());

            // This overload hands the new LoadedRedirect back, and here it is stored in
            // SnarlGlobals.ForwardService so that other code can reach the forwarder.
            AddPlugin(new ForwarderService(), out SnarlGlobals.ForwardService);

            AddPlugin(new Pushover());

            ///add-ons with no settings visible in the app (debug only or visible via right-click + alt)
            if (Goodies.IsInVisualStudio) {
                AddExtension(new TestExtensions.BadExtension());
                AddPlugin(new SimpleRedirect());
                AddPlugin(new BadRedirect());
            }

            // Sorting happens after every add-on is registered, so the menu and page order follows
            // Info.Name and not the order of the calls above.
            _extensions.Sort(delegate(LoadedExtension x, LoadedExtension y) {
                return x.Info.Name.CompareTo(y.Info.Name);
            });
            _redirects.Sort(delegate(LoadedRedirect x, LoadedRedirect y) {
                return x.Info.Name.CompareTo(y.Info.Name);
            });

            // Extensions are told they are ready only once the whole roster is built and sorted.
            foreach (LoadedExtension e in _extensions) {
                e.ReadyToRun();
            }
        }

        public void Stop() {
            foreach (LoadedExtension e in _extensions) {
                e.Close();
            }
            // Each add-on is closed before its list is cleared, so the roster holds nothing after
            // Stop.
            _extensions.Clear();

            foreach (LoadedRedirect r in _redirects) {
                r.Close();
            }
            _redirects.Clear();
        }

        /// <summary>
        /// Returns the live list itself, so callers see the roster's later changes and any change
        /// they make alters the roster.
        /// </summary>
        public List<LoadedRedirect> Plugins {
            get {
                return _redirects;
            }
        }

        public List<LoadedExtension> Extensions {
            get {
                return _extensions;
            }
        }

        /// <summary>
        /// An extension whose LoadedExtension is not valid is dropped and false is returned.
        /// </summary>
        public bool AddExtension(Extension handler) {
            LoadedExtension lc = new LoadedExtension(handler);
            if (lc.IsValid) {
                _extensions.Add(lc);
                return true;
            }
            return false;
        }

        public bool AddPlugin(Redirect plugin) {
            LoadedRedirect lr = null;
            return AddPlugin(plugin, out lr);
        }

        /// <summary>
        /// Redirects are not validated: each is added and opened at once, and true is returned in
        /// every case.
        /// </summary>
        public bool AddPlugin(Redirect plugin, out LoadedRedirect lr) {
            lr = new LoadedRedirect(plugin);
            _redirects.Add(lr);
            lr.Open();
            return true;
        }

        public HtmlContent MgmtExtensionsPage {
            get {
                StringBuilder plugins = new StringBuilder();
                foreach (LoadedExtension le in from r in _extensions orderby r.Info.Name select r) {
                    plugins.Append(le.MgmtSummary);
                }
                // An empty roster still yields a table, with a single "None" row.
                if (plugins.Length == 0) {
                    plugins.Append("<tr><td valign='top'>None</td><td></td><td></td></tr>");
                }

                StringBuilder sb = new StringBuilder();
                sb.Append("<h2>Extensions</h2>");
                sb.Append("<center>");
                sb.Append("<table>");
                sb.Append("<tr><td colspan='2' class='b'>Extensions are small modules that run within Snarl and provide additional event sources</td></tr>");
                sb.Append("<tr><td class='b' colspan='2'>&nbsp;</td></tr>");
                sb.Append(plugins.ToString());
                sb.Append("</table>");
                sb.Append("</center>");
                return new HtmlContent(sb.ToString(), "", HtmlContent.HttpStatusCodes.Success);
            }
        }

        public HtmlContent MgmtRedirectPluginsPage {
            get {
                // When the admin setting hides plugins, the page is refused with NotAuthorised
                // before any content is built.
                if (SnarlGlobals.Env.Admin.HidePluginsPage) {
                    return ManagementServer.ErrorResponse(AdminServerErrors.NotAuthorised, "", "");
                }

                StringBuilder plugins = new StringBuilder();
                foreach (LoadedRedirect lr in from r in _redirects orderby r.Info.Name select r) {
                    plugins.Append(lr.MgmtSummary);
                }
                StringBuilder sb = new StringBuilder();
                sb.Append("<h2>Redirect Plugins</h2>");
                sb.Append("<center>");
                sb.Append("<table>");
                sb.Append("<tr><td class='b' colspan='2'>As well as displaying notifications on-screen, Snarl also supports plugins that can present notifications in various different ways.  This can be on-screen in the form of balloons and toasts, or via more subtle means such as by changing the colour of an LED, speaking the notification, or by sending you a push notification using a cloud-based service.</td></tr>");
                sb.Append("<tr><td class='b' colspan='2'>This is called <i>redirection</i> and you can manage the currently installed redirect plugin here:</td></tr>");
                sb.Append(plugins.ToString());
                sb.Append("</table>");
                sb.Append("</center>");
                return new HtmlContent(sb.ToString(), "", HtmlContent.HttpStatusCodes.Success);
            }
        }

        /// <summary>
        /// The path is expected as segments, e.g. {"redirect", guid, "show"}. Fewer than three
        /// segments, or an unknown command, gives InvalidQuery, and an unknown guid gives NotFound.
        /// </summary>
        public HtmlContent GetRedirectPage(string[] path) {
            if (path.Length < 3) {
                return ManagementServer.ErrorResponse(AdminServerErrors.InvalidQuery, "", "");
            }
            LoadedRedirect lr = _redirects.Find(r => r.guid == path[1]);
            if (lr == null) {
                return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");
            }
            switch (path[2]) {
                case "show":
                    return lr.MgmtInfoPage;
                case "configure":
                    if (path.Length >= 4) {
                        HtmlContent content = lr.DoWebAdminRequest(new WebAdminRequest(path[3]));
                        // The prefix passed is this plugin's own configure route, e.g.
                        // "/redirect/<guid>/configure/".
                        content.DereferenceLinks("/redirect/" + lr.guid + "/configure/");
                        return content;
                    }
                    else {
                        HtmlContent content = lr.DoWebAdminRequest(new WebAdminRequest(""));
                        content.DereferenceLinks("/redirect/" + lr.guid + "/configure/");
                        return content;
                    }
            }
            return ManagementServer.ErrorResponse(AdminServerErrors.InvalidQuery, "", "");
        }

        /// <summary>
        /// Works like GetRedirectPage but also handles save, enable and disable. The extension is
        /// looked up through SnarlGlobals.AddOnsRoster, not through this instance's list.
        /// </summary>
        public HtmlContent EndPointExtension(WebHttpUtility.Uri uri) {
            if (uri.Path.Count < 3) {
                return ManagementServer.ErrorResponse(AdminServerErrors.InvalidQuery, "", "");
            }
            LoadedExtension le = SnarlGlobals.AddOnsRoster.Extensions.Find(r => r.Guid == uri.Path[1]);
            if (le == null) {
                return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");
            }
            switch (uri.Path[2]) {
                case "show":
                    return le.MgmtInfoPage;
                case "save":
                    return le.MgmtSaveSettings(uri);
                case "configure":
                    if (uri.Path.Count >= 4) {
                        // the command takes the page's query with it (e.g. "edit?guid=...")
                        HtmlContent content = le.DoWebAdminRequest(new WebAdminRequest(uri.Path[3] + "?" + string.Join("&", uri.Query.Select(q => q.Key + "=" + q.Value))));
                        content.DereferenceLinks("/extension/" + le.Guid + "/configure/");
                        return content;
                    }
                    else {
                        HtmlContent content = le.DoWebAdminRequest(new WebAdminRequest(""));
                        content.DereferenceLinks("/extension/" + le.Guid + "/configure/");
                        return content;
                    }

                case "enable":
                    le.Enabled = true;
                    // The reply carries the extension's show path, "/extension/<guid>/show", as
                    // its second argument.
                    return new HtmlContent(string.Format("<h2>Enabling {0}...</h2>", le.Info.Name), string.Format("/extension/{0}/show", le.Guid), HtmlContent.HttpStatusCodes.Success);
                case "disable":
                    le.Enabled = false;
                    return new HtmlContent(string.Format("<h2>Disabling {0}...</h2>", le.Info.Name), string.Format("/extension/{0}/show", le.Guid), HtmlContent.HttpStatusCodes.Success);
            }
            return ManagementServer.ErrorResponse(AdminServerErrors.InvalidQuery, "", "");
        }
    }
}
