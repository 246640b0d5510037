/*
 * Stands in for a GSM modem, which these machines lack. It opens a pseudo-terminal, keeps a handle
 * of its own on the slave side so the master is not hung up when a client closes the port, and
 * answers on the master side the AT commands that the library sends, from its own state: a SIM
 * with an optional PIN, registration, signal, identity, SMS storage, sent messages and new-message
 * notices. A client connects to PortName as to a serial port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ModemStandIn;

/// <summary>
/// A GSM modem stand-in served over a pseudo-terminal.
/// </summary>
public sealed class Modem : IDisposable
{
    private const int OpenReadWrite = 2, OpenNoControllingTerminal = 0x100, PollIn = 1, Capacity = 30;

    private readonly object _gate = new();
    private readonly int _master;
    private readonly int _slave;
    private readonly Thread _server;
    private readonly StringBuilder _input = new();
    private readonly SortedDictionary<int, StoredMessage> _stored = new();
    private volatile bool _running = true;
    private bool _echo = true;
    private bool _numericErrors;
    private bool _unlocked;
    private bool _notices;
    private bool _direct;
    private string? _recipient;
    private int _nextReference = 1;

    /// <summary>The SIM PIN; null for a SIM that needs none.</summary>
    public string? Pin { get; set; }

    /// <summary>Whether the SIM is blocked and asks for its PUK.</summary>
    public bool PukRequired { get; set; }

    /// <summary>The registration state that AT+CREG? reports (1 registered at home).</summary>
    public int Registration { get; set; } = 1;

    /// <summary>The RSSI that AT+CSQ reports (0-31, 99 unknown).</summary>
    public int SignalStrength { get; set; } = 20;

    /// <summary>The operator that AT+COPS? names while registered.</summary>
    public string OperatorName { get; set; } = "Stand-in Mobile";

    /// <summary>Whether AT+CMGD=1,4 deletes everything; otherwise it is refused.</summary>
    public bool BulkDeleteSupported { get; set; } = true;

    /// <summary>Whether the modem ignores all it is sent.</summary>
    public bool Silent { get; set; }

    /// <summary>The SMS service centre set by AT+CSCA.</summary>
    public string? ServiceCenter { get; private set; }

    /// <summary>Every SMS sent through AT+CMGS, as number and text.</summary>
    public List<(string Number, string Text)> Sent { get; } = [];

    /// <summary>The slave path (/dev/pts/N) that a client opens as its serial port.</summary>
    public string PortName { get; }

    public Modem()
    {
        _master = posix_openpt(OpenReadWrite | OpenNoControllingTerminal);
        if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
            throw new InvalidOperationException("Could not open a pseudo-terminal.");
        PortName = Marshal.PtrToStringAnsi(ptsname(_master))!;
        _slave = open(PortName, OpenReadWrite | OpenNoControllingTerminal);
        _server = new Thread(Serve) { IsBackground = true, Name = "Modem stand-in" };
        _server.Start();
    }

    /// <summary>
    /// Stores an incoming SMS as REC UNREAD in the first free index and sends +CMTI while notices
    /// are on; after AT+CNMI=2,2 it sends the SMS itself as +CMT and its text instead.
    /// </summary>
    /// <returns>The storage index, or -1 when the storage is full or the SMS was not stored.</returns>
    public int Receive(string number, string text)
    {
        lock (_gate)
        {
            if (_direct)
            {
                Write($"\r\n+CMT: \"{number}\",,\"{Timestamp(DateTimeOffset.Now)}\"\r\n{text}\r\n");
                return -1;
            }
            var index = Enumerable.Range(1, Capacity).FirstOrDefault(i => !_stored.ContainsKey(i), -1);
            if (index < 0)
                return -1;
            _stored[index] = new StoredMessage("REC UNREAD", number, Timestamp(DateTimeOffset.Now), text);
            if (_notices)
                Write($"\r\n+CMTI: \"SM\",{index}\r\n");
            return index;
        }
    }

    /// <summary>
    /// Sends an unsolicited result code, as a modem does on events such as a network change.
    /// </summary>
    public void Notify(string code)
    {
        lock (_gate)
            Write($"\r\n{code}\r\n");
    }

    private void Serve()
    {
        var buffer = new byte[256];
        var poll = new[] { new PollFd { Fd = _master, Events = PollIn } };
        while (_running)
        {
            if (Poll(poll, 1, 100) <= 0)
                continue;
            var count = (int)read(_master, buffer, buffer.Length);
            if (count <= 0)
                break;
            if (Silent)
                continue;
            lock (_gate)
            {
                foreach (var b in buffer.AsSpan(0, count))
                    Take((char)b);
            }
        }
    }

    private void Take(char c)
    {
        if (_recipient != null)
        {
            // After the '>' prompt everything up to Ctrl+Z is the text of the SMS.
            if (c != '\x1A')
            {
                _input.Append(c);
                return;
            }
            Write(Submit(_recipient, _input.ToString()));
            _recipient = null;
            _input.Clear();
            return;
        }

        if (c == '\n')
            return;
        if (c != '\r')
        {
            _input.Append(c);
            return;
        }

        var command = _input.ToString().Trim();
        _input.Clear();
        if (command.Length == 0)
            return;
        if (_echo)
            Write(command + "\r");
        Write(Answer(command));
    }

    private string Answer(string command)
    {
        var argument = command.Contains('=') ? command[(command.IndexOf('=') + 1)..] : string.Empty;
        switch (command)
        {
            case "AT":
            case "AT+CMGF=1":
            case "AT+CSCS=\"GSM\"":
                return Ok;
            case "ATE0":
                _echo = false;
                return Ok;
            case "AT+CMEE=1":
                _numericErrors = true;
                return Ok;
            case "AT+CPIN?":
                return Reply("+CPIN: " + (PukRequired ? "SIM PUK" : Pin == null || _unlocked ? "READY" : "SIM PIN"));
            case "AT+CNMI=2,1,0,0,0":
            case "AT+CNMI=2,2,0,0,0":
                _notices = true;
                _direct = command[10] == '2';
                return Ok;
            case "AT+CREG?":
                return Reply($"+CREG: 0,{Registration}");
            case "AT+CSQ":
                return Reply($"+CSQ: {SignalStrength},99");
            case "AT+CGMI":
                return Reply("Stand-in");
            case "AT+CGMM":
                return Reply("GSM modem stand-in");
            case "AT+CGMR":
                return Reply("1.0");
            case "AT+CGSN":
                return Reply("000000000000001");
            case "AT+COPS?":
                return Reply(Registered ? $"+COPS: 0,0,\"{OperatorName}\"" : "+COPS: 0");
        }

        if (command.StartsWith("AT+CPIN="))
        {
            if (PukRequired)
                return Error("CME", 12);
            if (Pin == null || _unlocked)
                return Error("CME", 3);
            _unlocked = Unquote(argument) == Pin;
            return _unlocked ? Ok : Error("CME", 16);
        }
        if (command.StartsWith("AT+CPMS="))
        {
            var used = $"{_stored.Count},{Capacity}";
            return Reply($"+CPMS: {used},{used},{used}");
        }
        if (command.StartsWith("AT+CSCA="))
        {
            ServiceCenter = Unquote(argument);
            return Ok;
        }
        if (command.StartsWith("AT+CMGS="))
        {
            _recipient = Unquote(argument);
            return "\r\n> ";
        }
        if (command.StartsWith("AT+CMGL="))
        {
            var status = Unquote(argument);
            var lines = new List<string>();
            foreach (var (index, message) in _stored.Where(m => status == "ALL" || m.Value.Status == status).ToList())
            {
                lines.Add($"+CMGL: {index},\"{message.Status}\",\"{message.Number}\",,\"{message.Time}\"");
                lines.Add(message.Text);
                _stored[index] = MarkRead(message);
            }
            return Reply(lines.ToArray());
        }
        if (command.StartsWith("AT+CMGR="))
        {
            if (!int.TryParse(argument, out var index) || !_stored.TryGetValue(index, out var message))
                return Error("CMS", 321);
            _stored[index] = MarkRead(message);
            return Reply($"+CMGR: \"{message.Status}\",\"{message.Number}\",,\"{message.Time}\"", message.Text);
        }
        if (command == "AT+CMGD=1,4")
        {
            if (!BulkDeleteSupported)
                return Error("CMS", 303);
            _stored.Clear();
            return Ok;
        }
        if (command.StartsWith("AT+CMGD=") && int.TryParse(argument, out var deleted))
        {
            _stored.Remove(deleted);
            return Ok;
        }

        return Error("CME", 100);
    }

    private string Submit(string number, string text)
    {
        // Without a network the SMS cannot leave, as on a real modem.
        if (!Registered)
            return Error("CMS", 331);
        Sent.Add((number, text));
        Console.WriteLine($"SMS to {number}: {text}");
        var reference = _nextReference;
        _nextReference = (_nextReference + 1) % 256;
        return Reply($"+CMGS: {reference}");
    }

    private bool Registered => Registration == 1 || Registration == 5;

    private const string Ok = "\r\nOK\r\n";

    private static string Reply(params string[] lines) =>
        string.Concat(lines.Select(l => "\r\n" + l)) + (lines.Length > 0 ? "\r\n" : string.Empty) + Ok;

    private string Error(string kind, int code) =>
        _numericErrors ? $"\r\n+{kind} ERROR: {code}\r\n" : "\r\nERROR\r\n";

    private static string Unquote(string value) => value.Trim().Trim('"');

    private static StoredMessage MarkRead(StoredMessage message) =>
        message.Status == "REC UNREAD" ? message with { Status = "REC READ" } : message;

    /// <summary>The SMS time stamp yy/MM/dd,HH:mm:ss±zz, the zone in quarter-hours.</summary>
    private static string Timestamp(DateTimeOffset time)
    {
        var quarters = (int)(time.Offset.TotalMinutes / 15);
        return $"{time:yy/MM/dd,HH:mm:ss}{(quarters < 0 ? '-' : '+')}{Math.Abs(quarters):00}";
    }

    private void Write(string text)
    {
        var bytes = Encoding.ASCII.GetBytes(text);
        write(_master, bytes, bytes.Length);
    }

    public void Dispose()
    {
        _running = false;
        _server.Join();
        close(_slave);
        close(_master);
    }

    private sealed record StoredMessage(string Status, string Number, string Time, string Text);

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd
    {
        public int Fd;
        public short Events;
        public short Revents;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int posix_openpt(int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int grantpt(int fd);

    [DllImport("libc", SetLastError = true)]
    private static extern int unlockpt(int fd);

    [DllImport("libc")]
    private static extern IntPtr ptsname(int fd);

    [DllImport("libc", SetLastError = true)]
    private static extern int open(string path, int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern nint read(int fd, byte[] buffer, nint count);

    [DllImport("libc", SetLastError = true)]
    private static extern nint write(int fd, byte[] buffer, nint count);

    [DllImport("libc", EntryPoint = "poll")]
    private static extern int Poll([In, Out] PollFd[] fds, nuint count, int timeoutMs);

    [DllImport("libc")]
    private static extern int close(int fd);
}
