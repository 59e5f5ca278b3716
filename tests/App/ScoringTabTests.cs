/*
 * Drives the Scoring tab of a real MainForm by calling its private handlers and reading its
 * private controls through reflection. A CloudService process serves the race data from
 * stubs/race-web-data.json. Each test instance gets its own data folder and its own cloud process,
 * and the constructor points the form's cloud push settings at that process. Tests pull the event
 * first, then save, send and check, and wait on the result label for each asynchronous reply.
 * Dispose shuts down the reader fleet, the store, the form and the cloud process in that order.
 */
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using Outreach.Local.App;
using Outreach.Local.Core.Push;
using Outreach.Local.Core.Storage;
using Outreach.Tests.Push;
using Xunit;

namespace Outreach.Tests.App;

/// <summary>The Scoring tab's jobs through MainForm's handlers, against the cloud stand-in holding event 3 (race 31).</summary>
[Collection("window")]
public sealed class ScoringTabTests : IDisposable
{
    private readonly string _data = Path.Combine(Path.GetTempPath(), "scoring-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The data file path climbs four folders up from the test output folder, so it depends on how
    /// deep that output folder sits.
    /// </summary>
    private readonly StandIn _cloud = new("CloudService", "--data", Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "race-web-data.json"));
    private readonly MainForm _form;

    public ScoringTabTests()
    {
        // Set before MainForm is built so the form takes its data folder from it; a fresh Guid
        // keeps each test's database apart.
        Environment.SetEnvironmentVariable("OUTREACH_LOCAL_DATA", _data);
        // Turned off before the first control is created, because creating one would otherwise
        // install a WinForms synchronization context whose continuations wait for a message loop
        // that never runs here.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        _form = new MainForm();
        _ = _form.Handle;
        // Overwrites whatever cloud settings the form loaded in its constructor, so the handlers
        // use this test's cloud process and the same account CloudHolds signs in with. If the
        // field is renamed, GetField returns null and this line throws.
        typeof(MainForm).GetField("_cloudPush", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(_form, new ServerPushSettings { ServerUrl = _cloud.Address, Username = "timer", Password = "finish-line" });
        // Gives the store a Finish timing point, which is chosen as the finish below and is also
        // the box named by the hand-timing offset.
        Store.BindDevice("0A1B2C", "Finish", DateTimeOffset.UtcNow);
    }

    private SqliteReadStore Store => (SqliteReadStore)typeof(MainForm).GetField("_store", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_form)!;

    private object Panel(string name) => typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_form)!;

    /// <summary>
    /// Resolves the panel twice: once for its runtime type and once as the object whose private
    /// field is read.
    /// </summary>
    private T Control<T>(string panel, string name) =>
        (T)Panel(panel).GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Panel(panel))!;

    /// <summary>
    /// With no arguments, the handler gets the form as sender and EventArgs.Empty, as an event
    /// handler would; otherwise the arguments pass through unchanged. GetMethod by name alone
    /// throws AmbiguousMatchException if the name is overloaded.
    /// </summary>
    private void Click(string handler, params object?[] args) => typeof(MainForm)
        .GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(_form, args.Length == 0 ? [_form, EventArgs.Empty] : args);

    private string Said => Control<Label>("grpScoring", "_result").Text;

    private static Task Until(Func<bool> done) => Readers.ReaderBoxRig.Until(done, 15);

    /// <summary>
    /// HttpClient keeps cookies by default, so the session cookie from the login call goes out with
    /// the following GET; the login's own status is not checked.
    /// </summary>
    private async Task<JsonElement> CloudHolds(string path)
    {
        using var client = new HttpClient();
        await client.PostAsJsonAsync(_cloud.Address + "/api/login", new { username = "timer", password = "finish-line" });
        return JsonDocument.Parse(await client.GetStringAsync(_cloud.Address + "/" + path)).RootElement;
    }

    /// <summary>Fetch list, then Pull this event, as the Field panel's buttons do.</summary>
    private async Task PullAsync()
    {
        Click("OnFieldListRequested");
        // Pull is clicked only after the list request has filled the events box, because the
        // handlers answer asynchronously.
        await Until(() => Control<ComboBox>("grpField", "_events").Items.Count > 0);
        Click("OnFieldPullRequested");
        // The pull is finished once the store holds the pulled field and the race box has been
        // filled from it.
        await Until(() => Store.HeldFields().Count > 0 && Control<ComboBox>("grpScoring", "_races").Items.Count > 0);
    }

    [Fact]
    public async Task APulledRaceIsSetUpSavedAndCheckedAgainstTheCloud()
    {
        await PullAsync();
        Assert.Equal(3, Store.HeldField(3).Entrants);

        Control<DateTimePicker>("grpScoring", "_gun").Value = new DateTime(2026, 3, 1, 10, 0, 0);
        Control<ComboBox>("grpScoring", "_finish").SelectedItem = "Finish";
        Click("OnScoringSaveRequested");
        Assert.Equal((new DateTime(2026, 3, 1, 10, 0, 0), "Finish"), (Store.RaceSetup(31).Gun, Store.RaceSetup(31).FinishPoint));
        Assert.Equal("5K — 3 entered, gun 10:00:00, finish at Finish", Control<Label>("grpScoring", "_state").Text);

        // Nothing was read here, so the cloud's two finishers are the difference.
        Click("OnSendCourseRequested");
        // Each send or check replaces the label's text, so each wait matches the start of its own
        // message.
        await Until(() => Said.StartsWith("Sent 1 timing points"));
        Click("OnScoringCheckRequested");
        await Until(() => Said.StartsWith("0 finished here, 2 in the cloud"));
        Assert.Contains("102 Ben Ortiz: finished in the cloud in 0:19:58, not here", Said);
    }

    [Fact]
    public async Task TheDeskEntriesAndWaveStartsReachTheCloud()
    {
        await PullAsync();
        Control<TextBox>("grpScoring", "_addNumber").Text = "120";
        Control<TextBox>("grpScoring", "_addName").Text = "Flo Grant";
        Control<TextBox>("grpScoring", "_addBorn").Text = "02/03/1985";
        Click("OnDeskAddRequested");
        Click("OnSendDeskRequested");
        await Until(() => Said.StartsWith("Sent 1 (Flo Grant)"));
        // The name was typed into one field, yet it arrives in the cloud's entrant list with "Flo"
        // as given_name.
        Assert.Contains((await CloudHolds("api/events/3/entrants")).EnumerateArray(), e => e.GetProperty("given_name").GetString() == "Flo");

        // Column 1 of the first wave row holds the wave's start in local time; the cloud stores it
        // with milliseconds, as the assertion below shows.
        Control<DataGridView>("grpScoring", "_waves").Rows[0].Cells[1].Value = "2026-03-01 10:01:30";
        Click("OnSendWaveStartsRequested");
        await Until(() => Said == "Sent Mass start at 10:01:30");
        Assert.Equal("2026-03-01T10:01:30.000", (await CloudHolds("api/events/3/races"))[0].GetProperty("waves")[0].GetProperty("starts_local").GetString());
    }

    [Fact]
    public void AFieldFromAFileAndTimesByHandAreKept()
    {
        var file = Path.Combine(_data, "club-night.csv");
        // A header row and one runner, number 5 in race 3K; importing the file selects the new
        // race in the scoring panel.
        File.WriteAllLines(file, ["Race,No,First name,Last name", "3K,5,Gil,Hart"]);
        Click("ImportField", file);
        var race = Assert.IsType<Outreach.Local.Core.Field.FieldRace>(Control<ComboBox>("grpScoring", "_races").SelectedItem);
        Assert.Equal("3K", race.Name);
        // Saved before the start with the gun left alone: no gun is saved.
        Control<ComboBox>("grpScoring", "_finish").SelectedItem = "Finish";
        Click("OnScoringSaveRequested");
        Assert.Equal((null, "Finish"), (Store.RaceSetup(race.RaceId).Gun, Store.RaceSetup(race.RaceId).FinishPoint));

        // The -1 passed here is the same key that ManualTimes(-1) reads back under. The last tuple
        // records a two-second offset for box 0A1B2C, which then shows as an unsent device offset.
        Click("KeepByHand", -1L, (5, "Finish", new DateTime(2026, 3, 1, 10, 30, 0), (string?)null), ("0A1B2C", TimeSpan.FromSeconds(2)));
        Assert.Equal(5, Assert.Single(Store.ManualTimes(-1)).RaceNumber);
        Assert.Equal(TimeSpan.FromSeconds(2), Store.UnsentDeviceOffsets()["0A1B2C"]);
    }

    /// <summary>
    /// xUnit builds a fresh instance for each test, so this runs after every one; the fleet is
    /// disposed through IAsyncDisposable and waited on because Dispose is synchronous.
    /// </summary>
    public void Dispose()
    {
        ((IAsyncDisposable)typeof(MainForm).GetField("_fleet", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_form)!).DisposeAsync().AsTask().Wait();
        Store.Dispose();
        _form.Dispose();
        _cloud.Dispose();
    }
}
