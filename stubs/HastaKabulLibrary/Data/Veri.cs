// Stand-in for the old library's data access (HastaKabulLibrary): plain SqlClient reads of SBHASTAKABUL through
// the connection that Helper.Settings describes, and the row readers of its tables.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using HastaKabulLibrary.Helper;
using HastaKabulLibrary.Models;

namespace HastaKabulLibrary.Data
{
    internal static class Veri
    {
        /// <summary>Rows of one query on a connection of its own; parametreler are name/value pairs.</summary>
        internal static List<T> Oku<T>(string sql, Func<IDataRecord, T> satir, params object[] parametreler)
        {
            List<T> sonuc = new List<T>();
            using (SqlConnection c = new SqlConnection(Settings.BaglantiMetni()))
            using (SqlCommand k = Komut(c, sql, parametreler))
            {
                c.Open();
                using (SqlDataReader r = k.ExecuteReader())
                    while (r.Read()) sonuc.Add(satir(r));
            }
            return sonuc;
        }

        internal static object Tek(string sql, params object[] parametreler)
        {
            using (SqlConnection c = new SqlConnection(Settings.BaglantiMetni()))
            using (SqlCommand k = Komut(c, sql, parametreler))
            {
                c.Open();
                object d = k.ExecuteScalar();
                return d is DBNull ? null : d;
            }
        }

        internal static SqlCommand Komut(SqlConnection c, string sql, object[] parametreler)
        {
            SqlCommand k = c.CreateCommand();
            k.CommandText = sql;
            k.CommandTimeout = 15;
            for (int i = 0; i + 1 < parametreler.Length; i += 2)
                k.Parameters.AddWithValue((string)parametreler[i], parametreler[i + 1] ?? DBNull.Value);
            return k;
        }

        internal static string S(IDataRecord r, string ad) { object v = r[ad]; return v is DBNull ? null : Convert.ToString(v, CultureInfo.InvariantCulture); }
        internal static int I(IDataRecord r, string ad) { object v = r[ad]; return v is DBNull ? 0 : Convert.ToInt32(v, CultureInfo.InvariantCulture); }
        internal static bool B(IDataRecord r, string ad) { object v = r[ad]; return !(v is DBNull) && Convert.ToBoolean(v, CultureInfo.InvariantCulture); }
        internal static DateTime? T(IDataRecord r, string ad) { object v = r[ad]; return v is DBNull ? (DateTime?)null : Convert.ToDateTime(v, CultureInfo.InvariantCulture); }

        /// <summary>The library's decryption of a stored value, or "" when it is not the library's encryption.</summary>
        internal static string Coz(string sifreli)
        {
            if (string.IsNullOrEmpty(sifreli)) return "";
            try
            {
                string acik = TntCryptoUtils.AES128_Decrypt(sifreli);
                return TntCryptoUtils.AES128_Encrypt(acik) == sifreli ? acik : "";
            }
            catch (FormatException) { return ""; }
            catch (System.Security.Cryptography.CryptographicException) { return ""; }
        }

        internal const string BirimSecimi =
            "SELECT BIRIMID, BIRIMKODU, BIRIMADI, CKYSBIRIMKODU, DURUM, SILINDI, GOREVDEDEGIL, STSTOKEN, STSTOKENBITIS FROM dbo.BIRIM ";

        internal static AileHekimligiBirimi Birim(IDataRecord r) => new AileHekimligiBirimi
        {
            AileHekimligiBirimiID = I(r, "BIRIMID"), BirimKodu = S(r, "BIRIMKODU"), BirimAdi = S(r, "BIRIMADI"),
            CkysBirimKodu = r["CKYSBIRIMKODU"] is DBNull ? 0 : Convert.ToInt64(r["CKYSBIRIMKODU"], CultureInfo.InvariantCulture),
            Durum = B(r, "DURUM"), Silindi = B(r, "SILINDI"), GorevdeDegil = B(r, "GOREVDEDEGIL"),
            StsTokenEncrypted = S(r, "STSTOKEN") ?? "", StsTokenEndOfDate = T(r, "STSTOKENBITIS")
        };

        internal static List<AileHekimligiBirimi> Birimler() => Oku(BirimSecimi + "ORDER BY BIRIMID", Birim);
    }
}
