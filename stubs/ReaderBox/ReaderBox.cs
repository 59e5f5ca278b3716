// Stand-in for a reader box (see Program.cs): its state, its TCP server and its side of the protocol.
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

/// <summary>What the box is started with.</summary>
public sealed record BoxOptions(
    IPAddress Address, int Port, string Mac, IReadOnlyList<string> Reads, TimeSpan? Every,
    IReadOnlyList<string> Chips, TimeSpan Heartbeat, string Model, char Mode, IPAddress Broadcast, bool Frames, bool Idle)
{
    public static BoxOptions Parse(string[] args)
    {
        string Value(string name, string fallback)
        {
            var at = Array.IndexOf(args, name);
            return at >= 0 && at + 1 < args.Length ? args[at + 1] : fallback;
        }
        static string[] List(string text) => text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var address = IPAddress.Parse(Value("--address", "127.0.0.1"));
        // The mac defaults to one made from the address, so two boxes differ.
        var bytes = address.GetAddressBytes();
        var mac = Value("--mac", $"0004A3{bytes[1]:X2}{bytes[2]:X2}{bytes[3]:X2}").ToUpperInvariant();
        var every = Value("--every", "");
        return new BoxOptions(
            address,
            int.Parse(Value("--port", "23"), CultureInfo.InvariantCulture),
            mac,
            List(Value("--reads", "")),
            every.Length > 0 ? TimeSpan.FromSeconds(double.Parse(every, CultureInfo.InvariantCulture)) : null,
            List(Value("--chips", "2001")),
            TimeSpan.FromSeconds(double.Parse(Value("--heartbeat", "5"), CultureInfo.InvariantCulture)),
            // An Ultra box reads UHF chips, so it reports mode U.
            Value("--model", "Ultra"), Value("--mode", "U")[0], IPAddress.Parse(Value("--broadcast", "127.255.255.255")),
            args.Contains("--frames"), args.Contains("--idle"));
    }
}

/// <summary>One read the box logged.</summary>
public sealed record HeldRead(uint RecordNo, string Chip, uint Seconds, ushort Milliseconds);

public sealed class ReaderBox
{
    private static readonly DateTime Epoch = new(1980, 1, 1);
    private readonly BoxOptions _options;
    private readonly object _gate = new();
    private readonly List<HeldRead> _log = [];
    private readonly List<Link> _links = [];
    /// <summary>Settings the box reports ('U'), by code; direct writes wait in _pending for a commit.</summary>
    private readonly SortedDictionary<byte, string> _settings = new() { [33] = "1", [46] = "0", [31] = "5", [35] = "0", [37] = "1" };
    private readonly Dictionary<byte, string> _pending = [];
    private TimeSpan _clockOffset;
    private bool _reading;
    private bool _hex;
    private int _battery = 87;

    public int Battery => _battery;

    public ReaderBox(BoxOptions options)
    {
        _options = options;
        _reading = !options.Idle;
        foreach (var chip in options.Reads) Log(chip);
    }

    private string Name => $"{_options.Address}:{_options.Port}";
    private string Key => _options.Mac[^6..];
    private DateTime Clock => DateTime.Now + _clockOffset;

    private void Say(string what) => Console.WriteLine($"{Name} {what}");

    public async Task RunAsync(CancellationToken stop)
    {
        var listener = new TcpListener(_options.Address, _options.Port);
        listener.Start();
        Say($"listening as box {_options.Mac}");
        _ = HeartbeatAsync(stop);
        if (_options.Every is { } every) _ = ReadEveryAsync(every, stop);
        try
        {
            while (!stop.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(stop);
                _ = ServeAsync(client, stop);
            }
        }
        catch (OperationCanceledException) { }
        finally { listener.Stop(); }
    }

    private HeldRead Log(string chip)
    {
        lock (_gate)
        {
            var now = Clock;
            var read = new HeldRead((uint)_log.Count + 1, chip, (uint)(now - Epoch).TotalSeconds, (ushort)now.Millisecond);
            _log.Add(read);
            return read;
        }
    }

    private async Task ReadEveryAsync(TimeSpan every, CancellationToken stop)
    {
        for (var i = 0; !stop.IsCancellationRequested; i++)
        {
            await Task.Delay(every, stop).ConfigureAwait(false);
            if (!_reading) continue;
            var read = Log(_options.Chips[i % _options.Chips.Count]);
            foreach (var link in Links()) await link.SendAsync(ReadLine(read, rewind: false));
        }
    }

    private async Task HeartbeatAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            foreach (var link in Links()) await SendStatusAsync(link);
            await Task.Delay(_options.Heartbeat, stop).ConfigureAwait(false);
        }
    }

    private Link[] Links() { lock (_gate) return [.. _links]; }

    private async Task SendStatusAsync(Link link)
    {
        await link.SendAsync(StatusFrame());
        await link.SendAsync(Tagged($"R={_options.Mode}"));
        await link.SendAsync(Tagged($"V={_battery}"));
    }

    private async Task ServeAsync(TcpClient client, CancellationToken stop)
    {
        using var _ = client;
        var link = new Link(client.GetStream());
        lock (_gate) _links.Add(link);
        Say($"connected from {client.Client.RemoteEndPoint}");
        try
        {
            await SendStatusAsync(link);
            // Whatever was read since the last acknowledgement goes out at once.
            foreach (var read in Unacknowledged()) await link.SendAsync(ReadLine(read, rewind: false));
            var buffer = new List<byte>();
            var block = new byte[4096];
            while (!stop.IsCancellationRequested)
            {
                var count = await link.Stream.ReadAsync(block, stop);
                if (count == 0) break;
                buffer.AddRange(block.AsSpan(0, count).ToArray());
                int used;
                while ((used = await TakeCommandAsync(link, buffer.ToArray())) > 0) buffer.RemoveRange(0, used);
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or SocketException) { }
        finally
        {
            lock (_gate) _links.Remove(link);
            link.CancelRewind();
            Say("disconnected");
        }
    }

    private uint _acknowledged;

    private HeldRead[] Unacknowledged() { lock (_gate) return [.. _log.Where(r => r.RecordNo > _acknowledged)]; }

    /// <summary>Acts on one whole command at the start of the bytes; returns its length, or 0 when more is needed.</summary>
    private async Task<int> TakeCommandAsync(Link link, byte[] bytes)
    {
        if (bytes.Length == 0) return 0;
        var start = 0;
        var forMe = true;
        // "tag|command\n": a tag is a mac, a six-digit key or "*" for every box.
        var bar = Array.IndexOf(bytes, (byte)'|', 0, Math.Min(bytes.Length, 24));
        var tag = "";
        if (bar > 0 && bytes.Take(bar).All(b => b == '*' || b == ':' || b == '-' || Uri.IsHexDigit((char)b)))
        {
            tag = Encoding.ASCII.GetString(bytes, 0, bar).Replace(":", "").Replace("-", "");
            if (tag.Length is not (1 or 6 or 12) || tag.Length == 1 && tag != "*") tag = "";
        }
        if (tag.Length > 0)
        {
            forMe = tag == "*" || tag.EndsWith(Key, StringComparison.OrdinalIgnoreCase);
            start = bar + 1;
        }
        var length = CommandLength(bytes.AsSpan(start));
        if (length == 0) return 0;
        var end = start + length;
        if (start > 0)
        {
            if (end >= bytes.Length) return 0;
            if (bytes[end] == '\n') end++;
        }
        if (forMe) await ActAsync(link, bytes.AsSpan(start, length).ToArray());
        return end;
    }

    /// <summary>How long the command at the start is, 0 when it is not all here, 1 for a stray byte.</summary>
    private static int CommandLength(ReadOnlySpan<byte> bytes)
    {
        if (bytes.IsEmpty) return 0;
        switch (bytes[0])
        {
            case (byte)'t': return bytes.Length >= 21 ? 21 : 0;
            case (byte)'\t': return bytes.Length >= 2 ? 2 : 0;
            case (byte)'6' or (byte)'8':
                var first = bytes.IndexOf((byte)'\r');
                if (first < 0) return 0;
                var second = bytes[(first + 1)..].IndexOf((byte)'\r');
                return second < 0 ? 0 : first + second + 2;
            case (byte)'u' or (byte)'P' or (byte)'O':
                // 'u' has a code byte before its payload, which may itself be CR or LF.
                var from = bytes[0] == 'u' ? 2 : 1;
                if (bytes.Length <= from) return 0;
                var crlf = bytes[from..].IndexOf("\r\n"u8);
                return crlf < 0 ? 0 : from + crlf + 2;
            case 0x03:
                if (bytes.Length < 3) return 0;
                var total = bytes[1] << 8 | bytes[2];
                // The registration is ETX 00 00 ETX CR LF.
                if (total < 6) total = 6;
                return bytes.Length >= total ? total : 0;
            default: return 1;
        }
    }

    private async Task ActAsync(Link link, byte[] command)
    {
        var text = Encoding.ASCII.GetString(command);
        switch ((char)command[0])
        {
            case 'R': _reading = true; Say("start reading"); break;
            case 'S': _reading = false; Say("stop reading"); break;
            case '?':
                Say("reading status asked");
                await link.SendAsync(Tagged($"S={(_reading ? 1 : 0)}1"));
                break;
            case 'r':
                Say("clock asked");
                await link.SendAsync(Tagged(Clock.ToString("HH:mm:ss dd-MM-yyyy", CultureInfo.InvariantCulture)));
                break;
            case 't':
                var set = DateTime.ParseExact(text[2..], "HH:mm:ss dd-MM-yyyy", CultureInfo.InvariantCulture);
                _clockOffset = set - DateTime.Now;
                Say($"clock set to {set:yyyy-MM-dd HH:mm:ss}");
                break;
            case 'U':
                Say("settings asked");
                foreach (var (code, value) in Settings())
                    await link.SendAsync(Tagged(Encoding.Latin1.GetString([(byte)'U', code]) + value));
                break;
            case 'u':
                SetDirect(command[1], text[2..^2]);
                break;
            case 'P': Say($"frame size {text[1..^2]}"); break;
            case 'O': _acknowledged = uint.Parse(text[2..^2], CultureInfo.InvariantCulture); Say($"acknowledged up to {_acknowledged}"); break;
            case '\t': _hex = command[1] == '1'; Say($"chip codes in {(_hex ? "hex" : "decimal")}"); break;
            case '6' or '8':
                var bounds = text[1..].Split('\r');
                var from = uint.Parse(bounds[0], CultureInfo.InvariantCulture);
                var to = uint.Parse(bounds[1], CultureInfo.InvariantCulture);
                var byTime = command[0] == '8';
                Say($"rewind by {(byTime ? "time" : "record")} from {from} to {(to == 0 ? "the end" : to)}");
                HeldRead[] reads;
                lock (_gate)
                    reads = [.. _log.Where(r => (byTime ? r.Seconds : r.RecordNo) is var at && at >= from && (to == 0 || at <= to))];
                link.Rewind(reads.Select(r => ReadLine(r, rewind: true)));
                break;
            case '9': link.CancelRewind(); Say("stop rewind"); break;
            case '\x03':
                if (command.Length == 6) Say("registered as a client");
                else SetBlock(command[3..^3]);
                break;
            case '\r' or '\n': break;
            default: Say($"unknown byte 0x{command[0]:X2}"); break;
        }
    }

    private KeyValuePair<byte, string>[] Settings() { lock (_gate) return [.. _settings]; }

    private void SetDirect(byte code, string value)
    {
        lock (_gate)
        {
            if (code == 0xFF)
            {
                foreach (var (pendingCode, pendingValue) in _pending) _settings[pendingCode] = pendingValue;
                Say($"settings committed ({_pending.Count})");
                _pending.Clear();
            }
            else if (code == 0x2D) Say("network settings applied");
            // The buzzer a relay master forwards acts at once.
            else if (code == 33) { _settings[33] = value; Say($"beeper {(value == "1" ? "on" : "off")}"); }
            else { _pending[code] = value; Say($"setting {code} = {value} (direct, until committed)"); }
        }
    }

    /// <summary>The commands of a settings block: a code, then one value byte, two for 24, 25 and 30, none for 82 and 83.</summary>
    private void SetBlock(ReadOnlySpan<byte> commands)
    {
        while (!commands.IsEmpty)
        {
            var code = commands[0];
            if (code is 82 or 83) { _reading = code == 82; Say(_reading ? "start reading" : "stop reading"); commands = commands[1..]; continue; }
            var width = code is 24 or 25 or 30 ? 2 : 1;
            if (commands.Length < 1 + width) break;
            var value = width == 2 ? BinaryPrimitives.ReadUInt16BigEndian(commands[1..]) : commands[1];
            lock (_gate) _settings[code] = value.ToString(CultureInfo.InvariantCulture);
            Say(code == 33 ? $"beeper {(value != 0 ? "on" : "off")}" : $"setting {code} = {value} (settings block)");
            commands = commands[(1 + width)..];
        }
    }

    private byte[] Tagged(string line) => Encoding.Latin1.GetBytes($"{_options.Mac}|{line}\r\n");

    /// <summary>recordNo,chip,seconds,ms,loop,rssi,rewind,wake,battery,source mac,0,log id (the record number);
    /// with --frames, a chip-read frame instead.</summary>
    private byte[] ReadLine(HeldRead read, bool rewind)
    {
        if (_options.Frames) return ChipFrame(read);
        var chip = _hex && ulong.TryParse(read.Chip, out var number) ? number.ToString("X", CultureInfo.InvariantCulture) : read.Chip;
        return Tagged(FormattableString.Invariant(
            $"{read.RecordNo},{chip},{read.Seconds},{read.Milliseconds},1,-60,{(rewind ? 1 : 0)},0,{_battery},0000000000{Key},0,{read.RecordNo}"));
    }

    /// <summary>The 31-byte UHF chip-read frame: STX, 28, reader, record, code, seconds, ms, mac, channel,
    /// reader time, antenna, ETX.</summary>
    private byte[] ChipFrame(HeldRead read)
    {
        var frame = new byte[31];
        frame[0] = 2;
        frame[1] = 28;
        frame[2] = 1;
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(3), read.RecordNo);
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(7), uint.Parse(read.Chip, CultureInfo.InvariantCulture));
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(11), read.Seconds);
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(15), read.Milliseconds);
        Convert.FromHexString(Key).CopyTo(frame, 17);
        frame[20] = 1;
        BinaryPrimitives.WriteUInt64BigEndian(frame.AsSpan(21), read.Seconds);
        frame[29] = 1;
        frame[30] = 3;
        return frame;
    }

    /// <summary>The 66-byte device status frame: ETX, 66, the fields, ETX CR LF.</summary>
    private byte[] StatusFrame()
    {
        var frame = new byte[66];
        frame[0] = 3;
        frame[1] = 66;
        lock (_gate) frame[18] = byte.Parse(_settings[33], CultureInfo.InvariantCulture) == 0 ? (byte)0 : (byte)1;
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(39), (uint)(Clock - Epoch).TotalSeconds);
        BinaryPrimitives.WriteInt16LittleEndian(frame.AsSpan(43), (short)_battery);
        frame[45] = 1; // battery type: a percentage, not volts
        frame[46] = _reading ? (byte)1 : (byte)0;
        _options.Address.GetAddressBytes().CopyTo(frame, 48);
        Convert.FromHexString(Key).CopyTo(frame, 52);
        frame[63] = 3;
        frame[64] = (byte)'\r';
        frame[65] = (byte)'\n';
        return frame;
    }

    /// <summary>One client's connection.</summary>
    private sealed class Link(NetworkStream stream)
    {
        private readonly SemaphoreSlim _writing = new(1, 1);
        private CancellationTokenSource? _rewind;
        public NetworkStream Stream { get; } = stream;

        public async Task SendAsync(byte[] bytes)
        {
            await _writing.WaitAsync();
            try { await Stream.WriteAsync(bytes); }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
            finally { _writing.Release(); }
        }

        /// <summary>Sends the lines one by one, so a stop can come between them.</summary>
        public void Rewind(IEnumerable<byte[]> lines)
        {
            CancelRewind();
            var rewind = _rewind = new CancellationTokenSource();
            _ = Task.Run(async () =>
            {
                foreach (var line in lines)
                {
                    if (rewind.IsCancellationRequested) return;
                    await SendAsync(line);
                    await Task.Delay(20);
                }
            });
        }

        public void CancelRewind() => _rewind?.Cancel();
    }
}
