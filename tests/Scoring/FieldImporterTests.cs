/*
 * Writes CSV lines to a temporary file, reads them back through FieldImporter into a
 * FieldSnapshot, and checks both what a store holds after ReplaceField and the FormatException
 * messages for bad input. Each test instance gets its own file path, which is deleted on dispose.
 */
using Outreach.Local.Core.Field;
using Outreach.Local.Core.Storage;
using Xunit;

namespace Outreach.Tests.Scoring;

public sealed class FieldImporterTests : IDisposable
{
    /// <summary>
    /// A fresh GUID per instance keeps test instances from sharing a file. The first test's
    /// database path is this same path with .db appended.
    /// </summary>
    private readonly string _file = Path.Combine(Path.GetTempPath(), "field-" + Guid.NewGuid().ToString("N") + ".csv");

    public void Dispose() => File.Delete(_file);

    private FieldSnapshot Import(params string[] lines)
    {
        File.WriteAllLines(_file, lines);
        // Each call rewrites the whole file, so only this call's lines are read.
        return FieldImporter.Read(_file);
    }

    [Fact]
    public void A_file_fills_the_field_held_for_scoring()
    {
        var field = Import("No,First name,Last name,Race,Category,Wave,Start", "7,Ann,Lee,10K,F40,Elite,2026-03-01 09:00:00",
            "8,Bo,Kim,10K,M40,Open,2026-03-01 09:05:00", ",Cy,Park,5K,,,");
        using var store = new SqliteReadStore(_file + ".db");
        store.ReplaceField(field);

        // A field read from a file carries source File and event id -1, and the store queries
        // below are made with that id.
        Assert.Equal(("File", -1L), (field.Event.Source, field.Event.EventId));
        // Races come back in file order with duplicates folded. The 5K line has no category, wave
        // or start, yet its race is still held.
        Assert.Equal(["10K", "5K"], store.HeldRaces(-1).Select(r => r.Name));
        Assert.Contains(("Ann Lee", "F40"), store.ScoringFieldFor(-1).Select(e => (e.Name, e.Category)));
        Assert.Equal(new DateTime(2026, 3, 1, 9, 0, 0), store.RaceSetup(-1).Gun);
        Assert.Equal(["Elite", "Open"], store.HeldWaves(-1).Select(w => w.Name));
    }

    [Fact]
    public void A_missing_column_or_a_bad_time_is_refused_by_line()
    {
        Assert.Equal("The file has no column last name.", Assert.Throws<FormatException>(() => Import("Race,No,First name", "10K,7,Ann")).Message);
        Assert.Equal("Line 2: '9h' is not a time.", Assert.Throws<FormatException>(() => Import("Race,No,First name,Last name,Start", "10K,7,Ann,Lee,9h")).Message);
    }
}
