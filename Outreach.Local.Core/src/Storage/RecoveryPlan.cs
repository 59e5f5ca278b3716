/*
 * Bundles a seconds value, record gaps, and missing and reset totals in one record.
 */
using System.Collections.Generic;

namespace Outreach.Local.Core.Storage;

/// <summary>
/// Record equality compares Gaps by list reference, not element by element.
/// </summary>
public sealed record RecoveryPlan(
    uint FromSeconds,
    IReadOnlyList<RecordGap> Gaps,
    long MissingRecords,
    int CounterResets);
