using Xunit;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Outreach.Local.Core;
using Outreach.Local.Core.Fleet;
using Outreach.Local.Core.Storage;

namespace Outreach.Tests.Readers;

/// <summary>
/// A fleet on a fresh store with slot 1 on an in-test box: a TCP listener on its own loopback
/// address that keeps every byte the fleet sends and sends lines tagged with its mac.
/// </summary>
internal sealed class ReaderBoxRig : IAsyncDisposable
{
    /// <summary>One free port for every box of the run; the fleet dials it instead of 23.</summary>
    public static readonly int Port = FreePort();

    private readonly TcpListener _listener;
    private readonly List<byte> _got = [];
    private TcpClient? _client;

    public string Mac { get; }
    public string Key => Mac[^6..];
    public string Directory { get; }
    public SqliteReadStore Store { get; }
    public ReaderFleet Fleet { get; }
    public ConnectionStatus Status => Fleet.GetStatus(1);

    private ReaderBoxRig(string address)
    {
        ReaderEndpoints.DataPort = Port;
        Mac = "0004A3" + string.Concat(IPAddress.Parse(address).GetAddressBytes().Skip(1).Select(b => b.ToString("X2")));
        _listener = new TcpListener(IPAddress.Parse(address), Port);
        _listener.Start();
        _ = AcceptAsync();
        Directory = Path.Combine(Path.GetTempPath(), "readers-" + Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(Directory);
        Store = new SqliteReadStore(Path.Combine(Directory, "reads.db"));
        Fleet = new ReaderFleet(Store, Path.Combine(Directory, "captures"), 2, restoreSlots: false);
        Fleet.ConfigureSlot(new ReaderSlot { Number = 1, Address = address });
    }

    /// <summary>Connects slot 1 and waits until the fleet knows the box by its tag.</summary>
    public static async Task<ReaderBoxRig> StartAsync(string address)
    {
        var rig = new ReaderBoxRig(address);
        rig.Fleet.Connect(1);
        await Until(() => rig._client is not null);
        rig.Send("V=80");
        await Until(() => rig.Fleet.GetBoxes(1).Any(b => b.Tag == rig.Mac));
        return rig;
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static async Task Until(Func<bool> done, double seconds = 5)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < end) await Task.Delay(50);
        Assert.True(done(), "timed out waiting");
    }

    /// <summary>Everything the fleet has sent the box, as Latin-1 text.</summary>
    public string Got
    {
        get { lock (_got) return Encoding.GetEncoding("ISO-8859-1").GetString([.. _got]); }
    }

    public bool Connected => _client?.Connected == true;

    /// <summary>A line as the box sends it: its mac, '|', the line, CR LF.</summary>
    public void Send(string line) => Send(Encoding.GetEncoding("ISO-8859-1").GetBytes($"{Mac}|{line}\r\n"));

    public void Send(byte[] bytes) => _client!.GetStream().Write(bytes, 0, bytes.Length);

    /// <summary>A chip read line: record number, chip, reader seconds, and the fields after them.</summary>
    public void SendRead(uint record, string chip, uint seconds, bool rewind = false) =>
        Send($"{record},{chip},{seconds},250,1,-60,{(rewind ? 1 : 0)},0,80,0000000000{Key},0,1");

    /// <summary>Closes the fleet's connection from the box's side.</summary>
    public void Drop()
    {
        var client = _client;
        _client = null;
        client?.Close();
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync();
                _client = client;
                _ = ReceiveAsync(client);
            }
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException) { }
    }

    private async Task ReceiveAsync(TcpClient client)
    {
        var buffer = new byte[4096];
        try
        {
            int count;
            while ((count = await client.GetStream().ReadAsync(buffer, 0, buffer.Length)) > 0)
                lock (_got) _got.AddRange(buffer.Take(count));
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        if (_client == client) _client = null;
    }

    public async ValueTask DisposeAsync()
    {
        await Fleet.DisposeAsync();
        Store.Dispose();
        Drop();
        _listener.Stop();
        System.IO.Directory.Delete(Directory, recursive: true);
    }
}
