using Outreach.Protocol;

namespace Outreach.Local.Core.Push;

/// <summary>
/// Outcome of one push pass.
/// </summary>
/// <param name="Pushed">Reads accepted by the central server.</param>
/// <param name="Failed">True when the pass stopped on a push/auth/network failure.</param>
/// <param name="Error">Human-readable failure description; null on success.</param>
public sealed record PushResult(int Pushed, bool Failed, string? Error);

/// <summary>
/// Settings for pushing reads to the central server: which server to talk to, with what credentials, and how the
/// background loop paces itself.
/// </summary>
public sealed record ServerPushSettings
{
    /// <summary>
    /// Empty by default, so IsConfigured stays false until a non-blank URL is set; CursorKey is
    /// also built from this value.
    /// </summary>
    public string ServerUrl { get; init; } = string.Empty;
    /// <summary>
    /// Must be non-blank for IsConfigured to be true; Password is not part of that check.
    /// </summary>
    public string? Username { get; init; }
    public string? Password { get; init; }
    public bool PushLive { get; init; } = true;

    /// <summary>How often the background loop wakes to check for pending reads.</summary>
    public TimeSpan Interval { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>Max reads pushed per batch.</summary>
    public int BatchSize { get; init; } = 500;

    /// <summary>True when both a server URL and a username are present.</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(ServerUrl) && !string.IsNullOrWhiteSpace(Username);

    /// <summary>Cursor key derived from the normalized server identity of <see cref="ServerUrl"/>.</summary>
    public string CursorKey => "server:" + ServerIdentity.Of(ServerUrl);
}
