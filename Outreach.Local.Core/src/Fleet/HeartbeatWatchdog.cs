using Outreach.Local.Core.Transport;

namespace Outreach.Local.Core.Fleet;

/// <summary>One reader's state as the watchdog needs it, sampled fresh each pass.</summary>
public readonly record struct WatchedReader(
    string Key,
    string Name,
    TransportKind Kind,
    bool SharesLink,
    bool SwitchedOn,
    DateTimeOffset? LastHeartbeat);

public enum WatchdogAction
{
    /// <summary>Switch the reader off; sent once, when it is found lost.</summary>
    SwitchOff,

    /// <summary>Tell the operator the reader is down.</summary>
    Alarm,

    /// <summary>Open the link again. Only sent for a reader with its own
    /// link (RRU, TCP).</summary>
    Reconnect,

    /// <summary>Heartbeats have come back.</summary>
    Recover
}

public readonly record struct WatchdogInstruction(WatchdogAction Action, string Key, string Name);

/// <summary>
/// The heartbeat watchdog, as a thing that can be tested.
///
/// A switched-on reader that stays silent longer than LostAfter is counted
/// as lost: it is switched off and an alarm is raised. While it stays lost
/// the alarm repeats every AlarmEvery, and a reader with its own link is
/// asked to reconnect. A heartbeat newer than the loss recovers it.
/// </summary>
public sealed class HeartbeatWatchdog
{
    /// <summary>How long a switched-on reader may go without an answer
    /// before it counts as lost.</summary>
    public static readonly TimeSpan LostAfter = TimeSpan.FromSeconds(10);

    /// <summary>How often the alarm repeats while a reader is down.</summary>
    public static readonly TimeSpan AlarmEvery = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Taken when the reader is lost. Recover carries this name even if the reader was renamed
    /// during the outage.
    /// </summary>
    private sealed class Lost
    {
        public required string Name { get; init; }
        public required TransportKind Kind { get; init; }
        public required bool SharesLink { get; init; }
        public required DateTimeOffset LostAt { get; init; }
        public required DateTimeOffset LastAlarm { get; set; }
    }

    /// <summary>
    /// A key is in at most one of these tables: it moves out of _watchingSince when lost and back
    /// when recovered.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _watchingSince = new();
    private readonly Dictionary<string, Lost> _lost = new();

    /// <summary>
    /// Sorted without regard to case, so the list does not depend on the order in which readers
    /// were lost.
    /// </summary>
    public IReadOnlyList<string> LostNames =>
        _lost.Values.Select(l => l.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Who is down, by key rather than by name, since a name can be edited
    /// in the middle of an outage.
    /// </summary>
    public IReadOnlyList<string> LostKeys => [.._lost.Keys];

    public bool AnyLost => _lost.Count > 0;

    /// <summary>Stops the repeated alarms until another reader is lost.</summary>
    public void Silence() => _silenced = true;

    /// <summary>
    /// Only a new loss clears this; a recovery leaves it set.
    /// </summary>
    public bool Silenced => _silenced;
    private bool _silenced;

    public IReadOnlyList<WatchdogInstruction> Examine(IReadOnlyList<WatchedReader> readers, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(readers);

        var instructions = new List<WatchdogInstruction>();
        // Pruned before the loop, so a dropped reader gets no instructions and a relisted one
        // starts with a fresh watch.
        ForgetReadersNoLongerListed(readers);

        foreach (var reader in readers)
        {
            if (_lost.TryGetValue(reader.Key, out var lost))
                WorkOnLost(reader, lost, now, instructions);
            else
                WatchForSilence(reader, now, instructions);
        }
        return instructions;
    }

    /// <summary>
    /// A reader only stays in these tables while it is listed. A reader that
    /// is listed again starts its watch over.
    /// </summary>
    private void ForgetReadersNoLongerListed(IReadOnlyList<WatchedReader> readers)
    {
        var listed = new HashSet<string>(readers.Select(r => r.Key));

        foreach (var gone in _lost.Keys.Where(k => !listed.Contains(k)).ToList())
        {
            _lost.Remove(gone);
        }
        foreach (var gone in _watchingSince.Keys.Where(k => !listed.Contains(k)).ToList())
        {
            _watchingSince.Remove(gone);
        }
    }

    private void WatchForSilence(WatchedReader reader, DateTimeOffset now, List<WatchdogInstruction> instructions)
    {
        // Lost readers never reach this point. Switching one off therefore does not end its
        // alarms; only a newer heartbeat does.
        if (!reader.SwitchedOn)
        {
            // Nothing switched off is watched. The measurement restarts when
            // it is switched back on.
            _watchingSince.Remove(reader.Key);
            return;
        }

        if (!_watchingSince.TryGetValue(reader.Key, out var since))
        {
            since = now;
            _watchingSince[reader.Key] = since;
        }

        // Silence is counted from the later of the last heartbeat and when watching began, so a
        // reader switched back on after a long time off starts a fresh watch.
        var last = reader.LastHeartbeat is { } beat && beat > since ? beat : since;

        // Silence of exactly LostAfter is tolerated. A heartbeat 10.0s old passes; one 10.1s old
        // makes the reader lost.
        if (now - last <= LostAfter) return;

        _watchingSince.Remove(reader.Key);
        // LostAt is the moment of detection, not the last heartbeat, so recovery needs a heartbeat
        // later than this pass.
        _lost[reader.Key] = new Lost
        {
            Name = reader.Name,
            Kind = reader.Kind,
            SharesLink = reader.SharesLink,
            LostAt = now,
            LastAlarm = now
        };
        // A newly lost reader lifts the silence.
        _silenced = false;

        instructions.Add(new WatchdogInstruction(WatchdogAction.SwitchOff, reader.Key, reader.Name));
        instructions.Add(new WatchdogInstruction(WatchdogAction.Alarm, reader.Key, reader.Name));
    }

    private void WorkOnLost(
        WatchedReader reader,
        Lost lost,
        DateTimeOffset now,
        List<WatchdogInstruction> instructions)
    {
        // Only a heartbeat newer than the loss recovers the reader.
        if (reader.LastHeartbeat is DateTimeOffset heartbeat && heartbeat > lost.LostAt)
        {
            _lost.Remove(reader.Key);
            // Watching resumes at once, so a reader that falls silent again is lost after another
            // LostAfter.
            _watchingSince[reader.Key] = now;
            instructions.Add(new WatchdogInstruction(WatchdogAction.Recover, reader.Key, lost.Name));
            return;
        }

        // LastAlarm starts at LostAt, so the first repeat comes AlarmEvery after the loss. Lost at
        // 0s, a pass at 3s does nothing and a pass at 5s alarms.
        if (now - lost.LastAlarm < AlarmEvery) return;
        // Advances even while silenced, so reconnects keep the same pace and alarms resume on it.
        lost.LastAlarm = now;

        if (!_silenced)
        {
            instructions.Add(new WatchdogInstruction(WatchdogAction.Alarm, reader.Key, lost.Name));
        }

        // Reconnects continue while the alarm is silenced.
        if (CanReconnect(lost))
        {
            instructions.Add(new WatchdogInstruction(WatchdogAction.Reconnect, reader.Key, lost.Name));
        }
    }

    /// <summary>
    /// Only a reader with its own link, over USB or the network, is reconnected; one
    /// that shares its link with another reader is left alone.
    /// </summary>
    private static bool CanReconnect(Lost lost) =>
        !lost.SharesLink && lost.Kind is TransportKind.Usb or TransportKind.Network;
}
