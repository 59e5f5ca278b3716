namespace Outreach.Local.Core.Discovery;

/// <summary>What a serial adapter turned out to be, by its USB vendor/product ID.</summary>
/// <remarks>
/// This is deliberately a coarse classification.
/// </remarks>
public enum SerialPortKind
{
    /// <summary>
    /// Unknown is first and therefore zero, so a default value reads as Unknown.
    /// </summary>
    Unknown,

    UsbSerial,

    UsbBridge,

    DebugProbe,
    Legacy,
    Bluetooth
}
