namespace Outreach.Local.Core.Remote;

/// <summary>
/// One chip read as a remote feed holds it, under the feed's own incrementing <paramref name="Key"/>.
/// </summary>
/// <param name="ReadClock">The box's own clock at the read.</param>
/// <param name="SourceFile">The file the row was loaded from, where the feed keeps one.</param>
public sealed record RemoteChipRow(
    long Key,
    string DeviceMac,
    string ChipCode,
    DateTime ReadClock,
    string? SourceFile,
    string? DeviceName,
    int ReaderNo,
    int AntennaNo);
