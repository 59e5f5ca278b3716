namespace Outreach.Local.Core.Scoring;

/// <summary>A single entrant as the scoring side sees it — name, registered chips, numbers.</summary>
/// <param name="EntrantId">The entrant's database id.</param>
/// <param name="RaceNumber">The bib; null when this race does not use them.</param>
/// <param name="Chips">Every chip registered to the rider.</param>
public sealed record ScoringEntrant(
    long EntrantId,
    int? RaceNumber,
    string Name,
    string Club,
    string Category,
    IReadOnlyList<ulong> Chips,
    string? Gender = null);

/// <summary>One line of the final result, named for what the rider is shown.</summary>
/// <param name="Position">Where they finished.</param>
/// <param name="Elapsed">Gun to finish.</param>
/// <param name="Status">The rider's state in the result.</param>
/// <param name="CategoryPosition">Of the same category as this rider.</param>
/// <param name="GenderPosition">Among riders of the same gender.</param>
/// <param name="Laps">Start/finish crossings counted.</param>
/// <param name="LapsDown">How many laps behind the winner this rider finished.</param>
public sealed record LocalResultRow(
    int? Position,
    ScoringEntrant Entrant,
    TimeSpan? Elapsed,
    TimeSpan? Split,
    DateTime? FinishAt,
    ResultStatus Status,
    int? CategoryPosition = null,
    int? GenderPosition = null,
    int Laps = 0,
    int? LapsDown = null,
    bool Manual = false);

/// <summary>A recorded time typed in by someone at the timing point, not read from a transponder.</summary>
/// <param name="At">The time that was entered.</param>
/// <param name="PushedUtc">When the time was pushed; null until then.</param>
public sealed record ManualTime(
    long RaceId,
    int RaceNumber,
    string TimingPoint,
    DateTime At,
    DateTimeOffset EnteredUtc,
    string? Note = null)
{
    /// <summary>
    /// Not a constructor parameter, so it stays 0 unless set by an initializer or a with
    /// expression, and Deconstruct leaves it out. Record equality still compares it, so entries
    /// that differ only in id are unequal.
    /// </summary>
    public long Id { get; init; }
    /// <summary>
    /// Being init-only, marking a time pushed takes a with copy. The original keeps its null, and
    /// the two no longer compare equal.
    /// </summary>
    public DateTimeOffset? PushedUtc { get; init; }
}

/// <summary>The computed result for a race.</summary>
public sealed record LocalResult(
    IReadOnlyList<LocalResultRow> Rows,
    int Finishers,
    int Unmatched,
    string? Problem);
