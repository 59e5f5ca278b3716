namespace Outreach.Local.App;

/// <summary>
/// Asks for the timing point a reader stands at before it connects, offering the names already in
/// use; a new name can be typed.
/// </summary>
public sealed class TimingPointPromptForm : BrandForm
{
    private readonly Label _question = new() { AutoSize = true };
    private readonly ComboBox _points = new() { DropDownStyle = ComboBoxStyle.DropDown };
    private readonly Button _ok = new() { Text = "Connect", DialogResult = DialogResult.OK };
    private readonly Button _cancel = new() { Text = "Cancel", DialogResult = DialogResult.Cancel };

    public TimingPointPromptForm(string readerDescription, IEnumerable<string> knownTimingPoints)
    {
        AutoScaleMode = AutoScaleMode.None;
        Text = "Timing point";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(Px(380), Px(130));

        _question.Text = readerDescription + " needs a timing point: where on the course is it?";
        _question.MaximumSize = new Size(Px(356), 0);
        _question.Location = new Point(Px(12), Px(12));
        _points.Location = new Point(Px(12), Px(52));
        _points.Width = Px(356);
        _points.Items.AddRange(knownTimingPoints.Cast<object>().ToArray());
        // A blank name is no answer, so Connect waits for one.
        _points.TextChanged += (_, _) => _ok.Enabled = TimingPointName is not null;

        _ok.Size = _cancel.Size = new Size(Px(90), Px(28));
        _cancel.Location = new Point(ClientSize.Width - Px(12) - _cancel.Width, Px(92));
        _ok.Location = new Point(_cancel.Left - Px(8) - _ok.Width, Px(92));
        _ok.Enabled = false;

        AcceptButton = _ok;
        CancelButton = _cancel;
        Controls.AddRange(new Control[] { _question, _points, _ok, _cancel });
    }

    /// <summary>The name chosen or typed, trimmed; null when blank.</summary>
    public string? TimingPointName => string.IsNullOrWhiteSpace(_points.Text) ? null : _points.Text.Trim();
}
