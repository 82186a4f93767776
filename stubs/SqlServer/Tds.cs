// A stand-in for SQL Server, for running the program and its tests on machines without SQL Server:
// the TDS 7.4 side. Reads the client's messages (PRELOGIN, LOGIN7, SQL batches, RPC calls to
// sp_executesql, transaction manager requests, attention) and writes SQL Server's tokens back.
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

/// <summary>The SQL Server types results and parameters travel as.</summary>
enum TdsKind { Int, BigInt, Bit, Decimal, Date, Time, DateTime, DateTime2, NVarChar, Char, VarChar, Float }

sealed class TdsType
{
    public TdsKind Kind;
    public int Length;      // characters for text (-1 = max)
    public byte Precision = 18, Scale;
    public TdsType(TdsKind kind, int length = 0, byte precision = 18, byte scale = 0)
    { Kind = kind; Length = length; Precision = precision; Scale = scale; }
    public override string ToString() => Kind + "(" + Length + "," + Precision + "," + Scale + ")";
}

sealed class Column
{
    public string Name;
    public TdsType Type;
}

/// <summary>What one statement gives back: rows, a row count, or an error.</summary>
sealed class Result
{
    public List<Column> Columns;          // null for a count only
    public List<object[]> Rows;
    public long Count = -1;               // rows touched by INSERT/UPDATE/DELETE, or selected
    public ushort CurCmd;                 // 0xC1 select, 0xC3 insert, 0xC4 delete, 0xC5 update
    public int ErrorNumber;
    public byte ErrorClass;
    public string ErrorMessage;
    public string NewDatabase, OldDatabase;   // USE changed the database
}

sealed class SqlError : Exception
{
    public int Number; public byte Class;
    public SqlError(int number, string message, byte cls = 16) : base(message) { Number = number; Class = cls; }
}

sealed class TdsWriter
{
    readonly MemoryStream ms = new MemoryStream();
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // Latin1_General_CI_AS
    static readonly Encoding Latin = Encoding.Latin1;

    public int Length => (int)ms.Length;
    public byte[] ToArray() => ms.ToArray();
    public void B(byte b) => ms.WriteByte(b);
    public void U16(int v) { B((byte)v); B((byte)(v >> 8)); }
    public void U32(uint v) { for (int i = 0; i < 4; i++) B((byte)(v >> (8 * i))); }
    public void U64(ulong v) { for (int i = 0; i < 8; i++) B((byte)(v >> (8 * i))); }
    public void Bytes(byte[] b) => ms.Write(b, 0, b.Length);
    public void BVarChar(string s) { B((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void USVarChar(string s) { U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue, bool unicode)
    {
        var body = new TdsWriter();
        body.B(type);
        foreach (var v in new[] { newValue, oldValue })
        {
            body.B((byte)(unicode ? v.Length / 2 : v.Length));
            body.Bytes(v);
        }
        B(0xE3); U16(body.Length); Bytes(body.ToArray());
    }

    public void Done(byte token, ushort status, ushort curCmd, long count)
    {
        B(token); U16(status); U16(curCmd); U64((ulong)Math.Max(0, count));
    }

    public void Error(int number, byte cls, string message, int line = 1)
    {
        var body = new TdsWriter();
        body.U32((uint)number); body.B(1); body.B(cls);
        // The server name is the same fixed text in every error and the procedure name is always
        // empty, where SQL Server names its instance and the procedure that raised the error; the
        // state byte is always 1.
        body.USVarChar(message); body.BVarChar("OBLEBEX"); body.BVarChar(""); body.U32((uint)line);
        B(0xAA); U16(body.Length); Bytes(body.ToArray());
    }

    public void ColMetadata(List<Column> columns)
    {
        B(0x81); U16(columns.Count);
        foreach (var c in columns)
        {
            // Every column is reported nullable, including those SQL Server would send as NOT
            // NULL.
            U32(0); U16(0x0009);   // user type; flags: nullable, updateable unknown
            TypeInfo(c.Type);
            BVarChar(c.Name ?? "");
        }
    }

    void TypeInfo(TdsType t)
    {
        switch (t.Kind)
        {
            case TdsKind.Int: B(0x26); B(4); break;
            case TdsKind.BigInt: B(0x26); B(8); break;
            case TdsKind.Bit: B(0x68); B(1); break;
            case TdsKind.Float: B(0x6D); B(8); break;
            case TdsKind.Decimal: B(0x6A); B(DecimalBytes(t.Precision)); B(t.Precision); B(t.Scale); break;
            case TdsKind.Date: B(0x28); break;
            case TdsKind.Time: B(0x29); B(7); break;
            case TdsKind.DateTime: B(0x6F); B(8); break;
            case TdsKind.DateTime2: B(0x2A); B(7); break;
            case TdsKind.Char: B(0xAF); U16(Math.Max(1, t.Length)); Bytes(Collation); break;
            case TdsKind.VarChar: B(0xA7); U16(t.Length < 0 || t.Length > 8000 ? 0xFFFF : Math.Max(1, t.Length)); Bytes(Collation); break;
            default: B(0xE7); U16(t.Length < 0 || t.Length > 4000 ? 0xFFFF : Math.Max(1, t.Length) * 2); Bytes(Collation); break;
        }
    }

    static byte DecimalBytes(byte precision) => (byte)(precision <= 9 ? 5 : precision <= 19 ? 9 : precision <= 28 ? 13 : 17);

    public void Row(List<Column> columns, object[] values)
    {
        B(0xD1);
        for (int i = 0; i < columns.Count; i++) Value(columns[i].Type, values[i]);
    }

    void Value(TdsType t, object v)
    {
        bool isNull = v == null || v is DBNull;
        // null is a length of 0, except for text, which has its own
        if (isNull && t.Kind is not (TdsKind.Char or TdsKind.VarChar or TdsKind.NVarChar)) { B(0); return; }
        switch (t.Kind)
        {
            case TdsKind.Int: B(4); U32((uint)Convert.ToInt32(v)); break;
            case TdsKind.BigInt: B(8); U64((ulong)Convert.ToInt64(v)); break;
            case TdsKind.Bit: B(1); B((byte)(Convert.ToBoolean(v) ? 1 : 0)); break;
            case TdsKind.Float: B(8); U64((ulong)BitConverter.DoubleToInt64Bits(Convert.ToDouble(v))); break;
            case TdsKind.Decimal:
                {
                    decimal d = Math.Round(Convert.ToDecimal(v), t.Scale, MidpointRounding.AwayFromZero);
                    var whole = new System.Numerics.BigInteger(Math.Abs(d) * Pow10(t.Scale));
                    // decimal * 10^scale is exact for the scales sent here
                    int n = DecimalBytes(t.Precision);
                    B((byte)n); B((byte)(d < 0 ? 0 : 1));
                    var bytes = whole.ToByteArray();
                    for (int i = 0; i < n - 1; i++) B(i < bytes.Length ? bytes[i] : (byte)0);
                    break;
                }
            case TdsKind.Date: B(3); Days((DateTime)v); break;
            case TdsKind.Time: B(5); Time(v is DateTime dt ? dt.TimeOfDay : (TimeSpan)v); break;
            case TdsKind.DateTime2:
                {
                    var d = (DateTime)v;
                    B(8); Time(d.TimeOfDay); Days(d); break;
                }
            case TdsKind.DateTime:
                {
                    var d = (DateTime)v;
                    int days = (int)(d.Date - new DateTime(1900, 1, 1)).TotalDays;
                    uint ticks = (uint)Math.Round(d.TimeOfDay.Ticks / (double)TimeSpan.TicksPerMillisecond * 0.3);
                    B(8); U32((uint)days); U32(ticks); break;
                }
            default:
                {
                    // char and varchar as Latin-1, nvarchar as UTF-16; varchar(max) and nvarchar(max) as PLP
                    bool unicode = t.Kind is not (TdsKind.Char or TdsKind.VarChar);
                    var encoding = unicode ? Encoding.Unicode : Latin;
                    bool max = t.Kind != TdsKind.Char && (t.Length < 0 || t.Length > (unicode ? 4000 : 8000));
                    if (max) { Plp(isNull ? null : encoding.GetBytes(Text(v))); break; }
                    if (isNull) { U16(0xFFFF); break; }
                    var b = encoding.GetBytes(Text(v));
                    U16(b.Length); Bytes(b); break;
                }
        }
    }

    static string Text(object v) => v switch
    {
        string s => s,
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fff"),
        bool b => b ? "1" : "0",
        IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => v.ToString()
    };

    static decimal Pow10(int n) { decimal r = 1; for (int i = 0; i < n; i++) r *= 10; return r; }

    void Plp(byte[] data)
    {
        if (data == null) { U64(ulong.MaxValue); return; }
        U64((ulong)data.Length);
        if (data.Length > 0) { U32((uint)data.Length); Bytes(data); }
        U32(0);
    }

    void Days(DateTime d)
    {
        int days = (int)(d.Date - DateTime.MinValue).TotalDays;
        B((byte)days); B((byte)(days >> 8)); B((byte)(days >> 16));
    }

    void Time(TimeSpan t)
    {
        ulong v = (ulong)(t.Ticks % TimeSpan.TicksPerDay);   // 100 ns units = scale 7
        for (int i = 0; i < 5; i++) B((byte)(v >> (8 * i)));
    }
}

/// <summary>A parameter as the client sent it, with the type it declared.</summary>
sealed class RpcParam
{
    public string Name;
    public TdsType Type;
    public object Value;
}

sealed class TdsReader
{
    readonly byte[] b; int p;
    public TdsReader(byte[] data, int pos = 0) { b = data; p = pos; }
    public int Pos { get => p; set => p = value; }
    public bool More => p < b.Length;
    public byte U8() => b[p++];
    public ushort U16() { var v = (ushort)(b[p] | b[p + 1] << 8); p += 2; return v; }
    public uint U32() { var v = BitConverter.ToUInt32(b, p); p += 4; return v; }
    public ulong U64() { var v = BitConverter.ToUInt64(b, p); p += 8; return v; }
    public byte[] Bytes(int n) { var r = new byte[n]; Array.Copy(b, p, r, 0, n); p += n; return r; }
    public string Unicode(int chars) { var s = Encoding.Unicode.GetString(b, p, chars * 2); p += chars * 2; return s; }
    public string BVarChar() => Unicode(U8());

    /// <summary>Skips ALL_HEADERS at the start of a batch, RPC or transaction request.</summary>
    public void SkipAllHeaders()
    {
        int start = p;
        uint total = U32();
        p = start + (int)total;
    }

    public RpcParam Param()
    {
        var r = new RpcParam { Name = BVarChar() };
        // The OUTPUT flag is read and dropped, so no RETURNVALUE token ever sends an output
        // parameter back, as SQL Server would.
        U8();   // status flags (OUTPUT and the like)
        byte type = U8();
        switch (type)
        {
            case 0x26:   // INTN
                {
                    byte max = U8(); byte len = U8();
                    r.Type = new TdsType(max == 8 ? TdsKind.BigInt : TdsKind.Int);
                    r.Value = len switch { 0 => null, 1 => (int)U8(), 2 => (int)(short)U16(), 4 => (int)U32(), _ => (object)(long)U64() };
                    if (max == 8 && r.Value is int i) r.Value = (long)i;
                    break;
                }
            case 0x38: r.Type = new TdsType(TdsKind.Int); r.Value = (int)U32(); break;
            case 0x7F: r.Type = new TdsType(TdsKind.BigInt); r.Value = (long)U64(); break;
            case 0x68:   // BITN
                { U8(); byte len = U8(); r.Type = new TdsType(TdsKind.Bit); r.Value = len == 0 ? null : (object)(U8() != 0); break; }
            case 0x32: r.Type = new TdsType(TdsKind.Bit); r.Value = U8() != 0; break;
            case 0x6D:   // FLTN
                {
                    U8(); byte len = U8(); r.Type = new TdsType(TdsKind.Float);
                    r.Value = len == 0 ? null : len == 4 ? (object)(double)BitConverter.ToSingle(Bytes(4)) : BitConverter.Int64BitsToDouble((long)U64());
                    break;
                }
            case 0x6A: case 0x6C:   // DECIMALN / NUMERICN
                {
                    U8(); byte prec = U8(); byte scale = U8(); byte len = U8();
                    r.Type = new TdsType(TdsKind.Decimal, 0, prec, scale);
                    if (len == 0) break;
                    bool positive = U8() == 1;
                    var mag = new System.Numerics.BigInteger(Bytes(len - 1).Concat(new byte[] { 0 }).ToArray());
                    decimal d = (decimal)mag;
                    for (int i = 0; i < scale; i++) d /= 10;
                    r.Value = positive ? d : -d;
                    break;
                }
            case 0x28:   // DATEN
                {
                    byte len = U8(); r.Type = new TdsType(TdsKind.Date);
                    if (len == 3) r.Value = ReadDate();
                    break;
                }
            case 0x29:   // TIMEN
                {
                    byte scale = U8(); byte len = U8(); r.Type = new TdsType(TdsKind.Time);
                    if (len > 0) r.Value = ReadTime(scale, len);
                    break;
                }
            case 0x2A:   // DATETIME2N
                {
                    byte scale = U8(); byte len = U8(); r.Type = new TdsType(TdsKind.DateTime2);
                    if (len > 0) { var t = ReadTime(scale, len - 3); r.Value = ReadDate() + t; }
                    break;
                }
            case 0x6F:   // DATETIMN
                {
                    U8(); byte len = U8(); r.Type = new TdsType(TdsKind.DateTime);
                    if (len == 8)
                    {
                        int days = (int)U32(); uint ticks = U32();
                        r.Value = new DateTime(1900, 1, 1).AddDays(days).AddTicks((long)Math.Round(ticks * 10000.0 / 0.3));
                    }
                    else if (len == 4)
                    {
                        int days = U16(); int mins = U16();
                        r.Value = new DateTime(1900, 1, 1).AddDays(days).AddMinutes(mins);
                    }
                    break;
                }
            case 0xE7: case 0xEF: case 0xA7: case 0xAF:   // NVARCHAR, NCHAR, VARCHAR, CHAR
                {
                    bool unicode = type == 0xE7 || type == 0xEF;
                    // The five collation bytes are skipped: char and varchar are always decoded as
                    // Latin-1, where SQL Server uses the code page of the collation the client
                    // sent.
                    ushort max = U16(); Bytes(5);
                    var kind = unicode ? TdsKind.NVarChar : type == 0xAF ? TdsKind.Char : TdsKind.VarChar;
                    int chars = max == 0xFFFF ? -1 : unicode ? max / 2 : max;
                    r.Type = new TdsType(kind, chars);
                    byte[] data;
                    if (max == 0xFFFF) data = ReadPlp();
                    else { ushort len = U16(); data = len == 0xFFFF ? null : Bytes(len); }
                    if (data != null) r.Value = unicode ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);
                    break;
                }
            case 0x63: case 0x23:   // NTEXT / TEXT
                {
                    U32(); Bytes(5);
                    int len = (int)U32();
                    r.Type = new TdsType(TdsKind.NVarChar, -1);
                    if (len >= 0) r.Value = type == 0x63 ? Encoding.Unicode.GetString(Bytes(len)) : Encoding.Latin1.GetString(Bytes(len));
                    break;
                }
            // Types SQL Server takes that are not listed above, such as binary, uniqueidentifier,
            // money and datetimeoffset, are refused here with error 8016.
            default:
                throw new SqlError(8016, "The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Parameter type 0x" + type.ToString("X2") + " is not supported.");
        }
        return r;
    }

    byte[] ReadPlp()
    {
        ulong total = U64();
        if (total == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        while (true)
        {
            uint chunk = U32();
            if (chunk == 0) break;
            ms.Write(b, p, (int)chunk); p += (int)chunk;
        }
        return ms.ToArray();
    }

    DateTime ReadDate()
    {
        int days = U8() | U8() << 8 | U8() << 16;
        return DateTime.MinValue.AddDays(days);
    }

    TimeSpan ReadTime(byte scale, int len)
    {
        ulong v = 0;
        for (int i = 0; i < len; i++) v |= (ulong)U8() << (8 * i);
        for (int i = scale; i < 7; i++) v *= 10;
        return new TimeSpan((long)v);
    }
}

/// <summary>Packets in and out of one connection.</summary>
sealed class TdsStream
{
    readonly NetworkStream s;
    public int PacketSize = 4096;
    public TdsStream(NetworkStream s) { this.s = s; }

    /// <summary>Reads one whole message; returns its type, its first packet's status and its data.</summary>
    public (byte type, byte status, byte[] data)? ReadMessage()
    {
        var ms = new MemoryStream();
        byte type = 0, firstStatus = 0; bool first = true;
        var h = new byte[8];
        while (true)
        {
            if (!ReadAll(h)) return null;
            int len = h[2] << 8 | h[3];
            var body = new byte[len - 8];
            if (!ReadAll(body)) return null;
            if (first) { type = h[0]; firstStatus = h[1]; first = false; }
            ms.Write(body);
            if ((h[1] & 1) != 0) break;
        }
        return (type, firstStatus, ms.ToArray());
    }

    /// <summary>Fills the buffer; false when the stream ends first.</summary>
    bool ReadAll(byte[] buf) => s.ReadAtLeast(buf, buf.Length, throwOnEndOfStream: false) == buf.Length;

    readonly object writeLock = new object();
    public void Send(byte type, byte[] data)
    {
        lock (writeLock)
        {
            int max = PacketSize - 8, pos = 0; byte id = 1;
            do
            {
                int n = Math.Min(max, data.Length - pos);
                var h = new byte[8];
                h[0] = type; h[1] = (byte)(pos + n >= data.Length ? 1 : 0);
                // The session id in header bytes 4 and 5 is always zero, where SQL Server sends
                // the id of the session.
                h[2] = (byte)((n + 8) >> 8); h[3] = (byte)(n + 8); h[6] = id++;
                s.Write(h); s.Write(data, pos, n);
                pos += n;
            } while (pos < data.Length);
            s.Flush();
        }
    }
}
