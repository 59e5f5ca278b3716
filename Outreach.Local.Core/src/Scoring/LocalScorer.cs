using Outreach.Local.Core.Chips;
using Outreach.Local.Core.Export;

namespace Outreach.Local.Core.Scoring;

/// <summary>
/// Times a race from decoded chip reads. Each read's chip code is packed and matched to the entrant
/// who carries that chip. The read's moment and timing point decide whether it counts as a finish,
/// a split or a lap crossing.
/// </summary>
public static class LocalScorer
{
    /// <param name="field">Everyone on the start, including those whose chip has never been read.</param>
    /// <param name="reads">The reading that scores, normally every read in its decode.</param>
    /// <param name="setup">The race as it is being scored.</param>
    /// <param name="manual">Hand-entered times. A finish or split applies only where no read has set one.</param>
    /// <remarks>
    /// The gun and the manual times are read against <see cref="ExportRead.ReadTime"/>, so a read or
    /// manual time before the gun is not kept.
    /// </remarks>
    public static LocalResult Score(
        IReadOnlyList<ScoringEntrant> field,
        IReadOnlyList<ExportRead> reads,
        LocalRaceSetup setup,
        IReadOnlyList<ManualTime>? manual = null)
    {
        ArgumentNullException.ThrowIfNull(field);
        ArgumentNullException.ThrowIfNull(reads);
        ArgumentNullException.ThrowIfNull(setup);

        // Without a gun or a finish, the result lists no one, not even unfinished entrants.
        if (setup.Gun is not { } gun)
            return new LocalResult([], 0, 0, "No gun has been set for this race, so nothing can be timed.");
        if (string.IsNullOrWhiteSpace(setup.FinishPoint))
            return new LocalResult([], 0, 0, "No finish has been named, so nothing can be scored.");

        // A chip listed under two entrants goes to whichever comes later in the field.
        var byChip = new Dictionary<ulong, ScoringEntrant>();
        foreach (var entrant in field)
            foreach (var chip in entrant.Chips)
                byChip[chip] = entrant;

        var finish = new Dictionary<long, DateTime>();
        var split = new Dictionary<long, DateTime>();
        var crossings = new Dictionary<long, List<DateTime>>();
        var unregistered = 0;

        foreach (var read in reads)
        {
            // A read before the gun is not part of the race.
            if (read.ReadTime < gun) continue;
            var isFinish = Same(read.TimingPoint, setup.FinishPoint);
            var isSplit = setup.SplitPoint is not null && Same(read.TimingPoint, setup.SplitPoint);
            var isLap = setup.LapPoint is not null && Same(read.TimingPoint, setup.LapPoint);
            if (!isFinish && !isSplit && !isLap) continue;
            // A code that cannot be packed is dropped without being counted as unregistered.
            if (!ChipCode.TryPack(read.ChipCode, read.IsUhf, read.CodeBase, out var chip)) continue;

            // Reads are counted, not chips, so one unknown chip read twice at the finish adds two.
            if (!byChip.TryGetValue(chip, out var entrant))
            {
                // Only an unknown chip at the finish is counted as unregistered.
                if (isFinish) unregistered++;
                continue;
            }

            if (isLap)
            {
                // Every read at the lap point is kept as a crossing. Where the lap point is also the
                // finish or the split, the read goes on to be recorded there too.
                if (!crossings.TryGetValue(entrant.EntrantId, out var list))
                {
                    list = [];
                    crossings[entrant.EntrantId] = list;
                }
                list.Add(read.ReadTime);
                if (!isFinish && !isSplit) continue;
            }

            // A point named as both finish and split records the read as a finish only. Of several
            // reads, the earliest is kept.
            var into = isFinish ? finish : split;
            if (!into.TryGetValue(entrant.EntrantId, out var earlier) || read.ReadTime < earlier)
                into[entrant.EntrantId] = read.ReadTime;
        }

        // Hand-entered times are matched by race number. A finish or split fills only what the reads
        // left empty; a lap time is added to the entrant's crossings.
        var manuallyScored = new HashSet<long>();
        if (manual is { Count: > 0 })
        {
            // Where two entrants share a race number, the later one in the field takes the manual
            // times.
            var byNumber = new Dictionary<int, ScoringEntrant>();
            foreach (var entrant in field)
                if (entrant.RaceNumber is { } number)
                    byNumber[number] = entrant;

            foreach (var time in manual)
            {
                if (time.RaceId != setup.RaceId) continue;
                if (time.At < gun)
                    continue;
                if (!byNumber.TryGetValue(time.RaceNumber, out var entrant)) continue;

                var applied = false;
                // TryAdd keeps any time a read already set. Unlike a read, a manual time at a
                // point named as both finish and split fills both.
                if (Same(time.TimingPoint, setup.FinishPoint) && finish.TryAdd(entrant.EntrantId, time.At))
                    applied = true;
                if (setup.SplitPoint is not null && Same(time.TimingPoint, setup.SplitPoint)
                    && split.TryAdd(entrant.EntrantId, time.At))
                    applied = true;
                if (setup.LapPoint is not null && Same(time.TimingPoint, setup.LapPoint))
                {
                    if (!crossings.TryGetValue(entrant.EntrantId, out var list))
                        crossings[entrant.EntrantId] = list = [];
                    list.Add(time.At);
                    applied = true;
                }
                // An entrant is marked as manually scored even when the only manual time applied
                // was a lap.
                if (applied) manuallyScored.Add(entrant.EntrantId);
            }
        }

        var gate = setup.Gate;

        // Under LapsInTime the duration after the gun caps the window: a crossing after it counts for nothing.
        DateTime? cutoff = setup.Format == LapFormat.LapsInTime && setup.Duration is { } cap ? gun + cap : null;

        var tally = new Dictionary<long, (int Laps, DateTime At)>();
        foreach (var (id, list) in crossings)
        {
            // Manual times are appended after the reads, and reads need not arrive in order, so
            // the crossings are sorted before the gate is applied.
            list.Sort();
            var laps = 0;
            DateTime at = default;
            DateTime? previous = null;
            foreach (var moment in list)
            {
                // A crossing counts as a lap only once the gate has passed since the crossing before it.
                var isNewLap = previous is null || moment - previous.Value > gate;
                previous = moment;
                if (isNewLap)
                {
                    // A crossing exactly at the cutoff still counts. Later ones are skipped rather
                    // than ending the loop, but they still move previous on.
                    if (cutoff is { } closed && moment > closed) continue;

                    laps++;
                    at = moment;
                    // Stopping here makes the finish the moment the required lap was done. A null
                    // LapCount never stops the count.
                    if (setup.Format == LapFormat.LapsToCount && laps >= setup.LapCount) break;
                }
            }
            tally[id] = (laps, at);
        }

        var rows = new List<LocalResultRow>();
        foreach (var entrant in field)
        {
            // An entrant with no crossings reads as zero laps.
            tally.TryGetValue(entrant.EntrantId, out var tallied);
            // Under LapsToCount with no LapCount set, nobody can complete. Under LapsInTime one
            // lap is enough, and the time is that of the last lap counted.
            var (completed, at) = setup.Format switch
            {
                LapFormat.LapsToCount => (tallied.Laps >= (setup.LapCount ?? int.MaxValue), tallied.At),
                LapFormat.LapsInTime => (tallied.Laps > 0, tallied.At),
                _ => (finish.TryGetValue(entrant.EntrantId, out var reached), reached),
            };
            // A split time is given even to an entrant who did not finish. An entrant with no
            // chips is NoChip; any other entrant without a finish is NoFinish.
            rows.Add(new LocalResultRow(
                Entrant: entrant,
                Elapsed: completed ? at - gun : null,
                Split: split.TryGetValue(entrant.EntrantId, out var onSplit) ? onSplit - gun : null,
                FinishAt: completed ? at : null,
                Status: completed ? ResultStatus.Finished : entrant.Chips.Count == 0 ? ResultStatus.NoChip : ResultStatus.NoFinish,
                Position: null,
                CategoryPosition: null,
                Laps: tallied.Laps,
                GenderPosition: null,
                Manual: manuallyScored.Contains(entrant.EntrantId)));
        }

        // Under laps in a window the chip that has done the most laps by the time the window closes
        // leads, and elapsed time only breaks a tie. Under every other format elapsed time alone decides.
        var ranked = (setup.Format == LapFormat.LapsInTime
                ? rows.Where(r => r.Elapsed is not null).OrderByDescending(r => r.Laps).ThenBy(r => r.Elapsed!.Value)
                : rows.Where(r => r.Elapsed is not null).OrderBy(r => r.Elapsed!.Value))
            .Select((r, i) => r with { Position = i + 1 })
            .ToList();

        // Where laps are counted, each entrant's gap to the leader is given in laps.
        if (setup.LapPoint is not null && ranked.Count > 0)
        {
            // Only ranked rows get LapsDown. Under LapsToCount, laps are capped at the count, so
            // every ranked row is level.
            var lead = ranked.Max(r => r.Laps);
            ranked = ranked.Select(r => r with { LapsDown = lead - r.Laps }).ToList();
        }

        // Category places are numbered first and gender places after, each following the overall
        // order. Labels are trimmed and compared ignoring case.
        ranked = Rank(Rank(ranked, r => Class(r), (r, n) => r with { CategoryPosition = n }),
            r => r.Entrant.Gender, (r, n) => r with { GenderPosition = n });

        // Entrants without a race number sort after all numbered ones, then by name.
        var unfinished = rows.Where(r => r.Elapsed is null)
            .OrderBy(r => r.Entrant.RaceNumber ?? int.MaxValue).ThenBy(r => r.Entrant.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return new LocalResult([.. ranked, .. unfinished], ranked.Count, unregistered, null);
    }

    /// <summary>
    /// Numbers a result list by group, keeping its order. An entrant with no group is left
    /// unplaced, since it belongs to no group.
    /// </summary>
    private static List<LocalResultRow> Rank(IEnumerable<LocalResultRow> rows,
        Func<LocalResultRow, string> group, Func<LocalResultRow, int, LocalResultRow> place)
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var ranked = new List<LocalResultRow>();
        foreach (var row in rows)
        {
            var label = group(row);
            // The row passes through with its group position left as it was.
            if (string.IsNullOrWhiteSpace(label))
            {
                ranked.Add(row);
                continue;
            }
            var key = label.Trim();
            counts[key] = counts.TryGetValue(key, out var count) ? count + 1 : 1;
            ranked.Add(place(row, counts[key]));
        }
        return ranked;
    }

    /// <summary>The class an entrant is ranked in: its category.</summary>
    private static string? Class(LocalResultRow row) => row.Entrant.Category;

    /// <summary>
    /// A null on either side never matches, so an unset split or lap point matches nothing.
    /// </summary>
    private static bool Same(string? a, string? b) => a is not null && b is not null
        && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// What the race was, as read off it: the race's own setup for scoring.
/// </summary>
public sealed record LocalRaceSetup(
    long RaceId,
    DateTime? Gun,
    string FinishPoint,
    string? SplitPoint,
    LapFormat Format = LapFormat.Standard,
    string? LapPoint = null,
    int? LapCount = null,
    TimeSpan? Duration = null,
    TimeSpan? LapGap = null)
{
    /// <summary>How long has to go by between two reads for the second of them to be a lap.</summary>
    public TimeSpan Gate => LapGap ?? TimeSpan.FromSeconds(120);
}
