namespace Outreach.Local.Core.Push;

/// <summary>
/// Every engine other than SqlServer, including any added later, reports false.
/// </summary>
public static class ChipPushTargets
{
    // Direct chip push is SQL Server only.
    public static bool IsSupported(PushEngine engine) => engine == PushEngine.SqlServer;
}
