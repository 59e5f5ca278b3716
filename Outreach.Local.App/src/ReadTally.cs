namespace Outreach.Local.App;

/// <summary>
/// A grid row's running read totals. The session's own counters start again at each connection,
/// so what earlier connections reached is kept in the base and the current one in live.
/// </summary>
internal sealed class ReadTally
{
    public long BaseReceived { get; set; }
    public long BaseStored { get; set; }
    public long BaseRepeated { get; set; }

    public long LiveReceived { get; set; }
    public long LiveStored { get; set; }
    public long LiveRepeated { get; set; }

    /// <summary>False until the row's reader has connected once; until then the row shows blanks.</summary>
    public bool EverConnected { get; set; }

    /// <summary>The last read as the Last read column shows it.</summary>
    public string? LastRead { get; set; }

    public long Received => BaseReceived + LiveReceived;
    public long Stored => BaseStored + LiveStored;
    public long Repeated => BaseRepeated + LiveRepeated;
}
