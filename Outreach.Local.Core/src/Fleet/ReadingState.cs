namespace Outreach.Local.Core.Fleet;

/// <summary>
/// What a reader said about whether a runner is looking. The name describes the
/// reading, not a decision, so it does not say "no".
/// </summary>
/// <param name="Key">
/// Whatever is on the runner's other chip. Two chips of different shapes can bear
/// the same code, so the caller keys by shape and code, not by code alone.
/// </param>
public readonly record struct ReadingState(string Key, string Name, bool? Reading);

/// <summary>
/// Remembers the state each runner was last seen in and reports the ones that just
/// stopped. It is a change detector and it holds no opinion about what counts as
/// finished.
/// </summary>
public sealed class ReadingStopDetector
{
    private readonly Dictionary<string, bool> _lastKnown = new(StringComparer.Ordinal);

    /// <summary>
    /// Compares one pass over the readers with the one before it and returns the
    /// runners whose reading went down, each once and in a stable order.
    /// </summary>
    public IReadOnlyList<ReadingState> Examine(IEnumerable<ReadingState> readers)
    {
        ArgumentNullException.ThrowIfNull(readers);

        var stoppedReading = new List<ReadingState>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (ReadingState reader in readers)
        {
            // Only the first entry for a key in a pass counts; later duplicates are skipped, so a
            // runner is reported at most once per pass.
            if (!seen.Add(reader.Key))
            {
                continue;
            }
            // A reader with no reading keeps its earlier state and, being in the pass, is not
            // forgotten.
            if (reader.Reading is not { } isReading)
            {
                continue;
            }
            // Only a change from reading to not reading is reported; a first sighting never is.
            if (_lastKnown.TryGetValue(reader.Key, out bool wasReading) && wasReading && !isReading)
            {
                stoppedReading.Add(reader);
            }
            _lastKnown[reader.Key] = isReading;
        }

        // A reader missing from this pass is forgotten, so when it comes back it
        // starts afresh rather than from a state it was last seen in long ago.
        foreach (string key in _lastKnown.Keys.Where(k => !seen.Contains(k)).ToList())
        {
            _lastKnown.Remove(key);
        }

        return stoppedReading;
    }
}
