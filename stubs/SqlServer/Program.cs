// SQL Server stand-in: Microsoft SQL Server can't be had here, so this small TDS 7.4 server
// takes SqlClient's logins, batches, sp_executesql calls and transaction requests and hands each
// statement to MariaDB (sql_mode MSSQL), rewritten only where MariaDB's SQL differs from T-SQL.
// Usage: SqlServer [address] [port] [MariaDB connection string without user and password]
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;

static class Program
{
    public static string MariaDb = "Server=127.0.0.1;Port=3306";

    static void Main(string[] args)
    {
        var listener = new TcpListener(IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1"), args.Length > 1 ? int.Parse(args[1]) : 1433);
        if (args.Length > 2) MariaDb = args[2];
        listener.Start();
        Console.WriteLine("listening on " + listener.LocalEndpoint);
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
        }
    }
}

class Session
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    const byte SelectCmd = 0xC1;

    readonly TcpClient Client;
    readonly Stream Net;
    MySqlConnection Db;
    string LoginDatabase = "";
    int PacketSize = 4096;
    long TransactionId;
    // SET DATEFORMAT: the order of day and month in date literals.
    string DateFormat = "mdy";
    MemoryStream Out = new MemoryStream();

    public Session(TcpClient client)
    {
        Client = client;
        Net = client.GetStream();
    }

    public void Run()
    {
        try
        {
            while (true)
            {
                byte status;
                var type = ReadMessage(out var data, out status);
                if (type < 0) break;
                if ((status & 0x18) != 0 && Db != null) Reset((status & 0x10) == 0);
                switch (type)
                {
                    case 0x12: PreLogin(); break;
                    case 0x10: if (!Login(data)) return; break;
                    case 0x01: Batch(Encoding.Unicode.GetString(data, HeadersLength(data), data.Length - HeadersLength(data)), new Dictionary<string, object>()); break;
                    case 0x03: Rpc(data); break;
                    case 0x0E: TransactionRequest(data); break;
                    case 0x06: Done(0x20, 0, 0); break;
                    default: throw new InvalidDataException("TDS packet type " + type);
                }
                Send();
            }
        }
        catch (Exception e) when (e is IOException || e is InvalidDataException || e is SocketException)
        {
            Console.WriteLine(e.Message);
        }
        finally
        {
            Db?.Dispose();
            Client.Dispose();
        }
    }

    // A message is one or more packets; the last has status bit 0x01 (end of message).
    int ReadMessage(out byte[] data, out byte status)
    {
        var body = new MemoryStream();
        var header = new byte[8];
        int type;
        do
        {
            if (!ReadExactly(header)) { data = null; status = 0; return -1; }
            type = header[0];
            status = header[1];
            var chunk = new byte[(header[2] << 8 | header[3]) - 8];
            if (!ReadExactly(chunk)) { data = null; return -1; }
            body.Write(chunk);
        } while ((header[1] & 0x01) == 0);
        data = body.ToArray();
        return type;
    }

    bool ReadExactly(byte[] buffer)
    {
        for (int read = 0, n; read < buffer.Length; read += n)
            if ((n = Net.Read(buffer, read, buffer.Length - read)) == 0) return false;
        return true;
    }

    void Send()
    {
        var data = Out.ToArray();
        Out = new MemoryStream();
        int max = PacketSize - 8, offset = 0;
        byte id = 1;
        do
        {
            int len = Math.Min(max, data.Length - offset);
            bool last = offset + len == data.Length;
            Net.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((len + 8) >> 8), (byte)(len + 8), 0, 0, id++, 0 });
            Net.Write(data, offset, len);
            offset += len;
        } while (offset < data.Length);
    }

    // Reset-connection flag of a pooled connection's next request.
    void Reset(bool rollback)
    {
        // A reset here only rolls back, returns to the login database and restores mdy, whereas
        // SQL Server's reset also drops temporary tables and restores its other SET options.
        if (rollback) Run("ROLLBACK");
        if (LoginDatabase != "") Db.ChangeDatabase(LoginDatabase);
        DateFormat = "mdy";
    }

    void PreLogin()
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (off).
        var values = new[] { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
        int offset = values.Length * 5 + 1;
        for (int i = 0; i < values.Length; i++)
        {
            Out.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)values[i].Length });
            offset += values[i].Length;
        }
        Out.WriteByte(0xFF);
        foreach (var v in values) Out.Write(v);
    }

    bool Login(byte[] data)
    {
        string Text(int at, bool password = false)
        {
            int ib = BitConverter.ToUInt16(data, at), cch = BitConverter.ToUInt16(data, at + 2);
            var bytes = data.Skip(ib).Take(cch * 2).ToArray();
            // TDS password obfuscation: each byte had its nibbles swapped and was XORed with 0xA5.
            if (password) bytes = bytes.Select(b => (byte)((b ^ 0xA5) << 4 & 0xF0 | (b ^ 0xA5) >> 4)).ToArray();
            return Encoding.Unicode.GetString(bytes);
        }
        // Takes any packet size of 512 or more that the client asks for, with no upper bound,
        // where SQL Server limits it to 32767.
        PacketSize = Math.Max(512, BitConverter.ToInt32(data, 8));
        string user = Text(40);
        LoginDatabase = Text(68);
        try
        {
            // Windows logins are refused, which SQL Server accepts, and the user and password are
            // checked by MariaDB, so SQL Server's logins and roles play no part.
            if ((data[25] & 0x80) != 0) throw new InvalidOperationException("integrated security is not supported");
            var builder = new MySqlConnectionStringBuilder(Program.MariaDb)
            {
                UserID = user, Password = Text(44, true), Database = LoginDatabase,
                AllowUserVariables = true, IgnoreCommandTransaction = true, Pooling = false
            };
            Db = new MySqlConnection(builder.ConnectionString);
            Db.Open();
            Run("SET SESSION sql_mode = 'MSSQL'");
        }
        catch (Exception e) when (e is MySqlException || e is InvalidOperationException)
        {
            Console.WriteLine("login of " + user + " refused: " + e.Message);
            Error(18456, 14, "Login failed for user '" + user + "'.");
            Done(0x02, 0, 0);
            Send();
            return false;
        }
        EnvChange(1, BVarchar(LoginDatabase == "" ? "master" : LoginDatabase), BVarchar("master"));
        EnvChange(7, Bytes(Collation), Bytes(new byte[0]));
        EnvChange(4, BVarchar(PacketSize.ToString()), BVarchar("4096"));
        var ack = new MemoryStream();
        ack.WriteByte(1);
        ack.Write(new byte[] { 0x74, 0, 0, 0x04 });
        ack.Write(BVarchar("Microsoft SQL Server"));
        ack.Write(new byte[] { 15, 0, 0x07, 0xD0 });
        Token(0xAD, ack.ToArray());
        Done(0, 0, 0);
        return true;
    }

    static int HeadersLength(byte[] data) => BitConverter.ToInt32(data, 0);

    void Rpc(byte[] data)
    {
        var r = new Reader(data, HeadersLength(data));
        int nameLength = r.UShort();
        string proc = nameLength == 0xFFFF ? "#" + r.UShort() : r.Text(nameLength);
        r.UShort();
        var values = new List<KeyValuePair<string, object>>();
        while (r.Pos < data.Length && data[r.Pos] != 0x80 && data[r.Pos] != 0xFF)
        {
            string name = r.Text(r.Byte());
            r.Byte();
            values.Add(new KeyValuePair<string, object>(name, r.Value()));
        }
        // Only sp_executesql is run; any other procedure call, system or user, gets error 2812,
        // where SQL Server would run the procedure.
        if (proc != "#10" && !proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            Error(2812, 16, "Could not find stored procedure '" + proc + "'.");
            Done(0x02, 0, 0);
            return;
        }
        // The second value, the parameter declarations, is skipped: parameters keep the type of
        // the value sent, where SQL Server converts them to the declared types.
        Batch((string)values[0].Value, values.Skip(2).ToDictionary(x => x.Key, x => x.Value));
    }

    void TransactionRequest(byte[] data)
    {
        var r = new Reader(data, HeadersLength(data));
        int request = r.UShort();
        // Skips the byte before a begin request's name, so an isolation level asked for there is
        // not applied as SQL Server would apply it.
        if (request == 5) r.Byte();
        string name = r.Text(r.Byte());
        var descriptor = BitConverter.GetBytes(TransactionId);
        try
        {
            switch (request)
            {
                case 5:
                    Run("START TRANSACTION");
                    EnvChange(8, Bytes(BitConverter.GetBytes(++TransactionId)), Bytes(new byte[0]));
                    break;
                case 7:
                    Run("COMMIT");
                    EnvChange(9, Bytes(new byte[0]), Bytes(descriptor));
                    break;
                case 8 when name != "":
                    Run("ROLLBACK TO SAVEPOINT " + name);
                    break;
                case 8:
                    Run("ROLLBACK");
                    EnvChange(10, Bytes(new byte[0]), Bytes(descriptor));
                    break;
                case 9:
                    Run("SAVEPOINT " + name);
                    break;
            }
            Done(0, 0, 0);
        }
        catch (MySqlException e)
        {
            Error(e.Number, 16, e.Message);
            Done(0x02, 0, 0);
        }
    }

    void Run(string sql)
    {
        using (var cmd = new MySqlCommand(sql, Db)) cmd.ExecuteNonQuery();
    }

    void Batch(string sql, Dictionary<string, object> parameters)
    {
        Console.WriteLine(sql);
        // Session options of SQL Server: DATEFORMAT is kept for Rewrite, DATEFIRST has no use here.
        var set = Regex.Match(sql, @"^\s*SET\s+(DATEFORMAT\s+(\w+)|DATEFIRST\b)", RegexOptions.IgnoreCase);
        if (set.Success)
        {
            if (set.Groups[2].Success) DateFormat = set.Groups[2].Value.ToLowerInvariant();
            Done(0, 0, 0);
            return;
        }
        try
        {
            using (var cmd = new MySqlCommand(Rewrite(sql), Db))
            {
                foreach (var p in parameters) cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
                using (var reader = cmd.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount > 0) Rows(reader);
                    } while (reader.NextResult());
                    reader.Close();
                    // The whole batch ends with one count taken from the reader, where SQL Server
                    // reports each statement's count separately.
                    Done(reader.RecordsAffected >= 0 ? 0x10 : 0, 0, reader.RecordsAffected);
                }
            }
        }
        catch (MySqlException e)
        {
            Console.WriteLine(e.Message);
            // Passes on MariaDB's error number, so a client that tests SqlException.Number sees
            // MariaDB's numbers rather than SQL Server's, for example for a duplicate key.
            Error(e.Number, 16, e.Message);
            Done(0x02, 0, 0);
        }
        catch (OverflowException)
        {
            Error(8115, 16, "Arithmetic overflow error converting expression to data type int.");
            Done(0x02, 0, 0);
        }
    }

    // db..table and db.dbo.table name a table of another database, dbo.table one of the current;
    // TOP n is LIMIT n; ISNULL is IFNULL; a date literal with the year last is 'yyyy-mm-dd'.
    string Rewrite(string sql)
    {
        bool dayFirst = DateFormat.IndexOf('d') < DateFormat.IndexOf('m');
        sql = Regex.Replace(sql, @"'(\d{1,2})([./-])(\d{1,2})\2(\d{4})(\s+\d{1,2}:\d{2}(:\d{2}(\.\d+)?)?)?'", m =>
            "'" + m.Groups[4] + "-" + m.Groups[dayFirst ? 3 : 1].Value.PadLeft(2, '0') + "-" + m.Groups[dayFirst ? 1 : 3].Value.PadLeft(2, '0') + m.Groups[5] + "'");
        sql = Regex.Replace(sql, @"(\w|\])\.(dbo|\[dbo\])?\.(?=[\w\[])", "$1.", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"(?<![\w\].])(dbo|\[dbo\])\.(?=[\w\[])", "", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
        var top = Regex.Match(sql, @"\bTOP\s*\(?\s*(\d+)\s*\)?", RegexOptions.IgnoreCase);
        if (top.Success)
            sql = sql.Remove(top.Index, top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[1].Value;
        return sql;
    }

    void Rows(MySqlDataReader reader)
    {
        var schema = reader.GetColumnSchema();
        var types = Enumerable.Range(0, reader.FieldCount).Select(reader.GetFieldType).ToArray();
        // SQL Server types COUNT(*), int arithmetic and SUM of int as int; MariaDB as bigint or
        // decimal with scale 0. Such a computed column has no table column behind it.
        for (int i = 0; i < types.Length; i++)
            if (string.IsNullOrEmpty(schema[i].BaseColumnName) && (types[i] == typeof(long) || types[i] == typeof(decimal) && schema[i].NumericScale == 0))
                types[i] = typeof(int);
        var meta = new MemoryStream();
        meta.Write(BitConverter.GetBytes((ushort)types.Length));
        for (int i = 0; i < types.Length; i++)
        {
            meta.Write(new byte[] { 0, 0, 0, 0, 0x01, 0x00 });
            var t = types[i];
            if (t == typeof(bool)) meta.Write(new byte[] { 0x68, 1 });
            else if (t == typeof(byte)) meta.Write(new byte[] { 0x26, 1 });
            else if (t == typeof(short) || t == typeof(sbyte)) meta.Write(new byte[] { 0x26, 2 });
            else if (t == typeof(int) || t == typeof(ushort)) meta.Write(new byte[] { 0x26, 4 });
            else if (t == typeof(long) || t == typeof(uint) || t == typeof(ulong)) meta.Write(new byte[] { 0x26, 8 });
            else if (t == typeof(float)) meta.Write(new byte[] { 0x6D, 4 });
            else if (t == typeof(double)) meta.Write(new byte[] { 0x6D, 8 });
            else if (t == typeof(decimal)) meta.Write(new byte[] { 0x6A, 17, 38, (byte)(schema[i].NumericScale ?? 0) });
            else if (t == typeof(DateTime)) meta.Write(new byte[] { 0x6F, 8 });
            else if (t == typeof(byte[])) meta.Write(new byte[] { 0xA5, 0xFF, 0xFF });
            else { meta.Write(new byte[] { 0xE7, 0xFF, 0xFF }); meta.Write(Collation); }
            meta.Write(BVarchar(reader.GetName(i)));
        }
        Token(0x81, meta.ToArray());
        long count = 0;
        while (reader.Read())
        {
            count++;
            long start = Out.Length;
            try
            {
                Out.WriteByte(0xD1);
                for (int i = 0; i < types.Length; i++)
                    WriteValue(types[i], reader.IsDBNull(i) ? null : reader.GetValue(i), schema[i].NumericScale ?? 0);
            }
            catch (OverflowException)
            {
                // A value past int's range: the row goes, and Batch answers with the error.
                Out.SetLength(start);
                throw;
            }
        }
        Done(0x11, SelectCmd, count);
    }

    void WriteValue(Type t, object v, int scale)
    {
        // Types not listed, such as a TimeSpan from a time column, go out as text from
        // Convert.ToString, where SQL Server would send them typed.
        if (t == typeof(byte[]) || !(t == typeof(bool) || t == typeof(decimal) || t == typeof(DateTime) || t.IsPrimitive))
        {
            // PLP: total length, chunks with their lengths, a zero-length chunk.
            if (v == null) { Out.Write(BitConverter.GetBytes(ulong.MaxValue)); return; }
            var bytes = v as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(v));
            Out.Write(BitConverter.GetBytes((ulong)bytes.Length));
            if (bytes.Length > 0) { Out.Write(BitConverter.GetBytes(bytes.Length)); Out.Write(bytes); }
            Out.Write(BitConverter.GetBytes(0));
            return;
        }
        if (v == null) { Out.WriteByte(0); return; }
        byte[] value;
        if (v is bool b) value = new[] { (byte)(b ? 1 : 0) };
        else if (v is byte by) value = new[] { by };
        else if (v is short || v is sbyte) value = BitConverter.GetBytes(Convert.ToInt16(v));
        else if (t == typeof(int) || t == typeof(ushort)) value = BitConverter.GetBytes(Convert.ToInt32(v));
        else if (v is float f) value = BitConverter.GetBytes(f);
        else if (v is double d) value = BitConverter.GetBytes(d);
        else if (v is DateTime dt) value = DateTimeBytes(dt);
        else if (v is decimal m)
        {
            var integer = BigInteger.Abs(new BigInteger(Math.Round(m, scale) * (decimal)BigInteger.Pow(10, scale)));
            value = new[] { (byte)(m < 0 ? 0 : 1) }.Concat(integer.ToByteArray().Concat(new byte[16]).Take(16)).ToArray();
        }
        else value = BitConverter.GetBytes(Convert.ToInt64(v));
        Out.WriteByte((byte)value.Length);
        Out.Write(value);
    }

    static readonly DateTime Base = new DateTime(1900, 1, 1);

    // Days since 1900-01-01 and three-hundredths of a second since midnight.
    static byte[] DateTimeBytes(DateTime dt) =>
        BitConverter.GetBytes((dt.Date - Base).Days).Concat(BitConverter.GetBytes((uint)Math.Min(25919999, Math.Round(dt.TimeOfDay.TotalMilliseconds * 0.3)))).ToArray();

    public static DateTime DateTimeValue(byte[] b, int at) =>
        Base.AddDays(BitConverter.ToInt32(b, at)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, at + 4) / 0.3));

    void Error(int number, byte severity, string message)
    {
        var e = new MemoryStream();
        e.Write(BitConverter.GetBytes(number));
        e.Write(new byte[] { 1, severity });
        e.Write(BitConverter.GetBytes((ushort)message.Length));
        e.Write(Encoding.Unicode.GetBytes(message));
        e.Write(BVarchar("SqlServer"));
        e.Write(BVarchar(""));
        e.Write(BitConverter.GetBytes(1));
        Token(0xAA, e.ToArray());
    }

    void Done(int status, byte command, long count)
    {
        Out.WriteByte(0xFD);
        Out.Write(BitConverter.GetBytes((ushort)status));
        Out.Write(BitConverter.GetBytes((ushort)command));
        Out.Write(BitConverter.GetBytes(count));
    }

    void EnvChange(byte type, byte[] newValue, byte[] oldValue) => Token(0xE3, new[] { type }.Concat(newValue).Concat(oldValue).ToArray());

    // A token with its two-byte length.
    void Token(byte token, byte[] body)
    {
        Out.WriteByte(token);
        if (token != 0x81) Out.Write(BitConverter.GetBytes((ushort)body.Length));
        Out.Write(body);
    }

    // B_VARCHAR: a one-byte length in characters, then UTF-16.
    static byte[] BVarchar(string s) => new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();

    static byte[] Bytes(byte[] b) => new[] { (byte)b.Length }.Concat(b).ToArray();
}

// Reads the values of an RPC request as SqlClient sends them.
class Reader
{
    readonly byte[] Data;
    public int Pos;

    public Reader(byte[] data, int pos)
    {
        Data = data;
        Pos = pos;
    }

    public byte Byte() => Data[Pos++];
    public int UShort() { Pos += 2; return BitConverter.ToUInt16(Data, Pos - 2); }
    byte[] Take(int n) { Pos += n; return Data.Skip(Pos - n).Take(n).ToArray(); }
    public string Text(int chars) => Encoding.Unicode.GetString(Take(chars * 2));

    public object Value()
    {
        byte type = Byte();
        switch (type)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F:
                {
                    Byte();
                    int len = Byte();
                    if (len == 0) return null;
                    var b = Take(len);
                    if (type == 0x68) return b[0] != 0;
                    if (type == 0x6F) return Session.DateTimeValue(b, 0);
                    if (type == 0x6D) return len == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b);
                    return len == 1 ? b[0] : len == 2 ? BitConverter.ToInt16(b) : len == 4 ? BitConverter.ToInt32(b) : (object)BitConverter.ToInt64(b);
                }
            case 0x6A: case 0x6C:
                {
                    Byte(); Byte();
                    byte scale = Byte();
                    int len = Byte();
                    if (len == 0) return null;
                    bool positive = Byte() == 1;
                    var b = Take(len - 1).Concat(new byte[16]).ToArray();
                    return new decimal(BitConverter.ToInt32(b, 0), BitConverter.ToInt32(b, 4), BitConverter.ToInt32(b, 8), !positive, scale);
                }
            case 0xE7: case 0xA7: case 0xA5:
                {
                    int max = UShort();
                    if (type != 0xA5) Take(5);
                    byte[] bytes;
                    if (max == 0xFFFF)
                    {
                        Pos += 8;
                        if (BitConverter.ToUInt64(Data, Pos - 8) == ulong.MaxValue) return null;
                        var all = new MemoryStream();
                        for (int chunk; (chunk = BitConverter.ToInt32(Take(4))) > 0;) all.Write(Take(chunk));
                        bytes = all.ToArray();
                    }
                    else
                    {
                        int len = UShort();
                        if (len == 0xFFFF) return null;
                        bytes = Take(len);
                    }
                    if (type == 0xA5) return bytes;
                    return type == 0xE7 ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
                }
            default:
                throw new InvalidDataException("parameter type " + type);
        }
    }
}
