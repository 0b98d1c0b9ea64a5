// Stand-in for SQL Server: a console program that listens on 127.0.0.1 and speaks enough TDS 7.4
// (no encryption) for SqlClient to log on with SQL authentication and run
// "SELECT * FROM sysdatabases".
// Usage: SqlServerStandIn.exe PORT LOGIN PASSWORD DATAFOLDER
// DATAFOLDER holds databases.txt (one database name a line, dbid the line number) and trace.txt,
// the trace that the SMO stand-in reads.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        private const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, TabularResult = 0x04;
        private const int PacketSize = 4096;

        private static string login, password, dataFolder;

        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            login = args[1];
            password = args[2];
            dataFolder = args[3];
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:{0}", port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        // Messages of any type other than these three, such as RPC requests or
                        // attention signals, are read and then left unanswered, where SQL Server
                        // would answer them.
                        if (type == PreLogin)
                        {
                            // Nothing in the client's PRELOGIN is read, so every client gets the
                            // same answer whatever encryption it asks for.
                            Send(stream, PreLoginResponse());
                        }
                        else if (type == Login7)
                        {
                            // Only the user name and password are checked, against the single pair
                            // from the command line; the other LOGIN7 fields, such as a requested
                            // database, are ignored, and a logon with no user name, as an
                            // integrated one, fails.
                            bool loggedOn = CheckLogin(message);
                            Send(stream, loggedOn ? LoginAck() : Error(18456, 14, "Login failed for user '" + ReadLoginField(message, 40) + "'."));
                            if (!loggedOn)
                            {
                                return;
                            }
                        }
                        else if (type == SqlBatch)
                        {
                            Send(stream, Batch(message));
                        }
                    }
                }
            }
            catch (IOException)
            {
                // the client went away
            }
        }

        /// <summary>One whole message: the packets up to the one with the end-of-message bit; null at the end of the stream.</summary>
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header, 8))
                {
                    return null;
                }
                type = header[0];
                byte[] payload = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(stream, payload, payload.Length))
                {
                    return null;
                }
                message.Write(payload, 0, payload.Length);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static bool ReadFully(Stream stream, byte[] buffer, int count)
        {
            for (int done = 0, n; done < count; done += n)
            {
                if ((n = stream.Read(buffer, done, count - done)) == 0)
                {
                    return false;
                }
            }
            return true;
        }

        private static void Send(Stream stream, byte[] message)
        {
            byte packetId = 1;
            int offset = 0;
            do
            {
                int length = Math.Min(PacketSize - 8, message.Length - offset);
                byte[] packet = new byte[8 + length];
                packet[0] = TabularResult;
                packet[1] = (byte)(offset + length == message.Length ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = packetId++;
                Buffer.BlockCopy(message, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            }
            while (offset < message.Length);
        }

        /// <summary>VERSION, ENCRYPTION (not supported), INSTOPT and MARS (off).</summary>
        private static byte[] PreLoginResponse()
        {
            byte[][] options = { new byte[] { 11, 0, 0x08, 0x34, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[] { 0x00 } };
            MemoryStream body = new MemoryStream();
            int offset = options.Length * 5 + 1;
            for (int token = 0; token < options.Length; token++)
            {
                body.Write(new byte[] { (byte)token, (byte)(offset >> 8), (byte)offset, 0, (byte)options[token].Length }, 0, 5);
                offset += options[token].Length;
            }
            body.WriteByte(0xFF);
            foreach (byte[] option in options)
            {
                body.Write(option, 0, option.Length);
            }
            return body.ToArray();
        }

        private static string ReadLoginField(byte[] message, int at)
        {
            return Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, at), 2 * BitConverter.ToUInt16(message, at + 2));
        }

        /// <summary>The password in LOGIN7 has each byte's nibbles swapped, then XORed with 0xA5.</summary>
        private static bool CheckLogin(byte[] message)
        {
            int offset = BitConverter.ToUInt16(message, 44);
            byte[] secret = new byte[2 * BitConverter.ToUInt16(message, 46)];
            for (int i = 0; i < secret.Length; i++)
            {
                int b = message[offset + i] ^ 0xA5;
                secret[i] = (byte)((b << 4) | (b >> 4));
            }
            return ReadLoginField(message, 40) == login && Encoding.Unicode.GetString(secret) == password;
        }

        private static byte[] LoginAck()
        {
            MemoryStream tokens = new MemoryStream();
            BinaryWriter ack = Token(tokens, 0xAD);
            ack.Write((byte)1);
            ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteBVarChar(ack, "SQL Server stand-in");
            ack.Write(new byte[] { 11, 0, 0x08, 0x34 });
            EndToken(tokens, ack);
            // At logon SQL Server also reports the database, language and collation; this stub
            // reports only the packet size, always its own 4096 bytes, whatever size the client
            // asked for.
            BinaryWriter packetSize = Token(tokens, 0xE3);
            packetSize.Write((byte)4);
            WriteBVarChar(packetSize, PacketSize.ToString());
            WriteBVarChar(packetSize, PacketSize.ToString());
            EndToken(tokens, packetSize);
            WriteDone(tokens, 0x0000, 0, 0);
            return tokens.ToArray();
        }

        private static byte[] Error(int number, byte severity, string text)
        {
            MemoryStream tokens = new MemoryStream();
            BinaryWriter error = Token(tokens, 0xAA);
            error.Write(number);
            error.Write((byte)1);
            error.Write(severity);
            error.Write((ushort)text.Length);
            error.Write(Encoding.Unicode.GetBytes(text));
            WriteBVarChar(error, "localhost");
            WriteBVarChar(error, String.Empty);
            error.Write(1);
            EndToken(tokens, error);
            WriteDone(tokens, 0x0002, 0, 0);
            return tokens.ToArray();
        }

        private static byte[] Batch(byte[] message)
        {
            string text = Encoding.Unicode.GetString(message, BitConverter.ToInt32(message, 0), message.Length - BitConverter.ToInt32(message, 0)).Trim();
            // Any other batch, however valid in SQL Server, gets this error, and so does this
            // query with a trailing semicolon or more than one space between words.
            if (!String.Equals(text, "SELECT * FROM sysdatabases", StringComparison.OrdinalIgnoreCase))
            {
                return Error(102, 15, "The SQL Server stand-in only answers SELECT * FROM sysdatabases.");
            }
            MemoryStream tokens = new MemoryStream();
            BinaryWriter w = new BinaryWriter(tokens);
            // Only the name and dbid columns are sent, while SQL Server's sysdatabases has more,
            // such as crdate and filename.
            w.Write((byte)0x81);
            w.Write((ushort)2);
            // name nvarchar(128): user type, flags, type, maximum length in bytes, collation
            w.Write(0);
            w.Write((ushort)0);
            w.Write((byte)0xE7);
            w.Write((ushort)256);
            w.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
            WriteBVarChar(w, "name");
            // dbid smallint, the fixed-length form
            w.Write(0);
            w.Write((ushort)0);
            w.Write((byte)0x34);
            WriteBVarChar(w, "dbid");
            string[] names = File.ReadAllLines(Path.Combine(dataFolder, "databases.txt"));
            long rows = 0;
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i].Trim();
                if (name.Length > 0)
                {
                    w.Write((byte)0xD1);
                    w.Write((ushort)(2 * name.Length));
                    w.Write(Encoding.Unicode.GetBytes(name));
                    w.Write((short)(i + 1));
                    rows++;
                }
            }
            WriteDone(tokens, 0x0010, 0xC1, rows);
            return tokens.ToArray();
        }

        /// <summary>Starts a token whose body is written to the returned writer and framed by EndToken.</summary>
        private static BinaryWriter Token(MemoryStream tokens, byte type)
        {
            tokens.WriteByte(type);
            return new BinaryWriter(new MemoryStream());
        }

        private static void EndToken(MemoryStream tokens, BinaryWriter body)
        {
            byte[] bytes = ((MemoryStream)body.BaseStream).ToArray();
            tokens.Write(BitConverter.GetBytes((ushort)bytes.Length), 0, 2);
            tokens.Write(bytes, 0, bytes.Length);
        }

        private static void WriteDone(MemoryStream tokens, ushort status, ushort command, long rows)
        {
            BinaryWriter w = new BinaryWriter(tokens);
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write(command);
            w.Write(rows);
            w.Flush();
        }

        private static void WriteBVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
