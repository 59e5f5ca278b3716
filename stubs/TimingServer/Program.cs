// A plain stand-in for an HTTP timing server (local or cloud). It serves the routes ServerReadPusher
// calls: sign-in, and the sync routes for reads, heartbeats, manual times and box clocks. It keeps
// what it receives in memory, prints each item, answers with what it really holds, and refuses a
// wrong password. GET api/held shows everything it holds. Loopback only.
//
//   dotnet run --project stubs/TimingServer -- [--port 5115] [--user timer] [--password secret]
//
// --port 0 picks a free port; the first line printed is "listening on http://127.0.0.1:<port>".
using System.Collections.Concurrent;
using System.Text.Json;

var port = 5115;
string user = "timer", password = "secret";
for (var i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[++i]); break;
        case "--user": user = args[++i]; break;
        case "--password": password = args[++i]; break;
    }
}

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

var sessions = new ConcurrentDictionary<string, string>();
var reads = new ConcurrentDictionary<(uint Mac, uint Record), JsonElement>();
var manual = new ConcurrentQueue<JsonElement>();
var beats = new ConcurrentDictionary<uint, JsonElement>();
var clocks = new ConcurrentDictionary<uint, JsonElement>();

bool SignedIn(HttpContext http) => http.Request.Cookies.TryGetValue("session", out var id) && sessions.ContainsKey(id);
uint Mac(JsonElement item) => item.GetProperty("deviceMac").GetUInt32();
void Show(string what, JsonElement item) => Console.WriteLine($"received {what}: {item.GetRawText()}");

app.MapPost("/api/login", (Credentials body, HttpContext http) =>
{
    if (body.Username != user || body.Password != password)
    {
        Console.WriteLine($"refused the sign-in for '{body.Username}'");
        return Results.Unauthorized();
    }

    var id = Guid.NewGuid().ToString("N");
    sessions[id] = body.Username;
    http.Response.Cookies.Append("session", id);
    return Results.Ok(new { username = body.Username });
});

// Each read is kept by box and record number; the answer names every record of the batch held here.
app.MapPost("/api/sync/reads", (JsonElement body, HttpContext http) =>
{
    if (!SignedIn(http)) return Results.Unauthorized();
    var accepted = 0;
    var already = 0;
    var held = new List<object>();
    foreach (var read in body.GetProperty("reads").EnumerateArray())
    {
        var key = (Mac(read), read.GetProperty("recordNo").GetUInt32());
        if (reads.TryAdd(key, read.Clone())) { accepted++; Show("read", read); } else already++;
        held.Add(new { deviceMac = key.Item1, recordNo = key.Item2 });
    }

    return Results.Ok(new { accepted, refused = already == 0 ? null : $"{already} already held", held });
});

app.MapPost("/api/sync/manual", (JsonElement body, HttpContext http) =>
{
    if (!SignedIn(http)) return Results.Unauthorized();
    var times = body.GetProperty("times").EnumerateArray().Select(t => t.Clone()).ToList();
    foreach (var time in times) { manual.Enqueue(time); Show("manual time", time); }
    return Results.Ok(new { accepted = times.Count, refused = (string?)null });
});

app.MapPost("/api/sync/heartbeat", (JsonElement body, HttpContext http) =>
{
    if (!SignedIn(http)) return Results.Unauthorized();
    var list = body.GetProperty("beats").EnumerateArray().Select(b => b.Clone()).ToList();
    foreach (var beat in list) { beats[Mac(beat)] = beat; Show("heartbeat", beat); }
    return Results.Ok(new { accepted = list.Count, refused = (string?)null });
});

// A box is known once a read or a heartbeat came from it; an unknown box is a 404.
app.MapPost("/api/boxes/{mac}/clock", (string mac, JsonElement body, HttpContext http) =>
{
    if (!SignedIn(http)) return Results.Unauthorized();
    var hex = new string(mac.Where(Uri.IsHexDigit).ToArray());
    if (!uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out var id)
        || (!beats.ContainsKey(id) && !reads.Keys.Any(k => k.Mac == id)))
    {
        return Results.NotFound();
    }

    clocks[id] = body.Clone();
    Show($"clock of {mac}", body);
    return Results.Ok(new { deviceMac = id, offsetSeconds = body.GetProperty("offsetSeconds").GetDouble() });
});

app.MapGet("/api/held", () => Results.Ok(new
{
    reads = reads.OrderBy(r => r.Key).Select(r => r.Value),
    manual,
    heartbeats = beats.Values,
    clocks = clocks.Select(c => new { deviceMac = c.Key, clock = c.Value }),
}));

await app.StartAsync();
Console.WriteLine($"listening on {app.Urls.First()}");
await app.WaitForShutdownAsync();

sealed record Credentials(string? Username, string? Password);
