// SqlServer: a stand-in for Microsoft SQL Server, which these machines can't have, for DALComp's
// samples and tests. It loads a SQL script into an in-memory SQLite database (Mono.Data.Sqlite),
// listens on 127.0.0.1:1433 and speaks the part of TDS 7.4 that Mono's SqlClient uses: PRELOGIN,
// LOGIN7 (any login is taken) and SQL batches. SQLite does all the SQL work; the stand-in only
// carries the text to it and its results back as TDS tokens.
//   mono SqlServer.exe script.sql
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace Selsalor.DALComp.Stubs
{
    public class SqlServer
    {
        private const int PacketSize = 4096;

        // PRELOGIN reply: options VERSION, ENCRYPTION, INSTOPT, THREADID, MARS (token, offset, length), then their data
        private static readonly byte[] PreLoginReply =
        {
            0x00, 0, 26, 0, 6,
            0x01, 0, 32, 0, 1,
            0x02, 0, 33, 0, 1,
            0x03, 0, 34, 0, 4,
            0x04, 0, 38, 0, 1,
            0xFF,
            15, 0, 0x07, 0xD0, 0, 0, // version 15.0.2000
            0x02,                    // encryption not supported
            0x00,                    // instance ok
            0, 0, 0, 0,              // thread id
            0x00                     // no MARS
        };

        // SQL_Latin1_General_CP1_CI_AS
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private static SqliteConnection database;

        static void Main(string[] args)
        {
            database = new SqliteConnection("Data Source=:memory:");
            database.Open();
            using (SqliteCommand command = new SqliteCommand(File.ReadAllText(args[0]), database))
                command.ExecuteNonQuery();

            TcpListener listener = new TcpListener(IPAddress.Loopback, 1433);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:1433");
            while (true)
            {
                Thread thread = new Thread(Serve);
                thread.IsBackground = true;
                thread.Start(listener.AcceptTcpClient());
            }
        }

        #region Connection

        private static void Serve(object state)
        {
            using (TcpClient client = (TcpClient)state)
            {
                NetworkStream stream = client.GetStream();
                byte type;
                byte[] message;
                try
                {
                    // Only PRELOGIN, LOGIN7 and SQL batch requests get a real answer here. Any
                    // other request type, RPC calls included, gets an error token instead, whereas
                    // SQL Server itself runs RPC requests.
                    while ((message = ReadMessage(stream, out type)) != null)
                        if (type == 0x12)
                            Send(stream, PreLoginReply);
                        else if (type == 0x10)
                            Send(stream, Login());
                        else if (type == 0x01)
                            Send(stream, Batch(message));
                        else
                            Send(stream, Failure(string.Format("Request type 0x{0:X2} is not supported", type)));
                }
                catch (IOException)
                {
                    // the client went away
                }
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!Read(stream, header))
                    return null;
                type = header[0];
                byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                if (!Read(stream, data))
                    return null;
                message.Write(data, 0, data.Length);
            }
            while ((header[1] & 0x01) == 0); // until END OF MESSAGE
            return message.ToArray();
        }

        private static bool Read(Stream stream, byte[] buffer)
        {
            for (int read = 0, count; read < buffer.Length; read += count)
                if ((count = stream.Read(buffer, read, buffer.Length - read)) <= 0)
                    return false;
            return true;
        }

        private static void Send(Stream stream, byte[] data)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int count = Math.Min(PacketSize - 8, data.Length - offset);
                byte[] packet = new byte[count + 8];
                packet[0] = 0x04; // tabular result
                packet[1] = (byte)(offset + count == data.Length ? 0x01 : 0x00);
                packet[2] = (byte)((count + 8) >> 8);
                packet[3] = (byte)(count + 8);
                packet[6] = packetId++;
                Array.Copy(data, offset, packet, 8, count);
                stream.Write(packet, 0, packet.Length);
                offset += count;
            }
            while (offset < data.Length);
        }

        #endregion

        #region Tokens

        private static byte[] Login()
        {
            MemoryStream reply = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(reply);
            string program = "SqlServer";
            string size = PacketSize.ToString(CultureInfo.InvariantCulture);

            writer.Write((byte)0xAD); // LOGINACK
            writer.Write((ushort)(1 + 4 + 1 + program.Length * 2 + 4));
            writer.Write((byte)1);
            writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
            WriteText(writer, program);
            writer.Write(new byte[] { 15, 0, 0x07, 0xD0 });

            writer.Write((byte)0xE3); // ENVCHANGE: packet size
            writer.Write((ushort)(1 + 2 * (1 + size.Length * 2)));
            writer.Write((byte)4);
            WriteText(writer, size);
            WriteText(writer, size);

            WriteDone(writer, 0x00, 0);
            return reply.ToArray();
        }

        private static byte[] Batch(byte[] message)
        {
            // skip ALL_HEADERS, whose first 4 bytes are its whole length
            int headers = BitConverter.ToInt32(message, 0);
            string sql = Encoding.Unicode.GetString(message, headers, message.Length - headers);

            // SqlClient's SET options are not SQLite's; under FMTONLY ON only the columns go back
            bool formatOnly = Regex.IsMatch(sql, @"SET\s+FMTONLY\s+ON", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"SET\s+(FMTONLY|NO_BROWSETABLE)\s+(ON|OFF)\s*;?", string.Empty, RegexOptions.IgnoreCase);

            lock (database)
            {
                try
                {
                    // Only the first result set of the batch is sent back, whereas SQL Server
                    // returns every result set of a batch with several statements.
                    using (SqliteCommand command = new SqliteCommand(sql, database))
                    using (SqliteDataReader reader = command.ExecuteReader())
                        return Result(reader, formatOnly);
                }
                catch (Exception exc)
                {
                    return Failure(exc.Message);
                }
            }
        }

        private static byte[] Result(SqliteDataReader reader, bool formatOnly)
        {
            MemoryStream reply = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(reply);
            bool[] integer = new bool[reader.FieldCount];
            long rows = 0;

            if (reader.FieldCount > 0)
            {
                writer.Write((byte)0x81); // COLMETADATA
                writer.Write((ushort)reader.FieldCount);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    // Every column not declared INT or INTEGER goes out as NVARCHAR text, where
                    // SQL Server would describe dates, decimals, bits and the like with their own
                    // types.
                    string declared = reader.GetDataTypeName(i).ToUpper();
                    integer[i] = declared == "INT" || declared == "INTEGER";
                    writer.Write((uint)0);      // user type
                    writer.Write((ushort)0x01); // nullable
                    if (integer[i])
                        writer.Write(new byte[] { 0x26, 4 }); // INTN(4)
                    else
                    {
                        writer.Write((byte)0xE7); // NVARCHAR(4000)
                        writer.Write((ushort)8000);
                        writer.Write(Collation);
                    }
                    WriteText(writer, reader.GetName(i));
                }
            }

            while (!formatOnly && reader.Read())
            {
                writer.Write((byte)0xD1); // ROW
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    object value = reader.GetValue(i);
                    if (integer[i])
                        if (value is DBNull)
                            writer.Write((byte)0);
                        else
                        {
                            writer.Write((byte)4);
                            writer.Write(Convert.ToInt32(value));
                        }
                    else if (value is DBNull)
                        writer.Write((ushort)0xFFFF);
                    else
                    {
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                        writer.Write((ushort)text.Length);
                        writer.Write(text);
                    }
                }
                rows++;
            }

            // The command is always reported as SELECT and the count is the number of rows sent.
            // So an INSERT, UPDATE or DELETE reports 0 here, unlike SQL Server, which reports the
            // rows the statement affected.
            WriteDone(writer, 0x10, rows); // DONE_COUNT
            return reply.ToArray();
        }

        private static byte[] Failure(string message)
        {
            MemoryStream reply = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(reply);
            string server = "SqlServer";

            writer.Write((byte)0xAA); // ERROR
            writer.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            writer.Write(50000);      // number
            writer.Write((byte)1);    // state
            writer.Write((byte)16);   // class
            writer.Write((ushort)message.Length);
            writer.Write(Encoding.Unicode.GetBytes(message));
            WriteText(writer, server);
            WriteText(writer, string.Empty);
            writer.Write(1);          // line

            WriteDone(writer, 0x02, 0); // DONE_ERROR
            return reply.ToArray();
        }

        private static void WriteDone(BinaryWriter writer, ushort status, long rows)
        {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write((ushort)0xC1); // SELECT
            writer.Write(rows);
        }

        // B_VARCHAR: length in characters, then UTF-16LE
        private static void WriteText(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        #endregion
    }
}
