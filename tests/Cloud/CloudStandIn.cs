using System.Net.Http.Json;
using Outreach.Tests.Push;
using Xunit;

namespace Outreach.Tests.Cloud;

/// <summary>
/// The cloud stand-in (stubs/CloudService) with its sample data, started once for every cloud test
/// and stopped afterwards.
/// </summary>
public sealed class CloudStandIn : IDisposable
{
    private readonly StandIn _standIn = new("CloudService");

    public string Url => _standIn.Address;

    public const string User = "timer";
    public const string Password = "finish-line";

    /// <summary>What a 4G box does: sends reads up to the cloud.</summary>
    public async Task BoxSendsAsync(params object[] reads)
    {
        using var client = new HttpClient();
        (await client.PostAsJsonAsync(Url + "/api/reads", reads)).EnsureSuccessStatusCode();
    }

    /// <summary>A file for a new store of a test's own.</summary>
    public static string NewStorePath() => Path.Combine(Path.GetTempPath(), "cloud-" + Guid.NewGuid().ToString("N") + ".db");

    public void Dispose() => _standIn.Dispose();
}

[CollectionDefinition("cloud")]
public sealed class CloudCollection : ICollectionFixture<CloudStandIn>;
