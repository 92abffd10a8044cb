/*
 * Holds the rule set and routes each incoming notification through it. Start loads rules from the
 * master settings and starts a five-second timer. Process then discards, schedules or delivers a
 * notification, and the timer re-runs Process on queued notifications once they fall due. The
 * scheduled queue is shared between the timer thread and callers of Process, so every access to it
 * takes a lock on the list. The two Mgmt properties render rules and history as HTML for the
 * management pages.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Timers;
using System.Web;
using Melon;
using SnarlShared;
using SnarlSupport;

namespace Snarl50 {
    public class RulesRoster {

        private List<Rule>        _rules      = new List<Rule>();
        /// <summary>
        /// The poll interval is five seconds, so a scheduled notification fires up to about five
        /// seconds after its due time.
        /// </summary>
        private Timer             _queueTimer = new Timer(5000);
        private List<Notification> _scheduledQueue = new List<Notification>();

        public RulesRoster() {
        }

        /// <summary>
        /// The rule list stays empty and the timer idle until this is called.
        /// </summary>
        public void Start() {
            foreach (RuleSettingsPack r in SnarlGlobals.MasterSettings.Rules) {
                _rules.Add(new Rule(r.Guid));
            }
            _queueTimer.Elapsed += new ElapsedEventHandler(this._checkScheduledQueue);
            _queueTimer.Start();
        }

        /// <summary>
        /// Runs on a timer thread. Due items are processed while the lock is held and removed
        /// afterwards, because removing them inside the foreach would invalidate the enumeration.
        /// For example, an item due 12 s after a tick is still in the future on the next two ticks
        /// and is processed on the third, about 3 s late.
        /// </summary>
        private void _checkScheduledQueue(object sender,ElapsedEventArgs e) {
            List<Notification>      clear = new List<Notification>();
            TimeSpan                t;
            lock (_scheduledQueue) {
                foreach (Notification n in _scheduledQueue) {
                    t = n.Due - System.DateTime.Now;
                    if (t.TotalSeconds <= 0) {
                        this.Process(n);
                        clear.Add(n);
                    }
                }
                foreach (Notification n in clear) _scheduledQueue.Remove(n);
            }
 
        }

        /// <summary>
        /// Each read builds a new rule with an empty guid, so changes made to it are not kept.
        /// </summary>
        public Rule DefaultRule {
            get {
                return new Rule("");        // force defaults
            }
        }

        public List<Rule> Rules {
            get {
                return _rules;
            }
        }

        /// <summary>
        /// Any exception during the search is treated as no match, and rule is null whenever false
        /// is returned.
        /// </summary>
        public bool Find(string guid, out Rule rule) {
            try {
                rule = _rules.Find(r => r.Guid == guid);
            } catch {
                rule = null;
            }
            return (rule != null);
        }

        /// <summary>
        /// Returns only valid rules whose source app id equals guid.
        /// </summary>
        public List<Rule> RulesForApp(string guid) {
            List<Rule>      r = new List<Rule>();
            foreach (Rule rule in _rules) {
                if (rule.IsValid) {
                    if (rule.Source.AppId == guid) r.Add(rule);
                }
            }
            return r;
        }

        public Rule CreateNew() {
            Rule        rule = new Rule(System.Guid.NewGuid().ToString());
            rule.IsEnabled = true;
            _rules.Add(rule);
            return rule;
        }

        /// <summary>
        /// Order matters here. Discard rules run first, even for scheduled items, and they run
        /// again when the queue later resubmits those items.
        /// </summary>
        public SnarlResult Process(Notification n) {

            if (!SnarlGlobals.IsRunning) return new SnarlResult(SnarlStatusCodes.NotRunning,"Snarl is not accepting requests at this time");

            //  find out if we should discard it before anything else happens

            if (this.shouldDiscard(n)) {
                return new SnarlResult(SnarlStatusCodes.ERROR_DISCARDED,"A rule match caused the notification to be discared");
            }

            //  if the notification is due later, add it to the scheduled queue

            SnarlResult         r = null;
            TimeSpan            t = n.Due - System.DateTime.Now;

            // A due time still in the future queues the notification and returns Scheduled with
            // its token; no rules or display run yet.
            if (t.TotalSeconds > 0) {
                lock (_scheduledQueue) _scheduledQueue.Add(n);
                r = new SnarlResult(SnarlStatusCodes.Scheduled,"Notification scheduled for on or around " + n.Due);
                r.Token = n.Token;
                return r;
            }

            //  apply any rules that do not target the display

            int         c = 0;
            // Each matching non-display rule is applied. c counts the rules that suppress
            // on-screen display, and any one of them is enough to suppress it.
            foreach (Rule rule in _rules) {
                if ((rule.Matches(n)) && (!rule.Target.IsDisplay)) {
                    rule.Process(n);
                    if (rule.SuppressOSD) c++;
                }
            }

            // Notifications carrying Snarl's own signature are not sent to subscribers.
            if (n.App.Signature != SpecialSignatures.Snarl) {
                foreach (Subscriber s in SnarlGlobals.NetworkRoster.Subscribers) {
                    s.Forward(n);
                }
            }

            //  then apply the display rule (most notifications will only use this method)

            if (c == 0) {
                r = SnarlGlobals.NotificationRoster.Add(n);
            } else {
                r = new SnarlResult(SnarlStatusCodes.Success,"Succeeded, but on-screen display was suppressed");
                r.Token = n.Token;
            }
            // History records displayed and suppressed notifications alike, but not discarded or
            // scheduled ones.
            SnarlGlobals.NotificationHistory.Add(n);
            return r;
        }

        private bool shouldDiscard(Notification n) {
            bool discard = false;
            // The first rule whose PreProcess returns false discards the notification, and later
            // rules are not consulted.
            foreach (Rule rule in _rules) {
                if (!rule.PreProcess(n)) {
                    discard = true;
                    break;
                }
            }
            return discard;
        }

        public HtmlContent MgmtRulesPage {
            get {
                // When the admin settings hide the page, a not-authorised error page is returned
                // instead.
                if (SnarlGlobals.Env.Admin.HideRulesPage) return ManagementServer.ErrorResponse(AdminServerErrors.NotAuthorised,"","");

                var         content = new StringBuilder();
                content.Append("<h2>Rules</h2><center><table>");
                content.Append("<tr><td class='b'><a href='rule/create'><img src='/img/add.png' width='64' height='64'></a></td></tr>");
                // Two passes list enabled rules before disabled ones, each keeping the order of
                // the list.
                foreach (Rule r in _rules) {
                    if (r.IsEnabled) content.Append(r.AdminInfo);
                }
                foreach (Rule r in _rules) {
                    if (!r.IsEnabled) content.Append(r.AdminInfo);
                }
                content.Append("</table></center>");
                return new HtmlContent(content.ToString(),"",HtmlContent.HttpStatusCodes.Success);
            }
        }

        public HtmlContent MgmtHistoryPage {
            get {
                var         content = new StringBuilder();
                content.Append("<h2>History</h2>");
                content.Append("<center><table>");
                if (SnarlGlobals.NotificationHistory.Items.Count == 0) {
                    content.Append(HtmlHelpers.Mk2.Info(string.Format("<img src='/imx/{0}' width='48px' height='48px'>",SnarlGlobals.InternalSettings.UnknownAppIconPath),"No notifications",""));
                } else {
                    // Walks the history from the end so the most recent entry appears first. An
                    // empty history shows a single placeholder instead.
                    for (int i = SnarlGlobals.NotificationHistory.Items.Count - 1;i >= 0;i--) {
                        Notification      n = SnarlGlobals.NotificationHistory.Items[i].Notification;
                        content.AppendFormat("<tr><th colspan='2'><img src='/imx/{0}' width=24px height=24px>&nbsp;{1}&nbsp;{2}</th></tr>",HttpUtility.HtmlEncode(n.App.Icon),n.App.AdminURL,n.AdminEventUrl);
                        content.AppendFormat("<tr><td align='center' width='28'>{0}</td><td>{1}</td></tr>",n.AdminIconSmall,n.AdminContent);
                        if (!string.IsNullOrEmpty(n.Source)) content.AppendFormat("<tr><td></td><td><b>Source: </b>{0}</td></tr>",HttpUtility.HtmlEncode(n.Source));
                        content.AppendFormat("<tr><td></td><td align='right'>{0}<br>",Goodies.DateTimeToTodayOrYesterday(SnarlGlobals.NotificationHistory.Items[i].TimeStamp,false));
                        content.AppendFormat("[ <a href='/notification/{0}/replay'>Replay</a> ]",n.Token.ToString());
                        // The Go link is added only when the private callback is a URL.
                        if (Melon.Web.IsUrl(n.CallbackPrivate)) content.AppendFormat("<br>[ <a href='{0}'>Go</a> ]",HttpUtility.HtmlEncode(n.CallbackPrivate));
                        content.Append("</td></tr>");
                    }
                }
                content.Append("</table></center>");
                return new HtmlContent(content.ToString(),"",HtmlContent.HttpStatusCodes.Success);
            }
        }

    }

}
