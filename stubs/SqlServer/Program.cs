// Stand-in for SQL Server: a small TDS 7.4 endpoint on 127.0.0.1 that runs each batch on
// PostgreSQL after a minimal T-SQL rewrite, so System.Data.SqlClient and Microsoft.Data.SqlClient
// (EF Core) connect unchanged with Encrypt=False. A plain stand-in so the project's code can run;
// not a SQL Server. Any login is accepted; the login's database names the PostgreSQL database.
//
//   SqlServerStandIn [--port N]                serve (port also from SQLSTANDIN_PORT, default 1433)
//   SqlServerStandIn --init DB file.sql ...    drop and create PostgreSQL database DB, run setup.sql
//                                              in it, then each file's batches (split at GO lines)
//                                              through the stand-in; exit code 1 on the first error
// SQLSTANDIN_PG: Npgsql connection string without the database (default
// Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres). SQLSTANDIN_LOG=1 logs each statement.
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Npgsql;

namespace SqlServerStandIn;

static class Program
{
    public const string DefaultDatabase = "zalvazo";

    static int Main(string[] args)
    {
        string pgBase = Environment.GetEnvironmentVariable("SQLSTANDIN_PG") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";
        if (args.Length >= 2 && args[0] == "--init") return Init(pgBase, args[1], args[2..]);
        int port = args.Length == 2 && args[0] == "--port" ? int.Parse(args[1])
            : int.Parse(Environment.GetEnvironmentVariable("SQLSTANDIN_PORT") ?? "1433");
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}, PostgreSQL at {Regex.Replace(pgBase, "Password=[^;]*", "Password=***")}");
        for (ushort spid = 51; ; spid = (ushort)(spid % 30000 + 1))
        {
            var client = listener.AcceptTcpClient();
            client.NoDelay = true;
            var stream = new TdsStream(client.GetStream(), spid);
            new Thread(() => { using (client) new Session(stream, pgBase).Run(); }) { IsBackground = true }.Start();
        }
    }

    static int Init(string pgBase, string database, string[] files)
    {
        using (var admin = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(pgBase) { Database = "postgres" }.ConnectionString))
        {
            admin.Open();
            foreach (string sql in new[] { $"DROP DATABASE IF EXISTS \"{database}\" WITH (FORCE)", $"CREATE DATABASE \"{database}\" TEMPLATE template0 ENCODING 'UTF8'",
                     $"ALTER DATABASE \"{database}\" SET search_path = dbo, public" })
                new NpgsqlCommand(sql, admin).ExecuteNonQuery();
        }
        using var session = new Session(null, pgBase);
        session.Connect(database);
        using (var setup = new StreamReader(typeof(Program).Assembly.GetManifestResourceStream("setup.sql")!))
            session.Pg(setup.ReadToEnd());
        foreach (string file in files)
        {
            foreach (string batch in Regex.Split(File.ReadAllText(file), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(batch) || session.Load(batch)) continue;
                Console.Error.WriteLine($"{file}: {session.LastError}");
                return 1;
            }
        }
        Console.WriteLine($"database {database} created and loaded: {string.Join(", ", files)}");
        return 0;
    }
}
