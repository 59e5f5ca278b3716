/*
 * Interprets settings replies, which are lines starting with 'U' followed by a one-byte setting
 * code and an ASCII value. Helpers convert such values to integers or four-part dotted addresses.
 * IdentifyFirmware classifies the reader from the codes seen: any code from 12 to 27 means Legacy,
 * a non-empty set without one means Echo, and an empty set means Unknown.
 */
using System.Globalization;

namespace Outreach.Protocol.Local;

public static class LocalSettingsParser
{
    public const byte FirstReaderCode = 12;
    public const byte LastReaderCode = 27;
    public const byte GpsCoordsCode = 50;

    /// <summary>
    /// Requires at least the 'U', the code byte and one more byte.
    /// </summary>
    public static bool IsSettingLine(ReadOnlySpan<byte> line)
        => line.Length >= 3 && line[0] == LocalCommand.GetSettings;

    public static bool TryParseSetting(ReadOnlySpan<byte> line, out byte code, out string value)
    {
        code = 0;
        value = string.Empty;
        if (!IsSettingLine(line)) return false;

        // The code is the raw byte, not a digit, so code 12 arrives as byte 0x0C.
        code = line[1];
        var payload = line[2..];
        while (payload.Length > 0 && payload[^1] is (byte)'\n' or (byte)'\r') payload = payload[..^1];
        value = System.Text.Encoding.ASCII.GetString(payload);
        return true;
    }

    public static ReaderFirmware IdentifyFirmware(IReadOnlyCollection<byte> codes)
    {
        ArgumentNullException.ThrowIfNull(codes);
        if (codes.Count == 0) return ReaderFirmware.Unknown;
        foreach (byte code in codes)
            if (code is >= FirstReaderCode and <= LastReaderCode) return ReaderFirmware.Legacy;
        return ReaderFirmware.Echo;
    }

    /// <summary>
    /// NumberStyles.Integer allows surrounding whitespace and a leading sign, and any other text
    /// gives null.
    /// </summary>
    public static int? AsNumber(string value)
        => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number) ? number : null;

    public static byte[]? AsAddress(string value)
    {
        var parts = value.Split('.');
        if (parts.Length != 4) return null;
        var result = new byte[4];
        for (int i = 0; i < 4; i++)
            if (!byte.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out result[i]))
                return null;
        return result;
    }
}
