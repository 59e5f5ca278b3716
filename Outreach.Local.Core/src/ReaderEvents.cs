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
{ public required ReadingStatus Status { get; init; } }

/// <summary>The reader mode a box reported.</summary>
public sealed record ReaderModeEvent : ReaderEvent { public required ReaderMode Mode { get; init; } }

/// <summary>A relay master's report on the slaves it hears.</summary>
public sealed record RelayStatusEvent : ReaderEvent { public required RelayStatus Status { get; init; } }

/// <summary>The reader's clock, as it answered a time request.</summary>
public sealed record RtcTimeEvent : ReaderEvent { public required DateTime RtcTime { get; init; } }

/// <summary>One setting from a box's settings reply.</summary>
public sealed record BoxSettingEvent : ReaderEvent
{
    public required byte Code { get; init; }
    public required string Value { get; init; }
}

/// <summary>The link to the reader came up or went down.</summary>
public sealed record ConnectionEvent : ReaderEvent
{
    public required bool Connected { get; init; }

    /// <summary>The transport's description.</summary>
    public required string Transport { get; init; }

    /// <summary>Why the link went down; null when it came up.</summary>
    public string? Reason { get; init; }
}

/// <summary>Bytes off the reader that no decoder understood.</summary>
public sealed record MalformedEvent : ReaderEvent
{
    public required byte[] Bytes { get; init; }
    public required string Reason { get; init; }
}
