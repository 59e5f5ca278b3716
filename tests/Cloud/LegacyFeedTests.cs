using System.Collections.Concurrent;
using Outreach.Local.Core;
using Outreach.Local.Core.Remote;
using Outreach.Local.Core.Storage;
using Outreach.Local.Desktop;
using Outreach.Tests.Push;
using Xunit;

namespace Outreach.Tests.Cloud;

/// <summary>The 4G boxes through the Podium Lite Server's database: the SQL Server stand-in with its sample legacy data.</summary>
public sealed class LegacyFeedTests : IDisposable
{
    private readonly StandIn _sql;
    private readonly string _connection;

    public LegacyFeedTests()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Outreach.slnx"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))!;
        _sql = new StandIn("SqlServer", "--data", Path.Combine(root, "stubs", "SqlServer", "legacy-data.json"));
        _connection = $"Server={_sql.Address.Replace(':', ',')};Database=RTS;User Id=sa;Password=secret;TrustServerCertificate=True";
    }

    public void Dispose() => _sql.Dispose();

    [Fact]
    public async Task SignsInAsAClientOrIsRefused()
    {
        // Good credentials give the client id 7 and its name; a wrong password gives null, not an
        // exception.
        Assert.Equal(new RemoteAccount(7, "Harbour Runners"), await RemoteAuthenticator.AuthenticateAsync(_connection, "harbour", "tide"));
        Assert.Null(await RemoteAuthenticator.AuthenticateAsync(_connection, "harbour", "wrong"));
    }

    [Fact]
    public async Task ListsTheClientsBoxesAndNamesOne()
    {
        // The feed only sees the boxes and reads of client 7.
        var feed = new SqlServerChipFeed(_connection, 7);
        // The second box has no name yet.
        Assert.Equal(["Finish arch", null], (await feed.ListDevicesAsync(default)).Select(b => b.DeviceName));

        await feed.SetDeviceNameAsync("0D0E0F", "Start", default);

        Assert.Equal("Start", (await feed.ListDevicesAsync(default)).Single(b => b.DeviceMac == "0D0E0F").DeviceName);
        // Naming a MAC the client does not own throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => feed.SetDeviceNameAsync("FFFFFF", "Nowhere", default));
    }

    [Fact]
    public async Task ReplicatesTheReadsAfterAKeyIntoTheStore()
    {
        var feed = new SqlServerChipFeed(_connection, 7);
        Assert.Equal(3, await feed.GetLatestKeyAsync(default));
        // Fetching after key 1 with a limit of 1 gives just the row with key 2.
        var row = (await feed.FetchAsync(1, 1, default)).Single();
        Assert.Equal(new RemoteChipRow(2, "0D0E0F", "CHIP02", new DateTime(2026, 12, 14, 10, 0, 2, 500), "log7.txt", null, 1, 1), row);

        using var store = new SqliteReadStore(CloudStandIn.NewStorePath());
        var rows = new ConcurrentQueue<ReadRow>();
        // Only box 0A0B0C is collected, so the 0D0E0F read (CHIP02) is skipped. Two new reads and
        // none already held give RemoteBatch(2, 0).
        var batch = await new RemoteReplicator(store, feed, rows, mac => mac == "0A0B0C").PollAsync(500);

        Assert.Equal(new RemoteBatch(2, 0), batch);
        Assert.Equal(["CHIP01", "CHIP03"], rows.Select(r => r.ChipCode));
        Assert.Equal(2, store.SummariseStoredReads().Reads);
    }
}
