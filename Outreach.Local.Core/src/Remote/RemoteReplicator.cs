using System.Collections.Concurrent;
using Outreach.Local.Core.Storage;
using Outreach.Protocol;
using Outreach.Protocol.Local;

namespace Outreach.Local.Core.Remote;

/// <summary>What one poll of a remote feed did.</summary>
/// <param name="Stored">Reads written to the store for the first time.</param>
/// <param name="SupersededByLocalCopy">Reads the store already held, most often from the box itself.</param>
public sealed record RemoteBatch(int Stored, int SupersededByLocalCopy);

/// <summary>
/// Follows a remote feed by its key and copies the reads of the boxes being collected into the
/// local store, queueing a row for each one for the Reads grid.
/// </summary>
public sealed class RemoteReplicator
{
    private readonly SqliteReadStore _store;
    private readonly IRemoteChipFeed _feed;
    private readonly ConcurrentQueue<ReadRow> _rows;
    private readonly Func<string, bool> _isCollecting;
    private long _cursor;

    public RemoteReplicator(SqliteReadStore store, IRemoteChipFeed feed, ConcurrentQueue<ReadRow> rows, Func<string, bool> isCollecting)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(feed);
        _store = store;
        _feed = feed;
        _rows = rows;
        _isCollecting = isCollecting;
    }

    /// <summary>Starts after the feed's newest read, so only reads from now on are copied. Returns that key.</summary>
    public async Task<long> StartFromLatestAsync(CancellationToken cancellationToken = default)
        => _cursor = await _feed.GetLatestKeyAsync(cancellationToken).ConfigureAwait(false);

    public Task<IReadOnlyList<RemoteDeviceInfo>> ListDevicesAsync(CancellationToken cancellationToken = default)
        => _feed.ListDevicesAsync(cancellationToken);

    public Task SetDeviceNameAsync(string deviceMac, string name, CancellationToken cancellationToken = default)
        => _feed.SetDeviceNameAsync(deviceMac, name, cancellationToken);

    /// <summary>
    /// Fetches up to <paramref name="maxRows"/> reads after the cursor and stores those of the boxes
    /// being collected. The cursor passes every row fetched, so a box not collected now is not
    /// fetched again later.
    /// </summary>
    public async Task<RemoteBatch> PollAsync(int maxRows, CancellationToken cancellationToken = default)
    {
        var rows = await _feed.FetchAsync(_cursor, maxRows, cancellationToken).ConfigureAwait(false);
        int stored = 0, superseded = 0;
        var receivedUtc = DateTimeOffset.UtcNow;
        foreach (var row in rows)
        {
            _cursor = Math.Max(_cursor, row.Key);
            // A read before 1980 has no reader time to be stored under.
            if (!_isCollecting(row.DeviceMac) || !OutreachTime.TryFromDateTime(row.ReadClock, out var seconds, out var milliseconds))
                continue;

            var read = new LocalChipRead { ChipCode = row.ChipCode, Seconds = seconds, Milliseconds = milliseconds, Loop = row.AntennaNo };
            var inserted = _store.InsertChipRead(row.DeviceMac, read, receivedUtc);
            if (inserted) stored++;
            else superseded++;

            _rows.Enqueue(new ReadRow(
                0, receivedUtc, row.DeviceMac, _store.GetCurrentBinding(row.DeviceMac),
                read.LogId, read.ChipCode, read.ReadTime, read.Rssi, read.Loop, read.IsRewind, !inserted));
        }

        return new RemoteBatch(stored, superseded);
    }
}
