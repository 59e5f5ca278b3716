using System.IO.Ports;

namespace Outreach.Local.Core.Discovery;

/// <summary>
/// The serial ports this machine has now, each with the kind of adapter behind it.
/// </summary>
public static class SerialPortCatalog
{
    /// <summary>Every port the system lists, once each, in <see cref="SerialPortInfo.ProbeOrder"/>.</summary>
    public static IReadOnlyList<SerialPortInfo> List() =>
        [.. SerialPort.GetPortNames()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(name => new SerialPortInfo(name, KindOf(name), Path.GetFileName(name)))
            .OrderBy(static p => p.ProbeOrder)];

    /// <summary>
    /// The kind, from the name the kernel gives the driver behind the port: USB serial chips are
    /// <c>ttyUSB</c> and <c>ttyACM</c>, the board's own UARTs <c>ttyS</c>, Bluetooth <c>rfcomm</c>.
    /// A Windows <c>COM</c> name says nothing, so it is Unknown.
    /// </summary>
    private static SerialPortKind KindOf(string portName) => Path.GetFileName(portName) switch
    {
        var n when n.StartsWith("ttyUSB", StringComparison.Ordinal) || n.StartsWith("ttyACM", StringComparison.Ordinal) => SerialPortKind.UsbSerial,
        var n when n.StartsWith("ttyS", StringComparison.Ordinal) => SerialPortKind.Legacy,
        var n when n.StartsWith("rfcomm", StringComparison.Ordinal) => SerialPortKind.Bluetooth,
        _ => SerialPortKind.Unknown,
    };
}
