/*
 * Queries known readers directly instead of broadcasting: a two-byte "R?" datagram goes to each
 * address, then one socket gathers replies until the wait ends. Each reply is split into lines
 * that the local status parser reads for MAC, mode and battery, and a reply counts only if it
 * names a MAC. Replies are keyed on that MAC, ignoring case.
 */
namespace Outreach.Local.Core.Discovery;

using System.Net;
using System.Net.Sockets;
using Outreach.Protocol.Local;

/// <summary>
/// DeviceKey holds the MAC from the reply. Mode stays Unknown and BatteryPercent null when no such
/// line arrives.
/// </summary>
public sealed record ReaderStatusReply(string DeviceKey, ReaderMode Mode, int? BatteryPercent);

/// <summary>
/// Asks readers for their MAC, operating mode and battery over UDP on the echo port - the same
/// port discovery uses - and collects the replies until every address has answered or the wait
/// runs out.
/// </summary>
public static class ReaderStatusQuery
{
    static readonly byte[] Question = "R?"u8.ToArray();

    public static async Task<IReadOnlyList<ReaderStatusReply>> AskAsync(IEnumerable<IPAddress> addresses,
        TimeSpan waitFor,
        CancellationToken cancellationToken = default)
    {
        // The addresses are read once because their count is compared below, and an empty input
        // returns before any socket is opened.
        var targets = addresses.ToArray();
        if (targets.Length == 0)
            return [];

        var answered = new Dictionary<string, ReaderStatusReply>(StringComparer.OrdinalIgnoreCase);

        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        using var window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The same token is passed to each send, so the wait covers sending as well as receiving.
        window.CancelAfter(waitFor);

        foreach (var address in targets)
            await udp.SendAsync(Question, new IPEndPoint(address, ReaderEndpoints.DiscoveryPort), window.Token)
                .ConfigureAwait(false);

        try
        {
            // The loop ends early once as many distinct MACs have answered as addresses were
            // given, and otherwise runs until the wait ends.
            while (!window.IsCancellationRequested && answered.Count < targets.Length)
            {
                var reply = await udp.ReceiveAsync(window.Token).ConfigureAwait(false);
                if (!TryParseReply(reply.Buffer, out var parsed) || parsed is null)
                    continue;

                answered[parsed.DeviceKey] = parsed;
            }
        }
        catch (OperationCanceledException)
        {
        }

        // If the wait runs out, the replies gathered so far are returned, but cancellation by the
        // caller raises instead.
        cancellationToken.ThrowIfCancellationRequested();
        return [.. answered.Values];
    }

    public static bool TryParseReply(ReadOnlySpan<byte> datagram, out ReaderStatusReply? reply)
    {
        reply = null;
        string mac = string.Empty;
        var mode = ReaderMode.Unknown;
        int? battery = null;

        while (!datagram.IsEmpty)
        {
            var newline = datagram.IndexOf((byte)'\n');
            var line = newline < 0 ? datagram : datagram[..newline];
            // A line without a newline is the last one, and emptying the span ends the loop.
            datagram = newline < 0 ? [] : datagram[(newline + 1)..];

            // Each line is tried as MAC, then mode, then battery, and the first match wins. A
            // later line of the same kind overwrites an earlier one.
            if (LocalStatusParser.TryParseDeviceMac(line, out var parsedMac))
            {
                mac = parsedMac;
            }
            else if (LocalStatusParser.TryParseReaderMode(line, out var parsed))
            {
                mode = parsed;
            }
            else if (LocalStatusParser.TryParseBattery(line, out var percent) && percent <= DongleFingerprint.MaxBattery)
            {
                // Only a battery of at most 100 is kept, so a larger figure leaves the line
                // unused.
                battery = percent;
            }
        }

        // A reply without a MAC cannot be keyed, so it is rejected even if a mode or battery was
        // read.
        if (mac.Length == 0)
            return false;

        reply = new ReaderStatusReply(mac, mode, battery);
        return true;
    }
}
