/*
 * Drives the main window's reader slots, box commands, clock check and housekeeping through
 * MainForm's private handlers via reflection, with the test playing a reader box on a TcpListener.
 * ConnectBoxAsync is the shared path: it types a slot into the grid's first row, clicks Connect,
 * accepts the form's connection and sends a line, then waits until the fleet reports slot 1
 * connected. Send frames every line the box sends. Polling through Until replaces a message loop,
 * and timer handlers are called by hand where needed.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Outreach.Local.App;
using Outreach.Local.Core;
using Outreach.Local.Core.Fleet;
using Outreach.Tests.Push;
using Xunit;

namespace Outreach.Tests.App;

/// <summary>
/// The window's jobs through MainForm's own handlers, on a data folder of each test's own and a box
/// played by the test. Needs a display (Xvfb in CI).
/// </summary>
[Collection("window")]
public sealed class WindowTests : IDisposable
{
    private readonly string _data = Path.Combine(Path.GetTempPath(), "window-" + Guid.NewGuid().ToString("N"));
    private readonly MainForm _form;
    /// <summary>
    /// Null unless the test connects a box; Dispose closes them only when they are set.
    /// </summary>
    private TcpListener? _box;
    private TcpClient? _link;

    public WindowTests()
    {
        Environment.SetEnvironmentVariable("OUTREACH_LOCAL_DATA", _data);
        Environment.SetEnvironmentVariable("OUTREACH_TIME_SERVER", "127.0.0.1");
        // No message loop runs here, so awaits must not be sent back through WinForms.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        _form = new MainForm();
        // The handlers post work back through BeginInvoke, which needs the window's handle.
        _ = _form.Handle;
    }

    private T Field<T>(string name) => (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_form)!;

    /// <summary>
    /// Matched by name and argument count; Single throws if that count picks out no overload or
    /// several.
    /// </summary>
    private object? Call(string name, params object?[] args) => typeof(MainForm)
        .GetMethods(BindingFlags.NonPublic | BindingFlags.Instance)
        .Single(m => m.Name == name && m.GetParameters().Length == args.Length)
        .Invoke(_form, args);

    /// <summary>
    /// Passes the form as sender, as a button handler would receive.
    /// </summary>
    private void Click(string handler) => Call(handler, _form, EventArgs.Empty);

    private DataGridView Grid => Field<DataGridView>("gridSlots");
    private ReaderFleet Fleet => Field<ReaderFleet>("_fleet");
    private string Status => Field<ToolStripStatusLabel>("lblStatus").Text;

    private static Task Until(Func<bool> done) => Readers.ReaderBoxRig.Until(done, 15);

    /// <summary>Types an address and a timing point into the grid's first row, as a user does.</summary>
    private void TypeSlot(string address, string point)
    {
        var row = Grid.Rows[0];
        row.Cells["address"].Value = address;
        row.Cells["point"].Value = point;
        // Raising end-edit for the point column makes the form take up the row, as leaving the
        // cell does.
        Call("OnSlotCellEndEdit", Grid, new DataGridViewCellEventArgs(Grid.Columns["point"].Index, 0));
    }

    /// <summary>A box on its own loopback address, connected through the row's Connect button.</summary>
    private async Task ConnectBoxAsync(string address)
    {
        // DataPort is static, so it is set on every connect; each test listens on its own
        // 127.0.0.x address so listeners on this shared port stay apart.
        ReaderEndpoints.DataPort = Readers.ReaderBoxRig.Port;
        _box = new TcpListener(IPAddress.Parse(address), Readers.ReaderBoxRig.Port);
        _box.Start();
        TypeSlot(address, "Start");
        // Clicking the first row's action cell makes the form connect, and the accept below
        // completes once it does.
        Call("OnSlotActionClicked", Grid, new DataGridViewCellEventArgs(Grid.Columns["action"].Index, 0));
        _link = await _box.AcceptTcpClientAsync();
        // The box sends its first line, then slot 1 is polled until the fleet reports it
        // connected.
        Send("V=80");
        await Until(() => Fleet.GetStatus(1).Connected);
    }

    private void Send(string line)
    {
        // Every line carries the same prefix, ends in CR LF and is encoded as ASCII.
        var bytes = Encoding.ASCII.GetBytes("0004A3003D01|" + line + "\r\n");
        _link!.GetStream().Write(bytes, 0, bytes.Length);
    }

    [Fact]
    public void StartsOnItsDataFolderWithOneRowToTypeIn()
    {
        // Building the form alone creates the database and the remote-server file in the data
        // folder.
        Assert.True(File.Exists(Path.Combine(_data, "outreach-local.db")));
        Assert.True(File.Exists(Path.Combine(_data, "remote-server.txt")));
        Assert.Single(Grid.Rows.Cast<DataGridViewRow>());

        // FailureLog writes into the same data folder, so the failure text is found in its file
        // there.
        FailureLog.AppendFailure("Program.Main: test", new InvalidOperationException("boom"));
        Assert.Contains("boom", File.ReadAllText(Path.Combine(_data, FailureLog.FileName)));
    }

    [Fact]
    public async Task ATypedSlotConnectsAndItsReadsReachTheList()
    {
        await ConnectBoxAsync("127.0.0.61");
        Assert.Equal("127.0.0.61", Fleet.Slots[0].Address);
        Assert.Equal("Slot 1 connected.", Status);

        // Sends one read line. The list only refreshes in OnUiTick, and its timer needs a message
        // loop, so each poll calls it until one read shows.
        Send("1001,2001,100,250,1,-60,0,0,80,0000000000003D01,0,1");
        await Until(() =>
        {
            Call("OnUiTick", _form, EventArgs.Empty);
            return Field<ListView>("lvReads").VirtualListSize == 1;
        });
    }

    [Fact]
    public async Task StartGoesToTheSelectedBox()
    {
        await ConnectBoxAsync("127.0.0.62");
        // Commands go to the box in the grid's current row.
        Grid.CurrentCell = Grid.Rows[0].Cells[0];
        Click("OnStartClicked");
        await Until(() => Status.Contains("start sent"));
    }

    [Fact]
    public async Task TheBeeperTogglesFromWhatWasLastSent()
    {
        await ConnectBoxAsync("127.0.0.63");
        await Until(() => Fleet.GetBoxes(1).Count > 0);
        Grid.CurrentCell = Grid.Rows[0].Cells[0];
        // The first click sends beeper on and the second sends off, each toggling from the last
        // state sent.
        Click("OnBeeperClicked");
        await Until(() => Status.EndsWith("beeper on sent."));
        Click("OnBeeperClicked");
        await Until(() => Status.EndsWith("beeper off sent."));
    }

    [Fact]
    public async Task AClockFarOffIsSaidAloud()
    {
        await ConnectBoxAsync("127.0.0.64");
        // A clock line two minutes behind local time; CheckClocks is called on each poll until the
        // status reports the offset.
        Send(DateTime.Now.AddMinutes(-2).ToString("HH:mm:ss dd-MM-yyyy"));
        await Until(() =>
        {
            Call("CheckClocks");
            return Status.Contains("'s clock is off by");
        });
    }

    [Fact]
    public void ZeroingCountsFromNowAndShowAllCountsEverything()
    {
        Click("OnZeroPointsClicked");
        Assert.StartsWith("counting since", Field<Label>("lblPointsSince").Text);
        Click("OnAllPointsClicked");
        Assert.Equal(string.Empty, Field<Label>("lblPointsSince").Text);
    }

    [Fact]
    public void DraggingAReaderPutsItInCourseOrder()
    {
        Fleet.ConfigureSlot(new ReaderSlot { Number = 1, Address = "127.0.0.71" });
        Fleet.ConfigureSlot(new ReaderSlot { Number = 2, Address = "127.0.0.72" });
        // Two configured slots give rows for slots 1 and 2 plus an empty row for slot 3, as the
        // order assertion shows.
        Call("BuildSlotRows");

        // Dropped below the last row: slot 1 goes to the end.
        Call("OnSlotDragDrop", Grid, new DragEventArgs(new DataObject(1), 0, -5000, -5000, DragDropEffects.Move, DragDropEffects.Move));

        // Slot 1 moves after slot 2 but stays ahead of the empty row, and its SortOrder becomes 2.
        Assert.Equal(new object[] { 2, 1, 3 }, Grid.Rows.Cast<DataGridViewRow>().Select(r => r.Tag));
        Assert.Equal(2, Fleet.Slots[0].SortOrder);
    }

    [Fact]
    public async Task ClearingTheGridEmptiesEverySlot()
    {
        TypeSlot("127.0.0.73", "Finish");
        // Not awaited; the wait follows the fleet until slot 1 is unconfigured, and the grid is
        // then back to its single empty row.
        Call("ClearGridAsync");
        await Until(() => !Fleet.Slots[0].IsConfigured);
        Assert.Single(Grid.Rows.Cast<DataGridViewRow>());
    }

    [Fact]
    public void HelpFindsTheTopicAQuestionIsAbout()
    {
        using var help = new HelpForm();
        var question = (TextBox)typeof(HelpForm).GetField("_question", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(help)!;
        question.Text = "how do I export reads to a file";
        // Find fills the answer box from the topic matching the typed question, here the one on
        // exporting reads to a file.
        typeof(HelpForm).GetMethod("Find", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(help, null);
        var answer = (TextBox)typeof(HelpForm).GetField("_answer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(help)!;
        Assert.StartsWith("Export reads to a file", answer.Text);
    }

    [Fact]
    public async Task ANewerReleaseShowsTheUpdateNotice()
    {
        using var cloud = new StandIn("CloudService");
        // Points the release check at the cloud process, whose release is version 2.4.0 as the
        // wait below expects; Dispose clears the variable.
        Environment.SetEnvironmentVariable("OUTREACH_RELEASE_SERVER", cloud.Address);
        Call("CheckForUpdateAsync");
        var notice = Field<ToolStripStatusLabel>("lblUpdate");
        // Visible reads false until the window is on screen; the text says it was shown.
        await Until(() => notice.Text.StartsWith("Version 2.4.0", StringComparison.Ordinal));
    }

    /// <summary>
    /// Stops the fleet first, then disposes the store and form, and only then closes the box's link
    /// and listener.
    /// </summary>
    public void Dispose()
    {
        Fleet.DisposeAsync().AsTask().Wait();
        Field<IDisposable>("_store").Dispose();
        _form.Dispose();
        _link?.Close();
        _box?.Stop();
        Environment.SetEnvironmentVariable("OUTREACH_RELEASE_SERVER", null);
    }
}
