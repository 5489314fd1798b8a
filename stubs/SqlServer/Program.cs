// Stand-in for Microsoft SQL Server, which can't be had on these machines: a small TDS server that
// hands every statement on to a SQLite database file, mapping the T-SQL that the library and
// SqlClient send. It speaks TDS 7.4 without encryption, to any user and password.
//   dotnet run --project stubs/SqlServer -- <port> <database file>
// It listens on 127.0.0.1:<port> and stops when its standard input ends.
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace JALMENIA.ApplicationStandard.Stubs.SqlServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string databaseFile = Path.GetFullPath(args[1]);
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SqlServer stand-in listening on 127.0.0.1:{0}, database {1}", port, databaseFile);

            Thread acceptor = new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => new Session(client, databaseFile).Run()) { IsBackground = true }.Start();
                }
            });
            acceptor.IsBackground = true;
            acceptor.Start();

            Console.In.ReadToEnd();
        }
    }

    /// <summary>
    /// One client connection, with its own SQLite connection and transaction.
    /// </summary>
    public class Session
    {
        #region TDS constants
        private const byte SqlBatch = 0x01, Rpc = 0x03, TabularResult = 0x04, Attention = 0x06,
            TransactionManager = 0x0E, Login7 = 0x10, PreLogin = 0x12;
        private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        private const ushort CmdSelect = 0xC1, CmdInsert = 0xC3, CmdDelete = 0xC4, CmdUpdate = 0xC5;
        private const int PacketSize = 4096;
        // Latin1_General_CI_AS
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime BaseDate = new DateTime(1900, 1, 1);
        #endregion

        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly SqliteConnection _connection;
        private long _transactionId;

        public Session(TcpClient client, string databaseFile)
        {
            _client = client;
            _stream = client.GetStream();
            _connection = new SqliteConnection("Data Source=" + databaseFile + ";Pooling=False");
            _connection.Open();
            raw.sqlite3_busy_timeout(_connection.Handle, 10000);
            Exec("pragma journal_mode = wal");
            // These views stand in for INFORMATION_SCHEMA.TABLES and COLUMNS, which Translate
            // points to. Catalog is always 'master', schema is always 'dbo', and the length,
            // precision and character-set columns are always null; SQL Server fills all of these
            // from the real database.
            Exec("create temp view INFORMATION_SCHEMA_TABLES as select 'master' as TABLE_CATALOG, 'dbo' as TABLE_SCHEMA, name as TABLE_NAME, " +
                "case type when 'view' then 'VIEW' else 'BASE TABLE' end as TABLE_TYPE from main.sqlite_master " +
                "where type in ('table', 'view') and name not like 'sqlite%'");
            Exec("create temp view INFORMATION_SCHEMA_COLUMNS as select 'master' as TABLE_CATALOG, 'dbo' as TABLE_SCHEMA, t.name as TABLE_NAME, " +
                "c.name as COLUMN_NAME, c.cid + 1 as ORDINAL_POSITION, c.dflt_value as COLUMN_DEFAULT, " +
                "case c.\"notnull\" when 0 then 'YES' else 'NO' end as IS_NULLABLE, lower(c.type) as DATA_TYPE, " +
                "null as CHARACTER_MAXIMUM_LENGTH, null as CHARACTER_OCTET_LENGTH, null as NUMERIC_PRECISION, null as NUMERIC_PRECISION_RADIX, " +
                "null as NUMERIC_SCALE, null as DATETIME_PRECISION, null as CHARACTER_SET_CATALOG, null as CHARACTER_SET_SCHEMA, " +
                "null as CHARACTER_SET_NAME, null as COLLATION_CATALOG " +
                "from main.sqlite_master t join pragma_table_info(t.name) c where t.type in ('table', 'view') and t.name not like 'sqlite%'");
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] message;
                while ((message = ReadMessage(out type)) != null)
                {
                    switch (type)
                    {
                        case PreLogin: AnswerPreLogin(); break;
                        case Login7: AnswerLogin(); break;
                        case SqlBatch: Execute(Encoding.Unicode.GetString(message, SkipHeaders(message), message.Length - SkipHeaders(message)), null, false); break;
                        case Rpc: ExecuteRpc(message); break;
                        case TransactionManager: ManageTransaction(message); break;
                        // Batches run to completion before the next message is read, so an
                        // attention request is only acknowledged. SQL Server would also stop the
                        // running batch.
                        case Attention: Send(Done(new TokenWriter(), 0xFD, DoneAttention, 0, 0)); break;
                    }
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                _connection.Dispose();
                _client.Close();
            }
        }

        #region Packets
        private byte[] ReadMessage(out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadFully(header, 8))
                    return null;
                type = header[0];
                byte[] body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
                if (!ReadFully(body, body.Length))
                    return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        private bool ReadFully(byte[] buffer, int count)
        {
            int offset = 0;
            while (offset < count)
            {
                int read = _stream.Read(buffer, offset, count - offset);
                if (read <= 0)
                    return false;
                offset += read;
            }
            return true;
        }

        private void Send(TokenWriter tokens)
        {
            byte[] payload = tokens.ToArray();
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(PacketSize - 8, payload.Length - offset);
                byte[] packet = new byte[length + 8];
                packet[0] = TabularResult;
                packet[1] = (byte)(offset + length == payload.Length ? 0x01 : 0x00);
                BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
                packet[6] = packetId++;
                Array.Copy(payload, offset, packet, 8, length);
                _stream.Write(packet, 0, packet.Length);
                offset += length;
            }
            while (offset < payload.Length);
        }

        /// <summary>The offset past the ALL_HEADERS of a batch, RPC or transaction request.</summary>
        private static int SkipHeaders(byte[] message)
        {
            return (int)BinaryPrimitives.ReadUInt32LittleEndian(message);
        }
        #endregion

        #region Login
        private void AnswerPreLogin()
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, MARS (off)
            TokenWriter w = new TokenWriter();
            byte[] options = { 0x00, 6, 0x01, 1, 0x02, 1, 0x04, 1 };
            ushort offset = (ushort)(options.Length / 2 * 5 + 1);
            for (int i = 0; i < options.Length; i += 2)
            {
                w.Byte(options[i]);
                w.UShortBigEndian(offset);
                w.UShortBigEndian(options[i + 1]);
                offset += options[i + 1];
            }
            w.Byte(0xFF);
            w.Bytes(new byte[] { 9, 0, 0, 0, 0, 0 });
            w.Byte(0x02);
            w.Byte(0x00);
            w.Byte(0x00);
            Send(w);
        }

        private void AnswerLogin()
        {
            TokenWriter w = new TokenWriter();
            // The database is reported as master whatever the login names, while SQL Server
            // switches to the login's database.
            EnvChange(w, 1, "master", "master");
            w.Byte(0xE3);
            w.UShort(8);
            w.Byte(7);
            w.Byte(5);
            w.Bytes(Collation);
            w.Byte(0);

            TokenWriter loginAck = new TokenWriter();
            loginAck.Byte(1);
            loginAck.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            loginAck.BVarChar("SqlServer stand-in");
            loginAck.Bytes(new byte[] { 9, 0, 0, 0 });
            w.Byte(0xAD);
            w.UShort((ushort)loginAck.Length);
            w.Bytes(loginAck.ToArray());

            // The packet size is fixed at 4096, while SQL Server answers with the size the client
            // asks for in its login.
            EnvChange(w, 4, PacketSize.ToString(), PacketSize.ToString());
            Send(Done(w, 0xFD, 0, 0, 0));
        }

        private static void EnvChange(TokenWriter w, byte type, string newValue, string oldValue)
        {
            w.Byte(0xE3);
            w.UShort((ushort)(3 + 2 * (newValue.Length + oldValue.Length)));
            w.Byte(type);
            w.BVarChar(newValue);
            w.BVarChar(oldValue);
        }
        #endregion

        #region Transactions
        private void ManageTransaction(byte[] message)
        {
            ushort request = BinaryPrimitives.ReadUInt16LittleEndian(message.AsSpan(SkipHeaders(message)));
            TokenWriter w = new TokenWriter();
            byte[] descriptor = BitConverter.GetBytes(_transactionId);
            try
            {
                // Only begin, commit and rollback are handled, and the transaction name and
                // isolation level in the request are ignored. Any other request, such as a save
                // point, gets an error, while SQL Server handles it.
                switch (request)
                {
                    case 5:
                        Exec("begin");
                        descriptor = BitConverter.GetBytes(++_transactionId);
                        w.Byte(0xE3); w.UShort(11); w.Byte(8); w.Byte(8); w.Bytes(descriptor); w.Byte(0);
                        break;
                    case 7:
                    case 8:
                        Exec(request == 7 ? "commit" : "rollback");
                        w.Byte(0xE3); w.UShort(11); w.Byte((byte)(request == 7 ? 9 : 10)); w.Byte(0); w.Byte(8); w.Bytes(descriptor);
                        break;
                    default:
                        throw new NotSupportedException("Transaction manager request " + request);
                }
                Send(Done(w, 0xFD, 0, 0, 0));
            }
            catch (Exception e)
            {
                Send(Done(Error(w, e.Message), 0xFD, DoneError, 0, 0));
            }
        }
        #endregion

        #region Statements
        private void Exec(string sql)
        {
            if (raw.sqlite3_exec(_connection.Handle, sql) != raw.SQLITE_OK)
                throw new InvalidOperationException(raw.sqlite3_errmsg(_connection.Handle).utf8_to_string());
        }

        /// <summary>
        /// sp_executesql: the statement, its parameter declarations, then the parameters by name.
        /// </summary>
        private void ExecuteRpc(byte[] message)
        {
            PacketReader r = new PacketReader(message, SkipHeaders(message));
            ushort nameLength = r.UShort();
            string procedure = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "?") : r.Chars(nameLength);
            r.UShort();

            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            while (!r.AtEnd)
            {
                string name = r.Chars(r.Byte());
                r.Byte();
                parameters.Add(new KeyValuePair<string, object>(name, r.TypedValue()));
            }

            // Only sp_executesql is run. A stored procedure call gets an error here, while SQL
            // Server would run the procedure.
            if (procedure.ToLowerInvariant() != "sp_executesql")
            {
                Send(Done(Error(new TokenWriter(), "Procedure not supported: " + procedure), 0xFE, DoneError, 0, 0));
                return;
            }

            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // The declarations in the second parameter are not read, so declared types and output
            // parameters have no effect. No output values are sent back, and the return status is
            // always 0.
            for (int i = 2; i < parameters.Count; i++)
                values[parameters[i].Key] = parameters[i].Value;
            Execute((string)parameters[0].Value, values, true);
        }

        /// <summary>
        /// Runs each statement of the batch, answering its rows and row count; an error ends the batch.
        /// </summary>
        private void Execute(string sql, Dictionary<string, object> parameters, bool rpc)
        {
            TokenWriter w = new TokenWriter();
            byte doneToken = (byte)(rpc ? 0xFF : 0xFD);
            ushort status = 0;
            string tail = Translate(sql);
            while (!string.IsNullOrWhiteSpace(tail))
            {
                sqlite3_stmt statement;
                if (raw.sqlite3_prepare_v2(_connection.Handle, tail, out statement, out tail) != raw.SQLITE_OK)
                {
                    Error(w, raw.sqlite3_errmsg(_connection.Handle).utf8_to_string());
                    status = DoneError;
                    break;
                }
                using (statement)
                {
                    if (statement.IsInvalid)
                        continue;
                    if (!Step(statement, parameters, w, doneToken))
                    {
                        status = DoneError;
                        break;
                    }
                }
            }

            if (rpc)
            {
                w.Byte(0x79);
                w.Int(0);
            }
            Send(Done(w, (byte)(rpc ? 0xFE : 0xFD), status, 0, 0));
        }

        private bool Step(sqlite3_stmt statement, Dictionary<string, object> parameters, TokenWriter w, byte doneToken)
        {
            for (int i = 1; i <= raw.sqlite3_bind_parameter_count(statement); i++)
            {
                object value;
                string name = raw.sqlite3_bind_parameter_name(statement, i).utf8_to_string();
                if (parameters == null || name == null || !parameters.TryGetValue(name, out value))
                {
                    Error(w, "Must declare the scalar variable \"" + name + "\".");
                    return false;
                }
                Bind(statement, i, value);
            }

            int columnCount = raw.sqlite3_column_count(statement);
            List<object[]> rows = new List<object[]>();
            int result;
            while ((result = raw.sqlite3_step(statement)) == raw.SQLITE_ROW)
            {
                object[] row = new object[columnCount];
                for (int i = 0; i < columnCount; i++)
                    row[i] = ColumnValue(statement, i);
                rows.Add(row);
            }
            if (result != raw.SQLITE_DONE)
            {
                Error(w, raw.sqlite3_errmsg(_connection.Handle).utf8_to_string());
                return false;
            }

            if (columnCount > 0)
            {
                ColumnType[] types = new ColumnType[columnCount];
                w.Byte(0x81);
                w.UShort((ushort)columnCount);
                for (int i = 0; i < columnCount; i++)
                {
                    types[i] = ColumnType.Of(raw.sqlite3_column_decltype(statement, i).utf8_to_string(), rows.Select(row => row[i]).FirstOrDefault(value => value != DBNull.Value));
                    w.UInt(0);
                    w.UShort(0x0001);
                    types[i].WriteTypeInfo(w);
                    w.BVarChar(raw.sqlite3_column_name(statement, i).utf8_to_string());
                }
                foreach (object[] row in rows)
                {
                    w.Byte(0xD1);
                    for (int i = 0; i < columnCount; i++)
                        types[i].WriteValue(w, row[i]);
                }
                Done(w, doneToken, DoneMore | DoneCount, CmdSelect, rows.Count);
            }
            else
            {
                string verb = raw.sqlite3_sql(statement).utf8_to_string().TrimStart().Split(' ', '\t', '\r', '\n')[0].ToLowerInvariant();
                ushort command = verb == "insert" ? CmdInsert : verb == "update" ? CmdUpdate : verb == "delete" ? CmdDelete : (ushort)0;
                if (command == 0)
                    Done(w, doneToken, DoneMore, 0, 0);
                else
                    Done(w, doneToken, DoneMore | DoneCount, command, raw.sqlite3_changes(_connection.Handle));
            }
            return true;
        }

        /// <summary>
        /// The T-SQL that the library and SqlClient send, in SQLite's words.
        /// </summary>
        private static string Translate(string sql)
        {
            // Rewrites by pattern instead of parsing T-SQL, and any other T-SQL goes to SQLite
            // unchanged. For example, "select scope_identity()" becomes "; select
            // last_insert_rowid()", a separate statement giving the last rowid inserted on this
            // connection.
            sql = Regex.Replace(sql, @"with\s*\(\s*nolock\s*\)", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bselect\s+scope_identity\s*\(\s*\)", "; select last_insert_rowid()", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bint\s+identity\s*\(\s*\d+\s*,\s*\d+\s*\)(\s+not\s+null)?(\s+primary\s+key)?", "integer primary key autoincrement", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"(?<![\w'])N'", "'");
            return Regex.Replace(sql, @"\bINFORMATION_SCHEMA\.(TABLES|COLUMNS)\b", "INFORMATION_SCHEMA_$1", RegexOptions.IgnoreCase);
        }

        private static void Bind(sqlite3_stmt statement, int index, object value)
        {
            if (value == null || value == DBNull.Value)
                raw.sqlite3_bind_null(statement, index);
            else if (value is bool)
                raw.sqlite3_bind_int64(statement, index, (bool)value ? 1 : 0);
            else if (value is long || value is int || value is short || value is byte)
                raw.sqlite3_bind_int64(statement, index, Convert.ToInt64(value));
            else if (value is double || value is decimal)
                raw.sqlite3_bind_double(statement, index, Convert.ToDouble(value));
            else if (value is DateTime)
                raw.sqlite3_bind_text(statement, index, ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
            else if (value is Guid)
                raw.sqlite3_bind_blob(statement, index, ((Guid)value).ToByteArray());
            else if (value is byte[])
                raw.sqlite3_bind_blob(statement, index, (byte[])value);
            else
                raw.sqlite3_bind_text(statement, index, value.ToString());
        }

        private static object ColumnValue(sqlite3_stmt statement, int index)
        {
            switch (raw.sqlite3_column_type(statement, index))
            {
                case raw.SQLITE_INTEGER: return raw.sqlite3_column_int64(statement, index);
                case raw.SQLITE_FLOAT: return raw.sqlite3_column_double(statement, index);
                case raw.SQLITE_TEXT: return raw.sqlite3_column_text(statement, index).utf8_to_string();
                case raw.SQLITE_BLOB: return raw.sqlite3_column_blob(statement, index).ToArray();
                default: return DBNull.Value;
            }
        }

        private static TokenWriter Error(TokenWriter w, string message)
        {
            TokenWriter error = new TokenWriter();
            error.Int(50000);
            error.Byte(1);
            error.Byte(16);
            error.UShort((ushort)message.Length);
            error.Bytes(Encoding.Unicode.GetBytes(message));
            error.BVarChar("SqlServer stand-in");
            error.BVarChar("");
            error.Int(1);
            w.Byte(0xAA);
            w.UShort((ushort)error.Length);
            w.Bytes(error.ToArray());
            return w;
        }

        private static TokenWriter Done(TokenWriter w, byte token, ushort status, ushort command, long count)
        {
            w.Byte(token);
            w.UShort(status);
            w.UShort(command);
            w.Long(count);
            return w;
        }
        #endregion

        #region Types
        /// <summary>
        /// The TDS type of a result column, from its declared type or else from its first value.
        /// </summary>
        private class ColumnType
        {
            private byte _type;
            private byte _length;
            private byte _precision;
            private byte _scale;

            public static ColumnType Of(string declaredType, object firstValue)
            {
                // A column with no declared type, such as an expression, is typed from its first
                // non-null value, and is nvarchar when every value is null. SQL Server derives the
                // type from the expression itself.
                if (declaredType == null)
                    declaredType = firstValue is long ? "bigint" : firstValue is double ? "float" : firstValue is byte[] ? "varbinary" : "nvarchar";
                Match match = Regex.Match(declaredType.ToLowerInvariant(), @"^\s*(\w+)\s*(?:\(\s*(\d+)\s*(?:,\s*(\d+)\s*)?\))?");
                string name = match.Groups[1].Value;
                switch (name)
                {
                    case "int": case "integer": return new ColumnType { _type = 0x26, _length = 4 };
                    case "bigint": return new ColumnType { _type = 0x26, _length = 8 };
                    case "smallint": return new ColumnType { _type = 0x26, _length = 2 };
                    case "tinyint": return new ColumnType { _type = 0x26, _length = 1 };
                    case "bit": return new ColumnType { _type = 0x68, _length = 1 };
                    case "money": case "smallmoney": return new ColumnType { _type = 0x6E, _length = 8 };
                    case "float": case "real": case "double": return new ColumnType { _type = 0x6D, _length = 8 };
                    case "datetime": case "datetime2": case "smalldatetime": case "date": return new ColumnType { _type = 0x6F, _length = 8 };
                    case "uniqueidentifier": return new ColumnType { _type = 0x24, _length = 16 };
                    case "varbinary": case "binary": case "image": case "blob": return new ColumnType { _type = 0xA5 };
                    case "decimal": case "numeric":
                        return new ColumnType
                        {
                            _type = 0x6A, _length = 17,
                            _precision = (byte)(match.Groups[2].Success ? int.Parse(match.Groups[2].Value) : 18),
                            _scale = (byte)(match.Groups[3].Success ? int.Parse(match.Groups[3].Value) : 0)
                        };
                    // Any other declared type, such as varchar(20) or text, goes out as
                    // nvarchar(max), while SQL Server reports the declared type and length.
                    default: return new ColumnType { _type = 0xE7 };
                }
            }

            public void WriteTypeInfo(TokenWriter w)
            {
                w.Byte(_type);
                if (_type == 0xA5 || _type == 0xE7)
                {
                    w.UShort(0xFFFF);
                    if (_type == 0xE7)
                        w.Bytes(Collation);
                    return;
                }
                w.Byte(_length);
                if (_type == 0x6A)
                {
                    w.Byte(_precision);
                    w.Byte(_scale);
                }
            }

            public void WriteValue(TokenWriter w, object value)
            {
                if (_type == 0xA5 || _type == 0xE7)
                {
                    if (value == DBNull.Value)
                    {
                        w.Long(-1);
                        return;
                    }
                    byte[] data = _type == 0xA5 ? (value as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture)))
                        : Encoding.Unicode.GetBytes(value is byte[] ? Convert.ToBase64String((byte[])value) : Convert.ToString(value, CultureInfo.InvariantCulture));
                    w.Long(data.Length);
                    if (data.Length > 0)
                    {
                        w.Int(data.Length);
                        w.Bytes(data);
                    }
                    w.Int(0);
                    return;
                }
                if (value == DBNull.Value)
                {
                    w.Byte(0);
                    return;
                }

                w.Byte(_length);
                CultureInfo invariant = CultureInfo.InvariantCulture;
                switch (_type)
                {
                    case 0x26:
                        long integer = Convert.ToInt64(value, invariant);
                        for (int i = 0; i < _length; i++)
                            w.Byte((byte)(integer >> (8 * i)));
                        break;
                    case 0x68:
                        w.Byte((byte)(Convert.ToInt64(value, invariant) != 0 ? 1 : 0));
                        break;
                    case 0x6E:
                        long money = (long)Math.Round(Convert.ToDecimal(value, invariant) * 10000m);
                        w.Int((int)(money >> 32));
                        w.Int((int)money);
                        break;
                    case 0x6D:
                        w.Long(BitConverter.DoubleToInt64Bits(Convert.ToDouble(value, invariant)));
                        break;
                    case 0x6F:
                        DateTime dateTime = value is string ? DateTime.Parse((string)value, invariant) : Convert.ToDateTime(value, invariant);
                        w.Int((dateTime.Date - BaseDate).Days);
                        w.Int((int)Math.Round(dateTime.TimeOfDay.Ticks * 300m / TimeSpan.TicksPerSecond));
                        break;
                    case 0x24:
                        w.Bytes(value is byte[] ? (byte[])value : Guid.Parse(value.ToString()).ToByteArray());
                        break;
                    case 0x6A:
                        decimal number = Math.Round(Convert.ToDecimal(value, invariant), _scale);
                        w.Byte((byte)(number < 0 ? 0 : 1));
                        BigInteger scaled = new BigInteger(Math.Abs(number) * (decimal)Math.Pow(10, _scale));
                        byte[] magnitude = new byte[16];
                        scaled.ToByteArray(true).CopyTo(magnitude, 0);
                        w.Bytes(magnitude);
                        break;
                }
            }
        }

        /// <summary>
        /// Reads the name and typed values of RPC parameters.
        /// </summary>
        private class PacketReader
        {
            private readonly byte[] _data;
            private int _position;

            public PacketReader(byte[] data, int position)
            {
                _data = data;
                _position = position;
            }

            public bool AtEnd { get { return _position >= _data.Length; } }

            public byte Byte() { return _data[_position++]; }

            public ushort UShort() { ushort value = BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(_position)); _position += 2; return value; }

            public int Int() { int value = BinaryPrimitives.ReadInt32LittleEndian(_data.AsSpan(_position)); _position += 4; return value; }

            public long Long() { long value = BinaryPrimitives.ReadInt64LittleEndian(_data.AsSpan(_position)); _position += 8; return value; }

            public byte[] Bytes(int count) { byte[] value = _data.AsSpan(_position, count).ToArray(); _position += count; return value; }

            public string Chars(int count) { return Encoding.Unicode.GetString(Bytes(2 * count)); }

            /// <summary>TYPE_INFO then the value, as the .NET value it stands for (DBNull for NULL).</summary>
            public object TypedValue()
            {
                byte type = Byte();
                switch (type)
                {
                    case 0xE7: case 0xA7: case 0xA5: case 0xAF: case 0xEF: case 0xAD:
                        bool plp = UShort() == 0xFFFF;
                        bool unicode = type == 0xE7 || type == 0xEF, binary = type == 0xA5 || type == 0xAD;
                        if (!binary)
                            Bytes(5);
                        byte[] data;
                        if (plp)
                            data = Plp();
                        else
                        {
                            ushort length = UShort();
                            data = length == 0xFFFF ? null : Bytes(length);
                        }
                        // Non-Unicode text is decoded as Latin-1 whatever collation the five
                        // skipped bytes name, while SQL Server uses the collation's code page.
                        return data == null ? DBNull.Value : binary ? data : (object)(unicode ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data));
                    case 0x63: case 0x23: case 0x22:
                        Int();
                        if (type != 0x22)
                            Bytes(5);
                        int longLength = Int();
                        if (longLength == -1)
                            return DBNull.Value;
                        byte[] text = Bytes(longLength);
                        return type == 0x63 ? Encoding.Unicode.GetString(text) : type == 0x23 ? Encoding.Latin1.GetString(text) : (object)text;
                    case 0x6A: case 0x6C:
                        Byte();
                        Byte();
                        byte scale = Byte();
                        int decimalLength = Byte();
                        if (decimalLength == 0)
                            return DBNull.Value;
                        bool positive = Byte() == 1;
                        decimal number = (decimal)new BigInteger(Bytes(decimalLength - 1), true) / (decimal)Math.Pow(10, scale);
                        return positive ? number : -number;
                    default:
                        Byte();
                        int fixedLength = Byte();
                        if (fixedLength == 0)
                            return DBNull.Value;
                        switch (type)
                        {
                            case 0x26: return fixedLength == 1 ? Byte() : fixedLength == 2 ? (short)UShort() : fixedLength == 4 ? Int() : (object)Long();
                            case 0x68: return Byte() != 0;
                            case 0x6D: return fixedLength == 4 ? (double)BitConverter.Int32BitsToSingle(Int()) : BitConverter.Int64BitsToDouble(Long());
                            case 0x6E:
                                long money = fixedLength == 4 ? Int() : ((long)Int() << 32) | (uint)Int();
                                return money / 10000m;
                            case 0x6F:
                                if (fixedLength == 4)
                                    return BaseDate.AddDays(UShort()).AddMinutes(UShort());
                                return BaseDate.AddDays(Int()).AddTicks((long)Math.Round((uint)Int() * (decimal)TimeSpan.TicksPerSecond / 300m));
                            case 0x24: return new Guid(Bytes(16));
                            // Parameter types not listed above, such as date, time or datetime2,
                            // are not read here, while SQL Server accepts them.
                            default: throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
                        }
                }
            }

            private byte[] Plp()
            {
                if ((ulong)Long() == ulong.MaxValue)
                    return null;
                MemoryStream data = new MemoryStream();
                int chunk;
                while ((chunk = Int()) != 0)
                    data.Write(Bytes(chunk));
                return data.ToArray();
            }
        }

        /// <summary>
        /// Builds a token stream, little-endian.
        /// </summary>
        private class TokenWriter
        {
            private readonly MemoryStream _stream = new MemoryStream();

            public int Length { get { return (int)_stream.Length; } }

            public byte[] ToArray() { return _stream.ToArray(); }

            public void Byte(byte value) { _stream.WriteByte(value); }

            public void Bytes(byte[] value) { _stream.Write(value, 0, value.Length); }

            public void UShort(ushort value) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, value); _stream.Write(b); }

            public void UShortBigEndian(ushort value) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16BigEndian(b, value); _stream.Write(b); }

            public void Int(int value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, value); _stream.Write(b); }

            public void UInt(uint value) { Int((int)value); }

            public void Long(long value) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, value); _stream.Write(b); }

            public void BVarChar(string value) { Byte((byte)value.Length); Bytes(Encoding.Unicode.GetBytes(value)); }
        }
        #endregion
    }
}
