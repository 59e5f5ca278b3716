/*
 * Holds a remote device's reported state; only MAC and name are required, and the rest default to
 * null, Unknown or false when unreported.
 */
namespace Outreach.Local.Core.Remote;

/// <summary>
/// Info about a remote device.
/// </summary>
public sealed record RemoteDeviceInfo(
    string DeviceMac,
    string DeviceName,
    TimeSpan? SinceLastStatus = null,
    int? BatteryPercent = null,
    string? IpAddress = null,
    RemoteReaderState State = RemoteReaderState.Unknown,
    RemoteTransponderMode Mode = RemoteTransponderMode.Unknown,
    bool ModeReported = false,
    byte? DeviceTypeMarker = null,
    DateTime? ReaderClock = null)
{
    public bool IsOnline(TimeSpan within)
    {
        // No status age means offline, and an age equal to the limit counts as online.
        return SinceLastStatus is not null && SinceLastStatus <= within;
    }
}
