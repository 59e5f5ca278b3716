namespace Outreach.Local.Core.Push;

/// <summary>
/// Turns <see cref="SqlPushSettings"/> into a target. Only SQL Server is supported; any other
/// engine is rejected.
/// </summary>
public static class SqlPushTargets
{
    /// <summary>
    /// Throws ArgumentNullException on null. The pusher gets the settings as they are, because
    /// IsConfigured isn't checked here.
    /// </summary>
    public static IChipPushTarget For(SqlPushSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        return settings.Engine switch
        {
            PushEngine.SqlServer => new SqlChipPusher(settings),
            _ => throw new NotSupportedException($"Pushing to {settings.Engine} is not implemented yet. Only SQL Server is.")
        };
    }
}
