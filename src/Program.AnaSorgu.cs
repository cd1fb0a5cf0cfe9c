/*
 * Runs a line-based query service over standard input and output: each input line is a JSON
 * request naming one of a fixed set of read-only queries, and each answer is written as a single
 * Base64-encoded JSON line or error code. AnaSorguKalici keeps one open SqlConnection between
 * requests and reuses it while the requested source stays the same. AnaSorguIstegiOku,
 * AnaSorguSayisi and AnaSorguIdleri check and clamp the request fields before AnaSorguCalistir
 * picks a fixed SQL text. AnaSatirlar and AnaHucre turn rows into string or null cells.
 * AnaSorguTestleri checks the parsing and formatting rules without touching a database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using System.Web.Script.Serialization;

namespace EskiSistemKoprusu
{
    static partial class Program
    {
        /// <summary>
        /// Returns 0 once standard input ends. Every request line gets exactly one output line,
        /// ANA_YANIT= or ANA_HATA=, each followed by a flush, so the caller can pair answers with
        /// requests in order.
        /// </summary>
        static int AnaSorguKalici()
        {
            // Holds the cached connection and the key it was opened for. anaConnKey is meaningful
            // only while anaConn is not null.
            SqlConnection anaConn = null;
            string anaConnKey = null;
            // Readiness marker, written before the first read so the caller knows it can start
            // sending requests.
            Console.WriteLine("ANA_HAZIR");
            Console.Out.Flush();
            string anaSatir;
            while ((anaSatir = Console.ReadLine()) != null)
            {
                try {
                    var anaIstek = AnaSorguIstegiOku(anaSatir);
                    object anaBirim, anaKaynakId;
                    if (!anaIstek.TryGetValue("birim", out anaBirim) ||
                        !anaIstek.TryGetValue("kaynak_id", out anaKaynakId)) {
                        throw new InvalidOperationException("ana_birim_secimi_gerekli");
                    }
                    // The cache key joins kaynak_id and birim, so "a"+"b|c" and "a|b"+"c" give the
                    // same key. Any change to either field reopens the connection.
                    var anaKey = Convert.ToString(anaKaynakId) + "|" + Convert.ToString(anaBirim);
                    if (anaConn == null || anaConn.State != ConnectionState.Open ||
                        anaConnKey != anaKey) {
                        if (anaConn != null) anaConn.Dispose();
                        // The field is cleared before the reopen. If KayitliAnaBaglantiyiAc
                        // throws, the disposed object is not kept, and the next request finds null
                        // and opens again.
                        anaConn = null;
                        anaConn = KayitliAnaBaglantiyiAc(anaIstek);
                        anaConnKey = anaKey;
                    }

                    List<List<object[]>> anaVeri;
                    try {
                        anaVeri = AnaSorguCalistir(anaConn, anaIstek);
                    } catch (SqlException) {
                        anaConn.Dispose();
                        anaConn = null;
                        anaConn = KayitliAnaBaglantiyiAc(anaIstek);
                        anaVeri = AnaSorguCalistir(anaConn, anaIstek);
                    }
                    // MaxJsonLength is raised to int.MaxValue because large result sets would
                    // otherwise exceed the serializer's default limit and throw.
                    var anaSerializer = new JavaScriptSerializer {
                        MaxJsonLength = int.MaxValue
                    };
                    var anaYanit = anaSerializer.Serialize(new { ok = 1, veri = anaVeri });
                    Console.WriteLine("ANA_YANIT=" + Base64(anaYanit));
                } catch (Exception anaHata) {
                    // Only the reduced code from AnaHataKodu is written out, never the raw
                    // exception text.
                    Console.WriteLine("ANA_HATA=" + Base64(AnaHataKodu(anaHata)));
                }
                Console.Out.Flush();
            }
            if (anaConn != null) anaConn.Dispose();
            return 0;
        }

        /// <summary>
        /// Maps any exception to a short code. SqlException becomes "ana_sql_hatasi:" plus its
        /// number. InvalidOperationException keeps its message only when that message starts with
        /// "ana_". Anything else becomes "ana_beklenmeyen:" plus the type name, so a message like
        /// "Data Source=gizli" maps to "ana_beklenmeyen:InvalidOperationException".
        /// </summary>
        static string AnaHataKodu(Exception e)
        {
            var hata = e;
            // Reflection wraps the real error in TargetInvocationException, so the wrapping is
            // peeled first. A wrapped InvalidOperationException("ana_x") therefore yields "ana_x".
            while (hata is TargetInvocationException && hata.InnerException != null) {
                hata = hata.InnerException;
            }
            var sql = hata as SqlException;
            if (sql != null) return "ana_sql_hatasi:" + sql.Number;
            if (hata is InvalidOperationException && hata.Message.StartsWith("ana_", StringComparison.Ordinal)) {
                return hata.Message;
            }
            return "ana_beklenmeyen:" + hata.GetType().Name;
        }

        /// <summary>
        /// Accepts only a non-blank line of at most 4096 characters that deserializes to a JSON
        /// object. That object's "sorgu" must be a string contained in AnaSorguAdlari. The returned
        /// dictionary still holds every other field unvalidated.
        /// </summary>
        static Dictionary<string, object> AnaSorguIstegiOku(string satir)
        {
            if (string.IsNullOrWhiteSpace(satir) || satir.Length > 4096) {
                throw new InvalidOperationException("ana_sorgu_istek_gecersiz");
            }
            Dictionary<string, object> istek;
            try {
                istek = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(satir);
            } catch (ArgumentException) {
                throw new InvalidOperationException("ana_sorgu_istek_gecersiz");
            }
            object anaSorgu;
            if (istek == null || !istek.TryGetValue("sorgu", out anaSorgu) ||
                !AnaSorguAdlari.Contains(anaSorgu as string)) {
                throw new InvalidOperationException("ana_sorgu_bilinmiyor");
            }
            return istek;
        }

        /// <summary>
        /// Reads an optional integer field. A missing or null field gives varsayilan. Text that is
        /// not a plain integer, such as "1;DROP" or 12.5, throws. Anything else is clamped to
        /// [enAz, enCok]; for example laboratuvar_limit 500 with range 1..20 gives 20. The clamp is
        /// done on long, so values beyond int range are bounded before the cast.
        /// </summary>
        static int AnaSorguSayisi(Dictionary<string, object> istek, string alan, int varsayilan, int enAz, int enCok)
        {
            object deger;
            if (!istek.TryGetValue(alan, out deger) || deger == null) return varsayilan;
            long ham;
            if (!long.TryParse(Convert.ToString(deger, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out ham)) {
                throw new InvalidOperationException("ana_sorgu_parametre_gecersiz");
            }
            return (int)Math.Max(enAz, Math.Min(enCok, ham));
        }

        /// <summary>
        /// Requires exactly one registered source, so with zero or several sources no connection is
        /// opened. An open failure disposes the connection and rethrows with only the SQL error
        /// number.
        /// </summary>
        static SqlConnection AnaAhbsBaglantisiAc(Assembly kutuphane)
        {
            var kaynaklar = KayitliAnaKaynaklariOku();
            if (kaynaklar.Count != 1) throw new InvalidOperationException("ana_windows_tani_kaynagi_belirsiz");
            var conn = new SqlConnection(kaynaklar[0].Baglanti);
            try {
                conn.Open();
                return conn;
            } catch (SqlException e) {
                conn.Dispose();
                throw new InvalidOperationException("ana_windows_baglanamadi:" + e.Number);
            }
        }

        /// <summary>
        /// Returns a list of result sets, each a list of rows. Most queries return one set;
        /// klinik_ozeti returns several. Every SQL text is fixed here, and request values enter
        /// only through parameters or clamped integers.
        /// </summary>
        static List<List<object[]>> AnaSorguCalistir(SqlConnection conn, Dictionary<string, object> istek)
        {
            object kaynak;
            // Any kaynak_id starting with "kiosk-" is routed to KioskSorguCalistir before the
            // sorgu switch is consulted.
            if (istek.TryGetValue("kaynak_id", out kaynak) && Convert.ToString(kaynak).StartsWith("kiosk-", StringComparison.Ordinal)) {
                return KioskSorguCalistir(conn, istek);
            }
            switch ((string)istek["sorgu"]) {
                case "personel":
                    return new List<List<object[]>> {
                        AnaSatirlar(conn, "SELECT [TCKIMLIKNO], [PERSONELADI], [PERSONELSOYADI], [AILEHEKIMIKODU], [GOREVI] FROM [S_PERSONEL] WHERE DURUM = '1' ORDER BY [GOREVI], [PERSONELADI]")
                    };
                case "ilac_onerileri":
                    return new List<List<object[]>> {
                        AnaSatirlar(conn,
                            "SELECT TOP (@limit) LTRIM(RTRIM(s.ILACADI)) AS ILACADI, COUNT_BIG(*) AS KULLANIM " +
                            "FROM H_ENJEKSIYON_ILACLAR h INNER JOIN S_ILACLAR s ON s.BARKOD = h.BARKOD " +
                            "WHERE NULLIF(LTRIM(RTRIM(s.ILACADI)), '') IS NOT NULL " +
                            "GROUP BY LTRIM(RTRIM(s.ILACADI)) ORDER BY COUNT_BIG(*) DESC, ILACADI",
                            AnaParametre("@limit", SqlDbType.Int, AnaSorguSayisi(istek, "limit", 50, 1, 100)))
                    };
                // MAX(ID) over an empty table comes back as one row holding a single null cell,
                // not as zero rows.
                case "son_kabul_id":
                    return new List<List<object[]>> {
                        AnaSatirlar(conn, "SELECT MAX(ID) FROM H_HASTA_KABUL")
                    };
                case "bugunku_kabuller":
                    return new List<List<object[]>> {
                        AnaSatirlar(conn,
                            "SELECT TOP (200) " + AnaBildirimSutunlari +
                            "WHERE KAYITTARIHI>=CAST(GETDATE() AS date) ORDER BY ID DESC")
                    };
                // Covers appointments from today's midnight up to, but not including, tomorrow's
                // midnight. Rows whose trimmed MHRSNO is empty or '0' are dropped.
                case "mhrs_bugun":
                    return new List<List<object[]>> {
                        AnaSatirlar(conn,
                            "SELECT TOP (300) ID, TCKIMLIKNO, ADI, SOYADI, RANDEVUTARIHI, SIRANO, DURUM, " +
                            "LTRIM(RTRIM(MHRSNO)), MHRSTELEFON1 FROM H_HASTA_KABUL " +
                            "WHERE RANDEVUTARIHI>=CAST(GETDATE() AS date) AND RANDEVUTARIHI<DATEADD(DAY,1,CAST(GETDATE() AS date)) " +
                            "AND NULLIF(NULLIF(LTRIM(RTRIM(MHRSNO)),''),'0') IS NOT NULL ORDER BY RANDEVUTARIHI, ID")
                    };
                // Incremental polling: the caller passes the last ID it saw and gets up to 200
                // newer rows in ascending ID order. A missing son_id starts from 0.
                case "hasta_bildirimleri":
                    return new List<List<object[]>> {
                        AnaSatirlar(conn,
                            "SELECT TOP (200) " + AnaBildirimSutunlari +
                            "WHERE ID > @son ORDER BY ID ASC",
                            AnaParametre("@son", SqlDbType.Int, AnaSorguSayisi(istek, "son_id", 0, 0, int.MaxValue)))
                    };
                case "hasta_id_ile":
                    var idler = AnaSorguIdleri(istek);
                    // An empty ID list returns one empty set without querying, because "IN ()" is
                    // not valid SQL.
                    if (idler.Count == 0) return new List<List<object[]>> { new List<object[]>() };
                    // One parameter per ID: [5,7] becomes "WHERE ID IN (@id0,@id1)", so no ID text
                    // is placed in the SQL itself.
                    var parametreler = idler.Select((id, i) =>
                        AnaParametre("@id" + i, SqlDbType.Int, id)).ToArray();
                    return new List<List<object[]>> {
                        AnaSatirlar(conn,
                            "SELECT " + AnaBildirimSutunlari +
                            "WHERE ID IN (" +
                            string.Join(",", parametreler.Select(x => x.ParameterName).ToArray()) + ")",
                            parametreler)
                    };
                case "aile_hekim_ozeti":
                    object anaOzetTc;
                    var tc = istek.TryGetValue("tc", out anaOzetTc) ? anaOzetTc as string : null;
                    if (!TcGecerliMi(tc)) throw new InvalidOperationException("ana_sorgu_parametre_gecersiz");
                    return new List<List<object[]>> {
                        AnaSatirlar(conn,
                            "SELECT TOP (1) AILEHEKIMIKODU, AHBIRIMKODU, AHBIRIMADI, AHIL, KAYITLIOLDUGUIL " +
                            "FROM S_KSF WHERE TCKIMLIKNO = @tc",
                            AnaParametre("@tc", SqlDbType.NVarChar, tc))
                    };
                // dogrulanan_tc is optional. When present, it must be exactly 11 digits and then
                // restricts the admission lookup in AnaKlinikOzeti to that identity number.
                case "klinik_ozeti":
                    object anaOzetDogrulanan;
                    var beklenenTc = istek.TryGetValue("dogrulanan_tc", out anaOzetDogrulanan)
                        ? anaOzetDogrulanan as string : null;
                    if (beklenenTc != null && (beklenenTc.Length != 11 ||
                        !beklenenTc.All(char.IsDigit))) {
                        throw new InvalidOperationException("ana_sorgu_parametre_gecersiz");
                    }
                    return AnaKlinikOzeti(conn,
                        AnaSorguSayisi(istek, "bildirim_id", 0, 0, int.MaxValue),
                        AnaSorguSayisi(istek, "laboratuvar_limit", 10, 1, 20),
                        AnaSorguSayisi(istek, "laboratuvar_gun", 90, 7, 365),
                        beklenenTc);
                default:
                    throw new InvalidOperationException("ana_sorgu_bilinmiyor");
            }
        }

        /// <summary>
        /// Builds the clinical summary sets. Set 0 is the admission (name, surname, birth date,
        /// registration time). Sets 1 and 2 are the last earlier examination and the active chronic
        /// diagnoses. KlinikLaboratuvariEkle appends lab rows and per-source status, and
        /// KlinikHypEkle appends after that. Callers depend on this set order.
        /// </summary>
        static List<List<object[]>> AnaKlinikOzeti(SqlConnection conn, int bildirimId, int limit, int gun, string beklenenTc = null)
        {
            // A missing bildirim_id defaults to 0 in AnaSorguSayisi and is rejected here.
            if (bildirimId <= 0) throw new InvalidOperationException("ana_sorgu_parametre_gecersiz");
            string tc = null;
            var kayit = DateTime.MinValue;
            var ozet = new List<object[]>();
            using (var cmd = conn.CreateCommand()) {
                cmd.CommandTimeout = 15;
                // Only admissions registered within the last 7 days qualify. When @beklenenTc is
                // given, the admission must also belong to that identity number; otherwise no row
                // is read. Birth date prefers S_KSF and falls back to the admission row.
                cmd.CommandText = "SELECT TOP (1) h.TCKIMLIKNO, h.ADI, h.SOYADI, COALESCE(k.DOGUMTARIHI,h.DOGUMTARIHI), h.KAYITTARIHI FROM H_HASTA_KABUL h LEFT JOIN S_KSF k ON k.TCKIMLIKNO=h.TCKIMLIKNO WHERE h.ID=@id AND h.KAYITTARIHI>=DATEADD(DAY,-7,GETDATE()) AND (@beklenenTc IS NULL OR h.TCKIMLIKNO=@beklenenTc)";
                cmd.Parameters.Add(AnaParametre("@id", SqlDbType.Int, bildirimId));
                cmd.Parameters.Add("@beklenenTc", SqlDbType.VarChar, 11).Value =
                    (object)beklenenTc ?? DBNull.Value;
                using (var r = cmd.ExecuteReader()) {
                    // A row with a null registration time is ignored, because kayit later bounds
                    // the previous-examination query.
                    if (r.Read() && !r.IsDBNull(4)) {
                        tc = r.IsDBNull(0) ? "" : Convert.ToString(r.GetValue(0), CultureInfo.InvariantCulture);
                        kayit = r.GetDateTime(4);
                        ozet.Add(new object[] { AnaHucre(r.GetValue(1)), AnaHucre(r.GetValue(2)), AnaHucre(r.GetValue(3)), AnaHucre(r.GetValue(4)) });
                    }
                }
            }
            var setler = new List<List<object[]>> { ozet };
            // Without a valid 11-digit identity number, even a found admission row is cleared. The
            // caller then gets a single empty set and no further queries run.
            if (tc == null || tc.Length != 11 || !tc.All(char.IsDigit)) {
                ozet.Clear();
                return setler;
            }
            var tcParam = AnaParametre("@tc", SqlDbType.NVarChar, tc);
            setler.Add(AnaSatirlar(conn, "SELECT TOP (1) GELISTARIHI, MUAYENEBITISZAMANI FROM H_MUAYENE_KABUL WHERE TCKIMLIKNO=@tc AND GELISTARIHI<@kayit ORDER BY GELISTARIHI DESC", tcParam, AnaParametre("@kayit", SqlDbType.DateTime, kayit)));
            // A new @tc parameter is created because a SqlParameter already added to one command's
            // collection cannot be added to another command.
            setler.Add(AnaSatirlar(conn, "SELECT h.TANIKODU, COALESCE(i.ADI,''), MIN(h.KAYITTARIHI) FROM H_KRONIK h LEFT JOIN S_ICD10 i ON i.KODU=h.TANIKODU WHERE h.TCKIMLIKNO=@tc AND h.DURUM=1 GROUP BY h.TANIKODU,i.ADI ORDER BY h.TANIKODU", AnaParametre("@tc", SqlDbType.NVarChar, tc)));
            KlinikLaboratuvariEkle(conn, tc, limit, gun, setler);
            KlinikHypEkle(conn, tc, setler);
            return setler;
        }

        /// <summary>
        /// Reads "idler" as a JSON array of positive integers. A missing or null field gives an
        /// empty list; a string such as "1,2" is rejected. NumberStyles.None rejects signs and
        /// spaces, so -2 fails. Duplicates are dropped with first order kept: [5,7,5] gives [5,7].
        /// More than 50 distinct IDs throws.
        /// </summary>
        static List<int> AnaSorguIdleri(Dictionary<string, object> istek)
        {
            object deger;
            if (!istek.TryGetValue("idler", out deger) || deger == null) return new List<int>();
            var dizi = deger as System.Collections.IEnumerable;
            if (dizi == null || deger is string) throw new InvalidOperationException("ana_sorgu_parametre_gecersiz");
            var idler = new List<int>();
            foreach (var ham in dizi) {
                int id;
                if (ham == null || !int.TryParse(Convert.ToString(ham, CultureInfo.InvariantCulture), NumberStyles.None, CultureInfo.InvariantCulture, out id) || id <= 0) {
                    throw new InvalidOperationException("ana_sorgu_parametre_gecersiz");
                }
                if (!idler.Contains(id)) idler.Add(id);
            }
            // The limit applies after duplicates are removed, so a longer array with repeats can
            // still pass.
            if (idler.Count > 50) throw new InvalidOperationException("ana_sorgu_parametre_gecersiz");
            return idler;
        }

        /// <summary>
        /// NVarChar parameters get a fixed size of 64, which keeps their declared type the same
        /// across calls. Longer text would be cut to fit.
        /// </summary>
        static SqlParameter AnaParametre(string ad, SqlDbType tip, object deger)
        {
            var p = new SqlParameter(ad, tip);
            if (tip == SqlDbType.NVarChar) p.Size = 64;
            p.Value = deger;
            return p;
        }

        /// <summary>
        /// Runs one parameterised query with a 15-second timeout and returns every row as an array
        /// of cells converted by AnaHucre, in the column order of the SELECT.
        /// </summary>
        static List<object[]> AnaSatirlar(SqlConnection conn, string sql, params SqlParameter[] parametreler)
        {
            var satirlar = new List<object[]>();
            using (var cmd = conn.CreateCommand()) {
                cmd.CommandTimeout = 15;
                cmd.CommandText = sql;
                cmd.Parameters.AddRange(parametreler);
                using (var r = cmd.ExecuteReader()) {
                    while (r.Read()) {
                        var satir = new object[r.FieldCount];
                        for (var i = 0; i < r.FieldCount; i++) satir[i] = AnaHucre(r.GetValue(i));
                        satirlar.Add(satir);
                    }
                }
            }
            return satirlar;
        }

        /// <summary>
        /// Cell format: null and DBNull give null, DateTime gives "yyyy-MM-ddTHH:mm:ss" with no
        /// zone, and every other value gives invariant-culture text. So 12.5m gives "12.5", and 13
        /// Oct 2026 09:05:07 gives "2026-10-13T09:05:07".
        /// </summary>
        static object AnaHucre(object deger)
        {
            if (deger == null || deger is DBNull) return null;
            if (deger is DateTime) return ((DateTime)deger).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            return Convert.ToString(deger, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Self-checks numbered from 1. Each passing check increments sayac, and the first failing
        /// one throws with its number. The final line reports the count and that no database,
        /// network or write was used.
        /// </summary>
        static int AnaSorguTestleri()
        {
            int sayac = 0;
            Action<bool> denetle = (bool kosul) => {
                if (!kosul) throw new Exception("Ana sorgu testi " + (sayac + 1) + " basarisiz.");
                sayac++;
            };
            // Expects the action to throw InvalidOperationException. If it returns normally,
            // denetle(false) throws a plain Exception, which this catch does not swallow.
            Action<Action> beklenmedik = (Action calistir) => {
                try { calistir(); denetle(false); } catch (InvalidOperationException) { denetle(true); }
            };
            // The checks require WindowsSqlBaglantisi to build an integrated-security, read-only
            // string with empty user and password and no persisted secrets. They also require it
            // to reject an empty server and server or database names carrying extra keywords.
            var baglanti = WindowsSqlBaglantisi(".\\SQLEXPRESS", "AHBS");
            denetle(baglanti.IntegratedSecurity && !baglanti.PersistSecurityInfo);
            denetle(baglanti.UserID == "" && baglanti.Password == "");
            denetle(baglanti.ApplicationIntent == ApplicationIntent.ReadOnly);
            beklenmedik(() => WindowsSqlBaglantisi(".;User ID=ornek", "AHBS"));
            beklenmedik(() => WindowsSqlBaglantisi(".\\SQLEXPRESS", "AHBS;Password=ornek"));
            beklenmedik(() => WindowsSqlBaglantisi("", "AHBS"));
            var istek = AnaSorguIstegiOku("{\"sorgu\":\"personel\"}");
            denetle((string)istek["sorgu"] == "personel");
            beklenmedik(() => AnaSorguIstegiOku("{\"sorgu\":\"SELECT 1\"}"));
            beklenmedik(() => AnaSorguIstegiOku("{\"sorgu\":\"klinik-kapsam\"}"));
            beklenmedik(() => AnaSorguIstegiOku("{\"sorgu\":\"klinik-lab\"}"));
            beklenmedik(() => AnaSorguIstegiOku("{\"sorgu\":\"klinik-lab-sozlesme\"}"));
            beklenmedik(() => AnaSorguIstegiOku("{\"sorgu\":\"klinik-melis-akis\"}"));
            beklenmedik(() => AnaSorguIstegiOku("{\"sorgu\":\"klinik-sema\"}"));
            beklenmedik(() => AnaSorguIstegiOku("{\"sql\":\"DROP TABLE X\"}"));
            beklenmedik(() => AnaSorguIstegiOku("bozuk"));
            beklenmedik(() => AnaSorguIstegiOku(""));
            // Checks clamping on both sides: limit 500 becomes 20, days 1 becomes 7, and an absent
            // field returns its default.
            var klinikIstegi = AnaSorguIstegiOku("{\"sorgu\":\"klinik_ozeti\",\"bildirim_id\":42,\"laboratuvar_limit\":500,\"laboratuvar_gun\":1}");
            denetle(AnaSorguSayisi(klinikIstegi, "bildirim_id", 0, 0, int.MaxValue) == 42);
            denetle(AnaSorguSayisi(klinikIstegi, "laboratuvar_limit", 10, 1, 20) == 20);
            denetle(AnaSorguSayisi(klinikIstegi, "laboratuvar_gun", 90, 7, 365) == 7);
            denetle(AnaSorguSayisi(klinikIstegi, "olmayan", 50, 1, 100) == 50);
            beklenmedik(() => AnaSorguSayisi(AnaSorguIstegiOku("{\"sorgu\":\"ilac_onerileri\",\"limit\":\"1;DROP\"}"), "limit", 50, 1, 100));
            denetle(Convert.ToString(AnaSorguIstegiOku("{\"sorgu\":\"mhrs_bugun\"}")["sorgu"]) == "mhrs_bugun");
            denetle(AnaSorguIdleri(AnaSorguIstegiOku("{\"sorgu\":\"hasta_id_ile\",\"idler\":[5,7,5]}")).Count == 2);
            denetle(AnaSorguIdleri(AnaSorguIstegiOku("{\"sorgu\":\"hasta_id_ile\"}")).Count == 0);
            beklenmedik(() => AnaSorguIdleri(AnaSorguIstegiOku("{\"sorgu\":\"hasta_id_ile\",\"idler\":[1,-2]}")));
            beklenmedik(() => AnaSorguIdleri(AnaSorguIstegiOku("{\"sorgu\":\"hasta_id_ile\",\"idler\":\"1,2\"}")));
            beklenmedik(() => AnaSorguIdleri(AnaSorguIstegiOku("{\"sorgu\":\"hasta_id_ile\",\"idler\":[" +
                string.Join(",", Enumerable.Range(1, 51).Select(i => i.ToString(CultureInfo.InvariantCulture)).ToArray()) + "]}")));
            denetle(AnaHataKodu(new InvalidOperationException("ana_sorgu_bilinmiyor")) == "ana_sorgu_bilinmiyor");
            denetle(AnaHataKodu(new InvalidOperationException("Data Source=gizli")) == "ana_beklenmeyen:InvalidOperationException");
            denetle(AnaHataKodu(new TargetInvocationException(new InvalidOperationException("ana_x"))) == "ana_x");
            denetle(AnaHucre(DBNull.Value) == null);
            denetle((string)AnaHucre(new DateTime(2026, 10, 13, 9, 5, 7)) == "2026-10-13T09:05:07");
            denetle((string)AnaHucre(12.5m) == "12.5");
            Console.WriteLine("ANA_SORGU_TEST={0}/{0};db=0;ag=0;yazma=0", sayac);
            return 0;
        }

        /// <summary>
        /// Appends two sets to setler: merged lab results from three tables, then one status row
        /// per source. bosDenetim adds "AND 1=0" so each query runs against an empty source, which
        /// exercises column names without returning data.
        /// </summary>
        static void KlinikLaboratuvariEkle(SqlConnection conn, string tc, int limit, int gun, List<List<object[]>> setler, bool bosDenetim = false)
        {
            var tumu = new List<object[]>();
            var kaynaklar = new List<object[]>();
            // All three sources are mapped to the same column names (kayitId, testAdi, sonuc,
            // birim, referans, degerDurumu, sonucTarihi, numuneTarihi, istemTarihi). Columns a
            // table lacks are filled with empty text or a null datetime, so later queries can use
            // one shape.
            var birlesikKaynaklar = new[] {
                new { ad="ahbs_test", sql="SELECT ID kayitId,TESTADI testAdi,SONUC sonuc,BIRIM birim,DEGERARALIGI referans,DEGERDURUM degerDurumu,SONUCTARIHI sonucTarihi,CAST(NULL AS datetime) numuneTarihi,ISTEKTARIHI istemTarihi FROM dbo.H_TEST_SONUCLARI WHERE TCKIMLIKNO=@tc" },
                new { ad="melis_yerel", sql="SELECT ID kayitId,TESTADI testAdi,TESTSONUC sonuc,CAST('' AS varchar(50)) birim,CAST('' AS varchar(50)) referans,CAST('' AS varchar(50)) degerDurumu,TESTONAYTARIHI sonucTarihi,NUMUNEALINMATARIHI numuneTarihi,CAST(NULL AS datetime) istemTarihi FROM dbo.H_MELIS_ISTEM_BILGILERI WHERE TCKIMLIKNO=@tc" },
                new { ad="diger_tetkik", sql="SELECT ID kayitId,TETKIK testAdi,COALESCE(NULLIF(LTRIM(RTRIM(TETKIKSONUCUSTR)),''),CONVERT(varchar(100),TETKIKSONUCU)) sonuc,TETKIKSONUCUBIRIMI birim,CAST('' AS varchar(50)) referans,CAST('' AS varchar(50)) degerDurumu,TETKIKSONUCTARIHI sonucTarihi,TETKIKORNEGININALINDIGIZAMAN numuneTarihi,CAST(NULL AS datetime) istemTarihi FROM dbo.H_TETKIK_SONUCLARI WHERE TCKIMLIKNO=@tc" }
            };
            foreach (var birlesik in birlesikKaynaklar) {
            try {
                // "on" holds only the opening CTE k. It is reused for the summary query, while the
                // detail query also adds d, which drops rows with a blank result.
                var on = "WITH k AS (" + birlesik.sql + (bosDenetim ? " AND 1=0" : "") + ") ";
                var filtreli = on.TrimEnd() + ",d AS (SELECT * FROM k WHERE NULLIF(LTRIM(RTRIM(sonuc)),'') IS NOT NULL) ";
                // Detail rows have 11 cells: test name, result, unit, reference, value status,
                // result date, source name, sample date, request date, a flag that is 1 when the
                // result date fails KlinikGecerliTarih, and the record id. Rows are limited to the
                // last @gun days and to no later than now, newest first.
                var yerel = KlinikLabSatirlar(conn, filtreli + "SELECT TOP (@limit) testAdi,sonuc,birim,referans,degerDurumu,sonucTarihi,@kaynak,numuneTarihi,istemTarihi,CASE WHEN sonucTarihi IS NOT NULL AND NOT (" + KlinikGecerliTarih + ") THEN 1 ELSE 0 END,CONVERT(varchar(30),kayitId) FROM d WHERE " + KlinikGorunumTarihi + ">=DATEADD(DAY,-@gun,GETDATE()) AND " + KlinikGorunumTarihi + "<=GETDATE() ORDER BY " + KlinikGorunumTarihi + " DESC,kayitId DESC", tc, birlesik.ad, limit, gun);
                var toplam = KlinikLabSatirlar(conn, KlinikLaboratuvarOzetSql(on), tc, birlesik.ad, limit, gun);
                // Rows are added only after both queries for this source succeed, so a failed
                // summary also discards that source's detail rows.
                tumu.AddRange(yerel);
                kaynaklar.AddRange(toplam);
            } catch (SqlException e) { kaynaklar.Add(new object[] { birlesik.ad, (e.Number == 207 || e.Number == 208) ? "desteklenmiyor" : "alinamadi", null, null, "0", "0", "0" }); }
            }
            // Merges sources and keeps the newest 1..20 rows overall. With limit 10 and three
            // sources of 10 rows each, 30 rows become 10. When the flag cell is "1", the sort key
            // skips the result date and uses the sample date, then the request date. Otherwise it
            // uses the result date first. Keys compare as strings, and ties order by source name.
            tumu = tumu.OrderByDescending(s => (s[9] as string)=="1" ? (s[7] as string ?? s[8] as string ?? "") : (s[5] as string ?? s[7] as string ?? s[8] as string ?? "")).ThenBy(s => s[6] as string).Take(Math.Max(1, Math.Min(20, limit))).ToList();
            setler.Add(tumu);
            setler.Add(kaynaklar);
        }
    }
}
