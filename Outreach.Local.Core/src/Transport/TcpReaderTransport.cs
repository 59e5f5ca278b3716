using System.Net.Sockets;

namespace Outreach.Local.Core.Transport;

/// <summary>
/// TCP to a reader, by default on port 23.
/// </summary>
/// <remarks>
/// <b>The reader is the TCP server and this class is the client.</b>
/// </remarks>
public sealed class TcpReaderTransport : IReaderTransport
{
    private readonly string _host;
    private readonly int _port;
    private TcpClient? _client;
    private NetworkStream? _stream;

    /// <summary>A client for the reader's TCP server. The port defaults to 23.</summary>
    public TcpReaderTransport(string host, int port = 23)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        _host = host;
        _port = port;
    }

    /// <inheritdoc />
    public string Description => $"tcp://{_host}:{_port}";

    /// <inheritdoc />
    public bool IsConnected => _client?.Connected ?? false;

    /// <summary>A TCP stream has no write limit of its own.</summary>
    public int FrameSize => 0;

    /// <inheritdoc />
    public async ValueTask ConnectAsync(CancellationToken cancellationToken)
    {
        // NoDelay turns off Nagle's algorithm, so short writes to the reader are sent at once
        // instead of being held back to be combined.
        _client = new TcpClient { NoDelay = true };
        await _client.ConnectAsync(_host, _port, cancellationToken).ConfigureAwait(false);
        // The stream is set only once the connect succeeds; until then Read and Write throw
        // InvalidOperationException.
        _stream = _client.GetStream();
    }

    /// <inheritdoc />
    public async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        if (_stream is null) { throw new InvalidOperationException("Transport is not connected."); }
        // A result of 0 means the reader closed the connection.
        return await _stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken)
    {
        if (_stream is null) { throw new InvalidOperationException("Transport is not connected."); }
        await _stream.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
        await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Fields are nulled, so disposing twice does nothing and later reads or writes throw.
        if (_stream is not null)
        {
            await _stream.DisposeAsync().ConfigureAwait(false);
            _stream = null;
        }
        _client?.Dispose();
        _client = null;
    }
}
