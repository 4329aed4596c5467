// Stand-in for SQL Server, for the tests and the example only: it is not SQL Server. It speaks just
// enough TDS 7.4 for Microsoft.Data.SqlClient with Encrypt=False (PRELOGIN, LOGIN7, SQL batch and
// sp_executesql RPC) and runs each statement on one in-memory SQLite database shared by all
// connections. Usage: dotnet run --project stubs/SqlServerStandIn -- PORT
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

var listener = SqlServerStandIn.TdsStandIn.Start(int.Parse(args[0]));
Console.WriteLine($"SQL Server stand-in listening on {listener.LocalEndpoint}");
await Task.Delay(Timeout.Infinite);

namespace SqlServerStandIn
{
    /// <summary>
    /// A TDS listener on 127.0.0.1 whose rows live in SQLite as long as the process runs.
    /// </summary>
    public static class TdsStandIn
    {
        private const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;
        private const byte NVarChar = 0xE7, GuidN = 0x24, IntN = 0x26, DateTime2N = 0x2A;
        private const int PacketSize = 4096;
        private static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
        /// <summary>
        /// All connections share one SQLite database that vanishes with the process. Statements are
        /// serialized by the lock in Execute, unlike SQL Server, where data is durable and sessions
        /// run concurrently.
        /// </summary>
        private static readonly SqliteConnection Database = OpenDatabase();

        /// <summary>
        /// Listens on 127.0.0.1 at <paramref name="port"/> (0 takes a free one) and serves every
        /// client that connects.
        /// </summary>
        public static TcpListener Start(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    _ = ServeAsync(await listener.AcceptTcpClientAsync());
                }
            });
            return listener;
        }

        private static SqliteConnection OpenDatabase()
        {
            var connection = new SqliteConnection("Data Source=:memory:");
            connection.Open();
            return connection;
        }

        private static async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        var (type, message) = await ReadMessageAsync(stream);
                        var reply = type switch
                        {
                            0x12 => PreLoginReply(),
                            0x10 => LoginReply(),
                            0x01 => Execute(Encoding.Unicode.GetString(message[HeadersLength(message)..]), [], false),
                            0x03 => Rpc(message),
                            _ => Tokens(w => WriteError(w, $"Packet type 0x{type:X2} is not supported.", Done)),
                        };
                        await WriteMessageAsync(stream, reply);
                    }
                }
                catch (EndOfStreamException)
                {
                    // The client closed the connection.
                }
                catch (IOException)
                {
                    // The connection broke.
                }
            }
        }

        private static async Task<(byte Type, byte[] Message)> ReadMessageAsync(NetworkStream stream)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                await stream.ReadExactlyAsync(header);
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                await stream.ReadExactlyAsync(body);
                message.Write(body);
            } while ((header[1] & 0x01) == 0);
            return (header[0], message.ToArray());
        }

        private static async Task WriteMessageAsync(NetworkStream stream, byte[] reply)
        {
            byte packetId = 1;
            for (var offset = 0; offset == 0 || offset < reply.Length; offset += PacketSize - 8)
            {
                var length = Math.Min(PacketSize - 8, reply.Length - offset);
                var last = offset + length >= reply.Length;
                byte[] header = [0x04, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0];
                await stream.WriteAsync(header);
                await stream.WriteAsync(reply.AsMemory(offset, length));
            }
        }

        /// <summary>
        /// VERSION 16.0.1000 and ENCRYPTION NOT_SUP, so that no TLS starts.
        /// </summary>
        private static byte[] PreLoginReply() =>
            [0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0x03, 0xE8, 0, 0, 0x02];

        private static byte[] LoginReply() => Tokens(w =>
        {
            WithLength(w, 0xE3, b => { b.Write((byte)7); b.Write((byte)Collation.Length); b.Write(Collation); b.Write((byte)0); });
            WithLength(w, 0xE3, b => { b.Write((byte)4); WriteBVarChar(b, $"{PacketSize}"); WriteBVarChar(b, $"{PacketSize}"); });
            WithLength(w, 0xAD, b =>
            {
                b.Write((byte)1);
                b.Write([0x74, 0x00, 0x00, 0x04]);
                WriteBVarChar(b, "SQL Server stand-in");
                b.Write([16, 0, 0x03, 0xE8]);
            });
            WriteDone(w, Done, 0, 0, 0);
        });

        private static int HeadersLength(byte[] message) => BitConverter.ToInt32(message, 0);

        /// <summary>
        /// Reads an sp_executesql call, the only procedure SqlClient calls for the store: the
        /// statement, the declarations (not needed by SQLite), then the named parameters.
        /// </summary>
        private static byte[] Rpc(byte[] message)
        {
            var reader = new BinaryReader(new MemoryStream(message));
            reader.BaseStream.Position = HeadersLength(message);
            var nameLength = reader.ReadUInt16();
            reader.ReadBytes(nameLength == 0xFFFF ? 2 : nameLength * 2); // procedure id or name
            reader.ReadUInt16(); // option flags
            var values = new List<(string Name, object Value)>();
            while (reader.BaseStream.Position < message.Length)
            {
                var name = ReadUnicode(reader, reader.ReadByte() * 2);
                reader.ReadByte(); // status flags
                values.Add((name, ReadValue(reader)));
            }
            // The declaration string is skipped and SQLite runs with the values as given, whereas
            // SQL Server converts each parameter to its declared type.
            return Execute((string)values[0].Value, values.Skip(2), true);
        }

        private static object ReadValue(BinaryReader reader)
        {
            var type = reader.ReadByte();
            switch (type)
            {
                case NVarChar:
                    // Maximum length and collation; values up to 4000 characters, as the store sends.
                    reader.ReadBytes(2 + Collation.Length);
                    var length = reader.ReadUInt16();
                    return length == 0xFFFF ? DBNull.Value : ReadUnicode(reader, length);
                case GuidN:
                case IntN:
                case DateTime2N:
                    var scale = reader.ReadByte();
                    var bytes = reader.ReadBytes(reader.ReadByte());
                    if (bytes.Length == 0)
                        return DBNull.Value;
                    if (type == GuidN)
                        return new Guid(bytes);
                    if (type == IntN)
                        return bytes.Length == 8 ? BitConverter.ToInt64(bytes) : BitConverter.ToInt32([.. bytes, 0, 0, 0, 0]);
                    // Time in units of 10^-scale seconds since midnight, then days since 0001-01-01.
                    var time = 0L;
                    for (var i = bytes.Length - 4; i >= 0; i--)
                        time = time << 8 | bytes[i];
                    var days = bytes[^3] | bytes[^2] << 8 | bytes[^1] << 16;
                    return new DateTime(days * TimeSpan.TicksPerDay + time * (long)Math.Pow(10, 7 - scale));
                default:
                    throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported.");
            }
        }

        /// <summary>
        /// Runs one statement and answers with its rows or its row count; a SQLite error goes back
        /// as an ERROR token.
        /// </summary>
        private static byte[] Execute(string sql, IEnumerable<(string Name, object Value)> parameters, bool rpc)
        {
            var done = rpc ? DoneInProc : Done;
            var more = rpc ? DoneMore : (ushort)0;
            return Tokens(w =>
            {
                try
                {
                    lock (Database)
                    {
                        using var command = Database.CreateCommand();
                        // T-SQL that SQLite does not know: create a table only when it is missing.
                        command.CommandText = Regex.Replace(sql,
                            @"IF\s+OBJECT_ID\s*\([^)]*\)\s+IS\s+NULL\s+CREATE\s+TABLE", "CREATE TABLE IF NOT EXISTS",
                            RegexOptions.IgnoreCase);
                        foreach (var (name, value) in parameters)
                            command.Parameters.AddWithValue(name, value);
                        using var reader = command.ExecuteReader();
                        if (reader.FieldCount > 0)
                        {
                            var types = WriteColumns(w, reader);
                            var rows = 0;
                            for (; reader.Read(); rows++)
                                WriteRow(w, reader, types);
                            WriteDone(w, done, (ushort)(DoneCount | more), 0xC1, rows);
                        }
                        else if (reader.RecordsAffected >= 0)
                            WriteDone(w, done, (ushort)(DoneCount | more), 0xC5, reader.RecordsAffected);
                        else
                            WriteDone(w, done, more, 0, 0);
                    }
                }
                catch (SqliteException ex)
                {
                    // Every error is reported as number 50000 with SQLite's message, where SQL
                    // Server would send its own error numbers and texts.
                    WriteError(w, ex.Message, done, more);
                }
                if (rpc)
                {
                    w.Write((byte)0x79); // RETURNSTATUS
                    // The return status is always 0 in this stub.
                    w.Write(0);
                    WriteDone(w, DoneProc, 0, 0, 0);
                }
            });
        }

        private static byte[] WriteColumns(BinaryWriter w, SqliteDataReader reader)
        {
            var types = new byte[reader.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)types.Length);
            for (var i = 0; i < types.Length; i++)
            {
                var declared = reader.GetDataTypeName(i).ToUpperInvariant();
                types[i] = declared.StartsWith("UNIQUEIDENTIFIER") ? GuidN
                    : declared.StartsWith("DATETIME2") ? DateTime2N
                    : declared.Contains("INT") ? IntN
                    : NVarChar;
                w.Write(0); // user type
                w.Write((ushort)0x0001); // nullable
                w.Write(types[i]);
                switch (types[i])
                {
                    case NVarChar: w.Write((ushort)8000); w.Write(Collation); break;
                    case GuidN: w.Write((byte)16); break;
                    case IntN: w.Write((byte)4); break;
                    case DateTime2N: w.Write((byte)7); break;
                }
                WriteBVarChar(w, reader.GetName(i));
            }
            return types;
        }

        private static void WriteRow(BinaryWriter w, SqliteDataReader reader, byte[] types)
        {
            w.Write((byte)0xD1);
            for (var i = 0; i < types.Length; i++)
            {
                if (reader.IsDBNull(i))
                {
                    if (types[i] == NVarChar)
                        w.Write((ushort)0xFFFF);
                    else
                        w.Write((byte)0);
                    continue;
                }
                switch (types[i])
                {
                    case NVarChar:
                        var text = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i)));
                        w.Write((ushort)text.Length);
                        w.Write(text);
                        break;
                    case GuidN:
                        w.Write((byte)16);
                        w.Write(reader.GetGuid(i).ToByteArray());
                        break;
                    case IntN:
                        w.Write((byte)4);
                        w.Write(reader.GetInt32(i));
                        break;
                    case DateTime2N:
                        var value = reader.GetDateTime(i);
                        w.Write((byte)8);
                        w.Write(BitConverter.GetBytes(value.TimeOfDay.Ticks), 0, 5);
                        w.Write(BitConverter.GetBytes(value.Date.Ticks / TimeSpan.TicksPerDay), 0, 3);
                        break;
                }
            }
        }

        private static void WriteError(BinaryWriter w, string text, byte done, ushort more = 0)
        {
            WithLength(w, 0xAA, b =>
            {
                b.Write(50000); // number
                b.Write((byte)1); // state
                b.Write((byte)16); // class: an error the client throws as SqlException
                b.Write((ushort)text.Length);
                b.Write(Encoding.Unicode.GetBytes(text));
                WriteBVarChar(b, "SQL Server stand-in");
                WriteBVarChar(b, "");
                b.Write(1); // line
            });
            WriteDone(w, done, (ushort)(DoneError | more), 0, 0);
        }

        private static void WriteDone(BinaryWriter w, byte token, ushort status, ushort command, long rows)
        {
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(rows);
        }

        private static byte[] Tokens(Action<BinaryWriter> write)
        {
            var buffer = new MemoryStream();
            write(new BinaryWriter(buffer));
            return buffer.ToArray();
        }

        private static void WithLength(BinaryWriter w, byte token, Action<BinaryWriter> write)
        {
            var body = Tokens(write);
            w.Write(token);
            w.Write((ushort)body.Length);
            w.Write(body);
        }

        private static void WriteBVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        private static string ReadUnicode(BinaryReader reader, int byteCount) =>
            Encoding.Unicode.GetString(reader.ReadBytes(byteCount));
    }
}
