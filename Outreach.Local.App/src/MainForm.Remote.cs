/*
 * Runs the main window's read housekeeping, per-box display values and remote reading. Store
 * summaries and purges run against `_store`, and background results are posted back to the UI
 * thread with BeginInvoke. `StartRemote` loads settings, reads the target file and may sign in.
 * `SignInAsync` then picks the web-address or connection-string path, and each path sets `_feed`
 * and the `_remote` replicator. `PollRemoteAsync` pulls batches into `_remoteRows`, and
 * `DrainRemoteRows` moves them into `_rows` and the `_remoteDevices` dictionary. That dictionary,
 * the pinned list in `_settings` and the last-known caches are shared by the pinned list, the
 * device table and the grid checks.
 */
using System.Globalization;
using Outreach.Local.Core;
using Outreach.Local.Core.Fleet;
using Outreach.Local.Core.Remote;
using Outreach.Local.Core.Storage;
using Outreach.Local.Desktop;
using Outreach.Protocol.Local;

namespace Outreach.Local.App;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Removes reads older than DefaultRetention on a worker thread, so a slow purge does not hold
    /// up the window; every control update goes back through BeginInvoke.
    /// </summary>
    private void PurgeOldReads()
    {
        Task.Run(() =>
        {
            try
            {
                // The cut-off is taken in UTC; with a 30-day retention, anything received more
                // than 30 days before now is purged.
                SqliteReadStore.PurgeResult purged = _store.PurgeOlderThan(
                    DateTimeOffset.UtcNow - SqliteReadStore.DefaultRetention);

                // When nothing was removed, only the summary is refreshed and the status line is
                // left alone.
                if (!purged.Removed)
                {
                    BeginInvoke(new Action(ShowStoredReads));
                    return;
                }

                BeginInvoke(new Action(() =>
                {
                    // Counts and sizes are formatted in the current culture, for example "removed
                    // 1,234 reads older than 30 days, freeing 2.0 MB."
                    lblStatus.Text = "Housekeeping: removed "
                        + purged.Reads.ToString("N0", CultureInfo.CurrentCulture)
                        + " reads older than "
                        + SqliteReadStore.DefaultRetention.TotalDays.ToString("0", CultureInfo.CurrentCulture)
                        + " days, freeing "
                        + Megabytes(purged.BytesReclaimed) + ".";
                    ShowStoredReads();
                }));
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException)
            {
            }
        });
    }

    /// <summary>
    /// How much is stored, and the switch to remove it.
    /// </summary>
    private void ShowStoredReads()
    {
        // A store failure blanks the label instead of escaping from a method called by UI code.
        try
        {
            SqliteReadStore.StoredReads held = _store.SummariseStoredReads();

            // An empty store gets its own wording; otherwise "box" or "boxes" is chosen from the
            // count, followed by the date span, the size and the retention note.
            lblStoredReads.Text = held.Reads == 0
                ? "Nothing stored on this machine yet. " +
                  $"Reads are kept for {Days()} days and then removed automatically."
                : held.Reads.ToString("N0", CultureInfo.CurrentCulture) + " reads from " +
                  held.Boxes.ToString(CultureInfo.CurrentCulture) +
                  (held.Boxes == 1 ? " box, " : " boxes, ") +
                  Span(held) + ", " + Megabytes(held.Bytes) + "." + Environment.NewLine +
                  "Anything older than " + Days() + " days is removed automatically " +
                  "when the app starts.";
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            lblStoredReads.Text = string.Empty;
        }
    }

    /// <remarks>
    /// Confirmed the same way removing a box is confirmed, because it is irreversible:
    /// the history of an event does not come back just because someone regrets it.
    /// </remarks>
    private async void OnClearReadsClicked(object? sender, EventArgs e)
    {
        // Assigned only inside the try; every failure path returns before it is read.
        SqliteReadStore.StoredReads held;
        // Caught here, as in ShowStoredReads, since nothing above an async void handler would.
        try { held = _store.SummariseStoredReads(); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            lblStoredReads.Text = ex.Message;
            return;
        }

        // With nothing stored there is nothing to confirm, so no dialog is shown.
        if (held.Reads == 0)
        {
            lblStoredReads.Text = "There is nothing stored to remove.";
            return;
        }

        // A modal warning states the counts and size; only OK goes on to remove anything.
        DialogResult answer = MessageBox.Show(
            owner: this,
            text: $"{held.Reads:N0}".Trim() + " reads from " +
                  held.Boxes.ToString(CultureInfo.CurrentCulture) +
                  (held.Boxes == 1 ? " box" : " boxes") +
                  " will be removed from this machine, freeing "
                  + Megabytes(held.Bytes) + "." +
                  Environment.NewLine + Environment.NewLine +
                  "This cannot be undone. Reads still held on a tag box will be copied again when " +
                  "you next connect to it; nothing already removed can come back.",
            caption: "Clear stored reads",
            buttons: MessageBoxButtons.OKCancel,
            icon: MessageBoxIcon.Warning);

        if (answer != DialogResult.OK)
        {
            return;
        }

        try
        {
            // ClearReads runs off the UI thread; ConfigureAwait(true) resumes on the UI thread so
            // the collection and control updates below run where they must.
            long removed = await Task.Run(() => _store.ClearReads()).ConfigureAwait(true);

            // The in-memory tallies, offload cut-offs and rows are emptied so nothing removed from
            // the store is still counted or listed; ApplyReads then runs over the empty
            // collections.
            _tallies.Clear();
            _offloadCutOffs.Clear();
            _rows.Clear();
            ApplyReads();

            // ShowStoredReads writes the same label straight after, replacing this text with the
            // new summary.
            lblStoredReads.Text = $"Removed {removed:N0}".Trim() + " reads.";
            ShowStoredReads();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            // A failed clear is reported in an error box and the in-memory collections are left as
            // they were.
            MessageBox.Show(
                this,
                ex.Message,
                "Clear stored reads",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Whole days with format "0", so a retention of 29.6 days shows as "30".
    /// </summary>
    private static string Days()
    {
        return SqliteReadStore.DefaultRetention.TotalDays.ToString("0", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Needs both ends; either missing gives "no dates". Times are shown in local time as day and
    /// short month, with no year.
    /// </summary>
    private static string Span(SqliteReadStore.StoredReads held)
    {
        if (held.First is { } first && held.Last is { } last)
        {
            return first.ToLocalTime().ToString("d MMM", CultureInfo.CurrentCulture) +
                   " to " +
                   last.ToLocalTime().ToString("d MMM", CultureInfo.CurrentCulture);
        }

        return "no dates";
    }

    /// <summary>
    /// Divides by 1024 twice and keeps one decimal: 1,572,864 bytes gives "1.5 MB".
    /// </summary>
    private static string Megabytes(long bytes)
    {
        return (bytes / 1024d / 1024d).ToString("0.0", CultureInfo.CurrentCulture) + " MB";
    }

    /// <summary>
    /// What to show in the Mode column. The live value wins; once a device has reported
    /// one it is kept.
    /// </summary>
    private string ModeFor(string deviceKey, ReaderMode live, string model)
    {
        // UHF-only models return before the cache, so `_lastKnownMode` is never written for them.
        if (IsUhfOnlyBox(model))
        {
            return "UHF";
        }

        // Without a key there is nothing to remember the value under, so the live value is
        // described as is, Unknown included.
        if (string.IsNullOrWhiteSpace(deviceKey))
        {
            return DescribeMode(live);
        }

        // Any known live mode overwrites what was kept for this device.
        if (live != ReaderMode.Unknown)
        {
            _lastKnownMode[deviceKey] = live;
            return DescribeMode(live);
        }

        // An Unknown live mode falls back to the last reported one, or a blank cell if none was
        // ever reported.
        return _lastKnownMode.TryGetValue(deviceKey, out ReaderMode held)
            ? DescribeMode(held)
            : string.Empty;
    }

    /// <summary>
    /// What to show in the battery column. Kept across refreshes.
    /// </summary>
    private int? BatteryPercentFor(string deviceKey, int? live)
    {
        // Same pattern as the mode: a blank key passes the live value straight through.
        if (string.IsNullOrWhiteSpace(deviceKey))
        {
            return live;
        }

        // A reported percentage is cached, so a later refresh without one still shows it.
        if (live is int percent)
        {
            _lastKnownBattery[deviceKey] = percent;
            return percent;
        }

        // No report now and none before gives null, which leaves the cell empty.
        return _lastKnownBattery.TryGetValue(deviceKey, out int held) ? held : null;
    }

    /// <summary>
    /// A battery under 20% is shown in red.
    /// </summary>
    private static void PaintBattery(DataGridViewCell cell, int? percent)
    {
        // Strictly below 20: 19 is shown red, 20 is not; null is never low.
        bool low = percent is int value && value < 20;

        // A null percentage clears the cell rather than showing "%".
        cell.Value = percent is int shown ? shown + "%" : null;
        // Color.Empty drops the override so the cell takes its colour from the inherited style.
        cell.Style.ForeColor = low ? Brand.Red : Color.Empty;

        // The tooltip appears only on a low reading and is cleared otherwise.
        cell.ToolTipText = !low
            ? string.Empty
            : "This box reported " + percent + "%, which is below " +
              20 + "%." + Environment.NewLine +
              "Change or charge it before it is needed.";
    }

    private void ShowBattery(DataGridViewCell cell, string deviceKey, int? live)
    {
        // Goes through the cache first, so a missing live value paints the last known percentage.
        PaintBattery(cell, BatteryPercentFor(deviceKey, live));
    }

    /// <summary>
    /// The key that lets a refresh find the row it wrote last time for a slot.
    /// </summary>
    private static string SlotRowKey(int slotNumber)
    {
        // Formatted with the invariant culture so the key never changes with locale: slot 12 gives
        // "slot:12".
        return "slot:" + slotNumber.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Keeps one ReadTally per row key, so the counts survive reconnects and refreshes; the cells
    /// are filled from the tally's Received, Stored and Repeated.
    /// </summary>
    private void ShowRunningReads(DataGridViewRow row, string key,
        long received, long stored, long repeated,
        DateTimeOffset? lastReadUtc,
        bool connected)
    {
        // The first call for a key creates its tally.
        if (!_tallies.TryGetValue(key, out ReadTally? tally))
        {
            tally = new ReadTally();
            _tallies[key] = tally;
        }

        // Only a connected refresh moves the counters; while disconnected the row keeps showing
        // what was last reached.
        if (connected)
        {
            // The session's counters start from zero, so one that has gone backwards
            // means the reader reconnected and is counting again: keep what was reached.
            if (received < tally.LiveReceived)
            {
                // Only `received` is tested: live 500 followed by a reconnect reporting 20 adds
                // 500 to the base, then live becomes 20.
                tally.BaseReceived += tally.LiveReceived;
                tally.BaseStored += tally.LiveStored;
                tally.BaseRepeated += tally.LiveRepeated;
            }

            tally.LiveReceived = received;
            tally.LiveStored = stored;
            tally.LiveRepeated = repeated;
            // Once set it stays set, so a box that disconnects keeps its counts on screen.
            tally.EverConnected = true;

            // A missing last-read time keeps the previous text instead of blanking it.
            if (lastReadUtc is not null)
            {
                tally.LastRead = DescribeLastRead(lastReadUtc);
            }
        }

        // A row whose box has never connected shows empty cells, not zeros.
        if (!tally.EverConnected)
        {
            row.Cells[ColumnReads].Value = null;
            row.Cells[ColumnLastRead].Value = null;
            return;
        }

        ShowReads(row.Cells[ColumnReads], tally.Received, tally.Stored, tally.Repeated);

        // The cell is assigned only when the text differs, so an unchanged refresh leaves it
        // untouched.
        if (!string.Equals(row.Cells[ColumnLastRead].Value as string, tally.LastRead, StringComparison.Ordinal))
        {
            row.Cells[ColumnLastRead].Value = tally.LastRead;
        }
    }

    /// <summary>
    /// Watches the boxes that are reading and raises the alarm when one stops.
    /// </summary>
    private void CheckReadingStops()
    {
        // `_readingStops` is handed the current state of every row and returns only those it
        // judges to have stopped.
        IReadOnlyList<ReadingState> stopped =
            _readingStops.Examine(ReadingStatesOnShow());

        if (stopped.Count == 0)
        {
            return;
        }

        // One sentence per stopped box, joined with spaces, for example "Gate has stopped reading.
        // Finish has stopped reading."
        string spoken = string.Join(" ", stopped.Select(
            state => state.Name + " has stopped reading."));

        // The alarm is created on the first stop and reused after that.
        _readingAlarm ??= new BoxAlarm();
        _readingAlarm.Raise(spoken);

        // The status line carries the same sentences that were passed to the alarm.
        lblStatus.Text = spoken;
    }

    /// <summary>
    /// What every box on the grid is doing, in a form the check can read.
    /// </summary>
    private List<ReadingState> ReadingStatesOnShow()
    {
        // Builds one state per slot row or box row; rows that cannot be resolved add nothing.
        List<ReadingState> states = new List<ReadingState>();

        foreach (DataGridViewRow gridRow in gridSlots.Rows)
        {
            // Rows tagged with a string are skipped.
            if (gridRow.Tag is string)
            {
                continue;
            }

            // A box row is matched to its slot's boxes by MAC, ignoring case; if the box is no
            // longer listed, the row adds no state.
            if (gridRow.Tag is BoxRow boxRow)
            {
                BoxStatus? held = BoxesForSlot(boxRow.SlotNumber)
                    .FirstOrDefault(box => string.Equals(
                        box.DeviceMac, boxRow.DeviceMac, StringComparison.OrdinalIgnoreCase));

                if (held is not null)
                {
                    states.Add(BoxReadingState(boxRow.SlotNumber, held));
                }

                continue;
            }

            if (!TryGetSlot(gridRow, out ReaderSlot? slot) || slot is null)
            {
                continue;
            }

            IReadOnlyList<BoxStatus> boxes = BoxesForSlot(slot.Number);

            // A slot with more than one box reports its first box for the slot row.
            if (boxes.Count > 1)
            {
                states.Add(BoxReadingState(slot.Number, boxes[0]));
                continue;
            }

            // Otherwise the slot's own connection decides, and Reading stays null unless the slot
            // is connected with a known mode.
            ConnectionStatus status = _fleet.GetStatus(slot.Number);

            states.Add(new ReadingState(
                Key: $"slot:{slot.Number}",
                Name: NameFor(slot.Number, null),
                Reading: status.Connected && status.ReaderMode != ReaderMode.Unknown
                    ? status.Reading
                    : null));
        }

        return states;
    }

    private ReadingState BoxReadingState(int slotNumber, BoxStatus box)
    {
        // A box counts as fresh only while its slot is connected and its last heartbeat is no
        // older than StaleHeartbeatAfter; with no heartbeat it is never fresh.
        bool fresh = _fleet.GetStatus(slotNumber).Connected &&
            box.LastHeartbeatUtc is { } seen &&
            DateTimeOffset.UtcNow - seen <= StaleHeartbeatAfter;

        // The key includes both slot and MAC, so the same MAC under two slots gives two states;
        // the name spells out the MAC with a space between each character.
        return new ReadingState(
            Key: $"box:{slotNumber}:{box.DeviceMac}",
            Name: NameFor(slotNumber, box.DeviceMac) + ", box " +
                string.Join(" ", box.DeviceMac.ToCharArray()) + ",",
            Reading: fresh && box.ReaderMode != ReaderMode.Unknown ? box.Reading : null);
    }

    // ----- Remote reading ---------------------------------------------------------------

    private string RemoteConfigPath
    {
        // Rebuilt from `_dataDirectory` on every read.
        get { return Path.Combine(_dataDirectory, RemoteConfigFile); }
    }

    /// <summary>
    /// Sets up the remote overlay, signing in at once when a user is already saved.
    /// </summary>
    private void StartRemote()
    {
        // The saved user and password are put back into the sign-in boxes before anything else
        // runs.
        _settings = RemoteSettings.Load(_dataDirectory);

        txtUser.Text = _settings.Username;
        txtPassword.Text = _settings.Password;

        // Where each overlaid box sits.
        foreach ((string key, int slot) in _store.LoadBoxPlaces())
        {
            // Saved slot places are loaded before any box is tracked, since Track places each new
            // box.
            _boxPlaces[key] = slot;
        }

        foreach (string mac in _settings.PinnedDeviceMacs)
        {
            // Pinned boxes are tracked at once, so they are listed before any server answers.
            Track(mac);
        }

        RefreshPinnedList();

        // A null target means the file was missing, had no usable line, or could not be read.
        _remoteTarget = ReadRemoteTarget();

        if (_remoteTarget is null)
        {
            _remoteState = "Remote: no server configured";
            lblRemoteServer.Text = "No server in " + RemoteConfigPath;
            return;
        }

        lblRemoteServer.Text = "Server file: " + RemoteConfigPath;

        // With a user already saved, sign in at once.
        if (!string.IsNullOrWhiteSpace(_settings.Username))
        {
            // SignInAsync is async void and not awaited, so this returns before sign-in ends; that
            // method sets `_remoteState`.
            SignInAsync(announce: false);
            return;
        }

        _remoteState = "Remote: not signed in";
    }

    private string? ReadRemoteTarget()
    {
        try
        {
            // A missing file is written as a commented template and null is returned, so a first
            // run has no server.
            if (!File.Exists(RemoteConfigPath))
            {
                File.WriteAllLines(
                    RemoteConfigPath,
                    new[]
                    {
                        "# Where remote boxes are read from. This file is never committed.",
                        "#",
                        "# Podium, which is what a new installation wants:",
                        "# https://podium.example",
                        "#",
                        "# Or the old Outreach server's database, until that is switched off:",
                        "# Server=host;Database=RTS;User Id=user;Password=;TrustServerCertificate=True",
                    });

                return null;
            }

            // The first trimmed line that is a web address or starts with "Server=" or "Data
            // Source=" is used; template lines start with "#" and never match.
            return File.ReadAllLines(RemoteConfigPath)
                .Select(line => line.Trim())
                .FirstOrDefault(line => IsPodium(line)
                    || line.StartsWith("Server=", StringComparison.OrdinalIgnoreCase)
                    || line.StartsWith("Data Source=", StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The error is shown as the remote state and the target stays null.
            _remoteState = "Remote: " + ex.Message;
            return null;
        }
    }

    /// <summary>
    /// A line that opens with a web address is the way in to Podium. Anything else is a
    /// connection string for the Podium Lite Server.
    /// </summary>
    private static bool IsPodium(string target)
    {
        // Only the scheme decides, ignoring case; every other line is taken as a connection
        // string.
        return target.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
               target.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
    }

    private async void SignInAsync(bool announce)
    {
        // Without a target there is nothing to sign in to, and the button is left untouched.
        if (_remoteTarget is null)
        {
            return;
        }

        // The button stays disabled while this runs; the finally block enables it again on every
        // path, early returns included.
        btnSignIn.Enabled = false;
        lblSignInState.Text = "Signing in...";

        try
        {
            (_feed as IDisposable)?.Dispose();
            // The old feed and replicator are dropped first, so a failed attempt leaves no remote
            // side running.
            _feed = null;
            _remote = null;

            string where = IsPodium(_remoteTarget) ? "Podium" : "the Podium Lite Server";

            // A web address takes the first path and a connection string takes the legacy one;
            // each sets `_feed` and `_remote` only when it returns true.
            if (IsPodium(_remoteTarget))
            {
                if (!await OpenPodiumAsync().ConfigureAwait(true))
                {
                    return;
                }
            }
            else if (!await OpenLegacyAsync().ConfigureAwait(true))
            {
                return;
            }

            // Reading starts from the latest record, and the returned cursor appears in the
            // announcement.
            long cursor = await _remote!.StartFromLatestAsync().ConfigureAwait(true);

            // Credentials are saved only once sign-in and the cursor have succeeded; the user name
            // is trimmed, the password is kept as typed.
            _settings.Username = txtUser.Text.Trim();
            _settings.Password = txtPassword.Text;
            _settings.Save(_dataDirectory);

            await LoadRemoteDevicesAsync().ConfigureAwait(true);

            // A start-up sign-in passes false, so only a button press writes to the status line.
            if (announce)
            {
                lblStatus.Text = $"Signed in to {where}, reading from record {cursor}.";
            }
        }
        catch (Exception ex)
        {
            _remote = null;
            // Only the first line of the exception message is shown.
            lblSignInState.Text = ex.Message.Split(Environment.NewLine, StringSplitOptions.None)[0];
            _remoteState = "Remote: " + lblSignInState.Text;
        }
        finally
        {
            btnSignIn.Enabled = true;
        }
    }

    /// <summary>
    /// Signs in to Podium and builds the pull side of it.
    /// </summary>
    private async Task<bool> OpenPodiumAsync()
    {
        // Built from the typed credentials, not the saved ones.
        var podium = new PodiumChipFeed(_remoteTarget!, txtUser.Text.Trim(), txtPassword.Text);

        // Say why before going any further.
        string? failure = await podium.TestAsync().ConfigureAwait(true);

        // A non-null string is the reason sign-in failed; the feed is disposed because nothing
        // else holds it yet.
        if (failure is not null)
        {
            podium.Dispose();
            lblSignInState.Text = failure;
            _remoteState = "Remote: " + failure;
            return false;
        }

        PodiumAccount? account;
        // Disposed on a failure here too, since it is not yet stored in _feed.
        try { account = await podium.WhoAsync().ConfigureAwait(true); }
        catch { podium.Dispose(); throw; }

        // The feed is kept only after both calls succeed; `_account` is cleared because only the
        // legacy path fills it.
        _feed = podium;
        _account = null;
        _remote = new RemoteReplicator(_store, podium, _remoteRows, _settings.IsCollecting);

        // When the account lookup gives no user or tier, the typed name and the default tier label
        // are shown instead.
        string user = account?.User ?? txtUser.Text.Trim();
        string tier = string.IsNullOrWhiteSpace(account?.Tier) ? "Podium" : account!.Tier;

        lblSignInState.Text = "Signed in as " + user + " — " + tier;
        _remoteState = $"Remote: {user} ({tier})";

        // What the account may not use is said plainly.
        string? blocked = account?.Blocked;

        // Anything the account is blocked from is appended to the sign-in text.
        if (!string.IsNullOrEmpty(blocked))
        {
            lblSignInState.Text += " — " + blocked;
        }

        // A missing account counts as not relay.
        ApplyTier(account?.IsRelay ?? false);
        return true;
    }

    /// <summary>
    /// Signs in to the legacy server.
    /// </summary>
    private async Task<bool> OpenLegacyAsync()
    {
        // A null result means the server refused the login; no feed is created.
        _account = await RemoteAuthenticator.AuthenticateAsync(
            _remoteTarget!, txtUser.Text.Trim(), txtPassword.Text).ConfigureAwait(true);

        if (_account == null)
        {
            lblSignInState.Text = "Login refused";
            _remoteState = "Remote: login refused";
            return false;
        }

        // The feed is scoped to the signed-in client's id.
        var feed = new SqlServerChipFeed(_remoteTarget!, _account.ClientId);
        _feed = feed;
        _remote = new RemoteReplicator(_store, feed, _remoteRows, _settings.IsCollecting);

        lblSignInState.Text = $"Signed in as {_account.ClientName} (client {_account.ClientId})";
        _remoteState = "Remote: " + _account.ClientName;

        ApplyTier(relay: false);
        return true;
    }

    /// <summary>
    /// What the account may do. For a relay account the cloud timing choice is withheld:
    /// greyed, and named in the tooltip rather than simply absent.
    /// </summary>
    private void ApplyTier(bool relay)
    {
        // The flag is kept for other code to read, and the cloud timing group is withheld with a
        // reason only when relay is true.
        _cloudWithheld = relay;
        grpCloudTiming.Withhold(relay ? "Not included in Podium Lite" : null);

        // For a relay account the Scoring tab is shown but withheld.
        if (relay)
        {
            // For a relay account the Scoring tab stays visible but withheld; if it is selected,
            // the Readers tab is selected instead.
            ShowScoringTab(true);
            tabs.Withheld.Add(tabScoring);

            if (ReferenceEquals(tabs.SelectedTab, tabScoring))
            {
                tabs.SelectedTab = tabReaders;
            }
        }
        else
        {
            // Otherwise the withheld mark is removed and the tab follows the advanced checkbox.
            tabs.Withheld.Remove(tabScoring);
            ShowScoringTab(chkAdvanced.Checked);
        }

        // Repaints the tab strip so the withheld look changes at once.
        tabs.Invalidate();

        LayoutSettingsBoxes();
    }

    private async Task LoadRemoteDevicesAsync()
    {
        // Does nothing until a sign-in has built the replicator.
        if (_remote == null)
        {
            return;
        }

        try
        {
            // Every server device is tracked, creating and placing new ones, and its fields are
            // replaced by what the server reports.
            foreach (RemoteDeviceInfo info in await _remote.ListDevicesAsync().ConfigureAwait(true))
            {
                RemoteDevice tracked = Track(info.DeviceMac);

                tracked.DeviceName = info.DeviceName;
                tracked.KnownToServer = true;
                tracked.BatteryPercent = info.BatteryPercent;
                tracked.IpAddress = info.IpAddress;
                tracked.State = info.State;
                tracked.Mode = info.Mode;
                tracked.ModeReported = info.ModeReported;
                tracked.DeviceTypeMarker = info.DeviceTypeMarker;
                tracked.ReaderClock = info.ReaderClock;
                // A relative age becomes a local time: reported 90 seconds ago gives now minus 90
                // seconds.
                tracked.LastStatusLocal = info.SinceLastStatus is { } since
                    ? DateTimeOffset.Now - since : null;
            }

            // The list, slot rows and remote rows are refreshed only after every device has been
            // copied in.
            RefreshPinnedList();

            SyncSlotRows();
            RefreshRemoteRows();
        }
        catch (Exception ex)
        {
            // A listing failure keeps the devices already tracked and shows only the first line of
            // the message.
            _remoteState = "Remote: " + ex.Message.Split(Environment.NewLine, StringSplitOptions.None)[0];
        }
    }

    private RemoteDevice Track(string deviceMac)
    {
        // A MAC seen for the first time is added and placed once; later calls find it and skip
        // placing.
        if (!_remoteDevices.TryGetValue(deviceMac, out RemoteDevice? device))
        {
            device = new RemoteDevice { DeviceMac = deviceMac };
            _remoteDevices[deviceMac] = device;
            PlaceRemoteBox(deviceMac);
        }

        // The pinned flag is recomputed against the saved list on every call, ignoring case.
        device.Pinned = _settings.PinnedDeviceMacs.Contains(deviceMac, StringComparer.OrdinalIgnoreCase);
        return device;
    }

    private async void RefreshRemoteDevicesAsync()
    {
        // Lets callers that cannot await start a refresh and go on.
        await LoadRemoteDevicesAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Switches whether a box's reads are written to the local database. Shown as
    /// connect/disconnect; reads already stored are kept either way.
    /// </summary>
    private bool ToggleRemoteCollection(string deviceMac)
    {
        // The new collecting state is saved at once, so it survives a restart.
        bool nowCollecting = _settings.ToggleCollecting(deviceMac);
        _settings.Save(_dataDirectory);

        lblStatus.Text = nowCollecting
            ? "Connected to " + deviceMac + "; its reads are written to the local database."
            : "Disconnected from " + deviceMac + ". Reads already stored are kept.";

        return nowCollecting;
    }

    /// <summary>
    /// A box has no UI of its own, so the name typed into the grid is bound locally and
    /// sent to the server too.
    /// </summary>
    private async Task RenameRemoteDeviceAsync(string deviceMac, string name)
    {
        // A MAC that is not tracked is ignored, both locally and on the server.
        if (!_remoteDevices.TryGetValue(deviceMac, out RemoteDevice? tracked))
        {
            return;
        }

        tracked.DeviceName = name;

        // A blank name removes the local binding; any other name binds it, stamped with the
        // current UTC time.
        if (string.IsNullOrWhiteSpace(name))
        {
            _store.UnbindDevice(deviceMac, DateTimeOffset.UtcNow);
        }
        else
        {
            _store.BindDevice(deviceMac, name, DateTimeOffset.UtcNow);
        }

        // The local name and binding stand even when not signed in; only the server call is
        // skipped.
        if (_remote == null)
        {
            return;
        }

        try
        {
            await _remote.SetDeviceNameAsync(deviceMac, name).ConfigureAwait(true);
            // A failed server rename leaves the local binding in place and reports only the
            // message's first line.
            lblStatus.Text = deviceMac + " renamed to " + name + " on the server.";
        }
        catch (Exception ex)
        {
            lblStatus.Text = "Could not rename on the server: " + ex.Message.Split(
                Environment.NewLine, StringSplitOptions.None)[0];
        }
    }

    private void OnSignInClicked(object? sender, EventArgs e)
    {
        SignInAsync(announce: true);
    }

    // ----- Pinned boxes -----------------------------------------------------------------

    private void OnAddMacClicked(object? sender, EventArgs e)
    {
        // TryPin decides whether the text is a valid MAC, and the saved list is untouched when it
        // refuses.
        if (!_settings.TryPin(txtAddMac.Text))
        {
            lblStatus.Text = "That is not a MAC. Use the six digit device key, or the full address.";
            return;
        }

        _settings.Save(_dataDirectory);
        txtAddMac.Clear();

        // Shown at once, so the box can be connected to without waiting for the server.
        foreach (string mac in _settings.PinnedDeviceMacs)
        {
            // Every pinned MAC is re-tracked, which also brings the Pinned flag of each up to
            // date.
            Track(mac);
        }

        RefreshPinnedList();
        // The slot rows are rebuilt so the new box appears on the grid.
        BuildSlotRows();
        lblStatus.Text = "Box added.";
    }

    private void OnRemoveMacClicked(object? sender, EventArgs e)
    {
        if (lstRemoteDevices.SelectedItem is not string line)
        {
            return;
        }

        // The MAC is the text before the first space, the same layout BuildPinnedLabels writes.
        string mac = line.Split(' ', StringSplitOptions.None)[0];

        // Every saved entry for the MAC is removed, ignoring case.
        _settings.PinnedDeviceMacs.RemoveAll(
            pinned => string.Equals(pinned, mac, StringComparison.OrdinalIgnoreCase));
        _settings.Save(_dataDirectory);

        // The box is dropped from tracking only if the server never listed it and it has no reads;
        // otherwise it stays but is no longer pinned.
        if (_remoteDevices.TryGetValue(mac, out RemoteDevice? device) &&
            !device.KnownToServer && device.Reads == 0)
        {
            _remoteDevices.Remove(mac);
        }
        if (device is not null) device.Pinned = false;

        RefreshPinnedList();
        BuildSlotRows();
    }

    /// <summary>
    /// Rebuilds the box list. Compared with what is already there first, so that a
    /// refresh does not throw the viewport away while the operator is scrolling.
    /// </summary>
    private void RefreshPinnedList()
    {
        List<string> lines = BuildPinnedLabels();

        // The list is left alone when the count and every line match, so scrolling is not
        // disturbed.
        if (lines.Count == lstRemoteDevices.Items.Count &&
            lines.Select((line, i) => line == (string)lstRemoteDevices.Items[i]).All(same => same))
        {
            return;
        }

        // BeginUpdate and EndUpdate wrap the clear and refill so the list repaints once.
        lstRemoteDevices.BeginUpdate();
        lstRemoteDevices.Items.Clear();
        lstRemoteDevices.Items.AddRange(lines.ToArray());
        lstRemoteDevices.EndUpdate();
    }

    /// <summary>One line per box, built against the saved list rather than touching the controls.</summary>
    private List<string> BuildPinnedLabels()
    {
        var lines = new List<string>();

        // Sorted by MAC, ignoring case, so the order stays put between refreshes; a line reads
        // "MAC  name  (added)", each part after the MAC optional.
        foreach (RemoteDevice device in _remoteDevices.Values
            .OrderBy(d => d.DeviceMac, StringComparer.OrdinalIgnoreCase))
        {
            bool pinned = _settings.PinnedDeviceMacs.Contains(
                device.DeviceMac, StringComparer.OrdinalIgnoreCase);

            string line = device.DeviceMac;

            if (!string.IsNullOrWhiteSpace(device.DeviceName))
            {
                line += "  " + device.DeviceName;
            }

            if (pinned)
            {
                line += "  (added)";
            }

            lines.Add(line);
        }

        return lines;
    }

    private async void PollRemoteAsync()
    {
        // The flag stops a second poll from starting while one is still waiting.
        if (_remote == null || _remotePollRunning)
        {
            return;
        }

        _remotePollRunning = true;

        try
        {
            // ConfigureAwait(true) brings the result back to the UI thread before `_remoteState`
            // is written.
            RemoteBatch batch = await _remote.PollAsync(500).ConfigureAwait(true);

            // The state changes only when the batch stored or skipped something: 12 stored and 3
            // superseded gives "Remote: +12, 3 already local".
            if (batch.Stored > 0 || batch.SupersededByLocalCopy > 0)
            {
                _remoteState = $"Remote: +{batch.Stored}"
                    + (batch.SupersededByLocalCopy > 0 ? $", {batch.SupersededByLocalCopy} already local" : string.Empty);
            }
        }
        catch (Exception ex)
        {
            _remoteState = "Remote: " + ex.Message.Split(Environment.NewLine, StringSplitOptions.None)[0];
        }
        finally
        {
            // Cleared in finally, so one failed poll does not stop later ones.
            _remotePollRunning = false;
        }
    }

    /// <summary>
    /// Moves the remote rows onto the table the Reads grid is listing.
    /// </summary>
    private int DrainRemoteRows()
    {
        // Returns how many rows were moved, so callers can tell whether anything arrived.
        int n = 0;

        // Empties the queue, stopping early on a null entry.
        while (_remoteRows.TryDequeue(out ReadRow? row))
        {
            if (row == null)
            {
                break;
            }

            _rows.Add(row);
            n++;

            // A MAC not yet tracked is added directly here rather than through Track.
            if (!_remoteDevices.TryGetValue(row.DeviceMac, out RemoteDevice? device))
            {
                device = new RemoteDevice { DeviceMac = row.DeviceMac };
                _remoteDevices[row.DeviceMac] = device;
            }

            // Each row adds one to the box's read count and moves its last-read time to the row's
            // receipt time.
            device.Reads++;
            device.LastReadUtc = row.ReceivedUtc;

            // A blank timing point keeps the one seen before.
            if (!string.IsNullOrWhiteSpace(row.TimingPoint))
            {
                device.TimingPoint = row.TimingPoint;
            }
        }

        return n;
    }

    /// <summary>What goes in the device table: pinned or online boxes not already on the grid.</summary>
    private List<RemoteDevice> VisibleRemoteDevices()
    {
        // A box is listed when it is pinned or online within RemoteOnlineWithin, and is left out
        // while the grid already shows it.
        return _remoteDevices.Values
            .Where(d => (d.Pinned || d.IsOnline(RemoteOnlineWithin)) &&
                        !IsAlreadyOnTheGrid(d.DeviceMac))
            .OrderBy(d => d.DeviceMac, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private bool IsAlreadyOnTheGrid(string deviceMac)
    {
        // Matches a slot's own device key or any box under the slot, ignoring case.
        foreach (ReaderSlot slot in _fleet.Slots)
        {
            if (string.Equals(slot.DeviceKey, deviceMac, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            foreach (BoxStatus box in BoxesForSlot(slot.Number))
            {
                if (string.Equals(box.DeviceMac, deviceMac, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }
}
