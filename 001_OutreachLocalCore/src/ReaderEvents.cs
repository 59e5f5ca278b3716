using System;
using Outreach.Protocol.Local;
using Outreach.Protocol.Records;

namespace Outreach.Local.Core;

/// <summary>One event off the event bus; the type is the subject that every consumer matches on.</summary>
public abstract record ReaderEvent
{
    /// <summary>When this process received the frame.</summary>
    public DateTimeOffset ReceivedUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>The source reader's device mac.</summary>
    public string? DeviceMac { get; init; }

    /// <summary>The source reader's tag, which is the station association and not the mac.</summary>
    public string? DeviceTag { get; init; }
}

/// <summary>A chip read decoded off a reader.</summary>
public sealed record ChipReadEvent : ReaderEvent { public required LocalChipRead Read { get; init; } }

/// <summary>Unsolicited reader status.</summary>
public sealed record DeviceStatusEvent : ReaderEvent { public required DeviceStatus Status { get; init; } }

/// <summary>Reader battery telemetry as a percentage.</summary>
public sealed record BatteryEvent : ReaderEvent { public required int Percent { get; init; } }

/// <summary>Reading-status events.</summary>
public sealed record ReadingStatusEvent : ReaderEvent
{ public required Outreach.Protocol.Local.ReadingStatus Status { get; init; } }
