namespace Outreach.Protocol;

/// <summary>
/// Converts reader timestamps to local clock time.
///
/// A record's time is two fields: seconds counted from 1 January 1980 and a millisecond part.
/// </summary>
public static class OutreachTime
{
    /// <remarks>Local time, not UTC.</remarks>
    public static readonly DateTime Epoch = new(1980, 1, 1, 0, 0, 0, DateTimeKind.Unspecified);

    /// <summary>
    /// Milliseconds are added as given, so a value of 1000 or more carries into the next second.
    /// </summary>
    public static DateTime ToDateTime(uint seconds, ushort milliseconds)
        => Epoch.AddTicks(seconds * TimeSpan.TicksPerSecond + milliseconds * TimeSpan.TicksPerMillisecond);

    /// <summary>
    /// Whether the instant fits the reader's millisecond field. Being before 1980, or more
    /// than about 136 years after 1980, it can't.
    /// </summary>
    public static bool TryFromDateTime(DateTime value, out uint seconds, out ushort milliseconds)
    {
        seconds = 0;
        milliseconds = 0;

        // An instant before 1980 would need negative seconds, which a uint can't hold.
        if (value < Epoch)
            return false;

        // Rounds to the nearest millisecond, half away from zero, so 0.5 ms becomes 1 ms and all
        // 1000 ms carry into seconds below.
        var totalMilliseconds = (long)Math.Round((value - Epoch).Ticks / (double)TimeSpan.TicksPerMillisecond, MidpointRounding.AwayFromZero);
        var wholeSeconds = totalMilliseconds / 1000;

        // Seconds past uint.MaxValue (about 136 years after 1980) don't fit the field.
        if (wholeSeconds > uint.MaxValue)
            return false;

        seconds = (uint)wholeSeconds;
        milliseconds = (ushort)(totalMilliseconds % 1000);

        return true;
    }
}
