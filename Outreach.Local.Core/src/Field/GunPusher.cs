/*
 * Sends start times for a race's waves to the cloud server. Both public methods check the
 * settings, the race id and the event held locally before any request. Then they sign in, read the
 * event's races to find this race's waves, and PATCH each wave's start. Failures come back as a
 * message in the result rather than as exceptions. Sign-in must come before the other requests
 * because a refused sign-in throws and ends the call.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using Outreach.Local.Core.Push;
using Outreach.Local.Core.Storage;

namespace Outreach.Local.Core.Field;

/// <summary>Writes a race's gun time back to the cloud.</summary>
/// <remarks>
/// It sends the gun typed here for the race, and only when the race has exactly one wave in the
/// cloud to carry it.
/// </remarks>
public sealed class GunPusher
{
    private readonly ServerPushSettings _settings;
    private readonly SqliteReadStore _store;
    private readonly HttpClient _client;

    public GunPusher(ServerPushSettings settings, SqliteReadStore store, HttpClient? client = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(store);
        _settings = settings;
        _store = store;
        // A client is created here only when none is passed in.
        _client = client ?? new HttpClient();
    }

    public async Task<GunPushResult> PushAsync(long raceId, CancellationToken cancellationToken = default)
    {
        if (!_settings.IsConfigured) return new(null, null, null, "No server is configured.");
        // The message treats a negative race id as a race loaded from a file.
        if (raceId < 0)
            return new(null, null, null, "This race came from a file, so there is no wave in the cloud to set.");

        var gun = _store.TypedGun(raceId);
        if (gun is null)
            return new(null, null, null, "No gun has been typed here, so there is nothing to send that the cloud has not already got.");

        // A race without an event has no wave and cannot be pushed at all. Naming that here, rather
        // than failing as a transport error, is what tells the user why.
        var eventId = _store.EventForRace(raceId);
        if (eventId is null)
            return new(null, null, null, "No event is held for this race. Pull the field first.");

        try
        {
            // A refused sign-in throws InvalidOperationException, which the catch below turns into
            // the result's message.
            await SignInAsync(cancellationToken).ConfigureAwait(false);

            var waves = await WavesAsync(eventId.Value, raceId, cancellationToken).ConfigureAwait(false);

            if (waves.Length == 0)
                return new(null, null, null,
                    "The cloud has no wave for this race, so there is nothing carrying a start time. Add a wave there first.");
            // With two waves named A and B, the message reads "This race has 2 waves (A, B)".
            if (waves.Length > 1)
                return new(null, null, null,
                    $"This race has {waves.Length} waves ({string.Join(", ", waves.Select(w => w.Name))}) "
                    + "and each starts at its own time. This machine holds one gun for the race, so it will not guess "
                    + "which wave you timed - set that wave's start in the cloud.");

            // was is the start the cloud held before this push, returned alongside the new gun.
            var (waveId, name, order, was) = waves[0];

            // Name and order are sent back unchanged, so only starts_local is new, written to the
            // millisecond with no offset.
            using var response = await _client.PatchAsJsonAsync(
                Address("api/waves/" + waveId.ToString(CultureInfo.InvariantCulture)),
                new { name, order, starts_local = gun.Value.ToString(WaveStartFormat, CultureInfo.InvariantCulture) },
                cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var detail = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                // The server's response body is passed to the user as the reason.
                return new(name, was, gun, $"The cloud refused the start for '{name}': {detail}");
            }

            return new(name, was, gun, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            // This also catches EnsureSuccessStatusCode failures and JSON errors from WavesAsync.
            return new(null, null, null, ex.Message);
        }
    }

    /// <summary>Sets each given wave's start in the cloud, and holds it here once the cloud has taken it.</summary>
    /// <remarks>
    /// Stops at the first wave the cloud no longer holds for this race or refuses, answering with the
    /// waves already set.
    /// </remarks>
    public async Task<WaveStartsResult> PushStartsAsync(
        long raceId, IReadOnlyDictionary<long, DateTime> starts, CancellationToken cancellationToken = default)
    {
        // A null dictionary throws; an empty one returns a message.
        ArgumentNullException.ThrowIfNull(starts);

        if (!_settings.IsConfigured)
            return new(Array.Empty<WaveStart>(), "No server is configured.");
        if (starts.Count == 0)
            return new(Array.Empty<WaveStart>(), "No wave start was changed, so there is nothing to send.");
        if (raceId < 0)
            return new(Array.Empty<WaveStart>(), "This race came from a file, so there are no waves in the cloud to set.");

        var eventId = _store.EventForRace(raceId);
        if (eventId is null)
            return new(Array.Empty<WaveStart>(), "No event is held for this race. Pull the field first.");

        // Collects each wave set so far, so a partial run still reports what succeeded.
        var done = new List<WaveStart>();
        try
        {
            await SignInAsync(cancellationToken).ConfigureAwait(false);
            var waves = await WavesAsync(eventId.Value, raceId, cancellationToken).ConfigureAwait(false);

            // Waves are sent in the dictionary's enumeration order, one request each.
            foreach (var (waveId, start) in starts)
            {
                var wave = Array.Find(waves, w => w.Id == waveId);
                // Array.Find returns the default tuple when nothing matches, so an Id of 0 is read
                // as not found.
                if (wave.Id == 0)
                    return new(done, "The cloud has no wave " + waveId.ToString(CultureInfo.InvariantCulture)
                        + " in this race any more. Pull the field again before setting starts.");

                using var response = await _client.PatchAsJsonAsync(
                    Address("api/waves/" + waveId.ToString(CultureInfo.InvariantCulture)),
                    new { name = wave.Name, order = wave.Order, starts_local = start.ToString(WaveStartFormat, CultureInfo.InvariantCulture) },
                    cancellationToken).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    var detail = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                    return new(done, $"The cloud refused the start for '{wave.Name}': {detail}");
                }

                // The start is held locally only after the cloud accepts it, which keeps the two
                // in step.
                _store.SetHeldWaveStart(waveId, start);
                // WasLocal records the start the cloud held before this change.
                done.Add(new(waveId, wave.Name, wave.WasLocal, start));
            }

            return new(done, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            // Waves set before the failure are set in the cloud and held here, so they are reported.
            return new(done, ex.Message);
        }
    }

    /// <summary>Local time to the millisecond.</summary>
    private const string WaveStartFormat = "yyyy-MM-ddTHH:mm:ss.fff";

    /// <summary>This race's waves in the event, each with the start the cloud holds for it.</summary>
    private async Task<(long Id, string Name, int Order, DateTime? WasLocal)[]> WavesAsync(
        long eventId, long raceId, CancellationToken cancellationToken)
    {
        using var response = await _client.GetAsync(
                Address("api/events/" + eventId.ToString(CultureInfo.InvariantCulture) + "/races"), cancellationToken)
            .ConfigureAwait(false);
        // A non-success status throws HttpRequestException, which both callers catch.
        response.EnsureSuccessStatusCode();

        // Invalid JSON throws JsonException. A root that is not an array makes EnumerateArray
        // throw InvalidOperationException.
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        var waves = new List<(long, string, int, DateTime?)>();

        foreach (var race in document.RootElement.EnumerateArray())
        {
            // Skips other races and any race whose waves entry is missing or is not an array.
            if (Long(race, "id") != raceId || !race.TryGetProperty("waves", out var list)
                || list.ValueKind != JsonValueKind.Array) continue;

            foreach (var wave in list.EnumerateArray())
            {
                // A missing or unparseable starts_local gives a null previous start.
                var was = DateTime.TryParse(
                    Text(wave, "starts_local"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)
                    ? (DateTime?)value : null;

                // Defaults fill gaps: an id of 0, the name "Wave" and an order of 0.
                waves.Add((Long(wave, "id") ?? 0, Text(wave, "name") ?? "Wave",
                    (int)(Long(wave, "sort_order") ?? 0), was));
            }
        }

        return waves.ToArray();
    }

    private async Task SignInAsync(CancellationToken cancellationToken)
    {
        using var login = await _client.PostAsJsonAsync(Address("api/login"),
            new { username = _settings.Username, password = _settings.Password }, cancellationToken).ConfigureAwait(false);

        if (!login.IsSuccessStatusCode)
            throw new InvalidOperationException($"The server refused the sign-in for '{_settings.Username}' ({(int)login.StatusCode}).");
    }

    /// <summary>
    /// Trailing slashes are trimmed so that exactly one slash joins the server URL and the path.
    /// </summary>
    private Uri Address(string path) => new(_settings.ServerUrl.TrimEnd('/') + "/" + path);

    /// <summary>
    /// Null when the property is absent or not a JSON string.
    /// </summary>
    private static string? Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Null when the property is absent or not a JSON number.
    /// </summary>
    private static long? Long(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetInt64() : null;
}
