/*
 * Startup, logging and read-only diagnostics for a local registration database, reached both by
 * plain ADO.NET and through a separate library loaded by reflection. The watch helpers are called
 * repeatedly with caller-owned dictionaries and sets. They carry high-water ids, last-seen row
 * snapshots and known process ids from one call to the next, and write a line only when something
 * is new or has changed. The two command entry points read arguments from stdin, prepare the
 * library in a fixed order, refuse any database other than SBHASTAKABUL, and print only key=value
 * summaries, lengths and flags, never decrypted text. The remaining methods start and test the
 * library's Entity Framework connection through reflection, printing each outcome as a tagged
 * console line.
 */
using System; using System.Collections.Generic; using System.Collections; using System.Data; using System.Data.SqlClient; using System.Diagnostics; using System.Globalization; using System.IO; using System.IO.Compression; using System.Linq; using System.Linq.Expressions; using System.Net; using System.Net.Http; using System.Reflection; using System.Runtime.InteropServices; using System.Runtime.Serialization; using System.Security.Cryptography; using System.Text; using System.Text.RegularExpressions; using System.Threading; using System.Web.Script.Serialization; using System.Xml; using System.Xml.Serialization;

namespace EskiSistemKoprusu
{
    internal static partial class Program
    {
        /// <summary>
        /// Reads up to 100 rows whose key is above the stored high-water mark. The table, key and
        /// column names are joined straight into the SQL text. Only the threshold is a parameter.
        /// sonId must already hold an entry for tablo, or the indexer throws before any query runs.
        /// </summary>
        private static void IzYeniSatirlar(SqlConnection conn, string tablo, string anahtar, string sutunlar, Dictionary<string, int> sonId, Func<IDataRecord, string> satir)
        { using (SqlCommand cmd = conn.CreateCommand())
              { cmd.CommandText = "SELECT TOP (100) " + sutunlar + " FROM dbo." + tablo + " WHERE " + anahtar + " > @son ORDER BY " + anahtar;
                cmd.Parameters.Add("@son", SqlDbType.Int).Value = sonId[tablo]; cmd.CommandTimeout = 5;
                // Because rows arrive in ascending key order, the last row read leaves the largest
                // key in sonId. For example, a mark of 40 with rows 41 to 140 present ends at 140,
                // and the next call continues from 141. The mark is advanced before the line is
                // built, so a row whose formatting throws is still counted as seen.
                using (SqlDataReader r = cmd.ExecuteReader()) { while (r.Read()) { sonId[tablo] = Convert.ToInt32(r[anahtar], CultureInfo.InvariantCulture); IzYaz(satir(r)); } } } }
        /// <summary>
        /// Polls the 200 newest admission rows recorded since baslangic and compares each one's
        /// formatted snapshot with the one kept in durumlar.
        /// </summary>
        private static void IzKabulDegisiklikleri(SqlConnection conn, DateTime baslangic, Dictionary<int, string> durumlar)
        { using (SqlCommand cmd = conn.CreateCommand()) {
                cmd.CommandText = @"SELECT TOP (200) HASTA_KABULID, KSFID, BIRIMID, SIRANO,
  KAYITTARIHI, ISLEMTURU, KSFDURUM, HASTATIPI, ISLEMDURUM, SILINDI, MISAFIRDURUM
FROM dbo.HASTA_KABUL WHERE KAYITTARIHI >= @baslangic ORDER BY HASTA_KABULID DESC";
                cmd.Parameters.Add("@baslangic", SqlDbType.DateTime).Value = baslangic; cmd.CommandTimeout = 5;
                // An id seen for the first time is only stored and produces no output. A later
                // call writes HK_DEGISTI only when the snapshot text differs. durumlar keeps every
                // id ever seen, because nothing here removes entries.
                using (SqlDataReader r = cmd.ExecuteReader()) { while (r.Read()) { int id = Convert.ToInt32(r["HASTA_KABULID"], CultureInfo.InvariantCulture); string cur = IzKabulSatiri(r); string prev; if (durumlar.TryGetValue(id, out prev) && prev != cur) IzYaz("HK_DEGISTI " + cur); durumlar[id] = cur; } } } }
        /// <summary>
        /// Same change detection as the admission poll, but for unit rows, with rows selected by
        /// update time instead of record time.
        /// </summary>
        private static void IzBirimDegisiklikleri(SqlConnection conn, DateTime baslangic, Dictionary<int, string> durumlar)
        { using (SqlCommand cmd = conn.CreateCommand()) {
                // Filtering on GUNCELLEMETARIHI lets a row created before baslangic still appear
                // once it is updated afterwards.
                cmd.CommandText = @"SELECT TOP (200) HASTABIRIMID, KSFID, BIRIMID, KSFDURUM,
  DURUM, KAYITTARIHI, GUNCELLEMETARIHI FROM dbo.HASTA_BIRIM
WHERE GUNCELLEMETARIHI >= @baslangic ORDER BY HASTABIRIMID DESC";
                cmd.Parameters.Add("@baslangic", SqlDbType.DateTime).Value = baslangic; cmd.CommandTimeout = 5;
                // As with admissions, the first sighting of an HASTABIRIMID only seeds durumlar,
                // and HB_DEGISTI appears only for later differences.
                using (SqlDataReader r = cmd.ExecuteReader()) { while (r.Read()) { int id = Convert.ToInt32(r["HASTABIRIMID"], CultureInfo.InvariantCulture); string cur = IzBirimSatiri(r); string prev; if (durumlar.TryGetValue(id, out prev) && prev != cur) IzYaz("HB_DEGISTI " + cur); durumlar[id] = cur; } } } }
        /// <summary>
        /// The snapshot string is both the comparison key and the logged text, so adding or
        /// reordering a field changes how every stored snapshot compares.
        /// </summary>
        private static string IzKabulSatiri(IDataRecord r) { return "id=" + IzMetin(r, "HASTA_KABULID") + " ksf=" + IzMetin(r, "KSFID") + " birim=" + IzMetin(r, "BIRIMID") + " sira=" + IzMetin(r, "SIRANO") + " islem=" + IzMetin(r, "ISLEMTURU") + " ksf_durum=" + IzMetin(r, "KSFDURUM") + " hasta_tipi=" + IzMetin(r, "HASTATIPI") + " islem_durum=" + IzMetin(r, "ISLEMDURUM") + " silindi=" + IzMetin(r, "SILINDI") + " misafir=" + IzMetin(r, "MISAFIRDURUM") + " kayit=" + IzTarih(r, "KAYITTARIHI"); }
        private static string IzBirimSatiri(IDataRecord r) { return "id=" + IzMetin(r, "HASTABIRIMID") + " ksf=" + IzMetin(r, "KSFID") + " birim=" + IzMetin(r, "BIRIMID") + " kesin=" + IzMetin(r, "KSFDURUM") + " aktif=" + IzMetin(r, "DURUM") + " kayit=" + IzTarih(r, "KAYITTARIHI") + " guncelleme=" + IzTarih(r, "GUNCELLEMETARIHI"); }
        /// <summary>
        /// DBNull becomes "-", so a NULL column and a column holding "-" look the same in
        /// snapshots.
        /// </summary>
        private static string IzMetin(IDataRecord r, string ad) { object v = r[ad]; return v == DBNull.Value ? "-" : Convert.ToString(v, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Keeps only the time of day to the millisecond and drops the date, so identical clock
        /// times on different days produce the same text.
        /// </summary>
        private static string IzTarih(IDataRecord r, string ad) { object v = r[ad]; return v == DBNull.Value ? "-" : Convert.ToDateTime(v).ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Replaces every character outside letters, digits, underscore, space and hyphen with "_".
        /// It then masks any standalone 11-digit number that does not start with 0 as [TC] and cuts
        /// the result to 60 characters. For example, "Kabul.exe 12345678901" becomes "Kabul_exe
        /// [TC]". Null input yields an empty string.
        /// </summary>
        private static string IzGuvenliTur(string deger) { string t = Regex.Replace(deger ?? "", @"[^A-Za-z0-9_ -]", "_"); t = Regex.Replace(t, @"\b[1-9][0-9]{10}\b", "[TC]"); return t.Length > 60 ? t.Substring(0,60) : t; }
        /// <summary>
        /// Compares running processes whose name contains HastaKabul (any case) against the pids
        /// known from the previous call. New pids are reported as opened, and vanished pids as
        /// closed. The known set is then replaced with the current one. On the first call with an
        /// empty set, every matching process is reported as opened. Any exception while reading a
        /// process skips only that process, and each Process object is disposed.
        /// </summary>
        private static void IzSurecleri(HashSet<int> bilinen)
        { Dictionary<int,string> simdiki = new Dictionary<int,string>(); foreach (Process p in Process.GetProcesses()) { try { if (p.ProcessName.IndexOf("HastaKabul", StringComparison.OrdinalIgnoreCase) < 0) continue; simdiki[p.Id] = p.ProcessName; if (!bilinen.Contains(p.Id)) IzYaz("SUREC_ACIK pid=" + p.Id + " ad=" + IzGuvenliTur(p.ProcessName)); } catch { } finally { p.Dispose(); } } foreach (int pid in bilinen.Where(p => !simdiki.ContainsKey(p)).ToArray()) IzYaz("SUREC_KAPANDI pid=" + pid); bilinen.Clear(); foreach (int pid in simdiki.Keys) bilinen.Add(pid); }
        private static string IzTokenDurumu(Type asmTipi)
        {
            // Looks up a public, parameterless instance method by name on the object returned by
            // BirimDaoGetir. If the method is absent, a marker string is returned and nothing is
            // invoked.
            object dao = BirimDaoGetir(asmTipi); MethodInfo lst = dao.GetType().GetMethod("GetAileHekimligiBirimiList", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null); if (lst == null) return "liste_metodu_yok";
            List<string> ozet = new List<string>();
            // For each unit, only the token expiry, the length of the encrypted token and whether
            // the StsToken property yields non-blank text are collected. An exception while
            // reading StsToken counts as not decryptable (0).
            foreach (object b in (IEnumerable)lst.Invoke(dao, null)) { object bitis = OzellikDegeri(b, "StsTokenEndOfDate"); string sifreli = OzellikMetni(b, "StsTokenEncrypted"); bool cozulur = false; try { cozulur = !string.IsNullOrWhiteSpace(OzellikMetni(b, "StsToken")); } catch { }
                // Builds one comma-separated entry per unit. Free-text values pass through
                // IzGuvenliTur, and the token itself never appears, only its length and the 1/0
                // flag.
                ozet.Add("ckys=" + IzGuvenliTur(OzellikMetni(b, "CkysBirimKodu")) + ",aktif=" + IzGuvenliTur(OzellikMetni(b, "Durum")) + ",sifreli_uzunluk=" + (sifreli == null ? 0 : sifreli.Length) + ",bitis=" + (bitis == null ? "-" : Convert.ToDateTime(bitis).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)) + ",cozuluyor=" + (cozulur ? "1" : "0")); }
            // Entries are joined by ";". A list with no units yields an empty string.
            return string.Join(";", ozet.ToArray()); }

        // Yalnız sağ-dahil belirlenmiş pencere; DLL'in hazırlanan SQL/ADO.NET yolu kullanılır.
        private static int KioskLogOzeti(string[] args)
        {
            // Accepts only the single flag. The two LOGIDs come from stdin.
            if (args.Length != 1 || args[0] != "--kiosk-log-ozeti-stdin") throw new ArgumentException("Kullanım: --kiosk-log-ozeti-stdin (stdin: ilk LOGID, son LOGID)");
            int ilk, son;
            // The range must start above zero, end at or after its start, and span at most 101
            // ids. For example, 500 and 600 is accepted, 500 and 601 is rejected, and a
            // non-numeric line is also rejected.
            if (!(int.TryParse((Console.ReadLine() ?? string.Empty).Trim(), out ilk) && int.TryParse((Console.ReadLine() ?? string.Empty).Trim(), out son) && ilk > 0 && son >= ilk && son - ilk <= 100)) throw new ArgumentException("En fazla 101 LOGID kapsayan geçerli aralık gerekir.");
            // Finds the application folder and validates the library in it, then resolves the type
            // that is instantiated next.
            uygulamaDizini = SonUygulamaDizininiBul(); Assembly kutuphane = DllSozlesmesiniDogrula(uygulamaDizini); Type asmTipi = TipiBul(kutuphane, AsmTipAdi);
            // The working directory is switched before the library is prepared and instantiated,
            // so relative paths used during those calls resolve to the application folder.
            Environment.CurrentDirectory = uygulamaDizini; YerelDllBaglantisiniHazirla(kutuphane, asmTipi); Activator.CreateInstance(asmTipi);
            // An unconditional three-second pause between creating the instance and creating the
            // database object, which adds to every run.
            System.Threading.Thread.Sleep(TimeSpan.FromSeconds(3));
            // The database object is released in the finally block below whenever it implements
            // IDisposable, including on early throws.
            Type dbTipi = TipiBul(kutuphane, "HastaKabulLibrary.HastaKabulDB"); object db = Activator.CreateInstance(dbTipi);
            try
            {
                SqlConnection baglanti = ContextBaglantisi(db); if (baglanti == null) throw new InvalidOperationException("DLL yerel bağlantısı bulunamadı.");
                // The connection is opened first so that Database reports the catalog actually in
                // use. Any name other than SBHASTAKABUL, compared ignoring case, stops the command
                // before any query runs.
                if (baglanti.State != ConnectionState.Open) baglanti.Open(); if (!string.Equals(baglanti.Database, "SBHASTAKABUL", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Yalnız yerel SBHASTAKABUL veritabanı sorgulanabilir.");
                using (SqlCommand komut = baglanti.CreateCommand())
                {
                    // BETWEEN includes both ends, and rows come back in ascending LOGID order.
                    // Missing ids simply produce no line.
                    komut.CommandText = @"SELECT LOGID, ISLEMTURU, ACIKLAMA FROM dbo.LOG
WHERE LOGID BETWEEN @ilk AND @son ORDER BY LOGID";
                    komut.Parameters.Add("@ilk", SqlDbType.Int).Value = ilk; komut.Parameters.Add("@son", SqlDbType.Int).Value = son; komut.CommandTimeout = 5;
                    using (SqlDataReader r = komut.ExecuteReader())
                    { while (r.Read()) {
                        // A NULL description is treated as empty, which later leaves the outcome
                        // at HATA.
                        string hamAciklama = r.IsDBNull(2) ? string.Empty : r.GetString(2);
                        // The block flag is set only when the text decodes as Base64 to a non-zero
                        // multiple of 16 bytes. For example, 24 characters ending in "==" decode
                        // to 16 bytes and set it, while an empty string decodes to zero bytes and
                        // leaves it off. Other exceptions are not caught here.
                        bool base64Blok = false; try { byte[] ikili = Convert.FromBase64String(hamAciklama); base64Blok = ikili.Length > 0 && ikili.Length % 16 == 0; } catch (FormatException) { }
                        string cozum = "HATA", asama = "COZULEMEDI";
                        // Defaults stay HATA/COZULEMEDI for an empty description or any decryption
                        // failure. Decrypted text that fails MakulMetin is marked
                        // BOS_VEYA_ANLAMSIZ with its stage left at COZULEMEDI, and only plausible
                        // text is classified by LogAsamasi.
                        if (!string.IsNullOrEmpty(hamAciklama)) { try { string acik = Kirp(DllSifreCoz(kutuphane, hamAciklama)); if (MakulMetin(acik)) { cozum = "MAKUL"; asama = LogAsamasi(acik); } else cozum = "BOS_VEYA_ANLAMSIZ"; } catch { /* Tam hata raporlanmaz; ham LOG değişmez. */ } }
                        // One line per row carries the id, the sanitized operation type, the raw
                        // length and the two outcomes. The decrypted text itself is never written.
                        Console.WriteLine("KOPRU_LOG_OZET_ID=" + Convert.ToString(r["LOGID"], CultureInfo.InvariantCulture) + ";TUR=" + IzGuvenliTur(r.IsDBNull(1) ? "" : r.GetString(1)) + ";ACIKLAMA_UZUNLUK=" + hamAciklama.Length.ToString(CultureInfo.InvariantCulture) + ";AES_BLOK_BASE64=" + (base64Blok ? "1" : "0") + ";COZUM=" + cozum + ";ASAMA=" + asama);
                    } }
                }
                // This closing line is printed only after all rows have been read without error,
                // just before the success code 0.
                Console.WriteLine("SIRA METODU ÇAĞRILMADI; LOG açıklamaları ve hasta alanları yazdırılmadı.");
                return 0;
            }
            finally { IDisposable dispose = db as IDisposable; if (dispose != null) dispose.Dispose(); }
        }
        /// <summary>
        /// Classifies a description by keywords, and the first matching rule wins. For example,
        /// "USS hata" gives USS_HATA, not HATA. Matching is done on the invariant upper-case form,
        /// so dotted İ spellings are tested separately. For example, "kps yeni kayıt" becomes "KPS
        /// YENI KAYIT" and gives KPS_YENI_KISI. Empty input gives BOS, and unmatched text gives
        /// DIGER.
        /// </summary>
        private static string LogAsamasi(string aciklama)
        { string deger = (aciklama ?? string.Empty).ToUpperInvariant(); if (deger.Contains("KPS") && deger.Contains("YENI") && deger.Contains("KAY")) return "KPS_YENI_KISI"; if (deger.Contains("KPS") && deger.Contains("YENİ") && deger.Contains("KAY")) return "KPS_YENI_KISI"; if (deger.Contains("MERNIS") || deger.Contains("MERNİS")) return "MERNIS"; if (deger.Contains("USS") && (deger.Contains("HATA") || deger.Contains("OLUŞ"))) return "USS_HATA"; if (deger.Contains("USS")) return "USS"; if (deger.Contains("KPS")) return "KPS"; if (deger.Contains("GETKISI") || deger.Contains("GETKİSİ")) return "GETKISI"; if (deger.Contains("SIRAVER") || deger.Contains("SIRA VER") || deger.Contains("SIRA AL")) return "SIRA"; if (deger.Contains("KESIN") || deger.Contains("KESİN")) return "KESIN_KAYIT"; if (deger.Contains("MISAFIR") || deger.Contains("MİSAFİR")) return "MISAFIR"; if (deger.Contains("HATA") || deger.Contains("EXCEPTION")) return "HATA"; return deger.Length == 0 ? "BOS" : "DIGER"; }

        // Yalnız verilen hedefler okunur; DLL'in yerel DB erişimi kullanılır.
        private static int KioskEslesme(string[] args)
        {
            // Expects three stdin lines after the flag: the identity number, KSFID and
            // HASTA_KABULID, in that order.
            if (args.Length != 1 || args[0] != "--kiosk-eslesme-stdin") throw new ArgumentException("Kullanım: --kiosk-eslesme-stdin (stdin: T.C., KSFID, HASTA_KABULID)");
            string tc = (Console.ReadLine() ?? string.Empty).Trim(); int ksfId, kabulId;
            // The identity number must pass TcGecerliMi, and both ids must parse as
            // invariant-culture integers above zero.
            if (!(TcGecerliMi(tc) && int.TryParse((Console.ReadLine() ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out ksfId) && ksfId > 0 && int.TryParse((Console.ReadLine() ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out kabulId) && kabulId > 0)) throw new ArgumentException("Geçerli T.C., KSFID ve HASTA_KABULID gerekir.");
            // Uses the same preparation order and three-second wait as the log summary, so both
            // commands see the library in the same state.
            uygulamaDizini = SonUygulamaDizininiBul(); Assembly kutuphane = DllSozlesmesiniDogrula(uygulamaDizini); Type asmTipi = TipiBul(kutuphane, AsmTipAdi);
            Environment.CurrentDirectory = uygulamaDizini; YerelDllBaglantisiniHazirla(kutuphane, asmTipi); Activator.CreateInstance(asmTipi);
            System.Threading.Thread.Sleep(TimeSpan.FromSeconds(3));
            Type dbTipi = TipiBul(kutuphane, "HastaKabulLibrary.HastaKabulDB"); object db = Activator.CreateInstance(dbTipi);
            try
            {
                SqlConnection baglanti = ContextBaglantisi(db); if (baglanti == null) throw new InvalidOperationException("DLL yerel bağlantısı bulunamadı.");
                if (baglanti.State != ConnectionState.Open) baglanti.Open(); if (!string.Equals(baglanti.Database, "SBHASTAKABUL", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Yalnız yerel SBHASTAKABUL veritabanı sorgulanabilir.");
                // A null scalar means no KSF row, which prints KSF_VAR=0 and returns 2. A NULL
                // column becomes an empty string, and any other value must be a string for the
                // cast to succeed.
                string ksfTc; using (SqlCommand komut = baglanti.CreateCommand()) { komut.CommandText = "SELECT TCKIMLIKNO FROM dbo.KSF WHERE KSFID = @id"; komut.Parameters.Add("@id", SqlDbType.Int).Value = ksfId; komut.CommandTimeout = 5; object d = komut.ExecuteScalar(); if (d == null) { Console.WriteLine("KOPRU_ESLESME_KSF_VAR=0"); return 2; } ksfTc = d == DBNull.Value ? string.Empty : (string)d; }
                // Prints only the stored value's length and whether it equals the typed number
                // exactly, as plain text.
                Console.WriteLine("KOPRU_ESLESME_KSF_VAR=1"); Console.WriteLine("KOPRU_ESLESME_KSF_ID=" + ksfId.ToString(CultureInfo.InvariantCulture)); Console.WriteLine("KOPRU_ESLESME_KSF_TC_UZUNLUK=" + ksfTc.Length.ToString(CultureInfo.InvariantCulture)); Console.WriteLine("KOPRU_ESLESME_DUZ_ESIT=" + (ksfTc == tc ? "1" : "0"));
                // Encrypts the input with the library and compares the result with the stored
                // value, which tells whether the column holds the library's encrypted form.
                string dllSifreli = DllTcSifrele(kutuphane, tc); Console.WriteLine("KOPRU_ESLESME_DLL_SIFRE_ESIT=" + (ksfTc == dllSifreli ? "1" : "0"));
                // Decryption is tried only for a non-empty stored value. A failure leaves HATA,
                // and neither the stored nor the decrypted value is printed.
                string dllCoz = "HATA"; if (ksfTc.Length > 0) { try { dllCoz = DllSifreCoz(kutuphane, ksfTc) == tc ? "1" : "0"; } catch { /* ham şifre yazılmaz */ } }
                Console.WriteLine("KOPRU_ESLESME_DLL_COZUM_ESIT=" + dllCoz);
                // A missing admission prints KABUL_VAR=0 and returns 2, after the KSF lines have
                // already been written. Otherwise the admission's KSFID is checked against the
                // input, and its record time is kept to centre the LOG window.
                DateTime kayit; using (SqlCommand komut = baglanti.CreateCommand()) { komut.CommandText = @"SELECT KSFID, BIRIMID, SIRANO, KAYITTARIHI, SILINDI
FROM dbo.HASTA_KABUL WHERE HASTA_KABULID = @id"; komut.Parameters.Add("@id", SqlDbType.Int).Value = kabulId; komut.CommandTimeout = 5; using (SqlDataReader r = komut.ExecuteReader()) { if (!r.Read()) { Console.WriteLine("KOPRU_ESLESME_KABUL_VAR=0"); return 2; } int kabulKsf = Convert.ToInt32(r["KSFID"], CultureInfo.InvariantCulture); Console.WriteLine("KOPRU_ESLESME_KABUL_VAR=1"); Console.WriteLine("KOPRU_ESLESME_KABUL_KSF_ESIT=" + (kabulKsf == ksfId ? "1" : "0")); Console.WriteLine("KOPRU_ESLESME_KABUL_BIRIM=" + Convert.ToString(r["BIRIMID"], CultureInfo.InvariantCulture)); Console.WriteLine("KOPRU_ESLESME_KABUL_SIRA=" + Convert.ToString(r["SIRANO"], CultureInfo.InvariantCulture)); Console.WriteLine("KOPRU_ESLESME_KABUL_SILINDI=" + Convert.ToString(r["SILINDI"], CultureInfo.InvariantCulture)); kayit = Convert.ToDateTime(r["KAYITTARIHI"], CultureInfo.InvariantCulture); } }
                // Counts scanned LOG rows, rows whose identity field matches, and rows whose
                // description contains the plain number.
                int logGenel = 0, tcAlanEsit = 0, aciklamaTcGecen = 0;
                using (SqlCommand komut = baglanti.CreateCommand())
                {
                    komut.CommandText = @"SELECT ISLEMYAPILANKISITC, ACIKLAMA
FROM dbo.LOG WHERE KAYITTARIHI BETWEEN @ilk AND @son";
                    // The window is inclusive on both sides. For example, a record time of
                    // 10:00:00 scans 09:59:55 to 10:00:05.
                    komut.Parameters.Add("@ilk", SqlDbType.DateTime).Value = kayit.AddSeconds(-5);
                    komut.Parameters.Add("@son", SqlDbType.DateTime).Value = kayit.AddSeconds(5); komut.CommandTimeout = 5;
                    // The identity field counts as a match in either its plain or its
                    // library-encrypted form. The description is checked only for the plain number
                    // as a substring, and no row content is printed.
                    using (SqlDataReader r = komut.ExecuteReader()) { while (r.Read()) { logGenel++; string alan = r.IsDBNull(0) ? string.Empty : r.GetString(0); string aciklama = r.IsDBNull(1) ? string.Empty : r.GetString(1); if (alan == tc || alan == dllSifreli) tcAlanEsit++; if (aciklama.Contains(tc)) aciklamaTcGecen++; } }
                }
                Console.WriteLine("KOPRU_ESLESME_LOG_BAKILAN=" + logGenel.ToString(CultureInfo.InvariantCulture));
                Console.WriteLine("KOPRU_ESLESME_LOG_TC_ALANI_ESIT=" + tcAlanEsit.ToString(CultureInfo.InvariantCulture));
                Console.WriteLine("KOPRU_ESLESME_LOG_ACIKLAMA_TC=" + aciklamaTcGecen.ToString(CultureInfo.InvariantCulture));
                // This line is reached only when both target rows exist, and 0 is returned.
                Console.WriteLine("SIRA METODU ÇAĞRILMADI; yalnız hedef KSF/kabul ve ±5 saniyelik LOG okundu.");
                return 0;
            }
            finally { IDisposable dispose = db as IDisposable; if (dispose != null) dispose.Dispose(); }
        }

        /// <summary>
        /// Throws whenever the sirsizKip flag is set, naming the blocked path in the message.
        /// </summary>
        private static void SirsizKipKorumasi(string yol) { if (sirsizKip) throw new InvalidOperationException("SIRSIZ_IHLAL: " + yol + " sırsız kipte çağrılamaz."); }
        /// <summary>
        /// First checks whether the context's Entity Framework connection is already available and
        /// returns if so. An exception there is reported and does not stop the manual set-up below.
        /// </summary>
        private static void SirsizEfTabaniniBaslat(Type dbTipi, object ctx)
        {
            try
            {
                object ef = dbTipi.GetProperty("Database", BindingFlags.Public | BindingFlags.Instance).GetValue(ctx, null);
                object hazirBag = ef == null ? null : ef.GetType().GetProperty("Connection").GetValue(ef, null);
                if (hazirBag != null) { Console.WriteLine("SIRSIZ_ALT_EF=zaten_hazir"); return; }
            }
            catch (Exception ilk)
            {
                // Reflection wraps failures in TargetInvocationException, so one level is
                // unwrapped to report the real type and message.
                Exception taban = ilk is TargetInvocationException && ilk.InnerException != null ? ilk.InnerException : ilk;
                Console.WriteLine("SIRSIZ_ALT_EF_ILK_B64=" + Base64(taban.GetType().Name + ": " + taban.Message));
            }
            Type dbCtxTipi = null;
            // Walks the base-type chain to the Entity Framework DbContext type by full name, since
            // its non-public members are looked up on that type.
            for (Type tip = dbTipi; tip != null; tip = tip.BaseType) if (tip.FullName == "System.Data.Entity.DbContext") { dbCtxTipi = tip; break; }
            if (dbCtxTipi == null) { Console.WriteLine("SIRSIZ_ALT_EF=dbcontext_tipi_yok"); return; }
            // Each missing reflection target prints its own marker and returns without touching
            // the context.
            MethodInfo init = dbCtxTipi.GetMethod("InitializeLazyInternalContext", BindingFlags.Instance | BindingFlags.NonPublic);
            if (init == null) { Console.WriteLine("SIRSIZ_ALT_EF=init_metot_yok"); return; }
            ParameterInfo[] initPar = init.GetParameters();
            Type lazyTip = dbCtxTipi.Assembly.GetType("System.Data.Entity.Internal.LazyInternalConnection");
            if (lazyTip == null) { Console.WriteLine("SIRSIZ_ALT_EF=lazyconn_yok"); return; }
            ConstructorInfo kurucu = null;
            foreach (ConstructorInfo k in lazyTip.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                ParameterInfo[] p = k.GetParameters();
                // A (DbContext, string) constructor is preferred and ends the search at once.
                if (p.Length == 2 && p[0].ParameterType == dbCtxTipi && p[1].ParameterType == typeof(string)) { kurucu = k; break; }
                // Only the first single-string constructor is kept as a fallback, and a
                // two-argument constructor found later still replaces it.
                if (kurucu == null && p.Length == 1 && p[0].ParameterType == typeof(string)) kurucu = k;
            }
            if (kurucu == null) { Console.WriteLine("SIRSIZ_ALT_EF=lazyconn_kurucu_yok"); return; }
            try
            {
                // The constructor is invoked with or without the context, matching the parameter
                // count chosen above. Both forms pass SBHASTAKABUL as the string argument.
                object lazyConn = kurucu.GetParameters().Length == 2 ? kurucu.Invoke(new object[] { ctx, "SBHASTAKABUL" }) : kurucu.Invoke(new object[] { "SBHASTAKABUL" });
                // Only the first argument is filled with the lazy connection, and any further
                // parameters are passed as null.
                object[] initArgumanlari = new object[initPar.Length]; initArgumanlari[0] = lazyConn;
                init.Invoke(ctx, initArgumanlari);
                Console.WriteLine("SIRSIZ_ALT_EF=elle_baslatildi");
            }
            catch (Exception hata)
            {
                Exception taban = hata is TargetInvocationException && hata.InnerException != null ? hata.InnerException : hata;
                Console.WriteLine("SIRSIZ_ALT_EF_HATA_B64=" + Base64(taban.GetType().Name + ": " + taban.Message));
            }
        }
        /// <summary>
        /// Gets the context's Entity Framework connection by reflection and reports each step.
        /// Non-SqlConnection connections are reported as missing.
        /// </summary>
        private static void SirsizBaglantiyiYokla(object ctx)
        {
            try
            {
                object ef = ctx.GetType().GetProperty("Database", BindingFlags.Public | BindingFlags.Instance).GetValue(ctx, null);
                SqlConnection bag = ef == null ? null : OzellikDegeri(ef, "Connection") as SqlConnection;
                if (bag == null) { Console.WriteLine("SIRSIZ_ALT_BAGLANTI=yok"); return; }
                Console.WriteLine("SIRSIZ_ALT_DURUM=" + bag.State);
                // Only a connection that is not already open is opened. An opening failure is
                // reported and ends the check.
                if (bag.State != ConnectionState.Open)
                {
                    try { bag.Open(); Console.WriteLine("SIRSIZ_ALT_ACILDI=1"); }
                    catch (Exception acma) { Console.WriteLine("SIRSIZ_ALT_ACILIS_HATA_B64=" + Base64(acma.GetType().Name + ": " + acma.Message)); return; }
                }
                // A database other than SBHASTAKABUL is reported by name and not queried.
                if (!string.Equals(bag.Database, "SBHASTAKABUL", StringComparison.OrdinalIgnoreCase)) { Console.WriteLine("SIRSIZ_ALT_DB=" + bag.Database); return; }
                // Counting KSF rows with a 10-second timeout proves that a real query works before
                // BAGLANDI is printed.
                using (SqlCommand cmd = bag.CreateCommand()) { cmd.CommandText = "SELECT COUNT(*) FROM dbo.KSF"; cmd.CommandTimeout = 10; Console.WriteLine("SIRSIZ_ALT_KSF_SAYI=" + Convert.ToString(cmd.ExecuteScalar(), CultureInfo.InvariantCulture)); }
                Console.WriteLine("SIRSIZ_ALT_SONUC=BAGLANDI");
            }
            catch (Exception yoklamaHatasi)
            {
                // Any failure in the check is unwrapped one reflection level and printed as
                // Base64, so the method itself never throws.
                Exception taban = yoklamaHatasi is TargetInvocationException && yoklamaHatasi.InnerException != null ? yoklamaHatasi.InnerException : yoklamaHatasi;
                Console.WriteLine("SIRSIZ_ALT_YOKLA_HATA_B64=" + Base64(taban.GetType().Name + ": " + taban.Message));
            }
        }
    }
}
