namespace Outreach.Local.Core.Field;

/// <summary>
/// One event the field computer holds locally, the race it officiates, and which way it came in.
///
/// The race is what work is keyed by from here on: readings, finishers, entrants, waves. The
/// event is kept only because it is what a name means for people — an entrant belongs to an
/// event — and because the laptop should be able to hold today's event and last week's without
/// either getting in the way of the other.
///
/// <paramref name="Source"/> is a value rather than a fact. "Cloud" means this event was pulled
/// from the Outreach server, and "File" means it came from a recorder export; the scanners are
/// reading whichever one of those was used, and the screen says so, not in technical words.
/// </summary>
public sealed record FieldEvent(long EventId, string Name, string Venue, string Source, DateTimeOffset PulledUtc);

/// <summary>
/// A race of the event the field computer is locally holding.
///
/// Times are local, the way the cloud gave them and the way anybody reads them at a dibber -
/// an instant here would only invite somebody to read it back out in a different zone.
/// Either may be "" when the race was laid down from an export, which carries no times.
/// </summary>
public sealed record FieldRace(long RaceId, long EventId, string Name, string StartsLocal, string EndsLocal, int SortOrder);

/// <summary>
/// A wave of a race, by the field computer's own id for it.
///
/// <paramref name="WaveId"/> may be negative - the file-only answer used when there is no
/// event to pull waves from at all - and is still what names the wave on every line, so a
/// file from a race that never went near the cloud still cuts in the right order.
/// </summary>
public sealed record FieldWave(long WaveId, long RaceId, string Name, string StartsLocal);
