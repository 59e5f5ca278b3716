/*
 * Defines the single-byte command codes sent to a reader in local mode and builds the set-time
 * command. TryWriteSetTime formats the time with invariant culture as "t HH:mm:ss dd-MM-yyyy" and
 * copies its ASCII bytes into the caller's buffer. It reports failure, with written left at zero,
 * if the buffer or the text is not the expected length.
 */
using System.Globalization;

namespace Outreach.Protocol.Local;

public static class LocalCommand
{
    public const byte StartReading = (byte)'R';
    public const byte StopReading = (byte)'S';
    public const byte RewindByRecordNumber = (byte)'6';
    public const byte RewindByDateTime = (byte)'8';
    public const byte StopRewind = (byte)'9';
    public const byte StartSendingFromTime = (byte)'7';
    public const byte StopSending = (byte)'s';
    public const byte SetTime = (byte)'t';
    public const byte GetTime = (byte)'r';
    public const byte GetReadingStatus = (byte)'?';
    public const byte GetSettings = (byte)'U';
    public const byte SetSettings = (byte)'u';
    public const byte AcknowledgeReads = (byte)'K';
    public const byte SetFrameSize = (byte)'P';
    public const byte SetOutputType = (byte)'\t';
    /// <summary>
    /// The length is 't', a space, 8 time characters, a space and 10 date characters: 1+1+8+1+10 =
    /// 21.
    /// </summary>
    public const int SetTimeLength = 21;

    /// <summary>
    /// A fixed six-byte sequence whose last two bytes are CR and LF.
    /// </summary>
    public static ReadOnlySpan<byte> RegisterAsOutreachClient
        => [0x03, 0x00, 0x00, 0x03, 0x0D, 0x0A];

    public static bool TryWriteSetTime(Span<byte> destination, DateTime readerTime, out int written)
    {
        written = 0;
        if (destination.Length < SetTimeLength) return false;

        // Invariant formatting fixes the separators and zero padding, so a time of 9:05:07 is
        // written as "09:05:07".
        string text = FormattableString.Invariant($"t {readerTime:HH:mm:ss} {readerTime:dd-MM-yyyy}");
        if (text.Length != SetTimeLength) return false;
        // Each character is an ASCII digit, separator, space or 't', so narrowing it to a byte
        // loses nothing.
        for (int i = 0; i < text.Length; i++) destination[i] = (byte)text[i];
        written = SetTimeLength;
        return true;
    }
}
