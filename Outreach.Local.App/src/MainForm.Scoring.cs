/*
 * Connects the Scoring tab's two panels to the form's store and the cloud timing server.
 * WireScoring subscribes the handlers once. Each handler reads what the panel holds, works through
 * _store or a puller or pusher built over _cloudPush, and reports back through Say with an ok
 * flag. Whenever the held field or a race's data changes, ShowField offers the races again and
 * calls ShowRace, which reloads the chosen race's setup, waves and state from the store. Because
 * of this, the panels always show what is stored, not what was typed.
 */
using Outreach.Local.Core.Field;
using Outreach.Local.Core.Scoring;

namespace Outreach.Local.App;

/// <summary>
/// The Scoring tab: the field pulled from the cloud or read from a file, the race's setup, the desk,
/// the times and clocks typed by hand, and what is sent to the cloud. The cloud is the cloud timing
/// server's address and sign-in.
/// </summary>
public sealed partial class MainForm
{
    /// <summary>
    /// This must run only once, since each further call would subscribe every handler again and
    /// make each action run twice.
    /// </summary>
    private void WireScoring()
    {
        grpField.ListRequested += OnFieldListRequested;
        grpField.PullRequested += OnFieldPullRequested;
        grpField.ImportRequested += OnFieldImportRequested;
        grpScoring.RaceChanged += (_, _) => ShowRace();
        grpScoring.SaveRequested += OnScoringSaveRequested;
        grpScoring.CheckRequested += OnScoringCheckRequested;
        grpScoring.SendCourseRequested += OnSendCourseRequested;
        grpScoring.AddRequested += OnDeskAddRequested;
        grpScoring.SendDeskRequested += OnSendDeskRequested;
        grpScoring.ByHandRequested += OnByHandRequested;
        grpScoring.SendWaveStartsRequested += OnSendWaveStartsRequested;
        // This opens on the last event held, or passes null when none is held, so only the race
        // list is filled.
        ShowField(_store.HeldFields().LastOrDefault()?.EventId);
    }

    /// <summary>Shows an event as held, and offers every held race with this PC's timing points.</summary>
    private void ShowField(long? eventId)
    {
        if (eventId is { } id) grpField.ShowHeld(_store.HeldField(id));
        // Races from every held event are offered, not only from the event shown.
        var races = _store.HeldFields().SelectMany(e => _store.HeldRaces(e.EventId)).ToList();
        grpScoring.Offer(races, _store.TimingPointNames().ToList());
        ShowRace();
    }

    /// <summary>Shows the chosen race's setup, waves and state.</summary>
    private void ShowRace()
    {
        if (grpScoring.Chosen is not { } race)
        {
            // With no race chosen, the state is cleared and shows a count of zero.
            grpScoring.ShowState(null, null, 0);
            return;
        }
        var setup = _store.RaceSetup(race.RaceId);
        grpScoring.Load(setup);
        grpScoring.ShowWaves(_store.HeldWaves(race.RaceId));
        grpScoring.ShowState(race, setup, _store.ScoringFieldFor(race.RaceId).Count);
    }

    private async void OnFieldListRequested(object? sender, EventArgs e)
    {
        if (!_cloudPush.IsConfigured)
        {
            grpField.Say("Fill in the cloud timing server on the Settings tab first: its address, user and password.", ok: false);
            return;
        }
        // The buttons stay off while the request is out, so a second click cannot start another;
        // the finally turns them back on whatever happens.
        grpField.ButtonsEnabled = false;
        try
        {
            var events = await new FieldPuller(_cloudPush, _store).EventsAsync();
            grpField.OfferEvents(events);
            // Only a non-empty list is reported as ok.
            grpField.Say(events.Count == 0 ? "The cloud lists no events." : $"{events.Count} events in the cloud.", ok: events.Count > 0);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or System.Text.Json.JsonException)
        {
            // Only network, timeout, state and JSON failures are caught and shown here.
            grpField.Say(ex.Message, ok: false);
        }
        finally
        {
            grpField.ButtonsEnabled = true;
        }
    }

    private async void OnFieldPullRequested(object? sender, EventArgs e)
    {
        // With no event chosen, nothing happens and nothing is said.
        if (grpField.Chosen is not { } chosen) return;
        grpField.ButtonsEnabled = false;
        try
        {
            var pulled = await new FieldPuller(_cloudPush, _store).PullAsync(chosen.Id);
            // Say shows either the puller's error or the counts, and the panel and race list are
            // refreshed only when the pull worked.
            grpField.Say(pulled.Error ?? $"Pulled {pulled.Entrants:N0} entrants in {pulled.Races} races.", pulled.Error is null);
            if (pulled.Error is null) ShowField(chosen.Id);
        }
        finally
        {
            grpField.ButtonsEnabled = true;
        }
    }

    private void OnFieldImportRequested(object? sender, EventArgs e)
    {
        using var dialog = new OpenFileDialog { Filter = "Field (*.csv)|*.csv|All files|*.*", Title = "Import the field from a file" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        ImportField(dialog.FileName);
    }

    private void ImportField(string path)
    {
        try
        {
            // ReplaceField is reached only after the whole file has been read, so a file that
            // fails to parse leaves the held field as it was.
            var field = FieldImporter.Read(path);
            _store.ReplaceField(field);
            grpField.Say($"Read {field.Entrants.Count:N0} entrants in {field.Races.Count} races from {Path.GetFileName(path)}.", ok: true);
            ShowField(field.Event.EventId);
        }
        catch (Exception ex) when (ex is FormatException or IOException or UnauthorizedAccessException)
        {
            grpField.Say(ex.Message, ok: false);
        }
    }

    private void OnScoringSaveRequested(object? sender, EventArgs e)
    {
        // Read gives null when no race is held to save for.
        if (grpScoring.Read() is not { } typed)
        {
            grpScoring.Say("No race is held to save a setup for. Pull the field first.", ok: false);
            return;
        }
        // The lap format is not on the panel, so what was saved for it stays.
        _store.SaveRaceSetup(_store.RaceSetup(typed.RaceId) with { Gun = typed.Gun, FinishPoint = typed.FinishPoint, SplitPoint = typed.SplitPoint });
        grpScoring.Say("Saved.", ok: true);
        // The panel is reloaded from the store, so it shows the setup as saved.
        ShowRace();
    }

    private async void OnScoringCheckRequested(object? sender, EventArgs e)
    {
        if (grpScoring.Chosen is not { } race) return;
        grpScoring.Say("Checking against the cloud...", ok: true);
        var report = await new Reconciler(_cloudPush, _store).CheckAsync(race.RaceId);
        if (report.Problem is not null)
        {
            grpScoring.Say(report.Problem, ok: false);
            return;
        }
        // For example, 120 local finishers, a null cloud count and 3 reads outstanding read "120
        // finished here, none scored in the cloud; 3 reads not sent, 0 desk entries not sent."
        // When the check is not settled, each disagreement follows on its own line as number, name
        // and reason, with "-" for no number.
        var text = $"{report.LocalFinishers} finished here, {report.CloudFinishers?.ToString() ?? "none scored"} in the cloud; "
            + $"{report.ReadsOutstanding:N0} reads not sent, {report.UnknownToCloud} desk entries not sent."
            + (report.Settled ? " Nothing left to decide." : string.Concat(report.Disagreements.Select(d => $"\n{d.RaceNumber?.ToString() ?? "-"} {d.Name}: {d.Why}")));
        grpScoring.Say(text, report.Settled);
    }

    private async void OnSendCourseRequested(object? sender, EventArgs e)
    {
        // The course is pushed per event, so both a chosen race and the event holding it are
        // needed.
        if (grpScoring.Chosen is not { } race || _store.EventForRace(race.RaceId) is not { } eventId)
        {
            grpScoring.Say("No event is held. Pull the field first.", ok: false);
            return;
        }
        var result = await new CoursePusher(_cloudPush, _store).PushAsync(eventId);
        grpScoring.Say(result.Error ?? $"Sent {result.Added} timing points ({string.Join(", ", result.Names)}); {result.AlreadyThere} already there.", !result.Failed);
    }

    private void OnDeskAddRequested(object? sender, EventArgs e)
    {
        if (grpScoring.Chosen is not { } race)
        {
            grpScoring.Say("No race is held to add anybody to. Pull the field first.", ok: false);
            return;
        }
        // ReadAddition gives null when no name was typed.
        if (grpScoring.ReadAddition() is not { } who)
        {
            grpScoring.Say("Type a name to add.", ok: false);
            return;
        }
        // A chip typed at the desk is the UHF chip the box reads.
        _store.AddDeskEntrant(race.RaceId, new DeskEntrant(0, who.number, who.name, null, who.chip, 1, who.gender, who.category, who.born));
        grpScoring.ClearAddition();
        // The entrant is held only here until the desk entries are sent.
        grpScoring.Say($"Added {who.name} to {race.Name}; send the desk entries to put them in the cloud.", ok: true);
    }

    private async void OnSendDeskRequested(object? sender, EventArgs e)
    {
        if (grpScoring.Chosen is not { } race) return;
        var result = await new DeskPusher(_cloudPush, _store).PushAsync(race.RaceId);
        // Entrants held back for want of a birth date are named after the ones sent.
        grpScoring.Say(result.Error ?? $"Sent {result.Added} ({string.Join(", ", result.Names)})"
            + (result.NoBirthDate is { Count: > 0 } none ? $"; kept here for want of a birth date: {string.Join(", ", none)}" : string.Empty), !result.Failed);
    }

    private void OnByHandRequested(object? sender, EventArgs e)
    {
        if (grpScoring.Chosen is not { } race)
        {
            grpScoring.Say("No race is held to type times for. Pull the field first.", ok: false);
            return;
        }
        // The timing points and the distinct box addresses here are offered as choices. The dialog
        // is disposed only after its results are read below.
        using var dialog = new ByHandForm(_store.TimingPointNames(), _store.CourseHere().Select(c => c.Mac).Distinct());
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // ByHandForm returns OK only when at least one of the two is filled, so at least one of
        // the two is not null here.
        KeepByHand(race.RaceId, dialog.MissedTime, dialog.Clock);
    }

    /// <summary>Keeps what was typed by hand, for scoring, export and the timing server push.</summary>
    private void KeepByHand(long raceId, (int Number, string Point, DateTime At, string? Note)? missed, (string Box, TimeSpan Offset)? clock)
    {
        // The time typed is stored together with the moment it was kept, in UTC.
        if (missed is { } time)
            _store.AddManualTime(new ManualTime(raceId, time.Number, time.Point, time.At, DateTimeOffset.UtcNow, time.Note));
        if (clock is { } box)
            _store.SetDeviceOffset(box.Box, box.Offset);
        // For example, number 123 at Finish, typed as 10:02:03, with box X at 2.5 s, reads "Kept
        // 123 at Finish 10:02:03. Box X's reads move by 2.5 s."; the 0.### format drops trailing
        // zeros.
        grpScoring.Say((missed is { } m ? $"Kept {m.Number} at {m.Point} {m.At:HH:mm:ss}. " : string.Empty)
            + (clock is { } c ? $"Box {c.Box}'s reads move by {c.Offset.TotalSeconds:0.###} s." : string.Empty), ok: true);
        ShowRace();
    }

    private async void OnSendWaveStartsRequested(object? sender, EventArgs e)
    {
        if (grpScoring.Chosen is not { } race) return;
        // A single entry that is not a time stops the whole send, so no wave start is pushed.
        var (starts, rejected) = grpScoring.ReadWaveStarts();
        if (rejected.Count > 0)
        {
            grpScoring.Say("Not a time: " + string.Join(", ", rejected), ok: false);
            return;
        }
        var result = await new GunPusher(_cloudPush, _store).PushStartsAsync(race.RaceId, starts);
        grpScoring.Say(result.Error ?? "Sent " + string.Join(", ", result.Changed.Select(w => $"{w.Name} at {w.Now:HH:mm:ss}")), !result.Failed);
        // The waves are shown again from the store after the push.
        grpScoring.ShowWaves(_store.HeldWaves(race.RaceId));
    }
}
