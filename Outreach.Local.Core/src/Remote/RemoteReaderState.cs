namespace Outreach.Local.Core.Remote;

/// <summary>What a remote reader reports it is doing.</summary>
public enum RemoteReaderState
{
    /// <summary>
    /// Unknown is -1, so default(RemoteReaderState) is Menu, not Unknown.
    /// </summary>
    Unknown = -1,
    Menu = 0,
    Initialising = 1,
    Reading = 2,
    Stopping = 3,
    NoComms = 4
}
