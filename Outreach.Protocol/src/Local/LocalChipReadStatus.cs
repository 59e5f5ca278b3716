namespace Outreach.Protocol.Local;

/// <summary>The outcome of parsing one local chip-read line.</summary>
public enum LocalChipReadStatus
{
    /// <summary>The line parsed.</summary>
    Ok = 0,

    /// <summary>The line was empty.</summary>
    EmptyLine = 1,

    /// <summary>The line had the wrong number of fields.</summary>
    WrongFieldCount = 2,

    /// <summary>A field did not parse.</summary>
    MalformedField = 3,
}
