namespace Outreach.Local.Core.Field;

using System.Net.Http.Json;
using System.Text.Json;
using Outreach.Local.Core.Push;

/// <summary>
/// The outcome of sending one wave's gun time up to the cloud: the wave, the time held
/// before and the time now, or the error.
/// </summary>
public sealed record GunPushResult(string? WaveName, DateTime? Was, DateTime? Now, string? Error)
{
    public bool Failed => Error is not null;

    /// <summary>
    /// This is true only with no error and both times present, when they differ by less than a
    /// second. For example, 09:00:00.4 against 09:00:01.2 is 0.8 s apart and counts as unchanged.
    /// </summary>
    public bool NoChange => Error is null && Was is not null && Now is not null && Math.Abs((Was.Value - Now.Value).TotalSeconds) < 1;
}

/// <summary>
/// The waves whose start times changed, or the error that stopped the read.
/// </summary>
public sealed record WaveStartsResult(IReadOnlyList<WaveStart> Changed, string? Error)
{
    /// <summary>
    /// Failure depends only on Error, whatever Changed holds.
    /// </summary>
    public bool Failed => Error is not null;
}

/// <summary>
/// One wave's start time: what it was before, and what it is now.
/// </summary>
public sealed record WaveStart(long WaveId, string Name, DateTime? Was, DateTime Now);
