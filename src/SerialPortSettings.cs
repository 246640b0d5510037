using System.IO.Ports;

namespace Mirinex.Comm.SMS;

/// <summary>
/// Configuration settings for the serial port connection to a GSM modem.
/// </summary>
public class SerialPortSettings
{
    /// <summary>
    /// Gets or sets the name of the serial port (e.g. "COM1", "/dev/ttyUSB0", "COM17").
    /// </summary>
    public string? PortName { get; set; }

    /// <summary>
    /// Gets or sets the baud rate in bits per second. Default is 9600.
    /// </summary>
    public int BaudRate { get; set; } = 9600;

    /// <summary>
    /// Gets or sets the data bits per byte transmitted over the serial line. Default is 8.
    /// </summary>
    public int DataBits { get; set; } = 8;

    /// <summary>
    /// Gets or sets the number of stop bits used for transmission. Default is One.
    /// </summary>
    public StopBits StopBits { get; set; } = StopBits.One;

    /// <summary>
    /// Gets or sets the parity type used for transmission. Default is None.
    /// </summary>
    public Parity Parity { get; set; }

    /// <summary>
    /// Gets or sets the handshake protocol used for data transmission. Default is RTS.
    /// </summary>
    public Handshake Handshake { get; set; } = Handshake.RequestToSend;

    /// <summary>
    /// Gets or sets the read timeout in milliseconds. Default is 5000.
    /// </summary>
    public int ReadTimeoutMs { get; set; } = 5000;

    /// <summary>
    /// Gets or sets the send (write) timeout in milliseconds. Default is 60000.
    /// </summary>
    public int SendTimeoutMs { get; set; } = 60000;

    /// <summary>
    /// Gets or sets the delay in milliseconds between AT commands. Default is 100.
    /// </summary>
    public int CommandDelayMs { get; set; } = 100;
}
