using System.Text;

namespace Outreach.Protocol.Local;

/// <summary>
/// Recognizes the per-line tag a dongle puts in front of each line it
/// restreams: <c>&lt;tag&gt;|&lt;payload&gt;</c>.
/// </summary>
public static class DongleTaggedLine
{
    private const byte Separator = (byte)'|';

    /// <summary>
    /// The tag device-status records carry, meant to be accepted by all
    /// software.
    /// </summary>
    public const string BroadcastTag = "*";

    private const int MacHexDigits = 12;
    private const int MaxTagLength = 24;

    /// <summary>
    /// Splits <c>&lt;tag&gt;|&lt;payload&gt;</c>. Returns <c>true</c> only
    /// when the bytes before the first <c>'|'</c> (searched within the first
    /// 24 bytes) are one of the two tag shapes the device sends — a 12-digit
    /// MAC written as hex, colons and dashes ignored, or the literal text
    /// <c>link</c> followed by one or more decimal digits.
    /// <paramref name="payload"/> is <paramref name="line"/> unchanged when
    /// this fails.
    /// </summary>
    public static bool TrySplit(ReadOnlySpan<byte> line, out string deviceKey, out ReadOnlySpan<byte> payload) =>
        TrySplit(line, out deviceKey, out _, out payload);

    /// <summary>
    /// Like the two-out-parameter overload, but also surfaces the raw text of
    /// a MAC tag exactly as the device sent it; empty for a <c>link</c>
    /// placeholder tag.
    /// </summary>
    public static bool TrySplit(ReadOnlySpan<byte> line, out string deviceKey, out string tag, out ReadOnlySpan<byte> payload)
    {
        deviceKey = string.Empty;
        tag = string.Empty;
        // On failure, payload is the whole line, so callers can treat it as untagged.
        payload = line;

        // Bounded scan — a line without a real tag bails out here instead of
        // scanning the whole buffer for a delimiter that isn't there.
        var searchLength = line.Length <= MaxTagLength ? line.Length : MaxTagLength;
        // A tag longer than 23 bytes cannot be found, since '|' must sit within the first 24
        // bytes.
        var separator = line[..searchLength].IndexOf(Separator);
        // Zero means the line starts with '|'. An empty tag is rejected the same way as no
        // separator.
        if (separator <= 0)
            return false;

        var candidateTag = line[..separator];
        if (TryParseMacTag(candidateTag, out deviceKey))
        {
            // The text keeps the colons or dashes exactly as sent, unlike the device key.
            tag = Encoding.ASCII.GetString(candidateTag);
            payload = line[(separator + 1)..];
            return true;
        }

        if (IsLinkPlaceholder(candidateTag))
        {
            // A link tag carries no device key, and the tag text stays empty.
            deviceKey = string.Empty;
            payload = line[(separator + 1)..];
            return true;
        }

        return false;
    }

    /// <summary>
    /// The line the dongle sends on power-up or reset (<c>DONGLE
    /// &lt;mac&gt;</c>), sent untagged.
    /// </summary>
    public static bool IsDongleBanner(ReadOnlySpan<byte> line) =>
        LocalChipReadParser.TrimTerminator(line).StartsWith("DONGLE "u8);

    /// <summary>
    /// A tag written as the unit's full MAC — exactly 12 hex digits, ASCII
    /// colons and dashes ignored. The device key is the last 6 hex digits,
    /// uppercased.
    /// </summary>
    internal static bool TryParseMacTag(ReadOnlySpan<byte> tag, out string deviceKey)
    {
        deviceKey = string.Empty;
        Span<char> hex = stackalloc char[MacHexDigits];
        var count = 0;
        foreach (var b in tag)
        {
            if (b is (byte)':' or (byte)'-')
                continue;
            // Stops at the 13th hex digit, so an overlong tag fails early instead of overrunning
            // the 12-char buffer.
            if (!Uri.IsHexDigit((char)b) || count == MacHexDigits)
                return false;
            hex[count++] = char.ToUpperInvariant((char)b);
        }

        if (count != MacHexDigits)
            return false;

        // Only the low 24 bits: "00:1A:2B:3C:4D:5E" gives the key "3C4D5E". This matches the
        // six-digit form of DeviceStatus.FormatDeviceMac.
        deviceKey = hex[^6..].ToString();
        return true;
    }

    /// <summary>
    /// A placeholder tag: the literal text <c>link</c> followed by one or
    /// more decimal digits.
    /// </summary>
    private static bool IsLinkPlaceholder(ReadOnlySpan<byte> tag)
    {
        // Plain "link" with no digits is refused. The match is case-sensitive.
        if (!tag.StartsWith("link"u8) || tag.Length == 4)
            return false;

        foreach (var b in tag[4..])
        {
            if (b is < (byte)'0' or > (byte)'9')
                return false;
        }

        return true;
    }
}
