/*
 * Models one notification from creation to callback. It is built either from an incoming notify
 * request or from saved content. Each shown value is resolved by falling back from its own content
 * to the event's defaults, then to the app's defaults. It talks to the on-screen display by
 * sending query-style command strings keyed by the private GUID. SendToOSD applies the log-only,
 * OSD-running and presence checks, then builds a notify request from flags, resolved content and
 * actions. The display reports back through HandleCallback, which updates the active and snoozed
 * state and routes the outcome to a configured callback, a Win32 window message or the originating
 * transport; Update and SetCoalesced rewrite an item already on screen through the same GUID.
 */
using System;
using System.IO;
using System.Text;
using System.Media;
using System.Diagnostics;
using System.Windows.Forms;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Snarl50.Objects;

using SnarlSupport;

namespace Snarl50
{
    public class Notification
    {
        /// <summary>
        /// Request that created this notification; for a notification loaded from disk it is an
        /// empty Request, which keeps IsValid true and still gives sendCallback a request to read.
        /// </summary>
        Request _request;
        /// <summary>
        /// Set once the user snoozes the item; from then on SendToOSD adds the WasSnoozed flag, so
        /// the re-shown item is marked as such.
        /// </summary>
        bool _wasSnoozed;
        /// <summary>
        /// True only between a successful SendToOSD and either a Hide or an invoked, snoozed,
        /// expired or dismissed callback.
        /// </summary>
        bool _isActive;
        /// <summary>
        /// Set by SetCoalesced; when an invoked callback later arrives it makes HandleCallback
        /// expand the event's missed history instead of running the WhenInvoked callback.
        /// </summary>
        bool _isCoalesced;

        public bool WasMissed;

        Registration _app;
        Event _event;
        /// <summary>
        /// Starts empty and is replaced only when a request carries action keys, so a notification
        /// restored from disk keeps an empty list.
        /// </summary>
        List<Action> _actions = new List<Action>();
        /// <summary>
        /// Holds the public and private GUIDs, the token and the timestamps; the private GUID is
        /// the key that every OSD command uses.
        /// </summary>
        NotificationPrivate _private;
        OxideNotificationContent _content;
        /// <summary>
        /// Sender details such as transport, version, endpoint, remote host and forward source;
        /// these decide the display flags and how callbacks are returned.
        /// </summary>
        NotificationMetadata _meta;

        #region Constructors

        /// <summary>
        /// Use this method when loading notifications from disk
        /// </summary>
        /// <param name="app"></param>
        /// <param name="e"></param>
        /// <param name="content"></param>
        /// <param name="meta"></param>
        public Notification(Registration app, Event e, OxideNotificationContent content, NotificationMetadata meta)
        {
            _app = app;
            _event = e;
            _content = content;
            _meta = meta;
            // The private part is rebuilt from the saved content; grabActions is not called here,
            // so a restored notification shows no actions until an Update(Request).
            _private = new NotificationPrivate(content);

            // this means we can load an old un-updated file and patch any missing examples.  Forward
            // compatibility for files saved from an earlier version...
            _content.Rebuild();

            // An empty Request is assigned so that IsValid, which requires a non-null request,
            // holds for loaded notifications.
            _request = new Request();
        }

        /// <summary>
        /// Use this method when handling a notify request
        /// </summary>
        /// <param name="app"></param>
        /// <param name="e"></param>
        /// <param name="request"></param>
        public Notification(Registration app, Event e, Request request)
        {
            _app = app;
            _event = e;
            _content = new OxideNotificationContent(request);
            _private = new NotificationPrivate(request);
            // The metadata records how the sender can be reached again; HandleCallback and
            // sendCallback later read the transport, endpoint and reply-port choice from it.
            _meta = new NotificationMetadata(app.Signature, e.Id, request.UID, request.Transport, request.TransportVersion, request.RemoteEndpoint, request.SenderPID, request.Password, request.EchoToSamePort);
            // For a forwarded request the original source is recorded; SendToOSD then shows that
            // source as the app name and sets the IsForward flag.
            if (request.IsForward) _meta.SetAsForward(request.SourcePrivate);
            _request = request;

            // Actions are parsed from the raw request entries; grabActions merges the legacy and
            // keyed forms.
            grabActions(request);

        }

        #endregion Constructors

        #region Update

        /// <summary>
        /// Update this notification from custom content
        /// </summary>
        /// <param name="content"></param>
        public void Update(OxideNotificationContent content)
        {
            // The content merges the new values, then the OSD redraws using the resolved Title,
            // Text and icon, so a field absent from both falls back to the event or app defaults.
            _content.UpdateFrom(content);
            update();
        }

        /// <summary>
        /// Update this notification from a request
        /// </summary>
        /// <param name="request"></param>
        public void Update(Request request)
        {
            _content.UpdateFrom(request);
            // Actions are re-parsed only when the request carries action keys; otherwise
            // grabActions returns early and the earlier list is kept.
            grabActions(request);
            update();
        }

        /// <summary>
        /// Sends an 'nu?' update command for the item already on screen, identified by the private
        /// GUID; each value passes through MakeSnarlFriendly before it goes into the query-style
        /// string.
        /// </summary>
        void update()
        {
            StringBuilder _u_sb = new StringBuilder();
            _u_sb.AppendFormat("nu?guid={0}&title={1}&text={2}&icon={3}", _private.PrivateGuid, General.MakeSnarlFriendly(this.Title), General.MakeSnarlFriendly(this.Text), General.MakeSnarlFriendly(displayIcon));

            SnarlOSD.OSD.Send(_u_sb.ToString(), (int)SnarlGlobals.mainWindow.hWnd);
        }

        #endregion Update

        #region User Input

        /// <summary>
        /// Response to a request from another app to combine high-priority notifications.  This
        /// tells the OSD control that this notification is no longer used (being hidden) and to treat
        /// subsequent updates as if the original request was being replayed.
        /// </summary>
        /// <param name="n"></param>
        public void SetCoalesced(Notification n)
        {
            // Marks this item as the coalesced summary and adds the newer notification to the
            // event's missed list, so CountMissed below includes it.
            _isCoalesced = true;
            _event.AddMissed(n);

            StringBuilder _c_sb = new StringBuilder();
            _c_sb.AppendFormat("nu?guid={0}&", _private.PrivateGuid);
            _c_sb.AppendFormat("title={0}&", General.MakeSnarlFriendly(this._event.Name));
            // Plural example: one missed item gives '1 new notification', three give '3 new
            // notifications'.
            _c_sb.AppendFormat("text={0}&", String.Format("{0} new notification{1}", _event.CountMissed, _event.CountMissed == 1 ? "" : "s"));
            _c_sb.AppendFormat("icon={0}&", General.MakeSnarlFriendly(_app.Icon));
            // The Coalesced flag and the 'View' label turn the existing window into a summary;
            // invoking it later reaches the _isCoalesced branch in HandleCallback.
            _c_sb.AppendFormat("flags={0}&", ((uint)SnarlOSD.OSDNotificationFlags.Coalesced).ToString());
            _c_sb.AppendFormat("callback-label=View");

            SnarlOSD.OSD.Send(_c_sb.ToString(), (int)SnarlGlobals.mainWindow.hWnd);
        }

        #endregion User Input

        #region Public properties

        public Registration App
        {
            get { return _app; }
        }

        public Event Event
        {
            get { return _event; }
        }

        public string PublicGuid
        {
            get { return _private.Guid; }
        }

        public string PrivateGuid
        {
            get { return _private.PrivateGuid; }
        }

        public string Uid
        {
            get { return _meta.Uid; }
            set { _meta.Uid = value; }
        }

        public OxideNotificationContent ContentPrivate
        {
            get { return _content; }
        }

        public Transport Transport
        {
            get { return _meta.Transport; }
        }

        public int ApiVersion
        {
            get { return _meta.TransportVersion; }
        }

        public string SenderAddress
        {
            get
            {
                // A remote notification reports its remote host; any other notification reports
                // the loopback address.
                if (_meta.IsFromRemoteHost)
                    return _meta.RemoteHost;
                else
                    return "127.0.0.1";
            }
        }

        /// <summary>
        /// Convenience property to return a trimmed down version of this notification
        /// </summary>
        public OxideNotificationInfo Info
        {
            // A new info object is built on each read, so repeated reads never share one instance.
            get { return new OxideNotificationInfo(this); }
        }

        public string UidToReplace
        {
            get { return _content.UidToReplace; }
        }

        public int Token
        {
            get { return _private.Token; }
        }

        /// <summary>
        /// Feature not yet implemented.  When notifications can be replied to (an
        /// activity that will provided a user interface for replier apps to receive
        /// values from the user) this property will indicate the port SnarlOSD
        /// should use to send notifications through.
        /// </summary>
        public int ReplyTo
        {
            get
            {
                // A non-zero value on the notification wins; zero means unset and defers to the
                // app's value.
                if (_private.ReplyTo != 0) return _private.ReplyTo;
                return this.App.ReplyTo;
            }
        }

        /// <summary>
        /// Feature not yet implemented.  When notifications can be replied to (an
        /// activity that will provided a user interface for replier apps to receive
        /// values from the user) this property will indicate the port [this]
        /// application should use to send notifications to.
        /// </summary>
        public int ReplyWith
        {
            get
            {
                // Same zero-means-unset rule as ReplyTo, falling back to the app's ReplyWith.
                if (_private.ReplyWith != 0) return _private.ReplyWith;
                return this.App.ReplyWith;
            }
        }

        public string Source
        {
            get { return _meta.Source; }
        }

        /// <summary>
        /// Port number this notification should send callbacks to.
        /// </summary>
        public int ReplyPort
        {
            get
            {
                // Resolution order is content, then event defaults, then app defaults, then 0; for
                // example, a null content port with an event default of 9887 yields 9887.
                int? port = _content.ReplyPort;
                if (port == null) port = _event.Defaults.ReplyPort;
                if (port == null) port = _app.Defaults.ReplyPort;
                if (port == null) port = 0;

                return (int)port;
            }
        }

        public DateTime CreatedOn
        {
            get { return _private.CreatedOn; }
        }

        public DateTime Due
        {
            get
            {
                // An unscheduled notification is due now; a snooze sets ScheduledFor five minutes
                // ahead, and Due moves with it.
                DateTime _d = DateTime.Now;
                if (_content.ScheduledFor != null) _d = (DateTime)_content.ScheduledFor;

                return _d;
            }
        }

        /// <summary>
        /// Updated whenever there is a valid interaction with this notification
        /// </summary>
        public DateTime LastSeen
        {
            get { return _private.LastSeen; }
        }

        public bool IsValid
        {
            get
            {
                // Both constructors assign the request and the private data, so in practice this
                // result turns on the app and event passed in.
                return
                    _app != null &&
                    _event != null &&
                    _request != null &&
                    _private != null;
            }
        }

        public bool IsActive
        {
            get { return _isActive; }
        }

        public bool IsNull
        {
            get
            {
                // A notification counts as empty only when the resolved title, text and icon are
                // all empty after falling back through the event and app defaults.
                return
                    String.IsNullOrEmpty(this.Title) &&
                    String.IsNullOrEmpty(this.Text) &&
                    String.IsNullOrEmpty(displayIcon);
            }
        }

        public bool PasswordMatches(string password)
        {
            // Null and empty count as the same 'no password', so an app with a null password
            // accepts an empty string; any other pair must match exactly, case included.
            if (String.IsNullOrEmpty(_app.Password) && String.IsNullOrEmpty(password)) return true;
            return String.Equals(_app.Password, password);
        }

        public Request Request
        {
            get { return _request; }
        }

        #endregion Properties

        #region Update UI

        public SnarlStatusCodes Hide()
        {
            // The item is marked inactive before the OSD replies, so the flag is cleared even if
            // the hide command reports a failure.
            _isActive = false;

            // 'xn?' removes the item with this private GUID; the OSD's integer reply is cast
            // directly to a status code.
            return (SnarlStatusCodes) SnarlOSD.OSD.Send("xn?guid=" + _private.PrivateGuid, (int)SnarlGlobals.mainWindow.hWnd);
        }

        public List<Action> Actions
        {
            get { return _actions; }
        }

        void grabActions(Request request)
        {
            //
            // We do this seperately to catch any old versions sending "action=x{=y}"
            // as well as newer versions sending "action-x-label=y", etc
            //

            List<string> legacyActions = new List<string>();

            // The first pass collects every value of the older bare 'action' key.
            foreach (Entry e in request.ContentUseWithCare)
            {
                if (e.Key == "action")
                {
                    legacyActions.Add(e.Value);
                }
            }

            List<string> actionIds = new List<string>();

            string key;
            foreach (Entry e in request.ContentUseWithCare)
            {
                // The second pass finds keyed actions by their '-id' entry; only the key name is
                // used, never the id value itself.
                if ((e.Key.StartsWith("action-")) && (e.Key.EndsWith("-id")))
                {
                    key = "";

                    try
                    {
                        // Strips 'action-' (7 characters) and '-id' (3 characters):
                        // 'action-save-id' has length 14, giving Substring(7, 4) = 'save'.
                        // 'action-id' gives a negative length, which throws and is caught, so the
                        // key stays empty and is skipped.
                        key = e.Key.Substring(7, e.Key.Length - 10);
                    }
                    catch (Exception)
                    {
                    }

                    // Repeated ids are skipped, so each id yields at most one Action.
                    if (key != "" && !actionIds.Contains(key)) actionIds.Add(key);
                }
            }

            // With no action keys of either form, the existing list is left untouched.
            if ((actionIds.Count + legacyActions.Count) == 0) return;

            _actions = new List<Action>();

            // Keyed actions take precedence: if any exist, the legacy 'action' entries are ignored
            // entirely.
            if (actionIds.Count > 0)
            {
                Action action;

                foreach (string s in actionIds)
                {
                    // Missing parts default to empty strings; the Action's own IsValid decides
                    // whether the combination is kept.
                    action = new Action(
                        request.SafeGetValue("action-" + s + "-label", ""),
                        request.SafeGetValue("action-" + s + "-callback", ""),
                        request.SafeGetValue("action-" + s + "-args", ""),
                        request.SafeGetValue("action-" + s + "-icon", ""));

                    if (action.IsValid) _actions.Add(action);
                }
            }
            else if (legacyActions.Count > 0)
            {
                foreach (string s in legacyActions)
                {
                    _actions.Add(new Action(s));
                }
            }
        }

        #endregion Update UI

        #region Private properties

        public string Title
        {
            get
            {
                // Falls back from content to event defaults, then app defaults, then an empty
                // string. It then turns each literal backslash-and-n pair into a real newline, so
                // a stored 'Line1' backslash-n 'Line2' shows as two lines.
                string _v = _content.Title;

                if (String.IsNullOrEmpty(_v))
                {
                    _v = _event.Defaults.Title;

                    if (String.IsNullOrEmpty(_v))
                    {
                        _v = _app.Defaults.Title;

                        if (String.IsNullOrEmpty(_v))
                        {
                            _v = "";
                        }
                    }
                }

                return _v.Replace("\\n", "\n");
            }
        }

        public string Text
        {
            get
            {
                // Uses the same fallback and newline conversion as Title.
                string _v = _content.Text;

                if (String.IsNullOrEmpty(_v))
                {
                    _v = _event.Defaults.Text;

                    if (String.IsNullOrEmpty(_v))
                    {
                        _v = _app.Defaults.Text;

                        if (String.IsNullOrEmpty(_v))
                        {
                            _v = "";
                        }
                    }
                }

                return _v.Replace("\\n", "\n");
            }
        }

        public int Priority
        {
            get
            {
                // Only null means unset: a content priority of 0 is kept and blocks the event and
                // app defaults.
                int? _v = _content.Priority;

                if (_v == null)
                {
                    _v = _event.Defaults.Priority;

                    if (_v == null)
                    {
                        _v = _app.Defaults.Priority;

                        if (_v == null)
                        {
                            _v = 0;
                        }
                    }
                }

                return (int)_v;
            }
        }

        public bool Sticky
        {
            get // or actually, is "persistent"
            {
                // The global sticky setting, or any priority above 1, forces persistence before
                // the per-item settings are read; for example, priority 2 with content Sticky
                // false still returns true.
                if (SnarlGlobals.MasterSettings.Config.Display.StickyNotifications || (Priority > 1)) return true;

                // Otherwise the value falls back through content, event and app, then false; a
                // resolved true is then dropped for any negative priority.
                bool? _v = _content.Sticky;

                if (_v == null)
                {
                    _v = _event.Defaults.Sticky;

                    if (_v == null)
                    {
                        _v = _app.Defaults.Sticky;

                        if (_v == null)
                        {
                            _v = false;
                        }
                    }
                }

                // Low priority notifications are never sticky...
                if (((bool)_v) && (Priority < 0)) _v = false;

                return (bool)_v;
            }
        }

        public NamedList Data
        {
            get
            {
                // Takes the first non-null list; an empty list on the content still wins over the
                // defaults, because only null triggers the fallback.
                NamedList _v = _content.Data;

                if (_v == null)
                {
                    _v = _event.Defaults.Data;

                    if (_v == null)
                    {
                        _v = _app.Defaults.Data;

                        if (_v == null)
                        {
                            _v = new NamedList();
                        }
                    }
                }

                return _v;
            }
        }

        public Dictionary<string, string> Headers
        {
            get
            {
                // Uses the same null-only fallback as Data; ToJObject copies these after Data, so
                // a header overrides a data entry with the same key.
                Dictionary<string, string> _v = _content.Headers;

                if (_v == null)
                {
                    _v = _event.Defaults.Headers;

                    if (_v == null)
                    {
                        _v = _app.Defaults.Headers;

                        if (_v == null)
                        {
                            _v = new Dictionary<string, string>();
                        }
                    }
                }

                return _v;
            }
        }

        OxideCallback whenInvoked
        {
            get
            {
                // Each of the four callback getters follows the same order: a callback set on the
                // content wins, then the event's default, then the app's; the result may be null.
                OxideCallback o = _content.Callbacks.WhenInvoked;

                if (o == null)
                {
                    o = _event.Defaults.Callbacks.WhenInvoked;
                    if (o == null) o = _app.Defaults.Callbacks.WhenInvoked;
                }

                return o;
            }
        }

        OxideCallback whenDismissed
        {
            get
            {
                OxideCallback o = _content.Callbacks.WhenDismissed;

                if (o == null)
                {
                    o = _event.Defaults.Callbacks.WhenDismissed;
                    if (o == null) o = _app.Defaults.Callbacks.WhenDismissed;
                }

                return o;
            }
        }

        OxideCallback whenExpires
        {
            get
            {
                OxideCallback o = _content.Callbacks.WhenExpires;

                if (o == null)
                {
                    o = _event.Defaults.Callbacks.WhenExpires;
                    if (o == null) o = _app.Defaults.Callbacks.WhenExpires;
                }

                return o;
            }
        }


        OxideCallback whenSnoozed
        {
            get
            {
                OxideCallback o = _content.Callbacks.WhenSnoozed;

                if (o == null)
                {
                    o = _event.Defaults.Callbacks.WhenSnoozed;
                    if (o == null) o = _app.Defaults.Callbacks.WhenSnoozed;
                }

                return o;
            }
        }

        /// <summary>
        /// True when a WhenInvoked callback has been defined.  Will make the CallbackButtonLabel
        /// visible by default.
        /// </summary>
        bool hasWhenInvoked
        {
            get
            {
                return !(whenInvoked == null);
            }
        }

        public string CallbackPrivate
        {
            get
            {
                // Returns the Data of the resolved invoke callback, or an empty string when none
                // is configured.
                string _c = "";

                OxideCallback o = whenInvoked;
                if (o != null) _c = o.Data;

                return _c;
            }
        }

        string callbackButtonLabel
        {
            get
            {
                string _c = "";

                // An explicit button label wins; otherwise the invoke callback generates one, and
                // with neither the label is empty.
                if (!String.IsNullOrEmpty(_content.CallbackButtonLabel))
                {
                    _c = _content.CallbackButtonLabel;
                }
                else if (whenInvoked != null)
                {
                    _c = whenInvoked.AutoLabel();
                }

                return _c;
            }
        }

        public string SoundPrivate
        {
            get { return sound; }
        }

        string sound
        {
            get
            {
                // Unlike Title, no final default is applied, so the result can be null or empty;
                // PlaySound treats null as 'use the system sound setting'.
                string _v = _content.Sound;

                if (String.IsNullOrEmpty(_v))
                {
                    _v = _event.Defaults.Sound;

                    if (String.IsNullOrEmpty(_v))
                    {
                        _v = _app.Defaults.Sound;
                    }
                }

                return _v;
            }
        }

        public string IconPrivate
        {
            get { return displayIcon; }
        }

        string displayIcon
        {
            get
            {
                // Resolves the content icon file, then the event's default icon. After that, a
                // protected app gets the unknown-app icon, and any other app gets its default icon
                // or, failing that, its own icon. If the app has no defaults, the event value,
                // possibly empty, is returned.
                string _v = _content.Icons.File;

                if (String.IsNullOrEmpty(_v))
                {
                    _v = _event.Defaults.Icons.File;

                    if (String.IsNullOrEmpty(_v))
                    {
                        if (_app.IsProtected)
                        {
                            _v = SnarlGlobals.InternalSettings.UnknownAppIconPath;
                        }
                        else
                        {
                            if (_app.Defaults != null)
                            {
                                _v = _app.Defaults.Icons.File;
                                if (String.IsNullOrEmpty(_v)) _v = _app.Icon;
                            }
                        }
                    }
                }

                return _v;
            }
        }

        public OxideIconContent Icons
        {
            get { return _content.Icons; }
        }

        #endregion Private properties

        #region Actions

        public bool PlaySound()
        {
            // Returns false only when sounds are disabled or playback throws; a null sound falls
            // through to the global sound choice.
            if (!SnarlGlobals.MasterSettings.Config.Display.PlaySound) return false;

            bool _c = true;
            string _s = sound;

            if (_s != null)
            {
                try
                {
                    // Any non-null path, even an empty one from the defaults, is handed to
                    // SoundPlayer; an exception while loading or starting playback only sets the
                    // result to false.
                    SoundPlayer player = new SoundPlayer(_s);
                    player.Play();
                }
                catch { _c = false; }
            }
            else
            {
                // Setting names are matched case-insensitively; an unrecognised name plays nothing
                // but still returns true.
                switch (SnarlGlobals.MasterSettings.Config.Display.Sound.ToLower())
                {
                    case "asterisk": SystemSounds.Asterisk.Play(); break;
                    case "exclamation": SystemSounds.Exclamation.Play(); break;
                    case "hand": SystemSounds.Hand.Play(); break;
                    case "question": SystemSounds.Question.Play(); break;
                    case "beep": SystemSounds.Beep.Play(); break;
                    case "other":
                        // 'other' plays the configured custom file unless that path is empty.
                        if (SnarlGlobals.MasterSettings.Config.Display.CustomSound != "")
                        {
                            try
                            {
                                SoundPlayer _p = new SoundPlayer(SnarlGlobals.MasterSettings.Config.Display.CustomSound);
                                _p.Play();
                            }
                            catch { _c = false; }
                        }
                        break;
                }
            }

            return _c;
        }

        public JObject ToJObject()
        {
            // Builds a flat JSON object of resolved values; 'icon' takes the content's own icon
            // value rather than the fallback chain used for display.
            JObject j = new JObject();

            j.Add("id", PublicGuid);
            j.Add("source", this.App.Title);
            j.Add("host", Environment.MachineName.ToLower());
            j.Add("title", this.Title);
            j.Add("text", this.Text);
            j.Add("icon", _content.Icon);
            j.Add("sticky", this.Sticky);
            j.Add("priority", this.Priority);
            j.Add("sound", sound);
            j.Add("uid", this.Uid);
            j.Add("created_on", Melon.Goodies.SafeDateTimeToRFC(this.CreatedOn, ""));
            // scheduled_for uses Due, so an unscheduled notification reports the current time.
            j.Add("scheduled_for", Melon.Goodies.SafeDateTimeToRFC(this.Due, ""));

            // Note that this will override id, source, host, etc if duplicates exist...
            foreach (KeyValuePair<string, string> _kv in this.Data)
            {
                j[_kv.Key] = _kv.Value;
            }

            // Note that this will override id, source, host, etc if duplicates exist...
            foreach (KeyValuePair<string, string> _kv in this.Headers)
            {
                // Headers are written after Data, so for a key present in both, the header value
                // is the one emitted.
                j[_kv.Key] = _kv.Value;
            }

            return j;
        }

        #endregion Actions

        #region Web presentation

        public string AdminTimestamp
        {
            get
            {
                string _t = "";

                // Today's items show 'Today' plus the long time; older ones use the default
                // date-time string with spaces made non-breaking for the admin HTML.
                if (_private.CreatedOn.Date == DateTime.Today)
                {
                    _t = "Today " + _private.CreatedOn.ToLongTimeString();
                }
                else
                {
                    _t = _private.CreatedOn.ToString().Replace(" ", "&nbsp;");
                }

                return _t;
            }
        }

        public string AdminContent
        {
            get
            {
                // Title and text are HTML-encoded before any markup is added. With both present,
                // the title is bolded above the text; otherwise whichever one is non-empty is
                // returned.
                string _t = System.Net.WebUtility.HtmlEncode(this.Title);
                string _d = System.Net.WebUtility.HtmlEncode(this.Text);

                if ((_t != "") && (_d != ""))
                {
                    return String.Format("<b>{0}</b><br>{1}", _t, _d);
                }
                else if (_t != "")
                {
                    return _t;
                }
                else
                {
                    return _d;
                }
            }
        }

        public string AdminEventUrl
        {
            get
            {
                string _e = "";

                if (this.Event != null)
                {
                    // An event whose Id is '*' yields an empty string rather than its name.
                    _e = (this.Event.Id == "*") ? "" : System.Net.WebUtility.HtmlEncode(this.Event.Name);
                }

                return _e;
            }
        }

        public string AdminIcon
        {
            get
            {
                string _i = displayIcon;

                if (_i != "")
                {
                    // The resolved icon path is HTML-encoded and served through the /imx/ route at
                    // 32 pixels; AdminIconSmall does the same at 24 pixels.
                    _i = "<img src='/imx/" + System.Net.WebUtility.HtmlEncode(_i) + "' width='32' height='32'>";
                }

                return _i;
            }
        }

        public string AdminIconSmall
        {
            get
            {
                string _i = displayIcon;

                if (!String.IsNullOrEmpty(_i))
                {
                    _i = "<img src='/imx/" + System.Net.WebUtility.HtmlEncode(_i) + "' width='24' height='24'>";
                }

                return _i;
            }
        }

        #endregion Web presentation

        /// <summary>
        /// Applies the configured away or busy mode. 'log_missed' records the item and blocks it,
        /// and 'discard' blocks it. 'sticky' and 'bump' change the content and let display
        /// continue. Any other mode returns Success with no change.
        /// </summary>
        private SnarlStatusCodes processAwayOrBusy(string mode)
        {
            SnarlStatusCodes _result = SnarlStatusCodes.Success;
            switch (mode)
            {
                case "log_missed":
                    SnarlGlobals.PresenceMonitor.AddToMissedList(this);
                    _result = SnarlStatusCodes.ERROR_USER_AWAY;
                    break;

                case "sticky":
                    // Changes the stored content, so the item also stays sticky on later resends.
                    _content.Sticky = true;
                    break;

                case "discard":
                    _result = SnarlStatusCodes.ERROR_DISCARDED;
                    break;

                case "bump":
                    // Sets priority 1 outright, replacing whatever priority the content had,
                    // higher or lower.
                    _content.Priority = 1;
                    break;
            }

            return _result;
        }

        public SnarlResult SendToOSD()
        {
            SnarlStatusCodes _result = SnarlStatusCodes.Success;

            // Log-only mode and a stopped OSD both return before the presence checks, so neither
            // adds the item to the missed list.
            if (SnarlGlobals.MasterSettings.Config.General.LogOnly)
            {
                return new SnarlResult(SnarlStatusCodes.Logged, "Notification logged but not displayed");
            }

            if (!SnarlOSD.OSD.IsRunning)
            {
                return new SnarlResult(SnarlStatusCodes.OsdNotRunning, "Notification logged but OSD not available");
            }

            if (SnarlGlobals.PresenceMonitor.IsUserAway)
            {
                _result = processAwayOrBusy(SnarlGlobals.MasterSettings.Config.Presence.AwayMode);
            }

            // Busy is checked after away, so when both apply the busy mode's result replaces the
            // away result; for example, away 'discard' plus busy 'sticky' ends as Success and the
            // item is shown.
            if (SnarlGlobals.PresenceMonitor.IsUserBusy)
            {
                _result = processAwayOrBusy(SnarlGlobals.MasterSettings.Config.Presence.BusyMode);
            }

            if (_result != SnarlStatusCodes.Success)
            {
                return new SnarlResult(_result, "Presence");
            }

            SnarlOSD.OSDNotificationFlags _f = SnarlOSD.OSDNotificationFlags.None;

            // The flags tell the OSD about a default callback, a remote origin, a secure app, a
            // forwarded source, or a re-show after a snooze.
            if (hasWhenInvoked) _f |= SnarlOSD.OSDNotificationFlags.HasDefaultCallback;
            if (_meta.IsFromRemoteHost) _f |= SnarlOSD.OSDNotificationFlags.ViaNetwork;
            if (_app.IsSecure) _f |= SnarlOSD.OSDNotificationFlags.IsSecure;
            if (_meta.IsForwardedNotification) _f |= SnarlOSD.OSDNotificationFlags.IsForward;
            if (_wasSnoozed) _f |= SnarlOSD.OSDNotificationFlags.WasSnoozed;

            Request _n_r = new Request("notify");

            _n_r.Add("transport", _meta.Transport.Name.ToString().ToLower());
            _n_r.Add("api", _meta.TransportVersion.ToString());
            _n_r.Add("flags", ((uint)_f).ToString());

            _n_r.Add("app-sig", _app.Signature); // static_data;
            // Anonymous events show the anonymous-app icon instead of the app's icon.
            _n_r.Add("app-icon", General.MakeSnarlFriendly((_event.IsAnonymous) ? SnarlGlobals.InternalSettings.AnonymousAppIconPath : _app.Icon)); // static_data;
            // A forwarded notification shows its original source as the app name.
            _n_r.Add("app-name", General.MakeSnarlFriendly(_meta.IsForwardedNotification ? Source : this.App.Title)); // new_name;

            _n_r.Add("event-name", General.MakeSnarlFriendly(_event.Name));

            _n_r.Add("guid", _private.PrivateGuid);
            // The private GUID and the token identify this item in later OSD commands and
            // callbacks.
            _n_r.Add("token", _private.Token.ToString());

            _n_r.Add("title", General.MakeSnarlFriendly(Title));
            _n_r.Add("text", General.MakeSnarlFriendly(Text));
            _n_r.Add("icon", General.MakeSnarlFriendly(displayIcon));

            _n_r.Add("priority", Priority.ToString());

            // Sticky items get a timeout of 0; all others use the global default duration.
            int _duration = Sticky ? 0 : SnarlGlobals.MasterSettings.Config.Display.DefaultDuration;
            _n_r.Add("timeout", _duration.ToString());

            if (hasWhenInvoked)
            {
                // A button label is sent only when an invoke callback exists, even if the content
                // set an explicit label.
                _n_r.Add("callback-label", General.MakeSnarlFriendly(callbackButtonLabel));
            }

            foreach (Action _a in _actions)
            {
                // Each action is added as its own repeated 'action' entry, using the Action's
                // string form.
                _n_r.Add("action", _a.ToString());
            }

            // Only a Success reply marks the item active and stamps LastSeen; any other code is
            // returned unchanged.
            _result = (SnarlStatusCodes)SnarlOSD.OSD.Send(_n_r.ToString(), (int)SnarlGlobals.mainWindow.hWnd);
            if (_result == SnarlStatusCodes.Success)
            {
                _isActive = true;
                _private.LastSeen = DateTime.Now;
            }

            return new SnarlResult(_result);
        }

        /// <summary>
        /// Handle a callback generated by the OSD
        /// </summary>
        /// <param name="statusCode"></param>
        /// <param name="extraInfo">Extra data returned by the OSD, in this case which action was selected</param>
        public void HandleCallback(SnarlStatusCodes statusCode, int extraInfo)
        {
            // _a is set only for ActionSelected, and _c only for invoke, snooze, expire and
            // dismiss; the transport branches below depend on which one is set.
            Action _a = null;
            OxideCallback _c = null;

            switch (statusCode)
            {
                case SnarlStatusCodes.ActionSelected:
                    try
                    {
                        // extraInfo is 1-based, so action 1 maps to index 0. An out-of-range index
                        // throws and is caught, which ends handling before ResetMissed.
                        _a = Actions[extraInfo - 1];
                    }
                    catch { return; }
                    
                    // An action whose prefix IsStaticCallbackPrefix accepts ends handling here,
                    // with no callback and no missed reset.
                    if (SnarlGlobals.IsStaticCallbackPrefix(_a.Prefix)) return;
                    
                    break;

                case SnarlStatusCodes.NotificationInvoked:
                    _isActive = false;

                    // When a coalesced notification is invoked, the side effect is that the notification
                    // history is expanded into _event.
                    if (_isCoalesced)
                    {
                        // A coalesced item expands the event's history and skips the WhenInvoked
                        // callback, then continues to the transport signal below.
                        _event.ExpandCoalesced();
                        break;
                    }

                    _c = whenInvoked;
                    break;

                case SnarlStatusCodes.NotificationSnoozed:
                    // Snoozing reschedules the item five minutes ahead and marks it so its next
                    // display carries the WasSnoozed flag. It then runs the rules roster on it
                    // again.
                    _content.ScheduledFor = DateTime.Now.AddMinutes(5);
                    _wasSnoozed = true;
                    _isActive = false;

                    SnarlGlobals.RulesRoster.Process(this);
                    _c = whenSnoozed;

                    break;

                case SnarlStatusCodes.NotificationExpired:
                    _isActive = false;
                    _c = whenExpires;
                    break;

                case SnarlStatusCodes.NotificationDismissed:
                    _isActive = false;
                    _c = whenDismissed;
                    break;
            }

            // Every status that reaches this point clears the event's missed count, including
            // coalesced invokes.
            _event.ResetMissed();
            
            if (_c != null)
            {
                // A configured callback replaces any transport-level signal.
                _c.Invoke(this, statusCode);
                return;
            }

            // Non-callback Win32 transports use window message callbacks only...

            if (_meta.Transport.Name == "win32")
            {
                // Win32 senders on version 5 receive the full status and action through the V5
                // callback; _a is null unless an action was selected.
                if (_meta.TransportVersion == 5)
                {
                    SnarlGlobals.Win32Transport.SendV5Callback(statusCode, this, _a);
                    return;
                }
                
                if (statusCode == SnarlStatusCodes.ActionSelected)
                {
                    short _1stAction;
                    // Other Win32 senders hear about an action only if it is a dynamic Win32
                    // callback, which supplies the short value sent as the message argument.
                    if (_a.IsWin32DynamicCallback(out _1stAction))
                    {
                       _app.SendWin32Callback((int)statusCode, _1stAction, this.Token);
                    }

                    return;
                }

                // Every other status goes out as the numeric status code plus 270, together with
                // the token.
                _app.SendWin32Callback((int)statusCode + 270, 0, this.Token);
                return;
            }

            // Non-Win32 transports get a signal only if they declare SupportsCallbacks. Custom
            // transports deliver it themselves, using the sender's endpoint and the content's
            // reply port; others build a callback message that is written to the socket.
            if (_meta.Transport.Flags.HasFlag(TransportFlags.SupportsCallbacks))
            {
                // As a favour for speed and ease of use for external applications, we ask the transport
                // to forward our signal for us, to wherever external apps wish to wait...

                if (_meta.Transport.Flags.HasFlag(TransportFlags.CustomTransport))
                {
                    _meta.Transport.SendSignal(
                        _meta.TransportVersion,
                        new SignalArgs(statusCode, _meta.EndPoint, this._content.ReplyPort, new SignalContent(this))
                        );

                    return;
                }

                // An empty message from the transport means nothing is sent.
                string _message = _meta.Transport.CreateMessage(MessageTypes.Callback, new MessageContent(statusCode, "", this, _a));
                if (!String.IsNullOrEmpty(_message))
                {
                    sendCallback(_message);
                }
            }
        }

        /// <summary>
        /// Send a custom callback.  The transport is responsible for forming
        /// a valid callback message from the string passed to this method.
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        bool sendCallback(string content)
        {
            // Returns true only when bytes were written. Transports flagged CallbackToOtherPort
            // write only if the sender asked to be answered on its sending port; the rest need a
            // non-null, connected socket.
            bool _result = false;

            if (_request.Transport.Flags.HasFlag(TransportFlags.CallbackToOtherPort))
            {
                if (_meta.ReplyToSendingPort)
                {
                    // The content is UTF-8 encoded and written to the originating request's
                    // socket.
                    _request.Socket.Send(Encoding.UTF8.GetBytes(content));
                    _result = true;
                }
            }
            else
            {
                if ((_request.Socket != null) && (_request.Socket.Connected))
                {
                    _request.Socket.Send(Encoding.UTF8.GetBytes(content));
                    _result = true;
                }
            }

            return _result;
        }
    }
}
