using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Outreach.Local.Core;
using Outreach.Local.Core.Fleet;
using Outreach.Local.Core.Push;
using Outreach.Local.Core.Storage;
using Outreach.Tests.Push;
using Xunit;
using Xunit.Abstractions;

namespace Outreach.Tests.Readers;

/// <summary>
/// The README's run: the fleet on a store with two stand-in boxes (stubs/ReaderBox, built here) on
/// 127.0.0.2 and 127.0.0.3. Each box prints the commands it takes.
/// </summary>
[Collection("readers")]
public class StandInRunTests(ITestOutputHelper output)
{
    [Fact]
    public async Task TwoStandInBoxesFeedTheFleetAndTakeItsCommands()
    {
        // Each run uses its own folder, so the builds, stores and captures of different runs never
        // mix.
        var run = Path.Combine(Path.GetTempPath(), "readers-run-" + Guid.NewGuid().ToString("N"));
        var port = ReaderBoxRig.Port;
        // The static data port must be set before the fleet dials, so that it reaches the port the
        // boxes listen on.
        ReaderEndpoints.DataPort = port;
        BuildBox(run);
        var said = new ConcurrentQueue<string>();
        // The two boxes hold 2 + 3 reads, which is where the store's expected total of 5 comes
        // from.
        using var first = Box(run, "127.0.0.2", "--reads 1001,1002", said);
        using var second = Box(run, "127.0.0.3", "--reads 2001,2002,2003", said);
        try
        {
            // The fleet connects only after both boxes have printed that they are listening.
            await ReaderBoxRig.Until(() => said.Count(l => l.Contains("listening")) == 2, seconds: 10);
            using var store = new SqliteReadStore(Path.Combine(run, "reads.db"));
            // The fleet has its own block, so it is disposed before the capture files are counted.
            await using (var fleet = new ReaderFleet(store, Path.Combine(run, "captures"), 2, restoreSlots: false))
            {
                fleet.ConfigureSlot(new ReaderSlot { Number = 1, Address = "127.0.0.2", TimingPoint = "Start" });
                fleet.ConfigureSlot(new ReaderSlot { Number = 2, Address = "127.0.0.3", TimingPoint = "Finish" });
                fleet.ConnectAll();

                await ReaderBoxRig.Until(() => store.SummariseStoredReads() is { Reads: 5, Boxes: 2 }, seconds: 10);
                // The address comes from the box's status frame.
                await ReaderBoxRig.Until(() => fleet.GetStatus(1) is { IpAddress: "127.0.0.2", DeviceMac: "000002", BatteryPercent: 87 });
                Assert.True((await fleet.StartReadingAsync(1)).Sent);
                Assert.True((await fleet.StopReadingAsync(2)).Sent);
                Assert.True((await fleet.SetBeeperAsync(1, false)).Sent);
                // Every slot's clock result must be sent, not just one of them.
                Assert.All(await fleet.SetClockOnAllAsync(), result => Assert.True(result.Sent));
                Assert.True((await fleet.FetchEverythingAsync(2)).Sent);

                // Each box prefixes its printed lines with its address and port. StartsWith is
                // used because the clock lines go on with the time after "clock set to".
                string[] reached =
                [
                    $"127.0.0.2:{port} start reading", $"127.0.0.3:{port} stop reading", $"127.0.0.2:{port} beeper off",
                    $"127.0.0.2:{port} clock set to", $"127.0.0.3:{port} clock set to", $"127.0.0.3:{port} rewind by record",
                ];
                await ReaderBoxRig.Until(() => reached.All(r => said.Any(l => l.StartsWith(r, StringComparison.Ordinal))));
            }

            var captures = Directory.GetFiles(Path.Combine(run, "captures"), "*.outrcap.gz");
            // One non-empty capture must exist for each of the two slots.
            Assert.Equal(2, captures.Length);
            Assert.All(captures, capture => Assert.True(new FileInfo(capture).Length > 0));
            output.WriteLine($"store {store.SummariseStoredReads()}");
            foreach (var capture in captures) output.WriteLine($"capture {capture}");
        }
        finally
        {
            // Killing the boxes in finally stops them even when an assertion fails, and the using
            // declarations then dispose the Process objects.
            first.Kill();
            second.Kill();
            foreach (var line in said) output.WriteLine(line);
            Directory.Delete(run, recursive: true);
        }
    }

    /// <summary>A box that sends its reads as chip-read frames: each read reaches the timing server
    /// under its own record number, as a UHF read.</summary>
    [Fact]
    public async Task ChipReadFramesReachTheTimingServerEachUnderItsOwnRecord()
    {
        var run = Path.Combine(Path.GetTempPath(), "readers-run-" + Guid.NewGuid().ToString("N"));
        ReaderEndpoints.DataPort = ReaderBoxRig.Port;
        BuildBox(run);
        var said = new ConcurrentQueue<string>();
        // The box reads only once started, after the fleet has told the connection the chip code
        // format, so no read is stored without it, however slow the machine is.
        using var box = Box(run, "127.0.0.4", "--frames --idle --every 1 --chips 1001,1002,1003", said);
        using var server = new StandIn("TimingServer");
        try
        {
            await ReaderBoxRig.Until(() => said.Any(l => l.Contains("listening")), seconds: 10);
            using var store = new SqliteReadStore(Path.Combine(run, "reads.db"));
            await using (var fleet = new ReaderFleet(store, Path.Combine(run, "captures"), 1, restoreSlots: false))
            {
                fleet.ConfigureSlot(new ReaderSlot { Number = 1, Address = "127.0.0.4", TimingPoint = "Finish" });
                fleet.ConnectAll();
                await ReaderBoxRig.Until(() => fleet.GetStatus(1).Connected);
                await fleet.ApplyChipCodeFormatAsync(1, hex: false);
                Assert.True((await fleet.StartReadingAsync(1)).Sent);
                // At least three reads are waited for, because the box may already be reading
                // again.
                await ReaderBoxRig.Until(() => store.SummariseStoredReads() is { Reads: >= 3 }, seconds: 10);
            }
            // The box may have read once more before the fleet closed.
            var reads = (int)store.SummariseStoredReads().Reads;

            var pushed = await new ServerReadPusher(new ServerPushSettings { ServerUrl = server.Address, Username = "timer", Password = "secret" }, store).PushAsync();

            // Every stored read is counted, with zero in the second count and no error.
            Assert.Equal(new ServerPushResult(reads, 0, null), pushed);
            using var client = new HttpClient();
            var held = JsonDocument.Parse(await client.GetStringAsync(server.Address + "/api/held")).RootElement.GetProperty("reads");
            // The server must hold records numbered 1 up to the stored count, in order, each with
            // codeKind 0.
            Assert.Equal(Enumerable.Range(1, reads).Select(r => ((uint)r, 0)), held.EnumerateArray().Select(r => (r.GetProperty("recordNo").GetUInt32(), r.GetProperty("codeKind").GetInt32())));
        }
        finally
        {
            box.Kill();
            Directory.Delete(run, recursive: true);
        }
    }

    /// <summary>Builds the stand-in into the run's "box" folder, from a copy, so a build of it
    /// elsewhere in the run cannot share its obj folder.</summary>
    private static void BuildBox(string run)
    {
        // The pattern *.cs* picks up both source and project files.
        var source = Directory.CreateDirectory(Path.Combine(run, "source")).FullName;
        foreach (var file in Directory.GetFiles(Path.Combine(RepositoryRoot(), "stubs", "ReaderBox"), "*.cs*"))
            File.Copy(file, Path.Combine(source, Path.GetFileName(file)));
        using var build = Dotnet($"build \"{source}\" -o \"{Path.Combine(run, "box")}\"");
        // The log is read before WaitForExit, so a full output pipe cannot stall the build. The
        // log then becomes the assertion message if the build fails.
        var log = build.StandardOutput.ReadToEnd();
        build.WaitForExit();
        Assert.True(build.ExitCode == 0, log);
    }

    private static Process Box(string run, string address, string options, ConcurrentQueue<string> said)
    {
        // The box is run from the run folder's own build, on the given address and the shared
        // port, with the options for the test.
        var box = Dotnet($"\"{Path.Combine(run, "box", "ReaderBox.dll")}\" --address {address} --port {ReaderBoxRig.Port} {options}");
        // A null Data value marks the end of the output and is skipped.
        box.OutputDataReceived += (_, e) => { if (e.Data is { } line) said.Enqueue(line); };
        box.BeginOutputReadLine();
        return box;
    }

    private static Process Dotnet(string arguments)
    {
        // Standard output is redirected, so the build log and the box's lines can both be read by
        // the caller.
        var start = new ProcessStartInfo("dotnet", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
        // The test host's own MSBuild settings are not for a build of the stand-in.
        foreach (var name in start.EnvironmentVariables.Keys.Cast<string>().Where(n => n.StartsWith("MSBuild", StringComparison.OrdinalIgnoreCase)).ToList())
            start.EnvironmentVariables.Remove(name);
        return Process.Start(start)!;
    }

    /// <summary>
    /// Walks up from the test's output folder to the first folder holding Outreach.slnx.
    /// </summary>
    private static string RepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "Outreach.slnx"))) directory = directory.Parent!;
        return directory.FullName;
    }
}
