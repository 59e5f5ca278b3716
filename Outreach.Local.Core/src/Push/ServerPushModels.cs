using System;
using System.Collections.Generic;

namespace Outreach.Local.Core.Push;

/// <summary>Batch of gateway status beats sent to the backend.</summary>
public sealed record HeartbeatBatchPayload(IReadOnlyList<HeartbeatPayload> Beats);

/// <summary>
/// One manual time from the MANUAL grid: the race, the timing point, and the time as
/// whole seconds plus milliseconds, with the moment it was entered and an optional note.</summary>
public sealed record ManualTimePayload(
    long RaceId,
    int RaceNumber,
    string TimingPoint,
    uint Seconds,
    ushort Milliseconds,
    DateTimeOffset EnteredUtc,
    string Note);

/// <summary>Several manual times sent together, in insertion order.</summary>
public sealed record ManualBatchPayload(IReadOnlyList<ManualTimePayload> Times);

/// <summary>The estimated offset between the station's clock and UTC, with a note.</summary>
public sealed record ClockOffsetPayload(double OffsetSeconds, string Note);

/// <summary>A record the server reports as still held, identified by device and record number.</summary>
public readonly record struct SyncHeldPayload(uint DeviceMac, uint RecordNo);

/// <summary>Server verdict on a batch: how many were accepted, the refusal reason if any,
/// and the records the server still holds (null when the server sent none).</summary>
public sealed record SyncAckPayload(int Accepted, string Refused, IReadOnlyList<SyncHeldPayload>? Held = null);

/// <summary>Outcome of one backend POST.</summary>
public sealed record ServerPushResult(int Pushed, int Skipped, string Error, string? Note = null)
{
    /// <summary>
    /// Failure depends on Error alone. Any non-null Error marks the push as failed, whatever Pushed
    /// and Skipped say. A null Error means success, even when Pushed is zero. Note is never
    /// consulted here.
    /// </summary>
    public bool Failed => Error is not null;
}
