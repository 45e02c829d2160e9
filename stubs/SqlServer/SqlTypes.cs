// Column/variable types of the SQL Server stand-in, value conversion and comparison rules, and
// their TDS encoding (TYPE_INFO and values, both directions). Values are held as long (int, bigint),
// decimal, double (float), bool (bit), DateTime, string and byte[] (binary).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    /// <summary>An error that goes back to the client as an ERROR token with a SQL Server number.</summary>
    sealed class SqlError : Exception
    {
        public readonly int Number; public readonly byte Class;
        public SqlError(int number, string message, byte cls = 16) : base(message) { Number = number; Class = cls; }
    }

    enum K { Int, BigInt, Bit, Float, DateTime, Decimal, NVarChar, VarChar, NChar, Char, Binary }

    sealed class SqlType
    {
        public K Kind; public int Len; public byte Prec, Scale; // Len: characters or bytes, -1 = max
        public SqlType(K kind, int len = 0, byte prec = 0, byte scale = 0) { Kind = kind; Len = len; Prec = prec; Scale = scale; }
        public static readonly SqlType Int = new SqlType(K.Int), BigInt = new SqlType(K.BigInt), Bit = new SqlType(K.Bit),
            Float = new SqlType(K.Float), DateTime = new SqlType(K.DateTime), Sysname = new SqlType(K.NVarChar, 128),
            NVarChar4000 = new SqlType(K.NVarChar, 4000), NVarCharMax = new SqlType(K.NVarChar, -1);
        public bool IsString { get { return Kind >= K.NVarChar && Kind <= K.Char; } }
        public bool IsUnicode { get { return Kind == K.NVarChar || Kind == K.NChar; } }
        public bool IsInteger { get { return Kind <= K.BigInt; } }
        public override string ToString() { return Kind == K.Decimal ? "decimal(" + Prec + "," + Scale + ")" : Kind.ToString().ToLowerInvariant() + (Kind >= K.NVarChar ? "(" + (Len < 0 ? "max" : Len.ToString()) + ")" : ""); }

        public static SqlType From(DataTypeReference dt)
        {
            if (dt is UserDataTypeReference u && Table.Eq(u.Name.BaseIdentifier.Value, "sysname")) return Sysname;
            if (!(dt is SqlDataTypeReference r)) throw new SqlError(2715, "Column, parameter, or variable: cannot find data type " + dt.Name?.BaseIdentifier.Value + ".");
            int p0 = r.Parameters.Count == 0 ? -2 : r.Parameters[0] is MaxLiteral ? -1 : int.Parse(r.Parameters[0].Value);
            int p1 = r.Parameters.Count > 1 ? int.Parse(r.Parameters[1].Value) : 0;
            switch (r.SqlDataTypeOption)
            {
                case SqlDataTypeOption.Int: return Int;
                case SqlDataTypeOption.BigInt: return BigInt;
                case SqlDataTypeOption.Bit: return Bit;
                case SqlDataTypeOption.Float: return Float;
                case SqlDataTypeOption.DateTime: return DateTime;
                case SqlDataTypeOption.Decimal: case SqlDataTypeOption.Numeric:
                    int prec = p0 == -2 ? 18 : p0;
                    if (prec < 1 || prec > 38 || p1 > prec) throw new SqlError(2750, "Column or parameter has an invalid precision or scale.");
                    return new SqlType(K.Decimal, 0, (byte)prec, (byte)p1);
                case SqlDataTypeOption.NVarChar: return Sized(K.NVarChar, p0, 4000);
                case SqlDataTypeOption.VarChar: return Sized(K.VarChar, p0, 8000);
                case SqlDataTypeOption.NChar: return Sized(K.NChar, p0, 4000);
                case SqlDataTypeOption.Char: return Sized(K.Char, p0, 8000);
                case SqlDataTypeOption.Binary: return Sized(K.Binary, p0, 8000);
            }
            throw new SqlError(40517, "The SQL Server stand-in does not support the data type " + r.SqlDataTypeOption + ".");
        }

        static SqlType Sized(K k, int n, int limit)
        {
            if (n == -1 && (k == K.NChar || k == K.Char || k == K.Binary)) throw new SqlError(102, "Incorrect syntax near 'max'.", 15);
            if (n == 0 || n > limit) throw new SqlError(131, "The size (" + n + ") given to the type '" + k.ToString().ToLowerInvariant() + "' exceeds the maximum allowed for any data type (" + limit + ").", 15);
            return new SqlType(k, n == -2 ? 1 : n);
        }

        /// <summary>The type a computed value is reported as in a result set.</summary>
        public static SqlType Of(object v)
        {
            switch (v)
            {
                case long l: return l >= int.MinValue && l <= int.MaxValue ? Int : BigInt;
                // Every decimal result is reported as precision 38 with the value's own scale. SQL
                // Server instead derives precision and scale from the expression.
                case decimal m: return new SqlType(K.Decimal, 0, 38, (byte)((decimal.GetBits(m)[3] >> 16) & 0xFF));
                case double _: return Float;
                case bool _: return Bit;
                case DateTime _: return DateTime;
                case byte[] b: return new SqlType(K.Binary, Math.Max(1, b.Length));
                // Strings are reported only as nvarchar(4000) or nvarchar(max), even when they
                // come from varchar data. SQL Server would report varchar for those.
                case string s: return s.Length > 4000 ? NVarCharMax : NVarChar4000;
            }
            return Int; // NULL, as SELECT NULL reports
        }
    }

    static class Conv
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly DateTime Base = new DateTime(1900, 1, 1);
        public static readonly Encoding Latin = CodePage1252();
        static Encoding CodePage1252() { try { return Encoding.GetEncoding(1252); } catch (Exception) { return Encoding.GetEncoding(28591); } }

        public static string Str(object v)
        {
            switch (v)
            {
                case null: return null;
                case string s: return s;
                case bool b: return b ? "1" : "0";
                case DateTime d: return DateStyle(d, 0);
                case double f: return f.ToString("R", Inv);
                case byte[] x: return Latin.GetString(x);
            }
            return Convert.ToString(v, Inv);
        }

        static SqlError Failed(object v, SqlType t) { return new SqlError(245, "Conversion failed when converting the " + (v is string ? "nvarchar value '" + v + "'" : "value") + " to data type " + t.Kind.ToString().ToLowerInvariant() + "."); }
        static SqlError Overflow(SqlType t) { return new SqlError(8115, "Arithmetic overflow error converting expression to data type " + t + "."); }

        /// <summary>Converts a value to a type; strict (storing into a column) fails on truncation, CONVERT truncates.</summary>
        public static object To(object v, SqlType t, bool strict = false, int style = 0)
        {
            if (v == null) return null;
            string str = v as string;
            switch (t.Kind)
            {
                case K.NVarChar: case K.VarChar: case K.NChar: case K.Char:
                    string s = v is DateTime d ? DateStyle(d, style) : Str(v);
                    // Non-Unicode targets are always round-tripped through code page 1252 (or
                    // ISO-8859-1 if 1252 is unavailable), whatever the collation. SQL Server uses
                    // the code page of the collation.
                    if (!t.IsUnicode) s = Latin.GetString(Latin.GetBytes(s));
                    if (t.Len >= 0 && s.Length > t.Len)
                    {
                        if (strict && s.Substring(t.Len).Trim(' ').Length > 0) throw new SqlError(8152, "String or binary data would be truncated.");
                        s = s.Substring(0, t.Len);
                    }
                    return t.Kind == K.Char || t.Kind == K.NChar ? s.PadRight(t.Len) : s;
                // The length in t is ignored, so nothing is padded or truncated. SQL Server pads
                // binary(n) with zero bytes and truncates longer values.
                case K.Binary: return v as byte[] ?? Latin.GetBytes(Str(v));
                case K.Bit:
                    if (v is bool) return v;
                    if (str != null && (Table.Eq(str.Trim(), "true") || Table.Eq(str.Trim(), "false"))) return Table.Eq(str.Trim(), "true");
                    return (decimal)To(v, new SqlType(K.Decimal, 0, 38, 10)) != 0;
                case K.Int: case K.BigInt:
                    long l;
                    if (str != null) { if (!long.TryParse(str.Trim(), NumberStyles.AllowLeadingSign, Inv, out l)) throw Failed(v, t); }
                    else
                    {
                        var n = Num(v, t);
                        if (n is double f ? f >= 9.3e18 || f <= -9.3e18 : Math.Abs(Convert.ToDecimal(n)) >= 9.3e18m) throw Overflow(t);
                        l = n is double g ? (long)Math.Truncate(g) : (long)decimal.Truncate(Convert.ToDecimal(n));
                    }
                    if (t.Kind == K.Int && (l < int.MinValue || l > int.MaxValue)) throw Overflow(t);
                    return l;
                case K.Decimal:
                    decimal m;
                    if (str != null) { if (!decimal.TryParse(str.Trim(), NumberStyles.Float, Inv, out m)) throw new SqlError(8114, "Error converting data type nvarchar to numeric."); }
                    else try { m = Convert.ToDecimal(Num(v, t)); } catch (OverflowException) { throw Overflow(t); }
                    m = Math.Round(m, Math.Min((int)t.Scale, 28), MidpointRounding.AwayFromZero);
                    if (t.Prec - t.Scale < 29 && Math.Abs(m) >= (decimal)Math.Pow(10, t.Prec - t.Scale)) throw Overflow(t);
                    return m;
                case K.Float:
                    double x;
                    if (str != null) { if (!double.TryParse(str.Trim(), NumberStyles.Float, Inv, out x)) throw new SqlError(8114, "Error converting data type nvarchar to float."); return x; }
                    return Convert.ToDouble(Num(v, t));
                case K.DateTime:
                    if (v is DateTime) return v;
                    if (str == null) return Base.AddDays(Convert.ToDouble(Num(v, t)));
                    // No range check is made here. SQL Server's datetime rejects dates before
                    // 1753-01-01.
                    if (DateTime.TryParseExact(str.Trim(), new[] { "yyyyMMdd", "yyyyMMdd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss.FFFFFFF" }, Inv, DateTimeStyles.None, out var dt)
                        || DateTime.TryParse(str.Trim(), Inv, DateTimeStyles.None, out dt)) return dt;
                    throw new SqlError(241, "Conversion failed when converting date and/or time from character string.");
            }
            throw Failed(v, t);
        }

        static object Num(object v, SqlType t)
        {
            switch (v)
            {
                case long _: case decimal _: case double _: return v;
                case bool b: return b ? 1L : 0L;
                case DateTime d: return (d - Base).TotalDays;
            }
            throw Failed(v, t);
        }

        public static string DateStyle(DateTime d, int style)
        {
            switch (style)
            {
                // Double spaces are collapsed, so this gives "Jan 5 2023 3:07PM". SQL Server pads
                // the day and hour to two characters, giving "Jan  5 2023  3:07PM".
                case 0: case 100: return d.ToString("MMM d yyyy  h:mmtt", Inv).Replace("  ", " ");
                case 112: return d.ToString("yyyyMMdd", Inv);
                case 23: return d.ToString("yyyy-MM-dd", Inv);
                case 120: return d.ToString("yyyy-MM-dd HH:mm:ss", Inv);
                case 121: return d.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv);
                case 126: return d.ToString("yyyy-MM-ddTHH:mm:ss.fff", Inv);
            }
            // Only these six styles are accepted. Other styles that SQL Server allows for
            // datetime, such as 101 or 103, raise error 281 here.
            throw new SqlError(281, style + " is not a valid style number when converting from datetime to a character string.");
        }

        /// <summary>Compares two non-NULL values as the default CI_AS collation and type precedence do.</summary>
        public static int Compare(object a, object b)
        {
            // Strings are compared by ordinal code-unit order ignoring case, not by the
            // collation's linguistic order. Sorting can therefore differ from SQL Server for
            // punctuation and accented letters.
            if (a is string s && b is string t) return string.Compare(s.TrimEnd(' '), t.TrimEnd(' '), StringComparison.OrdinalIgnoreCase);
            if (a is DateTime || b is DateTime) return ((DateTime)To(a, SqlType.DateTime)).CompareTo((DateTime)To(b, SqlType.DateTime));
            if (a is byte[] || b is byte[]) return string.CompareOrdinal(Str(a), Str(b));
            Numbers(ref a, ref b);
            if (a is double || b is double) return Convert.ToDouble(a).CompareTo(Convert.ToDouble(b));
            return Convert.ToDecimal(a).CompareTo(Convert.ToDecimal(b));
        }

        // A string meeting a number converts to the number's type; bits count as 0/1.
        static void Numbers(ref object a, ref object b)
        {
            if (a is string sa) a = To(sa, b is double ? SqlType.Float : b is decimal ? new SqlType(K.Decimal, 0, 38, 10) : SqlType.BigInt);
            if (b is string sb) b = To(sb, a is double ? SqlType.Float : a is decimal ? new SqlType(K.Decimal, 0, 38, 10) : SqlType.BigInt);
            a = Num(a, SqlType.Float); b = Num(b, SqlType.Float);
        }

        public static object Arith(BinaryExpressionType op, object a, object b)
        {
            if (a == null || b == null) return null;
            if (op == BinaryExpressionType.Add && a is string && b is string) return (string)a + b;
            if (a is DateTime d && (op == BinaryExpressionType.Add || op == BinaryExpressionType.Subtract))
                return d.AddDays(Convert.ToDouble(Num(b, SqlType.Float)) * (op == BinaryExpressionType.Add ? 1 : -1));
            Numbers(ref a, ref b);
            bool zero = Convert.ToDouble(b) == 0;
            if ((op == BinaryExpressionType.Divide || op == BinaryExpressionType.Modulo) && zero) throw new SqlError(8134, "Divide by zero error encountered.");
            try
            {
                if (a is double || b is double)
                {
                    double x = Convert.ToDouble(a), y = Convert.ToDouble(b);
                    switch (op) { case BinaryExpressionType.Add: return x + y; case BinaryExpressionType.Subtract: return x - y; case BinaryExpressionType.Multiply: return x * y; case BinaryExpressionType.Divide: return x / y; case BinaryExpressionType.Modulo: return x % y; }
                }
                else if (a is decimal || b is decimal)
                {
                    decimal x = Convert.ToDecimal(a), y = Convert.ToDecimal(b);
                    switch (op) { case BinaryExpressionType.Add: return x + y; case BinaryExpressionType.Subtract: return x - y; case BinaryExpressionType.Multiply: return x * y; case BinaryExpressionType.Divide: return x / y; case BinaryExpressionType.Modulo: return x % y; }
                }
                else
                {
                    // Int and bigint operands are both computed as long, so 2147483647 + 1 gives
                    // 2147483648 here. SQL Server raises an int overflow for that. Any overflow is
                    // also reported as bigint, even for int operands.
                    long x = (long)a, y = (long)b;
                    switch (op) { case BinaryExpressionType.Add: return checked(x + y); case BinaryExpressionType.Subtract: return checked(x - y); case BinaryExpressionType.Multiply: return checked(x * y); case BinaryExpressionType.Divide: return x / y; case BinaryExpressionType.Modulo: return x % y; }
                }
            }
            catch (OverflowException) { throw new SqlError(8115, "Arithmetic overflow error converting expression to data type bigint."); }
            throw new SqlError(40517, "The SQL Server stand-in does not support the operator " + op + ".");
        }

        /// <summary>LIKE with %, _, [set], [^set] and ESCAPE, case-insensitive.</summary>
        public static bool Like(string s, string pattern, char? escape)
        {
            var re = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                int end = c == '[' && i + 2 <= pattern.Length ? pattern.IndexOf(']', i + 2) : -1;
                if (c == escape && i + 1 < pattern.Length) re.Append(Regex.Escape(pattern[++i].ToString()));
                else if (c == '%') re.Append(".*");
                else if (c == '_') re.Append('.');
                else if (end > 0) { re.Append('[').Append(pattern.Substring(i + 1, end - i - 1).Replace("\\", "\\\\")).Append(']'); i = end; }
                else re.Append(Regex.Escape(c.ToString()));
            }
            return Regex.IsMatch(s, re.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Only the shape of the name is checked. Any prefix with a valid suffix is accepted,
        /// whereas SQL Server rejects collation names it does not know.
        /// </summary>
        static readonly Regex CollationRe = new Regex("^[A-Za-z0-9]+(_[A-Za-z0-9]+)*_(BIN2?|C[IS]_A[IS](_KS)?(_WS)?(_SC)?(_UTF8)?)$", RegexOptions.IgnoreCase);
        public static string CheckCollation(string name) { return CollationRe.IsMatch(name) ? name : throw new SqlError(448, "Invalid collation '" + name + "'."); }

        /// <summary>The 5-byte TDS collation for a collation name: LCID 0x409, flags from the name, SQL sort id for the CP1 ones.</summary>
        public static byte[] CollationBytes(string name)
        {
            string u = (name ?? "").ToUpperInvariant();
            // The LCID is always 0x409 whatever the collation name. SQL Server sends the
            // collation's own locale.
            uint info = 0x0409;
            if (u.EndsWith("_BIN") || u.EndsWith("_BIN2")) info |= 0x01000000;
            else info |= (u.Contains("_CI") ? 0x100000u : 0) | (u.Contains("_AI") ? 0x200000u : 0) | (u.Contains("_KS") ? 0 : 0x400000u) | (u.Contains("_WS") ? 0 : 0x800000u);
            byte sort = (byte)(u == "SQL_LATIN1_GENERAL_CP1_CI_AS" ? 52 : u == "SQL_LATIN1_GENERAL_CP1_CS_AS" ? 51 : 0);
            return BitConverter.GetBytes(info).Concat(new[] { sort }).ToArray();
        }
    }

    /// <summary>TDS encodings of types and values (little-endian).</summary>
    static class Wire
    {
        static readonly DateTime Epoch = new DateTime(1900, 1, 1);
        // Nullable types (INTN, BITN, FLTN, DATETIMN) and, for NOT NULL columns, the fixed ones, as SQL Server sends them.
        static readonly byte[] NullableCodes = { 0x26, 0x26, 0x68, 0x6D, 0x6F }, FixedCodes = { 0x38, 0x7F, 0x32, 0x3E, 0x3D }, Sizes = { 4, 8, 1, 8, 8 };
        static readonly byte[] StringCodes = { 0xE7, 0xA7, 0xEF, 0xAF, 0xAD }; // NVARCHAR, BIGVARCHAR, NCHAR, BIGCHAR, BIGBINARY

        public static void TypeInfo(BinaryWriter w, SqlType t, string collation, bool nullable)
        {
            int k = (int)t.Kind;
            if (t.Kind < K.Decimal) { if (nullable) { w.Write(NullableCodes[k]); w.Write(Sizes[k]); } else w.Write(FixedCodes[k]); return; }
            if (t.Kind == K.Decimal) { w.Write((byte)0x6A); w.Write(DecLen(t.Prec)); w.Write(t.Prec); w.Write(t.Scale); return; }
            w.Write(StringCodes[k - (int)K.NVarChar]);
            w.Write(t.Len < 0 ? (ushort)0xFFFF : (ushort)(t.IsUnicode ? t.Len * 2 : t.Len));
            if (t.IsString) w.Write(Conv.CollationBytes(collation));
        }

        static byte DecLen(int prec) { return (byte)(prec <= 9 ? 5 : prec <= 19 ? 9 : prec <= 28 ? 13 : 17); }

        public static void Value(BinaryWriter w, SqlType t, object v, bool nullable)
        {
            if (t.Kind < K.Decimal)
            {
                if (nullable) w.Write(v == null ? (byte)0 : Sizes[(int)t.Kind]);
                if (v == null && nullable) return;
                switch (t.Kind)
                {
                    case K.Int: w.Write((int)(long)(v ?? 0L)); break;
                    case K.BigInt: w.Write((long)(v ?? 0L)); break;
                    case K.Bit: w.Write((bool)(v ?? false) ? (byte)1 : (byte)0); break;
                    case K.Float: w.Write((double)(v ?? 0.0)); break;
                    case K.DateTime: var d = (DateTime)(v ?? Epoch); w.Write((int)(d.Date - Epoch).TotalDays); w.Write((uint)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3)); break;
                }
            }
            else if (t.Kind == K.Decimal)
            {
                if (v == null) { w.Write((byte)0); return; }
                decimal m = (decimal)v;
                int[] bits = decimal.GetBits(m);
                int sc = (bits[3] >> 16) & 0xFF;
                var mag = new BigInteger((uint)bits[0]) | (new BigInteger((uint)bits[1]) << 32) | (new BigInteger((uint)bits[2]) << 64);
                mag = sc <= t.Scale ? mag * BigInteger.Pow(10, t.Scale - sc) : (mag + BigInteger.Pow(10, sc - t.Scale) / 2) / BigInteger.Pow(10, sc - t.Scale);
                var raw = mag.ToByteArray(); byte len = DecLen(t.Prec);
                w.Write(len); w.Write((byte)(m < 0 ? 0 : 1));
                for (int i = 0; i < len - 1; i++) w.Write(i < raw.Length ? raw[i] : (byte)0);
            }
            else
            {
                byte[] data = v == null ? null : v as byte[] ?? (t.IsUnicode ? Encoding.Unicode : Conv.Latin).GetBytes(Conv.Str(v));
                if (t.Len >= 0) { w.Write(data == null ? (ushort)0xFFFF : (ushort)data.Length); if (data != null) w.Write(data); return; }
                if (data == null) { w.Write(ulong.MaxValue); return; } // PLP: total length, one chunk, terminator
                w.Write((ulong)data.Length);
                if (data.Length > 0) { w.Write(data.Length); w.Write(data); }
                w.Write(0);
            }
        }

        /// <summary>A TYPE_INFO read from the client (RPC parameters, bulk-load metadata). Len: fixed size, -1 byte length, -2 USHORT length, -3 PLP.</summary>
        public sealed class In { public int Len; public SqlType T; }

        public static In ReadTypeInfo(BinaryReader r)
        {
            byte code = r.ReadByte();
            switch (code)
            {
                // Several client types collapse into this stub's types. Tinyint and smallint
                // become int, real becomes float, nchar and char become nvarchar and varchar, and
                // varbinary (0xA5) becomes binary. SQL Server keeps each declared type.
                case 0x30: return new In { Len = 1, T = SqlType.Int };
                case 0x34: return new In { Len = 2, T = SqlType.Int };
                case 0x38: return new In { Len = 4, T = SqlType.Int };
                case 0x7F: return new In { Len = 8, T = SqlType.BigInt };
                case 0x32: return new In { Len = 1, T = SqlType.Bit };
                case 0x3B: return new In { Len = 4, T = SqlType.Float };
                case 0x3E: return new In { Len = 8, T = SqlType.Float };
                case 0x3D: return new In { Len = 8, T = SqlType.DateTime };
                case 0x26: return new In { Len = -1, T = r.ReadByte() == 8 ? SqlType.BigInt : SqlType.Int };
                case 0x68: r.ReadByte(); return new In { Len = -1, T = SqlType.Bit };
                case 0x6D: r.ReadByte(); return new In { Len = -1, T = SqlType.Float };
                case 0x6F: r.ReadByte(); return new In { Len = -1, T = SqlType.DateTime };
                case 0x6A: case 0x6C: r.ReadByte(); byte p = r.ReadByte(), s = r.ReadByte(); return new In { Len = -1, T = new SqlType(K.Decimal, 0, p, s) };
                case 0xE7: case 0xA7: case 0xEF: case 0xAF: case 0xA5: case 0xAD:
                    int max = r.ReadUInt16();
                    var k = code == 0xE7 ? K.NVarChar : code == 0xA7 ? K.VarChar : code == 0xEF ? K.NChar : code == 0xAF ? K.Char : K.Binary;
                    if (k != K.Binary) r.ReadBytes(5); // collation
                    return new In { Len = max == 0xFFFF ? -3 : -2, T = new SqlType(k == K.NChar ? K.NVarChar : k == K.Char ? K.VarChar : k, max == 0xFFFF ? -1 : Math.Max(1, k == K.NVarChar || k == K.NChar ? max / 2 : max)) };
            }
            throw new SqlError(40517, "The SQL Server stand-in does not support TDS data type 0x" + code.ToString("X2") + ".");
        }

        public static object ReadValue(BinaryReader r, In t)
        {
            int len = t.Len; byte[] data;
            if (len == -3)
            {
                if (r.ReadUInt64() == ulong.MaxValue) return null;
                var ms = new MemoryStream();
                for (int n; (n = r.ReadInt32()) != 0;) ms.Write(r.ReadBytes(n), 0, n);
                data = ms.ToArray();
            }
            else
            {
                if (len == -2 && (len = r.ReadUInt16()) == 0xFFFF) return null;
                if (len == -1 && (len = r.ReadByte()) == 0) return null;
                data = r.ReadBytes(len);
            }
            switch (t.T.Kind)
            {
                case K.Int: case K.BigInt: return len == 1 ? data[0] : len == 2 ? BitConverter.ToInt16(data, 0) : len == 4 ? BitConverter.ToInt32(data, 0) : BitConverter.ToInt64(data, 0);
                case K.Bit: return data[0] != 0;
                case K.Float: return len == 4 ? BitConverter.ToSingle(data, 0) : BitConverter.ToDouble(data, 0);
                case K.DateTime: return Epoch.AddDays(BitConverter.ToInt32(data, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(data, 4) / 0.3));
                case K.Decimal:
                    var mag = new BigInteger(data.Skip(1).Concat(new byte[] { 0 }).ToArray());
                    // Magnitudes of 2^96 or more, and scales above 28, fail here because
                    // System.Decimal cannot hold them. SQL Server's decimal accepts up to 38
                    // digits of precision and scale.
                    if (mag >= BigInteger.One << 96 || t.T.Scale > 28) throw new SqlError(8115, "Arithmetic overflow error converting expression to data type numeric.");
                    var raw = mag.ToByteArray(); Array.Resize(ref raw, 12);
                    return new decimal(BitConverter.ToInt32(raw, 0), BitConverter.ToInt32(raw, 4), BitConverter.ToInt32(raw, 8), data[0] == 0, t.T.Scale);
                case K.NVarChar: return Encoding.Unicode.GetString(data);
                case K.VarChar: return Conv.Latin.GetString(data);
            }
            return data;
        }
    }
}
