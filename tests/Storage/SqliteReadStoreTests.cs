/*
 * Exercises SqliteReadStore against a real SQLite file in a per-instance temporary directory. The
 * tests cover storing and de-duplicating chip reads, export filters, box clock offsets, manual
 * times, slots, retiring timing points, record gaps and recovery plans, purging, and sync and push
 * marks, along with replacing a held field. Each test starts from the empty database made by the
 * constructor. The Read helper builds reads whose log id equals their record number.
 */
using Microsoft.Data.Sqlite;
using Outreach.Local.Core.Export;
using Outreach.Local.Core.Field;
using Outreach.Local.Core.Scoring;
using Outreach.Local.Core.Storage;
using Outreach.Protocol;
using Outreach.Protocol.Local;
using Xunit;

namespace Outreach.Tests.Storage;

public sealed class SqliteReadStoreTests : IDisposable
{
    /// <summary>
    /// A whole directory rather than a single file, so Dispose can remove the database along with
    /// any side files SQLite writes beside it.
    /// </summary>
    private readonly string _directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "store-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly SqliteReadStore _store;

    private string DatabasePath => Path.Combine(_directory, "outreach-local.db");

    public SqliteReadStoreTests() => _store = new SqliteReadStore(DatabasePath);

    public void Dispose()
    {
        _store.Dispose();
        // Microsoft.Data.Sqlite pools connections, and a pooled connection keeps the file open,
        // which can make the directory delete fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, true);
    }

    /// <summary>
    /// LogId equals the record number, so the sync tests can identify a read by either value.
    /// </summary>
    private static LocalChipRead Read(uint record, uint seconds, string chip = "ABC123", bool rewind = false) =>
        new() { RecordNo = record, Seconds = seconds, ChipCode = chip, IsRewind = rewind, LogId = record };

    /// <summary>
    /// A fixed arrival instant keeps arrival marks, cursors and retention cutoffs deterministic.
    /// </summary>
    private static readonly DateTimeOffset Arrived = new(2026, 12, 14, 10, 0, 0, TimeSpan.Zero);

    [Fact]
    public void A_stored_read_is_written_by_a_live_export()
    {
        _store.InsertChipRead("0A0B0C", Read(1, 1_000), Arrived);
        var path = Path.Combine(_directory, "live.txt");

        // Starting the export writes what is already stored. Written counts those lines, and Mark
        // is the stored read's arrival in Unix milliseconds.
        using var export = LiveExport.Start(_store, path, new ExportFilter(), new ExportTemplate("t", "{device},{chip},{time:Q}"), null, null, ChipCodeBase.Hex);

        Assert.Equal(1, export.Written);
        Assert.Equal(Arrived.ToUnixTimeMilliseconds(), export.Mark);
        // A time format the formatter refuses is left in the line, as an unknown token is.
        Assert.Contains("0A0B0C,ABC123,{time:Q}", File.ReadAllText(path));
    }

    [Fact]
    public void A_repeated_read_is_stored_once_and_a_live_repeat_is_no_rewind()
    {
        Assert.True(_store.InsertChipRead("0A0B0C", Read(1, 1_000, rewind: true), Arrived));
        // This insert has the same device, record and time as the first and arrives later. It is
        // refused, and the held copy loses its rewind flag because the repeat came in live.
        Assert.False(_store.InsertChipRead("0A0B0C", Read(1, 1_000), Arrived.AddSeconds(5)));

        var held = Assert.Single(_store.ExportReads(new ExportFilter()));
        Assert.False(held.IsRewind);
        Assert.Equal(1, _store.SummariseStoredReads().Reads);
    }

    [Fact]
    public void The_filters_take_time_point_device_and_rewinds()
    {
        _store.BindDevice("0A0B0C", "Finish", Arrived);
        _store.InsertChipRead("0A0B0C", Read(1, 100), Arrived);
        _store.InsertChipRead("0A0B0C", Read(2, 200, rewind: true), Arrived);
        _store.InsertChipRead("0D0E0F", Read(1, 300), Arrived.AddSeconds(1));
        // Both From and To include this instant. From yields record 2 (at 200) and then the other
        // box's record 1 (at 300). To yields record 1 (at 100) and then record 2.
        var at200 = OutreachTime.ToDateTime(200, 0);

        Assert.Equal([2L, 1L], _store.ExportReads(new ExportFilter(From: at200)).Select(r => r.RecordNumber));
        Assert.Equal([1L, 2L], _store.ExportReads(new ExportFilter(To: at200)).Select(r => r.RecordNumber));
        // Only box 0A0B0C is bound, so the differently cased point name still matches its two
        // reads. The lower-cased MAC in the next filter likewise finds the other box.
        Assert.Equal(2, _store.ExportReads(new ExportFilter(TimingPoint: "finish")).Count);
        Assert.Equal("0D0E0F", Assert.Single(_store.ExportReads(new ExportFilter(DeviceMac: "0d0e0f"))).DeviceMac);
        // The single rewind read can be dropped either by the filter flag or by the method
        // argument, leaving two reads in both cases.
        Assert.Equal(2, _store.ExportReads(new ExportFilter(IncludeRewinds: false)).Count);
        Assert.Equal(2, _store.ExportReads(new ExportFilter(), includeRewinds: false).Count);
        // The arrival mark is inclusive, so only the read that arrived exactly one second later
        // passes.
        Assert.Single(_store.ExportReads(new ExportFilter(), fromArrivalMs: Arrived.AddSeconds(1).ToUnixTimeMilliseconds()));
    }

    [Fact]
    public void A_box_clock_offset_moves_its_reads_and_is_unsent_until_marked()
    {
        _store.InsertChipRead("0A0B0C", Read(1, 100), Arrived);
        // At export the offset adds 2 s to the box's reads, turning second 100 into 102.
        _store.SetDeviceOffset("0A0B0C", TimeSpan.FromSeconds(2));

        var read = Assert.Single(_store.ExportReads(new ExportFilter()));
        Assert.Equal(OutreachTime.ToDateTime(102, 0), read.ReadTime);
        Assert.Equal(TimeSpan.FromSeconds(2), _store.UnsentDeviceOffsets()["0A0B0C"]);
        _store.MarkDeviceOffsetsPushed(["0A0B0C"], Arrived);
        Assert.Empty(_store.UnsentDeviceOffsets());
    }

    [Fact]
    public void Manual_times_are_unsent_until_marked()
    {
        _store.AddManualTime(new ManualTime(7, 12, "Finish", default, default));
        _store.AddManualTime(new ManualTime(8, 13, "Finish", default, default));

        Assert.Equal(12, Assert.Single(_store.ManualTimes(7)).RaceNumber);
        var unsent = _store.ManualTimes(null, true);
        // Marking the first unsent id leaves only race number 13 unsent, and the marked time then
        // carries the given instant as PushedUtc.
        _store.MarkManualTimesPushed([unsent[0].Id], Arrived);
        Assert.Equal(13, Assert.Single(_store.ManualTimes(null, true)).RaceNumber);
        Assert.Equal(Arrived, _store.ManualTimes(7).Single().PushedUtc);
    }

    [Fact]
    public void Slots_and_their_order_are_saved_and_loaded()
    {
        _store.SaveSlot(2, "0A0B0C", "10.0.0.2", "Start");
        _store.SaveSlotOrder(2, 5);
        // Saving slot 2 again replaces its address but keeps the order of 5 saved earlier. Slot 3
        // has an order but no slot, so its box, address and point load as null.
        _store.SaveSlot(2, "0A0B0C", "10.0.0.3", "Start");
        _store.SaveSlotOrder(3, 1);

        var slots = _store.LoadSlots();
        Assert.Equal(("0A0B0C", "10.0.0.3", "Start", 5), slots[2]);
        Assert.Equal((null, null, null, 1), slots[3]);
        // Keyed by lower-cased MAC, the value gives the slot that holds the box.
        Assert.Equal(2, _store.LoadBoxPlaces()["0a0b0c"]);
    }

    [Fact]
    public void A_retired_point_keeps_its_reads_and_leaves_the_active_summary()
    {
        _store.BindDevice("0A0B0C", "Start", Arrived);
        _store.InsertChipRead("0A0B0C", Read(1, 100), Arrived);
        _store.InsertChipRead("0A0B0C", Read(2, 200, "XYZ"), Arrived);

        var start = Assert.Single(_store.SummariseTimingPoints());
        // The counts are one device, two reads, and two distinct chips (ABC123 and XYZ).
        Assert.Equal(("Start", 1, 2L, 2L), (start.TimingPoint, start.DeviceCount, start.ReadCount, start.UniqueChips));
        // Given a time, only reads from that time on count: 200 passes 150 and 100 does not.
        Assert.Equal(1, _store.SummariseTimingPoints(OutreachTime.ToDateTime(150, 0)).Single().ReadCount);

        // Retiring returns 1 for the single bound box and unbinds it. The point then appears only
        // when inactive points are asked for, and exported reads keep the point name.
        Assert.Equal(1, _store.RetireTimingPoint("Start", Arrived));
        Assert.Null(_store.GetCurrentBinding("0A0B0C"));
        Assert.Empty(_store.SummariseTimingPoints());
        Assert.Equal(2, _store.SummariseTimingPoints(null, includeInactive: true).Single().ReadCount);
        Assert.All(_store.ExportReads(new ExportFilter()), r => Assert.Equal("Start", r.TimingPoint));
    }

    [Fact]
    public void Gaps_are_found_per_log_and_recovery_starts_before_the_current_logs_first_gap()
    {
        Assert.Null(_store.PlanRecovery("0A0B0C"));
        // Two logs on one box: records 1 and 4, then a counter reset followed by 1, 2 and 6. That
        // gives a gap of records 2–3 between seconds 10 and 40, and a gap of 3–5 between seconds
        // 110 and 150.
        foreach (var (record, seconds) in new (uint, uint)[] { (1, 10), (4, 40), (1, 100), (2, 110), (6, 150) })
            _store.InsertChipRead("0A0B0C", Read(record, seconds), Arrived);

        Assert.Equal([new RecordGap(2, 3, 10, 40), new RecordGap(3, 5, 110, 150)], _store.FindGaps("0A0B0C"));
        // The current log is the one after the reset. Recovery starts at 110, the read just before
        // its first gap, and counts 5 missing records (2 and 3, plus 3 through 5) and one counter
        // reset.
        var plan = _store.PlanRecovery("0A0B0C")!;
        Assert.Equal((110u, 5L, 1), (plan.FromSeconds, plan.MissingRecords, plan.CounterResets));
    }

    [Fact]
    public void Purging_removes_only_reads_older_than_the_cutoff()
    {
        // Only the read that arrived 70 days earlier is before Arrived minus DefaultRetention, so
        // it alone is purged. A second purge finds nothing and reports Removed as false.
        _store.InsertChipRead("0A0B0C", Read(1, 100), Arrived.AddDays(-70));
        _store.InsertChipRead("0A0B0C", Read(2, 200), Arrived);

        var purged = _store.PurgeOlderThan(Arrived - SqliteReadStore.DefaultRetention);
        Assert.Equal((true, 1L), (purged.Removed, purged.Reads));
        Assert.False(_store.PurgeOlderThan(Arrived - SqliteReadStore.DefaultRetention).Removed);
        Assert.Equal(2, Assert.Single(_store.ExportReads(new ExportFilter())).RecordNumber);
    }

    [Fact]
    public void Sync_takes_reads_past_a_cursor_in_order_and_sweeps_the_unacknowledged()
    {
        // The reads are inserted out of arrival order: record 2 arrives two seconds in, and record
        // 1 arrives at the start.
        _store.InsertChipRead("0A0B0C", Read(2, 200), Arrived.AddSeconds(2));
        _store.InsertChipRead("0A0B0C", Read(1, 100), Arrived);
        var cursor = Arrived.AddSeconds(1).ToUnixTimeMilliseconds();
        _store.SaveRemoteCursor("server:http://127.0.0.1:5000", cursor);

        Assert.Equal(cursor, _store.RemoteCursors()["server:http://127.0.0.1:5000"]);
        // A cursor one second in leaves only record 2 awaiting sync. ReadsForSync from zero still
        // returns both, in log order 1 then 2 rather than in arrival order.
        Assert.Equal(1, _store.CountAwaitingSync(cursor));
        Assert.Equal([1u, 2u], _store.ReadsForSync(0, 10).Select(r => r.LogId));
        var first = _store.ReadsForSync(0, 1).Single();
        // Acknowledgement is keyed by device, read time and chip. Afterwards only record 2 is
        // unacknowledged.
        _store.MarkAcknowledged(first.DeviceMac, first.Seconds, first.Milliseconds, first.ChipCode, Arrived);
        Assert.Equal(2u, Assert.Single(_store.UnacknowledgedReads(10)).LogId);
    }

    [Fact]
    public void Push_marks_hold_sent_reads_back_until_reset()
    {
        _store.InsertChipRead("0A0B0C", Read(1, 100), Arrived);
        _store.InsertChipRead("0A0B0C", Read(2, 200), Arrived);
        _store.SetDeviceOffset("0A0B0C", TimeSpan.FromTicks(5000));

        // Marking the first read that awaits push leaves one read in the queue. ResetPushed
        // reports the one mark it cleared and puts both reads back.
        _store.MarkPushed(_store.ReadsAwaitingPush(null, 1).Single(), Arrived);
        Assert.Equal(1, _store.CountAwaitingPush());
        Assert.Equal(2, Assert.Single(_store.ReadsAwaitingPush(new ExportFilter(), 10)).RecordNumber);
        Assert.Equal(1, _store.ResetPushed(new ExportFilter()));
        Assert.Equal(2, _store.CountAwaitingPush());
    }

    [Fact]
    public void A_field_replaced_is_held_as_the_new_snapshot()
    {
        // Builds event 3 with race 30, one wave and one chip for entrant 1, and enters each given
        // entrant in race 30 as V40.
        FieldSnapshot Snapshot(params FieldEntrant[] entrants) => new(
            new FieldEvent(3, "Hill run", "Park", "cloud", Arrived),
            [new FieldRace(30, 3, "10k", "", "", 1)], [new FieldWave(300, 30, "Wave", "2026-12-14T09:00:00")],
            entrants, [.. entrants.Select(e => new FieldEntry(e.EntrantId, e.EntrantId, 30, null, "V40"))],
            [new FieldChip(1, "123456", 1, "", null)]);
        _store.ReplaceField(Snapshot(new FieldEntrant(1, 3, 7, "Ann", "Lee", null, true), new FieldEntrant(2, 3, null, "Bo", "Kim", null, true)));
        // The second snapshot drops entrant 2 and gives entrant 1 a club. The counts below show
        // that the held field is replaced rather than merged.
        _store.ReplaceField(Snapshot(new FieldEntrant(1, 3, 7, "Ann", "Lee", "Harriers", true)));

        var held = _store.HeldField(3);
        Assert.Equal(("Hill run", 1, 1, 1), (held.Event.Name, held.Entrants, held.WithChip, held.WithNumber));
        Assert.Equal(3, _store.EventForRace(30));
        var entrant = Assert.Single(_store.ScoringFieldFor(30));
        // The chip text 123456 is held as the number 123456, and the category comes from the
        // entry.
        Assert.Equal(("Ann Lee", "Harriers", "V40", 123456UL), (entrant.Name, entrant.Club, entrant.Category, entrant.Chips.Single()));
        // With no setup saved, RaceSetup takes its gun from the wave start, while TypedGun stays
        // null.
        Assert.Equal(new DateTime(2026, 12, 14, 9, 0, 0), _store.RaceSetup(30).Gun);
        Assert.Null(_store.TypedGun(30));
    }
}
