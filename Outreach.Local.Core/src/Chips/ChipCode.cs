namespace Outreach.Local.Core.Chips;

using System.Globalization;
using Outreach.Local.Core.Export;

/// <summary>
/// Turns a tag's code text into a single unsigned integer.
/// </summary>
public static class ChipCode
{
    public const int ActiveLength = 6;

    /// <param name="text">The tag's code text as the reader reported it.</param>
    /// <param name="isUhf">When false, each character is taken as one raw byte and packed most
    /// significant first.</param>
    /// <param name="codeBase">The base of UHF code text; only hex and decimal are accepted,
    /// anything else (including null) fails.</param>
    public static bool TryPack(string text, bool isUhf, ChipCodeBase? codeBase, out ulong code)
    {
        code = 0;
        if (string.IsNullOrEmpty(text)) return false;

        if (!isUhf)
        {
            // Each character is one raw byte; anything beyond Latin-1 fails.
            foreach (var ch in text)
            {
                if (ch > 0xFF) return false;
                // Packs big-endian: "AB" gives 0x4142. Past eight characters, the earliest bytes
                // shift out of the 64 bits.
                code = (code << 8) | (byte)ch;
            }

            return true;
        }

        return codeBase switch
        {
            ChipCodeBase.Hex => ulong.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code),
            ChipCodeBase.Decimal => ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out code),
            _ => false
        };
    }

    /// <summary>True for a text that is not blank and not made of ASCII digits only.</summary>
    public static bool LooksActive(string text) =>
        !string.IsNullOrWhiteSpace(text) && text.Any(ch => !char.IsAsciiDigit(ch));
}
