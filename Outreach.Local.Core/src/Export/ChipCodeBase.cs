namespace Outreach.Local.Core.Export;

/// <summary>How a chip code is written out.</summary>
public enum ChipCodeBase
{
    /// <summary>
    /// Hex is zero, so an unset code base writes chip codes as hex.
    /// </summary>
    Hex = 0,
    Decimal = 1,
    Ascii = 2
}
