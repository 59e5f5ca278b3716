namespace Outreach.Protocol.Records;

/// <summary>The outcome of decoding a device status frame.</summary>
public enum DeviceStatusDecodeStatus
{
    /// <summary>The frame decoded.</summary>
    Ok = 0,

    /// <summary>The bytes are no device status frame.</summary>
    NotADeviceStatusFrame = 1,

    /// <summary>The record length is not supported.</summary>
    UnsupportedRecordLength = 2,

    /// <summary>The frame is shorter than its record needs.</summary>
    FrameTooShort = 3,
}
