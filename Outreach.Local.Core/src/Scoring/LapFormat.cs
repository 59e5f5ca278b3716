namespace Outreach.Local.Core.Scoring;

/// <summary>Which lap columns the event uses, and what they mean.</summary>
public enum LapFormat
{
    /// <summary>One or two laps total, <c>Time1</c> is the whole race. The standard run.</summary>
    Standard = 0,

    /// <summary>An extended race whose finishers are separated by laps as well as time.</summary>
    LapsToCount = 1,

    /// <summary>An extended race whose finishers are separated by time as well as laps.</summary>
    LapsInTime = 2
}
