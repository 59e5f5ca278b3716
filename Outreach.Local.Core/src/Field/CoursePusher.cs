/*
 * Sends this machine's course, a list of point names each tied to a box address, to one cloud
 * event over HTTP, and reports the outcome as a CoursePushResult instead of throwing. PushAsync
 * checks the settings and the local course, signs in, asks BoxesWithPointsAsync which boxes
 * already hold a point, then posts one point per remaining box and stops at the first refusal. All
 * requests share one HttpClient, and SignInAsync runs before any other request in a push. Address
 * builds every URL from the configured server URL.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using Outreach.Local.Core.Push;
using Outreach.Local.Core.Storage;

namespace Outreach.Local.Core.Field;

/// <summary>What pushing the course to the cloud did. It never throws.</summary>
/// <param name="Error">
/// Non-null means the push stopped; <see cref="Added"/> and <see cref="Names"/> still
/// say what went up before it did.
/// </param>
public sealed record CoursePushResult(int Added, int AlreadyThere, IReadOnlyList<string> Names, string? Error)
{
    /// <summary>
    /// True exactly when Error is set; Added and Names can still be non-zero on a failed push.
    /// </summary>
    public bool Failed => Error is not null;
}

/// <summary>
/// Pushes this machine's course to the cloud.
/// <para>
/// It asks which boxes already have a point first and does not try the ones that do.
/// </para>
/// </summary>
public sealed class CoursePusher
{
    private readonly ServerPushSettings _settings;
    private readonly SqliteReadStore _store;
    private readonly HttpClient _client;

    public CoursePusher(ServerPushSettings settings, SqliteReadStore store, HttpClient? client = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(store);
        _settings = settings;
        _store = store;
        // With no client passed in, one is created here and kept for the pusher's whole life.
        _client = client ?? new HttpClient();
    }

    public async Task<CoursePushResult> PushAsync(long eventId, CancellationToken cancellationToken = default)
    {
        if (!_settings.IsConfigured)
        {
            return new CoursePushResult(0, 0, Array.Empty<string>(), "No server is configured.");
        }

        // An empty course ends the push before any network call is made.
        IReadOnlyList<(string Name, string Mac)> here = _store.CourseHere();
        if (here.Count == 0)
        {
            return new CoursePushResult(0, 0, Array.Empty<string>(),
                "No box on this machine has a timing point yet, so there is no course to send.");
        }

        var added = new List<string>();
        var untouched = 0;
        try
        {
            await SignInAsync(cancellationToken).ConfigureAwait(false);
            HashSet<string> already = await BoxesWithPointsAsync(eventId, cancellationToken)
                .ConfigureAwait(false);

            // New points are numbered after the boxes already on the cloud: with 3 such boxes, the
            // first new point gets order 4 and the next gets 5.
            var order = already.Count;
            foreach ((string point, string mac) in here)
            {
                if (already.Contains(mac))
                {
                    untouched++;
                    continue;
                }

                using HttpResponseMessage response = await _client.PostAsJsonAsync(
                    Address("api/events/" + eventId.ToString(CultureInfo.InvariantCulture) + "/timing-points"),
                    new { name = point, device_mac_hex = mac, kind = "split", order = ++order },
                    cancellationToken).ConfigureAwait(false);
                // On a refusal the response body becomes the error text, and points posted earlier
                // in this loop are still reported as added.
                if (!response.IsSuccessStatusCode)
                {
                    string why = await response.Content.ReadAsStringAsync(cancellationToken)
                        .ConfigureAwait(false);
                    return new CoursePushResult(added.Count, untouched, added,
                        $"The cloud refused '{point}' on box {mac}: {why}");
                }
                added.Add($"{point} on {mac}");
                // Recording the box here means a second local entry for the same box is counted as
                // untouched and not posted again.
                already.Add(mac);
            }
            return new CoursePushResult(added.Count, untouched, added, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                     or InvalidOperationException or JsonException)
        {
            // Points posted before the failure are on the cloud, so they are reported.
            return new CoursePushResult(added.Count, untouched, added, ex.Message);
        }
    }

    /// <summary>
    /// Which boxes already have a timing point on the cloud, by the hex of their address.
    /// Accepting either spelling keeps this working whatever the running cloud returns.
    /// </summary>
    public async Task<HashSet<string>> BoxesWithPointsAsync(
        long eventId, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await _client.GetAsync(
            Address("api/events/" + eventId.ToString(CultureInfo.InvariantCulture) + "/timing-points"),
            cancellationToken).ConfigureAwait(false);
        // A failing status throws HttpRequestException, which PushAsync's catch turns into an
        // error result.
        response.EnsureSuccessStatusCode();
        using JsonDocument body = JsonDocument.Parse(
            await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));

        // Case-insensitive, so "a1b2c3" and "A1B2C3" name the same box, including in PushAsync's
        // Contains check.
        var boxes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // If the root is not an array, EnumerateArray throws InvalidOperationException, which
        // PushAsync also catches.
        foreach (JsonElement point in body.RootElement.EnumerateArray())
        {
            if (point.TryGetProperty("device_mac_hex", out JsonElement hex) &&
                hex.ValueKind == JsonValueKind.String)
            {
                boxes.Add(hex.GetString()!);
            }
            else if (point.TryGetProperty("device_mac", out JsonElement mac) &&
                     mac.ValueKind == JsonValueKind.Number)
            {
                // A numeric address becomes uppercase hex padded to at least six digits, so 255
                // becomes "0000FF".
                boxes.Add(mac.GetInt64().ToString("X6", CultureInfo.InvariantCulture));
            }
        }
        return boxes;
    }

    private async Task SignInAsync(CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await _client.PostAsJsonAsync(
            Address("api/login"),
            new { username = _settings.Username, password = _settings.Password },
            cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Throwing InvalidOperationException lets PushAsync's exception filter catch it and
            // return the message with the status code.
            throw new InvalidOperationException(
                $"The server refused the sign-in for '{_settings.Username}' ({(int)response.StatusCode}).");
        }
    }

    private Uri Address(string path) => new(_settings.ServerUrl.TrimEnd('/') + "/" + path);
}
