// Part of the SQL Server stand-in (PostgreSQL back end): reads a PostgreSQL result into SQL Server column types and values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Npgsql;
using Npgsql.BackendMessages;

namespace Sunucular
{
    /// <summary>
    /// Reads every row of an Npgsql result into a SonucKumesi first, then builds each column from
    /// the PostgreSQL type OID, the type modifier and the values already read. The rows must come
    /// first because some column types depend on the data: oid width, unsized numeric and unsized
    /// text.
    /// </summary>
    internal static class PgSonucOkuyucu
    {
        // PostgreSQL type OIDs
        private const uint Bool = 16, Bytea = 17, Char1 = 18, Name = 19, Int8 = 20, Int2 = 21, Int4 = 23, Text = 25, Oid = 26,
            Float4 = 700, Float8 = 701, Unknown = 705, Bpchar = 1042, Varchar = 1043, Date = 1082, Time = 1083,
            Timestamp = 1114, TimestampTz = 1184, Numeric = 1700, Uuid = 2950;

        private static readonly MethodInfo AlanAl = typeof(NpgsqlDataReader).GetMethod("GetField", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { typeof(int) }, null);

        private static readonly PropertyInfo TabloOidAl = typeof(FieldDescription).GetProperty("TableOID", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        private sealed class AlanBilgisi
        {
            public uint TurOid;
            public int TurDegistirici = -1;
            public uint TabloOid;
            public string PgAdi;
        }

        private static AlanBilgisi Alan(NpgsqlDataReader r, int i)
        {
            var a = new AlanBilgisi { TurOid = r.GetDataTypeOID(i), PgAdi = r.GetName(i) };
            if (AlanAl != null && AlanAl.Invoke(r, new object[] { i }) is FieldDescription f)
            {
                a.TurDegistirici = f.TypeModifier;
                a.TabloOid = TabloOidAl?.GetValue(f) is uint t ? t : 0;
            }
            else
            {
                // fallback: "character varying(50)", "numeric(10,2)"
                var m = Regex.Match(r.GetDataTypeName(i) ?? "", @"\((\d+)(?:,(\d+))?\)");
                if (m.Success)
                {
                    int p = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                    if (a.TurOid == Numeric) a.TurDegistirici = ((p << 16) | (m.Groups[2].Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 0)) + 4;
                    else if (a.TurOid == Varchar || a.TurOid == Bpchar) a.TurDegistirici = p + 4;
                }
            }
            return a;
        }

        public static SonucKumesi Oku(NpgsqlDataReader r, List<string> tsqlAdlari, CancellationToken iptal)
        {
            int n = r.FieldCount;
            var alanlar = new AlanBilgisi[n];
            for (int i = 0; i < n; i++) alanlar[i] = Alan(r, i);
            var kume = new SonucKumesi();
            while (r.Read())
            {
                var satir = new object[n];
                for (int i = 0; i < n; i++) satir[i] = r.IsDBNull(i) ? null : Deger(r, i, alanlar[i].TurOid);
                kume.Satirlar.Add(satir);
            }
            var adlar = Adlar(alanlar, tsqlAdlari);
            for (int i = 0; i < n; i++) kume.Sutunlar.Add(Sutun(alanlar[i], adlar[i], kume.Satirlar, i));
            return kume;
        }

        /// <summary>SQL Server's names (alias or column as written, "" for expressions) when the select list could be read;
        /// PostgreSQL's otherwise.</summary>
        private static string[] Adlar(AlanBilgisi[] alanlar, List<string> tsql)
        {
            int n = alanlar.Length;
            var adlar = new string[n];
            bool yildiz = tsql != null && tsql.Contains("*");
            for (int i = 0; i < n; i++)
            {
                string pg = alanlar[i].PgAdi == "?column?" ? "" : alanlar[i].PgAdi;
                // Under SELECT *, PostgreSQL's column names, which it folds to lower case, are
                // upper-cased in this stub. SQL Server gives each column's name in the case it was
                // declared.
                adlar[i] = yildiz ? pg.ToUpperInvariant() : pg;
            }
            if (tsql == null) return adlar;
            if (!yildiz && tsql.Count == n) return tsql.ToArray();
            if (yildiz)
            {
                int y = tsql.IndexOf("*");
                for (int i = 0; i < y && i < n; i++) adlar[i] = tsql[i];
                int sondan = tsql.Count - 1 - tsql.LastIndexOf("*");
                for (int k = 1; k <= sondan && n - k >= 0 && tsql.Count - k > y; k++) adlar[n - k] = tsql[tsql.Count - k];
            }
            return adlar;
        }

        private static object Deger(NpgsqlDataReader r, int i, uint oid)
        {
            switch (oid)
            {
                case Bool: return r.GetBoolean(i);
                case Int2: return r.GetInt16(i);
                case Int4: return r.GetInt32(i);
                case Int8: return r.GetInt64(i);
                case Oid: { long v = Convert.ToInt64(r.GetValue(i), CultureInfo.InvariantCulture); return v <= int.MaxValue ? (object)(int)v : v; }
                case Float4: return r.GetFloat(i);
                case Float8: return r.GetDouble(i);
                case Numeric:
                    try { return r.GetDecimal(i); }
                    catch (Exception e) when (e is InvalidCastException || e is OverflowException)
                    {
                        double d = r.GetFieldValue<double>(i);
                        // A numeric outside System.Decimal's range becomes null in this stub. SQL
                        // Server's decimal stores up to 38 digits, so it would keep such a value.
                        return d >= (double)decimal.MaxValue || d <= (double)decimal.MinValue ? (object)null : (decimal)d;
                    }
                case Date: return DateTime.SpecifyKind(r.GetFieldValue<DateTime>(i), DateTimeKind.Unspecified);
                case Timestamp: return DateTime.SpecifyKind(r.GetDateTime(i), DateTimeKind.Unspecified);
                case TimestampTz: return DateTime.SpecifyKind(r.GetDateTime(i).ToLocalTime(), DateTimeKind.Unspecified);
                case Bytea: return r.GetFieldValue<byte[]>(i);
                case Uuid: return r.GetGuid(i);
                case Text: case Varchar: case Bpchar: case Name: case Unknown: return r.GetString(i);
                case Char1: return r.GetValue(i).ToString();
                // In this stub a time value comes back as a string such as 13:45:00 and its column
                // as nvarchar, not as SQL Server's time type.
                case Time: return r.GetFieldValue<TimeSpan>(i).ToString("c", CultureInfo.InvariantCulture);
                default:
                    object v2 = r.GetValue(i);
                    return v2 switch
                    {
                        string s => s,
                        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                        Array a => "{" + string.Join(",", ToStrings(a)) + "}",
                        _ => v2.ToString()
                    };
            }
        }

        private static IEnumerable<string> ToStrings(Array a)
        {
            foreach (var o in a) yield return o is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : o?.ToString() ?? "NULL";
        }

        private static Sutun Sutun(AlanBilgisi a, string ad, List<object[]> satirlar, int i)
        {
            var s = new Sutun { Ad = ad ?? "" };
            int tm = a.TurDegistirici;
            switch (a.TurOid)
            {
                case Bool: s.Tur = SqlTuru.Bit; break;
                case Int2: s.Tur = SqlTuru.SmallInt; break;
                case Int4: s.Tur = SqlTuru.Int; break;
                case Int8: s.Tur = SqlTuru.BigInt; break;
                case Oid:
                    s.Tur = SqlTuru.Int;
                    foreach (var sat in satirlar) if (sat[i] is long) s.Tur = SqlTuru.BigInt;
                    if (s.Tur == SqlTuru.BigInt) for (int k = 0; k < satirlar.Count; k++) if (satirlar[k][i] is int v) satirlar[k][i] = (long)v;
                    break;
                case Float4: s.Tur = SqlTuru.Real; break;
                case Float8: s.Tur = SqlTuru.Float; break;
                // In this stub, date, timestamp and timestamptz all surface as datetime, and
                // timestamptz values are first shifted to local time. SQL Server reports date and
                // datetimeoffset columns as their own types, and datetimeoffset keeps the offset.
                case Date: case Timestamp: case TimestampTz: s.Tur = SqlTuru.DateTime; break;
                case Bytea: s.Tur = SqlTuru.VarBinary; s.Uzunluk = -1; break;
                case Uuid: s.Tur = SqlTuru.UniqueIdentifier; break;
                case Numeric:
                    s.Tur = SqlTuru.Decimal;
                    if (tm >= 4)
                    {
                        int p = ((tm - 4) >> 16) & 0xFFFF, o = (tm - 4) & 0xFFFF;
                        s.Duyarlik = (byte)Math.Min(38, Math.Max(1, p));
                        // Scale is capped at 28 here, the most System.Decimal can carry. SQL
                        // Server allows a scale up to 38.
                        s.Olcek = (byte)Math.Min(Math.Min(o, 28), s.Duyarlik);
                    }
                    else
                    {
                        // no declared precision: take it from the values
                        int olcek = 0, tam = 1;
                        foreach (var sat in satirlar)
                        {
                            if (!(sat[i] is decimal d)) continue;
                            olcek = Math.Max(olcek, d.Scale);
                            decimal t = Math.Abs(decimal.Truncate(d));
                            int basamak = t == 0 ? 1 : t.ToString(CultureInfo.InvariantCulture).Length;
                            tam = Math.Max(tam, basamak);
                        }
                        if (satirlar.Count == 0) { s.Duyarlik = 38; s.Olcek = 0; }
                        else
                        {
                            olcek = Math.Min(olcek, 28);
                            s.Duyarlik = (byte)Math.Min(38, Math.Max(1, tam + olcek));
                            s.Olcek = (byte)Math.Min(olcek, s.Duyarlik);
                        }
                    }
                    break;
                default:
                    s.Tur = SqlTuru.NVarChar;
                    if ((a.TurOid == Varchar || a.TurOid == Bpchar) && tm >= 4) s.Uzunluk = tm - 4;
                    else if (a.TurOid == Char1) s.Uzunluk = 1;
                    else if (a.TurOid == Name) s.Uzunluk = 128;
                    else if (a.TurOid == Text && a.TabloOid != 0) s.Uzunluk = -1;     // a text (nvarchar(max)) column of a table
                    else
                    {
                        int enUzun = 0;
                        foreach (var sat in satirlar) if (sat[i] is string str) enUzun = Math.Max(enUzun, str.Length);
                        s.Uzunluk = enUzun > 4000 ? -1 : 4000;
                    }
                    break;
            }
            return s;
        }
    }
}
