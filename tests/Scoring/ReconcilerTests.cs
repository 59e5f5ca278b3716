using Outreach.Local.Core.Field;
using Outreach.Local.Core.Push;
using Outreach.Local.Core.Scoring;
using Outreach.Local.Core.Storage;
using Outreach.Protocol;
using Outreach.Protocol.Local;
using Outreach.Tests.Push;
using Xunit;

namespace Outreach.Tests.Scoring;

public sealed class ReconcilerTests
{
    [Fact]
    public async Task Each_kind_of_disagreement_with_the_cloud_is_named()
    {
        // The cloud holds race 31 of event 3 with Ann (101), Ben (102) and Cy (103) and its box's reads:
        // Ann at 10:21:14.25, Ben at 10:19:58.5.
        using var cloud = new StandIn("CloudService", "--data", Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "race-web-data.json"));
        var settings = new ServerPushSettings { ServerUrl = cloud.Address, Username = "timer", Password = "finish-line" };
        using var store = new SqliteReadStore(Path.Combine(Path.GetTempPath(), "reconcile-" + Guid.NewGuid().ToString("N") + ".db"));
        var puller = new FieldPuller(settings, store);
        // CheckAsync compares against what this pull stored, so anything the cloud gains
        // afterwards shows as not held here.
        await puller.PullAsync(3);
        store.BindDevice("0A1B2C", "Finish", DateTimeOffset.UtcNow);
        await new CoursePusher(settings, store).PushAsync(3);
        // Local finish times are read time minus this gun. For example, 10:21:16.250 gives
        // 0:21:16.2 in the disagreement below, shown to tenths, and 10:22:00 gives 0:22:00.
        store.SaveRaceSetup(new LocalRaceSetup(31, new DateTime(2026, 3, 1, 10, 0, 0), "Finish", null));
        // Here Ann is read 2 s later, Ben not at all, and Cy only here; Dee is at the desk, not sent yet.
        foreach (var (chip, at) in new[] { ("A101", new DateTime(2026, 3, 1, 10, 21, 16, 250)), ("A103", new DateTime(2026, 3, 1, 10, 22, 0)) })
            store.InsertChipRead("0A1B2C", new LocalChipRead { ChipCode = chip, Seconds = (uint)(at - OutreachTime.Epoch).TotalSeconds, Milliseconds = (ushort)at.Millisecond }, DateTimeOffset.UtcNow);
        // This desk entrant, number 104, is held only in this store and has no read.
        store.AddDeskEntrant(31, new DeskEntrant(0, 104, "Dee Ash", null, null, 0, "F", null));
        // Eve is entered in the cloud after the pull.
        using (var desk = new SqliteReadStore(Path.Combine(Path.GetTempPath(), "reconcile-" + Guid.NewGuid().ToString("N") + ".db")))
        {
            await new FieldPuller(settings, desk).PullAsync(3);
            desk.AddDeskEntrant(31, new DeskEntrant(0, 105, "Eve Rae", null, null, 0, "F", null, new DateTime(1990, 1, 1)));
            // Pushing from the second store puts entrant 105 in the cloud without touching the
            // first store.
            await new DeskPusher(settings, desk).PushAsync(31);
        }

        var report = await new Reconciler(settings, store).CheckAsync(31);

        // Expected values: two reads not yet sent (the two inserted above), one local entrant
        // unknown to the cloud, two finishers on each side, and no problem text.
        Assert.Equal((2L, 1, 2, (int?)2, (string?)null), (report.ReadsOutstanding, report.UnknownToCloud, report.LocalFinishers, report.CloudFinishers, report.Problem));
        // The expected order is the cloud-only entrant first, then the time mismatch, then the
        // finisher found only here, then the finisher found only in the cloud.
        Assert.Equal(
        [
            new Disagreement(105, "Eve Rae", "entered in the cloud, not held here: pull the field again"),
            new Disagreement(101, "Ann Lee", "here 0:21:16.2, in the cloud 0:21:14.2"),
            new Disagreement(103, "Cy Park", "finished here in 0:22:00, not in the cloud"),
            new Disagreement(102, "Ben Ortiz", "finished in the cloud in 0:19:58, not here"),
        ], report.Disagreements);
        // With disagreements present, the report is not settled.
        Assert.False(report.Settled);
    }
}
