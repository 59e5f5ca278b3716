using System.Data.SqlClient;
using Outreach.Local.Core.Export;
using Outreach.Local.Core.Push;
using Xunit;

namespace Outreach.Tests.Push;

public sealed class SqlPushTests
{
    /// <summary>
    /// A fixed chip time with a millisecond part. The first test compares the stored ChipTime for
    /// exact equality with it, so a round trip that dropped the 230 ms would fail.
    /// </summary>
    private static readonly DateTime At = new(2026, 5, 1, 10, 0, 1, 230);

    /// <summary>
    /// The reads differ only by chip. The two-second ClockOffset is why the first test expects
    /// ReaderTime to come back as At minus two seconds.
    /// </summary>
    private static ExportRead Read(string chip) =>
        new("ABCDEF", "Finish", chip, At, DateTimeOffset.UtcNow, 7, 2, -60, false, ClockOffset: TimeSpan.FromSeconds(2));

    private static SqlPushSettings Settings(StandIn sql) =>
        new() { Server = sql.Address.Replace(':', ','), Database = "RTS", WindowsAuth = false, User = "sa", Password = "secret" };

    internal static List<object[]> Held(StandIn sql, string select)
    {
        using var connection = new SqlConnection(Settings(sql).ConnectionString());
        connection.Open();
        using var reader = new SqlCommand(select, connection).ExecuteReader();
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }

        return rows;
    }

    [Fact]
    public async Task Pushes_each_read_through_the_procedure_and_marks_it()
    {
        using var sql = new StandIn("SqlServer");
        var marked = new List<string>();

        // The callback runs once for each read the target reports as pushed, so marked records
        // which chips were marked and in what order.
        var result = await SqlPushTargets.For(Settings(sql)).PushAsync([Read("E1"), Read("E2")], r => { marked.Add(r.ChipCode); return Task.CompletedTask; });

        // Two reads pushed, no failure and no error text.
        Assert.Equal(new PushResult(2, false, null), result);
        Assert.Equal(["E1", "E2"], marked);
        var rows = Held(sql, "select Location, ChipCode, ChipTime, ReaderTime from ChipTime");
        // The rows come back in push order, each with the chip time unchanged and the reader time
        // shifted by the read's clock offset.
        Assert.Equal([["Finish", "E1", At, At.AddSeconds(-2)], ["Finish", "E2", At, At.AddSeconds(-2)]], rows);
    }

    [Fact]
    public async Task Test_gives_null_when_signed_in_and_the_refusal_otherwise()
    {
        using var sql = new StandIn("SqlServer");

        Assert.Null(await SqlPushTargets.For(Settings(sql)).TestAsync());
        // The with expression copies the settings and changes only the password. TestAsync then
        // returns the server's refusal text instead of null.
        Assert.Contains("Login failed for user 'sa'", await SqlPushTargets.For(Settings(sql) with { Password = "wrong" }).TestAsync());
    }

    [Fact]
    public async Task A_batch_cut_off_part_way_counts_and_marks_only_what_went()
    {
        // This is not under a using, because the callback stops the server itself.
        var sql = new StandIn("SqlServer");
        var marked = 0;

        var result = await new SqlChipPusher(Settings(sql)).PushAsync([Read("E1"), Read("E2"), Read("E3")], _ =>
        {
            // Trace: E1 is marked (1), then E2 is marked (2) and the server stops. Pushing E3 then
            // fails, so Pushed is 2, Failed is true and marked stays at 2.
            if (++marked == 2)
            {
                sql.Dispose();
            }

            return Task.CompletedTask;
        });

        Assert.Equal(2, result.Pushed);
        Assert.True(result.Failed);
        Assert.Equal(2, marked);
    }

    [Fact]
    public async Task Blank_parameter_names_fall_back_to_the_defaults()
    {
        using var sql = new StandIn("SqlServer", "--reader-antenna");
        // The chip parameter name is only whitespace and must fall back to its default, while the
        // antenna parameter name is given explicitly.
        var settings = Settings(sql) with { IncludeReaderAndAntenna = true, ChipCodeParameter = " ", AntennaNoParameter = "@AntennaNo" };

        var result = await new SqlChipPusher(settings).PushAsync([Read("E1")]);

        Assert.Null(result.Error);
        Assert.Equal([["E1", 1, 2]], Held(sql, "select ChipCode, ReaderNo, AntennaNo from ChipTime"));
    }

    [Fact]
    public void Windows_sign_in_keeps_the_user_out_of_the_string()
    {
        // WindowsAuth is left at its default, which must give integrated security. The user and
        // password set here must then be left out of the string.
        var text = new SqlPushSettings { Server = @"TIMING\SQLEXPRESS", Database = "RTS", User = "sa", Password = "pw" }.ConnectionString();

        var parsed = new SqlConnectionStringBuilder(text);
        Assert.True(parsed.IntegratedSecurity);
        Assert.Equal(string.Empty, parsed.UserID);
        Assert.Equal(string.Empty, parsed.Password);
        Assert.True(parsed.TrustServerCertificate);
    }

    [Fact]
    public void The_script_shown_picks_the_procedure_for_the_schema()
    {
        // Assert.Same checks that the very instance of each script is returned. The raceTec flag
        // picks the RaceTec script, and otherwise the first flag picks between the reader variant
        // and the plain one.
        Assert.Same(SqlPushScripts.CreateProcedureRaceTec, SqlPushScripts.ProcedureFor(false, raceTec: true));
        Assert.Same(SqlPushScripts.CreateProcedureWithReader, SqlPushScripts.ProcedureFor(true, false));
        Assert.Same(SqlPushScripts.CreateProcedure, SqlPushScripts.ProcedureFor(false, false));
    }
}
