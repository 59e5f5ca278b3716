// The cloud jobs end to end against the stand-in, for the README: run from the repository root
// with the stand-in listening on http://127.0.0.1:5180 (see README.md, "stubs/"):
//   csharp -lib:tests/bin/Debug/net48 -r:Outreach.Local.Core.dll -r:Outreach.Protocol.dll -r:Microsoft.Data.Sqlite.dll -r:System.Net.Http.dll stubs/CloudService/run.csx
using System.Collections.Concurrent;
using System.Net.Http;
using Outreach.Local.Core;
using Outreach.Local.Core.Field;
using Outreach.Local.Core.Push;
using Outreach.Local.Core.Remote;
using Outreach.Local.Core.Storage;

var url = "http://127.0.0.1:5180";
var settings = new ServerPushSettings { ServerUrl = url, Username = "timer", Password = "finish-line" };
var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cloud-run-" + Guid.NewGuid().ToString("N") + ".db");
var store = new SqliteReadStore(path);

// 4G boxes: sign in, say who, follow the reads and copy them into the store.
var feed = new PodiumChipFeed(url, settings.Username, settings.Password);
Console.WriteLine("sign-in: " + (feed.TestAsync().Result ?? "accepted"));
Console.WriteLine("account: " + feed.WhoAsync().Result);
var replicator = new RemoteReplicator(store, feed, new ConcurrentQueue<ReadRow>(), mac => true);
Console.WriteLine("following from key " + replicator.StartFromLatestAsync().Result);
using (var box = new HttpClient())
    box.PostAsync(url + "/api/reads", new StringContent(
        "[{\"device_mac\":\"0D0E0F\",\"chip_code\":\"B1\",\"read_clock\":\"2026-02-01T10:41:07.125\",\"reader_no\":1,\"antenna_no\":1}]",
        System.Text.Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
Console.WriteLine("poll: " + replicator.PollAsync(500).Result + "; reads held here: " + store.SummariseStoredReads().Reads);

// The field: list the events and pull one.
var puller = new FieldPuller(settings, store);
foreach (var e in puller.EventsAsync().Result) Console.WriteLine("event: " + e);
Console.WriteLine("pull: " + puller.PullAsync(2).Result);

// A desk entry added as the desk does, a gun typed, and this box on a point.
store.AddDeskEntrant(21, new DeskEntrant(0, 88, "Cara Lind", null, "C0FFEE", 1, "F", "F40", new DateTime(1980, 5, 1)));
store.SaveRaceSetup(new Outreach.Local.Core.Scoring.LocalRaceSetup(21, new DateTime(2026, 2, 1, 10, 2, 30), "Summit", null));
store.BindDevice("0D0E0F", "Gate", DateTimeOffset.UtcNow);

var desk = new DeskPusher(settings, store).PushAsync(21).Result;
Console.WriteLine("desk: added " + desk.Added + " (" + string.Join(", ", desk.Names) + ") " + desk.Error);
var course = new CoursePusher(settings, store).PushAsync(2).Result;
Console.WriteLine("course: added " + course.Added + " (" + string.Join(", ", course.Names) + "), already there " + course.AlreadyThere + " " + course.Error);
Console.WriteLine("gun: " + new GunPusher(settings, store).PushAsync(21).Result);
store.Dispose();
