namespace Outreach.Local.Core;

/// <summary>
/// The ports a reader board listens on, and the cap on how many sessions one board allows at once.
/// </summary>
public static class ReaderEndpoints
{
    /// <summary>
    /// These are fixed ports, and every board is reached on the same numbers. The data port can be
    /// set, so a run on one machine reaches stand-in boxes on a port of its own.
    /// </summary>
    public static int DataPort { get; set; } = 23;
    public const int ResetPort = 8001;
    public const int DiscoveryPort = 2000;

    /// <summary>
    /// A single board allows at most three clients at once.
    /// </summary>
    public const int MaxConnectionsPerReader = 3;
}
