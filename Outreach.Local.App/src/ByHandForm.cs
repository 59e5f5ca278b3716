using System.Globalization;

namespace Outreach.Local.App;

/// <summary>
/// By hand: a time nobody's chip gave (a race number at a timing point), or a box whose clock was
/// wrong (how far to move its reads). Either or both may be filled in.
/// </summary>
public sealed class ByHandForm : BrandForm
{
    private static readonly string[] TimeFormats = ["yyyy-MM-dd HH:mm:ss.f", "yyyy-MM-dd HH:mm:ss", "HH:mm:ss.f", "HH:mm:ss", "H:mm:ss"];

    private readonly Label _timeLabel = new() { Text = "A missed time: race number, timing point, time (HH:mm:ss), note", AutoSize = true };
    private readonly TextBox _number = new();
    private readonly ComboBox _point = new() { DropDownStyle = ComboBoxStyle.DropDown };
    private readonly TextBox _at = new();
    private readonly TextBox _note = new();
    private readonly Label _clockLabel = new() { Text = "A box clock: the box, and seconds to add to its reads (- takes away)", AutoSize = true };
    private readonly ComboBox _box = new() { DropDownStyle = ComboBoxStyle.DropDown };
    private readonly TextBox _seconds = new();
    private readonly Label _error = new() { AutoSize = true, ForeColor = Brand.Red };
    private readonly Button _ok = new() { Text = "Keep" };
    private readonly Button _cancel = new() { Text = "Cancel", DialogResult = DialogResult.Cancel };

    public ByHandForm(IEnumerable<string> timingPoints, IEnumerable<string> boxes)
    {
        AutoScaleMode = AutoScaleMode.None;
        Text = "By hand: missed times and clocks";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(Px(520), Px(210));

        _timeLabel.Location = new Point(Px(12), Px(12));
        _number.SetBounds(Px(12), Px(36), Px(60), Px(24));
        _point.SetBounds(Px(80), Px(36), Px(140), Px(24));
        _point.Items.AddRange(timingPoints.Cast<object>().ToArray());
        _at.SetBounds(Px(228), Px(36), Px(130), Px(24));
        _note.SetBounds(Px(366), Px(36), Px(142), Px(24));
        _clockLabel.Location = new Point(Px(12), Px(80));
        _box.SetBounds(Px(12), Px(104), Px(140), Px(24));
        _box.Items.AddRange(boxes.Cast<object>().ToArray());
        _seconds.SetBounds(Px(160), Px(104), Px(80), Px(24));
        _error.Location = new Point(Px(12), Px(140));

        _ok.Size = _cancel.Size = new Size(Px(90), Px(28));
        _cancel.Location = new Point(ClientSize.Width - Px(12) - _cancel.Width, Px(170));
        _ok.Location = new Point(_cancel.Left - Px(8) - _ok.Width, Px(170));
        // The dialog closes only once what was typed reads.
        _ok.Click += (_, _) =>
        {
            if (Check() is { } why) _error.Text = why;
            else DialogResult = DialogResult.OK;
        };

        AcceptButton = _ok;
        CancelButton = _cancel;
        Controls.AddRange(new Control[] { _timeLabel, _number, _point, _at, _note, _clockLabel, _box, _seconds, _error, _ok, _cancel });
    }

    /// <summary>The missed time typed, or null when its boxes were left empty.</summary>
    public (int Number, string Point, DateTime At, string? Note)? MissedTime { get; private set; }

    /// <summary>The box and its correction typed, or null when its boxes were left empty.</summary>
    public (string Box, TimeSpan Offset)? Clock { get; private set; }

    /// <summary>Reads the boxes; says what will not read, or null when all is well.</summary>
    private string? Check()
    {
        MissedTime = null;
        Clock = null;
        if (_number.Text.Trim().Length > 0 || _at.Text.Trim().Length > 0)
        {
            if (!int.TryParse(_number.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var number))
                return "The race number is digits only.";
            if (_point.Text.Trim().Length == 0)
                return "Name the timing point the time was missed at.";
            if (!DateTime.TryParseExact(_at.Text.Trim(), TimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out var at))
                return "The time reads as HH:mm:ss, or yyyy-MM-dd HH:mm:ss.";
            // A time with no date is today's.
            MissedTime = (number, _point.Text.Trim(), at.Year == 1 ? DateTime.Today.Add(at.TimeOfDay) : at,
                _note.Text.Trim().Length == 0 ? null : _note.Text.Trim());
        }
        if (_box.Text.Trim().Length > 0 || _seconds.Text.Trim().Length > 0)
        {
            if (_box.Text.Trim().Length == 0)
                return "Name the box whose clock was wrong.";
            if (!double.TryParse(_seconds.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
                return "The correction is a number of seconds, such as 2.5 or -1.";
            Clock = (_box.Text.Trim(), TimeSpan.FromSeconds(seconds));
        }
        return MissedTime is null && Clock is null ? "Type a missed time or a box clock correction." : null;
    }
}
