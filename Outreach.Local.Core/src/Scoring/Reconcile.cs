namespace Outreach.Local.Core.Scoring;

/// <summary>
/// One runner-level difference between the two scorings. A null race number means the row
/// never got one.
/// </summary>
public sealed record Disagreement(int? RaceNumber, string? Name, string Why);

/// <summary>
/// Settled never compares LocalFinishers with CloudFinishers, so a report can be settled while the
/// two counts differ or CloudFinishers is null.
/// </summary>
public sealed record ReconcileReport(
    long ReadsOutstanding,
    int UnknownToCloud,
    int LocalFinishers,
    int? CloudFinishers,
    IReadOnlyList<Disagreement> Disagreements,
    string? Problem)
{
    /// <summary>
    /// True when there is nothing left to decide. Requires Problem to be null too.
    /// </summary>
    public bool Settled => Problem is null && ReadsOutstanding == 0 && UnknownToCloud == 0 && Disagreements.Count == 0;
}
