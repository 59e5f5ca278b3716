/*
 * Scores one race twice and compares the results entrant by entrant. The local score comes from
 * the store's field, all of its reads, the race setup and manual times. The cloud score comes from
 * entrants, wave starts and reads fetched through a FieldPuller and a PodiumChipFeed, and is run
 * through the same LocalScorer. Checks that fail before the network is reached return a report
 * that carries only a problem. Network, cancellation, invalid-operation and JSON failures after
 * that are caught and returned in the report, which keeps the local counts.
 */
using System.Globalization;
using System.Text.Json;
using Outreach.Local.Core.Chips;
using Outreach.Local.Core.Export;
using Outreach.Local.Core.Field;
using Outreach.Local.Core.Push;
using Outreach.Local.Core.Remote;
using Outreach.Local.Core.Storage;

namespace Outreach.Local.Core.Scoring;

/// <summary>
/// Checks this PC against the cloud for one race: the race scored here, and the same race scored
/// from what the cloud holds (its entrants and chips, its wave starts, the reads its boxes sent
/// and the boxes on its timing points), runner by runner. It never throws.
/// </summary>
public sealed class Reconciler
{
    private readonly ServerPushSettings _settings;
    private readonly SqliteReadStore _store;
    private readonly HttpClient _client;
    private readonly FieldPuller _cloud;

    /// <summary>
    /// With no client given, a new HttpClient is made; the field puller and the read pusher both
    /// use this same client.
    /// </summary>
    public Reconciler(ServerPushSettings settings, SqliteReadStore store, HttpClient? client = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(store);
        _settings = settings;
        _store = store;
        _client = client ?? new HttpClient();
        _cloud = new FieldPuller(settings, store, _client);
    }

    public async Task<ReconcileReport> CheckAsync(long raceId, CancellationToken cancellationToken = default)
    {
        // Builds a report with zero counts, no cloud finishers and no disagreements, carrying only
        // the problem text.
        ReconcileReport Stop(string problem) => new(0, 0, 0, null, Array.Empty<Disagreement>(), problem);

        if (!_settings.IsConfigured) return Stop("No server is configured.");
        // A negative race id marks a race loaded from a file, which the cloud does not know.
        if (raceId < 0) return Stop("This race came from a file, so the cloud has nothing to check it against.");
        if (_store.EventForRace(raceId) is not { } eventId) return Stop("No event is held for this race. Pull the field first.");

        var setup = _store.RaceSetup(raceId);
        // An empty ExportFilter passes every read in the store to the scorer; a scoring problem
        // ends the check before the cloud is asked.
        var here = LocalScorer.Score(_store.ScoringFieldFor(raceId), _store.ExportReads(new ExportFilter()), setup, _store.ManualTimes(raceId));
        if (here.Problem is not null) return Stop(here.Problem);

        // These counts are taken before any network call, so the catch below can still report
        // them.
        var outstanding = new ServerReadPusher(_settings, _store, _client).Outstanding();
        var unknown = _store.DeskEntrantsToPush(raceId).Count;

        try
        {
            await _cloud.SignInAsync(cancellationToken).ConfigureAwait(false);
            var field = await CloudFieldAsync(eventId, raceId, cancellationToken).ConfigureAwait(false);
            var gun = await CloudGunAsync(eventId, raceId, cancellationToken).ConfigureAwait(false);

            var disagreements = new List<Disagreement>();
            // Entrants the cloud has but this PC lacks are reported whether or not the cloud holds
            // a wave start.
            var heldIds = here.Rows.Select(r => r.Entrant.EntrantId).ToHashSet();
            foreach (var entrant in field.Where(e => !heldIds.Contains(e.EntrantId)))
                disagreements.Add(new(entrant.RaceNumber, entrant.Name, "entered in the cloud, not held here: pull the field again"));

            // The cloud scores by its own wave start; with none it cannot score this race at all.
            int? cloudFinishers = null;
            if (gun is not null)
            {
                // Only Gun is swapped in the local setup and no manual times are given, so the two
                // scores differ only through the field, the reads and the start.
                var there = LocalScorer.Score(field, await CloudReadsAsync(eventId, cancellationToken).ConfigureAwait(false),
                    setup with { Gun = gun }, null);
                cloudFinishers = there.Finishers;
                var cloudRows = there.Rows.ToDictionary(r => r.Entrant.EntrantId);
                foreach (var row in here.Rows)
                {
                    var who = row.Entrant;
                    if (!cloudRows.TryGetValue(who.EntrantId, out var cloud))
                    {
                        disagreements.Add(new(who.RaceNumber, who.Name, "held here, not entered in the cloud"));
                        continue;
                    }
                    // Example: 0:42:10.3 here against 0:42:11.5 in the cloud differs by 1.2 s and
                    // is reported; a 0.6 s gap is not.
                    if (row.Elapsed is { } mine && cloud.Elapsed is null)
                        disagreements.Add(new(who.RaceNumber, who.Name, $"finished here in {mine:h\\:mm\\:ss}, not in the cloud"));
                    else if (row.Elapsed is null && cloud.Elapsed is { } theirs)
                        disagreements.Add(new(who.RaceNumber, who.Name, $"finished in the cloud in {theirs:h\\:mm\\:ss}, not here"));
                    else if (row.Elapsed is { } a && cloud.Elapsed is { } b && Math.Abs((a - b).TotalSeconds) >= 1)
                        disagreements.Add(new(who.RaceNumber, who.Name, $"here {a:h\\:mm\\:ss\\.f}, in the cloud {b:h\\:mm\\:ss\\.f}"));
                }
            }

            return new ReconcileReport(outstanding, unknown, here.Finishers, cloudFinishers, disagreements, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            return new ReconcileReport(outstanding, unknown, here.Finishers, null, Array.Empty<Disagreement>(), ex.Message);
        }
    }

    /// <summary>The cloud's entrants in this race, with their chips packed as the store packs them.</summary>
    private async Task<List<ScoringEntrant>> CloudFieldAsync(long eventId, long raceId, CancellationToken cancellationToken)
    {
        // One request asks for up to 20000 entrants; the response is read as a JSON array.
        using var entrants = await _cloud.GetAsync($"api/events/{eventId}/entrants?limit=20000", cancellationToken).ConfigureAwait(false);
        var field = new List<ScoringEntrant>();
        foreach (var entrant in entrants.RootElement.EnumerateArray())
        {
            // Without an entry for this race, FirstOrDefault yields a default element whose kind
            // is Undefined, and the entrant is skipped.
            var entry = Items(entrant, "entries").FirstOrDefault(e => FieldPuller.Long(e, "race_id") == raceId);
            if (entry.ValueKind == JsonValueKind.Undefined) continue;
            // Chips that do not pack are dropped, and a code_kind of 1 sets TryPack's flag, so
            // each chip compares with the local one as a packed number.
            var chips = Items(entrant, "chips")
                .Select(c => ChipCode.TryPack(FieldPuller.Text(c, "chip_code"), FieldPuller.Long(c, "code_kind") == 1, ChipCodeBase.Decimal, out var packed) ? (ulong?)packed : null)
                .Where(packed => packed is not null).Select(packed => packed!.Value).ToList();
            // A missing id becomes 0, and the name joins the given and family names with blanks
            // left out.
            field.Add(new ScoringEntrant(FieldPuller.Long(entrant, "id") ?? 0, (int?)FieldPuller.Long(entrant, "race_number"),
                string.Join(" ", new[] { FieldPuller.Text(entrant, "given_name"), FieldPuller.Text(entrant, "family_name") }.Where(p => !string.IsNullOrWhiteSpace(p))),
                FieldPuller.Text(entrant, "club") ?? string.Empty, FieldPuller.Text(entry, "category_name") ?? string.Empty,
                chips, FieldPuller.Text(entrant, "gender")));
        }
        return field;
    }

    /// <summary>The earliest start the cloud holds for the race's waves, or null.</summary>
    private async Task<DateTime?> CloudGunAsync(long eventId, long raceId, CancellationToken cancellationToken)
    {
        using var races = await _cloud.GetAsync($"api/events/{eventId}/races", cancellationToken).ConfigureAwait(false);
        // Waves whose starts_local does not parse give null, which Min ignores; a race with no
        // waves, or none that parse, gives null.
        return races.RootElement.EnumerateArray().Where(r => FieldPuller.Long(r, "id") == raceId).SelectMany(r => Items(r, "waves"))
            .Select(w => DateTime.TryParse(FieldPuller.Text(w, "starts_local"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var at) ? at : (DateTime?)null)
            .Min();
    }

    /// <summary>Every read the cloud holds, each at the timing point its box has in the event.</summary>
    private async Task<List<ExportRead>> CloudReadsAsync(long eventId, CancellationToken cancellationToken)
    {
        using var points = await _cloud.GetAsync($"api/events/{eventId}/timing-points", cancellationToken).ConfigureAwait(false);
        // Macs are matched ignoring case; a later point with the same mac replaces an earlier one.
        var pointOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var point in points.RootElement.EnumerateArray())
            if (FieldPuller.Text(point, "device_mac_hex") is { } mac && FieldPuller.Text(point, "name") is { } name)
                pointOf[mac] = name;

        // Reads come from a separate feed opened with the settings' URL, user name and password.
        using var feed = new PodiumChipFeed(_settings.ServerUrl, _settings.Username, _settings.Password);
        var reads = new List<ExportRead>();
        // Pages of 1000 are fetched after the highest key seen so far until a page comes back
        // empty; e.g. keys 1 to 1000 make the next request start after 1000.
        for (var after = 0L; ;)
        {
            var rows = await feed.FetchAsync(after, 1000, cancellationToken).ConfigureAwait(false);
            if (rows.Count == 0) return reads;
            foreach (var row in rows)
                reads.Add(new ExportRead(row.DeviceMac, pointOf.TryGetValue(row.DeviceMac, out var point) ? point : string.Empty,
                    row.ChipCode, row.ReadClock, default, row.Key, row.AntennaNo, 0, false, false, null, TimeSpan.Zero));
            after = rows.Max(r => r.Key);
        }
    }

    /// <summary>
    /// A missing property, or one that is not an array, gives an empty sequence instead of
    /// throwing.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonElement element, string name)
        => element.TryGetProperty(name, out var list) && list.ValueKind == JsonValueKind.Array ? list.EnumerateArray() : [];
}
