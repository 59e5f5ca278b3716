namespace Outreach.Local.Core.Fleet;

/// <summary>
/// The verdict on a slot change.
/// </summary>
public enum SlotConfigurationResult
{
    /// <summary>
    /// Ok is zero, so a default result reads as success.
    /// </summary>
    Ok = 0,

    NoSuchSlot,

    DuplicateAddress,

    DuplicateDevice,

    /// <summary>The slot has been handed to a reader.</summary>
    SlotIsConnected
}
