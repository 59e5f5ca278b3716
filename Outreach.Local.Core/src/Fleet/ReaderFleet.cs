using System.Collections.Concurrent;
using System.Globalization;
using Outreach.Local.Core.Export;
using Outreach.Local.Core.Storage;
using Outreach.Local.Core.Transport;
using Outreach.Protocol;
using Outreach.Protocol.Downlink;
using Outreach.Protocol.Local;

namespace Outreach.Local.Core.Fleet;

/// <summary>
/// The local toolkit's data-collection engine: up to ten readers connected at once, and their
/// reads queued for storage.
/// </summary>
/// <remarks>
/// Each reader is opened without a device id.
/// </remarks>
public sealed class ReaderFleet : IAsyncDisposable
{
    /// <summary>How many readers the engine holds at once.</summary>
    public const int DefaultSlotCount = 10;

    private readonly ReaderSlot[] _slots;
    private readonly ReaderConnection?[] _connections;
    private readonly SqliteReadStore _store;
    private readonly string _captureDirectory;
    private readonly ConcurrentQueue<ReadRow> _rows = new();
    // The chip code format last sent, by slot number. Forgotten when the slot is not connected.
    private readonly ConcurrentDictionary<int, bool> _chipFormatDone = new();
    // Device macs switched off, by slot number. Kept across reconnects, so a box switched off
    // stays off when its reader connects again.
    private readonly Dictionary<int, HashSet<string>> _switchedOffBySlot = new();
    /// <summary>
    /// Guards _slots, _connections, _models and _switchedOffBySlot. The concurrent dictionaries are
    /// used without it.
    /// </summary>
    private readonly object _gate = new();
    // The reader model as last heard, keyed by device mac.
    private readonly Dictionary<string, string> _models = new(StringComparer.OrdinalIgnoreCase);
    // What was last sent to each link's beeper.
    private readonly ConcurrentDictionary<string, bool> _beeperSent = new();
    // One settings ask per connection. Forgotten when the connection goes away, so the next
    // one asks once again.
    private readonly ConcurrentDictionary<string, bool> _settingsAsked = new();
    // When each link was last asked for its clock. Forgotten when the connection goes away.
    private readonly ConcurrentDictionary<string, DateTimeOffset> _clockAsked = new();

    // A box that has not answered its clock yet is asked again soon; one that has is asked less often.
    private static readonly TimeSpan AskClockAgainAfter = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan RefreshClockEvery = TimeSpan.FromSeconds(30);

    /// <summary>
    /// StartReadingAsync and StopReadingAsync wait this long before the first status ask and twice
    /// as long before the second.
    /// </summary>
    public static readonly TimeSpan StateSettleTime = TimeSpan.FromMilliseconds(750);

    /// <param name="store">Where reads are persisted as they arrive.</param>
    /// <param name="captureDirectory">Where raw captures per reader are written.</param>
    /// <param name="slotCount">How many reader slots to hold.</param>
    /// <param name="restoreSlots">Whether to load the saved slot list.</param>
    public ReaderFleet(SqliteReadStore store, string captureDirectory, int slotCount = DefaultSlotCount,
        bool restoreSlots = true)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentException.ThrowIfNullOrWhiteSpace(captureDirectory);
        // At least one slot; numbers then run from 1 to slotCount.
        ArgumentOutOfRangeException.ThrowIfLessThan(slotCount, 1);
        _store = store;
        _captureDirectory = captureDirectory;
        _slots = new ReaderSlot[slotCount];
        _connections = new ReaderConnection?[slotCount];
        for (var i = 0; i < slotCount; i++)
            _slots[i] = new ReaderSlot { Number = i + 1 };

        // Models heard before are known from the start.
        foreach (var (deviceMac, model) in _store.LoadReaderModels())
            _models[deviceMac] = model;

        // Runs after the models are loaded, so restored slots already show the model last heard
        // for their device.
        if (restoreSlots) RestoreSlots();
    }

    private void RestoreSlots()
    {
        foreach (var (number, (deviceKey, address, timingPoint, sortOrder)) in _store.LoadSlots())
        {
            var index = number - 1;
            // Saved numbers outside this slot count are skipped, as when the list was saved with
            // more slots.
            if (index < 0 || index >= _slots.Length) continue;
            // Restored closed even if it was open when the last process ended: a slot is
            // reopened only when asked to.
            _slots[index] = _slots[index] with
            {
                DeviceKey = deviceKey,
                Address = address,
                TimingPoint = timingPoint,
                SortOrder = sortOrder,
                Model = deviceKey != null && _models.TryGetValue(deviceKey, out var remembered) ? remembered : null,
                Enabled = false,
            };
        }
    }

    /// <summary>
    /// Records the model a slot names for its device, or fills in the one last heard for it.
    /// </summary>
    private ReaderSlot WithRememberedModel(ReaderSlot slot)
    {
        if (slot.DeviceKey == null) return slot;
        if (!string.IsNullOrWhiteSpace(slot.Model))
        {
            var heard = slot.Model;
            _models[slot.DeviceKey] = heard;
            _store.SaveReaderModel(slot.DeviceKey, heard);
            return slot;
        }
        return _models.TryGetValue(slot.DeviceKey, out var model) ? slot with { Model = model } : slot;
    }

    /// <summary>
    /// The slot keeps its place in the reader list when this configuration didn't pick one.
    /// A slot emptied of its box loses its place.
    /// </summary>
    private ReaderSlot WithSavedPlaceFallback(ReaderSlot incoming, ReaderSlot existing)
    {
        // Removing a box carries no place: the list shrinks rather than leaving a gap.
        if (!incoming.IsConfigured && incoming.DeviceKey == null)
        {
            if (existing.SortOrder != null) _store.SaveSlotOrder(incoming.Number, null);
            return incoming with { SortOrder = null };
        }
        if (existing.SortOrder != null)
            return incoming with { SortOrder = existing.SortOrder };

        // A box never placed before goes on the end of the list.
        var place = NextListPlace();
        // The new place is saved at once. Places 2 and 5 in use give 6; no places give 1.
        _store.SaveSlotOrder(incoming.Number, place);
        return incoming with { SortOrder = place };
    }

    private int NextListPlace()
    {
        var highest = 0;
        foreach (var slot in _slots)
            if (slot.SortOrder is { } place && place > highest) highest = place;
        return highest + 1;
    }

    /// <summary>The reader model as last heard, by device mac. Null until it has been heard.</summary>
    public string? ModelFor(string? deviceKey)
    {
        if (string.IsNullOrWhiteSpace(deviceKey)) return null;
        lock (_gate)
            return _models.TryGetValue(deviceKey, out var model) ? model : null;
    }

    /// <summary>The family a box is read as: what was heard, else what its slot was configured as.</summary>
    public BoxFamily FamilyOf(int slotNumber, string? deviceMac = null)
    {
        // A model heard from the device wins over the one the slot was configured with. With no
        // mac, only the slot's model is used.
        var model = ModelFor(deviceMac);
        if (model == null)
            lock (_gate)
            {
                var index = slotNumber - 1;
                if (index >= 0 && index < _slots.Length) model = _slots[index].Model;
            }
        return BoxModel.FamilyOf(model);
    }

    public int SlotCount => _slots.Length;

    public IReadOnlyList<ReaderSlot> Slots
    {
        // Returns a copy, so callers can walk it while slots change.
        get { lock (_gate) return _slots.ToArray(); }
    }

    // === configuration ===

    public SlotConfigurationResult ConfigureSlot(ReaderSlot slot)
    {
        ArgumentNullException.ThrowIfNull(slot);
        lock (_gate)
        {
            var index = slot.Number - 1;
            if (index < 0 || index >= _slots.Length) return SlotConfigurationResult.NoSuchSlot;
            // Model and list place are merged in before the comparison below, so a re-confirm
            // keeps both.
            slot = WithRememberedModel(slot);
            var existing = _slots[index];
            slot = WithSavedPlaceFallback(slot, existing);

            // Same address and same device: the slot is re-confirmed as it already is, which is
            // allowed even while it is connected; the open connection takes the new timing point.
            var confirmingExisting =
                string.Equals(existing.Address, slot.Address, StringComparison.OrdinalIgnoreCase)
                && string.Equals(existing.DeviceKey, slot.DeviceKey, StringComparison.OrdinalIgnoreCase);
            if (confirmingExisting)
            {
                _slots[index] = slot;
                _store.SaveSlot(slot.Number, slot.DeviceKey, slot.Address, slot.TimingPoint);
                _connections[index]?.SetTimingPoint(slot.TimingPoint);
                BindSlotPoint(index, slot);
                return SlotConfigurationResult.Ok;
            }
            // Any change of address or device needs the slot disconnected first.
            if (_connections[index] != null) return SlotConfigurationResult.SlotIsConnected;

            for (var other = 0; other < _slots.Length; other++)
            {
                if (other == index) continue;
                var occupant = _slots[other];
                // An empty device or address never counts as a clash with another slot.
                if (slot.DeviceKey != null
                    && string.Equals(occupant.DeviceKey, slot.DeviceKey, StringComparison.OrdinalIgnoreCase))
                    return SlotConfigurationResult.DuplicateDevice;
                if (slot.Address != null
                    && string.Equals(occupant.Address, slot.Address, StringComparison.OrdinalIgnoreCase))
                    return SlotConfigurationResult.DuplicateAddress;
            }

            _slots[index] = slot;
            _store.SaveSlot(slot.Number, slot.DeviceKey, slot.Address, slot.TimingPoint);
            BindSlotPoint(index, slot);
            return SlotConfigurationResult.Ok;
        }
    }

    // --- connecting and disconnecting -------------------------------------

    public void Connect(int slotNumber)
    {
        lock (_gate)
        {
            var index = slotNumber - 1;
            // An occupied slot is left alone; a second Connect never opens a second connection.
            if (index < 0 || index >= _slots.Length || _connections[index] != null) return;
            var slot = _slots[index];
            if (!slot.IsConfigured) return;

            // A box switched off stays off: reconnecting must not start recording a box the
            // operator turned off on purpose.
            _switchedOffBySlot.TryGetValue(slotNumber, out var switchedOff);
            // No device id is passed. switchedOff is null when nothing on this slot was ever
            // turned off.
            _connections[index] = ReaderConnection.Open(
                slot, _store, _captureDirectory, _rows, null, switchedOff);
            _slots[index] = slot with { Enabled = true };
        }
    }

    public void ConnectAll()
    {
        foreach (var slot in Slots)
            if (slot.IsConfigured) Connect(slot.Number);
    }

    public async Task DisconnectAsync(int slotNumber)
    {
        ReaderConnection? connection;
        lock (_gate)
        {
            var index = slotNumber - 1;
            if (index < 0 || index >= _slots.Length) return;
            // The connection is taken out under the lock and disposed outside it, since disposing
            // is awaited and a lock cannot span an await.
            connection = _connections[index];
            _connections[index] = null;
            // The slot is marked off even when it had no connection.
            _slots[index] = _slots[index] with { Enabled = false };
        }
        if (connection != null) await connection.DisposeAsync().ConfigureAwait(false);
    }

    public async Task DisconnectAllAsync()
    {
        for (var number = 1; number <= _slots.Length; number++)
            await DisconnectAsync(number).ConfigureAwait(false);
    }

    /// <summary>
    /// Disconnect every reader, then empty every slot, the saved list included.
    /// </summary>
    public async Task ClearAllSlotsAsync()
    {
        // Readers are closed before their slots are emptied, so no open connection is left on a
        // cleared slot.
        await DisconnectAllAsync().ConfigureAwait(false);
        lock (_gate)
        {
            for (var index = 0; index < _slots.Length; index++)
            {
                var cleared = new ReaderSlot { Number = index + 1 };
                _slots[index] = cleared;
                _store.SaveSlot(cleared.Number, null, null, null);
                _store.SaveSlotOrder(cleared.Number, null);
            }
        }
    }

    /// <summary>Empty one slot, leaving every other reader open. The slot's reader is disconnected first.</summary>
    public async Task ClearSlotAsync(int slotNumber)
    {
        await DisconnectAsync(slotNumber).ConfigureAwait(false);
        lock (_gate)
        {
            var index = slotNumber - 1;
            if (index < 0 || index >= _slots.Length) return;
            var cleared = new ReaderSlot { Number = slotNumber };
            _slots[index] = cleared;
            _store.SaveSlot(cleared.Number, null, null, null);
            _store.SaveSlotOrder(cleared.Number, null);
        }
    }

    /// <summary>Put a box at a place in the reader list. The place it already has changes nothing.</summary>
    public void SetPlace(int slotNumber, int place)
    {
        lock (_gate)
        {
            var index = slotNumber - 1;
            // Setting the place a slot already has writes nothing to the store.
            if (index < 0 || index >= _slots.Length || _slots[index].SortOrder == place) return;
            _slots[index] = _slots[index] with { SortOrder = place };
            _store.SaveSlotOrder(slotNumber, place);
        }
    }

    /// <summary>
    /// Remember which model a device is, and show it on every slot the device is on.
    /// Returns whether this one changed the answer.
    /// </summary>
    public bool RememberModel(string deviceKey, string model)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(model);
        lock (_gate)
        {
            // The model is compared exactly, so a change of case alone counts as a change, while
            // the mac match ignores case.
            if (_models.TryGetValue(deviceKey, out var previous)
                && string.Equals(previous, model, StringComparison.Ordinal))
                return false;
            _models[deviceKey] = model;
            _store.SaveReaderModel(deviceKey, model);
            for (var index = 0; index < _slots.Length; index++)
                // Only a slot that is about this device carries its model.
                if (string.Equals(_slots[index].DeviceKey, deviceKey, StringComparison.OrdinalIgnoreCase))
                    _slots[index] = _slots[index] with { Model = model };
            return true;
        }
    }

    /// <summary>
    /// Remember which device a slot now shows as, without reconnecting the slot. The slot's
    /// address is left as it is; the change is saved.
    /// </summary>
    public void RememberDeviceKey(int slotNumber, string? deviceKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceKey);
        lock (_gate)
        {
            var index = slotNumber - 1;
            if (index < 0 || index >= _slots.Length) return;
            var slot = _slots[index];
            // The same device in any case is taken as no change.
            if (string.Equals(slot.DeviceKey, deviceKey, StringComparison.OrdinalIgnoreCase)) return;
            _slots[index] = WithRememberedModel(slot with { DeviceKey = deviceKey });
            _store.SaveSlot(slot.Number, deviceKey, slot.Address, slot.TimingPoint);
        }
    }

    // === queries ===

    /// <summary>
    /// The slot's connection status, or an unconnected one for a slot that is not open.
    /// A battery reading that came in as volts is given as a percentage.
    /// </summary>
    public ConnectionStatus GetStatus(int slotNumber)
    {
        lock (_gate)
        {
            var index = slotNumber - 1;
            if (index < 0 || index >= _slots.Length) return new ConnectionStatus { SlotNumber = slotNumber };
            var status = _connections[index]?.Status
                ?? new ConnectionStatus { SlotNumber = slotNumber, DeviceMac = _slots[index].DeviceKey };
            return AsPercentage(status, slotNumber);
        }
    }

    private ConnectionStatus AsPercentage(ConnectionStatus status, int slotNumber)
    {
        if (status.BatteryPercent is not { } reading) return status;
        // A volts flag reported by the connection wins; without one, the box family decides.
        if (!(status.BatteryIsVolts ?? BatteryReading.IsVolts(FamilyOf(slotNumber, status.DeviceMac))))
            return status;
        return status with { BatteryPercent = BatteryReading.PercentFor(reading, true) };
    }

    /// <summary>The boxes the slot's connection reports; battery volts are given as a percentage.</summary>
    public IReadOnlyList<BoxStatus> GetBoxes(int slotNumber)
    {
        lock (_gate)
        {
            var index = slotNumber - 1;
            if (index < 0 || index >= _slots.Length) return Array.Empty<BoxStatus>();
            var boxes = _connections[index]?.Boxes;
            if (boxes == null) return Array.Empty<BoxStatus>();
            // Copied under the lock so the result does not change while the caller reads it.
            return [.. boxes.Select(box => AsPercentage(box, slotNumber))];
        }
    }

    private BoxStatus AsPercentage(BoxStatus box, int slotNumber)
    {
        // Box readings carry no volts flag of their own, so the family alone decides.
        if (box.BatteryPercent is { } reading && BatteryReading.IsVolts(FamilyOf(slotNumber, box.DeviceMac)))
            return box with { BatteryPercent = BatteryReading.PercentFor(reading, true) };
        return box;
    }

    /// <summary>
    /// Switch a box in or out of use while the rest of the reader keeps on reading.
    /// </summary>
    /// <remarks>
    /// The switch is remembered by slot, so a box left off stays off when its reader connects again.
    /// </remarks>
    public bool SetBoxEnabled(int slotNumber, string deviceMac, bool enabled)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceMac);
        lock (_gate)
        {
            // The switch is remembered even when the slot has no open connection, and applies when
            // it next connects.
            if (enabled)
            {
                if (_switchedOffBySlot.TryGetValue(slotNumber, out var off)) off.Remove(deviceMac);
            }
            else
            {
                if (!_switchedOffBySlot.TryGetValue(slotNumber, out var off))
                {
                    off = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    _switchedOffBySlot[slotNumber] = off;
                }
                off.Add(deviceMac);
            }

            var index = slotNumber - 1;
            if (index < 0 || index >= _slots.Length) return enabled;
            _connections[index]?.SetBoxEnabled(deviceMac, enabled);
            return enabled;
        }
    }

    public bool IsBoxEnabled(int slotNumber, string deviceMac)
    {
        lock (_gate)
            return !_switchedOffBySlot.TryGetValue(slotNumber, out var off) || !off.Contains(deviceMac);
    }

    // === timing points ===

    /// <summary>
    /// Link a just-saved slot's box to its timing point in the store, or end the link.
    /// </summary>
    private void BindSlotPoint(int index, ReaderSlot slot)
    {
        // The configured mac; without one, the connection's own when it holds at most one box.
        var mac = slot.DeviceKey;
        if (mac == null)
        {
            var connection = _connections[index];
            // With no boxes reported yet, the status mac may be null, and then nothing is linked.
            if (connection != null && connection.Boxes.Count <= 1)
                mac = connection.Status.DeviceMac;
        }
        if (mac != null) BindOrUnbind(mac, slot.TimingPoint);
    }

    /// <summary>A box whose mac was not known when the slot had its point still gets linked to it
    /// once its connection shows it as the only box.</summary>
    public void BindLateKnownBoxes()
    {
        lock (_gate)
            for (var index = 0; index < _slots.Length; index++)
            {
                var slot = _slots[index];
                if (slot.DeviceKey != null || string.IsNullOrWhiteSpace(slot.TimingPoint)) continue;
                var connection = _connections[index];
                if (connection == null) continue;
                var boxes = connection.Boxes;
                if (boxes.Count != 1) continue;
                // A box already linked is left as it is, so repeated calls do not re-link it.
                if (_store.GetCurrentBinding(boxes[0].DeviceMac) != null) continue;
                _store.BindDevice(boxes[0].DeviceMac, slot.TimingPoint, DateTimeOffset.UtcNow);
            }
    }

    /// <summary>An empty point ends the link.</summary>
    private void BindOrUnbind(string deviceMac, string? timingPoint)
    {
        // A blank or whitespace point counts as empty.
        if (string.IsNullOrWhiteSpace(timingPoint))
            _store.UnbindDevice(deviceMac, DateTimeOffset.UtcNow);
        else
            _store.BindDevice(deviceMac, timingPoint, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Set one box's timing point by its mac. Stops at the connection: the slot's own point is
    /// left as it is.
    /// </summary>
    public void SetBoxTimingPoint(int slotNumber, string deviceMac, string? timingPoint)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceMac);
        lock (_gate)
        {
            var index = slotNumber - 1;
            if (index < 0 || index >= _slots.Length) return;
            // Only the connection is told; the store link follows, and _slots keeps its own point.
            _connections[index]?.SetBoxTimingPoint(deviceMac, timingPoint);
            BindOrUnbind(deviceMac, timingPoint);
        }
    }

    // === reads ===

    /// <summary>Dequeue reads for persistence — called by the ingest loop.</summary>
    public bool TryDequeue(out ReadRow row) => _rows.TryDequeue(out row!);

    /// <summary>
    /// What each timing point has gathered, from a given instant or all of it.
    /// </summary>
    public IReadOnlyList<TimingPointSummary> SummariseTimingPoints(DateTime? since = null)
        => _store.SummariseTimingPoints(since);

    /// <summary>Gaps in one reader's read stream.</summary>
    public IReadOnlyList<long> FindGaps(int slotNumber, string? deviceMac = null)
    {
        lock (_gate)
        {
            var index = slotNumber - 1;
            if (index < 0 || index >= _slots.Length) return Array.Empty<long>();
            // A slot without a connection reports no gaps.
            return _connections[index]?.FindGaps(deviceMac) ?? Array.Empty<long>();
        }
    }

    // === commands ===

    public async ValueTask SendAsync(int slotNumber, ReadOnlyMemory<byte> command)
    {
        ReaderConnection? connection;
        lock (_gate)
        {
            var index = slotNumber - 1;
            connection = index >= 0 && index < _slots.Length ? _connections[index] : null;
        }
        // Unlike the other commands, this throws when the slot has no connection instead of
        // returning a failed result.
        if (connection == null) throw new InvalidOperationException($"Slot {slotNumber} is not connected.");
        await connection.SendAsync(command).ConfigureAwait(false);
    }

    /// <summary>
    /// Start reading, then — after the box has had time to act — ask it what it is doing.
    /// </summary>
    /// <remarks>
    /// The state is asked for twice, after one settle time and again after two more.
    /// </remarks>
    public async Task<CommandResult> StartReadingAsync(int slotNumber, string? deviceMac = null)
        => await SendThenQueryAsync(slotNumber, ReaderCommands.StartReading, deviceMac).ConfigureAwait(false);

    public async Task<CommandResult> StopReadingAsync(int slotNumber, string? deviceMac = null)
        => await SendThenQueryAsync(slotNumber, ReaderCommands.StopReading, deviceMac).ConfigureAwait(false);

    /// <summary>Ask a box whether it is reading.</summary>
    public async Task<CommandResult> RequestReadingStatusAsync(int slotNumber, string? deviceMac = null)
        => await TrySendAsync(slotNumber, ReaderCommands.RequestReadingStatus, deviceMac).ConfigureAwait(false);

    /// <summary>Ask for the time. For asking only when the last ask is old enough use
    /// <see cref="RequestTimeOnceAsync"/>.</summary>
    public async Task<CommandResult> RequestTimeAsync(int slotNumber, string? deviceMac = null)
        => await TrySendAsync(slotNumber, ReaderCommands.RequestTime, deviceMac).ConfigureAwait(false);

    public async Task<CommandResult> RequestSettingsAsync(int slotNumber, string? deviceMac = null)
        => await TrySendAsync(slotNumber, ReaderCommands.RequestSettings, deviceMac).ConfigureAwait(false);

    /// <summary>What the box says about itself — its settings, as code to value.</summary>
    public IReadOnlyDictionary<byte, string> SettingsFor(int slotNumber, string? deviceMac = null)
        => GetConnection(slotNumber)?.SettingsFor(deviceMac) ?? new Dictionary<byte, string>();

    /// <summary>
    /// Which firmware the box answered with, worked out from the setting codes in its own
    /// settings reply.
    /// </summary>
    public ReaderFirmware FirmwareOf(int slotNumber, string? deviceMac = null) =>
        LocalSettingsParser.IdentifyFirmware([.. SettingsFor(slotNumber, deviceMac).Keys]);

    /// <summary>
    /// Write one box setting.
    /// </summary>
    /// <remarks>
    /// Gated by <see cref="BoxSettings.RouteFor"/> over the reader's own
    /// <see cref="FirmwareOf"/>: a setting the box would not take is refused here, with the reason.
    /// </remarks>
    public async Task<CommandResult> WriteSettingAsync(int slotNumber, byte code,
        ReadOnlyMemory<byte> payload, string? deviceMac = null)
    {
        // With no settings reply yet, an empty code list is passed.
        var firmware = FirmwareOf(slotNumber, deviceMac);
        var family = FamilyOf(slotNumber, deviceMac);
        var route = BoxSettings.RouteFor(firmware, code, family);
        // Refused before anything is sent; the result carries the reason.
        if (route == BoxSettingRoute.ReadOnly)
            return new CommandResult(slotNumber, deviceMac, false,
                BoxSettings.ReasonReadOnly(firmware, code, family));

        // A direct route sends the setting alone; any other route sends it inside a settings
        // block.
        var bytes = route == BoxSettingRoute.Direct
            ? ReaderCommands.SetSettingDirect(code, payload.Span)
            : SettingsBlockFor(code, payload.Span);
        return await TrySendAsync(slotNumber, bytes, deviceMac).ConfigureAwait(false);
    }

    public async Task<CommandResult> CommitSettingsAsync(int slotNumber, string? deviceMac = null)
        => await TrySendAsync(slotNumber, ReaderCommands.CommitSettings(), deviceMac).ConfigureAwait(false);

    public async Task<CommandResult> ApplyNetworkSettingsAsync(int slotNumber, string? deviceMac = null)
        => await TrySendAsync(slotNumber, ReaderCommands.ApplyNetworkSettings(), deviceMac).ConfigureAwait(false);

    /// <summary>
    /// One setting's settings block, by the setting's code.
    /// </summary>
    /// <remarks>
    /// A payload of two bytes or more is read as a big-endian word; its first byte is the value
    /// for single-byte settings.
    /// </remarks>
    private static byte[] SettingsBlockFor(byte code, ReadOnlySpan<byte> payload)
    {
        var block = new SettingsBlockBuilder();
        // Two or more bytes make a big-endian word: [0x01, 0x2C] gives 300. Fewer than two give a
        // word of 0, and an empty payload also gives a bit of 0.
        var word = payload.Length >= 2 ? (ushort)((payload[0] << 8) | payload[1]) : (ushort)0;
        var bit = payload.Length >= 1 ? payload[0] : (byte)0;
        return code switch
        {
            SettingsCommand.Beeper => block.SetBeeper(bit).Build(),
            SettingsCommand.SendDataToRemote => block.SetSendDataToRemote(bit != 0).Build(),
            SettingsCommand.Channel => block.SetChannel(bit).Build(),
            SettingsCommand.GatingMode => block.SetGatingMode(bit).Build(),
            SettingsCommand.GatingInterval => block.SetGatingInterval(word).Build(),
            SettingsCommand.Reader1Power => block.SetReaderPower(ReaderNumber.Reader1, word).Build(),
            SettingsCommand.Reader2Power => block.SetReaderPower(ReaderNumber.Reader2, word).Build(),
            SettingsCommand.Reader1Antenna4Backup => block.SetAntenna4IsBackup(ReaderNumber.Reader1, bit != 0).Build(),
            SettingsCommand.Reader2Antenna4Backup => block.SetAntenna4IsBackup(ReaderNumber.Reader2, bit != 0).Build(),
            _ => throw new ArgumentOutOfRangeException(nameof(code), code, "No settings block carries this setting."),
        };
    }

    /// <summary>
    /// Start or stop the beeper.
    /// </summary>
    /// <remarks>
    /// A box behind a relay gets <see cref="ReaderCommands.RelaySlaveBeeper"/>; every other box
    /// gets <see cref="ReaderCommands.SetBeeper"/>. What was sent is remembered, and put back as
    /// it was when the command did not go out.
    /// </remarks>
    public async Task<CommandResult> SetBeeperAsync(int slotNumber, bool on,
        string? deviceMac = null, Action? acknowledged = null)
    {
        var key = LinkKey(slotNumber, deviceMac);
        var previous = _beeperSent.TryGetValue(key, out var last) ? last : (bool?)null;
        // Recorded before the send so LastBeeperSent shows the new state at once; it is put back
        // below when the command did not go out.
        _beeperSent[key] = on;
        // Runs before the command is sent, so it signals that the request was taken, not that the
        // box answered.
        acknowledged?.Invoke();
        // A relay box is recognised only when a mac is given; with no mac every box gets the plain
        // beeper command.
        var command = deviceMac != null && GetConnection(slotNumber)?.IsRelaySlave(deviceMac) == true
            ? ReaderCommands.RelaySlaveBeeper(on)
            : ReaderCommands.SetBeeper(on);
        var result = await TrySendAsync(slotNumber, command, deviceMac).ConfigureAwait(false);
        // A failed send puts back the earlier state, or removes the entry if there was none.
        if (!result.Sent)
        {
            if (previous is { } before) _beeperSent[key] = before;
            else _beeperSent.TryRemove(key, out _);
        }
        return result;
    }

    /// <summary>What was last sent to this link's beeper, or null if nothing has been or the slot is not connected.</summary>
    public bool? LastBeeperSent(int slotNumber, string deviceMac) =>
        GetStatus(slotNumber).Connected && _beeperSent.TryGetValue(LinkKey(slotNumber, deviceMac), out var on) ? on : null;

    /// <summary>
    /// The key is the slot number, a colon and the upper-cased mac; slot 3 with mac "ab:cd" gives
    /// "3:AB:CD", and no mac gives "3:". The colon keeps the prefix "1:" used to forget a slot's
    /// keys from also matching slot 10's "10:".
    /// </summary>
    private static string LinkKey(int slotNumber, string? deviceMac) =>
        $"{slotNumber.ToString(CultureInfo.InvariantCulture)}:{deviceMac?.ToUpperInvariant() ?? string.Empty}";

    /// <summary>Ask a box for its settings, once for this connection — returns whether the box was asked.</summary>
    public async Task<bool> RequestSettingsOnceAsync(int slotNumber)
    {
        // Not connected: every ask recorded for this slot is forgotten, so the next connection
        // asks again.
        if (!GetStatus(slotNumber).Connected)
        {
            var prefix = $"{slotNumber.ToString(CultureInfo.InvariantCulture)}:";
            foreach (var key in _settingsAsked.Keys)
                if (key.StartsWith(prefix, StringComparison.Ordinal)) _settingsAsked.TryRemove(key, out _);
            return false;
        }
        var boxes = GetBoxes(slotNumber);
        // A connection that reports no boxes is asked once with no mac, under the key "n:".
        if (boxes.Count == 0) return await AskSettingsAsync(slotNumber, null).ConfigureAwait(false);
        var asked = false;
        foreach (var box in boxes)
            asked |= await AskSettingsAsync(slotNumber, box.DeviceMac).ConfigureAwait(false);
        return asked;
    }

    private async Task<bool> AskSettingsAsync(int slotNumber, string? deviceMac)
    {
        var key = LinkKey(slotNumber, deviceMac);
        // TryAdd marks the ask before sending, so two callers racing on one link send only one
        // request; a failed send removes the mark so a later call asks again.
        if (!_settingsAsked.TryAdd(key, true)) return false;
        var result = await TrySendAsync(slotNumber, ReaderCommands.RequestSettings, deviceMac).ConfigureAwait(false);
        if (!result.Sent) _settingsAsked.TryRemove(key, out _);
        return result.Sent;
    }

    /// <summary>Tell a box whether to upload its reads to the remote site.</summary>
    public async Task<CommandResult> SetSendToRemoteAsync(int slotNumber, bool enabled) =>
        await TrySendAsync(slotNumber, ReaderCommands.SetSendToRemote(enabled), null).ConfigureAwait(false);

    /// <summary>Set every connected reader's clock.</summary>
    public async Task<IReadOnlyList<CommandResult>> SetClockOnAllAsync(Func<DateTime>? now = null)
    {
        // Host local time. Read again for each slot, so every reader gets the time at its own
        // send.
        var clock = now ?? (static () => DateTime.Now);
        var results = new List<CommandResult>();
        for (var number = 1; number <= _slots.Length; number++)
            // One result per connected slot — disconnected slots are not attempted and are not
            // reported.
            if (GetConnection(number) != null)
                results.Add(await TrySendAsync(number, ReaderCommands.SetClock(clock()), null).ConfigureAwait(false));
        return results;
    }

    /// <summary>
    /// Set the reader box's clock from the host's. <paramref name="now"/> gives another time base.
    /// </summary>
    public async Task<CommandResult> SetClockAsync(int slotNumber, string? deviceMac = null, Func<DateTime>? now = null)
    {
        var clock = now ?? (static () => DateTime.Now);
        return await TrySendAsync(slotNumber, ReaderCommands.SetClock(clock()), deviceMac).ConfigureAwait(false);
    }

    /// <summary>Ask a box for its time unless it was asked only a short while ago — returns whether the box was asked.</summary>
    public async Task<bool> RequestTimeOnceAsync(int slotNumber)
    {
        // Not connected: the slot's ask times are dropped, so a fresh connection asks at once.
        if (!GetStatus(slotNumber).Connected)
        {
            var prefix = $"{slotNumber.ToString(CultureInfo.InvariantCulture)}:";
            foreach (var key in _clockAsked.Keys)
                if (key.StartsWith(prefix, StringComparison.Ordinal)) _clockAsked.TryRemove(key, out _);
            return false;
        }
        var boxes = GetBoxes(slotNumber);
        // The time last answered decides which interval applies.
        if (boxes.Count == 0) return await AskTimeAsync(slotNumber, null, GetStatus(slotNumber).RtcTime).ConfigureAwait(false);
        var asked = false;
        foreach (var box in boxes)
            asked |= await AskTimeAsync(slotNumber, box.DeviceMac, box.RtcTime).ConfigureAwait(false);
        return asked;
    }

    private async Task<bool> AskTimeAsync(int slotNumber, string? deviceMac, DateTime? answered)
    {
        var key = LinkKey(slotNumber, deviceMac);
        // A box that has not answered yet is asked again sooner than one that has.
        var interval = answered == null ? AskClockAgainAfter : RefreshClockEvery;
        // An unanswered box is asked again after 5 seconds, an answered one after 30. The time is
        // stored before the send.
        if (_clockAsked.TryGetValue(key, out var lastAsked) && DateTimeOffset.UtcNow - lastAsked < interval)
            return false;
        _clockAsked[key] = DateTimeOffset.UtcNow;
        var outcome = await TrySendAsync(slotNumber, ReaderCommands.RequestTime, deviceMac).ConfigureAwait(false);
        return outcome.Sent;
    }

    /// <summary>
    /// Ask a reader to replay its log from where the reads held for it start to have gaps, so
    /// the missing reads come back rather than only being counted.
    /// </summary>
    public async Task<GapRecoveryResult> FillFromHereAsync(int slotNumber, string? deviceMac = null)
    {
        // The given mac wins over the one the slot's status reports.
        var key = deviceMac ?? GetStatus(slotNumber).DeviceMac;
        if (key == null)
            return new GapRecoveryResult(slotNumber, null, 0, 0, false, "device key not known yet");
        var plan = _store.PlanRecovery(key);
        if (plan == null)
            return new GapRecoveryResult(slotNumber, key, 0, 0, false, "nothing held for this reader yet");
        var result = await TrySendAsync(slotNumber, ReaderCommands.RewindByTime(plan.FromSeconds, 0), deviceMac).ConfigureAwait(false);
        // A send error takes the place of the note about cleared logs.
        var note = result.Error
            ?? (plan.CounterResets > 0
                ? $"the reader's log has been cleared {plan.CounterResets.ToString(CultureInfo.InvariantCulture)} time(s); only its current log can be replayed"
                : null);
        // Gap and missing counts come from the plan even when the send failed.
        return new GapRecoveryResult(slotNumber, key, plan.Gaps.Count, plan.MissingRecords, result.Sent, note);
    }

    /// <summary>
    /// Replay everything the box still holds.
    /// </summary>
    public async Task<CommandResult> FetchEverythingAsync(int slotNumber, string? deviceMac = null) =>
        await TrySendAsync(slotNumber, ReaderCommands.RewindEverything(), deviceMac).ConfigureAwait(false);

    /// <summary>
    /// Replay a stretch of the log, by wall clock. Times outside the reader's clock range, or an
    /// end not after the start, are refused.
    /// </summary>
    public async Task<CommandResult> RewindBetweenAsync(int slotNumber, DateTime from, DateTime to, string? deviceMac = null)
    {
        if (!OutreachTime.TryFromDateTime(from, out var fromSeconds, out _))
            return new CommandResult(slotNumber, deviceMac, false, "that start is outside the reader's clock range");
        if (!OutreachTime.TryFromDateTime(to, out var toSeconds, out _))
            return new CommandResult(slotNumber, deviceMac, false, "that end is outside the reader's clock range");
        // An end of zero is refused on its own; zero is the end FillFromHereAsync sends.
        if (toSeconds == 0 || toSeconds <= fromSeconds)
            return new CommandResult(slotNumber, deviceMac, false, "the end must be after the start");
        return await TrySendAsync(slotNumber, ReaderCommands.RewindByTime(fromSeconds, toSeconds), deviceMac).ConfigureAwait(false);
    }

    /// <summary>
    /// Stop a replay part-way.
    /// </summary>
    public async Task<CommandResult> StopRewindAsync(int slotNumber, string? deviceMac = null) =>
        await TrySendAsync(slotNumber, ReaderCommands.StopRewind, deviceMac).ConfigureAwait(false);

    private async Task<CommandResult> SendThenQueryAsync(
        int slotNumber, ReadOnlyMemory<byte> command, string? deviceMac = null)
    {
        var result = await TrySendAsync(slotNumber, command, deviceMac).ConfigureAwait(false);
        if (!result.Sent) return result;

        // The two follow-up state requests run on a detached task, so the caller does not
        // wait for the settle delays.
        _ = Task.Run(async () =>
        {
            await Task.Delay(StateSettleTime).ConfigureAwait(false);
            await TrySendAsync(slotNumber, ReaderCommands.RequestReadingStatus, deviceMac).ConfigureAwait(false);
            await Task.Delay(StateSettleTime + StateSettleTime).ConfigureAwait(false);
            await TrySendAsync(slotNumber, ReaderCommands.RequestReadingStatus, deviceMac).ConfigureAwait(false);
        });
        return result;
    }

    /// <summary>
    /// Set the chip code format the connection decodes, and tell a network reader to send it,
    /// unless it was already told the same.
    /// </summary>
    /// <returns>Whether the format was sent.</returns>
    public async Task<bool> ApplyChipCodeFormatAsync(int slotNumber, bool hex)
    {
        // Not connected: the last format sent is forgotten, so it is sent again after
        // reconnecting.
        if (!GetStatus(slotNumber).Connected)
        {
            _chipFormatDone.TryRemove(slotNumber, out _);
            return false;
        }
        GetConnection(slotNumber)?.SetChipCodeBase(hex ? ChipCodeBase.Hex : ChipCodeBase.Decimal);
        // The slot number is in range here, because a slot outside it is never connected.
        if (Transports.Of(Slots[slotNumber - 1].Address) != TransportKind.Network)
        {
            // Only a network link is told the format.
            _chipFormatDone.TryRemove(slotNumber, out _);
            return false;
        }

        // The same format as last sent is not sent again.
        if (_chipFormatDone.TryGetValue(slotNumber, out var done) && done == hex) return false;
        _chipFormatDone[slotNumber] = hex;
        if ((await TrySendAsync(slotNumber, ReaderCommands.SetOutputType(hex)).ConfigureAwait(false)).Sent) return true;
        // Not sent: forgotten, so the next call tries again.
        _chipFormatDone.TryRemove(slotNumber, out _);
        return false;
    }

    private async Task<CommandResult> TrySendAsync(int slotNumber, ReadOnlyMemory<byte> command, string? deviceMac = null)
    {
        var connection = GetConnection(slotNumber);
        // The result names the given mac, else the one the slot's status reports.
        var key = deviceMac ?? GetStatus(slotNumber).DeviceMac;
        if (connection == null) return new CommandResult(slotNumber, key, false, "not connected");
        try
        {
            // A mac sends to that box only; none sends to every box on the connection.
            if (deviceMac != null)
                await connection.SendToBoxAsync(deviceMac, command).ConfigureAwait(false);
            else
                await connection.SendToEveryBoxAsync(command).ConfigureAwait(false);
            return new CommandResult(slotNumber, key, true, null);
        }
        catch (Exception ex)
        {
            // Any send failure becomes an unsent result carrying the exception's message; nothing
            // is rethrown.
            return new CommandResult(slotNumber, key, false, ex.Message);
        }
    }

    private ReaderConnection? GetConnection(int slotNumber)
    {
        lock (_gate)
        {
            var index = slotNumber - 1;
            // Slot numbers start at 1; numbers outside 1 to SlotCount give no connection.
            return index >= 0 && index < _slots.Length ? _connections[index] : null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        await DisconnectAllAsync().ConfigureAwait(false);
    }
}
