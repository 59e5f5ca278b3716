/*
 * Defines the state snapshot sent with a help question: race-level fields and counts, plus one
 * entry per box with its timing point and its connection and reading flags. The later box fields
 * default to null and may be left out.
 */
namespace Outreach.Local.Core.Push;

public sealed record HelpBoxStatePayload(
    string Name,
    string TimingPoint,
    bool Connected,
    bool Reading,
    int? SecondsSinceRead,
    string? Transport = null,
    string? Address = null,
    string? BoxIpAddress = null,
    string? ReaderMode = null,
    int? SecondsSinceHeartbeat = null,
    string? LastMessage = null);

public sealed record HelpStatePayload(
    string App,
    string? RaceName,
    bool? GunSet,
    string? FinishPoint,
    IReadOnlyList<HelpBoxStatePayload> Boxes,
    int? Finishers,
    int? NoFinish,
    int? NoChip,
    int? Unmatched,
    long? Backlog);

public sealed record HelpRequestPayload(string Question, HelpStatePayload State);
