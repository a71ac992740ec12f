// Stand-in for SQL Server: one client connection. It answers PRELOGIN and LOGIN7, runs SQL
// batches, sp_executesql calls and transaction requests on its own PostgreSQL connection, and sends
// back result sets, row counts and errors the way SqlClient expects them.
// A plain stand-in so the project's code can run; not a SQL Server.
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn;

/// <summary>
/// Serves one client connection over TDS. Each message read from io is dispatched by its type to
/// prelogin, login, a T-SQL batch, an RPC or a transaction request. The reply tokens collected in w
/// are written back before the next message is read. Statements are split and rewritten by TSql and
/// run on the PostgreSQL connection opened by Connect. The variables of a batch or an sp_executesql
/// call live in vars until the next batch or call replaces them.
/// </summary>
sealed class Session(TdsStream? io, string pgBase) : IDisposable
{
    static readonly bool Log = Environment.GetEnvironmentVariable("SQLSTANDIN_LOG") == "1";
    readonly Tw w = new();
    NpgsqlConnection? pg;
    Dictionary<string, Param> vars = new(StringComparer.OrdinalIgnoreCase);
    bool inTran;
    long tranId, rowCount;
    public string? LastError;

    public void Run()
    {
        try
        {
            while (io!.Read() is { } m)
            {
                var d = new Rd(m.Data);
                if (m.Type is 0x01 or 0x03 or 0x0E && (m.Status & 0x18) != 0) Reset(rollback: (m.Status & 0x10) == 0);
                int packetSize = 0;
                switch (m.Type)
                {
                    case 0x12: w.Prelogin(); break;
                    case 0x10: packetSize = Login(m.Data); break;
                    case 0x01: d.SkipAllHeaders(); Batch(d.Utf16(d.Left / 2)); break;
                    case 0x03: d.SkipAllHeaders(); Rpc(d); break;
                    case 0x0E: d.SkipAllHeaders(); TransactionRequest(d); break;
                    case 0x06: w.Done(Tw.DONE, Tw.ATTN, 0, 0); break;
                    default: Fail(new TSqlException(50000, $"Unsupported TDS message type 0x{m.Type:X2}.")); w.Done(Tw.DONE, Tw.ERROR, 0, 0); break;
                }
                io.Write(w.Take());
                if (packetSize > 0) io.PacketSize = packetSize;
            }
        }
        catch (IOException) { }
        catch (Exception e) { Console.WriteLine($"session ended: {e}"); }
        finally { Dispose(); }
    }

    public void Dispose() => pg?.Dispose();

    /// <summary>Opens the PostgreSQL database of the same name, its schemas searched like dbo.</summary>
    public void Connect(string database)
    {
        var cs = new NpgsqlConnectionStringBuilder(pgBase) { Database = database.ToLowerInvariant(), SearchPath = "dbo,public" };
        pg = new NpgsqlConnection(cs.ConnectionString);
        pg.Open();
    }

    public void Pg(string sql)
    {
        using var cmd = new NpgsqlCommand(sql, pg);
        cmd.ExecuteNonQuery();
    }

    int Login(byte[] data)
    {
        string Field(int at) => System.Text.Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, at), 2 * BitConverter.ToUInt16(data, at + 2));
        int size = BitConverter.ToInt32(data, 8);
        if (size is < 512 or > 32767) size = 4096;
        string database = Field(68) is { Length: > 0 } db ? db : Program.DefaultDatabase;
        try
        {
            Connect(database);
        }
        catch (Exception e)
        {
            w.Error(4060, 11, $"Cannot open database \"{database}\" requested by the login. The login failed. ({e.Message})");
            w.Done(Tw.DONE, Tw.ERROR, 0, 0);
            return 0;
        }
        w.EnvChange(1, database, "master");
        w.EnvChange(7, Tds.Collation, []);
        w.LoginAck();
        w.EnvChange(4, size.ToString(), "4096");
        w.Done(Tw.DONE, 0, 0, 0);
        return size;
    }

    /// <summary>RESETCONNECTION: the pooled connection starts over, an open transaction is rolled back.</summary>
    void Reset(bool rollback)
    {
        if (rollback && inTran) { Pg("ROLLBACK"); inTran = false; }
        w.EnvChange(18, [], []);
    }

    /// <summary>Runs a SQL batch; false and LastError when it failed.</summary>
    public bool Batch(string sql)
    {
        vars = new(StringComparer.OrdinalIgnoreCase);
        bool ok = Execute(sql, Tw.DONE);
        w.Done(Tw.DONE, ok ? (ushort)0 : Tw.ERROR, 0, 0);
        return ok;
    }

    /// <summary>Runs a batch from a file being loaded, dropping the reply.</summary>
    public bool Load(string sql)
    {
        bool ok = Batch(sql);
        w.Take();
        return ok;
    }

    void Rpc(Rd d)
    {
        int len = d.U16();
        // Of the procedures named by id, only id 10 (sp_executesql) is run; SQL Server also
        // accepts other ids, such as sp_prepare or sp_execute, and here those end in error 2812.
        string proc = len == 0xFFFF ? (d.U16() == 10 ? "sp_executesql" : "proc id") : d.Utf16(len);
        d.U16(); // option flags
        var ps = new List<(string Name, Param Value)>();
        while (d.Left > 0 && d.Peek is not (0x80 or 0xFE or 0xFF))
        {
            string name = d.Utf16(d.U8()).TrimStart('@');
            d.U8(); // status flags
            ps.Add((name, Tds.ReadParam(d)));
        }
        bool ok;
        if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) && ps.Count > 0)
        {
            vars = new(StringComparer.OrdinalIgnoreCase);
            foreach (var (name, value) in ps.Skip(2)) vars[name] = value;
            ok = Execute(ps[0].Value.Value as string ?? "", Tw.DONEINPROC);
        }
        else ok = Fail(new TSqlException(2812, $"Could not find stored procedure '{proc}'."));
        w.ReturnStatus(ok ? 0 : -6);
        w.Done(Tw.DONEPROC, ok ? (ushort)0 : Tw.ERROR, 0, 0);
    }

    void TransactionRequest(Rd d)
    {
        int type = d.U16();
        bool ok = true;
        try
        {
            if (type == 5) Transaction("begin");
            else if (type is 7 or 8)
            {
                d.Utf16(d.U8()); // name
                bool beginAgain = d.Left > 0 && (d.U8() & 1) != 0;
                Transaction(type == 7 ? "commit" : "rollback");
                if (beginAgain) Transaction("begin");
            }
        }
        catch (Exception e) { ok = Fail(e); }
        w.Done(Tw.DONE, ok ? (ushort)0 : Tw.ERROR, 0, 0);
    }

    void Transaction(string op)
    {
        if (op == "begin")
        {
            // A nested BEGIN is ignored, not counted. SQL Server raises @@TRANCOUNT and commits
            // only at the outermost COMMIT, while here the first COMMIT ends the whole
            // transaction.
            if (inTran) return;
            Pg("BEGIN");
            inTran = true;
            w.EnvChange(8, BitConverter.GetBytes(++tranId), []);
        }
        else if (inTran)
        {
            Pg(op == "commit" ? "COMMIT" : "ROLLBACK");
            inTran = false;
            w.EnvChange(op == "commit" ? (byte)9 : (byte)10, [], BitConverter.GetBytes(tranId));
        }
        else throw new TSqlException(op == "commit" ? 3902 : 3903, $"The {op.ToUpperInvariant()} TRANSACTION request has no corresponding BEGIN TRANSACTION.");
    }

    bool Fail(Exception e)
    {
        var (number, message) = e switch
        {
            PostgresException p => (p.SqlState switch
            {
                "23505" => 2627, "23503" => 547, "23502" => 515, "22001" => 8152, "42601" => 102,
                "42P01" => 208, "42703" => 207, "42883" => 195, "22P02" or "22007" or "22008" => 245,
                _ => 50000,
            }, p.MessageText),
            TSqlException t => (t.Number, t.Message),
            _ => (50000, e.Message),
        };
        LastError = message;
        Console.WriteLine($"error {number}: {message}");
        w.Error(number, 16, message);
        return false;
    }

    bool Execute(string sql, byte done)
    {
        try
        {
            foreach (var statement in TSql.Split(TSql.Tokenize(sql))) Statement(statement, done);
            return true;
        }
        catch (Exception e)
        {
            return Fail(e);
        }
    }

    void Statement(List<Tok> t, byte done)
    {
        int f = TSql.Next(t, -1), n = TSql.Next(t, f);
        bool Word(int i, string w) => i < t.Count && t[i].Is(w);
        bool IsVar(int i) => i < t.Count && t[i].Kind == K.Var;
        switch (t[f].Text.ToLowerInvariant())
        {
            case "declare": Declare(t, n); return;
            case "set" when IsVar(n):
                vars[t[n].Text[1..]] = Evaluate(t.Skip(TSql.Next(t, n) + 1).ToList(), null);
                return;
            case "set": SetOption(t, n); return;
            case "begin" when Word(n, "tran") || Word(n, "transaction"): Transaction("begin"); return;
            case "commit" or "rollback": Transaction(t[f].Text.ToLowerInvariant()); return;
            // PRINT sends no message and USE keeps the current database. SQL Server returns an
            // informational message for PRINT and switches the database for USE.
            case "print" or "use": return;
            case "select" when IsVar(n) && TSql.Next(t, n) < t.Count && t[TSql.Next(t, n)].IsOp("="): SelectInto(t); return;
        }
        var names = TSql.Names(t);
        using var r = Run(t);
        do
        {
            if (r.FieldCount == 0)
            {
                rowCount = Math.Max(0, r.RecordsAffected);
                w.Done(done, (ushort)(Tw.MORE | (r.RecordsAffected >= 0 ? Tw.COUNT : 0)), 0, rowCount);
                continue;
            }
            var rows = new List<object[]>();
            while (r.Read())
            {
                var row = new object[r.FieldCount];
                r.GetValues(row);
                rows.Add(row);
            }
            var cols = Enumerable.Range(0, r.FieldCount)
                .Select(i => Tds.Column(ColumnName(r.GetName(i), names), r.GetFieldType(i), r.GetDataTypeName(i), rows, i)).ToArray();
            w.ColMetadata(cols);
            foreach (var row in rows) w.Row(cols, row);
            rowCount = rows.Count;
            w.Done(done, Tw.MORE | Tw.COUNT, 0xC1, rowCount);
        } while (r.NextResult());
    }

    static string ColumnName(string pgName, Dictionary<string, string> names) =>
        pgName == "?column?" ? "" : names.GetValueOrDefault(pgName, pgName);

    /// <summary>DECLARE @a type [= expr] [, @b type ...]</summary>
    void Declare(List<Tok> t, int i)
    {
        while (i < t.Count && t[i].Kind == K.Var)
        {
            string name = t[i].Text[1..];
            List<Tok> type = [], expr = [];
            var into = type;
            int depth = 0;
            for (i = TSql.Next(t, i); i < t.Count; i++)
            {
                if (t[i].IsOp("(")) depth++;
                else if (t[i].IsOp(")")) depth--;
                if (depth == 0 && t[i].IsOp(",")) break;
                if (depth == 0 && t[i].IsOp("=") && into == type) into = expr;
                else if (!(into == type && type.Count == 0 && t[i].Is("as"))) into.Add(t[i]);
            }
            vars[name] = Evaluate(expr.Any(x => x.Kind != K.Space) ? expr : [TSql.W("null")], type);
            i = TSql.Next(t, i);
        }
    }

    /// <summary>The value of an expression, cast to type when one is given.</summary>
    Param Evaluate(List<Tok> expr, List<Tok>? type)
    {
        List<Tok> t = type == null ? [TSql.W("select ("), .. expr, TSql.W(")")]
            : [TSql.W("select cast(("), .. expr, TSql.W(") as "), .. type, TSql.W(")")];
        using var r = Run(t);
        r.Read();
        return new(r.IsDBNull(0) ? null : r.GetValue(0), Tds.PgType(r.GetFieldType(0), r.GetDataTypeName(0)));
    }

    /// <summary>SELECT @a = expr, @b = expr FROM ...: the variables take the last row's values.</summary>
    void SelectInto(List<Tok> t)
    {
        var targets = new List<string>();
        int depth = 0;
        for (int i = TSql.Next(t, -1) + 1; i < t.Count && !(depth == 0 && t[i].Is("from")); i++)
        {
            if (t[i].IsOp("(")) depth++;
            else if (t[i].IsOp(")")) depth--;
            else if (depth == 0 && t[i].Kind == K.Var && TSql.Next(t, i) < t.Count && t[TSql.Next(t, i)].IsOp("="))
            {
                targets.Add(t[i].Text[1..]);
                int eq = TSql.Next(t, i);
                t.RemoveRange(i, eq - i + 1);
                i--;
            }
        }
        using var r = Run(t);
        while (r.Read())
            for (int c = 0; c < targets.Count; c++)
                vars[targets[c]] = new(r.IsDBNull(c) ? null : r.GetValue(c), Tds.PgType(r.GetFieldType(c), r.GetDataTypeName(c)));
    }

    /// <summary>SET options are accepted and ignored, except IDENTITY_INSERT t OFF, which moves the
    /// identity of t past the ids inserted by hand.</summary>
    void SetOption(List<Tok> t, int n)
    {
        int last = t.FindLastIndex(x => x.Kind != K.Space);
        if (n < t.Count && t[n].Is("identity_insert") && t[last].Is("off"))
        {
            string table = TSql.Render(TSql.Rewrite(t.GetRange(n + 1, last - n - 1)), x => x.Text).Trim();
            using var cmd = new NpgsqlCommand("select public.identity_sync($1::regclass)", pg) { Parameters = { new() { Value = table } } };
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Rewrites and runs one statement with the variables it names as parameters.</summary>
    NpgsqlDataReader Run(List<Tok> t)
    {
        var used = new List<Param>();
        string sql = TSql.Render(TSql.Rewrite(t), x => Variable(x.Text, used));
        if (Log) Console.WriteLine($"sql: {sql}");
        // A string parameter goes untyped; where PostgreSQL cannot place it (e.g. @p IS NULL) the
        // statement runs again with it as text, inside a transaction from a savepoint.
        bool guard = inTran && used.Any(p => p.Type == NpgsqlDbType.Unknown);
        if (guard) Pg("SAVEPOINT standin");
        try
        {
            return Command(sql, used, NpgsqlDbType.Unknown).ExecuteReader();
        }
        catch (PostgresException e) when (e.SqlState == "42P18")
        {
            if (guard) Pg("ROLLBACK TO SAVEPOINT standin");
            return Command(sql, used, NpgsqlDbType.Text).ExecuteReader();
        }
    }

    NpgsqlCommand Command(string sql, List<Param> used, NpgsqlDbType strings)
    {
        var cmd = new NpgsqlCommand(sql, pg);
        foreach (var p in used)
            cmd.Parameters.Add(new NpgsqlParameter { Value = p.Value ?? DBNull.Value, NpgsqlDbType = p.Type == NpgsqlDbType.Unknown ? strings : p.Type });
        return cmd;
    }

    string Variable(string name, List<Param> used)
    {
        switch (name.ToLowerInvariant())
        {
            case "@@identity": return "public.scope_identity()";
            case "@@rowcount": return rowCount.ToString();
        }
        if (!vars.TryGetValue(name.TrimStart('@'), out var p))
            throw new TSqlException(137, $"Must declare the scalar variable \"{name}\".");
        used.Add(p); // one placeholder per use: PostgreSQL may give each use its own type
        return "$" + used.Count;
    }
}
