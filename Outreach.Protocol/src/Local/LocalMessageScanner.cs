/*
 * Classifies the bytes at the front of a receive buffer. A leading STX or ETX is handed to
 * OutreachFramer. Otherwise the scan reports a run of NUL/CR padding, a newline-terminated text
 * line, junk, or a need for more data. Length in LocalScan is the number of leading bytes the
 * result covers, and it is zero when more data is needed.
 */
using Outreach.Protocol.Framing;

namespace Outreach.Protocol.Local;

public readonly record struct LocalScan(LocalScanStatus Status, LocalMessageKind Kind, int Length)
{
    public static LocalScan Incomplete { get; } = new(LocalScanStatus.NeedMoreData, LocalMessageKind.None, 0);
    public static LocalScan Message(LocalMessageKind kind, int length) => new(LocalScanStatus.Message, kind, length);
    public static LocalScan Junk(int length) => new(LocalScanStatus.Discard, LocalMessageKind.None, length);
    public static LocalScan Padding(int length) => new(LocalScanStatus.Padding, LocalMessageKind.None, length);
}

public static class LocalMessageScanner
{
    public const int MaxTextLineLength = 512;

    public static LocalScan Scan(ReadOnlySpan<byte> buffer)
    {
        if (buffer.IsEmpty) return LocalScan.Incomplete;

        // Any frame kind other than ChipRead is reported as DeviceStatus.
        if (buffer[0] is OutreachFramer.Stx or OutreachFramer.Etx)
        {
            FrameScan scan = OutreachFramer.Scan(buffer);
            LocalMessageKind kind = scan.Kind == OutreachFrameKind.ChipRead
                ? LocalMessageKind.ChipReadFrame
                : LocalMessageKind.DeviceStatus;
            return scan.Status switch
            {
                FrameScanStatus.Frame => LocalScan.Message(kind, scan.Length),
                FrameScanStatus.Discard => LocalScan.Junk(scan.Length),
                _ => LocalScan.Incomplete
            };
        }

        // Padding is only recognised at the front, so a CR inside a line stays part of that line.
        int padding = LeadingPadding(buffer);
        if (padding > 0) return LocalScan.Padding(padding);

        // The text line ends at the first LF, but an STX or ETX found first cuts it short.
        int end = buffer.IndexOfAny((byte)'\n', OutreachFramer.Etx, OutreachFramer.Stx);
        if (end < 0)
            return buffer.Length < MaxTextLineLength ? LocalScan.Incomplete : LocalScan.Junk(buffer.Length);
        // Bytes before an interrupting STX or ETX are discarded, so the next scan starts on the
        // frame byte; "abc" followed by STX gives Junk(3).
        if (buffer[end] != (byte)'\n') return LocalScan.Junk(end);
        // The length includes the LF, and a CR just before it remains in the line for the parsers
        // to trim.
        return LocalScan.Message(LocalMessageKind.TextLine, end + 1);
    }

    private static int LeadingPadding(ReadOnlySpan<byte> buffer)
    {
        int count = 0;
        while (count < buffer.Length && buffer[count] is 0x00 or (byte)'\r') count++;
        return count;
    }
}
