using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Web.Script.Serialization;

namespace EskiSistemKoprusu
{
    internal static partial class Program
    {
        private static string KlinikLaboratuvarOzetSql(string temel)
        {
            // A result time counts as valid only if it is after 1900-01-01, not in the future, and
            // not before the request or sample time. The recent count uses the first of the valid
            // result time, sample time and request time. A row with a blank or whitespace result
            // counts in none of the result columns. The columns after the label are the latest
            // result, latest sample, recent, undated and invalid. The caller supplies the CTE
            // named k through temel.
            return temel + "SELECT @kaynak,'okundu',MAX(CASE WHEN NULLIF(LTRIM(RTRIM(sonuc)),'') IS NOT NULL AND " + KlinikGecerliTarih + " THEN sonucTarihi END),MAX(CASE WHEN numuneTarihi>'19000101' AND numuneTarihi<=GETDATE() THEN numuneTarihi END),COALESCE(SUM(CAST(CASE WHEN NULLIF(LTRIM(RTRIM(sonuc)),'') IS NOT NULL AND " + KlinikGorunumTarihi + ">=DATEADD(DAY,-@gun,GETDATE()) AND " + KlinikGorunumTarihi + "<=GETDATE() THEN 1 ELSE 0 END AS bigint)),0),COALESCE(SUM(CAST(CASE WHEN NULLIF(LTRIM(RTRIM(sonuc)),'') IS NOT NULL AND sonucTarihi IS NULL THEN 1 ELSE 0 END AS bigint)),0),COALESCE(SUM(CAST(CASE WHEN NULLIF(LTRIM(RTRIM(sonuc)),'') IS NOT NULL AND sonucTarihi IS NOT NULL AND NOT (" + KlinikGecerliTarih + ") THEN 1 ELSE 0 END AS bigint)),0) FROM k";
        }

        private static bool KlinikLaboratuvarSentetikDenetimi(SqlConnection conn)
        {
            // Synthetic rows as (result, result time, sample time, request time). Row 1 is a valid
            // result 10 days old. Row 2 has a blank result, so it is left out of every result
            // column but still gives the latest sample time, 1 day ago. Row 3 has no result time.
            // Row 4's result precedes its sample, so it is invalid. Row 5 is valid but 400 days
            // old.
            string k = "WITH k AS (SELECT v.* FROM (VALUES ('1',DATEADD(DAY,-10,GETDATE()),DATEADD(DAY,-11,GETDATE()),DATEADD(DAY,-12,GETDATE())),('  ',GETDATE(),DATEADD(DAY,-1,GETDATE()),NULL),('2',NULL,DATEADD(DAY,-20,GETDATE()),NULL),('3',DATEADD(DAY,-40,GETDATE()),DATEADD(DAY,-30,GETDATE()),DATEADD(DAY,-31,GETDATE())),('4',DATEADD(DAY,-400,GETDATE()),DATEADD(DAY,-401,GETDATE()),DATEADD(DAY,-402,GETDATE()))) v(sonuc,sonucTarihi,numuneTarihi,istemTarihi)) ";
            var r = KlinikLabSatirlar(conn, KlinikLaboratuvarOzetSql(k), "", "sentetik", 10, 90)[0];
            DateTime son = DateTime.ParseExact((string)r[2], "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            DateTime yakin = DateTime.ParseExact((string)r[3], "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            // Expected values with a 90-day window. The latest valid result is at day -10 and the
            // latest sample at day -1, a gap of 9 days. Recent rows are 3: row 1 by its result
            // time, row 3 falling back to its sample at -20, and row 4 falling back to its sample
            // at -30. Undated is 1 (row 3) and invalid is 1 (row 4). The casts assume the cells
            // come back as strings.
            if ((yakin.Date - son.Date).Days != 9 || (string)r[4] != "3" || (string)r[5] != "1" || (string)r[6] != "1") throw new InvalidOperationException("ana_klinik_lab_sentetik_deney_basarisiz");
            return true;
        }

        private static List<object[]> KlinikLabSatirlar(SqlConnection conn, string sql, string tc, string kaynak, int limit, int gun)
        {
            var sonuc = new List<object[]>();
            using (SqlCommand cmd = conn.CreateCommand())
            {
                // A 3-second timeout keeps one slow source from stalling the rest.
                cmd.CommandTimeout = 3; cmd.CommandText = sql;
                cmd.Parameters.Add(AnaParametre("@tc", SqlDbType.VarChar, tc)); cmd.Parameters["@tc"].Size = 11;
                cmd.Parameters.Add(AnaParametre("@kaynak", SqlDbType.VarChar, kaynak)); cmd.Parameters["@kaynak"].Size = 30;
                // Limit is clamped to 1..20 and the day window to 7..365. A caller asking for 3
                // days therefore gets 7.
                cmd.Parameters.Add(AnaParametre("@limit", SqlDbType.Int, Math.Max(1, Math.Min(20, limit))));
                cmd.Parameters.Add(AnaParametre("@gun", SqlDbType.Int, Math.Max(7, Math.Min(365, gun))));
                using (SqlDataReader r = cmd.ExecuteReader()) while (r.Read()) { object[] s = new object[r.FieldCount]; for (int i = 0; i < r.FieldCount; i++) s[i] = AnaHucre(r.GetValue(i)); sonuc.Add(s); }
            }
            return sonuc;
        }

        private static int KlinikLaboratuvarBosDenetimi()
        {
            uygulamaDizini = SonUygulamaDizininiBul();
            Assembly ana = DllSozlesmesiniDogrula(uygulamaDizini);
            // The working directory is set before the local DLL binding is prepared and before the
            // connection is opened.
            Directory.SetCurrentDirectory(uygulamaDizini);
            YerelDllBaglantisiniHazirla(ana, TipiBul(ana, AsmTipAdi));
            List<List<object[]>> kaynaklar = new List<List<object[]>>();
            bool sentetik;
            // The synthetic check runs on the same connection after the real sources. A mismatch
            // throws instead of returning false.
            using (SqlConnection conn = AnaAhbsBaglantisiAc(ana)) { KlinikLaboratuvariEkle(conn, "", 10, 90, kaynaklar, true); sentetik = KlinikLaboratuvarSentetikDenetimi(conn); }
            Console.WriteLine("KOPRU_KLINIK_LAB_SOZLESME_B64=" + Base64(new JavaScriptSerializer().Serialize(new { kontrat = 1, sentetik, kaynakSayisi = kaynaklar[0].Count, kaynaklar = new[] { new { ad = "kaynaklar", sutunlar = new string[] { "kaynak", "durum", "sonSonuc", "sonNumune", "yakinKayit", "tarihsiz", "gecersiz" }, satirlar = kaynaklar[1] } } })));
            return 0;
        }

        private static int KlinikIstemKesfi(string[] args)
        {
            string melis = args.Length > 1 ? args[1].Trim() : "";
            // An empty number means survey only. Otherwise 6 to 15 digits are required, which
            // keeps the later Int64.Parse from overflowing.
            if (melis.Length > 0 && (melis.Length < 6 || melis.Length > 15 || !melis.All(Char.IsDigit))) throw new ArgumentException("melis_no_gecersiz");
            var kaynaklar = new List<object>();
            foreach (AnaKaynak a in KayitliAnaKaynaklariOku())
            {
                List<string> uyarilar = new List<string>();
                try
                {
                    List<object> bolumler = new List<object>();
                    // A 3000 ms lock timeout and low deadlock priority make this reader give way
                    // to the clinic's own transactions.
                    using (SqlConnection conn = new SqlConnection(a.Baglanti)) { conn.Open(); using (SqlCommand zaman = conn.CreateCommand()) { zaman.CommandText = "SET LOCK_TIMEOUT 3000; SET DEADLOCK_PRIORITY LOW"; zaman.ExecuteNonQuery(); } IstemKaynakKesfi(conn, melis, bolumler, uyarilar); }
                    kaynaklar.Add(new { kaynakId = a.KaynakId, birim = a.Birim, yerel = a.Yerel, bolumler = bolumler, uyarilar = uyarilar.Distinct().ToArray() });
                }
                catch (Exception e)
                {
                    // Only SQL and invalid-operation errors are recorded against a single source.
                    // Any other exception ends the whole survey.
                    if (!(e is SqlException || e is InvalidOperationException)) throw;
                    kaynaklar.Add(new { kaynakId = a.KaynakId, birim = a.Birim, yerel = a.Yerel, bolumler = new object[0], uyarilar = new string[] { "kaynak:" + (e is SqlException ? ("sql" + ((SqlException)e).Number) : e.Message) } });
                }
            }
            // Survey output can be large, and the default serializer length limit would throw.
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
            string json = serializer.Serialize(new { kontrat = 1, salt = (melis.Length > 0), kaynaklar = kaynaklar });
            Console.WriteLine("KOPRU_KLINIK_ISTEM_B64=" + Base64(json));
            return 0;
        }

        private static void IstemKaynakKesfi(SqlConnection conn, string melisNo, List<object> bolumler, List<string> uyarilar)
        {
            Action<string, string[], string> ekle = delegate(string ad, string[] sutunlar, string sql)
            { bolumler.Add(new { ad = ad, sutunlar = sutunlar, satirlar = AnaSatirlar(conn, sql) }); };

            ekle("adayTablolar", new string[] { "tablo", "satir" },
                "SELECT t.name,SUM(p.rows) FROM sys.tables t JOIN sys.partitions p ON p.object_id=t.object_id AND p.index_id IN (0,1) WHERE t.name LIKE '%MELIS%' OR t.name LIKE '%ISTEM%' OR t.name LIKE '%LAB%' OR t.name LIKE '%TETKIK%' OR t.name LIKE '%NUMUNE%' OR t.name LIKE '%BARKOD%' OR t.name LIKE 'H[_]MUAYENE[_]KABUL%' GROUP BY t.name ORDER BY t.name");
            ekle("kabulIlgiliSutunlar", new string[] { "tablo", "sutun", "tip" },
                "SELECT t.name,c.name,ty.name FROM sys.tables t JOIN sys.columns c ON c.object_id=t.object_id JOIN sys.types ty ON ty.user_type_id=c.user_type_id WHERE t.name LIKE 'H[_]MUAYENE[_]KABUL%' AND (c.name LIKE '%MELIS%' OR c.name LIKE '%LAB%' OR c.name LIKE '%ORNEK%' OR c.name LIKE '%BARKOD%' OR c.name LIKE '%KAYITNO%' OR c.name LIKE '%TETKIK%') ORDER BY t.name,c.column_id");
            ekle("istemIndeksleri", new string[] { "indeks", "tur", "sutunlar" },
                "SELECT i.name,i.type_desc,STUFF((SELECT ','+c.name FROM sys.index_columns ic JOIN sys.columns c ON c.object_id=ic.object_id AND c.column_id=ic.column_id WHERE ic.object_id=i.object_id AND ic.index_id=i.index_id ORDER BY ic.key_ordinal FOR XML PATH('')),1,1,'') FROM sys.indexes i WHERE i.object_id=OBJECT_ID('dbo.H_MUAYENE_ISTEMLER') AND i.index_id>0");
            ekle("durumDagilimi30Gun", new string[] { "kodOneki", "gonderimDurum", "durum", "onay", "sonucDurum", "islemTuru", "mobil", "ornekNoDolu", "numuneZamaniDolu", "adet" },
                "SELECT LEFT(LTRIM(ISTEMKODU),1),GONDERIMDURUM,DURUM,ONAY,SONUCDURUM,ISLEMTURU,MOBIL,CASE WHEN NULLIF(LTRIM(RTRIM(ORNEKNO)),'') IS NULL OR ORNEKNO='0' THEN 0 ELSE 1 END,CASE WHEN NUMUNEZAMANI IS NULL THEN 0 ELSE 1 END,COUNT_BIG(*) FROM dbo.H_MUAYENE_ISTEMLER WHERE KAYITTARIHI>=DATEADD(DAY,-30,GETDATE()) GROUP BY LEFT(LTRIM(ISTEMKODU),1),GONDERIMDURUM,DURUM,ONAY,SONUCDURUM,ISLEMTURU,MOBIL,CASE WHEN NULLIF(LTRIM(RTRIM(ORNEKNO)),'') IS NULL OR ORNEKNO='0' THEN 0 ELSE 1 END,CASE WHEN NUMUNEZAMANI IS NULL THEN 0 ELSE 1 END ORDER BY 10 DESC");
            ekle("zamanlamaL30Gun", new string[] { "gonderimDurum", "adet", "degisiklikVar", "ortDegisiklikSn", "maksDegisiklikSn", "numuneVar", "ortNumuneSn", "minNumuneSn", "maksNumuneSn" },
                "SELECT GONDERIMDURUM,COUNT_BIG(*),COUNT_BIG(DEGISTIRMETARIHI),AVG(CAST(DATEDIFF(SECOND,KAYITTARIHI,DEGISTIRMETARIHI) AS bigint)),MAX(DATEDIFF(SECOND,KAYITTARIHI,DEGISTIRMETARIHI)),COUNT_BIG(NUMUNEZAMANI),AVG(CAST(DATEDIFF(SECOND,KAYITTARIHI,NUMUNEZAMANI) AS bigint)),MIN(DATEDIFF(SECOND,KAYITTARIHI,NUMUNEZAMANI)),MAX(DATEDIFF(SECOND,KAYITTARIHI,NUMUNEZAMANI)) FROM dbo.H_MUAYENE_ISTEMLER WHERE KAYITTARIHI>=DATEADD(DAY,-30,GETDATE()) AND LTRIM(ISTEMKODU) LIKE 'L%' GROUP BY GONDERIMDURUM ORDER BY 1");
            ekle("ornekNoBicimi", new string[] { "uzunluk", "sayisal", "muayeneBasinaFarkli", "adet" },
                "WITH m AS (SELECT MUAYENEID,COUNT(DISTINCT ORNEKNO) f FROM dbo.H_MUAYENE_ISTEMLER WHERE KAYITTARIHI>=DATEADD(DAY,-30,GETDATE()) AND LTRIM(ISTEMKODU) LIKE 'L%' AND NULLIF(LTRIM(RTRIM(ORNEKNO)),'') IS NOT NULL GROUP BY MUAYENEID) SELECT LEN(LTRIM(RTRIM(i.ORNEKNO))),CASE WHEN LTRIM(RTRIM(i.ORNEKNO)) NOT LIKE '%[^0-9]%' THEN 1 ELSE 0 END,m.f,COUNT_BIG(*) FROM dbo.H_MUAYENE_ISTEMLER i JOIN m ON m.MUAYENEID=i.MUAYENEID WHERE LTRIM(i.ISTEMKODU) LIKE 'L%' AND NULLIF(LTRIM(RTRIM(i.ORNEKNO)),'') IS NOT NULL GROUP BY LEN(LTRIM(RTRIM(i.ORNEKNO))),CASE WHEN LTRIM(RTRIM(i.ORNEKNO)) NOT LIKE '%[^0-9]%' THEN 1 ELSE 0 END,m.f ORDER BY 4 DESC");
            ekle("saatlikYuk14Gun", new string[] { "gun", "saat", "muayene", "satir" },
                "SELECT CONVERT(char(10),KAYITTARIHI,120),DATEPART(HOUR,KAYITTARIHI),COUNT(DISTINCT MUAYENEID),COUNT_BIG(*) FROM dbo.H_MUAYENE_ISTEMLER WHERE KAYITTARIHI>=DATEADD(DAY,-14,GETDATE()) AND LTRIM(ISTEMKODU) LIKE 'L%' GROUP BY CONVERT(char(10),KAYITTARIHI,120),DATEPART(HOUR,KAYITTARIHI) ORDER BY 1,2");
            ekle("yazanKapsam30Gun", new string[] { "farkliAileHekimiKodu", "farkliDoktor", "farkliKullanici", "doktorBos", "muayene" },
                "SELECT COUNT(DISTINCT AILEHEKIMIKODU),COUNT(DISTINCT DOKTORTCKIMLIKNO),COUNT(DISTINCT KULLANICITCKIMLIKNO),SUM(CAST(CASE WHEN NULLIF(LTRIM(RTRIM(DOKTORTCKIMLIKNO)),'') IS NULL THEN 1 ELSE 0 END AS bigint)),COUNT(DISTINCT MUAYENEID) FROM dbo.H_MUAYENE_ISTEMLER WHERE KAYITTARIHI>=DATEADD(DAY,-30,GETDATE()) AND LTRIM(ISTEMKODU) LIKE 'L%'");
            ekle("sikKodlar90Gun", new string[] { "kod", "acikAd", "panel", "adet" },
                "SELECT TOP 60 LTRIM(RTRIM(ISTEMKODU)),MAX(ISTEMACIKADI),MAX(PANELADI),COUNT_BIG(*) FROM dbo.H_MUAYENE_ISTEMLER WHERE KAYITTARIHI>=DATEADD(DAY,-90,GETDATE()) AND LTRIM(ISTEMKODU) LIKE 'L%' GROUP BY LTRIM(RTRIM(ISTEMKODU)) ORDER BY 4 DESC");
            ekle("melisTablosuGuncelligi", new string[] { "toplam", "son30Gun", "sonNumune", "sonGonderim", "maksId" },
                "SELECT COUNT_BIG(*),SUM(CAST(CASE WHEN NUMUNEALINMATARIHI>=DATEADD(DAY,-30,GETDATE()) THEN 1 ELSE 0 END AS bigint)),MAX(NUMUNEALINMATARIHI),MAX(SYSGONDERIMZAMANI),MAX(ID) FROM dbo.H_MELIS_ISTEM_BILGILERI");

            List<object[]> konumlar = new List<object[]>(), idSatirlari = new List<object[]>();
            if (melisNo.Length > 0)
            {
                long melisSayisi = Int64.Parse(melisNo);
                // Joining on system_type_id maps user-defined types to their base type. An int
                // column is a candidate only when the number fits in int, so the comparison cannot
                // fail on conversion. For nvarchar and nchar, max_length is in bytes, hence twice
                // the character length. A value of -1 means max.
                List<object[]> adaylar = AnaSatirlar(conn, "SELECT t.name,c.name,ty.name FROM sys.tables t JOIN sys.columns c ON c.object_id=t.object_id JOIN sys.types ty ON ty.user_type_id=c.system_type_id AND ty.user_type_id=ty.system_type_id WHERE (t.name LIKE '%MELIS%' OR t.name LIKE '%ISTEM%' OR t.name LIKE '%LAB%' OR t.name LIKE '%TETKIK%' OR t.name LIKE '%NUMUNE%' OR t.name LIKE '%BARKOD%' OR t.name LIKE 'H[_]MUAYENE[_]KABUL%') AND (ty.name IN ('bigint','numeric','decimal') OR (ty.name='int' AND @sayi<=2147483647) OR (ty.name IN ('varchar','char') AND (c.max_length=-1 OR c.max_length>=@uzunluk)) OR (ty.name IN ('nvarchar','nchar') AND (c.max_length=-1 OR c.max_length>=2*@uzunluk))) ORDER BY t.name,c.column_id", AnaParametre("@sayi", SqlDbType.BigInt, melisSayisi), AnaParametre("@uzunluk", SqlDbType.Int, melisNo.Length));
                var muayeneIdleri = new HashSet<string>();
                foreach (var tablo in adaylar.GroupBy(s => (string)s[0]))
                {
                    List<object[]> sutunlar = tablo.ToList();
                    // One SUM per candidate column, so each table is scanned once. The result
                    // columns follow the order of sutunlar, and the loop below relies on that
                    // index.
                    IEnumerable<string> ifadeler = sutunlar.Select(s => {
                        // Closing brackets are doubled so that any column or table name stays a
                        // single quoted identifier.
                        string sutun = "[" + ((string)s[1]).Replace("]", "]]") + "]"; string tip = (string)s[2];
                        // Character columns are compared trimmed against the text form. Every
                        // other type is compared with the bigint form.
                        string kosul = tip.EndsWith("char") ? "LTRIM(RTRIM(" + sutun + "))=@metin" : sutun + "=@sayi";
                        return "SUM(CASE WHEN " + kosul + " THEN 1 ELSE 0 END)"; });
                    string tabloSql = "dbo.[" + tablo.Key.Replace("]", "]]") + "]";
                    try
                    {
                        List<object[]> sonuc = AnaSatirlar(conn, "SELECT " + String.Join(",", ifadeler.ToArray()) + " FROM " + tabloSql, AnaParametre("@sayi", SqlDbType.BigInt, melisSayisi), MetinParametre(melisNo, "@metin"));
                        for (int i = 0; i < sutunlar.Count; i++)
                        {
                            // A zero count or a missing row means the number is not in that
                            // column.
                            string sayi = sonuc.Count == 1 ? sonuc[0][i] as string : null; if (sayi == null || sayi == "0") continue;
                            konumlar.Add(new object[] { tablo.Key, sutunlar[i][1], sutunlar[i][2], sayi });
                            // Only tables with a MUAYENEID column can lead to the related request
                            // rows.
                            bool muayeneIdli = AnaSatirlar(conn, "SELECT COUNT(*) FROM sys.columns WHERE object_id=OBJECT_ID(@t) AND name='MUAYENEID'", MetinParametre(tabloSql, "@t")).Select(r => r[0] as string).FirstOrDefault() == "1";
                            if (!muayeneIdli) continue;
                            string sutun = "[" + ((string)sutunlar[i][1]).Replace("]", "]]") + "]";
                            string kosul = ((string)sutunlar[i][2]).EndsWith("char") ? "LTRIM(RTRIM(" + sutun + "))=@metin" : sutun + "=@sayi";
                            // At most 5 ids are taken per matching column.
                            foreach (object[] r in AnaSatirlar(conn, "SELECT DISTINCT TOP 5 CONVERT(varchar(30),MUAYENEID) FROM " + tabloSql + " WHERE " + kosul, AnaParametre("@sayi", SqlDbType.BigInt, melisSayisi), MetinParametre(melisNo, "@metin"))) if (r[0] != null) muayeneIdleri.Add((string)r[0]);
                        }
                    }
                    catch (SqlException x) { uyarilar.Add("konum:" + tablo.Key + ":sql" + x.Number); }
                }
                // At most 5 examinations are listed overall, each capped at 40 rows.
                foreach (string muayeneId in muayeneIdleri.Take(5))
                {
                    long mid;
                    // Non-numeric ids are skipped because the query parameter is bigint.
                    if (!Int64.TryParse(muayeneId, out mid)) continue;
                    idSatirlari.AddRange(AnaSatirlar(conn, "SELECT TOP 40 ID,LTRIM(RTRIM(ISTEMKODU)),ISTEMACIKADI,PANELADI,MIKTAR,ONAY,GONDERIMDURUM,DURUM,SONUCDURUM,ISLEMTURU,MOBIL,ORNEKNO,CASE WHEN LTRIM(RTRIM(ORNEKNO))=@metin THEN 1 ELSE 0 END,KAYITTARIHI,DEGISTIRMETARIHI,NUMUNEZAMANI,PRTID FROM dbo.H_MUAYENE_ISTEMLER WHERE MUAYENEID=@mid ORDER BY ID", AnaParametre("@mid", SqlDbType.BigInt, mid), MetinParametre(melisNo, "@metin")));
                }
            }
            // These two sections are always added, and stay empty when no number was given.
            bolumler.Add(new { ad = "melisNoKonumu", sutunlar = new string[] { "tablo", "sutun", "tip", "adet" }, satirlar = konumlar });
            bolumler.Add(new { ad = "ornekMuayeneIstemleri", sutunlar = new string[] { "id", "kod", "acikAd", "panel", "miktar", "onay", "gonderimDurum", "durum", "sonucDurum", "islemTuru", "mobil", "ornekNo", "ornekNoMelisNoMu", "kayit", "degistirme", "numune", "prtId" }, satirlar = idSatirlari });
        }

        private static SqlParameter MetinParametre(string deger, string ad = "@metin")
        {
            // The fixed size of 300 keeps parameter declarations uniform across calls with
            // different text lengths.
            SqlParameter p = AnaParametre(ad, SqlDbType.VarChar, deger); p.Size = 300; return p;
        }

        private static List<object> KayitliBirimlerdeYurut(Func<SqlConnection, string, List<string>, object> birimIsi)
        {
            List<object> sonuc = new List<object>();
            foreach (BirimOkumaHedefi h in KayitliBirimHedefleriniOku())
            {
                List<string> uyarilar = new List<string>();
                bool baglandi = false;
                object veri = null;
                try
                {
                    // A target that failed to resolve is reported through the same path as a
                    // connection error.
                    if (h.Hata != null) throw new InvalidOperationException(h.Hata);
                    using (SqlConnection conn = new SqlConnection(h.Baglanti))
                    {
                        conn.Open();
                        // This is set only after Open succeeds, so the output shows whether the
                        // failure came before or after connecting.
                        baglandi = true;
                        // The same lock timeout and deadlock priority as the source survey.
                        using (SqlCommand zaman = conn.CreateCommand()) { zaman.CommandText = "SET LOCK_TIMEOUT 3000; SET DEADLOCK_PRIORITY LOW"; zaman.ExecuteNonQuery(); }
                        veri = birimIsi(conn, h.Birim, uyarilar);
                    }
                }
                catch (Exception e)
                {
                    uyarilar.Add(BirimOkumaHatasi(e));
                }
                // Every target yields exactly one entry, with null data when it failed.
                sonuc.Add(new BirimKesifSonucu { birimKodu = h.Birim, dbSource = h.Sunucu, dbName = h.Katalog, baglandi = baglandi, veri = veri, uyarilar = uyarilar.ToArray() });
            }
            return sonuc;
        }

        private static string BirimOkumaHatasi(Exception e)
        {
            // Only the SQL error number or the exception type name is reported, never the message
            // text.
            return "birim:" + (e is SqlException ? "sql" + ((SqlException)e).Number : e.GetType().Name);
        }
    }
}
