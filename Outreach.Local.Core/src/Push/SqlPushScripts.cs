namespace Outreach.Local.Core.Push;

/// <summary>The SQL behind the SQL Server push destination: the table, the
/// stored procedures the timing program calls, and the scripts that detect a
/// race-tec database and drop the procedure before it is re-created.</summary>
public static class SqlPushScripts
{
    /// <summary>Creates the <c>ChipTime</c> table: where a reading was seen, the
    /// chip code, two timestamps, and the optional reader and antenna numbers.</summary>
    public const string CreateTable = """
        CREATE TABLE [dbo].[ChipTime](
          [TimeId] [bigint] IDENTITY(1,1) NOT NULL,
          [Location] [varchar](50) NULL,
          [ChipCode] [varchar](50) NULL,
          [ChipTime] [datetime] NULL,
          [ReaderTime] [datetime] NULL,
          [ReaderNo] [int] NULL,
          [AntennaNo] [int] NULL
          CONSTRAINT [PK_ChipTime] PRIMARY KEY CLUSTERED ([TimeId] ASC))
        ON [PRIMARY]
        """;

    /// <summary>The push's stored procedure without reader and antenna: four
    /// parameters — see <see cref="ProcedureFor"/>.</summary>
    public const string CreateProcedure = """
        CREATE procedure [dbo].[spInsertTime] (@Location varchar(50), @ChipCode varchar(50),
        @ChipTime DateTime, @ReaderTime DateTime)
        as
        begin
          insert dbo.ChipTime (
            Location,
            ChipCode,
            ChipTime,
            ReaderTime)
          values (
            @Location,
            @ChipCode,
            @ChipTime,
            @ReaderTime)
        end
        """;

    /// <summary>The push's stored procedure with the reader and the antenna
    /// number as two more parameters, stored in the table's
    /// <c>ReaderNo</c> and <c>AntennaNo</c> columns.</summary>
    public const string CreateProcedureWithReader = """
        CREATE procedure [dbo].[spInsertTime] (@Location varchar(50), @ChipCode varchar(50),
        @ChipTime DateTime, @ReaderTime DateTime, @ReaderNo int, @AntennaNo int)
        as
        begin
          insert dbo.ChipTime (
            Location,
            ChipCode,
            ChipTime,
            ReaderTime,
            ReaderNo,
            AntennaNo)
          values (
            @Location,
            @ChipCode,
            @ChipTime,
            @ReaderTime,
            @ReaderNo,
            @AntennaNo)
        end
        """;

    /// <summary>The push's stored procedure for a race-tec database, writing
    /// the column names that schema uses (<c>TimingPoint</c>,
    /// <c>UHFReaderNo</c>). Selected when <see cref="DetectRaceTec"/> finds
    /// the schema.</summary>
    public const string CreateProcedureRaceTec = """
        CREATE procedure [dbo].[spInsertTime] (@Location varchar(50), @ChipCode varchar(50),
        @ChipTime DateTime, @ReaderTime DateTime, @ReaderNo int, @AntennaNo int)
        as
        begin
          insert dbo.ChipTime (
            TimingPoint,
            ChipCode,
            ChipTime,
            UHFReaderNo,
            AntennaNo)
          values (
            @Location,
            @ChipCode,
            @ChipTime,
            @ReaderNo,
            @AntennaNo)
        end
        """;

    /// <summary>Race-tec databases carry a <c>RaceEvent</c> table; a count
    /// above zero identifies one.</summary>
    public const string DetectRaceTec =
        "select count(*) from sysobjects where name = 'RaceEvent'";

    /// <summary>Dropping the push's stored procedure before it is re-created —
    /// <see cref="CreateProcedure"/>/ <see cref="CreateProcedureWithReader"/>/
    /// <see cref="CreateProcedureRaceTec"/> are different parameter shapes.</summary>
    public const string DropProcedure = """
        IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[spInsertTime]')
                   AND type in (N'P', N'PC'))
          DROP PROCEDURE [dbo].[spInsertTime]
        """;

    /// <summary>Which procedure to create: a race-tec schema overrides the
    /// reader-and-antenna flag.</summary>
    public static string ProcedureFor(bool includeReaderAndAntenna, bool raceTec)
    {
        // A race-tec schema is checked first, so its column names win even when the
        // reader-and-antenna flag is off, and the caller then has to bind all six parameters.
        if (raceTec)
        {
            // This form takes the same six parameters as the reader form, but @ReaderTime is only
            // accepted: the insert lists no column for it.
            return CreateProcedureRaceTec;
        }

        // Without race-tec, the flag alone picks four or six parameters. All three forms share the
        // name spInsertTime, so DropProcedure has to run before any of them is created, and later
        // calls must pass the parameter set of the form last created.
        return includeReaderAndAntenna ? CreateProcedureWithReader : CreateProcedure;
    }
}
