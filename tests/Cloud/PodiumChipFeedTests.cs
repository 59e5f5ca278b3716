using System.Net.Http.Json;
using Outreach.Local.Core.Remote;
using Xunit;

namespace Outreach.Tests.Cloud;

[Collection("cloud")]
public class PodiumChipFeedTests(CloudStandIn cloud)
{
    [Fact]
    public async Task SignsInAndSaysWhoWithWhichTier()
    {
        using var feed = new PodiumChipFeed(cloud.Url, CloudStandIn.User, CloudStandIn.Password);
        Assert.Null(await feed.TestAsync());

        var account = await feed.WhoAsync();
        Assert.Equal(("timer", "relay", true), (account!.User, account.Tier, account.IsRelay));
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
        await Assert.ThrowsAsync<InvalidOperationException>(() => feed.FetchAsync(0, 10, default));
    }

    [Fact]
    public async Task ListsTheBoxesAndNamesOne()
    {
        using var feed = new PodiumChipFeed(cloud.Url, CloudStandIn.User, CloudStandIn.Password);

        var box = Assert.Single(await feed.ListDevicesAsync(default), b => b.DeviceMac == "0A1B2C");
        Assert.Equal((RemoteReaderState.Reading, RemoteTransponderMode.Active, true, 87), (box.State, box.Mode, box.ModeReported, box.BatteryPercent));

        await feed.SetDeviceNameAsync("0A1B2C", "Finish line", default);
        Assert.Equal("Finish line", (await feed.ListDevicesAsync(default)).Single(b => b.DeviceMac == "0A1B2C").DeviceName);
        await Assert.ThrowsAsync<InvalidOperationException>(() => feed.SetDeviceNameAsync("FFFFFF", "Nowhere", default));
    }

    [Fact]
    public async Task FetchesTheReadsAfterAKey()
    {
        using var feed = new PodiumChipFeed(cloud.Url, CloudStandIn.User, CloudStandIn.Password);

        var row = Assert.Single(await feed.FetchAsync(1, 1, default));
        Assert.Equal((2L, "0A1B2C", "000000000000000000A102", 2), (row.Key, row.DeviceMac, row.ChipCode, row.AntennaNo));
        Assert.Equal(new DateTime(2026, 1, 1, 9, 31, 5, 500), row.ReadClock);
        Assert.True(await feed.GetLatestKeyAsync(default) >= 2);
    }
}
