/*
 * Presents a modem as one object that owns a single AtChannel and shares it with an SmsSender and
 * an SmsReceiver, so all of them go through the same command lock. Connect must run before the SMS
 * members are used: it opens the port and sends the setup commands in a fixed order, ending with
 * new-message notifications. The query methods each send one or more commands and map failures to
 * fallback values, while Connect and HandlePin throw GsmModemException. Dispose disposes the
 * channel and with it the port.
 */
using System;
using System.Threading;

namespace Mirinex.Comm.SMS;

/// <summary>
/// High-level API for a GSM modem with integrated PIN handling and network registration.
/// Composes an AtChannel (serial communication) with SmsSender and SmsReceiver (SMS operations).
/// </summary>
/// <example>
/// <code>
/// using var modem = new GsmModem(new SerialPortSettings { PortName = "COM1" });
/// modem.Connect(pin: "1234");
/// modem.WaitForNetwork();
///
/// modem.Sms.Send("+420123456789", "Hello from modem!");
///
/// foreach (var msg in modem.Inbox.ListMessages())
///     Console.WriteLine($"{msg.PhoneNumber}: {msg.Text}");
/// </code>
/// </example>
public class GsmModem : IDisposable
{
    private static readonly Mirinex.Log.Logger _logger = Mirinex.Log.Logger.CreateLogger(typeof(GsmModem));
    private readonly AtChannel _channel;
    private bool _disposed;

    /// <summary>
    /// The low-level AT channel. Exposed for advanced usage scenarios.
    /// </summary>
    public AtChannel Channel => _channel;

    /// <summary>
    /// SMS sending operations.
    /// </summary>
    public SmsSender Sms { get; }

    /// <summary>
    /// SMS receiving and inbox management operations.
    /// </summary>
    public SmsReceiver Inbox { get; }

    /// <summary>
    /// Shortcut event forwarded from SmsReceiver.SmsReceived.
    /// Provides the storage index of newly received SMS messages.
    /// </summary>
    public event Action<int>? SmsReceived
    {
        // Subscriptions go straight to Inbox, so the handler receives the index parsed from a
        // +CMTI line and runs on a pool thread, outside the channel's command lock.
        add => Inbox.SmsReceived += value;
        remove => Inbox.SmsReceived -= value;
    }

    /// <summary>
    /// Creates a new GsmModem instance.
    /// Call <see cref="Connect"/> to initialize the modem before use.
    /// </summary>
    /// <param name="settings">Serial port configuration</param>
    public GsmModem(SerialPortSettings settings)
    {
        if (settings == null)
            throw new ArgumentNullException(nameof(settings));

        // The receiver subscribes to the channel's URC event in its constructor, so new-message
        // notices reach SmsReceived whenever any command reads the port.
        _channel = new AtChannel(settings);
        Sms = new SmsSender(_channel);
        Inbox = new SmsReceiver(_channel);
    }

    /// <summary>
    /// Opens the serial port, initializes the modem, and handles SIM PIN authentication.
    /// After successful connection, the modem is ready to send/receive SMS.
    /// </summary>
    /// <param name="pin">SIM PIN code. If the SIM requires a PIN and none is provided, an exception is thrown.</param>
    /// <exception cref="GsmModemException">Modem initialization or PIN entry failed</exception>
    public void Connect(string? pin = null)
    {
        ThrowIfDisposed();

        // Open does nothing on an already open port, so Connect can follow Disconnect.
        _channel.Open();
        _logger.Info("Initializing GSM modem");

        // Step 1: Verify modem is present and responsive
        var response = _channel.Execute("AT");
        // Only this first check throws. Echo is turned off next because, with echo on, the echoed
        // command would be read as a data line and become Lines[0].
        if (!response.IsSuccess)
            throw new GsmModemException("Modem not responding to AT command.");

        // Step 2: Disable command echo
        _channel.Execute("ATE0");

        // Step 3: Enable detailed error codes
        var errorReport = _channel.Execute("AT+CMEE=1");
        // Without CMEE=1 failures come back as a bare ERROR with a null ErrorCode, so this step
        // only warns.
        if (!errorReport.IsSuccess)
            _logger.Warning("Could not enable numeric error codes (AT+CMEE=1)");

        // Step 4: Handle SIM PIN
        HandlePin(pin);

        // Step 5: Set text-mode SMS
        var textMode = _channel.Execute("AT+CMGF=1");
        // Runs after HandlePin, which throws unless the SIM was ready or the PIN was accepted.
        if (!textMode.IsSuccess)
            throw new GsmModemException("Failed to set SMS text mode.", textMode);

        // Step 6: Set GSM character encoding
        _channel.Execute("AT+CSCS=\"GSM\"");

        // Step 7: Enable SMS notifications
        Inbox.EnableNotifications();

        _logger.Info("GSM modem initialized successfully");
    }

    private void HandlePin(string? pin)
    {
        // The status is queried first, so a PIN is sent only when the SIM asks for one; a supplied
        // PIN is ignored when the SIM is already ready.
        var response = _channel.Execute("AT+CPIN?");
        if (!response.IsSuccess)
            throw new GsmModemException("Failed to query SIM PIN status.", response);

        var pinLine = response.FindLine("+CPIN:");
        if (pinLine is null)
            throw new GsmModemException("Unexpected response to AT+CPIN?");

        var status = AtResponseParser.ParseCpin(pinLine);

        switch (status)
        {
            case SimStatus.Ready:
                _logger.Info("SIM is ready (no PIN required)");
                break;

            case SimStatus.PinRequired:
                if (string.IsNullOrEmpty(pin))
                    throw new GsmModemException("SIM PIN is required but was not provided.");
                // The PIN is placed inside AT+CPIN="...", so a quote, CR, LF or the other listed
                // control characters would end the string or the command early.
                if (pin.IndexOfAny(new[] { '"', '\r', '\n', '\x1A', '\x1B' }) >= 0)
                    throw new GsmModemException("SIM PIN contains invalid characters.");
                _logger.Info("Entering SIM PIN");
                var pinResponse = _channel.Execute($"AT+CPIN=\"{pin}\"");
                if (!pinResponse.IsSuccess)
                    throw new GsmModemException("Failed to enter SIM PIN.", pinResponse);
                // Wait for modem to complete registration after PIN entry
                _logger.Info("Waiting for network registration after PIN entry");
                // A fixed five-second pause after a successful PIN, regardless of the real
                // registration state; WaitForNetwork remains the actual check.
                Thread.Sleep(5000);
                break;

            case SimStatus.PukRequired:
                throw new GsmModemException("SIM PUK is required. Use a phone to unlock the SIM card.");

            // Pin2Required, Puk2Required and Unknown all end here with an exception.
            default:
                throw new GsmModemException($"Unexpected SIM status: {status}");
        }
    }

    /// <summary>
    /// Waits until the modem is registered on the GSM network.
    /// </summary>
    /// <param name="timeoutMs">Maximum time to wait in milliseconds (default: 30000)</param>
    /// <returns><c>true</c> if the modem registered within the timeout</returns>
    public bool WaitForNetwork(int timeoutMs = 30000)
    {
        ThrowIfDisposed();

        // Polls every 2 s; the sleep is not cut at the deadline, so the call can overrun timeoutMs
        // by one poll plus command time. The default 30000 ms allows about 15 queries, and a zero
        // or negative timeout returns false without querying.
        var poll = 2000;
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);

        while (DateTime.UtcNow < deadline)
        {
            // Only the home and roaming states end the wait; Searching, Denied and Unknown keep it
            // polling.
            var status = GetRegistration();
            if (status == NetworkRegistration.RegisteredHome
                || status == NetworkRegistration.RegisteredRoaming)
            {
                _logger.Info("Modem registered on network: {status}", status);
                return true;
            }

            Thread.Sleep(poll);
        }

        _logger.Warning("Network registration timed out after {timeout}ms", timeoutMs);
        return false;
    }

    /// <summary>
    /// Gets the current network registration status.
    /// </summary>
    public NetworkRegistration GetRegistration()
    {
        ThrowIfDisposed();

        var response = _channel.Execute("AT+CREG?");
        // A failed command maps to Unknown rather than throwing, so WaitForNetwork simply polls
        // again.
        if (!response.IsSuccess)
            return NetworkRegistration.Unknown;

        var line = response.FindLine("+CREG:");
        // With no +CREG line in Lines, the empty string makes ParseCreg return Unknown.
        return AtResponseParser.ParseCreg(line ?? string.Empty);
    }

    /// <summary>
    /// Gets the current signal strength (0-31, higher is better, 99 = unknown).
    /// </summary>
    public int GetSignalStrength()
    {
        ThrowIfDisposed();

        var response = _channel.Execute("AT+CSQ");
        // The same 99 fallback the parser uses for an unknown signal.
        if (!response.IsSuccess)
            return 99;

        return AtResponseParser.ParseCsq(response.FindLine("+CSQ:") ?? string.Empty);
    }

    /// <summary>
    /// Queries the modem's manufacturer, model, firmware revision, IMEI, SIM and network status.
    /// </summary>
    public ModemStatus GetModemStatus()
    {
        ThrowIfDisposed();

        var status = new ModemStatus();

        // Each identity query takes the first data line as the value, which relies on echo being
        // off; a failed query leaves its property null.
        var response = _channel.Execute("AT+CGMI");
        if (response.IsSuccess && response.Lines.Count > 0)
            status.Manufacturer = response.Lines[0];

        response = _channel.Execute("AT+CGMM");
        if (response.IsSuccess && response.Lines.Count > 0)
            status.Model = response.Lines[0];

        response = _channel.Execute("AT+CGMR");
        if (response.IsSuccess && response.Lines.Count > 0)
            status.FirmwareRevision = response.Lines[0];

        response = _channel.Execute("AT+CGSN");
        if (response.IsSuccess && response.Lines.Count > 0)
            status.Imei = response.Lines[0];

        // SIM status
        response = _channel.Execute("AT+CPIN?");
        // If this query fails, SimStatus keeps the enum's default value, which is Ready.
        if (response.IsSuccess)
        {
            var pinLine = response.FindLine("+CPIN:");
            if (pinLine is not null)
                status.SimStatus = AtResponseParser.ParseCpin(pinLine);
        }

        // Network info
        status.Registration = GetRegistration();
        // These helpers send their own commands, so one status call issues eight commands, each
        // followed by CommandDelayMs.
        status.SignalStrength = GetSignalStrength();

        response = _channel.Execute("AT+COPS?");
        if (response.IsSuccess)
        {
            var operatorLine = response.FindLine("+COPS:");
            if (operatorLine is not null)
                status.OperatorName = AtResponseParser.ParseCops(operatorLine);
        }

        return status;
    }

    /// <summary>
    /// Executes a raw AT command and returns the response.
    /// Useful for sending commands not covered by the high-level API.
    /// </summary>
    public AtResponse ExecuteRaw(string command, int? timeoutMs = null)
    {
        ThrowIfDisposed();
        // Goes through the same channel lock as the SMS classes, so a raw command never
        // interleaves with them.
        return _channel.Execute(command, timeoutMs);
    }

    /// <summary>
    /// Disconnects from the modem by closing the serial port.
    /// </summary>
    public void Disconnect()
    {
        // Only closes the port; the object stays usable and Connect can reopen it and repeat the
        // setup.
        _channel.Close();
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(GsmModem));
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before disposing the channel, so a repeated call returns early.
        _disposed = true;

        _channel?.Dispose();
    }
}

/// <summary>
/// Represents the status of a GSM modem.
/// </summary>
public class ModemStatus
{
    /// <summary>
    /// The modem manufacturer (e.g. "Telit").
    /// </summary>
    public string? Manufacturer { get; set; }

    /// <summary>
    /// The modem model (e.g. "GL865-V2").
    /// </summary>
    public string? Model { get; set; }

    /// <summary>
    /// The firmware revision.
    /// </summary>
    public string? FirmwareRevision { get; set; }

    /// <summary>
    /// The IMEI (International Mobile Equipment Identity).
    /// </summary>
    public string? Imei { get; set; }

    /// <summary>
    /// Current SIM card status.
    /// </summary>
    public SimStatus SimStatus { get; set; }

    /// <summary>
    /// Current network registration status.
    /// </summary>
    public NetworkRegistration Registration { get; set; }

    /// <summary>
    /// Current signal strength (0-31, 99 = unknown).
    /// </summary>
    public int SignalStrength { get; set; }

    /// <summary>
    /// Approximate signal strength in dBm based on RSSI value.
    /// RSSI 0 = -113 dBm or less; RSSI 31 = -51 dBm or greater.
    /// Returns 0 if signal strength is unknown.
    /// </summary>
    public int SignalStrengthDbm
    {
        get
        {
            // 99 maps to 0 as the unknown marker; other values use -113 + 2 × RSSI, so 0 gives
            // -113, 10 gives -93 and 31 gives -51.
            if (SignalStrength == 99)
                return 0;

            // GSM formula: RSSI_dBm = -113 + 2 * RSSI (for 0-31 range)
            return -113 + (2 * SignalStrength);
        }
    }

    /// <summary>
    /// Current operator name (e.g. "T-Mobile CZ").
    /// </summary>
    public string? OperatorName { get; set; }
}
