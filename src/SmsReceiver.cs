/*
 * Manages stored messages through the shared AtChannel. It hooks the channel's URC event on
 * construction and turns +CMTI lines into SmsReceived carrying the storage index, ignoring other
 * URCs. The list, read and delete methods each send their own commands and throw GsmModemException
 * on failure, so an SmsReceived handler can pass its index to ReadMessage or DeleteMessage.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Mirinex.Comm.SMS;

/// <summary>
/// Provides methods for receiving and managing SMS messages on a GSM modem.
/// Uses unsolicited result codes (URC) for notification of new messages.
/// </summary>
public class SmsReceiver
{
    private static readonly Mirinex.Log.Logger _logger = Mirinex.Log.Logger.CreateLogger(typeof(SmsReceiver));
    private readonly AtChannel _channel;

    /// <summary>
    /// Fired when the modem reports a new SMS stored at the given index.
    /// Use <see cref="ReadMessage"/> to read the actual content.
    /// </summary>
    public event Action<int>? SmsReceived;

    public SmsReceiver(AtChannel channel)
    {
        _channel = channel ?? throw new ArgumentNullException(nameof(channel));
        // Subscribed once per receiver; GsmModem creates exactly one, so each +CMTI line raises
        // SmsReceived once.
        _channel.UnsolicitedReceived += OnUrc;
    }

    /// <summary>
    /// Enables new-message notifications via unsolicited result codes.
    /// The modem will send a +CMTI notification when a new SMS arrives.
    /// </summary>
    public void EnableNotifications()
    {
        _logger.Info("Enabling SMS notifications (AT+CNMI=2,1,0,0,0)");

        var response = _channel.Execute("AT+CMGF=1");
        if (!response.IsSuccess)
            throw new GsmModemException("Failed to set text mode.", response);

        // Set preferred message storage to SIM for reading, writing and receiving
        _channel.Execute("AT+CPMS=\"SM\",\"SM\",\"SM\"");

        // Enable new message indications: mode=2 (URC), mt=1 (notify on store), bm=0, ds=0, bfr=0
        response = _channel.Execute("AT+CNMI=2,1,0,0,0");
        // Only the text-mode and CNMI results are checked; a failed AT+CPMS is not reported.
        if (!response.IsSuccess)
            throw new GsmModemException("Failed to enable SMS notifications.", response);
    }

    /// <summary>
    /// Lists all SMS messages stored on the SIM (or optionally filtered by status).
    /// </summary>
    public List<SmsMessage> ListMessages(SmsStatus status = SmsStatus.All)
    {
        // Ensure text mode is active (required by AT+CMGL)
        _channel.Execute("AT+CMGF=1");

        // The status becomes a quoted text filter, e.g. ReceivedUnread sends AT+CMGL="REC UNREAD".
        var statusString = AtResponseParser.StatusToString(status);
        var response = _channel.Execute($"AT+CMGL=\"{statusString}\"");
        if (!response.IsSuccess)
        {
            _logger.Error("Failed to list messages: {error}", response.ErrorCode);
            throw new GsmModemException("Failed to list SMS messages.", response);
        }

        // Parsing relies on the header-and-text pairing in ParseMessageList, so each message gets
        // the text lines up to the next header.
        return AtResponseParser.ParseMessageList(response.Lines);
    }

    /// <summary>
    /// Reads a specific SMS message by its storage index.
    /// </summary>
    public SmsMessage? ReadMessage(int index)
    {
        // Ensure text mode is active (required by AT+CMGR)
        _channel.Execute("AT+CMGF=1");

        var response = _channel.Execute($"AT+CMGR={index}");
        if (!response.IsSuccess)
        {
            _logger.Error("Failed to read message at index {index}: {error}", index, response.ErrorCode);
            throw new GsmModemException($"Failed to read SMS at index {index}.", response);
        }

        // Fewer than two data lines means there is no header-plus-text pair, and null is returned.
        if (response.Lines.Count < 2)
            return null;

        // The CMGR header carries no index, so it is set from the argument; a header that fails to
        // parse returns null, and the text lines, joined by the CRLF that split them, become Text.
        var message = AtResponseParser.ParseCmgrHeader(response.Lines[0]);
        if (message != null)
        {
            message.Index = index;
            message.Text = string.Join("\r\n", response.Lines.GetRange(1, response.Lines.Count - 1));
        }

        return message;
    }

    /// <summary>
    /// Deletes an SMS message at the given storage index.
    /// </summary>
    public void DeleteMessage(int index)
    {
        _logger.Info("Deleting SMS at index {index}", index);

        var response = _channel.Execute($"AT+CMGD={index}");
        if (!response.IsSuccess)
            throw new GsmModemException($"Failed to delete SMS at index {index}.", response);
    }

    /// <summary>
    /// Deletes all SMS messages from the SIM.
    /// </summary>
    public void DeleteAllMessages()
    {
        _logger.Info("Deleting all SMS messages");

        // First try bulk delete of all messages
        var response = _channel.Execute("AT+CMGD=1,4");
        // If the bulk command fails, the messages are listed and deleted one by one; the
        // individual delete results are not checked, and a failed list throws.
        if (!response.IsSuccess)
        {
            _logger.Warning("Bulk delete not supported, falling back to individual delete");
            var messages = ListMessages();
            foreach (var msg in messages)
            {
                if (msg.Index.HasValue)
                    _channel.Execute($"AT+CMGD={msg.Index.Value}");
            }
        }
    }

    private void OnUrc(string line)
    {
        // Every URC passes through here; ParseCmtiIndex returns -1 for the other prefixes, so
        // +CMT, +CDS and +CREG lines raise nothing.
        var index = AtResponseParser.ParseCmtiIndex(line);
        if (index >= 0)
        {
            _logger.Info("New SMS received, index={index}", index);
            // Raised on a pool thread, outside the channel's command lock, so a handler may run
            // commands of its own, which wait for the current one, or wait for a thread that does.
            Task.Run(() => SmsReceived?.Invoke(index));
        }
    }
}
