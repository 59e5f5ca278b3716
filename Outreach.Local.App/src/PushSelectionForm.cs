/*
 * Builds a fixed-size dialog over the store's timing point names and turns its choices into an
 * ExportFilter and a resend flag. The constructor fills the timing point list and stacks the From,
 * To and Timing point rows. After the dialog closes with Send, the caller reads Filter and
 * ResendAlreadySent, which are worked out from the controls each time they are read.
 */
using Outreach.Local.Core.Export;
using Outreach.Local.Core.Storage;

namespace Outreach.Local.App;

/// <summary>
/// Which reads to send to the database: a time window and a timing point, and whether reads
/// already sent go again.
/// </summary>
public sealed class PushSelectionForm : BrandForm
{
    /// <summary>
    /// Always item 0 of the list. Filter tests the index, not this text, so a real timing point
    /// with the same name still filters.
    /// </summary>
    private const string AnyPoint = "(every timing point)";

    /// <summary>
    /// Unticked at first, so an untouched dialog leaves both ends of the window open.
    /// </summary>
    private readonly DateTimePicker _from = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm:ss", ShowCheckBox = true, Checked = false };
    private readonly DateTimePicker _to = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm:ss", ShowCheckBox = true, Checked = false };
    /// <summary>
    /// DropDownList allows no typing, so SelectedItem is always a listed name or AnyPoint.
    /// </summary>
    private readonly ComboBox _point = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox _resend = new() { Text = "Send again reads already sent", AutoSize = true };
    private readonly Button _ok = new() { Text = "Send", DialogResult = DialogResult.OK };
    private readonly Button _cancel = new() { Text = "Cancel", DialogResult = DialogResult.Cancel };

    public PushSelectionForm(SqliteReadStore store)
    {
        AutoScaleMode = AutoScaleMode.None;
        Text = "Send a selection";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(Px(380), Px(200));

        _point.Items.Add(AnyPoint);
        // Names that differ only in case appear once, in whichever spelling the store gives first,
        // so "Finish" and "FINISH" make one entry.
        _point.Items.AddRange(store.TimingPointNames().Distinct(StringComparer.OrdinalIgnoreCase).Cast<object>().ToArray());
        // Starting on AnyPoint means Send with no change covers every timing point.
        _point.SelectedIndex = 0;

        var top = Px(14);
        // Each pass adds Px(34) to top, so after the three rows top is where the resend check box
        // goes.
        foreach (var (label, control) in new (string, Control)[] { ("From", _from), ("To", _to), ("Timing point", _point) })
        {
            Controls.Add(new Label { Text = label, AutoSize = true, Location = new Point(Px(12), top + Px(4)) });
            control.Location = new Point(Px(110), top);
            control.Width = Px(258);
            Controls.Add(control);
            top += Px(34);
        }

        _resend.Location = new Point(Px(110), top);
        _ok.Size = _cancel.Size = new Size(Px(90), Px(28));
        // Cancel is placed first because OK's position is taken from Cancel.Left. OK ends up Px(8)
        // to the left of Cancel.
        _cancel.Location = new Point(ClientSize.Width - Px(12) - _cancel.Width, Px(160));
        _ok.Location = new Point(_cancel.Left - Px(8) - _ok.Width, Px(160));

        // Enter presses Send and Esc presses Cancel, and each button's DialogResult closes the
        // dialog with that result.
        AcceptButton = _ok;
        CancelButton = _cancel;
        Controls.AddRange(new Control[] { _resend, _ok, _cancel });
    }

    public bool ResendAlreadySent => _resend.Checked;

    /// <summary>An unticked time leaves that end open; rewinds are included.</summary>
    public ExportFilter Filter => new(
        _from.Checked ? _from.Value : null,
        _to.Checked ? _to.Value : null,
        _point.SelectedIndex > 0 ? (string)_point.SelectedItem : null,
        null,
        true);
}
