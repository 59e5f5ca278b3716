namespace Outreach.Local.Core.Fleet;

/// <summary>
/// Outcome of starting an offload or post on one slot, reported per device.
/// </summary>
public sealed record CommandResult(int SlotNumber, string DeviceKey, bool Sent, string? Error);

/// <summary>
/// Result of one on-demand gap-recovery request for a slot's device: how many gaps and missing
/// records were found, whether a recovery was requested, and an optional note.
/// </summary>
public sealed record GapRecoveryResult(int SlotNumber, string DeviceKey, int GapCount, long MissingRecords,
                                       bool Requested, string? Note);
