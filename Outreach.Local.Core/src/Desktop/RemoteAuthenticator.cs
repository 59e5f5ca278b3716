using System.Data.SqlClient;

namespace Outreach.Local.Desktop;

/// <summary>A client of the Podium Lite Server, as its database names it.</summary>
public sealed record RemoteAccount(int ClientId, string ClientName);

/// <summary>Signs in to the Podium Lite Server against its database's own client list.</summary>
public static class RemoteAuthenticator
{
    /// <summary>The client the user and password belong to, or null when the server does not know them.</summary>
    public static async Task<RemoteAccount?> AuthenticateAsync(string connectionString, string user, string password)
    {
        using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync().ConfigureAwait(false);
        using var command = new SqlCommand(
            "SELECT ClientId, ClientName FROM Clients WHERE UserName = @user AND Password = @password", connection);
        command.Parameters.AddWithValue("@user", user);
        command.Parameters.AddWithValue("@password", password);
        using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        return await reader.ReadAsync().ConfigureAwait(false) ? new RemoteAccount(reader.GetInt32(0), reader.GetString(1)) : null;
    }
}
