// Stand-in for SQL Server, which cannot run on these machines: a small server that speaks as much of
// SQL Server's wire protocol (TDS 7.4) on 127.0.0.1 as Mono's System.Data.SqlClient needs, and runs
// every statement on a SQLite database through SqlEngine (see there for what it rewrites).
// Prelogin without encryption, login with any credentials, SQL batches, RPC sp_executesql with
// nvarchar (also PLP), int, datetime and bit parameters, typed result sets, row counts and errors.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServer
{
    public class TdsServer : IDisposable
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        /// <summary>
        /// Replies are cut into packets of at most this size, whatever size the client asked for at
        /// login, and no packet-size change is reported.
        /// </summary>
        private const int MaxPacket = 4096;

        private readonly TcpListener listener;
        private readonly SqlEngine engine;
        private readonly List<TcpClient> clients = new List<TcpClient>();

        public int Port { get; private set; }

        /// <summary>
        /// Starts listening on 127.0.0.1:port (0 picks a free port, see Port) over the SQLite file
        /// dbFile; with scriptFile the database file is made anew and the script run into it.
        /// </summary>
        public TdsServer(int port, string dbFile, string scriptFile = null)
        {
            engine = new SqlEngine(dbFile, scriptFile);
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Stop();
            lock (clients)
            {
                foreach (TcpClient c in clients)
                {
                    c.Close();
                }
            }
            engine.Dispose();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (clients)
                    {
                        clients.Add(client);
                    }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                byte type;
                byte[] message;
                while ((message = ReadMessage(stream, out type)) != null)
                {
                    byte[] reply;
                    switch (type)
                    {
                        case 0x12: reply = Prelogin(); break;
                        case 0x10: reply = Login(); break;
                        case 0x01: reply = Batch(message); break;
                        case 0x03: reply = Rpc(message); break;
                        case 0x06: reply = Done(0x20, 0, 0); break;
                        // Other requests get only this error, among them bulk load and transaction
                        // manager requests, which SQL Server takes.
                        default: reply = Error(50000, "Unsupported TDS message type " + type); break;
                    }
                    Send(stream, reply);
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                client.Close();
                lock (clients)
                {
                    clients.Remove(client);
                }
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadExactly(stream, header, 8))
                {
                    return null;
                }
                type = header[0];
                int length = (header[2] << 8) | header[3];
                byte[] body = new byte[length - 8];
                if (!ReadExactly(stream, body, body.Length))
                {
                    return null;
                }
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                {
                    return message.ToArray();
                }
            }
        }

        private static bool ReadExactly(Stream stream, byte[] buffer, int count)
        {
            int done = 0;
            while (done < count)
            {
                int n = stream.Read(buffer, done, count - done);
                if (n <= 0)
                {
                    return false;
                }
                done += n;
            }
            return true;
        }

        private static void Send(Stream stream, byte[] payload)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int size = Math.Min(MaxPacket - 8, payload.Length - offset);
                bool last = offset + size == payload.Length;
                byte[] packet = new byte[size + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)(size + 8);
                // The SPID bytes stay zero. SQL Server puts the session's id in each packet
                // header.
                packet[6] = packetId++;
                Array.Copy(payload, offset, packet, 8, size);
                stream.Write(packet, 0, packet.Length);
                offset += size;
            }
            while (offset < payload.Length);
        }

        private static byte[] Prelogin()
        {
            // option table (token, big-endian offset and length), then VERSION and ENCRYPTION = not supported
            return new byte[]
            {
                0x00, 0x00, 0x0B, 0x00, 0x06,
                0x01, 0x00, 0x11, 0x00, 0x01,
                0xFF,
                0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00,
                0x02
            };
        }

        private static byte[] Login()
        {
            // No field of the login request is read. The reply holds only LOGINACK, a collation
            // change and DONE, while SQL Server also reports database, language and packet size
            // changes.
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            byte[] program = Encoding.Unicode.GetBytes("SqlServer stand-in");
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + program.Length + 4));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.Write((byte)(program.Length / 2));
            w.Write(program);
            w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + 1 + Collation.Length + 1));
            w.Write((byte)7);
            w.Write((byte)Collation.Length);
            w.Write(Collation);
            w.Write((byte)0);
            w.Write(Done(0, 0, 0));
            return ms.ToArray();
        }

        private byte[] Batch(byte[] message)
        {
            int start = BitConverter.ToInt32(message, 0);
            string sql = Encoding.Unicode.GetString(message, start, message.Length - start);
            return Run(sql, new Dictionary<string, object>());
        }

        private byte[] Rpc(byte[] message)
        {
            int pos = BitConverter.ToInt32(message, 0);
            // Mono's SqlClient names sp_executesql by its procedure id 10 (name length 0xFFFF)
            if (BitConverter.ToUInt16(message, pos) != 0xFFFF || BitConverter.ToUInt16(message, pos + 2) != 10)
            {
                return Error(2812, "The SqlServer stand-in runs only sp_executesql.");
            }
            pos += 6;
            List<object> values = new List<object>();
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            try
            {
                while (pos < message.Length)
                {
                    int nameChars = message[pos++];
                    string name = Encoding.Unicode.GetString(message, pos, nameChars * 2);
                    pos += nameChars * 2 + 1;
                    object value = ReadParameter(message, ref pos);
                    values.Add(value);
                    // The second value, the parameter declaration list, is skipped and never
                    // checked against the values. SQL Server converts each value to its declared
                    // type.
                    if (values.Count > 2)
                    {
                        parameters[name] = value;
                    }
                }
            }
            catch (NotSupportedException e)
            {
                return Error(8016, e.Message);
            }
            return Run((string)values[0], parameters);
        }

        private static object ReadParameter(byte[] m, ref int pos)
        {
            byte type = m[pos++];
            switch (type)
            {
                case 0x26: // INTN
                case 0x68: // BITN
                case 0x6F: // DATETIMN
                    {
                        pos++;
                        int length = m[pos++];
                        int at = pos;
                        pos += length;
                        if (length == 0)
                        {
                            return DBNull.Value;
                        }
                        if (type == 0x68)
                        {
                            return m[at] != 0;
                        }
                        if (type == 0x6F)
                        {
                            DateTime day = new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(m, at));
                            return day.AddMilliseconds(Math.Round(BitConverter.ToUInt32(m, at + 4) * 10 / 3.0));
                        }
                        if (length == 1) return (long)m[at];
                        if (length == 2) return (long)BitConverter.ToInt16(m, at);
                        if (length == 4) return (long)BitConverter.ToInt32(m, at);
                        return BitConverter.ToInt64(m, at);
                    }
                case 0xE7: // NVARCHAR
                    {
                        ushort maxLength = BitConverter.ToUInt16(m, pos);
                        pos += 2 + Collation.Length;
                        if (maxLength != 0xFFFF)
                        {
                            ushort length = BitConverter.ToUInt16(m, pos);
                            pos += 2;
                            if (length == 0xFFFF)
                            {
                                return DBNull.Value;
                            }
                            pos += length;
                            return Encoding.Unicode.GetString(m, pos - length, length);
                        }
                        ulong total = BitConverter.ToUInt64(m, pos);
                        pos += 8;
                        if (total == ulong.MaxValue)
                        {
                            return DBNull.Value;
                        }
                        MemoryStream text = new MemoryStream();
                        int chunk;
                        while ((chunk = BitConverter.ToInt32(m, pos)) != 0)
                        {
                            text.Write(m, pos + 4, chunk);
                            pos += 4 + chunk;
                        }
                        pos += 4;
                        return Encoding.Unicode.GetString(text.ToArray());
                    }
                default:
                    throw new NotSupportedException("The SqlServer stand-in does not take parameters of TDS type 0x" + type.ToString("X2"));
            }
        }

        private byte[] Run(string sql, Dictionary<string, object> parameters)
        {
            MemoryStream ms = new MemoryStream();
            List<SqlEngine.Result> results;
            try
            {
                // When a statement fails, the results of statements before it in the batch are not
                // sent, though their changes stay. SQL Server returns those results before the
                // error.
                results = engine.Execute(sql, parameters);
            }
            catch (SqlEngine.SqlError e)
            {
                return Error(e.Number, e.Message);
            }
            catch (Exception e)
            {
                return Error(50000, e.Message);
            }
            for (int i = 0; i < results.Count; i++)
            {
                SqlEngine.Result r = results[i];
                ushort more = (ushort)(i < results.Count - 1 ? 0x01 : 0x00);
                if (r.Columns != null)
                {
                    WriteResultSet(ms, r);
                    byte[] done = Done((ushort)(more | 0x10), 0xC1, r.Rows.Count);
                    ms.Write(done, 0, done.Length);
                }
                else
                {
                    byte[] done = r.Count >= 0 ? Done((ushort)(more | 0x10), 0, r.Count) : Done(more, 0, 0);
                    ms.Write(done, 0, done.Length);
                }
            }
            if (results.Count == 0)
            {
                return Done(0, 0, 0);
            }
            return ms.ToArray();
        }

        private static void WriteResultSet(Stream s, SqlEngine.Result r)
        {
            BinaryWriter w = new BinaryWriter(s);
            w.Write((byte)0x81);
            w.Write((ushort)r.Columns.Length);
            for (int c = 0; c < r.Columns.Length; c++)
            {
                w.Write((uint)0);
                w.Write((ushort)0x0009);
                // Any integer width is declared as a 4-byte INTN, and every other type, floating
                // and decimal numbers among them, goes out as nvarchar text. SQL Server sends each
                // in its own TDS type.
                switch (TypeCode(r.Types[c]))
                {
                    case 'i': w.Write((byte)0x26); w.Write((byte)4); break;
                    case 'b': w.Write((byte)0x68); w.Write((byte)1); break;
                    case 'd': w.Write((byte)0x6F); w.Write((byte)8); break;
                    default: w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Collation); break;
                }
                w.Write((byte)r.Columns[c].Length);
                w.Write(Encoding.Unicode.GetBytes(r.Columns[c]));
            }
            foreach (object[] row in r.Rows)
            {
                w.Write((byte)0xD1);
                for (int c = 0; c < row.Length; c++)
                {
                    object v = row[c];
                    char code = TypeCode(r.Types[c]);
                    if (v == null || v is DBNull)
                    {
                        if (code == 's')
                        {
                            w.Write((ushort)0xFFFF);
                        }
                        else
                        {
                            w.Write((byte)0);
                        }
                        continue;
                    }
                    switch (code)
                    {
                        case 'i': w.Write((byte)4); w.Write(Convert.ToInt32(v)); break;
                        case 'b': w.Write((byte)1); w.Write((byte)(Convert.ToBoolean(v) ? 1 : 0)); break;
                        case 'd':
                            DateTime d = (DateTime)v;
                            w.Write((byte)8);
                            w.Write((d.Date - new DateTime(1900, 1, 1)).Days);
                            w.Write((uint)Math.Round(d.TimeOfDay.TotalMilliseconds * 3 / 10));
                            break;
                        default:
                            byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                            w.Write((ushort)text.Length);
                            w.Write(text);
                            break;
                    }
                }
            }
            w.Flush();
        }

        private static char TypeCode(Type t)
        {
            if (t == typeof(bool)) return 'b';
            if (t == typeof(DateTime)) return 'd';
            if (t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte)) return 'i';
            return 's';
        }

        private static byte[] Done(ushort status, ushort command, long count)
        {
            byte[] done = new byte[13];
            done[0] = 0xFD;
            BitConverter.GetBytes(status).CopyTo(done, 1);
            BitConverter.GetBytes(command).CopyTo(done, 3);
            BitConverter.GetBytes(count).CopyTo(done, 5);
            return done;
        }

        private static byte[] Error(int number, string text)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            byte[] message = Encoding.Unicode.GetBytes(text);
            byte[] server = Encoding.Unicode.GetBytes("SqlServer");
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + message.Length + 1 + server.Length + 1 + 4));
            w.Write(number);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)(message.Length / 2));
            w.Write(message);
            w.Write((byte)(server.Length / 2));
            w.Write(server);
            w.Write((byte)0);
            w.Write(1);
            w.Write(Done(0x02, 0, 0));
            return ms.ToArray();
        }
    }
}
