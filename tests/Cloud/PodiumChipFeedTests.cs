using System.Collections.Concurrent;
using System.Net.Http.Json;
using Outreach.Local.Core;
using Outreach.Local.Core.Remote;
using Outreach.Local.Core.Storage;
using Outreach.Protocol.Local;
using Xunit;

namespace Outreach.Tests.Cloud;

[Collection("cloud")]
public class PodiumChipFeedTests(CloudStandIn cloud)
{
    [Fact]
    public async Task SignsInAndSaysWhoWithWhichTier()
    {
        using var feed = new PodiumChipFeed(cloud.Url, CloudStandIn.User, CloudStandIn.Password);
        // A null from TestAsync means the sign-in worked.
        Assert.Null(await feed.TestAsync());

        var account = await feed.WhoAsync();
        Assert.Equal(("timer", "relay", true), (account!.User, account.Tier, account.IsRelay));
        // A relay account has a Blocked value; on the club tier it is null.
        Assert.NotNull(account.Blocked);

        using var client = new HttpClient();
        (await client.PostAsJsonAsync(cloud.Url + "/stub/tier", new { username = "timer", tier = "club" })).EnsureSuccessStatusCode();
        try
        {
            account = await feed.WhoAsync();
            Assert.Equal(("club", false, null), (account!.Tier, account.IsRelay, account.Blocked));
        }
        finally
        {
            await client.PostAsJsonAsync(cloud.Url + "/stub/tier", new { username = "timer", tier = "relay" });
        }
    }

    [Fact]
    public async Task RefusedSignInIsSaidAndNothingIsFetched()
    {
        using var feed = new PodiumChipFeed(cloud.Url, CloudStandIn.User, "wrong");

        Assert.Contains("refused the sign-in for 'timer' (401)", await feed.TestAsync());
        // After a refused sign-in, fetching throws instead of returning an empty list.
        await Assert.ThrowsAsync<InvalidOperationException>(() => feed.FetchAsync(0, 10, default));
    }

    [Fact]
    public async Task ListsTheBoxesAndNamesOne()
    {
        using var feed = new PodiumChipFeed(cloud.Url, CloudStandIn.User, CloudStandIn.Password);

        var box = Assert.Single(await feed.ListDevicesAsync(default), b => b.DeviceMac == "0A1B2C");
        // The box reports that it is reading, in active mode, with its mode known and 87 %
        // battery.
        Assert.Equal((RemoteReaderState.Reading, RemoteTransponderMode.Active, true, 87), (box.State, box.Mode, box.ModeReported, box.BatteryPercent));

        await feed.SetDeviceNameAsync("0A1B2C", "Finish line", default);
        // The new name is read back from a fresh listing, so it is held by the cloud.
        Assert.Equal("Finish line", (await feed.ListDevicesAsync(default)).Single(b => b.DeviceMac == "0A1B2C").DeviceName);
        await Assert.ThrowsAsync<InvalidOperationException>(() => feed.SetDeviceNameAsync("FFFFFF", "Nowhere", default));
    }

    [Fact]
    public async Task FetchesTheReadsAfterAKey()
    {
        using var feed = new PodiumChipFeed(cloud.Url, CloudStandIn.User, CloudStandIn.Password);

        // Fetching after key 1 with a limit of 1 gives the read with key 2.
        var row = Assert.Single(await feed.FetchAsync(1, 1, default));
        Assert.Equal((2L, "0A1B2C", "000000000000000000A102", 2), (row.Key, row.DeviceMac, row.ChipCode, row.AntennaNo));
        Assert.Equal(new DateTime(2026, 1, 1, 9, 31, 5, 500), row.ReadClock);
        Assert.True(await feed.GetLatestKeyAsync(default) >= 2);
    }

    [Fact]
    public async Task ReplicatesNewReadsOfCollectedBoxesIntoTheStoreOnce()
    {
        using var store = new SqliteReadStore(CloudStandIn.NewStorePath());
        using var feed = new PodiumChipFeed(cloud.Url, CloudStandIn.User, CloudStandIn.Password);
        var rows = new ConcurrentQueue<ReadRow>();
        var replicator = new RemoteReplicator(store, feed, rows, mac => mac == "0D0E0F");
        // Starting from the latest key means only reads sent after this line are polled.
        await replicator.StartFromLatestAsync();
        // The box sent this one to the machine itself as well (10:00:01 on 1 Jan 2026 in reader seconds).
        store.InsertChipRead("0D0E0F", new LocalChipRead { ChipCode = "B2", Seconds = 1451728801 }, DateTimeOffset.UtcNow);

        await cloud.BoxSendsAsync(
            new { device_mac = "0D0E0F", chip_code = "B1", read_clock = "2026-01-01T10:00:00", reader_no = 1, antenna_no = 1 },
            new { device_mac = "0D0E0F", chip_code = "B2", read_clock = "2026-01-01T10:00:01", reader_no = 1, antenna_no = 1 },
            new { device_mac = "0A1B2C", chip_code = "C9", read_clock = "2026-01-01T10:00:02", reader_no = 1, antenna_no = 1 });

        // B1 is new and B2 is already held; C9 comes from a box that is not collected and is not
        // counted at all.
        Assert.Equal(new RemoteBatch(1, 1), await replicator.PollAsync(500));
        Assert.Equal(["B1", "B2"], rows.Select(r => r.ChipCode));
        Assert.Equal([false, true], rows.Select(r => r.AlreadyHeld));
        // The store holds two reads, B1 and the local B2, so B2 was not stored a second time.
        Assert.Equal(2, store.SummariseStoredReads().Reads);
        // A second poll finds nothing, because the replicator moved past the reads it has already
        // handled.
        Assert.Equal(new RemoteBatch(0, 0), await replicator.PollAsync(500));
    }
}
