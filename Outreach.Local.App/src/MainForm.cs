using System.Collections.Concurrent;
using System.Net.Http.Json;
using Outreach.Local.Core;
using Outreach.Local.Core.Discovery;
using Outreach.Local.Core.Export;
using Outreach.Local.Core.Fleet;
using Outreach.Local.Core.Push;
using Outreach.Local.Core.Remote;
using Outreach.Local.Core.Settings;
using Outreach.Local.Core.Storage;
using Outreach.Local.Core.Timing;
using Outreach.Local.Core.Transport;
using Outreach.Local.Core.Ui;
using Outreach.Local.Core.Update;
using Outreach.Local.Core.Web;
using Outreach.Local.Desktop;
using Outreach.Protocol;
using Outreach.Protocol.Local;

namespace Outreach.Local.App;

/// <summary>
/// The main window: the fleet of readers, the SQL push and the two timing servers.
/// </summary>
public sealed partial class MainForm : Form
{
    // Grid column names. ColumnTimingPoint and ColumnReads name the timing point table's columns too.
    private const string ColumnSlotNumber = "slot";
    private const string ColumnTransport = "link";
    private const string ColumnDevice = "device";
    private const string ColumnAddress = "address";
    private const string ColumnTimingPoint = "point";
    private const string ColumnState = "state";
    private const string ColumnReaderMode = "mode";
    private const string ColumnClock = "clock";
    private const string ColumnBoxType = "type";
    private const string ColumnRelay = "relay";
    private const string ColumnReads = "reads";
    private const string ColumnLastRead = "lastRead";
    private const string ColumnBeat = "beat";
    private const string ColumnBattery = "battery";
    private const string ColumnAction = "action";

    /// <summary>The UI timer's tick; five ticks make the two-second sweep the help promises.</summary>
    private const int TickMilliseconds = 400;
    /// <summary>The reads list keeps only the newest this many.</summary>
    private const int MaxDisplayedReads = 1000;
    /// <summary>Fifty ticks, twenty seconds, between asking the server which remote boxes there are.</summary>
    private const int RemoteDeviceRefreshEveryTicks = 50;
    /// <summary>The file in the data folder that names the remote server.</summary>
    private const string RemoteConfigFile = "remote-server.txt";
    /// <summary>Where the database, the captures and the settings files are kept.</summary>
    private const string DatabaseFile = "outreach-local.db";

    private static readonly TimeSpan AskReadingEvery = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan StaleHeartbeatAfter = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan PushRetryAfterFailure = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan RemoteOnlineWithin = TimeSpan.FromMinutes(2);

    private static readonly Color CollectingColour = Brand.Green;
    private static readonly Color NotCollectingColour = Brand.Muted;
    private static readonly Color StaleColour = Brand.Red;
    private static readonly Color RelayGoodBack = Color.FromArgb(220, 237, 200);
    private static readonly Color RelayMarginalBack = Color.FromArgb(255, 236, 179);
    private static readonly Color RelayNearLimitBack = Color.FromArgb(255, 205, 210);

    private readonly string _dataDirectory;
    private readonly SqliteReadStore _store;
    private readonly ReaderFleet _fleet;
    private readonly GeneralSettings _general;
    private readonly UiPreferences _ui;
    private readonly System.Windows.Forms.Timer _uiTimer;
    private int _ticks;

    private readonly List<ReadRow> _rows = [];
    private readonly ConcurrentQueue<ReadRow> _remoteRows = new();
    private readonly Dictionary<string, ReadTally> _tallies = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Emptied along with the stored reads.</summary>
    private readonly Dictionary<string, DateTimeOffset> _offloadCutOffs = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ReaderMode> _lastKnownMode = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _lastKnownBattery = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<int, DateTime> _askedReading = [];
    private readonly Dictionary<string, IReadOnlyList<DongleBox>> _discoveredBoxes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>The kind of each serial port, by port name, as last listed.</summary>
    private readonly Dictionary<string, SerialPortKind> _portKinds = new(StringComparer.OrdinalIgnoreCase);
    private DateTime? _pointsSince;

    private SqlPushSettings _push;
    private bool _sqlLoading;
    private bool _pushing;
    private DateTimeOffset _pushRetryAfter = DateTimeOffset.MinValue;
    private ServerPushSettings _localPush;
    private ServerPushSettings _cloudPush;
    private readonly HttpClient _localClient = new();
    private readonly HttpClient _cloudClient = new();
    private DateTimeOffset _localRetryAfter = DateTimeOffset.MinValue;
    private DateTimeOffset _cloudRetryAfter = DateTimeOffset.MinValue;
    private bool _timingPushing;
    private bool _cloudWithheld;

    private RemoteSettings _settings = new();
    private string? _remoteTarget;
    private string _remoteState = string.Empty;
    private IRemoteChipFeed? _feed;
    private RemoteReplicator? _remote;
    private RemoteAccount? _account;
    private bool _remotePollRunning;
    private readonly Dictionary<string, RemoteDevice> _remoteDevices = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _boxPlaces = new(StringComparer.OrdinalIgnoreCase);

    private readonly HeartbeatWatchdog _watchdog = new();
    private readonly ClockDriftDetector _clockDrift = new();
    private readonly ReadingStopDetector _readingStops = new();
    private BoxAlarm? _readingAlarm;
    private BoxAlarm? _alarm;
    private LostReaderForm? _lostForm;
    private readonly NetworkTime _networkTime = new();

    private LiveExport? _liveExport;
    private ReleaseNotice? _release;
    private RaceWebServer? _raceServer;

    private bool? _shownBeeperState;
    private string? _shownRtcTip;
    private readonly Font _beeperOnFont;
    private readonly Font _beeperOffFont;

    /// <summary>Where the data folder is: OUTREACH_LOCAL_DATA when set, else the user's local application data.</summary>
    internal static string DefaultDataDirectory =>
        Environment.GetEnvironmentVariable("OUTREACH_LOCAL_DATA") is { Length: > 0 } set
            ? set
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Outreach Local");

    /// <summary>
    /// Builds the window, opens the store in the data folder, restores the fleet and the settings,
    /// and starts the timer that keeps everything on screen current.
    /// </summary>
    public MainForm()
    {
        InitializeComponent();
        _beeperOffFont = btnBeeper.Font;
        _beeperOnFont = new Font(btnBeeper.Font, FontStyle.Bold);

        // Readers on a serial port open through the desktop's own transport.
        SerialTransports.Factory = name => new SerialPortTransport(name);
        // Runs and tests point the boxes' fixed port and the discovery sweep at this machine;
        // unset, the boxes' own defaults stand.
        if (int.TryParse(Environment.GetEnvironmentVariable("OUTREACH_READER_PORT"), out var readerPort))
        {
            ReaderEndpoints.DataPort = readerPort;
        }

        if (System.Net.IPAddress.TryParse(Environment.GetEnvironmentVariable("OUTREACH_DISCOVERY_ADDRESS"), out var sweepTo))
        {
            ReaderDiscovery.Destination = sweepTo;
        }

        _dataDirectory = DefaultDataDirectory;
        var captures = Path.Combine(_dataDirectory, "captures");
        Directory.CreateDirectory(captures);

        _general = GeneralSettings.Load(_dataDirectory);
        _ui = UiPreferences.Load(_dataDirectory);
        _store = new SqliteReadStore(Path.Combine(_dataDirectory, DatabaseFile));
        _fleet = new ReaderFleet(_store, captures, restoreSlots: _general.RememberBoxes);

        _push = SqlPushStore.Load(_dataDirectory);
        _localPush = ServerPushStore.Load(_dataDirectory, ServerPushStore.Role.Local);
        _cloudPush = ServerPushStore.Load(_dataDirectory, ServerPushStore.Role.Cloud);
        ShowSqlSettings();

        chkRememberBoxes.Checked = _general.RememberBoxes;
        chkChipCodesInHex.Checked = _general.ChipCodesInHex;
        // Setting the port runs OnServeRaceChanged, which saves the box as it stands, still unticked.
        var serveRace = _general.ServeRace;
        numServePort.Value = _general.ServePort;
        chkAdvanced.Checked = _ui.Advanced;

        WireTimingServer(grpLocalTiming, ServerPushStore.Role.Local);
        WireTimingServer(grpCloudTiming, ServerPushStore.Role.Cloud);
        grpField.Toggled += (_, _) => LayoutSettingsBoxes();
        grpScoring.Toggled += (_, _) => LayoutSettingsBoxes();
        WireScoring();
        gridPoints.MouseDown += OnTimingPointsMouseDown;
        // Mono works out how far a page scrolls only when it is laid out, not when its groups grow.
        tlpBoxes.SizeChanged += (_, _) => pnlAdvanced.PerformLayout();
        tlpScoring.SizeChanged += (_, _) => tabScoring.PerformLayout();
        tabs.SelectedIndexChanged += (_, _) => tabs.SelectedTab?.PerformLayout();
        LayoutToolbars();
        ShowScoringTab(_ui.Advanced);
        LayoutSettingsBoxes();

        StartRemote();
        BuildSlotRows();
        lblPaths.Text = "Data: " + _dataDirectory;

        _uiTimer = new System.Windows.Forms.Timer(components) { Interval = TickMilliseconds };
        _uiTimer.Tick += OnUiTick;

        // Work that reports back through BeginInvoke waits until the window has its handle.
        Load += (_, _) =>
        {
            PurgeOldReads();
            // Served last, so the settings above are already in place when it starts.
            chkServeRace.Checked = serveRace;
            _uiTimer.Start();
            CheckForUpdateAsync();
        };
    }

    private void OnSqlSettingChanged(object? sender, EventArgs e)
    {
        // While _sqlLoading is set this returns before reading the controls, so changes raised as
        // the controls are filled neither save nor clear the retry wait.
        if (_sqlLoading)
        {
            return;
        }

        var now = CurrentSqlSettings();
        // An event that leaves the settings as they were saves nothing and keeps any retry wait in
        // place.
        if (now == _push)
        {
            return;
        }

        _push = now;
        SqlPushStore.Save(_dataDirectory, _push);

        // They just fixed what they typed: do not keep them waiting on the last refusal.
        _pushRetryAfter = DateTimeOffset.MinValue;
        ShowLocalState();
    }

    private void OnSqlAuthChanged(object? sender, EventArgs e)
    {
        var sqlAuth = rbSqlAuth.Checked;
        lblSqlUser.Enabled = sqlAuth;
        txtSqlUser.Enabled = sqlAuth;
        lblSqlPassword.Enabled = sqlAuth;
        txtSqlPassword.Enabled = sqlAuth;

        // Switching the sign-in kind is a settings change too, so it goes through the same
        // compare-and-save path.
        OnSqlSettingChanged(sender, e);
    }

    private void ShowLocalState()
    {
        if (!_push.IsConfigured)
        {
            lblLocalState.Text = "Not configured";
            return;
        }

        var waiting = _store.CountAwaitingPush();
        lblLocalState.Text = _push.Database + " on " + _push.Server
            + (_push.PushLive ? ", sending live" : ", not sending live")
            + (waiting == 0 ? string.Empty : $", {waiting:N0} waiting");
    }

    private async void OnSqlTestClicked(object? sender, EventArgs e)
    {
        if (!_push.IsConfigured)
        {
            SaySql("Fill in the server, the database and the procedure first.", ok: false);
            return;
        }

        btnSqlTest.Enabled = false;
        SaySql("Connecting...", ok: true);

        try
        {
            // TestAsync gives null when the connection and sign-in work, otherwise the text to
            // show.
            var problem = await SqlPushTargets.For(_push).TestAsync();
            SaySql(problem ?? "Connected. The database is reachable and the sign in was accepted.", ok: problem == null);
        }
        catch (NotSupportedException ex)
        {
            SaySql(ex.Message, ok: false);
        }
        finally
        {
            btnSqlTest.Enabled = true;
        }
    }

    private void OnSqlScriptsClicked(object? sender, EventArgs e)
    {
        // GO is a batch separator for SQL Server tools, not T-SQL, and CREATE PROCEDURE must start
        // its own batch. So the table, the drop and each procedure are kept in separate batches.
        // ProcedureFor is called twice, differing only in its second argument, true for the
        // RaceTec form.
        var script = $"CREATE TABLE [dbo].[ChipTime](\n  [TimeId] [bigint] IDENTITY(1,1) NOT NULL,\n  [Location] [varchar](50) NULL,\n  [ChipCode] [varchar](50) NULL,\n  [ChipTime] [datetime] NULL,\n  [ReaderTime] [datetime] NULL,\n  [ReaderNo] [int] NULL,\n  [AntennaNo] [int] NULL\n  CONSTRAINT [PK_ChipTime] PRIMARY KEY CLUSTERED ([TimeId] ASC))\nON [PRIMARY]"
            + $"{Environment.NewLine}{Environment.NewLine}GO{Environment.NewLine}{Environment.NewLine}IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[spInsertTime]')\n           AND type in (N'P', N'PC'))\n  DROP PROCEDURE [dbo].[spInsertTime]"
            + $"{Environment.NewLine}{Environment.NewLine}GO{Environment.NewLine}{Environment.NewLine}{SqlPushScripts.ProcedureFor(chkSqlReaderAntenna.Checked, false)}"
            + $"{Environment.NewLine}{Environment.NewLine}-- If this is a RaceTec database, its table names the same things differently."
            + $"{Environment.NewLine}-- Use this procedure instead:{Environment.NewLine}{Environment.NewLine}{SqlPushScripts.ProcedureFor(chkSqlReaderAntenna.Checked, true)}";

        using var form = new ScriptForm(script);
        form.ShowDialog(this);
    }

    private async void OnSqlPushNowClicked(object? sender, EventArgs e)
    {
        await PushSelectedAsync(new ExportFilter(null, null, null, null, true));
    }

    private async void OnSqlPushSelectionClicked(object? sender, EventArgs e)
    {
        using var selection = new PushSelectionForm(_store);
        if (selection.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // Resetting first makes the already-sent reads await a push again, so the loop below picks
        // them up along with the rest.
        if (selection.ResendAlreadySent)
        {
            var marked = _store.ResetPushed(selection.Filter);
            SaySql($"{marked:N0} read(s) marked to be sent again.", ok: true);
        }

        await PushSelectedAsync(selection.Filter);
    }

    /// <summary>
    /// Sends the matching backlog in batches of up to 500 until nothing matching is left, a send
    /// fails, or a batch is only partly sent.
    /// </summary>
    private async Task PushSelectedAsync(ExportFilter filter)
    {
        if (!_push.IsConfigured)
        {
            SaySql("Fill in the server, the database and the procedure first.", ok: false);
            return;
        }

        btnSqlPushNow.Enabled = false;
        btnSqlPushSelection.Enabled = false;
        // The live push waits while this one runs, so the two never send the same reads.
        _pushing = true;

        try
        {
            var target = SqlPushTargets.For(_push);
            var total = 0;

            while (true)
            {
                // Each read is marked as it goes, so a stop part way leaves only the unsent reads
                // awaiting the next run.
                var batch = _store.ReadsAwaitingPush(filter, 500);
                if (batch.Count == 0)
                {
                    break;
                }

                SaySql($"Sending... {total:N0} so far.", ok: true);
                var result = await target.PushAsync(batch, read =>
                {
                    _store.MarkPushed(read, DateTimeOffset.UtcNow);
                    return Task.CompletedTask;
                });
                total += result.Pushed;

                if (result.Failed)
                {
                    SaySql($"Sent {total:N0}, then stopped: {result.Error}", ok: false);
                    return;
                }

                // Reads that were neither sent nor failed stay awaiting, and the next query would
                // hand back the same ones. Without this the loop would never end.
                if (result.Pushed < batch.Count)
                {
                    break;
                }
            }

            SaySql(total == 0 ? "Nothing to send." : $"Sent {total:N0} read(s).", ok: true);
        }
        catch (NotSupportedException ex)
        {
            SaySql(ex.Message, ok: false);
        }
        finally
        {
            _pushing = false;
            btnSqlPushNow.Enabled = true;
            btnSqlPushSelection.Enabled = true;
            // Runs on failure too, so the waiting count reflects whatever was marked before the
            // stop.
            ShowLocalState();
        }
    }

    /// <summary>Reads the settings back out onto one panel and listens for its events.</summary>
    /// <remarks>
    /// The panel's settings are compared with the current ones before saving, so an event that changes
    /// nothing saves nothing.
    /// </remarks>
    private void WireTimingServer(TimingServerPanel panel, ServerPushStore.Role role)
    {
        panel.Load(Settings(role));
        ShowTimingState(panel, role);

        panel.Toggled += (_, _) => LayoutSettingsBoxes();

        panel.SettingsChanged += (_, _) =>
        {
            // The panel's values are laid over the current settings for this role; the result is
            // compared with them before anything is saved.
            var now = panel.Read(Settings(role));
            if (now == Settings(role))
            {
                return;
            }

            SetSettings(role, now);
            ServerPushStore.Save(_dataDirectory, now, role);

            // They just fixed what they typed: do not keep them waiting on the last refusal.
            SetRetryAfter(role, DateTimeOffset.MinValue);
            ShowTimingState(panel, role);
        };

        panel.TestRequested += async (_, _) => await TestTimingServerAsync(panel, role);
        panel.PushNowRequested += async (_, _) => await PushBacklogAsync(panel, role);
    }

    private ServerPushSettings Settings(ServerPushStore.Role role)
        => role == ServerPushStore.Role.Cloud ? _cloudPush : _localPush;

    private void SetSettings(ServerPushStore.Role role, ServerPushSettings value)
    {
        if (role == ServerPushStore.Role.Cloud)
        {
            _cloudPush = value;
        }
        else
        {
            _localPush = value;
        }
    }

    private void SetRetryAfter(ServerPushStore.Role role, DateTimeOffset value)
    {
        if (role == ServerPushStore.Role.Cloud)
        {
            _cloudRetryAfter = value;
        }
        else
        {
            _localRetryAfter = value;
        }
    }

    /// <summary>
    /// A new pusher on every call, so the next push always uses the settings as they now stand. The
    /// HTTP client for each role is shared.
    /// </summary>
    private ServerReadPusher PusherFor(ServerPushStore.Role role)
        => new(Settings(role), _store, role == ServerPushStore.Role.Cloud ? _cloudClient : _localClient);

    private void ShowTimingState(TimingServerPanel panel, ServerPushStore.Role role)
    {
        var settings = Settings(role);

        if (!settings.IsConfigured)
        {
            panel.ShowState("Not configured");
            return;
        }

        var waiting = PusherFor(role).Outstanding();
        panel.ShowState(settings.Username + " at " + settings.ServerUrl
            + (settings.PushLive ? ", sending live" : ", not sending live")
            + (waiting == 0 ? string.Empty : $", {waiting:N0} waiting"));
    }

    private async Task TestTimingServerAsync(TimingServerPanel panel, ServerPushStore.Role role)
    {
        if (!Settings(role).IsConfigured)
        {
            panel.Say("Fill in the address and the account first.", ok: false);
            return;
        }

        panel.ButtonsEnabled = false;
        panel.Say("Connecting...", ok: true);

        try
        {
            var problem = await PusherFor(role).TestAsync();
            panel.Say(problem ?? "Connected. The server is reachable and the sign in was accepted.", ok: problem == null);
        }
        finally
        {
            panel.ButtonsEnabled = true;
        }
    }

    /// <summary>
    /// The heartbeat, the hand-taken times and the clock corrections are sent once. The reads are
    /// sent in repeated calls until one sends and skips nothing, or one fails.
    /// </summary>
    private async Task PushBacklogAsync(TimingServerPanel panel, ServerPushStore.Role role)
    {
        if (!Settings(role).IsConfigured)
        {
            panel.Say("Fill in the address and the account first.", ok: false);
            return;
        }

        panel.ButtonsEnabled = false;
        // The live push to the timing servers waits while this one runs, so the two never send the
        // same reads.
        _timingPushing = true;

        try
        {
            var pusher = PusherFor(role);
            var sent = 0;
            var skipped = 0;

            // The heartbeat, the hand-taken times and the clock corrections go ahead of the reads.
            var beat = await pusher.PushHeartbeatAsync(LiveSightings());

            // Only these are summed into the closing message; the heartbeat result shows up there
            // only when it failed.
            var byHand = await pusher.PushManualTimesAsync(_store.ManualTimes(null, true));

            var clocks = await pusher.PushClockOffsetsAsync(_store.UnsentDeviceOffsets());

            while (true)
            {
                panel.Say($"Sending... {sent:N0} so far.", ok: true);
                var result = await pusher.PushAsync();
                if (result.Failed)
                {
                    panel.Say($"Stopped after {sent:N0}: {result.Error}", ok: false);
                    return;
                }

                sent += result.Pushed;

                // Skipped counts as progress too: a batch of nothing but reads without a recorded code base
                // would otherwise end the backlog early.
                skipped += result.Skipped;
                // Both zero means the backlog is spent.
                if (result.Pushed == 0 && result.Skipped == 0)
                {
                    break;
                }
            }

            panel.Say(
                $"Sent {sent:N0} read(s)."
                + (byHand.Pushed == 0 ? string.Empty : $" And {byHand.Pushed:N0} time(s) taken by hand.")
                + (clocks.Pushed == 0 ? string.Empty : $" And {clocks.Pushed:N0} clock correction(s).")
                + (clocks.Skipped == 0 ? string.Empty : $" {clocks.Skipped:N0} correction(s) were for a box the server does not hold.")
                + (beat.Failed ? $" The boxes could not be reported alive: {beat.Error}" : string.Empty)
                + (skipped == 0
                    ? string.Empty
                    : $" {skipped:N0} could not be sent: the reader's code base was never recorded"
                      + " against them, and guessing it would risk the wrong runner's time."),
                ok: true);
        }
        finally
        {
            _timingPushing = false;
            panel.ButtonsEnabled = true;
            ShowTimingState(panel, role);
        }
    }

    /// <summary>
    /// Sends to every timing server that has live sending turned on, the local one first.
    /// </summary>
    private async Task PushToTimingServersAsync()
    {
        // The call awaits, so another call can arrive before it ends. That call returns at once,
        // so pushes to the servers never overlap.
        if (_timingPushing)
        {
            return;
        }

        _timingPushing = true;
        try
        {
            // One after the other: a slow local server delays the cloud push by as long as it
            // takes.
            await PushOneAsync(grpLocalTiming, ServerPushStore.Role.Local);
            await PushOneAsync(grpCloudTiming, ServerPushStore.Role.Cloud);
        }
        finally
        {
            _timingPushing = false;
        }
    }

    /// <summary>
    /// One sighting per box with a recorded heartbeat. Boxes never heard from are left out.
    /// </summary>
    private IReadOnlyList<SeenBox> LiveSightings()
    {
        var sightings = new List<SeenBox>();

        foreach (var slot in _fleet.Slots)
        {
            foreach (var box in BoxesForSlot(slot.Number))
            {
                if (box.LastHeartbeatUtc is { } heard)
                {
                    sightings.Add(new SeenBox(
                        box.DeviceMac,
                        heard.ToUnixTimeMilliseconds(),
                        box.BatteryPercent,
                        null,
                        null,
                        null,
                        // What the box's own clock was when it was last heard; withheld when it has never been set.
                        ReaderSecondsOf(box.RtcTime),
                        TransportFor(slot.Address),
                        SeenBox.TransponderModeOf(box.ReaderMode)));
                }
            }
        }

        // The same box can be under two slots at once: keep the sighting heard last.
        return sightings
            .GroupBy(b => b.DeviceMac, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(b => b.SeenUtcMs).First())
            .ToList();
    }

    /// <summary>
    /// Null when the box reported no clock time or it does not convert.
    /// </summary>
    private static long? ReaderSecondsOf(DateTime? rtc)
        => rtc is { } reported && OutreachTime.TryFromDateTime(reported, out var seconds, out _)
            ? seconds
            : null;

    /// <summary>
    /// Sends live to one timing server: first the boxes' heartbeat, then the reads. The cloud one waits
    /// while it is withheld, and each one waits out its own retry time after a failure.
    /// </summary>
    private async Task PushOneAsync(TimingServerPanel panel, ServerPushStore.Role role)
    {
        var settings = Settings(role);
        if (!settings.PushLive || !settings.IsConfigured)
        {
            return;
        }

        // Nothing goes to the cloud while it is withheld, not even the heartbeat.
        if (role == ServerPushStore.Role.Cloud && _cloudWithheld)
        {
            return;
        }

        var retryAfter = role == ServerPushStore.Role.Cloud ? _cloudRetryAfter : _localRetryAfter;
        // MinValue means no wait is pending.
        if (DateTimeOffset.UtcNow < retryAfter)
        {
            return;
        }

        var pusher = PusherFor(role);

        // Only a failure of the reads sets a retry wait. A failed heartbeat alone still lets the
        // next run try.
        var beat = await pusher.PushHeartbeatAsync(LiveSightings());
        var result = await pusher.PushAsync();

        if (beat.Failed && !result.Failed)
        {
            // Reads are still going, so the reads themselves are not held back.
            lblStatus.Text =
                $"Reads are going to the {role.ToString().ToLowerInvariant()} timing "
                + $"server, but its boxes could not be reported alive: {beat.Error}";
        }

        if (result.Failed)
        {
            // The text rounds the wait to whole seconds: 90.4 s shows as "90s".
            SetRetryAfter(role, DateTimeOffset.UtcNow + PushRetryAfterFailure);
            lblStatus.Text =
                $"Push to the {role.ToString().ToLowerInvariant()} timing server failed, retrying "
                + $"in {PushRetryAfterFailure.TotalSeconds:F0}s: {result.Error}";
        }
        else
        {
            SetRetryAfter(role, DateTimeOffset.MinValue);
            // The state is recounted only after something was sent, so a run with nothing to send
            // does not count the backlog again.
            if (result.Pushed > 0)
            {
                ShowTimingState(panel, role);
            }
        }
    }

    private void SaySql(string text, bool ok)
    {
        lblSqlResult.Text = text;
        lblSqlResult.ForeColor = ok ? Brand.Muted : Brand.Red;
    }

    /// <summary>
    /// Sends at most one batch of 200 awaiting reads per call. Anything left goes on a later call,
    /// and after a failure none goes before _pushRetryAfter.
    /// </summary>
    private async Task PushLiveAsync()
    {
        // Guards against a second call starting while a batch is still awaiting.
        if (_pushing || !_push.PushLive || !_push.IsConfigured)
        {
            return;
        }

        if (DateTimeOffset.UtcNow < _pushRetryAfter)
        {
            return;
        }

        _pushing = true;
        try
        {
            var batch = _store.ReadsAwaitingPush(null, 200);
            if (batch.Count == 0)
            {
                return;
            }

            var result = await new SqlChipPusher(_push).PushAsync(batch, read =>
            {
                _store.MarkPushed(read, DateTimeOffset.UtcNow);
                return Task.CompletedTask;
            });

            if (result.Failed)
            {
                // Cleared early by any change to the SQL settings, so a corrected entry is tried
                // at once.
                _pushRetryAfter = DateTimeOffset.UtcNow + PushRetryAfterFailure;
                lblStatus.Text = $"Push to database failed, retrying in {PushRetryAfterFailure.TotalSeconds:F0}s: "
                    + result.Error;
                return;
            }

            _pushRetryAfter = DateTimeOffset.MinValue;
        }
        finally
        {
            _pushing = false;
        }
    }

    /// <summary>
    /// Sweeps the network and the serial ports at once and places whatever answers in the fleet's slots.
    /// </summary>
    private async void OnDiscoverClicked(object? sender, EventArgs e)
    {
        btnDiscover.Enabled = false;
        btnDiscover.Text = "Looking...";

        try
        {
            var networkSweep = ReaderDiscovery.DiscoverAsync(TimeSpan.FromSeconds(4));

            var serialSweep = SerialDongleDiscovery.DiscoverAsync(null, ConnectedSerialPorts());
            // Both sweeps run at the same time. If either throws, the catch below reports it and
            // nothing from this sweep is placed. The awaits after this only take results that are
            // already finished.
            await Task.WhenAll(networkSweep, serialSweep);

            var found = await networkSweep;
            var dongles = await serialSweep;
            RefreshPortKinds();

            // Remembered whether or not this sweep placed them.
            foreach (var dongle in dongles)
            {
                // Keyed by port name, so a port seen again replaces what was stored for it.
                _discoveredBoxes[dongle.PortName] = dongle.Boxes;
            }

            await AskEchoBoxesAsync(found);

            // Network readers take empty slots before any dongle does.
            var networkPlaced = FillEmptySlots(found);

            // A serial reader whose port has moved is put on the port it now answers on, before the dongle
            // fill, whose port must not look free.
            var repaired = RepairMovedPorts(dongles);

            var donglesPlaced = FillEmptySlots(dongles);
            lblStatus.Text = DescribeSweep(found.Count, networkPlaced, dongles, donglesPlaced, repaired);
        }
        catch (Exception ex)
        {
            lblStatus.Text = $"Discovery failed: {ex.Message}";
        }
        finally
        {
            btnDiscover.Text = "Discover";
            btnDiscover.Enabled = true;
        }
    }

    /// <summary>The serial ports that a connected slot of the fleet already holds open.</summary>
    private IEnumerable<string> ConnectedSerialPorts()
        => _fleet.Slots
            .Where(static s => s.Address is not null && SerialTransports.LooksLikePortName(s.Address))
            .Where(s => _fleet.GetStatus(s.Number).Connected)
            .Select(static s => s.Address!)
            .ToList();

    /// <summary>
    /// Puts a slot whose serial port is no longer present, and which is not connected, on the port a dongle
    /// answered on that no slot holds yet.
    /// </summary>
    private int RepairMovedPorts(IReadOnlyList<DiscoveredDongle> dongles)
    {
        if (dongles.Count == 0)
        {
            return 0;
        }

        // The ports present right now, compared without case, like every port name here.
        var answering = new HashSet<string>(SerialTransports.AvailablePorts(), StringComparer.OrdinalIgnoreCase);
        var done = 0;

        foreach (var dongle in dongles)
        {
            // Already on the port it answered on.
            if (_fleet.Slots.Any(s => string.Equals(s.Address, dongle.PortName, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // The first slot that still points at a port which is not here and is not connected.
            var slot = _fleet.Slots.FirstOrDefault(s => s.Address is not null
                && SerialTransports.LooksLikePortName(s.Address)
                && !answering.Contains(s.Address)
                && !_fleet.GetStatus(s.Number).Connected);
            // The slot is copied with only its address changed, and counted only when the fleet
            // accepts it. A refused slot stays a match, so the next dongle tries the same one
            // again.
            if (slot is not null && _fleet.ConfigureSlot(slot with { Address = dongle.PortName })
                == SlotConfigurationResult.Ok)
            {
                done++;
            }
        }

        return done;
    }

    /// <summary>Gives each dongle that answered and no slot holds an empty slot, in port order, until none is left.</summary>
    private int FillEmptySlots(IReadOnlyList<DiscoveredDongle> dongles)
    {
        var placed = 0;

        // Ordinal order puts "COM10" before "COM2", so empty slots are filled in that order.
        foreach (var dongle in dongles.OrderBy(static d => d.PortName, StringComparer.OrdinalIgnoreCase))
        {
            // Already placed on this port.
            if (_fleet.Slots.Any(s => string.Equals(s.Address, dongle.PortName, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // An empty slot has neither an address nor a device.
            var slot = _fleet.Slots.FirstOrDefault(s => !s.IsConfigured && s.DeviceKey is null);
            if (slot is null)
            {
                // No empty slot is left. The remaining dongles are neither placed nor counted.
                break;
            }

            // A refused dongle does not use up the slot; the next dongle tries the same one.
            if (_fleet.ConfigureSlot(slot with { Address = dongle.PortName })
                == SlotConfigurationResult.Ok)
            {
                placed++;
            }
        }

        return placed;
    }

    /// <summary>
    /// The sweep's answer: one sentence for the network, one for the serial ports, one for the cloud when
    /// there is one, and one for the slots moved onto a new port.
    /// </summary>
    private string DescribeSweep(int networkSeen, int networkPlaced, IReadOnlyList<DiscoveredDongle> dongles, int donglesPlaced, int repaired)
    {
        var lines = new List<string>
        {
            networkSeen == 0 ? "No readers answered on the network." : $"Found {networkSeen} on the network, placed {networkPlaced}.",
        };

        if (dongles.Count > 0)
        {
            lines.Add($"Serial: {string.Join(", ", dongles.Select(d => d.PortName))}, placed {donglesPlaced}.");
        }
        else
        {
            // The port list is read again here, so it can differ from what the sweep probed.
            var probed = SerialPortCatalog.List()
                .Where(static p => p.WorthProbing)
                .Select(static p => p.PortName)
                .ToArray();
            lines.Add(probed.Length == 0
                ? "No serial ports to check."
                : "Serial: nothing answered on " + string.Join(", ", probed) + ".");
        }

        if (_remoteTarget is not null)
        {
            var reporting = _remoteDevices.Values.Count(d => d.IsOnline(RemoteOnlineWithin));
            lines.Add(reporting switch
            {
                0 => "Cloud: nothing reporting.",
                1 => "Cloud: 1 box reporting.",
                _ => $"Cloud: {reporting} boxes reporting.",
            });
        }

        if (repaired > 0)
        {
            lines.Add($"Moved {repaired} slot(s) onto their new port.");
        }

        // Joined into one status line, with two spaces between sentences.
        return string.Join("  ", lines);
    }
}
