// A stand-in for Microsoft SQL Server, which can't run on these machines; it is not SQL Server.
// It listens on 127.0.0.1 and speaks the part of TDS 7.4 that DataPoolingService's
// System.Data.SqlClient calls use: PRELOGIN (no encryption), LOGIN7, SQL batches, sp_executesql
// and transaction requests. Each login opens a MariaDB connection with the login's user, password
// and database, and each statement runs there, after two T-SQL forms are rewritten:
// CONVERT(date, x) to DATE(x) and GETDATE() to NOW().
// Usage: SqlServerStandIn.exe [port, default 1433] [MariaDB host:port, default 127.0.0.1:3306]
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MySql.Data.MySqlClient;

namespace SqlServerStandIn
{
    static class Program
    {
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            string[] mariaDb = (args.Length > 1 ? args[1] : "127.0.0.1:3306").Split(':');
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                var session = new Session(client.GetStream(), mariaDb[0], uint.Parse(mariaDb[1]));
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>
    /// One client connection and the MariaDB connection behind it.
    /// </summary>
    class Session
    {
        // LCID 0x0409 with sort id 52: SqlClient encodes varchar parameters in code page 1252.
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly Encoding VarChar = Encoding.GetEncoding(1252);

        readonly Stream stream;
        readonly string host;
        readonly uint port;
        MySqlConnection mariaDb;
        int packetSize = 4096;
        long transactions;

        public Session(Stream stream, string host, uint port)
        {
            this.stream = stream;
            this.host = host;
            this.port = port;
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] message;
                while ((message = ReadMessage(out type)) != null)
                {
                    try
                    {
                        // Other message types, attention among them, get no reply here, while SQL
                        // Server answers an attention with a DONE token marking it acknowledged.
                        if (type == 0x12) PreLogin();
                        else if (type == 0x10) Login(message);
                        else if (type == 0x01) Batch(message);
                        else if (type == 0x03) Rpc(message);
                        else if (type == 0x0E) TransactionManager(message);
                    }
                    catch (Exception e) when (!(e is IOException))
                    {
                        // What MariaDB or this stand-in refuses reaches SqlClient as a SqlException.
                        var w = Writer();
                        // Every failure goes out as error 50000, state 1, severity 16, carrying
                        // the exception's message, where SQL Server sends each error's own number
                        // and severity.
                        Error(w, e.Message);
                        Done(w, 0x02, 0, 0);
                        Send(w);
                    }
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                mariaDb?.Dispose();
                stream.Dispose();
            }
        }

        byte[] ReadMessage(out byte type)
        {
            var message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadExactly(header)) return null;
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadExactly(body)) return null;
                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            type = header[0];
            return message.ToArray();
        }

        bool ReadExactly(byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0) return false;
            return true;
        }

        static BinaryWriter Writer()
        {
            return new BinaryWriter(new MemoryStream());
        }

        // Sends the tokens as one tabular result, split into packets of the negotiated size.
        void Send(BinaryWriter w)
        {
            byte[] data = ((MemoryStream)w.BaseStream).ToArray();
            int offset = 0;
            byte id = 1;
            do
            {
                int length = Math.Min(packetSize - 8, data.Length - offset);
                bool last = offset + length == data.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id++, 0 }, 0, 8);
                stream.Write(data, offset, length);
                offset += length;
            } while (offset < data.Length);
            stream.Flush();
        }

        void PreLogin()
        {
            // VERSION at offset 11 (6 bytes), ENCRYPTION at offset 17 (1 byte): 2, not supported.
            var w = Writer();
            // The client's PRELOGIN options are not read and encryption is always refused, while
            // SQL Server can agree to encrypt the login or the whole connection.
            w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
            Send(w);
        }

        void Login(byte[] m)
        {
            string database = LoginString(m, 68);
            var builder = new MySqlConnectionStringBuilder
            {
                Server = host,
                Port = port,
                UserID = LoginString(m, 40),
                Password = LoginString(m, 44),
                Database = database,
                SslMode = MySqlSslMode.None
            };
            mariaDb = new MySqlConnection(builder.ConnectionString);
            mariaDb.Open();
            int requested = BitConverter.ToInt32(m, 8);

            var w = Writer();
            EnvChange(w, 1, BVarChar(database), BVarChar("master"));
            EnvChange(w, 7, BVarByte(Collation), BVarByte(new byte[0]));
            string name = "SqlServerStandIn";
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + name.Length * 2 + 4));
            // The acknowledgement always claims TDS 7.4 whatever version the LOGIN7 asks for,
            // where SQL Server answers with the version it settles on.
            w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
            w.Write(BVarChar(name));
            w.Write(new byte[] { 16, 0, 0, 0 });
            EnvChange(w, 4, BVarChar(requested.ToString()), BVarChar(packetSize.ToString()));
            Done(w, 0, 0, 0);
            Send(w);
            packetSize = requested;
        }

        // A LOGIN7 string from its offset and length at 'at'; the password's scrambling is undone.
        static string LoginString(byte[] m, int at)
        {
            byte[] bytes = new byte[BitConverter.ToUInt16(m, at + 2) * 2];
            Array.Copy(m, BitConverter.ToUInt16(m, at), bytes, 0, bytes.Length);
            if (at == 44)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    int b = bytes[i] ^ 0xA5;
                    bytes[i] = (byte)(b << 4 | b >> 4);
                }
            }
            return Encoding.Unicode.GetString(bytes);
        }

        void Batch(byte[] m)
        {
            int headers = BitConverter.ToInt32(m, 0);
            Execute(Encoding.Unicode.GetString(m, headers, m.Length - headers), new List<MySqlParameter>());
        }

        // sp_executesql: the statement, the parameters' declaration, then the parameters.
        void Rpc(byte[] m)
        {
            int p = BitConverter.ToInt32(m, 0);
            int nameLength = BitConverter.ToUInt16(m, p);
            p += 2 + (nameLength == 0xFFFF ? 2 : nameLength * 2) + 2;
            var values = new List<MySqlParameter>();
            while (p < m.Length)
            {
                string name = Encoding.Unicode.GetString(m, p + 1, m[p] * 2);
                p += 1 + m[p] * 2 + 1;
                values.Add(new MySqlParameter(name, ReadValue(m, ref p)));
            }
            string sql = (string)values[0].Value;
            values.RemoveRange(0, 2);
            Execute(sql, values);
        }

        static object ReadValue(byte[] m, ref int p)
        {
            byte type = m[p++];
            int at, length;
            switch (type)
            {
                case 0xA7: // varchar
                case 0xE7: // nvarchar
                    p += 7;
                    length = BitConverter.ToUInt16(m, p);
                    p += 2;
                    if (length == 0xFFFF) return DBNull.Value;
                    p += length;
                    return (type == 0xE7 ? Encoding.Unicode : VarChar).GetString(m, p - length, length);
                case 0x6A: // decimal
                case 0x6C: // numeric
                    byte scale = m[p + 2];
                    p += 3;
                    length = m[p++];
                    at = p;
                    p += length;
                    if (length == 0) return DBNull.Value;
                    return new decimal(BitConverter.ToInt32(m, at + 1), length > 5 ? BitConverter.ToInt32(m, at + 5) : 0,
                        length > 9 ? BitConverter.ToInt32(m, at + 9) : 0, m[at] == 0, scale);
            }
            p++;
            length = m[p++];
            at = p;
            p += length;
            if (length == 0) return DBNull.Value;
            switch (type)
            {
                case 0x26: // int, tinyint, bigint
                    if (length == 1) return m[at];
                    if (length == 4) return BitConverter.ToInt32(m, at);
                    return BitConverter.ToInt64(m, at);
                case 0x6D: // float
                    return BitConverter.ToDouble(m, at);
                case 0x6F: // datetime: days since 1900 and 1/300 seconds
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(m, at))
                        .AddTicks((long)Math.Round(BitConverter.ToUInt32(m, at + 4) * (TimeSpan.TicksPerSecond / 300.0)));
            }
            // Parameters of other TDS types, such as bit or smallint, are refused here, while SQL
            // Server accepts them.
            throw new NotSupportedException("The stand-in does not read TDS type 0x" + type.ToString("X2"));
        }

        void TransactionManager(byte[] m)
        {
            int request = BitConverter.ToUInt16(m, BitConverter.ToInt32(m, 0));
            byte[] descriptor = BVarByte(BitConverter.GetBytes(request == 5 ? ++transactions : transactions));
            var w = Writer();
            if (request == 5)
            {
                Run("START TRANSACTION");
                EnvChange(w, 8, descriptor, BVarByte(new byte[0]));
            }
            else
            {
                Run(request == 7 ? "COMMIT" : "ROLLBACK");
                EnvChange(w, (byte)(request == 7 ? 9 : 10), BVarByte(new byte[0]), descriptor);
            }
            Done(w, 0, 0, 0);
            Send(w);
        }

        void Run(string sql)
        {
            using (var command = new MySqlCommand(sql, mariaDb))
                command.ExecuteNonQuery();
        }

        void Execute(string sql, List<MySqlParameter> parameters)
        {
            sql = Regex.Replace(sql, @"GETDATE\(\)", "NOW()", RegexOptions.IgnoreCase);
            // Only these two rewrites are made, so any other T-SQL, such as TOP or square-bracket
            // names, reaches MariaDB unchanged.
            sql = Regex.Replace(sql, @"CONVERT\s*\(\s*date\s*,\s*([\w.]+(?:\(\))?)\s*\)", "DATE($1)", RegexOptions.IgnoreCase);
            var w = Writer();
            int affected;
            using (var command = new MySqlCommand(sql, mariaDb))
            {
                command.Parameters.AddRange(parameters.ToArray());
                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount > 0) ResultSet(w, reader);
                    } while (reader.NextResult());
                    reader.Close();
                    affected = reader.RecordsAffected;
                }
            }
            Done(w, (ushort)(affected >= 0 ? 0x10 : 0), 0, Math.Max(affected, 0));
            Send(w);
        }

        // COLMETADATA, a ROW token a row and DONE. Strings go as nvarchar, floats as float(53).
        static void ResultSet(BinaryWriter w, MySqlDataReader reader)
        {
            int n = reader.FieldCount;
            var codes = new TypeCode[n];
            var scales = new byte[n];
            DataTable schema = reader.GetSchemaTable();
            w.Write((byte)0x81);
            w.Write((ushort)n);
            for (int i = 0; i < n; i++)
            {
                codes[i] = Type.GetTypeCode(reader.GetFieldType(i));
                w.Write(0);
                w.Write((ushort)0x0001);
                switch (codes[i])
                {
                    case TypeCode.String:
                        // Every string column is described as nvarchar(4000) whatever its declared
                        // type, while SQL Server reports the column's own type and length.
                        w.Write((byte)0xE7);
                        w.Write((ushort)8000);
                        w.Write(Collation);
                        break;
                    case TypeCode.Decimal:
                        scales[i] = Convert.ToByte(schema.Rows[i]["NumericScale"]);
                        // Decimal columns always claim precision 38, while SQL Server reports the
                        // column's declared precision.
                        w.Write(new byte[] { 0x6A, 17, 38, scales[i] });
                        break;
                    default:
                        w.Write(FixedType(codes[i]));
                        break;
                }
                w.Write(BVarChar(reader.GetName(i)));
            }
            long rows = 0;
            for (; reader.Read(); rows++)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < n; i++)
                    WriteValue(w, reader.GetValue(i), codes[i], scales[i]);
            }
            Done(w, 0x11, 0xC1, rows);
        }

        // The TDS type and length of a fixed-size column.
        static byte[] FixedType(TypeCode code)
        {
            switch (code)
            {
                case TypeCode.Boolean: return new byte[] { 0x68, 1 };
                case TypeCode.SByte:
                case TypeCode.Byte: return new byte[] { 0x26, 1 };
                case TypeCode.Int32: return new byte[] { 0x26, 4 };
                case TypeCode.Int64: return new byte[] { 0x26, 8 };
                case TypeCode.Double: return new byte[] { 0x6D, 8 };
                case TypeCode.DateTime: return new byte[] { 0x6F, 8 };
            }
            // Other column types, such as Int16 or Single, are refused here, while SQL Server
            // would send them as smallint or real.
            throw new NotSupportedException("The stand-in does not send " + code + " columns");
        }

        static void WriteValue(BinaryWriter w, object value, TypeCode code, byte scale)
        {
            if (value is DBNull)
            {
                if (code == TypeCode.String) w.Write((ushort)0xFFFF);
                else w.Write((byte)0);
                return;
            }
            switch (code)
            {
                case TypeCode.String:
                    byte[] text = Encoding.Unicode.GetBytes((string)value);
                    w.Write((ushort)text.Length);
                    w.Write(text);
                    return;
                case TypeCode.Decimal:
                    decimal d = (decimal)value;
                    int[] bits = decimal.GetBits(decimal.Truncate(Math.Abs(d) * (decimal)Math.Pow(10, scale)));
                    w.Write((byte)17);
                    w.Write((byte)(d < 0 ? 0 : 1));
                    w.Write(bits[0]);
                    w.Write(bits[1]);
                    w.Write(bits[2]);
                    w.Write(0);
                    return;
                case TypeCode.DateTime:
                    DateTime t = (DateTime)value;
                    w.Write((byte)8);
                    w.Write((t.Date - new DateTime(1900, 1, 1)).Days);
                    w.Write((uint)Math.Round(t.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                    return;
            }
            byte length = FixedType(code)[1];
            w.Write(length);
            if (code == TypeCode.Boolean) w.Write((bool)value);
            else if (code == TypeCode.Double) w.Write((double)value);
            else if (length == 1) w.Write(Convert.ToByte(value));
            else if (length == 4) w.Write(Convert.ToInt32(value));
            else w.Write(Convert.ToInt64(value));
        }

        static byte[] BVarChar(string s)
        {
            byte[] bytes = new byte[1 + s.Length * 2];
            bytes[0] = (byte)s.Length;
            Encoding.Unicode.GetBytes(s, 0, s.Length, bytes, 1);
            return bytes;
        }

        static byte[] BVarByte(byte[] value)
        {
            byte[] bytes = new byte[1 + value.Length];
            bytes[0] = (byte)value.Length;
            value.CopyTo(bytes, 1);
            return bytes;
        }

        static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + newValue.Length + oldValue.Length));
            w.Write(type);
            w.Write(newValue);
            w.Write(oldValue);
        }

        static void Done(BinaryWriter w, ushort status, ushort command, long count)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write(command);
            w.Write(count);
        }

        static void Error(BinaryWriter w, string message)
        {
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + 1 + 4));
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            w.Write((byte)0);
            w.Write((byte)0);
            w.Write(0);
        }
    }
}
