using System.Collections.Generic;

namespace Outreach.Local.Core.Ui;

/// <summary>
/// One thing an operator might need, and where they find it.
///
/// <para>
/// <see cref="Where"/> is the part earpiece use actually depends on. A topic that says what to click
/// but not where it is drops the operator exactly where a misheard word drops them: staring at a
/// screen while the announcement carries on. So every topic carries its location with it, and
/// <see cref="HelpAnnouncer"/> always speaks it, even on a confident match. The location lets them
/// act; the answer just backs it up.
/// </para>
/// </summary>
public sealed record HelpTopic(
    string Id,
    string Title,
    string Where,
    string Say,
    string Ask,
    IReadOnlyList<string> Phrases,
    IReadOnlyList<string> See)
{
}

/// <summary>
/// Score is the sum from HelpMatcher.Match: 3 per title word, 1 per Ask word, 5 per whole phrase.
/// It is always above zero, because topics scoring nothing are dropped.
/// </summary>
public sealed record HelpMatch(HelpTopic Topic, int Score)
{
}
