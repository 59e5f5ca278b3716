using System.Data;
using System.Data.SqlClient;
using Outreach.Local.Core.Export;

namespace Outreach.Local.Core.Push;

/// <summary>
/// Pushes chip reads into SQL Server through the stored procedure the settings name, one call a
/// read, under the parameter names the settings give.
/// </summary>
public sealed class SqlChipPusher : IChipPushTarget
{
    /// <summary>The reader number sent with every read: a box reports one reader.</summary>
    private const int ReaderNo = 1;

    private readonly SqlPushSettings _settings;

    public SqlChipPusher(SqlPushSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings;
    }

    /// <inheritdoc/>
    public async Task<string?> TestAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var connection = new SqlConnection(_settings.ConnectionString());
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            return null;
        }
        catch (Exception ex) when (ex is SqlException or InvalidOperationException or ArgumentException)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Calls the procedure once for each read, in order, and awaits <paramref name="onPushed"/>
    /// after each call the server accepted. The first refusal stops the pass: the reads before it
    /// are counted and reported, the rest stay for the next pass.
    /// </summary>
    public async Task<PushResult> PushAsync(IEnumerable<ExportRead> reads, Func<ExportRead, Task>? onPushed = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reads);
        var pushed = 0;
        try
        {
            using var connection = new SqlConnection(_settings.ConnectionString());
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            foreach (var read in reads)
            {
                using var command = new SqlCommand(_settings.ProcedureName, connection) { CommandType = CommandType.StoredProcedure };
                command.Parameters.AddWithValue(SqlPushSettings.Parameter(_settings.LocationParameter, SqlPushSettings.DefaultLocationParameter), read.TimingPoint);
                command.Parameters.AddWithValue(SqlPushSettings.Parameter(_settings.ChipCodeParameter, SqlPushSettings.DefaultChipCodeParameter), read.ChipCode);
                command.Parameters.AddWithValue(SqlPushSettings.Parameter(_settings.ChipTimeParameter, SqlPushSettings.DefaultChipTimeParameter), read.ReadTime);
                command.Parameters.AddWithValue(SqlPushSettings.Parameter(_settings.ReaderTimeParameter, SqlPushSettings.DefaultReaderTimeParameter), read.RawReadTime);
                if (_settings.IncludeReaderAndAntenna)
                {
                    command.Parameters.AddWithValue(SqlPushSettings.Parameter(_settings.ReaderNoParameter, SqlPushSettings.DefaultReaderNoParameter), ReaderNo);
                    command.Parameters.AddWithValue(SqlPushSettings.Parameter(_settings.AntennaNoParameter, SqlPushSettings.DefaultAntennaNoParameter), read.Loop);
                }

                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                pushed++;
                if (onPushed is not null)
                {
                    await onPushed(read).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex) when (ex is SqlException or InvalidOperationException)
        {
            return new PushResult(pushed, true, ex.Message);
        }

        return new PushResult(pushed, false, null);
    }
}
