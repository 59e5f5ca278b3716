/*
 * Parses one comma-separated chip read line of exactly twelve fields into a LocalChipRead.
 * TryParse trims trailing CR/LF and records the field boundaries in a stack buffer with TrySplit.
 * It then parses the numeric fields with Utf8Parser, which must consume each field completely.
 * Field 1 becomes the chip code and field 9 may yield a source MAC. Each failure maps to a
 * LocalChipReadStatus, and read stays default on any result other than Ok.
 */
using System.Buffers.Text;

namespace Outreach.Protocol.Local;

public static class LocalChipReadParser
{
    /// <summary>
    /// TrySplit accepts a line only when it has exactly FieldCount - 1 commas.
    /// </summary>
    public const int FieldCount = 12;

    public static LocalChipReadStatus TryParse(ReadOnlySpan<byte> line, out LocalChipRead read)
    {
        // Assigned first so that every early return leaves read at its default value.
        read = default;
        line = TrimTerminator(line);
        if (line.IsEmpty) return LocalChipReadStatus.EmptyLine;

        // The ranges index into line, so no substrings are allocated while splitting.
        Span<Range> fields = stackalloc Range[FieldCount];
        if (!TrySplit(line, fields)) return LocalChipReadStatus.WrongFieldCount;

        // Each parse must consume the whole field, so an empty field or text such as "12a" fails
        // here.
        if (!TryUInt(line[fields[0]], out uint recordNo) ||
            !TryUInt(line[fields[2]], out uint seconds) ||
            !TryInt(line[fields[3]], out int milliseconds) ||
            !TryInt(line[fields[4]], out int loop) ||
            !TryInt(line[fields[5]], out int rssi) ||
            !TryInt(line[fields[6]], out int rewind) ||
            !TryInt(line[fields[7]], out int wakeCount) ||
            !TryInt(line[fields[8]], out int battery) ||
            !TryUInt(line[fields[11]], out uint logId))
        {
            return LocalChipReadStatus.MalformedField;
        }

        // Keeping milliseconds within 0 to 999 makes the later cast to ushort lossless.
        if (milliseconds is < 0 or > 999) return LocalChipReadStatus.MalformedField;
        ReadOnlySpan<byte> chipField = line[fields[1]];
        // Only the chip code is checked for emptiness; the unparsed text fields are not checked.
        if (chipField.IsEmpty) return LocalChipReadStatus.MalformedField;

        // Any nonzero rewind value counts as a rewind, and SourceMac stays null unless field 9
        // passes TrySourceMac.
        read = new LocalChipRead
        {
            RecordNo = recordNo,
            ChipCode = System.Text.Encoding.ASCII.GetString(chipField),
            Seconds = seconds,
            Milliseconds = (ushort)milliseconds,
            Loop = loop,
            Rssi = rssi,
            IsRewind = rewind != 0,
            WakeCountOrFlag = wakeCount,
            BatteryOrChannel = battery,
            LogId = logId,
            SourceMac = TrySourceMac(line[fields[9]])
        };
        return LocalChipReadStatus.Ok;
    }

    /// <summary>A 16-hex-digit field whose first ten digits are zero carries a source MAC suffix
    /// in its last six digits; returns them upper-cased unless they are all zero.</summary>
    private static string? TrySourceMac(ReadOnlySpan<byte> field)
    {
        // Any other length cannot be the 10 zeros plus 6-digit suffix layout.
        if (field.Length != 16) return null;
        for (int i = 0; i < field.Length; i++)
        {
            byte b = field[i];
            bool hex = b is >= (byte)'0' and <= (byte)'9' or >= (byte)'a' and <= (byte)'f' or >= (byte)'A' and <= (byte)'F';
            // A non-hex byte anywhere, or a nonzero digit in the first ten positions, rejects the
            // field; for example "00000000001a2b3c" passes and yields "1A2B3C".
            if (!hex || (i < 10 && b != (byte)'0')) return null;
        }
        var suffix = field[10..16];
        return suffix.SequenceEqual("000000"u8)
            ? null
            : System.Text.Encoding.ASCII.GetString(suffix).ToUpperInvariant();
    }

    internal static ReadOnlySpan<byte> TrimTerminator(ReadOnlySpan<byte> line)
    {
        // Removes any run of trailing CR and LF bytes in any order, so "x\r\n\r" becomes "x";
        // other whitespace is kept.
        while (!line.IsEmpty && line[^1] is (byte)'\n' or (byte)'\r')
            line = line[..^1];
        return line;
    }

    private const byte Comma = (byte)',';
    internal const byte CarriageReturn = (byte)'\r';
    internal const byte LineFeed = (byte)'\n';
    internal const byte Nul = 0;

    private static bool TrySplit(ReadOnlySpan<byte> line, Span<Range> fields)
    {
        int start = 0;
        int count = 0;
        for (int i = 0; i < line.Length; i++)
        {
            if (line[i] != Comma) continue;
            // An eleventh comma is already seen, so one more means too many fields; returning here
            // also keeps writes inside the span.
            if (count == fields.Length - 1) return false;
            fields[count++] = start..i;
            start = i + 1;
        }
        // Fewer than eleven commas means too few fields. The last field runs to the end of the
        // line and may be empty, as may any field between adjacent commas.
        if (count != fields.Length - 1) return false;
        fields[count] = start..line.Length;
        return true;
    }

    private static bool TryUInt(ReadOnlySpan<byte> field, out uint value)
        => Utf8Parser.TryParse(field, out value, out int consumed) && consumed == field.Length;

    private static bool TryInt(ReadOnlySpan<byte> field, out int value)
        => Utf8Parser.TryParse(field, out value, out int consumed) && consumed == field.Length;
}
