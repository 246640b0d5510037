/*
 * One test a job of the library, each through GsmModem as a caller joins it, against the modem
 * stand-in over a pseudo-terminal; then the error paths that those jobs check, grouped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using ModemStandIn;
using Xunit;

namespace Mirinex.Comm.SMS.Tests;

public class GsmModemJobTests
{
    /// <summary>
    /// CommandDelayMs of 1 keeps the runs short; the caller owns the returned GsmModem and must
    /// dispose it.
    /// </summary>
    private static GsmModem Connected(Modem standIn, string? pin = null)
    {
        var modem = new GsmModem(new SerialPortSettings { PortName = standIn.PortName, CommandDelayMs = 1 });
        modem.Connect(pin);
        return modem;
    }

    [Fact]
    public void Connect_SetsTheModemUpWithEchoOff()
    {
        using var standIn = new Modem();
        using var modem = Connected(standIn);

        Assert.True(modem.Channel.IsOpen);
        // Empty Lines for a plain AT shows that no echoed command came back as a data line.
        var reply = modem.ExecuteRaw("AT");
        Assert.True(reply.IsSuccess);
        Assert.Empty(reply.Lines);
    }

    [Fact]
    public void Connect_WithPin_UnlocksTheSim()
    {
        using var standIn = new Modem { Pin = "1234" };
        using var modem = Connected(standIn, "1234");

        Assert.Equal(SimStatus.Ready, modem.GetModemStatus().SimStatus);
    }

    [Fact]
    public void Connect_FailsOnBadPortSilentModemOrLockedSim()
    {
        // An empty port name is refused in the constructor, before any port is opened.
        Assert.Throws<ArgumentException>(() => new GsmModem(new SerialPortSettings { PortName = "" }));

        using (var silent = new Modem { Silent = true })
        using (var modem = new GsmModem(new SerialPortSettings { PortName = silent.PortName, ReadTimeoutMs = 300 }))
            Assert.Throws<GsmModemException>(() => modem.Connect());

        using var standIn = new Modem { Pin = "1234" };
        using var locked = new GsmModem(new SerialPortSettings { PortName = standIn.PortName, CommandDelayMs = 1 });
        Assert.Contains("not provided", Assert.Throws<GsmModemException>(() => locked.Connect()).Message);
        Assert.EndsWith("AT error: 16", Assert.Throws<GsmModemException>(() => locked.Connect("9999")).Message);
        standIn.PukRequired = true;
        Assert.Contains("PUK", Assert.Throws<GsmModemException>(() => locked.Connect("1234")).Message);
    }

    [Fact]
    public void Registration_IsReadAndAwaited()
    {
        using var standIn = new Modem();
        using var modem = Connected(standIn);

        Assert.Equal(NetworkRegistration.RegisteredHome, modem.GetRegistration());
        Assert.True(modem.WaitForNetwork(5000));

        // Registration is read on each AT+CREG?, so 0 is reported from the next query on.
        standIn.Registration = 0;
        Assert.Equal(NetworkRegistration.NotRegistered, modem.GetRegistration());
        var clock = Stopwatch.StartNew();
        // WaitForNetwork returns false only after the whole timeout, which the stopwatch confirms.
        Assert.False(modem.WaitForNetwork(500));
        Assert.True(clock.ElapsedMilliseconds >= 500);
    }

    [Fact]
    public void SignalStrength_IsReadAndConverted()
    {
        using var standIn = new Modem { SignalStrength = 10 };
        using var modem = Connected(standIn);

        Assert.Equal(10, modem.GetSignalStrength());
        // RSSI 10 converts to -93 dBm, which is -113 + 2 × 10; the unknown value 99 converts to 0.
        Assert.Equal(-93, modem.GetModemStatus().SignalStrengthDbm);

        standIn.SignalStrength = 99;
        Assert.Equal(99, modem.GetSignalStrength());
        Assert.Equal(0, modem.GetModemStatus().SignalStrengthDbm);
    }

    [Fact]
    public void GetModemStatus_ReportsEveryField()
    {
        // OperatorName is named only while registered, which the default Registration of 1
        // ensures.
        using var standIn = new Modem { OperatorName = "Test Net" };
        using var modem = Connected(standIn);

        var status = modem.GetModemStatus();

        Assert.Equal("Stand-in", status.Manufacturer);
        Assert.Equal("GSM modem stand-in", status.Model);
        Assert.Equal("1.0", status.FirmwareRevision);
        Assert.Equal("000000000000001", status.Imei);
        Assert.Equal(SimStatus.Ready, status.SimStatus);
        Assert.Equal(NetworkRegistration.RegisteredHome, status.Registration);
        Assert.Equal(20, status.SignalStrength);
        Assert.Equal("Test Net", status.OperatorName);
    }

    [Fact]
    public void ExecuteRaw_ReturnsDataLinesAndFailures()
    {
        using var standIn = new Modem();
        using var modem = Connected(standIn);

        // Lines holds only the data lines, without the OK or blank lines; Channel.Execute gives
        // the same shape.
        var reply = modem.ExecuteRaw("AT+CSQ");
        Assert.True(reply.IsSuccess);
        Assert.Equal(["+CSQ: 20,99"], reply.Lines);
        Assert.Equal(["Stand-in"], modem.Channel.Execute("AT+CGMI").Lines);

        var unknown = modem.ExecuteRaw("AT+NOSUCH");
        Assert.False(unknown.IsSuccess);
        Assert.Equal("100", unknown.ErrorCode);
    }

    [Fact]
    public void Send_DeliversTheTextAndReturnsItsReference()
    {
        using var standIn = new Modem();
        using var modem = Connected(standIn);

        Assert.Equal(1, modem.Sms.Send("+420111222", "Hello, \"world\"\nline two"));
        Assert.Equal(2, modem.Sms.Send("+420333444", "again"));

        Assert.Equal(("+420111222", "Hello, \"world\"\nline two"), standIn.Sent[0]);
    }

    [Fact]
    public void SetServiceCenter_SetsTheNumber()
    {
        using var standIn = new Modem();
        using var modem = Connected(standIn);

        modem.Sms.SetServiceCenter("+420603052000");

        Assert.Equal("+420603052000", standIn.ServiceCenter);
    }

    [Fact]
    public void SmsCommands_RejectBadArgumentsAndReportRefusals()
    {
        using var standIn = new Modem { Registration = 0 };
        using var modem = Connected(standIn);

        Assert.Throws<ArgumentException>(() => modem.Sms.Send("", "text"));
        Assert.Throws<ArgumentException>(() => modem.Sms.Send("+420\"", "text"));
        Assert.Throws<ArgumentException>(() => modem.Sms.Send("+420111", "text\x1A"));
        Assert.Throws<ArgumentException>(() => modem.Sms.SetServiceCenter(""));
        Assert.EndsWith("AT error: 331", Assert.Throws<GsmModemException>(() => modem.Sms.Send("+420111", "text")).Message);
        Assert.Empty(standIn.Sent);
    }

    [Fact]
    public async Task SmsReceived_IsRaisedOnModemAndInboxFromCmti()
    {
        using var standIn = new Modem();
        using var modem = Connected(standIn);
        // TaskCompletionSource lets the test await events raised on another thread, each with a 10
        // s limit.
        var fromInbox = new TaskCompletionSource<int>();
        var readByHandler = new TaskCompletionSource<string?>();
        var codes = new List<string>();
        modem.Inbox.SmsReceived += fromInbox.SetResult;
        // A handler that hands the read to another thread and waits for it, as a UI handler does.
        modem.SmsReceived += index =>
        {
            // The handler blocks for up to 3000 ms on a read from another thread, so the test
            // passes only if a command can run while the SmsReceived handler is still running.
            var reading = Task.Run(() => modem.Inbox.ReadMessage(index));
            readByHandler.SetResult(reading.Wait(3000) ? reading.Result?.Text : "not read in time");
        };
        modem.Channel.UnsolicitedReceived += codes.Add;

        var index = standIn.Receive("+420555", "ping");
        modem.ExecuteRaw("AT");

        Assert.Equal(index, await fromInbox.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("ping", await readByHandler.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // The +CMTI line reaches UnsolicitedReceived exactly once, besides raising both
        // SmsReceived events.
        Assert.Equal([$"+CMTI: \"SM\",{index}"], codes);
    }

    [Fact]
    public void UnsolicitedReceived_GetsOtherCodesWhichRaiseNoSms()
    {
        using var standIn = new Modem();
        using var modem = Connected(standIn);
        var codes = new List<string>();
        var received = 0;
        modem.Channel.UnsolicitedReceived += codes.Add;
        modem.SmsReceived += _ => received++;

        // +CREG: 2 arrives before the AT+CSQ reply and must be kept out of that reply's data
        // lines.
        standIn.Notify("+CREG: 2");
        modem.ExecuteRaw("AT+CSQ");
        modem.ExecuteRaw("AT+CNMI=2,2,0,0,0");
        standIn.Receive("+420555", "direct");
        // The next reply stays clean, so the +CMT and its text were taken as an unsolicited code
        // and not as data.
        Assert.Equal(["+CSQ: 20,99"], modem.ExecuteRaw("AT+CSQ").Lines);

        Assert.Equal("+CREG: 2", codes[0]);
        // The +CMT header and its text arrive as one code joined by CRLF, and no SmsReceived is
        // raised because nothing was stored.
        Assert.Matches("^\\+CMT: \"\\+420555\",,\".+\"\r\ndirect$", Assert.Single(codes[1..]));
        Assert.Equal(0, received);
    }

    [Fact]
    public void ListMessages_ListsAllOrByStatus()
    {
        using var standIn = new Modem();
        using var modem = Connected(standIn);
        // The stored messages take indices 1, 2 and 3; reading index 1 marks it read, leaving two
        // unread messages.
        standIn.Receive("+420111", "first");
        modem.Inbox.ReadMessage(1);
        standIn.Receive("+420222", "second\r\nline");
        // A text of "OK" must be read as message text, not as the final result.
        standIn.Receive("+420333", "OK");

        var unread = modem.Inbox.ListMessages(SmsStatus.ReceivedUnread);
        var all = modem.Inbox.ListMessages();

        Assert.Equal(new[] { "second\r\nline", "OK" }, unread.ConvertAll(m => m.Text));
        Assert.Equal(new int?[] { 1, 2, 3 }, all.ConvertAll(m => m.Index));
        Assert.Equal(new[] { "first", "second\r\nline", "OK" }, all.ConvertAll(m => m.Text));
        Assert.All(all, m => Assert.Equal(SmsStatus.ReceivedRead, m.Status));
    }

    [Fact]
    public void ReadMessage_ReadsOneAndFailsOnAnEmptyIndex()
    {
        using var standIn = new Modem();
        using var modem = Connected(standIn);
        var index = standIn.Receive("+420111", "hello\r\nthere");

        var message = modem.Inbox.ReadMessage(index);

        Assert.NotNull(message);
        Assert.Equal(index, message.Index);
        // The header shows the state from before the read, so the status is still unread.
        Assert.Equal(SmsStatus.ReceivedUnread, message.Status);
        Assert.Equal("+420111", message.PhoneNumber);
        Assert.Equal("hello\r\nthere", message.Text);
        Assert.NotNull(message.Timestamp);
        Assert.EndsWith("AT error: 321", Assert.Throws<GsmModemException>(() => modem.Inbox.ReadMessage(7)).Message);
    }

    [Fact]
    public void DeleteMessage_RemovesOne()
    {
        using var standIn = new Modem();
        using var modem = Connected(standIn);
        standIn.Receive("+420111", "keep");
        standIn.Receive("+420222", "drop");

        modem.Inbox.DeleteMessage(2);

        Assert.Equal("keep", Assert.Single(modem.Inbox.ListMessages()).Text);
    }

    [Fact]
    public void DeleteAllMessages_InBulkOrOneByOne()
    {
        using var standIn = new Modem();
        using var modem = Connected(standIn);
        standIn.Receive("+420111", "one");
        modem.Inbox.DeleteAllMessages();
        Assert.Empty(modem.Inbox.ListMessages());

        standIn.BulkDeleteSupported = false;
        standIn.Receive("+420111", "one");
        standIn.Receive("+420222", "two");
        modem.Inbox.DeleteAllMessages();
        Assert.Empty(modem.Inbox.ListMessages());
    }

    [Fact]
    public void Disconnect_Reconnect_Dispose()
    {
        using var standIn = new Modem();
        // No using here, because the test disposes the modem itself and then checks its behaviour
        // afterwards.
        var modem = Connected(standIn);

        modem.Disconnect();
        Assert.False(modem.Channel.IsOpen);
        modem.Connect();
        Assert.True(modem.ExecuteRaw("AT").IsSuccess);

        modem.Dispose();
        // After Dispose both a new Connect and an SMS command throw ObjectDisposedException
        // instead of reopening the port.
        Assert.Throws<ObjectDisposedException>(() => modem.Connect());
        Assert.Throws<ObjectDisposedException>(() => modem.Sms.Send("+420111", "late"));
    }

    [Fact]
    public async Task Example_SendsAndListsWhileTheLibraryLogsToStandardError()
    {
        using var standIn = new Modem();
        // The message is stored before the example starts, so the example's inbox listing has one
        // line to print.
        standIn.Receive("+420999", "typed in");
        var start = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "GsmModemExample.dll"), standIn.PortName, "+420111", "from example" },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };

        using var example = Process.Start(start)!;
        // Standard error is read asynchronously while standard output is read to the end, so
        // neither pipe can fill and stall the child process.
        var error = example.StandardError.ReadToEndAsync();
        var output = example.StandardOutput.ReadToEnd();
        example.WaitForExit();

        Assert.Equal(0, example.ExitCode);
        Assert.Contains("Sent, reference 1", output);
        Assert.Contains("+420999: typed in", output);
        // The library's log lines, which would include AT+CMGS, must go to standard error and not
        // into the example's output.
        Assert.DoesNotContain("AT+CMGS", output);
        Assert.Contains($"Opening serial port {standIn.PortName} at 9600 baud", await error);
        Assert.Equal(("+420111", "from example"), standIn.Sent[0]);
    }
}
