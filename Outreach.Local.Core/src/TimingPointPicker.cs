using System;
using System.Collections.Generic;
using System.Linq;

namespace Outreach.Local.Core;

/// <summary>
/// Puts timing point names in the order they are offered: the common ones first, then the rest
/// alphabetically.
/// </summary>
public static class TimingPointPicker
{
    /// <summary>
    /// This list's order is the offered order, so Finish comes before Start.
    /// </summary>
    public static readonly IReadOnlyList<string> Common = ["Finish", "Start"];

    /// <summary>
    /// The known names, blanks dropped, trimmed and without duplicates ignoring case. Every common
    /// name is offered, in its known spelling if it is known.
    /// </summary>
    public static IReadOnlyList<string> InOfferedOrder(IEnumerable<string> known)
    {
        ArgumentNullException.ThrowIfNull(known);

        var rest = known
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var ordered = new List<string>();
        foreach (var common in Common)
        {
            // An existing spelling such as "FINISH" is used in place of the default and removed
            // from rest so it is not listed twice. A common name that is absent is still added.
            var hit = rest.FirstOrDefault(n => string.Equals(n, common, StringComparison.OrdinalIgnoreCase));
            ordered.Add(hit ?? common);
            if (hit != null)
                rest.Remove(hit);
        }

        // Example: "start", " ", "lap 2", "Lap 1" gives Finish, start, Lap 1, lap 2.
        ordered.AddRange(rest.Order(StringComparer.OrdinalIgnoreCase));
        return ordered;
    }
}
