namespace Outreach.Local.Core.Transport;

/// <summary>
/// The byte stream to a reader, whatever the wire was built out of.
/// </summary>
public interface IReaderTransport : IAsyncDisposable
{
    /// <summary>Human-readable description of the connection, for logs and diagnostics.</summary>
    string Description { get; }

    /// <summary>True while the underlying connection is live.</summary>
    bool IsConnected { get; }

    /// <summary>
    /// Largest number of bytes one write should carry, where the wire has a limit to say so, or
    /// <c>0</c> where it does not.
    /// </summary>
    /// <remarks>
    /// It is advice to the caller and not something the transport does itself:
    /// <see cref="WriteAsync"/> still accepts whatever it is given.
    /// </remarks>
    int FrameSize { get; }

    /// <summary>Open the connection; resolves once bytes can flow.</summary>
    ValueTask ConnectAsync(CancellationToken cancellationToken);

    /// <summary>Read up to <paramref name="buffer"/>.Length bytes; resolves to the count read.</summary>
    ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken);

    /// <summary>Write the whole buffer.</summary>
    ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken);
}
