using System.Diagnostics;
using System.Globalization;
using Outreach.Local.Core;
using Outreach.Local.Core.Discovery;
using Outreach.Local.Core.Export;
using Outreach.Local.Core.Fleet;
using Outreach.Local.Core.Push;
using Outreach.Local.Core.Transport;
using Outreach.Local.Core.Ui;
using Outreach.Local.Core.Update;
using Outreach.Local.Core.Web;
using Outreach.Protocol.Local;

namespace Outreach.Local.App;

public sealed partial class MainForm : Form
{
    // ----- Grid columns and rows ----------------------------------------------------------

    private static void AddTextColumn(DataGridView grid, string name, string header, int width, bool readOnly)
    {
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = name,
            HeaderText = header,
            Width = width,
            ReadOnly = readOnly,
            SortMode = DataGridViewColumnSortMode.NotSortable,
        });
    }

    /// <summary>What the link column shows for no known link, rather than the missing-image cross.</summary>
    private static readonly Bitmap NoLink = new(1, 1);

    private static void AddIconColumn(DataGridView grid, string name, string header, int width)
    {
        grid.Columns.Add(new DataGridViewImageColumn
        {
            Name = name,
            HeaderText = header,
            Width = width,
            ReadOnly = true,
            ImageLayout = DataGridViewImageCellLayout.Normal,
        });
    }

    private IReadOnlyList<BoxStatus> BoxesForSlot(int slotNumber) => _fleet.GetBoxes(slotNumber);

    /// <summary>
    /// The rows the grid should hold, in order: each slot in use in its list place, any further
    /// box heard on it, one empty slot to type a new reader into, then the remote boxes.
    /// </summary>
    private List<object> WantedRows()
    {
        var wanted = new List<object>();
        var inUse = _fleet.Slots
            .Where(static s => s.IsConfigured || s.DeviceKey is not null)
            .OrderBy(static s => s.SortOrder ?? int.MaxValue)
            .ThenBy(static s => s.Number);

        foreach (var slot in inUse)
        {
            wanted.Add(slot.Number);
            // The slot row shows the first box; every further box gets a row of its own.
            foreach (var box in BoxesForSlot(slot.Number).Skip(1))
            {
                wanted.Add(new BoxRow(slot.Number, box.DeviceMac));
            }
        }

        if (_fleet.Slots.FirstOrDefault(static s => !s.IsConfigured && s.DeviceKey is null) is { } empty)
        {
            wanted.Add(empty.Number);
        }

        foreach (var device in VisibleRemoteDevices()
            .OrderBy(d => _boxPlaces.TryGetValue(d.DeviceMac, out var place) ? place : int.MaxValue))
        {
            wanted.Add(device.DeviceMac);
        }

        return wanted;
    }

    /// <summary>Rebuilds the grid only when the rows it should hold have changed.</summary>
    private void SyncSlotRows()
    {
        // A rebuild would throw away what is being typed.
        if (gridSlots.IsCurrentCellInEditMode)
        {
            return;
        }

        var wanted = WantedRows();
        var have = gridSlots.Rows.Cast<DataGridViewRow>().Select(static r => r.Tag).ToList();
        if (!wanted.SequenceEqual(have))
        {
            BuildSlotRows(wanted);
        }
    }

    private void BuildSlotRows() => BuildSlotRows(WantedRows());

    private void BuildSlotRows(List<object> wanted)
    {
        var selected = gridSlots.CurrentRow?.Tag;
        gridSlots.Rows.Clear();

        foreach (var tag in wanted)
        {
            var row = gridSlots.Rows[gridSlots.Rows.Add()];
            row.Tag = tag;
            row.Cells[ColumnTransport].Value = NoLink;
            switch (tag)
            {
                case int number:
                    var slot = _fleet.Slots[number - 1];
                    row.Cells[ColumnSlotNumber].Value = gridSlots.Rows.Count;
                    row.Cells[ColumnAddress].Value = slot.Address;
                    row.Cells[ColumnTimingPoint].Value = slot.TimingPoint;
                    ShowTransport(row, slot.Address, relayed: false);
                    break;
                case BoxRow box:
                    // A box row belongs to its slot: only its timing point can be typed.
                    row.Cells[ColumnDevice].Value = box.DeviceMac;
                    row.Cells[ColumnAddress].ReadOnly = true;
                    break;
                case string mac:
                    row.Cells[ColumnSlotNumber].Value = gridSlots.Rows.Count;
                    row.Cells[ColumnDevice].Value = mac;
                    row.Cells[ColumnAddress].ReadOnly = true;
                    break;
            }
        }

        SelectRowByTag(selected);
    }

    /// <summary>Fills the rows of the remote boxes from what the server last said of them.</summary>
    private void RefreshRemoteRows()
    {
        foreach (DataGridViewRow row in gridSlots.Rows)
        {
            if (row.Tag is not string mac || !_remoteDevices.TryGetValue(mac, out var device))
            {
                continue;
            }

            row.Cells[ColumnTransport].Value = TransportIcons.For(TransportKind.Remote);
            row.Cells[ColumnAddress].Value = device.IpAddress;
            if (!row.Cells[ColumnTimingPoint].IsInEditMode)
            {
                row.Cells[ColumnTimingPoint].Value = device.DeviceName ?? device.TimingPoint;
            }

            ShowState(row.Cells[ColumnState], device.IsOnline(RemoteOnlineWithin) ? device.State.ToString() : "not heard");
            row.Cells[ColumnReaderMode].Value = device.ModeReported ? device.Mode.ToString() : string.Empty;
            ShowBoxType(row.Cells[ColumnBoxType], null, device.DeviceTypeMarker, TransportKind.Remote);
            row.Cells[ColumnClock].Value = device.ReaderClock?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            row.Cells[ColumnReads].Value = device.Reads == 0 ? null : device.Reads;
            row.Cells[ColumnLastRead].Value = DescribeLastRead(device.LastReadUtc);
            row.Cells[ColumnBeat].Value = DescribeElapsed(device.LastStatusLocal);
            PaintBattery(row.Cells[ColumnBattery], device.BatteryPercent);
            ShowCollecting(row.Cells[ColumnAction], _settings.IsCollecting(mac));
        }
    }

    /// <summary>Gives a remote box seen for the first time the next place after those already held.</summary>
    private void PlaceRemoteBox(string deviceMac)
    {
        if (!_boxPlaces.ContainsKey(deviceMac))
        {
            _boxPlaces[deviceMac] = _boxPlaces.Count == 0 ? 1 : _boxPlaces.Values.Max() + 1;
        }
    }

    private void SelectRowByTag(object? tag)
    {
        if (RowFor(tag) is { } row)
        {
            gridSlots.CurrentCell = row.Cells[ColumnSlotNumber];
        }
    }

    /// <summary>The link icon: a relay pair for a box answering through a relay, else the kind of link.</summary>
    private void ShowTransport(DataGridViewRow row, string? address, bool relayed)
    {
        var kind = LinkKindFor(address, null);
        row.Cells[ColumnTransport].Value = relayed ? TransportIcons.Relay() : TransportIcons.For(kind) ?? NoLink;
        row.Cells[ColumnTransport].ToolTipText = Transports.Describe(kind);
    }

    /// <summary>The kind of link an address is, with a serial port told apart by what the system says it is.</summary>
    private TransportKind LinkKindFor(string? address, BoxStatus? box)
    {
        if (box is not null && SlotDisplay.IsRelaySlave(box))
        {
            return TransportKind.Bluetooth;
        }

        return address is not null && _portKinds.TryGetValue(address, out var kind)
            ? Transports.Of(address, kind)
            : Transports.Of(address);
    }

    /// <summary>The link as the timing server names it, or null for no address.</summary>
    private string? TransportFor(string? address)
        => Transports.Of(address) == TransportKind.Unknown ? null : Transports.Describe(LinkKindFor(address, null));

    /// <summary>Lists the serial ports again, so each shows as USB or Bluetooth.</summary>
    private void RefreshPortKinds()
    {
        _portKinds.Clear();
        foreach (var port in SerialPortCatalog.List())
        {
            _portKinds[port.PortName] = port.Kind;
        }
    }

    private static void ShowCollecting(DataGridViewCell cell, bool collecting)
    {
        var text = collecting ? "Disconnect" : "Connect";
        if (!Equals(cell.Value, text))
        {
            cell.Value = text;
            cell.Style.ForeColor = collecting ? CollectingColour : Color.Empty;
        }
    }

    // ----- Clocks -------------------------------------------------------------------------

    private void ShowClock(DataGridViewCell cell, DateTime? time, DateTimeOffset? seenAt, TimeSpan? offset)
    {
        cell.Value = time?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        cell.ToolTipText = time is null ? string.Empty : DescribeClockOffset(offset);
        var colour = offset is { } off && off.Duration() > ClockDriftDetector.DefaultTolerance ? Brand.Red : Color.Empty;
        if (cell.Style.ForeColor != colour)
        {
            cell.Style.ForeColor = colour;
        }
    }

    /// <summary>
    /// How far the box clock was from the reference when it answered: the time it gave, less the
    /// reference time at the moment the answer arrived.
    /// </summary>
    private TimeSpan? ClockOffsetFor(DateTime? rtcTime, DateTimeOffset? seenAt)
        => rtcTime is { } time && seenAt is { } seen
            ? time - (seen.LocalDateTime + _networkTime.Correction)
            : null;

    private string DescribeClockOffset(TimeSpan? offset)
    {
        if (offset is not { } off)
        {
            return string.Empty;
        }

        var seconds = Math.Abs(off.TotalSeconds);
        return seconds < 0.5
            ? "in step with " + ReferenceName()
            : seconds.ToString("0.0", CultureInfo.CurrentCulture) + " s " + (off > TimeSpan.Zero ? "ahead of " : "behind ") + ReferenceName();
    }

    private string ReferenceName() => _networkTime.Synchronised ? "internet time" : "this PC's clock";

    private DateTime? SelectedRtcTime(int slotNumber, string? deviceMac)
        => SelectedBox(slotNumber, deviceMac)?.RtcTime ?? (deviceMac is null ? _fleet.GetStatus(slotNumber).RtcTime : null);

    private DateTimeOffset? SelectedRtcSeenAt(int slotNumber, string? deviceMac)
        => SelectedBox(slotNumber, deviceMac)?.RtcSeenAt ?? (deviceMac is null ? _fleet.GetStatus(slotNumber).RtcSeenAt : null);

    private BoxStatus? SelectedBox(int slotNumber, string? deviceMac)
        => deviceMac is null
            ? null
            : BoxesForSlot(slotNumber).FirstOrDefault(b => string.Equals(b.DeviceMac, deviceMac, StringComparison.OrdinalIgnoreCase));

    /// <summary>Sets the selected box's clock from the reference, once the operator confirms it.</summary>
    private async void OnSetClockClicked(object? sender, EventArgs e)
    {
        // The default button is No, as for Set all clocks.
        if (MessageBox.Show(this, $"Set the selected box's clock from {ReferenceName()}?", "Set clock",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }

        await RunCommandAsync((n, b) => _fleet.SetClockAsync(n, b, () => _networkTime.Now), "set clock from " + ReferenceName())
            .ConfigureAwait(true);
    }

    private void PumpNetworkTime() => _networkTime.Pump();

    // ----- The timer's regular work -------------------------------------------------------

    private async void RequestSettingsAsync()
    {
        foreach (var slot in _fleet.Slots)
        {
            await _fleet.RequestSettingsOnceAsync(slot.Number).ConfigureAwait(true);
        }
    }

    private async void RequestClocksAsync()
    {
        foreach (var slot in _fleet.Slots)
        {
            await _fleet.RequestTimeOnceAsync(slot.Number).ConfigureAwait(true);
        }
    }

    /// <summary>Tells each connected reader the chip code format chosen in the settings.</summary>
    private async void ApplyChipCodeFormatAsync()
    {
        foreach (var slot in _fleet.Slots)
        {
            await _fleet.ApplyChipCodeFormatAsync(slot.Number, _general.ChipCodesInHex).ConfigureAwait(true);
        }
    }

    private bool _sweeping;

    /// <summary>A short network sweep at most every fifth tick, placing whatever is new in empty slots.</summary>
    private async void PumpBackgroundDiscovery()
    {
        if (_sweeping)
        {
            return;
        }

        _sweeping = true;
        try
        {
            var found = await ReaderDiscovery.DiscoverAsync(TimeSpan.FromSeconds(1), 1, ReaderDiscovery.DefaultProbeInterval)
                .ConfigureAwait(true);
            _lastSweep = found;
            if (FillEmptySlots(found) > 0)
            {
                SyncSlotRows();
            }
        }
        catch (Exception ex) when (ex is System.Net.Sockets.SocketException or InvalidOperationException)
        {
            // A machine with no network simply finds nothing this time.
        }
        finally
        {
            _sweeping = false;
        }
    }

    /// <summary>What the last background sweep found, for the address check.</summary>
    private IReadOnlyList<DiscoveredReader> _lastSweep = [];

    /// <summary>
    /// A reader that answered the last sweep from a new address, and whose slot is not connected,
    /// is moved onto that address.
    /// </summary>
    private void FollowMovedAddresses()
    {
        foreach (var reader in _lastSweep)
        {
            var address = reader.Address.ToString();
            var slot = _fleet.Slots.FirstOrDefault(s => string.Equals(s.DeviceKey, reader.DeviceKey, StringComparison.OrdinalIgnoreCase));
            if (slot is null || string.Equals(slot.Address, address, StringComparison.OrdinalIgnoreCase)
                || _fleet.GetStatus(slot.Number).Connected || slot.Enabled
                || !Transports.Of(slot.Address).Equals(TransportKind.Network))
            {
                continue;
            }

            if (_fleet.ConfigureSlot(slot with { Address = address }) == SlotConfigurationResult.Ok)
            {
                lblStatus.Text = $"Box {reader.DeviceKey} moved to {address}; slot {slot.Number} follows it.";
            }
        }

        _lastSweep = [];
    }

    private HashSet<string> _knownPorts = new(StringComparer.OrdinalIgnoreCase);
    private bool _probingPorts;

    /// <summary>Probes a serial port that has just appeared, and places a dongle that answers on it.</summary>
    private async void WatchForDongles()
    {
        if (_probingPorts)
        {
            return;
        }

        var known = _knownPorts;
        var present = SerialPortCatalog.List().Where(static p => p.WorthProbing).Select(static p => p.PortName).ToList();
        _knownPorts = new HashSet<string>(present, StringComparer.OrdinalIgnoreCase);
        if (present.All(known.Contains))
        {
            return;
        }

        _probingPorts = true;
        try
        {
            RefreshPortKinds();
            // Only the ports that have just appeared are probed.
            var answered = await SerialDongleDiscovery.DiscoverAsync(null, known).ConfigureAwait(true);
            foreach (var dongle in answered)
            {
                _discoveredBoxes[dongle.PortName] = dongle.Boxes;
            }

            if (FillEmptySlots(answered) > 0)
            {
                lblStatus.Text = "Dongle found on " + string.Join(", ", answered.Select(static d => d.PortName)) + ".";
                SyncSlotRows();
            }
        }
        finally
        {
            _probingPorts = false;
        }
    }

    /// <summary>Asks the readers a sweep found for their mode and battery, so the grid has them before connecting.</summary>
    private async Task AskEchoBoxesAsync(IReadOnlyList<DiscoveredReader> found)
    {
        var replies = await ReaderStatusQuery.AskAsync(found.Select(static r => r.Address), TimeSpan.FromSeconds(1))
            .ConfigureAwait(true);
        foreach (var reply in replies)
        {
            if (reply.Mode != ReaderMode.Unknown)
            {
                _lastKnownMode[reply.DeviceKey] = reply.Mode;
            }

            if (reply.BatteryPercent is { } battery)
            {
                _lastKnownBattery[reply.DeviceKey] = battery;
            }
        }
    }

    // ----- Alarms -------------------------------------------------------------------------

    /// <summary>The name a reader is spoken by: its timing point, else its box, else its row.</summary>
    private string NameFor(int slotNumber, string? deviceMac)
    {
        var slot = _fleet.Slots[slotNumber - 1];
        var box = SelectedBox(slotNumber, deviceMac);
        return box?.TimingPoint ?? slot.TimingPoint ?? (deviceMac is null ? "Reader " + slotNumber : "Box " + deviceMac);
    }

    private bool IsLostReader(string key) => _watchdog.LostKeys.Contains(key, StringComparer.Ordinal);

    /// <summary>
    /// Runs the heartbeat watchdog over every reader switched on, and acts on what it says: a
    /// lost reader is switched off, alarmed and shown on the alert until it comes back.
    /// </summary>
    private void CheckHeartbeats()
    {
        var watched = new List<WatchedReader>();
        foreach (var slot in _fleet.Slots.Where(static s => s.IsConfigured))
        {
            var status = _fleet.GetStatus(slot.Number);
            var boxes = BoxesForSlot(slot.Number);
            var kind = Transports.Of(slot.Address);
            if (boxes.Count > 1)
            {
                foreach (var box in boxes)
                {
                    watched.Add(new WatchedReader($"box:{slot.Number}:{box.DeviceMac}", NameFor(slot.Number, box.DeviceMac),
                        kind, true, slot.Enabled && _fleet.IsBoxEnabled(slot.Number, box.DeviceMac), box.LastHeartbeatUtc));
                }
            }
            else
            {
                watched.Add(new WatchedReader($"slot:{slot.Number}", NameFor(slot.Number, null), kind, false,
                    slot.Enabled, status.LastHeartbeatUtc));
            }
        }

        foreach (var order in _watchdog.Examine(watched, DateTimeOffset.UtcNow))
        {
            switch (order.Action)
            {
                case WatchdogAction.Alarm:
                    _alarm ??= new BoxAlarm();
                    _alarm.Raise(order.Name + " is not responding.");
                    lblStatus.Text = order.Name + " is not responding.";
                    break;
                case WatchdogAction.Reconnect when order.Key.StartsWith("slot:", StringComparison.Ordinal):
                    var number = int.Parse(order.Key.Substring(5), CultureInfo.InvariantCulture);
                    ReconnectAsync(number);
                    break;
                case WatchdogAction.Recover:
                    lblStatus.Text = order.Name + " is answering again.";
                    break;
            }
        }

        ShowLostReaders();
    }

    private async void ReconnectAsync(int slotNumber)
    {
        await _fleet.DisconnectAsync(slotNumber).ConfigureAwait(true);
        _fleet.Connect(slotNumber);
    }

    /// <summary>Opens the alert while any reader is lost, and closes it once none is.</summary>
    private void ShowLostReaders()
    {
        if (!_watchdog.AnyLost)
        {
            _alarm?.Hush();
            _lostForm?.Hide();
            return;
        }

        if (_lostForm is null || _lostForm.IsDisposed)
        {
            _lostForm = new LostReaderForm();
            _lostForm.SilenceRequested += (_, _) =>
            {
                _watchdog.Silence();
                _alarm?.Hush();
            };
        }

        _lostForm.ShowLost(_watchdog.LostNames);
        if (!_lostForm.Visible)
        {
            _lostForm.Show(this);
        }
    }

    /// <summary>Says out loud each reader whose clock has just gone further off than the warning limit.</summary>
    private void CheckClocks()
    {
        var clocks = new List<ClockState>();
        foreach (var slot in _fleet.Slots.Where(s => _fleet.GetStatus(s.Number).Connected))
        {
            var boxes = BoxesForSlot(slot.Number);
            if (boxes.Count == 0)
            {
                var status = _fleet.GetStatus(slot.Number);
                clocks.Add(new ClockState($"slot:{slot.Number}", NameFor(slot.Number, null), slot.Number,
                    ClockOffsetFor(status.RtcTime, status.RtcSeenAt)));
            }

            foreach (var box in boxes)
            {
                clocks.Add(new ClockState($"box:{slot.Number}:{box.DeviceMac}", NameFor(slot.Number, box.DeviceMac), slot.Number,
                    ClockOffsetFor(box.RtcTime, box.RtcSeenAt)));
            }
        }

        var off = _clockDrift.Examine(clocks, ClockDriftDetector.WarnBeyond);
        if (off.Count == 0)
        {
            return;
        }

        var spoken = string.Join(" ", off.Select(c => c.Name + "'s clock is off by "
            + Math.Abs(c.Offset!.Value.TotalSeconds).ToString("0", CultureInfo.CurrentCulture) + " seconds."));
        _alarm ??= new BoxAlarm();
        _alarm.Raise(spoken);
        lblStatus.Text = spoken;
    }

    // ----- Reads --------------------------------------------------------------------------

    /// <summary>Shows the reads list again from what it holds now.</summary>
    private void ApplyReads()
    {
        lvReads.VirtualListSize = _rows.Count;
        lvReads.Invalidate();
    }

    private void OnClearGridClicked(object? sender, EventArgs e)
    {
        if (MessageBox.Show(this,
                "Disconnect every reader and empty the grid?\n\nNothing stored is deleted: the reads stay, and a box found again comes back.",
                "Clear grid", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }

        ClearGridAsync();
    }

    private async void ClearGridAsync()
    {
        await _fleet.ClearAllSlotsAsync().ConfigureAwait(true);
        _tallies.Clear();
        BuildSlotRows();
        lblStatus.Text = "Grid cleared. Stored reads are untouched.";
    }

    // ----- Export -------------------------------------------------------------------------

    private async void OnExportClicked(object? sender, EventArgs e)
    {
        using var dialog = new ExportForm(_store, _dataDirectory);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        if (dialog.SendToDatabase)
        {
            await PushSelectedAsync(dialog.Filter);
            return;
        }

        if (dialog.FilePath is null)
        {
            return;
        }

        try
        {
            if (!dialog.Live)
            {
                // A one-off file is a live file stopped at once: header, every read, footer.
                using var once = LiveExport.Start(_store, dialog.FilePath, dialog.Filter, dialog.Template, dialog.Preset, null, dialog.CodeBase);
                once.Stop();
                lblStatus.Text = $"Wrote {once.Written:N0} read(s) to {dialog.FilePath}."
                    + (once.Skipped == 0 ? string.Empty : $" {once.Skipped:N0} had no place in that format.");
                return;
            }

            _liveExport?.Stop();
            // A file that is already there is joined from when it was last written, not overwritten.
            _liveExport = File.Exists(dialog.FilePath)
                ? LiveExport.Continue(_store, dialog.FilePath, dialog.Filter, dialog.Template, dialog.Preset, null, dialog.CodeBase,
                    new DateTimeOffset(File.GetLastWriteTimeUtc(dialog.FilePath)).ToUnixTimeMilliseconds())
                : LiveExport.Start(_store, dialog.FilePath, dialog.Filter, dialog.Template, dialog.Preset, null, dialog.CodeBase);
            lblLiveFile.Text = "Live: " + dialog.FilePath;
            lblLiveFile.Visible = true;
            btnStopLive.Visible = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            lblStatus.Text = "Export failed: " + ex.Message;
        }
    }

    private void PumpLiveExport()
    {
        if (_liveExport is null)
        {
            return;
        }

        _liveExport.Pump();
        lblLiveFile.Text = _liveExport.Writing
            ? $"Live: {_liveExport.Path} ({_liveExport.Written:N0})"
            : $"Live file stopped: {_liveExport.Fault}";
        lblLiveFile.ForeColor = _liveExport.Writing ? Brand.Ink : Brand.Red;
    }

    private void OnStopLiveClicked(object? sender, EventArgs e)
    {
        _liveExport?.Stop();
        lblStatus.Text = _liveExport is null ? string.Empty : $"Live file closed after {_liveExport.Written:N0} read(s): {_liveExport.Path}";
        _liveExport = null;
        lblLiveFile.Visible = false;
        btnStopLive.Visible = false;
    }

    // ----- Dragging readers into course order ---------------------------------------------

    private Rectangle _dragFrom = Rectangle.Empty;
    private int _dragRow = -1;

    private void OnSlotMouseDown(object? sender, MouseEventArgs e)
    {
        var hit = gridSlots.HitTest(e.X, e.Y);
        // Only a slot row is dragged, and not from its button.
        if (e.Button != MouseButtons.Left || hit.RowIndex < 0 || gridSlots.Rows[hit.RowIndex].Tag is not int
            || gridSlots.Columns[hit.ColumnIndex].Name == ColumnAction)
        {
            _dragFrom = Rectangle.Empty;
            return;
        }

        _dragRow = hit.RowIndex;
        var size = SystemInformation.DragSize;
        _dragFrom = new Rectangle(new Point(e.X - size.Width / 2, e.Y - size.Height / 2), size);
    }

    private void OnSlotMouseMove(object? sender, MouseEventArgs e)
    {
        if ((e.Button & MouseButtons.Left) == 0 || _dragFrom == Rectangle.Empty || _dragFrom.Contains(e.X, e.Y)
            || gridSlots.IsCurrentCellInEditMode)
        {
            return;
        }

        _dragFrom = Rectangle.Empty;
        gridSlots.DoDragDrop(gridSlots.Rows[_dragRow].Tag!, DragDropEffects.Move);
    }

    private void OnSlotDragOver(object? sender, DragEventArgs e)
        => e.Effect = e.Data?.GetDataPresent(typeof(int)) == true ? DragDropEffects.Move : DragDropEffects.None;

    /// <summary>Puts the dragged reader where it was dropped, and numbers every slot in the new order.</summary>
    private void OnSlotDragDrop(object? sender, DragEventArgs e)
    {
        if (e.Data?.GetData(typeof(int)) is not int moved)
        {
            return;
        }

        var at = gridSlots.PointToClient(new Point(e.X, e.Y));
        var target = gridSlots.HitTest(at.X, at.Y).RowIndex;
        var order = gridSlots.Rows.Cast<DataGridViewRow>()
            .Select(static r => r.Tag).OfType<int>()
            .Where(n => _fleet.Slots[n - 1].IsConfigured || _fleet.Slots[n - 1].DeviceKey is not null)
            .ToList();
        order.Remove(moved);
        var before = target < 0 ? null : gridSlots.Rows[target].Tag as int?;
        var index = before is { } b && order.IndexOf(b) is >= 0 and var i ? i : order.Count;
        order.Insert(index, moved);

        for (var place = 0; place < order.Count; place++)
        {
            _fleet.SetPlace(order[place], place + 1);
        }

        BuildSlotRows();
        SelectRowByTag(moved);
        RefreshTimingPoints();
    }

    // ----- Settings -----------------------------------------------------------------------

    private void OnRememberBoxesChanged(object? sender, EventArgs e)
    {
        _general.RememberBoxes = chkRememberBoxes.Checked;
        _general.Save(_dataDirectory);
    }

    private void OnChipCodesInHexChanged(object? sender, EventArgs e)
    {
        _general.ChipCodesInHex = chkChipCodesInHex.Checked;
        _general.Save(_dataDirectory);
        // Each connected network reader is told on the next tick.
    }

    private async void OnServeRaceChanged(object? sender, EventArgs e)
    {
        _general.ServeRace = chkServeRace.Checked;
        _general.ServePort = (int)numServePort.Value;
        _general.Save(_dataDirectory);

        // Any change stops what runs, so a new port starts afresh.
        if (_raceServer is not null)
        {
            await _raceServer.StopAsync().ConfigureAwait(true);
            _raceServer = null;
            lblServeAddress.Text = string.Empty;
        }

        if (!_general.ServeRace)
        {
            return;
        }

        try
        {
            // Runs and tests keep the page on this machine; unset, it listens on every interface.
            var at = Environment.GetEnvironmentVariable("OUTREACH_SERVE_ADDRESS");
            var server = string.IsNullOrEmpty(at)
                ? new RaceWebServer(_store, _general.ServePort)
                : new RaceWebServer(_store, _general.ServePort) { ListenAddress = at! };
            await server.StartAsync().ConfigureAwait(true);
            _raceServer = server;
            lblServeAddress.Text = string.Join(Environment.NewLine, server.Addresses());
        }
        catch (Exception ex)
        {
            lblServeAddress.Text = "Could not serve: " + ex.Message;
        }
    }

    private void OnAdvancedChanged(object? sender, EventArgs e)
    {
        _ui.Advanced = chkAdvanced.Checked;
        _ui.Save(_dataDirectory);
        pnlAdvanced.Visible = chkAdvanced.Checked;
        // A relay account keeps the Scoring tab shown but withheld, whatever this says.
        ShowScoringTab(chkAdvanced.Checked || tabs.Withheld.Contains(tabScoring));
    }

    private void ShowScoringTab(bool show)
    {
        if (show && !tabs.TabPages.Contains(tabScoring))
        {
            // Inserting before the open tab would leave the bar marking the wrong one.
            var open = tabs.SelectedTab;
            tabs.TabPages.Insert(1, tabScoring);
            tabs.SelectedTab = open;
        }
        else if (!show && tabs.TabPages.Contains(tabScoring))
        {
            tabs.TabPages.Remove(tabScoring);
        }
    }

    private void OnSettingsBoxToggled(object? sender, EventArgs e)
    {
        pnlRemoteBody.Visible = chkRemoteSettings.Checked;
        pnlLocalBody.Visible = chkLocalSettings.Checked;
        LayoutSettingsBoxes();
    }

    /// <summary>Sizes each settings group to what it shows, so the groups stack without gaps.</summary>
    private void LayoutSettingsBoxes()
    {
        var gap = this.LogicalToDeviceUnits(8);
        // The boxes, not the panels: a panel on a tab page that is not shown reports Visible as false.
        grpRemote.Height = (chkRemoteSettings.Checked ? pnlRemoteBody.Bottom : chkRemoteSettings.Bottom) + gap;
        grpLocal.Height = (chkLocalSettings.Checked ? pnlLocalBody.Bottom : chkLocalSettings.Bottom) + gap;
        grpRaceScreen.Height = lblServeAddress.Bottom + gap * 2;
        grpField.Relayout(gap);
        grpScoring.Relayout(gap);
    }

    /// <summary>Sets the SQL controls from the saved settings, without saving them back.</summary>
    private void ShowSqlSettings()
    {
        _sqlLoading = true;
        try
        {
            txtSqlServer.Text = _push.Server;
            txtSqlDatabase.Text = _push.Database;
            rbSqlWindowsAuth.Checked = _push.WindowsAuth;
            rbSqlAuth.Checked = !_push.WindowsAuth;
            txtSqlUser.Text = _push.User;
            txtSqlPassword.Text = _push.Password;
            txtSqlProcedure.Text = _push.ProcedureName;
            chkSqlReaderAntenna.Checked = _push.IncludeReaderAndAntenna;
            chkSqlPushLive.Checked = _push.PushLive;
            // The user and password are only for an SQL sign-in.
            OnSqlAuthChanged(null, EventArgs.Empty);
        }
        finally
        {
            _sqlLoading = false;
        }

        ShowLocalState();
    }

    private SqlPushSettings CurrentSqlSettings() => _push with
    {
        Server = txtSqlServer.Text.Trim(),
        Database = txtSqlDatabase.Text.Trim(),
        WindowsAuth = rbSqlWindowsAuth.Checked,
        User = txtSqlUser.Text.Trim(),
        Password = txtSqlPassword.Text,
        ProcedureName = txtSqlProcedure.Text.Trim(),
        IncludeReaderAndAntenna = chkSqlReaderAntenna.Checked,
        PushLive = chkSqlPushLive.Checked,
    };

    /// <summary>Lines the buttons up along their bars, left to right.</summary>
    private void LayoutToolbars()
    {
        void Row(IEnumerable<Control> controls, int top)
        {
            var left = this.LogicalToDeviceUnits(8);
            foreach (var control in controls)
            {
                if (control is Button button)
                {
                    // Wide enough for the text at its boldest, so the beeper's state never pushes
                    // into its neighbour.
                    button.Size = new Size(
                        TextRenderer.MeasureText(button == btnBeeper ? "♪  Beeper off" : button.Text, _beeperOnFont).Width
                            + this.LogicalToDeviceUnits(20),
                        this.LogicalToDeviceUnits(28));
                }

                control.Location = new Point(left, top + (control is Label ? this.LogicalToDeviceUnits(6) : 0));
                left = control.Right + this.LogicalToDeviceUnits(8);
            }
        }

        var top = this.LogicalToDeviceUnits(8);
        Row(new Control[] { btnDiscover, btnConnectAll, btnDisconnectAll, btnSetAllClocks, btnClearGrid, btnExport, btnHelp, btnStopLive, lblLiveFile }, top);
        // The selected reader's name changes with the row, so its room is fixed.
        lblSelected.Size = new Size(this.LogicalToDeviceUnits(180), this.LogicalToDeviceUnits(20));
        lblRtc.AutoSize = true;
        Row(new Control[] { lblSelected, btnStart, btnStop, btnBeeper, btnBoxSettings, btnQueryClock, btnSetClock, btnRewind, btnStopRewind, lblRtc }, top);
        Row(new Control[] { btnZeroPoints, btnAllPoints, lblPointsSince }, top + this.LogicalToDeviceUnits(34));
    }

    // ----- Help and updates ---------------------------------------------------------------

    private void OnHelpClicked(object? sender, EventArgs e)
    {
        using var help = new HelpForm();
        help.ShowDialog(this);
    }

    /// <summary>Asks the release server, at most once a day, whether a newer version is out.</summary>
    private async void CheckForUpdateAsync()
    {
        if (!UpdateCheck.LastChecked.Due(_dataDirectory, DateTimeOffset.UtcNow))
        {
            return;
        }

        var current = typeof(MainForm).Assembly.GetName().Version ?? new Version(0, 0);
        var server = Environment.GetEnvironmentVariable("OUTREACH_RELEASE_SERVER");
        using var client = new HttpClient { Timeout = UpdateCheck.Timeout };
        _release = await UpdateCheck.LookAsync(current, client, UpdateCheck.Routes.GarvoTix,
            string.IsNullOrWhiteSpace(server) ? null : server).ConfigureAwait(true);
        UpdateCheck.LastChecked.Record(_dataDirectory, DateTimeOffset.UtcNow);

        if (_release is not null)
        {
            lblUpdate.Text = $"Version {_release.Version} is out - click to download";
            lblUpdate.Visible = true;
        }
    }

    private void OnUpdateNoticeClicked(object? sender, EventArgs e)
    {
        if (_release is null)
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(_release.DownloadUrl) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            lblStatus.Text = "Download it from " + _release.DownloadUrl;
        }
    }
}
