/*
 * Declares the rewind options, each with a fixed number.
 */
namespace Outreach.Local.App;

/// <summary>
/// No member has value 1, and default(RewindChoice) is None.
/// </summary>
public enum RewindChoice { None = 0, FetchEverything = 2, TimeWindow = 3 }
