namespace Outreach.Protocol.Local;

/// <summary>Which firmware flavour a reader runs.</summary>
public enum ReaderFirmware
{
    /// <summary>Not yet known.</summary>
    Unknown = 0,

    /// <summary>Echo firmware.</summary>
    Echo = 1,

    /// <summary>Legacy firmware.</summary>
    Legacy = 2,
}
