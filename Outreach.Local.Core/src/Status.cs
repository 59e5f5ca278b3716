/*
 * Defines two immutable status snapshots: one for a connected reader and one per-box row for the
 * dashboard. Both are records with init-only properties, so a change is made by creating a new
 * instance, for example with a with expression, and two instances are equal when all their
 * property values match.
 */
using Outreach.Protocol.Local;

namespace Outreach.Local.Core;

/// <summary>Live status of a connected reader.</summary>
public sealed record ConnectionStatus
{
    public int SlotNumber { get; init; }
    public bool Connected { get; init; }

    public string Transport { get; init; }

    public string? DeviceMac { get; init; }

    public string? IpAddress { get; init; }

    public int? BatteryPercent { get; init; }
    public bool? BatteryIsVolts { get; init; }
    /// <summary>
    /// A non-nullable enum, so when an initializer omits it the value is the enum's zero default
    /// rather than null.
    /// </summary>
    public ReaderMode ReaderMode { get; init; }

    /// <summary>Most recent RTC the reader reported.</summary>
    public DateTime? RtcTime { get; init; }

    /// <summary>When <see cref="RtcTime"/> was last refreshed.</summary>
    public DateTimeOffset? RtcSeenAt { get; init; }

    public bool? Reading { get; init; }
    public bool? BeeperOn { get; init; }

    public DateTimeOffset? LastReadUtc { get; init; }
    public DateTimeOffset? LastHeartbeatUtc { get; init; }

    /// <summary>
    /// These counters are init-only, so each new snapshot carries their totals rather than
    /// incrementing them in place.
    /// </summary>
    public long ReadsReceived { get; init; }
    public long ReadsStored { get; init; }
    public long ReadsRepeated { get; init; }
    public long MalformedBlocks { get; init; }
    public string? Gps { get; init; }

    public byte? DeviceType { get; init; }

    public string? LastMessage { get; init; }
}

/// <summary>Per-box status row for the dashboard.</summary>
public sealed record BoxStatus
{
    /// <summary>
    /// The only required member in either record; an object initializer that leaves it out does not
    /// compile.
    /// </summary>
    public required string DeviceMac { get; init; }

    public string? Tag { get; init; }

    /// <summary>
    /// Defaults to true when not set, unlike the other flags, which default to false or null.
    /// </summary>
    public bool Enabled { get; init; } = true;
    public string? TimingPoint { get; init; }

    public long ReadsReceived { get; init; }
    public long ReadsStored { get; init; }
    public long ReadsRepeated { get; init; }

    public DateTimeOffset? LastReadUtc { get; init; }

    public int? BatteryPercent { get; init; }
    public ReaderMode ReaderMode { get; init; }
    public bool? Reading { get; init; }
    public DateTimeOffset? LastHeartbeatUtc { get; init; }

    public RelayRole RelayRole { get; init; }

    public string? RelayMaster { get; init; }

    public int? RelayRssi { get; init; }

    /// <summary>
    /// Plain int, so an unset value reads as 0, whereas the nullable RelayRssi above can stay null.
    /// </summary>
    public int RelaySlaves { get; init; }

    public DateTimeOffset? RelaySeenUtc { get; init; }

    public bool? BeeperOn { get; init; }

    /// <summary>Most recent RTC the reader reported.</summary>
    public DateTime? RtcTime { get; init; }

    /// <summary>When <see cref="RtcTime"/> was last refreshed.</summary>
    public DateTimeOffset? RtcSeenAt { get; init; }
}
