/*
 * Finds readers by sending rounds of two UDP probes to Destination while one loop receives replies
 * on the same socket until a listen window ends. The sender runs alongside the receive loop, and
 * both stop when the shared window is cancelled. Each reply is parsed as a fixed 38-byte echo
 * reply or a variable-length downloader reply, and only one with a well-formed MAC becomes a
 * DiscoveredReader.
 */
namespace Outreach.Local.Core.Discovery;

using System.Net;
using System.Net.Sockets;
using System.Text;

/// <summary>
/// Finds the readers on the local network without being told where to look, by broadcasting
/// echo and downloader probes and collecting the replies.
/// </summary>
public static class ReaderDiscovery
{
    public static readonly TimeSpan DefaultProbeInterval = TimeSpan.FromSeconds(1);
    public const int ReplyLength = 38;
    /// <summary>
    /// An echo reply has the model field at bytes 8 to 20 and the MAC at bytes 21 to 37, which end
    /// the 38-byte datagram.
    /// </summary>
    const int ModelOffset = 8;
    const int ModelLength = 13;
    const int MacOffset = 21;
    const int MacLength = 17;
    const int DownloaderHeaderSize = 8;
    const byte DownloaderQuery = 1;

    public const int DefaultProbeCount = 3;

    /// <summary>Where the probes go, on port 2000: the broadcast address unless set to another.</summary>
    public static IPAddress Destination { get; set; } = IPAddress.Broadcast;

    public static Task<IReadOnlyList<DiscoveredReader>> DiscoverAsync(TimeSpan listenFor, CancellationToken cancellationToken = default) =>
        DiscoverAsync(listenFor, DefaultProbeCount, DefaultProbeInterval, cancellationToken);

    public static async Task<IReadOnlyList<DiscoveredReader>> DiscoverAsync(TimeSpan listenFor, int probeCount, TimeSpan probeInterval, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(probeCount, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(probeInterval, TimeSpan.Zero);

        // Keyed by DeviceKey, so a reader that answers both probes in every round is listed once,
        // with its last reply.
        var found = new Dictionary<string, DiscoveredReader>(StringComparer.Ordinal);
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };

        using var window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The window is never shorter than the time the probe rounds take, so replies to later
        // rounds are still heard.
        window.CancelAfter(CalculateListenWindow(listenFor, probeCount, probeInterval));
        // Not awaited here, so probes keep going out while the loop below receives.
        var probing = SendProbesAsync(udp, probeCount, probeInterval, window.Token);

        try
        {
            while (!window.IsCancellationRequested)
            {
                // When the window is cancelled, this await throws OperationCanceledException,
                // which is how the loop exits.
                var reply = await udp.ReceiveAsync(window.Token).ConfigureAwait(false);
                if (TryParseReply(reply.Buffer, reply.RemoteEndPoint.Address, out var candidate) &&
                    candidate is not null)
                {
                    found[candidate.DeviceKey] = candidate;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }

        try
        {
            // Awaiting the sender surfaces any send failure, while its cancellation by the window
            // is expected.
            await probing.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }

        // The window running out is normal completion, but a cancelled caller token raises instead
        // of returning a partial list.
        cancellationToken.ThrowIfCancellationRequested();
        return [.. found.Values];
    }

    internal static TimeSpan CalculateListenWindow(TimeSpan listenFor, int probeCount, TimeSpan probeInterval)
    {
        // With the defaults of 3 probes 1 s apart, the last round goes out at 2 s and the span is
        // 2.5 s. A listenFor of 1 s therefore becomes 2.5 s, while 5 s stays 5 s.
        var probingSpan = TimeSpan.FromTicks(probeInterval.Ticks * (probeCount - 1)) + TimeSpan.FromMilliseconds(500);
        return listenFor > probingSpan ? listenFor : probingSpan;
    }

    static async Task SendProbesAsync(UdpClient udp, int probeCount, TimeSpan probeInterval, CancellationToken cancellationToken)
    {
        // The one-byte zero probe asks for echo replies, and the 8-byte header, zero except for
        // the leading query byte 1, asks for downloader replies.
        var echoProbe = new byte[1];
        var downloaderProbe = new byte[DownloaderHeaderSize];
        downloaderProbe[0] = DownloaderQuery;

        var destination = new IPEndPoint(Destination, ReaderEndpoints.DiscoveryPort);
        var sent = 0;
        while (sent < probeCount)
        {
            // Delays fall only between rounds, so the rounds span (probeCount - 1) intervals, as
            // CalculateListenWindow assumes.
            if (sent > 0)
                await Task.Delay(probeInterval, cancellationToken).ConfigureAwait(false);

            await udp.SendAsync(echoProbe, destination, cancellationToken).ConfigureAwait(false);
            await udp.SendAsync(downloaderProbe, destination, cancellationToken).ConfigureAwait(false);
            sent++;
        }
    }

    public static bool TryParseReply(ReadOnlySpan<byte> datagram, IPAddress from, out DiscoveredReader? reader)
    {
        // A datagram of exactly 38 bytes whose MAC field fails the check is still tried as a
        // downloader reply.
        if (datagram.Length == ReplyLength && TryParseEchoReply(datagram, from, out reader))
            return true;

        return TryParseDownloaderReply(datagram, from, out reader);
    }

    static bool TryParseEchoReply(ReadOnlySpan<byte> datagram, IPAddress from, out DiscoveredReader? reader)
    {
        reader = null;
        var macBytes = datagram.Slice(MacOffset, MacLength);
        var mac = Encoding.ASCII.GetString(macBytes);
        if (!IsMacAddress(mac))
            return false;

        var modelBytes = datagram.Slice(ModelOffset, ModelLength);
        // The model is cut at its first zero byte, or kept at all 13 bytes if there is none.
        var modelEnd = modelBytes.IndexOf((byte)0);
        var model = Encoding.ASCII.GetString(modelEnd < 0 ? modelBytes : modelBytes[..modelEnd]);

        reader = new DiscoveredReader(from, model, mac);
        return true;
    }

    static bool TryParseDownloaderReply(ReadOnlySpan<byte> datagram, IPAddress from, out DiscoveredReader? reader)
    {
        reader = null;
        // A downloader reply starts with the query byte 1 and must have at least one byte past the
        // 8-byte header.
        if (datagram.Length <= DownloaderHeaderSize || datagram[0] != DownloaderQuery)
            return false;

        var identity = datagram[DownloaderHeaderSize..];
        var modelEnd = identity.IndexOf((byte)0);
        // The identity is the model, a zero byte, then the MAC, zero- or space-padded. No
        // terminator, or one in the last byte, leaves no MAC.
        if (modelEnd < 0 || modelEnd >= identity.Length - 1)
            return false;

        var model = Encoding.ASCII.GetString(identity[..modelEnd]).Trim();
        var mac = Encoding.ASCII.GetString(identity[(modelEnd + 1)..]).Trim('\0', ' ');
        if (!IsMacAddress(mac))
            return false;

        reader = new DiscoveredReader(from, model.Length == 0 ? "Ultra" : model, mac);
        return true;
    }

    static bool IsMacAddress(string value)
    {
        if (value.Length != MacLength)
            return false;

        for (var i = 0; i < value.Length; i++)
        {
            // Positions 2, 5, 8 and so on must be colons and the rest hex digits of either case,
            // as in 00:1A:2B:3C:4D:5E.
            if (i % 3 == 2)
            {
                if (value[i] != ':')
                    return false;
            }
            else if (!Uri.IsHexDigit(value[i]))
            {
                return false;
            }
        }

        return true;
    }
}
