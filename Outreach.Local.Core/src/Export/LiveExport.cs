using System.Text;

using System.Globalization;
using Outreach.Local.Core.Storage;

namespace Outreach.Local.Core.Export;

/// <summary>
/// Keeps one export file under an event as it runs, following it by an epoch
/// watermark for the life of the event.
///
/// <para>
/// Early reads land within milliseconds of a foot crossing the mat. A
/// preliminary sheet is checked against what a laptop already has, so it has
/// to reflect those reads at once - waiting for settlement would make it
/// noticeably wrong for longer than it is worth. A late read is added as a
/// row of its own.
/// </para>
///
/// <para>
/// Each pass takes everything at or past the watermark, writes it, and moves
/// the watermark up. The pass that comes after sends nothing new, because it
/// pulls from exactly where this one stopped.
/// </para>
///
/// <para>
/// One file per export, written where the export runs. It is plain text, so a
/// laptop with a network share onto the box can mirror it cheaply and <em>any
/// number of laptops can check their own lists against what the timing point
/// actually received</em>, with no agreement between the things doing the
/// checking.
/// </para>
///
/// <para>
/// New content is added rather than rewriting the file each time - the sheet
/// is tens of megabytes by midday, and the export itself should not become
/// the thing that makes the app feel slow. It is the same question the
/// watermark answers: what is new since we last looked.
/// </para>
///
/// <para>
/// A network share drops connections. The file is opened and closed per write,
/// and a failure is surfaced through <see cref="Fault"/> rather than
/// swallowed - an export that silently stopped being current would be worse
/// than one that shouts.
/// </para>
/// </summary>
public sealed class LiveExport : IDisposable
{
    readonly SqliteReadStore _store;
    readonly ExportFilter _filter;
    readonly ExportTemplate _template;
    readonly IExportPreset? _preset;
    readonly DateTime? _start;
    readonly ChipCodeBase _codeBase;
    bool _stopped;
    /// <summary>
    /// Arrival on this machine in Unix epoch milliseconds, taken from ReceivedUtc, not from the
    /// reader's clock.
    /// </summary>
    long _mark;

    // The reads already written at _mark, by key. Several reads can arrive in the
    // same millisecond, which is why this is a set and not a single last-written key.
    readonly HashSet<string> _atMark = new(StringComparer.Ordinal);

    LiveExport(SqliteReadStore store, string path, ExportFilter filter, ExportTemplate template, IExportPreset? preset, DateTime? start, ChipCodeBase codeBase)
    {
        (_store, _filter, _template, _preset, _start, _codeBase, Path) = (store, filter, template, preset, start, codeBase, path);
    }

    public string Path { get; }

    /// <summary>
    /// Begins following a file from the start of the event.
    ///
    /// <para>
    /// Starting from the beginning is what guarantees the first export holds
    /// <em>every</em> read already in the store: its header is written and
    /// there is not yet anything for it to <em>miss</em>. A watermark taken
    /// from the store at this moment would hide exactly the reads this first
    /// time is most wanted for.
    /// </para>
    /// </summary>
    public static LiveExport Start(SqliteReadStore store, string path, ExportFilter filter, ExportTemplate template, IExportPreset? preset, DateTime? start, ChipCodeBase codeBase)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(filter);
        ArgumentNullException.ThrowIfNull(template);

        LiveExport export = new(store, path, filter, template, preset, start, codeBase);
        // Create truncates any existing file. With a zero mark and no keys, every read the filter
        // returns is taken.
        export.Take(store.ExportReads(filter), FileMode.Create);
        return export;
    }

    /// <summary>
    /// Starts the stream <i>onto an existing file</i>, appending from
    /// <paramref name="mark"/> rather than overwriting it.
    ///
    /// <para>
    /// <paramref name="mark"/> is an arrival time in epoch milliseconds, and
    /// <paramref name="atMark"/> the keys already written at that millisecond.
    /// A mark of zero takes everything in the store.
    /// </para>
    ///
    /// <para>
    /// The caller is responsible for verifying the file ended where the mark says it should; a
    /// file that has been edited or re-extracted out from under us is the
    /// one condition worth a full re-run rather than appending blindly.
    /// </para>
    /// </summary>
    public static LiveExport Continue(SqliteReadStore store, string path, ExportFilter filter, ExportTemplate template, IExportPreset? preset, DateTime? start, ChipCodeBase codeBase, long mark, IEnumerable<string>? atMark = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(filter);
        ArgumentNullException.ThrowIfNull(template);

        // The initializer sets the mark before Take runs, so Take drops anything that arrived
        // earlier.
        LiveExport export = new(store, path, filter, template, preset, start, codeBase) { _mark = mark };
        if (atMark is not null)
            foreach (string key in atMark)
                export._atMark.Add(key);
        // A mark of zero puts no lower bound on the query. Any other mark also returns the reads
        // at that exact millisecond, which are then checked against atMark.
        export.Take(store.ExportReads(filter, fromArrivalMs: mark == 0 ? null : mark), FileMode.Append);
        return export;
    }

    /// <summary>The watermark the next pump takes from, as epoch milliseconds.</summary>
    public long Mark => _mark;

    /// <summary>The keys already written at <see cref="Mark"/> - what an append resumes its dedupe from.</summary>
    public IReadOnlyCollection<string> AtMark => _atMark;

    /// <summary>How many reads are in the file.</summary>
    public int Written { get; private set; }

    /// <summary>Reads that had no place in the chosen format and were left out.</summary>
    public int Skipped { get; private set; }

    /// <summary>
    /// The most recent write failure, or null.
    ///
    /// <para>
    /// Surfaced rather than thrown, so the caller can show it.
    /// </para>
    /// </summary>
    public string? Fault { get; private set; }

    /// <summary><see langword="false"/> once the file stopped being current because of a fault.</summary>
    public bool Writing => Fault is null;

    /// <summary>
    /// Writes whatever has arrived since the last pump. Call this each tick; it is
    /// a no-op until there is something new, so an idle event writes nothing.
    /// </summary>
    public void Pump()
    {
        // Nothing in this class clears Fault, so after a failure this instance writes no more.
        // Carrying on means Continue with Mark and AtMark.
        if (_stopped || Fault is not null) return;

        // Append since the file was written: reads that arrived after must not be silently missed.
        try
        {
            // The query includes the mark's own millisecond, so a read landing later in that
            // millisecond is not lost. Take drops the ones already written.
            Take(_store.ExportReads(_filter, fromArrivalMs: _mark), FileMode.Append);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Hold the watermark; the caller learns through Fault rather than
            // from an exception.
            Fault = ex.Message;
        }
    }

    /// <summary>Ends the stream, writing the footer. Safe to call more than once.</summary>
    public void Stop()
    {
        if (_stopped) return;
        // This is set before the footer write, so a second Stop or a Dispose never writes the
        // footer again, even when the first attempt faulted.
        _stopped = true;

        // A preset writes fixed-length lines and takes no footer: one more line
        // would be read as one more read.
        if (Fault is null && _preset is null && !string.IsNullOrEmpty(_template.Footer))
            try
            {
                Append(_template.Footer + ExportFormatter.LineEnding, FileMode.Append);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Fault = ex.Message;
            }
    }

    public void Dispose() => Stop();

    void Take(IReadOnlyList<ExportRead> reads, FileMode mode)
    {
        // Resuming at the mark would write the reads already held there a second time; the first time around
        // those are written exactly once, which is the whole point of the mode.
        List<ExportRead> fresh = [];
        foreach (ExportRead read in reads)
        {
            long arrived = read.ReceivedUtc.ToUnixTimeMilliseconds();
            if (arrived < _mark || (arrived == _mark && _atMark.Contains(Key(read))))
                continue;
            fresh.Add(read);
        }
        // A created file is always written, even with no reads, so it exists and has its header
        // after the first pass.
        if (fresh.Count == 0 && mode != FileMode.Create)
            return;

        // A preset file gets neither header nor footer, because every line must be a record.
        StringBuilder text = new();
        int written = 0, skipped = 0;

        // The header opens the whole file and only the whole file, so a resumed write omits it - the file already has one.
        if (mode == FileMode.Create && _preset is null && !string.IsNullOrEmpty(_template.Header))
            text.Append(_template.Header).Append(ExportFormatter.LineEnding);

        foreach (ExportRead read in fresh)
        {
            // A read the preset cannot write is counted and left out. It is still in fresh, so it
            // still moves the watermark and is not offered again.
            if (_preset is not null && !_preset.CanWrite(read))
            {
                skipped++;
                continue;
            }

            text.Append(_preset is not null
                ? _preset.Write(read, _codeBase)
                : ExportFormatter.Format(_template.Line, read, _start, _codeBase)).Append(ExportFormatter.LineEnding);
            written++;
        }

        // Counters and watermark move only after the write returns. When Append throws they stay
        // put, and a later Take from the same mark includes these reads again.
        Append(text.ToString(), mode);
        // This counts only what this instance wrote; Continue starts from zero.
        Written += written;
        Skipped += skipped;

        // Advancing past what was just written is what stops the next pass repeating it.
        //
        // Whatever the watermark already stands at, not whatever this window reached: a window that
        // came back with nothing in it must not wipe the keys holding it, or the next pass would have
        // nothing to dedupe against and would write those rows out again.
        long reached = _mark;
        // Example: the mark is 1000 holding {A}. Fresh B at 1000 and C, D at 1005 move the mark to
        // 1005 holding {C, D}. Fresh B alone leaves the mark at 1000 holding {A, B}.
        foreach (ExportRead read in fresh)
            reached = Math.Max(reached, read.ReceivedUtc.ToUnixTimeMilliseconds());
        if (reached > _mark)
        {
            _mark = reached;
            _atMark.Clear();
        }
        foreach (ExportRead read in fresh)
            if (read.ReceivedUtc.ToUnixTimeMilliseconds() == _mark)
                _atMark.Add(Key(read));
    }

    /// <summary>
    /// No byte-order mark is written, so the first bytes of the file are the header or the first
    /// record.
    /// </summary>
    void Append(string text, FileMode mode)
    {
        // ReadWrite, not FileShare.None: a laptop with a network share onto the box has the file open for
        // reading, and ranking software holds it too, so an exclusive lock would make the live export refuse to write as soon as the file was being used.
        using FileStream stream = new(Path, mode, FileAccess.Write, FileShare.ReadWrite);
        using StreamWriter writer = new(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        writer.Write(text);
    }

    /// <summary>
    /// Ordinal key of device, record number and chip code. A read at the mark's millisecond with
    /// the same three values counts as already written.
    /// </summary>
    static string Key(ExportRead read) => read.DeviceMac + "|" + read.RecordNumber.ToString(CultureInfo.InvariantCulture) + "|" + read.ChipCode;
}
