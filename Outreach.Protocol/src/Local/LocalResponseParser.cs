/*
 * Recognises and parses two text replies from the reader. One is the reading status: "S=" followed
 * by two 0/1 flags. The other is a clock reply: a time with three ':'-separated numbers, a space,
 * then a day-month-year date with '-' separators. The Is methods are shape checks. The TryParse
 * methods trim CR/LF with LocalChipReadParser.TrimTerminator, validate the line, then build the
 * result.
 */
using System.Buffers.Text;
using System.Globalization;

namespace Outreach.Protocol.Local;

public readonly record struct ReadingStatus(bool Reading, bool SendingToPort);

public static class LocalResponseParser
{
    /// <summary>
    /// This check does not trim, and it compares the first byte with the 'S' command code.
    /// </summary>
    public static bool IsReadingStatusLine(ReadOnlySpan<byte> line)
        => line.Length >= 4 && line[0] == LocalCommand.StopReading && line[1] == (byte)'=';

    public static bool TryParseReadingStatus(ReadOnlySpan<byte> line, out ReadingStatus status)
    {
        status = default;
        line = LocalChipReadParser.TrimTerminator(line);
        if (!IsReadingStatusLine(line) || line.Length < 4) return false;

        byte reading = line[2];
        byte sending = line[3];
        // Each flag must be '0' or '1', so "S=10" means reading but not sending.
        if (reading is not ((byte)'0' or (byte)'1') || sending is not ((byte)'0' or (byte)'1')) return false;
        status = new ReadingStatus(reading == (byte)'1', sending == (byte)'1');
        return true;
    }

    public static bool IsTimeLine(ReadOnlySpan<byte> line)
    {
        line = LocalChipReadParser.TrimTerminator(line);
        // The first space separates time from date, and NextField stops at any further space, so
        // text after the date is ignored.
        int space = line.IndexOf((byte)' ');
        if (space < 0) return false;
        // Each side needs exactly three parts of 1 to 4 digits: "12:5:07" passes, while "12:05"
        // and "1:2:3:4" fail.
        return CountsFields(line[..space], (byte)':', 3) &&
               CountsFields(NextField(line, space), (byte)'-', 3);
    }

    public static bool TryParseTime(ReadOnlySpan<byte> line, out DateTime rtcTime)
    {
        rtcTime = default;
        line = LocalChipReadParser.TrimTerminator(line);
        if (!IsTimeLine(line)) return false;

        int space = line.IndexOf((byte)' ');
        var time = line[..space];
        var date = NextField(line, space);
        if (!TryThree(time, (byte)':', out int hour, out int minute, out int second) ||
            !TryThree(date, (byte)'-', out int day, out int month, out int year))
        {
            return false;
        }

        // The DateTime constructor throws on values out of range, such as month 13 or hour 24, and
        // that case becomes false.
        try
        {
            // The reply carries no time zone, so the reader's clock value stays unspecified.
            rtcTime = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Unspecified);
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
        return true;
    }

    public static string FormatForDisplay(DateTime value)
        => value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    private static ReadOnlySpan<byte> NextField(ReadOnlySpan<byte> line, int space)
    {
        var rest = line[(space + 1)..];
        int next = rest.IndexOf((byte)' ');
        return next < 0 ? rest : rest[..next];
    }

    private static bool CountsFields(ReadOnlySpan<byte> field, byte separator, int wanted)
    {
        int count = 0;
        while (true)
        {
            int end = field.IndexOf(separator);
            var part = end < 0 ? field : field[..end];
            // An empty part, as in "12::00", a part longer than four characters, or any non-digit
            // rejects the field.
            if (part.Length is > 4 or 0 || !AllDigits(part)) return false;
            count++;
            if (end < 0) return count == wanted;
            // Reaching the wanted count while separators remain means too many parts.
            if (count >= wanted) return false;
            field = field[(end + 1)..];
        }
    }

    private static bool AllDigits(ReadOnlySpan<byte> part)
    {
        foreach (byte value in part)
            if (value < (byte)'0' || value > (byte)'9') return false;
        return true;
    }

    private static bool TryThree(ReadOnlySpan<byte> field, byte separator, out int first, out int second, out int third)
    {
        first = second = third = 0;
        int firstSeparator = field.IndexOf(separator);
        if (firstSeparator < 0) return false;
        var rest = field[(firstSeparator + 1)..];
        int secondSeparator = rest.IndexOf(separator);
        if (secondSeparator < 0) return false;
        return TryNumber(field[..firstSeparator], out first) &&
               TryNumber(rest[..secondSeparator], out second) &&
               TryNumber(rest[(secondSeparator + 1)..], out third);
    }

    private static bool TryNumber(ReadOnlySpan<byte> part, out int value)
        => Utf8Parser.TryParse(part, out value, out int consumed) && consumed == part.Length && part.Length > 0;
}
