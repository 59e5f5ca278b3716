using System.IO.Ports;
using Outreach.Local.Core.Transport;

namespace Outreach.Local.Desktop;

/// <summary>
/// A reader on a serial port (a dongle or a box's own cable) at 115200 8N1. The desktop registers
/// it at start up: <c>SerialTransports.Factory = name =&gt; new SerialPortTransport(name)</c>.
/// </summary>
public sealed class SerialPortTransport : IReaderTransport
{
    private readonly SerialPort _port;

    /// <summary>A transport for <paramref name="portName"/>; nothing is opened until <see cref="ConnectAsync"/>.</summary>
    public SerialPortTransport(string portName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(portName);
        // The same line settings as the dongle probe in SerialDongleDiscovery. A read gives up
        // after 250 ms, so a waiting read can see its cancellation.
        _port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One)
        {
            Handshake = Handshake.None,
            ReadTimeout = 250,
            DtrEnable = true,
            RtsEnable = true
        };
    }

    /// <inheritdoc />
    public string Description => $"serial://{_port.PortName}";

    /// <inheritdoc />
    public bool IsConnected => _port.IsOpen;

    /// <summary>A serial line has no write limit of its own.</summary>
    public int FrameSize => 0;

    /// <inheritdoc />
    public ValueTask ConnectAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _port.Open();
        return default;
    }

    /// <inheritdoc />
    public ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken) =>
        // SerialPort.Read blocks, so it waits on a pool thread, one read timeout at a time.
        new(Task.Run(() =>
        {
            var chunk = new byte[buffer.Length];
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var read = _port.Read(chunk, 0, chunk.Length);
                    chunk.AsSpan(0, read).CopyTo(buffer.Span);
                    return read;
                }
                catch (TimeoutException)
                {
                }
            }
        }, cancellationToken));

    /// <inheritdoc />
    public ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _port.Write(buffer.ToArray(), 0, buffer.Length);
        return default;
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        _port.Dispose();
        return default;
    }
}
