using Outreach.Local.Core.Export;
using Outreach.Local.Core.Storage;

namespace Outreach.Local.App;

/// <summary>
/// Export: a format with its sample lines, a time window and a timing point, then a file written
/// once or kept writing live, or the reads sent to the database. The choices are remembered.
/// </summary>
public sealed class ExportForm : BrandForm
{
    private const string AnyPoint = "(every timing point)";

    private readonly SqliteReadStore _store;
    private readonly string _dataDirectory;
    private readonly ExportFormatStore _formats;

    private readonly ComboBox _format = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _codeBase = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly DateTimePicker _from = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm:ss", ShowCheckBox = true, Checked = false };
    private readonly DateTimePicker _to = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm:ss", ShowCheckBox = true, Checked = false };
    private readonly ComboBox _point = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _sample = new()
    {
        Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
        Font = new Font(FontFamily.GenericMonospace, 9F),
    };
    private readonly Button _write = new() { Text = "Write a file..." };
    private readonly Button _live = new() { Text = "Keep writing live..." };
    private readonly Button _database = new() { Text = "Send to the database" };
    private readonly Button _cancel = new() { Text = "Cancel", DialogResult = DialogResult.Cancel };

    public ExportForm(SqliteReadStore store, string dataDirectory)
    {
        _store = store;
        _dataDirectory = dataDirectory;
        _formats = ExportFormatStore.Load(dataDirectory);

        AutoScaleMode = AutoScaleMode.None;
        Text = "Export reads";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(Px(640), Px(430));

        // The text formats, then the fixed-layout presets, each shown by name.
        _format.DisplayMember = "Name";
        _format.Items.AddRange(_formats.All().Cast<object>().ToArray());
        _format.Items.AddRange(PresetFormats.All.Cast<object>().ToArray());
        var chosen = _formats.UsePreset && _formats.PresetName is { } name ? (object?)PresetFormats.ByName(name) : _formats.Default();
        _format.SelectedItem = chosen ?? _formats.Default();
        _codeBase.Items.AddRange(Enum.GetNames(typeof(ChipCodeBase)));
        _codeBase.SelectedItem = _formats.CodeBase.ToString();
        _point.Items.Add(AnyPoint);
        _point.Items.AddRange(store.TimingPointNames().Distinct(StringComparer.OrdinalIgnoreCase).Cast<object>().ToArray());
        _point.SelectedIndex = 0;

        var top = Px(14);
        foreach (var (label, control) in new (string, Control)[]
                 { ("Format", _format), ("Chip codes", _codeBase), ("From", _from), ("To", _to), ("Timing point", _point) })
        {
            Controls.Add(new Label { Text = label, AutoSize = true, Location = new Point(Px(12), top + Px(4)) });
            control.Location = new Point(Px(110), top);
            control.Width = Px(260);
            Controls.Add(control);
            top += Px(32);
        }

        _sample.Location = new Point(Px(12), top + Px(4));
        _sample.Size = new Size(Px(616), Px(380) - top - Px(4));
        _sample.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

        _write.Size = _live.Size = _database.Size = new Size(Px(140), Px(28));
        _cancel.Size = new Size(Px(90), Px(28));
        _cancel.Location = new Point(ClientSize.Width - Px(12) - _cancel.Width, Px(392));
        _live.Location = new Point(_cancel.Left - Px(8) - _live.Width, Px(392));
        _write.Location = new Point(_live.Left - Px(8) - _write.Width, Px(392));
        _database.Location = new Point(_write.Left - Px(8) - _database.Width, Px(392));
        _cancel.Anchor = _live.Anchor = _write.Anchor = _database.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        _write.Click += (_, _) => Choose(live: false);
        _live.Click += (_, _) => Choose(live: true);
        _database.Click += (_, _) => Remember(toDatabase: true);

        _from.ValueChanged += (_, _) => ShowSample();
        _to.ValueChanged += (_, _) => ShowSample();
        _format.SelectedIndexChanged += (_, _) => ShowSample();
        _codeBase.SelectedIndexChanged += (_, _) => ShowSample();
        _point.SelectedIndexChanged += (_, _) => ShowSample();

        CancelButton = _cancel;
        Controls.AddRange(new Control[] { _sample, _database, _write, _live, _cancel });
        ShowSample();
    }

    /// <summary>The file chosen, or null before one is.</summary>
    public string? FilePath { get; private set; }

    /// <summary>True to keep writing the file as reads arrive.</summary>
    public bool Live { get; private set; }

    /// <summary>True to send the reads to the database instead of writing a file.</summary>
    public bool SendToDatabase => _formats.SendToDatabase;

    public ExportFilter Filter => new(
        _from.Checked ? _from.Value : null,
        _to.Checked ? _to.Value : null,
        _point.SelectedIndex > 0 ? (string)_point.SelectedItem : null);

    /// <summary>The text format; for a fixed-layout preset, the saved default stands behind it.</summary>
    public ExportTemplate Template => _format.SelectedItem as ExportTemplate ?? _formats.Default();

    /// <summary>The fixed-layout preset chosen, or null for a text format.</summary>
    public IExportPreset? Preset => _format.SelectedItem as IExportPreset;

    public ChipCodeBase CodeBase => (ChipCodeBase)Enum.Parse(typeof(ChipCodeBase), (string)_codeBase.SelectedItem);

    /// <summary>The first few matching reads as they would be written.</summary>
    private void ShowSample()
    {
        var reads = _store.ExportReads(Filter, max: 8);
        _sample.Text = reads.Count == 0
            ? "No reads match."
            : string.Join(Environment.NewLine, reads.Select(read => Preset is { } preset
                ? preset.CanWrite(read) ? preset.Write(read, CodeBase) : "(no place in this format)"
                : ExportFormatter.Format(Template.Line, read, null, CodeBase)));
    }

    /// <summary>Asks where to write, remembers the choices and closes.</summary>
    private void Choose(bool live)
    {
        // A live file may already exist: it is joined, so the dialog does not warn about overwriting it.
        using var dialog = new SaveFileDialog
        {
            Title = live ? "Keep writing live to" : "Write reads to",
            Filter = "Text files (*.txt;*.csv)|*.txt;*.csv|All files (*.*)|*.*",
            OverwritePrompt = !live,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        FilePath = dialog.FileName;
        Live = live;
        Remember(toDatabase: false);
    }

    /// <summary>Remembers the format, code base and whether the reads went to the database, and closes.</summary>
    private void Remember(bool toDatabase)
    {
        _formats.UsePreset = Preset is not null;
        _formats.PresetName = Preset?.Name;
        _formats.DefaultName = Preset is null ? Template.Name : _formats.DefaultName;
        _formats.CodeBase = CodeBase;
        _formats.SendToDatabase = toDatabase;
        _formats.Save(_dataDirectory);
        DialogResult = DialogResult.OK;
    }
}
