// A plain stand-in for SQL Server. A real SQL Server cannot run here, so this speaks just enough
// TDS 7.4 for Mono's System.Data.SqlClient: pre-login (no encryption), login checking the user and
// password it was started with, a call to the stored procedure it holds (spInsertTime, storing each
// row in its ChipTime table) and a SELECT returning the rows it holds, and the statements of the
// legacy 4G feed (SqlServerChipFeed, RemoteAuthenticator) over its Clients, RemoteDevices and
// RemoteReads tables, loaded from --data (legacy-data.json holds a sample). It keeps rows in memory
// and prints each row it stores or changes. Loopback only.
//
//   dotnet run --project stubs/SqlServer -- [--port 14330] [--user sa] [--password secret] [--reader-antenna] [--data legacy-data.json]
//
// --port 0 picks a free port; the first line printed is "listening on 127.0.0.1:<port>".
// --reader-antenna holds the six-parameter spInsertTime (with @ReaderNo and @AntennaNo).
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

var port = 14330;
string user = "sa", password = "secret";
var readerAntenna = false;
string? data = null;
for (var i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[++i]); break;
        case "--user": user = args[++i]; break;
        case "--password": password = args[++i]; break;
        case "--reader-antenna": readerAntenna = true; break;
        case "--data": data = args[++i]; break;
    }
}

var db = new Database(readerAntenna);
if (data is not null) db.Load(File.ReadAllText(data));
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"listening on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => new Session(client, db, user, password).RunAsync());
}

/// <summary>The rows held: tables by name, and the procedure that inserts into ChipTime.</summary>
sealed class Database
{
    public readonly Dictionary<string, Table> Tables = new(StringComparer.OrdinalIgnoreCase);
    public readonly string ProcedureName = "spInsertTime";
    public readonly string[] ProcedureParameters;

    public Database(bool readerAntenna)
    {
        Tables["ChipTime"] = new Table("ChipTime",
            [("TimeId", typeof(long)), ("Location", typeof(string)), ("ChipCode", typeof(string)), ("ChipTime", typeof(DateTime)),
             ("ReaderTime", typeof(DateTime)), ("ReaderNo", typeof(int)), ("AntennaNo", typeof(int))]);
        Tables["Clients"] = new Table("Clients",
            [("ClientId", typeof(int)), ("ClientName", typeof(string)), ("UserName", typeof(string)), ("Password", typeof(string))]);
        Tables["RemoteDevices"] = new Table("RemoteDevices",
            [("ClientId", typeof(int)), ("DeviceMac", typeof(string)), ("DeviceName", typeof(string)), ("LastSeenUtc", typeof(DateTime)),
             ("BatteryLevel", typeof(int)), ("IpAddress", typeof(string))]);
        Tables["RemoteReads"] = new Table("RemoteReads",
            [("ReadId", typeof(long)), ("ClientId", typeof(int)), ("DeviceMac", typeof(string)), ("ChipCode", typeof(string)),
             ("ReadClock", typeof(DateTime)), ("SourceFile", typeof(string)), ("ReaderNo", typeof(int)), ("AntennaNo", typeof(int))]);
        ProcedureParameters = readerAntenna
            ? ["Location", "ChipCode", "ChipTime", "ReaderTime", "ReaderNo", "AntennaNo"]
            : ["Location", "ChipCode", "ChipTime", "ReaderTime"];
    }

    /// <summary>Runs spInsertTime as SQL Server would: unknown, extra and missing parameters are errors.</summary>
    public SqlError? Call(string procedure, List<(string Name, object? Value)> given)
    {
        // The schema part of the name is dropped, so spInsertTime is found under any schema
        // prefix, whereas SQL Server looks the procedure up in the schema that is named.
        var name = procedure.Split('.').Last().Trim('[', ']');
        if (!name.Equals(ProcedureName, StringComparison.OrdinalIgnoreCase))
            return new SqlError(2812, $"Could not find stored procedure '{procedure}'.");
        if (given.Count > ProcedureParameters.Length)
            return new SqlError(8144, $"Procedure or function {ProcedureName} has too many arguments specified.");
        var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (pname, value) in given)
        {
            var bare = pname.TrimStart('@');
            if (!ProcedureParameters.Contains(bare, StringComparer.OrdinalIgnoreCase))
                return new SqlError(8145, $"{pname} is not a parameter for procedure {ProcedureName}.");
            values[bare] = value;
        }

        var missing = ProcedureParameters.FirstOrDefault(p => !values.ContainsKey(p));
        if (missing is not null)
            return new SqlError(201, $"Procedure or function '{ProcedureName}' expects parameter '@{missing}', which was not supplied.");

        var table = Tables["ChipTime"];
        lock (table)
        {
            var row = table.Columns.Select(c => c.Name == "TimeId" ? table.Rows.Count + 1L
                : values.TryGetValue(c.Name, out var v) ? Convert(v, c.Type) : null).ToArray();
            table.Rows.Add(row);
            Console.WriteLine("stored ChipTime row: " + string.Join(", ", table.Columns.Select((c, i) => $"{c.Name}={(row[i] is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss.fff") : row[i])}")));
        }

        return null;
    }

    private static object? Convert(object? value, Type type) => value is null ? null
        : type == typeof(string) ? (value is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss.fff") : value.ToString()![..Math.Min(50, value.ToString()!.Length)])
        : type == typeof(int) ? System.Convert.ToInt32(value)
        : type == typeof(long) ? System.Convert.ToInt64(value)
        : type == typeof(DateTime) ? (value is DateTime ? value : DateTime.Parse(value.ToString()!, System.Globalization.CultureInfo.InvariantCulture))
        : value;

    /// <summary>Fills tables from JSON: an object of table names, each an array of rows keyed by column.</summary>
    public void Load(string json)
    {
        foreach (var table in JsonDocument.Parse(json).RootElement.EnumerateObject())
        {
            var held = Tables[table.Name];
            foreach (var row in table.Value.EnumerateArray())
                held.Rows.Add(held.Columns.Select(c => row.TryGetProperty(c.Name, out var v) && v.ValueKind != JsonValueKind.Null ? Convert(v.ToString(), c.Type) : null).ToArray());
        }
    }

    /// <summary>
    /// Statements sent as text, with their parameters: a SELECT of columns (or *) from a held table,
    /// and the legacy 4G feed's statements (SqlServerChipFeed, RemoteAuthenticator), each worked out
    /// from the rows held.
    /// </summary>
    public Result Execute(string sql, IReadOnlyDictionary<string, object?> p)
    {
        // Statements are matched only by their leading text once whitespace is collapsed, so
        // anything after a known prefix (the join condition, WHERE, ORDER BY) is never read and
        // the filters coded below take its place, whereas SQL Server parses and runs the whole
        // statement.
        var text = Regex.Replace(sql, @"\s+", " ").Trim();
        object? P(string name) => p.TryGetValue(name, out var v) ? v : null;
        // Values match when their string forms are ordinally equal, so case and trailing spaces
        // count, whereas SQL Server under a case-insensitive collation, such as its default one,
        // treats 'Timer' and 'timer' as equal.
        bool Is(object?[] row, Table t, string column, object? value) => Equals(row[t.Index(column)]?.ToString(), value?.ToString());
        var clients = Tables["Clients"];
        var devices = Tables["RemoteDevices"];
        var reads = Tables["RemoteReads"];
        lock (this)
        {
            if (text.StartsWith("SELECT ClientId, ClientName FROM Clients WHERE UserName = @user AND Password = @password", StringComparison.OrdinalIgnoreCase))
                return clients.Select(["ClientId", "ClientName"], r => Is(r, clients, "UserName", P("@user")) && Is(r, clients, "Password", P("@password")));
            if (text.StartsWith("SELECT DeviceMac, DeviceName, LastSeenUtc, BatteryLevel, IpAddress FROM RemoteDevices WHERE ClientId = @client", StringComparison.OrdinalIgnoreCase))
                return devices.Select(["DeviceMac", "DeviceName", "LastSeenUtc", "BatteryLevel", "IpAddress"], r => Is(r, devices, "ClientId", P("@client")));
            if (text.StartsWith("SELECT MAX(ReadId) FROM RemoteReads WHERE ClientId = @client", StringComparison.OrdinalIgnoreCase))
            {
                var ids = reads.Rows.Where(r => Is(r, reads, "ClientId", P("@client"))).Select(r => (long)r[0]!).ToList();
                return new Result([("", typeof(long))], [[ids.Count == 0 ? null : ids.Max()]], null);
            }

            if (text.StartsWith("SELECT TOP (@max) r.ReadId, r.DeviceMac, r.ChipCode, r.ReadClock, r.SourceFile, d.DeviceName, r.ReaderNo, r.AntennaNo FROM RemoteReads r LEFT JOIN RemoteDevices d", StringComparison.OrdinalIgnoreCase))
            {
                var found = reads.Select(["ReadId", "DeviceMac", "ChipCode", "ReadClock", "SourceFile", "ReaderNo", "AntennaNo"],
                    r => Is(r, reads, "ClientId", P("@client")) && (long)r[0]! > System.Convert.ToInt64(P("@after")));
                var rows = found.Rows!.OrderBy(r => (long)r[0]!).Take(System.Convert.ToInt32(P("@max")))
                    .Select(r => (object?[])[.. r[..5], devices.Rows.FirstOrDefault(d => Is(d, devices, "ClientId", P("@client")) && Is(d, devices, "DeviceMac", r[1]))?[2], .. r[5..]])
                    .ToList();
                var columns = found.Columns!.ToList();
                columns.Insert(5, ("DeviceName", typeof(string)));
                return new Result([.. columns], rows, null);
            }

            if (text.StartsWith("UPDATE RemoteDevices SET DeviceName = @name WHERE ClientId = @client AND DeviceMac = @mac", StringComparison.OrdinalIgnoreCase))
            {
                var changed = devices.Rows.Where(r => Is(r, devices, "ClientId", P("@client")) && Is(r, devices, "DeviceMac", P("@mac"))).ToList();
                foreach (var row in changed)
                {
                    row[devices.Index("DeviceName")] = P("@name");
                    Console.WriteLine($"renamed box {P("@mac")} of client {P("@client")} to '{P("@name")}'");
                }

                return new Result(null, null, null, changed.Count);
            }
        }

        // A bare SELECT is understood only when nothing but an optional semicolon follows the
        // table name, so it always returns every held row, whereas SQL Server would accept a WHERE
        // or ORDER BY here.
        var select = Regex.Match(sql.Trim(), @"^select\s+(?<cols>.+?)\s+from\s+(\[?dbo\]?\.)?\[?(?<table>\w+)\]?\s*;?$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (select.Success && Tables.TryGetValue(select.Groups["table"].Value, out var table))
        {
            var wanted = select.Groups["cols"].Value.Trim() == "*"
                ? table.Columns.Select(c => c.Name).ToArray()
                : select.Groups["cols"].Value.Split(',').Select(c => c.Trim().Trim('[', ']')).ToArray();
            var index = wanted.Select(w => Array.FindIndex(table.Columns, c => c.Name.Equals(w, StringComparison.OrdinalIgnoreCase))).ToArray();
            if (index.Contains(-1))
                return new Result(null, null, new SqlError(207, $"Invalid column name '{wanted[Array.IndexOf(index, -1)]}'."));
            lock (table)
            {
                return new Result(index.Select(i => table.Columns[i]).ToArray(),
                    table.Rows.Select(r => index.Select(i => r[i]).ToArray()).ToList(), null);
            }
        }

        // Any other statement is not run and gets error 102 with this stub's own message, whereas
        // SQL Server uses 102 for "Incorrect syntax near" and would run any valid T-SQL.
        return new Result(null, null, new SqlError(102, "The SQL Server stand-in does not know this statement: " + sql));
    }
}

sealed record Table(string Name, (string Name, Type Type)[] Columns)
{
    public readonly List<object?[]> Rows = [];

    public int Index(string column) => Array.FindIndex(Columns, c => c.Name.Equals(column, StringComparison.OrdinalIgnoreCase));

    /// <summary>The named columns of the rows that match.</summary>
    public Result Select(string[] columns, Func<object?[], bool> match)
    {
        var index = columns.Select(Index).ToArray();
        return new Result(index.Select(i => Columns[i]).ToArray(), Rows.Where(match).Select(r => index.Select(i => r[i]).ToArray()).ToList(), null);
    }
}

sealed record SqlError(int Number, string Message, byte Class = 16);

sealed record Result((string Name, Type Type)[]? Columns, List<object?[]>? Rows, SqlError? Error, int Affected = 0);

/// <summary>One client connection: TDS messages in, token streams out.</summary>
sealed class Session(TcpClient client, Database db, string user, string password)
{
    private readonly NetworkStream _stream = client.GetStream();

    public async Task RunAsync()
    {
        using var _ = client;
        try
        {
            while (true)
            {
                var (type, message) = await ReadMessageAsync();
                switch (type)
                {
                    case 0x12: await SendAsync(PreLogin()); break;
                    case 0x10:
                        var ok = Login(message, out var reply);
                        await SendAsync(reply);
                        if (!ok) return;
                        break;
                    case 0x03: await SendAsync(Rpc(message)); break;
                    case 0x01: await SendAsync(Batch(message)); break;
                    case 0x06: await SendAsync(Done(0xFD, 0x0020, 0, 0)); break;
                    default: return;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or EndOfStreamException or SocketException) { }
    }

    private async Task<(byte Type, byte[] Message)> ReadMessageAsync()
    {
        var message = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            await _stream.ReadExactlyAsync(header);
            var length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
            var body = new byte[length - 8];
            await _stream.ReadExactlyAsync(body);
            message.Write(body);
            if ((header[1] & 0x01) != 0) return (header[0], message.ToArray());
        }
    }

    /// <summary>Sends one reply message (type 4), split into packets of at most 4096 bytes.</summary>
    private async Task SendAsync(byte[] payload)
    {
        const int max = 4096 - 8;
        byte id = 1;
        for (var offset = 0; offset == 0 || offset < payload.Length; offset += max)
        {
            var size = Math.Min(max, payload.Length - offset);
            var packet = new byte[size + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(offset + size >= payload.Length ? 1 : 0);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            packet[6] = id++;
            payload.AsSpan(offset, size).CopyTo(packet.AsSpan(8));
            await _stream.WriteAsync(packet);
        }
    }

    /// <summary>Version, no encryption, instance accepted, no MARS.</summary>
    private static byte[] PreLogin()
    {
        // Pre-login answers that encryption is not supported, so the whole session, login
        // included, runs over plain TCP with no TLS handshake, whereas SQL Server encrypts at
        // least the login unless the client cannot.
        byte[][] options = [[11, 0, 0x0B, 0xB8, 0, 0], [2], [0], [], [0]];
        var reply = new List<byte>();
        var offset = options.Length * 5 + 1;
        for (var i = 0; i < options.Length; i++)
        {
            reply.AddRange([(byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length]);
            offset += options[i].Length;
        }

        reply.Add(0xFF);
        foreach (var option in options) reply.AddRange(option);
        return [.. reply];
    }

    /// <summary>Checks the LOGIN7 record's user and password against the ones this was started with.</summary>
    private bool Login(byte[] login, out byte[] reply)
    {
        string Field(int at) => Encoding.Unicode.GetString(login, BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(at)),
            BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(at + 2)) * 2);
        var given = Field(40);
        var passwordBytes = login.AsSpan(BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(44)),
            BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(46)) * 2).ToArray();
        for (var i = 0; i < passwordBytes.Length; i++)
        {
            var b = passwordBytes[i] ^ 0xA5;
            passwordBytes[i] = (byte)(((b & 0x0F) << 4) | (b >> 4));
        }

        var database = Field(68);
        var tokens = new Tokens();
        if (given != user || Encoding.Unicode.GetString(passwordBytes) != password)
        {
            Console.WriteLine($"refused the sign-in for '{given}'");
            tokens.Error(new SqlError(18456, $"Login failed for user '{given}'.", 14));
            tokens.Raw(Done(0xFD, 0x0002, 0, 0));
            reply = tokens.ToArray();
            return false;
        }

        // Any database name in the login is accepted and echoed back, with master used for an
        // empty one, whereas SQL Server refuses a database it does not have with error 4060.
        tokens.EnvChange(1, Encoding.Unicode.GetBytes(database.Length == 0 ? "master" : database), true);
        tokens.EnvChange(7, [0x09, 0x04, 0xD0, 0x00, 0x34], false);
        // The packet size is always set to 4096, whatever size the client asked for, and SendAsync
        // splits replies to fit it, whereas SQL Server grants the client's requested size within
        // its limits.
        tokens.EnvChange(4, Encoding.Unicode.GetBytes("4096"), true);
        var ack = new List<byte> { 1, 0x74, 0, 0, 4 };
        var name = "SQL Server stand-in";
        ack.Add((byte)name.Length);
        ack.AddRange(Encoding.Unicode.GetBytes(name));
        ack.AddRange([11, 0, 0x0B, 0xB8]);
        tokens.Token(0xAD, [.. ack]);
        tokens.Raw(Done(0xFD, 0, 0, 0));
        reply = tokens.ToArray();
        return true;
    }

    /// <summary>A stored procedure call: the name (or id), then its parameters.</summary>
    private byte[] Rpc(byte[] message)
    {
        var r = new Reader(message, (int)BinaryPrimitives.ReadUInt32LittleEndian(message));
        var nameLength = r.UShort();
        var procedure = nameLength == 0xFFFF ? "#" + r.UShort() : r.Unicode(nameLength);
        r.UShort();
        var parameters = new List<(string, object?)>();
        while (!r.End)
        {
            var pname = r.Unicode(r.Byte());
            r.Byte();
            parameters.Add((pname, r.TypedValue()));
        }

        var tokens = new Tokens();
        // Of the numbered system procedures only id 10, sp_executesql, is run. Any other id, such
        // as sp_prepexec's, reaches Call as "#11" or similar and fails with error 2812, where SQL
        // Server would run it.
        if (procedure is "#10" || procedure.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            // sp_executesql: the statement, its parameter declarations, then the parameters.
            var result = db.Execute((string)parameters[0].Item2!, parameters.Skip(2).ToDictionary(p => p.Item1, p => p.Item2, StringComparer.OrdinalIgnoreCase));
            tokens.Result(result, 0xFF);
            tokens.Token(0x79, [0, 0, 0, 0], withLength: false);
            tokens.Raw(Done(0xFE, (ushort)(result.Error is null ? 0 : 2), 0xE0, 0));
            return tokens.ToArray();
        }

        var error = db.Call(procedure, parameters);
        if (error is not null)
        {
            tokens.Error(error);
            tokens.Raw(Done(0xFE, 0x0002, 0xE0, 0));
        }
        else
        {
            tokens.Raw(Done(0xFF, 0x0011, 0xC3, 1));
            tokens.Token(0x79, [0, 0, 0, 0], withLength: false);
            tokens.Raw(Done(0xFE, 0x0000, 0xE0, 0));
        }

        return tokens.ToArray();
    }

    /// <summary>A plain-text statement.</summary>
    private byte[] Batch(byte[] message)
    {
        var headers = (int)BinaryPrimitives.ReadUInt32LittleEndian(message);
        var sql = Encoding.Unicode.GetString(message, headers, message.Length - headers);
        var tokens = new Tokens();
        tokens.Result(db.Execute(sql, new Dictionary<string, object?>()), 0xFD);
        return tokens.ToArray();
    }

    public static byte[] Done(byte token, ushort status, ushort command, long rows)
    {
        var done = new byte[13];
        done[0] = token;
        BinaryPrimitives.WriteUInt16LittleEndian(done.AsSpan(1), status);
        BinaryPrimitives.WriteUInt16LittleEndian(done.AsSpan(3), command);
        BinaryPrimitives.WriteInt64LittleEndian(done.AsSpan(5), rows);
        return done;
    }
}

/// <summary>Reads RPC parameter values of the types SqlClient sends.</summary>
sealed class Reader(byte[] data, int position)
{
    private int _at = position;
    public bool End => _at >= data.Length;
    public byte Byte() => data[_at++];
    public ushort UShort() { var v = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(_at)); _at += 2; return v; }
    public string Unicode(int chars) { var s = Encoding.Unicode.GetString(data, _at, chars * 2); _at += chars * 2; return s; }
    private ReadOnlySpan<byte> Take(int n) { var s = data.AsSpan(_at, n); _at += n; return s; }

    public object? TypedValue()
    {
        var type = Byte();
        switch (type)
        {
            case 0x26: // INTN
            {
                Byte();
                var n = Byte();
                return n switch { 0 => null, 1 => Take(1)[0], 2 => BinaryPrimitives.ReadInt16LittleEndian(Take(2)), 4 => BinaryPrimitives.ReadInt32LittleEndian(Take(4)), _ => BinaryPrimitives.ReadInt64LittleEndian(Take(8)) };
            }
            case 0x68: // BITN
                Byte();
                return Byte() == 0 ? null : Take(1)[0] != 0;
            case 0x6F: // DATETIMN
            {
                Byte();
                var n = Byte();
                if (n == 0) return null;
                if (n == 4) return new DateTime(1900, 1, 1).AddDays(BinaryPrimitives.ReadUInt16LittleEndian(Take(2))).AddMinutes(BinaryPrimitives.ReadUInt16LittleEndian(Take(2)));
                var days = BinaryPrimitives.ReadInt32LittleEndian(Take(4));
                var ticks = BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
                return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(Math.Round(ticks * 10 / 3.0));
            }
            case 0xE7 or 0xA7 or 0xEF or 0xAF: // NVARCHAR, VARCHAR, NCHAR, CHAR
            {
                var max = UShort();
                Take(5);
                var unicode = type is 0xE7 or 0xEF;
                if (max == 0xFFFF) return Plp(unicode);
                var n = UShort();
                return n == 0xFFFF ? null : (unicode ? Encoding.Unicode : Encoding.Latin1).GetString(Take(n));
            }
            default:
                // A parameter of any other type throws, which RunAsync catches, ending the
                // connection without an error token being sent, whereas SQL Server accepts every
                // TDS parameter type.
                throw new IOException($"The SQL Server stand-in does not read parameters of TDS type 0x{type:X2}.");
        }
    }

    private string? Plp(bool unicode)
    {
        var total = BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
        if (total == ulong.MaxValue) return null;
        var bytes = new List<byte>();
        for (int n; (n = (int)BinaryPrimitives.ReadUInt32LittleEndian(Take(4))) != 0;) bytes.AddRange(Take(n).ToArray());
        return (unicode ? Encoding.Unicode : Encoding.Latin1).GetString([.. bytes]);
    }
}

/// <summary>Builds a reply's token stream.</summary>
sealed class Tokens
{
    private readonly List<byte> _bytes = [];
    public byte[] ToArray() => [.. _bytes];
    public void Raw(byte[] bytes) => _bytes.AddRange(bytes);

    public void Token(byte token, byte[] body, bool withLength = true)
    {
        _bytes.Add(token);
        if (withLength) _bytes.AddRange(BitConverter.GetBytes((ushort)body.Length));
        _bytes.AddRange(body);
    }

    public void EnvChange(byte type, byte[] value, bool text)
    {
        var body = new List<byte> { type, (byte)(text ? value.Length / 2 : value.Length) };
        body.AddRange(value);
        body.Add(0);
        Token(0xE3, [.. body]);
    }

    public void Error(SqlError error)
    {
        var body = new List<byte>();
        body.AddRange(BitConverter.GetBytes(error.Number));
        body.AddRange([1, error.Class]);
        body.AddRange(BitConverter.GetBytes((ushort)error.Message.Length));
        body.AddRange(Encoding.Unicode.GetBytes(error.Message));
        body.AddRange([0, 0]);
        body.AddRange(BitConverter.GetBytes(1));
        Token(0xAA, [.. body]);
    }

    /// <summary>A statement's outcome: its error, its rows, or the count of rows it changed; then DONE (or DONEINPROC).</summary>
    public void Result(Result result, byte done)
    {
        if (result.Error is not null)
        {
            Error(result.Error);
            Raw(Session.Done(done, 0x0002, 0, 0));
            return;
        }

        if (result.Columns is not null) Rows(result.Columns, result.Rows!);
        Raw(Session.Done(done, (ushort)(0x0010 | (done == 0xFF ? 1 : 0)), (ushort)(result.Columns is null ? 0xC5 : 0xC1), result.Rows?.Count ?? result.Affected));
    }

    /// <summary>COLMETADATA and one ROW token a row: bigint/int as INTN, datetime as DATETIMN, text as NVARCHAR.</summary>
    public void Rows((string Name, Type Type)[] columns, List<object?[]> rows)
    {
        _bytes.Add(0x81);
        _bytes.AddRange(BitConverter.GetBytes((ushort)columns.Length));
        foreach (var (name, type) in columns)
        {
            _bytes.AddRange([0, 0, 0, 0, 0x09, 0x00]);
            if (type == typeof(long)) _bytes.AddRange([0x26, 8]);
            else if (type == typeof(int)) _bytes.AddRange([0x26, 4]);
            else if (type == typeof(DateTime)) _bytes.AddRange([0x6F, 8]);
            else _bytes.AddRange([0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34]);
            _bytes.Add((byte)name.Length);
            _bytes.AddRange(Encoding.Unicode.GetBytes(name));
        }

        foreach (var row in rows)
        {
            _bytes.Add(0xD1);
            for (var i = 0; i < columns.Length; i++)
            {
                var value = row[i];
                var type = columns[i].Type;
                if (type == typeof(long) || type == typeof(int) || type == typeof(DateTime))
                {
                    if (value is null) { _bytes.Add(0); continue; }
                    if (type == typeof(long)) { _bytes.Add(8); _bytes.AddRange(BitConverter.GetBytes((long)value)); }
                    else if (type == typeof(int)) { _bytes.Add(4); _bytes.AddRange(BitConverter.GetBytes((int)value)); }
                    else
                    {
                        var at = (DateTime)value;
                        _bytes.Add(8);
                        _bytes.AddRange(BitConverter.GetBytes((at.Date - new DateTime(1900, 1, 1)).Days));
                        _bytes.AddRange(BitConverter.GetBytes((uint)Math.Round(at.TimeOfDay.TotalMilliseconds * 0.3)));
                    }
                }
                else if (value is null) _bytes.AddRange([0xFF, 0xFF]);
                else
                {
                    var text = Encoding.Unicode.GetBytes(value.ToString()!);
                    _bytes.AddRange(BitConverter.GetBytes((ushort)text.Length));
                    _bytes.AddRange(text);
                }
            }
        }
    }
}
