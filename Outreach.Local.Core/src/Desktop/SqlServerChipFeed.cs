/*
 * Reads one client's remote reads and device list from the server's SQL Server database, and
 * renames a device. Each call opens its own connection through OpenAsync and builds its command
 * with Command, which binds @client to the client id. It disposes both when done. QueryAsync maps
 * each result row through a delegate into a list. A caller pages through reads by passing the
 * highest ReadId it holds to FetchAsync, and GetLatestKeyAsync gives the current highest id to
 * start after.
 */
using System.Data.SqlClient;
using Outreach.Local.Core.Remote;

namespace Outreach.Local.Desktop;

/// <summary>
/// The 4G boxes' reads as the Podium Lite Server keeps them: its SQL Server database, read for one
/// client, following the reads by their id.
/// </summary>
public sealed class SqlServerChipFeed : IRemoteChipFeed
{
    private readonly string _connectionString;
    private readonly int _clientId;

    public SqlServerChipFeed(string connectionString, int clientId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        _connectionString = connectionString;
        _clientId = clientId;
    }

    public string Source
    {
        get
        {
            // Parsed on every read. For example, Data Source=host;Initial Catalog=Races gives
            // sql:host/Races.
            var builder = new SqlConnectionStringBuilder(_connectionString);
            return "sql:" + builder.DataSource + "/" + builder.InitialCatalog;
        }
    }

    /// <summary>
    /// Returns at most maxRows reads with ReadId above afterKey, lowest first, so the last row's
    /// ReadId is the next afterKey. The LEFT JOIN keeps reads from a box missing from
    /// RemoteDevices, with a null name.
    /// </summary>
    public Task<IReadOnlyList<RemoteChipRow>> FetchAsync(long afterKey, int maxRows, CancellationToken cancellationToken)
        => QueryAsync("""
            SELECT TOP (@max) r.ReadId, r.DeviceMac, r.ChipCode, r.ReadClock, r.SourceFile, d.DeviceName, r.ReaderNo, r.AntennaNo
            FROM RemoteReads r LEFT JOIN RemoteDevices d ON d.ClientId = r.ClientId AND d.DeviceMac = r.DeviceMac
            WHERE r.ClientId = @client AND r.ReadId > @after ORDER BY r.ReadId
            """,
            r => new RemoteChipRow(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetDateTime(3),
                r.IsDBNull(4) ? null : r.GetString(4), r.IsDBNull(5) ? null : r.GetString(5), r.GetInt32(6), r.GetInt32(7)),
            cancellationToken, ("@max", maxRows), ("@after", afterKey));

    /// <summary>
    /// LastSeenUtc becomes an age against this machine's UtcNow as each row is read. A box last
    /// seen at 10:00:00, read at 10:02:30, gives 2 minutes 30 seconds.
    /// </summary>
    public Task<IReadOnlyList<RemoteDeviceInfo>> ListDevicesAsync(CancellationToken cancellationToken)
        => QueryAsync(
            "SELECT DeviceMac, DeviceName, LastSeenUtc, BatteryLevel, IpAddress FROM RemoteDevices WHERE ClientId = @client",
            r => new RemoteDeviceInfo(r.GetString(0), r.IsDBNull(1) ? null : r.GetString(1),
                r.IsDBNull(2) ? null : DateTime.UtcNow - r.GetDateTime(2),
                r.IsDBNull(3) ? null : r.GetInt32(3), r.IsDBNull(4) ? null : r.GetString(4)),
            cancellationToken);

    public async Task<long> GetLatestKeyAsync(CancellationToken cancellationToken)
    {
        // MAX over no rows is NULL, which reads as key 0.
        var latest = await QueryAsync("SELECT MAX(ReadId) FROM RemoteReads WHERE ClientId = @client",
            r => r.IsDBNull(0) ? 0 : r.GetInt64(0), cancellationToken).ConfigureAwait(false);
        // MAX always yields exactly one row, so FirstOrDefault returns that row's value.
        return latest.FirstOrDefault();
    }

    public async Task SetDeviceNameAsync(string deviceMac, string deviceName, CancellationToken cancellationToken)
    {
        using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        using var command = Command(connection,
            "UPDATE RemoteDevices SET DeviceName = @name WHERE ClientId = @client AND DeviceMac = @mac",
            ("@name", deviceName), ("@mac", deviceMac));
        // No row updated means this client has no box with that MAC.
        if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) == 0)
            throw new InvalidOperationException($"The server has no box {deviceMac} to rename.");
    }

    /// <summary>
    /// The reader, command and connection are disposed when the method returns, after every row is
    /// copied out, so read must not keep the SqlDataReader.
    /// </summary>
    private async Task<IReadOnlyList<T>> QueryAsync<T>(
        string sql, Func<SqlDataReader, T> read, CancellationToken cancellationToken, params (string Name, object Value)[] parameters)
    {
        using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        using var command = Command(connection, sql, parameters);
        using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var rows = new List<T>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            rows.Add(read(reader));
        return rows;
    }

    private async Task<SqlConnection> OpenAsync(CancellationToken cancellationToken)
    {
        // The caller owns the returned open connection and must dispose it.
        var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        return connection;
    }

    // Every statement is for this client only.
    private SqlCommand Command(SqlConnection connection, string sql, params (string Name, object Value)[] parameters)
    {
        var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@client", _clientId);
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        return command;
    }
}
