namespace Outreach.Protocol.Local;

/// <summary>The kinds of message the local port carries.</summary>
public enum LocalMessageKind : byte
{
    /// <summary>No message.</summary>
    None = 0,

    /// <summary>A text line.</summary>
    TextLine = 1,

    /// <summary>A device status frame.</summary>
    DeviceStatus = 2,

    /// <summary>A chip-read frame.</summary>
    ChipReadFrame = 3,
}
