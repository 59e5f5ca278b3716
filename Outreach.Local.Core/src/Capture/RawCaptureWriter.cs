using System.Buffers.Binary;
using System.IO.Compression;

namespace Outreach.Local.Core.Capture;

/// <summary>
/// Writes raw reader bytes to disk, one block at a time, so they can be replayed later.
/// </summary>
/// <remarks>
/// The file is a magic header followed by records, each a 12 byte prefix {8 byte received time, 4 byte
/// length} and then the bytes. One record is one block off the wire, so a replayed file preserves the
/// block boundaries the parser saw live.
///
/// Data is flushed down to the file at most once per <see cref="DefaultFlushInterval"/> (or the interval
/// given), so an interrupted run loses at most one flush interval of blocks.
/// </remarks>
public sealed class RawCaptureWriter : IRawCaptureSink
{
    /// <summary>
    /// Plain captures end in this. Compressed ones add ".gz", which gives the compressed extension
    /// below.
    /// </summary>
    public const string PlainExtension = ".outrcap";
    public const string CompressedExtension = ".outrcap.gz";

    /// <summary>
    /// How long written-but-unflushed data is allowed to sit before it is flushed. This is the most a
    /// crash can take with it, so keep it short.
    /// </summary>
    public static readonly TimeSpan DefaultFlushInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Eight bytes that the reader compares exactly, before it reads any record.
    /// </summary>
    public static ReadOnlySpan<byte> Magic => "OUTRCAP1"u8;

    private readonly object _gate = new();

    /// <summary>
    /// What actually gets written to. This is the gzip stream when compressing, and the file otherwise.
    /// Kept separate from the file so that flushing the two does not flush the same thing twice.
    /// </summary>
    private readonly Stream _output;
    private readonly Stream _file;
    private readonly bool _ownsStream;
    private readonly TimeProvider _time;
    private readonly TimeSpan _flushInterval;
    private DateTimeOffset _lastFlush;

    public string Path { get; private init; } = string.Empty;

    /// <param name="path">The file to write. When compressing, ".gz" is appended unless the name already ends in the compressed extension.</param>
    /// <param name="compress">Gzip the records. On by default, raw captures are large and compress well.</param>
    public RawCaptureWriter(string path, bool compress = true, TimeProvider? timeProvider = null, TimeSpan? flushInterval = null)
        : this(
            new FileStream(ResolvePath(path, compress), FileMode.Create, FileAccess.Write, FileShare.Read),
            compress,
            ownsStream: true,
            timeProvider,
            flushInterval)
    {
        // This gives the same result as the chained call. For example, "run.outrcap" with
        // compression becomes "run.outrcap.gz".
        Path = ResolvePath(path, compress);
    }

    /// <param name="stream">A stream to write to. <paramref name="ownsStream"/> decides whether disposing the writer disposes it.</param>
    public RawCaptureWriter(Stream stream, bool compress = false, bool ownsStream = false, TimeProvider? timeProvider = null, TimeSpan? flushInterval = null)
    {
        ArgumentNullException.ThrowIfNull(stream);

        _file = stream;
        _ownsStream = ownsStream;
        _time = timeProvider ?? TimeProvider.System;
        _flushInterval = flushInterval ?? DefaultFlushInterval;
        // leaveOpen keeps the underlying stream alive when the gzip stream is disposed, so only
        // _ownsStream decides whether it closes.
        _output = compress
            ? new GZipStream(stream, CompressionLevel.Optimal, leaveOpen: true)
            : stream;
        // The interval starts at construction, so the first timed flush can come no sooner than
        // one interval after the writer opens.
        _lastFlush = _time.GetUtcNow();

        // This is written through the output stream, so a compressed file holds the magic inside
        // the gzip data, which is where the reader looks for it.
        _output.Write(Magic);
    }

    public static string ResolvePath(string path, bool compress)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!compress)
        {
            return path;
        }

        // Only the compressed extension is checked. "run.bin" becomes "run.bin.gz", and
        // "RUN.OUTRCAP.GZ" stays as it is.
        return path.EndsWith(CompressedExtension, StringComparison.OrdinalIgnoreCase)
            ? path
            : path + ".gz";
    }

    public void Write(ReadOnlySpan<byte> bytes)
    {
        // Empty blocks are skipped because the reader treats a zero length record as the end of
        // the capture.
        if (bytes.IsEmpty)
        {
            return;
        }

        Span<byte> header = stackalloc byte[12];
        // The time is read before the lock is taken, so concurrent callers may write records whose
        // times are not in order.
        var now = _time.GetUtcNow();
        // This is milliseconds since the Unix epoch, so anything finer is dropped. For example,
        // 12:00:00.0079 is stored as 12:00:00.007.
        BinaryPrimitives.WriteInt64LittleEndian(header, now.ToUnixTimeMilliseconds());
        BinaryPrimitives.WriteInt32LittleEndian(header[8..], bytes.Length);

        lock (_gate)
        {
            _output.Write(header);
            _output.Write(bytes);

            // The interval is only checked here, so nothing is flushed while no blocks are
            // arriving.
            if (now - _lastFlush >= _flushInterval)
            {
                // Flush the wrapping stream first so what it holds reaches the file before the file
                // itself is flushed.
                _output.Flush();
                _file.Flush();
                _lastFlush = now;
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Disposing the gzip stream writes its footer. Because of leaveOpen, the file itself
            // is left for the branch below.
            if (!ReferenceEquals(_output, _file))
            {
                _output.Dispose();
            }
            else
            {
                _output.Flush();
            }

            // A stream the writer does not own is flushed and left open for the caller.
            if (_ownsStream)
            {
                _file.Dispose();
            }
            else
            {
                _file.Flush();
            }
        }
    }
}
