namespace Outreach.Local.Core.Fleet;

/// <summary>
/// One reader's clock against the PC's. "Key" identifies the reader.
/// </summary>
public readonly record struct ClockState(string Key, string Name, int Slot, TimeSpan? Offset);

/// <summary>
/// Keeps what it has reported between calls, so one instance has to see the same set of readers on
/// every call.
/// </summary>
public sealed class ClockDriftDetector
{
    /// <summary>
    /// Keys reported as off that have not come back within tolerance since. Ordinal, so keys that
    /// differ only in case are distinct.
    /// </summary>
    private readonly HashSet<string> _said = new(StringComparer.Ordinal);

    /// <summary>How far off the PC a clock may be before it is reported.</summary>
    public static readonly TimeSpan DefaultTolerance = TimeSpan.FromSeconds(2);

    /// <summary>Offset beyond which a warning is due.</summary>
    public static readonly TimeSpan WarnBeyond = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The readers whose clock is off by more than the tolerance. Each is
    /// reported once, and again only after it has come back within tolerance.
    /// </summary>
    public IReadOnlyList<ClockState> Examine(IEnumerable<ClockState> readers, TimeSpan? tolerance = null)
    {
        ArgumentNullException.ThrowIfNull(readers);

        var tol = tolerance ?? DefaultTolerance;
        var beyond = new List<ClockState>();

        // Only the first state for a key counts in one pass.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var state in readers)
        {
            if (!seen.Add(state.Key)) continue;

            // A missing offset leaves the key reported and still seen. It is therefore neither
            // reported again nor forgotten.
            if (state.Offset is not TimeSpan offset)
            {
                continue; // no basis to judge, not evidence the clock is right
            }

            // Ahead and behind both count, and an offset equal to the tolerance does not. With 2s,
            // -3s is reported and 2s is not.
            if (offset.Duration() > tol)
            {
                if (_said.Add(state.Key)) beyond.Add(state);
            }
            else
            {
                _said.Remove(state.Key);
            }
        }

        // A reader that stops reporting is forgotten, so it is reported again
        // if it comes back still off.
        foreach (var gone in _said.Where(k => !seen.Contains(k)).ToList())
        {
            _said.Remove(gone);
        }

        return beyond;
    }
}
