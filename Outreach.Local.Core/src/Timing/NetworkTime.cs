using System.Net;
using System.Net.Sockets;

namespace Outreach.Local.Core.Timing;

/// <summary>
/// Internet time where this PC has it: how far the PC clock is from a time server, asked by SNTP
/// now and then. Until a server has answered, the PC clock is the reference.
/// </summary>
public sealed class NetworkTime
{
    /// <summary>The time server asked when no other is set.</summary>
    public const string DefaultServer = "pool.ntp.org";
    public const int Port = 123;

    /// <summary>How long an answer stands before the server is asked again.</summary>
    public static readonly TimeSpan AskEvery = TimeSpan.FromMinutes(30);
    /// <summary>How soon a server that did not answer is tried again.</summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);

    // Seconds from the NTP epoch, 1 January 1900, to the Unix epoch.
    private const long NtpToUnixSeconds = 2208988800L;

    private readonly string _server;
    private DateTimeOffset _nextAsk = DateTimeOffset.MinValue;
    private bool _asking;

    /// <param name="server">The time server; null takes OUTREACH_TIME_SERVER, else <see cref="DefaultServer"/>.</param>
    public NetworkTime(string? server = null)
    {
        _server = server
            ?? (Environment.GetEnvironmentVariable("OUTREACH_TIME_SERVER") is { Length: > 0 } set ? set : DefaultServer);
    }

    /// <summary>What to add to the PC clock to get internet time; zero until a server has answered.</summary>
    public TimeSpan Correction { get; private set; }

    /// <summary>Whether a time server has answered.</summary>
    public bool Synchronised { get; private set; }

    /// <summary>Local time by the reference.</summary>
    public DateTime Now => DateTime.Now + Correction;

    /// <summary>Asks the server in the background when an answer is due; returns at once.</summary>
    public void Pump()
    {
        if (_asking || DateTimeOffset.UtcNow < _nextAsk)
        {
            return;
        }

        _asking = true;
        _ = Task.Run(async () =>
        {
            try
            {
                Correction = await AskAsync(_server).ConfigureAwait(false);
                Synchronised = true;
                _nextAsk = DateTimeOffset.UtcNow + AskEvery;
            }
            catch (Exception ex) when (ex is SocketException or TimeoutException or ArgumentException)
            {
                // The PC clock stays the reference, or the last answer stands.
                _nextAsk = DateTimeOffset.UtcNow + RetryAfter;
            }
            finally
            {
                _asking = false;
            }
        });
    }

    /// <summary>One SNTP exchange: the server's offset from the PC clock.</summary>
    public static async Task<TimeSpan> AskAsync(string server)
    {
        var request = new byte[48];
        // Leap indicator 0, version 3, mode 3 (client).
        request[0] = 0x1B;

        using var udp = new UdpClient(server.Contains(':') ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork);
        var sent = DateTimeOffset.UtcNow;
        await udp.SendAsync(request, request.Length, server, Port).ConfigureAwait(false);
        var receive = udp.ReceiveAsync();
        if (await Task.WhenAny(receive, Task.Delay(Timeout)).ConfigureAwait(false) != receive)
        {
            throw new TimeoutException($"{server} did not answer.");
        }

        var arrived = DateTimeOffset.UtcNow;
        var reply = (await receive.ConfigureAwait(false)).Buffer;
        if (reply.Length < 48)
        {
            throw new ArgumentException($"{server} gave a short answer.");
        }

        // Received and transmitted by the server; the PC's own send and arrival bracket them.
        var serverReceived = Timestamp(reply, 32);
        var serverSent = Timestamp(reply, 40);
        return TimeSpan.FromTicks(((serverReceived - sent) + (serverSent - arrived)).Ticks / 2);
    }

    private static DateTimeOffset Timestamp(byte[] packet, int at)
    {
        ulong seconds = (ulong)packet[at] << 24 | (ulong)packet[at + 1] << 16 | (ulong)packet[at + 2] << 8 | packet[at + 3];
        ulong fraction = (ulong)packet[at + 4] << 24 | (ulong)packet[at + 5] << 16 | (ulong)packet[at + 6] << 8 | packet[at + 7];
        var milliseconds = (long)(seconds - NtpToUnixSeconds) * 1000 + (long)(fraction * 1000 >> 32);
        return DateTimeOffset.FromUnixTimeMilliseconds(milliseconds);
    }
}
