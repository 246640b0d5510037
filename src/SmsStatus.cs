namespace Mirinex.Comm.SMS;

/// <summary>
/// SMS message storage status.
/// </summary>
public enum SmsStatus
{
    /// <summary>Received unread message.</summary>
    ReceivedUnread = 0,

    /// <summary>Received and read message.</summary>
    ReceivedRead = 1,

    /// <summary>Stored unsent message (not committed to network).</summary>
    StoredUnsent = 2,

    /// <summary>Stored sent message (committed to network).</summary>
    StoredSent = 3,

    /// <summary>All messages regardless of status.</summary>
    All = 4
}

/// <summary>
/// Network registration status of the modem.
/// </summary>
public enum NetworkRegistration
{
    /// <summary>Modem not registered, not searching for network.</summary>
    NotRegistered = 0,

    /// <summary>Modem registered on home network.</summary>
    RegisteredHome = 1,

    /// <summary>Modem searching for network.</summary>
    Searching = 2,

    /// <summary>Registration denied by network.</summary>
    Denied = 3,

    /// <summary>Unknown state.</summary>
    Unknown = 4,

    /// <summary>Modem registered, roaming on another network.</summary>
    RegisteredRoaming = 5
}

/// <summary>
/// SIM card status as reported by the modem.
/// </summary>
public enum SimStatus
{
    /// <summary>SIM card is ready and unlocked.</summary>
    Ready = 0,

    /// <summary>SIM card requires a PIN code to unlock.</summary>
    PinRequired = 1,

    /// <summary>SIM card requires a PUK code to unlock.</summary>
    PukRequired = 2,

    /// <summary>SIM card requires a PIN2 code to unlock.</summary>
    Pin2Required = 3,

    /// <summary>SIM card requires a PUK2 code to unlock.</summary>
    Puk2Required = 4,

    /// <summary>SIM card status unknown or unreadable.</summary>
    Unknown = 5
}
