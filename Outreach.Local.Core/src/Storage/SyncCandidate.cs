using Outreach.Local.Core.Export;

namespace Outreach.Local.Core.Storage;

/// <summary>A log on a device the race does not know yet: where it came from,
/// already decoded, kept until you decide to count it.</summary>
public sealed record SyncCandidate(
    string DeviceMac,
    uint LogId,
    string? ChipCode,
    bool IsUhf,
    ChipCodeBase? CodeBase,
    uint Seconds,
    ushort Milliseconds,
    int BatteryOrChannel,
    long ReceivedUtcMs);
