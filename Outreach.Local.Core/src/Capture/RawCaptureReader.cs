using System.Buffers.Binary;
using System.IO.Compression;

namespace Outreach.Local.Core.Capture;

/// <summary>
/// Reads a capture written by <see cref="RawCaptureWriter"/>, transparently gunzipping.
/// </summary>
public static class RawCaptureReader
{
    // Gzip magic. The reader gunzips so the caller shouldn't need to know which kind of capture it was given.
    private const byte GzipFirst = 0x1f;
    private const byte GzipSecond = 0x8b;

    /// <summary>
    /// Streams the capture from an open stream. The caller owns the stream and keeps it open while
    /// enumerating.
    /// </summary>
    public static IEnumerable<CapturedBlock> Read(Stream stream)
    {
        // Read is not an iterator, so the null check and the gzip sniffing happen at the call, not
        // on the first enumeration.
        ArgumentNullException.ThrowIfNull(stream);
        return ReadBlocks(Unwrap(stream));
    }

    /// <summary>
    /// This concatenates the blocks, so their boundaries and arrival times are lost.
    /// </summary>
    public static byte[] ReadAllBytes(Stream stream)
    {
        using var memory = new MemoryStream();
        foreach (var block in Read(stream))
        {
            memory.Write(block.Bytes);
        }

        return memory.ToArray();
    }

    private static Stream Unwrap(Stream stream)
    {
        // Without seeking, the first bytes cannot be peeked and put back, so a gzipped capture on
        // such a stream fails the magic check.
        if (!stream.CanSeek)
        {
            return stream;
        }

        var origin = stream.Position;
        var first = stream.ReadByte();
        var second = stream.ReadByte();
        // The stream is rewound so that decoding starts at the true beginning. A stream shorter
        // than two bytes reads -1 and is treated as plain.
        stream.Position = origin;

        if (first != GzipFirst || second != GzipSecond)
        {
            return stream;
        }

        // The caller's stream stays open; the gzip stream itself is disposed by ReadBlocks.
        return new GZipStream(stream, CompressionMode.Decompress, leaveOpen: true);
    }

    private static IEnumerable<CapturedBlock> ReadBlocks(Stream stream)
    {
        using var unwrapped = stream as GZipStream;
        var magic = new byte[RawCaptureWriter.Magic.Length];
        // A compressed capture has already been unwrapped by now, so this compares the magic
        // inside the gzip data.
        if (!TryFill(stream, magic) || !magic.AsSpan().SequenceEqual(RawCaptureWriter.Magic))
        {
            throw new InvalidDataException("Not an Outreach capture file.");
        }

        var header = new byte[12];
        // A partial header at the end makes TryFill fail, which ends the capture quietly.
        while (TryFill(stream, header))
        {
            var milliseconds = BinaryPrimitives.ReadInt64LittleEndian(header);
            var length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(8));
            // The writer never writes an empty block, so a length of zero or less marks the end.
            if (length <= 0)
            {
                yield break;
            }

            // Each block gets a fresh array, so yielded blocks never share storage. Only the
            // header buffer is reused.
            var bytes = new byte[length];
            if (!TryFill(stream, bytes))
            {
                // Truncated mid record. Stop rather than hand back a half block.
                yield break;
            }

            yield return new CapturedBlock(DateTimeOffset.FromUnixTimeMilliseconds(milliseconds), bytes);
        }
    }

    /// <summary>Reads until the buffer is full, because <c>Stream.Read</c> is allowed to return less.</summary>
    private static bool TryFill(Stream stream, Span<byte> buffer)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var count = stream.Read(buffer[read..]);
            // Zero means end of stream. Any bytes already read into the buffer stay consumed.
            if (count == 0)
            {
                return false;
            }

            read += count;
        }

        return true;
    }
}
