/*
 * Starts a RaceWebServer on a free loopback port over a fresh SQLite store, then queries its JSON
 * and CSV routes with an HttpClient. InitializeAsync fills the store before StartAsync and points
 * the client at the same port. DisposeAsync stops the server before disposing the store and
 * deleting its file. The fixture holds a gun an hour ago and two reads of one chip, one an hour
 * before the gun and one 40 minutes after it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Outreach.Local.Core.Field;
using Outreach.Local.Core.Scoring;
using Outreach.Local.Core.Storage;
using Outreach.Local.Core.Web;
using Outreach.Protocol;
using Outreach.Protocol.Local;
using Xunit;

namespace Outreach.Tests.Web;

/// <summary>The race server on a free loopback port, over a store holding an event with two races, their entrants and reads.</summary>
public sealed class RaceWebServerTests : IAsyncLifetime
{
    private const string Mac = "00:1A:2B:63:00:D3";
    private readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
    /// <summary>
    /// Sub-second ticks are dropped so the gun survives the wave's "s" text format unchanged, which
    /// lets the 40-minute read score as exactly 2400 s.
    /// </summary>
    private readonly DateTime _gun = new(DateTime.Now.AddHours(-1).Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond);
    private readonly HttpClient _http = new();
    private SqliteReadStore _store = null!;
    private RaceWebServer _server = null!;

    public async Task InitializeAsync()
    {
        _store = new SqliteReadStore(_path);
        // Race 10 starts with its wave; race 11 has no wave start, so no gun.
        _store.ReplaceField(new FieldSnapshot(
            new FieldEvent(1, "Spring 5k", "Park", "Cloud", DateTimeOffset.UtcNow),
            [new FieldRace(10, 1, "5k", "", "", 1), new FieldRace(11, 1, "Fun run", "", "", 2)],
            [new FieldWave(100, 10, "Wave 1", _gun.ToString("s"))],
            [new FieldEntrant(7, 1, 42, "Ann", "Lee, Jr", "Harriers", true, "F"), new FieldEntrant(8, 1, 43, "Bo", "Kim", null, true, "M")],
            [new FieldEntry(70, 7, 10, null, "V40"), new FieldEntry(80, 8, 10, null, "SEN")],
            [new FieldChip(7, "AB12", 0, "", null), new FieldChip(8, "CD34", 0, "", null)]));
        // Race 10's setup names Finish as its point with no gun given, so its gun comes from its
        // wave.
        _store.SaveRaceSetup(new LocalRaceSetup(10, null, "Finish", null));
        // The binding starts three hours back, before both reads, so both reads count for Finish.
        _store.BindDevice(Mac, "Finish", DateTimeOffset.UtcNow.AddHours(-3));
        // This read falls before race 10's gun, so races with a gun leave it out.
        Read(1, "AB12", _gun.AddHours(-1));
        Read(2, "AB12", _gun.AddMinutes(40));
        var port = Readers.ReaderBoxRig.FreePort();
        _server = new RaceWebServer(_store, port) { ListenAddress = "127.0.0.1" };
        await _server.StartAsync();
        _http.BaseAddress = new Uri("http://127.0.0.1:" + port);
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        _http.Dispose();
        _store.Dispose();
        File.Delete(_path);
    }

    private void Read(uint record, string chip, DateTime at)
    {
        // Splits the time into the whole protocol seconds and milliseconds that a LocalChipRead
        // carries.
        OutreachTime.TryFromDateTime(at, out var seconds, out var milliseconds);
        _store.InsertChipRead(Mac, new LocalChipRead { RecordNo = record, ChipCode = chip, Seconds = seconds, Milliseconds = milliseconds, SourceMac = "" },
            DateTimeOffset.UtcNow);
    }

    private async Task<JsonElement> Json(string path) => JsonDocument.Parse(await _http.GetStringAsync(path)).RootElement;

    [Fact]
    public async Task RootServesThePage() =>
        Assert.Contains("/api/races", await _http.GetStringAsync("/"));

    [Fact]
    public async Task RoutesAnswerFromTheStore()
    {
        var point = (await Json("/api/points"))[0];
        // Without a race filter, Finish counts both reads.
        Assert.Equal(("Finish", 2), (point.GetProperty("point").GetString(), point.GetProperty("reads").GetInt32()));

        // 5000 minutes reaches back past both reads, and limit=1 keeps just one of them.
        var reads = await Json("/api/reads?minutes=5000&limit=1");
        Assert.Equal(1, reads.GetArrayLength());
        Assert.Equal("AB12", reads[0].GetProperty("chip").GetString());

        var race = (await Json("/api/races"))[0];
        // Race 10 lists both entrants and reports itself as locally scorable.
        Assert.Equal(("Spring 5k", "5k", 2, true), (race.GetProperty("eventName").GetString(), race.GetProperty("raceName").GetString(),
            race.GetProperty("entrants").GetInt32(), race.GetProperty("locallyScorable").GetBoolean()));
    }

    [Fact]
    public async Task ResultsAreScoredAsJsonAndCsv()
    {
        var results = await Json("/api/results?race=10");
        // Only number 42 has a read after the gun, and 40 minutes after it gives 2400 seconds.
        Assert.Equal(1, results.GetProperty("finishers").GetInt32());
        Assert.Equal(2400, results.GetProperty("rows")[0].GetProperty("timeSeconds").GetDouble());

        var csv = await _http.GetAsync("/results.csv?race=10");
        Assert.Equal("results-10.csv", csv.Content.Headers.ContentDisposition.FileName);
        // The CSV quotes text fields, so the comma in the name stays inside its quotes. Time is
        // written as hh:mm:ss, and split is empty.
        Assert.Equal(["position,number,name,club,category,category_position,gender,gender_position,split,time,status",
            "1,42,\"Ann Lee, Jr\",\"Harriers\",\"V40\",1,\"F\",1,,00:40:00,finished"],
            (await csv.Content.ReadAsStringAsync()).Split(['\n'], StringSplitOptions.RemoveEmptyEntries).Take(2));

        // Without a race query, the CSV route answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await _http.GetAsync("/results.csv")).StatusCode);
    }

    [Fact]
    public async Task ARaceWithNoGunCountsEveryRead()
    {
        // Race 11 has no gun, so both reads of the bound box count, while race 10 drops the read
        // before its gun.
        Assert.Equal(2, (await Json("/api/points?race=11"))[0].GetProperty("reads").GetInt32());
        Assert.Equal(1, (await Json("/api/points?race=10"))[0].GetProperty("reads").GetInt32());
    }

    /// <summary>
    /// Port 0 and port 65536 both fall outside the valid range, and the constructor refuses them.
    /// </summary>
    [Theory]
    [InlineData(0)]
    [InlineData(65_536)]
    public void APortOutOfRangeIsRefused(int port) =>
        Assert.Throws<ArgumentOutOfRangeException>(() => new RaceWebServer(_store, port));
}
