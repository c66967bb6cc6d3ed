// Stands in for SQL Server, which can't be had here: listens on 127.0.0.1, speaks TDS 7.4 to
// System.Data.SqlClient, and hands every statement to a SQLite database (Mono.Data.Sqlite).
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// A stored procedure kept from the schema: its declared parameters in order and its one
    /// statement, which runs in SQLite with the values sent.
    /// </summary>
    public class Procedure
    {
        public List<ProcedureParameter> Parameters = new List<ProcedureParameter>();
        public string Body;
    }

    public class ProcedureParameter
    {
        public string Name;
        public SqlDbType Type;
        public int? Size;
    }

    public class Server
    {
        private readonly TcpListener _listener;

        public readonly string Database;
        public readonly string SqliteConnectionString;
        public readonly Dictionary<string, Procedure> Procedures = new Dictionary<string, Procedure>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Runs the T-SQL schema file, batch by batch, into a fresh SQLite database.
        /// </summary>
        public Server(int port, string database, string schemaFile)
        {
            Database = database;
            string file = Path.Combine(Path.GetTempPath(), database + "-" + port + ".sqlite");
            // The database file is deleted and rebuilt from the schema on every start, so nothing
            // persists between runs, unlike SQL Server, which keeps its databases.
            File.Delete(file);
            SqliteConnectionString = "Data Source=" + file;

            using (SqliteConnection cn = new SqliteConnection(SqliteConnectionString))
            {
                cn.Open();
                foreach (string batch in Regex.Split(File.ReadAllText(schemaFile), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    if (batch.Trim().Length == 0) continue;
                    Match m = Regex.Match(batch, @"^\s*CREATE\s+PROC(?:EDURE)?\s+(?:\[?dbo\]?\.)?\[?(\w+)\]?(.*?)\bAS\b(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                    if (!m.Success)
                    {
                        using (SqliteCommand cmd = new SqliteCommand(batch, cn)) cmd.ExecuteNonQuery();
                        continue;
                    }
                    Procedure proc = new Procedure();
                    proc.Body = m.Groups[3].Value.Trim();
                    foreach (Match p in Regex.Matches(m.Groups[2].Value, @"(@\w+)\s+(\w+)(?:\s*\(\s*(\d+))?"))
                    {
                        ProcedureParameter par = new ProcedureParameter();
                        par.Name = p.Groups[1].Value;
                        // Parameter types are matched by SqlDbType member names, so a T-SQL type
                        // with no such member, such as numeric, throws here, though SQL Server
                        // accepts it.
                        par.Type = (SqlDbType)Enum.Parse(typeof(SqlDbType), p.Groups[2].Value, true);
                        if (p.Groups[3].Success) par.Size = int.Parse(p.Groups[3].Value);
                        proc.Parameters.Add(par);
                    }
                    Procedures.Add(m.Groups[1].Value, proc);
                }
            }
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            _listener.Start();
            Thread accept = new Thread(Accept);
            accept.IsBackground = true;
            accept.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }
                Thread session = new Thread(new Session(this, client).Run);
                session.IsBackground = true;
                session.Start();
            }
        }

        /// <summary>
        /// Usage: SqlServer.exe PORT DATABASE SCHEMA.sql; serves until the process is stopped.
        /// </summary>
        public static void Main(string[] args)
        {
            Server server = new Server(int.Parse(args[0]), args[1], args[2]);
            server.Start();
            Console.WriteLine("SQL Server stand-in for database {0} on 127.0.0.1:{1}", args[1], args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
