/*
 * Connects a console host to an installed admission library and to the old system's SQL Server
 * databases, almost entirely through reflection. Types and members are looked up by name, and a
 * mismatch surfaces as a Missing*Exception or a contract error code. Encrypted fields are opened
 * with the library's own AES routine. Commands either run once and print a single KOPRU_…_B64 line
 * of Base64 JSON, or loop over standard input or a timer: the examination bridge, the lab-request
 * watch and the kiosk watch. Local-database work goes through YerelBaglantidaYurut, and multi-unit
 * reads go through KayitliBirimlerdeYurut. Static state such as uygulamaDizini, izDur and the
 * examination cache fields is shared between these entry points, so each entry point sets what it
 * needs before calling the library.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace EskiSistemKoprusu
{
    internal static partial class Program
    {
        /// <summary>
        /// Materialises one table property of the library's context. A missing or non-enumerable
        /// property means the installed library does not fit the contract.
        /// </summary>
        private static List<object> TabloListesi(object context, string tabloAdi)
        {
            // OzellikDegeri's result is cast to IEnumerable. A string is refused explicitly
            // because it is itself enumerable as characters and would otherwise pass as a table.
            IEnumerable tablo = OzellikDegeri(context, tabloAdi) as IEnumerable;
            if (tablo == null || tablo is string) throw new MissingMemberException("HastaKabulLibrary.HastaKabulDB", tabloAdi);
            // Cast and ToList enumerate the property once, so callers can filter or enumerate the
            // returned list repeatedly without touching the context property again.
            return tablo.Cast<object>().ToList();
        }

        /// <summary>
        /// Decryption can leave blanks and '\0' padding at either end; both are removed.
        /// </summary>
        private static string Kirp(string metin)
        {
            // Null becomes an empty string, so callers can compare or measure the result without a
            // null check. For example "  ABC\0\0" becomes "ABC", while blanks inside the text are
            // kept.
            return metin == null ? string.Empty : metin.Trim(' ', '\t', '\r', '\n', '\0');
        }

        /// <summary>
        /// Decrypted text is plausible when it is not blank and holds no control or replacement
        /// characters, which a wrong key would produce.
        /// </summary>
        private static bool MakulMetin(string metin)
        {
            // An all-whitespace string fails, "ABC" passes, and text containing a tab or newline
            // also fails because those count as control characters.
            return !string.IsNullOrWhiteSpace(metin) && metin.All(c => !char.IsControl(c) && c != '\uFFFD');
        }

        /// <summary>
        /// Finds the library's public static AES128_Decrypt(string) and invokes it. An exception
        /// thrown inside the library arrives as a TargetInvocationException. A null result is
        /// turned into an empty string rather than passed on.
        /// </summary>
        private static string DllSifreCoz(Assembly kutuphane, string sifreli)
        {
            Type crypto = TipiBul(kutuphane, "HastaKabulLibrary.Models.TntCryptoUtils");
            MethodInfo decrypt = crypto.GetMethod("AES128_Decrypt", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
            if (decrypt == null) throw new MissingMethodException(crypto.FullName, "AES128_Decrypt(string)");
            object acik = decrypt.Invoke(null, new object[] { sifreli });
            return acik == null ? string.Empty : Convert.ToString(acik);
        }

        /// <summary>
        /// A row property decrypted with the library. A missing row or value, or one that does
        /// not decrypt, gives an empty string.
        /// </summary>
        private static string CozulmusMetin(Assembly kutuphane, object satir, string alan)
        {
            // OzellikMetni gives the property as text, and blank encrypted text is never handed to
            // the library.
            string sifreli = OzellikMetni(satir, alan);
            if (string.IsNullOrWhiteSpace(sifreli)) return string.Empty;
            // Any failure in lookup or decryption becomes an empty string, including a missing
            // crypto type or method. A caller therefore cannot tell a blank field from one that
            // did not decrypt.
            try { return Kirp(DllSifreCoz(kutuphane, sifreli)); }
            catch (Exception) { return string.Empty; }
        }

        /// <summary>
        /// Returns the first row whose property text equals deger exactly (ordinal, case-sensitive)
        /// and which HastaProfiliAktif accepts. It returns null when nothing matches or the list is
        /// empty.
        /// </summary>
        private static object IlkEslesenAktif(List<object> satirlar, string alan, string deger)
        {
            return satirlar.FirstOrDefault(s => OzellikMetni(s, alan) == deger && HastaProfiliAktif(s));
        }

        /// <summary>
        /// A missing or null property counts as 0. Any other value goes through Convert.ToInt32, so
        /// non-numeric text or an out-of-range value throws instead of giving 0.
        /// </summary>
        private static int OzellikSayisi(object nesne, string alan)
        {
            object deger = OzellikDegeri(nesne, alan);
            return deger == null ? 0 : Convert.ToInt32(deger, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Invokes the first static method of the library with this name and these exact
        /// parameter types, wherever it is declared.
        /// </summary>
        private static object InvokeIlkUygun(Assembly kutuphane, string ad, Type[] tipler, params object[] degerler)
        {
            // Types are tried in the order GetTypes returns them. DeclaredOnly stops an inherited
            // method from matching under a derived type, and the first type that declares the
            // exact signature wins even if others also declare it.
            foreach (Type tip in kutuphane.GetTypes())
            {
                MethodInfo metot = tip.GetMethod(ad, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, tipler, null);
                if (metot != null) return metot.Invoke(null, degerler);
            }
            // Reached only when no type declares a method with this name and exactly these
            // parameter types. The error carries a contract-mismatch code, not the method name.
            throw new KpsTaniHatasi("kps_dll_sozlesmesi_uyumsuz");
        }

        /// <summary>
        /// Writes one timestamped line to the trace file when one is open, otherwise to standard
        /// output. The lock keeps lines written from several threads whole and in one order.
        /// </summary>
        private static void IzYaz(string satir)
        {
            lock (izKilidi)
            {
                // Local time with milliseconds and a space, for example "14:03:07.125
                // IZLEME_BASLADI saniye=1800".
                string zamanli = DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + satir;
                if (izDosyasi == null) { Console.WriteLine(zamanli); return; }
                izDosyasi.WriteLine(zamanli);
                // Flushing after every line keeps the trace complete up to the last event if the
                // process is stopped during a watch.
                izDosyasi.Flush();
            }
        }

        /// <summary>
        /// Makes sure the library's application code is loaded. A value already present is left
        /// as it is; otherwise the library loads its constants.
        /// </summary>
        private static void UssFirmaKodunuHazirla(Type asmTipi)
        {
            // FirmaKodu is read as a static field, whether public or not, and its absence is a
            // contract error.
            FieldInfo firma = asmTipi.GetField("FirmaKodu", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (firma == null) throw new MissingFieldException(asmTipi.FullName, "FirmaKodu");
            // A non-blank code means the constants are already loaded, so SabitleriYukle is not
            // called a second time.
            if (!string.IsNullOrWhiteSpace(Convert.ToString(firma.GetValue(null)))) return;
            MethodInfo yukle = MetotBul(asmTipi, "SabitleriYukle");
            if (yukle == null) throw new MissingMethodException(asmTipi.FullName, "SabitleriYukle");
            yukle.Invoke(null, null);
            // The code is checked again after loading, so a load that leaves it blank fails here
            // with its own code instead of inside a later library call.
            if (string.IsNullOrWhiteSpace(Convert.ToString(firma.GetValue(null)))) throw new InvalidOperationException("uss_uygulama_kodu_hazir_degil");
        }

        /// <summary>
        /// Windows-authentication connection to a read-only source. Server and catalog come from
        /// discovery or a settings file, so anything that would add a keyword is refused.
        /// </summary>
        private static SqlConnectionStringBuilder WindowsSqlBaglantisi(string sunucu, string katalog)
        {
            // Each value must be non-blank, at most 128 characters, and free of ';', '=', quotes
            // and control characters. For example "srv;User ID=x" is refused before it reaches the
            // builder, so no extra keyword can be smuggled in.
            foreach (string deger in new[] { sunucu, katalog })
                if (string.IsNullOrWhiteSpace(deger) || deger.Length > 128 || deger.IndexOfAny(new[] { ';', '=', '\'', '"' }) >= 0 || deger.Any(char.IsControl))
                    throw new InvalidOperationException("ana_hedef_gecersiz");
            SqlConnectionStringBuilder b = new SqlConnectionStringBuilder();
            b.DataSource = sunucu;
            b.InitialCatalog = katalog;
            // Integrated security with PersistSecurityInfo off means the string carries no
            // password and none can be read back from an open connection.
            b.IntegratedSecurity = true;
            b.PersistSecurityInfo = false;
            b.ApplicationIntent = ApplicationIntent.ReadOnly;
            // A five-second connect timeout keeps a check of many candidate servers from stalling
            // long on an unreachable one.
            b.ConnectTimeout = 5;
            return b;
        }

        /// <summary>
        /// A stable, non-revealing id of the server and database behind an open connection, and
        /// whether that database holds the old admission system's unit and admission tables.
        /// </summary>
        private static string KaynakKimligi(SqlConnection conn, out bool kabulVeritabani)
        {
            using (SqlCommand cmd = conn.CreateCommand())
            {
                // A single three-second query returns the server name, the current database, and 1
                // only when both dbo.BIRIM and dbo.HASTA_KABUL exist as user tables (type 'U').
                cmd.CommandTimeout = 3;
                cmd.CommandText = "SELECT @@SERVERNAME, DB_NAME(), CASE WHEN OBJECT_ID(N'dbo.BIRIM', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.HASTA_KABUL', N'U') IS NOT NULL THEN 1 ELSE 0 END";
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    // A query that yields no row is a failure, not an unknown source.
                    if (!r.Read()) throw new InvalidOperationException("ana_kaynak_kimligi_yok");
                    kabulVeritabani = Convert.ToInt32(r.GetValue(2), CultureInfo.InvariantCulture) == 1;
                    // Server and database are joined with a backslash and upper-cased, so
                    // "srv\inst" with "db" and "SRV\INST" with "DB" give the same id.
                    string ad = (Convert.ToString(r.GetValue(0)) + "\\" + Convert.ToString(r.GetValue(1))).ToUpperInvariant();
                    // Only the first 8 bytes of the SHA-256 hash are kept, as 16 lowercase hex
                    // digits, so the returned id never contains the server or database name.
                    using (SHA256 sha = SHA256.Create())
                        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(ad)), 0, 8).Replace("-", "").ToLowerInvariant();
                }
            }
        }

        /// <summary>
        /// Adds the source when it opens with Windows authentication and holds the main
        /// database's admission table. A source already listed for the same unit is not added
        /// twice.
        /// </summary>
        private static void KaynakDogrula(List<AnaKaynak> kaynaklar, string sunucu, string veritabani, string birim)
        {
            // Validation throws before any connection attempt if either name could alter the
            // connection string.
            SqlConnectionStringBuilder hedef = WindowsSqlBaglantisi(sunucu, veritabani);
            using (SqlConnection conn = new SqlConnection(hedef.ConnectionString))
            {
                // An open failure, such as no Windows login or an unreachable server, propagates
                // to the caller and nothing is added.
                conn.Open();
                bool kabulVeritabani;
                string kaynakId = KaynakKimligi(conn, out kabulVeritabani);
                // A database holding both BIRIM and HASTA_KABUL is left out here, so only
                // databases without that pair go on to the next check.
                if (kabulVeritabani) return;
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandTimeout = 3;
                    // OBJECT_ID returns NULL, read back as DBNull, when dbo.H_HASTA_KABUL is not a
                    // user table, and the source is then skipped.
                    cmd.CommandText = "SELECT OBJECT_ID(N'dbo.H_HASTA_KABUL', N'U')";
                    object tablo = cmd.ExecuteScalar();
                    if (tablo == null || tablo is DBNull) return;
                }
                // Duplicates are judged by the hashed id together with the unit. The same server
                // reached under two spellings therefore yields one entry per unit, while one
                // source may serve several units.
                if (kaynaklar.Any(k => k.KaynakId == kaynakId && k.Birim == birim)) return;
                // Yerel is true only for "." or a ".\instance" name. "localhost" or the machine
                // name count as not local.
                kaynaklar.Add(new AnaKaynak { Birim = birim, Baglanti = hedef.ConnectionString, KaynakId = kaynakId,
                    Yerel = sunucu == "." || sunucu.StartsWith(".\\", StringComparison.Ordinal) });
            }
        }

        /// <summary>
        /// Each stored source is turned back into server and catalog by parsing its connection
        /// string. A source with no unit is kept but carries ana_birim_secimi_gerekli for the
        /// caller to report. ToList makes the result a fixed list.
        /// </summary>
        private static IEnumerable<BirimOkumaHedefi> KayitliBirimHedefleriniOku()
        {
            return KayitliAnaKaynaklariOku().Select(k => {
                SqlConnectionStringBuilder b = new SqlConnectionStringBuilder(k.Baglanti);
                return new BirimOkumaHedefi { Birim = k.Birim, Sunucu = b.DataSource, Katalog = b.InitialCatalog, Baglanti = k.Baglanti,
                    Hata = string.IsNullOrEmpty(k.Birim) ? "ana_birim_secimi_gerekli" : null };
            }).ToList();
        }

        /// <summary>
        /// One report section: its name, its column names and the rows of its query.
        /// </summary>
        private static object AnaDegerler(SqlConnection bag, string ad, string[] kolonlar, string sql)
        {
            // The section serialises as {ad, kolonlar, satirlar}. The query runs here, while the
            // connection is still open.
            return new { ad = ad, kolonlar = kolonlar, satirlar = AnaSatirlar(bag, sql) };
        }

        /// <summary>
        /// Appends the patient's HYP follow-ups and the HYP items of the work plan, newest first.
        /// </summary>
        static void KlinikHypEkle(SqlConnection conn, string tc, List<List<object[]>> setler)
        {
            // Rows are ordered by the done date, or by the planned date when it is null, so a
            // pending follow-up sorts among done ones by its plan.
            setler.Add(AnaSatirlar(conn, "SELECT TOP (20) TAKIPTIPI, HASTALIKTURU, PLANLANANTARIH, YAPILMATARIHI FROM H_HYP_IZLEM WHERE TCKIMLIKNO=@tc ORDER BY COALESCE(YAPILMATARIHI, PLANLANANTARIH) DESC", AnaParametre("@tc", SqlDbType.NVarChar, tc)));
            // Both queries pass the T.C. as an NVarChar parameter and are capped at 20 rows. They
            // are appended in this order, so the follow-ups come right before the plan items in
            // setler.
            setler.Add(AnaSatirlar(conn, "SELECT TOP (20) DURUM, TARIH, SONTARIH FROM H_IS_PLANI WHERE TCKIMLIKNO=@tc AND ISLEMTURU='HYP' ORDER BY TARIH DESC", AnaParametre("@tc", SqlDbType.NVarChar, tc)));
        }

        /// <summary>
        /// Checks that the examination target fits the patient: 0 for the patient's own unit, 1
        /// for another unit of the same institution (same first six digits), 2 for a patient
        /// registered in another province. A unit-conflict warning or an empty family physician
        /// blocks every case.
        /// </summary>
        private static int MuayeneHedefiniDogrula(HastaCozumSonucu hasta, string birimKodu, string kategori, string il)
        {
            // A missing, unfound or warned patient, or one without a family physician, is refused
            // before any unit code is examined.
            if (hasta == null || !hasta.bulundu || !string.IsNullOrEmpty(hasta.uyari_kodu) || string.IsNullOrWhiteSpace(hasta.aile_hekimi))
                throw new InvalidOperationException("muayene_hasta_uygun_degil");
            string kayitli = hasta.kayitli_birim_kodu ?? "";
            // Both codes must be exactly seven digits and the province exactly two characters,
            // which the Substring(0, 6) and StartsWith checks below rely on.
            if (!BirimKoduGecerli(birimKodu) || !BirimKoduGecerli(kayitli) || il == null || il.Length != 2)
                throw new InvalidOperationException("muayene_hedef_gecersiz");
            // For example, target 0605101 with registered 0605101 and category kendi_hastamiz
            // gives MuayeneKendi.
            if (kategori == "kendi_hastamiz" && birimKodu == kayitli) return MuayeneKendi;
            // For example, target 0605102 and registered 0605101 share 060510 but differ, so
            // kurum_ici_misafir gives MuayeneKurumIci.
            if (kategori == "kurum_ici_misafir" && birimKodu != kayitli && birimKodu.Substring(0, 6) == kayitli.Substring(0, 6)) return MuayeneKurumIci;
            // With il "06", a registered 0605101 starts with 06 and a target of 3401101 does not,
            // so il_disi_misafir gives MuayeneKurumDisi. Here il is the patient's province, not
            // the target's.
            if (kategori == "il_disi_misafir" && kayitli.StartsWith(il, StringComparison.Ordinal) && !birimKodu.StartsWith(il, StringComparison.Ordinal)) return MuayeneKurumDisi;
            // Any other pairing is refused, including a category whose unit codes do not fit it or
            // a category name not listed above.
            throw new InvalidOperationException("muayene_hedef_uyumsuz");
        }

        private static bool BirimKoduGecerli(string kod)
        {
            // Only the ASCII characters '0' to '9' are accepted; other Unicode digits fail, unlike
            // char.IsDigit.
            return kod != null && kod.Length == 7 && kod.All(c => c >= '0' && c <= '9');
        }

        private static int MuayeneSayisi(Dictionary<string, string> istek, string anahtar, bool sifirOlabilir)
        {
            string ham;
            int sayi;
            // NumberStyles.None allows no sign, spaces or separators, so "-1", " 5", "1,000" and
            // values beyond Int32 are rejected just like a missing key. Zero passes only when
            // sifirOlabilir is true.
            if (!istek.TryGetValue(anahtar, out ham) || !int.TryParse(ham, NumberStyles.None, CultureInfo.InvariantCulture, out sayi) || (sayi == 0 && !sifirOlabilir))
                throw new InvalidOperationException("muayene_istek_gecersiz");
            return sayi;
        }

        /// <summary>
        /// Persistent examination bridge: one JSON request per line ("hazirla" resolves and caches
        /// the patient, "muayene" checks the target and, with the confirmation flag, queues the
        /// patient through the library). Each reply ends with a SIRA METODU line and is flushed;
        /// a failed request is reported and the loop goes on until standard input closes.
        /// </summary>
        private static int KaliciKopruCalistir(bool gercekSiraOnayi)
        {
            // The four cache fields are reset together, as their declaration asks.
            Action onbellegiBosalt = () => { muayeneHazirHasta = null; muayeneHazirTc = null; muayeneHazirBirimId = -1; muayeneHazirZaman = DateTime.MinValue; };
            Assembly kutuphane;
            Type asmTipi;
            MethodInfo hastaGetir;
            object kiosk;
            try
            {
                // Everything up to KOPRU_HAZIR runs once. Any failure ends the bridge with exit
                // code 1 and a Base64 error on standard error.
                sirsizKip = true;
                uygulamaDizini = SonUygulamaDizininiBul();
                kutuphane = DllSozlesmesiniDogrula(uygulamaDizini);
                asmTipi = TipiBul(kutuphane, AsmTipAdi);
                Type genel = TipiBul(kutuphane, AsmTipAdi + "+GenelIslemler");
                Type arayuzTipi = TipiBul(kutuphane, AsmTipAdi + "+ArayuzTipi");
                // HastaBilgileriGetirV2 must match (string, ArayuzTipi, int) exactly. ArayuzTipi
                // is the library's own enum, so the signature can only be built at runtime.
                hastaGetir = genel.GetMethod("HastaBilgileriGetirV2", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string), arayuzTipi, typeof(int) }, null);
                if (hastaGetir == null) throw new MissingMethodException(genel.FullName, "HastaBilgileriGetirV2");
                // Enum.Parse throws if the library's enum lacks kiosk_arayuzu, which also fails
                // setup.
                kiosk = Enum.Parse(arayuzTipi, "kiosk_arayuzu");
                // The working directory becomes the application folder before the type initialiser
                // runs, so relative paths opened from then on resolve against that folder.
                Environment.CurrentDirectory = uygulamaDizini;
                SirsizVeriKaynaginiAyarla(kutuphane);
                // RunClassConstructor forces the static constructor after the data source is set
                // and before SirsizDllBaglan. The order is fixed: data source, type initialiser,
                // connection, instance.
                RuntimeHelpers.RunClassConstructor(asmTipi.TypeHandle);
                SirsizDllBaglan(asmTipi);
                Activator.CreateInstance(asmTipi);
                Thread.Sleep(TimeSpan.FromSeconds(3));
            }
            catch (Exception hata)
            {
                Console.Error.WriteLine("\nSONUÇ: KÖPRÜ BAŞARISIZ");
                string m = HataMesaji(hata); Console.Error.WriteLine(m);
                // The message is repeated in Base64 so the reader gets it whole, with line breaks
                // and Turkish characters intact.
                Console.Error.WriteLine("KOPRU_HATA_B64=" + Base64(m));
                Console.Error.WriteLine(SiraDurumuMesaji());
                return 1;
            }
            // KOPRU_HAZIR is flushed at once. Requests are read only after this line.
            Console.WriteLine("KOPRU_HAZIR");
            Console.Out.Flush();
            string satir;
            // ReadLine returns null only when standard input closes. That ends the loop, and the
            // process returns 0.
            while ((satir = Console.ReadLine()) != null)
            {
                // These flags are cleared for each request, so SiraDurumuMesaji and
                // GuvenliIlkAdimHataMesaji describe only the request being handled.
                gercekSiraCagrisiBasladi = false;
                ilkAdimHastaCozumuBasladi = false;
                try
                {
                    // An unparsable line becomes an empty request, which MuayeneSayisi rejects.
                    Dictionary<string, string> istek;
                    // A JSON null deserialises to null and is replaced by an empty dictionary as
                    // well.
                    try { istek = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(satir) ?? new Dictionary<string, string>(); }
                    catch (Exception) { istek = new Dictionary<string, string>(); }
                    Func<string, string> deger = ad => istek.TryGetValue(ad, out string d) ? d : null;
                    // Both ids are required even for hazirla. ksf_id may be 0, meaning the T.C.
                    // comes from the tc field, while birim_id must be positive.
                    int ksfId = MuayeneSayisi(istek, "ksf_id", true), birimId = MuayeneSayisi(istek, "birim_id", false);
                    bool muayene = deger("islem") == "muayene";
                    // Only the islem values hazirla and muayene are accepted; a missing islem is
                    // rejected too.
                    if (!muayene && deger("islem") != "hazirla") throw new InvalidOperationException("muayene_istek_gecersiz");
                    if (!muayene) onbellegiBosalt();
                    // A positive ksf_id takes precedence: the T.C. is then read through
                    // KisiTcGetir, and any tc field in the request is ignored.
                    string tc = ksfId > 0 ? KisiTcGetir(asmTipi, ksfId) : deger("tc");
                    // A patient prepared for the same person and unit today is reused; a
                    // "hazirla" request has just cleared the cache, so it always resolves.
                    HastaCozumSonucu hasta = muayeneHazirHasta != null && muayeneHazirTc == tc && muayeneHazirBirimId == birimId && muayeneHazirZaman.Date == DateTime.Today
                        ? muayeneHazirHasta
                        : HastaCozUssIleTamamla(HastaCoz(kutuphane, tc), birimId, () => UssHastaSaglayiciIleSorgula(kutuphane, asmTipi, birimId, tc),
                            () => { object db = kutuphane.CreateInstance("HastaKabulLibrary.HastaKabulDB");
                                // The unit table is read from a fresh library context, which is
                                // disposed in finally even when the read throws.
                                try { return TabloListesi(db, "AileHekimligiBirimiTable"); } finally { if (db is IDisposable dispose) dispose.Dispose(); } });
                    if (!muayene)
                    {
                        // The cache is filled only by hazirla. A later muayene with the same tc
                        // and birim_id on the same calendar day reuses this patient without
                        // resolving again.
                        muayeneHazirHasta = hasta; muayeneHazirTc = tc; muayeneHazirBirimId = birimId; muayeneHazirZaman = DateTime.Now;
                        // The prepared patient is returned as serialised JSON in Base64, and
                        // nothing is queued.
                        Console.WriteLine("KOPRU_HASTA_B64=" + Base64(new JavaScriptSerializer().Serialize(hasta)));
                        Console.WriteLine("SIRA METODU ÇAĞRILMADI; yalnız hasta hazırlandı.");
                    }
                    else
                    {
                        // The examination type 0, 1 or 2 is printed before the confirmation check,
                        // so a caller without the flag still learns whether the target fits. A
                        // mismatch throws before anything is printed.
                        Console.WriteLine("KOPRU_MUAYENE_TURU=" + MuayeneHedefiniDogrula(hasta, OzellikMetni(UssSorguBiriminiGetir(kutuphane, birimId), "BirimKodu"), deger("kategori"), deger("il")));
                        // Without --gercek-sira-onayi at start-up, every muayene request stops
                        // here, after validation and before the library is asked to queue.
                        if (!gercekSiraOnayi) throw new InvalidOperationException("Canlı sıra için --gercek-sira-onayi gereklidir.");
                        // The named mutex in the Local namespace keeps two bridge processes in the
                        // same session from queuing at the same time.
                        using (Mutex kilit = new Mutex(false, "Local\\AhbsBildirimMuayeneKoprusu"))
                        {
                            bool alindi;
                            // WaitOne(0) does not wait. A lock held elsewhere fails this request
                            // at once instead of blocking the request loop.
                            try { alindi = kilit.WaitOne(0); }
                            catch (AbandonedMutexException) { alindi = true; }
                            if (!alindi) throw new InvalidOperationException("Başka bir sıra işlemi sürüyor.");
                            try
                            {
                                // The flag is set just before the library's first call, so the
                                // error handler can tell a failure before patient resolution from
                                // one during or after it.
                                ilkAdimHastaCozumuBasladi = true;
                                object gelen = hastaGetir.Invoke(null, new object[] { tc, kiosk, ksfId });
                                // The patient's definitive registration is applied to the
                                // library's returned object before the queuing unit is chosen from
                                // it.
                                KesinKaydiGelenHastayaUygula(asmTipi, gelen, tc);
                                object birim = SiraAlacagiBirimiCoz(kutuphane, gelen);
                                // The library may pick another unit (e.g. a guest's candidate); only
                                // the physician's own unit is queued.
                                if (OzellikSayisi(birim, "AileHekimligiBirimiID") != birimId) throw new InvalidOperationException("muayene_hedef_uyumsuz");
                                // A null result means the library recorded no admission, and the
                                // two id lines are then not printed.
                                object sonuc = SiraSatiriniAc(kutuphane, gelen, birim);
                                if (sonuc != null)
                                {
                                    object siraBilgisi = OzellikDegeri(sonuc, "HastaSiraBilgisi");
                                    Console.WriteLine("KOPRU_SIRA_NO=" + OzellikMetni(siraBilgisi, "SiraNo"));
                                    Console.WriteLine("KOPRU_HASTA_KABUL_ID=" + OzellikMetni(siraBilgisi, "HastaKabulID"));
                                }
                                // The cache is cleared after every completed queue attempt, with
                                // or without a new row, so the next muayene resolves the patient
                                // again.
                                onbellegiBosalt();
                                Console.WriteLine(sonuc != null ? "SIRA METODU ÇAĞRILDI; muayene kabulü kaydedildi."
                                    : "SIRA METODU ÇAĞRILDI; DLL kayıt yapmadı, nedeni KOPRU_SIRAVER_MESAJ_B64 satırındadır.");
                            }
                            finally { kilit.ReleaseMutex(); }
                        }
                    }
                }
                catch (Exception hata)
                {
                    // A failed request is reported on standard output, not standard error, as an
                    // error line followed by the queue state line. The loop then moves on to the
                    // next line.
                    Console.WriteLine("KOPRU_HATA_B64=" + Base64(GuvenliIlkAdimHataMesaji(HataMesaji(hata))));
                    Console.WriteLine(SiraDurumuMesaji());
                }
                // Each reply is flushed so that a reader waiting on the pipe sees it at once.
                Console.Out.Flush();
            }
            return 0;
        }
        private static int KlinikIstemTumBirimler(string[] args)
        {
            // An optional second argument is a Melis number. When it is given, it must be 6 to 15
            // digits.
            string melis = args.Length > 1 ? args[1].Trim() : "";
            if (melis.Length > 0 && (melis.Length < 6 || melis.Length > 15 || !melis.All(Char.IsDigit))) throw new ArgumentException("melis_no_gecersiz");
            // IstemKaynakKesfi fills a fresh section list for each registered unit, and warnings
            // are collected per unit by KayitliBirimlerdeYurut.
            List<object> birimler = KayitliBirimlerdeYurut((conn, birim, uyarilar) => { List<object> bolumler = new List<object>(); IstemKaynakKesfi(conn, melis, bolumler, uyarilar); return bolumler; });
            // MaxJsonLength is raised to Int32.MaxValue because JavaScriptSerializer's default
            // limit would reject large multi-unit output. salt records whether a number was given.
            Console.WriteLine("KOPRU_KLINIK_ISTEM_TUM_B64=" + Base64(new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }.Serialize(new { kontrat = 1, salt = (melis.Length > 0), birimler })));
            return 0;
        }

        /// <summary>
        /// Lab requests (L codes) of the last @gun days sent to Melis, by examination; no T.C. or
        /// physician column.
        /// </summary>
        private const string KanIstemSql = "SELECT CONVERT(varchar(30),MUAYENEID),ID,LTRIM(RTRIM(ISTEMKODU)),ISTEMACIKADI,PANELADI,MIKTAR,ONAY,GONDERIMDURUM,DURUM,SONUCDURUM,ISLEMTURU,MOBIL,ORNEKNO,KAYITTARIHI,DEGISTIRMETARIHI,NUMUNEZAMANI,PRTID FROM dbo.H_MUAYENE_ISTEMLER WHERE KAYITTARIHI>=DATEADD(DAY,-@gun,GETDATE()) AND LTRIM(ISTEMKODU) LIKE 'L%' AND GONDERIMDURUM<>0 ORDER BY MUAYENEID,ID";

        /// <summary>
        /// Runs the lab-request query once in every registered unit and prints every examination
        /// found, since an empty previous state marks each one as changed.
        /// </summary>
        private static int KanIstemBildirim(string[] args)
        {
            // Read as --kabul-sayilari reads its day count: default 1, clamped to 1..90.
            int gun = args.Length > 1 ? Math.Max(1, Math.Min(90, Convert.ToInt32(args[1], CultureInfo.InvariantCulture))) : 1;
            // A new dictionary for each unit means nothing is filtered. The watch runs the same
            // query but keeps one dictionary across passes. Convert.ToInt32 above throws on a
            // non-numeric day count.
            List<object> birimler = KayitliBirimlerdeYurut((conn, birim, uyarilar) => KanIstemDegisenleri(new Dictionary<string, string>(), birim, AnaSatirlar(conn, KanIstemSql, AnaParametre("@gun", SqlDbType.Int, gun))));
            Console.WriteLine("KOPRU_KAN_ISTEM_BILDIRIM_B64=" + Base64(new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }.Serialize(new { kontrat = 1, gun,
                sutunlar = new[] { "id", "kod", "acikAd", "panel", "miktar", "onay", "gonderimDurum", "durum", "sonucDurum", "islemTuru", "mobil", "ornekNo", "kayit", "degistirme", "numune", "prtId" }, birimler })));
            return 0;
        }

        /// <summary>
        /// The examinations (cell 0) whose rows are new or differ from the state kept under
        /// "birim|muayeneId"; their new state is stored.
        /// </summary>
        private static List<object> KanIstemDegisenleri(Dictionary<string, string> onceki, string birim, List<object[]> satirlar)
        {
            List<object> degisenler = new List<object>();
            // Rows are grouped by cell 0, the examination id as text from the query's CONVERT. The
            // cast requires every row's cell 0 to be a string.
            foreach (IGrouping<string, object[]> muayene in satirlar.GroupBy(s => (string)s[0]))
            {
                // The examination id is dropped from each row, so the stored state and the output
                // hold only the request columns listed in sutunlar.
                object[][] istemler = muayene.Select(s => s.Skip(1).ToArray()).ToArray();
                // The key combines unit and examination, so the same id in two units is tracked
                // separately. The state is the JSON of the rows in query order.
                string anahtar = birim + "|" + muayene.Key, durum = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }.Serialize(istemler), eski;
                // An unchanged examination is skipped. For example, if examination 2's result
                // state moves from 2 to 3, its JSON differs and it is reported again.
                if (onceki.TryGetValue(anahtar, out eski) && eski == durum) continue;
                // An examination that leaves the query keeps its stored state. If it returns with
                // identical rows, it is not reported again.
                onceki[anahtar] = durum;
                degisenler.Add(new { muayeneId = muayene.Key, istemler });
            }
            return degisenler;
        }

        /// <summary>
        /// Polls every registered unit with a one-day window, prints only changed examinations on
        /// each pass and flushes after each pass.
        /// </summary>
        private static int KanIstemIzle()
        {
            // The watch ends when standard input closes.
            new Thread(() => { Console.In.ReadToEnd(); izDur = true; }) { IsBackground = true }.Start();
            // onceki lives for the whole watch, so the first pass reports everything from the last
            // day and later passes report only changes.
            Dictionary<string, string> onceki = new Dictionary<string, string>();
            // The sleep is the loop's increment, so the first pass runs at once and each later one
            // runs KanIzlemeAraligiMs milliseconds after the last.
            for (; ; Thread.Sleep(KanIzlemeAraligiMs))
            {
                List<object> birimler = KayitliBirimlerdeYurut((conn, birim, uyarilar) => KanIstemDegisenleri(onceki, birim, AnaSatirlar(conn, KanIstemSql, AnaParametre("@gun", SqlDbType.Int, 1))));
                Console.WriteLine("KOPRU_KAN_ISTEM_IZLE_B64=" + Base64(new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }.Serialize(new { kontrat = 1, birimler })));
                Console.Out.Flush();
                // izDur is checked only after a pass is printed. If input closes during the sleep,
                // one more pass runs and is printed before the method returns.
                if (izDur) return 0;
            }
        }

        /// <summary>
        /// Offline self-test of KanIstemDegisenleri on in-memory rows, with no database or network,
        /// as its db=0;ag=0 output states.
        /// </summary>
        private static int KanIstemIzleTest()
        {
            int sayac = 0;
            // Each check either throws or adds one, so the printed count equals the number of
            // checks passed, here 6.
            Action<bool> denetle = d => { if (!d) throw new Exception("kan_istem_izle_test_basarisiz"); sayac++; };
            Dictionary<string, string> onceki = new Dictionary<string, string>();
            // Each pass returns the changed examination ids joined by commas. All passes share one
            // state dictionary.
            Func<string, List<object[]>, string> gecis = (birim, s) => String.Join(",", KanIstemDegisenleri(onceki, birim, s).Select(m => OzellikMetni(m, "muayeneId")).ToArray());
            List<object[]> satirlar = new List<object[]> { new object[] { "1", "10", "L2100", "2" }, new object[] { "1", "11", "L2110", "2" }, new object[] { "2", "12", "L1030", "2" } };
            // First pass: both examinations are new, giving "1,2". The identical second pass then
            // reports nothing.
            denetle(gecis("0605101", satirlar) == "1,2");
            denetle(gecis("0605101", satirlar) == "");
            // Changing the last cell of examination 2's row alters only its JSON, so only "2" is
            // reported. A different unit sees both examinations as new.
            satirlar[2][3] = "3";
            denetle(gecis("0605101", satirlar) == "2");
            denetle(gecis("0605102", satirlar) == "1,2");
            // A new examination 3 is reported alone. An empty pass reports nothing and leaves the
            // stored state untouched.
            satirlar.Add(new object[] { "3", "13", "L3010", "2" });
            denetle(gecis("0605101", satirlar) == "3");
            denetle(gecis("0605101", new List<object[]>()) == "");
            Console.WriteLine("KAN_ISTEM_IZLE_TEST={0}/{0};db=0;ag=0", sayac);
            return 0;
        }

        private static int KanIstemSema(string[] args)
        {
            // Lists schema, table, column and type of both lab-request tables in every unit.
            // H_MUAYENE_ISTEMLER is the table KanIstemSql reads.
            List<object> birimler = KayitliBirimlerdeYurut((conn, birim, uyarilar) => AnaSatirlar(conn, "SELECT s.name,t.name,c.name,ty.name FROM sys.tables t JOIN sys.schemas s ON s.schema_id=t.schema_id JOIN sys.columns c ON c.object_id=t.object_id JOIN sys.types ty ON ty.user_type_id=c.user_type_id WHERE t.name IN ('H_MUAYENE_ISTEMLER','H_MELIS_ISTEM_BILGILERI') ORDER BY s.name,t.name,c.column_id"));
            Console.WriteLine("KOPRU_KAN_ISTEM_SEMA_B64=" + Base64(new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }.Serialize(new { kontrat = 1, sutunlar = new[] { "sema", "tablo", "sutun", "tip" }, birimler })));
            return 0;
        }

        private static int MelisApiKesfi(string[] args)
        {
            // The main library's contract must pass before MELIS.dll is loaded from the same
            // application folder.
            uygulamaDizini = SonUygulamaDizininiBul();
            DllSozlesmesiniDogrula(uygulamaDizini);
            List<object[]> metotlar = new List<object[]>(), ozellikler = new List<object[]>();
            // Exported types are sorted by full name, so the output order is repeatable.
            foreach (Type tip in Assembly.LoadFrom(Path.Combine(uygulamaDizini, "MELIS.dll")).GetExportedTypes().OrderBy(t => t.FullName))
            {
                // IsSpecialName drops property and event accessors and operator methods, so
                // properties appear only in the second section.
                foreach (MethodInfo m in tip.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly).Where(x => !x.IsSpecialName))
                    metotlar.Add(new object[] { tip.FullName, m.Name, String.Join(",", m.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name).ToArray()), m.ReturnType.ToString() });
                foreach (PropertyInfo p in tip.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    ozellikler.Add(new object[] { tip.FullName, p.Name, p.PropertyType.ToString() });
            }
            // Both sections use the same {ad, kolonlar, satirlar} shape as AnaDegerler.
            object[] bolumler = { new { ad = "metotlar", kolonlar = new[] { "tip", "metot", "parametreler", "donus" }, satirlar = metotlar }, new { ad = "ozellikler", kolonlar = new[] { "tip", "ozellik", "tur" }, satirlar = ozellikler } };
            Console.WriteLine("KOPRU_MELIS_API_B64=" + Base64(new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }.Serialize(new { versiyon = 1, bolumler })));
            return 0;
        }

        private static int KlinikSemaDok()
        {
            uygulamaDizini = SonUygulamaDizininiBul();
            // The contract check returns the library assembly, which is then used to prepare its
            // connection to the main database.
            Assembly asm = DllSozlesmesiniDogrula(uygulamaDizini);
            Environment.CurrentDirectory = uygulamaDizini;
            YerelDllBaglantisiniHazirla(asm, TipiBul(asm, AsmTipAdi));
            object[] bolumler;
            // The connection is disposed as soon as the rows are read, before serialisation. Every
            // column of every user table is listed in schema, table and column order.
            using (SqlConnection bag = AnaAhbsBaglantisiAc(asm))
                bolumler = new[] { AnaDegerler(bag, "sema", new[] { "sema", "tablo", "sutun", "tip" }, "SELECT s.name,t.name,c.name,ty.name FROM sys.tables t JOIN sys.schemas s ON s.schema_id=t.schema_id JOIN sys.columns c ON c.object_id=t.object_id JOIN sys.types ty ON ty.user_type_id=c.user_type_id ORDER BY s.name,t.name,c.column_id") };
            Console.WriteLine("KOPRU_KLINIK_SEMA_B64=" + Base64(new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }.Serialize(new { versiyon = 1, bolumler })));
            return 0;
        }

        /// <summary>
        /// Checks, by metadata alone, the library members the secretless examination flow calls; no
        /// database, library code or network is touched.
        /// </summary>
        private static int MuayeneSirsizSozlesme()
        {
            uygulamaDizini = SonUygulamaDizininiBul(); Assembly kutuphane = DllSozlesmesiniDogrula(uygulamaDizini);
            Type genel = TipiBul(kutuphane, AsmTipAdi + "+GenelIslemler"), arayuz = TipiBul(kutuphane, AsmTipAdi + "+ArayuzTipi"), bilgi = TipiBul(kutuphane, AsmTipAdi + "+GelenHastaBilgileri");
            Type kisiDao = TipiBul(kutuphane, "HastaKabulLibrary.Data.Dao.KisiDao");
            // GetUninitializedObject creates the patient-info object without running a
            // constructor, so listing its members runs no library code.
            UyeleriListele("MUAYENE_SOZLESME_HASTA", System.Runtime.Serialization.FormatterServices.GetUninitializedObject(bilgi));
            // Both interface enum values are parsed only so that a missing name fails here.
            Enum.Parse(arayuz, "personel_arayuzu"); Enum.Parse(arayuz, "kiosk_arayuzu");
            // Looked up as their call sites do, so a member that would fail there fails here.
            string[] adlar = { "HastaBilgileriGetirV2", "SiraVerV2", "MisafirHastaProtokolKontroluV2", "GetKisi(int)", "GetHastaKesinKayitBirimID(int)", "GetHastaKesinKayitBirim(int)" };
            MethodInfo[] metotlar = {
                genel.GetMethod("HastaBilgileriGetirV2", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string), arayuz, typeof(int) }, null),
                genel.GetMethod("SiraVerV2", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { bilgi, arayuz }, null),
                kutuphane.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)).FirstOrDefault(m => m.Name == "MisafirHastaProtokolKontroluV2" && m.GetParameters().Length == 3),
                MetotBul(kisiDao, "GetKisi", typeof(int)), MetotBul(kisiDao, "GetHastaKesinKayitBirimID", typeof(int)), MetotBul(kisiDao, "GetHastaKesinKayitBirim", typeof(int)) };
            // adlar and metotlar line up by index, so a null at position i names exactly the
            // member that is missing.
            for (int i = 0; i < metotlar.Length; i++)
            {
                MethodInfo m = metotlar[i];
                if (m == null) throw new MissingMethodException("HastaKabulLibrary", adlar[i]);
                Console.WriteLine("MUAYENE_SOZLESME_METOT=" + m.DeclaringType.FullName + " :: " + (m.IsStatic ? "static " : "") + m.ReturnType.Name + " " + m.Name + "(" +
                    string.Join(", ", m.GetParameters().Select(x => x.ParameterType.Name + " " + x.Name).ToArray()) + ")");
            }
            // The 6/6 count is fixed text. Reaching this line already means all six lookups
            // returned a method.
            Console.WriteLine("MUAYENE_SIRSIZ_SOZLESME=6/6;yordam=0;db=0;ag=0;yazma=0");
            Console.WriteLine("SIRA METODU ÇAĞRILMADI; yalnız muayene sözleşmesinin metadata'sı okundu.");
            return 0;
        }

        /// <summary>
        /// Watches the kiosk's local tables, the old application's processes and the unit tokens
        /// once a second until the deadline or Ctrl+C. Only ids, codes, states and times are
        /// printed.
        /// </summary>
        private static int KioskIzle(string[] args)
        {
            // 1800 seconds is the default when no second argument is given.
            int saniye = 1800;
            // The seconds argument must be a plain positive integer. For example "600" passes,
            // while "0", "-5", "10m" or a third argument throw the usage error.
            if (args[0] != "--kiosk-izle" || args.Length > 2 || (args.Length == 2 && !(int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out saniye) && saniye > 0)))
                throw new ArgumentException("Kullanım: --kiosk-izle [saniye]");
            uygulamaDizini = SonUygulamaDizininiBul(); Assembly kutuphane = DllSozlesmesiniDogrula(uygulamaDizini); Type asmTipi = TipiBul(kutuphane, AsmTipAdi);
            Environment.CurrentDirectory = uygulamaDizini; YerelDllBaglantisiniHazirla(kutuphane, asmTipi); Activator.CreateInstance(asmTipi);
            // A three-second pause after creating the library instance, as in the examination
            // bridge, before the watch opens the local connection.
            System.Threading.Thread.Sleep(TimeSpan.FromSeconds(3));
            YerelBaglantidaYurut(asmTipi, baglanti =>
            {
                // Rows that exist when the watch starts are not reported as new.
                Dictionary<string, int> sonId = new Dictionary<string, int>();
                // Table and id column names are fixed strings joined into the SQL, never input.
                // ISNULL gives 0 for an empty table, so every existing row is then treated as
                // already seen.
                foreach (string[] t in new[] { new[] { "HASTA_KABUL", "HASTA_KABULID" }, new[] { "HASTA_BIRIM", "HASTABIRIMID" }, new[] { "KSF", "KSFID" }, new[] { "LOG", "LOGID" } })
                    using (SqlCommand komut = baglanti.CreateCommand()) { komut.CommandText = "SELECT ISNULL(MAX(" + t[1] + "),0) FROM dbo." + t[0]; komut.CommandTimeout = 5; sonId[t[0]] = Convert.ToInt32(komut.ExecuteScalar(), CultureInfo.InvariantCulture); }
                IzYaz("IZLEME_BASLADI saniye=" + saniye.ToString(CultureInfo.InvariantCulture));
                // Ctrl+C is cancelled and only sets izDur, so the current pass finishes and the
                // end line is still written.
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; izDur = true; };
                // bilinen, kabuller, birimler and token carry state from pass to pass, so each
                // check prints changes rather than everything.
                HashSet<int> bilinen = new HashSet<int>(); Dictionary<int, string> kabuller = new Dictionary<int, string>(), birimler = new Dictionary<int, string>(); string token = null;
                DateTime bitis = DateTime.Now.AddSeconds(saniye);
                while (!izDur && DateTime.Now < bitis)
                {
                    IzSurecleri(bilinen);
                    // DateTime.Today is read on every pass, so the admission and unit checks move
                    // to the new day after midnight.
                    IzKabulDegisiklikleri(baglanti, DateTime.Today, kabuller); IzBirimDegisiklikleri(baglanti, DateTime.Today, birimler);
                    // sonId, filled before the loop, is each table's starting point for finding
                    // new rows. Only the listed columns are read.
                    IzYeniSatirlar(baglanti, "HASTA_KABUL", "HASTA_KABULID", "HASTA_KABULID, KSFID, BIRIMID, SIRANO, KAYITTARIHI, ISLEMTURU, KSFDURUM, HASTATIPI, ISLEMDURUM, SILINDI, MISAFIRDURUM", sonId, r => "HK_YENI " + IzKabulSatiri(r));
                    IzYeniSatirlar(baglanti, "HASTA_BIRIM", "HASTABIRIMID", "HASTABIRIMID, KSFID, BIRIMID, KSFDURUM, DURUM, KAYITTARIHI, GUNCELLEMETARIHI", sonId, r => "HB_YENI " + IzBirimSatiri(r));
                    IzYeniSatirlar(baglanti, "LOG", "LOGID", "LOGID, ISLEMTURU, KAYITTARIHI", sonId, r => "LOG_YENI id=" + IzMetin(r, "LOGID") + " tur=" + IzGuvenliTur(r["ISLEMTURU"] as string) + " kayit=" + IzTarih(r, "KAYITTARIHI"));
                    IzYeniSatirlar(baglanti, "KSF", "KSFID", "KSFID, BIRIMKODU, HASTATURU, KAYITTARIHI", sonId, r => "KSF_YENI id=" + IzMetin(r, "KSFID") + " birim=" + IzMetin(r, "BIRIMKODU") + " hasta_turu=" + IzMetin(r, "HASTATURU") + " kayit=" + IzTarih(r, "KAYITTARIHI"));
                    string durum = IzTokenDurumu(asmTipi);
                    // The first pass prints the token state. Later passes print only when the
                    // state differs from the previous pass.
                    if (token == null) IzYaz("TOKEN_DURUMU " + durum); else if (durum != token) IzYaz("TOKEN_DEGISTI " + durum);
                    token = durum;
                    System.Threading.Thread.Sleep(1000);
                }
                // The end reason is iptal when izDur was set, and sure when the deadline passed.
                IzYaz("IZLEME_BITTI neden=" + (izDur ? "iptal" : "sure"));
                Console.WriteLine("SIRA METODU ÇAĞRILMADI; yalnız kiosk tabloları, süreçler ve token durumu izlendi.");
            });
            return 0;
        }

        /// <summary>
        /// The unit diagnosis, then for the same active units their physician and kiosk service
        /// parameters, then the active connection rows decrypted.
        /// </summary>
        private static void BirimProfilleriniYaz(Type asmTipi)
        {
            Assembly kutuphane = asmTipi.Assembly;
            BirimleriTanila(kutuphane, asmTipi);
            object birimDao = BirimDaoGetir(asmTipi);
            // If the library has no GetAileHekimligiBirimiList, the per-unit lines are skipped,
            // but the connection lines are still printed.
            MethodInfo liste = birimDao.GetType().GetMethod("GetAileHekimligiBirimiList", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            int i = 0;
            // Same filter as BirimleriTanila, so KOPRU_BIRIM_i names the same unit in both.
            if (liste != null) foreach (object birim in (IEnumerable)liste.Invoke(birimDao, null))
            {
                // Inactive or deleted units are skipped without using up an index.
                if (!Convert.ToBoolean(OzellikDegeri(birim, "Durum")) || Convert.ToBoolean(OzellikDegeri(birim, "Silindi"))) continue;
                Console.WriteLine("KOPRU_BIRIM_" + i + "_HEKIM_B64=" + Base64(BirimHekimAdi(asmTipi, birim)));
                SirsizHizmetParametreleriniYaz(kutuphane, "KOPRU_BIRIM_" + i, birim);
                i++;
            }
            object db = Activator.CreateInstance(TipiBul(kutuphane, "HastaKabulLibrary.HastaKabulDB"));
            try
            {
                int k = 0;
                foreach (object baglanti in TabloListesi(db, "BaglantiTable"))
                {
                    // Inactive connection rows are skipped, and k counts only active ones, so
                    // KOPRU_AKTIF_BAGLANTI_SAYISI matches the lines printed.
                    if (!Convert.ToBoolean(OzellikDegeri(baglanti, "Durum"))) continue;
                    // A value that does not decrypt prints as the Base64 of an empty string, not
                    // as an error.
                    Console.WriteLine("KOPRU_BAGLANTI_" + k + "_VERITABANI_B64=" + Base64(CozulmusMetin(kutuphane, baglanti, "DBNameEncrypted")));
                    Console.WriteLine("KOPRU_BAGLANTI_" + k + "_SUNUCU_B64=" + Base64(CozulmusMetin(kutuphane, baglanti, "DBSourceEncrypted")));
                    k++;
                }
                Console.WriteLine("KOPRU_AKTIF_BAGLANTI_SAYISI=" + k);
            }
            finally { IDisposable dispose = db as IDisposable; if (dispose != null) dispose.Dispose(); }
        }

        /// <summary>
        /// Every parameter row; a value that may hold a secret is printed only as its length.
        /// </summary>
        private static void ParametreListesiniYaz(Type asmTipi)
        {
            YerelBaglantidaYurut(asmTipi, baglanti =>
            {
                int sayi = 0;
                using (SqlCommand komut = baglanti.CreateCommand())
                {
                    komut.CommandText = "SELECT PARAMETRELERID, BIRIMID, PARAMETRE, DEGER FROM dbo.PARAMETRELER ORDER BY PARAMETRELERID"; komut.CommandTimeout = 10;
                    using (SqlDataReader r = komut.ExecuteReader())
                        while (r.Read())
                        {
                            // A NULL name or value becomes an empty string. The lower-cased name
                            // is used only for the secret checks.
                            string ad = r.IsDBNull(2) ? "" : r.GetString(2), deger = r.IsDBNull(3) ? "" : r.GetString(3), k = ad.ToLowerInvariant();
                            // The USS credentials and application code the program itself never
                            // prints, plus the name fragments IlkelAlanlariYaz hides.
                            bool gizli = new[] { "eskrsusername", "eskrspassword", "uygulamakodu" }.Contains(k) || k.Contains("tc") || k.Contains("kimlik") || k.Contains("token") || k.Contains("sifre") || k.Contains("password");
                            // Line format is id|unit or null|Base64 name|Base64 value, or
                            // GIZLI:length. For example a 12-character hidden value prints as
                            // GIZLI:12.
                            Console.WriteLine("KOPRU_PARAMETRE=" + Convert.ToString(r.GetValue(0), CultureInfo.InvariantCulture) + "|" + (r.IsDBNull(1) ? "null" : Convert.ToString(r.GetValue(1), CultureInfo.InvariantCulture)) +
                                "|" + Base64(ad) + "|" + (gizli ? "GIZLI:" + deger.Length.ToString(CultureInfo.InvariantCulture) : Base64(deger)));
                            sayi++;
                        }
                }
                Console.WriteLine("KOPRU_PARAMETRE_SAYISI=" + sayi);
            });
        }

        /// <summary>
        /// The newest local admission rows, every column by IlkelAlanlariYaz's rules.
        /// </summary>
        private static void YerelKabulSatirlariniYaz(Type asmTipi, int sayi)
        {
            YerelBaglantidaYurut(asmTipi, baglanti =>
            {
                int i = 0;
                using (SqlCommand komut = baglanti.CreateCommand())
                {
                    // The row count is passed to TOP as an Int parameter, and the highest
                    // admission ids come first.
                    komut.CommandText = "SELECT TOP (@sayi) * FROM dbo.HASTA_KABUL ORDER BY HASTA_KABULID DESC";
                    komut.Parameters.Add("@sayi", SqlDbType.Int).Value = sayi; komut.CommandTimeout = 10;
                    using (SqlDataReader r = komut.ExecuteReader())
                        for (; r.Read(); i++)
                            for (int c = 0; c < r.FieldCount; c++)
                            {
                                Type t = r.GetFieldType(c);
                                // Only string, primitive, DateTime and decimal columns are
                                // printed. Others, such as binary or Guid, produce no line at all.
                                if (t != typeof(string) && !t.IsPrimitive && t != typeof(DateTime) && t != typeof(decimal)) continue;
                                string onek = "KOPRU_YEREL_KABUL_" + i + "_" + r.GetName(c), k = r.GetName(c).ToLowerInvariant();
                                object deger = r.GetValue(c);
                                // Columns whose names contain one of these fragments print only
                                // their text length, 0 for NULL.
                                if (k.Contains("tc") || k.Contains("kimlik") || k.Contains("token") || k.Contains("sifre") || k.Contains("password"))
                                    Console.WriteLine(onek + "_UZUNLUK=" + (deger is DBNull ? "0" : Convert.ToString(deger).Length.ToString(CultureInfo.InvariantCulture)));
                                else if (deger is DBNull) Console.WriteLine(onek + "=<null>");
                                else if (t == typeof(string))
                                {
                                    string v = (string)deger;
                                    // Any 11-digit string value is masked with Maskele(v, 3, 3)
                                    // before printing, whatever its column name.
                                    if (v.Length == 11 && v.All(char.IsDigit)) v = Maskele(v, 3, 3);
                                    Console.WriteLine(onek + "_B64=" + Base64(v));
                                }
                                else if (t == typeof(DateTime)) Console.WriteLine(onek + "=" + ((DateTime)deger).ToString("O", CultureInfo.InvariantCulture));
                                else Console.WriteLine(onek + "=" + Convert.ToString(deger, CultureInfo.InvariantCulture));
                            }
                }
                // i counts rows read, so it gives the row count even when a row printed no column.
                Console.WriteLine("KOPRU_YEREL_KABUL_SAYISI=" + i);
            });
        }

        private static void SemaDokumuYaz(Type asmTipi, string tablolar)
        {
            // The argument and the three kiosk table names are handed to SemaTablolariniCoz, whose
            // result selects the tables whose columns are written.
            YerelBaglantidaYurut(asmTipi, baglanti => SemaSatirlariniYaz(baglanti, SemaTablolariniCoz(tablolar, new[] { "KSF", "HASTA_BIRIM", "HASTA_KABUL" })));
        }

        /// <summary>
        /// Runs the work on the library's own connection, opened, only when it points at the local
        /// SBHASTAKABUL database; the context is disposed afterwards.
        /// </summary>
        private static void YerelBaglantidaYurut(Type asmTipi, Action<SqlConnection> isi)
        {
            object db = Activator.CreateInstance(TipiBul(asmTipi.Assembly, "HastaKabulLibrary.HastaKabulDB"));
            try
            {
                // ContextBaglantisi reads the connection from the library context. Null means the
                // context exposes none, and nothing runs.
                SqlConnection baglanti = ContextBaglantisi(db); if (baglanti == null) throw new InvalidOperationException("DLL yerel bağlantısı bulunamadı.");
                // The database is checked after opening, when the effective name is known. Any
                // name other than SBHASTAKABUL, compared case-insensitively, is refused before the
                // work runs.
                if (baglanti.State != ConnectionState.Open) baglanti.Open(); if (!string.Equals(baglanti.Database, "SBHASTAKABUL", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Yalnız yerel SBHASTAKABUL veritabanı sorgulanabilir.");
                isi(baglanti);
            }
            finally { IDisposable dispose = db as IDisposable; if (dispose != null) dispose.Dispose(); }
        }

        /// <summary>
        /// Today's appointment list for the unit with this code.
        /// </summary>
        private static void MhrsListesiniYaz(Type asmTipi, string birimKodu) { MhrsGunListesiniYaz(asmTipi, birimKodu, DateTime.Today); }

        /// <summary>
        /// Reads the local appointment list of one unit for one day: the day's admissions with an
        /// MHRS number whose unit is the one with this code, each with its person's T.C. in Base64.
        /// </summary>
        private static void MhrsGunListesiniYaz(Type asmTipi, string birimKodu, DateTime gun)
        {
            object db = Activator.CreateInstance(TipiBul(asmTipi.Assembly, "HastaKabulLibrary.HastaKabulDB"));
            try
            {
                AileHekimligiFiltresi filtre = new AileHekimligiFiltresi();
                filtre.BirimFiltre = new BirimKodFiltresi();
                filtre.BirimFiltre.birimKodu = birimKodu;
                // The unit is found by its code through BirimKoduEslesiyor on the in-memory unit
                // table. An unknown code throws and names the code.
                object birim = TabloListesi(db, "AileHekimligiBirimiTable").FirstOrDefault(filtre.BirimFiltre.BirimKoduEslesiyor);
                if (birim == null) throw new InvalidOperationException("MHRS listesi için birim bulunamadı: " + birimKodu);
                // The filter's birimId must be set before it is used as the predicate below.
                filtre.birimId = OzellikMetni(birim, "AileHekimligiBirimiID");
                // Candidates are the day's appointment rows, kept only when AileHekimligiEslesiyor
                // accepts them for this unit id.
                List<object> adaylar = BugunkuRandevuAdaylariniOku(db, gun).Where(filtre.AileHekimligiEslesiyor).ToList();
                Dictionary<string, object> kisiler = RandevuKisileriniOku(db, adaylar);
                Console.WriteLine("KOPRU_MHRS_BIRIM=" + birimKodu);
                Console.WriteLine("KOPRU_MHRS_TARIH=" + gun.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                foreach (object aday in adaylar)
                {
                    // Each candidate's person is found by KisiID, and the encrypted T.C. is opened
                    // through HastaAlaniniCoz.
                    string tc = HastaAlaniniCoz(asmTipi.Assembly, "TCKIMLIKNO", OzellikMetni(kisiler[OzellikMetni(aday, "KisiID")], "TcKimlikNoEncrypted"));
                    // Line format is admission id|person id|Base64 T.C.|ISO 8601 record time|queue
                    // number|trimmed MHRS number.
                    Console.WriteLine("KOPRU_MHRS_SATIR=" + string.Join("|", OzellikMetni(aday, "HastaKabulID"), OzellikMetni(aday, "KisiID"), Base64(tc),
                        ((DateTime)OzellikDegeri(aday, "KAYITTARIHI")).ToString("O", CultureInfo.InvariantCulture), OzellikMetni(aday, "SiraNo"), OzellikMetni(aday, "MhrsRandevuNo").Trim()));
                }
                // The count line follows the rows, so an empty day prints only the header lines
                // and a count of 0.
                Console.WriteLine("KOPRU_MHRS_SAYISI=" + adaylar.Count.ToString(CultureInfo.InvariantCulture));
            }
            finally
            {
                IDisposable atim = db as IDisposable;
                if (atim != null) atim.Dispose();
            }
        }

        /// <summary>
        /// Searches today's appointments in all units for the person with this T.C.; neither the
        /// input nor any candidate's T.C. is printed.
        /// </summary>
        private static void MhrsTcRandevusunuYaz(Type asmTipi, string tc)
        {
            object db = Activator.CreateInstance(TipiBul(asmTipi.Assembly, "HastaKabulLibrary.HastaKabulDB"));
            try
            {
                // Only today's appointments are searched, across every unit.
                List<object> adaylar = BugunkuRandevuAdaylariniOku(db, DateTime.Today);
                Dictionary<string, object> kisiler = RandevuKisileriniOku(db, adaylar);
                // Every candidate's T.C. is decrypted and compared with the input by exact string
                // equality. Non-matches are never printed.
                List<object> eslesenler = adaylar.Where(a => HastaAlaniniCoz(asmTipi.Assembly, "TCKIMLIKNO", OzellikMetni(kisiler[OzellikMetni(a, "KisiID")], "TcKimlikNoEncrypted")) == tc).ToList();
                // The line names the encounter's WARD where the other listing has the T.C., so a
                // match can be placed without revealing the number.
                foreach (object aday in eslesenler)
                    Console.WriteLine("KOPRU_MHRS_TC_RANDEVU=" + string.Join("|", OzellikMetni(OzellikDegeri(aday, "ENCOUNTER"), "WARD"), OzellikMetni(aday, "HastaKabulID"), OzellikMetni(aday, "KisiID"),
                        ((DateTime)OzellikDegeri(aday, "KAYITTARIHI")).ToString("O", CultureInfo.InvariantCulture), OzellikMetni(aday, "SiraNo"), OzellikMetni(aday, "MhrsRandevuNo").Trim()));
                Console.WriteLine("KOPRU_MHRS_TC_RANDEVU_SAYISI=" + eslesenler.Count.ToString(CultureInfo.InvariantCulture));
            }
            finally
            {
                IDisposable atim = db as IDisposable;
                if (atim != null) atim.Dispose();
            }
        }

        /// <summary>
        /// The same unit listing as MhrsListesiniYaz, for tomorrow's date.
        /// </summary>
        private static void MhrsYarinListesiniYaz(Type asmTipi, string birimKodu) { MhrsGunListesiniYaz(asmTipi, birimKodu, DateTime.Today.AddDays(1)); }
    }
}
