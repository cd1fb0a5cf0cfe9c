/*
 * Runs read-only diagnostic commands against the local SBHASTAKABUL database and prepares a
 * per-KSF re-encryption plan. It reaches the database through the connection of a context type
 * loaded from the HastaKabulLibrary assembly. The entry commands each validate their exact
 * arguments, then load and verify the assembly and run its static and instance setup in a fixed
 * order. They then read rows and print KEY=value lines, mostly reporting shapes, counts and
 * statuses; selected unit and result properties are printed Base64-encoded. Encrypted KSF fields
 * are verified by decrypting and re-encrypting them, trying YerelKriptoSaglayici before the
 * assembly's own routines, and KsfUyumOnKontrolu turns the result into a KsfUyumPlani that live
 * mode refuses when duplicates or same-day admissions exist.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace EskiSistemKoprusu
{
    internal static partial class Program
    {
        /// <summary>
        /// Requires --kabul-id and --referans-id, each followed by a positive integer, and the two
        /// values must differ. NumberStyles.None rejects signs, spaces and separators, so "+5" or
        /// "5 " fails, and a flag given as the last argument fails the length check. Any failure
        /// throws the usage ArgumentException. The optional --saglayici-kontrolu adds a provider
        /// check for each field.
        /// </summary>
        private static int SirsizSifreliMeta(string[] args)
        {
            bool saglayiciKontrolu = args.Contains("--saglayici-kontrolu");
            int kabulIndex = Array.IndexOf(args, "--kabul-id");
            int referansIndex = Array.IndexOf(args, "--referans-id");
            int id; int referansId;
            if (kabulIndex < 0 || kabulIndex + 1 >= args.Length ||
                !int.TryParse(args[kabulIndex + 1], NumberStyles.None, CultureInfo.InvariantCulture, out id) || id <= 0 ||
                referansIndex < 0 || referansIndex + 1 >= args.Length ||
                !int.TryParse(args[referansIndex + 1], NumberStyles.None, CultureInfo.InvariantCulture, out referansId) || referansId <= 0 || id == referansId)
                throw new ArgumentException("Kullanım: --sirsiz-sifreli-meta --kabul-id N --referans-id M [--saglayici-kontrolu]");

            // Setup runs in this order: locate the directory, verify and load the assembly, switch
            // the working directory to it, configure the data source, run the type's static
            // constructor, bind, create an instance, then wait three seconds before any query.
            sirsizKip = true;
            uygulamaDizini = SirsizUygulamaDizininiBul(args);
            Assembly asm = DllSozlesmesiniDogrula(uygulamaDizini);
            Type asmTipi = TipiBul(asm, AsmTipAdi);
            Environment.CurrentDirectory = uygulamaDizini;
            SirsizVeriKaynaginiAyarla(asm);
            RuntimeHelpers.RunClassConstructor(asmTipi.TypeHandle);
            SirsizDllBaglan(asmTipi);
            Activator.CreateInstance(asmTipi);
            Thread.Sleep(TimeSpan.FromSeconds(3));

            Type contextTipi = TipiBul(asm, "HastaKabulLibrary.HastaKabulDB");
            object context = Activator.CreateInstance(contextTipi);
            try
            {
                // The database name is compared before the connection is opened, so for a closed
                // SqlConnection it is the catalog named in its connection string.
                SqlConnection conn = ContextBaglantisi(context);
                if (conn == null) throw new InvalidOperationException("DLL yerel bağlantısını sağlamadı.");
                if (!string.Equals(conn.Database, "SBHASTAKABUL", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Beklenen yerel veritabanına bağlanılmadı.");
                if (conn.State != ConnectionState.Open) conn.Open();

                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandTimeout = 15;
                    // The INNER JOIN drops an admission whose KSFID has no KSF row, so such an
                    // admission counts as missing in the check after reading.
                    cmd.CommandText = @"
SELECT h.HASTA_KABULID, h.KSFID, h.MISAFIRDURUM, k.HASTATURU,
       k.TCKIMLIKNO, k.ADI, k.SOYADI, k.DOGUMYERI, k.ANAADI, k.BABAADI
FROM dbo.HASTA_KABUL AS h
INNER JOIN dbo.KSF AS k ON k.KSFID = h.KSFID
WHERE h.HASTA_KABULID IN (@test, @referans)";
                    cmd.Parameters.Add("@test", SqlDbType.Int).Value = id;
                    cmd.Parameters.Add("@referans", SqlDbType.Int).Value = referansId;
                    string[] alanlar = new string[]
                    {
                        "TCKIMLIKNO", "ADI", "SOYADI", "DOGUMYERI", "ANAADI", "BABAADI"
                    };
                    bool testVar = false;
                    bool referansVar = false;
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            int bulunan = reader.GetInt32(0);
                            // The query returns only the two requested ids, so a row not matching
                            // the test id is the reference.
                            string rol = bulunan == id ? "TEST" : "REFERANS";
                            if (bulunan == id) testVar = true; else referansVar = true;
                            Console.WriteLine("SIRSIZ_META_KAYIT={0}|kabul_id={1}|ksf_id={2}|misafir_durum={3}|hasta_turu={4}",
                                rol, bulunan, reader.GetInt32(1),
                                reader.IsDBNull(2) ? "null" : Convert.ToString(reader[2], CultureInfo.InvariantCulture),
                                reader.IsDBNull(3) ? "null" : Convert.ToString(reader[3], CultureInfo.InvariantCulture));
                            // Only metadata of each encrypted column is written. The optional
                            // provider check reads the same reader value a second time.
                            foreach (string ad in alanlar)
                            {
                                SirsizSifreliAlanMetasiYaz(rol, ad, reader[ad]);
                                if (saglayiciKontrolu) SirsizSaglayiciAlaniniDogrula(rol, ad, reader[ad]);
                            }
                        }
                    }
                    // Both ids must have produced a row. If either is absent the method throws,
                    // but only after all returned rows were already printed.
                    if (!testVar || !referansVar)
                        throw new InvalidOperationException("İki yerel kabulden en az biri veya KSF bağlantısı bulunamadı.");
                }
            }
            finally
            {
                // The context is disposed on every path, including thrown validation errors,
                // whenever its type implements IDisposable.
                IDisposable dispose = context as IDisposable;
                if (dispose != null) dispose.Dispose();
            }
            // This line is reached only after both rows were read. Its last flag echoes whether
            // the provider check was requested.
            Console.WriteLine("SIRSIZ_META_SONUC=iki_kayit_okundu;deger_yok;sira_yok;saglayici_kontrolu=" +
                (saglayiciKontrolu ? "1" : "0"));
            return 0;
        }

        /// <summary>
        /// Prints bos for null, DBNull or empty values. Otherwise it prints uyumlu only when
        /// decrypting then re-encrypting reproduces the stored text exactly and the decrypted text,
        /// with trailing NUL characters removed, passes TcGecerliMi for TCKIMLIKNO or MakulMetin
        /// for other fields. Any exception in these steps yields uyumsuz, and the decrypted text is
        /// never printed.
        /// </summary>
        private static void SirsizSaglayiciAlaniniDogrula(string rol, string alan, object deger)
        {
            string durum = "bos";
            if (deger != null && deger != DBNull.Value && !string.IsNullOrEmpty((string)deger))
            {
                try
                {
                    string sifreli = (string)deger;
                    string acik = YerelKriptoSaglayici.Coz(sifreli);
                    bool tersUyumlu = string.Equals(YerelKriptoSaglayici.Sifrele(acik), sifreli, StringComparison.Ordinal);
                    bool mantikUyumlu = alan == "TCKIMLIKNO" ? TcGecerliMi(acik.TrimEnd('\0'))
                        : MakulMetin(acik.TrimEnd('\0'));
                    durum = tersUyumlu && mantikUyumlu ? "uyumlu" : "uyumsuz";
                }
                catch (Exception) { durum = "uyumsuz"; }
            }
            Console.WriteLine("SIRSIZ_SAGLAYICI_ALAN={0}|{1}|{2}", rol, alan, durum);
        }

        /// <summary>
        /// Accepts exactly one argument, the command name itself. After the same setup sequence as
        /// the meta command, it lists at most 100 PARAMETRELER rows whose lowercased name contains
        /// one of four patterns, ordered by id.
        /// </summary>
        private static int SirsizEsitlemeYoluTani(string[] args)
        {
            if (args.Length != 1 || args[0] != "--sirsiz-esitleme-yolu-tani")
                throw new ArgumentException("Kullanım: --sirsiz-esitleme-yolu-tani");

            sirsizKip = true;
            uygulamaDizini = SirsizUygulamaDizininiBul(args);
            Assembly asm = DllSozlesmesiniDogrula(uygulamaDizini);
            Type asmTipi = TipiBul(asm, AsmTipAdi);
            Environment.CurrentDirectory = uygulamaDizini;
            SirsizVeriKaynaginiAyarla(asm);
            RuntimeHelpers.RunClassConstructor(asmTipi.TypeHandle);
            SirsizDllBaglan(asmTipi);
            Activator.CreateInstance(asmTipi);
            Thread.Sleep(TimeSpan.FromSeconds(3));

            Type contextTipi = TipiBul(asm, "HastaKabulLibrary.HastaKabulDB");
            object context = Activator.CreateInstance(contextTipi);
            int adaySayisi = 0;
            try
            {
                SqlConnection conn = ContextBaglantisi(context);
                if (conn == null || !string.Equals(conn.Database, "SBHASTAKABUL", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("DLL yerel SBHASTAKABUL bağlantısını sağlamadı.");
                if (conn.State != ConnectionState.Open) conn.Open();
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandTimeout = 10;
                    cmd.CommandText = @"
SELECT TOP (100) PARAMETRELERID, BIRIMID, PARAMETRE, DEGER
FROM dbo.PARAMETRELER
WHERE LOWER(PARAMETRE) LIKE N'%esit%'
   OR LOWER(PARAMETRE) LIKE N'%eşit%'
   OR LOWER(PARAMETRE) LIKE N'%sync%'
   OR LOWER(PARAMETRE) LIKE N'%sbahbs%'
ORDER BY PARAMETRELERID";
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string ad = reader.IsDBNull(2) ? "" : reader.GetString(2);
                            // A name is printed only if it is non-empty and made of letters,
                            // digits and underscores. For example "cb.esit" or "esit ayar" becomes
                            // ad_gizli.
                            if (ad.Length == 0 || ad.Any(c => !char.IsLetterOrDigit(c) && c != '_')) ad = "ad_gizli";
                            string deger = reader.IsDBNull(3) ? "" : reader.GetString(3).Trim();
                            // The value is echoed only when, after trimming, it is exactly "0" or
                            // "1", so " 1 " prints 1. An empty or null value prints bos, and
                            // anything else prints dolu_gizli.
                            string durum = deger == "0" || deger == "1" ? deger
                                : string.IsNullOrEmpty(deger) ? "bos" : "dolu_gizli";
                            Console.WriteLine("SIRSIZ_ESITLEME_PARAMETRE={0}|id={1}|birim={2}|durum={3}",
                                ad, reader.GetInt32(0),
                                reader.IsDBNull(1) ? "null" : Convert.ToString(reader[1], CultureInfo.InvariantCulture), durum);
                            adaySayisi++;
                        }
                    }
                }
                // The count equals the number of rows listed above, so it is at most 100.
                Console.WriteLine("SIRSIZ_ESITLEME_YEREL_ADAY=" + adaySayisi.ToString(CultureInfo.InvariantCulture));
            }
            finally
            {
                IDisposable dispose = context as IDisposable;
                if (dispose != null) dispose.Dispose();
            }
            // These two lines are constant and are printed on success regardless of what was read.
            Console.WriteLine("SIRSIZ_ESITLEME_ANA_WINDOWS_SQL=emekli;ana_baglanti=0");
            Console.WriteLine("SIRSIZ_ESITLEME_YAZMA=0;SIRA_CAGRISI=0;AES_ENV=0");
            return 0;
        }

        /// <summary>
        /// Classifies a stored encrypted value without printing it. Null or DBNull prints null, an
        /// empty string prints bos, and otherwise its length and format are written. The cast
        /// assumes the column holds a string.
        /// </summary>
        private static void SirsizSifreliAlanMetasiYaz(string rol, string alan, object deger)
        {
            if (deger == null || deger == DBNull.Value)
            {
                Console.WriteLine("SIRSIZ_META_ALAN={0}|{1}|null", rol, alan);
                return;
            }
            string sifreli = (string)deger;
            if (sifreli.Length == 0)
            {
                Console.WriteLine("SIRSIZ_META_ALAN={0}|{1}|bos", rol, alan);
                return;
            }

            string bicim = "base64_degil";
            int bayt = 0;
            try
            {
                byte[] ham = Convert.FromBase64String(sifreli);
                // Decoding must round-trip to the identical text, so input with whitespace or
                // non-canonical padding stays base64_degil even when FromBase64String accepts it.
                // A positive multiple of 16 bytes is block-compatible: a 44-character string
                // ending in one '=' decodes to 32 bytes and qualifies, while a 28-character string
                // decodes to at most 21 bytes and does not.
                if (Convert.ToBase64String(ham) == sifreli)
                {
                    bayt = ham.Length;
                    bicim = bayt > 0 && bayt % 16 == 0 ? "base64_aes_blok_uyumlu" : "base64_blok_uyumsuz";
                }
            }
            catch (FormatException) { }
            Console.WriteLine("SIRSIZ_META_ALAN={0}|{1}|dolu|karakter={2}|bicim={3}|bayt={4}",
                rol, alan, sifreli.Length, bicim, bayt);
        }

        /// <summary>
        /// Finds the MernisIslemleri type nested inside ASM (the + marks a nested type name) and
        /// invokes its public static parameterless KpsTokenVeParametreKontrol. It then reports
        /// through KpsTokeniVarMi whether a token is present. A missing type or method, or any
        /// exception from the call, is printed Base64-encoded instead of propagating.
        /// </summary>
        private static void SirsizDllTokenKontrolu(Assembly kutuphane, Type asmTipi)
        {
            try
            {
                Type mernisTipi = TipiBul(kutuphane, "HastaKabulLibrary.Models.ASM+MernisIslemleri");
                MethodInfo metot = mernisTipi.GetMethod("KpsTokenVeParametreKontrol",
                    BindingFlags.Static | BindingFlags.Public, null, Type.EmptyTypes, null);
                if (metot == null) throw new MissingMethodException(mernisTipi.FullName, "KpsTokenVeParametreKontrol()");
                metot.Invoke(null, null);
                Console.WriteLine("SIRSIZ_STS_TOKEN_DLL_KONTROL_SONRASI=" +
                    (KpsTokeniVarMi(asmTipi) ? "1" : "0"));
            }
            catch (Exception hata)
            {
                Console.WriteLine("SIRSIZ_STS_TOKEN_DLL_KONTROL_HATA_B64=" + Base64(HataMesaji(hata)));
            }
        }

        /// <summary>
        /// Writes the outcome properties of the incoming patient object as prefixed lines;
        /// HataAciklama is Base64-encoded and the others are printed as text. Each guest candidate
        /// gets its unit fields and service parameters under an indexed prefix such as
        /// SIRSIZ_MISAFIR_ADAY_0. A failure while resolving the queue unit is printed, not thrown.
        /// </summary>
        private static void SirsizSonucuYaz(Assembly kutuphane, object gelenHasta)
        {
            Console.WriteLine("SIRSIZ_HATA_B64=" + Base64(OzellikMetni(gelenHasta, "HataAciklama")));
            Console.WriteLine("SIRSIZ_KESIN_KAYITLI=" + OzellikMetni(gelenHasta, "KesinKayitlimi"));
            Console.WriteLine("SIRSIZ_KURUM_ICI_MISAFIR=" + OzellikMetni(gelenHasta, "KurumIciMisafir"));
            Console.WriteLine("SIRSIZ_KURUM_DISI_MISAFIR=" + OzellikMetni(gelenHasta, "KurumDisiMisafir"));
            Console.WriteLine("SIRSIZ_YENI_GELEN=" + OzellikMetni(gelenHasta, "YeniGelenKisi"));
            Console.WriteLine("SIRSIZ_KISI_ID=" + OzellikMetni(gelenHasta, "KisiID"));
            Console.WriteLine("SIRSIZ_MISAFIR_PROTOKOL=" + OzellikMetni(gelenHasta, "MisafirYonlendirmeProtokolu"));
            SirsizGuvenliAlanlar("SIRSIZ_USS", UyeDegeri(gelenHasta, "USSHastaBirimBilgisi"));
            SirsizBirimYaz("SIRSIZ_KESIN_KAYIT_BIRIMI", OzellikDegeri(gelenHasta, "KesinKayitBirimBilgisi"));
            SirsizBirimYaz("SIRSIZ_SIRA_ALACAGI_BIRIM", OzellikDegeri(gelenHasta, "SiraAlacagiBirim"));
            List<object> misafirAdaylari = MisafirAdaylari(gelenHasta);
            Console.WriteLine("SIRSIZ_MISAFIR_ADAY_SAYISI=" + misafirAdaylari.Count);
            for (int i = 0; i < misafirAdaylari.Count; i++)
            {
                SirsizBirimYaz("SIRSIZ_MISAFIR_ADAY_" + i, misafirAdaylari[i]);
                SirsizHizmetParametreleriniYaz(kutuphane, "SIRSIZ_MISAFIR_ADAY_" + i, misafirAdaylari[i]);
            }
            try { SirsizBirimYaz("SIRSIZ_BIRIM_COZUM", SiraAlacagiBirimiCoz(kutuphane, gelenHasta)); }
            catch (Exception hata) { Console.WriteLine("SIRSIZ_BIRIM_COZUM_HATA_B64=" + Base64(HataMesaji(hata))); }
        }

        /// <summary>
        /// Looks up a static BirimParametreDegerGetir, public or not, that takes the unit's runtime
        /// type and a string. If none is found, one yok line is printed and no keys are read.
        /// </summary>
        private static void SirsizHizmetParametreleriniYaz(Assembly kutuphane, string onek, object birim)
        {
            if (birim == null) return;
            Type asmTipi = TipiBul(kutuphane, AsmTipAdi);
            MethodInfo metot = asmTipi.GetMethod("BirimParametreDegerGetir",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                null, new[] { birim.GetType(), typeof(string) }, null);
            if (metot == null) { Console.WriteLine(onek + "_HIZMET_PARAMETRE_METODU=yok"); return; }

            // Yalnız üç hizmet talebi anahtarı okunur; parametre satırları değiştirilmez.
            foreach (string anahtar in new[]
            {
                "cbHizmetTalebiHastaSecsinV2", "cbhizmettalebi", "comhizmettalebi"
            })
            {
                string anlam;
                try
                {
                    string ham = Convert.ToString(metot.Invoke(null, new object[] { birim, anahtar }));
                    // Results map to a small set: empty gives bos, and exactly 1 or 0 stays as is.
                    // Another one- or two-digit number such as 5 or 12 gives sayi_5 or sayi_12,
                    // while 123 or any non-numeric text gives diger.
                    anlam = string.IsNullOrEmpty(ham) ? "bos"
                        : ham == "1" ? "1" : ham == "0" ? "0"
                        : ham.Length <= 2 && ham.All(char.IsDigit) ? "sayi_" + ham : "diger";
                }
                catch (Exception hata)
                {
                    // Reflection wraps exceptions thrown by the invoked method in
                    // TargetInvocationException, so the inner exception's type name is reported
                    // when present.
                    Exception gercek = hata is TargetInvocationException && hata.InnerException != null
                        ? hata.InnerException : hata;
                    anlam = "hata_" + gercek.GetType().Name;
                }
                Console.WriteLine(onek + "_" + anahtar.ToUpperInvariant() + "=" + anlam);
            }
        }

        /// <summary>
        /// Prints a null marker for a missing unit. Otherwise it prints, Base64-encoded, each
        /// public instance property whose lowercased name is id, birimadi, birimkodu or hekimkodu,
        /// starts with ckys, or ends with birimid or birimiid.
        /// </summary>
        private static void SirsizBirimYaz(string onek, object birim)
        {
            if (birim == null) { Console.WriteLine(onek + "=<null>"); return; }
            foreach (PropertyInfo t in birim.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                string ad = t.Name.ToLowerInvariant();
                // Because && binds tighter than ||, a property is skipped when its name matches
                // none of the patterns or when it has index parameters. For example BirimAdi and
                // HastaBirimiID are printed, while Telefon is not.
                if (ad != "id" && ad != "birimadi" && ad != "birimkodu" &&
                    !ad.StartsWith("ckys") && !ad.EndsWith("birimiid") && !ad.EndsWith("birimid") &&
                    ad != "hekimkodu" || t.GetIndexParameters().Length > 0) continue;
                Console.WriteLine(onek + "_" + t.Name + "_B64=" + Base64(Convert.ToString(t.GetValue(birim, null), CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// Prints only properties whose lowercased name contains an allowed word and no blocked
        /// word, and whose type, after unwrapping Nullable, is string, primitive, DateTime or enum.
        /// Matching is by substring, so HekimKodu passes through hekim, while HastaTcNo is excluded
        /// because it contains tc. Getters that throw are skipped silently.
        /// </summary>
        private static void SirsizGuvenliAlanlar(string onek, object nesne)
        {
            if (nesne == null) { Console.WriteLine(onek + "=<null>"); return; }
            string[] guvenli = new[] { "birim", "hekim", "kod", "durum", "kesin", "tip", "sonuc", "hata", "mesaj", "misafir", "kayit" };
            string[] engelli = new[] { "tc", "kimlik", "dogum", "telefon", "adres", "hastaad", "hastasoyad", "annead", "babaad", "token", "sifre", "password" };
            foreach (PropertyInfo t in nesne.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                string ad = t.Name.ToLowerInvariant();
                if (t.GetIndexParameters().Length > 0 || !guvenli.Any(ad.Contains) || engelli.Any(ad.Contains)) continue;
                Type tur = Nullable.GetUnderlyingType(t.PropertyType) ?? t.PropertyType;
                if (tur != typeof(string) && !tur.IsPrimitive && tur != typeof(DateTime) && !tur.IsEnum) continue;
                object deger;
                try { deger = t.GetValue(nesne, null); }
                catch (Exception) { continue; }
                Console.WriteLine(onek + "_" + t.Name + "_B64=" + Base64(Convert.ToString(deger, CultureInfo.InvariantCulture)));
            }
        }

        // Yalnız aynı yerel SQL oturumundan okunan toplulaştırılmış sayaçları
        // kaydeder; hasta kimlik/TC alanı dönüşte yer almaz.
        private static Dictionary<string, long> SirsizYazmaIzi(Assembly kutuphane, string etiket)
        {
            // Collects six counters and maximum ids keyed by label and prints each with the given
            // tag. Any failure, including a non-local database, is printed rather than thrown.
            // Labels read before the failure are still returned, so callers may receive fewer than
            // six entries, or none.
            Dictionary<string, long> izler = new Dictionary<string, long>();
            Type tip = TipiBul(kutuphane, "HastaKabulLibrary.HastaKabulDB");
            object context = Activator.CreateInstance(tip);
            try
            {
                SqlConnection conn = ContextBaglantisi(context);
                if (conn == null) throw new InvalidOperationException("DLL yerel bağlantısı bulunamadı.");
                if (conn.State != ConnectionState.Open) conn.Open();
                // Unlike the other commands, this one opens the connection before checking the
                // database name.
                if (!string.Equals(conn.Database, "SBHASTAKABUL", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Yalnız yerel SBHASTAKABUL sayılabilir.");
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandTimeout = 10;
                    cmd.CommandText = @"
SELECT 'KSF_SAYI', CAST(COUNT(*) AS bigint) FROM dbo.KSF
UNION ALL SELECT 'KSF_MAXID', CAST(ISNULL(MAX(KSFID), 0) AS bigint) FROM dbo.KSF
UNION ALL SELECT 'HASTA_BIRIM_SAYI', CAST(COUNT(*) AS bigint) FROM dbo.HASTA_BIRIM
UNION ALL SELECT 'HASTA_KABUL_SAYI', CAST(COUNT(*) AS bigint) FROM dbo.HASTA_KABUL
UNION ALL SELECT 'HASTA_KABUL_MAXID', CAST(ISNULL(MAX(HASTA_KABULID), 0) AS bigint) FROM dbo.HASTA_KABUL
UNION ALL SELECT 'LOG_MAXID', CAST(ISNULL(MAX(LOGID), 0) AS bigint) FROM dbo.LOG";
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Each label occurs once in the query, so no entry is overwritten.
                            // ISNULL makes an empty table report 0 as its maximum id.
                            izler[reader.GetString(0)] = reader.GetInt64(1);
                            Console.WriteLine("SIRSIZ_" + etiket + "_" + reader.GetString(0) + "=" + reader.GetInt64(1).ToString(CultureInfo.InvariantCulture));
                        }
                    }
                }
            }
            catch (Exception hata) { Console.WriteLine("SIRSIZ_" + etiket + "_IZ_HATA_B64=" + Base64(HataMesaji(hata))); }
            finally
            {
                IDisposable dispose = context as IDisposable;
                if (dispose != null) dispose.Dispose();
            }
            return izler;
        }

        /// <summary>
        /// Accepts only its own command name. Each sample text, including Turkish letters, must
        /// decrypt back exactly and must encrypt to the same ciphertext twice, so a randomized
        /// encryption would fail here. This method opens no database connection itself.
        /// </summary>
        private static int SirsizSaglayiciTani(string[] args)
        {
            if (args.Length != 1 || args[0] != "--sirsiz-saglayici-tani")
                throw new ArgumentException("Kullanım: --sirsiz-saglayici-tani");
            sirsizKip = true;
            string[] metinler = new[] { "AHBS_SIRSIZ_PROVIDER_TANI_20261002", "İıŞşĞğÜüÖöÇç", "1234567890-test" };
            foreach (string metin in metinler)
            {
                string sifreli = YerelKriptoSaglayici.Sifrele(metin);
                if (!string.Equals(metin, YerelKriptoSaglayici.Coz(sifreli), StringComparison.Ordinal) ||
                    !string.Equals(sifreli, YerelKriptoSaglayici.Sifrele(metin), StringComparison.Ordinal))
                    throw new InvalidOperationException("Yerel API sağlayıcı doğrulaması başarısız.");
            }
            Console.WriteLine("SIRSIZ_SAGLAYICI=" + YerelKriptoSaglayici.Ad);
            Console.WriteLine("SIRSIZ_SAGLAYICI_TANI=metin_sayisi=3;geri_cozum=1;deterministik=1;SQL=0;sira=0;dis_anahtar=0");
            return 0;
        }

        /// <summary>
        /// Returns the library context's connection only if it targets SBHASTAKABUL, opening it
        /// when closed. The name is compared before opening, so it comes from the connection
        /// string.
        /// </summary>
        private static SqlConnection KsfYerelBaglantisiniAc(object context)
        {
            SqlConnection conn = ContextBaglantisi(context);
            if (conn == null || !string.Equals(conn.Database, "SBHASTAKABUL", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("KSF işlemi yalnız DLL'in yerel bağlantısıyla yapılabilir.");
            if (conn.State != ConnectionState.Open) conn.Open();
            return conn;
        }


        /// <summary>
        /// Decrypts with YerelKriptoSaglayici when api is true, otherwise with the assembly's
        /// routines. The result is accepted only if re-encrypting it the same way gives the stored
        /// text exactly and the trimmed text passes the check for that field. Every failure,
        /// including exceptions, returns false with acik left null.
        /// </summary>
        private static bool KsfAlaniniCozmeyiDene(Assembly kutuphane, string alan, string sifreli, bool api, out string acik)
        {
            acik = null;
            try
            {
                string deger = api ? YerelKriptoSaglayici.Coz(sifreli) : DllSifreCoz(kutuphane, sifreli);
                string geriSifreli = api ? YerelKriptoSaglayici.Sifrele(deger) : DllTcSifrele(kutuphane, deger);
                if (!string.Equals(geriSifreli, sifreli, StringComparison.Ordinal)) return false;
                bool gecerli = alan == "TCKIMLIKNO" ? TcGecerliMi(Kirp(deger)) : MakulMetin(Kirp(deger));
                if (!gecerli) return false;
                acik = deger;
                return true;
            }
            catch (Exception) { return false; }
        }

        private static KsfUyumPlani KsfUyumPlaniniOku(Assembly kutuphane, SqlConnection conn, SqlTransaction transaction, int ksfId)
        {
            KsfUyumPlani plan = new KsfUyumPlani { KsfId = ksfId, Once = new string[KsfKriptoAlanlari.Length], Sonra = new string[KsfKriptoAlanlari.Length], Kaynak = new string[KsfKriptoAlanlari.Length] };
            using (SqlCommand cmd = conn.CreateCommand())
            {
                cmd.Transaction = transaction; cmd.CommandTimeout = 15;
                // Columns are selected in KsfKriptoAlanlari order, so reader index i matches index
                // i of the plan arrays. With a transaction, UPDLOCK and ROWLOCK hold the row for
                // the rest of that transaction; without one, these hints are not added.
                cmd.CommandText = "SELECT " + string.Join(",", KsfKriptoAlanlari) + " FROM dbo.KSF" + (transaction == null ? "" : " WITH (UPDLOCK, ROWLOCK)") + " WHERE KSFID=@id";
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = ksfId;
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    // A missing KSF row throws before any decryption is attempted.
                    if (!r.Read()) throw new InvalidOperationException("Hedef KSF bulunamadı.");
                    for (int i = 0; i < KsfKriptoAlanlari.Length; i++) plan.Once[i] = r.IsDBNull(i) ? null : r.GetString(i);
                }
            }
            for (int i = 0; i < KsfKriptoAlanlari.Length; i++)
            {
                string eski = plan.Once[i];
                // Null or empty fields carry over unchanged and are not counted as changed.
                if (string.IsNullOrEmpty(eski)) { plan.Sonra[i] = eski; plan.Kaynak[i] = "bos"; continue; }
                string acik;
                // The local provider is tried first, and a field is marked dll only if the
                // provider fails and the assembly succeeds. If both fail, the field name is
                // printed and the whole plan is rejected.
                if (KsfAlaniniCozmeyiDene(kutuphane, KsfKriptoAlanlari[i], eski, true, out acik)) plan.Kaynak[i] = "api";
                else if (KsfAlaniniCozmeyiDene(kutuphane, KsfKriptoAlanlari[i], eski, false, out acik)) plan.Kaynak[i] = "dll";
                else { Console.WriteLine("SIRSIZ_UYUM_ALAN_HATA=" + KsfKriptoAlanlari[i]); throw new InvalidOperationException("KSF alanı doğrulanamadı."); }
                string yeni = YerelKriptoSaglayici.Sifrele(acik);
                // The new ciphertext must fit in 256 characters, the size of the lookup parameters
                // below, and must decrypt back to the same text.
                if (yeni.Length > 256 || !string.Equals(YerelKriptoSaglayici.Coz(yeni), acik, StringComparison.Ordinal))
                    throw new InvalidOperationException("KSF sağlayıcı dönüşümü doğrulanamadı.");
                plan.Sonra[i] = yeni;
                // A field sourced from api was already verified to re-encrypt to its stored text,
                // so only dll-sourced fields can count as changed.
                if (!string.Equals(eski, yeni, StringComparison.Ordinal)) plan.DegisenAlanSayisi++;
                // The first configured field supplies the trimmed identity number. The plan is
                // rejected below if that number is empty or fails TcGecerliMi.
                if (i == 0) plan.Tc = Kirp(acik);
            }
            if (!TcGecerliMi(plan.Tc)) throw new InvalidOperationException("Hedef KSF kimliği doğrulanamadı.");
            return plan;
        }

        /// <summary>
        /// Reads the plan outside any transaction, then finds KSF rows whose stored identity
        /// matches either encryption of the same number, counting today's non-deleted admissions
        /// for each. Only reads are made. Live mode requires exactly one candidate, that it is the
        /// target, no admission today, and an identity field sourced from the assembly. For
        /// example, a person stored once under each encryption gives aday=2 and is refused.
        /// </summary>
        private static KsfUyumPlani KsfUyumOnKontrolu(Assembly kutuphane, int ksfId, bool canli)
        {
            object context = Activator.CreateInstance(TipiBul(kutuphane, "HastaKabulLibrary.HastaKabulDB"));
            try
            {
                SqlConnection conn = KsfYerelBaglantisiniAc(context);
                KsfUyumPlani plan = KsfUyumPlaniniOku(kutuphane, conn, null, ksfId);
                int aday = 0, bugun = 0; bool hedefVar = false;
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandTimeout = 15;
                    // Today runs from midnight of the server's current date up to the next
                    // midnight, and rows with SILINDI null count as not deleted.
                    cmd.CommandText = @"SELECT k.KSFID,
 (SELECT COUNT(*) FROM dbo.HASTA_KABUL h WHERE h.KSFID=k.KSFID
  AND (h.SILINDI=0 OR h.SILINDI IS NULL)
  AND h.KAYITTARIHI>=CONVERT(date,GETDATE())
  AND h.KAYITTARIHI<DATEADD(day,1,CONVERT(date,GETDATE()))) AS BUGUN
FROM dbo.KSF k WHERE k.TCKIMLIKNO IN (@dll,@api) ORDER BY k.KSFID";
                    // Both encrypted forms are searched, so a row stored under either scheme is
                    // found for the same identity number.
                    cmd.Parameters.Add("@dll", SqlDbType.NVarChar, 256).Value = DllTcSifrele(kutuphane, plan.Tc);
                    cmd.Parameters.Add("@api", SqlDbType.NVarChar, 256).Value = YerelKriptoSaglayici.Sifrele(plan.Tc);
                    using (SqlDataReader r = cmd.ExecuteReader())
                        while (r.Read()) { aday++; if (r.GetInt32(0)==ksfId) hedefVar=true; int gunluk=r.GetInt32(1); bugun+=gunluk;
                            Console.WriteLine("SIRSIZ_UYUM_KSF_ADAY={0}|bugun_kabul={1}", r.GetInt32(0), gunluk); }
                }
                // Each field line reports its source and whether its value would change. The
                // summary states yazma=0 because nothing is written here.
                for (int i=0;i<KsfKriptoAlanlari.Length;i++) Console.WriteLine("SIRSIZ_UYUM_ALAN={0}|kaynak={1}|degisecek={2}", KsfKriptoAlanlari[i], plan.Kaynak[i], string.Equals(plan.Once[i],plan.Sonra[i],StringComparison.Ordinal)?0:1);
                Console.WriteLine("SIRSIZ_UYUM_ONKONTROL=ksfid={0};aday={1};bugun_kabul={2};degisen_alan={3};yazma=0", ksfId,aday,bugun,plan.DegisenAlanSayisi);
                if (canli && (aday!=1 || !hedefVar || bugun!=0)) throw new InvalidOperationException("Mükerrer kişi veya bugünkü sıra nedeniyle yeni sıra çağrılmadı.");
                if (canli && plan.Kaynak[0] != "dll") throw new InvalidOperationException("Hedef kimlik eski kiosk sorgusuna uygun değil; yeni sıra çağrılmadı.");
                return plan;
            }
            finally { IDisposable d = context as IDisposable; if(d!=null) d.Dispose(); }
        }
    }
}
