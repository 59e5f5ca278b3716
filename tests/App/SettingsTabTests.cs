/*
 * Exercises the Settings tab and its housekeeping through MainForm's private handlers, reached by
 * reflection, against TimingServer, SqlServer and CloudService processes started by individual
 * tests. The constructor builds the form on the test's own data folder, and Dispose tears it down.
 * The restart test calls Dispose and Open itself on the same folder to show that the settings are
 * saved and read back. Pushes start either by calling the async handlers and awaiting their tasks,
 * or by polling the result labels where a handler does not return its task.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using Outreach.Local.App;
using Outreach.Local.Core;
using Outreach.Local.Core.Export;
using Outreach.Local.Core.Fleet;
using Outreach.Local.Core.Push;
using Outreach.Local.Core.Storage;
using Outreach.Protocol.Local;
using Outreach.Tests.Push;
using Xunit;

namespace Outreach.Tests.App;

/// <summary>
/// The Settings tab's jobs through MainForm's own handlers, against the stand-ins, on a data folder
/// of each test's own. Needs a display (Xvfb in CI).
/// </summary>
[Collection("window")]
public sealed class SettingsTabTests : IDisposable
{
    private const BindingFlags Own = BindingFlags.NonPublic | BindingFlags.Instance;
    private readonly string _data = Path.Combine(Path.GetTempPath(), "settings-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Not readonly because the restart test replaces the form with a new one on the same data
    /// folder; the final Dispose then acts on that new form.
    /// </summary>
    private MainForm _form;

    public SettingsTabTests()
    {
        // Set before MainForm is built. Environment variables are process-wide, and the shared
        // xUnit collection keeps tests in these window classes from running at the same time.
        Environment.SetEnvironmentVariable("OUTREACH_LOCAL_DATA", _data);
        Environment.SetEnvironmentVariable("OUTREACH_TIME_SERVER", "127.0.0.1");
        WindowsFormsSynchronizationContext.AutoInstall = false;
        _form = Open();
    }

    /// <summary>
    /// Creates the window handle without showing the form; used at start and again to simulate a
    /// restart.
    /// </summary>
    private static MainForm Open()
    {
        var form = new MainForm();
        _ = form.Handle;
        return form;
    }

    private T Field<T>(string name) => (T)typeof(MainForm).GetField(name, Own)!.GetValue(_form)!;

    /// <summary>
    /// Chooses the private method by name and argument count; Single throws if no overload or more
    /// than one has that count, and a null argument still counts.
    /// </summary>
    private object? Call(string name, params object?[] args) => typeof(MainForm).GetMethods(Own)
        .Single(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(_form, args);

    private T Control<T>(string name) where T : Control => Field<T>(name);

    private SqliteReadStore Store => Field<SqliteReadStore>("_store");

    private static Task Until(Func<bool> done) => Readers.ReaderBoxRig.Until(done, 15);

    /// <summary>
    /// Each read reuses its record number as LogId, gets Seconds of 1000 plus the record and
    /// carries the same chip code, so reads differ only by record and box; record 1 at box 0A0B0C,
    /// for example, gets Seconds 1001.
    /// </summary>
    private void StoreRead(uint record, DateTimeOffset arrived, string mac = "0A0B0C") => Store.InsertChipRead(mac,
        new LocalChipRead { RecordNo = record, LogId = record, Seconds = 1_000 + record, ChipCode = "ABC123" }, arrived, ChipCodeBase.Decimal);

    /// <summary>The local timing server panel, filled in and left as a user leaves a field.</summary>
    private GroupBox FillLocalTiming(ServerPushSettings settings)
    {
        // Load and Changed are found on the panel's runtime type: Load fills the fields, and
        // Changed makes the form take up what the fields hold, as leaving a field does. The panel
        // is returned because PushBacklogAsync takes it.
        var panel = Field<GroupBox>("grpLocalTiming");
        panel.GetType().GetMethod("Load")!.Invoke(panel, [settings]);
        panel.GetType().GetMethod("Changed", Own)!.Invoke(panel, null);
        return panel;
    }

    private void FillSql(string server)
    {
        Control<TextBox>("txtSqlServer").Text = server;
        Control<TextBox>("txtSqlDatabase").Text = "Timing";
        Control<RadioButton>("rbSqlAuth").Checked = true;
        Control<TextBox>("txtSqlUser").Text = "sa";
        Control<TextBox>("txtSqlPassword").Text = "secret";
        // One change notification after all five fields are filled, so the form takes up the
        // complete settings at once.
        Call("OnSqlSettingChanged", null, EventArgs.Empty);
    }

    [Fact]
    public void EverySettingComesBackAfterARestartWithItsPasswordsReadable()
    {
        // One setting of each kind is changed before the restart, each through the control or call
        // that a user's action reaches.
        Field<ReaderFleet>("_fleet").ConfigureSlot(new ReaderSlot { Number = 1, Address = "127.0.0.91", TimingPoint = "Finish" });
        Control<CheckBox>("chkRememberBoxes").Checked = false;
        Control<CheckBox>("chkChipCodesInHex").Checked = true;
        Control<CheckBox>("chkAdvanced").Checked = true;
        FillSql("127.0.0.1,1433");
        FillLocalTiming(new ServerPushSettings { ServerUrl = "http://127.0.0.1:5115", Username = "timer", Password = "finish" });
        Call("ToggleRemoteCollection", "0A1B2C");

        // Dispose releases the store and clears the SQLite pools, so the reopened form opens the
        // same database file afresh.
        Dispose();
        _form = Open();

        Assert.Single(Field<DataGridView>("gridSlots").Rows.Cast<DataGridViewRow>());
        Assert.True(Control<CheckBox>("chkChipCodesInHex").Checked);
        Assert.Contains(Field<TabPage>("tabScoring"), Field<TabControl>("tabs").TabPages.Cast<TabPage>());
        // Both saved passwords read back exactly as they were typed.
        Assert.Equal("secret", Field<SqlPushSettings>("_push").Password);
        Assert.Equal("finish", Field<ServerPushSettings>("_localPush").Password);
        var remote = Field<object>("_settings");
        // The remote settings object's type is not referenced here, so IsCollecting is reached
        // through reflection on its runtime type.
        Assert.True((bool)remote.GetType().GetMethod("IsCollecting")!.Invoke(remote, ["0A1B2C"])!);
    }

    [Fact]
    public async Task AtStartReadsPastTheRetentionAreRemovedAndSaidSo()
    {
        // One read is a day past DefaultRetention and one is fresh, so the purge should remove
        // exactly one and leave one.
        StoreRead(1, DateTimeOffset.UtcNow - SqliteReadStore.DefaultRetention - TimeSpan.FromDays(1));
        StoreRead(2, DateTimeOffset.UtcNow);
        Call("PurgeOldReads");
        // Each poll pumps pending window messages so that a status update posted to the form by
        // the purge can run.
        await Until(() => { Application.DoEvents(); return Field<ToolStripStatusLabel>("lblStatus").Text.StartsWith("Housekeeping: removed 1 reads"); });
        Assert.StartsWith("1 reads from 1 box", Control<Label>("lblStoredReads").Text);
    }

    [Fact]
    public async Task TheLocalTimingServerGetsTheBacklog()
    {
        using var server = new StandIn("TimingServer", "--user timer --password secret");
        StoreRead(1, DateTimeOffset.UtcNow);
        var panel = FillLocalTiming(new ServerPushSettings { ServerUrl = server.Address, Username = "timer", Password = "secret" });

        await (Task)Call("PushBacklogAsync", panel, ServerPushStore.Role.Local)!;

        using var client = new HttpClient();
        // TimingServer's api/held needs no sign-in and returns each held read's raw JSON, where
        // the record number appears as recordNo.
        Assert.Contains("\"recordNo\":1", await client.GetStringAsync(server.Address + "/api/held"));
    }

    [Fact]
    public async Task SqlPushSendsEverythingOutstanding()
    {
        using var server = new StandIn("SqlServer", "--user sa --password secret");
        StoreRead(1, DateTimeOffset.UtcNow);
        StoreRead(2, DateTimeOffset.UtcNow);
        Control<CheckBox>("chkSqlPushLive").Checked = true;
        // SQL Server takes its port after a comma, so the colon in the address is swapped for one.
        FillSql(server.Address.Replace(':', ','));

        // The live push comes round while the manual one is sending, and leaves it to send alone.
        var manual = (Task)Call("PushSelectedAsync", new ExportFilter(null, null, null, null, true))!;
        // The manual push's task is started without being awaited, so the live push runs while it
        // is in flight; both are awaited before the counts are checked.
        await (Task)Call("PushLiveAsync")!;
        await manual;

        Assert.Equal("Sent 2 read(s).", Control<Label>("lblSqlResult").Text);
        // After both pushes, no read is left waiting to be pushed, and ChipTime holds exactly the
        // two stored reads.
        Assert.Equal(0, Store.CountAwaitingPush());
        Assert.Equal(2, SqlPushTests.Held(server, "select ChipCode from ChipTime").Count);
    }

    [Fact]
    public async Task ExportSendsOnlyTheChosenTimingPointToTheDatabase()
    {
        using var server = new StandIn("SqlServer", "--user sa --password secret");
        // The bindings are dated a minute back so reads stored now fall after them: the read from
        // 0A0B0C counts at Start and the one from 0D0E0F at Finish.
        Store.BindDevice("0A0B0C", "Start", DateTimeOffset.UtcNow.AddMinutes(-1));
        Store.BindDevice("0D0E0F", "Finish", DateTimeOffset.UtcNow.AddMinutes(-1));
        StoreRead(1, DateTimeOffset.UtcNow);
        StoreRead(2, DateTimeOffset.UtcNow, "0D0E0F");
        FillSql(server.Address.Replace(':', ','));
        // The dialog is modal: once it is up, Finish is chosen and its database button clicked.
        EventHandler choose = null!;
        // Runs on each idle while OnExportClicked waits in the modal dialog. It returns early
        // until the ExportForm is open, then unhooks itself so that it acts once.
        choose = (_, _) =>
        {
            if (Application.OpenForms.OfType<ExportForm>().FirstOrDefault() is not { } dialog) return;
            Application.Idle -= choose;
            T Of<T>(string name) => (T)typeof(ExportForm).GetField(name, Own)!.GetValue(dialog)!;
            Of<ComboBox>("_point").SelectedItem = "Finish";
            Of<Button>("_database").PerformClick();
        };
        Application.Idle += choose;

        // Returns once the dialog closes; the send it started may still be running, hence the wait
        // on the label.
        Call("OnExportClicked", null, EventArgs.Empty);

        await Until(() => Control<Label>("lblSqlResult").Text == "Sent 1 read(s).");
        // Only the Finish read reached ChipTime.
        Assert.Equal([["Finish"]], SqlPushTests.Held(server, "select Location from ChipTime"));
    }

    [Fact]
    public async Task ARelayAccountSignsInWithTheCloudPanelAndScoringWithheld()
    {
        using var cloud = new StandIn("CloudService");
        // The form takes the cloud address from this file when StartRemote runs, so the file is
        // written first.
        File.WriteAllText(Path.Combine(_data, "remote-server.txt"), cloud.Address + Environment.NewLine);
        Call("StartRemote");
        Control<TextBox>("txtUser").Text = "timer";
        Control<TextBox>("txtPassword").Text = "finish-line";

        // Not awaited; the sign-in is followed through the label and the saved settings file.
        Call("SignInAsync", true);

        // The label is set before the credentials are saved, so both are waited for.
        await Until(() => Control<Label>("lblSignInState").Text.StartsWith("Signed in as timer — relay")
            && File.Exists(Path.Combine(_data, "remote-settings.txt")));
        Assert.True(Field<bool>("_cloudWithheld"));
        Assert.False(Field<GroupBox>("grpCloudTiming").Controls[0].Enabled);
        var tabs = Field<TabControl>("tabs");
        Assert.Contains(Field<TabPage>("tabScoring"), (IEnumerable<TabPage>)tabs.GetType().GetProperty("Withheld")!.GetValue(tabs)!);
        // The credentials are kept, encrypted, only once the server took them.
        Assert.DoesNotContain("finish-line", File.ReadAllText(Path.Combine(_data, "remote-settings.txt")));
    }

    [Fact]
    public void ABoxFollowedByItsMacShowsInTheGridUntilRemoved()
    {
        // A full MAC is reduced to its last three bytes, so 0A-1B-2C gives the row tag 0A1B2C.
        Control<TextBox>("txtAddMac").Text = "00-04-A3-0A-1B-2C";
        Call("OnAddMacClicked", null, EventArgs.Empty);
        Assert.Contains("0A1B2C", Field<DataGridView>("gridSlots").Rows.Cast<DataGridViewRow>().Select(r => r.Tag));

        // Removal goes through the remote devices list, so its first entry is selected first.
        Control<ListBox>("lstRemoteDevices").SelectedIndex = 0;
        Call("OnRemoveMacClicked", null, EventArgs.Empty);
        Assert.DoesNotContain("0A1B2C", Field<DataGridView>("gridSlots").Rows.Cast<DataGridViewRow>().Select(r => r.Tag));

        // The number a box displays: three decimal bytes.
        Control<TextBox>("txtAddMac").Text = "120-12-50";
        Call("OnAddMacClicked", null, EventArgs.Empty);
        // 120, 12 and 50 are 78, 0C and 32 in hex, giving 780C32.
        Assert.Contains("780C32", Field<DataGridView>("gridSlots").Rows.Cast<DataGridViewRow>().Select(r => r.Tag));
    }

    [Fact]
    public async Task TheRacePageAnswersOnTheChosenPort()
    {
        // Binds the race server to loopback; Dispose clears the variable again.
        Environment.SetEnvironmentVariable("OUTREACH_SERVE_ADDRESS", "127.0.0.1");
        var port = Readers.ReaderBoxRig.FreePort();
        Control<NumericUpDown>("numServePort").Value = port;
        Control<CheckBox>("chkServeRace").Checked = true;
        // Checking the box starts the server asynchronously, so the field is polled until it is
        // set.
        await Until(() => Field<object?>("_raceServer") is not null);

        using var client = new HttpClient();
        Assert.Contains("<html", await client.GetStringAsync($"http://127.0.0.1:{port}/"));
    }

    /// <summary>
    /// Blocks on disposing the fleet and any race server, then disposes the store and form.
    /// Clearing the SQLite pools closes pooled connections so the database file is released.
    /// </summary>
    public void Dispose()
    {
        Field<ReaderFleet>("_fleet").DisposeAsync().AsTask().Wait();
        (Field<object?>("_raceServer") as IAsyncDisposable)?.DisposeAsync().AsTask().Wait();
        Store.Dispose();
        _form.Dispose();
        SqliteConnection.ClearAllPools();
        Environment.SetEnvironmentVariable("OUTREACH_SERVE_ADDRESS", null);
    }
}
