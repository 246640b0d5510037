/*
 * Turns single modem response lines into typed values. Each method checks its own prefix first and
 * returns a fallback (null, -1, 99, or an Unknown or All enum value) instead of throwing, so
 * callers can hand it a FindLine result directly. Headers with quoted fields go through
 * SplitCsvRespectingQuotes and Unquote, so commas inside quotes stay within a field.
 * ParseMessageList pairs each +CMGL header with the lines that follow it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Mirinex.Comm.SMS;

/// <summary>
/// Parser for AT command responses from GSM modems.
/// Handles the various response formats defined by the GSM standard.
/// </summary>
public static class AtResponseParser
{
    /// <summary>
    /// Parses a CMGL (list messages) response line.
    /// Format: +CMGL: &lt;index&gt;,&lt;stat&gt;,&lt;oa&gt;,[&lt;alpha&gt;],&lt;scts&gt;
    /// </summary>
    public static SmsMessage? ParseCmglHeader(string line)
    {
        if (string.IsNullOrEmpty(line) || !line.StartsWith("+CMGL:"))
            return null;

        // The split is quote-aware because the timestamp field holds a comma between date and
        // time; a plain Split would cut it in two and shift every later field.
        var parts = SplitCsvRespectingQuotes(line["+CMGL:".Length..].Trim());
        // Index, status and number are required; with fewer fields the header yields null.
        if (parts.Count < 3)
            return null;

        var message = new SmsMessage();

        // A non-numeric index leaves Index null instead of rejecting the header.
        if (int.TryParse(parts[0].Trim(), out var index))
            message.Index = index;

        // An unrecognised status text maps to All. The timestamp is read only when a fifth field
        // exists, skipping the alpha field at position 3.
        message.Status = ParseSmsStatus(Unquote(parts[1]));
        message.PhoneNumber = Unquote(parts[2]);

        // Additional parts: alpha text (index 3), timestamp (index 4)
        if (parts.Count >= 5)
            message.Timestamp = ParseTimestamp(Unquote(parts[4]));

        return message;
    }

    /// <summary>
    /// Parses a CMGR (read message) response line.
    /// Format: +CMGR: &lt;stat&gt;,&lt;oa&gt;,[&lt;alpha&gt;],&lt;scts&gt;[,...]
    /// </summary>
    public static SmsMessage? ParseCmgrHeader(string line)
    {
        if (string.IsNullOrEmpty(line) || !line.StartsWith("+CMGR:"))
            return null;

        var parts = SplitCsvRespectingQuotes(line["+CMGR:".Length..].Trim());
        if (parts.Count < 2)
            return null;

        var message = new SmsMessage();
        // A CMGR header has no index, so its fields start one position earlier than in CMGL and
        // the caller sets Index itself.
        message.Status = ParseSmsStatus(Unquote(parts[0]));
        message.PhoneNumber = Unquote(parts[1]);

        // parts[2] = alpha text, parts[3] = timestamp
        if (parts.Count >= 4)
            message.Timestamp = ParseTimestamp(Unquote(parts[3]));

        return message;
    }

    /// <summary>
    /// Parses a +CMTI unsolicited notification.
    /// Format: +CMTI: &lt;mem&gt;,&lt;index&gt;
    /// </summary>
    /// <returns>The storage index of the new message, or -1 if parsing fails.</returns>
    public static int ParseCmtiIndex(string line)
    {
        if (string.IsNullOrEmpty(line) || !line.StartsWith("+CMTI:"))
            return -1;

        // A plain split suffices because the index is a bare number: +CMTI: "SM",3 splits into
        // "\"SM\"" and "3", giving 3.
        var parts = line["+CMTI:".Length..].Trim().Split(',');
        if (parts.Length >= 2 && int.TryParse(parts[1].Trim(), out var index))
            return index;

        return -1;
    }

    /// <summary>
    /// Parses a CMGL multi-line message list response.
    /// Each message consists of a header line (+CMGL: ...) followed by its text lines.
    /// </summary>
    public static List<SmsMessage> ParseMessageList(List<string> lines)
    {
        var messages = new List<SmsMessage>();
        for (int i = 0; i < lines.Count; i++)
        {
            if (lines[i].StartsWith("+CMGL:"))
            {
                var message = ParseCmglHeader(lines[i]);
                if (message != null)
                {
                    // The lines up to the next header are the text, joined by the CRLF that split
                    // them; a header followed directly by a header keeps Text null.
                    while (i + 1 < lines.Count && !lines[i + 1].StartsWith("+CMGL:"))
                    {
                        message.Text = message.Text == null ? lines[i + 1] : message.Text + "\r\n" + lines[i + 1];
                        i++; // skip text line
                    }

                    messages.Add(message);
                }
            }
        }

        return messages;
    }

    /// <summary>
    /// Parses a +CREG response to determine network registration status.
    /// Format: +CREG: &lt;n&gt;,&lt;stat&gt;[,&lt;lac&gt;,&lt;ci&gt;]
    /// </summary>
    public static NetworkRegistration ParseCreg(string line)
    {
        if (string.IsNullOrEmpty(line) || !line.StartsWith("+CREG:"))
            return NetworkRegistration.Unknown;

        var parts = line["+CREG:".Length..].Trim().Split(',');
        // Only the second field is read; values 0 to 5 map one to one onto NetworkRegistration,
        // e.g. "+CREG: 0,5" gives RegisteredRoaming, and anything else gives Unknown.
        if (parts.Length >= 2 && int.TryParse(parts[1].Trim(), out var stat)
            && stat >= 0 && stat <= 5)
        {
            return (NetworkRegistration)stat;
        }

        return NetworkRegistration.Unknown;
    }

    /// <summary>
    /// Parses a +CSQ signal quality response.
    /// Format: +CSQ: &lt;rssi&gt;,&lt;ber&gt;
    /// </summary>
    /// <returns>Signal strength 0-31, or 99 if not known/not detectable</returns>
    public static int ParseCsq(string line)
    {
        if (string.IsNullOrEmpty(line) || !line.StartsWith("+CSQ:"))
            return 99;

        var parts = line["+CSQ:".Length..].Trim().Split(',');
        // The first field is returned as it stands, e.g. "+CSQ: 15,99" gives 15; a missing or
        // non-numeric field gives 99.
        if (parts.Length >= 1 && int.TryParse(parts[0].Trim(), out var rssi))
            return rssi;

        return 99;
    }

    /// <summary>
    /// Parses a +CPIN? response to get SIM card status.
    /// Format: +CPIN: &lt;code&gt;
    /// </summary>
    public static SimStatus ParseCpin(string line)
    {
        if (string.IsNullOrEmpty(line) || !line.StartsWith("+CPIN:"))
            return SimStatus.Unknown;

        var code = line["+CPIN:".Length..].Trim();
        // Codes are matched exactly after trimming; any other code maps to Unknown.
        return code switch
        {
            "READY" => SimStatus.Ready,
            "SIM PIN" => SimStatus.PinRequired,
            "SIM PUK" => SimStatus.PukRequired,
            "SIM PIN2" => SimStatus.Pin2Required,
            "SIM PUK2" => SimStatus.Puk2Required,
            _ => SimStatus.Unknown
        };
    }

    /// <summary>
    /// Parses the operator name from +COPS? response.
    /// Format: +COPS: &lt;mode&gt;,&lt;format&gt;,&lt;oper&gt;[,&lt;AcT&gt;]
    /// </summary>
    /// <returns>The operator name or null if not available</returns>
    public static string? ParseCops(string line)
    {
        if (string.IsNullOrEmpty(line) || !line.StartsWith("+COPS:"))
            return null;

        // The operator name is quoted: +COPS: 0,0,"T-Mobile CZ",0
        var quoteStart = line.IndexOf('"');
        // The name is the text between the first and the last double quote; with fewer than two
        // quotes the result is null.
        var quoteEnd = line.LastIndexOf('"');
        if (quoteStart >= 0 && quoteEnd > quoteStart)
            return line[(quoteStart + 1)..quoteEnd];

        return null;
    }

    /// <summary>
    /// Parses the message reference from a +CMGS response.
    /// Format: +CMGS: &lt;mr&gt;
    /// </summary>
    /// <returns>The message reference number, or -1 if parsing fails</returns>
    public static int ParseCmgsReference(string line)
    {
        if (string.IsNullOrEmpty(line) || !line.StartsWith("+CMGS:"))
            return -1;

        // Everything after the prefix must parse as one integer; any extra field makes TryParse
        // fail and gives -1.
        var referenceText = line["+CMGS:".Length..].Trim();
        if (int.TryParse(referenceText, out var reference))
            return reference;

        return -1;
    }

    /// <summary>
    /// Converts an SmsStatus enum value to its AT command string representation.
    /// </summary>
    public static string StatusToString(SmsStatus status)
    {
        // Unlisted values fall to the default arm and produce ALL, the same text as SmsStatus.All.
        return status switch
        {
            SmsStatus.ReceivedUnread => "REC UNREAD",
            SmsStatus.ReceivedRead => "REC READ",
            SmsStatus.StoredUnsent => "STO UNSENT",
            SmsStatus.StoredSent => "STO SENT",
            SmsStatus.All => "ALL",
            _ => "ALL"
        };
    }

    /// <summary>
    /// Parses an AT status string to SmsStatus enum.
    /// </summary>
    public static SmsStatus ParseSmsStatus(string? status)
    {
        // Inverse of StatusToString, except that null or unrecognised text becomes All, which
        // doubles as the catch-all when reading headers.
        return status switch
        {
            "REC UNREAD" => SmsStatus.ReceivedUnread,
            "REC READ" => SmsStatus.ReceivedRead,
            "STO UNSENT" => SmsStatus.StoredUnsent,
            "STO SENT" => SmsStatus.StoredSent,
            _ => SmsStatus.All
        };
    }

    /// <summary>
    /// Parses an SMS timestamp string. Format: yy/MM/dd,HH:mm:ss+zz
    /// The timezone offset is in quarter-hours and ignored during basic parsing.
    /// </summary>
    public static DateTime? ParseTimestamp(string? ts)
    {
        if (string.IsNullOrEmpty(ts))
            return null;

        // Format: yy/MM/dd,HH:mm:ss+zz -- strip the timezone suffix for base parse
        var tzIndex = ts.LastIndexOfAny(['+', '-']);
        // A sign at position 0 is not treated as a zone suffix, so such a string is not cut to
        // nothing.
        if (tzIndex > 0)
            ts = ts[..tzIndex];

        // Anything not matching the pattern exactly, after the zone is removed, gives null.
        if (DateTime.TryParseExact(ts, "yy/MM/dd,HH:mm:ss", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var result))
        {
            return result;
        }

        return null;
    }

    /// <summary>
    /// Removes surrounding double quotes from a string if present.
    /// </summary>
    public static string? Unquote(string? s)
    {
        s = s?.Trim();
        // Strips only when both ends are quotes after trimming, so a lone quote character is
        // returned unchanged.
        if (s is not null && s.Length >= 2 && s[0] == '"' && s[^1] == '"')
            return s[1..^1];
        return s;
    }

    /// <summary>
    /// Splits a comma-separated string while respecting double-quoted substrings.
    /// e.g. "foo,\"bar,baz\",qux" => ["foo", "\"bar,baz\"", "qux"]
    /// </summary>
    public static List<string> SplitCsvRespectingQuotes(string input)
    {
        var parts = new List<string>();
        // Empty input yields one empty field rather than none, so Count is never 0.
        if (string.IsNullOrEmpty(input))
        {
            parts.Add(string.Empty);
            return parts;
        }

        bool inQuotes = false;
        int start = 0;

        for (int i = 0; i < input.Length; i++)
        {
            if (input[i] == '"')
            {
                // Quotes only toggle the state and stay in the field, so a,"b,c",d gives a, "b,c"
                // and d.
                inQuotes = !inQuotes;
            }
            else if (input[i] == ',' && !inQuotes)
            {
                parts.Add(input[start..i]);
                start = i + 1;
            }
        }

        // The text after the last comma is always added, so a trailing comma yields a final empty
        // field.
        parts.Add(input[start..]);
        return parts;
    }

    /// <summary>
    /// Checks whether a line is an unsolicited result code.
    /// </summary>
    public static bool IsUnsolicited(string? line)
    {
        if (string.IsNullOrEmpty(line))
            return false;

        // Same prefix set as AtChannel uses to route lines to subscribers.
        return line.StartsWith("+CMTI:")
            || line.StartsWith("+CMT:")
            || line.StartsWith("+CDS:")
            || line.StartsWith("+CREG:");
    }
}
