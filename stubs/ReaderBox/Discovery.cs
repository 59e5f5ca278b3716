// Stand-in for a reader box (see Program.cs): its answers on UDP port 2000 of its own address.
// Discovery probes come to that address or, sent to loopback's broadcast address, to a second
// socket that every box shares there; the answers always leave from the box's own address.
using System.Net;
using System.Net.Sockets;
using System.Text;

public sealed class BoxDiscovery(BoxOptions options, ReaderBox box)
{
    public const int Port = 2000;

    private string Name => $"{options.Address}:{Port}";

    /// <summary>The MAC as the box writes it in a discovery answer: aa:bb:cc:dd:ee:ff.</summary>
    private string MacText => string.Join(":", Enumerable.Range(0, 6).Select(i => options.Mac.Substring(i * 2, 2)));

    public async Task RunAsync(CancellationToken stop)
    {
        using var own = new UdpClient();
        using var shared = new UdpClient();
        try
        {
            own.Client.Bind(new IPEndPoint(options.Address, Port));
            shared.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            shared.Client.Bind(new IPEndPoint(options.Broadcast, Port));
        }
        catch (SocketException ex)
        {
            // Another box on this address already answers; the TCP side goes on without this.
            Console.WriteLine($"{Name} not answering discovery: {ex.Message}");
            return;
        }
        Console.WriteLine($"{Name} answering discovery (and broadcasts to {options.Broadcast})");
        await Task.WhenAll(AnswerAsync(own, own, stop), AnswerAsync(shared, own, stop));
    }

    private async Task AnswerAsync(UdpClient from, UdpClient own, CancellationToken stop)
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                var probe = await from.ReceiveAsync(stop);
                if (Answer(probe.Buffer) is { } answer)
                    await own.SendAsync(answer, probe.RemoteEndPoint, stop);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>The answer to a datagram, or null for one the box does not know.</summary>
    private byte[]? Answer(byte[] probe)
    {
        var model = Encoding.ASCII.GetBytes(options.Model);
        if (probe.Length == 1)
        {
            // The echo answer: 8 bytes of lead, the model NUL-padded to 13 bytes, the MAC text.
            Console.WriteLine($"{Name} echo probe");
            var echo = new byte[38];
            model.AsSpan(0, Math.Min(model.Length, 13)).CopyTo(echo.AsSpan(8));
            Encoding.ASCII.GetBytes(MacText).CopyTo(echo, 21);
            return echo;
        }
        if (probe.Length == 8 && probe[0] == 1)
        {
            // The downloader answer: the probe's query byte in an 8-byte header, the model, NUL, the MAC text.
            Console.WriteLine($"{Name} downloader probe");
            return [1, 0, 0, 0, 0, 0, 0, 0, .. model, 0, .. Encoding.ASCII.GetBytes(MacText)];
        }
        if (Encoding.ASCII.GetString(probe) == "R?")
        {
            Console.WriteLine($"{Name} status asked");
            return Encoding.ASCII.GetBytes($"M={options.Mac}\r\nR={options.Mode}\r\nV={box.Battery}\r\n");
        }
        Console.WriteLine($"{Name} unknown datagram of {probe.Length} bytes");
        return null;
    }
}
