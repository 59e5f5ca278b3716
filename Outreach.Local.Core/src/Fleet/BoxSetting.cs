namespace Outreach.Local.Core.Fleet;

/// <summary>
/// How a setting gets written.
/// </summary>
public enum BoxSettingRoute
{
    /// <summary>
    /// ReadOnly is zero, so an unset route never writes. SettingsBlock is 1 and Direct is 2.
    /// </summary>
    ReadOnly = 0,

    /// <summary>The settings block.</summary>
    SettingsBlock,

    /// <summary>
    /// Per-parameter.
    /// </summary>
    Direct
}

/// <summary>
/// What sort of thing a setting holds.
/// </summary>
public enum BoxSettingKind
{
    /// <summary>
    /// The unnumbered members continue from Word, so Switch is 2 and the rest run through to String
    /// at 5.
    /// </summary>
    Byte = 0,
    Word = 1,

    /// <summary>A value encoding a bool.</summary>
    Switch,

    Address,

    Text,

    String
}
