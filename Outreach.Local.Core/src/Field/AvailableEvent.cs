namespace Outreach.Local.Core.Field;

/// <summary>One event as the server lists it under <c>api/events</c>, to choose one to pull.</summary>
/// <param name="StartsLocal">The event's start as the server wrote it, local time; null when it sent none.</param>
public sealed record AvailableEvent(long Id, string Name, string? Venue, string? StartsLocal);
