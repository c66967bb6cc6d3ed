// Stands in for SQL Server: one client connection, answered in TDS 7.4 from its own SQLite
// connection. It answers what this project's code sends through SqlClient, and nothing more.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Serves one client connection: Run reads each whole TDS message, Answer dispatches on its
    /// packet type, and the reply is built as tokens in the shared _out buffer, which Send splits
    /// into packets. Statements and procedure bodies run on the session's own SQLite connection, so
    /// the SQL they carry must be valid for SQLite, not T-SQL. Result column types are inferred
    /// from the values rather than declared.
    /// </summary>
    public class Session
    {
        private const byte DONE = 0xFD, DONEPROC = 0xFE, DONEINPROC = 0xFF;
        private const ushort DONE_MORE = 0x01, DONE_ERROR = 0x02, DONE_COUNT = 0x10, CMD_SELECT = 0xC1;
        private const int PacketSize = 4096;
        // SQL_Latin1_General_CP1_CI_AS
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly Server _server;
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly MemoryStream _out = new MemoryStream();
        private readonly BinaryWriter _w;
        private SqliteConnection _db;
        private long _transactionId;

        public Session(Server server, TcpClient client)
        {
            _server = server;
            _client = client;
            _stream = client.GetStream();
            _w = new BinaryWriter(_out);
        }

        public void Run()
        {
            _db = new SqliteConnection(_server.SqliteConnectionString);
            try
            {
                _db.Open();
                byte type;
                byte[] message;
                while ((message = ReadMessage(out type)) != null)
                {
                    _out.SetLength(0);
                    try
                    {
                        Answer(type, new BinaryReader(new MemoryStream(message)));
                    }
                    catch (Exception e)
                    {
                        // Reaches the client as SqlException with this message.
                        Token(0xAA, w =>
                        {
                            // Every failure is reported as error 50000, state 1, class 16,
                            // whatever its cause. SQL Server gives each error its own number, so
                            // here a client cannot tell a key violation from any other error by
                            // its number.
                            w.Write(50000);
                            w.Write((byte)1);
                            w.Write((byte)16);
                            w.Write((ushort)e.Message.Length);
                            w.Write(Encoding.Unicode.GetBytes(e.Message));
                            BVarChar(w, "stand-in");
                            BVarChar(w, "");
                            w.Write(1);
                        });
                        Done(type == 3 ? DONEPROC : DONE, DONE_ERROR, 0, 0);
                    }
                    Send();
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                _db.Dispose();
                _client.Close();
            }
        }

        private void Answer(byte type, BinaryReader r)
        {
            switch (type)
            {
                case 18:
                    // PRELOGIN: version 11.0, encryption 0x02 (not supported, so no TLS), no instance, no MARS.
                    _w.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF,
                                          11, 0, 0, 0, 0, 0, 2, 0, 0 });
                    break;
                // Whatever database the login names, the session is switched to the configured
                // one; SQL Server opens the database the login asks for.
                case 16:
                    // LOGIN7: any login is taken.
                    EnvChange(1, _server.Database, "master");
                    Token(0xE3, w => { w.Write((byte)7); w.Write((byte)Collation.Length); w.Write(Collation); w.Write((byte)0); });
                    // The packet size is fixed at 4096 whatever the login requests, while SQL
                    // Server grants the size the client asks for.
                    EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
                    Token(0xAD, w =>
                    {
                        w.Write((byte)1);
                        w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                        BVarChar(w, "SQL Server stand-in");
                        w.Write(new byte[] { 11, 0, 0, 0 });
                    });
                    Done(DONE, 0, 0, 0);
                    break;
                case 1:
                    SkipHeaders(r);
                    Execute(Encoding.Unicode.GetString(r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position))),
                            new List<KeyValuePair<string, object>>(), false);
                    break;
                case 3:
                    SkipHeaders(r);
                    Rpc(r);
                    break;
                case 14:
                    SkipHeaders(r);
                    Transaction(r.ReadUInt16());
                    break;
                default:
                    throw new NotSupportedException("TDS packet type " + type);
            }
        }

        private void Rpc(BinaryReader r)
        {
            ushort nameLength = r.ReadUInt16();
            string name = nameLength == 0xFFFF ? "#" + r.ReadUInt16() : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
            r.ReadUInt16();
            List<KeyValuePair<string, object>> pars = new List<KeyValuePair<string, object>>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string parName = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                pars.Add(new KeyValuePair<string, object>(parName, ReadValue(r)));
            }

            if (name == "#10")
            {
                // sp_executesql: the statement, the parameters' declarations, then their values.
                Execute((string)pars[0].Value, pars.GetRange(2, pars.Count - 2), true);
            }
            else if (name.EndsWith("sp_procedure_params_100_managed]"))
            {
                ProcedureParams((string)pars[0].Value);
            }
            else
            {
                string key = name.Substring(name.LastIndexOf('.') + 1).Trim('[', ']');
                Procedure proc;
                if (!_server.Procedures.TryGetValue(key, out proc))
                    throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
                Execute(proc.Body, pars, true);
            }
        }

        /// <summary>
        /// Only INTN and NVARCHAR parameters are read; any other type throws, where SQL Server
        /// accepts it.
        /// </summary>
        private static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case 0x26:
                    // INTN
                    r.ReadByte();
                    switch (r.ReadByte())
                    {
                        case 0: return null;
                        case 1: return r.ReadByte();
                        case 2: return r.ReadInt16();
                        case 8: return r.ReadInt64();
                        default: return r.ReadInt32();
                    }
                case 0xE7:
                    // NVARCHAR: max length, collation, then the value's length in bytes.
                    r.ReadUInt16();
                    r.ReadBytes(Collation.Length);
                    ushort length = r.ReadUInt16();
                    return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
                default:
                    throw new NotSupportedException("TDS parameter type 0x" + type.ToString("X2"));
            }
        }

        private void Execute(string sql, List<KeyValuePair<string, object>> pars, bool rpc)
        {
            int affected;
            using (SqliteCommand cmd = new SqliteCommand(sql, _db))
            {
                foreach (KeyValuePair<string, object> p in pars) cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount > 0) Result(reader, rpc ? DONEINPROC : DONE);
                    } while (reader.NextResult());
                    affected = reader.RecordsAffected;
                }
            }
            if (rpc)
            {
                if (affected >= 0) Done(DONEINPROC, DONE_MORE | DONE_COUNT, 0, affected);
                Done(DONEPROC, 0, 0, 0);
            }
            else
            {
                Done(DONE, affected >= 0 ? DONE_COUNT : (ushort)0, 0, Math.Max(affected, 0));
            }
        }

        /// <summary>
        /// Sends one SQLite result set: whole-number columns as int (bigint when a value needs it),
        /// other numbers as float, and the rest as nvarchar.
        /// </summary>
        private void Result(SqliteDataReader reader, byte done)
        {
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            string[] names = new string[reader.FieldCount];
            Type[] types = new Type[reader.FieldCount];
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = reader.GetName(i);
                bool whole = true, number = true, small = true, any = false;
                foreach (object[] row in rows)
                {
                    object v = row[i];
                    if (v is DBNull) continue;
                    any = true;
                    whole &= v is long || v is int || v is short || v is byte;
                    number &= whole || v is double || v is float || v is decimal;
                    small &= !whole || (Convert.ToInt64(v) >= int.MinValue && Convert.ToInt64(v) <= int.MaxValue);
                }
                // A column with no rows or only nulls is sent as nvarchar, and whole values 1 and
                // 3000000000 together make bigint. SQL Server instead reports each column's
                // declared type.
                types[i] = !any || !number ? typeof(string) : !whole ? typeof(double) : small ? typeof(int) : typeof(long);
            }
            WriteResult(names, types, rows);
            Done(done, DONE_MORE | DONE_COUNT, CMD_SELECT, rows.Count);
        }

        private void WriteResult(string[] names, Type[] types, List<object[]> rows)
        {
            _w.Write((byte)0x81);
            _w.Write((ushort)names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                _w.Write(0);
                // Nullable: without it the client reads an INTN column as fixed INT4.
                _w.Write((ushort)1);
                if (types[i] == typeof(string)) { _w.Write((byte)0xE7); _w.Write((ushort)8000); _w.Write(Collation); }
                else if (types[i] == typeof(double)) { _w.Write((byte)0x6D); _w.Write((byte)8); }
                else { _w.Write((byte)0x26); _w.Write((byte)Marshal.SizeOf(types[i])); }
                BVarChar(_w, names[i]);
            }
            foreach (object[] row in rows)
            {
                _w.Write((byte)0xD1);
                for (int i = 0; i < names.Length; i++)
                {
                    object v = row[i] is DBNull ? null : row[i];
                    if (types[i] == typeof(string))
                    {
                        byte[] text = v == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                        _w.Write(text == null ? (ushort)0xFFFF : (ushort)text.Length);
                        if (text != null) _w.Write(text);
                        continue;
                    }
                    _w.Write(v == null ? (byte)0 : (byte)Marshal.SizeOf(types[i]));
                    if (v == null) continue;
                    object x = Convert.ChangeType(v, types[i], CultureInfo.InvariantCulture);
                    if (x is double) _w.Write((double)x);
                    else if (x is long) _w.Write((long)x);
                    else if (x is int) _w.Write((int)x);
                    else _w.Write((short)x);
                }
            }
        }

        /// <summary>
        /// Answers SqlCommandBuilder.DeriveParameters from the procedure's declared parameters.
        /// </summary>
        private void ProcedureParams(string name)
        {
            List<object[]> rows = new List<object[]>();
            Procedure proc;
            if (_server.Procedures.TryGetValue(name, out proc))
            {
                // Every parameter is reported as an input, in four columns only; SQL Server
                // reports each parameter's real direction and more columns.
                foreach (ProcedureParameter p in proc.Parameters)
                {
                    // 1 is the OLE DB direction "input".
                    rows.Add(new object[] { p.Name, (short)1, (short)p.Type, p.Size });
                }
            }
            WriteResult(new string[] { "PARAMETER_NAME", "PARAMETER_TYPE", "MANAGED_DATA_TYPE", "CHARACTER_MAXIMUM_LENGTH" },
                        new Type[] { typeof(string), typeof(short), typeof(short), typeof(int) }, rows);
            Done(DONEINPROC, DONE_MORE | DONE_COUNT, CMD_SELECT, rows.Count);
            Done(DONEPROC, 0, 0, 0);
        }

        /// <summary>
        /// Request 5 begins, 7 commits and 8 rolls back the session's transaction in SQLite.
        /// </summary>
        private void Transaction(ushort request)
        {
            // Only begin, commit and rollback are handled; save points and every other request
            // throw here.
            if (request != 5 && request != 7 && request != 8) throw new NotSupportedException("Transaction request " + request);
            using (SqliteCommand cmd = new SqliteCommand(request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : "ROLLBACK", _db))
                cmd.ExecuteNonQuery();
            if (request == 5) _transactionId++;
            // ENVCHANGE 8, 9 or 10: the new descriptor on begin, the old one on commit and rollback.
            Token(0xE3, w =>
            {
                w.Write((byte)(request == 5 ? 8 : request == 7 ? 9 : 10));
                if (request != 5) w.Write((byte)0);
                w.Write((byte)8);
                w.Write(_transactionId);
                if (request == 5) w.Write((byte)0);
            });
            Done(DONE, 0, 0, 0);
        }

        private static void SkipHeaders(BinaryReader r)
        {
            r.ReadBytes(r.ReadInt32() - 4);
        }

        private void EnvChange(byte type, string newValue, string oldValue)
        {
            Token(0xE3, w => { w.Write(type); BVarChar(w, newValue); BVarChar(w, oldValue); });
        }

        private void Token(byte token, Action<BinaryWriter> body)
        {
            MemoryStream data = new MemoryStream();
            body(new BinaryWriter(data));
            _w.Write(token);
            _w.Write((ushort)data.Length);
            _w.Write(data.ToArray());
        }

        private void Done(byte token, ushort status, ushort command, long count)
        {
            _w.Write(token);
            _w.Write(status);
            _w.Write(command);
            _w.Write(count);
        }

        private static void BVarChar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        private byte[] ReadMessage(out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(header)) return null;
                type = header[0];
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(body)) return null;
                message.Write(body, 0, body.Length);
            } while ((header[1] & 1) == 0);
            return message.ToArray();
        }

        private bool ReadFully(byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                if ((n = _stream.Read(buffer, read, buffer.Length - read)) == 0) return false;
            }
            return true;
        }

        private void Send()
        {
            byte[] data = _out.ToArray();
            byte id = 1;
            int offset = 0;
            do
            {
                int n = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + n == data.Length;
                _stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0 }, 0, 8);
                _stream.Write(data, offset, n);
                offset += n;
            } while (offset < data.Length);
        }
    }
}
