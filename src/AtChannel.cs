/*
 * Owns one serial port and turns AT commands into parsed AtResponse objects. Execute and
 * ExecuteWithPrompt share one lock, so a command's write, its response read and the pause after it
 * run as one unit. Each command first drains stale input, then writes, then reads lines until a
 * final result code or the deadline. The port's ReadTimeout is shared state that every command
 * rewrites, and it also sets the overall deadline in ReadResponse and WaitForPrompt. Lines with an
 * unsolicited prefix are raised through UnsolicitedReceived on the reading thread instead of being
 * returned, unless they answer the command being run (+CREG: for AT+CREG?), and Open must be
 * called before either command method.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Logger = Mirinex.Log.Logger;

namespace Mirinex.Comm.SMS;

/// <summary>
/// Low-level serial port communication with a GSM modem using AT commands.
/// Handles command/response synchronization, timeouts, and unsolicited result codes.
/// </summary>
public class AtChannel : IDisposable
{
    private static readonly Logger _logger = Logger.CreateLogger(typeof(AtChannel));
    /// <summary>
    /// Held for the whole write, read and delay sequence of one command, so two threads never
    /// interleave writes or take each other's response lines; it also guards the changes to
    /// _port.ReadTimeout.
    /// </summary>
    private readonly object _commandLock = new();
    private readonly SerialPort _port;
    private readonly SerialPortSettings _settings;
    private bool _disposed;

    /// <summary>
    /// Fired when an unsolicited result code (URC) is received.
    /// Subscribe to this event to handle new SMS notifications, network changes, etc.
    /// </summary>
    public event Action<string>? UnsolicitedReceived;

    public AtChannel(SerialPortSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));

        if (string.IsNullOrEmpty(settings.PortName))
            throw new ArgumentException("PortName must be specified.", nameof(settings));

        // NewLine "\r\n" makes ReadLine return one modem line at a time without its CRLF; the port
        // is only configured here, and opening waits for Open.
        _port = new SerialPort
        {
            PortName = settings.PortName,
            BaudRate = settings.BaudRate,
            DataBits = settings.DataBits,
            StopBits = settings.StopBits,
            Parity = settings.Parity,
            Handshake = settings.Handshake,
            ReadTimeout = settings.ReadTimeoutMs,
            WriteTimeout = settings.SendTimeoutMs,
            NewLine = "\r\n",
            Encoding = Encoding.ASCII
        };
    }

    /// <summary>
    /// Opens the serial port connection.
    /// </summary>
    public void Open()
    {
        ThrowIfDisposed();

        if (_port.IsOpen) return;

        _logger.Info("Opening serial port {port} at {baud} baud", _settings.PortName, _settings.BaudRate);
        _port.Open();
        // Bytes left over from before opening are discarded so the first command's response starts
        // clean.
        _port.DiscardInBuffer();
        _port.DiscardOutBuffer();
    }

    /// <summary>
    /// Closes the serial port connection.
    /// </summary>
    public void Close()
    {
        if (_port?.IsOpen == true)
        {
            _logger.Info("Closing serial port {port}", _settings.PortName);
            _port.Close();
        }
    }

    /// <summary>
    /// Indicates whether the serial port is open.
    /// </summary>
    public bool IsOpen => _port?.IsOpen ?? false;

    /// <summary>
    /// Sends an AT command and waits for the final response (OK/ERROR).
    /// The command is serialized with respect to other commands.
    /// </summary>
    /// <param name="command">Full AT command (e.g. "AT+CMGF=1")</param>
    /// <param name="timeoutMs">Optional timeout override</param>
    /// <returns>The parsed response</returns>
    public AtResponse Execute(string command, int? timeoutMs = null)
    {
        ThrowIfDisposed();

        if (!_port.IsOpen)
            throw new InvalidOperationException("Serial port is not open.");

        lock (_commandLock)
        {
            // This timeout covers the whole response, not one line, because ReadResponse builds
            // its deadline from _port.ReadTimeout; slow commands can pass a larger timeoutMs.
            var timeout = timeoutMs ?? _settings.ReadTimeoutMs;
            _port.ReadTimeout = timeout;

            // Draining before writing keeps URCs or leftovers from an earlier timed-out command
            // from being mistaken for this command's reply.
            DrainInput();

            // Any command starting with AT+CPIN= is logged masked, so the PIN does not reach the
            // log.
            _logger.Debug("TX: {command}", command.StartsWith("AT+CPIN=") ? "AT+CPIN=***" : command);
            _port.Write(command + "\r");

            var response = ReadResponse(command);
            _logger.Debug("RX: {response}", response.RawResponse?.Replace("\r\n", "\\r\\n"));

            // Small delay between commands to let modem process
            Thread.Sleep(_settings.CommandDelayMs);

            // The return follows the sleep, still inside the lock, so the next command from any
            // thread starts at least CommandDelayMs after this one finished.
            return response;
        }
    }

    /// <summary>
    /// Sends an AT command that requires an interactive prompt (e.g. AT+CMGS which needs
    /// a following prompt char to send). Waits for '>' prompt before sending the payload
    /// followed by Ctrl+Z, then reads the final response.
    /// </summary>
    /// <param name="command">AT command to send</param>
    /// <param name="payload">Payload to send after the prompt character (will be terminated with Ctrl+Z)</param>
    /// <param name="timeoutMs">Optional timeout override for reading the response</param>
    /// <returns>The parsed response</returns>
    public AtResponse ExecuteWithPrompt(string command, string payload, int? timeoutMs = null)
    {
        ThrowIfDisposed();

        if (!_port.IsOpen)
            throw new InvalidOperationException("Serial port is not open.");

        lock (_commandLock)
        {
            // Two timeouts are in play: the prompt wait uses ReadTimeoutMs, while promptTimeout
            // (timeoutMs, or SendTimeoutMs of 60000 by default) bounds the final result after the
            // payload.
            var promptTimeout = timeoutMs ?? _settings.SendTimeoutMs;
            _port.ReadTimeout = _settings.ReadTimeoutMs;

            DrainInput();

            _logger.Debug("TX: {command}", command);
            _port.Write(command + "\r");

            // Without a '>' the payload is never written and a synthetic failure with ErrorCode
            // NO_PROMPT is returned, which callers handle like any other failed response.
            if (!WaitForPrompt())
            {
                _logger.Error("Modem did not return '>' prompt for command {command}", command);
                return new AtResponse
                {
                    IsSuccess = false,
                    ErrorCode = "NO_PROMPT",
                    RawResponse = "Modem did not return '>' prompt"
                };
            }

            _port.ReadTimeout = promptTimeout;
            _logger.Debug("TX payload: {payload}<Ctrl+Z>", payload);
            // Ctrl+Z ends the payload, so the payload itself must not contain it; SmsSender
            // rejects such text before this point.
            _port.Write(payload + '\x1A');

            var response = ReadResponse(command);
            _logger.Debug("RX: {response}", response.RawResponse?.Replace("\r\n", "\\r\\n"));

            Thread.Sleep(_settings.CommandDelayMs);

            return response;
        }
    }

    /// <summary>
    /// Waits for the '>' prompt character from the modem.
    /// Reads characters one by one until '>' is found or timeout expires.
    /// </summary>
    private bool WaitForPrompt()
    {
        var buffer = new StringBuilder();
        // Each ReadChar can also block for the full ReadTimeout, so a silent modem ends in the
        // TimeoutException branch rather than at the deadline.
        var deadline = DateTime.UtcNow.AddMilliseconds(_port.ReadTimeout);

        while (DateTime.UtcNow < deadline)
        {
            try
            {
                int ch = _port.ReadChar();
                buffer.Append((char)ch);

                // Reading single characters lets '>' be recognised without waiting for a line end,
                // which ReadLine would require.
                if (ch == '>')
                    return true;

                // If we see an error before the prompt, fail fast
                if (buffer.ToString().Contains("ERROR"))
                    return false;
            }
            catch (TimeoutException)
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Reads lines from the serial port until a final response is received (OK, ERROR, +CME ERROR, or +CMS ERROR).
    /// Unsolicited result codes encountered during the read are dispatched separately, except a
    /// line whose prefix names the command, which is that command's reply.
    /// </summary>
    private AtResponse ReadResponse(string command)
    {
        var response = new AtResponse();
        var rawBuffer = new StringBuilder();
        // An overall deadline on top of the per-line timeout, so a modem that keeps sending lines
        // without a final code still ends the read.
        var deadline = DateTime.UtcNow.AddMilliseconds(_port.ReadTimeout);
        // A final OK or ERROR comes after an empty line, or after the CR of the echoed command, so
        // an SMS text line reading OK right after its header stays data.
        var previous = string.Empty;

        while (DateTime.UtcNow < deadline)
        {
            string line;
            try
            {
                line = _port.ReadLine();
            }
            catch (TimeoutException)
            {
                // On timeout the loop stops with IsSuccess still false and ErrorCode null; lines
                // gathered so far stay in Lines and RawResponse.
                break;
            }

            var final = string.IsNullOrWhiteSpace(previous) || previous.EndsWith('\r');
            previous = line;
            line = line.Trim();
            rawBuffer.AppendLine(line);

            if (string.IsNullOrEmpty(line))
                continue;

            if (line == "OK" && final)
            {
                response.IsSuccess = true;
                break;
            }

            if (line == "ERROR" && final)
            {
                response.IsSuccess = false;
                break;
            }

            // Only the text after the first colon is kept, e.g. "+CMS ERROR: 304" gives ErrorCode
            // "304"; a plain ERROR leaves ErrorCode null.
            if (line.StartsWith("+CME ERROR:") || line.StartsWith("+CMS ERROR:"))
            {
                response.IsSuccess = false;
                response.ErrorCode = line[(line.IndexOf(':') + 1)..].Trim();
                break;
            }

            // Check for unsolicited result codes - these can arrive asynchronously
            if (IsUnsolicited(line) && !command.StartsWith("AT" + line[..line.IndexOf(':')]))
            {
                // Lines with a URC prefix go to subscribers and not into Lines, even when they
                // arrive in the middle of a reply, unless the prefix names the command being run.
                OnUnsolicitedReceived(line);
                continue;
            }

            // Every other non-empty line is data, kept in arrival order; with echo on, the echoed
            // command would land here too.
            response.Lines.Add(line);
        }

        response.RawResponse = rawBuffer.ToString();
        return response;
    }

    /// <summary>
    /// Drains any pending data from the serial port input buffer.
    /// Unsolicited result codes found in the buffer are dispatched to subscribers.
    /// </summary>
    private void DrainInput()
    {
        // The drain uses a 50 ms timeout; the caller's value is saved so the following read runs
        // with it again.
        var previousTimeout = _port.ReadTimeout;
        _port.ReadTimeout = 50;

        try
        {
            // Ends only through the TimeoutException, after 50 ms without a complete line; non-URC
            // lines read here are dropped.
            while (true)
            {
                var line = _port.ReadLine()?.Trim();
                if (string.IsNullOrEmpty(line))
                    continue;

                if (IsUnsolicited(line))
                    OnUnsolicitedReceived(line);
            }
        }
        catch (TimeoutException)
        {
            // No more data, expected
        }
        finally
        {
            // Restored in finally so an exception from a URC subscriber does not leave the 50 ms
            // timeout in place.
            _port.ReadTimeout = previousTimeout;
        }
    }

    private static bool IsUnsolicited(string line)
    {
        return line.StartsWith("+CMTI:")
            || line.StartsWith("+CMT:")
            || line.StartsWith("+CDS:")
            || line.StartsWith("+CREG:");
    }

    /// <summary>
    /// Subscribers run synchronously on the thread executing the current command, inside the
    /// command lock, and URCs are only picked up while some command is reading the port. A +CMT
    /// notice reaches them with the message text line that follows it, after a CRLF.
    /// </summary>
    private void OnUnsolicitedReceived(string line)
    {
        if (line.StartsWith("+CMT:"))
            line += "\r\n" + _port.ReadLine();
        _logger.Debug("URC: {line}", line);
        UnsolicitedReceived?.Invoke(line);
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(AtChannel));
    }

    public void Dispose()
    {
        // Setting the flag first makes a repeated Dispose a no-op and makes later Open and Execute
        // calls throw ObjectDisposedException.
        if (_disposed) return;
        _disposed = true;

        Close();
        _port?.Dispose();
    }
}
