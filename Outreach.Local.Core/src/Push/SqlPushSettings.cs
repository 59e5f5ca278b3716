namespace Outreach.Local.Core.Push;

/// <summary>
/// What a step needs in order to push chip times into SQL Server. It's a value object — the UI
/// builds one from the saved settings and hands it to <see cref="SqlPushTargets.For"/>, so the
/// steps themselves never touch configuration and can be exercised without one.
/// </summary>
public sealed record SqlPushSettings
{
    /// <summary>
    /// SqlPushTargets.For throws for every engine except SqlServer, so this must be SqlServer for a
    /// push to work.
    /// </summary>
    public PushEngine Engine { get; init; }

    /// <summary>The server instance, for example <c>SERVER\SQLEXPRESS</c> or a dotted IP address.</summary>
    public string Server { get; init; } = string.Empty;

    public string Database { get; init; } = string.Empty;

    /// <summary>
    /// True to sign in with the current Windows account (Integrated Security) — the account has
    /// to be configured on the SQL Server box too. False to use the SQL login in
    /// <see cref="User"/> and <see cref="Password"/>.
    /// </summary>
    public bool WindowsAuth { get; init; } = true;

    public string User { get; init; } = string.Empty;

    public string Password { get; init; } = string.Empty;

    /// <summary>Name of the stored procedure the times are inserted through.</summary>
    public string ProcedureName { get; init; } = "spInsertTime";

    /// <summary>Pass the reading's reader id and antenna along as well.</summary>
    public bool IncludeReaderAndAntenna { get; init; }

    /// <summary>
    /// True to send readings live as they arrive. False to push everything that's saved.
    /// </summary>
    public bool PushLive { get; init; }

    public const string DefaultLocationParameter = "Location";
    public const string DefaultChipCodeParameter = "ChipCode";
    public const string DefaultChipTimeParameter = "ChipTime";
    public const string DefaultReaderTimeParameter = "ReaderTime";
    public const string DefaultReaderNoParameter = "ReaderNo";
    public const string DefaultAntennaNoParameter = "AntennaNo";

    /// <summary>Blank means <c>Location</c>.</summary>
    public string LocationParameter { get; init; } = DefaultLocationParameter;

    /// <summary>Blank means <c>ChipCode</c>.</summary>
    public string ChipCodeParameter { get; init; } = DefaultChipCodeParameter;

    /// <summary>Blank means <c>ChipTime</c>.</summary>
    public string ChipTimeParameter { get; init; } = DefaultChipTimeParameter;

    /// <summary>Blank means <c>ReaderTime</c>.</summary>
    public string ReaderTimeParameter { get; init; } = DefaultReaderTimeParameter;

    /// <summary>Blank means <c>ReaderNo</c>.</summary>
    public string ReaderNoParameter { get; init; } = DefaultReaderNoParameter;

    /// <summary>Blank means <c>AntennaNo</c>.</summary>
    public string AntennaNoParameter { get; init; } = DefaultAntennaNoParameter;

    /// <summary>
    /// The parameter name a blank setting falls back to, with the leading <c>@</c> SQL wants and any
    /// the user typed themselves tolerated. Shared so the push and the preview speak the same names.
    /// </summary>
    public static string Parameter(string? given, string fallback)
        => "@" + (string.IsNullOrWhiteSpace(given) ? fallback : given.Trim().TrimStart('@'));

    /// <summary>
    /// Only server, database and procedure name are checked here. The login fields play no part in
    /// this.
    /// </summary>
    public bool IsConfigured
        => !string.IsNullOrWhiteSpace(Server)
           && !string.IsNullOrWhiteSpace(Database)
           && !string.IsNullOrWhiteSpace(ProcedureName);

    /// <summary>The connection string these settings produce.</summary>
    public string ConnectionString()
    {
        // ConnectTimeout is in seconds. The builder quotes values itself, so a semicolon in a
        // password stays inside that value.
        var builder = new System.Data.SqlClient.SqlConnectionStringBuilder
        {
            DataSource = Server,
            InitialCatalog = Database,
            IntegratedSecurity = WindowsAuth,
            TrustServerCertificate = true, // an internal server, usually without a trusted certificate
            ApplicationName = "Outreach Local",
            ConnectTimeout = 15
        };

        // With Windows auth on, User and Password stay out of the string even when they are filled
        // in.
        if (!WindowsAuth)
        {
            builder.UserID = User;
            builder.Password = Password;
        }

        return builder.ConnectionString;
    }
}
