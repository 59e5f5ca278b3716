using Outreach.Local.Core.Export;

namespace Outreach.Local.Core.Scoring;

/// <summary>
/// The board's course applied to a setup's timing roles.
///
/// The course names the points in order.  Each point's boxes are
/// device + reader + antenna, which is a physical place.  This turns a
/// course into a setup, and the reads of a window into the reads that
/// are countable.
/// </summary>
public static class Course
{
    public const string FinishKind = "finish";
    public const string SplitKind  = "split";
    public const string LapKind    = "lap";
    public const string SpotterKind = "spotter";

    /// <summary>
    /// Role the board gives a box that the window counts with.  Only a point
    /// with a counting box is timing.
    /// </summary>
    public const string Counts = "counts";

    static bool Counting(CourseBox box) => string.Equals(box.Role, Counts, StringComparison.OrdinalIgnoreCase);

    /// <summary>The course's finish, whichever point carries it.</summary>
    public static CoursePoint? Finish(IReadOnlyList<CoursePoint> course)
    {
        ArgumentNullException.ThrowIfNull(course);
        return course.FirstOrDefault(p => string.Equals(p.Kind, FinishKind, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The setup the course defines, over the saved setup's timing fields.
    ///
    /// The course is canonical while it has points: its first finish, split
    /// and lap points name the setup's points, and the lap point's minimum
    /// gap becomes the lap gap.  What the course does not define is left as
    /// it was.  An empty course leaves the saved setup unchanged.
    /// </summary>
    public static LocalRaceSetup Apply(LocalRaceSetup saved, IReadOnlyList<CoursePoint> course)
    {
        ArgumentNullException.ThrowIfNull(saved);
        ArgumentNullException.ThrowIfNull(course);
        // An empty course returns the saved instance itself, not a copy.
        if (course.Count == 0) return saved;

        CoursePoint? finish = Finish(course);
        CoursePoint? split  = course.FirstOrDefault(p => string.Equals(p.Kind, SplitKind,  StringComparison.OrdinalIgnoreCase));
        CoursePoint? lap    = course.FirstOrDefault(p => string.Equals(p.Kind, LapKind, StringComparison.OrdinalIgnoreCase));

        // Only the first point of each kind is used, so a later finish, split or lap point does
        // not change the setup.
        return saved with
        {
            FinishPoint = finish?.Name ?? saved.FinishPoint,
            SplitPoint  = split?.Name  ?? saved.SplitPoint,
            LapPoint    = lap?.Name    ?? saved.LapPoint,
            LapGap      = lap is not null
                            ? TimeSpan.FromSeconds(lap.MinGapSeconds)
                            : saved.LapGap
        };
    }

    /// <summary>
    /// The reads the course's points turn a window's reads into.
    ///
    /// Only points that are not spotters and have a counting box take part.
    /// Each read inside the window is grouped under every such point one of
    /// whose counting boxes hears it, keyed by point and chip.  Within a
    /// group the reads are ordered by time and split into entries: a read
    /// more than the point's minimum gap after the previous one starts a new
    /// entry.  The reads of the entries that fall in the point's visit range
    /// are returned, relabelled with the point's name.
    /// </summary>
    public static IReadOnlyList<ExportRead> Resolve(IReadOnlyList<CoursePoint> course, IReadOnlyList<ExportRead> reads,
        DateTime? from = null, DateTime? to = null)
    {
        ArgumentNullException.ThrowIfNull(course);
        ArgumentNullException.ThrowIfNull(reads);

        var counting = course.Where(p => !string.Equals(p.Kind, SpotterKind, StringComparison.OrdinalIgnoreCase)
                                       && p.Boxes.Any(Counting)).ToList();
        // A course with points but none counting yields no reads at all, not the raw reads.
        if (counting.Count == 0) return Array.Empty<ExportRead>();

        // The visits each point's reads may be counted as.
        var visits = VisitRanges(counting);

        // The reads of each (point, chip). The key is the point and never the
        // box: two antennae of one point hearing the same tag read one point.
        var seen  = new Dictionary<(long Point, string Code, bool Uhf), List<ExportRead>>();
        foreach (var read in reads)
        {
            // Both window ends are inclusive, so a read exactly at from or to is kept. A null
            // bound leaves that side open.
            if (from is { } f && read.ReadTime < f) continue;
            if (to   is { } t && read.ReadTime > t) continue;

            // A read heard by counting boxes of several points is added under each of them, so it
            // can count once per point.
            foreach (var point in counting)
                if (point.Boxes.Any(box => Counting(box) && Hears(box, read)))
                {
                    // IsUhf is part of the key, so the same code read on both kinds of chip makes
                    // two readings.
                    var key = (point.PointId, read.ChipCode, read.IsUhf);
                    if (!seen.TryGetValue(key, out var pointReads)) { pointReads = new(); seen[key] = pointReads; }
                    pointReads.Add(read);
                }
        }

        // Number the entries each point read for a chip. A read whose entry is
        // below the point's first visit, or at or past the next point's, is
        // dropped.
        var result = new List<ExportRead>();
        // The result is grouped by point and chip, not ordered by time across groups.
        foreach (var ((pointId, _, _), pointReads) in seen)
        {
            var (first, next) = visits[pointId];
            var point = counting.First(p => p.PointId == pointId);
            // With a 30 s gap, reads at 0, 20 and 55 s give entries 1, 1 and 2. A read exactly 30
            // s after the previous one stays in the same entry.
            var gap   = TimeSpan.FromSeconds(point.MinGapSeconds);
            int entry = 0;
            DateTime? lastCrossing = null;
            foreach (var read in pointReads.OrderBy(r => r.ReadTime))
            {
                // Entries, not reads: a read within the gap of the previous
                // one belongs to the same entry.
                if (lastCrossing is not { } last || read.ReadTime - last > gap) entry++;
                // This is updated on every read, kept or skipped, so the gap runs from the last
                // read and not from the entry's first. Reads every 20 s under a 30 s gap form one
                // entry however long they go on.
                lastCrossing = read.ReadTime;
                // With visit range (2, 4), entries 2 and 3 are kept, and entry 1 and entries 4
                // onward are dropped.
                if (entry < first) continue;
                if (next is { } after && entry >= after) continue;
                result.Add(read with { TimingPoint = point.Name });
            }
        }

        return result;
    }

    /// <summary>
    /// Whether a box hears a read.  The device must match, and a stated antenna
    /// must be the read's own (its Loop).  A read carries no reader number, so
    /// the box's reader is not compared.
    /// </summary>
    static bool Hears(CourseBox box, ExportRead read)
    {
        bool sameDevice = string.Equals(box.DeviceMac.Trim(), read.DeviceMac.Trim(), StringComparison.OrdinalIgnoreCase);
        return sameDevice && (box.AntennaNo is null || box.AntennaNo == read.Loop);
    }

    /// <summary>
    /// The visit span each point's reads are counted in.
    ///
    /// Points are grouped by the signature of their counting boxes, and each
    /// group is ordered by <c>SortOrder</c>, then by id.  A point's first
    /// visit is its <c>VisitNo</c>, or otherwise its 1-based position in its
    /// group; its span ends before the next point's first visit, and the last
    /// point's span is open.
    /// </summary>
    static Dictionary<long, (int First, int? Next)> VisitRanges(IReadOnlyList<CoursePoint> counting)
    {
        var ranges = new Dictionary<long, (int, int?)>();

        // Points with the same counting boxes are successive visits of one place. Points with
        // other boxes number their visits separately.
        foreach (var group in counting.GroupBy(Signature))
        {
            var points  = group.OrderBy(p => p.SortOrder).ThenBy(p => p.PointId).ToList();
            // Three points sharing boxes with no VisitNo get ranges (1, 2), (2, 3) and (3, open).
            var visits  = points.Select((p, index) => p.VisitNo ?? index + 1).ToList();

            for (int i = 0; i < points.Count; i++)
            {
                // The span ends at the next point's first visit as given, so a next VisitNo not
                // above this point's leaves it no entries.
                int? next = i + 1 < points.Count ? visits[i + 1] : null;
                ranges[points[i].PointId] = (visits[i], next);
            }
        }

        return ranges;
    }

    /// <summary>"dev:rdno:ant" of a point's counting boxes, ordinally sorted.</summary>
    static string Signature(CoursePoint point) =>
        string.Join(",", point.Boxes.Where(Counting)
            .Select(b => $"{b.DeviceMac.ToUpperInvariant()}:{b.ReaderNo ?? -1}:{b.AntennaNo ?? -1}")
            .OrderBy(s => s, StringComparer.Ordinal));
}
