using System;

namespace Mirinex.Comm.SMS;

/// <summary>
/// Represents an SMS message received from or sent to a GSM modem.
/// </summary>
public class SmsMessage
{
    /// <summary>
    /// Gets or sets the message storage index on the modem SIM (nullable until stored).
    /// </summary>
    public int? Index { get; set; }

    /// <summary>
    /// Gets or sets the message storage status (received/read, received/unread, stored/unsent, stored/sent).
    /// </summary>
    public SmsStatus Status { get; set; }

    /// <summary>
    /// Gets or sets the sender/recipient phone number (e.g. "+420123456789").
    /// </summary>
    public string? PhoneNumber { get; set; }

    /// <summary>
    /// Gets or sets the SMS text content.
    /// </summary>
    public string? Text { get; set; }

    /// <summary>
    /// Gets or sets the message timestamp from the SMSC (service center).
    /// </summary>
    public DateTime? Timestamp { get; set; }
}
