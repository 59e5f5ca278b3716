using System.Runtime.InteropServices;
using System.IO.Ports;

namespace Outreach.Local.Core.Discovery;

/// <summary>
/// A serial port that answered, and who's on the other end.
/// </summary>
/// <param name="PortName">The system name, for example <c>COM3</c>.</param>
/// <param name="BatteryPercent">Taken from the line the dongle sent.</param>
/// <param name="Kind">What kind of hardware the port is.</param>
/// <param name="Boxes">The reading boxes the dongle has told us about.</param>
public sealed record DiscoveredDongle(string PortName, int BatteryPercent, SerialPortKind Kind, IReadOnlyList<DongleBox> Boxes)
{
    /// <summary>
    /// For a dongle with no known boxes. Boxes is then an empty array, never null.
    /// </summary>
    public DiscoveredDongle(string portName, int batteryPercent, SerialPortKind kind)
        : this(portName, batteryPercent, kind, Array.Empty<DongleBox>())
    {
    }
}

/// <summary>
/// Works out which serial port a dongle is on by getting it to say something.
/// </summary>
/// <remarks>
/// Every candidate port is opened and listened to, and a port counts only if the dongle's
/// heartbeat shows up on it. Ports are probed in parallel.
/// </remarks>
public static class SerialDongleDiscovery
{
    /// <summary>
    /// Per-port cap on kept bytes. Listening stops when it is reached, even inside the window, and
    /// fingerprint and box searches see only these bytes.
    /// </summary>
    private const int MaxBufferedBytes = 4096;

    /// <summary>How long ports get, when the caller doesn't say otherwise.</summary>
    /// <remarks>
    /// Defaults to <see cref="DongleFingerprint.ListenWindow"/>.
    /// </remarks>
    public static TimeSpan DefaultListenPerPort => DongleFingerprint.ListenWindow;

    /// <summary>
    /// Finds every port, in the list's order, that a dongle is answering on.
    /// </summary>
    /// <param name="skipPorts">
    /// Ports to ignore, for example one a reading session already holds. They are skipped without
    /// being opened.
    /// </param>
    public static async Task<IReadOnlyList<DiscoveredDongle>> DiscoverAsync(TimeSpan? listenPerPort = null,
        IEnumerable<string>? skipPorts = null, CancellationToken cancellationToken = default)
    {
        TimeSpan window = listenPerPort ?? DefaultListenPerPort;
        // Case-insensitive, so "com3" skips COM3. A null list skips nothing.
        HashSet<string> skip = new(skipPorts ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        List<SerialPortInfo> ports = SerialPortCatalog.List().Where(p => p.WorthProbing && !skip.Contains(p.PortName)).ToList();
        if (ports.Count == 0)
        {
            return Array.Empty<DiscoveredDongle>();
        }

        // Parallel, because each probe waits out its whole listen window.
        DiscoveredDongle?[] results = await Task.WhenAll(ports.Select(port => ProbeAsync(port, window, cancellationToken)))
            .ConfigureAwait(false);

        // Task.WhenAll keeps input order, so results follow the catalog order with silent ports
        // dropped.
        return [.. results.Where(r => r is not null).Select(r => r!)];
    }

    /// <summary>
    /// Probes one port. Null unless a dongle is answering on it.
    /// </summary>
    public static Task<DiscoveredDongle?> ProbeAsync(string portName,
        TimeSpan? listenFor = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(portName);

        // A name missing from the catalog is still probed, as Unknown kind, and WorthProbing isn't
        // applied on this path.
        SerialPortInfo info = SerialPortCatalog.List().FirstOrDefault(p => string.Equals(p.PortName, portName, StringComparison.OrdinalIgnoreCase))
                              ?? new SerialPortInfo(portName, SerialPortKind.Unknown, string.Empty);
        return ProbeAsync(info, listenFor ?? DefaultListenPerPort, cancellationToken);
    }

    private static Task<DiscoveredDongle?> ProbeAsync(SerialPortInfo info, TimeSpan listenFor, CancellationToken cancellationToken)
    {
        // SerialPort.Read blocks the calling thread, so this can't run on the UI thread.
        return Task.Run<DiscoveredDongle?>(async () =>
        {
            SerialPort port = new(info.PortName, 115200, Parity.None, 8, StopBits.One)
            {
                Handshake = Handshake.None,
                ReadTimeout = 250,
                DtrEnable = true,
                RtsEnable = true
            };

            // A port that can't be opened yields null instead of failing the whole discovery.
            try
            {
                port.Open();
            }
            catch (Exception ex) when (IsPortUnavailable(ex))
            {
                port.Dispose();
                return null;
            }

            try
            {
                return await ListenAsync(port, info, listenFor, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (IsPortUnavailable(ex))
            {
                // Errors while listening also yield null. OperationCanceledException isn't among
                // the filtered types, so cancellation still propagates.
                return null;
            }
            finally
            {
                // Closing can itself fail on a port that's being torn out.
                try { port.Dispose(); } catch (Exception ex) when (IsPortUnavailable(ex)) { }
            }
        }, cancellationToken);
    }

    private static async Task<DiscoveredDongle?> ListenAsync(SerialPort port, SerialPortInfo info,
        TimeSpan listenFor, CancellationToken cancellationToken)
    {
        byte[] buffer = new byte[512];
        List<byte> seen = new(MaxBufferedBytes);
        // TickCount is a monotonic millisecond count, so wall-clock changes don't move the
        // deadline. A 3 s window ends 3000 ms from now.
        long deadline = Environment.TickCount + (long)listenFor.TotalMilliseconds;
        bool gotHello = false;
        int battery = 0;

        while (Environment.TickCount < deadline && seen.Count < MaxBufferedBytes)
        {
            cancellationToken.ThrowIfCancellationRequested();

            int readable = port.BytesToRead;
            if (readable <= 0)
            {
                // Polling instead of blocking in Read lets cancellation and the deadline be
                // checked every 25 ms.
                await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
                continue;
            }

            // At most 512 bytes per pass, and never more than BytesToRead, so this read has data
            // waiting.
            int read = port.Read(buffer, 0, Math.Min(readable, buffer.Length));
            if (read <= 0)
            {
                continue;
            }

            seen.AddRange(buffer.AsSpan(0, read));

            // The whole buffer is searched each time so a heartbeat split across reads is still
            // found. After a hit, TryFind isn't called again, so battery keeps the found value and
            // listening continues for boxes.
            if (!gotHello && DongleFingerprint.TryFind(CollectionsMarshal.AsSpan(seen), out battery))
            {
                gotHello = true;
            }
        }

        if (!gotHello)
        {
            return null;
        }

        // Boxes come from everything gathered up to the deadline or the cap.
        IReadOnlyList<DongleBox> boxes = DongleFingerprint.FindBoxes(CollectionsMarshal.AsSpan(seen));
        return new DiscoveredDongle(info.PortName, battery, info.Kind, boxes);
    }

    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(25);

    /// <summary>The things opening or moving off a port actually throws when the port isn't there.</summary>
    private static bool IsPortUnavailable(Exception ex)
        => ex is UnauthorizedAccessException or IOException or TimeoutException or InvalidOperationException or ArgumentException;
}
