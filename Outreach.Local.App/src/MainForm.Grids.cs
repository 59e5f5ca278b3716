using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
using Outreach.Local.Core;
using Outreach.Local.Core.Fleet;
using Outreach.Local.Core.Storage;
using Outreach.Local.Core.Transport;
using Outreach.Local.Core.Ui;
using Outreach.Protocol.Local;

namespace Outreach.Local.App;

public sealed partial class MainForm : Form
{
    /// <summary>
    ///     Refreshes the connected-readers grid. A row that stands for one box is filled
    ///     from that box's own record; an inlet row is filled from the fleet's status for
    ///     that inlet and the boxes heard on it.
    /// </summary>
    private void RefreshSlotGrid()
    {
        // Rows are synced before any are filled, so every slot and every separately shown box has
        // a row to fill.
        SyncSlotRows();
        RefreshRemoteRows();
        var slots = _fleet.Slots;

        foreach (DataGridViewRow row in gridSlots.Rows)
        {
            if (row.Tag is BoxRow boxRow)
            {
                RefreshBoxRow(row, boxRow);
                continue;
            }
            // Inlet rows carry a 1-based slot number as their Tag. A tag that is not an int, or
            // falls outside the slot list, leaves the row untouched.
            if (row.Tag is not int slotNumber || slotNumber < 1 || slotNumber > slots.Count)
            {
                continue;
            }

            var slot = slots[slotNumber - 1];
            var status = _fleet.GetStatus(slot.Number);
            var boxes = BoxesForSlot(slot.Number);
            var severalBoxes = boxes.Count > 1;
            // Primary is the first box heard on the inlet, or null when none is.
            var primary = severalBoxes ? boxes[0] : boxes.FirstOrDefault();
            ShowTransport(row, slot.Address,
                primary is not null && SlotDisplay.IsRelaySlave(primary));

            // The address is only written while the cell is not being edited, so a name
            // being typed is not overwritten by the refresh.
            if (!row.Cells[ColumnAddress].IsInEditMode)
            {
                row.Cells[ColumnAddress].Value = slot.Address;
            }
            // The inlet's device key is learned only once, and never while several boxes share the
            // inlet, where one MAC would not stand for the whole inlet.
            if (status.DeviceMac != null && slot.DeviceKey is null && !severalBoxes)
            {
                _fleet.RememberDeviceKey(slot.Number, status.DeviceMac);
            }

            if (severalBoxes)
            {
                // Several boxes are heard on this inlet: the row shows the first of them.
                FillBoxColumns(row, boxes[0], status.Connected, LinkKindFor(slot.Address, boxes[0]));
            }
            else
            {
                // One box or none on this inlet: the row shows the inlet and whatever
                // answers on it.
                if (!row.Cells[ColumnTimingPoint].IsInEditMode)
                {
                    row.Cells[ColumnTimingPoint].Value = slot.TimingPoint;
                }
                // The device is taken first from the live status, then from a box heard on the
                // inlet, then from the remembered key. It can still be null for an inlet never
                // heard from.
                var device = status.DeviceMac ?? boxes.FirstOrDefault()?.DeviceMac ?? slot.DeviceKey;
                row.Cells[ColumnDevice].Value = device;
                ShowState(row.Cells[ColumnState], DescribeState(slot, status));
                var model = _fleet.ModelFor(device) ?? slot.Model;
                ShowBoxType(row.Cells[ColumnBoxType], model, status.DeviceType, LinkKindFor(slot.Address, primary));
                // A connected inlet shows the mode it reports now. A disconnected one falls back
                // to the first box's last known mode, and only then to the inlet's own.
                row.Cells[ColumnReaderMode].Value = ModeFor(device, status.Connected
                    ? status.ReaderMode
                    : boxes.FirstOrDefault()?.ReaderMode ?? status.ReaderMode, model);

                // With no device known, the reads are keyed by the slot, so the running total
                // still has a stable key.
                ShowRunningReads(row, device ?? SlotRowKey(slot.Number), status.ReadsReceived,
                    status.ReadsStored, status.ReadsRepeated, status.LastReadUtc, status.Connected);

                // The box's clock time is only shown while the inlet is connected.
                var box = boxes.FirstOrDefault();
                // The clock time is nulled while disconnected, but the seen-at time is still
                // passed, so ClockOffsetFor gets a null time rather than a stale one.
                var previewTime = status.Connected ? box?.RtcTime ?? status.RtcTime : null;
                var previewSeenAt = box?.RtcSeenAt ?? status.RtcSeenAt;
                ShowClock(row.Cells[ColumnClock], previewTime, previewSeenAt,
                    ClockOffsetFor(previewTime, previewSeenAt));
                ShowHeartbeat(row.Cells[ColumnBeat], status);

                var battery = status.BatteryPercent ?? boxes.FirstOrDefault()?.BatteryPercent;
                ShowBattery(row.Cells[ColumnBattery], device, battery);
                ShowRelay(row.Cells[ColumnRelay], primary);
            }

            // The lost-reader key has to match the row's kind. A box row uses "box:slot:mac" and
            // an inlet row uses "slot:number". A key in any other form never matches, so the row
            // would show as collecting.
            ShowCollecting(
                row.Cells[ColumnAction],
                severalBoxes
                    ? IsBoxCollecting(slot.Number, boxes[0].DeviceMac)
                      && !IsLostReader($"box:{slot.Number}:{boxes[0].DeviceMac}")
                    : slot.Enabled && !IsLostReader($"slot:{slot.Number}"));
        }
    }

    /// <summary>
    ///     Refreshes a row that stands for one box on an inlet. A box no longer heard on
    ///     that inlet leaves the row as it was.
    /// </summary>
    private void RefreshBoxRow(DataGridViewRow row, BoxRow boxRow)
    {
        var box = BoxesForSlot(boxRow.SlotNumber).FirstOrDefault(
            b => string.Equals(b.DeviceMac, boxRow.DeviceMac, StringComparison.OrdinalIgnoreCase));
        if (box is null)
        {
            return;
        }

        // Slot numbers are 1-based, so slot n sits at index n - 1.
        var slot = _fleet.Slots[boxRow.SlotNumber - 1];
        row.Cells[ColumnAddress].Value = slot.Address;
        ShowTransport(row, slot.Address, SlotDisplay.IsRelaySlave(box));
        ShowCollecting(
            row.Cells[ColumnAction],
            IsBoxCollecting(boxRow.SlotNumber, box.DeviceMac)
            && !IsLostReader($"box:{boxRow.SlotNumber}:{box.DeviceMac}"));
        FillBoxColumns(row, box, _fleet.GetStatus(boxRow.SlotNumber).Connected, LinkKindFor(slot.Address, box));
    }

    /// <summary>
    ///     Fills one row from a box's own record. Shared by every row that shows a single
    ///     box, so they agree on every column - the state, the clock, the beat, the battery.
    /// </summary>
    private void FillBoxColumns(
        DataGridViewRow row, BoxStatus box, bool connected, TransportKind link)
    {
        row.Cells[ColumnDevice].Value = box.DeviceMac;
        if (!row.Cells[ColumnTimingPoint].IsInEditMode)
        {
            row.Cells[ColumnTimingPoint].Value = box.TimingPoint;
        }
        var model = _fleet.ModelFor(box.DeviceMac);
        row.Cells[ColumnReaderMode].Value = ModeFor(box.DeviceMac, box.ReaderMode, model);
        ShowBoxType(row.Cells[ColumnBoxType], model, null, link);

        // What the box is plugged into, tinted by the relay's signal class.
        ShowRelay(row.Cells[ColumnRelay], box);
        ShowState(row.Cells[ColumnState], DescribeBoxState(box, connected));

        ShowBattery(row.Cells[ColumnBattery], box.DeviceMac, box.BatteryPercent);

        // Running totals from the box's own record, so the count moves while reading.
        ShowRunningReads(
            row, box.DeviceMac, box.ReadsReceived, box.ReadsStored, box.ReadsRepeated,
            box.LastReadUtc, connected);

        // A disconnected box has its clock and beat blanked, so values from its last connection do
        // not linger as if current.
        if (!connected)
        {
            row.Cells[ColumnClock].Value = null;
            row.Cells[ColumnBeat].Value = null;
            return;
        }

        ShowClock(
            row.Cells[ColumnClock], box.RtcTime, box.RtcSeenAt,
            ClockOffsetFor(box.RtcTime, box.RtcSeenAt));
        ShowBoxHeartbeat(row.Cells[ColumnBeat], box);
    }

    /// <summary>
    ///     Shows a box's reads as a running total, with an explanation of how much of it
    ///     was new to the database and how much was a replay of reads already held.
    /// </summary>
    private static void ShowReads(
        DataGridViewCell cell, long received, long stored, long repeated)
    {
        cell.Value = received;
        // Equal counts mean nothing was replayed. Otherwise, for example, 120 received might be
        // 100 new and 20 already held.
        cell.ToolTipText = received == stored
            ? $"{received} read(s), all new to this database"
            : $"{received} read(s): {stored} new, {repeated} already held. " +
              "A replay is absorbed by record number rather than duplicated, so nothing here is lost.";
    }

    /// <summary>
    ///     What a box's heartbeat says: not connected, not heard (no heartbeat, or none
    ///     recently), or its current activity.
    /// </summary>
    private static string DescribeBoxState(BoxStatus box, bool connected)
    {
        if (!connected)
        {
            return "not connected";
        }
        // A box that has never sent a heartbeat counts as not heard, the same as one whose last
        // heartbeat is older than StaleHeartbeatAfter.
        if (box.LastHeartbeatUtc is null
            || DateTimeOffset.UtcNow - box.LastHeartbeatUtc.Value > StaleHeartbeatAfter)
        {
            return "not heard";
        }
        return DescribeActivity(box.ReaderMode, box.Reading);
    }

    // What the box is plugged into, as its own column, with the cell tinted by the
    // relay link's signal class.
    private void ShowRelay(DataGridViewCell cell, BoxStatus? box)
    {
        var text = box is null ? string.Empty : SlotDisplay.Relay(box);

        // The text is written only when it differs from what the cell holds, so an unchanged relay
        // does not rewrite the cell on every tick.
        var changed = !string.Equals(cell.Value as string ?? string.Empty, text, StringComparison.Ordinal);
        if (changed)
        {
            cell.Value = text;
            cell.ToolTipText = text;
        }

        // A relayed link is coloured by its own signal, so the cell says whether the
        // link is sound at a glance rather than only when someone reads the number.
        var signal = box is null ? RelaySignal.None : SlotDisplay.RelaySignalOf(box);
        // Any other signal class maps to Color.Empty, which returns the cell to the grid's default
        // back colour.
        var colour = signal switch
        {
            RelaySignal.Good => RelayGoodBack,
            RelaySignal.Marginal => RelayMarginalBack,
            RelaySignal.NearLimit => RelayNearLimitBack,
            _ => Color.Empty,
        };
        // The tooltip is replaced only when the colour or the text changes, so the signal wording
        // survives refreshes that leave both as they were; with no signal it is the relay text.
        if (changed || cell.Style.BackColor != colour)
        {
            cell.Style.BackColor = colour;
            cell.ToolTipText = signal switch
            {
                RelaySignal.Good => "Good signal",
                RelaySignal.Marginal => "Marginal signal",
                RelaySignal.NearLimit => "Close to the limit: this link may drop",
                _ => text,
            };
        }
    }

    // What the box is, from its model, its type marker and the kind of link it is on.
    // The model itself is shown as the tooltip.
    private static void ShowBoxType(
        DataGridViewCell cell, string? model, byte? typeMarker, TransportKind link)
    {
        cell.Value = SlotDisplay.BoxType(model, typeMarker, link);
        var detail = model ?? string.Empty;
        if (cell.ToolTipText != detail)
        {
            cell.ToolTipText = detail;
        }
    }

    /// <summary>
    ///     Shows a state, coloured by whether the box is reading or idle. The colour is
    ///     only written when it changes, because the UI tick redraws this on every refresh.
    /// </summary>
    private static void ShowState(DataGridViewCell cell, string state)
    {
        cell.Value = state;
        Color colour;
        // The colour depends on these exact strings from DescribeActivity; any other wording gets
        // the default text colour.
        if (state == "reading")
        {
            colour = CollectingColour;
        }
        else if (state == "idle")
        {
            colour = NotCollectingColour;
        }
        else
        {
            colour = SystemColors.ControlText;
        }
        if (cell.Style.ForeColor != colour)
        {
            cell.Style.ForeColor = colour;
        }
    }

    /// <summary>
    ///     The age of the box's own last heartbeat, shown in the stale colour once it is
    ///     older than <see cref="StaleHeartbeatAfter" />.
    /// </summary>
    private static void ShowBoxHeartbeat(DataGridViewCell cell, BoxStatus box)
    {
        cell.Value = DescribeElapsed(box.LastHeartbeatUtc);
        var colour = box.LastHeartbeatUtc is not null
                     && DateTimeOffset.UtcNow - box.LastHeartbeatUtc.Value > StaleHeartbeatAfter
            ? StaleColour
            : SystemColors.ControlText;
        if (cell.Style.ForeColor != colour)
        {
            cell.Style.ForeColor = colour;
        }
    }

    // The age of an inlet's last heartbeat, for an inlet row. A row that stands for a
    // single box uses ShowBoxHeartbeat, which takes the value from that box's own record.
    private static void ShowHeartbeat(DataGridViewCell cell, ConnectionStatus status)
    {
        cell.Value = DescribeElapsed(status.LastHeartbeatUtc);

        // Only meaningful while a heartbeat is expected. A disconnected inlet keeps its
        // last ping time but is never shown as stale.
        var stale = status.Connected
                    && status.LastHeartbeatUtc is not null
                    && DateTimeOffset.UtcNow - status.LastHeartbeatUtc.Value > StaleHeartbeatAfter;
        var colour = stale ? StaleColour : SystemColors.ControlText;
        if (cell.Style.ForeColor != colour)
        {
            cell.Style.ForeColor = colour;
        }
    }

    private static string DescribeState(ReaderSlot slot, ConnectionStatus status)
    {
        if (!status.Connected)
        {
            // An enabled inlet is being reconnected; a disabled one that is configured
            // says it is not connected, and an unconfigured one says nothing at all.
            if (slot.Enabled)
            {
                return "reconnecting";
            }
            // An unconfigured, disabled inlet shows an empty state rather than "not connected".
            return slot.IsConfigured ? "not connected" : string.Empty;
        }

        return DescribeActivity(status.ReaderMode, status.Reading);
    }

    private static string DescribeMode(ReaderMode mode)
    {
        return mode switch
        {
            ReaderMode.Active => "Active",
            ReaderMode.Uhf => "UHF",
            _ => string.Empty,
        };
    }

    // Whether the box's model belongs to a family that can only read UHF.
    private static bool IsUhfOnlyBox(string? model)
    {
        return BoxModel.IsUhfOnly(BoxModel.FamilyOf(model));
    }

    // A UHF-only model is always shown as reading UHF, whatever mode it reports; any
    // other box shows exactly the mode it says it is reading in.
    private static string DescribeMode(ReaderMode mode, string? model)
    {
        // A UHF-only model shows "UHF" even when it reports Active; any other model shows its
        // reported mode, or blank for an unknown one.
        if (!IsUhfOnlyBox(model))
        {
            return DescribeMode(mode);
        }
        return "UHF";
    }

    private static string DescribeActivity(ReaderMode mode, bool? reading)
    {
        return SlotDisplay.Activity(mode, reading);
    }

    /// <summary>
    ///     Renders the last read for the Last read column in this computer's local time.
    /// </summary>
    private static string DescribeLastRead(DateTimeOffset? last)
    {
        if (last is null)
        {
            return string.Empty;
        }
        // The read is compared against today's date in local time, so a read just after local
        // midnight counts as today even where UTC is still on the day before.
        var local = last.Value.ToLocalTime().DateTime;

        // A read with today's date needs no date at all - that is the common case.
        // A read from an earlier day carries its date so it is not mistaken for one
        // from a run that is still under way.
        return local.Date == DateTime.Today
            ? local.ToString("HH:mm:ss", CultureInfo.CurrentCulture)
            : local.ToString("d MMM HH:mm:ss", CultureInfo.CurrentCulture);
    }

    /// <summary>
    ///     How long ago something was, as MM:SS under an hour and H:MM:SS after. A span
    ///     that comes out negative, because of the difference between two clocks, is
    ///     shown as zero.
    /// </summary>
    private static string DescribeElapsed(DateTimeOffset? last)
    {
        if (last is null)
        {
            return string.Empty;
        }
        var elapsed = DateTimeOffset.UtcNow - last.Value;
        // A timestamp slightly ahead of this computer's clock gives a negative span, which is
        // shown as 00:00.
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }
        // For example, 125 seconds shows as "02:05", 3725 seconds as "1:02:05" and 25 hours as
        // "25:00:00".
        return elapsed.TotalHours >= 1
            ? FormattableString.Invariant($"{(int)elapsed.TotalHours}:{elapsed.Minutes:00}:{elapsed.Seconds:00}")
            : elapsed.ToString(@"mm\:ss", CultureInfo.InvariantCulture);
    }

    // Right-click a timing point to close it off.
    private void OnTimingPointsMouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right)
        {
            return;
        }
        var hit = gridPoints.HitTest(e.X, e.Y);
        // Only a row whose first cell holds a non-blank name gets the menu; a right-click on empty
        // space or a blank row does nothing.
        if (hit.RowIndex < 0 || gridPoints.Rows[hit.RowIndex].Cells[0].Value is not string point
                             || string.IsNullOrWhiteSpace(point))
        {
            return;
        }

        // The clicked row is selected so the operator can see which point the menu acts on.
        gridPoints.ClearSelection();
        gridPoints.Rows[hit.RowIndex].Selected = true;

        var menu = new ContextMenuStrip();
        menu.Items.Add($"Close off '{point}'...", null, (_, _) => RetireTimingPoint(point));
        // Disposal is queued through BeginInvoke rather than done inside Closed, so the menu is
        // not torn down while it is still raising its own events. A new menu is built on every
        // right-click, and each one disposes of itself this way.
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        menu.Show(gridPoints, e.Location);
    }

    private void RetireTimingPoint(string point)
    {
        // No is the default button, so pressing Enter does not close off a point by accident.
        var answer = MessageBox.Show(
            this,
            $"Close off '{point}'?\n\n" +
            "It stops appearing as a place boxes are standing, so it drops off the race " +
            "screen and off the next event's list.\n\n" +
            "No reads are deleted. Everything it has already taken keeps this point against " +
            "it and still exports and still scores. Put a box back on the same name and it " +
            "comes back.",
            "Close off a timing point",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2);
        if (answer != DialogResult.Yes)
        {
            return;
        }

        var boxes = _store.RetireTimingPoint(point, DateTimeOffset.UtcNow);
        // A count of zero means the point had no box on it to take off.
        lblStatus.Text = boxes == 0
            ? $"'{point}' already had no box on it."
            : $"'{point}' closed off. {boxes:N0} box(es) taken off it; every read it took is " +
              "still held and still carries the point.";
        RefreshTimingPoints();
    }

    private void OnZeroPointsClicked(object? sender, EventArgs e)
    {
        // Local time, which the label then shows as "counting since HH:mm:ss".
        _pointsSince = DateTime.Now;
        RefreshTimingPoints();
    }

    private void OnAllPointsClicked(object? sender, EventArgs e)
    {
        _pointsSince = null;
        RefreshTimingPoints();
    }

    /// <summary>
    ///     The list in the order the Connected readers grid shows its rows, which is the
    ///     order somebody driving a swap reads it in. Points the grid has never named go
    ///     last, in the order they were first seen, so nothing is hidden for being new.
    /// </summary>
    private List<TimingPointSummary> InSlotOrder(
        IReadOnlyList<TimingPointSummary> summaries)
    {
        var place = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (DataGridViewRow row in gridSlots.Rows)
        {
            var point = Trimmed(row.Cells[ColumnTimingPoint].Value);
            if (point is not null && !place.ContainsKey(point))
            {
                // Each point takes the place of the first grid row that names it, compared
                // case-insensitively. For rows "Start", "Finish", "start", Start gets 0 and Finish
                // gets 1; the later "start" keeps 0.
                place[point] = place.Count;
            }
        }
        return summaries
            .Select((summary, index) => (summary, index))
            .OrderBy(x => place.TryGetValue(x.summary.TimingPoint ?? string.Empty, out var p)
                ? p
                : int.MaxValue)
            .ThenBy(x => x.index)
            .Select(x => x.summary)
            .ToList();
    }

    /// <summary>
    ///     Fills the timing points panel from <c>ReaderFleet.SummariseTimingPoints</c>, in
    ///     the order the Connected readers grid shows its rows, counting only since
    ///     <see cref="_pointsSince" /> when the operator has asked for a swap-over check.
    /// </summary>
    private void RefreshTimingPoints()
    {
        // Cells are only assigned when their value changes, so an unchanged grid is
        // not rewritten on every tick.
        void SetIfChanged(DataGridViewRow row, int column, object value)
        {
            var cell = row.Cells[column];
            if (!Equals(cell.Value, value))
            {
                cell.Value = value;
            }
        }

        lblPointsSince.Text = _pointsSince is { } since
            ? $"counting since {since:HH:mm:ss}"
            : string.Empty;

        IReadOnlyList<TimingPointSummary> summaries;
        try
        {
            summaries = _fleet.SummariseTimingPoints(_pointsSince);
        }
        catch (Exception)
        {
            // Next refresh tick retries; a transient SQLite lock must not
            // stop the whole UI timer.
            return;
        }
        summaries = InSlotOrder(summaries);

        // One row per summary, adding or removing rows as the number of points changes.
        while (gridPoints.Rows.Count > summaries.Count)
        {
            gridPoints.Rows.RemoveAt(gridPoints.Rows.Count - 1);
        }

        if (gridPoints.Rows.Count < summaries.Count)
        {
            gridPoints.Rows.Add(summaries.Count - gridPoints.Rows.Count);
        }

        for (var i = 0; i < summaries.Count; i++)
        {
            var summary = summaries[i];
            var row = gridPoints.Rows[i];
            SetIfChanged(row, 0, summary.TimingPoint);
            SetIfChanged(row, 1, summary.DeviceCount);
            SetIfChanged(row, 2, summary.ReadCount);
            SetIfChanged(row, 3, summary.UniqueChips);
            SetIfChanged(row, 4, DescribeLastRead(summary.LastReadUtc));
        }
    }

    // A value equal to its "not measured" marker is shown blank rather than as a
    // number, so "not measured" reads as that.
    private static string Unless<T>(T value, T unknown) where T : IEquatable<T>, IFormattable
    {
        // Invariant formatting keeps numbers free of culture separators; an RSSI or loop of 0, for
        // example, shows blank.
        return value.Equals(unknown) ? string.Empty : value.ToString(null, CultureInfo.InvariantCulture);
    }

    /// <summary>
    ///     Fills one Reads row from the window's cached slice of reads, so the list never
    ///     queries the database for what it paints.
    /// </summary>
    private void OnRetrieveVirtualItem(object? sender, RetrieveVirtualItemEventArgs e)
    {
        // The event must always set an item, so an index outside the cached slice gets a blank one
        // rather than throwing.
        if (e.ItemIndex < 0 || e.ItemIndex >= _rows.Count)
        {
            e.Item = new ListViewItem(string.Empty);
            return;
        }

        var read = _rows[e.ItemIndex];
        var item = new ListViewItem(
            read.ReceivedUtc.LocalDateTime.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture));
        item.SubItems.Add(read.DeviceMac);
        // Blank for a read that carries no timing point, which is worth seeing at a
        // glance during a swap.
        item.SubItems.Add(read.TimingPoint ?? string.Empty);
        item.SubItems.Add(Unless(read.LogId, 0u));
        item.SubItems.Add(read.ChipCode);
        item.SubItems.Add(read.ReadTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
        item.SubItems.Add(Unless(read.Loop, 0));
        item.SubItems.Add(Unless(read.Rssi, 0));
        // A read both rewound and already held is checked first, so it shows both facts. Only a
        // read with neither flag and slot number 0 is marked as coming via the server.
        var detail = read is null
            ? string.Empty
            : read.AlreadyHeld && read.IsRewind
                ? "rewind, already held"
                : read.AlreadyHeld
                    ? "already held"
                    : read.IsRewind
                        ? "rewind"
                        : read.SlotNumber == 0
                            ? "via server"
                            : string.Empty;
        item.SubItems.Add(detail);
        e.Item = item;
    }

    private static string? Trimmed(object? value)
    {
        // Null, empty and whitespace-only values all come back as null.
        return value?.ToString()?.Trim() is { Length: > 0 } text ? text : null;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The closing event is raised first, so a cancel keeps everything running.
        base.OnFormClosing(e);
        if (e.Cancel) return;
        // The timer stops first so no refresh tick runs against a fleet or store that is being
        // disposed.
        _uiTimer.Stop();
        _alarm?.Dispose();
        _lostForm?.Dispose();
        // Workers are stopped first so none is writing when the store closes. Waited for here, so
        // the program cannot end before they have.
        _fleet.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _store.Dispose();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            components?.Dispose();
            _localClient.Dispose();
            _cloudClient.Dispose();
        }

        base.Dispose(disposing);
    }
}
