using System.Net;
using System.Net.Http.Json;
using Outreach.Local.Core.Chips;
using Outreach.Local.Core.Scoring;
using Outreach.Local.Core.Storage;
using Outreach.Protocol;

namespace Outreach.Local.Core.Push;

/// <summary>The server push — sends what the laptop read, the manual times,
/// the clock offsets and the box heartbeats to a remote server.
///
/// Readings go in batches from a remote cursor kept in the read store
/// (<see cref="SqliteReadStore.RemoteCursors"/>) under keys prefixed
/// <c>server:</c>; when nothing lies beyond the cursor, a sweep sends the
/// readings not yet acknowledged.</summary>
public sealed class ServerReadPusher
{
    /// <summary>The fixed reader number, antenna number and reader time sent
    /// with every reading.</summary>
    private const byte FirmwareReaderNo = 1;
    private const byte FirmwareAntennaNo = 1;
    private const ulong FirmwareReaderTime = 0;

    private readonly ServerPushSettings _settings;
    private readonly SqliteReadStore _store;
    private readonly HttpClient _client;

    public ServerReadPusher(ServerPushSettings settings, SqliteReadStore store, HttpClient? client = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(store);
        _settings = settings;
        _store = store;
        _client = client ?? new HttpClient();
    }

    /// <summary>The readings still waiting beyond this server's cursor.</summary>
    public long Outstanding() => _store.CountAwaitingSync(Cursor());

    /// <summary>The highest position the configured server has been sent
    /// through — the maximum over every cursor key whose address, behind the
    /// <c>server:</c> prefix, identifies the same server.</summary>
    private long Cursor()
    {
        var target = ServerIdentity.Of(_settings.ServerUrl);
        var cursor = 0L;
        foreach (var (server, position) in _store.RemoteCursors())
        {
            if (server.StartsWith("server:", StringComparison.Ordinal)
                && ServerIdentity.Of(server["server:".Length..]) == target)
            {
                // Several keys can name the same server, so the furthest one wins. With no
                // matching key the cursor stays 0 and sending starts from the beginning.
                cursor = Math.Max(cursor, position);
            }
        }

        return cursor;
    }

    /// <summary>Signs in, sends one batch, and resolves what the server answered.
    /// A failure of any of those steps is one sentence in the result, and an
    /// empty outbox costs no request at all, sign-in included.</summary>
    public async Task<ServerPushResult> PushAsync(CancellationToken cancellationToken = default)
    {
        if (!_settings.IsConfigured)
        {
            return new ServerPushResult(0, 0, "No server is configured.");
        }

        var batch = _store.ReadsForSync(Cursor(), _settings.BatchSize);
        // An empty batch beyond the cursor switches to a sweep of older, unacknowledged readings,
        // and a sweep never moves the cursor.
        var sweeping = batch.Count == 0;
        if (sweeping)
        {
            batch = _store.UnacknowledgedReads(_settings.BatchSize);
        }

        if (batch.Count == 0)
        {
            // With nothing beyond the cursor and nothing unacknowledged, no request is made, not
            // even sign-in.
            return new ServerPushResult(0, 0, null);
        }

        var payload = new List<SyncedReadPayload>();
        var skipped = 0;
        foreach (var candidate in batch)
        {
            if (TryConvert(candidate, out var converted))
            {
                payload.Add(converted);
            }
            else
            {
                skipped++;
            }
        }

        if (payload.Count == 0)
        {
            // Every reading here is as unpushable as it will ever be, so it must
            // be resolved anyway — otherwise the outstanding count would never
            // reach zero.
            Resolve(batch);
            // This advances the cursor too, or the same unconvertible readings would come back as
            // the next batch forever.
            AdvanceCursor(sweeping, batch);
            return new ServerPushResult(0, skipped, null);
        }

        SyncAckPayload? ack;
        string? refused;
        try
        {
            await SignInAsync(cancellationToken).ConfigureAwait(false);
            using var response = await _client.PostAsJsonAsync(Address("api/sync/reads"), new SyncBatchPayload(payload), cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // An ack that can't be read comes back as null; held is then null too, and the whole
            // batch is resolved.
            ack = await AckAsync(response, cancellationToken).ConfigureAwait(false);
            refused = ack?.Refused;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // On failure nothing is acknowledged and the cursor stays put, so the same batch is
            // sent again next time.
            return new ServerPushResult(0, skipped, ex.Message);
        }

        // When the server names held boxes, the batch's readings of those boxes
        // are marked acknowledged; otherwise the whole batch is.
        var now = DateTimeOffset.UtcNow;
        var held = ack?.Held;
        if (held is { Count: > 0 })
        {
            // Readings are matched by box and record number, so another record from a held box is
            // not marked.
            var heldRecords = new HashSet<(uint Mac, uint Record)>(
                held.Select(h => (h.DeviceMac, h.RecordNo)));
            foreach (var candidate in batch)
            {
                if (TryDeviceMac(candidate.DeviceMac, out var mac)
                    && heldRecords.Contains((mac, candidate.LogId)))
                {
                    _store.MarkAcknowledged(candidate.DeviceMac, candidate.Seconds, candidate.Milliseconds, candidate.ChipCode, now);
                }
            }
        }
        else
        {
            // This also marks the readings TryConvert skipped, since they can never be sent.
            Resolve(batch);
        }

        // The cursor moves past the whole batch even when only held readings were acknowledged.
        // The others are reached again only by a sweep, and a sweep runs only once nothing lies
        // beyond the cursor.
        AdvanceCursor(sweeping, batch);
        return new ServerPushResult(payload.Count, skipped, null, refused);
    }

    /// <summary>Moves a finished batch's advancing cursor past its newest position
    /// — a sweep's reads are older than the cursor, so they don't.</summary>
    private void AdvanceCursor(bool sweeping, IReadOnlyList<SyncCandidate> batch)
    {
        if (!sweeping)
        {
            // The saved position is one past the last reading's ReceivedUtcMs, so a last reading
            // at 1700000000123 saves 1700000000124. This takes batch[^1] as the newest, so
            // ReadsForSync must return readings in ascending order. Cursor() only finds this key
            // again if CursorKey is "server:" followed by an address that ServerIdentity maps to
            // this server.
            _store.SaveRemoteCursor(_settings.CursorKey, batch[^1].ReceivedUtcMs + 1);
        }
    }

    private void Resolve(IReadOnlyList<SyncCandidate> batch)
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var candidate in batch)
        {
            _store.MarkAcknowledged(candidate.DeviceMac, candidate.Seconds, candidate.Milliseconds, candidate.ChipCode, now);
        }
    }

    /// <summary>The server's answer to a sync request, or null when the reply
    /// can't be read as one.</summary>
    private static async Task<SyncAckPayload?> AckAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<SyncAckPayload>(cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Signs in and sends the timer's manual entries as one batch. Rows
    /// are stamped pushed only after the server accepted them; a time that can't
    /// be converted is skipped. An empty list costs no request at all, sign-in
    /// included.</summary>
    public async Task<ServerPushResult> PushManualTimesAsync(IReadOnlyList<ManualTime> times, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(times);
        if (!_settings.IsConfigured)
        {
            return new ServerPushResult(0, 0, "No server is configured.");
        }

        var payload = new List<ManualTimePayload>();
        var sending = new List<long>();
        var skipped = 0;
        foreach (var time in times)
        {
            // A time that can't be converted never goes into sending, so it is never stamped
            // pushed here.
            if (!OutreachTime.TryFromDateTime(time.At, out var seconds, out var milliseconds))
            {
                skipped++;
                continue;
            }

            payload.Add(new ManualTimePayload(time.RaceId, time.RaceNumber, time.TimingPoint, seconds, milliseconds, time.EnteredUtc, time.Note));
            sending.Add(time.Id);
        }

        if (payload.Count == 0)
        {
            return new ServerPushResult(0, skipped, null);
        }

        try
        {
            await SignInAsync(cancellationToken).ConfigureAwait(false);
            using var response = await _client.PostAsJsonAsync(Address("api/sync/manual"), new ManualBatchPayload(payload), cancellationToken).ConfigureAwait(false);
            // Failure keeps the rows waiting.
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            return new ServerPushResult(0, skipped, ex.Message);
        }

        // Stamping comes only after a success status, so a failed post leaves every row waiting.
        _store.MarkManualTimesPushed(sending, DateTimeOffset.UtcNow);
        return new ServerPushResult(payload.Count, skipped, null);
    }

    /// <summary>Signs in and sends the laptop's per-box clock corrections, one
    /// request a box. Only answered boxes are stamped, so the next push re-sends
    /// the rest. An empty map costs no request, sign-in included.</summary>
    public async Task<ServerPushResult> PushClockOffsetsAsync(IReadOnlyDictionary<string, TimeSpan> offsets, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(offsets);
        if (!_settings.IsConfigured)
        {
            return new ServerPushResult(0, 0, "No server is configured.");
        }

        if (offsets.Count == 0)
        {
            return new ServerPushResult(0, 0, null);
        }

        var sent = new List<string>();
        var skipped = 0;
        try
        {
            await SignInAsync(cancellationToken).ConfigureAwait(false);
            foreach (var (device, offset) in offsets)
            {
                using var response = await _client.PostAsJsonAsync(
                    Address("api/boxes/" + device + "/clock"),
                    new ClockOffsetPayload(offset.TotalSeconds, null),
                    cancellationToken).ConfigureAwait(false);
                // A 404 means the server doesn't know the box: counted as
                // skipped and stamped, not a failure for the run.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    skipped++;
                    sent.Add(device);
                    continue;
                }

                response.EnsureSuccessStatusCode();
                sent.Add(device);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // Confirmed rows stay stamped; the unconfirmed ones keep riding along.
            _store.MarkDeviceOffsetsPushed(sent, DateTimeOffset.UtcNow);
            // Pushed counts only real successes. With five boxes where three were answered and one
            // of them gave 404, sent is 3, skipped is 1, and 2 count as pushed.
            return new ServerPushResult(sent.Count - skipped, skipped, ex.Message);
        }

        _store.MarkDeviceOffsetsPushed(sent, DateTimeOffset.UtcNow);
        return new ServerPushResult(sent.Count - skipped, skipped, null);
    }

    /// <summary>Signs in and sends the heartbeat as one batch request: every box
    /// seen, with its battery, address, position, reader time, transport and
    /// transponder mode. Nothing is stamped — the next push carries the current
    /// snapshot.</summary>
    public async Task<ServerPushResult> PushHeartbeatAsync(IReadOnlyList<SeenBox> seen, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(seen);
        if (!_settings.IsConfigured)
        {
            return new ServerPushResult(0, 0, "No server is configured.");
        }

        if (seen.Count == 0)
        {
            return new ServerPushResult(0, 0, null);
        }

        var payload = new List<HeartbeatPayload>();
        var skipped = 0;
        foreach (var box in seen)
        {
            if (TryDeviceMac(box.DeviceMac, out var mac))
            {
                payload.Add(new HeartbeatPayload(mac, DateTimeOffset.FromUnixTimeMilliseconds(box.SeenUtcMs), box.BatteryLevel, box.BatteryType, box.IpAddress, box.Gps, box.ReaderSeconds, box.Transport, box.TransponderMode));
            }
            else
            {
                skipped++;
            }
        }

        if (payload.Count == 0)
        {
            return new ServerPushResult(0, skipped, null);
        }

        string? refused;
        try
        {
            await SignInAsync(cancellationToken).ConfigureAwait(false);
            using var response = await _client.PostAsJsonAsync(Address("api/sync/heartbeat"), new HeartbeatBatchPayload(payload), cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // A heartbeat stamps nothing, so an unreadable ack only leaves refused null.
            refused = (await AckAsync(response, cancellationToken).ConfigureAwait(false))?.Refused;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            return new ServerPushResult(0, skipped, ex.Message);
        }

        return new ServerPushResult(payload.Count, skipped, null, refused);
    }

    /// <summary>Signs in once, to prove the name and password the settings hold.
    /// Null is a working sign-in; anything else is the error sentence to show.</summary>
    public async Task<string?> TestAsync(CancellationToken cancellationToken = default)
    {
        if (!_settings.IsConfigured)
        {
            return "No server is configured.";
        }

        try
        {
            await SignInAsync(cancellationToken).ConfigureAwait(false);
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            return ex.Message;
        }
    }

    /// <summary>Posts the configured name and password to the login endpoint; a
    /// refusal is an <see cref="InvalidOperationException"/> naming the user and
    /// the status code.</summary>
    private async Task SignInAsync(CancellationToken cancellationToken)
    {
        // System.Net.Http.Json writes with web defaults, so the body's properties go out as
        // "username" and "password".
        using var response = await _client.PostAsJsonAsync(Address("api/login"), new { _settings.Username, _settings.Password }, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Each caller catches this type, so a refused sign-in becomes the result's error
            // sentence instead of escaping.
            throw new InvalidOperationException($"The server refused the sign-in for '{_settings.Username}' ({(int)response.StatusCode}).");
        }
    }

    private Uri Address(string path) => new(_settings.ServerUrl.TrimEnd('/') + "/" + path);

    /// <summary>Maps one stored reading to the server's batch entry — or refuses
    /// it when its MAC or chip code can't be converted.</summary>
    internal static bool TryConvert(SyncCandidate read, out SyncedReadPayload payload)
    {
        ArgumentNullException.ThrowIfNull(read);
        // The out parameter must be assigned on the refusing path as well; callers use it only
        // when true is returned.
        payload = null!;
        if (!TryDeviceMac(read.DeviceMac, out var mac) || !TryChipCode(read, out var code))
        {
            return false;
        }

        payload = new SyncedReadPayload(
            mac,
            read.LogId,
            FirmwareReaderNo,
            (byte)(read.IsUhf ? 0 : 1), // TransponderType: 0 = UHF, 1 = HF
            code,
            read.Seconds,
            read.Milliseconds,
            (byte)read.BatteryOrChannel,
            FirmwareAntennaNo,
            FirmwareReaderTime,
            DateTimeOffset.FromUnixTimeMilliseconds(read.ReceivedUtcMs));
        return true;
    }

    /// <summary>A MAC's unsigned form from exactly six hex digits; spaces,
    /// dashes, colons and dots are ignored.</summary>
    private static bool TryDeviceMac(string text, out uint mac)
    {
        mac = 0;
        // Six hex digits are at most 24 bits, so the value always fits a uint. "AB-CD-EF" gives
        // 0xABCDEF, which is 11259375.
        Span<char> hex = stackalloc char[6];
        var digits = 0;
        foreach (var ch in text)
        {
            switch (ch)
            {
                case ' ' or '-' or ':' or '.':
                    continue;
                default:
                    // A seventh digit fails here, before it could be written past the six-place
                    // buffer.
                    if (digits == hex.Length || !Uri.IsHexDigit(ch))
                    {
                        return false;
                    }

                    hex[digits++] = ch;
                    break;
            }
        }

        // Fewer than six digits fail too, so "AB:CD" is refused rather than read as a short MAC.
        return digits == hex.Length && uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out mac);
    }

    /// <summary>The chip's packed number.</summary>
    private static bool TryChipCode(SyncCandidate read, out ulong code) =>
        ChipCode.TryPack(read.ChipCode, read.IsUhf, read.CodeBase, out code);
}
