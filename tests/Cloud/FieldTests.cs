using System.Net.Http.Json;
using System.Text.Json;
using Outreach.Local.Core.Field;
using Outreach.Local.Core.Push;
using Outreach.Local.Core.Scoring;
using Outreach.Local.Core.Storage;
using Xunit;

namespace Outreach.Tests.Cloud;

/// <summary>The field pulled from the cloud, and the desk, course and wave starts sent back (event 2 takes the sends).</summary>
[Collection("cloud")]
public class FieldTests(CloudStandIn cloud)
{
    private ServerPushSettings Settings => new() { ServerUrl = cloud.Url, Username = CloudStandIn.User, Password = CloudStandIn.Password };

    private async Task<JsonElement> CloudHolds(string path)
    {
        // The cookie container keeps the session cookie from the login post, so the GET that
        // follows is sent signed in; GetStringAsync throws if that GET does not succeed.
        using var client = new HttpClient(new HttpClientHandler { CookieContainer = new System.Net.CookieContainer() });
        await client.PostAsJsonAsync(cloud.Url + "/api/login", new { username = CloudStandIn.User, password = CloudStandIn.Password });
        return JsonDocument.Parse(await client.GetStringAsync(cloud.Url + "/" + path)).RootElement;
    }

    [Fact]
    public async Task ListsTheEventsAndPullsOneIntoTheStore()
    {
        var path = CloudStandIn.NewStorePath();
        using var store = new SqliteReadStore(path);
        var puller = new FieldPuller(Settings, store);

        // AvailableEvent is compared by value, so the id, name, place and start text must all
        // match one listed event.
        Assert.Contains(new AvailableEvent(1, "Harbour 10K", "North Quay", "2026-01-01T09:00:00"), await puller.EventsAsync());
        // The whole pull result is compared by value, so every count and the last member are
        // checked at once.
        Assert.Equal(new FieldPullResult(2, 1, 1, 2, 3, null), await puller.PullAsync(1));
        // Both races of event 1 are held, in this order.
        Assert.Equal(["10K", "5K"], store.HeldRaces(1).Select(r => r.Name));
    }

    [Fact]
    public async Task SendsDeskEntrantsOnceEach()
    {
        var path = CloudStandIn.NewStorePath();
        using var store = new SqliteReadStore(path);
        await new FieldPuller(Settings, store).PullAsync(2);
        // Cara carries a club, a chip, a category and a birth date. Dan has none of these, which
        // is why he is the only name in NoBirthDate.
        store.AddDeskEntrant(21, new DeskEntrant(0, 88, "Cara Lind", "Fell Club", "C0FFEE", 1, "F", "F40", new DateTime(1980, 5, 1)));
        store.AddDeskEntrant(21, new DeskEntrant(0, 89, "Dan Moss", null, null, 0, "M", null));
        // The cloud adds Eve but refuses her number, so she is added once and not again.
        store.AddDeskEntrant(21, new DeskEntrant(0, -90, "Eve Holt", null, null, 0, "F", null, new DateTime(1990, 1, 2)));
        var desk = new DeskPusher(Settings, store);

        var sent = await desk.PushAsync(21);
        Assert.Equal(1, sent.Added);
        Assert.Contains("could not give them number -90", sent.Error);
        Assert.Equal(["Dan Moss"], sent.NoBirthDate);
        // A second push of the same race adds nothing and reports no error, so entrants that were
        // already sent are not sent again.
        var again = await desk.PushAsync(21);
        Assert.Equal((0, null), (again.Added, again.Error));

        var held = (await CloudHolds("api/events/2/entrants")).EnumerateArray().ToList();
        // Only one Holt is on the cloud, even after two pushes that followed a refused number.
        Assert.Single(held, e => e.GetProperty("family_name").GetString() == "Holt");
        var cara = Assert.Single(held, e => e.GetProperty("family_name").GetString() == "Lind");
        Assert.Equal(88, cara.GetProperty("race_number").GetInt32());
        // Cara's first entry is in wave 211 with the category given at the desk.
        Assert.Equal((211, "F40"), (cara.GetProperty("entries")[0].GetProperty("wave_id").GetInt32(), cara.GetProperty("entries")[0].GetProperty("category_name").GetString()));
        Assert.Equal("C0FFEE", cara.GetProperty("chips")[0].GetProperty("chip_code").GetString());
    }

    [Fact]
    public async Task SendsTheCourseLeavingPointsAlreadyThere()
    {
        var path = CloudStandIn.NewStorePath();
        using var store = new SqliteReadStore(path);
        // Two devices are bound a second apart, Summit first and then Gate.
        store.BindDevice("0A1B2C", "Summit", DateTimeOffset.UtcNow);
        store.BindDevice("0D0E0F", "Gate", DateTimeOffset.UtcNow.AddSeconds(1));

        var result = await new CoursePusher(Settings, store).PushAsync(2);

        // result.Names is passed into the expected value, so the record comparison checks the two
        // counts and the null member; the names are checked on the next line.
        Assert.Equal(new CoursePushResult(1, 1, result.Names, null), result);
        // Only Gate is named, so the Summit binding is left as the cloud already holds it.
        Assert.Equal(["Gate on 0D0E0F"], result.Names);
        Assert.Contains((await CloudHolds("api/events/2/timing-points")).EnumerateArray(),
            p => p.GetProperty("name").GetString() == "Gate" && p.GetProperty("device_mac_hex").GetString() == "0D0E0F");
    }

    [Fact]
    public async Task SendsTheGunAsTheWaveStart()
    {
        using var store = new SqliteReadStore(CloudStandIn.NewStorePath());
        await new FieldPuller(Settings, store).PullAsync(2);
        // The gun is 10:02:30.250 on 1 Feb 2026.
        var gun = new DateTime(2026, 2, 1, 10, 2, 30, 250);
        store.SaveRaceSetup(new LocalRaceSetup(21, gun, "Summit", null));

        var result = await new GunPusher(Settings, store).PushAsync(21);

        // The result carries the wave's old start (10:00:00) next to the new gun time.
        Assert.Equal(new GunPushResult("All", new DateTime(2026, 2, 1, 10, 0, 0), gun, null), result);
        var wave = (await CloudHolds("api/events/2/races"))[0].GetProperty("waves")[0];
        // The cloud stores the start as local text with milliseconds and no offset.
        Assert.Equal("2026-02-01T10:02:30.250", wave.GetProperty("starts_local").GetString());
    }
}
