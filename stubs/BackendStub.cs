// A small stand-in for SQL Server, for the tests and the example only: it listens on 127.0.0.1,
// speaks the part of TDS 7.4 that Mono's SqlClient uses (login without encryption, SQL batches,
// sp_executesql RPCs, transaction-manager requests) and hands each statement to PostgreSQL through
// Npgsql. Its only translation is T-SQL's "top N", which becomes "limit N" at the end of its select.
// Port: the first argument, else BACKEND_PORT, else 14330. PostgreSQL: the connection string in
// BACKEND_PG, else the one that stubs/start.sh sets up.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

// Every failure, PostgreSQL errors included, reaches the client as error number 50000 with state 1
// and class 16. SQL Server instead reports each error under its own number.
var port = int.Parse(args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("BACKEND_PORT") ?? "14330");
var pg = Environment.GetEnvironmentVariable("BACKEND_PG") ?? "Host=127.0.0.1;Username=postgres;Password=backend;Database=backend";
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(new Session(client, pg).Run).Start();
}

/// <summary>One client connection, with its own PostgreSQL connection.</summary>
class Session(TcpClient client, string pg)
{
    static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    static long lastTransaction;
    readonly NetworkStream net = client.GetStream();
    readonly NpgsqlConnection db = new(pg);
    readonly MemoryStream reply = new();
    BinaryWriter w;
    long transaction;

    public void Run()
    {
        w = new BinaryWriter(reply);
        try
        {
            while (true)
            {
                var (type, message) = Read();
                reply.SetLength(0);
                try
                {
                    switch (type)
                    {
                        // PRELOGIN: VERSION (15.0.2000) and ENCRYPTION = not supported, so the login comes in clear.
                        case 0x12: w.Write([0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2]); break;
                        case 0x10: Login(); break;
                        case 0x01: Execute(Encoding.Unicode.GetString(message[BitConverter.ToInt32(message)..]), []); break;
                        case 0x03: Rpc(message); break;
                        case 0x0E: Transaction(message); break;
                        default: throw new NotSupportedException($"TDS packet type 0x{type:X2}");
                    }
                }
                catch (Exception e) when (e is not IOException)
                {
                    // ERROR: number, state, class 16 (SqlException), the message, server, procedure, line.
                    reply.SetLength(0);
                    Token(0xAA, b => { b.Write(50000); b.Write((byte)1); b.Write((byte)16); b.Write((ushort)e.Message.Length); b.Write(Encoding.Unicode.GetBytes(e.Message)); Name(b, "backend"); Name(b, ""); b.Write(1); });
                    Done(2, 0);
                }
                Send();
            }
        }
        catch (IOException) { }
        finally { db.Dispose(); client.Dispose(); }
    }

    (int, byte[]) Read()
    {
        var body = new MemoryStream();
        var header = new byte[8];
        do
        {
            net.ReadExactly(header);
            var part = new byte[(header[2] << 8 | header[3]) - 8];
            net.ReadExactly(part);
            body.Write(part);
        } while ((header[1] & 1) == 0);
        return (header[0], body.ToArray());
    }

    void Send()
    {
        var data = reply.ToArray();
        for (int i = 0, n; ; i += n)
        {
            n = Math.Min(4088, data.Length - i);
            var last = i + n == data.Length;
            net.Write([4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, 1, 0]);
            net.Write(data, i, n);
            if (last) return;
        }
    }

    void Login()
    {
        db.Open();
        Token(0xE3, b => { b.Write((byte)1); Name(b, db.Database); Name(b, ""); });
        Token(0xE3, b => { b.Write((byte)7); b.Write((byte)5); b.Write(Collation); b.Write((byte)0); });
        Token(0xAD, b => { b.Write((byte)1); b.Write([0x74, 0, 0, 4]); Name(b, "Backend stub"); b.Write([15, 0, 7, 0xD0]); });
        Done(0, 0);
    }

    /// <summary>sp_executesql: the statement, the declarations, then each value by its @name.</summary>
    void Rpc(byte[] message)
    {
        var r = new BinaryReader(new MemoryStream(message));
        r.ReadBytes(r.ReadInt32() - 4);
        if (r.ReadUInt16() != 0xFFFF || r.ReadUInt16() != 10) throw new NotSupportedException("only sp_executesql is served");
        r.ReadUInt16();
        var values = new List<NpgsqlParameter>();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            var name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            r.ReadByte();
            var type = r.ReadByte();
            object value;
            // Parameters are read only as a 4-byte int or as an nvarchar shorter than max. Any
            // other type ends the request with an error here, where SQL Server would accept it.
            if (type == 0x26 && r.ReadByte() == 4)
            {
                value = r.ReadByte() == 0 ? DBNull.Value : r.ReadInt32();
            }
            else if (type == 0xE7 && r.ReadUInt16() < 0xFFFF)
            {
                r.ReadBytes(5);
                var n = r.ReadUInt16();
                value = n == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(n));
            }
            else throw new NotSupportedException($"parameter type 0x{type:X2}");
            values.Add(new NpgsqlParameter(name, value));
        }
        Execute((string)values[0].Value, values.Skip(2).ToArray());
    }

    void Execute(string sql, NpgsqlParameter[] values)
    {
        if (transaction == 0)
        {
            Results(sql, values);
            return;
        }
        // SQL Server undoes only the statement that fails and keeps the transaction open; a savepoint does so here.
        Run("savepoint statement");
        try { Results(sql, values); }
        catch
        {
            Run("rollback to savepoint statement");
            throw;
        }
        Run("release savepoint statement");
    }

    void Results(string sql, NpgsqlParameter[] values)
    {
        using var command = new NpgsqlCommand(Top(sql), db);
        command.Parameters.AddRange(values);
        using var r = command.ExecuteReader();
        do
        {
            if (r.FieldCount == 0) continue;
            // Only PostgreSQL int and bigint columns keep an integer type (INTN of 4 or 8 bytes).
            // Every other column, numbers and dates included, goes out as NVARCHAR(8000) text made
            // by Convert.ToString, whereas SQL Server sends each column in its own type.
            var sizes = Enumerable.Range(0, r.FieldCount).Select(i => r.GetFieldType(i) == typeof(int) ? 4 : r.GetFieldType(i) == typeof(long) ? 8 : 0).ToArray();
            w.Write((byte)0x81);
            w.Write((ushort)sizes.Length);
            for (var i = 0; i < sizes.Length; i++)
            {
                w.Write(0);
                w.Write((ushort)1);
                if (sizes[i] > 0) w.Write([0x26, (byte)sizes[i]]);
                else { w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Collation); }
                Name(w, r.GetName(i));
            }
            while (r.Read())
            {
                w.Write((byte)0xD1);
                for (var i = 0; i < sizes.Length; i++)
                {
                    var v = r.GetValue(i);
                    if (sizes[i] > 0)
                    {
                        w.Write((byte)(v is DBNull ? 0 : sizes[i]));
                        if (v is int n) w.Write(n);
                        else if (v is long l) w.Write(l);
                    }
                    else if (v is DBNull) w.Write(ushort.MaxValue);
                    else { var text = Encoding.Unicode.GetBytes(Convert.ToString(v)); w.Write((ushort)text.Length); w.Write(text); }
                }
            }
            Done(1, 0);
        } while (r.NextResult());
        r.Close();
        Done((ushort)(r.RecordsAffected >= 0 ? 0x10 : 0), Math.Max(r.RecordsAffected, 0));
    }

    /// <summary>TM_BEGIN_XACT (5), TM_COMMIT_XACT (7) or TM_ROLLBACK_XACT (8).</summary>
    void Transaction(byte[] message)
    {
        var request = BitConverter.ToUInt16(message, BitConverter.ToInt32(message));
        Run(request == 5 ? "begin" : request == 7 ? "commit" : "rollback");
        var old = transaction;
        transaction = request == 5 ? Interlocked.Increment(ref lastTransaction) : 0;
        Token(0xE3, b => { b.Write((byte)(request == 5 ? 8 : request == 7 ? 9 : 10)); Descriptor(b, transaction); Descriptor(b, old); });
        Done(0, 0);
    }

    static void Descriptor(BinaryWriter b, long id)
    {
        b.Write((byte)(id == 0 ? 0 : 8));
        if (id != 0) b.Write(id);
    }

    void Run(string sql)
    {
        using var command = new NpgsqlCommand(sql, db);
        command.ExecuteNonQuery();
    }

    /// <summary>Moves each "top N" to a "limit N" at the end of its select, inside its parentheses when it is a subquery.</summary>
    static string Top(string sql)
    {
        // Only "select top N" with a literal number is moved. Forms such as "top (N)" or "top @n"
        // reach PostgreSQL unchanged.
        for (Match m; (m = Regex.Match(sql, @"\bselect\s+top\s+(\d+)\s+", RegexOptions.IgnoreCase)).Success;)
        {
            int end = m.Index + m.Length, depth = 0;
            while (end < sql.Length && (depth += sql[end] == '(' ? 1 : sql[end] == ')' ? -1 : 0) >= 0) end++;
            sql = sql[..m.Index] + "select " + sql[(m.Index + m.Length)..end] + " limit " + m.Groups[1].Value + sql[end..];
        }
        return sql;
    }

    void Token(byte type, Action<BinaryWriter> body)
    {
        var m = new MemoryStream();
        body(new BinaryWriter(m));
        w.Write(type);
        w.Write((ushort)m.Length);
        w.Write(m.ToArray());
    }

    static void Name(BinaryWriter b, string name)
    {
        b.Write((byte)name.Length);
        b.Write(Encoding.Unicode.GetBytes(name));
    }

    void Done(ushort status, long count)
    {
        w.Write((byte)0xFD);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(count);
    }
}
