/*
 * Runs an embedded Kestrel web host that serves an HTML page from the assembly, plus JSON and CSV
 * endpoints built from a SqliteReadStore. StartAsync builds the host and registers the store as a
 * service, so each route handler gets it as a parameter. The handlers read optional or required
 * numbers from the query string through Query. The two results endpoints score a race with
 * LocalScorer, using reads taken from the race's gun time onward. StartAsync returns at once while
 * a host is running, StopAsync or DisposeAsync tears the host down, and Addresses lists the IPv4
 * URLs an official can open on this port.
 */
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Outreach.Local.Core.Export;
using Outreach.Local.Core.Scoring;
using Outreach.Local.Core.Storage;

namespace Outreach.Local.Core.Web;

/// <summary>A small embedded browser page for officials checking the timing setup from a phone or laptop.</summary>
public sealed class RaceWebServer : IAsyncDisposable
{
    private readonly SqliteReadStore _store;
    private readonly int _port;
    /// <summary>
    /// Null whenever no host is running; Running is derived from this field alone.
    /// </summary>
    private IWebHost? _app;

    /// <summary>Creates a server for a local store and port.</summary>
    public RaceWebServer(SqliteReadStore store, int port)
    {
        ArgumentNullException.ThrowIfNull(store);
        // Accepts ports 1 to 65535 inclusive, so 0 and negative ports throw.
        ArgumentOutOfRangeException.ThrowIfLessThan(port, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(port, 65_535);
        _store = store;
        _port = port;
    }

    /// <summary>True while the browser surface is running.</summary>
    public bool Running => _app is not null;

    /// <summary>The TCP port the browser surface uses.</summary>
    public int Port => _port;

    /// <summary>The address the browser surface listens on; every network interface unless set (runs and tests set loopback).</summary>
    public string ListenAddress { get; init; } = "0.0.0.0";

    /// <summary>Starts the browser surface on every network interface.</summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // A second call while running leaves the existing host in place.
        if (_app is not null) return;
        var builder = new WebHostBuilder().UseKestrel();
        // Removing every logging provider keeps the host from writing its own log output.
        builder.ConfigureLogging(logging => logging.ClearProviders());
        builder.UseUrls("http://" + ListenAddress + ":" + _port.ToString(CultureInfo.InvariantCulture));
        // Registering the store as a singleton is what lets the handlers below declare a
        // SqliteReadStore parameter.
        builder.ConfigureServices(services => services.AddRouting().AddSingleton(_store));
        builder.Configure(web => web.UseRouter(app => {
        app.MapGet("/", () => Results.Content(Page(), "text/html; charset=utf-8"));
        app.MapGet("/api/points", (SqliteReadStore store, IQueryCollection query) =>
        {
            long? race = Query<long>(query, "race");
            // With no race, or a race whose gun is unset, from is null; every returned row repeats
            // the same gun value.
            DateTime? from = race is { } raceId ? store.RaceSetup(raceId).Gun : null;
            return Results.Json(store.SummariseTimingPoints(from, includeInactive: true)
                .Select(p => new { point = p.TimingPoint, devices = p.DeviceCount, reads = p.ReadCount, chips = p.UniqueChips,
                    last = p.LastReadUtc, gun = from }));
        });
        app.MapGet("/api/reads", (SqliteReadStore store, IQueryCollection query) =>
        {
            // A non-numeric value makes Convert.ChangeType throw rather than fall back to the
            // default.
            int? minutes = Query<int>(query, "minutes"), limit = Query<int>(query, "limit");
            // Clamping bounds both values: minutes=5000 becomes 1440, an absent minutes becomes
            // 30, and limit=0 becomes 1.
            int window = Math.Clamp(minutes ?? 30, 1, 1440);
            int take = Math.Clamp(limit ?? 100, 1, 1000);
            // The window is measured back from local DateTime.Now. Rewinds are left out by the
            // false includeRewinds argument, and the newest reads are kept after sorting.
            return Results.Json(store.ExportReads(new ExportFilter { From = DateTime.Now.AddMinutes(-window) }, false)
                .OrderByDescending(r => r.ReadTime).Take(take)
                .Select(r => new { point = r.TimingPoint, device = r.DeviceMac, chip = r.ChipCode, read = r.ReadTime, r.Rssi, rewind = r.IsRewind }));
        });
        // Lists every held race across all held fields. A race counts as locally scorable only
        // when its gun is set and its finish point is not blank.
        app.MapGet("/api/races", (SqliteReadStore store, IQueryCollection query) =>
            Results.Json(store.HeldFields().SelectMany(fieldEvent => store.HeldRaces(fieldEvent.EventId)
                .Select(race => { var setup = store.RaceSetup(race.RaceId); return new {
                    race = race.RaceId,
                    eventName = fieldEvent.Name,
                    raceName = race.Name,
                    entrants = store.ScoringFieldFor(race.RaceId).Count,
                    setup.Gun,
                    finishPoint = setup.FinishPoint,
                    splitPoint = setup.SplitPoint,
                    lapPoint = setup.LapPoint,
                    format = setup.Format.ToString(),
                    locallyScorable = setup.Gun is not null && !string.IsNullOrWhiteSpace(setup.FinishPoint) }; })).ToList()));
        app.MapGet("/api/results", (SqliteReadStore store, IQueryCollection query) =>
        {
            // A missing race value throws a FormatException instead of scoring anything.
            long race = Query<long>(query, "race") ?? throw new FormatException("race is required");
            var setup = store.RaceSetup(race);
            // Without a gun time, the filter has no lower bound.
            var filter = setup.Gun is { } gun ? new ExportFilter { From = gun } : new ExportFilter();
            // Scoring combines the race's entrants, non-rewind reads from the filter, the race
            // setup, and manual times.
            var result = LocalScorer.Score(store.ScoringFieldFor(race), store.ExportReads(filter, includeRewinds: false), setup,
                store.ManualTimes(race));
            return Results.Json(new
            {
                result.Problem,
                result.Finishers,
                result.Unmatched,
                gun = setup.Gun,
                rows = result.Rows.Select(r => new
                {
                    pos = r.Position,
                    number = r.Entrant.RaceNumber,
                    name = r.Entrant.Name,
                    club = r.Entrant.Club,
                    category = r.Entrant.Category,
                    gender = r.Entrant.Gender,
                    categoryPos = r.CategoryPosition,
                    genderPos = r.GenderPosition,
                    laps = r.Laps,
                    lapsDown = r.LapsDown,
                    timeSeconds = r.Elapsed?.TotalSeconds,
                    splitSeconds = r.Split?.TotalSeconds,
                    status = r.Status.ToString(),
                    manual = r.Manual,
                }),
            });
        });
        app.MapGet("/results.csv", (SqliteReadStore store, IQueryCollection query) =>
        {
            // This repeats the scoring steps of /api/results, so the CSV rows match the JSON rows
            // for the same race.
            long race = Query<long>(query, "race") ?? throw new FormatException("race is required");
            var setup = store.RaceSetup(race);
            var filter = setup.Gun is { } gun ? new ExportFilter { From = gun } : new ExportFilter();
            var result = LocalScorer.Score(store.ScoringFieldFor(race), store.ExportReads(filter, includeRewinds: false), setup,
                store.ManualTimes(race));
            var csv = new System.Text.StringBuilder();
            // The header order must match the Append order below, column for column.
            csv.AppendLine("position,number,name,club,category,category_position,gender,gender_position,split,time,status");
            foreach (var r in result.Rows)
            {
                // A null position, number or sub-position appends nothing, which leaves that CSV
                // field empty.
                csv.Append(r.Position?.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(r.Entrant.RaceNumber?.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(Quote(r.Entrant.Name)).Append(',')
                    .Append(Quote(r.Entrant.Club)).Append(',')
                    .Append(Quote(r.Entrant.Category)).Append(',')
                    .Append(r.CategoryPosition?.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(Quote(r.Entrant.Gender)).Append(',')
                    .Append(r.GenderPosition?.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(Clock(r.Split)).Append(',')
                    .Append(Clock(r.Elapsed)).Append(',')
                    .Append(r.Status.ToString().ToLowerInvariant()).AppendLine();
            }
            string name = "results-" + race.ToString(CultureInfo.InvariantCulture) + ".csv";
            // The file name sets the download name, so race 12 downloads as results-12.csv.
            return Results.File(System.Text.Encoding.UTF8.GetBytes(csv.ToString()),
                "text/csv; charset=utf-8", name);
        });
        }));
        var host = builder.Build();
        // The field is set only after the host has started, so a failed start leaves Running false,
        // disposes the app it built, and a later StartAsync builds a fresh one.
        try { await host.StartAsync(cancellationToken).ConfigureAwait(false); }
        catch { host.Dispose(); throw; }
        _app = host;
    }

    /// <summary>
    /// A span of 1 hour 2 minutes 3 seconds prints as "01:02:03", and a null span gives an empty
    /// field.
    /// </summary>
    private static string Clock(TimeSpan? span) => span is { } value ? value.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture) : string.Empty;

    /// <summary>A query value read as a number the way a handler parameter binds it; absent or empty gives null.</summary>
    private static T? Query<T>(IQueryCollection query, string name) where T : struct =>
        string.IsNullOrEmpty(query[name]) ? null : (T)Convert.ChangeType(query[name].ToString(), typeof(T), CultureInfo.InvariantCulture);

    /// <summary>
    /// Null or empty text becomes an empty field. Other text is wrapped in quotes with inner quotes
    /// doubled: say "hi" becomes "say ""hi""".
    /// </summary>
    private static string Quote(string? text) => string.IsNullOrEmpty(text) ? string.Empty : "\"" + text.Replace("\"", "\"\"") + "\"";

    /// <summary>Stops and disposes the browser surface.</summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        // Stopping a server that is not running does nothing.
        if (_app is null) return;
        var app = _app;
        // The field is cleared before the await, so Running reads false during shutdown and a
        // repeated StopAsync returns at once.
        _app = null;
        // Stopping comes before disposal, so requests in progress can end through the host's own
        // shutdown.
        await app.StopAsync(cancellationToken).ConfigureAwait(false);
        app.Dispose();
    }

    /// <summary>Stops the browser surface.</summary>
    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

    /// <summary>Address strings an official can open.</summary>
    public IReadOnlyList<string> Addresses()
    {
        var rows = new List<string>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Interfaces that are down, and loopback interfaces, are skipped.
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (var address in nic.GetIPProperties().UnicastAddresses)
            {
                if (address.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || IPAddress.IsLoopback(address.Address)) continue;
                rows.Add("http://" + address.Address + ":" + _port.ToString(CultureInfo.InvariantCulture));
            }
        }
        return rows;
    }

    /// <summary>The embedded page served at the root address.</summary>
    private static string Page()
    {
        // The resource is reloaded on each request to the root page. If it was not embedded under
        // this exact name, a short fallback page is served instead of an error.
        using var stream = typeof(RaceWebServer).Assembly.GetManifestResourceStream("Outreach.Local.Core.Web.race.html");
        if (stream is null) return "<!doctype html><title>Outreach</title><p>The page is missing from this build.</p>";
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
