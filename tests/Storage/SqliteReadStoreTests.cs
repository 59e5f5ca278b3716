using Microsoft.Data.Sqlite;
using Outreach.Local.Core.Export;
using Outreach.Local.Core.Storage;
using Outreach.Protocol.Local;
using Xunit;

namespace Outreach.Tests.Storage;

public sealed class SqliteReadStoreTests : IDisposable
{
    private readonly string _directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "store-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly SqliteReadStore _store;

    public SqliteReadStoreTests() => _store = new SqliteReadStore(Path.Combine(_directory, "outreach-local.db"));

    public void Dispose()
    {
        _store.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, true);
    }

    private static LocalChipRead Read(uint record, uint seconds, string chip = "ABC123", bool rewind = false) =>
        new() { RecordNo = record, Seconds = seconds, ChipCode = chip, IsRewind = rewind, LogId = record };

    private static readonly DateTimeOffset Arrived = new(2026, 12, 14, 10, 0, 0, TimeSpan.Zero);

    [Fact]
    public void A_stored_read_is_written_by_a_live_export()
    {
        _store.InsertChipRead("0A0B0C", Read(1, 1_000), Arrived);
        var path = Path.Combine(_directory, "live.txt");

        using var export = LiveExport.Start(_store, path, new ExportFilter(), new ExportTemplate("t", "{device},{chip}"), null, null, ChipCodeBase.Hex);

        Assert.Equal(1, export.Written);
        Assert.Equal(Arrived.ToUnixTimeMilliseconds(), export.Mark);
    }
}
