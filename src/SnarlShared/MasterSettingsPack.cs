/*
 * Defines the settings tree that is kept as one object. The root pack holds configuration,
 * registered applications with their events, rules, extensions, network listeners, subscriptions
 * and forwards, and the on-screen notification layout and colours. The types carry only public
 * fields whose defaults come from field initializers. A freshly built root therefore already has
 * every nested object and empty list in place, and each instance gets its own nested objects
 * instead of sharing them. The only references a parameterless constructor leaves null are
 * RuleSettingsPack's Source and Destination and OsdPresetPack's Content.
 */
using Snarl50.Objects;
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace SnarlShared {
    // our main object that will house all of our settings...
    public class MasterSettingsPack {
        /// <summary>
        /// Each section is created here, so a newly constructed root has no null sections.
        /// </summary>
        public ConfigPack Config = new ConfigPack();
        public List<AppSettingsPack> Registrations = new List<AppSettingsPack>();
        public List<RuleSettingsPack> Rules = new List<RuleSettingsPack>();
        public List<ExtensionSettingsPack> Extensions = new List<ExtensionSettingsPack>();
        public NetworkSettingsPack Network = new NetworkSettingsPack();

        public OsdSettingsPack Osd = new OsdSettingsPack();
        public OsdContentPack OsdContent = new OsdContentPack();
    }

    public class OsdSettingsPack {
        /// <summary>
        /// Values are plain strings and integers with no range checking here; DefaultPosition, for
        /// instance, accepts any string.
        /// </summary>
        public string DefaultPosition = "bottomright";
        public int Spacing = 0;
        public int DefaultScreen = 0;
        public int Opacity = 90;
        public int Duration = 10;
        public int MaxLines = 0;
        public int Scaling = 100;
        /// <summary>
        /// DropshadowStrength is the only fractional value in this pack; the rest are whole
        /// numbers.
        /// </summary>
        public double DropshadowStrength = 0.88;
        public int DropshadowSize = 10;
        public int NotificationWidth = 360;
    }

    public class OsdContentFontPack {
        public string Name = "arial";
        public int PointSize = 9;
        public bool Bold = false;
        public bool Italic = false;
        public bool AllCaps = false;

        public OsdContentFontPack() { }
        /// <summary>
        /// Arguments map in order to Name, PointSize, Bold, Italic and AllCaps; the title font in
        /// OsdContentPack, for example, is built as arial, 9, bold.
        /// </summary>
        public OsdContentFontPack(string name, int size, bool bold, bool italic, bool allCaps) {
            this.Name = name;
            this.PointSize = size;
            this.Bold = bold;
            this.Italic = italic;
            this.AllCaps = allCaps;
        }
    }

    public class OsdGlassPack {
        public string Size = "none";
        public string Type = "";
    }

    public class OsdShadingPack {
        public string Type = "none";
        public string StartColour = "";
        public string EndColour = "";
    }

    public class OsdColourPack {
        public string Background = "#ebebeb";
        public string Title = "#000000";
        /// <summary>
        /// Colours are hex strings: some have six digits and some, like this text colour, have
        /// eight.
        /// </summary>
        public string Text = "#000000df";

        public OsdColourPack() { }
        public OsdColourPack(string background, string title, string text) {
            this.Background = background;
            this.Title = title;
            this.Text = text;
        }
    }

    public class OsdPriorityPack {
        /// <summary>
        /// The four priority levels differ only in background; all of them use the same title and
        /// text colours.
        /// </summary>
        public OsdColourPack AdHoc = new OsdColourPack("#8AB800", "#ffffff", "#ffffffee");
        public OsdColourPack Low = new OsdColourPack("#85C2FF", "#ffffff", "#ffffffee");
        public OsdColourPack High = new OsdColourPack("#eb6305", "#ffffff", "#ffffffee");
        public OsdColourPack Urgent = new OsdColourPack("#F20000", "#ffffff", "#ffffffee");
    }

    public class OsdContentPack {
        public OsdShadingPack Shading = new OsdShadingPack();
        public OsdGlassPack Glass = new OsdGlassPack();
        public int Rounding = 9;
        public int BorderSize = 8;
        public int IconSize = 32;
        public string IconHorizAlign = "left";
        public string IconVertAlign = "top";
        public string Separator = "etched";
        public string SeparatorColour = "#0000007f";
        /// <summary>
        /// The title and text fonts differ only in Bold, which is on for the title.
        /// </summary>
        public OsdContentFontPack TitleFont = new OsdContentFontPack("arial", 9, true, false, false);
        public OsdContentFontPack TextFont = new OsdContentFontPack("arial", 9, false, false, false);
        public OsdColourPack Colours = new OsdColourPack();
        public OsdPriorityPack Priority = new OsdPriorityPack();
    }

    public class OsdPresetPack {
        public string Name = "";
        public string Author = "Anonymous";
        public string Version = "1.0";
        /// <summary>
        /// Content is left null by default, unlike the content in the root pack, so reading a new
        /// preset's content fields throws until Content is assigned.
        /// </summary>
        public OsdContentPack Content;
    }


    // used to store config details...
    public class ConfigPack {
        /// <summary>
        /// Each ConfigPack gets its own instance of every section, so changing one pack's settings
        /// never touches another's.
        /// </summary>
        public GeneralSettings General = new GeneralSettings();
        public PresenceSettings Presence = new PresenceSettings();
        public DisplaySettings Display = new DisplaySettings();
        public NetworkSettings Network = new NetworkSettings();
        public AdminSettings Admin = new AdminSettings();
        public SecuritySettings Security = new SecuritySettings();
    }

    public class SecuritySettings {
        /// <summary>
        /// This flag is separate from GeneralSettings.AppsMustRegister, and nothing here keeps the
        /// two in step.
        /// </summary>
        public bool AppsMustRegister = false;
        public bool OnlyAllowSecureApps = false;
        public bool NoCallbackUrls = false;
        public bool IgnoreStyleRequests = false;
        public bool IgnoreDoNotLog = false;
    }

    public class AdminSettings {
        public bool UseSslForMgmtServer = false;
        public bool UseFancyFont = false;
        /// <summary>
        /// The port default does not depend on UseSslForMgmtServer; the two are held independently.
        /// </summary>
        public int MgmtServerPort = 9989;
    }

    public class NetworkSettings {
        public bool AllowServiceDiscovery = false;
    }

    public class DisplaySettings {
        public int DefaultDuration = 10;
        public bool PlaySound = false;
        // default of beep is sent to Snarl API...
        public string Sound = "Beep";
        public string CustomSound = "";
        public bool StickyNotifications = false;
    }

    public class PresenceSettings {
        public bool AwayWhenComputerLocked = true;
        public bool AwayWhenScreensaverRunning = true;
        public bool BusyWhenFullScreenAppRunning = true;
        public int IdleMinutes = 30;
        public string AwayMode = "log_missed";
        public string BusyMode = "log_missed";
        public string IfMissedNotifications = "notify";
    }

    public class GeneralSettings {
        public bool AppsMustRegister = false;
        public bool RegularGarbageCollection = false;
        public bool LogOnly = false;
        public bool AutoUpdate = false;
        public bool AllowRightClicks = false;
        public bool ShowWelcomeMessageOnStart = true;
    }

    public class NetworkSettingsPack {
        /// <summary>
        /// All three lists start empty rather than null.
        /// </summary>
        public List<ListenerSettingsPack> Listeners = new List<ListenerSettingsPack>();
        public List<SubscriptionSettingsPack> Subscriptions = new List<SubscriptionSettingsPack>();
        public List<ForwardSettingsPack> Forwards = new List<ForwardSettingsPack>();
    }

    public class ListenerSettingsPack {
        /// <summary>
        /// Guid defaults to empty, and no constructor in this class assigns one.
        /// </summary>
        public string Guid = "";
        public string Name = "";
        public string Protocol = "";
        public bool Enabled = false;
        public int Port = 0;
        public bool AllowForwards = false;
        public bool RequireSecureConnection = false;
        public bool AllowSubscriptions = false;
        /// <summary>
        /// Passwords in the listener, forward and subscription packs are string fields that default
        /// to empty.
        /// </summary>
        public string Password = "";
        public string ForwardingWhiteList = "";
        public bool NotifyWhenComputersSubscribe = true;
        public bool NotifyWhenComputersUnsubscribe = true;
    }

    public class ForwardSettingsPack {
        public string Guid = "";
        public string Name = "";
        public string Protocol = "";
        public bool Enabled = false;
        public string Hostname = "";
        public int Port = 0;
        public string Password = "";

        public ForwardSettingsPack() { }
        /// <summary>
        /// The field initializers still run before the base object constructor, so only Guid
        /// differs from the defaults.
        /// </summary>
        public ForwardSettingsPack(string guid) : base() { this.Guid = guid; }
    }

    public class SubscriptionSettingsPack {
        public string Guid = "";
        public string Name = "";
        public string Protocol = "";
        public bool Enabled = false;
        public string Hostname = "";
        public int Port = 0;
        public string Password = "";
    }

    public class ExtensionSettingsPack {
        public string Guid = "";
        public string Id = "";
        /// <summary>
        /// StartMode is not set explicitly, so it takes the enum's zero value.
        /// </summary>
        public ExtensionStartMode StartMode;
        /// <summary>
        /// Holds free-form per-extension settings keyed by string; the dictionary starts empty.
        /// </summary>
        public Dictionary<string, string> CustomSettings = new Dictionary<string, string>();
    }

    public class RuleSettingsPack {
        public string Guid = "";
        public RuleSource Source;
        public RuleDestinationSettingsPack Destination;
        public bool Enabled = false;
        public bool SuppressOSD = false;
        public string Apply = "always";

        public RuleSettingsPack() { }
        /// <summary>
        /// The parameterless constructor leaves Source and Destination null. This one fills them
        /// with a new RuleSource and a destination whose three strings are empty.
        /// </summary>
        public RuleSettingsPack(string guid) : base() {
            this.Guid = guid;
            this.Source = new RuleSource();
            this.Destination = new RuleDestinationSettingsPack("", "", "");
        }
    }

    public class RuleDestinationSettingsPack {
        public string Type = "";
        public string Action = "";
        public string Scheme = "";

        /// <summary>
        /// This is the only constructor, so every destination is built with explicit type, action
        /// and scheme strings.
        /// </summary>
        public RuleDestinationSettingsPack(string type, string action, string scheme) {
            this.Type = type;
            this.Action = action;
            this.Scheme = scheme;
        }
    }

    public class AppSettingsPack {
        public bool Authorised = false;
        public string Guid = "";
        public string Signature = "";
        public string Type = "";
        public string Title = "";
        public string Password = "";
        /// <summary>
        /// Both registration times start at DateTime.MinValue until they are set.
        /// </summary>
        public DateTime Registered = DateTime.MinValue;
        public string Hint = "";
        public string Version = "";
        public DateTime MostRecentRegistration = DateTime.MinValue;
        public string MostRecentRegistrationSource = "";
        public OxideNotificationContent Defaults = new OxideNotificationContent();
        public Snarl50.OxideIconContent Icons = new Snarl50.OxideIconContent();
        public List<EventSettingsPack> Events = new List<EventSettingsPack>();

        /// <summary>
        /// The guid overload sets only Guid; in both cases the lists and default content objects
        /// come from the field initializers.
        /// </summary>
        public AppSettingsPack() : base() { }
        public AppSettingsPack(string guid) : base() { this.Guid = guid; }
    }

    public class EventSettingsPack {
        public string Guid = "";
        public string Id = "";
        public string Name = "";
        public string Action = "";
        public bool Enabled = true;
        public Snarl50.Objects.OxideNotificationContent Defaults = new OxideNotificationContent();

        public EventSettingsPack() : base() { }
        /// <summary>
        /// Generates a new random Guid and stores the caller's id separately, so two events created
        /// with the same id still get different Guids. The parameterless constructor leaves Guid
        /// empty.
        /// </summary>
        public EventSettingsPack(string id) : base () {
            this.Guid = System.Guid.NewGuid().ToString();
            this.Id = id;
        }
    }

}
