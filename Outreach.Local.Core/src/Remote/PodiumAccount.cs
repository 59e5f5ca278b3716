using System.Text.Json.Serialization;

namespace Outreach.Local.Core.Remote;

/// <summary>
/// Who Podium's <c>api/me</c> says is signed in, and with which tier.
/// </summary>
/// <param name="Blocked">What the tier may not use, said plainly; null when nothing is withheld.</param>
/// <param name="IsRelay">A relay account, which may not use the cloud timing server or the Scoring tab.</param>
public sealed record PodiumAccount(
    string? User,
    string? Tier,
    string? Blocked,
    [property: JsonPropertyName("is_relay")] bool IsRelay = false);
