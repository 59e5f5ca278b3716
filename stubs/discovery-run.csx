// A run, not a stand-in: finds the reader box stand-ins by discovery pointed at loopback's broadcast
// address and asks each for its status, probes the pseudo-terminal named in DONGLE for a dongle, then
// has the fleet open the box behind that port, and reads back the capture file the connection wrote.
// Start the boxes and socat first, as the README says. Run with Mono's csharp shell from the core's
// output folder, with stubs/PtySignals preloaded.
using System.Net;
using System.Threading;
using Outreach.Local.Core;
using Outreach.Local.Core.Capture;
using Outreach.Local.Core.Discovery;
using Outreach.Local.Core.Fleet;
using Outreach.Local.Core.Storage;
using Outreach.Local.Core.Transport;
using Outreach.Local.Desktop;

ReaderDiscovery.Destination = IPAddress.Parse("127.255.255.255");
var found = ReaderDiscovery.DiscoverAsync(TimeSpan.FromSeconds(2)).Result;
foreach (var reader in found.OrderBy(r => r.DeviceKey))
    Console.WriteLine("network: " + reader);
foreach (var reply in ReaderStatusQuery.AskAsync(found.Select(r => r.Address), TimeSpan.FromSeconds(2)).Result.OrderBy(r => r.DeviceKey))
    Console.WriteLine("status: " + reply);

var port = Environment.GetEnvironmentVariable("DONGLE");
var dongle = SerialDongleDiscovery.ProbeAsync(port).Result;
Console.WriteLine(dongle == null ? "serial: nothing answered on " + port
    : "serial: " + dongle.PortName + " battery " + dongle.BatteryPercent + ", boxes " + string.Join(", ", dongle.Boxes));

// The desktop's start up registers the serial transport; the fleet opens the port through it.
SerialTransports.Factory = name => new SerialPortTransport(name);
var folder = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "discovery-run-" + Guid.NewGuid().ToString("N"))).FullName;
var store = new SqliteReadStore(System.IO.Path.Combine(folder, "outreach-local.db"));
var fleet = new ReaderFleet(store, System.IO.Path.Combine(folder, "captures"), 2, restoreSlots: false);
// Mono's csharp cannot set a required member, so slot 1 is filled in through reflection.
var slot = (ReaderSlot)Activator.CreateInstance(typeof(ReaderSlot));
typeof(ReaderSlot).GetProperty("Number").SetValue(slot, 1);
typeof(ReaderSlot).GetProperty("Address").SetValue(slot, port);
typeof(ReaderSlot).GetProperty("TimingPoint").SetValue(slot, "Finish");
Console.WriteLine("fleet: slot 1 on " + port + ": " + fleet.ConfigureSlot(slot));
fleet.ConnectAll();
Thread.Sleep(4000);
Console.WriteLine("fleet: " + fleet.GetStatus(1));
fleet.DisposeAsync().AsTask().Wait();
Console.WriteLine("store: " + store.SummariseStoredReads());

foreach (var path in System.IO.Directory.GetFiles(System.IO.Path.Combine(folder, "captures")))
    using (var file = System.IO.File.OpenRead(path))
    {
        var blocks = RawCaptureReader.Read(file).ToList();
        Console.WriteLine("capture " + path + ": " + blocks.Count + " blocks, " + blocks.Sum(b => b.Bytes.Length) + " bytes");
        foreach (var line in System.Text.Encoding.ASCII.GetString(blocks.SelectMany(b => b.Bytes).ToArray()).Split('\n').Where(l => l.Contains("|")).Take(6))
            Console.WriteLine("  " + line.Trim());
    }
