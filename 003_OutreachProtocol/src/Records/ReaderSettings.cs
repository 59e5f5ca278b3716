using System.Buffers.Binary;

namespace Outreach.Protocol.Records;

/// <remarks>
/// A reader's current settings.
/// </remarks>
public readonly record struct ReaderSettings
{
    /// <summary>
    /// Plain settings holder; no decoding of these fields is shown here.
    /// </summary>
    public short Antenna1 { get; init; }

    public short Antenna2 { get; init; }

    public short Antenna3 { get; init; }

    public short Antenna4 { get; init; }

    public short Power { get; init; }

    public short Mode { get; init; }

    public bool Antenna4IsBackup { get; init; }

    public uint ChipReadCount { get; init; }
}
