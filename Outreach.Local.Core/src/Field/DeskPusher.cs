using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;

using Outreach.Local.Core.Push;
using Outreach.Local.Core.Storage;

namespace Outreach.Local.Core.Field;

/// <summary>
/// Sends the people added at the desk up to the cloud, so that by the gun they are in the race and
/// not just on this laptop.
///
/// This is the whole reason the desk was built to work without the internet. A person's name is a
/// fast write to a local file and asks the network for nothing; this is where those are finally
/// asked for — on a person's signal, or when someone comes back in range.
///
/// It fills in what the cloud's own enrolment fills in: puts the entrant into the race, puts
/// them into a wave that genuinely exists for that race, and on to the cloud's categories. The
/// club reader reads the cloud, and it reads strictly — a club cannot be invented — so putting
/// them into a race is what makes them a competitor on club standings.
///
/// Nothing the cloud already has is sent again: a person is marked the moment the cloud has them,
/// so pressing the button twice, or losing the connection half way through, repeats nothing. And
/// one person who cannot go — a name with no birth date — does not stop the rest. Their row stays
/// local, for the key at the desk.
/// </summary>
public sealed class DeskPusher
{
    private readonly ServerPushSettings _settings;
    private readonly SqliteReadStore _store;
    private readonly HttpClient _client;

    /// <param name="client">Injected for tests.</param>
    public DeskPusher(ServerPushSettings settings, SqliteReadStore store, HttpClient? client = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(store);
        _settings = settings;
        _store = store;
        _client = client ?? new HttpClient();
    }

    /// <summary>
    /// Sends who has been added at this desk since the last push, for one race.
    ///
    /// A race from a file has no race in the cloud to go into, and says so rather than failing —
    /// the file is the whole of a laptop away from the internet, which is the case this is for.
    /// </summary>
    public async Task<DeskPushResult> PushAsync(
        long raceId,
        CancellationToken cancellationToken = default)
    {
        // These early results send nothing, and they pass null rather than an empty list for the
        // birth-date names.
        if (!_settings.IsConfigured)
        {
            return new DeskPushResult(0, Array.Empty<string>(), 0, 0, Array.Empty<string>(),
                "No server is configured.", null);
        }

        // Negative ids are the ones given to races laid down from a file. Zero goes on to the
        // lookup.
        if (raceId < 0)
        {
            return new DeskPushResult(0, Array.Empty<string>(), 0, 0, Array.Empty<string>(),
                "This race came from a file, so there is no race in the cloud to enter anybody in.", null);
        }

        if (_store.EventForRace(raceId) is not { } eventId)
        {
            return new DeskPushResult(0, Array.Empty<string>(), 0, 0, Array.Empty<string>(),
                "No event is held for this race. Pull the field first.", null);
        }

        var waiting = _store.DeskEntrantsToPush(raceId);
        if (waiting.Count == 0)
        {
            return new DeskPushResult(0, Array.Empty<string>(), 0, 0, Array.Empty<string>(),
                "Nobody has been added at the desk for this race that the cloud does not already have.", null);
        }

        var sent = new List<string>();
        var unknownClass = new List<string>();
        var noBirthDate = new List<string>();
        var withoutChip = 0;
        var withoutWave = 0;

        // The connection and the event both make everything after them meaningless, so either
        // failing ends the push outright — and is said plainly, not left to a generic badge.
        try
        {
            // The sign-in runs before either read, so a refusal ends the push with its status code
            // before any person is tried.
            await SignInAsync(cancellationToken).ConfigureAwait(false);

            // One wave is the default, not a choice. The pull guarantees it for every race, and
            // the cloud's management page does the same; a message taken aloud carries a race
            // name and an age group, never a wave.
            var waveId = await OneWaveAsync(eventId, raceId, cancellationToken).ConfigureAwait(false);
            var classes = await ClassesAsync(eventId, cancellationToken).ConfigureAwait(false);

            foreach (var person in waiting)
            {
                // No birth date, no ranking age: one answer either answers every ranked age,
                // or it answers per rule — and neither is the desk's answer to give. The
                // person's row says what is missing, so the next hour is spent on the
                // missing numbers, not on starting from nothing.
                if (person.DateOfBirth is null)
                {
                    // This person is neither sent nor marked, so they are offered again on the
                    // next push.
                    noBirthDate.Add(person.Name);
                    continue;
                }

                // A name the cloud has never heard of is left blank for the key to set later,
                // the way every other unknown code is. Inventing the class would put them on
                // the field for somebody else's age group.
                long? categoryId = null;
                // A blank or whitespace category is sent as null without being reported as
                // unknown.
                if (!string.IsNullOrWhiteSpace(person.Category))
                {
                    if (classes.TryGetValue(person.Category.Trim(), out var found))
                    {
                        categoryId = found;
                    }
                    else
                    {
                        // For example, "Anna Berg ('M40')". The person is still sent, with no
                        // category.
                        unknownClass.Add(person.Name + " ('" + person.Category.Trim() + "')");
                    }
                }

                var failure = await SendOneAsync(
                    eventId,
                    raceId,
                    waveId,
                    categoryId,
                    person,
                    cancellationToken).ConfigureAwait(false);

                // The first failure ends the push. The result carries only the people sent before
                // it, and the people after it are neither sent nor counted.
                if (failure is not null)
                {
                    // Stopping is the safe end for a chip and a name: dropping the connection
                    // mid-flight leaves somebody with half a row that this push then repeats.
                    return new DeskPushResult(
                        sent.Count, sent, withoutChip, withoutWave, unknownClass, failure, noBirthDate);
                }

                sent.Add(person.Name);
                if (person.ChipCode is null)
                {
                    withoutChip++;
                }

                // The wave is looked up once for the whole push, so this count is either zero or
                // equal to the number sent.
                if (waveId is null)
                {
                    withoutWave++;
                }
            }

            return new DeskPushResult(sent.Count, sent, withoutChip, withoutWave, unknownClass, null, noBirthDate);
        }
        catch (Exception error) when (
            error is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            return new DeskPushResult(
                sent.Count, sent, withoutChip, withoutWave, unknownClass, error.Message, noBirthDate);
        }
    }

    /// <summary>
    /// The race's one wave, when there is one. More than one wave is a choice nobody has to make
    /// at a desk, so the push asks the cloud for the waves and only fills the field from one that
    /// is definitely this race's.
    /// </summary>
    private async Task<long?> OneWaveAsync(long eventId, long raceId, CancellationToken cancellationToken)
    {
        using var response = await _client
            .GetAsync(Address("api/events/" + eventId.ToString(CultureInfo.InvariantCulture) + "/races"), cancellationToken)
            .ConfigureAwait(false);

        // A failed read of the races is not an error: the push goes on with no wave, and every
        // person sent is counted in withoutWave.
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        using var document = JsonDocument.Parse(body);

        foreach (var race in document.RootElement.EnumerateArray())
        {
            if (Long(race, "id") != raceId)
            {
                continue;
            }

            // Only exactly one wave fills the field. None or several give null, as does a race id
            // absent from the reply.
            if (race.TryGetProperty("waves", out var waves) &&
                waves.ValueKind == JsonValueKind.Array &&
                waves.GetArrayLength() == 1)
            {
                return Long(waves[0], "id");
            }
        }

        return null;
    }

    /// <summary>The age groups the cloud has for this event, keyed by name.</summary>
    private async Task<IReadOnlyDictionary<string, long>> ClassesAsync(
        long eventId,
        CancellationToken cancellationToken)
    {
        var classes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        using var response = await _client
            .GetAsync(Address("api/events/" + eventId.ToString(CultureInfo.InvariantCulture) + "/categories"), cancellationToken)
            .ConfigureAwait(false);

        // A failed read gives an empty map, so every named category is then reported as unknown
        // and sent as null, rather than ending the push.
        if (!response.IsSuccessStatusCode)
        {
            return classes;
        }

        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        using var document = JsonDocument.Parse(body);

        foreach (var category in document.RootElement.EnumerateArray())
        {
            var name = Text(category, "name");
            var id = Long(category, "id");
            if (name is not null && !string.IsNullOrWhiteSpace(name) && id is not null)
            {
                // Names compare without case and after trimming, so "M40" and "m40 " share one
                // key, and the later one in the reply wins.
                classes[name.Trim()] = id.Value;
            }
        }

        return classes;
    }

    private static string? Text(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out var member) && member.ValueKind == JsonValueKind.String
            ? member.GetString()
            : null;
    }

    private static long? Long(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out var member) && member.ValueKind == JsonValueKind.Number
            ? member.GetInt64()
            : null;
    }

    /// <summary>Sends one person, and answers why not — or null when the cloud now has them.</summary>
    private async Task<string?> SendOneAsync(
        long eventId,
        long raceId,
        long? waveId,
        long? categoryId,
        DeskEntrant person,
        CancellationToken cancellationToken)
    {
        var (first, last) = SplitName(person.Name);

        using var made = await _client
            .PostAsJsonAsync(
                Address("api/events/" + eventId.ToString(CultureInfo.InvariantCulture) + "/entrants"),
                new { firstName = first, lastName = last, person.DateOfBirth, person.Gender, person.Club },
                cancellationToken)
            .ConfigureAwait(false);

        if (!made.IsSuccessStatusCode)
        {
            return await WhyAsync(made, "could not add " + person.Name, cancellationToken).ConfigureAwait(false);
        }

        var answer = await made.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        using var document = JsonDocument.Parse(answer);

        // By this point the cloud has created the person. Without an id, none of the later steps
        // can address them, and the row stays unmarked.
        if (!document.RootElement.TryGetProperty("entrantId", out var idElement) ||
            idElement.ValueKind != JsonValueKind.Number)
        {
            return "The cloud added " + person.Name + " but did not say who they are, so nothing else could be set on them.";
        }

        var entrantId = idElement.GetInt64();
        var who = entrantId.ToString(CultureInfo.InvariantCulture);
        // Marked the moment the cloud has them, so a later step that fails never adds them twice.
        _store.MarkDeskEntrantPushed(person.LocalId, entrantId);

        // The number is part of adding them - handing one out at the desk is the point of the
        // reader being there.
        if (person.RaceNumber is { } number)
        {
            using var numbered = await _client
                .PatchAsJsonAsync(
                    Address("api/entrants/" + who),
                    new { number = number.ToString(CultureInfo.InvariantCulture) },
                    cancellationToken)
                .ConfigureAwait(false);

            if (!numbered.IsSuccessStatusCode)
            {
                return await WhyAsync(numbered, $"added {person.Name} but could not give them number {number}", cancellationToken).ConfigureAwait(false);
            }
        }

        using var entered = await _client
            .PostAsJsonAsync(
                Address("api/entrants/" + who + "/entries"),
                new { raceId, waveId, categoryId },
                cancellationToken)
            .ConfigureAwait(false);

        if (!entered.IsSuccessStatusCode)
        {
            return await WhyAsync(entered, "added " + person.Name + " but could not put them in the race", cancellationToken).ConfigureAwait(false);
        }

        if (person.ChipCode is not null)
        {
            using var chipped = await _client
                .PostAsJsonAsync(
                    Address("api/entrants/" + who + "/chip"),
                    new { code = person.ChipCode, kind = person.CodeKind },
                    cancellationToken)
                .ConfigureAwait(false);

            if (!chipped.IsSuccessStatusCode)
            {
                return await WhyAsync(chipped, "entered " + person.Name + " but could not bind their chip", cancellationToken).ConfigureAwait(false);
            }
        }

        return null;
    }

    /// <summary>
    /// A name at the desk is one name; the cloud holds two. The last word is the surname — the
    /// same rule the splitter uses when it reads a list — and everything before it is the
    /// first name, so a name of three words gives a first name of two words and a surname of one.
    /// A single word is a first name with no surname, which the cloud accepts and a reader
    /// shows the way it was saved.
    /// </summary>
    internal static (string First, string Last) SplitName(string name)
    {
        var trimmed = name.Trim();
        // The input is trimmed first, so a space is never at index 0. "Anna Maria Berg" gives
        // ("Anna Maria", "Berg"), "Berg" gives ("Berg", ""), and a doubled space is trimmed off
        // the first name. Only spaces split a name; tabs do not.
        var space = trimmed.LastIndexOf(' ');

        return space > 0
            ? (trimmed[..space].Trim(), trimmed[(space + 1)..].Trim())
            : (trimmed, string.Empty);
    }

    /// <summary>Names the cloud's own reason when it gave one, and the body of its answer when it did not.</summary>
    private static async Task<string> WhyAsync(
        HttpResponseMessage response, string what, CancellationToken cancellationToken)
    {
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        var why = body;
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("error", out var error) &&
                error.ValueKind == JsonValueKind.String)
            {
                // A string element never yields null, so the fallback to the body does not apply
                // here.
                why = error.GetString() ?? body;
            }
        }
        catch (JsonException)
        {
            // Not JSON at all: the body is the reason as it stands.
        }

        // For example, "The cloud could not add Anna Berg: " followed by the cloud's error text.
        return "The cloud " + what + ": " + why;
    }

    /// <summary>Fails plainly when the sign-in is refused, rather than on the first send.</summary>
    private async Task SignInAsync(CancellationToken cancellationToken)
    {
        using var response = await _client.PostAsJsonAsync(
            Address("api/login"),
            new { _settings.Username, _settings.Password },
            cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"The server refused the sign-in for '{_settings.Username}' ({(int)response.StatusCode}).");
        }
    }

    private Uri Address(string path)
    {
        // Trimming the slash means a server address that ends in a slash still gives a single
        // slash before the path.
        return new Uri(_settings.ServerUrl.TrimEnd('/') + "/" + path);
    }
}
