/*
 * Connects to one reader over TCP and sends its events into a SQLite store, a compressed raw
 * capture file and a display queue. Start is the only way to build a monitor: it creates the data
 * and captures folders, opens the store and then the capture file, starts the session, then runs a
 * background drain loop. The drain hands each event to Handle, which updates an immutable status
 * snapshot through Update, so other threads read Status without locking. DisposeAsync cancels the
 * drain and disposes the session, waits for the drain to finish, then closes the store and
 * capture.
 */
using System.Collections.Concurrent;
using Outreach.Local.Core;
using Outreach.Local.Core.Capture;
using Outreach.Local.Core.Storage;
using Outreach.Local.Core.Transport;

namespace Outreach.Local.App;

/// <summary>
/// Hosts one reader session with local SQLite storage, raw capture, and an
/// event queue for UI.
/// </summary>
public sealed class ReaderMonitor : IAsyncDisposable
{
    private readonly ReaderSession _session;
    private readonly SqliteReadStore _store;
    private readonly RawCaptureWriter _capture;
    private Task? _drain;
    /// <summary>
    /// These counters change only in Handle, which runs only on the drain task, so no other thread
    /// writes them; each change is copied into the status snapshot.
    /// </summary>
    private long _stored;
    private long _alreadyHeld;
    private long _malformed;
    private readonly ConcurrentQueue<ReadRow> _rows = new();
    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Never mutated in place; each change swaps in a new record, so a reader sees either the whole
    /// old snapshot or the whole new one.
    /// </summary>
    private MonitorStatus _status = new();

    public string DatabasePath { get; private init; } = string.Empty;
    public string CapturePath { get; private init; } = string.Empty;

    private ReaderMonitor(ReaderSession session, SqliteReadStore store, RawCaptureWriter capture)
    {
        _session = session;
        _store = store;
        _capture = capture;
    }

    /// <summary>
    /// Pairs with the Volatile.Write in Update so another thread sees the latest snapshot
    /// reference.
    /// </summary>
    public MonitorStatus Status => Volatile.Read(ref _status);

    public static ReaderMonitor Start(string host, string? knownDeviceMac, string dataDirectory)
    {
        Directory.CreateDirectory(dataDirectory);

        var capturesDirectory = Path.Combine(dataDirectory, "captures");
        Directory.CreateDirectory(capturesDirectory);

        // Without a known MAC, the host's dots become dashes so the label can be used in a file
        // name.
        var label = knownDeviceMac ?? host.Replace('.', '-');
        var captureFile = Path.Combine(capturesDirectory, $"{label}-{DateTime.Now:yyyyMMdd-HHmmss}{RawCaptureWriter.PlainExtension}");
        var databasePath = Path.Combine(dataDirectory, "outreach-local.db");

        // The store is opened first, so a store that cannot be opened leaves no capture file open.
        var store = new SqliteReadStore(databasePath);
        var capture = new RawCaptureWriter(captureFile, compress: true);

        var session = new ReaderSession(
            () => new TcpReaderTransport(host, ReaderEndpoints.DataPort),
            new ReaderSessionOptions { KnownDeviceMac = knownDeviceMac },
            capture);

        var monitor = new ReaderMonitor(session, store, capture) { CapturePath = capture.Path, DatabasePath = databasePath };
        session.Start();
        // The drain task is kept so DisposeAsync can wait for it before closing the store and
        // capture.
        monitor._drain = Task.Run(() => monitor.DrainAsync(monitor._cancellation.Token));
        return monitor;
    }

    /// <summary>Pulls recent reads for display; safe to drain from any thread.</summary>
    public bool TryDequeue(out ReadRow row) => _rows.TryDequeue(out row!);

    /// <summary>
    /// Looks for holes in the reader's own counter. Database truth, so it
    /// agrees with whatever has actually been stored.
    /// </summary>
    public IReadOnlyList<long> FindGaps()
        => Status.DeviceMac is { } mac
            ? [.. _store.FindGaps(mac).SelectMany(gap => Enumerable.Range(0, (int)gap.Count).Select(i => gap.FirstMissing + i))]
            : [];

    private async Task DrainAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The outer loop waits until events are ready and ends when WaitToReadAsync returns
            // false; the inner loop takes every ready event without awaiting.
            while (await _session.Events.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
            while (_session.Events.TryRead(out var observed))
            {
                Handle(observed);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void Handle(ReaderEvent observed)
    {
        switch (observed)
        {
            // A chip read with no device MAC matches no case and is dropped without being stored
            // or counted.
            case ChipReadEvent { DeviceMac: not null } chip:
                var inserted = _store.InsertChipRead(chip.DeviceMac, chip.Read, chip.ReceivedUtc);
                // A false insert counts as already held, not as a failure; the row is still
                // queued, marked AlreadyHeld.
                if (inserted) _stored++; else _alreadyHeld++;
                _rows.Enqueue(new ReadRow(1, chip.ReceivedUtc, chip.DeviceMac, null, chip.Read.LogId, chip.Read.ChipCode,
                    chip.Read.ReadTime, chip.Read.Rssi, chip.Read.Loop, chip.Read.IsRewind, AlreadyHeld: !inserted));
                Update(s => s with { StoredReads = _stored, AlreadyHeldReads = _alreadyHeld });
                break;

            // This is the only case that sets DeviceMac, and FindGaps returns an empty list until
            // it is set.
            case DeviceStatusEvent status:
                _store.InsertDeviceStatus(status.Status, status.ReceivedUtc);
                Update(s => s with
                {
                    DeviceMac = status.Status.FormatDeviceMac(),
                    IpAddress = status.Status.FormatIpAddress(),
                    BatteryPercent = status.Status.BatteryLevel,
                    ReaderClock = status.Status.ClockTime,
                    ReaderClockSeenAt = status.ReceivedUtc,
                    Gps = status.Status.GpsCoordinates,
                    DeviceType = status.Status.DeviceTypeMarker,
                });
                break;

            case BatteryEvent battery:
                Update(s => s with { BatteryPercent = battery.Percent });
                break;

            case ConnectionEvent connection:
                Update(s => s with
                {
                    Connected = connection.Connected,
                    Transport = connection.Transport,
                    LastMessage = connection.Connected ? $"Connected to {connection.Transport}" : $"Disconnected: {connection.Reason}",
                });
                break;

            case MalformedEvent malformed:
                _malformed++;
                Update(s => s with
                {
                    MalformedBlocks = _malformed,
                    LastMessage = $"{malformed.Bytes.Length} bytes not understood: {malformed.Reason}",
                });
                break;
        }
    }

    /// <summary>
    /// Only the drain task calls this, so reading _status and writing back the changed copy has no
    /// competing writer.
    /// </summary>
    private void Update(Func<MonitorStatus, MonitorStatus> change)
        => Volatile.Write(ref _status, change(_status));

    public async ValueTask DisposeAsync()
    {
        // Cancelling first ends the drain's wait, so awaiting _drain below can finish.
        await _cancellation.CancelAsync().ConfigureAwait(false);
        await _session.DisposeAsync().ConfigureAwait(false);
        try
        {
            if (_drain is not null)
            {
                // Cancellation is the expected end of the drain; any other exception still
                // propagates after the finally block closes the store and capture.
                try { await _drain.ConfigureAwait(false); } catch (OperationCanceledException) { }
            }
        }
        finally
        {
            // The store and capture are closed last because the drain may still be writing to them
            // until it finishes; a drain that failed still lets them close.
            _cancellation.Dispose();
            _store.Dispose();
            _capture.Dispose();
        }
    }
}
