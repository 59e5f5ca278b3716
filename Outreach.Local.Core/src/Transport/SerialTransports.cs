using System.IO.Ports;

namespace Outreach.Local.Core.Transport;

/// <summary>
/// How a serial port name is turned into a transport, through an implementation the host registers.
/// </summary>
public static class SerialTransports
{
    /// <summary>Recognises a serial port name.</summary>
    /// <remarks>
    /// <c>COM3</c> on Windows and <c>/dev/ttyUSB0</c> on Linux.
    /// </remarks>
    public static bool LooksLikePortName(string? value) =>
        !string.IsNullOrWhiteSpace(value)
        && (value.Length > 3 && value.StartsWith("COM", StringComparison.OrdinalIgnoreCase) && value.Skip(3).All(char.IsDigit)
            || value.StartsWith("/dev/", StringComparison.Ordinal));

    /// <summary>The serial port names this machine has right now.</summary>
    public static string[] AvailablePorts() => SerialPort.GetPortNames();

    /// <summary>The registered serial transport factory, or <c>null</c>.</summary>
    public static Func<string, IReaderTransport>? Factory { get; set; }

    /// <summary>Whether a serial transport has been registered for this platform.</summary>
    public static bool Available => Factory is not null;

    /// <summary>Open a transport to the reader at <paramref name="portName"/>.</summary>
    /// <exception cref="PlatformNotSupportedException">
    /// No implementation of <see cref="IReaderTransport"/> was registered.
    /// </exception>
    public static IReaderTransport Open(string portName) =>
        (Factory ?? throw new PlatformNotSupportedException(
            $"'{portName}' is a serial port and this build cannot open one. On the desktop that means "
            + "Outreach.Local.Desktop was not registered at start up; on a phone there is no serial port and the reader has to be reached over the network.")).Invoke(portName);
}
