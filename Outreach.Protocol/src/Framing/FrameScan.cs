namespace Outreach.Protocol.Framing;

/// <summary>
/// One <see cref="OutreachFramer.Scan"/> decision: whether a frame starts at
/// the buffer's first byte, and how many bytes it spans.
/// </summary>
/// <param name="Status">Whether a frame was found, not enough bytes were
/// buffered yet, or the first byte could not start any frame shape.</param>
/// <param name="Kind">Which frame shape the bytes start with when
/// <paramref name="Status"/> is <see cref="FrameScanStatus.Frame"/>; 
/// <see cref="OutreachFrameKind.None"/> otherwise.</param>
/// <param name="Length">How many leading bytes the frame consumes when
/// <paramref name="Status"/> is <see cref="FrameScanStatus.Frame"/>; how many
/// junk bytes to discard before the next possible frame start when it is
/// <see cref="FrameScanStatus.Discard"/>; 0 when it is
/// <see cref="FrameScanStatus.NeedMoreData"/>.</param>
public readonly record struct FrameScan(FrameScanStatus Status, OutreachFrameKind Kind, int Length)
{
    /// <summary>The buffer ends mid-frame: buffer more and rescan.</summary>
    public static FrameScan Incomplete { get; } =
        new(FrameScanStatus.NeedMoreData, OutreachFrameKind.None, 0);

    /// <summary>One complete frame of <paramref name="kind"/> spanning the first
    /// <paramref name="length"/> bytes.</summary>
    public static FrameScan Found(OutreachFrameKind kind, int length)
        => new(FrameScanStatus.Frame, kind, length);

    /// <summary>The first byte starts nothing: consume
    /// <paramref name="length"/> junk bytes and rescan.</summary>
    public static FrameScan Junk(int length)
        => new(FrameScanStatus.Discard, OutreachFrameKind.None, length);
}

/// <summary>The outcome of scanning the start of a buffer for one
/// protocol-firmware frame.</summary>
public enum FrameScanStatus
{
    /// <summary>The buffer ends mid-frame.</summary>
    NeedMoreData,

    /// <summary>A frame starts at the buffer's first byte.</summary>
    Frame,

    /// <summary>The first byte starts nothing in either framing shape.</summary>
    Discard,
}

/// <summary>
/// The two frame shapes a workstation connection can carry. A chip read is
/// <code>STX(02) · length(1) · payload(length) · ETX(03)</code>
/// and a device status frame is
/// <code>ETX(03) · total length(1) · data(total-5) · ETX · CR · LF</code>
/// </summary>
public enum OutreachFrameKind : byte
{
    /// <summary>The first byte starts no frame.</summary>
    None = 0,

    /// <summary>A transponder read.</summary>
    ChipRead = 1,

    /// <summary>A per-slave status report.</summary>
    DeviceStatus = 2,
}

/// <summary>
/// Finds where a protocol-firmware frame starts in a buffer. Pure and total: the caller owns
/// buffering and waiting, this only reports what the next frame could be.
/// </summary>
public static class OutreachFramer
{
    /// <summary>ASCII <c>STX</c>, the chip-read frame's opening byte.</summary>
    public const byte Stx = 0x02;

    /// <summary>ASCII <c>ETX</c>, the chip-read frame's own terminator.</summary>
    public const byte Etx = 0x03;

    /// <summary>ASCII <c>CR</c> - the device status frame's own tail, after its <see cref="Etx"/>.</summary>
    public const byte Cr = 0x0D;

    /// <summary>ASCII <c>LF</c> - see <see cref="Cr"/>.</summary>
    public const byte Lf = 0x0A;

    /// <summary>Whether a frame starts at the buffer's first byte, and if so where it ends - see
    /// <see cref="FrameScan"/>'s own properties.</summary>
    public static FrameScan Scan(ReadOnlySpan<byte> buffer)
    {
        if (buffer.IsEmpty)
        {
            return FrameScan.Incomplete;
        }

        // Only STX or ETX can begin a frame. Any other first byte is junk up to the next STX or
        // ETX.
        return buffer[0] switch
        {
            Stx => ScanChipRead(buffer),
            Etx => ScanDeviceStatus(buffer),
            _ => FrameScan.Junk(LengthToNextStart(buffer)),
        };
    }

    /// <summary>The buffer starts with STX.</summary>
    private static FrameScan ScanChipRead(ReadOnlySpan<byte> buffer)
    {
        if (buffer.Length < 2)
        {
            return FrameScan.Incomplete;
        }

        // The length byte counts the payload only. The frame adds STX, the length byte and ETX, so
        // a length of 5 spans 8 bytes.
        int valueLength = buffer[1];
        if (valueLength == 0)
        {
            // Discarding one byte, instead of the declared span, lets the scan find a real frame
            // that begins inside false bytes.
            return FrameScan.Junk(1); // never legal - scan on to the next start byte
        }

        int total = valueLength + 3;
        if (buffer.Length < total)
        {
            return FrameScan.Incomplete;
        }

        // A wrong byte at the ETX position shows that the 0x02 was data, not a frame start.
        if (buffer[total - 1] != Etx)
        {
            // not a frame - some other start byte has to begin at least one byte on
            return FrameScan.Junk(1);
        }

        return FrameScan.Found(OutreachFrameKind.ChipRead, total);
    }

    /// <summary>The buffer starts with ETX.</summary>
    private static FrameScan ScanDeviceStatus(ReadOnlySpan<byte> buffer)
    {
        if (buffer.Length < 2)
        {
            return FrameScan.Incomplete;
        }

        // Unlike a chip read, this length byte is the whole frame, including ETX, the length byte,
        // the trailing ETX, CR and LF.
        int total = buffer[1];
        if (total < 5)
        {
            // A total below 5 cannot hold the fixed bytes. Discarding one byte avoids treating an
            // ETX inside data as a frame start.
            return FrameScan.Junk(1); // under the frame's own fixed 5-byte overhead - not a real frame
        }

        if (buffer.Length < total)
        {
            return FrameScan.Incomplete;
        }

        // Only the internal ETX at total-3 is checked; the CR and LF after it are not checked
        // here.
        if (buffer[total - 3] != Etx)
        {
            // not this frame's own internal ETX - some other start byte has to begin at least one byte on
            return FrameScan.Junk(1);
        }

        return FrameScan.Found(OutreachFrameKind.DeviceStatus, total);
    }

    private static int LengthToNextStart(ReadOnlySpan<byte> buffer)
    {
        // The scan starts at 1 because byte 0 already failed to start a frame. A result of 0 would
        // make no progress.
        for (int i = 1; i < buffer.Length; i++)
        {
            if (buffer[i] is Stx or Etx)
            {
                return i;
            }
        }

        // When no start byte follows, the whole buffer is junk.
        return buffer.Length;
    }
}
