using Outreach.Protocol.Local;

namespace Outreach.Local.Core.Storage;

/// <summary>A box as it was seen: battery, address, position, clock and route.</summary>
public sealed record SeenBox(
    string DeviceMac,
    long SeenUtcMs,
    int? BatteryLevel,
    int? BatteryType,
    string? IpAddress,
    string? Gps,
    long? ReaderSeconds,
    string? Transport = null,
    string? TransponderMode = null)
{
    /// <summary>Stored NULL for a value it does not recognise, so an old build's rows are not treated as known.</summary>
    public static string? TransponderModeOf(ReaderMode mode) => mode switch
    {
        ReaderMode.Active => "active",
        ReaderMode.Uhf => "uhf",
        _ => null,
    };
}

/// <summary>
/// One timing point's share of <c>Reads.Counts</c>: the boxes it was read by, how many reads
/// that point produced, and how many distinct chips they were of.
/// </summary>
public sealed record TimingPointSummary(
    string TimingPoint,
    int DeviceCount,
    long ReadCount,
    long UniqueChips,
    DateTimeOffset? LastReadUtc);

/// <summary>A run of missing record numbers, with the seconds either side of it.</summary>
public sealed record RecordGap(long FirstMissing, long LastMissing, uint BeforeSeconds, uint AfterSeconds)
{
    /// <summary>How many records are missing.</summary>
    public long Count => LastMissing - FirstMissing + 1;
}
