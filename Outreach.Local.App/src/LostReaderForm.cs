namespace Outreach.Local.App;

/// <summary>
/// The alert that stays up while a reader is not responding: who is lost, and Silence to stop the
/// repeated alarm (not the problem).
/// </summary>
public sealed class LostReaderForm : BrandForm
{
    private readonly Label _heading = new() { Text = "Not responding", AutoSize = true, ForeColor = Brand.Red };
    private readonly Label _names = new() { AutoSize = true };
    private readonly Button _silence = new() { Text = "Silence" };

    /// <summary>Raised when Silence is pressed.</summary>
    public event EventHandler? SilenceRequested;

    public LostReaderForm()
    {
        AutoScaleMode = AutoScaleMode.None;
        Text = "Reader not responding";
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        StartPosition = FormStartPosition.CenterParent;
        TopMost = true;
        ClientSize = new Size(Px(340), Px(170));

        _heading.Font = new Font(Font.FontFamily, 12F, FontStyle.Bold);
        _heading.Location = new Point(Px(12), Px(12));
        _names.Location = new Point(Px(12), Px(44));
        _names.MaximumSize = new Size(Px(316), Px(80));
        _silence.Size = new Size(Px(90), Px(28));
        _silence.Location = new Point(ClientSize.Width - Px(12) - _silence.Width, Px(130));
        _silence.Click += (_, _) => SilenceRequested?.Invoke(this, EventArgs.Empty);

        Controls.AddRange(new Control[] { _heading, _names, _silence });
    }

    /// <summary>Lists the readers that are down, one to a line.</summary>
    public void ShowLost(IReadOnlyList<string> names)
        => _names.Text = string.Join(Environment.NewLine, names);

    /// <summary>Closing only hides it; it comes back when a reader is lost again.</summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }

        base.OnFormClosing(e);
    }
}
