using System.Threading.Channels;
using Outreach.Local.Core.Capture;
using Outreach.Local.Core.Transport;
using Outreach.Protocol.Local;
using Outreach.Protocol.Records;

namespace Outreach.Local.Core;

/// <summary>
/// One reader link: dials the transport, keeps it up, captures every block that arrives, and turns
/// the bytes into <see cref="ReaderEvent"/>s.
/// </summary>
/// <remarks>
/// A dropped or silent link is dialled again after <see cref="ReaderSessionOptions.ReconnectDelay"/>,
/// each time through the transport factory, until the session is disposed.
/// </remarks>
public sealed class ReaderSession : IAsyncDisposable
{
    private readonly Func<IReaderTransport> _transportFactory;
    private readonly ReaderSessionOptions _options;
    private readonly IRawCaptureSink _capture;
    private readonly Channel<ReaderEvent> _events =
        Channel.CreateUnbounded<ReaderEvent>(new UnboundedChannelOptions { SingleReader = true });
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _writing = new(1, 1);
    private volatile IReaderTransport? _transport;
    private Task? _run;

    public ReaderSession(Func<IReaderTransport> transportFactory, ReaderSessionOptions options, IRawCaptureSink capture)
    {
        ArgumentNullException.ThrowIfNull(transportFactory);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(capture);
        _transportFactory = transportFactory;
        _options = options;
        _capture = capture;
        DeviceMac = options.KnownDeviceMac;
    }

    /// <summary>The reader's mac: the one configured, else the one its own status reported.</summary>
    public string? DeviceMac { get; private set; }

    /// <summary>Everything the reader said, in order. Completed when the session is disposed.</summary>
    public ChannelReader<ReaderEvent> Events => _events.Reader;

    /// <summary>The connected link's frame size; 0 when it has none or nothing is connected.</summary>
    public int FrameSize => _transport?.FrameSize ?? 0;

    /// <summary>Starts dialling. A second call does nothing.</summary>
    public void Start() => _run ??= Task.Run(() => RunAsync(_stop.Token));

    /// <summary>Writes a command to the reader.</summary>
    /// <exception cref="InvalidOperationException">The link is not up.</exception>
    public async ValueTask SendAsync(ReadOnlyMemory<byte> command, CancellationToken cancellationToken = default)
    {
        var transport = _transport;
        if (transport is null || !transport.IsConnected)
            throw new InvalidOperationException("The reader is not connected.");
        await _writing.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await transport.WriteAsync(command, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writing.Release();
        }
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            IReaderTransport? transport = null;
            string reason;
            try
            {
                transport = _transportFactory();
                await transport.ConnectAsync(cancellationToken).ConfigureAwait(false);
                _transport = transport;
                Publish(new ConnectionEvent { Connected = true, Transport = transport.Description });
                if (_options.RegisterAsOutreachClient)
                    await SendAsync(LocalCommand.RegisterAsOutreachClient.ToArray(), cancellationToken).ConfigureAwait(false);
                reason = await ReadUntilDroppedAsync(transport, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                reason = ex.Message;
            }

            _transport = null;
            if (transport is not null) await transport.DisposeAsync().ConfigureAwait(false);
            if (cancellationToken.IsCancellationRequested) break;
            // Also said when the dial failed, so the operator sees why nothing connects.
            Publish(new ConnectionEvent { Connected = false, Transport = transport?.Description ?? string.Empty, Reason = reason });
            try
            {
                await Task.Delay(_options.ReconnectDelay, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
        _events.Writer.TryComplete();
    }

    /// <summary>Reads until the reader closes the link or stays silent too long; returns why it ended.</summary>
    private async Task<string> ReadUntilDroppedAsync(IReaderTransport transport, CancellationToken cancellationToken)
    {
        var block = new byte[_options.ReadBufferSize];
        var pending = new List<byte>();
        while (true)
        {
            // The wait is raced rather than passed as a token: a socket read on .NET Framework does
            // not stop for a token once it has started. Disposing the transport ends it.
            var read = transport.ReadAsync(block, cancellationToken).AsTask();
            using (var heard = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                if (await Task.WhenAny(read, Task.Delay(_options.HeartbeatTimeout, heard.Token)).ConfigureAwait(false) != read)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    return $"nothing heard for {_options.HeartbeatTimeout.TotalSeconds:0} s";
                }
                // Stops the silence timer, so a busy link does not leave one behind per block.
                heard.Cancel();
            }
            var count = await read.ConfigureAwait(false);
            if (count == 0) return "the reader closed the connection";

            var receivedUtc = DateTimeOffset.UtcNow;
            _capture.Write(block.AsSpan(0, count));
            pending.AddRange(new ArraySegment<byte>(block, 0, count));
            var used = Decode(pending.ToArray(), receivedUtc);
            pending.RemoveRange(0, used);
        }
    }

    /// <summary>Publishes every whole message at the start of the bytes; returns how many bytes were used.</summary>
    private int Decode(byte[] bytes, DateTimeOffset receivedUtc)
    {
        var used = 0;
        while (used < bytes.Length)
        {
            var rest = bytes.AsSpan(used);
            var scan = LocalMessageScanner.Scan(rest);
            if (scan.Status == LocalScanStatus.NeedMoreData) break;
            var message = rest[..scan.Length];
            if (scan.Status == LocalScanStatus.Discard)
                Malformed(message, "not a line or a frame", receivedUtc);
            else if (scan.Status == LocalScanStatus.Message)
                switch (scan.Kind)
                {
                    case LocalMessageKind.TextLine: HandleLine(message, receivedUtc); break;
                    case LocalMessageKind.ChipReadFrame: HandleChipFrame(message, receivedUtc); break;
                    default: HandleStatusFrame(message, receivedUtc); break;
                }
            used += scan.Length;
        }
        return used;
    }

    private void HandleChipFrame(ReadOnlySpan<byte> frame, DateTimeOffset receivedUtc)
    {
        var status = ChipReadDecoder.TryDecode(frame, out var chip);
        if (status != ChipReadStatus.Ok)
        {
            Malformed(frame, $"chip read frame: {status}", receivedUtc);
            return;
        }
        var read = new LocalChipRead
        {
            RecordNo = chip.RecordNo,
            ChipCode = chip.FormatChipCode(),
            Seconds = chip.Seconds,
            Milliseconds = chip.Milliseconds,
            Loop = chip.AntennaNo,
            LogId = chip.RecordNo,
            WakeCountOrFlag = chip.CodeKind == ChipCodeKind.Uhf ? 1 : 0,
            SourceMac = chip.FormatDeviceMac(),
        };
        Publish(new ChipReadEvent { Read = read, DeviceMac = read.SourceMac, ReceivedUtc = receivedUtc });
    }

    private void HandleStatusFrame(ReadOnlySpan<byte> frame, DateTimeOffset receivedUtc)
    {
        var result = DeviceStatusDecoder.TryDecode(frame, out var status);
        if (result != DeviceStatusDecodeStatus.Ok || status is null)
        {
            Malformed(frame, $"status frame: {result}", receivedUtc);
            return;
        }
        var mac = status.FormatDeviceMac();
        DeviceMac ??= mac;
        Publish(new DeviceStatusEvent { Status = status, DeviceMac = mac, ReceivedUtc = receivedUtc });
    }

    private void HandleLine(ReadOnlySpan<byte> line, DateTimeOffset receivedUtc)
    {
        // A line a box tagged with its mac is that box's; an untagged one is the reader's own.
        string? mac = DeviceMac;
        string? tag = null;
        if (DongleTaggedLine.TrySplit(line, out var key, out var tagText, out var payload))
        {
            line = payload;
            if (key.Length > 0)
            {
                mac = key;
                tag = tagText;
            }
        }
        var text = line;
        while (!text.IsEmpty && text[^1] is (byte)'\r' or (byte)'\n' or 0) text = text[..^1];
        if (text.IsEmpty
            || DongleTaggedLine.IsDongleBanner(text)
            || LocalStatusParser.IsConnectedLine(text)
            || LocalStatusParser.IsDeviceMacLine(text))
            return;

        ReaderEvent? observed = null;
        if (LocalChipReadParser.TryParse(text, out var read) == LocalChipReadStatus.Ok)
            observed = new ChipReadEvent { Read = read, DeviceMac = tag is null ? read.SourceMac ?? mac : mac };
        else if (LocalResponseParser.TryParseReadingStatus(text, out var reading))
            observed = new ReadingStatusEvent { Status = reading, DeviceMac = mac };
        else if (LocalStatusParser.TryParseBattery(text, out var percent))
            observed = new BatteryEvent { Percent = percent, DeviceMac = mac };
        else if (LocalStatusParser.TryParseReaderMode(text, out var mode))
            observed = new ReaderModeEvent { Mode = mode, DeviceMac = mac };
        else if (LocalStatusParser.TryParseRelay(text, out var relay))
            observed = new RelayStatusEvent { Status = relay, DeviceMac = mac };
        else if (LocalSettingsParser.TryParseSetting(text, out var code, out var value))
            observed = new BoxSettingEvent { Code = code, Value = value, DeviceMac = mac };
        else if (LocalResponseParser.TryParseTime(text, out var rtcTime))
            observed = new RtcTimeEvent { RtcTime = rtcTime, DeviceMac = mac };

        if (observed is null)
            Malformed(line, "line not understood", receivedUtc);
        else
            Publish(observed with { DeviceTag = tag, ReceivedUtc = receivedUtc });
    }

    private void Malformed(ReadOnlySpan<byte> bytes, string reason, DateTimeOffset receivedUtc) =>
        Publish(new MalformedEvent { Bytes = bytes.ToArray(), Reason = reason, DeviceMac = DeviceMac, ReceivedUtc = receivedUtc });

    private void Publish(ReaderEvent observed) => _events.Writer.TryWrite(observed);

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        // Closing the link ends a read that is waiting on it.
        if (_transport is { } transport) await transport.DisposeAsync().ConfigureAwait(false);
        if (_run is not null) await _run.ConfigureAwait(false);
        _events.Writer.TryComplete();
        _stop.Dispose();
        _writing.Dispose();
    }
}
