namespace Outreach.Local.Core;

/// <summary>
/// A queued row for the single flush target <c>reader_reads</c> — one
/// decoded captured read.
/// </summary>
/// <param name="SlotNumber">Foreign key to <c>reader_slots.number</c>. No
/// <c>device_key</c>/timing-point snapshot columns exist: the
/// reader UI joins the current slot config at display time.</param>
/// <param name="DeviceMac">MAC attribution from the known-device line,
/// or null.</param>
/// <param name="LogId">Timer-assigned UInt32 per record; echoed per session
/// when logging is OFF.</param>
/// <param name="ChipCode">22-char Q.NETLive chip code; the compact hex string
/// is derived at display time, not stored.</param>
/// <param name="IsRewind">Flowing backward for the gate — a real partial-
/// crossing flag, finer than the LAN's per-reader-kind
/// blanket, so it is persisted, not derived.</param>
public sealed record ReadRow(
    int SlotNumber,
    DateTimeOffset ReceivedUtc,
    string? DeviceMac,
    string? TimingPoint,
    uint LogId,
    string ChipCode,
    DateTime ReadTime,
    int Rssi,
    int Loop,
    bool IsRewind,
    bool AlreadyHeld);
