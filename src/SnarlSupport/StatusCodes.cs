/*
 * Defines the status codes in two numberings. SnarlStatusCodes uses negative numbers for failures
 * and events, while syvodex.libSnarl.StatusCodes holds the same magnitudes as positive numbers.
 * The hundreds group them: 1xx request and transport errors, 2xx failures on the Snarl side, 25x
 * informational results and 3xx notification events. Transports print these codes with Math.Abs,
 * and SNP 3.1 reads a wire code back with -Math.Abs, so each member's magnitude is its wire
 * number; BadPacket is -108 here and 108 in the twin. The small enums name the hash and encryption
 * kinds found in a header and the possible results of authentication.
 */
namespace SnarlSupport
{
    // success is zero, failures and events negative (a positive result is a token)
    public enum SnarlStatusCodes
    {
        /// <summary>
        /// zero is the dividing line: createResponse compares against Success, so any positive
        /// value is treated as success that carries a token.
        /// </summary>
        Success = 0,

        Failed = -101,
        UnknownCommand = -102,
        ERROR_TIMED_OUT_DO_NOT_USE = -103,
        ReplyTimedOut = -104,
        ConnectionFailed = -105,
        ConnectionRefused = -106,
        BadSocket = -107,
        BadPacket = -108,
        InvalidArg = -109,
        ArgMissing = -110,
        ERROR_SYSTEM_DO_NOT_USE = -111,
        InvalidHeader = -112,
        UnsupportedVersion = -113,
        UnsupportedProtocol = -114,
        NotImplemented = -115,
        NotInitialised = -116,
        RequestTypeConflict = -117,
        NothingToDo = -118,
        /// <summary>
        /// there is no member for -119 or -120. A wire code such as 119 still casts to this enum,
        /// but it has no name.
        /// </summary>
        AccessDenied = -121,

        NotRunning = -201,
        NotRegistered = -202,
        ERROR_ALREADY_REGISTERED = -203,
        ERROR_CLASS_ALREADY_EXISTS = -204,
        EventMuted = -205,
        EventNotFound = -206,
        NotificationNotFound = -207,
        ERROR_FLOODING = -208,
        ERROR_DO_NOT_DISTURB = -209,
        ERROR_COULD_NOT_DISPLAY = -210,
        AuthenticationFailure = -211,
        ERROR_DISCARDED = -212,
        ERROR_NOT_SUBSCRIBED = -213,
        ERROR_ALREADY_SUBSCRIBED = -214,
        HashTypeMismatch = -215,
        UnsupportedHashing = -216,
        UnsupportedEncryption = -217,
        NoActionsProvided = -218,
        AuthenticationMismatch = -219,
        SchemeNotFound = -220,
        BlockedByRedirect = -221,
        ERROR_NOT_FOUND = -222,
        OsdNotRunning = -223,

        INFO_MESSAGE = -250,
        ERROR_USER_AWAY = -251,
        Logged = -252,
        Scheduled = -253,
        Created = -254,
        Updated = -255,
        CoalescedExisting = -256,

        NotificationExpired = -303,
        NotificationInvoked = -304,
        NotificationDismissed = -307,
        /// <summary>
        /// TransportWin32 only posts a callback for this code when the action supplies a dynamic
        /// callback value.
        /// </summary>
        ActionSelected = -308,
        NotificationSnoozed = -309,
    }
}

namespace syvodex.libSnarl
{
    // the positive twin of SnarlSupport.SnarlStatusCodes
    public enum StatusCodes
    {
        /// <summary>
        /// the members follow the same order and magnitudes as SnarlSupport.SnarlStatusCodes, but
        /// several names differ, for example AlreadyRegistered against ERROR_ALREADY_REGISTERED.
        /// </summary>
        Success = 0,

        Failed = 101,
        UnknownCommand = 102,
        TimedOut = 103,
        ReplyTimedOut = 104,
        ConnectionFailed = 105,
        ConnectionRefused = 106,
        BadSocket = 107,
        BadPacket = 108,
        InvalidArg = 109,
        ArgMissing = 110,
        SystemError = 111,
        InvalidHeader = 112,
        UnsupportedVersion = 113,
        UnsupportedProtocol = 114,
        NotImplemented = 115,
        NotInitialised = 116,
        RequestTypeConflict = 117,
        NothingToDo = 118,
        AccessDenied = 121,

        NotRunning = 201,
        NotRegistered = 202,
        AlreadyRegistered = 203,
        ClassAlreadyExists = 204,
        EventMuted = 205,
        EventNotFound = 206,
        NotificationNotFound = 207,
        Flooding = 208,
        DoNotDisturb = 209,
        CouldNotDisplay = 210,
        AuthenticationFailure = 211,
        Discarded = 212,
        NotSubscribed = 213,
        AlreadySubscribed = 214,
        HashTypeMismatch = 215,
        UnsupportedHashing = 216,
        UnsupportedEncryption = 217,
        NoActionsProvided = 218,
        AuthenticationMismatch = 219,
        SchemeNotFound = 220,
        BlockedByRedirect = 221,
        NotFound = 222,
        OsdNotRunning = 223,

        InfoMessage = 250,
        UserAway = 251,
        Logged = 252,
        Scheduled = 253,
        Created = 254,
        Updated = 255,
        CoalescedExisting = 256,

        NotificationExpired = 303,
        NotificationInvoked = 304,
        NotificationDismissed = 307,
        ActionSelected = 308,
        NotificationSnoozed = 309,
    }

    /// <summary>
    /// SNP31transport checks the salt only when this is not None.
    /// </summary>
    public enum HashTypes { None, Invalid, MD5, SHA1, SHA256, SHA512 }

    /// <summary>
    /// AES256 is the only kind SNP31transport decrypts, so any other value, Unknown included, has
    /// its body parsed as plain text.
    /// </summary>
    public enum EncryptionTypes { None, Unknown, AES256 }

    /// <summary>
    /// declaration order gives Success the value 0, matching the other two enums.
    /// </summary>
    public enum AuthenticationResults
    {
        Success,
        NoPassword,
        NoHashAlgorithmKeyAndSalt,
        InvalidHashAlgorithmKeyAndSalt,
        UnknownHashAlgorithm,
        Mismatch
    }
}
