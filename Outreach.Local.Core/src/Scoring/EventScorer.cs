using Outreach.Local.Core.Export;
using Outreach.Local.Core.Chips;

namespace Outreach.Local.Core.Scoring;

/// <summary>
/// One race's own entry and timing. <c>Opens</c> and <c>Closes</c> bound
/// the window the race's crossings are taken from.
/// </summary>
public sealed record EventRace(long RaceId, string Name,
    IReadOnlyList<ScoringEntrant> Field, LocalRaceSetup Setup,
    IReadOnlyList<ManualTime> Manual,
    DateTime? Opens = null, DateTime? Closes = null);

/// <summary>A race scored, carrying the id that names it on the wire.</summary>
public sealed record ScoredRace(long RaceId, string Name, LocalResult Result);

/// <summary>
/// The results of one event: each race's own setup and entry scored over
/// the crossings of the day.
///
/// <c>Scored</c> is how many races resolved without a problem,
/// <c>Finishers</c> how many finished them, <c>Entered</c> how many rows
/// the races hold.
///
/// <paramref name="Unmatched"/> is the number of distinct reads (device and
/// record) at a race's finish line, after its gun, whose chip code none of
/// the event's races has among its entrants.
/// </summary>
public sealed record EventResult(IReadOnlyList<ScoredRace> Races, int Scored, int Finishers, int Entered,
    int Unmatched);

/// <summary>
/// The offline whole-event scorer: one set of files and its course goes in,
/// the whole event's results come out.
/// </summary>
public static class EventScorer
{
    /// <summary>
    /// Every race's result, in the order of <paramref name="races"/>.
    ///
    /// <paramref name="course"/> rewrites each race's own setup onto the
    /// course (<see cref="Course"/>) and resolves the reads in the race's
    /// window before they are counted.  An empty course leaves every setup
    /// as it was and scores the reads as they are.
    /// </summary>
    public static EventResult Score(IReadOnlyList<EventRace> races, IReadOnlyList<CoursePoint> course,
        IReadOnlyList<ExportRead> reads)
    {
        ArgumentNullException.ThrowIfNull(races);
        ArgumentNullException.ThrowIfNull(course);
        ArgumentNullException.ThrowIfNull(reads);

        var scored = new List<ScoredRace>();
        // This is filled from every race before any is scored, so a chip entered only in a later
        // race is still known at an earlier race's finish.
        var known  = new HashSet<ulong>();
        // Keyed by device and record, so a read seen at several races' finishes counts once.
        // Unmatched counts reads, not chips.
        var strangers = new HashSet<(string Device, long Record)>();

        // Every chip any of the races has published.
        foreach (var race in races)
            foreach (var entrant in race.Field)
                foreach (ulong code in entrant.Chips) known.Add(code);

        foreach (var race in races)
        {
            var setup     = Course.Apply(race.Setup, course);
            // With no course, every race gets all the reads unfiltered, and Opens and Closes are
            // not applied.
            var crossings = course.Count > 0
                ? Course.Resolve(course, reads, race.Opens, race.Closes)
                : reads;

            scored.Add(new ScoredRace(race.RaceId, race.Name,
                LocalScorer.Score(race.Field, crossings, setup, race.Manual)));
            // This runs on the resolved crossings, whose TimingPoint is a point name, checked
            // against the applied setup's finish name.
            Strangers(crossings, setup, known, strangers);
        }

        return new EventResult(scored, scored.Count(r => r.Result.Problem is null),
            scored.Sum(r => r.Result.Finishers), scored.Sum(r => r.Result.Rows.Count), strangers.Count);
    }

    /// <summary>
    /// The reads of a race's own finish line, at or after its gun, that carry
    /// codes none of the event's races published, each noted once by device
    /// and record.
    ///
    /// A race with no gun or no finish point adds none.
    /// </summary>
    static void Strangers(IReadOnlyList<ExportRead> crossings, LocalRaceSetup setup,
        HashSet<ulong> known, HashSet<(string Device, long Record)> strangers)
    {
        if (setup.Gun is not { } gun || string.IsNullOrWhiteSpace(setup.FinishPoint)) return;

        foreach (var read in crossings)
        {
            // A read exactly at the gun counts.
            if (read.ReadTime < gun) continue;
            // A read without a timing point never matches.
            if (!string.Equals(read.TimingPoint?.Trim(), setup.FinishPoint.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
            // A code that does not pack is skipped rather than counted as a stranger.
            if (!ChipCode.TryPack(read.ChipCode, read.IsUhf, read.CodeBase, out ulong code)) continue;
            if (!known.Contains(code)) strangers.Add((read.DeviceMac, read.RecordNumber));
        }
    }
}
