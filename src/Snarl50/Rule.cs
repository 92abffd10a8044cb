/*
 * Rules send the notifications of a chosen source to a chosen target, which is either a display
 * action or a redirect's scheme. Each Rule wraps a RuleSettingsPack that lives in
 * SnarlGlobals.MasterSettings.Rules, and changes made through it end with
 * SnarlGlobals.WriteSettings. Matches checks the rule's state, the user's presence and the source.
 * PreProcess applies display actions and can discard a notification, while Process hands it to the
 * redirect. RuleTarget reads the destination settings against the installed redirects, and
 * RuleSource turns the source ids into text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using Melon;
using Newtonsoft.Json;
using SnarlShared;
using SnarlSupport;

namespace Snarl50 {

    //  hands the notifications of one source to a target: the display, or a redirect's scheme

    public class Rule {

        /// <summary>
        /// The same object as the entry in MasterSettings.Rules, so changing its fields changes the
        /// saved settings once WriteSettings runs.
        /// </summary>
        private RuleSettingsPack    _settings;

        /// <summary>
        /// An existing guid reuses its saved settings; an unknown one creates new settings and
        /// saves them at once.
        /// </summary>
        public Rule(string guid) {
            if (guid == "") {
                //  a rule with default settings which is not saved
                _settings = new RuleSettingsPack("");
                return;
            }
            _settings = SnarlGlobals.MasterSettings.Rules.Find(r => r.Guid == guid);
            if (_settings == null) {
                _settings = new RuleSettingsPack(guid);
                SnarlGlobals.MasterSettings.Rules.Add(_settings);
                SnarlGlobals.WriteSettings();
            }
        }

        public string Guid {
            get {
                return _settings.Guid;
            }
        }

        public bool IsEnabled {
            get {
                return _settings.Enabled;
            }
            // Each set is written out straight away.
            set {
                _settings.Enabled = value;
                SnarlGlobals.WriteSettings();
            }
        }

        public bool IsValid {
            get {
                // AppId "" means no event has been chosen yet; the target must also resolve, as
                // RuleTarget.IsValid decides.
                return (_settings.Source.AppId != "") && (this.Target.IsValid);
            }
        }

        public RuleSource Source {
            get {
                return _settings.Source;
            }
        }

        public RuleTarget Target {
            get {
                // Built on each read, so it reflects the current destination and the installed
                // redirects.
                return new RuleTarget(_settings.Destination);
            }
        }

        public bool SuppressOSD {
            get {
                return _settings.SuppressOSD;
            }
        }

        /// <summary>
        /// Disabled or incomplete rules never match. Apply narrows the rule to a presence state;
        /// "always" and any other unlisted value skip the presence check.
        /// </summary>
        public bool Matches(Notification n) {
            if ((!this.IsEnabled) || (!this.IsValid)) return false;

            switch (_settings.Apply) {
                case "away":
                    if (!SnarlGlobals.PresenceMonitor.IsUserAway) return false;
                    break;

                case "busy":
                    if (!SnarlGlobals.PresenceMonitor.IsUserBusy) return false;
                    break;

                case "away_or_busy":
                    if ((!SnarlGlobals.PresenceMonitor.IsUserAway) && (!SnarlGlobals.PresenceMonitor.IsUserBusy)) return false;
                    break;

                case "present":
                    if ((SnarlGlobals.PresenceMonitor.IsUserAway) || (SnarlGlobals.PresenceMonitor.IsUserBusy)) return false;
                    break;
            }

            // A "*" id matches anything. Example: AppId "*" with EventId "x" matches an event with
            // Id "x" from any app.
            if ((this.Source.AppId != "*") && (this.Source.AppId != n.App.guid)) return false;
            if ((this.Source.EventId != "*") && (this.Source.EventId != n.Event.Id)) return false;
            return true;
        }

        //  false means the notification is discarded

        public bool PreProcess(Notification n) {
            // Rules that don't target the display, or don't match, leave the notification alone
            // and return true.
            if ((!this.Target.IsDisplay) || (!this.Matches(n))) return true;
            return applyDisplayAction(n);
        }

        public void Process(Notification n) {
            // Calls neither Matches nor IsValid, and Target.Redirect is null unless the
            // destination type is "redirect".
            this.Target.Redirect.SendAsync(n, _settings.Destination.Scheme, false);
        }

        /// <summary>
        /// Returns false when the notification must not be shown. "sticky" and "bump" change it and
        /// let it through, while "log_missed" puts it on the presence monitor's missed list and
        /// drops it. "normal" and unknown actions change nothing.
        /// </summary>
        private bool applyDisplayAction(Notification n) {
            switch (_settings.Destination.Action) {
                case "sticky":
                    n.ContentPrivate.Sticky = true;
                    break;

                case "bump":
                    n.ContentPrivate.Priority = 1;
                    break;

                case "log_missed":
                    SnarlGlobals.PresenceMonitor.AddToMissedList(n);
                    return false;

                case "discard":
                    return false;
            }
            return true;
        }

        public SnarlStatusCodes Test(ref string result) {
            // result receives the message shown on the admin page.
            if (!this.IsValid) {
                result = "The rule has no event or no action";
                return SnarlStatusCodes.Failed;
            }

            Notification n = SnarlGlobals.CreateTestNotification("Rule test: " + this.Target.Text);

            // A redirect test is queued asynchronously, so Success here only means it was handed
            // on.
            if (!this.Target.IsDisplay) {
                this.Target.Redirect.SendAsync(n, _settings.Destination.Scheme, true);
                return SnarlStatusCodes.Success;
            }

            // A rule set to "log_missed" also adds this test notification to the missed list
            // before reporting it as discarded.
            if (!applyDisplayAction(n)) {
                result = "The notification was not displayed (" + this.Target.Text + ")";
                return SnarlStatusCodes.ERROR_DISCARDED;
            }

            // Otherwise the test is shown through the roster, whose status and message are
            // returned.
            SnarlResult r = SnarlGlobals.NotificationRoster.Add(n);
            result = r.Message;
            return r.StatusCode;
        }

        public Rule Duplicate() {
            // Constructing a Rule with a fresh guid creates and saves an empty settings pack. The
            // pack is then filled with new copies of the source and destination, so the two rules
            // share no objects. The returned Rule is not added to RulesRoster here.
            Rule rule = new Rule(System.Guid.NewGuid().ToString());
            rule._settings.Source = new RuleSource(_settings.Source.AppId, _settings.Source.EventId);
            rule._settings.Destination = new RuleDestinationSettingsPack(_settings.Destination.Type, _settings.Destination.Action, _settings.Destination.Scheme);
            rule._settings.Enabled = _settings.Enabled;
            rule._settings.SuppressOSD = _settings.SuppressOSD;
            rule._settings.Apply = _settings.Apply;
            SnarlGlobals.WriteSettings();
            return rule;
        }

        // Web admin --------------------------------------------------------------

        private string url {
            get {
                // Base of every admin link for this rule.
                return "/rule/" + _settings.Guid;
            }
        }

        //  "<source>, <target>" - follows "When"

        public string AdminDetails {
            get {
                string t = this.Target.Text;
                // Target.Text is never empty, so there is always a first letter to lower. Example:
                // source "any application notifies anything" and target "Display sticky" give "any
                // application notifies anything, display sticky".
                return HttpUtility.HtmlEncode(this.Source.Text + ", " + t.Substring(0, 1).ToLower() + t.Substring(1));
            }
        }

        private string adminStatus {
            get {
                // A rule with no source or no resolvable target is shown as Incomplete, whatever
                // its enabled flag.
                if (!this.IsValid) return "<b><font class='bad'>Incomplete</font></b>";
                return ManagementServer.Status(true, this.IsEnabled);
            }
        }

        private string adminOptions {
            get {
                List<string>    o = new List<string>();
                o.Add(string.Format("<a href='{0}/edit'>Edit</a>", url));
                // Enable or Disable, and Test, are offered only for a complete rule; Edit,
                // Duplicate and Delete are offered for every rule.
                if (this.IsValid) {
                    if (this.IsEnabled) {
                        o.Add(string.Format("<a href='{0}/disable'>Disable</a>", url));
                    } else {
                        o.Add(string.Format("<a href='{0}/enable'>Enable</a>", url));
                    }
                    o.Add(string.Format("<a href='{0}/test'>Test</a>", url));
                }
                o.Add(string.Format("<a href='{0}/duplicate'>Duplicate</a>", url));
                o.Add(string.Format("<a href='{0}/delete'>Delete</a>", url));
                return HtmlHelpers.Mk2.OptionsList(o);
            }
        }

        //  the rule's entry on the rules page

        public string AdminInfo {
            get {
                var         s = new StringBuilder();
                // A disabled rule's icon gets the 'grey' class.
                s.AppendFormat("<tr><td class='topc' width='60'><a href='{0}/edit'><img src='{1}' width='48' height='48'{2}></a></td>", url, this.Target.Icon, this.IsEnabled ? "" : " class='grey'");
                s.AppendFormat("<td class='top'>When {0}<br><br>{1} {2}</td></tr>", this.AdminDetails, adminStatus, adminOptions);
                return s.ToString();
            }
        }

        public HtmlContent GetEditRulePage() {
            var         s = new StringBuilder();
            s.Append("<h2>Edit Rule</h2>");
            s.Append("<center><table>");

            if (!this.IsValid) s.Append("<tr><td class='warn'><img src='/img/warning.png'><br><b>Choose both an event and an action for this rule</b></td></tr>");

            s.Append("<tr><th>When...</th></tr>");
            s.AppendFormat("<tr><td class='c'>{0}<br>[ <a href='{1}/pick_event'>Change</a> ]</td></tr>", HttpUtility.HtmlEncode(this.Source.Text), url);
            s.Append("<tr><th>Then...</th></tr>");
            s.AppendFormat("<tr><td class='c'><img src='{0}' width='48' height='48'><br>{1}<br>[ <a href='{2}/pick_action'>Change</a> ]</td></tr>", this.Target.Icon, HttpUtility.HtmlEncode(this.Target.Text), url);

            s.Append("<tr><th>Options</th></tr>");
            s.AppendFormat("<form action='{0}/update/options/'>", url);
            // The values in this list are the Apply strings that Matches tests for.
            s.Append(HtmlHelpers.Mk2.List("apply", "Apply this rule",
                "Always=always|Only when I'm away=away|Only when I'm busy=busy|When I'm away or busy=away_or_busy|Only when I'm neither away nor busy=present",
                _settings.Apply, ""));
            // The suppress option is offered only for targets other than the display.
            if (!this.Target.IsDisplay) s.Append(HtmlHelpers.Mk2.Checkbox("suppress_osd", "Don't display on-screen", this.SuppressOSD, "The notification is only sent to the redirect"));
            s.Append(HtmlHelpers.Mk2.SaveButton);
            s.Append("</form>");

            s.Append("<tr><td>&nbsp;</td></tr>");
            s.AppendFormat("<tr><td class='c'>{0} {1}</td></tr>", adminStatus, adminOptions);
            s.Append("</table></center>");
            return new HtmlContent(s.ToString(), "", HtmlContent.HttpStatusCodes.Success);
        }

        public HtmlContent GetChangeEventPage() {
            var         s = new StringBuilder();
            s.Append("<h2>Choose Event</h2>");
            s.Append("<center><table>");
            s.Append("<tr><th>When...</th></tr>");
            // Choosing this sets both ids to "*".
            s.AppendFormat("<tr><td class='c'><a href='{0}/update/source/app=*&event=*'>Any application notifies anything</a></td></tr>", url);
            foreach (Registration app in SnarlGlobals.AppRoster.AppsList) {
                s.AppendFormat("<tr><th>{0}</th></tr>", HttpUtility.HtmlEncode(app.Title));
                // Each app renders its own event links, given this rule's guid.
                s.Append(app.AdminGetEvents(_settings.Guid));
            }
            s.Append("</table></center>");
            return new HtmlContent(s.ToString(), "", HtmlContent.HttpStatusCodes.Success);
        }

        public HtmlContent GetChangeActionPage() {
            var         s = new StringBuilder();
            s.Append("<h2>Choose Action</h2>");
            s.Append("<center><table>");
            s.Append("<tr><th>Display</th></tr>");
            // Each DisplayActions entry is "label=action". Example: "Display sticky=sticky" links
            // with action=sticky and shows "Display sticky".
            foreach (string a in RuleTarget.DisplayActions.Split('|')) {
                string[] pair = a.Split('=');
                s.AppendFormat("<tr><td class='c'><a href='{0}/update/target/type=display&action={1}'>{2}</a></td></tr>", url, pair[1], pair[0]);
            }
            foreach (LoadedRedirect lr in SnarlGlobals.AddOnsRoster.Plugins) {
                // Redirects without schemes are left out. The redirect guid and scheme id are
                // URL-encoded here and decoded again by getParam.
                if (lr.Schemes.Count == 0) continue;
                s.AppendFormat("<tr><th>{0}</th></tr>", HttpUtility.HtmlEncode(lr.Info.Name));
                foreach (Scheme scheme in lr.Schemes) {
                    s.AppendFormat("<tr><td class='c'><a href='{0}/update/target/type=redirect&action={1}&scheme={2}'>{3}</a></td></tr>",
                        url, HttpUtility.UrlEncode(lr.guid), HttpUtility.UrlEncode(scheme.Id), HttpUtility.HtmlEncode(RuleTarget.SchemeText(lr, scheme)));
                }
            }
            s.Append("</table></center>");
            return new HtmlContent(s.ToString(), "", HtmlContent.HttpStatusCodes.Success);
        }

        public HtmlContent GetDeletePage() {
            // Removes the rule from the live roster and its settings from the saved list, then
            // persists the change.
            SnarlGlobals.RulesRoster.Rules.Remove(this);
            SnarlGlobals.MasterSettings.Rules.Remove(_settings);
            SnarlGlobals.WriteSettings();
            return new HtmlContent("<h2>Deleting rule...</h2>", "/rules", HtmlContent.HttpStatusCodes.Success);
        }

        //  /rule/<guid>/update/<what>/<query>

        public HtmlContent GetUpdatePage(string what, string query) {
            // A leading '?' is trimmed before parsing. Every branch except the default ends with a
            // save and a redirect to next.
            Dictionary<string,string>   p = Melon.WebHttpUtility.GetQueryParams(query.TrimStart('?'));
            string                      next = url + "/edit";

            switch (what) {
                case "source":
                    _settings.Source = new RuleSource(getParam(p, "app"), getParam(p, "event"));
                    // A rule with no target yet goes on to the action picker, so a new rule is set
                    // up event first, then action.
                    if (_settings.Destination.Type == "") next = url + "/pick_action";
                    break;

                case "target":
                    _settings.Destination = new RuleDestinationSettingsPack(getParam(p, "type"), getParam(p, "action"), getParam(p, "scheme"));
                    break;

                case "options":
                    // Only "apply" and "suppress_osd" are read; any other key is ignored.
                    foreach (KeyValuePair<string,string> pair in p) {
                        string v = HttpUtility.UrlDecode(pair.Value);
                        switch (pair.Key) {
                            case "apply":
                                _settings.Apply = v;
                                break;

                            case "suppress_osd":
                                _settings.SuppressOSD = Goodies.StringToBool(v);
                                break;
                        }
                    }
                    next = "/rules";
                    break;

                default:
                    // An unknown part returns an error without saving anything.
                    return ManagementServer.ErrorResponse(AdminServerErrors.InvalidQuery, "", "");
            }

            SnarlGlobals.WriteSettings();
            return new HtmlContent("<h2>Updating rule...</h2>", next, HtmlContent.HttpStatusCodes.Success);
        }

        /// <summary>
        /// A missing parameter comes back as "", which the rule treats as not chosen.
        /// </summary>
        private static string getParam(Dictionary<string,string> p, string name) {
            string v;
            if (!p.TryGetValue(name, out v)) return "";
            return HttpUtility.UrlDecode(v);
        }

    }

    //  Type "display" (Action is how) or "redirect" (Action is the redirect's guid, Scheme the scheme's Id)

    public class RuleTarget {

        /// <summary>
        /// Entries are "label=action" joined by '|'; the action picker, displayActionName and
        /// IsValid all read this list.
        /// </summary>
        public const string DisplayActions = "Display normally=normal|Display sticky=sticky|Make high priority=bump|Log as missed=log_missed|Discard notification=discard";

        private RuleDestinationSettingsPack     _destination;

        public RuleTarget(RuleDestinationSettingsPack destination) {
            _destination = destination;
        }

        public bool IsDisplay {
            get {
                return (_destination.Type == "display");
            }
        }

        public LoadedRedirect Redirect {
            get {
                // The redirect is found by its guid, stored in Action. The result is null for
                // non-redirect types and for a redirect that is not installed.
                if (_destination.Type != "redirect") return null;
                return SnarlGlobals.AddOnsRoster.Plugins.Find(r => r.guid == _destination.Action);
            }
        }

        public Scheme Scheme {
            get {
                LoadedRedirect lr = this.Redirect;
                if (lr == null) return null;
                // Null when the redirect is missing or no longer offers the stored scheme id.
                return lr.Schemes.Find(r => r.Id == _destination.Scheme);
            }
        }

        public bool IsValid {
            get {
                // A display target needs a listed action; any other type, "" included, needs a
                // scheme that resolves.
                if (this.IsDisplay) return displayActionName != "";
                return (this.Scheme != null);
            }
        }

        private string displayActionName {
            get {
                // Returns the label for the stored action, or "" when the action is not in
                // DisplayActions.
                foreach (string a in DisplayActions.Split('|')) {
                    string[] pair = a.Split('=');
                    if (pair[1] == _destination.Action) return pair[0];
                }
                return "";
            }
        }

        //  URL of the target's icon for the web admin

        public string Icon {
            get {
                // The display uses a fixed image, a missing redirect gets the unknown image, and
                // an installed one is served through /imx/ from its own icon path.
                if (this.IsDisplay) return "/img/snarl.png";
                LoadedRedirect lr = this.Redirect;
                if (lr == null) return "/img/unknown.png";
                return "/imx/" + lr.Info.IconPath;
            }
        }

        public string Text {
            get {
                // Works from the most specific problem to a full description and never returns an
                // empty string.
                if (this.IsDisplay) {
                    string a = displayActionName;
                    return (a != "") ? a : "Unknown display action";
                }
                if (_destination.Type == "") return "Nothing chosen";
                LoadedRedirect lr = this.Redirect;
                if (lr == null) return "Send to a redirect that is not installed";
                Scheme scheme = this.Scheme;
                if (scheme == null) return "Send to " + lr.Info.Name + " using a scheme that no longer exists";
                return SchemeText(lr, scheme);
            }
        }

        public static string SchemeText(LoadedRedirect lr, Scheme scheme) {
            // A scheme's own Action text, when present, replaces the generic "Send to <redirect>
            // (<scheme>)".
            if (!string.IsNullOrEmpty(scheme.Action)) return scheme.Action;
            return "Send to " + lr.Info.Name + " (" + scheme.Name + ")";
        }

    }

}

namespace SnarlShared {

    //  "*" is any, "" is not chosen yet

    public class RuleSource {
        /// <summary>
        /// Saved fields, where "*" matches anything and "" means not chosen.
        /// </summary>
        public string AppId = "";
        public string EventId = "";

        public RuleSource() { }
        public RuleSource(string appId, string eventId) {
            this.AppId = appId;
            this.EventId = eventId;
        }

        /// <summary>
        /// Text is worked out from the rosters on each read and kept out of the JSON.
        /// </summary>
        [JsonIgnore]
        public string Text {
            get {
                if (AppId == "") return "nothing chosen";
                if (AppId == "*") return "any application notifies anything";

                Snarl50.Registration app;
                // Checks run from the app outward: an unregistered app, then a wildcard event,
                // then an unknown event (shown by its id), and finally the event's own Action text
                // before its name.
                if (!Snarl50.SnarlGlobals.AppRoster.PrivateFindByGuid(AppId, out app)) return "an application that is no longer registered notifies";
                if (EventId == "*") return app.Title + " notifies anything";

                Snarl50.Event e;
                if (!app.FindEvent(EventId, out e)) return app.Title + " notifies " + EventId;
                if (e.Action != "") return e.Action;
                return app.Title + " notifies " + e.Name;
            }
        }
    }

}
