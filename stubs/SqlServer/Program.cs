// Stand-in for SQL Server, which can't be had here. It listens on 127.0.0.1, speaks the part of
// TDS 7.4 that Mono's SqlClient uses, and runs the SQL on SQLite (Mono.Data.Sqlite) in a database
// file, so the data outlives a restart. A new file first gets src/database.sql.
// Usage: mono SqlServer.exe <database file> [port, 1433 by default]
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServer
{
    public static class Program
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static SqliteConnection db;

        public static void Main(string[] args)
        {
            Start(args[0], args.Length > 1 ? int.Parse(args[1]) : 1433);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1");
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(string file, int port)
        {
            bool isNew = !File.Exists(file);
            SqliteFunction.RegisterFunction(typeof(GetDate));
            db = new SqliteConnection("Data Source=" + file);
            db.Open();
            if (isNew)
                Command(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "database.sql")), new Dictionary<string, object>()).ExecuteNonQuery();
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        static void Serve(TcpClient client)
        {
            int packetSize = 4096;
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    for (byte[] msg; (msg = Read(stream, out byte type)) != null;)
                    {
                        var answer = new MemoryStream();
                        var w = new BinaryWriter(answer);
                        try
                        {
                            if (type == 0x12)
                                // PRELOGIN: VERSION, ENCRYPTION not supported, INSTOPT, empty THREADID, MARS off
                                w.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2, 0, 0 });
                            else if (type == 0x10)
                                packetSize = Login(w, BitConverter.ToInt32(msg, 8));
                            else if (type == 0x01)
                                Execute(w, Encoding.Unicode.GetString(msg, BitConverter.ToInt32(msg, 0), msg.Length - BitConverter.ToInt32(msg, 0)), new Dictionary<string, object>(), false);
                            else if (type == 0x03)
                                Rpc(w, msg);
                            else
                                continue;
                        }
                        catch (Exception ex)
                        {
                            answer.SetLength(0);
                            Error(w, ex.Message);
                        }
                        Send(stream, answer.ToArray(), packetSize);
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        static byte[] Read(Stream stream, out byte type)
        {
            var msg = new MemoryStream();
            var header = new byte[8];
            do
            {
                if (!Fill(stream, header)) { type = 0; return null; }
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!Fill(stream, body)) { type = 0; return null; }
                msg.Write(body, 0, body.Length);
                type = header[0];
            } while ((header[1] & 1) == 0);
            return msg.ToArray();
        }

        static bool Fill(Stream stream, byte[] buffer)
        {
            for (int n = 0, r; n < buffer.Length; n += r)
                if ((r = stream.Read(buffer, n, buffer.Length - n)) == 0) return false;
            return true;
        }

        static void Send(Stream stream, byte[] data, int packetSize)
        {
            byte id = 1;
            for (int at = 0; ; at += packetSize - 8)
            {
                int n = Math.Min(packetSize - 8, data.Length - at);
                bool last = at + n == data.Length;
                stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0 }, 0, 8);
                stream.Write(data, at, n);
                if (last) return;
            }
        }

        /// <summary>
        /// Accepts any login without reading a user name or password, unlike SQL Server, which
        /// rejects wrong credentials; it grants the packet size the client asked for and reports
        /// the database as master.
        /// </summary>
        static int Login(BinaryWriter w, int packetSize)
        {
            EnvChange(w, 1, "dalledor", "master");
            w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7); w.Write((byte)5); w.Write(Collation); w.Write((byte)0);
            EnvChange(w, 4, packetSize.ToString(), packetSize.ToString());
            w.Write((byte)0xAD); w.Write((ushort)(1 + 4 + 1 + 2 * 8 + 4)); w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(w, "stand-in"); w.Write(new byte[] { 16, 0, 0, 0 });
            Done(w, 0xFD, 0, 0);
            return packetSize;
        }

        /// <summary>
        /// sp_executesql: the statement, its declarations, then the values.
        /// </summary>
        static void Rpc(BinaryWriter w, byte[] msg)
        {
            // The procedure name or id is skipped unread, so every RPC runs as sp_executesql,
            // unlike SQL Server, which runs the procedure it is asked for.
            var r = new BinaryReader(new MemoryStream(msg));
            r.ReadBytes(BitConverter.ToInt32(msg, 0) + 6);
            var values = new List<(string name, byte status, object value)>();
            while (r.BaseStream.Position < msg.Length)
                values.Add((Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)), r.ReadByte(), ReadValue(r)));
            var missing = values.Skip(2).FirstOrDefault(p => (p.status & 2) != 0);
            if (missing.name != null)
                throw new Exception($"The parameterized query '({values[1].value}){values[0].value}' expects the parameter '{missing.name}', which was not supplied.");
            Execute(w, (string)values[0].value, values.Skip(2).ToDictionary(p => p.name, p => p.value), true);
        }

        static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            if (type == 0x6D)
            {
                r.ReadByte();
                int length = r.ReadByte();
                return length == 0 ? null : length == 4 ? r.ReadSingle() : (object)r.ReadDouble();
            }
            // Only float and nvarchar parameters are read; any other type comes back as an error,
            // while SQL Server accepts every TDS type.
            if (type != 0xE7) throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
            ushort max = r.ReadUInt16();
            r.ReadBytes(5);
            if (max != 0xFFFF)
            {
                ushort length = r.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
            }
            if (r.ReadUInt64() == ulong.MaxValue) return null;
            var text = new MemoryStream();
            for (int n; (n = r.ReadInt32()) != 0;) text.Write(r.ReadBytes(n), 0, n);
            return Encoding.Unicode.GetString(text.ToArray());
        }

        /// <summary>
        /// Runs the SQL, turning T-SQL's "if not exists(select) A else B" into one branch.
        /// </summary>
        static void Execute(BinaryWriter w, string sql, Dictionary<string, object> parameters, bool rpc)
        {
            long count = 0;
            lock (db)
            {
                var m = Regex.Match(sql, @"^\s*if\s+not\s+exists\s*\((.*?)\)\s*(.*?)\s+else\s+(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                if (m.Success)
                    sql = Command(m.Groups[1].Value, parameters).ExecuteScalar() == null ? m.Groups[2].Value : m.Groups[3].Value;
                using (var reader = Command(sql, parameters).ExecuteReader())
                {
                    bool results = reader.FieldCount > 0;
                    // Only one result set goes back for a batch, unlike SQL Server, which sends
                    // one for each statement.
                    if (results) count = Rows(w, reader);
                    reader.Close();
                    if (!results) count = reader.RecordsAffected;
                }
            }
            if (!rpc) { Done(w, 0xFD, 0x10, count); return; }
            Done(w, 0xFF, 0x10, count);
            w.Write((byte)0x79); w.Write(0);
            Done(w, 0xFE, 0, 0);
        }

        static SqliteCommand Command(string sql, Dictionary<string, object> parameters)
        {
            var cmd = new SqliteCommand(Regex.Replace(sql, @"\(max\)", "", RegexOptions.IgnoreCase), db);
            foreach (var p in parameters) cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
            return cmd;
        }

        /// <summary>
        /// A result set: numbers as float, everything else as nvarchar(max), NULL as null.
        /// </summary>
        static long Rows(BinaryWriter w, IDataReader reader)
        {
            // Unlike SQL Server, which sends each column in its own type, a column is float only
            // when its first non-NULL value is numeric, so all-NULL columns, empty results and
            // dates go out as nvarchar(max).
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            var number = Enumerable.Range(0, reader.FieldCount).Select(i => rows.Select(row => row[i]).FirstOrDefault(x => !(x is DBNull)) is object v
                && Type.GetTypeCode(v.GetType()) >= TypeCode.SByte && Type.GetTypeCode(v.GetType()) <= TypeCode.Decimal).ToArray();
            w.Write((byte)0x81); w.Write((ushort)number.Length);
            for (int i = 0; i < number.Length; i++)
            {
                w.Write(0); w.Write((ushort)1);
                if (number[i]) { w.Write((byte)0x6D); w.Write((byte)8); }
                else { w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(Collation); }
                BVarChar(w, reader.GetName(i));
            }
            foreach (var row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < number.Length; i++)
                {
                    if (row[i] is DBNull) { if (number[i]) w.Write((byte)0); else w.Write(ulong.MaxValue); }
                    else if (number[i]) { w.Write((byte)8); w.Write(Convert.ToDouble(row[i], CultureInfo.InvariantCulture)); }
                    else
                    {
                        byte[] text = Encoding.Unicode.GetBytes(row[i] is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss.fff") : Convert.ToString(row[i], CultureInfo.InvariantCulture));
                        w.Write((long)text.Length);
                        if (text.Length > 0) { w.Write(text.Length); w.Write(text); }
                        w.Write(0);
                    }
                }
            }
            return rows.Count;
        }

        static void Error(BinaryWriter w, string message)
        {
            // Every error has number 50000, state 1 and class 16, unlike SQL Server, whose errors
            // each have their own number and severity.
            w.Write((byte)0xAA); w.Write((ushort)(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * 8 + 1 + 4));
            w.Write(50000); w.Write((byte)1); w.Write((byte)16);
            w.Write((ushort)message.Length); w.Write(Encoding.Unicode.GetBytes(message));
            BVarChar(w, "stand-in"); w.Write((byte)0); w.Write(1);
            Done(w, 0xFD, 2, 0);
        }

        static void EnvChange(BinaryWriter w, byte type, string value, string old)
        {
            w.Write((byte)0xE3); w.Write((ushort)(3 + 2 * (value.Length + old.Length))); w.Write(type);
            BVarChar(w, value); BVarChar(w, old);
        }

        static void BVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length); w.Write(Encoding.Unicode.GetBytes(text));
        }

        static void Done(BinaryWriter w, byte token, ushort status, long count)
        {
            w.Write(token); w.Write(status); w.Write((ushort)0); w.Write(count);
        }
    }

    /// <summary>
    /// T-SQL's getdate() for SQLite.
    /// </summary>
    [SqliteFunction(Name = "getdate", Arguments = 0, FuncType = FunctionType.Scalar)]
    public class GetDate : SqliteFunction
    {
        /// <summary>
        /// Returns the local time as text, while SQL Server's getdate() returns a datetime.
        /// </summary>
        public override object Invoke(object[] args) => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
    }
}
