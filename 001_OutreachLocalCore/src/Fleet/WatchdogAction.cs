namespace Outreach.Local.Core.Fleet;

/// <summary>
/// What to do when a slot stops reporting.
/// </summary>
public enum WatchdogAction
{
    /// <summary>
    /// SwitchOff is implicitly zero, so an unset action switches the slot off.
    /// </summary>
    SwitchOff,

    Alarm,

    Reconnect,

    Recover
}
