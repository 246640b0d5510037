/*
 * Carries a modem failure message and, when built from an AtResponse, keeps that response and
 * appends its error code to the message.
 */
using System;

namespace Mirinex.Comm.SMS;

/// <summary>
/// Exception thrown when a GSM modem operation fails.
/// </summary>
public class GsmModemException : Exception
{
    /// <summary>
    /// The AT response that caused the error, if available.
    /// </summary>
    public AtResponse? Response { get; }

    public GsmModemException(string message) : base(message) { }

    public GsmModemException(string message, AtResponse response)
        : base(FormatMessage(message, response))
    {
        Response = response;
    }

    public GsmModemException(string message, Exception innerException)
        : base(message, innerException) { }

    /// <summary>
    /// E.g. "Failed to send SMS to X." with ErrorCode NO_PROMPT becomes "Failed to send SMS to X.
    /// AT error: NO_PROMPT"; a null code leaves the message as given.
    /// </summary>
    private static string FormatMessage(string message, AtResponse? response)
    {
        if (response?.ErrorCode != null)
            return $"{message} AT error: {response.ErrorCode}";
        return message;
    }
}
