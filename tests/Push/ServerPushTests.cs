using System.Text.Json;
using Microsoft.Data.Sqlite;
using Outreach.Local.Core.Push;
using Outreach.Local.Core.Scoring;
using Outreach.Local.Core.Storage;
using Outreach.Protocol.Local;
using Xunit;

namespace Outreach.Tests.Push;

public sealed class ServerPushTests : IDisposable
{
    private static readonly DateTimeOffset Arrived = new(2026, 12, 14, 10, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// A GUID folder keeps each test's database apart.
    /// </summary>
    private readonly string _directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "push-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly SqliteReadStore _store;
    private readonly StandIn _server = new("TimingServer");

    public ServerPushTests()
    {
        _store = new SqliteReadStore(Path.Combine(_directory, "outreach-local.db"));
        Store(1);
        Store(2);
    }

    public void Dispose()
    {
        _server.Dispose();
        _store.Dispose();
        // Pooled SQLite connections can keep the database file open, so the pools are cleared
        // before the folder is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, true);
    }

    /// <summary>
    /// Record n gets log id n, reader seconds 1000 + n and an arrival n seconds after Arrived.
    /// </summary>
    private void Store(uint record, string mac = "0A0B0C") =>
        _store.InsertChipRead(mac, new LocalChipRead { RecordNo = record, LogId = record, Seconds = 1_000 + record, ChipCode = "ABC123" }, Arrived.AddSeconds(record));

    private ServerReadPusher Pusher(string password = "secret") =>
        new(new ServerPushSettings { ServerUrl = _server.Address, Username = "timer", Password = password }, _store);

    private JsonElement Held()
    {
        using var client = new HttpClient();
        return JsonDocument.Parse(client.GetStringAsync(_server.Address + "/api/held").Result).RootElement;
    }

    [Fact]
    public async Task Sends_the_backlog_with_heartbeats_manual_times_and_clocks()
    {
        var pusher = Pusher();

        Assert.Null(await pusher.TestAsync());
        Assert.Null((await pusher.PushHeartbeatAsync([new SeenBox("0A0B0C", Arrived.ToUnixTimeMilliseconds(), 80, 1, "127.0.0.1", null, 1_000)])).Error);
        Assert.Equal(1, (await pusher.PushManualTimesAsync([new ManualTime(7, 101, "Finish", Arrived.LocalDateTime, Arrived)])).Pushed);
        // Two clock offsets are offered; the result below shows one sent and one skipped.
        var clocks = await pusher.PushClockOffsetsAsync(new Dictionary<string, TimeSpan> { ["0A0B0C"] = TimeSpan.FromSeconds(1.5), ["0F0F0F"] = TimeSpan.FromSeconds(2) });
        // A box address written with dashes is acknowledged too once the server holds its read.
        Store(3, "0A-0B-0D");
        var reads = await pusher.PushAsync();

        Assert.Equal((1, 1), (clocks.Pushed, clocks.Skipped));
        // Reads 1, 2 and 3 are all sent with no error, including the one stored under the dashed
        // address.
        Assert.Equal(new ServerPushResult(3, 0, null), reads);
        Assert.Equal(0, pusher.Outstanding());
        Assert.Empty(_store.UnacknowledgedReads(10));
        var held = Held();
        Assert.Equal([1u, 2u, 3u], held.GetProperty("reads").EnumerateArray().Select(r => r.GetProperty("recordNo").GetUInt32()));
        Assert.Equal(101, held.GetProperty("manual")[0].GetProperty("raceNumber").GetInt32());
        Assert.Equal(80, held.GetProperty("heartbeats")[0].GetProperty("batteryLevel").GetInt32());
        Assert.Equal(1.5, held.GetProperty("clocks")[0].GetProperty("clock").GetProperty("offsetSeconds").GetDouble());
    }

    [Fact]
    public async Task A_read_arriving_after_the_backlog_goes_on_its_own()
    {
        await Pusher().PushAsync();
        Store(3);

        // A new pusher sends only read 3, and the server ends up holding three reads, so reads 1
        // and 2 were not sent again.
        var live = await Pusher().PushAsync();

        Assert.Equal(1, live.Pushed);
        Assert.Equal(3, Held().GetProperty("reads").GetArrayLength());
    }

    [Fact]
    public async Task A_refused_sign_in_sends_nothing()
    {
        Assert.Contains("refused the sign-in for 'timer' (401)", await Pusher("wrong").TestAsync());

        var result = await Pusher("wrong").PushAsync();

        // With the sign-in refused the push fails and the server holds no reads.
        Assert.True(result.Failed);
        Assert.Equal(0, Held().GetProperty("reads").GetArrayLength());
    }

    [Fact]
    public async Task The_cursor_stays_put_until_the_server_acknowledges()
    {
        var pusher = Pusher();
        // The server is stopped before the push, so the push cannot reach it.
        _server.Dispose();

        var result = await pusher.PushAsync();

        Assert.True(result.Failed);
        // No cursor is saved and both reads stay outstanding, ready for the next push.
        Assert.Empty(_store.RemoteCursors());
        Assert.Equal(2, pusher.Outstanding());
    }
}
