/*
 * Adapts a Podium server's HTTP JSON API to the remote chip feed contract. It fetches reads in
 * pages after a numeric key, lists boxes with their reader state and transponder mode, and sets a
 * box's label. Every request goes through SendAsync, which signs in on first use. JSON replies
 * also pass through GetAsync. The signed-in flag is shared across calls, and a one-slot semaphore
 * guards sign-in. Private wire records are mapped into protocol types, and Dispose frees the
 * HttpClient only when this class created it.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Outreach.Protocol;

namespace Outreach.Local.Core.Remote;

/// <summary>
/// Pulls Podium's own chip-read log over Podium's HTTP API, following the
/// feed by id.
///
/// <para>The cursor is Podium's own incrementing read key, so a fetch asks
/// for the rows after the last key it has seen.</para>
///
/// <para>The session is a cookie kept by the client's handler. The client
/// signs in before its first request and again once when the server answers
/// 401.</para>
/// </summary>
public sealed class PodiumChipFeed : IRemoteChipFeed, IDisposable
{
    /// <summary>
    /// Case-insensitive matching is on, though every wire record names its JSON properties
    /// explicitly.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private readonly Uri _server;
    private readonly string _username;
    private readonly string _password;
    private readonly HttpClient _client;
    private readonly bool _ownsClient;
    /// <summary>
    /// Set only by SignInAsync after a successful login and cleared by SendAsync on a 401. It is
    /// read without the lock, so concurrent first calls may all enter SignInAsync, where the
    /// recheck under the lock skips the extra logins.
    /// </summary>
    private bool _signedIn;
    private readonly SemaphoreSlim _signInLock = new(1, 1);

    public PodiumChipFeed(string serverUrl, string username, string password, HttpClient? client = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serverUrl);
        _server = new Uri(serverUrl.TrimEnd('/') + "/");
        // Null credentials become empty strings instead of failing here, leaving the server to
        // refuse them at sign-in.
        _username = username ?? string.Empty;
        _password = password ?? string.Empty;
        // Ownership is tracked so Dispose never disposes a client the caller passed in.
        _ownsClient = client is null;
        // The own handler keeps a cookie container, which holds the session from api/login between
        // requests; a supplied client is used as given.
        _client = client ?? new HttpClient(new HttpClientHandler
        {
            CookieContainer = new System.Net.CookieContainer(),
            UseCookies = true,
        })
        { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>
    /// Built from the normalised URL, so configuring the server with or without a trailing slash
    /// gives the same label.
    /// </summary>
    public string Source => "podium:" + ServerIdentity.Of(_server.ToString());

    public async Task<IReadOnlyList<RemoteChipRow>> FetchAsync(
        long afterKey, int maxRows, CancellationToken cancellationToken)
    {
        // Invariant formatting keeps culture separators out of the query: afterKey 1200 and
        // maxRows 500 give "api/reads?after=1200&max=500".
        var path = FormattableString.Invariant($"api/reads?after={afterKey}&max={maxRows}");
        // A JSON null body yields an empty list instead of a null reference.
        var rows = await GetAsync<ReadRow[]>(path, cancellationToken).ConfigureAwait(false) ?? [];
        // A missing MAC or chip code becomes an empty string. Id is carried over as the key the
        // caller passes back as afterKey on the next fetch.
        return [.. rows.Select(r => new RemoteChipRow(
            r.Id, r.DeviceMac ?? string.Empty, r.ChipCode ?? string.Empty,
            r.ReadClock, SourceFile: null,
            DeviceName: r.DeviceName, ReaderNo: r.ReaderNo, AntennaNo: r.AntennaNo))];
    }

    public async Task<IReadOnlyList<RemoteDeviceInfo>> ListDevicesAsync(CancellationToken cancellationToken)
    {
        var boxes = await GetAsync<BoxRow[]>("api/boxes", cancellationToken).ConfigureAwait(false) ?? [];
        // The label prefers the enrolled label and falls back to the timing-point name. Seconds
        // since seen becomes a TimeSpan, so 90 gives one minute thirty, or null when absent.
        return [.. boxes.Select(b => new RemoteDeviceInfo(
            b.DeviceMacHex ?? string.Empty,
            b.EnrolledLabel ?? b.TimingPointName,
            b.SecondsSinceSeen is { } secs ? TimeSpan.FromSeconds(secs) : null,
            b.BatteryLevel,
            b.IpAddress,
            ReaderState(b.ProgramState),
            Mode(b),
            Reported(b),
            b.DeviceTypeMarker,
            b.ReaderClock))];
    }

    // An explicit mode from the box wins; without one, the kind of its last
    // read decides.
    private static RemoteTransponderMode Mode(BoxRow box) => box.TransponderMode?.ToLowerInvariant() switch
    {
        "active" => RemoteTransponderMode.Active,
        "uhf" => RemoteTransponderMode.Uhf,
        _ => box.LastReadKind switch
        {
            0 => RemoteTransponderMode.Uhf,
            1 => RemoteTransponderMode.Active,
            _ => RemoteTransponderMode.Unknown,
        },
    };

    /// <summary>
    /// Compared without regard to case, as in Mode.
    /// </summary>
    private static bool Reported(BoxRow box) =>
        box.TransponderMode?.ToLowerInvariant() is "active" or "uhf";

    /// <summary>
    /// Program states 0 to 4 map one to one; null or any other number gives Unknown.
    /// </summary>
    private static RemoteReaderState ReaderState(int? programState) => programState switch
    {
        0 => RemoteReaderState.Menu,
        1 => RemoteReaderState.Initialising,
        2 => RemoteReaderState.Reading,
        3 => RemoteReaderState.Stopping,
        4 => RemoteReaderState.NoComms,
        _ => RemoteReaderState.Unknown,
    };

    public async Task<long> GetLatestKeyAsync(CancellationToken cancellationToken)
    {
        var row = await GetAsync<LatestRow>("api/reads/latest", cancellationToken).ConfigureAwait(false);
        // A null body gives key 0.
        return row?.Latest ?? 0;
    }

    public async Task SetDeviceNameAsync(string deviceMac, string deviceName, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceMac);
        // The request comes from a factory because SendAsync may send it twice, and an
        // HttpRequestMessage cannot be sent more than once.
        using var response = await SendAsync(() => new HttpRequestMessage(
            HttpMethod.Post, new Uri(_server, "api/enrolment/" + deviceMac + "/label"))
        {
            Content = JsonContent.Create(new { label = deviceName }),
        }, cancellationToken).ConfigureAwait(false);
        // Any failure throws, including a 403 that SendAsync hands back unchanged.
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(
                $"The server would not rename box {deviceMac} ({(int)response.StatusCode}).");
    }

    /// <summary>
    /// The account this client signs in as, and what it may do.
    /// </summary>
    public Task<PodiumAccount?> WhoAsync(CancellationToken cancellationToken = default) =>
        GetAsync<PodiumAccount>("api/me", cancellationToken);

    /// <summary>
    /// Whether the configured account signs in at all; null when it does,
    /// otherwise the reason it did not.
    /// </summary>
    public async Task<string?> TestAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // If already signed in, the recheck returns at once without contacting the server, so
            // null then reflects an earlier successful sign-in.
            await SignInAsync(cancellationToken).ConfigureAwait(false);
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // Only these three kinds become a message: the first two come from the client, and
            // InvalidOperationException from a refused sign-in. Other exceptions propagate.
            return ex.Message;
        }
    }

    // Wire shapes of the server's JSON. The nullable fields may arrive as null.
    private sealed record ReadRow(
        [property: JsonPropertyName("id")] long Id,
        [property: JsonPropertyName("device_mac")] string? DeviceMac,
        [property: JsonPropertyName("chip_code")] string? ChipCode,
        [property: JsonPropertyName("read_clock")] DateTime ReadClock,
        [property: JsonPropertyName("reader_no")] int ReaderNo,
        [property: JsonPropertyName("antenna_no")] int AntennaNo,
        [property: JsonPropertyName("device_name")] string? DeviceName);

    /// <summary>
    /// The last four parameters default to null, so replies without those fields still bind.
    /// </summary>
    private sealed record BoxRow(
        [property: JsonPropertyName("device_mac_hex")] string? DeviceMacHex,
        [property: JsonPropertyName("enrolled_label")] string? EnrolledLabel,
        [property: JsonPropertyName("timing_point_name")] string? TimingPointName,
        [property: JsonPropertyName("seconds_since_seen")] long? SecondsSinceSeen,
        [property: JsonPropertyName("battery_level")] int? BatteryLevel,
        [property: JsonPropertyName("ip_address")] string? IpAddress,
        [property: JsonPropertyName("program_state")] int? ProgramState,
        [property: JsonPropertyName("transponder_mode")] string? TransponderMode = null,
        [property: JsonPropertyName("last_read_kind")] int? LastReadKind = null,
        [property: JsonPropertyName("device_type_marker")] byte? DeviceTypeMarker = null,
        [property: JsonPropertyName("reader_clock")] DateTime? ReaderClock = null);

    private sealed record LatestRow([property: JsonPropertyName("latest")] long Latest);

    private async Task<T?> GetAsync<T>(string path, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(
            () => new HttpRequestMessage(HttpMethod.Get, new Uri(_server, path)), cancellationToken)
            .ConfigureAwait(false);
        // Any non-success status throws HttpRequestException, including a 403 passed back from
        // SendAsync.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends a request, signing in first if needed and signing in again once if
    /// the server answers 401. A 403 is not fixed by signing in, so it goes
    /// straight back.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        Func<HttpRequestMessage> request, CancellationToken cancellationToken)
    {
        if (!_signedIn)
            await SignInAsync(cancellationToken).ConfigureAwait(false);

        var response = await _client.SendAsync(request(), cancellationToken).ConfigureAwait(false);
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized
            or System.Net.HttpStatusCode.Forbidden)
        {
            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                return response;
            // The 401 reply is disposed before retrying, and the flag is cleared so the recheck in
            // SignInAsync does not skip the login.
            response.Dispose();
            _signedIn = false;
            await SignInAsync(cancellationToken).ConfigureAwait(false);
            // The second reply is returned whatever its status, so a repeated 401 reaches the
            // caller without a third attempt.
            return await _client.SendAsync(request(), cancellationToken).ConfigureAwait(false);
        }
        return response;
    }

    private async Task SignInAsync(CancellationToken cancellationToken)
    {
        // A cancelled wait throws before the try block, so Release is never called for a slot that
        // was not taken.
        await _signInLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Another caller may have signed in while this one waited.
            if (_signedIn) return;
            using var response = await _client.PostAsJsonAsync(
                new Uri(_server, "api/login"),
                new { username = _username, password = _password },
                cancellationToken).ConfigureAwait(false);
            // A refusal leaves the flag false, so the next request tries to sign in again.
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException(
                    $"The server refused the sign-in for '{_username}' ({(int)response.StatusCode}).");
            _signedIn = true;
        }
        finally { _signInLock.Release(); }
    }

    public void Dispose()
    {
        // Disposing the lock here means a sign-in still waiting on it would fail, so Dispose
        // belongs after all requests finish.
        _signInLock.Dispose();
        if (_ownsClient) _client.Dispose();
    }
}
