/*
 * Offers a modal choice between replaying the reads in a time window and fetching everything a
 * reader holds, titled after the target it is given. The window defaults to the hour before the
 * dialog opened, and the two pickers are enabled only while that option is checked. After OK the
 * caller reads Choice, and From and To for a window. From and To still return the pickers' values
 * when everything is chosen.
 */
namespace Outreach.Local.App;

/// <summary>
/// What to get back off a reader: the reads between two times, or everything it holds.
/// </summary>
public sealed class RewindForm : BrandForm
{
    /// <summary>
    /// Both radio buttons sit directly on the form, so checking one unchecks the other.
    /// </summary>
    private readonly RadioButton _window = new() { Text = "Replay the reads between", AutoSize = true, Checked = true };
    private readonly DateTimePicker _from = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm:ss" };
    private readonly Label _and = new() { Text = "and", AutoSize = true };
    private readonly DateTimePicker _to = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm:ss" };
    private readonly RadioButton _everything = new() { Text = "Fetch everything the reader holds", AutoSize = true };
    private readonly Label _note = new() { Text = "Reads already stored are absorbed, not stored twice.", AutoSize = true, ForeColor = Brand.Muted };
    private readonly Button _ok = new() { Text = "Rewind", DialogResult = DialogResult.OK };
    private readonly Button _cancel = new() { Text = "Cancel", DialogResult = DialogResult.Cancel };

    public RewindForm(string target)
    {
        AutoScaleMode = AutoScaleMode.None;
        Text = "Rewind - " + target;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(Px(420), Px(190));

        // The last hour, which is what a missed stretch usually is.
        _to.Value = DateTime.Now;
        // From is taken from To rather than from a second clock reading, so the window is exactly
        // one hour: at 14:05:00, To is 14:05:00 and From is 13:05:00.
        _from.Value = _to.Value.AddHours(-1);

        _window.Location = new Point(Px(12), Px(14));
        _from.Location = new Point(Px(30), Px(40));
        _from.Width = Px(170);
        _and.Location = new Point(Px(206), Px(44));
        _to.Location = new Point(Px(236), Px(40));
        _to.Width = Px(170);
        _everything.Location = new Point(Px(12), Px(80));
        _note.Location = new Point(Px(12), Px(114));
        // Checking Fetch everything unchecks _window, which raises this and greys both pickers.
        // Checking _window again enables them.
        _window.CheckedChanged += (_, _) => _from.Enabled = _to.Enabled = _window.Checked;

        _ok.Size = _cancel.Size = new Size(Px(90), Px(28));
        // Cancel is placed before OK because OK is positioned from Cancel.Left.
        _cancel.Location = new Point(ClientSize.Width - Px(12) - _cancel.Width, Px(150));
        _ok.Location = new Point(_cancel.Left - Px(8) - _ok.Width, Px(150));

        AcceptButton = _ok;
        CancelButton = _cancel;
        Controls.AddRange(new Control[] { _window, _from, _and, _to, _everything, _note, _ok, _cancel });
    }

    public RewindChoice Choice => _window.Checked ? RewindChoice.TimeWindow : RewindChoice.FetchEverything;

    public DateTime From => _from.Value;

    public DateTime To => _to.Value;
}
