// Stand-in for the SQL Server that holds the SCCM site database: a small TDS server on localhost:1433 that runs
// each query it is sent in the SQLite file named on its command line. It speaks just the TDS that Mono's SqlClient
// uses: PRELOGIN without encryption, LOGIN7 (any login), SQL batches, and sp_executesql RPCs with NVARCHAR(4000) parameters.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

string database = "Data Source=" + args[0];
using (SqliteConnection setup = new SqliteConnection(database))
{
    setup.Open();
    SqliteCommand create = setup.CreateCommand();
    create.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql"));
    create.ExecuteNonQuery();
}
foreach (IPAddress address in new[] { IPAddress.Loopback, IPAddress.IPv6Loopback })
{
    TcpListener listener = new TcpListener(address, 1433);
    listener.Start();
    _ = Task.Run(async () =>
    {
        while (true)
        {
            TcpClient client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => Serve(client));
        }
    });
}
Console.WriteLine("Site server listening on localhost:1433, database " + args[0]);
await Task.Delay(Timeout.Infinite);

void Serve(TcpClient client)
{
    using NetworkStream stream = client.GetStream();
    using SqliteConnection db = new SqliteConnection(database);
    db.Open();
    try
    {
        while (true)
        {
            (byte type, byte[] message) = Receive(stream);
            MemoryStream reply = new MemoryStream();
            BinaryWriter w = new BinaryWriter(reply);
            // The client's PRELOGIN options are never read: every reply is the same fixed one,
            // where SQL Server answers what the client asks for.
            if (type == 0x12) // PRELOGIN: VERSION 11.0, ENCRYPTION_NOT_SUP
                w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2 });
            else if (type == 0x10) // LOGIN7: collation, LOGINACK for TDS 7.4, DONE
            {
                w.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
                w.Write((byte)0xAD);
                w.Write((ushort)30);
                w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                BVarChar(w, "SiteServer");
                w.Write(new byte[] { 11, 0, 0, 0 });
                Done(w, 0xFD, 0, 0);
            }
            else if (type == 0x01) // SQL batch
                Execute(db, w, Encoding.Unicode.GetString(message[BitConverter.ToInt32(message)..]), new List<(string, string)>(), false);
            else if (type == 0x03) // RPC sp_executesql: @stmt, @params, then the named parameters
            {
                int at = BitConverter.ToInt32(message);
                // The procedure name or id is skipped unread, so every RPC is run as
                // sp_executesql, where SQL Server runs the procedure it names.
                at += BitConverter.ToUInt16(message, at) == 0xFFFF ? 4 : 2 + 2 * BitConverter.ToUInt16(message, at);
                at += 2;
                List<(string, string)> parameters = new List<(string, string)>();
                while (at < message.Length)
                {
                    string name = Encoding.Unicode.GetString(message, at + 1, 2 * message[at]);
                    at += 1 + 2 * message[at] + 2; // name, status, NVARCHAR type
                    int length = BitConverter.ToUInt16(message, at + 7); // after max length and collation
                    string value = length == 0xFFFF ? null : Encoding.Unicode.GetString(message, at + 9, length);
                    at += 9 + (length == 0xFFFF ? 0 : length);
                    parameters.Add((name, value));
                }
                Execute(db, w, parameters[0].Item2, parameters.Skip(2).ToList(), true);
            }
            Send(stream, reply.ToArray());
        }
    }
    catch (EndOfStreamException) { }
}

void Execute(SqliteConnection db, BinaryWriter w, string sql, List<(string Name, string Value)> parameters, bool rpc)
{
    long start = w.BaseStream.Position;
    try
    {
        using SqliteCommand command = db.CreateCommand();
        // The text goes to SQLite as it is, so it must be SQLite SQL rather than the T-SQL SQL
        // Server would take.
        command.CommandText = sql;
        foreach ((string name, string value) in parameters)
            command.Parameters.AddWithValue(name, (object)value ?? DBNull.Value);
        using SqliteDataReader reader = command.ExecuteReader();
        do
        {
            if (reader.FieldCount == 0)
                continue;
            w.Write((byte)0x81); // COLMETADATA, every column NVARCHAR(4000)
            w.Write((ushort)reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                w.Write(new byte[] { 0, 0, 0, 0, 1, 0, 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                BVarChar(w, reader.GetName(i));
            }
            int rows = 0;
            for (; reader.Read(); rows++)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    byte[] value = reader.IsDBNull(i) ? Array.Empty<byte>() : Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                    w.Write(reader.IsDBNull(i) ? (ushort)0xFFFF : (ushort)value.Length);
                    w.Write(value);
                }
            }
            Done(w, rpc ? (byte)0xFF : (byte)0xFD, 0x11, rows);
        } while (reader.NextResult());
        reader.Close();
        Finish(w, rpc, 0x10, Math.Max(reader.RecordsAffected, 0));
    }
    catch (SqliteException e)
    {
        w.BaseStream.SetLength(start);
        w.Write((byte)0xAA); // ERROR
        w.Write((ushort)(15 + 2 * e.Message.Length));
        // Every failure is reported as error number 50000 with class 16, where SQL Server gives
        // each error its own number and severity.
        w.Write(50000);
        w.Write(new byte[] { 1, 16 });
        w.Write((ushort)e.Message.Length);
        w.Write(Encoding.Unicode.GetBytes(e.Message));
        w.Write(new byte[] { 0, 0, 1, 0, 0, 0 });
        Finish(w, rpc, 0x02, 0);
    }
}

void Finish(BinaryWriter w, bool rpc, ushort status, long count)
{
    if (!rpc)
        Done(w, 0xFD, status, count);
    else
    {
        w.Write((byte)0x79); // RETURNSTATUS 0
        w.Write(0);
        Done(w, 0xFE, status, count);
    }
}

void Done(BinaryWriter w, byte token, ushort status, long count)
{
    w.Write(token);
    w.Write(status);
    w.Write((ushort)0);
    w.Write(count);
}

void BVarChar(BinaryWriter w, string text)
{
    w.Write((byte)text.Length);
    w.Write(Encoding.Unicode.GetBytes(text));
}

(byte, byte[]) Receive(NetworkStream stream)
{
    MemoryStream message = new MemoryStream();
    byte[] header = new byte[8];
    do
    {
        stream.ReadExactly(header);
        byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
        stream.ReadExactly(data);
        message.Write(data);
    } while ((header[1] & 1) == 0);
    return (header[0], message.ToArray());
}

void Send(NetworkStream stream, byte[] reply)
{
    for (int at = 0, packet = 1; at < reply.Length || at == 0; at += 4088, packet++)
    {
        int length = Math.Min(4088, reply.Length - at);
        stream.Write(new byte[] { 4, (byte)(at + length == reply.Length ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)packet, 0 });
        stream.Write(reply, at, length);
        if (length == 0) break;
    }
}
