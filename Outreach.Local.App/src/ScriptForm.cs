/*
 * Shows a script in a read-only monospace box that grows with the resizable form, with Copy and
 * Close anchored to the bottom right. Copy puts the box's text on the clipboard. Close, or Esc,
 * dismisses the dialog.
 */
namespace Outreach.Local.App;

/// <summary>Shows a script to run on the database server, ready to copy.</summary>
public sealed class ScriptForm : BrandForm
{
    private readonly TextBox _text = new()
    {
        Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
        Font = new Font(FontFamily.GenericMonospace, 9F),
    };
    private readonly Button _copy = new() { Text = "Copy" };
    private readonly Button _close = new() { Text = "Close", DialogResult = DialogResult.Cancel };

    public ScriptForm(string script)
    {
        AutoScaleMode = AutoScaleMode.None;
        Text = "Table and procedure";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(Px(760), Px(520));

        // CRLF is made LF first, then every LF becomes Environment.NewLine, so mixed endings all
        // show as line breaks and no CR is doubled.
        _text.Text = script.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
        _text.Location = new Point(Px(12), Px(12));
        _text.Size = new Size(Px(736), Px(456));
        _text.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

        _copy.Size = _close.Size = new Size(Px(90), Px(28));
        _close.Location = new Point(ClientSize.Width - Px(12) - _close.Width, Px(480));
        _copy.Location = new Point(_close.Left - Px(8) - _copy.Width, Px(480));
        _close.Anchor = _copy.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        // Copies the box's text, so the clipboard gets the converted line endings.
        _copy.Click += (_, _) => Clipboard.SetText(_text.Text);

        CancelButton = _close;
        Controls.AddRange(new Control[] { _text, _copy, _close });
    }
}
