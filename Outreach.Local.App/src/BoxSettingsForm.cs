/*
 * Shows one reader box's settings in a list, lets the person stage new values, and writes them
 * back through the fleet. ReadAsync asks the fleet for a fresh report, waits a fixed delay, then
 * reads firmware, model and family and lists only the codes whose route lets them be written.
 * Double-clicking a row stages a checked value in _edited, which Show overlays in bold. ApplyAsync
 * encodes and sends each staged value, commits direct writes, re-reads, and reports any value the
 * box did not keep. Encode turns typed text into payload bytes, both to check a value at edit time
 * and again at write time.
 */
using System.Globalization;
using System.Text;
using Outreach.Local.Core;
using Outreach.Local.Core.Fleet;
using Outreach.Protocol.Local;

namespace Outreach.Local.App;

/// <summary>
/// Per-box configuration.
///
/// Reads the settings a box reports and lists those it will take back, whatever the firmware.
/// Edits are held until applied, then written and checked against a fresh read of the box.
/// The definitions of the settings and how each firmware takes them are in BoxSettings.
/// </summary>
public sealed class BoxSettingsForm : BrandForm
{
    private readonly ReaderFleet _fleet;
    /// <summary>
    /// Counted from one: ReadAsync falls back to Slots[_slot - 1] for the model, so slot 1 maps to
    /// element 0.
    /// </summary>
    private readonly int _slot;
    /// <summary>
    /// May be null, in which case the title names the reader slot instead; it is passed unchanged
    /// to every fleet call.
    /// </summary>
    private readonly string? _box;
    /// <summary>
    /// These three are refreshed by each ReadAsync and choose the routes used by Show,
    /// OnEditClicked and Encode; until the first read finishes they hold their defaults.
    /// </summary>
    private ReaderFirmware _firmware;
    private BoxFamily _family;
    private string? _model;

    private readonly Label _summary = new();
    private readonly ListView _list = new();
    private readonly Button _reread = new();
    private readonly Button _apply = new();
    private readonly Button _close = new();
    private readonly Label _note = new();
    /// <summary>
    /// Maps a setting code to the text the person typed; a second edit of the same code replaces
    /// the entry, and any re-read discards them all.
    /// </summary>
    private readonly Dictionary<byte, string> _edited = [];
    // One bold font for every edited row, disposed with the form.
    private Font? _bold;

    public BoxSettingsForm(ReaderFleet fleet, int slotNumber, string? deviceMac)
    {
        ArgumentNullException.ThrowIfNull(fleet);
        _fleet = fleet;
        // Frees the shared bold font when the form goes, since the rows only borrow it.
        Disposed += (_, _) => _bold?.Dispose();
        _slot = slotNumber;
        _box = deviceMac;

        // Sizes below are given at 96 dpi and scaled through Px.
        AutoScaleMode = AutoScaleMode.None;

        Text = deviceMac is null ? $"Box settings - reader {slotNumber}" : $"Box settings - {deviceMac}";
        ClientSize = new Size(Px(720), Px(560));
        MinimumSize = new Size(Px(560), Px(400));
        StartPosition = FormStartPosition.CenterParent;

        int sideMargin = Px(12);
        int gap = Px(12);
        // The right edge inside the margin; the three buttons are laid out leftward from it, Close
        // first, then Apply and Re-read, each a gap apart.
        int right = ClientSize.Width - sideMargin;

        _summary.Location = new Point(Px(12), Px(12));
        _summary.AutoSize = true;
        _summary.Text = "Asking the box...";

        _list.Location = new Point(Px(12), Px(40));
        _list.Size = new Size(Px(696), Px(440));
        _list.View = View.Details;
        _list.FullRowSelect = true;
        _list.GridLines = true;
        _list.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        _list.Columns.Add("Setting", Px(240));
        _list.Columns.Add("Value", Px(150));
        _list.Columns.Add("Code", Px(55));
        // The last column takes what is left of the list's starting width, at 96 dpi 696 - 240 -
        // 150 - 55 = 251 less the scroll bar, so no horizontal bar shows at first.
        _list.Columns.Add("When it can be set", _list.Width - Px(240) - Px(150) - Px(55) - SystemInformation.VerticalScrollBarWidth);
        _list.DoubleClick += OnEditClicked;

        _note.Location = new Point(Px(12), Px(486));
        _note.AutoSize = true;
        _note.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        _note.Text = "Double-click a row to change it.";

        _close.Text = "Close";
        _close.Size = new Size(Px(90), Px(30));
        _close.Location = new Point(right - _close.Width, Px(508));
        _close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        _close.Click += (_, _) => Close();

        _apply.Text = "Apply changes";
        _apply.Size = new Size(Px(110), Px(30));
        _apply.Location = new Point(_close.Left - gap - _apply.Width, Px(508));
        _apply.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        _apply.Enabled = false;
        // ConfigureAwait(true) keeps each continuation on the UI thread, which ApplyAsync and
        // ReadAsync need because they touch controls after every await.
        _apply.Click += async (_, _) => await ApplyAsync().ConfigureAwait(true);

        _reread.Text = "Re-read";
        _reread.Size = new Size(Px(90), Px(30));
        _reread.Location = new Point(_apply.Left - gap - _reread.Width, Px(508));
        _reread.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        _reread.Click += async (_, _) => await ReadAsync().ConfigureAwait(true);

        // Enter applies and Escape closes; Apply stays disabled until something is staged, so
        // Enter does nothing before then.
        AcceptButton = _apply;
        CancelButton = _close;
        Controls.Add(_summary);
        Controls.Add(_list);
        Controls.Add(_note);
        Controls.Add(_reread);
        Controls.Add(_apply);
        Controls.Add(_close);

        // Async after it is shown, not in the constructor: the reply is not immediate.
        Shown += async (_, _) => await ReadAsync().ConfigureAwait(true);
    }

    private async Task ReadAsync()
    {
        _summary.Text = "Asking the box...";
        _list.Items.Clear();
        // Clearing here means Re-read throws away any staged edits that were not applied.
        _edited.Clear();
        _apply.Enabled = false;

        var result = await _fleet.RequestSettingsAsync(_slot, _box).ConfigureAwait(true);
        // When the request is not sent, the list stays empty and firmware, model and family keep
        // the values of the last read.
        if (!result.Sent)
        {
            _summary.Text = "Could not ask the box: " + result.Error;
            return;
        }

        // The reply comes back asynchronously, nothing more to wait on than a short fixed delay.
        await Task.Delay(TimeSpan.FromMilliseconds(900)).ConfigureAwait(true);

        // Taken from what the fleet holds once the delay ends; a reply that arrives later is not
        // seen, and leaves the count at zero.
        var settings = _fleet.SettingsFor(_slot, _box);
        _firmware = _fleet.FirmwareOf(_slot, _box);
        // The model the fleet knows for this box wins; failing that, the slot's configured model
        // is used.
        _model = _fleet.ModelFor(_box) ?? _fleet.Slots[_slot - 1].Model;
        _family = BoxModel.FamilyOf(_model);
        if (settings.Count == 0)
        {
            _summary.Text = "The box answered nothing. It may be reading, or this link may not carry settings.";
            return;
        }

        _summary.Text = _firmware switch
        {
            ReaderFirmware.Echo =>
                $"EchoActive, {settings.Count} settings. It reports these but accepts almost none - use the box's own screen.",
            ReaderFirmware.Legacy when _family is BoxFamily.Ultra =>
                $"{_model}, {settings.Count} settings. UHF only. Changes are checked against the box after writing.",
            ReaderFirmware.Legacy =>
                $"Ultra or Joey, {settings.Count} settings. Discover it on the network to be told which. Changes are checked against the box after writing.",
            _ => $"{settings.Count} settings, firmware unrecognised.",
        };
        // Cleared again here, so a second read that overlapped this one does not list every row twice.
        _list.Items.Clear();
        // The summary is set first, so it still shows even if Show finds no writable codes.
        Show(settings);
    }

    private void Show(IReadOnlyDictionary<byte, string> settings)
    {
        // The codes this box reports and will also take back, in catalogue order.
        var codes = BoxSettings.Known.Select(d => d.Code).Where(settings.ContainsKey)
            .Where(c => BoxSettings.RouteFor(_firmware, c, _family) != BoxSettingRoute.ReadOnly).ToList();
        // Every reported code is read-only for this firmware and family, so the list is left empty
        // and only the note explains why.
        if (codes.Count == 0)
        {
            _note.Text = "This box reports its settings but will not take any of them back. Use the box's own screen.";
            return;
        }
        _note.Text = "Double-click a row to change it.";

        foreach (var code in codes)
        {
            var route = BoxSettings.RouteFor(_firmware, code, _family);
            var item = new ListViewItem(BoxSettings.LabelFor(code));
            // A staged value replaces the reported one, so the row shows what Apply will send.
            item.SubItems.Add(_edited.TryGetValue(code, out var edited) ? edited : settings[code]);
            item.SubItems.Add($"0x{code:X2}");
            // Whether the box must be stopped depends on the route as well as the code, so the
            // same code can read differently on other firmware.
            item.SubItems.Add(BoxSettings.NeedsBoxStopped(code, route) ? "Stop the box first" : "Any time");
            item.Tag = code;
            if (_edited.ContainsKey(code))
            {
                // Made the first time any row is staged, then shared by every bold row.
                item.Font = _bold ??= new Font(_list.Font, FontStyle.Bold);
            }
            _list.Items.Add(item);
        }
    }

    private void OnEditClicked(object? sender, EventArgs e)
    {
        // Tag holds the byte code set in Show; any other tag, or no selection, is ignored.
        if (_list.SelectedItems.Count == 0 || _list.SelectedItems[0].Tag is not byte code)
        {
            return;
        }

        var route = BoxSettings.RouteFor(_firmware, code, _family);
        if (route == BoxSettingRoute.ReadOnly)
        {
            MessageBox.Show(this, BoxSettings.ReasonReadOnly(_firmware, code, _family), BoxSettings.LabelFor(code),
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Column 1 may already hold a staged value, so re-entering that same value is treated as
        // no change.
        var current = _list.SelectedItems[0].SubItems[1].Text;
        var entered = Prompt(BoxSettings.LabelFor(code), current);
        if (entered is null || entered == current)
        {
            return;
        }

        // Only a check here; the bytes are dropped and worked out again in ApplyAsync with the
        // route current at that time.
        if (Encode(code, entered, route) is null)
        {
            MessageBox.Show(this, "That is not a value this setting takes.", BoxSettings.LabelFor(code),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Held until Apply.
        _edited[code] = entered;
        _apply.Enabled = true;

        // Rebuilt from the fleet's cache, not a new read, so the other rows keep their last
        // reported values.
        var shown = _fleet.SettingsFor(_slot, _box);
        _list.Items.Clear();
        Show(shown);
    }

    private async Task ApplyAsync()
    {
        var failed = new List<string>();
        var sent = new List<byte>();
        var wroteDirect = false;
        var changedNetwork = false;
        // A copy, so a double-click or a re-read while a write is awaited does not change what is
        // being written.
        var edits = new Dictionary<byte, string>(_edited);

        // Writes go one at a time, each awaited; a bad value or a failed send is noted and the
        // loop goes on with the rest.
        foreach (var (code, text) in edits)
        {
            var route = BoxSettings.RouteFor(_firmware, code, _family);
            var bytes = Encode(code, text, route);
            if (bytes is null)
            {
                failed.Add(BoxSettings.LabelFor(code) + ": not a value this setting takes");
                continue;
            }

            var result = await _fleet.WriteSettingAsync(_slot, code, bytes, _box).ConfigureAwait(true);
            if (!result.Sent)
            {
                failed.Add(BoxSettings.LabelFor(code) + ": " + result.Error);
                continue;
            }

            sent.Add(code);
            // Set only by a Direct write that was sent, so the commit below is skipped when no
            // such write went out.
            if (route == BoxSettingRoute.Direct)
            {
                wroteDirect = true;
            }
            // 0x2A to 0x2C are the network address settings.
            if (code is 0x2A or 0x2B or 0x2C)
            {
                changedNetwork = true;
            }
        }

        // Settings written directly need an explicit commit. None is confirmed until the re-read
        // below shows what the box actually holds: "sent" is not "applied".
        if (wroteDirect)
        {
            await _fleet.CommitSettingsAsync(_slot, _box).ConfigureAwait(true);
        }

        // Taken from the copy, because ReadAsync clears _edited.
        var wanted = sent.ToDictionary(c => c, c => edits[c]);
        _edited.Clear();
        _apply.Enabled = false;
        await ReadAsync().ConfigureAwait(true);

        // Run after the re-read, so it compares each sent value with what the box reports now.
        var ignored = Ignored(wanted);
        if (failed.Count > 0 || ignored.Count > 0)
        {
            // Either part is left out when it has nothing to show; both appear when values were
            // both unsent and discarded.
            var detail = (failed.Count > 0 ? "Not sent:\n" + string.Join("\n", failed) + "\n\n" : string.Empty)
                + (ignored.Count > 0
                    ? "Sent, but the box did not take them:\n" + string.Join("\n", ignored)
                        + "\n\nThis firmware parses those and discards them."
                    : string.Empty);
            MessageBox.Show(this, detail, "Box settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Counts the settings sent, which by this point the re-read has confirmed.
        if (wanted.Count > 0)
        {
            _summary.Text = $"{wanted.Count} setting(s) changed and confirmed by the box.";
        }

        // Reached only when nothing failed or was ignored, because of the early return above; an
        // address change alongside any failure never offers a restart.
        if (changedNetwork)
        {
            await OfferNetworkRestartAsync().ConfigureAwait(true);
        }
    }

    // Compares what was asked for with what the box now reports, case- and whitespace-insensitive.
    // A setting absent from the re-read is not counted.
    private List<string> Ignored(Dictionary<byte, string> wanted)
    {
        var now = _fleet.SettingsFor(_slot, _box);
        var ignored = new List<string>();
        foreach (var (code, asked) in wanted)
        {
            if (!now.TryGetValue(code, out var held)
                || string.Equals(held.Trim(), asked.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            ignored.Add($"{BoxSettings.LabelFor(code)}: asked {asked}, still {held}");
        }
        return ignored;
    }

    private async Task OfferNetworkRestartAsync()
    {
        // The address settings take effect only when the box restarts its network interface,
        // which drops the connection, so ask before doing it.
        var answer = MessageBox.Show(this,
            "The address settings are written but will not take effect until the box restarts its network "
            + "interface.\n\nRestarting it now will drop this connection, and the box will come back on its new address.\n\nRestart it now?",
            "Apply network settings", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        // The default button is No, so pressing Enter does not drop the connection.
        if (answer == DialogResult.Yes)
        {
            await _fleet.ApplyNetworkSettingsAsync(_slot, _box).ConfigureAwait(true);
        }
    }

    // Turns what the person typed into the payload, or null if it is not something that setting
    // takes. Codes 1 and 34 carry a single number as its ASCII digit, so it is shifted by 48 here.
    private static byte[]? Encode(byte code, string text, BoxSettingRoute route)
    {
        // A code with no definition is never accepted, whatever was typed.
        var definition = BoxSettings.Definition(code);
        if (definition is null)
        {
            return null;
        }

        var value = text.Trim();
        // Digits are sent as ASCII text: 42 becomes the two bytes '4' and '2'. The uint parse
        // turns away signs other than plus, decimals and empty input.
        if (BoxSettings.TakesAsciiDigits(code, route))
        {
            if (!uint.TryParse(value, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var number))
            {
                return null;
            }
            return Encoding.ASCII.GetBytes(number.ToString(CultureInfo.InvariantCulture));
        }

        // Typed text is matched against the setting's kind; text that fails its guard drops to the
        // null arm.
        return definition.Kind switch
        {
            BoxSettingKind.Address => LocalSettingsParser.AsAddress(value),
            BoxSettingKind.Text when value.Length > 0 && value.Length <= 28 && value.All(c => c is >= ' ' and <= '~') =>
                [.. Encoding.ASCII.GetBytes(value), 0xff],
            BoxSettingKind.Word when ushort.TryParse(value,
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) =>
                [(byte)(n >> 8), (byte)(n & 0xff)],
            BoxSettingKind.Byte or BoxSettingKind.Switch when byte.TryParse(value,
                    NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out var n) => code is 0x01 or 0x22 ? [(byte)(n + 48)] : [n],
            _ => null,
        };
    }

    private string? Prompt(string title, string current)
    {
        // Disposed on return; box.Text is read before that, when ShowDialog comes back.
        using var dialog = new Form();
        dialog.Text = title;
        dialog.ClientSize = new Size(Px(360), Px(124));
        dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
        dialog.StartPosition = FormStartPosition.CenterParent;
        dialog.MinimizeBox = false;
        dialog.MaximizeBox = false;
        dialog.AutoScaleMode = AutoScaleMode.None;

        int dialogWidth = Px(360);
        // At 96 dpi the buttons sit at 66, below the text box at 16 with room for its 30 and a 20
        // gap.
        int buttonTop = Px(16 + 30 + 20);
        var box = new TextBox { Location = new Point(Px(12), Px(16)), Width = Px(360 - 12 - 12), Text = current };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Size = new Size(Px(80), Px(30)) };
        cancel.Location = new Point(dialogWidth - Px(12) - cancel.Width, buttonTop);
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Size = new Size(Px(80), Px(30)) };
        ok.Location = new Point(cancel.Left - Px(12) - ok.Width, buttonTop);

        dialog.Controls.Add(box);
        dialog.Controls.Add(ok);
        dialog.Controls.Add(cancel);
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;

        // Cancel, Escape or closing the dialog gives null, which OnEditClicked treats as no edit.
        return dialog.ShowDialog(this) == DialogResult.OK ? box.Text : null;
    }
}
