// Stand-in for SQL Server: TDS 7.4 framing, the tokens the stand-in sends and the data types it
// exchanges with SqlClient, written from the protocol description (MS-TDS).
// A plain stand-in so the project's code can run; not a SQL Server.
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Text;
using NpgsqlTypes;

namespace SqlServerStandIn;

/// <summary>A parameter or variable value and the PostgreSQL type it is sent as. Strings go as
/// Unknown so PostgreSQL converts them where they are used, as SQL Server converts strings.</summary>
sealed record Param(object? Value, NpgsqlDbType Type);

/// <summary>Joins a client's packets into messages and cuts replies into packets.</summary>
sealed class TdsStream(Stream s, ushort spid)
{
    public int PacketSize = 4096;

    public (byte Type, byte Status, byte[] Data)? Read()
    {
        var header = new byte[8];
        var data = new MemoryStream();
        byte type = 0, status = 0;
        for (bool first = true; ; first = false)
        {
            if (!Fill(header)) return null;
            if (first) (type, status) = (header[0], header[1]);
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            if (!Fill(body)) return null;
            data.Write(body);
            if ((header[1] & 1) != 0) return (type, status, data.ToArray());
        }
    }

    bool Fill(byte[] b)
    {
        for (int n = 0, r; n < b.Length; n += r)
            if ((r = s.Read(b, n, b.Length - n)) <= 0) return false;
        return true;
    }

    public void Write(byte[] msg)
    {
        byte id = 1;
        int off = 0;
        do
        {
            int n = Math.Min(PacketSize - 8, msg.Length - off);
            var p = new byte[n + 8];
            p[0] = 0x04; // tabular result
            p[1] = (byte)(off + n == msg.Length ? 1 : 0);
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(2), (ushort)(n + 8));
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(4), spid);
            p[6] = id++;
            msg.AsSpan(off, n).CopyTo(p.AsSpan(8));
            s.Write(p);
            off += n;
        } while (off < msg.Length);
        s.Flush();
    }
}

/// <summary>Reads a client message's little-endian fields.</summary>
sealed class Rd(byte[] b)
{
    public int Pos;
    public int Left => b.Length - Pos;
    public byte Peek => b[Pos];
    public byte U8() => b[Pos++];
    public ushort U16() { Pos += 2; return BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(Pos - 2)); }
    public uint U32() { Pos += 4; return BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(Pos - 4)); }
    public ulong U64() { Pos += 8; return BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(Pos - 8)); }
    public byte[] Bytes(int n) { Pos += n; return b.AsSpan(Pos - n, n).ToArray(); }
    public string Utf16(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));
    public void SkipAllHeaders() => Pos += (int)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(Pos));

    public ulong UN(int n) { ulong v = 0; for (int i = 0; i < n; i++) v |= (ulong)U8() << (8 * i); return v; }

    /// <summary>A PLP value: total length, then chunks up to a zero-length one; null for the NULL length.</summary>
    public byte[]? Plp()
    {
        if (U64() == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        for (uint n; (n = U32()) != 0;) ms.Write(Bytes((int)n));
        return ms.ToArray();
    }
}

/// <summary>A result column: its TDS type, length (or time scale) and decimal scale.</summary>
sealed record Col(string Name, byte Type, byte Len, byte Scale);

static class Tds
{
    public const byte BITN = 0x68, INTN = 0x26, FLTN = 0x6D, DECN = 0x6A, DATEN = 0x28, TIMEN = 0x29,
        DT2N = 0x2A, DTON = 0x2B, GUID = 0x24, NVARCHAR = 0xE7, VARBIN = 0xA5;

    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34]; // SQL_Latin1_General_CP1_CI_AS
    static readonly Encoding Ansi = CodePagesEncodingProvider.Instance.GetEncoding(1252)!;
    static readonly DateTime Epoch1900 = new(1900, 1, 1);

    /// <summary>Reads an RPC parameter's TYPE_INFO and value.</summary>
    public static Param ReadParam(Rd d)
    {
        byte t = d.U8();
        switch (t)
        {
            case INTN:
            {
                int len = d.U8(), n = d.U8();
                var type = len == 8 ? NpgsqlDbType.Bigint : len == 4 ? NpgsqlDbType.Integer : NpgsqlDbType.Smallint;
                ulong v = d.UN(n);
                return new(n switch { 0 => null, 1 => (short)v, 2 => (short)v, 4 => (int)v, _ => (long)v }, type);
            }
            case BITN: d.U8(); return new(d.U8() == 0 ? null : d.U8() != 0, NpgsqlDbType.Boolean);
            case FLTN:
            {
                d.U8();
                int n = d.U8();
                return n == 4 ? new(BitConverter.UInt32BitsToSingle(d.U32()), NpgsqlDbType.Real)
                    : new(n == 0 ? null : BitConverter.UInt64BitsToDouble(d.U64()), NpgsqlDbType.Double);
            }
            case DECN or 0x6C:
            {
                d.U8(); d.U8();
                byte scale = d.U8();
                int n = d.U8();
                if (n == 0) return new(null, NpgsqlDbType.Numeric);
                bool negative = d.U8() == 0;
                var m = new byte[16];
                d.Bytes(n - 1).CopyTo(m, 0);
                return new(new decimal(BitConverter.ToInt32(m, 0), BitConverter.ToInt32(m, 4), BitConverter.ToInt32(m, 8), negative, scale), NpgsqlDbType.Numeric);
            }
            case 0x6F: // datetime, smalldatetime
            {
                d.U8();
                int n = d.U8();
                object? v = n switch
                {
                    4 => Epoch1900.AddDays(d.U16()).AddMinutes(d.U16()),
                    8 => Epoch1900.AddDays((int)d.U32()).AddTicks((long)Math.Round(d.U32() * (TimeSpan.TicksPerSecond / 300.0))),
                    _ => null,
                };
                return new(v, NpgsqlDbType.Timestamp);
            }
            case DATEN:
                return new(d.U8() == 0 ? null : DateTime.MinValue.AddDays(d.UN(3)), NpgsqlDbType.Date);
            case TIMEN or DT2N or DTON:
            {
                int scale = d.U8(), n = d.U8();
                var type = t == TIMEN ? NpgsqlDbType.Time : t == DT2N ? NpgsqlDbType.Timestamp : NpgsqlDbType.TimestampTz;
                if (n == 0) return new(null, type);
                long ticks = (long)d.UN(n - (t == TIMEN ? 0 : t == DT2N ? 3 : 5)) * (long)Math.Pow(10, 7 - scale);
                if (t == TIMEN) return new(new TimeSpan(ticks), type);
                var date = DateTime.MinValue.AddDays(d.UN(3)).AddTicks(ticks);
                if (t == DTON) d.U16();
                return new(t == DT2N ? date : DateTime.SpecifyKind(date, DateTimeKind.Utc), type);
            }
            case GUID: d.U8(); return new(d.U8() == 0 ? null : new Guid(d.Bytes(16)), NpgsqlDbType.Uuid);
            case 0xA7 or 0xAF or NVARCHAR or 0xEF: // varchar, char, nvarchar, nchar
            {
                int max = d.U16();
                d.Bytes(5);
                byte[]? v = max == 0xFFFF ? d.Plp() : d.U16() is var n && n == 0xFFFF ? null : d.Bytes(n);
                return new(v == null ? null : (t >= NVARCHAR ? Encoding.Unicode : Ansi).GetString(v), NpgsqlDbType.Unknown);
            }
            case VARBIN or 0xAD: // varbinary, binary
            {
                int max = d.U16();
                return new(max == 0xFFFF ? d.Plp() : d.U16() is var n && n == 0xFFFF ? null : d.Bytes(n), NpgsqlDbType.Bytea);
            }
            case 0x63: // ntext: SqlClient sends a statement longer than 4000 characters so
            {
                d.U32();
                d.Bytes(5);
                int n = (int)d.U32();
                return new(n < 0 ? null : Encoding.Unicode.GetString(d.Bytes(n)), NpgsqlDbType.Unknown);
            }
            // Any parameter type not handled above, such as money or xml, is refused here with
            // error 8016, while SQL Server accepts those types as RPC parameters.
            default: throw new TSqlException(8016, $"The stand-in does not take parameters of TDS type 0x{t:X2}.");
        }
    }

    /// <summary>For each type Npgsql reads: the PostgreSQL type to send it back as, and its TDS column type and length.</summary>
    static readonly Dictionary<Type, (NpgsqlDbType Pg, byte Tds, byte Len)> Types = new()
    {
        [typeof(bool)] = (NpgsqlDbType.Boolean, BITN, 1),
        [typeof(short)] = (NpgsqlDbType.Smallint, INTN, 2),
        [typeof(int)] = (NpgsqlDbType.Integer, INTN, 4),
        [typeof(long)] = (NpgsqlDbType.Bigint, INTN, 8),
        [typeof(float)] = (NpgsqlDbType.Real, FLTN, 4),
        [typeof(double)] = (NpgsqlDbType.Double, FLTN, 8),
        [typeof(decimal)] = (NpgsqlDbType.Numeric, DECN, 17),
        [typeof(DateTime)] = (NpgsqlDbType.Timestamp, DT2N, 7),
        [typeof(DateOnly)] = (NpgsqlDbType.Date, DATEN, 0),
        [typeof(TimeOnly)] = (NpgsqlDbType.Time, TIMEN, 7),
        [typeof(Guid)] = (NpgsqlDbType.Uuid, GUID, 16),
        [typeof(byte[])] = (NpgsqlDbType.Bytea, VARBIN, 0),
    };

    static (NpgsqlDbType Pg, byte Tds, byte Len) TypeOf(Type clr, string pgName) =>
        pgName.EndsWith("with time zone") && clr == typeof(DateTime) ? (NpgsqlDbType.TimestampTz, DTON, (byte)7)
        : Types.TryGetValue(clr, out var t) ? t : (NpgsqlDbType.Text, NVARCHAR, (byte)0);

    /// <summary>The PostgreSQL type to send a value read from PostgreSQL back as.</summary>
    public static NpgsqlDbType PgType(Type clr, string pgName) => TypeOf(clr, pgName).Pg;

    /// <summary>The TDS column for a PostgreSQL result column; decimals get the largest scale among the rows.</summary>
    public static Col Column(string name, Type clr, string pgName, List<object[]> rows, int i)
    {
        var (_, tds, len) = TypeOf(clr, pgName);
        return new(name, tds, len, (byte)rows.Select(r => r[i] is decimal m ? m.Scale : 0).DefaultIfEmpty().Max());
    }
}

/// <summary>Writes the tokens of a reply.</summary>
sealed class Tw
{
    public const byte DONE = 0xFD, DONEPROC = 0xFE, DONEINPROC = 0xFF;
    public const ushort MORE = 0x1, ERROR = 0x2, COUNT = 0x10, ATTN = 0x20;
    readonly MemoryStream ms = new();
    readonly BinaryWriter w;

    public Tw() => w = new BinaryWriter(ms);

    public byte[] Take()
    {
        w.Flush();
        var b = ms.ToArray();
        ms.SetLength(0);
        return b;
    }

    /// <summary>PRELOGIN answer: version 16.0, ENCRYPT_NOT_SUP, instance matched, no MARS.</summary>
    public void Prelogin() => w.Write(new byte[]
    {
        0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF,
        16, 0, 0x10, 0, 0, 0, 2, 0, 0,
    });

    public void LoginAck()
    {
        var name = Encoding.Unicode.GetBytes("Microsoft SQL Server");
        w.Write((byte)0xAD);
        w.Write((ushort)(10 + name.Length));
        w.Write((byte)1);
        w.Write(new byte[] { 0x74, 0, 0, 4 }); // TDS 7.4
        w.Write((byte)(name.Length / 2));
        w.Write(name);
        w.Write(new byte[] { 16, 0, 0x10, 0 });
    }

    public void EnvChange(byte type, string now, string before) =>
        EnvChange(type, Encoding.Unicode.GetBytes(now), Encoding.Unicode.GetBytes(before), 2);

    /// <summary>ENVCHANGE; each value is prefixed with its length in units of unit bytes.</summary>
    public void EnvChange(byte type, byte[] now, byte[] before, int unit = 1)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(3 + now.Length + before.Length));
        w.Write(type);
        w.Write((byte)(now.Length / unit));
        w.Write(now);
        w.Write((byte)(before.Length / unit));
        w.Write(before);
    }

    public void Error(int number, byte level, string message)
    {
        if (message.Length > 4000) message = message[..4000];
        var msg = Encoding.Unicode.GetBytes(message);
        var server = Encoding.Unicode.GetBytes("standin");
        // The state is always 1, the server name is fixed, the procedure name is empty and the
        // line number is always 1; SQL Server sends the state that was raised, its own name, the
        // procedure if there is one, and the line of the statement that failed.
        w.Write((byte)0xAA);
        w.Write((ushort)(14 + msg.Length + server.Length));
        w.Write(number);
        w.Write((byte)1);
        w.Write(level);
        w.Write((ushort)message.Length);
        w.Write(msg);
        w.Write((byte)(server.Length / 2));
        w.Write(server);
        w.Write((byte)0);
        w.Write(1);
    }

    public void Done(byte token, ushort status, ushort command, long count)
    {
        w.Write(token);
        w.Write(status);
        w.Write(command);
        w.Write(count);
    }

    public void ReturnStatus(int value)
    {
        w.Write((byte)0x79);
        w.Write(value);
    }

    public void ColMetadata(Col[] cols)
    {
        w.Write((byte)0x81);
        w.Write((ushort)cols.Length);
        foreach (var c in cols)
        {
            w.Write(0u); // user type
            // Every column is flagged nullable here, while SQL Server sets the nullable flag from
            // each column's definition.
            w.Write((ushort)1); // nullable
            w.Write(c.Type);
            switch (c.Type)
            {
                // Decimal columns always go out with precision 38 and the largest scale found in
                // the rows, while SQL Server reports the column's declared precision and scale.
                case Tds.DECN: w.Write(c.Len); w.Write((byte)38); w.Write(c.Scale); break;
                // Every string column is described as nvarchar(max) with one fixed collation, and
                // every binary column as varbinary(max), while SQL Server describes each column
                // with its declared type, length and collation.
                case Tds.NVARCHAR: w.Write((ushort)0xFFFF); w.Write(Tds.Collation); break;
                case Tds.VARBIN: w.Write((ushort)0xFFFF); break;
                case Tds.DATEN: break;
                default: w.Write(c.Len); break;
            }
            w.Write((byte)c.Name.Length);
            w.Write(Encoding.Unicode.GetBytes(c.Name));
        }
    }

    public void Row(Col[] cols, object[] values)
    {
        w.Write((byte)0xD1);
        for (int i = 0; i < cols.Length; i++) Value(cols[i], values[i]);
    }

    void Value(Col c, object v)
    {
        if (v is DBNull)
        {
            if (c.Type is Tds.NVARCHAR or Tds.VARBIN) w.Write(ulong.MaxValue);
            else w.Write((byte)0);
            return;
        }
        switch (c.Type)
        {
            case Tds.BITN: w.Write((byte)1); w.Write((bool)v); break;
            case Tds.INTN:
                w.Write(c.Len);
                long n = Convert.ToInt64(v);
                if (c.Len == 8) w.Write(n); else if (c.Len == 4) w.Write((int)n); else w.Write((short)n);
                break;
            case Tds.FLTN:
                w.Write(c.Len);
                if (c.Len == 4) w.Write((float)v); else w.Write((double)v);
                break;
            case Tds.DECN:
            {
                var m = (decimal)v;
                var bits = decimal.GetBits(m);
                var mag = ((BigInteger)(uint)bits[2] << 64 | (BigInteger)(uint)bits[1] << 32 | (uint)bits[0]) * BigInteger.Pow(10, c.Scale - m.Scale);
                var b = new byte[16];
                mag.TryWriteBytes(b, out _, isUnsigned: true);
                w.Write((byte)17);
                w.Write((byte)(m < 0 ? 0 : 1));
                w.Write(b);
                break;
            }
            case Tds.DATEN: w.Write((byte)3); Days(((DateOnly)v).ToDateTime(TimeOnly.MinValue)); break;
            case Tds.DT2N: w.Write((byte)8); Time(((DateTime)v).TimeOfDay); Days((DateTime)v); break;
            case Tds.DTON:
                var utc = ((DateTime)v).ToUniversalTime();
                // The offset is always written as zero after the value is converted to UTC, so the
                // client gets the UTC instant, while SQL Server returns the offset that was stored
                // with the value.
                w.Write((byte)10); Time(utc.TimeOfDay); Days(utc); w.Write((short)0);
                break;
            case Tds.TIMEN: w.Write((byte)5); Time(((TimeOnly)v).ToTimeSpan()); break;
            case Tds.GUID: w.Write((byte)16); w.Write(((Guid)v).ToByteArray()); break;
            default:
                Plp(v as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture) ?? ""));
                break;
        }
    }

    void Days(DateTime d) { int days = (int)(d.Date.Ticks / TimeSpan.TicksPerDay); w.Write((ushort)days); w.Write((byte)(days >> 16)); }
    void Time(TimeSpan t) { w.Write((uint)t.Ticks); w.Write((byte)(t.Ticks >> 32)); }

    void Plp(byte[] b)
    {
        w.Write((ulong)b.Length);
        if (b.Length > 0) { w.Write((uint)b.Length); w.Write(b); }
        w.Write(0u);
    }
}
