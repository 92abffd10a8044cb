/*
 * Ties one event class of a registration to its stored EventSettingsPack. One constructor adopts a
 * pack loaded from settings; the other builds a new pack, adds it to the registration and writes
 * settings. Notify checks the enabled flag and then hands a new Notification to RulesRoster.
 * Notifications coalesced into an on-screen summary are queued in _missed until ExpandCoalesced
 * sends each one to the OSD.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using SnarlShared;
using SnarlSupport;

using Snarl50.Objects;

namespace Snarl50
{
    public class Event
    {
        #region Private data
        private Registration _app;
        private EventSettingsPack _settingsPack;

        // notifications coalesced into one that was still on-screen
        private List<Notification> _missed = new List<Notification>();
        #endregion

        #region Constructors
        /// <summary>
        /// Adopts a pack loaded from settings. Missing Defaults are created so later reads of
        /// Defaults, adminIcon and Update never meet null, and Rebuild runs in both cases.
        /// </summary>
        public Event(Registration app, EventSettingsPack settingsPack)
        {
            _app = app;
            _settingsPack = settingsPack;

            if (_settingsPack.Defaults == null)
                _settingsPack.Defaults = new OxideNotificationContent();

            _settingsPack.Defaults.Rebuild();
        }

        /// <summary>
        /// Builds a pack for a newly added event. A null name or action is stored as "", and each
        /// call appends one more pack to the registration's events before saving settings.
        /// </summary>
        public Event(Registration app, OxideEventContent content)
        {
            _app = app;
            _settingsPack = new EventSettingsPack(content.Id);
            _settingsPack.Name = content.Name ?? "";
            _settingsPack.Action = content.Action ?? "";
            _settingsPack.Defaults.UpdateFrom(content.Defaults);
            _settingsPack.Defaults.Rebuild();

            _app.Settings.Events.Add(_settingsPack);
            SnarlGlobals.WriteSettings();
        }
        #endregion

        #region Public properties
        public Registration App { get { return _app; } }

        public string Id { get { return _settingsPack.Id; } }

        public string Guid { get { return _settingsPack.Guid; } }

        /// <summary>
        /// Falls back in order: the stored name, then DEFAULT_EVENT_NAME for the default event id,
        /// then the id itself. For example, id "x" with an empty name gives "x".
        /// </summary>
        public string Name
        {
            get
            {
                if (!String.IsNullOrEmpty(_settingsPack.Name))
                    return _settingsPack.Name;

                return IsDefaultEvent ? SnarlGlobals.DEFAULT_EVENT_NAME : _settingsPack.Id;
            }
        }

        /// <summary>
        /// What happens for this event to be raised, as in "when [action]"
        /// </summary>
        public string Action { get { return _settingsPack.Action; } }

        /// <summary>
        /// What the rule wizard offers: the action, or the name when there is none
        /// </summary>
        public string Label { get { return Action != "" ? Action : Name; } }

        public bool IsEnabled { get { return _settingsPack.Enabled; } }

        public bool IsDefaultEvent { get { return _settingsPack.Id == SnarlGlobals.DEFAULT_EVENT_ID; } }

        /// <summary>
        /// An anonymous class id only counts when the registration is protected; on other
        /// registrations the same ids are ordinary events.
        /// </summary>
        public bool IsAnonymous
        {
            get
            {
                return _app.IsProtected &&
                    (Id == SpecialEventClasses.AnonymousLocalNotification ||
                     Id == SpecialEventClasses.AnonymousRemoteNotification ||
                     Id == SpecialEventClasses.AnonymousForwardedNotification);
            }
        }

        public OxideNotificationContent Defaults { get { return _settingsPack.Defaults; } }

        /// <summary>
        /// The icon comes from the event's own default icon file. If that is empty, anonymous
        /// events use the anonymous-app icon and all others use the registration's icon.
        /// </summary>
        public string adminIcon
        {
            get
            {
                string icon = Defaults.Icons.File;

                if (String.IsNullOrEmpty(icon))
                    icon = IsAnonymous ? SnarlGlobals.InternalSettings.AnonymousAppIconPath : _app.Icon;

                return icon;
            }
        }
        #endregion

        #region Settings
        public void SetEnabled(bool enabled)
        {
            _settingsPack.Enabled = enabled;
            SnarlGlobals.WriteSettings();
        }

        /// <summary>
        /// Called when an application re-registers or adds an event that already exists
        /// </summary>
        public void Update(OxideEventContent content)
        {
            // Unlike the constructor, a null here keeps the stored value, while "" clears it.
            if (content.Name != null)
                _settingsPack.Name = content.Name;

            if (content.Action != null)
                _settingsPack.Action = content.Action;

            _settingsPack.Defaults.UpdateFrom(content.Defaults);

            SnarlGlobals.WriteSettings();
        }
        #endregion

        #region Notify
        public SnarlResult Notify(Request request, bool isTest)
        {
            // A test goes through even when the event is muted. Otherwise a muted event returns
            // EventMuted and never reaches the rules.
            if (!IsEnabled && !isTest)
                return new SnarlResult(SnarlStatusCodes.EventMuted, String.Format("Event '{0}' has been muted by the user", Id));

            return SnarlGlobals.RulesRoster.Process(new Notification(_app, this, request));
        }

        public SnarlResult Notify(OxideNotificationContent content, NotificationMetadata meta)
        {
            // This overload has no test path, so a muted event always returns EventMuted here.
            if (!IsEnabled)
                return new SnarlResult(SnarlStatusCodes.EventMuted, String.Format("Event '{0}' has been muted by the user", Id));

            return SnarlGlobals.RulesRoster.Process(new Notification(_app, this, content, meta));
        }

        public SnarlStatusCodes DoTestNotification()
        {
            // Builds a request string as a sender would. The name goes through MakeSnarlSafe
            // before it is placed in the title, and the request carries this process's id.
            Request request = new Request(
                "notify?title=" + SnarlGlobals.MakeSnarlSafe(Name) + "&text=This is a test notification",
                Process.GetCurrentProcess().Id,
                SnarlGlobals.Version.Win32IPCVersion);

            // Passes isTest = true, so muting is bypassed. Only the compatible status code of the
            // result is returned.
            return Notify(request, true).CompatibleStatusCode;
        }
        #endregion

        #region Missed (coalesced) notifications
        public void AddMissed(Notification n)
        {
            _missed.Add(n);
        }

        public int CountMissed { get { return _missed.Count; } }

        public void ResetMissed()
        {
            _missed.Clear();
        }

        /// <summary>
        /// Called when the user clicks the summary notification that replaced them
        /// </summary>
        public void ExpandCoalesced()
        {
            // The list is copied and cleared before the loop, so the loop walks a snapshot.
            // Anything added to _missed while SendToOSD runs is kept for the next summary instead
            // of changing the list being enumerated.
            List<Notification> missed = new List<Notification>(_missed);
            _missed.Clear();

            foreach (Notification n in missed)
            {
                // coalesced notifications never reached the roster, so add them now
                // so their callbacks can find them
                if (!SnarlGlobals.NotificationRoster.Notifications.Contains(n))
                    SnarlGlobals.NotificationRoster.Notifications.Add(n);

                n.SendToOSD();
            }
        }
        #endregion
    }
}
