namespace Outreach.Protocol.Records;

/// <summary>How a chip code is encoded.</summary>
public enum ChipCodeKind : byte
{
    /// <summary>A UHF transponder code.</summary>
    Uhf = 0,

    /// <summary>An Echo active transponder code.</summary>
    EchoActive = 1,
}
