/*
 * Drives ReaderFleet against ReaderBoxRig boxes, each test on its own loopback address so that no
 * two tests share a listener. The tests cover connecting, storing reads, the exact bytes of every
 * command, relay forwarding, raw captures, acknowledgement, gap recovery, redialling and counting
 * malformed input. Most tests start the rig, send lines as the box, and then poll with Until until
 * the fleet's status, the store or the box's received bytes show the effect, because the fleet
 * handles input asynchronously. The acknowledger, watchdog and drift tests instead call those
 * types directly with chosen timestamps.
 */
using Xunit;
using Outreach.Local.Core.Capture;
using Outreach.Local.Core.Fleet;
using Outreach.Local.Core.Transport;
using Outreach.Protocol;

namespace Outreach.Tests.Readers;

/// <summary>The readers' jobs through ReaderFleet, each against an in-test box on its own loopback address.</summary>
[Collection("readers")]
public class ReaderFleetTests
{
    /// <summary>
    /// Converts a time to the reader-seconds value used in rewind commands, falling back to 0 when
    /// the conversion fails. This keeps the expected bytes built from the same conversion the fleet
    /// uses.
    /// </summary>
    private static uint Seconds(DateTime time) => OutreachTime.TryFromDateTime(time, out var seconds, out _) ? seconds : 0;

    [Fact]
    public async Task ConnectsAndDisconnects()
    {
        await using var rig = await ReaderBoxRig.StartAsync("127.0.0.11");
        Assert.True(rig.Status.Connected);
        // The transport names the slot's address and the shared rig port that the fleet dials
        // instead of the default.
        Assert.Equal($"tcp://127.0.0.11:{ReaderBoxRig.Port}", rig.Status.Transport);

        await rig.Fleet.DisconnectAsync(1);
        Assert.False(rig.Status.Connected);
        // The fleet's own status flips at once on disconnect, but the box side only notices the
        // close later, so that side is polled.
        await ReaderBoxRig.Until(() => !rig.Connected);
    }

    [Fact]
    public async Task StoresReadsAndStatusAsTheyArrive()
    {
        await using var rig = await ReaderBoxRig.StartAsync("127.0.0.12");
        // StartAsync already sent V=80, so seeing battery 64 proves the later status line was
        // applied after the two reads.
        rig.SendRead(1, "1001", 1_000_000);
        rig.SendRead(2, "1002", 1_000_001);
        rig.Send("V=64");

        await ReaderBoxRig.Until(() => rig.Store.SummariseStoredReads().Reads == 2 && rig.Status.BatteryPercent == 64);
        Assert.True(rig.Fleet.TryDequeue(out var row));
        // The row's device mac is the rig's Key, the last six characters of its mac. AlreadyHeld
        // is false because this is the first time record 1 is seen.
        Assert.Equal((1, rig.Key, "1001", false), (row.SlotNumber, row.DeviceMac, row.ChipCode, row.AlreadyHeld));
        Assert.Equal(2, rig.Status.ReadsStored);
    }

    [Fact]
    public async Task EveryCommandReachesTheBoxAndItsAnswersAreRead()
    {
        await using var rig = await ReaderBoxRig.StartAsync("127.0.0.13");
        var fleet = rig.Fleet;
        var from = new DateTime(2026, 5, 4, 9, 0, 0);
        // Every command is started at once and paired with the exact bytes the box must receive.
        // The "*" prefix addresses every box on the connection. The clock command carries the
        // injected time as hours:minutes:seconds and then day-month-year. The rewind command is 8,
        // the start seconds, CR and the end seconds, here one minute apart.
        var sent = new (Task<CommandResult> Send, string Bytes)[]
        {
            (fleet.StartReadingAsync(1), "*|R\n"),
            (fleet.StopReadingAsync(1), "*|S\n"),
            (fleet.SetBeeperAsync(1, true), "*|\x03\x00\x08\x21\x01\x03\r\n\n"),
            (fleet.SetSendToRemoteAsync(1, true), "*|\x03\x00\x08\x2E\x01\x03\r\n\n"),
            (fleet.SetClockAsync(1, now: () => from), "*|t 09:00:00 04-05-2026\n"),
            (fleet.RequestTimeAsync(1), "*|r\n"),
            (fleet.RequestReadingStatusAsync(1), "*|?\n"),
            (fleet.RequestSettingsAsync(1), "*|U\n"),
            (fleet.RewindBetweenAsync(1, from, from.AddMinutes(1)), $"*|8{Seconds(from)}\r{Seconds(from) + 60}\r\n"),
            (fleet.FetchEverythingAsync(1), "*|60\r0\r\n"),
            (fleet.StopRewindAsync(1), "*|9\n"),
        };
        // Each command must report Sent, and its bytes must show up somewhere in everything the
        // box has received so far. Contains is used because the received text accumulates across
        // commands.
        foreach (var (send, bytes) in sent)
        {
            Assert.True((await send).Sent);
            await ReaderBoxRig.Until(() => rig.Got.Contains(bytes));
        }
        Assert.True(await fleet.ApplyChipCodeFormatAsync(1, hex: true));
        await ReaderBoxRig.Until(() => rig.Got.Contains("*|\t1\n"));

        // The box answers with a clock reading five seconds after the one it was given, a
        // reading-state line and a settings record for key 20, which is 0x14.
        rig.Send("09:00:05 04-05-2026");
        rig.Send("S=11");
        rig.Send("U\x14" + "1");
        await ReaderBoxRig.Until(() => rig.Status.RtcTime == from.AddSeconds(5) && rig.Status.Reading == true
                                       && fleet.SettingsFor(1, rig.Key).ContainsKey(20));

        // Reader 1 mode (20) marks legacy firmware, which takes the time zone (35) as its own request.
        Assert.True((await fleet.WriteSettingAsync(1, 35, new byte[] { (byte)'2' }, rig.Key)).Sent);
        Assert.True((await fleet.CommitSettingsAsync(1, rig.Key)).Sent);
        // Setting writes and the commit go out addressed to the box's full mac rather than to "*".
        await ReaderBoxRig.Until(() => rig.Got.Contains($"{rig.Mac}|u#2\r\n\n") && rig.Got.Contains($"{rig.Mac}|u\xFF\r\n\n"));
    }

    [Fact]
    public async Task ABoxBehindARelayMasterGetsOnlyWhatTheMasterForwards()
    {
        await using var rig = await ReaderBoxRig.StartAsync("127.0.0.14");
        // This status line announces ABC123 behind the box, and the fleet then lists ABC123 as a
        // box on slot 1.
        rig.Send("L=M,ABC123:-60:80:A:1");
        await ReaderBoxRig.Until(() => rig.Fleet.GetBoxes(1).Any(b => b.DeviceMac == "ABC123"));

        Assert.True((await rig.Fleet.StartReadingAsync(1, "ABC123")).Sent);
        Assert.True((await rig.Fleet.SetBeeperAsync(1, true, "ABC123")).Sent);
        // Commands for the relayed box carry its mac as the prefix. Its beeper command goes out as
        // a "u!" frame, not as the raw frame sent to a direct box in the command test.
        await ReaderBoxRig.Until(() => rig.Got.Contains("ABC123|R\n") && rig.Got.Contains("ABC123|u!1\r\n\n"));

        // The time request is refused without being sent, and the error names the relay slave.
        var refused = await rig.Fleet.RequestTimeAsync(1, "ABC123");
        Assert.False(refused.Sent);
        Assert.Contains("relay slave", refused.Error);
    }

    [Fact]
    public async Task WritesARawCaptureOfTheConnection()
    {
        await using var rig = await ReaderBoxRig.StartAsync("127.0.0.15");
        rig.SendRead(1, "1001", 1_000_000);
        await ReaderBoxRig.Until(() => rig.Status.ReadsStored == 1);
        await rig.Fleet.DisconnectAsync(1);

        // Exactly one compressed capture must exist once the slot is disconnected. The chip-read
        // line appears in it just as the box sent it.
        var capture = Assert.Single(Directory.GetFiles(Path.Combine(rig.Directory, "captures"), "*.outrcap.gz"));
        using var file = File.OpenRead(capture);
        var bytes = System.Text.Encoding.ASCII.GetString(RawCaptureReader.ReadAllBytes(file));
        Assert.Contains($"{rig.Mac}|1,1001,1000000,", bytes);
    }

    [Fact]
    public async Task AcknowledgesRecordsUpToTheFirstHoleAndTellsTheFrameSize()
    {
        await using var rig = await ReaderBoxRig.StartAsync("127.0.0.16");
        // Records 1, 2, 3 and 5 leave a hole at 4. The acknowledgement must stop at 3, written
        // with seven digits, and must be sent along with the frame size line.
        foreach (var record in new uint[] { 1, 2, 3, 5 }) rig.SendRead(record, "1001", 1_000_000 + record);

        await ReaderBoxRig.Until(() => rig.Got.Contains($"{rig.Mac}|OK0000003\r\n\n"));
        Assert.Contains($"{rig.Mac}|P244\r\n\n", rig.Got);
        // A short wait gives any wrong acknowledgement of record 5 time to arrive before its
        // absence is checked.
        await Task.Delay(300);
        Assert.DoesNotContain("OK0000005", rig.Got);
    }

    [Fact]
    public void StepsOverAHoleTheBoxWillNotFillOnceNewRecordsKeepComing()
    {
        // Trace: after records 1, 2 and 4, the acknowledgement due is 2, because 3 is missing. An
        // already-held 5 does not count as new, so nothing is due even after StepOverAfter. Once a
        // new 6 arrives, nothing is due at one second, but at StepOverAfter the hole at 3 is
        // stepped over and 6 is due, with one hole counted.
        var acks = new ReadAcknowledger();
        var start = DateTimeOffset.UtcNow;
        acks.Observe(1, alreadyHeld: false);
        acks.Observe(2, alreadyHeld: false);
        acks.Observe(4, alreadyHeld: false);
        Assert.Equal(2u, acks.Due(start));

        acks.Observe(5, alreadyHeld: true);
        Assert.Null(acks.Due(start + ReadAcknowledger.StepOverAfter));
        acks.Observe(6, alreadyHeld: false);
        Assert.Null(acks.Due(start + TimeSpan.FromSeconds(1)));
        Assert.Equal(6u, acks.Due(start + ReadAcknowledger.StepOverAfter));
        Assert.Equal(1, acks.SteppedOver);
    }

    [Fact]
    public async Task FindsGapsAndRewindsFromTheFirstToFillThem()
    {
        await using var rig = await ReaderBoxRig.StartAsync("127.0.0.17");
        // Records 1, 2 and 5 leave gaps at records 3 and 4, which make one gap with two missing
        // records.
        foreach (var record in new uint[] { 1, 2, 5 }) rig.SendRead(record, "1001", 1_000_000 + record);
        await ReaderBoxRig.Until(() => rig.Status.ReadsStored == 3);
        Assert.Equal([3L, 4L], rig.Fleet.FindGaps(1));

        var recovery = await rig.Fleet.FillFromHereAsync(1);
        Assert.Equal((1, 2L, true), (recovery.GapCount, recovery.MissingRecords, recovery.Requested));
        // The rewind starts at record 2's reader seconds, 1_000_002, the last held read before the
        // gap.
        await ReaderBoxRig.Until(() => rig.Got.Contains("*|81000002\r0\r\n"));

        // Reads sent with the rewind flag fill the gap, and FindGaps empties once both records are
        // stored.
        rig.SendRead(3, "1001", 1_000_003, rewind: true);
        rig.SendRead(4, "1001", 1_000_004, rewind: true);
        await ReaderBoxRig.Until(() => rig.Fleet.FindGaps(1).Count == 0);
    }

    [Fact]
    public async Task DialsAgainAfterTheBoxDropsTheLink()
    {
        await using var rig = await ReaderBoxRig.StartAsync("127.0.0.18");
        // Closing from the box's side must show as a Disconnected message. The fleet then redials
        // on its own, and the still-running listener accepts it.
        rig.Drop();
        await ReaderBoxRig.Until(() => !rig.Status.Connected);
        Assert.StartsWith("Disconnected: ", rig.Status.LastMessage);
        await ReaderBoxRig.Until(() => rig.Status.Connected, seconds: 10);
    }

    [Fact]
    public async Task CountsWhatItCannotUnderstand()
    {
        await using var rig = await ReaderBoxRig.StartAsync("127.0.0.19");
        // The field where reader seconds go is not a number, so the whole line counts as one
        // malformed block.
        rig.Send("1,1001,not a number,0,1,-60,0,0,80,0,0,1");
        await ReaderBoxRig.Until(() => rig.Status.MalformedBlocks == 1);
        Assert.EndsWith("bytes not understood: line not understood", rig.Status.LastMessage);

        // A status frame whose length byte is neither status layout.
        rig.Send([0x03, 0x05, 0x03, 0x0D, 0x0A]);
        await ReaderBoxRig.Until(() => rig.Status.MalformedBlocks == 2);
        // The message gives the byte count of the frame, five, and the parse error.
        Assert.Equal("5 bytes not understood: status frame: UnsupportedRecordLength", rig.Status.LastMessage);
    }

    [Fact]
    public void TheWatchdogSwitchesOffAndAlarmsALostReaderThenRecoversIt()
    {
        // Each examination passes one reader with a chosen last heartbeat and returns only the
        // actions taken.
        var watchdog = new HeartbeatWatchdog();
        var start = DateTimeOffset.UtcNow;
        WatchedReader Finish(DateTimeOffset beat) => new("slot:1", "Finish", TransportKind.Network, false, true, beat);
        WatchdogAction[] Examine(DateTimeOffset beat, DateTimeOffset now) =>
            [.. watchdog.Examine([Finish(beat)], now).Select(i => i.Action)];

        // Trace: a fresh heartbeat gives nothing. One second past LostAfter gives switch-off and
        // alarm. A further AlarmEvery gives another alarm plus a reconnect. A new heartbeat gives
        // recover.
        Assert.Empty(Examine(start, start));
        var lost = start + HeartbeatWatchdog.LostAfter + TimeSpan.FromSeconds(1);
        Assert.Equal([WatchdogAction.SwitchOff, WatchdogAction.Alarm], Examine(start, lost));
        Assert.Equal([WatchdogAction.Alarm, WatchdogAction.Reconnect], Examine(start, lost + HeartbeatWatchdog.AlarmEvery));
        Assert.Equal([WatchdogAction.Recover], Examine(lost + TimeSpan.FromSeconds(6), lost + TimeSpan.FromSeconds(6)));

        // Switched off, then on again long after its last heartbeat: watched afresh, not lost.
        var later = lost + TimeSpan.FromMinutes(5);
        // Switching the reader off, and then on long after its last beat, must not count it as
        // lost. It is watched afresh instead.
        Assert.Empty(watchdog.Examine([Finish(lost) with { SwitchedOn = false }], later));
        Assert.Empty(Examine(lost, later + TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public void AClockOffThePcIsReportedOnceUntilItComesBack()
    {
        // Trace: 3 s off is reported once and not again while it stays at 3 s. Then -2 s counts as
        // back in line, so a later -3 s is reported anew.
        var drift = new ClockDriftDetector();
        int Off(double seconds) => drift.Examine([new ClockState("slot:1", "Finish", 1, TimeSpan.FromSeconds(seconds))]).Count;

        Assert.Equal(1, Off(3));
        Assert.Equal(0, Off(3));
        Assert.Equal(0, Off(-2));
        Assert.Equal(1, Off(-3));
    }
}
