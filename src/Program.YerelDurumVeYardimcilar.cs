/*
 * Static helpers that drive a separately loaded library through reflection and report what they
 * find as KEY=value lines on standard output. YerelDllBaglantisiniHazirla and AsmHazirla prepare
 * the library type. HastaKabulDaoGetir and BirimDaoGetir then fetch DAO objects from its static
 * hastaKabulDao field, and YerelDurumuYaz walks the units those DAOs return. HamKsfVeHastaBirimYaz
 * runs a fixed series of SQL queries on the connection behind a context object. OzellikDegeri and
 * OzellikMetni underlie most of the reflective reads, while the remaining helpers check files,
 * ports, types, identity numbers and error text. AsmHazirla keeps the static asmHazir flag, so
 * once it has succeeded, later calls return at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace EskiSistemKoprusu
{
    internal static partial class Program
    {
        /// <summary>
        /// Runs a fixed series of SQL queries against the connection found at
        /// context.Database.Connection and prints every result as KEY=value lines. enc is matched
        /// directly against the TCKIMLIKNO column, and tc, when given, is encrypted locally for a
        /// second lookup. The queries run in order on the one connection. An exception at any step
        /// skips the remaining queries, but lines already printed stay on the output.
        /// </summary>
        static void HamKsfVeHastaBirimYaz(object context, string enc, string tc)
        {
            // Without enc the first lookup has nothing to match, so the method reports that and
            // runs no query at all.
            if (string.IsNullOrWhiteSpace(enc))
            {
                Console.WriteLine("KOPRU_HAM_KSF=enc_yok");
                return;
            }

            try
            {
                // Both hops go through OzellikDegeri, which returns null for a missing property. A
                // context without Database, or a Connection that is not a SqlConnection, ends as
                // baglanti_yok instead of throwing.
                object db = OzellikDegeri(context, "Database");
                System.Data.SqlClient.SqlConnection connection = db == null ? null : OzellikDegeri(db, "Connection") as System.Data.SqlClient.SqlConnection;
                if (connection == null) { Console.WriteLine("KOPRU_HAM_KSF=baglanti_yok"); return; }
                // The connection is opened only if it is not already open, and it is left open
                // afterwards for the caller's context.
                if (connection.State != System.Data.ConnectionState.Open) connection.Open();

                // Holds the KSFID of the last row read below. If several rows share the same enc,
                // the highest-read row wins. It stays 0 when none match.
                int eskiId = 0;
                using (System.Data.SqlClient.SqlCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = "SELECT KSFID, HASTATURU, BIRIMKODU, OLUMDURUM FROM dbo.KSF WHERE TCKIMLIKNO = @enc";
                    cmd.Parameters.AddWithValue("@enc", enc);
                    using (System.Data.SqlClient.SqlDataReader r = cmd.ExecuteReader())
                    {
                        int n = 0;
                        // Each matching row prints four lines, and n counts the rows so the total
                        // follows them.
                        while (r.Read()) { eskiId = Convert.ToInt32(r["KSFID"]); Console.WriteLine("KOPRU_HAM_KSF_ID=" + eskiId.ToString(System.Globalization.CultureInfo.InvariantCulture)); Console.WriteLine("KOPRU_HAM_KSF_HASTATURU=" + Convert.ToString(r["HASTATURU"], System.Globalization.CultureInfo.InvariantCulture)); Console.WriteLine("KOPRU_HAM_KSF_BIRIMKODU=" + Convert.ToString(r["BIRIMKODU"], System.Globalization.CultureInfo.InvariantCulture)); Console.WriteLine("KOPRU_HAM_KSF_OLUM=" + Convert.ToString(r["OLUMDURUM"], System.Globalization.CultureInfo.InvariantCulture)); n++; }
                        Console.WriteLine("KOPRU_HAM_KSF_SAYISI=" + n.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    }
                }

                using (System.Data.SqlClient.SqlCommand cmd = connection.CreateCommand())
                {
                    // Lists every column of the four named tables in declared order, so the output
                    // shows the schema the later queries depend on.
                    cmd.CommandText = @"
SELECT TABLE_NAME, COLUMN_NAME
FROM INFORMATION_SCHEMA.COLUMNS
WHERE TABLE_NAME IN ('HASTA_BIRIM', 'KSF', 'KISI', 'HASTA_KABUL')
ORDER BY TABLE_NAME, ORDINAL_POSITION";
                    using (System.Data.SqlClient.SqlDataReader r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            Console.WriteLine("KOPRU_KOLON=" + Convert.ToString(r["TABLE_NAME"]) + "." + Convert.ToString(r["COLUMN_NAME"]));
                        }
                    }
                }

                using (System.Data.SqlClient.SqlCommand cmd = connection.CreateCommand())
                {
                    // Reads one fixed KSFID and prints yok when that row is absent.
                    cmd.CommandText = "SELECT KSFID, HASTATURU, BIRIMKODU FROM dbo.KSF WHERE KSFID = 1202";
                    using (System.Data.SqlClient.SqlDataReader r = cmd.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            Console.WriteLine("KOPRU_KSF_1202_HASTATURU=" + Convert.ToString(r["HASTATURU"], System.Globalization.CultureInfo.InvariantCulture));
                            Console.WriteLine("KOPRU_KSF_1202_BIRIMKODU=" + Convert.ToString(r["BIRIMKODU"], System.Globalization.CultureInfo.InvariantCulture));
                        }
                        else Console.WriteLine("KOPRU_KSF_1202=yok");
                    }
                }

                using (System.Data.SqlClient.SqlCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = "SELECT HASTABIRIMID, KSFID, BIRIMID, KSFDURUM, DURUM FROM dbo.HASTA_BIRIM WHERE KSFID IN (@id, 1202, 425)";
                    // When no KSFID was found, -1 replaces 0 in the IN list, so only the two fixed
                    // IDs can match.
                    cmd.Parameters.AddWithValue("@id", eskiId > 0 ? eskiId : -1);
                    using (System.Data.SqlClient.SqlDataReader r = cmd.ExecuteReader())
                    {
                        int n = 0;
                        while (r.Read()) { Console.WriteLine("KOPRU_HAM_HB_" + n + "_ID=" + Convert.ToString(r["HASTABIRIMID"], System.Globalization.CultureInfo.InvariantCulture)); Console.WriteLine("KOPRU_HAM_HB_" + n + "_KSFID=" + Convert.ToString(r["KSFID"], System.Globalization.CultureInfo.InvariantCulture)); Console.WriteLine("KOPRU_HAM_HB_" + n + "_BIRIMID=" + Convert.ToString(r["BIRIMID"], System.Globalization.CultureInfo.InvariantCulture)); Console.WriteLine("KOPRU_HAM_HB_" + n + "_KSFDURUM=" + Convert.ToString(r["KSFDURUM"], System.Globalization.CultureInfo.InvariantCulture)); Console.WriteLine("KOPRU_HAM_HB_" + n + "_DURUM=" + Convert.ToString(r["DURUM"], System.Globalization.CultureInfo.InvariantCulture)); n++; }
                        Console.WriteLine("KOPRU_HAM_HB_SAYISI=" + n.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    }
                }

                using (System.Data.SqlClient.SqlCommand cmd = connection.CreateCommand())
                {
                    // Picks at most three HASTA_BIRIM rows, newest HASTABIRIMID first. Each row
                    // must have KSFDURUM and DURUM equal to 1, a KSF row with OLUMDURUM 0
                    // registered before today, and no HASTA_KABUL row dated today. Two fixed
                    // KSFIDs are excluded.
                    cmd.CommandText = @"
SELECT TOP 3 hb.KSFID, hb.BIRIMID, hb.KSFDURUM
FROM dbo.HASTA_BIRIM hb
INNER JOIN dbo.KSF k ON k.KSFID = hb.KSFID
WHERE hb.KSFDURUM = 1 AND hb.DURUM = 1 AND k.OLUMDURUM = 0
AND hb.KSFID NOT IN (1202, 30743)
AND k.KAYITTARIHI < CONVERT(date, GETDATE())
AND NOT EXISTS (
    SELECT 1 FROM dbo.HASTA_KABUL hk
    WHERE hk.KSFID = hb.KSFID
      AND CONVERT(date, hk.KAYITTARIHI) = CONVERT(date, GETDATE())
)
ORDER BY hb.HASTABIRIMID DESC";
                    using (System.Data.SqlClient.SqlDataReader r = cmd.ExecuteReader())
                    {
                        int n = 0;
                        while (r.Read()) { Console.WriteLine("KOPRU_ADAY_" + n + "_KSFID=" + Convert.ToString(r["KSFID"], System.Globalization.CultureInfo.InvariantCulture)); Console.WriteLine("KOPRU_ADAY_" + n + "_BIRIMID=" + Convert.ToString(r["BIRIMID"], System.Globalization.CultureInfo.InvariantCulture)); n++; }
                        Console.WriteLine("KOPRU_ADAY_SAYISI=" + n.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    }
                }

                using (System.Data.SqlClient.SqlCommand cmd = connection.CreateCommand())
                {
                    // Returns 1 when another KSF row shares the same TCKIMLIKNO as the found
                    // KSFID. Otherwise it returns 0, which includes the case where @id is -1.
                    cmd.CommandText = @"
SELECT CASE WHEN EXISTS (
    SELECT 1 FROM dbo.KSF a
    INNER JOIN dbo.KSF b ON a.TCKIMLIKNO = b.TCKIMLIKNO AND a.KSFID <> b.KSFID
    WHERE a.KSFID = @id
) THEN 1 ELSE 0 END";
                    cmd.Parameters.AddWithValue("@id", eskiId > 0 ? eskiId : -1);
                    Console.WriteLine("KOPRU_KSF_KOPYA=" + Convert.ToString(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture));
                }

                using (System.Data.SqlClient.SqlCommand cmd = connection.CreateCommand())
                {
                    // Counts how many distinct TCKIMLIKNO values occur in more than one KSF row.
                    // For example, values seen 2, 1 and 3 times give 2.
                    cmd.CommandText = @"
SELECT COUNT(*) FROM (
    SELECT TCKIMLIKNO FROM dbo.KSF GROUP BY TCKIMLIKNO HAVING COUNT(*) > 1
) d";
                    Console.WriteLine("KOPRU_KSF_KOPYA_GRUP=" + Convert.ToString(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture));
                }

                if (!string.IsNullOrWhiteSpace(tc))
                {
                    // Encrypts the plain tc with the local provider so the result can be compared
                    // with the enc passed in and used for its own lookup.
                    string yerelEnc = YerelKriptoSaglayici.Sifrele(tc);
                    Console.WriteLine("KOPRU_AES_ENC_UZUNLUK=" + yerelEnc.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    // Prints 1 only when the local ciphertext is character-for-character equal to
                    // enc.
                    Console.WriteLine("KOPRU_AES_ENC_ESIT_KISI=" + (yerelEnc == enc ? "1" : "0"));
                    using (System.Data.SqlClient.SqlCommand cmd = connection.CreateCommand())
                    {
                        cmd.CommandText = "SELECT KSFID FROM dbo.KSF WHERE TCKIMLIKNO = @enc ORDER BY KSFID";
                        cmd.Parameters.AddWithValue("@enc", yerelEnc);
                        using (System.Data.SqlClient.SqlDataReader r = cmd.ExecuteReader())
                        {
                            int n = 0;
                            while (r.Read()) { Console.WriteLine("KOPRU_AES_KSFID_" + n + "=" + Convert.ToString(r["KSFID"], System.Globalization.CultureInfo.InvariantCulture)); n++; }
                            Console.WriteLine("KOPRU_AES_KSF_SAYISI=" + n.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        }
                    }
                }

                using (System.Data.SqlClient.SqlCommand cmd = connection.CreateCommand())
                {
                    // The ON 1=1 cross join, filtered to one KSFID on each side, yields a single
                    // row when both IDs exist and none when either is missing. That row reports
                    // whether the two TCKIMLIKNO values are equal, along with their lengths.
                    cmd.CommandText = @"
SELECT
  CASE WHEN a.TCKIMLIKNO = b.TCKIMLIKNO THEN 1 ELSE 0 END AS AYNI,
  LEN(a.TCKIMLIKNO) AS LEN_ESKI, LEN(b.TCKIMLIKNO) AS LEN_YENI
FROM dbo.KSF a INNER JOIN dbo.KSF b ON 1=1
WHERE a.KSFID = 425 AND b.KSFID = 30740";
                    using (System.Data.SqlClient.SqlDataReader r = cmd.ExecuteReader())
                    {
                        if (r.Read()) Console.WriteLine("KOPRU_CIFT_425_30740=" + Convert.ToString(r["AYNI"]) + ";len=" + Convert.ToString(r["LEN_ESKI"]) + "/" + Convert.ToString(r["LEN_YENI"]));
                        else Console.WriteLine("KOPRU_CIFT_425_30740=yok");
                    }
                }

                using (System.Data.SqlClient.SqlCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = @"
SELECT
  CASE WHEN a.TCKIMLIKNO = b.TCKIMLIKNO THEN 1 ELSE 0 END AS AYNI,
  LEN(a.TCKIMLIKNO) AS LEN_ESKI, LEN(b.TCKIMLIKNO) AS LEN_YENI
FROM dbo.KSF a INNER JOIN dbo.KSF b ON 1=1
WHERE a.KSFID = 1202 AND b.KSFID = 30743";
                    using (System.Data.SqlClient.SqlDataReader r = cmd.ExecuteReader())
                    {
                        if (r.Read()) Console.WriteLine("KOPRU_CIFT_1202_30743=" + Convert.ToString(r["AYNI"]) + ";len=" + Convert.ToString(r["LEN_ESKI"]) + "/" + Convert.ToString(r["LEN_YENI"]));
                        else Console.WriteLine("KOPRU_CIFT_1202_30743=yok");
                    }
                }

                using (System.Data.SqlClient.SqlCommand cmd = connection.CreateCommand())
                {
                    // Dumps every HASTA_KABUL row for the four fixed KSFIDs, grouped by KSFID.
                    // Each row gets its own KOPRU_HK_n_ prefix, counted from 0.
                    cmd.CommandText = @"
SELECT KSFID, HASTA_KABULID, BIRIMID, SIRANO, KAYITTARIHI,
       ISLEMTURU, KSFDURUM, HASTATIPI, MISAFIRDURUM, ISLEMDURUM, SILINDI
FROM dbo.HASTA_KABUL
WHERE KSFID IN (425, 30740, 1202, 30743)
ORDER BY KSFID, HASTA_KABULID";
                    using (System.Data.SqlClient.SqlDataReader r = cmd.ExecuteReader())
                    {
                        int n = 0;
                        while (r.Read())
                        {
                            string p = "KOPRU_HK_" + n;
                            Console.WriteLine(p + "_KSFID=" + Convert.ToString(r["KSFID"], System.Globalization.CultureInfo.InvariantCulture));
                            Console.WriteLine(p + "_ID=" + Convert.ToString(r["HASTA_KABULID"], System.Globalization.CultureInfo.InvariantCulture));
                            Console.WriteLine(p + "_BIRIMID=" + Convert.ToString(r["BIRIMID"], System.Globalization.CultureInfo.InvariantCulture));
                            Console.WriteLine(p + "_SIRANO=" + Convert.ToString(r["SIRANO"], System.Globalization.CultureInfo.InvariantCulture));
                            // The "O" round-trip format prints the full date and time, so records
                            // made on the same day can still be told apart.
                            Console.WriteLine(p + "_KAYIT=" + Convert.ToDateTime(r["KAYITTARIHI"]).ToString("O", System.Globalization.CultureInfo.InvariantCulture));
                            Console.WriteLine(p + "_ISLEMTURU=" + Convert.ToString(r["ISLEMTURU"], System.Globalization.CultureInfo.InvariantCulture));
                            Console.WriteLine(p + "_KSFDURUM=" + Convert.ToString(r["KSFDURUM"], System.Globalization.CultureInfo.InvariantCulture));
                            Console.WriteLine(p + "_HASTATIPI=" + Convert.ToString(r["HASTATIPI"], System.Globalization.CultureInfo.InvariantCulture));
                            Console.WriteLine(p + "_MISAFIR=" + Convert.ToString(r["MISAFIRDURUM"], System.Globalization.CultureInfo.InvariantCulture));
                            Console.WriteLine(p + "_ISLEMDURUM=" + Convert.ToString(r["ISLEMDURUM"], System.Globalization.CultureInfo.InvariantCulture));
                            Console.WriteLine(p + "_SILINDI=" + Convert.ToString(r["SILINDI"], System.Globalization.CultureInfo.InvariantCulture));
                            n++;
                        }
                        Console.WriteLine("KOPRU_HK_SAYISI=" + n.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    }
                }
            }
            catch (Exception hata)
            {
                // The innermost exception's type and message are Base64-encoded from UTF-8, so a
                // message containing line breaks or '=' still fits on one KEY=value line.
                Console.WriteLine("KOPRU_HAM_SQL_HATA_B64=" + Base64(HataMesaji(hata)));
            }
        }

        /// <summary>
        /// Returns the first collection found on context under one of the given names, as a
        /// List&lt;object&gt;. It returns an empty list when none is found, never null.
        /// </summary>
        static List<object> TabloBul(object context, params string[] adlar)
        {
            // First pass: exact, case-sensitive public property names, tried in the order given.
            foreach (string ad in adlar)
            {
                object deger = OzellikDegeri(context, ad);
                IEnumerable tablo = deger as IEnumerable;
                // A string is IEnumerable too, so it is excluded here to avoid returning a list of
                // characters.
                if (tablo != null && !(deger is string)) return tablo.Cast<object>().ToList();
            }
            // Second pass: every public instance property, in reflection order, compared loosely
            // against each wanted name.
            PropertyInfo[] ozellikler = context.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (PropertyInfo ozellik in ozellikler)
            {
                string kucukAd = ozellik.Name.ToLowerInvariant();
                bool eslesti = false;
                foreach (string ad in adlar)
                {
                    // Matches ignoring case and underscores. For example, the wanted name
                    // "HASTA_KABUL" matches a property named HastaKabul, because both reduce to
                    // "hastakabul".
                    if (kucukAd == ad.ToLowerInvariant() || kucukAd.Replace("_", string.Empty) == ad.ToLowerInvariant().Replace("_", string.Empty)) { eslesti = true; break; }
                }
                if (!eslesti) continue;
                IEnumerable liste = ozellik.GetValue(context, null) as IEnumerable;
                if (liste != null && !(liste is string)) return liste.Cast<object>().ToList();
            }
            return new List<object>();
        }

        /// <summary>
        /// Prints three diagnostic lines per unit returned by the DAO's parameterless
        /// GetAileHekimligiBirimiList, then the unit count. Units are numbered from 1 in the order
        /// they arrive.
        /// </summary>
        static void YerelDurumuYaz(Type asmTipi)
        {
            object birimDao = BirimDaoGetir(asmTipi);
            // Type.EmptyTypes selects only the parameterless overload. If it is missing, a
            // MissingMethodException is raised before anything is printed.
            MethodInfo okuyucu = birimDao.GetType().GetMethod("GetAileHekimligiBirimiList", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            if (okuyucu == null) throw new MissingMethodException(birimDao.GetType().FullName, "GetAileHekimligiBirimiList()");

            int birimSayisi = 0;
            DateTime simdi = DateTime.Now;
            foreach (object birim in (IEnumerable)okuyucu.Invoke(birimDao, null))
            {
                birimSayisi++;
                string encrypted = OzellikMetni(birim, "StsTokenEncrypted");
                object bitisTarihi = OzellikDegeri(birim, "StsTokenEndOfDate");
                // The token counts as usable only if its end date is more than two minutes after
                // the single simdi captured before the loop. For example, at 10:00 an end date of
                // 10:01 gives 0 and one of 10:05 gives 1.
                bool sureUygun = bitisTarihi != null && Convert.ToDateTime(bitisTarihi) > simdi.AddMinutes(2);

                string cozumSonucu = string.Empty;
                string cozumHatasi = string.Empty;
                try
                {
                    // Tries decrypting the raw encrypted token with the library's own routine.
                    // Only the kind of result is recorded: empty (BOS), text containing
                    // "Assertion" in any case (ASSERTION), or anything else (BASKA). The decrypted
                    // text itself is never printed.
                    string cozulmus = DllSifreCoz(asmTipi.Assembly, encrypted);
                    cozumSonucu = string.IsNullOrWhiteSpace(cozulmus) ? "BOS" : (cozulmus.IndexOf("Assertion", StringComparison.OrdinalIgnoreCase) >= 0 ? "ASSERTION" : "BASKA");
                }
                catch (Exception hata)
                {
                    // Reflection wraps exceptions thrown by the invoked code in
                    // TargetInvocationException, so the inner type is reported when there is one.
                    Exception temel = hata is TargetInvocationException && hata.InnerException != null ? hata.InnerException : hata;
                    cozumSonucu = "HATA";
                    cozumHatasi = temel.GetType().Name;
                }

                string stsDurum = string.Empty;
                string stsHatasi = string.Empty;
                // A unit type without a public StsToken property is reported as OZELLIK_YOK rather
                // than BOS, so a missing property is not confused with an empty value.
                if (birim.GetType().GetProperty("StsToken", BindingFlags.Public | BindingFlags.Instance) == null)
                {
                    stsDurum = "OZELLIK_YOK";
                }
                else
                {
                    // Reading StsToken runs the property getter, which may throw. The try keeps
                    // one unit's failure from stopping the loop.
                    try { stsDurum = string.IsNullOrWhiteSpace(OzellikMetni(birim, "StsToken")) ? "BOS" : "DOLU"; }
                    catch (Exception hata)
                    {
                        Exception temel = hata is TargetInvocationException && hata.InnerException != null ? hata.InnerException : hata;
                        stsDurum = "HATA";
                        stsHatasi = temel.GetType().Name;
                    }
                }

                // encrypted comes from OzellikMetni, which turns null into an empty string, so a
                // missing token prints length 0.
                Console.WriteLine("KOPRU_BIRIM_DURUM={0};CKYS={1};AKTIF={2};TOKEN_UZUNLUK={3};TOKEN_BITIS={4}",
                    birimSayisi,
                    OzellikMetni(birim, "CkysBirimKodu"),
                    OzellikMetni(birim, "Durum"),
                    encrypted.Length,
                    bitisTarihi == null ? string.Empty : Convert.ToDateTime(bitisTarihi).ToString("O"));
                Console.WriteLine("KOPRU_TOKEN_TANI={0};SURE_UYGUN={1};COZULMUS={2};HATA_TIPI={3}",
                    birimSayisi,
                    sureUygun ? "1" : "0",
                    stsDurum,
                    stsHatasi);
                Console.WriteLine("KOPRU_TOKEN_DOGRUDAN={0};COZUM={1};HATA_TIPI={2}",
                    birimSayisi,
                    cozumSonucu,
                    cozumHatasi);
            }
            Console.WriteLine("KOPRU_BIRIM_SAYISI=" + birimSayisi);
        }

        /// <summary>
        /// Reads the AileHekimligiBirimi property off the HastaKabul DAO. It throws rather than
        /// returning null, so callers can use the result directly.
        /// </summary>
        static object BirimDaoGetir(Type asmTipi)
        {
            object hastaKabulDao = HastaKabulDaoGetir(asmTipi);

            object birimDao = OzellikDegeri(hastaKabulDao, "AileHekimligiBirimi");
            if (birimDao == null) throw new InvalidOperationException("DLL aile hekimliği birim DAO'sunu hazırlayamadı.");
            return birimDao;
        }

        static object HastaKabulDaoGetir(Type asmTipi)
        {
            // Static fields are searched public and non-public, so a private static hastaKabulDao
            // is found as well.
            FieldInfo hastaKabulDaoAlani = asmTipi.GetField("hastaKabulDao", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            object hastaKabulDao = hastaKabulDaoAlani == null ? null : hastaKabulDaoAlani.GetValue(null);
            if (hastaKabulDao == null) throw new InvalidOperationException("DLL HastaKabul DAO'sunu hazırlayamadı.");
            return hastaKabulDao;
        }

        /// <summary>
        /// The steps run in a fixed order. The working directory is set first, so relative paths
        /// used by the later steps resolve against uygulamaDizini. RunClassConstructor forces
        /// asmTipi's static constructor to run before SirsizDllBaglan, and the runtime runs that
        /// constructor at most once.
        /// </summary>
        static void YerelDllBaglantisiniHazirla(Assembly kutuphane, Type asmTipi)
        {
            Environment.CurrentDirectory = uygulamaDizini;
            SirsizVeriKaynaginiAyarla(kutuphane);
            RuntimeHelpers.RunClassConstructor(asmTipi.TypeHandle);
            SirsizDllBaglan(asmTipi);
        }

        /// <summary>
        /// Returns the trimmed value of the first line whose key, trimmed, equals anahtar ignoring
        /// case. It returns null when no line matches and throws when the file is absent.
        /// </summary>
        static string IniDegeriOku(string dosya, string anahtar)
        {
            if (!File.Exists(dosya)) throw new FileNotFoundException("Eski uygulama ayar dosyası bulunamadı.", dosya);
            foreach (string satir in File.ReadAllLines(dosya))
            {
                int ayirac = satir.IndexOf('=');
                // Lines without '=' and lines starting with '=' have no key, so they are skipped.
                // A line like "Sunucu = abc" yields key "Sunucu" and value "abc".
                if (ayirac <= 0) continue;
                if (string.Equals(satir.Substring(0, ayirac).Trim(), anahtar, StringComparison.OrdinalIgnoreCase))
                    return satir.Substring(ayirac + 1).Trim();
            }
            return null;
        }

        /// <summary>
        /// Sets a static field, public or not, on tip. It throws MissingFieldException instead of
        /// silently doing nothing when the name is wrong.
        /// </summary>
        static void AlanDegeriYaz(Type tip, string ad, string deger)
        {
            FieldInfo alan = tip.GetField(ad, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (alan == null) throw new MissingFieldException(tip.FullName, ad);
            alan.SetValue(null, deger);
        }

        /// <summary>
        /// Reads a public instance property by exact name. A null object or a missing property
        /// gives null, while an exception from the getter itself still propagates.
        /// </summary>
        static object OzellikDegeri(object nesne, string ad)
        {
            if (nesne == null) return null;
            PropertyInfo ozellik = nesne.GetType().GetProperty(ad, BindingFlags.Public | BindingFlags.Instance);
            return ozellik == null ? null : ozellik.GetValue(nesne, null);
        }

        /// <summary>
        /// Same as OzellikDegeri but as text, with null mapped to an empty string so callers can
        /// use Length and comparisons directly.
        /// </summary>
        static string OzellikMetni(object nesne, string ad)
        {
            object deger = OzellikDegeri(nesne, ad);
            return deger == null ? string.Empty : Convert.ToString(deger);
        }

        /// <summary>
        /// A null input encodes as the empty string.
        /// </summary>
        static string Base64(string metin) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(metin ?? string.Empty)); }

        /// <summary>
        /// Keeps the first bas and last son characters and stars out the middle. For example,
        /// "ABCDEFGH" with 2 and 2 becomes "AB****GH".
        /// </summary>
        static string Maskele(string metin, int bas, int son)
        {
            // Text too short to have a middle, such as "ABCD" with 2 and 2, is returned unchanged.
            // Null comes back as an empty string.
            if (string.IsNullOrWhiteSpace(metin) || metin.Length <= bas + son) return metin ?? string.Empty;
            return metin.Substring(0, bas) + new string('*', metin.Length - bas - son) + metin.Substring(metin.Length - son);
        }

        /// <summary>
        /// Checks an 11-digit number with a nonzero first digit against two check digits computed
        /// from the earlier digits.
        /// </summary>
        static bool TcGecerliMi(string tc)
        {
            if (tc == null || tc.Length != 11 || tc[0] == '0' || tc.Any(c => c < '0' || c > '9')) return false;
            int[] d = tc.Select(c => c - '0').ToArray();
            int tek = d[0] + d[2] + d[4] + d[6] + d[8], cift = d[1] + d[3] + d[5] + d[7];
            // The tenth digit must equal (7 times the sum of odd positions minus the sum of even
            // positions) mod 10. The +10 keeps the remainder non-negative. The eleventh digit must
            // equal the sum of the first ten digits mod 10. For example, with a leading 1 and
            // zeros elsewhere, tek=1 and cift=0, so d[9] must be 7, and the first ten digits then
            // sum to 8, so d[10] must be 8.
            return ((tek * 7 - cift) % 10 + 10) % 10 == d[9] && d.Take(10).Sum() % 10 == d[10];
        }

        /// <summary>
        /// AssemblyResolve handler that looks only in uygulamaDizini for a file named after the
        /// assembly's simple name plus ".dll". Version and culture in the requested name are
        /// ignored.
        /// </summary>
        static Assembly BagimliligiCoz(object sender, ResolveEventArgs olay)
        {
            string dosyaAdi = new AssemblyName(olay.Name).Name + ".dll";
            string yol = Path.Combine(uygulamaDizini, dosyaAdi);
            // Returning null when the file is absent lets the runtime report the original load
            // failure.
            return File.Exists(yol) ? Assembly.LoadFrom(yol) : null;
        }

        /// <summary>
        /// Looks up a type by full name without throwing, then throws a TypeLoadException that
        /// names the type when it is absent.
        /// </summary>
        static Type TipiBul(Assembly assembly, string tamAd)
        {
            Type tip = assembly.GetType(tamAd, false);
            if (tip == null) throw new TypeLoadException("Gerekli tip bulunamadı: " + tamAd);
            return tip;
        }

        /// <summary>
        /// Succeeds only when a method with exactly these parameter types exists and both its
        /// return type and static-ness match. Any mismatch surfaces as MissingMethodException.
        /// </summary>
        static void MetoduDogrula(Type tip, string ad, Type donus, bool statikOlmali, Type[] parametreler)
        {
            MethodInfo metot = tip.GetMethod(ad, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic, null, parametreler, null);
            if (metot == null || metot.ReturnType != donus || metot.IsStatic != statikOlmali)
                throw new MissingMethodException(tip.FullName, ad);
        }

        /// <summary>
        /// Opens the library's local connection through a fresh HastaKabulDB instance. It confirms
        /// the connection works by checking that dbo.HASTA_KABUL exists as a user table.
        /// </summary>
        static void VeritabaniBaglantisiniDogrula(Type asmTipi)
        {
            object hastaKabulDb = Activator.CreateInstance(TipiBul(asmTipi.Assembly, "HastaKabulLibrary.HastaKabulDB"));
            try
            {
                System.Data.SqlClient.SqlConnection baglanti = KsfYerelBaglantisiniAc(hastaKabulDb);
                using (System.Data.SqlClient.SqlCommand komut = baglanti.CreateCommand())
                {
                    // Five seconds caps the check, so an unreachable server fails quickly instead
                    // of waiting for the default timeout.
                    komut.CommandTimeout = 5;
                    // OBJECT_ID with type 'U' returns NULL unless a user table of that name
                    // exists, so the query yields 1 or 0 without reading any rows.
                    komut.CommandText = "SELECT CASE WHEN OBJECT_ID(N'dbo.HASTA_KABUL', N'U') IS NULL THEN 0 ELSE 1 END";
                    int sonuc = Convert.ToInt32(komut.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
                    if (sonuc != 1) throw new InvalidOperationException("Yerel HASTA_KABUL tablosu dogrulanamadi.");
                }
                Console.WriteLine("[OK] DLL context baglantisi ve HASTA_KABUL SELECT ile dogrulandi.");
            }
            finally
            {
                // The instance is disposed only if its type implements IDisposable. Disposal runs
                // even when the check throws.
                IDisposable disposable = hastaKabulDb as IDisposable;
                if (disposable != null) disposable.Dispose();
            }
        }

        /// <summary>
        /// Confirms that something accepts TCP connections on the given local port, waiting at most
        /// three seconds.
        /// </summary>
        static void ServisPortunuDogrula(int port)
        {
            using (TcpClient baglanti = new TcpClient())
            {
                IAsyncResult sonuc = baglanti.BeginConnect("127.0.0.1", port, null, null);
                try
                {
                    // WaitOne returning false means no answer within three seconds. That is
                    // reported as a timeout, because EndConnect would otherwise block.
                    if (!sonuc.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(3)))
                        throw new TimeoutException("Eski servis portu zaman aşımına uğradı: " + port);
                    // EndConnect rethrows a refused or failed connection as a SocketException, so
                    // reaching the next line means the connect succeeded.
                    baglanti.EndConnect(sonuc);
                }
                finally { sonuc.AsyncWaitHandle.Close(); }
            }
            Console.WriteLine("[OK] Eski HastaKabul servis portu erişilebilir: 127.0.0.1:" + port);
        }

        /// <summary>
        /// Returns the file's SHA-256 as 64 uppercase hex characters with the dashes from
        /// BitConverter removed.
        /// </summary>
        static string Sha256(string dosya)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream akim = File.OpenRead(dosya))
                return BitConverter.ToString(sha.ComputeHash(akim)).Replace("-", string.Empty);
        }

        /// <summary>
        /// Walks down to the innermost exception and returns its type name and message, for example
        /// "SqlException: Login failed".
        /// </summary>
        static string HataMesaji(Exception hata)
        {
            Exception temel = hata;
            while (temel.InnerException != null) temel = temel.InnerException;
            return temel.GetType().Name + ": " + temel.Message;
        }

        /// <summary>
        /// Returns a single-line error message only if it passes every check: at most 500
        /// characters, no angle brackets, no run of 80 or more Base64-style characters, and none of
        /// the listed secret keywords. Any message that fails a check is replaced by a fixed
        /// notice.
        /// </summary>
        static string GuvenliIlkAdimHataMesaji(string mesaj)
        {
            if (mesaj == null) return string.Empty;

            // Line breaks become spaces first, so the length and pattern checks see the message as
            // it will be printed.
            string guvenli = mesaj.Replace('\r', ' ').Replace('\n', ' ').Trim();
            bool kontrollu = guvenli.Length <= 500
                && !guvenli.Contains("<")
                && !guvenli.Contains(">")
                && !Regex.IsMatch(guvenli, "[A-Za-z0-9+/=]{80,}")
                && !new[] { "password", "parola", "sifre", "secret", "authorization", "bearer", "token=" }
                    .Any(gizliAnahtar => guvenli.IndexOf(gizliAnahtar, StringComparison.OrdinalIgnoreCase) >= 0);
            if (!kontrollu) return "[hassas veya uzun hata açıklaması gizlendi]";
            // Any standalone 11-digit number not starting with 0 becomes "[TC]". For example,
            // "kayit 12345678901 yok" becomes "kayit [TC] yok".
            return Regex.Replace(guvenli, "\\b[1-9][0-9]{10}\\b", "[TC]");
        }

        /// <summary>
        /// Builds one instance of asmTipi, waits three seconds, then requires the birim DAO to be
        /// reachable. BirimDaoGetir throws if it is still missing.
        /// </summary>
        static void AsmHazirla(Type asmTipi)
        {
            if (asmHazir) return;
            Activator.CreateInstance(asmTipi);
            Thread.Sleep(TimeSpan.FromSeconds(3));
            BirimDaoGetir(asmTipi);
            // The flag is set only after BirimDaoGetir returns, so a failed attempt leaves it
            // false and the next call repeats the whole setup.
            asmHazir = true;
        }
    }
}
