namespace Outreach.Local.Core.Push;

/// <summary>
/// The database engines the pusher can write to.
/// </summary>
public enum PushEngine
{
    /// <summary>
    /// SqlServer is implicitly zero, so a default PushEngine selects it.
    /// </summary>
    SqlServer,
    MySql,
    PostgreSql
}
