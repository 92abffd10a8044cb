/*
 * Holds the enums that several namespaces share: message and transport kinds, listener and
 * subscription states, presence, extension and redirect flags, SnarlOSD reply codes, discovery
 * flags and key-check results. The [Flags] enums give each member its own bit, so values combine
 * with | and are tested with &. The others number their members from zero unless an initializer
 * says otherwise.
 */
using System;

namespace Snarl50
{
    public enum MessageTypes
    {
        Unknown, Invalid, InvalidMessage, Request, Response, SuccessResponse, FailureResponse, Callback,
        Forward, MultiForward, Notify, SubscribeRequest, UnsubscribeRequest, Register, Goodbye
    }

    [Flags]
    public enum TransportFlags
    {
        None = 0,
        SupportsCallbacks = 1,
        SupportsMultipleResponses = 2,
        CustomTransport = 4,
        CloseAfterSend = 8,
        WaitForSmallPacket = 16,
        SupportsAuthentication = 32,
        SupportsSubscriptions = 64,
        SupportsForwards = 128,
        CallbackToOtherPort = 256,
        /// <summary>
        /// Combines five capability bits, 1|2|32|64|128 = 227. CustomTransport, CloseAfterSend,
        /// WaitForSmallPacket and CallbackToOtherPort are left out, so they must be added on their
        /// own.
        /// </summary>
        AllFeatures = SupportsCallbacks | SupportsMultipleResponses | SupportsAuthentication | SupportsSubscriptions | SupportsForwards
    }

    public enum TransportTypes { Unknown, Local, Network, UnmanagedNetwork }

    public enum ListenerStatus { Unknown, Ok, Limited, NotRunning, Disabled, Invalid }

    public enum SubscriptionStatus { NotConnected = 0, Connecting, Active, Disconnected }

    public enum SubscriberFilterTypes { Inclusive, Exclusive }

    public enum AdminServerErrors { GeneralFailure, InvalidQuery, NotAuthorised, NotFound, NotImplemented, RedirectFailure, RequiredArgumentMissing }

    public enum IconTypes { Unknown, File, Url, Stock, Pellario64 }

    public enum RegistrationTypes { Application, Extension, Computer, Unknown }

    [Flags]
    public enum PresenceFlags
    {
        None = 0,
        AwayComputerLocked = 1,
        AwayScreensaverActive = 2,
        AwayUserIdle = 4,
        AwaySetByUser = 8,
        BusyFullScreenApp = 0x100,
        BusySetByUser = 0x200,
        /// <summary>
        /// The masks split the value in two: away reasons sit in the low byte and busy reasons in
        /// the next. For example, AwayUserIdle|BusySetByUser = 0x204 gives 0x04 under AwayMask and
        /// 0x200 under BusyMask, so (flags &amp; AwayMask) != 0 means the user is away for some
        /// reason.
        /// </summary>
        AwayMask = 0xFF,
        BusyMask = 0xFF00
    }

    [Flags]
    public enum ExtensionFlags
    {
        None = 0,
        SupportsConsole = 1,
        IsConfigurable = 2,
        SupportsWebAdmin = 4,
        HasExtensionMenu = 8,
        WantsPulse = 16,
        HyperFastPulse = 32
    }

    [Flags]
    public enum RedirectFlags { None = 0, SupportsWebAdmin = 1, SupportsArgV = 2, SupportsTesting = 4 }

    public enum SnarlCommands { Null }
}

namespace SnarlShared
{
    public enum ExtensionStartMode { Manual, Automatic }
}

namespace Snarl50.Redirects
{
    public enum SourceFormat { Off, Inline, AfterMessage }
}

namespace SnarlOSD
{
    // window messages SnarlOSD posts back to Snarl (lParam = token, wParam = extra)
    public enum OSDNotificationCodes
    {
        /// <summary>
        /// Each member after Gone takes the next value, so Clicked is 1066 and Snoozed is 1073.
        /// Inserting or reordering a member shifts every value after it.
        /// </summary>
        Gone = 1065, Clicked, Expired, Invoked, Menu, ExClicked, Closed, ActionSelected, Snoozed
    }

    [Flags]
    public enum OSDNotificationFlags
    {
        /// <summary>
        /// Coalesced is bit 14, far above the other bits, so it combines with any of them.
        /// </summary>
        None = 0, HasDefaultCallback = 1, ViaNetwork = 2, IsSecure = 4, IsForward = 8, WasSnoozed = 16, Coalesced = 16384
    }
}

namespace syvodex.ServiceDiscovery
{
    [Flags]
    public enum SnpdNetworkServiceFlags { None = 0, Notifications = 1, Registrations = 2, Subscriptions = 4, Forwarding = 8, Secured = 16 }

    public enum SnpdNetworkServiceTypes { Unknown = 0, SnarlServer = 1 }
}

namespace syvodex.Snarl.AppSettings
{
    public enum SettingType { Checkbox, Info, List, Number, Text }
}

namespace Snarl.Service
{
    [Flags]
    public enum Flags { None = 0 }
}

namespace Melon
{
    public enum KeyCompareFailures
    {
        /// <summary>
        /// NoFailure is the first member, which makes it the default(KeyCompareFailures) value.
        /// </summary>
        NoFailure, NoPasswordSupplied, NoKeyHashAndSaltSupplied, InvalidKeyHashAndSalt, InvalidKeyHash, InvalidSalt, KeyMismatch, UnsupportedHashing
    }
}
