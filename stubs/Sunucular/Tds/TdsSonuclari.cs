// Part of the SQL Server stand-in (TDS front end): result sets as COLMETADATA + ROW tokens, with SQL Server types
// chosen from SqlTuru and the row values converted to their wire form.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace Sunucular
{
    /// <summary>How one result column goes on the wire.</summary>
    internal sealed class TdsKolonBicimi
    {
        public Sutun Sutun;
        public byte TdsTuru;
        /// <summary>INTN/FLTN/DATETIMN/BITN/GUID/DECIMALN: byte length; NVARCHAR/BIGVARBINARY: max bytes (0xFFFF = PLP).</summary>
        public int Boy;
        public byte Duyarlik, Olcek;
        public bool Plp => Boy == 0xFFFF && (TdsTuru == 0xE7 || TdsTuru == 0xA5);
    }

    internal static class TdsSonuclari
    {
        private static readonly DateTime SqlTabanTarihi = new DateTime(1900, 1, 1);
        private static readonly DateTime SqlEnKucukTarih = new DateTime(1753, 1, 1);

        /// <summary>Writes COLMETADATA, the ROWs and the statement's DONE (count = rows).</summary>
        public static void KumeYaz(TdsYazici y, SonucKumesi kume, byte doneTokeni)
        {
            var kolonlar = new List<TdsKolonBicimi>();
            for (int i = 0; i < kume.Sutunlar.Count; i++)
                kolonlar.Add(KolonBicimiBul(kume.Sutunlar[i], i, kume.Satirlar));

            // The whole result is built first in its own buffer so that a value that cannot be converted
            // turns into an error without half a result set on the wire.
            var govde = new TdsYazici();
            govde.Bayt(TdsSabit.ColMetadata);
            govde.U16(kolonlar.Count);
            foreach (var k in kolonlar) KolonMetaYaz(govde, k);
            foreach (var satir in kume.Satirlar)
            {
                govde.Bayt(TdsSabit.Satir);
                for (int i = 0; i < kolonlar.Count; i++)
                {
                    object deger = satir != null && i < satir.Length ? satir[i] : null;
                    DegerYaz(govde, kolonlar[i], deger);
                }
            }
            y.TokenBaslat();
            y.Baytlar(govde.Bitir());
            y.Done(doneTokeni, TdsSabit.DoneSayi, TdsSabit.KomutSelect, kume.Satirlar.Count);
        }

        private static TdsKolonBicimi KolonBicimiBul(Sutun s, int sira, List<object[]> satirlar)
        {
            var k = new TdsKolonBicimi { Sutun = s };
            switch (s.Tur)
            {
                case SqlTuru.Int: k.TdsTuru = 0x26; k.Boy = 4; break;
                case SqlTuru.BigInt: k.TdsTuru = 0x26; k.Boy = 8; break;
                case SqlTuru.SmallInt: k.TdsTuru = 0x26; k.Boy = 2; break;
                case SqlTuru.TinyInt: k.TdsTuru = 0x26; k.Boy = 1; break;
                case SqlTuru.Bit: k.TdsTuru = 0x68; k.Boy = 1; break;
                case SqlTuru.Float: k.TdsTuru = 0x6D; k.Boy = 8; break;
                case SqlTuru.Real: k.TdsTuru = 0x6D; k.Boy = 4; break;
                case SqlTuru.DateTime: k.TdsTuru = 0x6F; k.Boy = 8; break;
                case SqlTuru.UniqueIdentifier: k.TdsTuru = 0x24; k.Boy = 16; break;
                case SqlTuru.Decimal:
                    k.TdsTuru = 0x6A;
                    k.Duyarlik = s.Duyarlik < 1 || s.Duyarlik > 38 ? (byte)38 : s.Duyarlik;
                    k.Olcek = Math.Min(s.Olcek, k.Duyarlik);
                    k.Boy = DecimalBoyu(k.Duyarlik);
                    break;
                case SqlTuru.NVarChar:
                {
                    k.TdsTuru = 0xE7;
                    int enUzun = 0;
                    foreach (var satir in satirlar)
                    {
                        object d = satir != null && sira < satir.Length ? satir[sira] : null;
                        if (d == null || d is DBNull) continue;
                        enUzun = Math.Max(enUzun, Metin(d).Length);
                    }
                    if (s.Uzunluk > 0 && s.Uzunluk <= 4000 && enUzun <= s.Uzunluk) k.Boy = s.Uzunluk * 2;
                    else if (enUzun <= 4000) k.Boy = 8000;
                    else k.Boy = 0xFFFF;
                    break;
                }
                case SqlTuru.VarBinary:
                {
                    k.TdsTuru = 0xA5;
                    int enUzun = 0;
                    foreach (var satir in satirlar)
                    {
                        object d = satir != null && sira < satir.Length ? satir[sira] : null;
                        if (d == null || d is DBNull) continue;
                        enUzun = Math.Max(enUzun, Ikili(d).Length);
                    }
                    if (s.Uzunluk > 0 && s.Uzunluk <= 8000 && enUzun <= s.Uzunluk) k.Boy = s.Uzunluk;
                    else if (enUzun <= 8000) k.Boy = 8000;
                    else k.Boy = 0xFFFF;
                    break;
                }
                default:
                    throw new SqlHatasi(50000, "Desteklenmeyen sütun türü: " + s.Tur);
            }
            return k;
        }

        public static int DecimalBoyu(int duyarlik) => duyarlik <= 9 ? 5 : duyarlik <= 19 ? 9 : duyarlik <= 28 ? 13 : 17;

        private static void KolonMetaYaz(TdsYazici y, TdsKolonBicimi k)
        {
            y.U32(0);            // UserType
            y.U16(0x0001 | 0x0008);  // fNullable, updateable: unknown
            y.Bayt(k.TdsTuru);
            switch (k.TdsTuru)
            {
                case 0xE7:
                    y.U16(k.Boy);
                    y.Baytlar(TdsSabit.Harmanlama);
                    break;
                case 0xA5:
                    y.U16(k.Boy);
                    break;
                case 0x6A:
                    y.Bayt((byte)k.Boy);
                    y.Bayt(k.Duyarlik);
                    y.Bayt(k.Olcek);
                    break;
                default:
                    y.Bayt((byte)k.Boy);
                    break;
            }
            y.BVarchar(k.Sutun.Ad ?? "");
        }

        private static void DegerYaz(TdsYazici y, TdsKolonBicimi k, object d)
        {
            bool bos = d == null || d is DBNull;
            switch (k.TdsTuru)
            {
                case 0x26:
                    if (bos) { y.Bayt(0); return; }
                    y.Bayt((byte)k.Boy);
                    switch (k.Boy)
                    {
                        case 1: y.Bayt(Convert.ToByte(Sayiya(d), CultureInfo.InvariantCulture)); break;
                        case 2: y.U16(Convert.ToInt16(Sayiya(d), CultureInfo.InvariantCulture)); break;
                        case 4: y.I32(Convert.ToInt32(Sayiya(d), CultureInfo.InvariantCulture)); break;
                        default: y.I64(Convert.ToInt64(Sayiya(d), CultureInfo.InvariantCulture)); break;
                    }
                    return;
                case 0x68:
                    if (bos) { y.Bayt(0); return; }
                    y.Bayt(1);
                    y.Bayt(Mantiksal(d) ? (byte)1 : (byte)0);
                    return;
                case 0x6D:
                    if (bos) { y.Bayt(0); return; }
                    if (k.Boy == 4)
                    {
                        y.Bayt(4);
                        y.Baytlar(BitConverter.GetBytes(Convert.ToSingle(d, CultureInfo.InvariantCulture)));
                    }
                    else
                    {
                        y.Bayt(8);
                        y.Baytlar(BitConverter.GetBytes(Convert.ToDouble(d, CultureInfo.InvariantCulture)));
                    }
                    return;
                case 0x6F:
                    if (bos) { y.Bayt(0); return; }
                    y.Bayt(8);
                    TarihSaatYaz(y, Tarihe(d));
                    return;
                case 0x24:
                    if (bos) { y.Bayt(0); return; }
                    y.Bayt(16);
                    y.Baytlar(Guide(d).ToByteArray());
                    return;
                case 0x6A:
                    if (bos) { y.Bayt(0); return; }
                    DecimalYaz(y, k, d);
                    return;
                case 0xE7:
                    if (bos) { BosDegisken(y, k); return; }
                    BaytlarYaz(y, k, Encoding.Unicode.GetBytes(Metin(d)));
                    return;
                case 0xA5:
                    if (bos) { BosDegisken(y, k); return; }
                    BaytlarYaz(y, k, Ikili(d));
                    return;
            }
        }

        private static void BosDegisken(TdsYazici y, TdsKolonBicimi k)
        {
            if (k.Plp) y.I64(-1);       // PLP_NULL
            else y.U16(0xFFFF);         // CHARBIN_NULL
        }

        private static void BaytlarYaz(TdsYazici y, TdsKolonBicimi k, byte[] b)
        {
            if (!k.Plp)
            {
                y.U16(b.Length);
                y.Baytlar(b);
                return;
            }
            y.I64(b.Length);
            if (b.Length > 0)
            {
                y.I32(b.Length);
                y.Baytlar(b);
            }
            y.I32(0);                   // PLP terminator
        }

        /// <summary>DATETIME: days since 1900-01-01, then 1/300-second ticks since midnight (as SqlDateTime rounds).</summary>
        public static void TarihSaatYaz(TdsYazici y, DateTime t)
        {
            if (t < SqlEnKucukTarih) t = SqlEnKucukTarih;
            int gun = (int)(t.Date - SqlTabanTarihi).TotalDays;
            long ms = t.TimeOfDay.Ticks / TimeSpan.TicksPerMillisecond;
            long tik = (long)(ms * 0.3 + 0.5);
            if (tik >= 300L * 86400)
            {
                gun++;
                tik = 0;
            }
            y.I32(gun);
            y.U32((uint)tik);
        }

        private static void DecimalYaz(TdsYazici y, TdsKolonBicimi k, object d)
        {
            decimal deger = Convert.ToDecimal(Sayiya(d), CultureInfo.InvariantCulture);
            deger = Math.Round(deger, Math.Min((int)k.Olcek, 28), MidpointRounding.AwayFromZero);
            int[] bitler = decimal.GetBits(deger);
            int olcek = (bitler[3] >> 16) & 0xFF;
            bool negatif = (bitler[3] & unchecked((int)0x80000000)) != 0;
            var mantis = new BigInteger((uint)bitler[0]) + (new BigInteger((uint)bitler[1]) << 32) + (new BigInteger((uint)bitler[2]) << 64);
            if (olcek < k.Olcek) mantis *= BigInteger.Pow(10, k.Olcek - olcek);
            else if (olcek > k.Olcek) mantis /= BigInteger.Pow(10, olcek - k.Olcek);
            if (mantis >= BigInteger.Pow(10, k.Duyarlik))
                throw new SqlHatasi(8115, "Arithmetic overflow error converting numeric to data type numeric.");
            byte[] ham = mantis.ToByteArray();   // little endian, may carry a sign byte
            int veriBoyu = k.Boy - 1;
            y.Bayt((byte)k.Boy);
            y.Bayt(negatif && !mantis.IsZero ? (byte)0 : (byte)1);
            for (int i = 0; i < veriBoyu; i++) y.Bayt(i < ham.Length ? ham[i] : (byte)0);
        }

        // ---- value conversions (lenient: the back end may hand e.g. a long for an int column) ----
        private static object Sayiya(object d)
        {
            if (d is bool b) return b ? 1 : 0;
            if (d is string s) return decimal.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
            return d;
        }

        private static bool Mantiksal(object d)
        {
            switch (d)
            {
                case bool b: return b;
                case string s:
                    s = s.Trim();
                    if (s == "1") return true;
                    if (s == "0") return false;
                    return bool.Parse(s);
                default: return Convert.ToDecimal(d, CultureInfo.InvariantCulture) != 0;
            }
        }

        private static DateTime Tarihe(object d)
        {
            switch (d)
            {
                case DateTime t: return t;
                case DateTimeOffset o: return o.DateTime;
                case DateOnly g: return g.ToDateTime(TimeOnly.MinValue);
                case string s: return DateTime.Parse(s, CultureInfo.InvariantCulture);
                default: return Convert.ToDateTime(d, CultureInfo.InvariantCulture);
            }
        }

        private static Guid Guide(object d)
        {
            switch (d)
            {
                case Guid g: return g;
                case byte[] b when b.Length == 16: return new Guid(b);
                default: return Guid.Parse(Convert.ToString(d, CultureInfo.InvariantCulture));
            }
        }

        public static string Metin(object d)
        {
            switch (d)
            {
                case string s: return s;
                case char[] c: return new string(c);
                case DateTime t: return t.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                case bool b: return b ? "1" : "0";
                case byte[] b: return Convert.ToBase64String(b);
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return d.ToString();
            }
        }

        private static byte[] Ikili(object d)
        {
            switch (d)
            {
                case byte[] b: return b;
                case Guid g: return g.ToByteArray();
                case string s: return Encoding.UTF8.GetBytes(s);
                default: throw new InvalidCastException("varbinary sütununa " + d.GetType().Name + " değeri verildi");
            }
        }
    }
}
