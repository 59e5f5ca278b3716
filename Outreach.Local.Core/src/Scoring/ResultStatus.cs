namespace Outreach.Local.Core.Scoring;

/// <summary>Whether a passing completed the race or ended it short.</summary>
public enum ResultStatus
{
    /// <summary>Covered the whole race.</summary>
    Finished = 0,

    /// <summary>Started the race and went missing before it finished.</summary>
    NoChip = 1,

    /// <summary>Did not finish.</summary>
    NoFinish = 2
}
