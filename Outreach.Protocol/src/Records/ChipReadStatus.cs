namespace Outreach.Protocol.Records;

/// <summary>The outcome of decoding a chip-read frame.</summary>
public enum ChipReadStatus
{
    /// <summary>The frame decoded.</summary>
    Ok = 0,

    /// <summary>The bytes are no chip-read frame.</summary>
    NotAChipReadFrame = 1,

    /// <summary>The record length is not supported.</summary>
    UnsupportedRecordLength = 2,

    /// <summary>The frame is shorter than its record needs.</summary>
    FrameTooShort = 3,
}
