using System.Diagnostics;

namespace Outreach.Tests.Push;

/// <summary>
/// Starts a stand-in from stubs/ on a free loopback port (building it first, once a test run, so
/// that a stale build is never started) and stops it on Dispose.
/// </summary>
internal sealed class StandIn : IDisposable
{
    private static readonly HashSet<string> Built = [];
    private readonly Process _process;
    private bool _stopped;

    public StandIn(string name, params string[] args)
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Outreach.slnx")))
        {
            root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))!;
        }

        var project = Path.Combine(root, "stubs", name);
        var dll = Path.Combine(project, "bin", "Debug", "net10.0", name + ".dll");
        lock (Built)
        {
            if (Built.Add(name))
            {
                var start = new ProcessStartInfo("dotnet", $"build \"{project}\" -v q") { UseShellExecute = false };
                // The test host's own MSBuild settings would steer the stand-in's build wrongly.
                foreach (var key in start.EnvironmentVariables.Keys.Cast<string>().Where(k => k.StartsWith("MSBuild", StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    start.EnvironmentVariables.Remove(key);
                }

                using var build = Process.Start(start)!;
                build.WaitForExit();
                if (build.ExitCode != 0) throw new InvalidOperationException(name + " did not build.");
            }
        }

        var listening = new TaskCompletionSource<string>();
        _process = new Process { StartInfo = new ProcessStartInfo("dotnet", $"\"{dll}\" --port 0 {string.Join(" ", args)}") { UseShellExecute = false, RedirectStandardOutput = true } };
        _process.OutputDataReceived += (_, e) =>
        {
            if (e.Data?.StartsWith("listening on ", StringComparison.Ordinal) == true)
            {
                listening.TrySetResult(e.Data.Substring("listening on ".Length));
            }
        };
        _process.Start();
        _process.BeginOutputReadLine();
        Address = listening.Task.Wait(TimeSpan.FromSeconds(30)) ? listening.Task.Result : throw new TimeoutException(name + " did not start.");
    }

    /// <summary>Where it listens: <c>127.0.0.1:port</c>, or a URL for an HTTP stand-in.</summary>
    public string Address { get; }

    /// <summary>Stops it; a second call does nothing.</summary>
    public void Dispose()
    {
        if (_stopped)
        {
            return;
        }

        _stopped = true;
        if (!_process.HasExited)
        {
            _process.Kill();
            _process.WaitForExit();
        }

        _process.Dispose();
    }
}
