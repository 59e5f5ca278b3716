using System.Globalization;
using Outreach.Local.Core.Field;
using Outreach.Local.Core.Scoring;

namespace Outreach.Local.App;

/// <summary>
/// The scoring settings, in their own strip above the race. They set how the
/// results are scored, rather than showing what is results, so a parent does
/// not scroll past a page of them to reach the boxes.
/// </summary>
/// <remarks>
/// Behind a button that shows and hides everything below it rather than a tab
/// control, which in WinForms carries a titled border and a header of its own
/// and turns a short strip into one of the tallest things on the page.
/// </remarks>
internal sealed class ScoringPanel : GroupBox
{
    /// <summary>
    /// Set while the pickers are filled or loaded in code, so those changes do not raise
    /// RaceChanged as if the user had picked a race.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set while Apply runs. Setting Height raises SizeChanged, which would otherwise call Apply
    /// again from inside itself.
    /// </summary>
    private bool _laying;
    /// <summary>
    /// Zero until Relayout is first called. Until then, neither a resize nor a new set of waves
    /// lays anything out.
    /// </summary>
    private int _gap;

    private const string HowToType =
        "Type the time each wave actually went, as HH:mm:ss or yyyy-MM-dd HH:mm:ss. " +
        "A time with no date is today's.";

    private const string NoWaves =
        "This race has no waves in the cloud, so there are no starts to set. Waves " +
        "are made in the cloud - add one there, then pull the field again and it will " +
        "appear here.";

    private readonly CheckBox _show = new();
    private readonly Label _state = new();
    private readonly Panel _body = new();
    private readonly ComboBox _races = new();
    private readonly DateTimePicker _gun = new();
    // Whether the picker holds a gun: one saved, or one set here since.
    private bool _gunSet;
    private readonly Button _now = new();
    private readonly ComboBox _finish = new();
    private readonly ComboBox _split = new();
    private readonly Button _save = new();
    private readonly Button _check = new();
    private readonly Button _course = new();
    private readonly Button _desk = new();
    private readonly Button _byHand = new();
    private readonly TextBox _addNumber = new();
    private readonly TextBox _addName = new();
    private readonly TextBox _addChip = new();
    private readonly TextBox _addBorn = new();
    private readonly ComboBox _addGender = new();
    private readonly TextBox _addCategory = new();

    private static readonly string[] BornFormats =
        { "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd", "dd-MM-yyyy", "d-M-yyyy" };
    private readonly DataGridView _waves = new();
    private readonly Button _sendWaves = new();

    // What each wave was entered at when it was pulled, so sending back only
    // what was changed rather than putting every wave to the cloud again over
    // an edit to one of them.
    private readonly Dictionary<long, DateTime?> _waveWas = new();
    private readonly Label _note = new();

    private readonly Label _raceLabel = new();
    private readonly Label _gunLabel = new();
    private readonly Label _finishLabel = new();
    private readonly Label _splitLabel = new();
    private readonly Label _addLabel = new();
    private readonly Label _waveLabel = new();
    private readonly Label _waveNote = new();

    private readonly Button _add = new();
    private readonly Label _result = new();

    // The width the contents were last worked out for. The size cannot be
    // changed from the SizeChanged that changes it, so this is what stops
    // that from asking for another layout at the same width.
    private int _builtFor = -1;

    public ScoringPanel()
    {
        Text = "Scoring";
        Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
        Margin = new Padding(12, 4, 12, 8);

        _show.Text = "Show settings";
        _show.AutoSize = true;
        _show.Checked = true;
        _show.CheckedChanged += (_, _) => Toggled?.Invoke(this, EventArgs.Empty);

        _state.Text = "No race held";
        _state.AutoSize = true;
        _state.ForeColor = Brand.Muted;

        _note.Text =
            "The gun and the finish. These decide every time on the tablets, and they " +
            "are set here because the page served to the venue cannot change a race.";
        _note.AutoSize = true;
        _note.ForeColor = Brand.Muted;

        _raceLabel.Text = "Race";
        _raceLabel.AutoSize = true;
        _races.DropDownStyle = ComboBoxStyle.DropDownList;
        _races.SelectedIndexChanged += (_, _) =>
        {
            if (!_loading)
                RaceChanged?.Invoke(this, EventArgs.Empty);
        };

        _gunLabel.Text = "Gun";
        _gunLabel.AutoSize = true;
        _gun.Format = DateTimePickerFormat.Custom;
        _gun.CustomFormat = "ddd d MMM yyyy  HH:mm:ss";
        // The time part edits with the up and down keys rather than a
        // dropdown, so the gun can be set to the second.
        _gun.ShowUpDown = true;
        _gun.ValueChanged += (_, _) => _gunSet |= !_loading;
        _now.Text = "Now";
        _now.Click += (_, _) => _gun.Value = DateTime.Now;

        _finishLabel.Text = "Finish";
        _finishLabel.AutoSize = true;
        _finish.DropDownStyle = ComboBoxStyle.DropDownList;
        _splitLabel.Text = "Split";
        _splitLabel.AutoSize = true;
        _split.DropDownStyle = ComboBoxStyle.DropDownList;

        _save.Text = "Save";
        _save.Click += (_, _) => SaveRequested?.Invoke(this, EventArgs.Empty);
        _check.Text = "Check against the cloud";
        _check.Click += (_, _) => CheckRequested?.Invoke(this, EventArgs.Empty);
        _course.Text = "Send course to the cloud";
        _course.Click += (_, _) => SendCourseRequested?.Invoke(this, EventArgs.Empty);
        _byHand.Text = "By hand: missed times and clocks";
        _byHand.Click += (_, _) => ByHandRequested?.Invoke(this, EventArgs.Empty);
        _desk.Text = "Send desk entries to the cloud";
        _desk.Click += (_, _) => SendDeskRequested?.Invoke(this, EventArgs.Empty);

        _addLabel.Text = "Add at the desk";
        _addLabel.AutoSize = true;
        _addLabel.ForeColor = Brand.Muted;
        _addNumber.PlaceholderText = "No.";
        _addName.PlaceholderText = "Name";
        _addChip.PlaceholderText = "Chip";
        _addBorn.PlaceholderText = "Born dd/mm/yyyy";
        _addGender.DropDownStyle = ComboBoxStyle.DropDown;
        _addGender.Items.AddRange(new object[] { "male", "female" });
        _addCategory.PlaceholderText = "Cat";
        _add.Text = "Add";
        _add.Click += (_, _) => AddRequested?.Invoke(this, EventArgs.Empty);

        _waveLabel.Text = "Wave starts in the cloud";
        _waveLabel.AutoSize = true;
        _waveLabel.ForeColor = Brand.Muted;
        _waves.AllowUserToAddRows = false;
        _waves.AllowUserToDeleteRows = false;
        _waves.AllowUserToResizeRows = false;
        _waves.RowHeadersVisible = false;
        _waves.MultiSelect = false;
        _waves.SelectionMode = DataGridViewSelectionMode.CellSelect;
        // The cell is edited straight away, because a combo box in a grid
        // takes its second click every time it is left on auto.
        _waves.EditMode = DataGridViewEditMode.EditOnEnter;
        _waves.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _waves.ScrollBars = ScrollBars.Vertical;
        _waves.ColumnCount = 2;
        _waves.Columns[0].Name = "Wave";
        _waves.Columns[0].ReadOnly = true;
        _waves.Columns[0].FillWeight = 45;
        _waves.Columns[1].Name = "Started";
        _waves.Columns[1].FillWeight = 55;
        // Shows an empty cell for a wave with no start, rather than any text for the null value.
        _waves.Columns[1].DefaultCellStyle.NullValue = string.Empty;

        _waveNote.Text = HowToType;
        _waveNote.AutoSize = true;
        _waveNote.ForeColor = Brand.Muted;

        _sendWaves.Text = "Send wave starts to the cloud";
        _sendWaves.Click += (_, _) => SendWaveStartsRequested?.Invoke(this, EventArgs.Empty);

        _result.AutoSize = false;
        _result.ForeColor = Brand.Muted;

        // Hidden until Apply has placed everything and read the checkbox.
        _body.Visible = false;
        _body.Controls.AddRange(new Control[]
        {
            _note,
            _raceLabel, _races,
            _gunLabel, _gun, _now,
            _finishLabel, _finish, _splitLabel, _split,
            _save, _check, _course,
            _addLabel, _addNumber, _addName, _addBorn, _addChip, _addGender, _addCategory, _add,
            _desk, _byHand,
            _waveLabel, _waves, _waveNote, _sendWaves,
            _result
        });
        Controls.AddRange(new Control[] { _show, _state, _body });
    }

    // -- The race ------------------------------------------------------------

    /// <summary>The race the settings are for, and whether anything is open to set.</summary>
    public FieldRace? Chosen => _races.SelectedItem as FieldRace;

    /// <summary>What is in the boxes right now, as a setup to digest and save on.</summary>
    /// <remarks>Null while there is no race held - there is nothing to save onto.</remarks>
    public LocalRaceSetup? Read()
    {
        if (Chosen is not { } race)
            return null;

        var split = _split.SelectedItem as string;
        return new LocalRaceSetup(
            race.RaceId,
            _gunSet ? _gun.Value : null,
            _finish.SelectedItem as string,
            string.IsNullOrEmpty(split) ? null : split);
    }

    /// <summary>Fills the pickers, keeping what was chosen if the race is still there.</summary>
    /// <param name="races">The races to choose from.</param>
    /// <param name="points">The points the race's course has, named the way the checkpoints are.</param>
    public void Offer(
        IReadOnlyList<FieldRace> races,
        IReadOnlyList<string> points)
    {
        ArgumentNullException.ThrowIfNull(races);
        ArgumentNullException.ThrowIfNull(points);

        _loading = true;
        try
        {
            var keep = Chosen?.RaceId;
            // Clearing and refilling the list changes the selection, and _loading keeps that from
            // reaching RaceChanged.
            _races.Items.Clear();
            foreach (var race in races)
                _races.Items.Add(race);
            _races.DisplayMember = nameof(FieldRace.Name);

            foreach (var box in new[] { _finish, _split })
            {
                var was = box.SelectedItem;
                box.Items.Clear();
                // The split is optional, so it can be left unset; finish must
                // always name a point the course has.
                if (box == _split)
                    box.Items.Add(string.Empty);
                foreach (var point in points)
                    box.Items.Add(point);

                // A finish or split that the new course still has stays chosen. Otherwise the box
                // is left with nothing chosen.
                if (was is string text && box.Items.Contains(text))
                    box.SelectedItem = text;
            }

            if (_races.Items.Count > 0)
            {
                // When the kept race is no longer offered, FirstOrDefault gives a default tuple
                // whose index is 0, so the first race is chosen instead. The clamp only matters if
                // that index ever falls outside the list.
                var at = keep is { } id
                    ? races.Select((race, i) => (race, i)).FirstOrDefault(x => x.race.RaceId == id).i
                    : 0;
                _races.SelectedIndex = Math.Clamp(at, 0, _races.Items.Count - 1);
            }
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>Shows what the setup holds for the chosen race.</summary>
    public void Load(LocalRaceSetup setup)
    {
        ArgumentNullException.ThrowIfNull(setup);

        _loading = true;
        try
        {
            // With no gun saved, the picker shows the present time. A save made without touching
            // it saves no gun.
            _gun.Value = setup.Gun ?? DateTime.Now;
            _gunSet = setup.Gun is not null;
            // A finish the course no longer has is shown as nothing chosen, rather than keeping a
            // stale point.
            _finish.SelectedItem = setup.FinishPoint is { } f && _finish.Items.Contains(f) ? f : null;
            // The split's empty entry stands for no split. Read turns it back into null.
            _split.SelectedItem = setup.SplitPoint is { } s && _split.Items.Contains(s) ? s : string.Empty;
        }
        finally
        {
            _loading = false;
        }
    }

    // -- Adding at the desk --------------------------------------------------

    /// <summary>The runner being added, or null if no name has been typed.</summary>
    public (int? number, string name, DateTime? born, string? chip, string? gender, string? category)?
        ReadAddition()
    {
        var name = _addName.Text.Trim();
        // The name is the only detail required. The other boxes may be empty or unreadable.
        if (name.Length == 0)
            return null;

        // A birth date in none of BornFormats is dropped to null without complaint. For example,
        // "31/02/1990" gives no date.
        var born = DateTime.TryParseExact(
            _addBorn.Text.Trim(), BornFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d : (DateTime?)null;
        // NumberStyles.None takes digits only, so "-5", " 12" after trimming aside, or "1,000"
        // give no number.
        var number = int.TryParse(_addNumber.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var n)
            ? n : (int?)null;
        var chip = _addChip.Text.Trim();
        var gender = _addGender.Text.Trim();
        var category = _addCategory.Text.Trim();
        return (number, name, born,
            chip.Length == 0 ? null : chip,
            gender.Length == 0 ? null : gender,
            category.Length == 0 ? null : category);
    }

    // -- Wave starts ---------------------------------------------------------

    /// <summary>Shows the waves the cloud holds, each at the time it has.</summary>
    public void ShowWaves(IReadOnlyList<HeldWave> waves)
    {
        ArgumentNullException.ThrowIfNull(waves);

        // The pulled values are cleared along with the rows, so edits are only ever compared
        // against the waves now shown.
        _waves.Rows.Clear();
        _waveWas.Clear();
        foreach (var wave in waves)
        {
            var row = _waves.Rows.Add(wave.Name, Show(wave.StartsLocal));
            // The row keeps the wave id in its Tag. ReadWaveStarts skips any row whose Tag is not
            // a long id.
            _waves.Rows[row].Tag = wave.WaveId;
            _waveWas[wave.WaveId] = wave.StartsLocal;
        }
        _sendWaves.Enabled = waves.Count > 0;
        _waveNote.Text = waves.Count > 0 ? HowToType : NoWaves;
        // The box takes its size from the number of rows, so the layout has
        // to be redone or a pulled fourth wave is cut off.
        if (_gap > 0) Apply();
    }

    /// <summary>What was entered against each wave of the race.</summary>
    /// <returns>
    /// Wave id to the start entered. A wave left blank is not there, so its
    /// start stays unknown; a value that will not read as a time is named
    /// rather than sent.
    /// </returns>
    /// <remarks>
    /// Only the waves that differ from what was pulled, so an edit to one wave
    /// does not put every wave to the cloud again.
    /// </remarks>
    public (Dictionary<long, DateTime> starts, List<string> rejected) ReadWaveStarts()
    {
        var starts = new Dictionary<long, DateTime>();
        var rejected = new List<string>();
        foreach (DataGridViewRow row in _waves.Rows)
        {
            if (row.Tag is not long id)
                continue;

            // Gives the rejected list a label even if a row has no name.
            var name = row.Cells[0].Value as string ?? "Wave";
            var text = (row.Cells[1].Value as string ?? string.Empty).Trim();
            // A blank cell is skipped rather than sent, so clearing a start here never clears it
            // in the cloud.
            if (text.Length == 0)
                continue;

            if (!TryReadTime(text, out var when))
            {
                // The text is quoted as typed, so the message shows exactly what failed to read as
                // a time.
                rejected.Add($"{name} ('{text}')");
                continue;
            }

            // A wave matching what was pulled to within a second counts as unchanged and is left
            // out. A wave pulled with no start has nothing to compare with, so any time typed
            // against it is always sent.
            if (_waveWas.TryGetValue(id, out var was) && was is { } at
                && Math.Abs((at - when).TotalSeconds) < 1)
                continue;

            starts[id] = when;
        }
        return (starts, rejected);
    }

    private static string Show(DateTime? when) =>
        when is { } at ? at.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : string.Empty;

    private static bool TryReadTime(string text, out DateTime when)
    {
        if (DateTime.TryParseExact(text,
            new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm",
                    "HH:mm:ss", "H:mm:ss", "HH:mm", "H:mm" },
            CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out when))
        {
            // A time with no date is today's.
            when = when.Year == 1 ? DateTime.Today.Add(when.TimeOfDay) : when;
            // NoCurrentDateDefault leaves a time-only entry on 0001-01-01, which is why year 1
            // means no date was typed. For example, "7:05" becomes today at 07:05:00. The default
            // check rejects only a fully typed 0001-01-01 00:00:00.
            return when != default;
        }
        return false;
    }

    public void ClearAddition()
    {
        // Gender and category are not cleared, so they carry over to the next runner added.
        _addNumber.Clear();
        _addName.Clear();
        _addBorn.Clear();
        _addChip.Clear();
        // Back to the number, so the next runner is a keystroke or two away.
        _addNumber.Focus();
    }

    // -- The strip itself ----------------------------------------------------

    /// <summary>What there is to score, for the strip to say before the parent presses anything.</summary>
    public void ShowState(FieldRace? race, LocalRaceSetup? setup, int entered)
    {
        if (race is null || setup is null)
        {
            _state.Text = "No race held";
            _state.ForeColor = Brand.Muted;
            return;
        }

        // A race counts as scorable only with both a gun and a finish point. Either one missing
        // turns the line amber and says which is missing.
        var scorable = setup.Gun is not null && !string.IsNullOrWhiteSpace(setup.FinishPoint);
        _state.ForeColor = scorable ? Brand.Muted : Color.FromArgb(154, 96, 20);
        _state.Text = scorable
            ? $"{race.Name} — {entered:N0} entered, gun {setup.Gun:HH:mm:ss}, finish at {setup.FinishPoint}"
            : $"{race.Name} — {(setup.Gun is null ? "no gun set" : "no finish named")}, so nothing can be scored";
    }

    /// <summary>Shows how the last press went.</summary>
    public void Say(string text, bool ok)
    {
        _result.Text = text;
        _result.ForeColor = ok ? Brand.Muted : Brand.Red;
    }

    // -- Layout --------------------------------------------------------------

    /// <summary>Lays the strip out again, for a new gap between its rows.</summary>
    /// <param name="gap">The padding around the content, in pixels.</param>
    public void Relayout(int gap)
    {
        _gap = gap;
        Apply();
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // Everything the strip holds is wrapped to the width it was given, so
        // its height follows it - and that height is what decides how far the
        // rest of the page sits down.
        if (_laying || _gap == 0 || ClientSize.Width == _builtFor)
            return;
        Apply();
    }

    private void Apply()
    {
        if (_laying)
            return;
        _laying = true;
        try
        {
            LayoutBody();

            // The panel's own height is what decides where the page starts, and
            // that has to follow the body as it wraps and as the box is opened
            // and shut - none of which the GroupBox can see.
            var ends = 0;
            foreach (Control control in _body.Controls)
                ends = Math.Max(ends, control.Bottom);
            // The body is as tall as its lowest control plus one gap. This is measured after
            // LayoutBody, because the wrapped labels only know their height once they are placed.
            _body.Height = ends + _gap;
            // The body is shown or hidden here, not in the constructor, so it first appears
            // already laid out.
            _body.Visible = _show.Checked;
            // When shut, the strip ends below whichever is lower, the checkbox or the state line.
            Height = _gap + (_show.Checked
                ? _body.Bottom
                : Math.Max(_show.Bottom, _state.Bottom));
            // Recorded after the height is set, so the SizeChanged this raises sees the same width
            // and stops.
            _builtFor = ClientSize.Width;
        }
        finally
        {
            _laying = false;
        }
    }

    private void LayoutBody()
    {
        var gap = this.LogicalToDeviceUnits(8);
        var inner = this.LogicalToDeviceUnits(10);
        var pair = this.LogicalToDeviceUnits(8);
        var group = this.LogicalToDeviceUnits(18);
        var column = this.LogicalToDeviceUnits(72);

        // The heights are set before Middle uses them to centre the buttons against their rows.
        foreach (Control button in new Control[] { _now, _save, _check, _course, _add, _sendWaves, _desk, _byHand })
            button.Height = this.LogicalToDeviceUnits(26);

        _show.Location = new Point(this.LogicalToDeviceUnits(12), this.LogicalToDeviceUnits(24));
        _state.Location = new Point(
            _show.Right + this.LogicalToDeviceUnits(12), _show.Top + this.LogicalToDeviceUnits(2));

        _body.Location = new Point(gap, _show.Bottom + this.LogicalToDeviceUnits(12));
        // The body is never narrower than 320 logical pixels, even in a narrow window. Below that
        // width, its contents run past the right edge rather than squeezing.
        _body.Width = Math.Max(this.LogicalToDeviceUnits(320), ClientSize.Width - gap * 2);
        var width = _body.ClientSize.Width - gap * 2;

        // The explanation up top, under the heading, so it is read before
        // anything is set.
        _note.MaximumSize = new Size(width, 0);
        _note.Location = new Point(gap, gap);
        var rowTop = _note.Bottom + group;

        // The race, then the gun and the finish. The boxes are not laid out
        // with a FlowLayoutPanel so that the two columns line up down the
        // screen rather than moving about as words are typed.
        _races.Width = this.LogicalToDeviceUnits(280);
        _races.Location = new Point(gap + column, rowTop);
        _raceLabel.Location = new Point(gap, Middle(rowTop, _races, _raceLabel));

        rowTop = _races.Bottom + inner;
        _gun.Width = this.LogicalToDeviceUnits(220);
        _gun.Location = new Point(gap + column, rowTop);
        _gunLabel.Location = new Point(gap, Middle(rowTop, _gun, _gunLabel));
        _now.Width = this.LogicalToDeviceUnits(60);
        _now.Location = new Point(_gun.Right + pair, Middle(rowTop, _gun, _now));

        rowTop = _gun.Bottom + inner;
        _finish.Width = this.LogicalToDeviceUnits(170);
        _finish.Location = new Point(gap + column, rowTop);
        _finishLabel.Location = new Point(gap, Middle(rowTop, _finish, _finishLabel));
        _splitLabel.Location = new Point(_finish.Right + group, Middle(rowTop, _finish, _splitLabel));
        _split.Width = this.LogicalToDeviceUnits(170);
        _split.Location = new Point(_splitLabel.Right + pair, rowTop);

        _save.Width = this.LogicalToDeviceUnits(90);
        _save.Location = new Point(_split.Right + pair, Middle(rowTop, _finish, _save));

        // The check and the course, on a row of their own.
        rowTop = _finish.Bottom + inner;
        _check.Width = this.LogicalToDeviceUnits(190);
        _check.Location = new Point(gap, rowTop);
        _course.Width = this.LogicalToDeviceUnits(190);
        _course.Location = new Point(_check.Right + pair, rowTop);

        // The runner being added at the desk, one box to each detail.
        rowTop = _check.Bottom + group;
        _addLabel.Location = new Point(gap, rowTop);
        rowTop = _addLabel.Bottom + this.LogicalToDeviceUnits(6);
        _addNumber.Width = this.LogicalToDeviceUnits(58);
        _addNumber.Location = new Point(gap, rowTop);
        _addName.Width = this.LogicalToDeviceUnits(170);
        _addName.Location = new Point(_addNumber.Right + pair, rowTop);
        _addBorn.Width = this.LogicalToDeviceUnits(110);
        _addBorn.Location = new Point(_addName.Right + pair, rowTop);
        _addChip.Width = this.LogicalToDeviceUnits(110);
        _addChip.Location = new Point(_addBorn.Right + pair, rowTop);
        _addGender.Width = this.LogicalToDeviceUnits(96);
        _addGender.Location = new Point(_addChip.Right + pair, rowTop);
        _addCategory.Width = this.LogicalToDeviceUnits(80);
        _addCategory.Location = new Point(_addGender.Right + pair, rowTop);
        _add.Width = this.LogicalToDeviceUnits(80);
        _add.Location = new Point(_addCategory.Right + pair, Middle(rowTop, _addName, _add));

        // The desk's entries, then the work done by hand, under the boxes.
        _desk.Width = this.LogicalToDeviceUnits(200);
        // Combo boxes and text boxes differ in height, so the button row goes under the tallest of
        // them.
        _desk.Location = new Point(gap, LowestOf(_addNumber, _addName, _addBorn, _addChip, _addGender, _addCategory, _add) + inner);
        _byHand.Width = this.LogicalToDeviceUnits(240);
        _byHand.Location = new Point(gap, _desk.Bottom + inner);

        // The waves, with what each one was entered at, and the button that
        // puts the times that differ back.
        rowTop = _byHand.Bottom + group;
        _waveLabel.Location = new Point(gap, rowTop);
        rowTop = _waveLabel.Bottom + this.LogicalToDeviceUnits(6);
        _sendWaves.Width = this.LogicalToDeviceUnits(200);
        // The grid takes the width left beside the send button, kept between 260 and 440. For
        // example, at 96 dpi a width of 800 leaves 584, giving 440; a width of 400 leaves 184,
        // giving 260.
        var boxWidth = Math.Min(this.LogicalToDeviceUnits(440), Math.Max(this.LogicalToDeviceUnits(260), width - _sendWaves.Width - pair * 2));
        // The grid is always sized for two to six rows. A seventh wave or more scrolls, which is
        // why only vertical scroll bars are on.
        var shown = Math.Clamp(_waves.Rows.Count, 2, 6);
        var boxHeight = _waves.ColumnHeadersHeight + _waves.RowTemplate.Height * shown + this.LogicalToDeviceUnits(4);
        _waves.Location = new Point(gap, rowTop);
        _waves.Size = new Size(boxWidth, boxHeight);
        _sendWaves.Location = new Point(_waves.Right + pair, rowTop);
        rowTop = _waves.Bottom + this.LogicalToDeviceUnits(6);
        _waveNote.MaximumSize = new Size(width, 0);
        _waveNote.Location = new Point(gap, rowTop);

        _result.Location = new Point(gap, _waveNote.Bottom + group);
        // A fixed height, rather than AutoSize, so a long result wraps within the width and does
        // not move the layout on every press.
        _result.Size = new Size(width, this.LogicalToDeviceUnits(64));
    }

    /// <summary>
    /// Centres self on a row whose tallest control is against. For example, a 26-pixel box and a
    /// 15-pixel label give y + 5. A label taller than the box sits at y, never above it.
    /// </summary>
    private static int Middle(int y, Control against, Control self) =>
        y + Math.Max(0, (against.Height - self.Height) / 2);

    private static int LowestOf(params Control[] controls)
    {
        var lowest = 0;
        foreach (var control in controls)
            lowest = Math.Max(lowest, control.Bottom);
        return lowest;
    }

    /// <summary>Reports that the body of the strip is, or is not, being shown.</summary>
    public event EventHandler? Toggled;

    /// <summary>Reports that the race being held onto has changed, for the page under it to show.</summary>
    public event EventHandler? RaceChanged;

    /// <summary>Reports that the settings shown are to be saved.</summary>
    public event EventHandler? SaveRequested;

    /// <summary>Reports that the settings are to be checked against the cloud.</summary>
    public event EventHandler? CheckRequested;

    /// <summary>Reports that the runner in the boxes is to be added.</summary>
    public event EventHandler? AddRequested;

    /// <summary>Reports that the missed times and clocks are to be worked out by hand.</summary>
    public event EventHandler? ByHandRequested;

    /// <summary>Reports that the course is to be sent to the cloud.</summary>
    public event EventHandler? SendCourseRequested;

    /// <summary>Reports that the wave starts shown are to be sent back if they have changed.</summary>
    public event EventHandler? SendWaveStartsRequested;

    /// <summary>Reports that the entries made at the desk are to be sent to the cloud.</summary>
    public event EventHandler? SendDeskRequested;
}
