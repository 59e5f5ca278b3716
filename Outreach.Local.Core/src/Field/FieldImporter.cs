using System.Globalization;

namespace Outreach.Local.Core.Field;

/// <summary>
/// Reads a field from a CSV file: a header line, then one entrant to a line. It is the last resort
/// when the event cannot be pulled, and brings no chips.
/// </summary>
/// <remarks>
/// The columns, found by their header in any order and any case: <c>Race</c>, <c>No</c>,
/// <c>First name</c> and <c>Last name</c> are required; <c>Club</c>, <c>Gender</c>,
/// <c>Category</c>, <c>Wave</c> and <c>Start</c> (the wave's start, a local time) may be left out.
/// Values are split at every comma; there is no quoting. Every id is negative, the mark of a field
/// from a file: the event is -1, so a second import replaces the first.
/// </remarks>
public static class FieldImporter
{
    private static readonly string[] Required = ["race", "no", "first name", "last name"];

    /// <summary>The field the file holds, as an event named after the file.</summary>
    /// <exception cref="FormatException">A required column is missing, or a number or a time will not read.</exception>
    public static FieldSnapshot Read(string path)
    {
        var lines = File.ReadAllLines(path).Where(line => line.Trim().Length > 0).ToList();
        if (lines.Count == 0) throw new FormatException("The file is empty.");

        var header = lines[0].Split(',').Select(h => h.Trim().ToLowerInvariant()).ToList();
        var missing = Required.Where(name => !header.Contains(name)).ToList();
        if (missing.Count > 0)
            throw new FormatException("The file has no column " + string.Join(", ", missing) + ".");

        const long eventId = -1;
        var races = new List<FieldRace>();
        var waves = new List<FieldWave>();
        var entrants = new List<FieldEntrant>();
        var entries = new List<FieldEntry>();

        for (var n = 1; n < lines.Count; n++)
        {
            var cells = lines[n].Split(',');
            string? Cell(string name)
            {
                var at = header.IndexOf(name);
                var text = at >= 0 && at < cells.Length ? cells[at].Trim() : string.Empty;
                return text.Length == 0 ? null : text;
            }

            int? number = null;
            if (Cell("no") is { } no)
                number = int.TryParse(no, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed)
                    ? parsed : throw new FormatException($"Line {n + 1}: '{no}' is not a race number.");

            var raceName = Cell("race") ?? throw new FormatException($"Line {n + 1} names no race.");
            var race = races.FirstOrDefault(r => r.Name == raceName);
            if (race is null)
                races.Add(race = new FieldRace(-(races.Count + 1), eventId, raceName, string.Empty, string.Empty, races.Count + 1));

            long? waveId = null;
            if (Cell("wave") is { } || Cell("start") is { })
            {
                var waveName = Cell("wave") ?? "All";
                var starts = string.Empty;
                if (Cell("start") is { } start)
                    starts = DateTime.TryParse(start, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)
                        ? at.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)
                        : throw new FormatException($"Line {n + 1}: '{start}' is not a time.");
                var wave = waves.FirstOrDefault(w => w.RaceId == race.RaceId && w.Name == waveName);
                if (wave is null)
                    waves.Add(wave = new FieldWave(-(waves.Count + 1), race.RaceId, waveName, starts));
                waveId = wave.WaveId;
            }

            var entrantId = -(entrants.Count + 1L);
            entrants.Add(new FieldEntrant(entrantId, eventId, number, Cell("first name"), Cell("last name") ?? string.Empty,
                Cell("club"), true, Cell("gender")));
            entries.Add(new FieldEntry(entrantId, entrantId, race.RaceId, waveId, Cell("category")));
        }

        return new FieldSnapshot(
            new FieldEvent(eventId, Path.GetFileNameWithoutExtension(path), string.Empty, "File", DateTimeOffset.UtcNow),
            races, waves, entrants, entries, Array.Empty<FieldChip>());
    }
}
