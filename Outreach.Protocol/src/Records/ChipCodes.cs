using System.Globalization;

namespace Outreach.Protocol.Records;

/// <summary>
/// Reading and writing chip codes — the two faces of a chip's code that the API gives
/// different forms of.
/// </summary>
public static class ChipCodes
{
    /// <remarks>
    /// An Echo ACTIVE code is six ASCII characters.
    /// </remarks>
    public const int EchoActiveLength = 6;

    /// <summary>Big-endian, byte by byte. Null if the code isn't six printable characters.</summary>
    public static ulong? PackEchoActive(string code)
    {
        // Null text, or any length but six, fails.
        if (code is not { Length: EchoActiveLength })
            return null;

        var packed = 0UL;

        foreach (var ch in code)
        {
            // Only printable ASCII, space through tilde, is accepted.
            if (ch is < ' ' or > '~')
                return null;

            // Example: "ABC123" packs to 0x414243313233.
            packed = packed << 8 | (byte)ch;
        }

        return packed;
    }

    /// <summary>
    /// Parses what someone typed. A decimal number for a Uhf chip, or a leading "0x"
    /// for either kind; an Echo ACTIVE code is six characters and has no other spelling.
    /// </summary>
    /// <remarks>
    /// Null means it won't fit that kind.
    /// </remarks>
    public static ulong? ParseWritten(string text, ChipCodeKind kind)
    {
        var value = (text ?? string.Empty).Trim();

        if (value.Length == 0)
            return null;

        // Largest value each kind holds: 0xFFFFFFFF for Uhf, 0xFFFFFFFFFFFF (48 bits) for Echo
        // ACTIVE.
        var largest = kind == ChipCodeKind.Uhf ? uint.MaxValue : (1UL << (ChipCodes.EchoActiveLength * 8)) - 1;

        if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            // Exact: registering 2^32+5 as chip 5 would be a mistake.
            return ulong.TryParse(value[2..], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var n) && n <= largest
                ? n
                : null;
        }

        // NumberStyles.None rejects signs, separators and inner spaces; an Echo ACTIVE code must
        // be its six characters.
        return kind == ChipCodeKind.Uhf
            ? ulong.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var number) && number <= largest
                ? number
                : null
            : ChipCodes.PackEchoActive(value);
    }
}
