/*
 * Sends text messages and sets the service center through the shared AtChannel. Send validates its
 * arguments, reasserts text mode and the GSM character set, then uses the channel's prompt
 * exchange to deliver the text. It reads the message reference from the final reply.
 */
using System;

namespace Mirinex.Comm.SMS;

/// <summary>
/// Provides methods for sending SMS messages through a GSM modem using AT commands.
/// </summary>
public class SmsSender
{
    private static readonly Mirinex.Log.Logger _logger = Mirinex.Log.Logger.CreateLogger(typeof(SmsSender));
    private readonly AtChannel _channel;

    public SmsSender(AtChannel channel)
    {
        _channel = channel ?? throw new ArgumentNullException(nameof(channel));
    }

    /// <summary>
    /// Sends an SMS message to the specified phone number.
    /// </summary>
    /// <param name="phoneNumber">Recipient phone number (e.g. "+420123456789")</param>
    /// <param name="text">Message text to send.</param>
    /// <returns>The message reference number if available, or -1 if not returned</returns>
    /// <exception cref="GsmModemException">The modem rejected the SMS request</exception>
    /// <remarks>
    /// AT+CMGS uses a two-step protocol: the command prompts with '>' then
    /// the payload is sent, terminated by Ctrl+Z (0x1A). The modem must be
    /// registered on the network before sending.
    /// </remarks>
    public int Send(string phoneNumber, string text)
    {
        if (string.IsNullOrEmpty(phoneNumber))
            throw new ArgumentException("Phone number must be specified.", nameof(phoneNumber));

        // The number is placed inside AT+CMGS="...", so a quote, CR, LF or the other listed
        // control characters would close the string or end the command early.
        if (phoneNumber.IndexOfAny(new[] { '"', '\r', '\n', '\x1A', '\x1B' }) >= 0)
            throw new ArgumentException("Phone number contains invalid characters.", nameof(phoneNumber));

        if (text == null)
            throw new ArgumentNullException(nameof(text));

        // Text may contain quotes and line breaks, but not Ctrl+Z, which would end the payload
        // early, nor the other listed control character.
        if (text.IndexOfAny(new[] { '\x1A', '\x1B' }) >= 0)
            throw new ArgumentException("Message text contains invalid control characters.", nameof(text));

        _logger.Info("Sending SMS to {number}, length={length}", phoneNumber, text.Length);

        // Ensure text mode for SMS (required by AT+CMGS)
        var textMode = _channel.Execute("AT+CMGF=1");
        if (!textMode.IsSuccess)
        {
            _logger.Error("Failed to set text mode: {error}", textMode.ErrorCode);
            throw new GsmModemException("Failed to set SMS text mode.", textMode);
        }

        // Set GSM character encoding
        _channel.Execute("AT+CSCS=\"GSM\"");

        // Send the AT+CMGS command with the recipient number
        var cmdResponse = _channel.ExecuteWithPrompt($"AT+CMGS=\"{phoneNumber}\"", text);
        // A missing '>' prompt also lands here, with NO_PROMPT in the exception message; the final
        // reply is awaited for up to SendTimeoutMs.
        if (!cmdResponse.IsSuccess)
        {
            _logger.Error("Failed to send SMS to {number}: {error}", phoneNumber, cmdResponse.ErrorCode);
            throw new GsmModemException("Failed to send SMS to " + phoneNumber + ".", cmdResponse);
        }

        // A success without a +CMGS line returns -1 rather than throwing.
        var reference = AtResponseParser.ParseCmgsReference(cmdResponse.FindLine("+CMGS:") ?? string.Empty);
        _logger.Info("SMS sent to {number}, reference={mr}", phoneNumber, reference);

        return reference;
    }

    /// <summary>
    /// Sets the SMS service center number.
    /// This is necessary for the modem to know where to send outgoing messages.
    /// </summary>
    /// <param name="serviceCenterNumber">SMSC number (e.g. "+420602909909" for Vodafone CZ)</param>
    public void SetServiceCenter(string serviceCenterNumber)
    {
        if (string.IsNullOrEmpty(serviceCenterNumber))
            throw new ArgumentException("Service center number must be specified.", nameof(serviceCenterNumber));

        // The same character check as for the recipient, since this value is also quoted inside
        // the command.
        if (serviceCenterNumber.IndexOfAny(new[] { '"', '\r', '\n', '\x1A', '\x1B' }) >= 0)
            throw new ArgumentException("Service center number contains invalid characters.", nameof(serviceCenterNumber));

        // Sent as a single command, and the stored value is not read back afterwards.
        var response = _channel.Execute($"AT+CSCA=\"{serviceCenterNumber}\"");
        if (!response.IsSuccess)
            throw new GsmModemException("Failed to set SMS service center.", response);
    }
}
