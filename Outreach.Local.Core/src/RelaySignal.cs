namespace Outreach.Local.Core;

/// <summary>
/// What one board in a relay pair reports about the link to the other.
/// </summary>
public enum RelaySignal
{
    /// <summary>
    /// None is zero, so an uninitialised RelaySignal reads as None.
    /// </summary>
    None = 0,
    Good = 1,
    Marginal = 2,
    NearLimit = 3
}

/// <summary>
/// Which role a relayed board takes.
/// </summary>
public enum RelayRole
{
    None = 0,
    Master = 1,
    Slave = 2
}
