// Stand-in for a reader box, so the program's readers code can run where no box exists.
// It is not a box: it listens on TCP (address and port settable, port 23 by default) and speaks
// the box's side of the protocol as Outreach.Protocol's decoders read it and ReaderCommands writes it.
//
//   dotnet run --project stubs/ReaderBox -- --address 127.0.0.2 [--port 23] [--mac 0004A3000002]
//       [--reads 1001,1002,...] [--every 2 --chips 2001,2002] [--heartbeat 5] [--frames] [--idle]
//
// With --frames it sends its reads as binary UHF chip-read frames instead of text lines; with --idle
// it starts with reading off, until a start command.
// Every command it takes is printed on its own line, e.g. "127.0.0.2:23 start reading".
// It also answers discovery and status questions on UDP port 2000 of its address (Discovery.cs):
//       [--model Ultra] [--mode U|A] [--broadcast 127.255.255.255]

var options = BoxOptions.Parse(args);
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };

var box = new ReaderBox(options);
await Task.WhenAll(box.RunAsync(stop.Token), new BoxDiscovery(options, box).RunAsync(stop.Token));
