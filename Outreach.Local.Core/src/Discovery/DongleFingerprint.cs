namespace Outreach.Local.Core.Discovery;

using System.Buffers.Text;
using Outreach.Protocol.Local;

public static class DongleFingerprint
{
    public static readonly TimeSpan ListenWindow = TimeSpan.FromSeconds(5);
    public const int MaxBattery = 100;

    /// <summary>
    /// Returns the first "V=" reading that ends in a newline and lies in 0..MaxBattery. Later
    /// readings are not checked. A reading still waiting for its newline is never matched, so a
    /// half-received line cannot give a cut-off number.
    /// </summary>
    public static bool TryFind(ReadOnlySpan<byte> buffer, out int percent)
    {
        percent = 0;
        for (var i = 0; i < buffer.Length; i++)
        {
            if (buffer[i] != (byte)'V') continue;
            if (TryMatchAt(buffer[i..], out percent)) return true;
        }

        return false;
    }

    // One device can be spread across several lines (its state and its battery each arrive on a
    // line of their own), so the two halves are merged on the device name. A later line that does
    // not carry a reading never erases the one an earlier line established - only a present half
    // overwrites.
    public static IReadOnlyList<DongleBox> FindBoxes(ReadOnlySpan<byte> buffer)
    {
        var merged = new Dictionary<string, (int? Battery, ReaderMode? Mode)>(StringComparer.OrdinalIgnoreCase);
        var start = 0;
        // Lines split on LF only. The loop runs one past the end so that a last line with no
        // newline is still handled.
        for (var i = 0; i <= buffer.Length; i++)
        {
            if (i != buffer.Length && buffer[i] != (byte)'\n') continue;

            var raw = Trim(buffer[start..i]);
            start = i + 1;
            if (raw.IsEmpty || !DongleTaggedLine.TrySplit(raw, out var name, out var payload) || name.Length == 0)
                continue;

            var battery = LocalStatusParser.TryParseBattery(payload, out var parsed) ? (int?)parsed : null;
            var mode = LocalStatusParser.TryParseReaderMode(payload, out var parsedMode) ? (ReaderMode?)parsedMode : null;

            if (merged.TryGetValue(name, out var existing))
            {
                battery ??= existing.Battery;
                mode ??= existing.Mode;
            }

            // Setting an existing key keeps the key as first stored, so a device keeps the
            // capitalisation it was first seen with.
            merged[name] = (battery, mode);
        }

        var result = new List<DongleBox>();
        foreach (var kvp in merged.OrderBy(b => b.Key, StringComparer.OrdinalIgnoreCase))
            result.Add(new DongleBox(kvp.Key, kvp.Value.Battery, kvp.Value.Mode));

        return result;
    }

    // The buffer arrives straight off a serial port with CRLF intact, and the last line has no
    // trailing newline at all. Without this trim the `\r` would become part of the device name.
    private static ReadOnlySpan<byte> Trim(ReadOnlySpan<byte> line)
    {
        while (!line.IsEmpty && line[0] is (byte)' ' or (byte)'\r' or (byte)'\n' or (byte)'\t' or 0)
            line = line[1..];

        while (!line.IsEmpty && line[^1] is (byte)' ' or (byte)'\r' or (byte)'\n' or (byte)'\t' or 0)
            line = line[..^1];

        return line;
    }

    private static bool TryMatchAt(ReadOnlySpan<byte> line, out int percent)
    {
        percent = 0;
        // The shortest reading that can pass is "V=" plus one digit plus the newline, e.g.
        // "V=8\n".
        if (line.Length < 4 || line[1] != (byte)'=') return false;

        var rest = line[2..];
        var newline = rest.IndexOf((byte)'\n');
        if (newline <= 0) return false;

        var digits = rest[..newline];
        if (digits.Length > 0 && digits[^1] == (byte)'\r') digits = digits[..^1];
        if (digits.IsEmpty || digits.Length > 3) return false;
        // consumed must cover every digit, so "8x" is rejected rather than read as 8. "V=87\r\n"
        // gives 87.
        if (!Utf8Parser.TryParse(digits, out int value, out int consumed) || consumed != digits.Length)
            return false;
        if (value is < 0 or > MaxBattery) return false;

        percent = value;
        return true;
    }
}
