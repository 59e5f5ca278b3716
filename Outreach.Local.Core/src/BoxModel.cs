using System;

namespace Outreach.Local.Core;

/// <summary>
/// One classification of a reader's <c>model</c> string, so that every surface agrees about the same box.</summary>
public static class BoxModel
{
    /// <summary>Classifies a reader's model string. <see cref="BoxFamily.Unknown"/> is returned when the string
    /// is empty or matches no known family.</summary>
    public static BoxFamily FamilyOf(string? model)
    {
        // Whitespace-only names count as empty too and classify as Unknown.
        if (string.IsNullOrWhiteSpace(model))
            return BoxFamily.Unknown;
        // Case-insensitive, because the firmware's own spellings are not consistent.
        if (model.Contains("echo", StringComparison.OrdinalIgnoreCase)) return BoxFamily.Echo;
        // The "echo" test runs first and matches anywhere, so a name like "ultra-echo" is classed
        // as Echo, not Ultra.
        if (model.StartsWith("ultra", StringComparison.OrdinalIgnoreCase)) return BoxFamily.Ultra;
        if (model.StartsWith("joey", StringComparison.OrdinalIgnoreCase)) return BoxFamily.Joey;
        return BoxFamily.Unknown;
    }

    /// <summary>Whether this box family is UHF-only (Ultra and Echo).</summary>
    public static bool IsUhfOnly(BoxFamily family)
        => family is BoxFamily.Ultra or BoxFamily.Echo;
}
