/*
 * Runs the reader grid on the main form: editing slots, boxes and remote devices, switching them
 * on and off, sending commands to the selected reader, and the form's timer tick. Each grid row is
 * identified by its Tag: an int slot number, a BoxRow (a slot number and a box MAC) or a string
 * remote device MAC, and TryGetSlot and RowFor turn those tags back into fleet slots and rows.
 * Switching a reader on goes through RequireTimingPoint, which can prompt for a name and then
 * feeds it through OnSlotCellEndEdit exactly like a typed edit. Commands resolve the slot and box
 * from the current row, and OnUiTick drains queued reads and runs periodic work every 1, 5 and 20
 * ticks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using Outreach.Local.Core;
using Outreach.Local.Core.Discovery;
using Outreach.Local.Core.Fleet;
using Outreach.Local.Core.Settings;
using Outreach.Local.Core.Storage;
using Outreach.Local.Core.Timing;
using Outreach.Protocol;
using Outreach.Protocol.Local;

namespace Outreach.Local.App;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Places discovered readers into free slots and returns how many the fleet accepted. Readers
    /// go in ordinal device key order, so the same set of readers fills the slots in the same
    /// order; a reader whose key (compared ignoring case) already sits in a slot is skipped, and
    /// the loop stops once no free slot remains.
    /// </summary>
    private int FillEmptySlots(IReadOnlyList<DiscoveredReader> found)
    {
        var placed = 0;

        foreach (var reader in found.OrderBy(r => r.DeviceKey, StringComparer.Ordinal))
        {
            // Slots is read again on every pass rather than once, so a slot filled on the previous
            // pass can show as taken.
            var slots = _fleet.Slots;

            if (slots.Any(s => string.Equals(s.DeviceKey, reader.DeviceKey, StringComparison.OrdinalIgnoreCase)))
            {
                continue; // already configured as a slot
            }

            // A free slot must have neither an address nor a device key; a slot that holds a key
            // but no address is not reused.
            var empty = slots.FirstOrDefault(s => !s.IsConfigured && s.DeviceKey is null);
            if (empty is null)
            {
                break;
            }

            // The with expression copies the free slot with the reader's key, address and model.
            // Only Ok counts; on any other result the loop moves on and the same free slot is
            // offered to the next reader.
            if (_fleet.ConfigureSlot(empty with
            {
                DeviceKey = reader.DeviceKey,
                Address = reader.Address.ToString(),
                Model = reader.Model
            })
                == SlotConfigurationResult.Ok)
            {
                placed++;
            }
        }

        return placed;
    }

    /// <summary>
    /// Gathers the tags of configured slot and box rows first, then asks for any missing timing
    /// point one row at a time; a cancelled prompt abandons the whole Connect all, so nothing
    /// connects.
    /// </summary>
    private void OnConnectAllClicked(object? sender, EventArgs e)
    {
        var identities = new List<object>();
        foreach (DataGridViewRow row in gridSlots.Rows)
        {
            // Remote device rows (string tags) and slots without an address take no part in
            // Connect all.
            if (row.Tag is not (int or BoxRow) || !TryGetSlot(row, out var slot) || slot is null || !slot.IsConfigured)
            {
                continue;
            }

            identities.Add(row.Tag!);
        }

        foreach (var identity in identities)
        {
            // A row that has left the grid since it was gathered is passed over rather than
            // stopping the loop.
            if (RowFor(identity) is not null && !RequireTimingPoint(identity))
            {
                return;
            }
        }

        _fleet.ConnectAll();
        lblStatus.Text = "Connected to every configured reader.";
    }

    private async void OnDisconnectAllClicked(object? sender, EventArgs e)
    {
        // ConfigureAwait(true) resumes on the form's thread, where the label may be set.
        await _fleet.DisconnectAllAsync().ConfigureAwait(true);
        lblStatus.Text = "Disconnected. Reads already stored are kept.";
    }

    /// <summary>
    /// Applies an edited cell to whatever the row stands for. Box rows and remote device rows react
    /// only to the timing point column; slot rows send both the trimmed address and timing point to
    /// the fleet, and on refusal the cells go back to the stored values.
    /// </summary>
    private void OnSlotCellEndEdit(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || e.RowIndex >= gridSlots.Rows.Count)
        {
            return;
        }

        var row = gridSlots.Rows[e.RowIndex];

        if (row.Tag is BoxRow boxRow)
        {
            if (string.Equals(gridSlots.Columns[e.ColumnIndex].Name, ColumnTimingPoint, StringComparison.Ordinal))
            {
                var name = Trimmed(row.Cells[ColumnTimingPoint].Value);
                _fleet.SetBoxTimingPoint(boxRow.SlotNumber, boxRow.DeviceMac, name);
                lblStatus.Text = $"Box {boxRow.DeviceMac} is now {name ?? "unnamed"}.";
            }

            return;
        }

        if (row.Tag is string remoteDevice)
        {
            if (string.Equals(gridSlots.Columns[e.ColumnIndex].Name, ColumnTimingPoint, StringComparison.Ordinal))
            {
                // The rename is started and not awaited, so the handler returns at once.
                _ = RenameRemoteDeviceAsync(remoteDevice, Trimmed(row.Cells[ColumnTimingPoint].Value));
            }

            return;
        }

        if (!TryGetSlot(row, out var slot) || slot is null)
        {
            return;
        }

        var address = Trimmed(row.Cells[ColumnAddress].Value);
        var timingPoint = Trimmed(row.Cells[ColumnTimingPoint].Value);

        var boxesHere = BoxesForSlot(slot.Number);
        // Only a timing point edit takes this path; an address edit on a slot with several boxes
        // still reconfigures the slot below.
        if (boxesHere.Count > 1 &&
            string.Equals(gridSlots.Columns[e.ColumnIndex].Name, ColumnTimingPoint, StringComparison.Ordinal))
        {
            // A slot with several boxes names each one, not the group.
            _fleet.SetBoxTimingPoint(slot.Number, boxesHere[0].DeviceMac, timingPoint);
            lblStatus.Text = $"Box {boxesHere[0].DeviceMac} is now {timingPoint ?? "unnamed"}.";
            return;
        }

        var result = _fleet.ConfigureSlot(
            slot with { Address = address, TimingPoint = timingPoint });

        if (result == SlotConfigurationResult.Ok)
        {
            ShowTransport(row, address, relayed: false);
            // Queued with BeginInvoke so the port kinds and slot rows are refreshed after this
            // end-edit event has finished, not inside it.
            BeginInvoke(() =>
            {
                RefreshPortKinds();
                SyncSlotRows();
            });
            lblStatus.Text = $"Slot {slot.Number} updated.";
            return;
        }

        // The fleet refused the change, so the cells are put back to the stored values and the
        // grid never shows an address or name that is not in effect.
        row.Cells[ColumnAddress].Value = slot.Address;
        row.Cells[ColumnTimingPoint].Value = slot.TimingPoint;

        lblStatus.Text = result switch
        {
            SlotConfigurationResult.DuplicateAddress =>
                "Another slot already points at that address. Two connections to one box waste its three slots.",
            SlotConfigurationResult.DuplicateDevice =>
                "Another slot already points at that box.",
            SlotConfigurationResult.SlotIsConnected =>
                "Switch Connect off before changing the address of a reader that is connected.",
            _ => "That slot could not be changed."
        };
    }

    /// <summary>
    /// Returns true when the row already has a non-blank timing point. Otherwise shows a modal
    /// prompt offering known names; on OK the name is written into the cell and OnSlotCellEndEdit
    /// is run so it reaches the fleet like a typed edit. Returns false, with a status message, when
    /// the row is gone or the prompt is cancelled.
    /// </summary>
    private bool RequireTimingPoint(object identity)
    {
        var row = RowFor(identity);
        if (row is null)
        {
            lblStatus.Text = "Not connected: that reader is no longer in the grid.";
            return false;
        }

        if (!string.IsNullOrWhiteSpace(Trimmed(row.Cells[ColumnTimingPoint].Value)))
        {
            return true;
        }

        using var prompt = new TimingPointPromptForm(DescribeReaderRow(row), KnownTimingPoints());
        if (prompt.ShowDialog(this) != DialogResult.OK)
        {
            lblStatus.Text = "Not connected: a reader needs a timing point name.";
            return false;
        }

        // The row is looked up again by its tag because the form keeps running while the dialog is
        // open, and the row held before it may no longer be in the grid.
        row = RowFor(identity);
        if (row is null)
        {
            lblStatus.Text = "Not connected: that reader is no longer in the grid.";
            return false;
        }

        row.Cells[ColumnTimingPoint].Value = prompt.TimingPointName;

        // Synthesized end-edit arguments carry the timing point column and the row's current
        // index, so the edit follows the path for that row's kind.
        OnSlotCellEndEdit(gridSlots, new DataGridViewCellEventArgs(
            gridSlots.Columns[ColumnTimingPoint].Index, row.Index));

        return true;
    }

    /// <summary>
    /// Finds the row whose Tag equals the identity, skipping the grid's new-row placeholder; Equals
    /// compares boxed int and string tags by value. Returns null for a null identity or no match.
    /// </summary>
    private DataGridViewRow? RowFor(object? identity)
    {
        if (identity is null)
        {
            return null;
        }

        foreach (DataGridViewRow candidate in gridSlots.Rows)
        {
            if (!candidate.IsNewRow && Equals(candidate.Tag, identity))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Collects timing point names from the store, from the slot configuration and from what is
    /// typed in the grid, including names not yet saved. Duplicates across the sources are passed
    /// on as they are; ordering is left to TimingPointPicker.InOfferedOrder.
    /// </summary>
    private IEnumerable<string> KnownTimingPoints()
    {
        var candidates = new List<string>();

        try
        {
            // Only a SqliteException is absorbed here; any other exception from the store
            // propagates to the caller.
            candidates.AddRange(_store.TimingPointNames());
        }
        catch (SqliteException)
        {
            // The prompt simply offers nothing to pick from.
        }

        foreach (var slot in _fleet.Slots)
        {
            if (!string.IsNullOrWhiteSpace(slot.TimingPoint))
            {
                candidates.Add(slot.TimingPoint!);
            }
        }

        foreach (DataGridViewRow row in gridSlots.Rows)
        {
            var typed = Trimmed(row.Cells[ColumnTimingPoint].Value);
            if (typed is not null)
            {
                candidates.Add(typed);
            }
        }

        return TimingPointPicker.InOfferedOrder(candidates);
    }

    /// <summary>
    /// Text naming the row in the timing point prompt: box rows and remote rows by MAC, slot rows
    /// by slot number, anything else generically.
    /// </summary>
    private string DescribeReaderRow(DataGridViewRow row) => row.Tag switch
    {
        BoxRow boxRow => "Box " + boxRow.DeviceMac,
        string mac => "Box " + mac,
        _ when TryGetSlot(row, out var slot) && slot is not null => $"Slot {slot.Number}",
        _ => "This reader"
    };

    /// <summary>
    /// Handles a click in the action column, toggling the row's reader. Switching on asks for a
    /// timing point first; switching off never does. The row kind decides the path: remote device,
    /// box, slot with several boxes (acts on its first box), or a single-reader slot.
    /// </summary>
    private async void OnSlotActionClicked(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0)
        {
            return;
        }

        if (!string.Equals(gridSlots.Columns[e.ColumnIndex].Name, ColumnAction, StringComparison.Ordinal))
        {
            return;
        }

        var row = gridSlots.Rows[e.RowIndex];

        // Whatever this reader leaves showing goes to it.
        SelectRowByTag(row.Tag);

        if (row.Tag is string mac)
        {
            // Switching on asks for a timing point first. Switching off
            // never needs one.
            if (!_settings.IsCollecting(mac) && !RequireTimingPoint(row.Tag!))
            {
                return;
            }

            ToggleRemoteCollection(mac);
            RefreshRemoteRows();
            return;
        }

        if (row.Tag is BoxRow boxRow)
        {
            if (!IsBoxCollecting(boxRow.SlotNumber, boxRow.DeviceMac) &&
                !RequireTimingPoint(row.Tag!))
            {
                return;
            }

            await ToggleBoxAsync(boxRow).ConfigureAwait(true);
            return;
        }

        if (!TryGetSlot(row, out var slot) || slot is null)
        {
            return;
        }

        var slotNumber = slot.Number;

        var boxesAtThisSlot = BoxesForSlot(slotNumber);
        // A slot row with several boxes behaves like the row of its first box.
        if (boxesAtThisSlot.Count > 1)
        {
            if (!IsBoxCollecting(slotNumber, boxesAtThisSlot[0].DeviceMac) &&
                !RequireTimingPoint(row.Tag!))
            {
                return;
            }

            await ToggleBoxAsync(new BoxRow(slotNumber, boxesAtThisSlot[0].DeviceMac)).ConfigureAwait(true);
            return;
        }

        // The off path is checked before the address check, so a slot that is connected or enabled
        // can be switched off even after its address was cleared.
        if (_fleet.GetStatus(slotNumber).Connected || slot.Enabled)
        {
            await _fleet.DisconnectAsync(slotNumber).ConfigureAwait(true);
            lblStatus.Text = $"Disconnected slot {slotNumber}.";
            return;
        }

        if (!slot.IsConfigured)
        {
            lblStatus.Text = $"Slot {slotNumber} has no address.";
            return;
        }

        if (!RequireTimingPoint(row.Tag!))
        {
            return;
        }

        _fleet.Connect(slotNumber);
        lblStatus.Text = $"Slot {slotNumber} connected.";
    }

    /// <summary>
    /// Switches one box on or off; slot numbers are 1-based, hence the - 1. Off disables the box
    /// and disconnects the port once no box on the slot stays enabled. On with the port closed
    /// first disables the slot's other boxes, then enables this one and connects if the slot has an
    /// address; with the port already open the other boxes keep their state. Example: slot 2
    /// closed, boxes A and B, click B: A off, B on, connect; then click A: both collect.
    /// </summary>
    private async Task ToggleBoxAsync(BoxRow boxRow)
    {
        var slot = _fleet.Slots[boxRow.SlotNumber - 1];

        if (IsBoxCollecting(boxRow.SlotNumber, boxRow.DeviceMac))
        {
            _fleet.SetBoxEnabled(boxRow.SlotNumber, boxRow.DeviceMac, false);

            if (!BoxesForSlot(boxRow.SlotNumber).Any(b => _fleet.IsBoxEnabled(boxRow.SlotNumber, b.DeviceMac)))
            {
                await _fleet.DisconnectAsync(boxRow.SlotNumber).ConfigureAwait(true);
            }

            lblStatus.Text = $"Box {boxRow.DeviceMac} switched off. Reads already stored are kept.";
            return;
        }

        // A port collects one group at a time: its boxes answer one conversation.
        if (!IsPortOpen(boxRow.SlotNumber))
        {
            foreach (var other in BoxesForSlot(boxRow.SlotNumber))
            {
                if (!string.Equals(other.DeviceMac, boxRow.DeviceMac, StringComparison.OrdinalIgnoreCase))
                {
                    _fleet.SetBoxEnabled(boxRow.SlotNumber, other.DeviceMac, false);
                }
            }
        }

        _fleet.SetBoxEnabled(boxRow.SlotNumber, boxRow.DeviceMac, true);

        if (!IsPortOpen(boxRow.SlotNumber) && slot.IsConfigured)
        {
            _fleet.Connect(boxRow.SlotNumber);
        }

        lblStatus.Text = $"Collecting from box {boxRow.DeviceMac}.";
    }

    /// <summary>
    /// A port counts as open when it is connected or merely enabled, so an enabled slot still
    /// connecting is not connected a second time.
    /// </summary>
    private bool IsPortOpen(int slotNumber) =>
        _fleet.GetStatus(slotNumber).Connected || _fleet.Slots[slotNumber - 1].Enabled;

    private bool IsBoxCollecting(int slotNumber, string deviceMac) =>
        IsPortOpen(slotNumber) && _fleet.IsBoxEnabled(slotNumber, deviceMac);

    /// <summary>
    /// Maps a slot or box row to its fleet slot; slot numbers must lie from 1 to SlotCount. Any
    /// other tag maps to 0 and returns false with slot null.
    /// </summary>
    private bool TryGetSlot(DataGridViewRow row, out ReaderSlot? slot)
    {
        slot = null;

        var slotNumber = row.Tag switch
        {
            int n => n,
            BoxRow b => b.SlotNumber,
            _ => 0
        };

        if (slotNumber < 1 || slotNumber > _fleet.SlotCount)
        {
            return false;
        }

        slot = _fleet.Slots[slotNumber - 1];
        return true;
    }

    /// <summary>The box commands are addressed to, or null when the selected row names none.</summary>
    private string? SelectedDeviceMac
    {
        get
        {
            var row = gridSlots.CurrentRow;

            // A slot row falls back to the first box seen on that slot; a remote device row gives
            // null.
            if (row?.Tag is BoxRow boxRow)
            {
                return boxRow.DeviceMac;
            }

            if (row?.Tag is int slotNumber)
            {
                var boxes = BoxesForSlot(slotNumber);
                return boxes.Count > 0 ? boxes[0].DeviceMac : null;
            }

            return null;
        }
    }

    /// <summary>
    ///     The number operators see in the selected row's slot column, or 0.
    /// </summary>
    private int SelectedRowNumber
    {
        get
        {
            // Reads the number shown in the slot column, which may differ from the fleet slot
            // number used for commands.
            return gridSlots.CurrentRow?.Cells[ColumnSlotNumber].Value is int number ? number : 0;
        }
    }

    /// <summary>
    /// 0 means no slot or box row is selected; every command handler checks for it before acting.
    /// </summary>
    private int SelectedSlotNumber
    {
        get
        {
            if (gridSlots.CurrentRow is null ||
                !TryGetSlot(gridSlots.CurrentRow, out var slot) ||
                slot is null)
            {
                return 0;
            }

            return slot.Number;
        }
    }


    private async void OnStartClicked(object? sender, EventArgs e) =>
        await RunCommandAsync((n, b) => _fleet.StartReadingAsync(n, b), "start").ConfigureAwait(true);

    private async void OnStopClicked(object? sender, EventArgs e) =>
        await RunCommandAsync((n, b) => _fleet.StopReadingAsync(n, b), "stop").ConfigureAwait(true);

    private void OnBoxSettingsClicked(object? sender, EventArgs e)
    {
        var slotNumber = SelectedSlotNumber;

        if (slotNumber == 0)
        {
            lblStatus.Text = "Select a reader row first.";
            return;
        }

        using var form = new BoxSettingsForm(_fleet, slotNumber, SelectedDeviceMac);
        form.ShowDialog(this);
    }

    private async void OnBeeperClicked(object? sender, EventArgs e)
    {
        var slotNumber = SelectedSlotNumber;

        if (slotNumber == 0)
        {
            lblStatus.Text = "Select a reader row first.";
            return;
        }

        var box = SelectedDeviceMac;
        // Toggles against the state the box last reported, then the last value sent, then off.
        // Example: nothing reported and nothing sent gives false, so turnOn is true.
        var turnOn = !(ReportedBeeper(slotNumber, box) ?? _fleet.LastBeeperSent(slotNumber, box) ?? false);

        var result = await _fleet.SetBeeperAsync(slotNumber, turnOn, box).ConfigureAwait(true);
        var target = box is null ? $"Reader {SelectedRowNumber}" : "Box " + box;

        lblStatus.Text = result.Sent
            ? target + ": beeper " + (turnOn ? "on" : "off") + " sent."
            : target + ": beeper not sent - " + result.Error + ".";
    }

    /// <summary>
    ///     The state the selected box last reported, so the button shows what
    ///     is actually happening rather than what was last asked for.
    /// </summary>
    private bool? ReportedBeeper(int slot, string? box)
    {
        // Only a box whose relay role is Slave reports its own beeper state; otherwise the slot's
        // status is used.
        var boxStatus = box is null
            ? null
            : BoxesForSlot(slot).FirstOrDefault(
                b => string.Equals(b.DeviceMac, box, StringComparison.OrdinalIgnoreCase) &&
                     b.RelayRole == RelayRole.Slave);

        return boxStatus is null ? _fleet.GetStatus(slot).BeeperOn : boxStatus.BeeperOn;
    }

    private async void OnQueryClockClicked(object? sender, EventArgs e) =>
        await RunCommandAsync((n, b) => _fleet.RequestTimeAsync(n, b), "query RTC").ConfigureAwait(true);

    /// <summary>
    /// Shared path for simple commands: the slot and box are read before the await, then the status
    /// line reports whether the command was sent or the fleet's error.
    /// </summary>
    private async Task RunCommandAsync(Func<int, string?, Task<CommandResult>> command, string description)
    {
        var slotNumber = SelectedSlotNumber;

        if (slotNumber == 0)
        {
            lblStatus.Text = "Select a reader row first.";
            return;
        }

        var box = SelectedDeviceMac;
        var result = await command(slotNumber, box).ConfigureAwait(true);
        var target = box is null ? $"Reader {SelectedRowNumber}" : "Box " + box;

        lblStatus.Text = result.Sent
            ? $"{target}: {description} sent."
            : $"{target}: {description} not sent - {result.Error}.";
    }

    private async void OnRewindClicked(object? sender, EventArgs e)
    {
        var slotNumber = SelectedSlotNumber;

        if (slotNumber == 0)
        {
            lblStatus.Text = "Select a reader row first.";
            return;
        }

        var box = SelectedDeviceMac;
        var target = box is null ? $"Reader {SelectedRowNumber}" : "Box " + box;
        using var dialog = new RewindForm(target);

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // Any choice other than a time window or fetching everything does nothing.
        if (dialog.Choice == RewindChoice.TimeWindow)
        {
            var result = await _fleet.RewindBetweenAsync(slotNumber, dialog.From, dialog.To, box).ConfigureAwait(true);

            // Always absorbed, never refused: a window that is part stored
            // and part not is simply replayed.
            lblStatus.Text = result.Sent
                ? $"{target}: replaying {dialog.From:ddd d MMM HH:mm:ss} to {dialog.To:HH:mm:ss}. " +
                  "Anything already stored is absorbed."
                : target + ": rewind not requested - " + result.Error + ".";
        }
        else if (dialog.Choice == RewindChoice.FetchEverything)
        {
            var result = await _fleet.FetchEverythingAsync(slotNumber, box).ConfigureAwait(true);

            lblStatus.Text = result.Sent
                ? target + ": fetching everything the reader holds. Anything already stored is absorbed."
                : target + ": fetch not requested - " + result.Error + ".";
        }
    }

    /// <summary>
    ///     Ends the replay or fetch the selected reader is still working through.
    /// </summary>
    private async void OnStopRewindClicked(object? sender, EventArgs e) =>
        await RunCommandAsync((n, b) => _fleet.StopRewindAsync(n, b), "stop rewind").ConfigureAwait(true);

    private async void OnSetAllClocksClicked(object? sender, EventArgs e)
    {
        var question = string.Join(Environment.NewLine, new[]
        {
            "Set the clock on every connected reader?",
            string.Empty,
            $"Reference: {ReferenceName()}.",
            string.Empty,
            "This is the clock that stamps chip reads. A box with a working GPS fix keeps it",
            "right by itself and is better left alone, so use this when GPS is not working —",
            "or use Set clock on one row to correct a single box.",
            string.Empty,
            "The command carries whole seconds, so the fleet will agree to about one second."
        });

        // Button2 makes No the default, so pressing Enter does not reset every clock.
        if (MessageBox.Show(
                this,
                question,
                "Set all reader clocks",
               MessageBoxButtons.YesNo,
               MessageBoxIcon.Warning,
               MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }

        // A function is passed rather than one time value, so the fleet reads the reference time
        // when it needs it.
        var results = await _fleet.SetClockOnAllAsync(() => _networkTime.Now)
            .ConfigureAwait(true);

        var sent = results.Count(r => r.Sent);

        // An empty result means no reader was connected. Example: three results with two sent
        // reads "Clock set on 2 of 3 connected readers".
        lblStatus.Text = results.Count == 0
            ? "No readers are connected."
            : $"Clock set on {sent} of {results.Count} connected readers from {ReferenceName()}.";
    }

    /// <summary>
    ///     Asks every connected reader what it is reading, at most once per
    ///     <see cref="AskReadingEvery"/> for each slot.
    /// </summary>
    private void AskWhoIsReading()
    {
        // Skips slots that are not connected or whose mode is unknown. A slot never asked reads as
        // DateTime.MinValue, so it is asked at once; the time is stored before the request, so the
        // next ask waits a full interval whatever the outcome.
        foreach (var slot in _fleet.Slots)
        {
            var status = _fleet.GetStatus(slot.Number);

            if (!status.Connected || status.ReaderMode == ReaderMode.Unknown)
            {
                continue;
            }

            var asked = _askedReading.GetValueOrDefault(slot.Number);
            if (DateTime.UtcNow - asked >= AskReadingEvery)
            {
                _askedReading[slot.Number] = DateTime.UtcNow;
                _fleet.RequestReadingStatusAsync(slot.Number);
            }
        }
    }

    /// <summary>
    /// The form timer's work, keyed on the tick count: every tick drains reads, refreshes the
    /// selected reader and follows moved addresses; every fifth tick refreshes the grid and runs
    /// the checks and requests; every twentieth tick polls and pushes; remote devices refresh every
    /// RemoteDeviceRefreshEveryTicks ticks.
    /// </summary>
    private void OnUiTick(object? sender, EventArgs e)
    {
        AskWhoIsReading();

        var added = 0;

        // Takes every read queued by the fleet since the last tick.
        while (_fleet.TryDequeue(out var row) && row is not null)
        {
            _rows.Add(row);
            added++;
        }

        // Remote rows are passings, written on their own writer thread; they
        // enter the display here, on the form's thread, because the ListView
        // is not thread-safe.
        added += DrainRemoteRows();

        if (added > 0)
        {
            // Drops the oldest reads. Example: with a limit of 1000 and 1012 rows, the first 12
            // are removed before the virtual list size is set and the last row scrolled into view.
            if (_rows.Count > MaxDisplayedReads)
            {
                _rows.RemoveRange(0, _rows.Count - MaxDisplayedReads);
            }

            lvReads.VirtualListSize = _rows.Count;
            lvReads.EnsureVisible(_rows.Count - 1);
        }

        RefreshSelectedReader();

        _ticks++;

        if (_ticks % 20 == 0)
        {
            PollRemoteAsync();
        }

        // Nothing at the other end answers when a device disappears, so the
        // absent ones have to be found by asking.
        if (_ticks % RemoteDeviceRefreshEveryTicks == 0)
        {
            RefreshRemoteDevicesAsync();
        }

        // Static IP and DHCP both re-address a device, and routing to the old
        // address answers nothing at all, so the addresses the cards last
        // reported are checked against what the network says now.
        FollowMovedAddresses();

        if (_ticks % 5 == 0)
        {
            _fleet.BindLateKnownBoxes();

            RefreshSlotGrid();
            RefreshTimingPoints();

            // The export file is written here, on the form's thread, because
            // WinForms prompts must run on the UI thread and Box.Name lives
            // in the grid.
            PumpLiveExport();
            CheckHeartbeats();
            CheckReadingStops();
            CheckClocks();
            ApplyChipCodeFormatAsync();

            // Same cadence as the heartbeat: nothing is open until the array
            // has been seen once, and every seen box is asked once.
            RequestSettingsAsync();
            RequestClocksAsync();
            PumpNetworkTime();
            PumpBackgroundDiscovery();
            WatchForDongles();
        }

        // One batch per endpoint every twenty ticks regardless of row volume.
        if (_ticks % 20 == 0)
        {
            PushLiveAsync();
            PushToTimingServersAsync();
        }
    }

    /// <summary>
    /// Updates the labels and beeper button for the selected reader. With no selection they are
    /// cleared; the device falls back to the MAC in the slot's status, and the clock label turns
    /// red when its offset exceeds ClockDriftDetector.DefaultTolerance.
    /// </summary>
    private void RefreshSelectedReader()
    {
        var slotNumber = SelectedSlotNumber;

        if (slotNumber == 0)
        {
            lblSelected.Text = "No reader selected";
            lblRtc.Text = "RTC: -";
            ApplyBeeperAppearance(null);
            return;
        }

        var status = _fleet.GetStatus(slotNumber);
        var device = SelectedDeviceMac ?? status.DeviceMac;

        lblSelected.Text = $"Reader {SelectedRowNumber}   {device ?? "unknown"}";

        ApplyBeeperAppearance(ReportedBeeper(slotNumber, SelectedDeviceMac) ?? _fleet.LastBeeperSent(slotNumber, SelectedDeviceMac));

        var rtcTime = SelectedRtcTime(slotNumber, SelectedDeviceMac);
        var rtcOffset = ClockOffsetFor(rtcTime, SelectedRtcSeenAt(slotNumber, SelectedDeviceMac));
        lblRtc.Text = rtcTime is null
            ? "RTC: -"
            : $"RTC: {rtcTime.Value:yyyy-MM-dd HH:mm:ss}   {DescribeClockOffset(rtcOffset)}";

        // This is the clock that stamps reads, which is why drift matters and
        // why it is shown at all: a box with no GPS fix falls back to here,
        // and every read it produces carries the error.
        var rtcTip =
            "The box's real time clock, and how far it is from " + ReferenceName() + "." + Environment.NewLine +
            "This is the clock that stamps chip reads: a box with no GPS fix stamps every" + Environment.NewLine +
            "read from it. Press Set clock to correct the selected box.";

        // The tooltip is reset only when its text changes, which happens when the reference name
        // changes.
        if (_shownRtcTip != rtcTip)
        {
            _shownRtcTip = rtcTip;
            tipRtc.SetToolTip(lblRtc, rtcTip);
        }

        lblRtc.ForeColor = rtcOffset.HasValue && rtcOffset.Value.Duration() > ClockDriftDetector.DefaultTolerance
            ? Brand.Red
            : Brand.Ink;
    }

    /// <summary>
    /// Styles the beeper button for on, off or unknown. The last shown state is cached, so an
    /// unchanged state does not restyle the button on every tick; unknown and off share the plain
    /// look and differ only in the label.
    /// </summary>
    private void ApplyBeeperAppearance(bool? on)
    {
        if (_shownBeeperState == on)
        {
            return;
        }

        _shownBeeperState = on;

        if (on is true)
        {
            btnBeeper.BackColor = Brand.Green;
            btnBeeper.ForeColor = Brand.OnInk;
            btnBeeper.FlatAppearance.BorderColor = Brand.GreenDark;
            btnBeeper.Font = _beeperOnFont;
            btnBeeper.Text = "♪  Beeper on";
        }
        else
        {
            btnBeeper.BackColor = Brand.Paper;
            btnBeeper.ForeColor = Brand.Ink;
            btnBeeper.FlatAppearance.BorderColor = Brand.Line;
            btnBeeper.Font = _beeperOffFont;
            btnBeeper.Text = on is null ? "♪  Beeper" : "♪  Beeper off";
        }
    }
}
