/*
 * Holds one command's outcome as AtChannel fills it in: success flag, data lines, extended error
 * code and the raw text read.
 */
using System.Collections.Generic;

namespace Mirinex.Comm.SMS;

/// <summary>
/// Represents the response from a GSM modem to an AT command.
/// </summary>
public class AtResponse
{
    /// <summary>
    /// Gets or sets whether the command completed successfully (received OK).
    /// </summary>
    public bool IsSuccess { get; set; }

    /// <summary>
    /// Gets or sets the lines of response data between the echo and OK/ERROR.
    /// Each line is a separate entry. For multi-line payloads like CMGL results,
    /// consecutive lines may logically belong together.
    /// </summary>
    public List<string> Lines { get; set; } = [];

    /// <summary>
    /// Gets or sets the raw error string if the command failed (e.g. "+CME ERROR: 10" or "+CMS ERROR: 304").
    /// </summary>
    public string? ErrorCode { get; set; }

    /// <summary>
    /// Gets or sets the full raw response including all lines, for debugging.
    /// </summary>
    public string? RawResponse { get; set; }

    /// <summary>
    /// Finds the first response line that starts with the given prefix.
    /// </summary>
    public string? FindLine(string prefix)
    {
        // Returns the first matching line in arrival order, or null when none matches or Lines is
        // empty; callers usually pass the result on with ?? string.Empty, which the parsers treat
        // as a failed parse.
        foreach (var line in Lines)
        {
            if (line.StartsWith(prefix))
                return line;
        }

        return null;
    }
}
