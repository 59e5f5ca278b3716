// A run, not a stand-in: stores three reads of one box in a fresh local store, then pushes them
// the way the window does, to the timing server stand-in and to the SQL Server stand-in, each
// started first as the README says. Run with Mono's csharp shell from the core's output folder.
using Outreach.Local.Core.Push;
using Outreach.Local.Core.Storage;
using Outreach.Protocol.Local;
using System.Threading.Tasks;

var folder = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "push-run-" + Guid.NewGuid().ToString("N"))).FullName;
var store = new SqliteReadStore(System.IO.Path.Combine(folder, "outreach-local.db"));
store.BindDevice("0A0B0C", "Finish", DateTimeOffset.UtcNow.AddMinutes(-1));
for (uint i = 1; i <= 3; i++)
    store.InsertChipRead("0A0B0C", new LocalChipRead { RecordNo = i, LogId = i, Seconds = 1400000000 + i, ChipCode = "CHIP0" + i }, DateTimeOffset.UtcNow.AddSeconds(i));

var server = new ServerReadPusher(new ServerPushSettings { ServerUrl = "http://127.0.0.1:5115", Username = "timer", Password = "secret" }, store);
Console.WriteLine("timing server: " + server.PushAsync().Result);

var sql = new SqlPushSettings { Server = "127.0.0.1,14330", Database = "RTS", WindowsAuth = false, User = "sa", Password = "secret" };
Console.WriteLine("SQL Server: " + SqlPushTargets.For(sql).PushAsync(store.ReadsAwaitingPush(null, 500), r => { store.MarkPushed(r, DateTimeOffset.UtcNow); return Task.CompletedTask; }).Result);
Console.WriteLine("still waiting: timing server " + server.Outstanding() + ", SQL Server " + store.CountAwaitingPush());
