// Stand-in for SQL Server, which can't be had here: runs the .sql files named on its command line
// into one SQLite database, listens on 127.0.0.1 and answers SqlClient's TDS requests (PRELOGIN,
// LOGIN7, SQL batch) by running their SQL on SQLite. No encryption, no RPC; any login is accepted.
// Usage: SqlServer PORT FILE.sql...
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

// Every connection shares this one in-memory SQLite database, and RunBatch locks it, so batches
// run one at a time, unlike SQL Server, which runs sessions' queries side by side.
var db = new SqliteConnection("Data Source=:memory:");
db.Open();
foreach (string file in args.Skip(1))
{
    using var command = new SqliteCommand(File.ReadAllText(file), db);
    command.ExecuteNonQuery();
}
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{args[0]}");
while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    new Thread(() => Serve(client.GetStream())).Start();
}

void Serve(NetworkStream stream)
{
    try
    {
        while (true)
        {
            (byte type, byte[] message) = ReadMessage(stream);
            var reply = new MemoryStream();
            if (type == 0x12) // PRELOGIN: VERSION 15.0, ENCRYPTION not supported
                reply.Write([0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 0x02]);
            else if (type == 0x10) // LOGIN7
            {
                byte[] program = Encoding.Unicode.GetBytes("SqlServer");
                reply.WriteByte(0xAD);
                reply.Write(BitConverter.GetBytes((short)(10 + program.Length)));
                reply.Write([1, 0x74, 0, 0, 4, (byte)(program.Length / 2)]);
                reply.Write(program);
                reply.Write([15, 0, 0, 0]);
                Done(reply, 0, 0, 0);
            }
            else if (type == 0x01) // SQL batch: ALL_HEADERS, then the text
                RunBatch(reply, Encoding.Unicode.GetString(message[BitConverter.ToInt32(message)..]));
            else
                continue;
            WriteMessage(stream, reply.ToArray());
        }
    }
    catch (IOException) { } // the client closed the connection
}

void RunBatch(MemoryStream reply, string sql)
{
    lock (db)
    {
        try
        {
            using var command = new SqliteCommand(sql, db);
            using SqliteDataReader reader = command.ExecuteReader();
            if (reader.FieldCount == 0)
            {
                Done(reply, 0x10, 0, reader.RecordsAffected);
                return;
            }
            bool[] isInt = new bool[reader.FieldCount];
            reply.WriteByte(0x81); // COLMETADATA
            reply.Write(BitConverter.GetBytes((short)reader.FieldCount));
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // Only two column types are reported: a declared type containing INT goes out as a
                // 4-byte int, and every other column, whatever its type, as NVARCHAR(4000), unlike
                // SQL Server, which reports each column's own type.
                isInt[i] = reader.GetDataTypeName(i).Contains("INT", StringComparison.OrdinalIgnoreCase);
                reply.Write([0, 0, 0, 0, 1, 0]); // user type, flags: nullable
                if (isInt[i])
                    reply.Write([0x26, 4]); // INTN
                else
                    reply.Write([0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34]); // NVARCHAR(4000)
                WriteName(reply, reader.GetName(i));
            }
            long rows = 0;
            while (reader.Read())
            {
                reply.WriteByte(0xD1); // ROW
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    if (isInt[i])
                    {
                        reply.WriteByte((byte)(reader.IsDBNull(i) ? 0 : 4));
                        if (!reader.IsDBNull(i)) reply.Write(BitConverter.GetBytes(reader.GetInt32(i)));
                    }
                    else if (reader.IsDBNull(i))
                        reply.Write([0xFF, 0xFF]);
                    else
                    {
                        byte[] text = Encoding.Unicode.GetBytes(reader.GetString(i));
                        reply.Write(BitConverter.GetBytes((ushort)text.Length));
                        reply.Write(text);
                    }
                }
                rows++;
            }
            Done(reply, 0x10, 0xC1, rows);
        }
        catch (SqliteException ex)
        {
            // Rows already written are dropped, and every SQLite failure goes out with the same
            // fixed error number, unlike SQL Server, which gives each error its own number.
            reply.SetLength(0);
            byte[] message = Encoding.Unicode.GetBytes(ex.Message);
            reply.WriteByte(0xAA); // ERROR: number 50000, state 1, class 16
            reply.Write(BitConverter.GetBytes((short)(4 + 1 + 1 + 2 + message.Length + 1 + 1 + 4)));
            reply.Write([0x50, 0xC3, 0, 0, 1, 16]);
            reply.Write(BitConverter.GetBytes((short)(message.Length / 2)));
            reply.Write(message);
            reply.Write([0, 0, 0, 0, 0, 0]); // server, procedure, line
            Done(reply, 0x02, 0, 0);
        }
    }
}

static void WriteName(MemoryStream reply, string name)
{
    reply.WriteByte((byte)name.Length);
    reply.Write(Encoding.Unicode.GetBytes(name));
}

static void Done(MemoryStream reply, short status, short command, long count)
{
    reply.WriteByte(0xFD);
    reply.Write(BitConverter.GetBytes(status));
    reply.Write(BitConverter.GetBytes(command));
    reply.Write(BitConverter.GetBytes(count));
}

static (byte, byte[]) ReadMessage(NetworkStream stream)
{
    var message = new MemoryStream();
    byte[] header = new byte[8];
    do
    {
        stream.ReadExactly(header);
        byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
        stream.ReadExactly(payload);
        message.Write(payload);
    } while ((header[1] & 0x01) == 0);
    return (header[0], message.ToArray());
}

static void WriteMessage(NetworkStream stream, byte[] message)
{
    int offset = 0;
    byte packet = 1;
    do
    {
        int length = Math.Min(4096 - 8, message.Length - offset);
        bool last = offset + length == message.Length;
        stream.Write([0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packet++, 0]);
        stream.Write(message, offset, length);
        offset += length;
    } while (offset < message.Length);
}
