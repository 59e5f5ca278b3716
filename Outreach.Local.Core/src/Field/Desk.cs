using Outreach.Protocol;

namespace Outreach.Local.Core.Field;

/// <summary>The whole field of an event as read in one go: its races, waves, entrants,
/// entries and chips, plus the timing points and their boxes where known.</summary>
public sealed record FieldSnapshot(
    FieldEvent Event, IReadOnlyList<FieldRace> Races, IReadOnlyList<FieldWave> Waves,
    IReadOnlyList<FieldEntrant> Entrants, IReadOnlyList<FieldEntry> Entries, IReadOnlyList<FieldChip> Chips,
    IReadOnlyList<FieldPoint> Points = null, IReadOnlyList<FieldPointBox> PointBoxes = null);

/// <summary>What an operator holds confidently before any chip seats against it: the
/// event and the roster's head counts (all entrants, those with a chip, those with a number).</summary>
public sealed record FieldHeld(FieldEvent Event, int Entrants, int WithChip, int WithNumber);

/// <summary>A wave an operator can name from the desk. StartsLocal is the held local
/// wall clock of its start; null on a wave with no start.</summary>
public sealed record HeldWave(long WaveId, string Name, DateTime? StartsLocal);

/// <summary>The operator's field — entrant curation "on the day". One LocalId is one row of
/// the event's field of play: a bib (RaceNumber) and the chip code that is that entrant's.</summary>
public sealed record DeskEntrant(
    long LocalId, int? RaceNumber, string Name, string Club, string ChipCode, int CodeKind,
    string Gender, string Category, DateTime? DateOfBirth = null);
