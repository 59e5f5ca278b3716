using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace Outreach.Tests.Cloud;

/// <summary>
/// Starts stubs/CloudService on a free loopback port with its sample data, once for every cloud test,
/// and stops it afterwards.
/// </summary>
public sealed class CloudStandIn : IDisposable
{
    private readonly Process _process;

    public CloudStandIn()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Outreach.slnx"))) root = Path.GetDirectoryName(root)!;
        var folder = Path.Combine(root, "stubs", "CloudService");
        // Built first, then run itself, so that the process stopped at the end is the stand-in.
        using (var build = Run(folder, "build -v q -nologo"))
        {
            build.StandardOutput.ReadToEnd();
            build.WaitForExit();
        }
        _process = Run(folder, "bin/Debug/net10.0/CloudService.dll cloud-data.json --urls http://127.0.0.1:0");
        string? line;
        while ((line = _process.StandardOutput.ReadLine()) is not null)
        {
            var match = Regex.Match(line, @"Now listening on: (http://127\.0\.0\.1:\d+)");
            if (match.Success) { Url = match.Groups[1].Value; break; }
        }
        if (Url is null) throw new InvalidOperationException("The cloud stand-in did not start.");
        // Its log is read on, so that a full pipe never stalls it.
        Task.Run(() => _process.StandardOutput.ReadToEnd());
    }

    private static Process Run(string folder, string arguments)
    {
        var start = new ProcessStartInfo("dotnet", arguments)
        {
            WorkingDirectory = folder,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        // The test host's own MSBuild settings would steer the stand-in's build wrongly.
        foreach (var name in start.EnvironmentVariables.Keys.Cast<string>().Where(n => n.StartsWith("MSBuild", StringComparison.OrdinalIgnoreCase)).ToList())
            start.EnvironmentVariables.Remove(name);
        return Process.Start(start)!;
    }

    public string Url { get; } = null!;

    /// <summary>What a 4G box does: sends reads up to the cloud.</summary>
    public async Task BoxSendsAsync(params object[] reads)
    {
        using var client = new HttpClient();
        (await client.PostAsJsonAsync(Url + "/api/reads", reads)).EnsureSuccessStatusCode();
    }

    /// <summary>A file for a new store of a test's own.</summary>
    public static string NewStorePath() => Path.Combine(Path.GetTempPath(), "cloud-" + Guid.NewGuid().ToString("N") + ".db");

    public const string User = "timer";
    public const string Password = "finish-line";

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}

[CollectionDefinition("cloud")]
public sealed class CloudCollection : ICollectionFixture<CloudStandIn>;
