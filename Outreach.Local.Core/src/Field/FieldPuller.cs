namespace Outreach.Local.Core.Field;

using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using Outreach.Local.Core.Push;
using Outreach.Local.Core.Storage;

/// <summary>
/// The laptop's cloud pull — the event, its races, its entrants and its timing points,
/// read from the server and written into the local store.
/// </summary>
public sealed class FieldPuller
{
    private readonly ServerPushSettings _settings;
    private readonly SqliteReadStore _store;
    private readonly HttpClient _client;

    public FieldPuller(ServerPushSettings settings, SqliteReadStore store, HttpClient? client = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(store);
        _settings = settings;
        _store = store;
        // Nothing from the sign-in response is kept, so the reads after it rely on state the
        // client itself holds, such as cookies. A caller's client is used as given.
        _client = client ?? new HttpClient();
    }

    /// <summary>The events the server lists under `/api/events`.</summary>
    public async Task<IReadOnlyList<AvailableEvent>> EventsAsync(CancellationToken cancellationToken = default)
    {
        // Every listing signs in again first. A missing id lists as 0 and a missing name as
        // "(unnamed)".
        await SignInAsync(cancellationToken).ConfigureAwait(false);
        using var json = await GetAsync("api/events", cancellationToken).ConfigureAwait(false);
        var events = new List<AvailableEvent>();
        foreach (var element in json.RootElement.EnumerateArray())
        {
            events.Add(new AvailableEvent(
                Long(element, "id") ?? 0,
                Text(element, "name") ?? "(unnamed)",
                Text(element, "venue"),
                Text(element, "starts_local")));
        }
        return events;
    }

    /// <summary>
    /// One whole-event refresh. Signed in first, because the cloud reads are authenticated.
    /// A failed pull says so and leaves what was held untouched.
    /// </summary>
    public async Task<FieldPullResult> PullAsync(long eventId, CancellationToken cancellationToken = default)
    {
        // Unconfigured settings return a result at once, without touching the network.
        if (!_settings.IsConfigured)
        {
            return new FieldPullResult(0, 0, 0, 0, 0, "No server is configured.");
        }

        try
        {
            await SignInAsync(cancellationToken).ConfigureAwait(false);
            // Ids are formatted with the invariant culture so the path never depends on the
            // machine's settings.
            using var eventJson = await GetAsync($"api/events/{eventId.ToString(CultureInfo.InvariantCulture)}", cancellationToken).ConfigureAwait(false);
            using var races = await GetAsync($"api/events/{eventId.ToString(CultureInfo.InvariantCulture)}/races", cancellationToken).ConfigureAwait(false);
            using var entrants = await GetAsync($"api/events/{eventId.ToString(CultureInfo.InvariantCulture)}/entrants?limit=20000", cancellationToken).ConfigureAwait(false);
            // The checkpoints are one request further on — and if they cannot be read the rest
            // of the pull still lands, without them.
            using var points = await MaybeGetAsync($"api/events/{eventId.ToString(CultureInfo.InvariantCulture)}/timing-points", cancellationToken).ConfigureAwait(false);

            // The whole snapshot is built before the store is touched, so a reply that fails to
            // parse throws here and the held field stays as it was.
            var snapshot = Read(eventId, eventJson.RootElement, races.RootElement, entrants.RootElement, points?.RootElement);
            _store.ReplaceField(snapshot);

            // The counts come back from the store after the replace, so they report what is now
            // held rather than what was sent.
            var held = _store.HeldField(eventId);
            return new FieldPullResult(held.Entrants, held.WithChip, held.WithNumber, snapshot.Races.Count, snapshot.Waves.Count, null);
        }
        catch (Exception caught) when (caught is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException or Microsoft.Data.Sqlite.SqliteException)
        {
            // Only these failures become a result with zero counts and the message. Cancellation
            // and timeouts land here too. Any other exception still propagates.
            return new FieldPullResult(0, 0, 0, 0, 0, caught.Message);
        }
    }

    /// <summary>
    /// The read `api/events/{id}/races` returns — each race with the waves nested in it.
    /// The entrants come as `api/events/{id}/entrants`, each carrying her own entries and
    /// chips. Both shapes are already serialised with snake_case, so this reads the JSON
    /// directly rather than sharing a model the two would have to agree on forever.
    /// </summary>
    private static FieldSnapshot Read(long eventId, JsonElement eventJson, JsonElement races, JsonElement entrants, JsonElement? points)
    {
        var fieldRaces = new List<FieldRace>();
        var waves = new List<FieldWave>();
        foreach (var race in races.EnumerateArray())
        {
            var raceId = Long(race, "id") ?? 0;
            // A missing sort_order sorts as 0. The cast to int is unchecked.
            fieldRaces.Add(new FieldRace(raceId, eventId, Text(race, "name") ?? "(unnamed)", Text(race, "starts_local"), Text(race, "ends_local"), (int)(Long(race, "sort_order") ?? 0)));
            if (race.TryGetProperty("waves", out var nested) && nested.ValueKind == JsonValueKind.Array)
            {
                foreach (var wave in nested.EnumerateArray())
                {
                    waves.Add(new FieldWave(Long(wave, "id") ?? 0, raceId, Text(wave, "name"), Text(wave, "starts_local")));
                }
            }
        }

        var fieldEntrants = new List<FieldEntrant>();
        var entries = new List<FieldEntry>();
        var chips = new List<FieldChip>();
        foreach (var entrant in entrants.EnumerateArray())
        {
            var entrantId = Long(entrant, "id") ?? 0;
            // Only an explicit false marks the entrant inactive; a missing, null or true "active"
            // counts as active.
            fieldEntrants.Add(new FieldEntrant(
                entrantId,
                eventId,
                // The entrant's own number (race_number) — what is pinned on the vest. Not the
                // `entrant_number` this read also carries, which only counts entrants up from one.
                Long(entrant, "race_number") is { } number ? (int)number : null,
                Text(entrant, "given_name"),
                Text(entrant, "family_name"),
                Text(entrant, "club"),
                !entrant.TryGetProperty("active", out var active) || active.ValueKind != JsonValueKind.False,
                Text(entrant, "gender")));

            // A pull carries every race and every wave the entrant is in — one row each,
            // the race row (`wave_id` null) and a row per wave.
            if (entrant.TryGetProperty("entries", out var entryRows) && entryRows.ValueKind == JsonValueKind.Array)
            {
                foreach (var entry in entryRows.EnumerateArray())
                {
                    // A null wave_id is the race row; ids that are missing become 0.
                    entries.Add(new FieldEntry(Long(entry, "entry_id") ?? 0, entrantId, Long(entry, "race_id") ?? 0, Long(entry, "wave_id"), Text(entry, "category_name")));
                }
            }

            if (entrant.TryGetProperty("chips", out var chipRows) && chipRows.ValueKind == JsonValueKind.Array)
            {
                foreach (var chip in chipRows.EnumerateArray())
                {
                    // A numeric code becomes its decimal text, so the same chip compares equal
                    // whether it is sent as a number or a string. A blank code adds no chip.
                    var code = Code(chip);
                    if (!string.IsNullOrWhiteSpace(code))
                    {
                        chips.Add(new FieldChip(entrantId, code, (int)(Long(chip, "code_kind") ?? 0), Utc(Text(chip, "valid_from_local")), Utc(Text(chip, "valid_to_local"))));
                    }
                }
            }
        }

        // The timing points and the boxes each is matched on. Some servers do not send
        // them — the rest of the read still lands.
        var fieldPoints = new List<FieldPoint>();
        var boxes = new List<FieldPointBox>();
        // When the timing points are null or not an array, the loop runs over an empty enumerator,
        // and no points or boxes are written.
        foreach (var point in points is { ValueKind: JsonValueKind.Array } rows ? rows.EnumerateArray() : default)
        {
            var pointId = Long(point, "id") ?? 0;
            fieldPoints.Add(new FieldPoint(
                pointId,
                eventId,
                Text(point, "name") ?? "(unnamed)",
                Text(point, "kind") ?? "split",
                (int)(Long(point, "min_gap_seconds") ?? 30),
                (int)(Long(point, "sort_order") ?? 0),
                Long(point, "visit_no") is { } visit ? (int)visit : null));

            // The point's own box always has the role "counts". A point with no MAC gets no such
            // box.
            if (Mac(point) is { } mac)
            {
                boxes.Add(new FieldPointBox(pointId, mac, Long(point, "reader_no") is { } reader ? (int)reader : null, Long(point, "antenna_no") is { } antenna ? (int)antenna : null, "counts"));
            }
            if (point.TryGetProperty("extra_boxes", out var extras) && extras.ValueKind == JsonValueKind.Array)
            {
                foreach (var box in extras.EnumerateArray())
                {
                    // An extra box without a MAC is skipped; a missing role defaults to "counts".
                    if (Mac(box) is { } extra)
                    {
                        boxes.Add(new FieldPointBox(pointId, extra, Long(box, "reader_no") is { } r ? (int)r : null, Long(box, "antenna_no") is { } a ? (int)a : null, Text(box, "role") ?? "counts"));
                    }
                }
            }
        }

        var @event = new FieldEvent(eventId, Text(eventJson, "name") ?? "(unnamed)", Text(eventJson, "venue"), "cloud", DateTimeOffset.UtcNow);
        return new FieldSnapshot(@event, fieldRaces, waves, fieldEntrants, entries, chips, fieldPoints, boxes);
    }

    /// <summary>
    /// A box's MAC, as upper-case hex — taken from `device_mac_hex` when present, otherwise
    /// formatted from the numeric `device_mac`.
    /// </summary>
    private static string? Mac(JsonElement element)
    {
        if (Text(element, "device_mac_hex") is { Length: > 0 } hex)
        {
            return hex.Trim().ToUpperInvariant();
        }
        // X6 pads to at least six hex digits: 2748 gives "000ABC", while larger values keep every
        // digit. It is upper case to match the hex branch.
        return Long(element, "device_mac") is { } number ? number.ToString("X6", CultureInfo.InvariantCulture) : null;
    }

    /// <summary>A read that may fail — a server that cannot answer it gives null instead.</summary>
    private async Task<JsonDocument?> MaybeGetAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            // Only HTTP and JSON failures give null. Cancellation still throws.
            return await GetAsync(path, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception caught) when (caught is HttpRequestException or JsonException)
        {
            return null;
        }
    }

    internal async Task<JsonDocument> GetAsync(string path, CancellationToken cancellationToken)
    {
        using var response = await _client.GetAsync(Address(path), cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // The caller owns the returned document and must dispose it.
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
    }

    internal async Task SignInAsync(CancellationToken cancellationToken)
    {
        using var response = await _client.PostAsJsonAsync(Address("api/login"), new { username = _settings.Username, password = _settings.Password }, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // A refusal is thrown as InvalidOperationException so that PullAsync reports it rather
            // than crashing.
            throw new InvalidOperationException($"The server refused the sign-in for '{_settings.Username}' ({(int)response.StatusCode}).");
        }
    }

    /// <summary>
    /// Trailing slashes are trimmed, so a ServerUrl with or without them gives exactly one slash
    /// before the path.
    /// </summary>
    private Uri Address(string path) => new(_settings.ServerUrl.TrimEnd('/') + "/" + path);

    internal static string? Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>A local time from the cloud as the UTC instant a chip's validity is held in; text that is no time stays as it is.</summary>
    private static string? Utc(string? local)
        => DateTime.TryParse(local, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal | DateTimeStyles.AdjustToUniversal, out var at)
            ? at.ToString("o", CultureInfo.InvariantCulture) : local;

    private static string? Code(JsonElement chip)
    {
        if (!chip.TryGetProperty("chip_code", out var code))
        {
            return null;
        }

        return code.ValueKind switch
        {
            JsonValueKind.Number => code.GetUInt64().ToString(CultureInfo.InvariantCulture),
            JsonValueKind.String => code.GetString(),
            _ => null,
        };
    }

    internal static long? Long(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetInt64() : null;
}
