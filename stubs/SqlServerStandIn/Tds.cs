// Part of the SQL Server stand-in (see Program.cs): a small working replacement for SQL Server.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Builds the byte tokens of TDS replies (environment changes, errors, DONE, column metadata,
    /// rows) and reads the typed RPC parameters that clients send. Values converts parameters for
    /// SQLite storage, picks a SQL Server type for each result column from its declared type or its
    /// values, and turns stored values back into numbers, text and dates for TokenWriter.Row.
    /// ColumnMetadata and Row must get the same column list, so that each row value is encoded to
    /// match its metadata.
    /// </summary>
    public enum SqlType { Int, BigInt, SmallInt, TinyInt, Bit, Float, NVarChar, VarBinary, DateTime, DateTime2, Date, Time }

    public class Column
    {
        public string Name;
        public string DeclaredType;
        public SqlType Type;
    }

    /// <summary>Builds the tokens of a TDS reply.</summary>
    public class TokenWriter
    {
        private readonly MemoryStream buffer = new MemoryStream();

        public byte[] ToArray() => buffer.ToArray();
        public void Byte(byte value) => buffer.WriteByte(value);
        public void Bytes(byte[] value) => buffer.Write(value, 0, value.Length);
        public void UShort(int value) => Bytes(BitConverter.GetBytes((ushort)value));
        public void UShortBE(int value) { Byte((byte)(value >> 8)); Byte((byte)value); }
        public void Int(int value) => Bytes(BitConverter.GetBytes(value));
        public void Long(long value) => Bytes(BitConverter.GetBytes(value));

        public void BVarChar(string value)
        {
            Byte((byte)value.Length);
            Bytes(Encoding.Unicode.GetBytes(value));
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            Byte(0xE3);
            UShort(1 + 1 + newValue.Length * 2 + 1 + oldValue.Length * 2);
            Byte(type);
            BVarChar(newValue);
            BVarChar(oldValue);
        }

        public void EnvChangeBytes(byte type, byte[] newValue, byte[] oldValue)
        {
            Byte(0xE3);
            UShort(1 + 1 + newValue.Length + 1 + oldValue.Length);
            Byte(type);
            Byte((byte)newValue.Length);
            Bytes(newValue);
            Byte((byte)oldValue.Length);
            Bytes(oldValue);
        }

        public void Error(string message)
        {
            var error = new TokenWriter();
            error.Int(50000);
            error.Byte(1);
            error.Byte(16);
            error.UShort(message.Length);
            error.Bytes(Encoding.Unicode.GetBytes(message));
            error.BVarChar("standin");
            error.BVarChar("");
            error.Int(1);
            byte[] bytes = error.ToArray();
            Byte(0xAA);
            UShort(bytes.Length);
            Bytes(bytes);
        }

        /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF).</summary>
        public void Done(byte token, ushort status, ushort command, long count)
        {
            Byte(token);
            UShort(status);
            UShort(command);
            Long(count);
        }

        public void ColumnMetadata(List<Column> columns)
        {
            Byte(0x81);
            UShort(columns.Count);
            foreach (Column column in columns)
            {
                Int(0);
                // Every column gets user type 0 and the same fixed flags, whatever its declared
                // nullability or identity, whereas SQL Server sets these flags for each column.
                UShort(0x0009);
                switch (column.Type)
                {
                    case SqlType.Int: Byte(0x26); Byte(4); break;
                    case SqlType.BigInt: Byte(0x26); Byte(8); break;
                    case SqlType.SmallInt: Byte(0x26); Byte(2); break;
                    case SqlType.TinyInt: Byte(0x26); Byte(1); break;
                    case SqlType.Bit: Byte(0x68); Byte(1); break;
                    case SqlType.Float: Byte(0x6D); Byte(8); break;
                    // Text and binary columns are always described with the max length 0xFFFF and
                    // sent as PLP, even when a length was declared, whereas SQL Server sends the
                    // declared length for columns that are not max.
                    case SqlType.NVarChar: Byte(0xE7); UShort(0xFFFF); Bytes(Session.Collation); break;
                    case SqlType.VarBinary: Byte(0xA5); UShort(0xFFFF); break;
                    case SqlType.DateTime: Byte(0x6F); Byte(8); break;
                    // DateTime2 and Time columns always report scale 7, whatever scale was
                    // declared.
                    case SqlType.DateTime2: Byte(0x2A); Byte(7); break;
                    case SqlType.Date: Byte(0x28); break;
                    case SqlType.Time: Byte(0x29); Byte(7); break;
                }
                BVarChar(column.Name ?? string.Empty);
            }
        }

        public void Row(List<Column> columns, object[] values)
        {
            Byte(0xD1);
            for (int i = 0; i < columns.Count; i++)
            {
                object value = values[i];
                bool isNull = value == null || value is DBNull;
                switch (columns[i].Type)
                {
                    case SqlType.Int: Fixed(isNull, 4, () => Int(Convert.ToInt32(Values.Number(value)))); break;
                    case SqlType.BigInt: Fixed(isNull, 8, () => Long(Values.Number(value))); break;
                    case SqlType.SmallInt: Fixed(isNull, 2, () => UShort((ushort)(short)Values.Number(value))); break;
                    case SqlType.TinyInt: Fixed(isNull, 1, () => Byte((byte)Values.Number(value))); break;
                    case SqlType.Bit: Fixed(isNull, 1, () => Byte(Values.Number(value) != 0 ? (byte)1 : (byte)0)); break;
                    case SqlType.Float: Fixed(isNull, 8, () => Bytes(BitConverter.GetBytes(Convert.ToDouble(value, CultureInfo.InvariantCulture)))); break;
                    case SqlType.NVarChar: Plp(isNull ? null : Encoding.Unicode.GetBytes(Values.Text(value))); break;
                    case SqlType.VarBinary: Plp(isNull ? null : value as byte[] ?? Encoding.UTF8.GetBytes(Values.Text(value))); break;
                    case SqlType.DateTime:
                        Fixed(isNull, 8, () =>
                        {
                            DateTime time = Values.Date(value);
                            Int((int)(time.Date - new DateTime(1900, 1, 1)).TotalDays);
                            Int((int)Math.Round(time.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                        });
                        break;
                    case SqlType.DateTime2:
                        Fixed(isNull, 8, () =>
                        {
                            DateTime time = Values.Date(value);
                            Bytes(BitConverter.GetBytes(time.TimeOfDay.Ticks).Take(5).ToArray());
                            Bytes(BitConverter.GetBytes((int)(time.Date - DateTime.MinValue).TotalDays).Take(3).ToArray());
                        });
                        break;
                    case SqlType.Date:
                        Fixed(isNull, 3, () => Bytes(BitConverter.GetBytes((int)(Values.Date(value).Date - DateTime.MinValue).TotalDays).Take(3).ToArray()));
                        break;
                    case SqlType.Time:
                        Fixed(isNull, 5, () => Bytes(BitConverter.GetBytes(Values.Time(value).Ticks).Take(5).ToArray()));
                        break;
                }
            }
        }

        private void Fixed(bool isNull, byte length, Action write)
        {
            Byte(isNull ? (byte)0 : length);
            if (!isNull)
                write();
        }

        private void Plp(byte[] data)
        {
            if (data == null)
            {
                Long(-1);
                return;
            }
            Long(data.Length);
            if (data.Length > 0)
            {
                Int(data.Length);
                Bytes(data);
            }
            Int(0);
        }
    }

    /// <summary>Reads the typed parameter values of an RPC request.</summary>
    public class TdsReader
    {
        private readonly byte[] data;
        private int position;

        public TdsReader(byte[] data, int position)
        {
            this.data = data;
            this.position = position;
        }

        public bool AtEnd => position >= data.Length;
        public byte Byte() => data[position++];
        public int UShort() { int value = BitConverter.ToUInt16(data, position); position += 2; return value; }
        public int Int() { int value = BitConverter.ToInt32(data, position); position += 4; return value; }
        public long Long() { long value = BitConverter.ToInt64(data, position); position += 8; return value; }
        public byte[] Bytes(int count) { byte[] value = data.Skip(position).Take(count).ToArray(); position += count; return value; }
        public string Unicode(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));
        public string BVarChar() => Unicode(Byte());

        public object TypedValue()
        {
            byte type = Byte();
            switch (type)
            {
                case 0x1F: return DBNull.Value;
                case 0x30: return (long)Byte();
                case 0x32: return (long)Byte();
                case 0x34: return (long)BitConverter.ToInt16(Bytes(2), 0);
                case 0x38: return (long)Int();
                case 0x7F: return Long();
                case 0x3E: return BitConverter.ToDouble(Bytes(8), 0);
                case 0x3B: return (double)BitConverter.ToSingle(Bytes(4), 0);
                case 0x3D: return DateTimeValue(Bytes(8));
                case 0x26:
                case 0x68:
                case 0x6D:
                case 0x6F:
                case 0x24:
                case 0x6E:
                    {
                        Byte();
                        int length = Byte();
                        if (length == 0) return DBNull.Value;
                        byte[] value = Bytes(length);
                        switch (type)
                        {
                            case 0x26: return length == 1 ? value[0] : length == 2 ? BitConverter.ToInt16(value, 0) : length == 4 ? BitConverter.ToInt32(value, 0) : BitConverter.ToInt64(value, 0);
                            case 0x68: return value[0] != 0;
                            case 0x6D: return length == 4 ? BitConverter.ToSingle(value, 0) : BitConverter.ToDouble(value, 0);
                            case 0x6F: return length == 4 ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(value, 0)).AddMinutes(BitConverter.ToUInt16(value, 2)) : DateTimeValue(value);
                            case 0x24: return new Guid(value);
                            default: return (length == 4 ? BitConverter.ToInt32(value, 0) : ((long)BitConverter.ToInt32(value, 0) << 32) | BitConverter.ToUInt32(value, 4)) / 10000m;
                        }
                    }
                case 0x6A:
                case 0x6C:
                    {
                        Byte();
                        Byte();
                        int scale = Byte();
                        int length = Byte();
                        if (length == 0) return DBNull.Value;
                        byte sign = Byte();
                        byte[] magnitude = Bytes(length - 1);
                        decimal value = 0;
                        for (int i = magnitude.Length - 1; i >= 0; i--) value = value * 256 + magnitude[i];
                        for (int i = 0; i < scale; i++) value /= 10;
                        return sign == 1 ? value : -value;
                    }
                case 0x28:
                    {
                        int length = Byte();
                        return length == 0 ? (object)DBNull.Value : DateTime.MinValue.AddDays(ThreeBytes());
                    }
                case 0x29:
                case 0x2A:
                case 0x2B:
                    {
                        int scale = Byte();
                        int length = Byte();
                        if (length == 0) return DBNull.Value;
                        int timeLength = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
                        byte[] timeBytes = Bytes(timeLength).Concat(new byte[8 - timeLength]).ToArray();
                        long ticks = BitConverter.ToInt64(timeBytes, 0);
                        for (int i = scale; i < 7; i++) ticks *= 10;
                        if (type == 0x29) return new TimeSpan(ticks);
                        DateTime value = DateTime.MinValue.AddDays(ThreeBytes()).AddTicks(ticks);
                        // For datetimeoffset the offset minutes are added to the time, so a plain
                        // DateTime comes back and the offset itself is not kept.
                        if (type == 0x2B) value = value.AddMinutes(BitConverter.ToInt16(Bytes(2), 0));
                        return value;
                    }
                case 0xA5:
                case 0xA7:
                case 0xAD:
                case 0xAF:
                case 0xE7:
                case 0xEF:
                    {
                        int maxLength = UShort();
                        bool isText = type == 0xA7 || type == 0xAF || type == 0xE7 || type == 0xEF;
                        // The five collation bytes are skipped, so single-byte text is decoded
                        // with Encoding.Default and not with the code page of the sent collation,
                        // as SQL Server would decode it.
                        if (isText) Bytes(5);
                        byte[] value;
                        if (maxLength == 0xFFFF)
                            value = ReadPlp();
                        else
                        {
                            int length = UShort();
                            value = length == 0xFFFF ? null : Bytes(length);
                        }
                        if (value == null) return DBNull.Value;
                        if (!isText) return value;
                        return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(value) : Encoding.Default.GetString(value);
                    }
                case 0x22:
                case 0x23:
                case 0x63:
                    {
                        Int();
                        if (type != 0x22) Bytes(5);
                        int length = Int();
                        if (length == -1) return DBNull.Value;
                        byte[] value = Bytes(length);
                        return type == 0x22 ? (object)value : type == 0x63 ? Encoding.Unicode.GetString(value) : Encoding.Default.GetString(value);
                    }
                default:
                    // A parameter of any type not listed here fails the request with
                    // NotSupportedException, where SQL Server would accept it.
                    throw new NotSupportedException("Unsupported parameter type 0x" + type.ToString("X2"));
            }
        }

        private int ThreeBytes() => Byte() | (Byte() << 8) | (Byte() << 16);

        private static DateTime DateTimeValue(byte[] value)
        {
            return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(value, 0)).AddTicks((long)Math.Round(BitConverter.ToUInt32(value, 4) * (TimeSpan.TicksPerSecond / 300.0)));
        }

        private byte[] ReadPlp()
        {
            long total = Long();
            if (total == -1) return null;
            var value = new MemoryStream();
            while (true)
            {
                int chunk = Int();
                if (chunk == 0) break;
                byte[] bytes = Bytes(chunk);
                value.Write(bytes, 0, bytes.Length);
            }
            return value.ToArray();
        }
    }

    /// <summary>How values are kept in SQLite and sent back as SQL Server types.</summary>
    public static class Values
    {
        public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

        public static object ToSqlite(object value)
        {
            switch (value)
            {
                case null: return DBNull.Value;
                case bool b: return b ? 1L : 0L;
                case byte n: return (long)n;
                case short n: return (long)n;
                case int n: return (long)n;
                // Decimals are stored as double, so digits beyond double precision are lost,
                // unlike a SQL Server decimal column.
                case decimal d: return (double)d;
                case float f: return (double)f;
                case DateTime d: return d.ToString(DateFormat, CultureInfo.InvariantCulture);
                case TimeSpan t: return t.ToString(@"hh\:mm\:ss\.fffffff", CultureInfo.InvariantCulture);
                case Guid g: return g.ToString();
                default: return value;
            }
        }

        public static SqlType ColumnType(string declared, IEnumerable<object> values)
        {
            string type = (declared ?? string.Empty).ToUpperInvariant();
            int paren = type.IndexOf('(');
            if (paren >= 0) type = type.Substring(0, paren);
            switch (type.Trim())
            {
                case "INT":
                case "INTEGER": return SqlType.Int;
                case "BIGINT": return SqlType.BigInt;
                case "SMALLINT": return SqlType.SmallInt;
                case "TINYINT": return SqlType.TinyInt;
                case "BIT": return SqlType.Bit;
                case "FLOAT":
                case "REAL":
                case "DOUBLE": return SqlType.Float;
                case "DATETIME":
                case "SMALLDATETIME": return SqlType.DateTime;
                case "DATETIME2": return SqlType.DateTime2;
                case "DATE": return SqlType.Date;
                case "TIME": return SqlType.Time;
                case "NVARCHAR":
                case "VARCHAR":
                case "NCHAR":
                case "CHAR":
                case "NTEXT":
                case "TEXT": return SqlType.NVarChar;
                case "VARBINARY":
                case "BINARY":
                case "IMAGE":
                case "BLOB": return SqlType.VarBinary;
            }
            // An expression: its SQL Server type follows from the values it gave.
            List<object> present = values.Where(v => v != null && !(v is DBNull)).ToList();
            if (present.Count == 0 || present.All(v => v is long))
                return present.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? SqlType.Int : SqlType.BigInt;
            if (present.All(v => v is long || v is double)) return SqlType.Float;
            if (present.All(v => v is byte[])) return SqlType.VarBinary;
            return SqlType.NVarChar;
        }

        public static long Number(object value)
        {
            if (value is string s)
                return s.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1 : s.Equals("false", StringComparison.OrdinalIgnoreCase) ? 0 : long.Parse(s, CultureInfo.InvariantCulture);
            return Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        public static string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        // Mono.Data.Sqlite already hands DATETIME, DATE and TIME columns back as DateTime.
        public static DateTime Date(object value) => value is DateTime date ? date : DateTime.Parse(Text(value), CultureInfo.InvariantCulture);

        public static TimeSpan Time(object value) => value is DateTime date ? date.TimeOfDay : TimeSpan.Parse(Text(value), CultureInfo.InvariantCulture);
    }
}
