namespace Outreach.Local.Core.Remote;

/// <summary>Which kind of transponder a remote reader is set up for.</summary>
public enum RemoteTransponderMode
{
    /// <summary>
    /// Unknown is -1, so default(RemoteTransponderMode) is Uhf, not Unknown.
    /// </summary>
    Unknown = -1,
    Uhf = 0,
    Active = 1
}
