namespace Outreach.Local.Core.Discovery;

using Outreach.Local.Core.Transport;

public sealed record SerialPortInfo(string PortName, SerialPortKind Kind, string DeviceName)
{
    /// <summary>
    /// USB bridges and Bluetooth ports are left out here, even though UsbBridge still has a rank in
    /// ProbeOrder.
    /// </summary>
    public bool WorthProbing => Kind is not (SerialPortKind.UsbBridge or SerialPortKind.Bluetooth);

    /// <summary>The order in which ports are probed: USB serial ports first, debug probes and
    /// ports of any other kind last.</summary>
    public int ProbeOrder => Kind switch
    {
        SerialPortKind.UsbSerial => 0,
        SerialPortKind.UsbBridge => 1,
        SerialPortKind.Unknown => 2,
        SerialPortKind.Legacy => 3,
        SerialPortKind.DebugProbe => 4,
        _ => 5
    };
}
