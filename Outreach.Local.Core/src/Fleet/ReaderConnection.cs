using System.Collections.Concurrent;
using System.Collections.Generic;
using Outreach.Local.Core.Capture;
using Outreach.Local.Core.Export;
using Outreach.Local.Core.Storage;
using Outreach.Local.Core.Transport;
using Outreach.Protocol.Local;

namespace Outreach.Local.Core.Fleet;

/// <summary>
/// One open connection to one reader.
///
/// This is the seam that was missing when a second reader turned out to need a
/// beeper. The console owned <c>ReaderSession</c> outright, drained it with its own
/// loop, wrote commands to it from the keyboard thread, and the spool listened to
/// whatever session happened to be believed. A per-reader command like the test
/// beep has nowhere to go in that shape: there is one implicit reader, so the
/// command is bound to nothing.
///
/// Here a connection is a value the fleet holds per slot. Its drain loop stamps
/// every record with this slot's number and the timing point on this slot's table,
/// and writes into a queue that the console's recording loop drains. Commands bind
/// to a slot and travel through its own session, so sending a beep to reader 3
/// cannot reach reader 1.
/// </summary>
public sealed class ReaderConnection : IAsyncDisposable
{
    /// <summary>
    /// Fixed data-link frame size told to boxes reached through the serial dongle,
    /// whose link does not negotiate one.
    /// </summary>
    private const int DongleFrameSize = 244;
    /// <summary>
    /// This holds the path the capture writer settled on, which may differ from the one Open asked
    /// for.
    /// </summary>
    public string CapturePath { get; private init; } = string.Empty;

    private static readonly TimeSpan AcknowledgeInterval = TimeSpan.FromMilliseconds(100);

    private readonly SqliteReadStore _store;
    private readonly RawCaptureWriter _capture;
    private readonly ReaderSession _session;
    private readonly ConcurrentQueue<ReadRow> _rows;
    private readonly int _slotNumber;
    private string? _timingPoint;
    private CancellationTokenSource _cancellation = new();
    private Task? _drain;
    private Task? _acking;
    private readonly ConcurrentDictionary<string, BoxStatus> _boxes =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The boxes the operator has switched off for this event, keyed by device key.
    /// Kept apart from <see cref="_boxes"/> rather than inside <see cref="BoxStatus"/>:
    /// BoxStatus is a record the drain loop replaces wholesale with `with` on every
    /// heartbeat, so a flag stored there would be wiped the next time anything from
    /// that box happened to arrive.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _switchedOff = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, ReadAcknowledger> _acks =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>The settings each box has reported on this connection, keyed by device key and setting code.</summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<byte, string>> _settings =
        new(StringComparer.OrdinalIgnoreCase);
    private ConnectionStatus _status;
    private long _received;
    private long _stored;
    private long _repeated;
    private long _malformed;
    /// <summary>
    /// True when the reader is reached directly over Bluetooth rather than through a
    /// serial dongle. A dongle is a single link to the reader, so its frame size is
    /// settled once; a Bluetooth reader can be a box of its own, so every box has to
    /// have been told what its link carries. The two cases are not the same loop.
    /// </summary>
    private bool _directBluetooth;
    private int _steppedOver;
    private ChipCodeBase? _codeBase;

    private ReaderConnection(
        int slotNumber,
        string? timingPoint,
        SqliteReadStore store,
        RawCaptureWriter capture,
        ReaderSession session,
        ConcurrentQueue<ReadRow> rows)
    {
        _slotNumber = slotNumber;
        _timingPoint = timingPoint;
        _store = store;
        _capture = capture;
        _session = session;
        _rows = rows;
        _status = new ConnectionStatus { SlotNumber = slotNumber, DeviceMac = session.DeviceMac };
    }

    /// <summary>
    /// This affects only rows enqueued afterwards, and only for boxes with no point of their own.
    /// </summary>
    public void SetTimingPoint(string? timingPoint) => _timingPoint = timingPoint;

    /// <summary>
    /// Volatile reads pair with the write in Update, so other threads see a whole status record.
    /// </summary>
    public ConnectionStatus Status => Volatile.Read(ref _status);

    /// <summary>How many reads were skipped over rather than received.</summary>
    public int SteppedOverReads => _steppedOver;

    public IReadOnlyList<BoxStatus> Boxes
    {
        get
        {
            var snapshot = new List<BoxStatus>();
            // The caller gets a copy ordered by mac, so later box updates do not change a list
            // already handed out.
            snapshot.AddRange(_boxes.Values.OrderBy(b => b.DeviceMac, StringComparer.OrdinalIgnoreCase));
            return snapshot;
        }
    }

    /// <summary>
    /// Opens the session for one slot, without connecting.
    ///
    /// The transport is inferred from what the operator typed: an IP address opens a
    /// network session, anything else is taken to name a serial port. That keeps the
    /// existing "type a port name" workflow exactly as it was, and the console's
    /// network path is this same method rather than a second construction.
    /// </summary>
    public static ReaderConnection Open(
        ReaderSlot slot,
        SqliteReadStore store,
        string captureDirectory,
        ConcurrentQueue<ReadRow> rows,
        Func<IReaderTransport>? transportFactory = null,
        IEnumerable<string>? switchedOffBoxes = null)
    {
        ArgumentNullException.ThrowIfNull(slot);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(rows);
        if (!slot.IsConfigured)
        {
            throw new ArgumentException($"Slot {slot.Number} has no address.", nameof(slot));
        }

        Directory.CreateDirectory(captureDirectory);

        // One capture per connection. A fleet with a shared capture could not tell,
        // afterwards, which reader a given group of bytes came from - and that is the
        // exact question a mixed-reader investigation asks.
        var keySafe = slot.DeviceKey ?? slot.Address.Replace('.', '-').Replace('/', '-');
        var capturePath = Path.Combine(
            captureDirectory, $"{keySafe}-{DateTime.Now:yyyyMMdd-HHmmss}{RawCaptureWriter.PlainExtension}");
        var capture = new RawCaptureWriter(capturePath);
        // What the writer actually settled on, not what was asked for.
        capturePath = capture.Path;

        // The serial check wins, and Bluetooth is tried only when the address is not a port name.
        // Anything else goes to TCP port 23. A supplied transport factory replaces only the
        // transport: these two flags still choose the session options and whether direct-Bluetooth
        // acknowledging applies.
        var isSerial = SerialTransports.LooksLikePortName(slot.Address);
        var isBluetooth = !isSerial && BleTransports.LooksLikeAddress(slot.Address);
        var session = new ReaderSession(
            transportFactory ?? (isSerial
                ? () => SerialTransports.Open(slot.Address)
                : isBluetooth
                    ? () => BleTransports.Open(slot.Address)
                    : () => new TcpReaderTransport(slot.Address, ReaderEndpoints.DataPort)),
            new ReaderSessionOptions
            {
                KnownDeviceMac = slot.DeviceKey,
                RegisterAsOutreachClient = !isSerial && !isBluetooth,
            },
            capture);

        // Private fields can be set in an object initializer because the initializer runs inside
        // the class.
        var connection = new ReaderConnection(slot.Number, slot.TimingPoint, store, capture, session, rows)
        {
            CapturePath = capturePath,
            _directBluetooth = isBluetooth,
        };
        // Applied before the drain loop starts, so a box switched off in the window
        // between opening and connecting cannot sneak past.
        foreach (var mac in switchedOffBoxes ?? [])
        {
            connection._switchedOff[mac] = true;
        }
        // Both loops share one cancellation token, which only DisposeAsync cancels.
        session.Start();
        connection._drain = Task.Run(() => connection.DrainAsync(connection._cancellation.Token));
        connection._acking = Task.Run(() => connection.AcknowledgeAsync(connection._cancellation.Token));
        return connection;
    }

    /// <summary>Sends a command to this reader only, addressed to all its boxes.</summary>
    public ValueTask SendAsync(
        ReadOnlyMemory<byte> command, CancellationToken cancellationToken = default) =>
        _session.SendAsync(command, cancellationToken);

    public void SetChipCodeBase(ChipCodeBase codeBase) => _codeBase = codeBase;

    /// <summary>
    /// Whether a box attaches to the cabin rather than being timed itself, which is
    /// what decides how commands reach it. Exposed so every place that sends a command
    /// draws the line in the same place: until now only sending asked, and a second box
    /// on the serial dongle - a Mini, say - was both counted as its own box by the wait
    /// for every heartbeat and sent commands through the wrong link.
    /// </summary>
    public bool IsRelaySlave(string deviceMac) =>
        _boxes.TryGetValue(deviceMac, out var box) && box.RelayRole == RelayRole.Slave;

    /// <summary>
    /// Sends a command to one box, reaching it through whichever box it is actually
    /// physically attached to.
    ///
    /// A Pegasus mini can hang off a Mini's cable rather than having its own Bluetooth
    /// link, which is what Mini-PA-1029 showed: 1030 took the time updates because
    /// 1029 could not reach 1030 at all. Sending to a box whose own link carries the
    /// command goes to that link; sending to one reached only through another box goes
    /// to that box, addressed by its name.
    ///
    /// A box no heartbeat has named falls back to broadcasting, which is what the
    /// console did for everything before boxes were tracked and is still right for a
    /// single-box event.
    /// </summary>
    public ValueTask SendToBoxAsync(
        string deviceMac, ReadOnlyMemory<byte> command, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceMac);

        // A box caught by the second rule in IsReachedOnlyThroughAnotherBox is not a slave. Every
        // command to it ends in the exception below.
        if (_boxes.TryGetValue(deviceMac, out var box) && IsReachedOnlyThroughAnotherBox(box))
        {
            // A Pegasus hung off a Mini's cable has no link of its own, but it is still
            // a box with its own settings, and the cabin forwards three things to it:
            // start, stop and the buzzer. Pegasus-4226 established this with its start
            // button and then a stop - both worked - and Mini-PA-1029 used it for the
            // buzzer. Until now every other command was refused outright.
            if (box.RelayRole == RelayRole.Slave && ReaderCommands.IsRelaySlaveCommand(command.Span))
            {
                // A slave is addressed by its mac, not its tag, because the master forwards by
                // name.
                return _session.SendAsync(Address(box.DeviceMac, command), cancellationToken);
            }
            throw new InvalidOperationException(
                $"box {box.DeviceMac} is a relay slave, and only start, stop, the buzzer and a rewind by time reach it through its master");
        }

        // A box with no known tag, or none at all, is reached by broadcast, which in turn goes out
        // bare or under "*".
        if (!_boxes.TryGetValue(deviceMac, out var target) || target.Tag is null)
        {
            return SendToEveryBoxAsync(command, cancellationToken);
        }
        return _session.SendAsync(Address(target.Tag, command), cancellationToken);
    }

    /// <summary>The settings a box has reported on this connection, by setting code.</summary>
    public IReadOnlyDictionary<byte, string> SettingsFor(string? deviceMac) =>
        _settings.TryGetValue(deviceMac ?? string.Empty, out var settings)
            ? settings
            : new Dictionary<byte, string>();

    /// <summary>A box reached only through another is one neither the operator nor this
    /// software switched on, so a command it did not name must not reach it.</summary>
    private bool IsReachedOnlyThroughAnotherBox(BoxStatus box)
    {
        if (box.RelayRole == RelayRole.Slave)
        {
            return true;
        }

        // A Grand Master being timed over Bluetooth may not have heard its own
        // identity yet, which leaves the console naming the readers before their
        // boxes. An unaddressed command then used to go out to every box on the
        // link - including one that was only in the operator's command line.
        if (box.Tag is null
            && Status.DeviceMac is not null
            && !string.Equals(box.DeviceMac, Status.DeviceMac, StringComparison.OrdinalIgnoreCase))
        {
            // This is true only while no box on the connection has a tag at all.
            return !_boxes.Values.Any(b => b.Tag is not null);
        }

        return false;
    }

    /// <summary>
    /// Sends a command to every box on this reader, however many there are.
    ///
    /// Every unaddressed command on a link with a Mini-PA hung off it used to go out
    /// bare, and a Mini solicits everything it is told, so the reader's reply reached
    /// the console twice when the dongle and the Bluetooth link were both plugged in -
    /// which is what made `ack` need saying twice. Nothing was addressed because the
    /// console did not know the name until a box had been heard, and at startup it has
    /// not heard one until it has sent something. An unaddressed command now goes out
    /// under each box's name, to whichever of its links that box is heard on.
    /// </summary>
    public ValueTask SendToEveryBoxAsync(
        ReadOnlyMemory<byte> command, CancellationToken cancellationToken = default)
    {
        if (!_boxes.Values.Any(b => b.Tag is not null))
        {
            // Until some box has a tag, the command goes out unframed, exactly as given.
            return _session.SendAsync(command, cancellationToken);
        }
        // "*" addresses every box on the link at once.
        return _session.SendAsync(Address("*", command), cancellationToken);
    }

    /// <summary>
    /// The frame is the tag, then "|", then the command, then a newline. Tag "A1" with a 3-byte
    /// command gives 2 + 1 + 3 + 1 = 7 bytes. ASCII encoding turns any non-ASCII character in the
    /// tag into '?'.
    /// </summary>
    private static byte[] Address(string tag, ReadOnlyMemory<byte> command)
    {
        var prefix = System.Text.Encoding.ASCII.GetBytes(tag + "|");
        var framed = new byte[prefix.Length + command.Length + 1];
        prefix.CopyTo(framed, 0);
        command.Span.CopyTo(framed.AsSpan(prefix.Length));
        framed[^1] = (byte)'\n';
        return framed;
    }

    /// <summary>
    /// The gaps this reader's store has recorded against its own frame counter.
    ///
    /// This is the per-reader gap view the operator asked for, and it means something
    /// this software could not mean before GMINI grew a counter: each box numbers its
    /// own records, so a missing number here is a real missing read on that box. The
    /// console's `gaps` command summed this across every reader, which had stopped
    /// meaning anything once counters became per box.
    /// </summary>
    public IReadOnlyList<long> FindGaps(string? deviceMac = null)
    {
        // This defaults to the connection's own mac. With no mac known yet, there are no gaps to
        // report.
        var mac = deviceMac ?? Status.DeviceMac;
        if (mac is null)
        {
            return Array.Empty<long>();
        }

        var missing = new List<long>();
        foreach (var gap in _store.FindGaps(mac))
        {
            // Each gap is inclusive at both ends: a gap from 5 to 7 yields 5, 6 and 7. One wide
            // gap therefore yields one entry per missing record.
            for (var record = gap.FirstMissing; record <= gap.LastMissing; record++)
            {
                missing.Add(record);
            }
        }
        return missing;
    }

    private async Task DrainAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (await _session.Events.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
            while (_session.Events.TryRead(out var observed))
            {
                Handle(observed);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// The change is applied to a new box as well as an existing one, so the first event from a box
    /// already carries its update. A new box takes its timing point from the store's current
    /// binding and its enabled flag from the switched-off set. ConcurrentDictionary may run these
    /// delegates more than once when threads race, so a change must do nothing beyond building the
    /// new record.
    /// </summary>
    private BoxStatus TrackBox(string deviceMac, Func<BoxStatus, BoxStatus> change) =>
        _boxes.AddOrUpdate(
            deviceMac,
            mac => change(new BoxStatus
            {
                DeviceMac = mac,
                TimingPoint = _store.GetCurrentBinding(mac),
                Enabled = !_switchedOff.ContainsKey(mac),
            }),
            (_, existing) => change(existing));

    /// <summary>
    /// Moves a box to a different timing point while it keeps recording.
    ///
    /// The reads already stored keep whatever point they were recorded under -
    /// ReadRow captures the point in force when each read arrived - so switching a
    /// finished start to a finish box mid-event cannot rewrite history.
    /// </summary>
    public void SetBoxTimingPoint(string deviceMac, string? timingPoint)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceMac);
        // Setting a point for a box not yet heard creates its entry, with that point already in
        // place.
        TrackBox(deviceMac, b => b with { TimingPoint = timingPoint });
    }

    /// <summary>
    /// Switches a box off or back on for the rest of this event.
    ///
    /// Deliberately not Idle(3): the box keeps recording, so nothing is missing when a
    /// gap is reconciled afterwards - see the commentary on <see cref="ReaderCommands.Idle"/>.
    /// A switched-off box keeps being tracked and keeps showing in the box list, marked
    /// disabled, so the operator can see what they did rather than have it vanish.
    /// </summary>
    public void SetBoxEnabled(string deviceMac, bool enabled)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceMac);
        if (enabled)
        {
            // The set changes before the box record does, because the drain loop checks the set,
            // not the record's flag, to decide whether a read is stored.
            _switchedOff.TryRemove(deviceMac, out _);
        }
        else
        {
            _switchedOff[deviceMac] = true;
        }
        TrackBox(deviceMac, b => b with { Enabled = enabled });
    }

    /// <summary>Whether a box is currently taking reads, as opposed to being switched off.</summary>
    public bool IsBoxEnabled(string deviceMac) => !_switchedOff.ContainsKey(deviceMac);

    private void Handle(ReaderEvent observed)
    {
        // A reconnect carries no box identity until the reader is interrogated, so the
        // session's last-known Bluetooth address stands in until an event supplies one.
        if (observed.DeviceMac is not null && Status.DeviceMac != observed.DeviceMac && _boxes.Count <= 1)
        {
            Update(s => s with { DeviceMac = observed.DeviceMac });
        }
        if (observed.DeviceMac is not null && observed.DeviceTag is not null)
        {
            TrackBox(observed.DeviceMac, b =>
                b.Tag == observed.DeviceTag ? b : b with { Tag = observed.DeviceTag });
        }

        switch (observed)
        {
            // This arm must stay ahead of the general read arm below. Switch arms are tried in
            // order, so if it moved after that arm, a switched-off box's reads would be stored and
            // counted like any other.
            case ChipReadEvent read when read.DeviceMac is not null && _switchedOff.ContainsKey(read.DeviceMac):
                // Switched off for this event. Tracked, so the box list shows it as
                // disabled and the operator can see what their switch did, but never
                // stored - that is the whole point of the switch. It is still
                // acknowledged: withholding the ack would make the reader hold this
                // record and every one behind it, and a box switched off between
                // events would then fill the store the next time it was switched on.
                TrackBox(read.DeviceMac, b => b with { LastHeartbeatUtc = read.ReceivedUtc });
                Acknowledge(read.DeviceMac, read.Read, alreadyHeld: true);
                break;

            // A read whose device mac is null matches neither read arm, so it is not stored,
            // counted, enqueued or acknowledged.
            case ChipReadEvent read when read.DeviceMac is not null:
                _received++;
                // The store decides whether a read is new. A false result means the record was
                // already there, and it is acknowledged as already held.
                var inserted = _store.InsertChipRead(read.DeviceMac, read.Read, read.ReceivedUtc, _codeBase);
                Acknowledge(read.DeviceMac, read.Read, alreadyHeld: !inserted);
                if (inserted) _stored++;
                else _repeated++;

                // The updated record is kept so the row below can use this box's own timing point.
                var box = TrackBox(read.DeviceMac, b => b with
                {
                    ReadsReceived = b.ReadsReceived + 1,
                    ReadsStored = b.ReadsStored + (inserted ? 1 : 0),
                    ReadsRepeated = b.ReadsRepeated + (inserted ? 0 : 1),
                    LastReadUtc = read.ReceivedUtc,
                    LastHeartbeatUtc = read.ReceivedUtc,
                });

                // A box's own point wins, and the slot's point is only the fallback. The last
                // argument marks the row as a repeat when the store already had the read.
                _rows.Enqueue(new ReadRow(
                    _slotNumber, read.ReceivedUtc, read.DeviceMac,
                    box.TimingPoint ?? _timingPoint,
                    read.Read.LogId, read.Read.ChipCode, read.Read.ReadTime,
                    read.Read.Rssi, read.Read.Loop, read.Read.IsRewind, !inserted));

                Update(s => s with
                {
                    ReadsReceived = _received,
                    ReadsStored = _stored,
                    ReadsRepeated = _repeated,
                    LastReadUtc = read.ReceivedUtc,
                });
                break;

            // Unlike the guard at the top of Handle, a status report always overwrites the
            // connection-level mac.
            case DeviceStatusEvent status:
                _store.InsertDeviceStatus(status.Status, status.ReceivedUtc);
                Update(s => s with
                {
                    DeviceMac = status.Status.FormatDeviceMac(),
                    IpAddress = status.Status.FormatIpAddress(),
                    BatteryPercent = status.Status.BatteryLevel,
                    BatteryIsVolts = BatteryReading.IsVolts(status.Status.BatteryType),
                    BeeperOn = status.Status.Beeper != 0,
                    RtcTime = status.Status.ClockTime,
                    RtcSeenAt = status.ReceivedUtc,
                    Gps = status.Status.GpsCoordinates,
                    DeviceType = status.Status.DeviceTypeMarker,
                    LastHeartbeatUtc = status.ReceivedUtc,
                });
                {
                    var mac = status.Status.FormatDeviceMac();
                    // A box is created only for a non-empty mac, so a status report without one
                    // never adds a box under an empty key.
                    if (mac is { Length: > 0 })
                    {
                        TrackBox(mac, b => b with
                        {
                            BatteryPercent = status.Status.BatteryLevel,
                            RtcTime = status.Status.ClockTime,
                            RtcSeenAt = status.ReceivedUtc,
                            LastHeartbeatUtc = status.ReceivedUtc,
                        });
                    }
                }
                break;

            case BatteryEvent battery:
                Update(s => s with { BatteryPercent = battery.Percent, LastHeartbeatUtc = battery.ReceivedUtc });
                if (battery.DeviceMac is not null)
                {
                    TrackBox(battery.DeviceMac, b => b with
                    {
                        BatteryPercent = battery.Percent, LastHeartbeatUtc = battery.ReceivedUtc,
                    });
                }
                break;

            case ReaderModeEvent mode:
                Update(s => s with { ReaderMode = mode.Mode, LastHeartbeatUtc = mode.ReceivedUtc });
                if (mode.DeviceMac is not null)
                {
                    TrackBox(mode.DeviceMac, b => b with
                    {
                        ReaderMode = mode.Mode, LastHeartbeatUtc = mode.ReceivedUtc,
                    });
                }
                break;

            case ReadingStatusEvent reading:
                Update(s => s with { Reading = reading.Status.Reading });
                if (reading.DeviceMac is not null)
                {
                    TrackBox(reading.DeviceMac, b => b with
                    {
                        Reading = reading.Status.Reading, LastHeartbeatUtc = reading.ReceivedUtc,
                    });
                }
                break;

            case RelayStatusEvent relay:
                if (relay.DeviceMac is not null)
                {
                    // The reporting box becomes a master and loses any master or signal strength
                    // recorded for it earlier.
                    TrackBox(relay.DeviceMac, b => b with
                    {
                        RelayRole = RelayRole.Master,
                        RelayMaster = null,
                        RelayRssi = null,
                        RelaySlaves = relay.Status.Slaves.Count,
                        RelaySeenUtc = relay.ReceivedUtc,
                        LastHeartbeatUtc = relay.ReceivedUtc,
                    });
                    foreach (var peer in relay.Status.Slaves)
                    {
                        // A slave can be created here before it has been heard on any link. Every
                        // field the cabin left unreported (null, or a mode of Unknown) keeps its
                        // earlier value. The clock time is stamped only when a clock actually came
                        // with the report.
                        TrackBox(peer.DeviceKey, b => b with
                        {
                            RelayRole = RelayRole.Slave,
                            RelayMaster = relay.DeviceMac,
                            RelayRssi = peer.Rssi,
                            RelaySeenUtc = relay.ReceivedUtc,
                            LastHeartbeatUtc = relay.ReceivedUtc,
                            // Everything below is what the cabin reported for this box on
                            // its behalf. The master answers twice over - once as itself and
                            // once on behalf of every box hanging off it - so without this a
                            // box switched off through the cabin would keep showing on until
                            // something with a link of its own heard it.
                            BatteryPercent = peer.BatteryPercent ?? b.BatteryPercent,
                            ReaderMode = peer.Mode != ReaderMode.Unknown
                                ? peer.Mode
                                : b.ReaderMode,
                            Reading = peer.Reading ?? b.Reading,
                            BeeperOn = peer.BeeperOn ?? b.BeeperOn,
                            RtcTime = peer.Clock ?? b.RtcTime,
                            RtcSeenAt = peer.Clock is null
                                ? b.RtcSeenAt : relay.ReceivedUtc,
                        });
                    }
                }
                break;

            case RtcTimeEvent time:
                Update(s => s with { RtcTime = time.RtcTime, RtcSeenAt = time.ReceivedUtc });
                {
                    var mac = time.DeviceMac;
                    if (mac is { Length: > 0 })
                    {
                        TrackBox(mac, b => b with
                        {
                            RtcTime = time.RtcTime,
                            RtcSeenAt = time.ReceivedUtc,
                            LastHeartbeatUtc = time.ReceivedUtc,
                        });
                    }
                }
                break;

            case BoxSettingEvent setting:
                // A setting with no mac is filed under the empty-string key, which is the same
                // bucket SettingsFor(null) reads.
                _settings.GetOrAdd(
                    setting.DeviceMac ?? string.Empty,
                    _ => new ConcurrentDictionary<byte, string>())[setting.Code] = setting.Value;
                break;

            case ConnectionEvent connection:
                if (!connection.Connected)
                {
                    // Whatever was held is no longer held by anybody, so stop saying so.
                    foreach (var acknowledger in _acks.Values)
                    {
                        // Reset acknowledgers stay in the dictionary, so a box that reconnects
                        // keeps the same one.
                        acknowledger.Reset();
                    }
                    // Each box has to be told about its own link, so a box that turns up
                    // on the next connection gets one even though the others were told.
                    _toldFrameSize.Clear();
                    // Settings heard on the old connection may no longer hold.
                    _settings.Clear();
                }
                Update(s => s with
                {
                    Connected = connection.Connected,
                    Transport = connection.Transport,
                    LastMessage = connection.Connected ? "Connected" : $"Disconnected: {connection.Reason}",
                });
                break;

            case MalformedEvent malformed:
                _malformed++;
                Update(s => s with
                {
                    MalformedBlocks = _malformed,
                    LastMessage = $"{malformed.Bytes.Length} bytes not understood: {malformed.Reason}",
                });
                break;
        }
    }

    /// <summary>
    /// The boxes already told what their link carries on this connection. Each box is
    /// told once; a disconnection clears the set so every box is told again.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _toldFrameSize = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Over a dongle where no box has reported a tag, nothing is acknowledged and no frame size is
    /// sent.
    /// </summary>
    private bool NeedsAcknowledging => _directBluetooth || _boxes.Values.Any(b => b.Tag is not null);

    private async Task TellTheBoxesWhatThisLinkCarriesAsync(CancellationToken cancellationToken)
    {
        if (!NeedsAcknowledging)
        {
            return;
        }
        // The dongle's link is fixed; a Bluetooth reader's link is whatever was negotiated.
        var carries = _directBluetooth ? _session.FrameSize : DongleFrameSize;
        if (carries <= 0)
        {
            return;
        }
        foreach (var box in _boxes.Values)
        {
            // The box is marked before sending, so a second tick cannot send it twice. A failed
            // send unmarks it below.
            if (!_toldFrameSize.TryAdd(box.DeviceMac, true))
            {
                continue;
            }
            try
            {
                await SendToBoxAsync(
                        box.DeviceMac,
                        ReaderCommands.FrameSize(carries),
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException)
            {
                // Not connected right now - some later heartbeat will do.
                _toldFrameSize.TryRemove(box.DeviceMac, out _);
            }
        }
    }

    /// <summary>
    /// Tells one box the last record this computer has, so the box either releases
    /// everything it was holding or carries on from after that record.
    ///
    /// A record is acknowledged only once it is <em>held</em> - captured and ready to
    /// store - and not once it is stored, and not as it arrives. Both of the latter
    /// were tried, and both answered a read with an acknowledgement of a record still
    /// on its way: a start recorded against a record that had not arrived was lost,
    /// and `ack 0x9219` cancelled the reply to that same command. Holding things until
    /// they are stored is what risks a read at the finish if this store is ever slow,
    /// and a timing box stops acknowledging when its buffer is full for that reason.
    /// A record already held is never held against a re-delivery.
    /// </summary>
    private void Acknowledge(string deviceMac, LocalChipRead read, bool alreadyHeld)
    {
        // Rewind reads never reach an acknowledger, so replaying old records cannot move a box's
        // checkpoint.
        if (!NeedsAcknowledging || read.IsRewind)
        {
            return;
        }
        // There is one acknowledger per box mac, created when that box's first read arrives and
        // kept across reconnects.
        _acks.GetOrAdd(deviceMac, _ => new ReadAcknowledger()).Observe(read.RecordNo, alreadyHeld);
    }

    /// <summary>
    /// Sends the acknowledgements that are due, on a clock rather than on the arrival
    /// of a record.
    ///
    /// The clock matters; the read-by-read scheme it replaced did not keep one up. The
    /// box acknowledges what it is told by numbering after it, so a lost acknowledgement
    /// only reaches it, in full, when a later one is heard - and a box switched off
    /// between events gets nothing at all until it is switched on again. A checkpoint
    /// here is read by box mac rather than one per connection, which is what lets it keep
    /// being acknowledged after it has been closed.
    /// </summary>
    private async Task AcknowledgeAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The delay comes first, so the first acknowledgement goes out no sooner than 100
                // ms after opening. While disconnected, ticks are skipped but the loop keeps
                // running.
                await Task.Delay(AcknowledgeInterval, cancellationToken).ConfigureAwait(false);
                if (!Status.Connected)
                {
                    continue;
                }

                // Before anything is acknowledged: the first acknowledgement may well
                // be for out-of-order records, and those cannot be released without the
                // box knowing what its link carries.
                await TellTheBoxesWhatThisLinkCarriesAsync(cancellationToken).ConfigureAwait(false);

                var now = DateTimeOffset.UtcNow;
                var gone = _acks.Values.Sum(a => a.SteppedOver);
                // Counted over every box on this connection. The message is posted only when
                // the count rises above the last value reported, not on every tick.
                if (gone > _steppedOver)
                {
                    _steppedOver = gone;
                    // Loudly, because this is the one sign that the event's record
                    // of read times now has a hole in it somewhere.
                    Update(s => s with
                    {
                        LastMessage =
                            $"{gone} read(s) the box would not send were stepped over. " +
                            "The link is moving again; those reads are lost.",
                    });
                }

                foreach (var (mac, acknowledger) in _acks)
                {
                    // A null result means nothing is due for this box on this tick.
                    if (acknowledger.Due(now) is { } upTo)
                    {
                        try
                        {
                            // This goes through the same routing as any per-box command. If the
                            // routing refuses, the resulting InvalidOperationException is absorbed
                            // below just like a dropped link.
                            await SendToBoxAsync(mac, ReaderCommands.Acknowledge(upTo), cancellationToken)
                                .ConfigureAwait(false);
                        }
                        catch (Exception ex) when (ex is InvalidOperationException or IOException)
                        {
                            // Not connected just now - the next tick tries again.
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>The drain and acknowledge loops both update the status, so each change is made under a lock.</summary>
    private void Update(Func<ConnectionStatus, ConnectionStatus> change)
    {
        lock (_statusGate) Volatile.Write(ref _status, change(_status));
    }

    private readonly object _statusGate = new();

    public async ValueTask DisposeAsync()
    {
        // The order matters. Cancelling first stops both loops waiting. Disposing the session
        // next, before the capture, means the session is no longer writing to the capture when the
        // capture is closed. The token source is disposed only after both tasks that hold its
        // token have finished.
        await _cancellation.CancelAsync().ConfigureAwait(false);
        await _session.DisposeAsync().ConfigureAwait(false);
        if (_drain is not null)
        {
            try { await _drain.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        if (_acking is not null)
        {
            try { await _acking.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        _cancellation.Dispose();
        _capture.Dispose();
    }
}
