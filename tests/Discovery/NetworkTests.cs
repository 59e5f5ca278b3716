/*
 * Sets up fake reader boxes as UDP sockets on their own loopback addresses, each answering probes
 * on port 2000. Discovery and the status query are run against them, and the MAC-line parser is
 * checked on its own. Each test uses a different loopback address so that its box does not answer
 * the other test.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Outreach.Local.Core.Discovery;
using Outreach.Protocol.Local;
using Xunit;

namespace Outreach.Tests.Discovery;

public class NetworkTests
{
    const string Mac = "00:1a:2b:63:00:d3";

    /// <summary>A box on its own loopback address, answering each datagram to its port 2000 with <paramref name="answer"/>.</summary>
    static UdpClient Box(IPAddress address, Func<byte[], string[]> answer)
    {
        // Disposing the client makes ReceiveAsync throw, which ends this loop; the discarded
        // task's fault is never observed.
        var box = new UdpClient(new IPEndPoint(address, 2000));
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var probe = await box.ReceiveAsync();
                foreach (var reply in answer(probe.Buffer))
                    await box.SendAsync(Encoding.ASCII.GetBytes(reply), reply.Length, probe.RemoteEndPoint);
            }
        });
        return box;
    }

    [Fact]
    public async Task Discovery_finds_a_box_once_though_it_answers_every_probe_beside_a_foreign_reply()
    {
        var address = IPAddress.Parse("127.0.0.21");
        // An echo probe is one byte and gets the 38-byte echo reply; a downloader probe gets its header back with the identity.
        using var box = Box(address, probe => probe.Length == 1
            ? ["\0\0\0\0\0\0\0\0Ultra\0\0\0\0\0\0\0\0" + Mac, "hello"]
            : ["\u0001\0\0\0\0\0\0\0Ultra\0" + Mac]);
        // Destination is static, so discovery probes this box's address.
        ReaderDiscovery.Destination = address;

        var found = await ReaderDiscovery.DiscoverAsync(TimeSpan.Zero, 2, TimeSpan.FromMilliseconds(100));

        // The box answers both probe kinds and adds a "hello" reply, yet exactly one reader is
        // found.
        var reader = Assert.Single(found);
        Assert.Equal(new DiscoveredReader(address, "Ultra", Mac), reader);
        // The key is the last six hex digits of the MAC in upper case: 00:1a:2b:63:00:d3 gives
        // 6300D3.
        Assert.Equal("6300D3", reader.DeviceKey);
    }

    [Fact]
    public async Task A_status_query_keeps_the_reply_that_names_the_box()
    {
        var address = IPAddress.Parse("127.0.0.22");
        // Only "R?" gets replies: the first has no M= line, and the second names the box.
        using var box = Box(address, question => Encoding.ASCII.GetString(question) == "R?"
            ? ["R=U\r\nV=12\r\n", "M=001A2B6300D3\r\nR=A\r\nV=85\r\n"]
            : []);

        var replies = await ReaderStatusQuery.AskAsync([address], TimeSpan.FromSeconds(3));

        // The reply that names the box is kept, with R=A as Active and V=85 as battery 85.
        Assert.Equal(new ReaderStatusReply("6300D3", ReaderMode.Active, 85), Assert.Single(replies));
    }

    [Theory]
    [InlineData("M=001a2b6300d3\r\n", "6300D3")]
    [InlineData("M=6300D3", null)]
    [InlineData("M=001A2B6300DX", null)]
    [InlineData("V=85", null)]
    public void A_device_mac_line_gives_the_key_of_its_twelve_hex_digits(string line, string? key)
    {
        // Twelve hex digits give the last six in upper case. A shorter MAC, a non-hex digit or
        // another line fails, and parsed is then the empty string.
        Assert.Equal(key is not null, LocalStatusParser.TryParseDeviceMac(Encoding.ASCII.GetBytes(line), out var parsed));
        Assert.Equal(key ?? string.Empty, parsed);
    }
}
