using System.Net.Http.Json;
using System.Runtime.CompilerServices;

namespace Outreach.Local.Core.Push;

/// <summary>
/// One read as pushed to the central server.
/// </summary>
/// <param name="DeviceMac">Reader MAC used as the central device identifier.</param>
/// <param name="RecordNo">Per-device row number reported by the reader.</param>
/// <param name="ReaderNo">Reader slot.</param>
/// <param name="CodeKind">Code kind as reported by the reader.</param>
/// <param name="ChipCode">Raw transponder key.</param>
/// <param name="Seconds">Reader-clock read time, whole seconds.</param>
/// <param name="Milliseconds">Fractional remainder in milliseconds.</param>
/// <param name="ChannelId">Channel id.</param>
/// <param name="AntennaNo">Antenna port.</param>
/// <param name="ReaderTime">Full reader time, verbatim.</param>
/// <param name="ReceivedUtc">Local receive time, PC wall-clock.</param>
public sealed record SyncedReadPayload(
    uint DeviceMac,
    uint RecordNo,
    byte ReaderNo,
    byte CodeKind,
    ulong ChipCode,
    uint Seconds,
    ushort Milliseconds,
    byte ChannelId,
    byte AntennaNo,
    ulong ReaderTime,
    DateTimeOffset ReceivedUtc);

/// <summary>
/// A batch of reads for one push request.
/// </summary>
public sealed record SyncBatchPayload(IReadOnlyList<SyncedReadPayload> Reads);

/// <summary>
/// Status reported by a reader heartbeat.
/// </summary>
/// <param name="DeviceMac">Reader MAC used as the central device identifier.</param>
/// <param name="SeenUtc">Local receive time, PC wall-clock.</param>
/// <param name="BatteryLevel">Battery level, or null when not reported.</param>
/// <param name="BatteryType">Battery type as reported by the firmware, or null when not reported.</param>
/// <param name="IpAddress">The reader's current IP, or null when not reported.</param>
/// <param name="GpsRaw">The device's own GPS status string, passed through verbatim.</param>
/// <param name="ReaderClockSeconds">The reader's current clock, Unix epoch seconds.</param>
/// <param name="Transport">Which reader IO path produced this heartbeat, or null.</param>
/// <param name="TransponderMode">Transponder mode reported by the reader, or null when unknown.</param>
public sealed record HeartbeatPayload(
    uint DeviceMac,
    DateTimeOffset SeenUtc,
    int? BatteryLevel,
    int? BatteryType,
    string? IpAddress,
    string? GpsRaw,
    long? ReaderClockSeconds,
    string? Transport = null,
    string? TransponderMode = null);
