// Stand-in for the Podium cloud service, for runs and tests on this machine only (127.0.0.1).
// It serves the routes the core's cloud classes call (PodiumChipFeed, FieldPuller, DeskPusher,
// CoursePusher, GunPusher, HelpDeskClient, UpdateCheck). Its data lives in memory, loaded at start
// from the JSON file named as the first argument; every post or patch changes that data, and the
// reads serve back what it holds. Each call that changes something is written to the console.
// Every account signs in with the relay tier; only a call to POST stub/tier sets another.
//
//   dotnet run --project stubs/CloudService -- [--port 5180] [--data cloud-data.json]
//
// --port 0 picks a free port; the first line printed is "listening on http://127.0.0.1:<port>".
// Without --data it loads the cloud-data.json built beside it.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

// Reads --port and --data, loads the JSON file into one mutable object, then serves it; each
// handler holds the gate lock while it uses that data or the sessions, tiers, question count and
// id counter. The counter starts one past the largest id or entry_id anywhere in the file, found
// by MaxId, and each new read, timing point, entrant and entry takes the next value. The
// middleware answers 401 to an /api/ call whose session cookie is not in sessions, unless the
// route is open. List adds an empty array where one is missing, so reading an absent list also
// writes it into the data.
var port = "5180";
var file = Path.Combine(AppContext.BaseDirectory, "cloud-data.json");
for (var i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--port": port = args[++i]; break;
        case "--data": file = args[++i]; break;
    }
}

var data = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
var gate = new object();
var sessions = new Dictionary<string, string>();
var tiers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
var questions = 0;
long nextId = 1 + MaxId(data);

JsonArray List(JsonNode? owner, string name) =>
    owner![name] as JsonArray ?? (JsonArray)(owner[name] = new JsonArray());
IEnumerable<JsonObject> Objects(JsonNode? owner, string name) => List(owner, name).OfType<JsonObject>();
JsonObject? Event(long id) => Objects(data, "events").FirstOrDefault(e => (long?)e["id"] == id);
JsonObject? Entrant(long id, out JsonObject? owner)
{
    foreach (var e in Objects(data, "events"))
        if (Objects(e, "entrants").FirstOrDefault(x => (long?)x["id"] == id) is { } found) { owner = e; return found; }
    owner = null;
    return null;
}
string? Text(JsonNode? body, string name) => body?[name] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
long? Long(JsonNode? body, string name) => body?[name] is JsonValue v && v.TryGetValue(out long n) ? n : null;
void Log(HttpContext http, JsonNode? body) =>
    Console.WriteLine($"received {http.Request.Method} {http.Request.Path}{http.Request.QueryString} {body?.ToJsonString()}");
async Task<JsonNode?> Body(HttpContext http)
{
    var body = await JsonNode.ParseAsync(http.Request.Body);
    Log(http, body);
    return body;
}
IResult Refuse(int status, string why) => Results.Json(new { error = why }, statusCode: status);

var builder = WebApplication.CreateBuilder();
builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
builder.WebHost.UseUrls("http://127.0.0.1:" + port);
var app = builder.Build();

// Everything under api/ but the sign-in, the help desk, the releases and the boxes' own uploads
// needs the session cookie the sign-in set.
app.Use(async (http, next) =>
{
    var path = http.Request.Path.Value ?? "";
    var open = path is "/api/login" or "/api/help" || path.EndsWith("/latest", StringComparison.Ordinal) && !path.StartsWith("/api/reads", StringComparison.Ordinal)
        || (path == "/api/reads" && HttpMethods.IsPost(http.Request.Method)) || !path.StartsWith("/api/", StringComparison.Ordinal);
    lock (gate)
        if (!open && !(http.Request.Cookies.TryGetValue("session", out var token) && sessions.ContainsKey(token)))
        {
            http.Response.StatusCode = 401;
            return;
        }
    await next();
});

app.MapPost("/api/login", async (HttpContext http) =>
{
    var body = await JsonNode.ParseAsync(http.Request.Body);
    var user = Text(body, "username");
    Console.WriteLine($"received POST /api/login for '{user}'");
    lock (gate)
    {
        if (!Objects(data, "accounts").Any(a => Text(a, "username") == user && Text(a, "password") == Text(body, "password")))
            return Refuse(401, "Wrong user name or password.");
        var token = Guid.NewGuid().ToString("N");
        sessions[token] = user!;
        http.Response.Cookies.Append("session", token);
        return Results.Json(new { user });
    }
});

app.MapGet("/api/me", (HttpContext http) =>
{
    lock (gate)
    {
        var user = sessions[http.Request.Cookies["session"]!];
        var tier = tiers.GetValueOrDefault(user, "relay");
        var relay = tier == "relay";
        return Results.Json(new Dictionary<string, object?>
        {
            ["user"] = user,
            ["tier"] = tier,
            ["blocked"] = relay ? "the cloud timing server and the Scoring tab are not included in the relay tier" : null,
            ["is_relay"] = relay,
        });
    }
});

// A test's own call: the tier one account signs in with from now on.
app.MapPost("/stub/tier", async (HttpContext http) =>
{
    var body = await Body(http);
    lock (gate) tiers[Text(body, "username")!] = Text(body, "tier")!;
    return Results.Ok();
});

// ----- Reads and boxes ------------------------------------------------------------------------

app.MapGet("/api/reads", (long after, int max) =>
{
    lock (gate)
        return Results.Json(Objects(data, "reads").Where(r => (long)r["id"]! > after)
            .OrderBy(r => (long)r["id"]!).Take(max).Select(r => WithName(r)).ToList());
});

JsonObject WithName(JsonObject read)
{
    var copy = read.DeepClone().AsObject();
    copy["device_name"] = Box(Text(read, "device_mac")!)?["enrolled_label"]?.DeepClone();
    return copy;
}

JsonObject? Box(string mac) =>
    Objects(data, "boxes").FirstOrDefault(b => string.Equals(Text(b, "device_mac_hex"), mac, StringComparison.OrdinalIgnoreCase));

app.MapGet("/api/reads/latest", () =>
{
    lock (gate) return Results.Json(new { latest = Objects(data, "reads").Select(r => (long)r["id"]!).DefaultIfEmpty(0).Max() });
});

// What a 4G box does: sends its reads up. Each is given the next key.
app.MapPost("/api/reads", async (HttpContext http) =>
{
    var body = await Body(http);
    lock (gate)
    {
        foreach (var read in body!.AsArray().OfType<JsonObject>())
        {
            var row = read.DeepClone().AsObject();
            row["id"] = nextId++;
            List(data, "reads").Add(row);
            var mac = Text(row, "device_mac")!;
            var box = Box(mac);
            if (box is null) List(data, "boxes").Add(box = new JsonObject { ["device_mac_hex"] = mac });
            box["last_seen_utc"] = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        }
        return Results.Ok();
    }
});

app.MapGet("/api/boxes", () =>
{
    lock (gate)
        return Results.Json(Objects(data, "boxes").Select(b =>
        {
            var copy = b.DeepClone().AsObject();
            if (Text(b, "last_seen_utc") is { } seen)
                copy["seconds_since_seen"] = (long)(DateTime.UtcNow - DateTime.Parse(seen, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal)).TotalSeconds;
            return copy;
        }).ToList());
});

app.MapPost("/api/enrolment/{mac}/label", async (HttpContext http, string mac) =>
{
    var body = await Body(http);
    lock (gate)
    {
        if (Box(mac) is not { } box) return Refuse(404, "No box " + mac + " has reported in.");
        box["enrolled_label"] = Text(body, "label");
        return Results.Ok();
    }
});

// ----- Events -----------------------------------------------------------------------------------

string[] nested = ["races", "entrants", "categories", "timing_points"];
JsonObject Head(JsonObject e)
{
    var head = new JsonObject();
    foreach (var (key, value) in e) if (!nested.Contains(key)) head[key] = value?.DeepClone();
    return head;
}

app.MapGet("/api/events", () => { lock (gate) return Results.Json(Objects(data, "events").Select(Head).ToList()); });
app.MapGet("/api/events/{id:long}", (long id) =>
{
    lock (gate) return Event(id) is { } e ? Results.Json(Head(e)) : Refuse(404, "No event " + id);
});
app.MapGet("/api/events/{id:long}/{part}", (long id, string part, int? limit) =>
{
    lock (gate)
    {
        if (Event(id) is not { } e || !nested.Contains(part.Replace('-', '_'))) return Refuse(404, "No event " + id);
        return Results.Json(List(e, part.Replace('-', '_')).Take(limit ?? int.MaxValue).ToList());
    }
});

app.MapPost("/api/events/{id:long}/timing-points", async (HttpContext http, long id) =>
{
    var body = await Body(http);
    lock (gate)
    {
        if (Event(id) is not { } e) return Refuse(404, "No event " + id);
        List(e, "timing_points").Add(new JsonObject
        {
            ["id"] = nextId++,
            ["name"] = Text(body, "name"),
            ["kind"] = Text(body, "kind"),
            ["sort_order"] = Long(body, "order"),
            ["device_mac_hex"] = Text(body, "device_mac_hex"),
        });
        return Results.Json(List(e, "timing_points").Last());
    }
});

app.MapPost("/api/events/{id:long}/entrants", async (HttpContext http, long id) =>
{
    var body = await Body(http);
    lock (gate)
    {
        if (Event(id) is not { } e) return Refuse(404, "No event " + id);
        var entrantId = nextId++;
        List(e, "entrants").Add(new JsonObject
        {
            ["id"] = entrantId,
            ["given_name"] = Text(body, "firstName"),
            ["family_name"] = Text(body, "lastName"),
            ["date_of_birth"] = Text(body, "dateOfBirth"),
            ["gender"] = Text(body, "gender"),
            ["club"] = Text(body, "club"),
            ["active"] = true,
            ["entries"] = new JsonArray(),
            ["chips"] = new JsonArray(),
        });
        return Results.Json(new { entrantId });
    }
});

app.MapPatch("/api/entrants/{id:long}", async (HttpContext http, long id) =>
{
    var body = await Body(http);
    lock (gate)
    {
        if (Entrant(id, out _) is not { } entrant) return Refuse(404, "No entrant " + id);
        if (!int.TryParse(Text(body, "number"), NumberStyles.None, CultureInfo.InvariantCulture, out var number))
            return Refuse(400, "A number is digits only.");
        entrant["race_number"] = number;
        return Results.Ok();
    }
});

app.MapPost("/api/entrants/{id:long}/entries", async (HttpContext http, long id) =>
{
    var body = await Body(http);
    lock (gate)
    {
        if (Entrant(id, out var e) is not { } entrant) return Refuse(404, "No entrant " + id);
        if (Objects(e, "races").FirstOrDefault(r => (long?)r["id"] == Long(body, "raceId")) is not { } race)
            return Refuse(400, "That race is not in this entrant's event.");
        var wave = Long(body, "waveId");
        if (wave is not null && !Objects(race, "waves").Any(w => (long?)w["id"] == wave))
            return Refuse(400, "That wave is not in this race.");
        List(entrant, "entries").Add(new JsonObject
        {
            ["entry_id"] = nextId++,
            ["race_id"] = Long(body, "raceId"),
            ["wave_id"] = wave,
            ["category_name"] = Text(Objects(e, "categories").FirstOrDefault(c => (long?)c["id"] == Long(body, "categoryId")), "name"),
        });
        return Results.Ok();
    }
});

app.MapPost("/api/entrants/{id:long}/chip", async (HttpContext http, long id) =>
{
    var body = await Body(http);
    lock (gate)
    {
        if (Entrant(id, out _) is not { } entrant) return Refuse(404, "No entrant " + id);
        List(entrant, "chips").Add(new JsonObject
        {
            ["chip_code"] = Text(body, "code"),
            ["code_kind"] = Long(body, "kind"),
            ["valid_from_local"] = DateTime.Now.ToString("s", CultureInfo.InvariantCulture),
        });
        return Results.Ok();
    }
});

app.MapPatch("/api/waves/{id:long}", async (HttpContext http, long id) =>
{
    var body = await Body(http);
    lock (gate)
    {
        var wave = Objects(data, "events").SelectMany(e => Objects(e, "races")).SelectMany(r => Objects(r, "waves"))
            .FirstOrDefault(w => (long?)w["id"] == id);
        if (wave is null) return Refuse(404, "No wave " + id);
        if (!DateTime.TryParse(Text(body, "starts_local"), CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            return Refuse(400, "starts_local is not a time.");
        wave["name"] = Text(body, "name");
        wave["sort_order"] = Long(body, "order");
        wave["starts_local"] = Text(body, "starts_local");
        return Results.Ok();
    }
});

// ----- Help desk and releases ---------------------------------------------------------------------

// The answer is worked out from the state the program sent: the boxes that are not connected or
// not reading, and a race without a gun, are named as the problem.
app.MapPost("/api/help", async (HttpContext http) =>
{
    var body = await Body(http);
    var state = body?["state"];
    var problems = new List<string>();
    foreach (var box in (state?["boxes"] as JsonArray ?? []).OfType<JsonObject>())
    {
        if (box["connected"]?.GetValue<bool>() != true) problems.Add($"{Text(box, "name")} ({Text(box, "timingPoint")}) is not connected");
        else if (box["reading"]?.GetValue<bool>() != true) problems.Add($"{Text(box, "name")} ({Text(box, "timingPoint")}) is connected but not reading");
    }
    if (state?["gunSet"] is JsonValue gun && !gun.GetValue<bool>()) problems.Add($"no gun is set for {Text(state, "raceName")}");
    lock (gate)
    {
        questions++;
        var problem = problems.Count == 0 ? null : string.Join("; ", problems) + ".";
        var answer = $"Question {questions} taken: \"{Text(body, "question")}\". "
            + (problem is null ? "Every box you sent is connected and reading." : "Look first at this: " + problem);
        return Results.Json(new { answer, problem });
    }
});

app.MapGet("/api/{product}/latest", (string product) =>
{
    lock (gate)
        return data["releases"]?[product] is { } release ? Results.Json(release) : Results.NoContent();
});

app.Start();
Console.WriteLine("listening on " + app.Urls.First());
app.WaitForShutdown();

static long MaxId(JsonNode? node) => node switch
{
    JsonObject o => o.Select(p => p.Key is "id" or "entry_id" && p.Value is JsonValue v && v.TryGetValue(out long n) ? n : MaxId(p.Value))
        .DefaultIfEmpty(0).Max(),
    JsonArray a => a.Select(MaxId).DefaultIfEmpty(0).Max(),
    _ => 0,
};
