/*
 * Runs the GSM modem stand-in: prints the port path on its first line, then serves until standard
 * input ends. Each input line NUMBER TEXT arrives at the modem as an incoming SMS; the optional
 * argument is the SIM PIN.
 */
using System;
using ModemStandIn;

using var modem = new Modem { Pin = args.Length > 0 ? args[0] : null };
Console.WriteLine(modem.PortName);

string? line;
while ((line = Console.ReadLine()) != null)
{
    var space = line.IndexOf(' ');
    if (space <= 0)
    {
        Console.WriteLine("Type NUMBER TEXT");
        continue;
    }
    var index = modem.Receive(line[..space], line[(space + 1)..]);
    Console.WriteLine(index < 0 ? "Not stored" : $"Stored at index {index}");
}
