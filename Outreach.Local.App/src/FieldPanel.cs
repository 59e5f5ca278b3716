using System.Drawing;
using Outreach.Local.Core.Field;

namespace Outreach.Local.App;

/// <summary>
/// Field mode: fetch today's events from the cloud, pull one of them or import it from a file,
/// so that a race can be scored with no internet at all.
/// </summary>
internal sealed class FieldPanel : GroupBox
{
    /// <summary>
    /// The host subscribes to these and does the work itself. The panel only raises them, and
    /// Toggled fires on every change of the settings check box.
    /// </summary>
    public event EventHandler? ListRequested, PullRequested, ImportRequested, Toggled;

    readonly CheckBox _show = new() { Text = "Show settings", AutoSize = true, Checked = true };
    readonly Label _state = new() { Text = "Nothing pulled", AutoSize = true, ForeColor = Brand.Muted };
    /// <summary>
    /// Starts hidden, and Apply decides whether it shows, so nothing flashes before the first
    /// layout.
    /// </summary>
    readonly Panel _body = new() { Visible = false };

    readonly Label _note = new()
    {
        Text = "Who is running, copied down from the cloud so a race can be scored with no "
                    + "internet. Entries are still made in the cloud and the cloud stays the record.",
        AutoSize = true, ForeColor = Brand.Muted,
    };
    readonly Label _pick = new() { Text = "Event", AutoSize = true };
    readonly ComboBox _events = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly Button _list = new() { Text = "Fetch list" };
    readonly Button _pull = new() { Text = "Pull this event" };
    readonly Button _import = new() { Text = "Import from file..." };
    readonly Label _result = new() { AutoSize = false, ForeColor = Brand.Muted };

    public FieldPanel()
    {
        Text = "Field";
        Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        Margin = new Padding(12, 4, 12, 8);

        _show.CheckedChanged += (_, _) => Toggled?.Invoke(this, EventArgs.Empty);
        _list.Click += (_, _) => ListRequested?.Invoke(this, EventArgs.Empty);
        _pull.Click += (_, _) => PullRequested?.Invoke(this, EventArgs.Empty);
        _import.Click += (_, _) => ImportRequested?.Invoke(this, EventArgs.Empty);

        _body.Controls.AddRange(new Control[] { _note, _pick, _events, _list, _pull, _import, _result });
        Controls.AddRange(new Control[] { _show, _state, _body });
    }

    /// <summary>Turns the buttons on or off while a request is out. Pull stays off while no
    /// event is offered.</summary>
    public bool ButtonsEnabled { set { _list.Enabled = value; _import.Enabled = value; _pull.Enabled = value && _events.Items.Count > 0; } }

    /// <summary>
    /// Zero means Relayout has not been called yet, and OnSizeChanged lays nothing out until then.
    /// </summary>
    int _gap;
    public void Relayout(int gap) { _gap = gap; Apply(); }

    /// <summary>
    /// The client width the layout was last built for, so a resize that keeps the width does no
    /// work. -1 never matches a real width.
    /// </summary>
    int _builtFor = -1;
    /// <summary>
    /// Apply sets Height, which raises OnSizeChanged again. This flag stops that from starting a
    /// second layout inside the first.
    /// </summary>
    bool _laying;

    /// <summary>Lays the panel out again when its width changes, once a gap has been set.</summary>
    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        if (_laying || _gap == 0 || ClientSize.Width == _builtFor) return;
        Apply();
    }

    void Apply()
    {
        if (_laying) return;
        _laying = true;
        try
        {
            LayoutBody();

            // The body is as tall as its lowest child, and the panel as tall as what is showing.
            int furniture = _show.Bottom;
            int body = 0;
            foreach (Control c in _body.Controls) body = Math.Max(body, c.Bottom);
            // The gap below the lowest child keeps the last line clear of the group's bottom edge.
            _body.Height = body + _gap;
            _body.Visible = _show.Checked;

            // When the settings are hidden, the panel shrinks to the check box row.
            Height = _gap + (_show.Checked ? _body.Bottom : furniture);
            _builtFor = ClientSize.Width;
        }
        finally { _laying = false; }
    }

    /// <summary>Lays out the settings row, then the body: the note, the event row with its
    /// buttons, the import button and the result line, all sized for the current scale.</summary>
    void LayoutBody()
    {
        int g = this.LogicalToDeviceUnits(8);        // inside the group, between its neighbours and within a row
        int gap = this.LogicalToDeviceUnits(10);     // between the two rows of one group
        int spur = this.LogicalToDeviceUnits(8);     // before a button that reaches
        int row = this.LogicalToDeviceUnits(18);     // between the rows
        int h = this.LogicalToDeviceUnits(26);       // every button the one height, default or not

        foreach (Button b in new[] { _list, _pull, _import }) b.Height = h;

        _show.Location = new(this.LogicalToDeviceUnits(12), this.LogicalToDeviceUnits(24));   // clear of the title
        _state.Location = new(_show.Right + this.LogicalToDeviceUnits(12), _show.Top + this.LogicalToDeviceUnits(2));

        _body.Location = new(g, _show.Bottom + this.LogicalToDeviceUnits(12));
        // Never narrower than 320 logical units, so the event row does not collapse in a narrow
        // window.
        _body.Width = Math.Max(this.LogicalToDeviceUnits(320), ClientSize.Width - g * 2);
        int w = _body.ClientSize.Width - g * 2;
        int labelCol = this.LogicalToDeviceUnits(72);

        // A zero height lets the note wrap at the body width and grow as tall as it needs.
        _note.MaximumSize = new Size(w, 0);
        _note.Location = new(g, g);

        // By event: the label, the list of events and the two buttons beside it.
        int y = _note.Bottom + row;
        _events.Width = this.LogicalToDeviceUnits(300);
        _events.Location = new(g + labelCol, y);
        // Centred on the list's height. Max keeps it from going above the row when the label is
        // taller.
        _pick.Location = new(g, y + Math.Max(0, (_events.Height - _pick.Height) / 2));
        _list.Width = this.LogicalToDeviceUnits(110);
        _list.Location = new(_events.Right + spur, y + Math.Max(0, (_events.Height - _list.Height) / 2));
        _pull.Width = this.LogicalToDeviceUnits(150);
        _pull.Location = new(_list.Right + spur, _list.Top);

        // By file: the import button, then the result line below it.
        y = Math.Max(_events.Bottom, _pull.Bottom) + gap;
        _import.Width = this.LogicalToDeviceUnits(180);
        _import.Location = new(g, y);
        _result.Location = new(g, _import.Bottom + row);
        _result.Size = new(w, this.LogicalToDeviceUnits(40));
    }

    /// <summary>The event chosen in the list, or null when there is none.</summary>
    public AvailableEvent? Chosen => _events.SelectedItem as AvailableEvent;

    public void OfferEvents(IReadOnlyList<AvailableEvent> events)
    {
        ArgumentNullException.ThrowIfNull(events);
        // Replaces the whole list. An empty list leaves nothing chosen, so Chosen returns null.
        _events.Items.Clear();
        foreach (AvailableEvent e in events) _events.Items.Add(e);
        _events.DisplayMember = nameof(AvailableEvent.Name);
        if (_events.Items.Count > 0) _events.SelectedIndex = 0;
        // Set here as well because the event count can change while the buttons stay on.
        _pull.Enabled = _events.Items.Count > 0;
    }

    public void ShowHeld(FieldHeld held)
    {
        ArgumentNullException.ThrowIfNull(held);
        if (held.Event is null)
        {
            _state.Text = "Nothing pulled";
            _state.ForeColor = Brand.Muted;
            return;
        }

        // Entrants without a chip are shown in amber, with how many there are.
        bool allNamed = held.Entrants > 0 && held.WithChip == held.Entrants;
        _state.ForeColor = allNamed ? Brand.Muted : Color.FromArgb(0x9A, 0x60, 0x14);

        _state.Text = $"{held.Event.Name} — {held.Entrants:N0} entered, {held.WithChip:N0} with a chip"
                    + (allNamed ? string.Empty : $" ({held.Entrants - held.WithChip:N0} without)")
                    + $", pulled {held.Event.PulledUtc.ToLocalTime():d MMM HH:mm}";
    }

    public void Say(string text, bool ok)
    {
        _result.Text = text;
        _result.ForeColor = ok ? Brand.Muted : Brand.Red;
    }
}
