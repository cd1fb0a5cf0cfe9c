/*
 * Runs offline tests and console diagnostics for the registry (USS) patient lookup path.
 * HastaCozumUssTestleri drives HastaCozUssIleTamamla and HastaUssSonucunuV1Yap with in-memory
 * fakes, and counts how often the registry and unit-list delegates are called. The kiosk,
 * log-history and header diagnostics all do the same setup in the same order: locate the
 * application directory, validate and load the library, set the current directory, prepare the
 * local DLL connection, then call AsmHazirla, and only after that reflect into library types. They
 * read the library's LOG table through its own context, decrypt each entry with DllSifreCoz and
 * replace 11-digit runs before printing. YerelLoginBakimi separately inspects, and can enable, a
 * Windows login on the local SQL Express instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reflection;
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
        /// Accepts only the single argument --hasta-coz-uss-test and throws on anything else.
        /// Returns 0 after every assertion passes, and a failing assertion throws with its index.
        /// </summary>
        private static int HastaCozumUssTestleri(string[] args)
        {
            if (args.Length != 1 || args[0] != "--hasta-coz-uss-test")
                throw new InvalidOperationException("istek_gecersiz");
            // sayi counts assertions, ag counts registry delegate calls and db counts unit-list
            // delegate calls. The tests compare these counters to prove which sources a call
            // actually consulted.
            var sayi = 0;
            var ag = 0;
            var db = 0;
            // sayi is incremented before the check, so the message carries the 1-based index of
            // the failing assertion; a failure in the third call reports 3.
            Action<bool> TestDogru = delegate(bool kosul)
            {
                sayi++;
                if (!kosul) throw new InvalidOperationException("USS test doğrulaması başarısız: " + sayi);
            };
            var birim = new HastaUssTestYerelBirim
            {
                AileHekimligiBirimiID = 3,
                BirimKodu = "3807069",
                CkysBirimKodu = 333993,
                Durum = true
            };
            var birimler = new List<object> { birim };
            var u = new HastaUssTestHasta
            {
                hastaAdSoyad = "TEST COK AD SOYAD",
                hekimAdSoyad = "USS TEST HEKIM",
                birimBilgileri = new HastaUssTestBirimBilgileri
                {
                    adi = "TEST BIRIM",
                    adresi = "TEST ADRES",
                    kodu = 333993L
                }
            };
            // Both fakes return the same shared objects each time. Mutating u, birim or birimler
            // later in the method therefore changes what every following call sees.
            Func<object> hasta = () => { ag++; return u; };
            Func<List<object>> liste = () => { db++; return birimler; };

            // A local record that already has a unit id and code, used to show that a complete
            // local hit skips the registry.
            var yerel = new HastaCozumSonucu
            {
                bulundu = true,
                ksf_id = 12,
                ad = "YEREL",
                soyad = "TEST",
                aile_hekimi = "YEREL HEKIM",
                kayitli_birim_id = 3,
                kayitli_birim_kodu = "3807069"
            };
            // The same instance comes back by reference, and neither delegate runs.
            TestDogru(object.ReferenceEquals(HastaCozUssIleTamamla(yerel, 2, hasta, liste), yerel)
                && ag == 0 && db == 0);

            var bos = new HastaCozumSonucu();
            // With 0 as the second argument, an empty result is also returned untouched and the
            // registry is not called.
            TestDogru(object.ReferenceEquals(HastaCozUssIleTamamla(bos, 0, hasta, liste), bos) && ag == 0);

            // Politika: yerel kayıt varken USS'e gidilmez.
            var cakisma = new HastaCozumSonucu
            {
                bulundu = true,
                uyari_kodu = "hasta_birim_celiskisi"
            };
            // A local hit that carries a conflict warning is returned as-is. ag staying 0 shows
            // the warning does not trigger a registry lookup.
            TestDogru(object.ReferenceEquals(HastaCozUssIleTamamla(cakisma, 2, hasta, liste), cakisma)
                && ag == 0);

            // An empty local result with 2 causes exactly one registry call and one unit-list
            // call, and the result is tagged kaynak "uss".
            var ussden = HastaCozUssIleTamamla(bos, 2, hasta, liste);
            TestDogru(ussden.bulundu && ussden.kaynak == "uss" && ag == 1 && db == 1);
            TestDogru(ussden.kayitli_birim_id == 3 && ussden.kayitli_birim_kodu == "3807069");
            // The last word becomes soyad and the rest becomes ad: "TEST COK AD SOYAD" gives ad
            // "TEST COK AD" and soyad "SOYAD". The hekim name is copied unchanged.
            TestDogru(ussden.ad == "TEST COK AD" && ussden.soyad == "SOYAD" && ussden.aile_hekimi == "USS TEST HEKIM");
            TestDogru(ussden.kayitli_birim_adresi == "TEST ADRES" && ussden.kayitli_il == "");
            var sozlesme = new JavaScriptSerializer();
            // A round trip through JavaScriptSerializer pins the public JSON shape: exactly 15
            // keys, kayitli_birim_adresi present and no tc key. Adding, removing or renaming a
            // public member of the result fails this check.
            var sozlesmeSozluk = sozlesme.DeserializeObject(sozlesme.Serialize(ussden)) as Dictionary<string, object>;
            TestDogru(sozlesmeSozluk != null && sozlesmeSozluk.Count == 15
                && sozlesmeSozluk.ContainsKey("kayitli_birim_adresi") && !sozlesmeSozluk.ContainsKey("tc"));

            // A null registry answer produces the not-found warning. db stays at 1, which shows
            // the unit list is not loaded when no patient comes back.
            ussden = HastaCozUssIleTamamla(bos, 2, () => { ag++; return null; }, liste);
            TestDogru(!ussden.bulundu && ussden.uyari_kodu == "hasta_uss_bulunamadi" && db == 1);
            var hataIletildi = false;
            try { HastaCozUssIleTamamla(bos, 2, () => { ag++; throw new InvalidOperationException("uss_http_reddedildi"); }, liste); }
            catch (InvalidOperationException hata) { hataIletildi = hata.Message == "uss_http_reddedildi"; }
            // The ag counter reaches 3 because this is the third registry call, after the two above.
            // The exception thrown by the registry delegate propagates unchanged
            // rather than becoming a warning code. db staying at 1 shows that the unit list is not
            // loaded when the registry call fails.
            TestDogru(hataIletildi && ag == 3 && db == 1);

            // The local record is reduced to a found patient with no unit and two candidate ids,
            // so that the registry has to supply the unit.
            yerel.kayitli_birim_id = 0;
            yerel.kayitli_birim_kodu = "";
            yerel.kayitli_il = "";
            yerel.aday_ksf_idleri = new[] { 12, 13 };
            // The registry fills in unit id 3, while ksf_id and aday_ksf_idleri are kept from the
            // local record.
            ussden = HastaCozUssIleTamamla(yerel, 2, hasta, liste);
            TestDogru(ussden.ksf_id == 12 && ussden.aday_ksf_idleri.SequenceEqual(new[] { 12, 13 })
                && ussden.kayitli_birim_id == 3);

            // Switches the patient to a CKYS code that no local unit has.
            u.birimBilgileri.kodu = 334086;
            u.birimBilgileri.adi = "KAYSERI BASKA ASM";
            // Called directly, without delegates. An unmatched code leaves the unit id at 0 and
            // the code empty, but the raw code is still exposed as kayitli_ckys "334086".
            ussden = HastaUssSonucunuV1Yap(yerel, u, birimler);
            TestDogru(ussden.kayitli_birim_id == 0 && ussden.kayitli_birim_kodu == ""
                && ussden.kayitli_ckys == "334086" && ussden.kayitli_il == "");
            // Restores the matching code so the following checks resolve to unit 3 again.
            u.birimBilgileri.kodu = 333993;

            // Pasif birim kartta gösterilmez ve özel uyarı döner.
            birim.Durum = false;
            TestDogru(HastaUssSonucunuV1Yap(bos, u, birimler).uyari_kodu == "hasta_birimi_pasif");

            // Aynı CKYS koduna sahip birden çok yerel birim varsa çelişki uyarısı döner.
            birim.Durum = true;
            birimler.Add(new HastaUssTestYerelBirim
            {
                AileHekimligiBirimiID = 2,
                BirimKodu = "3807068",
                CkysBirimKodu = 333993,
                Durum = true
            });
            TestDogru(HastaUssSonucunuV1Yap(bos, u, birimler).uyari_kodu == "hasta_birim_celiskisi");
            birimler.RemoveAt(1);

            // Yerel birim kodu 7 haneli değilse özel uyarı döner.
            birim.BirimKodu = "333993";
            // "333993" has six characters, so it fails the seven-character rule.
            TestDogru(HastaUssSonucunuV1Yap(bos, u, birimler).uyari_kodu == "hasta_birim_kodu_gecersiz");
            birim.BirimKodu = "3807069";

            // USS'te aile hekimi ya da hasta adı yoksa özel uyarı döner.
            u.hekimAdSoyad = "";
            // Each field is restored right after its check, so each of these checks changes only
            // one input.
            TestDogru(HastaUssSonucunuV1Yap(bos, u, birimler).uyari_kodu == "kayitli_hekim_yok");
            u.hekimAdSoyad = "USS TEST HEKIM";
            u.hastaAdSoyad = "";
            TestDogru(HastaUssSonucunuV1Yap(bos, u, birimler).uyari_kodu == "hasta_adi_yok");
            // With the local record as the base, an empty registry name does not replace the local
            // ad; the check compares against yerel.ad.
            TestDogru(HastaUssSonucunuV1Yap(yerel, u, birimler).ad == yerel.ad);

            // Birim bilgisi eksikse özel uyarı döner.
            u.hastaAdSoyad = "TEST";
            u.birimBilgileri = null;
            TestDogru(HastaUssSonucunuV1Yap(bos, u, birimler).uyari_kodu == "kayitli_birim_yok");

            // Only the assertion count is computed; the remaining key=value pairs are fixed text.
            Console.WriteLine(
                "HASTA_COZ_USS_TEST=basarili:{0};gercek_ag=0;SQL=0;sira=0;dis_anahtar=0",
                sayi);
            return 0;
        }


        /// <summary>
        /// Refuses to run unless the machine name matches, ignoring case. Returns 2 if the login
        /// does not exist, and 0 if it is already enabled, is disabled and etkinlestir is false, or
        /// was just enabled. Throws if the session lacks ALTER ANY LOGIN.
        /// </summary>
        private static int YerelLoginBakimi(bool etkinlestir)
        {
            if (!string.Equals(Environment.MachineName, "HASTAKABUL", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Bu işlem yalnız HASTAKABUL cihazında çalışır.");
            // Connects to master on the local SQLEXPRESS instance with Windows authentication and
            // a 5-second connect timeout. The ApplicationName identifies this session on the
            // server.
            var b = new SqlConnectionStringBuilder
            {
                DataSource = ".\\SQLEXPRESS",
                InitialCatalog = "master",
                IntegratedSecurity = true,
                ConnectTimeout = 5,
                ApplicationName = "EskiSistemKoprusuLoginBakim"
            };
            using (var cn = new SqlConnection(b.ConnectionString))
            using (var cm = cn.CreateCommand())
            {
                cn.Open();
                // Prints the session's identity and rights before any change, so the output
                // records which account ran the maintenance.
                cm.CommandText =
                    "SELECT SUSER_SNAME(), IS_SRVROLEMEMBER('sysadmin'),\n"
                    + "                        HAS_PERMS_BY_NAME(NULL, NULL, 'ALTER ANY LOGIN'), DB_NAME()";
                using (var r = cm.ExecuteReader())
                {
                    // A SELECT with no FROM clause always returns exactly one row, so the result
                    // of Read is not checked.
                    r.Read();
                    Console.WriteLine("YEREL_LOGIN_OTURUM=" + r.GetString(0));
                    Console.WriteLine("YEREL_LOGIN_SYSADMIN=" + r.GetValue(1));
                    Console.WriteLine("YEREL_LOGIN_ALTER_YETKISI=" + r.GetValue(2));
                    Console.WriteLine("YEREL_LOGIN_VERITABANI=" + r.GetString(3));
                }
                // type 'U' limits the match to Windows user logins. The parameter keeps the login
                // name out of the SQL text.
                cm.CommandText =
                    "SELECT is_disabled FROM sys.server_principals\n"
                    + "                        WHERE name = @login AND type = 'U'";
                cm.Parameters.AddWithValue("@login", "HASTAKABUL\\HASTAKABUL");
                var disabled = cm.ExecuteScalar();
                // ExecuteScalar returns null when no row matches; that case means the login is
                // absent.
                if (disabled == null || disabled == DBNull.Value)
                {
                    Console.WriteLine("YEREL_LOGIN_DURUM=yok");
                    return 2;
                }
                if (!Convert.ToBoolean(disabled))
                {
                    Console.WriteLine("YEREL_LOGIN_DURUM=etkin");
                    return 0;
                }
                Console.WriteLine("YEREL_LOGIN_DURUM=devre_disi");
                if (!etkinlestir) return 0;

                // The command object is reused, so the leftover @login parameter is cleared before
                // the next query.
                cm.Parameters.Clear();
                cm.CommandText =
                    "SELECT HAS_PERMS_BY_NAME(NULL, NULL, 'ALTER ANY LOGIN')";
                // The permission is checked again right before the ALTER. HAS_PERMS_BY_NAME
                // returns 1 only when the right is held.
                if (Convert.ToInt32(cm.ExecuteScalar()) != 1)
                    throw new UnauthorizedAccessException("SQL oturumunun ALTER ANY LOGIN yetkisi yok.");
                // ALTER LOGIN takes an identifier, not a parameter, so the bracketed name is
                // written directly into the statement.
                cm.CommandText =
                    "ALTER LOGIN [HASTAKABUL\\HASTAKABUL] ENABLE";
                cm.ExecuteNonQuery();
                Console.WriteLine("YEREL_LOGIN_SONUC=etkinlestirildi");
                return 0;
            }
        }

        /// <summary>
        /// Reads an identity number, calls the library's HastaBirimBilgisiGetirV2 through
        /// reflection, and then reports the LOG rows written since the call plus each result
        /// property. It returns 0 even when the call itself fails, because failures are printed as
        /// output.
        /// </summary>
        private static int UssKioskTani(string[] args)
        {
            Console.WriteLine("Eski Sistem Köprüsü — kiosk USS yolu teşhisi (sıra YAZILMAZ)");
            // The number comes from standard input, not from args. A null read is treated as an
            // empty string before validation.
            var tc = (Console.ReadLine() ?? string.Empty).Trim();
            if (!TcGecerliMi(tc)) throw new ArgumentException("T.C. biçimi/checksum geçersiz.");
            uygulamaDizini = SonUygulamaDizininiBul();
            Assembly kutuphane = DllSozlesmesiniDogrula(uygulamaDizini);
            Type asmTipi = TipiBul(kutuphane, AsmTipAdi);
            Environment.CurrentDirectory = uygulamaDizini;
            YerelDllBaglantisiniHazirla(kutuphane, asmTipi);
            AsmHazirla(asmTipi);
            // A failure to prepare the firm code is printed but does not stop the run, so the
            // registry call is still attempted.
            try
            {
                UssFirmaKodunuHazirla(asmTipi);
                Console.WriteLine("USS_KIOSK_FIRMA=hazir");
            }
            catch (Exception hata)
            {
                Console.WriteLine("USS_KIOSK_FIRMA_HATA_B64=" + Base64(HataMesaji(hata)));
            }
            Type ussTipi = TipiBul(kutuphane, "HastaKabulLibrary.Models.ASM+USSIslemleri");
            // Matches only a static method with exactly one string parameter, whether it is public
            // or not.
            MethodInfo metot = ussTipi.GetMethod("HastaBirimBilgisiGetirV2",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                null, new[] { typeof(string) }, null);
            if (metot == null) throw new MissingMethodException(ussTipi.FullName, "HastaBirimBilgisiGetirV2(string)");
            // The highest LOGID is captured before the call, so only rows with a larger id are
            // listed afterwards.
            long oncekiMax = UssLogMax(kutuphane);
            object sonuc = null;
            try
            {
                sonuc = metot.Invoke(null, new object[] { tc });
            }
            catch (Exception hata)
            {
                Console.WriteLine("USS_KIOSK_HATA_B64=" + Base64(HataMesaji(hata)));
            }
            // A fixed 4-second pause before the LOG rows are read. Rows written after that point
            // are not reported.
            Thread.Sleep(TimeSpan.FromSeconds(4));
            UssYeniLoglariYaz(kutuphane, oncekiMax, args.Contains("--log-metni"));
            if (sonuc == null)
            {
                Console.WriteLine("USS_KIOSK_SONUC=<null>");
            }
            else
            {
                // Indexers are skipped because GetValue with null index arguments throws for them.
                // Properties whose names contain "hasta" print only dolu or bos; all others print
                // Base64-encoded text.
                foreach (var ozellik in sonuc.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (ozellik.GetIndexParameters().Length > 0) continue;
                    if (ozellik.Name.IndexOf("hasta", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        var deger = ozellik.GetValue(sonuc, null);
                        Console.WriteLine("USS_KIOSK_" + ozellik.Name + "="
                            + (deger != null && Convert.ToString(deger).Trim().Length != 0 ? "dolu" : "bos"));
                    }
                    else
                    {
                        var deger = ozellik.GetValue(sonuc, null);
                        Console.WriteLine("USS_KIOSK_" + ozellik.Name + "_B64="
                            + Base64(Convert.ToString(deger, CultureInfo.InvariantCulture)));
                    }
                }
            }
            Console.WriteLine("SIRA METODU ÇAĞRILMADI.");
            return 0;
        }

        /// <summary>
        /// Builds the library's database context through reflection and borrows its SqlConnection.
        /// Returns the highest LOGID, or 0 for an empty table because of ISNULL. The context is
        /// disposed in finally when it implements IDisposable.
        /// </summary>
        private static long UssLogMax(Assembly kutuphane)
        {
            var context = Activator.CreateInstance(TipiBul(kutuphane, "HastaKabulLibrary.HastaKabulDB"));
            try
            {
                SqlConnection baglanti = ContextBaglantisi(context);
                // Opens the connection only if the context has not already opened it.
                if (baglanti.State != ConnectionState.Open) baglanti.Open();
                using (var komut = baglanti.CreateCommand())
                {
                    komut.CommandText = "SELECT ISNULL(MAX(LOGID), 0) FROM dbo.LOG";
                    komut.CommandTimeout = 10;
                    return Convert.ToInt64(komut.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
            }
            finally
            {
                var atilabilir = context as IDisposable;
                if (atilabilir != null) atilabilir.Dispose();
            }
        }

        /// <summary>
        /// Lists at most 50 LOG rows with LOGID above oncekiMax, in ascending id order. Any read
        /// failure is printed instead of thrown, so the kiosk diagnostic still reaches its result
        /// output.
        /// </summary>
        private static void UssYeniLoglariYaz(Assembly kutuphane, long oncekiMax, bool metinGoster)
        {
            var context = Activator.CreateInstance(TipiBul(kutuphane, "HastaKabulLibrary.HastaKabulDB"));
            try
            {
                try
                {
                    SqlConnection baglanti = ContextBaglantisi(context);
                    if (baglanti.State != ConnectionState.Open) baglanti.Open();
                    using (var komut = baglanti.CreateCommand())
                    {
                        komut.CommandText = "SELECT TOP 50 LOGID, ISLEMTURU, ACIKLAMA FROM dbo.LOG WHERE LOGID > @id ORDER BY LOGID";
                        // A BigInt parameter matches the long id that UssLogMax returns.
                        komut.Parameters.Add("@id", SqlDbType.BigInt).Value = oncekiMax;
                        komut.CommandTimeout = 10;
                        var adet = 0;
                        using (var okuyucu = komut.ExecuteReader())
                        {
                            while (okuyucu.Read())
                            {
                                adet++;
                                // A null ACIKLAMA column becomes an empty string before
                                // decryption.
                                var sifreli = okuyucu.IsDBNull(2) ? string.Empty : Convert.ToString(okuyucu.GetValue(2));
                                // Stays COZULEMEDI if decryption throws, because the catch below
                                // leaves it unchanged.
                                var asama = "COZULEMEDI";
                                string metin = null;
                                try
                                {
                                    var cozulmus = Kirp(DllSifreCoz(kutuphane, sifreli));
                                    // Only text that passes MakulMetin is classified by
                                    // LogAsamasi; anything else is reported as BOS_VEYA_ANLAMSIZ.
                                    asama = MakulMetin(cozulmus) ? LogAsamasi(cozulmus) : "BOS_VEYA_ANLAMSIZ";
                                    if (metinGoster && MakulMetin(cozulmus))
                                        metin = Regex.Replace(cozulmus, "\\d{11}", "[TC]");
                                }
                                catch
                                {
                                    // Çözülemeyen kayıt COZULEMEDI olarak raporlanır.
                                }
                                // The ISLEMTURU value is passed through IzGuvenliTur before it is
                                // printed.
                                Console.WriteLine("USS_KIOSK_LOG id="
                                    + Convert.ToString(okuyucu.GetValue(0), CultureInfo.InvariantCulture)
                                    + " tur=" + IzGuvenliTur(okuyucu.IsDBNull(1) ? "" : Convert.ToString(okuyucu.GetValue(1)))
                                    + " asama=" + asama);
                                if (metin != null)
                                    Console.WriteLine("USS_KIOSK_LOG_METIN_"
                                        + Convert.ToString(okuyucu.GetValue(0), CultureInfo.InvariantCulture)
                                        + "_B64=" + Base64(metin));
                            }
                        }
                        // The count never exceeds 50 because of TOP 50; any further new rows are
                        // not reported.
                        Console.WriteLine("USS_KIOSK_YENI_LOG_SAYISI=" + adet);
                    }
                }
                catch (Exception hata)
                {
                    Console.WriteLine("USS_KIOSK_LOG_OKUMA_HATA_B64=" + Base64(HataMesaji(hata)));
                }
            }
            finally
            {
                var atilabilir = context as IDisposable;
                if (atilabilir != null) atilabilir.Dispose();
            }
        }

        /// <summary>
        /// Summarises the last 30 days of LOG rows whose decrypted text mentions "USS Hasta Birim
        /// Bilgisi", counting them per day by outcome. It keeps the most recent unclassified row so
        /// its masked text can be inspected.
        /// </summary>
        private static int UssLogGecmisi(string[] args)
        {
            var gunSayisi = 30;
            Console.WriteLine("Eski Sistem Köprüsü — USS log geçmişi (salt-okunur)");
            uygulamaDizini = SonUygulamaDizininiBul();
            Assembly kutuphane = DllSozlesmesiniDogrula(uygulamaDizini);
            Type asmTipi = TipiBul(kutuphane, AsmTipAdi);
            Environment.CurrentDirectory = uygulamaDizini;
            YerelDllBaglantisiniHazirla(kutuphane, asmTipi);
            AsmHazirla(asmTipi);
            // Keys are yyyy-MM-dd strings, so days print in date order.
            var gunluk = new SortedDictionary<string, int[]>();
            string sonDigerId = null;
            string sonDigerMetin = null;
            string sonDigerTarih = null;
            var context = Activator.CreateInstance(TipiBul(kutuphane, "HastaKabulLibrary.HastaKabulDB"));
            try
            {
                SqlConnection baglanti = ContextBaglantisi(context);
                if (baglanti.State != ConnectionState.Open) baglanti.Open();
                using (var komut = baglanti.CreateCommand())
                {
                    komut.CommandText = "SELECT LOGID, KAYITTARIHI, ACIKLAMA FROM dbo.LOG WHERE KAYITTARIHI >= @t ORDER BY LOGID";
                    // The window starts 30 days before the current local time, including the time
                    // of day.
                    komut.Parameters.Add("@t", SqlDbType.DateTime).Value = DateTime.Now.AddDays(-gunSayisi);
                    komut.CommandTimeout = 60;
                    using (var okuyucu = komut.ExecuteReader())
                    {
                        while (okuyucu.Read())
                        {
                            string metin;
                            try
                            {
                                metin = Kirp(DllSifreCoz(kutuphane, okuyucu.IsDBNull(2) ? "" : Convert.ToString(okuyucu.GetValue(2))));
                            }
                            catch
                            {
                                // Rows that fail decryption are skipped and are not counted
                                // anywhere.
                                continue;
                            }
                            if (metin == null || metin.IndexOf("USS Hasta Birim Bilgisi", StringComparison.OrdinalIgnoreCase) < 0)
                                continue;
                            var gun = okuyucu.IsDBNull(1)
                                ? "?"
                                : Convert.ToDateTime(okuyucu.GetValue(1)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                            int[] sayac;
                            if (!gunluk.TryGetValue(gun, out sayac))
                            {
                                sayac = new int[4];
                                gunluk[gun] = sayac;
                            }
                            // The first matching phrase wins. A text containing both "başlatıldı"
                            // and "alınamadı" counts only as started.
                            if (metin.IndexOf("başlatıldı", StringComparison.OrdinalIgnoreCase) >= 0) sayac[0]++;
                            else if (metin.IndexOf("boş döndü", StringComparison.OrdinalIgnoreCase) >= 0) sayac[1]++;
                            else if (metin.IndexOf("alınamadı", StringComparison.OrdinalIgnoreCase) >= 0) sayac[2]++;
                            else
                            {
                                // Rows arrive in LOGID order, so the id, date and text kept here
                                // belong to the highest-id unclassified row.
                                sayac[3]++;
                                sonDigerId = Convert.ToString(okuyucu.GetValue(0), CultureInfo.InvariantCulture);
                                sonDigerTarih = okuyucu.IsDBNull(1)
                                    ? "?"
                                    : Convert.ToDateTime(okuyucu.GetValue(1)).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                                sonDigerMetin = Regex.Replace(metin, "\\d{11}", "[TC]");
                            }
                        }
                    }
                }
            }
            finally
            {
                var atilabilir = context as IDisposable;
                if (atilabilir != null) atilabilir.Dispose();
            }
            Console.WriteLine("USS_GECMIS gun | baslatildi | bos_dondu | alinamadi | diger(basarili?)");
            foreach (var satir in gunluk)
                Console.WriteLine("USS_GECMIS " + satir.Key + " | " + satir.Value[0] + " | " + satir.Value[1]
                    + " | " + satir.Value[2] + " | " + satir.Value[3]);
            if (sonDigerId != null)
            {
                Console.WriteLine("USS_GECMIS_SON_DIGER id=" + sonDigerId + " tarih=" + sonDigerTarih);
                Console.WriteLine("USS_GECMIS_SON_DIGER_METIN_B64=" + Base64(sonDigerMetin));
            }
            else Console.WriteLine("USS_GECMIS_SON_DIGER=yok");
            Console.WriteLine("SIRA METODU ÇAĞRILMADI; yalnız okuma.");
            return 0;
        }

        /// <summary>
        /// Selects a unit and reports, for its stored credential parameters and the firm code, only
        /// the lengths before and after decryption. With --saglayici-dene it also tries the local
        /// crypto provider. It then builds the library's HTTP client and prints its base address
        /// and each header's name with its value length.
        /// </summary>
        private static int UssBaslikTani(string[] args)
        {
            Console.WriteLine("Eski Sistem Köprüsü — USS başlık teşhisi (ağ çağrısı YOK)");
            var birimKodu = 0;
            var birimIndeksi = Array.IndexOf(args, "--birim");
            // "--birim 3807069" selects the unit whose code parses to 3807069. A missing or
            // unparsable value leaves 0, which selects the first active unit.
            if (birimIndeksi >= 0 && birimIndeksi + 1 < args.Length) int.TryParse(args[birimIndeksi + 1], out birimKodu);
            uygulamaDizini = SonUygulamaDizininiBul();
            Assembly kutuphane = DllSozlesmesiniDogrula(uygulamaDizini);
            Type asmTipi = TipiBul(kutuphane, AsmTipAdi);
            Environment.CurrentDirectory = uygulamaDizini;
            YerelDllBaglantisiniHazirla(kutuphane, asmTipi);
            AsmHazirla(asmTipi);
            try
            {
                UssFirmaKodunuHazirla(asmTipi);
                Console.WriteLine("UBT_FIRMA=hazir");
            }
            catch (Exception hata)
            {
                Console.WriteLine("UBT_FIRMA_HATA_B64=" + Base64(HataMesaji(hata)));
            }
            object secilenBirim = null;
            object birimDao = BirimDaoGetir(asmTipi);
            MethodInfo listeMetodu = birimDao.GetType().GetMethod("GetAileHekimligiBirimiList",
                BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
            foreach (object birim in (System.Collections.IEnumerable)listeMetodu.Invoke(birimDao, null))
            {
                // A unit counts as active only if Durum is true and Silindi is false.
                var aktif = Convert.ToBoolean(OzellikDegeri(birim, "Durum"))
                    && !Convert.ToBoolean(OzellikDegeri(birim, "Silindi"));
                var kod = OzellikMetni(birim, "BirimKodu");
                Console.WriteLine("UBT_BIRIM kod=" + kod + " id=" + OzellikMetni(birim, "AileHekimligiBirimiID")
                    + " aktif=" + aktif);
                // With a code given, the unit is matched by its BirimKodu number (a leading 0 of
                // the province code included) even if it is inactive. The first match wins.
                int kodSayisi;
                if (secilenBirim == null
                    && (birimKodu == 0 ? aktif : int.TryParse(kod, out kodSayisi) && kodSayisi == birimKodu))
                    secilenBirim = birim;
            }
            if (secilenBirim == null)
            {
                Console.WriteLine("UBT_HATA=birim_yok");
                return 1;
            }
            Console.WriteLine("UBT_SECILEN_BIRIM=" + OzellikMetni(secilenBirim, "BirimKodu"));
            // The parameter reader is looked up by the runtime type of the selected unit plus a
            // string name.
            MethodInfo parametreMetodu = asmTipi.GetMethod("BirimParametreDegerGetir",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                null, new[] { secilenBirim.GetType(), typeof(string) }, null);
            Type sifreTipi = TipiBul(kutuphane, "HastaKabulLibrary.Models.TntCryptoUtils");
            MethodInfo cozMetodu = sifreTipi.GetMethod("AES128_Decrypt",
                BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(string) }, null);
            // For both parameters only lengths and error texts are printed. Errors from reading
            // and from decrypting are collected into one line.
            foreach (var parametre in new[] { "eskrsusername", "eskrspassword" })
            {
                string hamDeger = null;
                string cozulmusDeger = null;
                var hataMetni = "";
                try
                {
                    hamDeger = Convert.ToString(parametreMetodu.Invoke(null, new object[] { secilenBirim, parametre }));
                }
                catch (Exception hata)
                {
                    hataMetni = " ham_hata=" + HataMesaji(hata);
                }
                // Decryption is attempted only for a non-empty raw value; otherwise the decrypted
                // length prints as 0.
                if (!string.IsNullOrEmpty(hamDeger))
                {
                    try
                    {
                        cozulmusDeger = Convert.ToString(cozMetodu.Invoke(null, new object[] { hamDeger }));
                    }
                    catch (Exception hata)
                    {
                        hataMetni = hataMetni + " coz_hata=" + HataMesaji(hata);
                    }
                }
                Console.WriteLine("UBT_PARAM " + parametre + " ham_uzunluk=" + (hamDeger ?? "").Length
                    + " cozulmus_uzunluk=" + (cozulmusDeger ?? "").Length + hataMetni);
            }
            // If the static FirmaKodu field is absent, firmaHam is null and both lengths print as
            // 0.
            FieldInfo firmaAlani = asmTipi.GetField("FirmaKodu",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            string firmaHam = firmaAlani == null ? null : Convert.ToString(firmaAlani.GetValue(null));
            string firmaCozulmus = null;
            var firmaHata = "";
            if (!string.IsNullOrEmpty(firmaHam))
            {
                try
                {
                    firmaCozulmus = Convert.ToString(cozMetodu.Invoke(null, new object[] { firmaHam }));
                }
                catch (Exception hata)
                {
                    firmaHata = " coz_hata=" + HataMesaji(hata);
                }
            }
            Console.WriteLine("UBT_FIRMAKODU ham_uzunluk=" + (firmaHam ?? "").Length
                + " cozulmus_uzunluk=" + (firmaCozulmus ?? "").Length + firmaHata);
            if (Array.IndexOf(args, "--saglayici-dene") >= 0)
            {
                Action<string, string> saglayiciDene = (etiket, ham) =>
                {
                    if (string.IsNullOrEmpty(ham))
                    {
                        Console.WriteLine("UBT_SAGLAYICI " + etiket + "=ham_bos");
                        return;
                    }
                    try
                    {
                        // Only the decrypted length, whether it is all digits and whether it has
                        // GUID shape are printed. An empty result reports sadece_rakam=False.
                        var cozulmus = YerelKriptoSaglayici.Coz(ham);
                        var sadeceRakam = cozulmus.Length > 0 && cozulmus.All(char.IsDigit);
                        var guid = Regex.IsMatch(cozulmus ?? "",
                            "^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$");
                        Console.WriteLine("UBT_SAGLAYICI " + etiket + " cozulmus_uzunluk=" + cozulmus.Length
                            + " sadece_rakam=" + sadeceRakam + " guid=" + guid);
                    }
                    catch (Exception)
                    {
                        Console.WriteLine("UBT_SAGLAYICI " + etiket + "=cozum_basarisiz");
                    }
                };
                // The raw parameters are read again here rather than reused from the loop above.
                var kullaniciHam = Convert.ToString(parametreMetodu.Invoke(null, new object[] { secilenBirim, "eskrsusername" }));
                var parolaHam = Convert.ToString(parametreMetodu.Invoke(null, new object[] { secilenBirim, "eskrspassword" }));
                saglayiciDene("eskrsusername", kullaniciHam);
                saglayiciDene("eskrspassword", parolaHam);
                saglayiciDene("FirmaKodu", firmaHam);
            }
            Type yardimciTipi = TipiBul(kutuphane, "HastaKabulLibrary.USS_YardimciServisler");
            // GetClient is an instance method taking the unit, and it is invoked on a freshly
            // created helper instance.
            MethodInfo istemciMetodu = yardimciTipi.GetMethod("GetClient",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new[] { secilenBirim.GetType() }, null);
            if (istemciMetodu == null)
            {
                Console.WriteLine("UBT_HATA=getclient_yok");
                return 1;
            }
            object istemci;
            try
            {
                istemci = istemciMetodu.Invoke(Activator.CreateInstance(yardimciTipi), new object[] { secilenBirim });
            }
            catch (Exception hata)
            {
                Console.WriteLine("UBT_GETCLIENT_HATA_B64=" + Base64(HataMesaji(hata)));
                // A failed or null client ends the diagnostic with 0, because the outcome has
                // already been printed.
                return 0;
            }
            if (istemci == null)
            {
                Console.WriteLine("UBT_CLIENT=null");
                return 0;
            }
            object baseAdres = istemci.GetType().GetProperty("BaseAddress").GetValue(istemci, null);
            Console.WriteLine("UBT_BASE_ADRES=" + (baseAdres == null ? "<null>" : Convert.ToString(baseAdres)));
            object basliklar = istemci.GetType().GetProperty("DefaultRequestHeaders").GetValue(istemci, null);
            // Each header is read as a key/value pair, and its value parts are joined without a
            // separator before measuring. Parts "ab" and "cde" give uzunluk=5, and the value
            // itself is never printed.
            foreach (object baslik in (System.Collections.IEnumerable)basliklar)
            {
                var ad = Convert.ToString(baslik.GetType().GetProperty("Key").GetValue(baslik, null));
                var deger = new StringBuilder();
                foreach (object parca in (System.Collections.IEnumerable)baslik.GetType().GetProperty("Value").GetValue(baslik, null))
                    deger.Append(Convert.ToString(parca));
                var degerMetni = deger.ToString();
                Console.WriteLine("UBT_BASLIK ad=" + ad + " uzunluk=" + degerMetni.Length);
            }
            Console.WriteLine("SIRA/AG METODU ÇAĞRILMADI.");
            return 0;
        }
    }
}
