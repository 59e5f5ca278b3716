/*
 * Immutable export records: a read row, a filter and an output template; RawReadTime undoes the
 * clock correction, so ReadTime 10:00:05 with a 5-second ClockOffset gives 10:00:00.
 */
namespace Outreach.Local.Core.Export;

/// <summary>One row to render.</summary>
public sealed record ExportRead(
    string DeviceMac,
    string TimingPoint,
    string ChipCode,
    DateTime ReadTime,
    DateTimeOffset ReceivedUtc,
    long RecordNumber,
    int Loop,
    int Rssi,
    bool IsRewind,
    bool IsUhf = false,
    ChipCodeBase? CodeBase = null,
    // Device clock correction.
    TimeSpan ClockOffset = default)
{
    /// <summary>ReadTime minus the device clock offset.</summary>
    public DateTime RawReadTime => ReadTime - ClockOffset;
}

/// <summary>
/// Bounds, timing point and device default to null; rewinds default to included.
/// </summary>
public sealed record ExportFilter(
    DateTime? From = null,
    DateTime? To = null,
    string?   TimingPoint = null,
    string?   DeviceMac = null,
    bool      IncludeRewinds = true);

/// <summary>
/// Only Name and Line are required.
/// </summary>
public sealed record ExportTemplate(
    string  Name,
    string  Line,
    string? Header = null,
    string? Footer = null,
    bool    BuiltIn = false);
