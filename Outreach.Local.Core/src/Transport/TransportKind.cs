namespace Outreach.Local.Core.Transport;

/// <summary>How a reader is connected.</summary>
public enum TransportKind
{
    /// <summary>
    /// Unknown is zero, so an uninitialised TransportKind reads as Unknown.
    /// </summary>
    Unknown = 0,
    Network = 1,
    Usb = 2,
    Bluetooth = 3,
    Remote = 4
}
