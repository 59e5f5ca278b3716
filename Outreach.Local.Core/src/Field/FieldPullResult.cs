namespace Outreach.Local.Core.Field;

/// <summary>What one pull of the field left held here, or why it failed.</summary>
/// <param name="Error">Non-null means the pull failed and what was held is untouched.</param>
public sealed record FieldPullResult(int Entrants, int WithChip, int WithNumber, int Races, int Waves, string? Error);
