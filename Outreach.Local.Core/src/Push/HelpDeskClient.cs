/*
 * Posts a question and an app-state snapshot as JSON to the configured server, and reads the JSON
 * reply as a HelpAnswerPayload. Network, cancellation, status and parse failures all become one
 * fixed reply with a null Answer and an explanatory Problem, so callers always get something to
 * show.
 */
using System.Net.Http.Json;

namespace Outreach.Local.Core.Push;

public sealed class HelpDeskClient
{
    public static readonly TimeSpan Patience = TimeSpan.FromSeconds(45);

    private readonly ServerPushSettings _settings;
    private readonly HttpClient _client;

    public HelpDeskClient(ServerPushSettings settings, HttpClient? client = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings;
        // The 45-second timeout applies only to the client built here; an injected HttpClient
        // keeps its own timeout.
        _client = client ?? new HttpClient { Timeout = Patience };
    }

    public bool Configured => !string.IsNullOrWhiteSpace(_settings.ServerUrl);

    public async Task<HelpAnswerPayload> AskAsync(
        string question, HelpStatePayload state, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _client.PostAsJsonAsync(
                HelpDeskServer.EndpointFor(_settings),
                new HelpRequestPayload(question, state),
                AppJson.Default,
                cancellationToken).ConfigureAwait(false);

            // A non-success status, a null body or one that is not JSON also gives the fallback,
            // so callers never receive null.
            return response.IsSuccessStatusCode
                ? await response.Content.ReadFromJsonAsync<HelpAnswerPayload>(AppJson.Default, cancellationToken).ConfigureAwait(false)
                    ?? Unreachable()
                : Unreachable();
        }
        catch (Exception ex) when (ex is OperationCanceledException or HttpRequestException or System.Text.Json.JsonException)
        {
            // Cancellation through the token is caught here as well, so AskAsync returns the
            // fallback instead of throwing; other exception types still propagate.
            return Unreachable();
        }
    }

    private static HelpAnswerPayload Unreachable() => new(
        null,
        "The timing server could not be reached, so help is not available. Your race is unaffected: every read is stored on this device and will send when there is signal. Contact Brightlane Support if you are stuck.");
}
