namespace Outreach.Local.Core;

/// <summary>
/// Which reader controller family a session is being offered to.
/// </summary>
public enum BoxFamily
{
    /// <summary>
    /// Unknown is zero, so an uninitialised BoxFamily reads as Unknown.
    /// </summary>
    Unknown = 0,

    Echo = 1,

    Ultra = 2,

    Joey = 3
}
