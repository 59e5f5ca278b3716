using System.Globalization;
using Microsoft.Data.Sqlite;
using Outreach.Local.Core.Chips;
using Outreach.Local.Core.Export;
using Outreach.Local.Core.Field;
using Outreach.Local.Core.Scoring;
using Outreach.Protocol;
using Outreach.Protocol.Local;
using Outreach.Protocol.Records;

namespace Outreach.Local.Core.Storage;

/// <summary>
/// The local SQLite store: every chip read and status report, the reader slots and the boxes'
/// timing points, the push and sync marks, and the field held for scoring.
/// </summary>
/// <remarks>
/// One connection is held open for the life of the store, and every call runs under one lock, so
/// the fleet's drain loops and the window can share it. Reader times are kept as the reader's own
/// seconds and milliseconds; a box's clock offset is applied as they are read back. Arrival and
/// mark times are Unix epoch milliseconds.
/// </remarks>
public sealed class SqliteReadStore : IDisposable
{
    /// <summary>How long reads are kept before the start-up housekeeping removes them.</summary>
    public static readonly TimeSpan DefaultRetention = TimeSpan.FromDays(60);

    /// <summary>What a purge removed and how much of the file it gave back.</summary>
    public sealed record PurgeResult(bool Removed, long Reads, long BytesReclaimed);

    /// <summary>What the store holds: reads, boxes, the first and last arrival, and the file size.</summary>
    public sealed record StoredReads(long Reads, int Boxes, DateTimeOffset? First, DateTimeOffset? Last, long Bytes);

    private const string Schema = """
        CREATE TABLE IF NOT EXISTS reads (
            device_mac TEXT NOT NULL, seconds INTEGER NOT NULL, milliseconds INTEGER NOT NULL, chip_code TEXT NOT NULL,
            record_no INTEGER NOT NULL, log_id INTEGER NOT NULL, loop INTEGER NOT NULL, rssi INTEGER NOT NULL,
            is_rewind INTEGER NOT NULL, is_uhf INTEGER NOT NULL, battery_or_channel INTEGER NOT NULL, code_base INTEGER,
            timing_point TEXT, received_ms INTEGER NOT NULL, acknowledged_ms INTEGER, pushed_ms INTEGER,
            UNIQUE (device_mac, seconds, milliseconds, chip_code));
        CREATE INDEX IF NOT EXISTS reads_received ON reads (received_ms);
        CREATE TABLE IF NOT EXISTS device_status (
            device_mac TEXT NOT NULL, received_ms INTEGER NOT NULL, battery_level INTEGER, battery_type INTEGER,
            ip_address TEXT, gps TEXT, reader_seconds INTEGER);
        CREATE TABLE IF NOT EXISTS bindings (
            device_mac TEXT NOT NULL, timing_point TEXT NOT NULL, from_ms INTEGER NOT NULL, to_ms INTEGER);
        CREATE TABLE IF NOT EXISTS reader_models (device_mac TEXT PRIMARY KEY, model TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS reader_slots (
            number INTEGER PRIMARY KEY, device_key TEXT, address TEXT, timing_point TEXT, sort_order INTEGER);
        CREATE TABLE IF NOT EXISTS remote_cursors (key TEXT PRIMARY KEY, position INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS manual_times (
            id INTEGER PRIMARY KEY, race_id INTEGER NOT NULL, race_number INTEGER NOT NULL, timing_point TEXT NOT NULL,
            at_ticks INTEGER NOT NULL, entered_ms INTEGER NOT NULL, note TEXT, pushed_ms INTEGER);
        CREATE TABLE IF NOT EXISTS device_offsets (
            device_mac TEXT PRIMARY KEY, offset_ticks INTEGER NOT NULL, pushed_ms INTEGER);
        CREATE TABLE IF NOT EXISTS field_events (
            event_id INTEGER PRIMARY KEY, name TEXT NOT NULL, venue TEXT, source TEXT, pulled_ms INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS field_races (
            race_id INTEGER PRIMARY KEY, event_id INTEGER NOT NULL, name TEXT NOT NULL, starts_local TEXT,
            ends_local TEXT, sort_order INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS field_waves (
            wave_id INTEGER NOT NULL, race_id INTEGER NOT NULL, event_id INTEGER NOT NULL, name TEXT, starts_local TEXT);
        CREATE TABLE IF NOT EXISTS field_entrants (
            entrant_id INTEGER NOT NULL, event_id INTEGER NOT NULL, race_number INTEGER, given_name TEXT,
            family_name TEXT, club TEXT, gender TEXT);
        CREATE TABLE IF NOT EXISTS field_entries (
            entrant_id INTEGER NOT NULL, race_id INTEGER NOT NULL, event_id INTEGER NOT NULL, category TEXT);
        CREATE TABLE IF NOT EXISTS field_chips (
            entrant_id INTEGER NOT NULL, event_id INTEGER NOT NULL, chip_code TEXT NOT NULL, code_kind INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS race_setup (
            race_id INTEGER PRIMARY KEY, gun_ticks INTEGER, finish_point TEXT, split_point TEXT, format INTEGER,
            lap_point TEXT, lap_count INTEGER, duration_ticks INTEGER, lap_gap_ticks INTEGER);
        CREATE TABLE IF NOT EXISTS desk_entrants (
            local_id INTEGER PRIMARY KEY, race_id INTEGER NOT NULL, race_number INTEGER, name TEXT NOT NULL,
            club TEXT, chip_code TEXT, code_kind INTEGER NOT NULL DEFAULT 0, gender TEXT, category TEXT,
            birth_ticks INTEGER, entrant_id INTEGER);
        """;

    /// <summary>A read's reader time with its box's clock offset applied, in ticks from the reader epoch.</summary>
    private const string ReadTicks = "((r.seconds * 1000 + r.milliseconds) * 10000 + COALESCE(o.offset_ticks, 0))";

    private const string ExportColumns = """
        SELECT r.device_mac, r.timing_point, r.chip_code, r.seconds, r.milliseconds, r.received_ms, r.record_no,
               r.loop, r.rssi, r.is_rewind, r.is_uhf, r.code_base, COALESCE(o.offset_ticks, 0)
        FROM reads r LEFT JOIN device_offsets o ON o.device_mac = r.device_mac
        """;

    private const string Filtered = $"""
         WHERE (@from IS NULL OR {ReadTicks} >= @from) AND (@to IS NULL OR {ReadTicks} <= @to)
           AND (@point IS NULL OR r.timing_point = @point COLLATE NOCASE)
           AND (@mac IS NULL OR r.device_mac = @mac COLLATE NOCASE)
           AND (@rewinds = 1 OR r.is_rewind = 0)
        """;

    private const string SyncColumns = """
        SELECT device_mac, log_id, chip_code, is_uhf, code_base, seconds, milliseconds, battery_or_channel, received_ms
        FROM reads
        """;

    private const string CurrentBinding =
        "SELECT timing_point FROM bindings WHERE device_mac = @mac AND to_ms IS NULL ORDER BY from_ms DESC LIMIT 1";

    private readonly object _gate = new();
    private readonly SqliteConnection _connection;
    private readonly string _path;

    /// <summary>Opens the store at a file path, creating the file and its tables when missing.</summary>
    public SqliteReadStore(string databasePath)
    {
        _path = databasePath;
        _connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString());
        _connection.Open();
        Execute(Schema);
    }

    // === reads ===

    /// <summary>
    /// Stores one chip read under the timing point its box is bound to now. A read is the same read
    /// when its box, reader time and chip are; one that arrives live as well is not a rewind.
    /// </summary>
    /// <returns>True when the read was new; false when the store already held it.</returns>
    public bool InsertChipRead(string deviceMac, LocalChipRead read, DateTimeOffset receivedUtc, ChipCodeBase? codeBase = null)
    {
        lock (_gate)
        {
            var inserted = Execute($"""
                INSERT OR IGNORE INTO reads (device_mac, seconds, milliseconds, chip_code, record_no, log_id, loop, rssi,
                    is_rewind, is_uhf, battery_or_channel, code_base, timing_point, received_ms)
                VALUES (@mac, @seconds, @ms, @chip, @record, @log, @loop, @rssi, @rewind, @uhf, @battery, @base,
                    ({CurrentBinding}), @received)
                """,
                ("@mac", deviceMac), ("@seconds", read.Seconds), ("@ms", read.Milliseconds), ("@chip", read.ChipCode),
                ("@record", read.RecordNo), ("@log", read.LogId), ("@loop", read.Loop), ("@rssi", read.Rssi),
                ("@rewind", read.IsRewind), ("@uhf", read.IsUhf), ("@battery", read.BatteryOrChannel),
                ("@base", (int?)codeBase), ("@received", receivedUtc.ToUnixTimeMilliseconds())) == 1;
            if (!inserted && !read.IsRewind)
                Execute("UPDATE reads SET is_rewind = 0 WHERE device_mac = @mac AND seconds = @seconds AND milliseconds = @ms AND chip_code = @chip",
                    ("@mac", deviceMac), ("@seconds", read.Seconds), ("@ms", read.Milliseconds), ("@chip", read.ChipCode));
            return inserted;
        }
    }

    /// <summary>Stores one status report as it arrived.</summary>
    public void InsertDeviceStatus(DeviceStatus status, DateTimeOffset receivedUtc)
        => Execute("""
            INSERT INTO device_status (device_mac, received_ms, battery_level, battery_type, ip_address, gps, reader_seconds)
            VALUES (@mac, @received, @level, @type, @ip, @gps, @seconds)
            """,
            ("@mac", status.FormatDeviceMac()), ("@received", receivedUtc.ToUnixTimeMilliseconds()),
            ("@level", status.BatteryLevel), ("@type", status.BatteryType), ("@ip", status.FormatIpAddress()),
            ("@gps", status.GpsCoordinates), ("@seconds", status.Seconds));

    /// <summary>
    /// The runs of record numbers missing from a box's own counter. Reads are walked in reader-time
    /// order; a number lower than the one before is a cleared log, and starts a new run.
    /// </summary>
    public IReadOnlyList<RecordGap> FindGaps(string deviceMac) => Walk(deviceMac).Gaps;

    /// <summary>
    /// Where to replay a box's log from: the reader time before the first gap of its current log,
    /// or the last read held when that log has no gap. Null when nothing is held for the box.
    /// </summary>
    public RecoveryPlan? PlanRecovery(string deviceMac)
    {
        var walk = Walk(deviceMac);
        if (walk.LastSeconds is not { } last) return null;
        var from = walk.Gaps.Skip(walk.CurrentLogStarts).Select(g => (uint?)g.BeforeSeconds).FirstOrDefault() ?? last;
        return new RecoveryPlan(from, walk.Gaps, walk.Gaps.Sum(g => g.Count), walk.Resets);
    }

    private (List<RecordGap> Gaps, int Resets, int CurrentLogStarts, uint? LastSeconds) Walk(string deviceMac)
    {
        var rows = Query("SELECT record_no, seconds FROM reads WHERE device_mac = @mac ORDER BY seconds, milliseconds, record_no",
            r => (Record: r.GetInt64(0), Seconds: (uint)r.GetInt64(1)), ("@mac", deviceMac));
        var gaps = new List<RecordGap>();
        int resets = 0, currentLogStarts = 0;
        for (var i = 1; i < rows.Count; i++)
        {
            var (before, after) = (rows[i - 1], rows[i]);
            if (after.Record < before.Record)
            {
                resets++;
                currentLogStarts = gaps.Count;
            }
            else if (after.Record > before.Record + 1)
                gaps.Add(new RecordGap(before.Record + 1, after.Record - 1, before.Seconds, after.Seconds));
        }
        return (gaps, resets, currentLogStarts, rows.Count == 0 ? null : rows[^1].Seconds);
    }

    /// <summary>
    /// The reads a filter takes, in arrival order. Rewinds are left out when either the filter or
    /// <paramref name="includeRewinds"/> says so; <paramref name="fromArrivalMs"/> keeps only reads
    /// that arrived at or after that epoch millisecond; <paramref name="max"/> keeps only the first ones.
    /// </summary>
    public IReadOnlyList<ExportRead> ExportReads(ExportFilter filter, bool includeRewinds = true, long? fromArrivalMs = null, int? max = null)
        => Query(ExportColumns + Filtered + " AND (@arrival IS NULL OR r.received_ms >= @arrival) ORDER BY r.received_ms, r.rowid LIMIT @max",
            ToExportRead, [.. FilterParameters(filter with { IncludeRewinds = filter.IncludeRewinds && includeRewinds }), ("@arrival", fromArrivalMs), ("@max", max ?? -1)]);

    /// <summary>
    /// Each timing point boxes have been bound to, in the order first bound, with what it read since
    /// <paramref name="since"/> (reader time). Points no box is on any more are left out unless asked for.
    /// </summary>
    public IReadOnlyList<TimingPointSummary> SummariseTimingPoints(DateTime? since = null, bool includeInactive = false)
        => Query($"""
            SELECT b.timing_point, COALESCE(s.devices, 0), COALESCE(s.reads, 0), COALESCE(s.chips, 0), s.last
            FROM (SELECT timing_point, MIN(from_ms) AS first, MAX(to_ms IS NULL) AS active FROM bindings GROUP BY timing_point) b
            LEFT JOIN (SELECT r.timing_point, COUNT(DISTINCT r.device_mac) AS devices, COUNT(*) AS reads,
                              COUNT(DISTINCT r.chip_code) AS chips, MAX(r.received_ms) AS last
                       FROM reads r LEFT JOIN device_offsets o ON o.device_mac = r.device_mac
                       WHERE @since IS NULL OR {ReadTicks} >= @since GROUP BY r.timing_point) s
                ON s.timing_point = b.timing_point
            WHERE @inactive = 1 OR b.active = 1
            ORDER BY b.first
            """,
            r => new TimingPointSummary(r.GetString(0), r.GetInt32(1), r.GetInt64(2), r.GetInt64(3),
                r.IsDBNull(4) ? null : DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(4))),
            ("@since", Ticks(since)), ("@inactive", includeInactive));

    /// <summary>Every timing point name a box has been bound to, in the order first bound.</summary>
    public IEnumerable<string> TimingPointNames()
        => Query("SELECT timing_point FROM bindings GROUP BY timing_point ORDER BY MIN(from_ms)", r => r.GetString(0));

    /// <summary>Takes every box off a timing point; its reads keep the point.</summary>
    /// <returns>How many boxes were taken off.</returns>
    public int RetireTimingPoint(string timingPoint, DateTimeOffset atUtc)
        => Execute("UPDATE bindings SET to_ms = @at WHERE timing_point = @point AND to_ms IS NULL",
            ("@at", atUtc.ToUnixTimeMilliseconds()), ("@point", timingPoint));

    /// <summary>Removes the reads and status reports that arrived before the cutoff, and compacts the file.</summary>
    public PurgeResult PurgeOlderThan(DateTimeOffset cutoffUtc)
    {
        lock (_gate)
        {
            var cutoff = cutoffUtc.ToUnixTimeMilliseconds();
            var reads = Execute("DELETE FROM reads WHERE received_ms < @cutoff", ("@cutoff", cutoff));
            Execute("DELETE FROM device_status WHERE received_ms < @cutoff", ("@cutoff", cutoff));
            if (reads == 0) return new PurgeResult(false, 0, 0);
            var before = FileBytes();
            Execute("VACUUM");
            return new PurgeResult(true, reads, Math.Max(0, before - FileBytes()));
        }
    }

    /// <summary>How many reads are held, from how many boxes, over what span, in how big a file.</summary>
    public StoredReads SummariseStoredReads()
        => Query("SELECT COUNT(*), COUNT(DISTINCT device_mac), MIN(received_ms), MAX(received_ms) FROM reads",
            r => new StoredReads(r.GetInt64(0), r.GetInt32(1),
                r.IsDBNull(2) ? null : DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(2)),
                r.IsDBNull(3) ? null : DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(3)), FileBytes()))[0];

    /// <summary>Removes every read and status report.</summary>
    /// <returns>How many reads were removed.</returns>
    public long ClearReads()
    {
        lock (_gate)
        {
            var removed = Execute("DELETE FROM reads");
            Execute("DELETE FROM device_status");
            Execute("VACUUM");
            return removed;
        }
    }

    private long FileBytes() => File.Exists(_path) ? new FileInfo(_path).Length : 0;

    // === readers, slots and timing points ===

    /// <summary>The reader model last heard for each device.</summary>
    public IReadOnlyDictionary<string, string> LoadReaderModels()
        => Query("SELECT device_mac, model FROM reader_models", r => (r.GetString(0), r.GetString(1)))
            .ToDictionary(p => p.Item1, p => p.Item2);

    public void SaveReaderModel(string deviceMac, string model)
        => Execute("INSERT OR REPLACE INTO reader_models (device_mac, model) VALUES (@mac, @model)",
            ("@mac", deviceMac), ("@model", model));

    /// <summary>The saved slots by number.</summary>
    public IReadOnlyDictionary<int, (string? DeviceKey, string? Address, string? TimingPoint, int? SortOrder)> LoadSlots()
        => Query("SELECT number, device_key, address, timing_point, sort_order FROM reader_slots",
                r => (Number: r.GetInt32(0), Slot: (Text(r, 1), Text(r, 2), Text(r, 3), r.IsDBNull(4) ? (int?)null : r.GetInt32(4))))
            .ToDictionary(p => p.Number, p => p.Slot);

    /// <summary>Saves a slot's box, address and timing point, keeping its place in the list.</summary>
    public void SaveSlot(int slotNumber, string? deviceKey, string? address, string? timingPoint)
        => Execute("""
            INSERT INTO reader_slots (number, device_key, address, timing_point) VALUES (@number, @key, @address, @point)
            ON CONFLICT (number) DO UPDATE SET device_key = @key, address = @address, timing_point = @point
            """,
            ("@number", slotNumber), ("@key", deviceKey), ("@address", address), ("@point", timingPoint));

    /// <summary>Saves a slot's place in the reader list; null takes it off the list.</summary>
    public void SaveSlotOrder(int slotNumber, int? sortOrder)
        => Execute("""
            INSERT INTO reader_slots (number, sort_order) VALUES (@number, @order)
            ON CONFLICT (number) DO UPDATE SET sort_order = @order
            """,
            ("@number", slotNumber), ("@order", sortOrder));

    /// <summary>The slot each saved box sits in, by its device key.</summary>
    public IReadOnlyDictionary<string, int> LoadBoxPlaces()
        => Query("SELECT device_key, number FROM reader_slots WHERE device_key IS NOT NULL", r => (r.GetString(0), r.GetInt32(1)))
            .ToDictionary(p => p.Item1, p => p.Item2, StringComparer.OrdinalIgnoreCase);

    /// <summary>The timing point a box is bound to now, or null.</summary>
    public string? GetCurrentBinding(string deviceMac)
        => Query(CurrentBinding, r => r.GetString(0), ("@mac", deviceMac)).FirstOrDefault();

    /// <summary>Binds a box to a timing point from a moment on, ending the binding it had. The same point again changes nothing.</summary>
    public void BindDevice(string deviceMac, string timingPoint, DateTimeOffset atUtc)
    {
        lock (_gate)
        {
            if (GetCurrentBinding(deviceMac) == timingPoint) return;
            UnbindDevice(deviceMac, atUtc);
            Execute("INSERT INTO bindings (device_mac, timing_point, from_ms) VALUES (@mac, @point, @at)",
                ("@mac", deviceMac), ("@point", timingPoint), ("@at", atUtc.ToUnixTimeMilliseconds()));
        }
    }

    /// <summary>Ends a box's binding at a moment.</summary>
    public void UnbindDevice(string deviceMac, DateTimeOffset atUtc)
        => Execute("UPDATE bindings SET to_ms = @at WHERE device_mac = @mac AND to_ms IS NULL",
            ("@at", atUtc.ToUnixTimeMilliseconds()), ("@mac", deviceMac));

    /// <summary>This machine's course: each box bound now and its timing point, in the order bound.</summary>
    public IReadOnlyList<(string Name, string Mac)> CourseHere()
        => Query("SELECT timing_point, device_mac FROM bindings WHERE to_ms IS NULL ORDER BY from_ms",
            r => (r.GetString(0), r.GetString(1)));

    // === the SQL Server push ===

    /// <summary>How many reads have not been pushed yet.</summary>
    public long CountAwaitingPush() => Scalar("SELECT COUNT(*) FROM reads WHERE pushed_ms IS NULL");

    /// <summary>Up to <paramref name="max"/> unpushed reads the filter takes, oldest arrival first.</summary>
    public IReadOnlyList<ExportRead> ReadsAwaitingPush(ExportFilter? filter, int max)
        => Query(ExportColumns + Filtered + " AND r.pushed_ms IS NULL ORDER BY r.received_ms, r.rowid LIMIT @max",
            ToExportRead, [.. FilterParameters(filter ?? new ExportFilter()), ("@max", max)]);

    public void MarkPushed(ExportRead read, DateTimeOffset pushedUtc)
    {
        OutreachTime.TryFromDateTime(read.RawReadTime, out var seconds, out var milliseconds);
        Execute("UPDATE reads SET pushed_ms = @at WHERE device_mac = @mac AND seconds = @seconds AND milliseconds = @ms AND chip_code = @chip",
            ("@at", pushedUtc.ToUnixTimeMilliseconds()), ("@mac", read.DeviceMac), ("@seconds", seconds),
            ("@ms", milliseconds), ("@chip", read.ChipCode));
    }

    /// <summary>Makes the pushed reads the filter takes wait for a push again.</summary>
    /// <returns>How many reads were marked.</returns>
    public int ResetPushed(ExportFilter filter)
        => Execute($"UPDATE reads SET pushed_ms = NULL WHERE rowid IN (SELECT r.rowid FROM reads r LEFT JOIN device_offsets o ON o.device_mac = r.device_mac {Filtered} AND r.pushed_ms IS NOT NULL)",
            FilterParameters(filter));

    // === the timing-server sync ===

    /// <summary>How many reads arrived at or after a cursor.</summary>
    public long CountAwaitingSync(long cursor) => Scalar("SELECT COUNT(*) FROM reads WHERE received_ms >= @cursor", ("@cursor", cursor));

    /// <summary>The position saved under each cursor key.</summary>
    public IReadOnlyDictionary<string, long> RemoteCursors()
        => Query("SELECT key, position FROM remote_cursors", r => (r.GetString(0), r.GetInt64(1))).ToDictionary(p => p.Item1, p => p.Item2);

    public void SaveRemoteCursor(string key, long position)
        => Execute("INSERT OR REPLACE INTO remote_cursors (key, position) VALUES (@key, @position)", ("@key", key), ("@position", position));

    /// <summary>Up to <paramref name="max"/> reads that arrived at or after a cursor, in ascending arrival order.</summary>
    public IReadOnlyList<SyncCandidate> ReadsForSync(long cursor, int max)
        => Query(SyncColumns + " WHERE received_ms >= @cursor ORDER BY received_ms, rowid LIMIT @max", ToSyncCandidate,
            ("@cursor", cursor), ("@max", max));

    /// <summary>Up to <paramref name="max"/> reads no server has acknowledged, oldest first.</summary>
    public IReadOnlyList<SyncCandidate> UnacknowledgedReads(int max)
        => Query(SyncColumns + " WHERE acknowledged_ms IS NULL ORDER BY received_ms, rowid LIMIT @max", ToSyncCandidate, ("@max", max));

    public void MarkAcknowledged(string deviceMac, uint seconds, ushort milliseconds, string? chipCode, DateTimeOffset atUtc)
        => Execute("UPDATE reads SET acknowledged_ms = @at WHERE device_mac = @mac AND seconds = @seconds AND milliseconds = @ms AND chip_code IS @chip",
            ("@at", atUtc.ToUnixTimeMilliseconds()), ("@mac", deviceMac), ("@seconds", seconds), ("@ms", milliseconds), ("@chip", chipCode));

    /// <summary>The manual times, of one race or all, optionally only those not pushed yet, in the order entered.</summary>
    public IReadOnlyList<ManualTime> ManualTimes(long? raceId = null, bool unsentOnly = false)
        => Query("""
            SELECT id, race_id, race_number, timing_point, at_ticks, entered_ms, note, pushed_ms FROM manual_times
            WHERE (@race IS NULL OR race_id = @race) AND (@unsent = 0 OR pushed_ms IS NULL) ORDER BY id
            """,
            r => new ManualTime(r.GetInt64(1), r.GetInt32(2), r.GetString(3), new DateTime(r.GetInt64(4)),
                DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(5)), Text(r, 6))
            {
                Id = r.GetInt64(0),
                PushedUtc = r.IsDBNull(7) ? null : DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(7)),
            },
            ("@race", raceId), ("@unsent", unsentOnly));

    /// <summary>Keeps a time typed by hand, unsent; returns its id.</summary>
    public long AddManualTime(ManualTime time)
        => Scalar("""
            INSERT INTO manual_times (race_id, race_number, timing_point, at_ticks, entered_ms, note)
            VALUES (@race, @number, @point, @at, @entered, @note); SELECT last_insert_rowid()
            """,
            ("@race", time.RaceId), ("@number", time.RaceNumber), ("@point", time.TimingPoint), ("@at", time.At.Ticks),
            ("@entered", time.EnteredUtc.ToUnixTimeMilliseconds()), ("@note", time.Note));

    public void MarkManualTimesPushed(IEnumerable<long> ids, DateTimeOffset atUtc)
    {
        lock (_gate)
            foreach (var id in ids)
                Execute("UPDATE manual_times SET pushed_ms = @at WHERE id = @id", ("@at", atUtc.ToUnixTimeMilliseconds()), ("@id", id));
    }

    /// <summary>The box clock offsets not pushed since they were set.</summary>
    public IReadOnlyDictionary<string, TimeSpan> UnsentDeviceOffsets()
        => Query("SELECT device_mac, offset_ticks FROM device_offsets WHERE pushed_ms IS NULL", r => (r.GetString(0), r.GetInt64(1)))
            .ToDictionary(p => p.Item1, p => TimeSpan.FromTicks(p.Item2));

    /// <summary>Sets a box's clock correction, replacing any before it; it is unsent until pushed.</summary>
    public void SetDeviceOffset(string deviceMac, TimeSpan offset)
        => Execute("INSERT OR REPLACE INTO device_offsets (device_mac, offset_ticks, pushed_ms) VALUES (@mac, @offset, NULL)",
            ("@mac", deviceMac), ("@offset", offset.Ticks));

    public void MarkDeviceOffsetsPushed(IEnumerable<string> deviceMacs, DateTimeOffset atUtc)
    {
        lock (_gate)
            foreach (var mac in deviceMacs)
                Execute("UPDATE device_offsets SET pushed_ms = @at WHERE device_mac = @mac", ("@at", atUtc.ToUnixTimeMilliseconds()), ("@mac", mac));
    }

    // === the field ===

    /// <summary>Replaces everything held for the snapshot's event with the snapshot, in one transaction.</summary>
    public void ReplaceField(FieldSnapshot snapshot)
    {
        lock (_gate)
        {
            using var transaction = _connection.BeginTransaction();
            var eventId = snapshot.Event.EventId;
            foreach (var table in new[] { "field_events", "field_races", "field_waves", "field_entrants", "field_entries", "field_chips" })
                Execute($"DELETE FROM {table} WHERE event_id = @event", ("@event", eventId));
            Execute("INSERT INTO field_events (event_id, name, venue, source, pulled_ms) VALUES (@event, @name, @venue, @source, @pulled)",
                ("@event", eventId), ("@name", snapshot.Event.Name), ("@venue", snapshot.Event.Venue),
                ("@source", snapshot.Event.Source), ("@pulled", snapshot.Event.PulledUtc.ToUnixTimeMilliseconds()));
            foreach (var race in snapshot.Races)
                Execute("INSERT OR REPLACE INTO field_races (race_id, event_id, name, starts_local, ends_local, sort_order) VALUES (@race, @event, @name, @starts, @ends, @order)",
                    ("@race", race.RaceId), ("@event", eventId), ("@name", race.Name), ("@starts", race.StartsLocal),
                    ("@ends", race.EndsLocal), ("@order", race.SortOrder));
            foreach (var wave in snapshot.Waves)
                Execute("INSERT INTO field_waves (wave_id, race_id, event_id, name, starts_local) VALUES (@wave, @race, @event, @name, @starts)",
                    ("@wave", wave.WaveId), ("@race", wave.RaceId), ("@event", eventId), ("@name", wave.Name), ("@starts", wave.StartsLocal));
            foreach (var entrant in snapshot.Entrants)
                Execute("INSERT INTO field_entrants (entrant_id, event_id, race_number, given_name, family_name, club, gender) VALUES (@entrant, @event, @number, @given, @family, @club, @gender)",
                    ("@entrant", entrant.EntrantId), ("@event", eventId), ("@number", entrant.RaceNumber), ("@given", entrant.GivenName),
                    ("@family", entrant.FamilyName), ("@club", entrant.Club), ("@gender", entrant.Gender));
            foreach (var entry in snapshot.Entries)
                Execute("INSERT INTO field_entries (entrant_id, race_id, event_id, category) VALUES (@entrant, @race, @event, @category)",
                    ("@entrant", entry.EntrantId), ("@race", entry.RaceId), ("@event", eventId), ("@category", entry.Category));
            foreach (var chip in snapshot.Chips)
                Execute("INSERT INTO field_chips (entrant_id, event_id, chip_code, code_kind) VALUES (@entrant, @event, @code, @kind)",
                    ("@entrant", chip.EntrantId), ("@event", eventId), ("@code", chip.ChipCode), ("@kind", chip.CodeKind));
            transaction.Commit();
        }
    }

    /// <summary>The event held and its head counts: all entrants, those with a chip, those with a number.</summary>
    public FieldHeld HeldField(long eventId)
    {
        var held = HeldFields().FirstOrDefault(e => e.EventId == eventId);
        return Query("""
            SELECT (SELECT COUNT(*) FROM field_entrants WHERE event_id = @event),
                   (SELECT COUNT(*) FROM field_entrants e WHERE e.event_id = @event
                        AND EXISTS (SELECT 1 FROM field_chips c WHERE c.event_id = e.event_id AND c.entrant_id = e.entrant_id)),
                   (SELECT COUNT(*) FROM field_entrants WHERE event_id = @event AND race_number IS NOT NULL)
            """,
            r => new FieldHeld(held, r.GetInt32(0), r.GetInt32(1), r.GetInt32(2)),
            ("@event", eventId))[0];
    }

    /// <summary>Every event held.</summary>
    public IReadOnlyList<FieldEvent> HeldFields()
        => Query("SELECT event_id, name, venue, source, pulled_ms FROM field_events ORDER BY event_id",
            r => new FieldEvent(r.GetInt64(0), r.GetString(1), Text(r, 2), Text(r, 3), DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(4))));

    /// <summary>An event's races, in their order.</summary>
    public IReadOnlyList<FieldRace> HeldRaces(long eventId)
        => Query("SELECT race_id, event_id, name, starts_local, ends_local, sort_order FROM field_races WHERE event_id = @event ORDER BY sort_order, race_id",
            r => new FieldRace(r.GetInt64(0), r.GetInt64(1), r.GetString(2), Text(r, 3), Text(r, 4), r.GetInt32(5)),
            ("@event", eventId));

    /// <summary>The event a held race belongs to, or null.</summary>
    public long? EventForRace(long raceId)
        => Query("SELECT event_id FROM field_races WHERE race_id = @race", r => (long?)r.GetInt64(0), ("@race", raceId)).FirstOrDefault();

    /// <summary>The gun typed here for a race, or null.</summary>
    public DateTime? TypedGun(long raceId)
        => Query("SELECT gun_ticks FROM race_setup WHERE race_id = @race AND gun_ticks IS NOT NULL",
            r => (DateTime?)new DateTime(r.GetInt64(0)), ("@race", raceId)).FirstOrDefault();

    /// <summary>A race's waves, each with the start held for it.</summary>
    public IReadOnlyList<HeldWave> HeldWaves(long raceId)
        => Query("SELECT wave_id, name, starts_local FROM field_waves WHERE race_id = @race ORDER BY rowid",
            r => new HeldWave(r.GetInt64(0), Text(r, 1) ?? string.Empty,
                DateTime.TryParse(Text(r, 2), CultureInfo.InvariantCulture, DateTimeStyles.None, out var start) ? start : null),
            ("@race", raceId));

    /// <summary>Holds a wave's start as the cloud now has it.</summary>
    public void SetHeldWaveStart(long waveId, DateTime startLocal)
        => Execute("UPDATE field_waves SET starts_local = @start WHERE wave_id = @wave",
            ("@start", startLocal.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture)), ("@wave", waveId));

    /// <summary>Keeps somebody added at the desk for a race, until the desk entries are sent; returns their local id.</summary>
    public long AddDeskEntrant(long raceId, DeskEntrant entrant)
        => Scalar("""
            INSERT INTO desk_entrants (race_id, race_number, name, club, chip_code, code_kind, gender, category, birth_ticks)
            VALUES (@race, @number, @name, @club, @chip, @kind, @gender, @category, @born); SELECT last_insert_rowid()
            """,
            ("@race", raceId), ("@number", entrant.RaceNumber), ("@name", entrant.Name), ("@club", entrant.Club),
            ("@chip", entrant.ChipCode), ("@kind", entrant.CodeKind), ("@gender", entrant.Gender),
            ("@category", entrant.Category), ("@born", entrant.DateOfBirth?.Ticks));

    /// <summary>The people added at the desk for a race that the cloud does not have yet.</summary>
    public IReadOnlyList<DeskEntrant> DeskEntrantsToPush(long raceId)
        => Query("""
            SELECT local_id, race_number, name, club, chip_code, code_kind, gender, category, birth_ticks
            FROM desk_entrants WHERE race_id = @race AND entrant_id IS NULL ORDER BY local_id
            """,
            r => new DeskEntrant(r.GetInt64(0), r.IsDBNull(1) ? null : r.GetInt32(1), r.GetString(2), Text(r, 3), Text(r, 4),
                r.GetInt32(5), Text(r, 6), Text(r, 7), r.IsDBNull(8) ? null : new DateTime(r.GetInt64(8))),
            ("@race", raceId));

    /// <summary>Marks a desk entrant as held by the cloud under its entrant id.</summary>
    public void MarkDeskEntrantPushed(long localId, long entrantId)
        => Execute("UPDATE desk_entrants SET entrant_id = @entrant WHERE local_id = @local", ("@entrant", entrantId), ("@local", localId));

    /// <summary>
    /// A race's setup for scoring. With no gun typed here, the gun is the earliest start held for
    /// its waves; with no setup saved, the finish is blank.
    /// </summary>
    public LocalRaceSetup RaceSetup(long raceId)
    {
        var saved = Query("""
            SELECT gun_ticks, finish_point, split_point, format, lap_point, lap_count, duration_ticks, lap_gap_ticks
            FROM race_setup WHERE race_id = @race
            """,
            r => new LocalRaceSetup(raceId, r.IsDBNull(0) ? null : new DateTime(r.GetInt64(0)), Text(r, 1) ?? string.Empty, Text(r, 2),
                r.IsDBNull(3) ? LapFormat.Standard : (LapFormat)r.GetInt32(3), Text(r, 4), r.IsDBNull(5) ? null : r.GetInt32(5),
                r.IsDBNull(6) ? null : TimeSpan.FromTicks(r.GetInt64(6)), r.IsDBNull(7) ? null : TimeSpan.FromTicks(r.GetInt64(7))),
            ("@race", raceId)).FirstOrDefault() ?? new LocalRaceSetup(raceId, null, string.Empty, null);
        if (saved.Gun is not null) return saved;
        var waveStart = Query("SELECT starts_local FROM field_waves WHERE race_id = @race AND starts_local IS NOT NULL", r => r.GetString(0), ("@race", raceId))
            .Select(text => DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var start) ? start : (DateTime?)null)
            .Min();
        return saved with { Gun = waveStart };
    }

    /// <summary>Saves a race's setup for scoring, replacing what was saved for it before.</summary>
    public void SaveRaceSetup(LocalRaceSetup setup)
        => Execute("""
            INSERT OR REPLACE INTO race_setup (race_id, gun_ticks, finish_point, split_point, format, lap_point, lap_count, duration_ticks, lap_gap_ticks)
            VALUES (@race, @gun, @finish, @split, @format, @lap, @laps, @duration, @gap)
            """,
            ("@race", setup.RaceId), ("@gun", setup.Gun?.Ticks), ("@finish", setup.FinishPoint), ("@split", setup.SplitPoint),
            ("@format", (int)setup.Format), ("@lap", setup.LapPoint), ("@laps", setup.LapCount), ("@duration", setup.Duration?.Ticks),
            ("@gap", setup.LapGap?.Ticks));

    /// <summary>Everyone entered in a race, with every chip registered to them packed for matching.</summary>
    public IReadOnlyList<ScoringEntrant> ScoringFieldFor(long raceId)
    {
        lock (_gate)
        {
            var chips = Query("""
                SELECT c.entrant_id, c.chip_code, c.code_kind FROM field_chips c
                JOIN field_races fr ON fr.race_id = @race AND fr.event_id = c.event_id
                """,
                r => (Entrant: r.GetInt64(0), Code: r.GetString(1), Kind: r.GetInt32(2)), ("@race", raceId))
                .ToLookup(c => c.Entrant);
            return Query("""
                SELECT e.entrant_id, e.race_number, e.given_name, e.family_name, e.club, e.gender,
                       (SELECT MAX(category) FROM field_entries x WHERE x.entrant_id = e.entrant_id AND x.race_id = @race)
                FROM field_entrants e JOIN field_races fr ON fr.race_id = @race AND fr.event_id = e.event_id
                WHERE EXISTS (SELECT 1 FROM field_entries x WHERE x.entrant_id = e.entrant_id AND x.race_id = @race)
                ORDER BY e.entrant_id
                """,
                r => new ScoringEntrant(r.GetInt64(0), r.IsDBNull(1) ? null : r.GetInt32(1),
                    string.Join(" ", new[] { Text(r, 2), Text(r, 3) }.Where(part => !string.IsNullOrWhiteSpace(part))),
                    Text(r, 4) ?? string.Empty, Text(r, 6) ?? string.Empty,
                    [.. chips[r.GetInt64(0)].Select(c => ChipCode.TryPack(c.Code, c.Kind == 1, ChipCodeBase.Decimal, out var packed) ? (ulong?)packed : null)
                        .Where(packed => packed is not null).Select(packed => packed!.Value)],
                    Text(r, 5)),
                ("@race", raceId));
        }
    }

    public void Dispose() => _connection.Dispose();

    // === plumbing ===

    private static (string, object?)[] FilterParameters(ExportFilter filter) =>
    [
        ("@from", Ticks(filter.From)), ("@to", Ticks(filter.To)), ("@point", filter.TimingPoint),
        ("@mac", filter.DeviceMac), ("@rewinds", filter.IncludeRewinds),
    ];

    /// <summary>A reader-clock time as ticks from the reader epoch, the scale <see cref="ReadTicks"/> uses.</summary>
    private static long? Ticks(DateTime? time) => time is { } value ? (value - OutreachTime.Epoch).Ticks : null;

    private static ExportRead ToExportRead(SqliteDataReader r)
    {
        var offset = TimeSpan.FromTicks(r.GetInt64(12));
        return new ExportRead(r.GetString(0), Text(r, 1) ?? string.Empty, r.GetString(2),
            OutreachTime.ToDateTime((uint)r.GetInt64(3), (ushort)r.GetInt32(4)) + offset,
            DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(5)), r.GetInt64(6), r.GetInt32(7), r.GetInt32(8),
            r.GetBoolean(9), r.GetBoolean(10), r.IsDBNull(11) ? null : (ChipCodeBase)r.GetInt32(11), offset);
    }

    private static SyncCandidate ToSyncCandidate(SqliteDataReader r)
        => new(r.GetString(0), (uint)r.GetInt64(1), r.GetString(2), r.GetBoolean(3), r.IsDBNull(4) ? null : (ChipCodeBase)r.GetInt32(4),
            (uint)r.GetInt64(5), (ushort)r.GetInt32(6), r.GetInt32(7), r.GetInt64(8));

    private static string? Text(SqliteDataReader r, int column) => r.IsDBNull(column) ? null : r.GetString(column);

    private SqliteCommand Command(string sql, IEnumerable<(string Name, object? Value)> parameters)
    {
        var command = _connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    private int Execute(string sql, params (string, object?)[] parameters)
    {
        lock (_gate)
        {
            using var command = Command(sql, parameters);
            return command.ExecuteNonQuery();
        }
    }

    private long Scalar(string sql, params (string, object?)[] parameters)
    {
        lock (_gate)
        {
            using var command = Command(sql, parameters);
            return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
    }

    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params (string, object?)[] parameters)
    {
        lock (_gate)
        {
            using var command = Command(sql, parameters);
            using var reader = command.ExecuteReader();
            var rows = new List<T>();
            while (reader.Read()) rows.Add(read(reader));
            return rows;
        }
    }
}
