// Stand-in for SQL Server, for trying and testing SqlHelper; not SQL Server. It listens on
// 127.0.0.1 and speaks only the part of TDS 7.4 that System.Data.SqlClient sends for SqlHelper's
// calls: pre-login without encryption, a login that accepts anyone, SQL batches and sp_executesql
// calls. Each statement runs on one in-memory SQLite database kept for the server's life.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStub
{
    public class TdsServer
    {
        // SQL_Latin1_General_CP1_CI_AS
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpListener m_Listener;
        private readonly SqliteConnection m_Database = new SqliteConnection("Data Source=:memory:");

        public TdsServer(int port)
        {
            m_Listener = new TcpListener(IPAddress.Loopback, port);
            m_Database.Open();
        }

        public int Port
        {
            get { return ((IPEndPoint)m_Listener.LocalEndpoint).Port; }
        }

        public static void Main(string[] args)
        {
            var server = new TdsServer(args.Length > 0 ? int.Parse(args[0]) : 14330);
            server.Start();
            Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            m_Listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = m_Listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        var header = new byte[8];
                        var message = new MemoryStream();
                        do
                        {
                            stream.ReadExactly(header);
                            var payload = new byte[(header[2] << 8 | header[3]) - 8];
                            stream.ReadExactly(payload);
                            message.Write(payload);
                        }
                        while ((header[1] & 1) == 0);
                        Reply(stream, header[0], message.ToArray());
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private void Reply(Stream stream, byte type, byte[] message)
        {
            var reply = new MemoryStream();
            var w = new BinaryWriter(reply);
            if (type == 0x12)
            {
                // Pre-login: VERSION and ENCRYPTION (not supported), so nothing is encrypted.
                w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
            }
            else if (type == 0x10)
            {
                Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(Collation); t.Write((byte)0); });
                Token(w, 0xAD, t =>
                {
                    t.Write((byte)1);
                    t.Write(new byte[] { 0x74, 0, 0, 4 });
                    BVarChar(t, "SqlServerStub");
                    t.Write(new byte[] { 16, 0, 0, 0 });
                });
                Done(w, 0, 0, -1);
            }
            else
            {
                try
                {
                    var r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
                    r.BaseStream.Position = r.ReadInt32(); // ALL_HEADERS
                    var parameters = new List<KeyValuePair<string, object>>();
                    var sql = type == 0x01 ? Encoding.Unicode.GetString(r.ReadBytes(message.Length)) : null;
                    if (type == 0x03)
                    {
                        // sp_executesql: the statement, the parameter declarations, then the values.
                        if (r.ReadUInt16() == 0xFFFF)
                            r.ReadUInt16();
                        else
                            r.BaseStream.Position -= 2;
                        r.ReadUInt16();
                        while (r.BaseStream.Position < message.Length)
                            parameters.Add(new KeyValuePair<string, object>(Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)), ReadParameter(r)));
                        sql = (string)parameters[0].Value;
                        parameters.RemoveRange(0, 2);
                    }
                    var result = new MemoryStream();
                    Execute(new BinaryWriter(result), sql, parameters);
                    w.Write(result.ToArray());
                }
                catch (Exception e) when (e is SqliteException || e is NotSupportedException)
                {
                    // Every failure is reported as error number 50000 with state 1 and class 16
                    // and SQLite's message. SQL Server, by contrast, gives each error its own
                    // number and its own text.
                    Token(w, 0xAA, t =>
                    {
                        t.Write(50000);
                        t.Write((byte)1);
                        t.Write((byte)16);
                        t.Write((ushort)e.Message.Length);
                        t.Write(Encoding.Unicode.GetBytes(e.Message));
                        BVarChar(t, "SqlServerStub");
                        BVarChar(t, "");
                        t.Write(1);
                    });
                    Done(w, 2, 0, -1);
                }
            }
            Send(stream, reply.ToArray());
        }

        private static object ReadParameter(BinaryReader r)
        {
            r.ReadByte(); // status
            var type = r.ReadByte();
            if (type == 0x26 || type == 0x68 || type == 0x6D)
            {
                r.ReadByte();
                var length = r.ReadByte();
                if (length == 0)
                    return null;
                if (type == 0x68)
                    return r.ReadByte() != 0;
                if (type == 0x6D)
                    return length == 4 ? r.ReadSingle() : r.ReadDouble();
                return length == 1 ? r.ReadByte() : length == 2 ? r.ReadInt16() : length == 4 ? r.ReadInt32() : r.ReadInt64();
            }
            // Only intn, bitn, floatn and nvarchar parameters are read. Any other parameter type
            // ends the call with this error, while SQL Server accepts many more types.
            if (type != 0xE7)
                throw new NotSupportedException($"The stand-in takes no parameters of TDS type 0x{type:X2}.");
            var maxLength = r.ReadUInt16();
            r.ReadBytes(5);
            if (maxLength != 0xFFFF)
            {
                var length = r.ReadUInt16();
                return length == 0xFFFF ? null : new string(r.ReadChars(length / 2));
            }
            // nvarchar(max) comes in chunks.
            if (r.ReadUInt64() == ulong.MaxValue)
                return null;
            var text = new StringBuilder();
            for (var chunk = r.ReadInt32(); chunk > 0; chunk = r.ReadInt32())
                text.Append(r.ReadChars(chunk / 2));
            return text.ToString();
        }

        private void Execute(BinaryWriter w, string sql, List<KeyValuePair<string, object>> parameters)
        {
            lock (m_Database)
            {
                using (var command = m_Database.CreateCommand())
                {
                    command.CommandText = sql;
                    foreach (var parameter in parameters)
                        command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                    using (var reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                                WriteResult(w, reader);
                        }
                        while (reader.NextResult());
                        // SQL Server counts the rows of INSERT, UPDATE and DELETE, and reports no count for DDL.
                        var counted = reader.RecordsAffected >= 0 && Regex.IsMatch(sql, @"^\s*(INSERT|UPDATE|DELETE)\b", RegexOptions.IgnoreCase);
                        Done(w, (ushort)(counted ? 0x10 : 0), 0, reader.RecordsAffected);
                    }
                }
            }
        }

        private static void WriteResult(BinaryWriter w, SqliteDataReader reader)
        {
            // The reader is on the first row already, so computed columns give that row's storage class.
            w.Write((byte)0x81);
            w.Write((ushort)reader.FieldCount);
            var types = new byte[reader.FieldCount];
            var sizes = new byte[reader.FieldCount];
            for (var i = 0; i < types.Length; i++)
            {
                // Each column is sent as nullable intn, bitn, floatn or nvarchar. An nvarchar
                // column always has a maximum of 8000 bytes, whereas SQL Server sends the column's
                // declared type and length, for example 100 bytes for NVARCHAR(50).
                TdsType(reader.GetDataTypeName(i).ToUpperInvariant(), out types[i], out sizes[i]);
                w.Write(0); // user type
                w.Write((ushort)1); // nullable
                w.Write(types[i]);
                if (types[i] == 0xE7)
                {
                    w.Write((ushort)8000);
                    w.Write(Collation);
                }
                else
                    w.Write(sizes[i]);
                BVarChar(w, reader.GetName(i));
            }

            var rows = 0;
            for (; reader.Read(); rows++)
            {
                w.Write((byte)0xD1);
                for (var i = 0; i < types.Length; i++)
                {
                    var value = reader.GetValue(i);
                    if (value is DBNull)
                        w.Write(types[i] == 0xE7 ? new byte[] { 0xFF, 0xFF } : new byte[1]);
                    else if (types[i] == 0xE7)
                    {
                        var text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                        w.Write((ushort)text.Length);
                        w.Write(text);
                    }
                    else
                    {
                        w.Write(sizes[i]);
                        if (types[i] == 0x68)
                            w.Write(Convert.ToBoolean(value));
                        else if (types[i] == 0x6D)
                            w.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                        else if (sizes[i] == 4)
                            w.Write(Convert.ToInt32(value, CultureInfo.InvariantCulture));
                        else
                            w.Write(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                    }
                }
            }
            Done(w, 0x11, 0xC1, rows);
        }

        /// <summary>
        /// The SQL Server type (intn, bitn, floatn or nvarchar) for a SQLite declared type or storage class.
        /// </summary>
        private static void TdsType(string declared, out byte type, out byte size)
        {
            type = 0x26; // intn
            size = 8;
            if (declared.Contains("BIT") || declared.Contains("BOOL"))
            {
                type = 0x68;
                size = 1;
            }
            else if (declared.Contains("REAL") || declared.Contains("FLOA") || declared.Contains("DOUB"))
                type = 0x6D;
            else if (!declared.Contains("INT"))
                type = 0xE7;
            else if (declared != "INTEGER" && !declared.Contains("BIGINT"))
                size = 4;
        }

        private static void Done(BinaryWriter w, ushort status, ushort command, long count)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write(command);
            w.Write(Math.Max(count, 0));
        }

        private static void Token(BinaryWriter w, byte token, Action<BinaryWriter> write)
        {
            var body = new MemoryStream();
            write(new BinaryWriter(body));
            w.Write(token);
            w.Write((ushort)body.Length);
            w.Write(body.ToArray());
        }

        private static void BVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        /// <summary>
        /// Sends a reply in packets of at most 4096 bytes, the last one marked end of message.
        /// </summary>
        private static void Send(Stream stream, byte[] reply)
        {
            var offset = 0;
            do
            {
                var length = Math.Min(4088, reply.Length - offset);
                var last = offset + length == reply.Length;
                stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 });
                stream.Write(reply, offset, length);
                offset += length;
            }
            while (offset < reply.Length);
        }
    }
}
