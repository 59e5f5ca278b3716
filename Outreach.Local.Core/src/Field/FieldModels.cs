namespace Outreach.Local.Core.Field;

/// <summary>
/// One chip line — joins the chip on a runner's bib to the person.
/// ValidFrom/ValidTo are the span of time the chip is bound to that person.
/// </summary>
/// <param name="EntrantId">The entrant who holds the chip.</param>
/// <param name="ChipCode">The chip code.</param>
/// <param name="CodeKind">0 = NFC, 1 = UHF EPC.</param>
/// <param name="ValidFrom">Valid from this time, UTC ISO-8601.</param>
/// <param name="ValidTo">No longer valid from this time, UTC ISO-8601. NULL = no end.</param>
public sealed record FieldChip(
    long EntrantId,
    string ChipCode,
    int CodeKind,
    string ValidFrom,
    string? ValidTo);

/// <summary>
/// One person entered in the event — kept apart from FieldEntry (an entry in a race), since one person can enter several races.
/// </summary>
/// <param name="EntrantId">The entrant's id.</param>
/// <param name="EventId">The event's id.</param>
/// <param name="RaceNumber">The bib number.</param>
/// <param name="GivenName">Given name.</param>
/// <param name="FamilyName">Family name.</param>
/// <param name="Club">The club.</param>
/// <param name="Active">Whether the entrant is active.</param>
/// <param name="Gender">'M' or 'F'; NULL when unknown.</param>
public sealed record FieldEntrant(
    long EntrantId,
    long EventId,
    int? RaceNumber,
    string? GivenName,
    string FamilyName,
    string? Club,
    bool Active,
    string? Gender = null);

/// <summary>
/// Who runs in which race — one row is one entry. The same person (EntrantId)
/// can have several FieldEntry rows that differ only in RaceId. WaveId is the start group.
/// </summary>
/// <param name="EntryId">The entry's id.</param>
/// <param name="EntrantId">The entrant's id.</param>
/// <param name="RaceId">The race's id.</param>
/// <param name="WaveId">The start group; NULL when none.</param>
/// <param name="Category">The class, such as an age group; NULL when none.</param>
public sealed record FieldEntry(
    long EntryId,
    long EntrantId,
    long RaceId,
    long? WaveId,
    string? Category);

/// <summary>One point on the route a race runs over.</summary>
/// <param name="PointId">The point's id.</param>
/// <param name="EventId">The event's id.</param>
/// <param name="Name">The point's name.</param>
/// <param name="Kind">The point's kind.</param>
/// <param name="MinGapSeconds">The least gap between reads, in seconds.</param>
/// <param name="SortOrder">The sort order.</param>
/// <param name="VisitNo">Which visit this is, for a point passed more than once; NULL when none.</param>
public sealed record FieldPoint(
    long PointId,
    long EventId,
    string Name,
    string Kind,
    int MinGapSeconds,
    int SortOrder,
    int? VisitNo);

/// <summary>Point &lt;-&gt; reader antenna (box) wiring.</summary>
/// <param name="PointId">The point's id.</param>
/// <param name="DeviceMac">The device's MAC.</param>
/// <param name="ReaderNo">The reader number.</param>
/// <param name="AntennaNo">The reader's antenna number.</param>
/// <param name="Role">The role.</param>
public sealed record FieldPointBox(
    long PointId,
    string DeviceMac,
    int? ReaderNo,
    int? AntennaNo,
    string? Role);
