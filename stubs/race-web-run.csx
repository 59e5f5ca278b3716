// The race web server over a store holding a pulled event, for the README: run from the repository
// root with the cloud stand-in listening on http://127.0.0.1:5180 with stubs/race-web-data.json.
// It pulls event 3 into a new store (FieldPuller), puts the cloud's boxes at the finish and copies
// their reads (PodiumChipFeed, RemoteReplicator), saves "Finish" as each race's finish point, as the
// Scoring tab would, and serves the race on http://127.0.0.1:8080 until it is stopped.
using System.Collections.Concurrent;
using Outreach.Local.Core;
using Outreach.Local.Core.Field;
using Outreach.Local.Core.Push;
using Outreach.Local.Core.Remote;
using Outreach.Local.Core.Scoring;
using Outreach.Local.Core.Storage;
using Outreach.Local.Core.Web;

var url = "http://127.0.0.1:5180";
var settings = new ServerPushSettings { ServerUrl = url, Username = "timer", Password = "finish-line" };
var store = new SqliteReadStore(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "race-web-" + Guid.NewGuid().ToString("N") + ".db"));
Console.WriteLine("pull: " + new FieldPuller(settings, store).PullAsync(3).Result);
var replicator = new RemoteReplicator(store, new PodiumChipFeed(url, settings.Username, settings.Password), new ConcurrentQueue<ReadRow>(), mac => true);
foreach (var box in replicator.ListDevicesAsync().Result) store.BindDevice(box.DeviceMac, "Finish", DateTimeOffset.UtcNow);
Console.WriteLine("reads copied: " + replicator.PollAsync(500).Result);
foreach (var race in store.HeldRaces(3)) store.SaveRaceSetup(new LocalRaceSetup(race.RaceId, null, "Finish", null));
var server = new RaceWebServer(store, 8080) { ListenAddress = "127.0.0.1" };
server.StartAsync().Wait();
Console.WriteLine("serving on http://127.0.0.1:" + server.Port);
System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
