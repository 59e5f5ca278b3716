namespace Outreach.Local.Core.Field;

/// <summary>What pushing the bib desk to the cloud did.</summary>
/// <param name="Added">How many registrations the cloud took.</param>
/// <param name="Names">Who was added, for the team's log.</param>
/// <param name="WithoutChip">How many desk entries had no start list line to take a chip from.</param>
/// <param name="WithoutWave">How many desk entries could not be put in a wave.</param>
/// <param name="UnknownClass">Classes the manifest names with no wave, by name.</param>
/// <param name="Error">
/// Non-null means the push did not complete and nothing should be recorded as pushed.
/// </param>
/// <param name="NoBirthDate">Runners a roster zone could not be worked out for.</param>
public sealed record DeskPushResult(
    int Added,
    IReadOnlyList<string> Names,
    int WithoutChip,
    int WithoutWave,
    IReadOnlyList<string> UnknownClass,
    string? Error,
    IReadOnlyList<string>? NoBirthDate = null)
{
    /// <summary>
    /// Only Error decides failure; entries without a chip, without a wave or with an unknown class
    /// do not make a push fail.
    /// </summary>
    public bool Failed => Error is not null;
}
