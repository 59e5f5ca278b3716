using Outreach.Local.Core.Remote;

namespace Outreach.Local.App;

/// <summary>
/// A box known through the remote feed: what the server last said of it, and what this window has
/// seen of its reads.
/// </summary>
internal sealed class RemoteDevice
{
    public required string DeviceMac { get; init; }
    public string? DeviceName { get; set; }
    /// <summary>True once the server has listed the box, not only a pin or a read.</summary>
    public bool KnownToServer { get; set; }
    public int? BatteryPercent { get; set; }
    public string? IpAddress { get; set; }
    public RemoteReaderState State { get; set; } = RemoteReaderState.Unknown;
    public RemoteTransponderMode Mode { get; set; } = RemoteTransponderMode.Unknown;
    public bool ModeReported { get; set; }
    public byte? DeviceTypeMarker { get; set; }
    public DateTime? ReaderClock { get; set; }
    /// <summary>When its last status arrived, in this computer's time.</summary>
    public DateTimeOffset? LastStatusLocal { get; set; }
    /// <summary>Added by MAC in the settings, so it is shown even while silent.</summary>
    public bool Pinned { get; set; }
    public long Reads { get; set; }
    public DateTimeOffset? LastReadUtc { get; set; }
    public string? TimingPoint { get; set; }

    /// <summary>Whether its last status is no older than <paramref name="within"/>; never heard is offline.</summary>
    public bool IsOnline(TimeSpan within)
        => LastStatusLocal is { } last && DateTimeOffset.Now - last <= within;
}
