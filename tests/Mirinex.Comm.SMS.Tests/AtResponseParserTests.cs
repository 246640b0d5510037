/*
 * The parsing rules that the jobs rest on, one group of rules a test, with the fallbacks that
 * malformed lines give, and the AT error code that GsmModemException appends.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Mirinex.Comm.SMS.Tests;

/// <summary>
/// Calls the static AtResponseParser methods directly on literal reply lines, with no modem or port
/// involved, so each test checks the parsing rules alone.
/// </summary>
public class AtResponseParserTests
{
    [Fact]
    public void MessageHeaders_KeepTheCommaInsideTheQuotedTimestamp()
    {
        // The index comes before the status, and the timestamp follows an empty field; the comma
        // inside the quoted timestamp must not split it, or the time part would be lost and
        // Timestamp would not match.
        var listed = AtResponseParser.ParseCmglHeader("+CMGL: 3,\"REC UNREAD\",\"+420111\",,\"26/12/18,10:15:30+04\"");
        Assert.NotNull(listed);
        Assert.Equal(3, listed.Index);
        Assert.Equal(SmsStatus.ReceivedUnread, listed.Status);
        Assert.Equal("+420111", listed.PhoneNumber);
        Assert.Equal(new DateTime(2026, 12, 18, 10, 15, 30), listed.Timestamp);

        // A +CMGR header carries no index, so Index stays null; the third field "Eva, home" holds
        // a comma inside quotes, and the phone number and timestamp are still taken from their own
        // fields.
        var read = AtResponseParser.ParseCmgrHeader("+CMGR: \"REC READ\",\"+420222\",\"Eva, home\",\"26/01/02,03:04:05-08\"");
        Assert.NotNull(read);
        Assert.Null(read.Index);
        Assert.Equal(SmsStatus.ReceivedRead, read.Status);
        Assert.Equal("+420222", read.PhoneNumber);
        Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), read.Timestamp);
    }

    [Fact]
    public void MessageHeaders_FallBackOnMalformedFields()
    {
        // A +CMGR line passed to the CMGL parser gives null, and so does a header with too few
        // fields for either parser.
        Assert.Null(AtResponseParser.ParseCmglHeader("+CMGR: \"REC READ\",\"+420\",,\"26/12/18,10:15:30+04\""));
        Assert.Null(AtResponseParser.ParseCmglHeader("+CMGL: 1,\"REC READ\""));
        Assert.Null(AtResponseParser.ParseCmgrHeader("+CMGR: \"REC READ\""));

        // A non-numeric index and an unknown status word do not make the header null: Index
        // becomes null, Status falls back to SmsStatus.All and the missing timestamp gives null.
        var odd = AtResponseParser.ParseCmglHeader("+CMGL: x,\"NEW\",\"+420\"");
        Assert.NotNull(odd);
        Assert.Null(odd.Index);
        Assert.Equal(SmsStatus.All, odd.Status);
        Assert.Null(odd.Timestamp);
    }

    [Fact]
    public void ParseMessageList_PairsEachHeaderWithTheLinesAfterIt()
    {
        // Each header owns the lines after it up to the next header.
        var messages = AtResponseParser.ParseMessageList(new List<string>
        {
            "+CMGL: 1,\"REC READ\",\"+420111\",,\"26/12/18,10:15:30+04\"",
            "first",
            "second line of the first",
            "+CMGL: 2,\"STO SENT\",\"+420222\",,\"26/12/18,10:16:00+04\"",
            "+CMGL: 4,\"REC UNREAD\",\"+420333\",,\"26/12/18,10:17:00+04\"",
            "+CMGL: 5,\"REC UNREAD\",\"+420444\",,\"26/12/18,10:18:00+04\"",
            "last",
        });

        // Indices are taken as given, and the gap at 3 stays a gap.
        Assert.Equal(new int?[] { 1, 2, 4, 5 }, messages.ConvertAll(m => m.Index));
        // Several text lines are joined with CRLF, and a header followed directly by another
        // header gets null text rather than an empty string.
        Assert.Equal(new[] { "first\r\nsecond line of the first", null, null, "last" }, messages.ConvertAll(m => m.Text));
        Assert.Equal(SmsStatus.StoredSent, messages[1].Status);
    }

    [Fact]
    public void NotificationAndRegistration_ParseTheirFieldOrFallBack()
    {
        // ParseCmtiIndex gives -1 both for a notice without an index and for a different code.
        Assert.Equal(3, AtResponseParser.ParseCmtiIndex("+CMTI: \"SM\",3"));
        Assert.Equal(-1, AtResponseParser.ParseCmtiIndex("+CMTI: \"SM\""));
        Assert.Equal(-1, AtResponseParser.ParseCmtiIndex("+CREG: 0,1"));

        Assert.Equal(NetworkRegistration.RegisteredRoaming, AtResponseParser.ParseCreg("+CREG: 0,5"));
        // The state is the second field even when location fields follow it; a value out of range
        // (7), a single field or an empty line gives Unknown.
        Assert.Equal(NetworkRegistration.NotRegistered, AtResponseParser.ParseCreg("+CREG: 2,0,\"1A2B\",\"00C3\""));
        Assert.Equal(NetworkRegistration.Unknown, AtResponseParser.ParseCreg("+CREG: 0,7"));
        Assert.Equal(NetworkRegistration.Unknown, AtResponseParser.ParseCreg("+CREG: 1"));
        Assert.Equal(NetworkRegistration.Unknown, AtResponseParser.ParseCreg(string.Empty));
    }

    [Fact]
    public void StatusReplies_ParseOrFallBack()
    {
        Assert.Equal(15, AtResponseParser.ParseCsq("+CSQ: 15,99"));
        // An empty RSSI field and an empty line both give 99, the value that reports an unknown
        // signal.
        Assert.Equal(99, AtResponseParser.ParseCsq("+CSQ: ,99"));
        Assert.Equal(99, AtResponseParser.ParseCsq(string.Empty));

        Assert.Equal(SimStatus.Ready, AtResponseParser.ParseCpin("+CPIN: READY"));
        Assert.Equal(SimStatus.PinRequired, AtResponseParser.ParseCpin("+CPIN: SIM PIN"));
        Assert.Equal(SimStatus.PukRequired, AtResponseParser.ParseCpin("+CPIN: SIM PUK"));
        // Only READY, SIM PIN and SIM PUK are mapped; any other answer gives Unknown.
        Assert.Equal(SimStatus.Unknown, AtResponseParser.ParseCpin("+CPIN: PH-SIM PIN"));

        // The quoted operator name keeps its inner comma; a reply without a name gives null.
        Assert.Equal("Mobile, CZ", AtResponseParser.ParseCops("+COPS: 0,0,\"Mobile, CZ\",0"));
        Assert.Null(AtResponseParser.ParseCops("+COPS: 0"));

        Assert.Equal(42, AtResponseParser.ParseCmgsReference("+CMGS: 42"));
        // A reference followed by a timestamp gives -1 rather than 42.
        Assert.Equal(-1, AtResponseParser.ParseCmgsReference("+CMGS: 42,\"26/12/18,10:15:30+04\""));
    }

    [Fact]
    public void ParseTimestamp_DropsTheZoneAndRejectsOtherShapes()
    {
        // The zone suffix is dropped, so the time is the same with or without it; the year 26
        // becomes 2026, and any other shape or null gives null.
        Assert.Equal(new DateTime(2026, 12, 18, 10, 15, 30), AtResponseParser.ParseTimestamp("26/12/18,10:15:30+04"));
        Assert.Equal(new DateTime(2026, 12, 18, 10, 15, 30), AtResponseParser.ParseTimestamp("26/12/18,10:15:30"));
        Assert.Null(AtResponseParser.ParseTimestamp("2026-12-18 10:15:30"));
        Assert.Null(AtResponseParser.ParseTimestamp(null));
    }

    [Fact]
    public void GsmModemException_AppendsTheAtErrorCode()
    {
        // A set ErrorCode is appended to the message as " AT error: 304", the same AtResponse
        // instance is kept as Response, and a response without a code leaves the message
        // unchanged.
        var failed = new AtResponse { ErrorCode = "304" };
        Assert.Equal("Failed to send. AT error: 304", new GsmModemException("Failed to send.", failed).Message);
        Assert.Same(failed, new GsmModemException("Failed.", failed).Response);
        Assert.Equal("Failed to send.", new GsmModemException("Failed to send.", new AtResponse()).Message);
    }
}
