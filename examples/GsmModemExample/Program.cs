/*
 * The GsmModem doc comment's example made runnable: connects to the modem on PORT (with the PIN if
 * given), waits for the network, prints the status report, sends TEXT to NUMBER and lists the inbox.
 * Usage: GsmModemExample PORT NUMBER TEXT [PIN]
 */
using System;
using Mirinex.Comm.SMS;

if (args.Length < 3)
{
    Console.Error.WriteLine("Usage: GsmModemExample PORT NUMBER TEXT [PIN]");
    return 1;
}

using var modem = new GsmModem(new SerialPortSettings { PortName = args[0] });
modem.Connect(pin: args.Length > 3 ? args[3] : null);
Console.WriteLine($"Registered: {modem.WaitForNetwork()}");

var status = modem.GetModemStatus();
Console.WriteLine($"Modem: {status.Manufacturer} {status.Model}, firmware {status.FirmwareRevision}, IMEI {status.Imei}");
Console.WriteLine($"SIM: {status.SimStatus}, network: {status.Registration}, operator: {status.OperatorName}, signal: {status.SignalStrength} ({status.SignalStrengthDbm} dBm)");

var reference = modem.Sms.Send(args[1], args[2]);
Console.WriteLine($"Sent, reference {reference}");

foreach (var msg in modem.Inbox.ListMessages())
    Console.WriteLine($"{msg.PhoneNumber}: {msg.Text}");
return 0;
