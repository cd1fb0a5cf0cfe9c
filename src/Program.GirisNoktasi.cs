/*
 * Command-line entry point that sends each call to one diagnostic or bridge mode and turns any
 * failure into exit code 1 with a report on standard error. Dispatch runs in tiers: two flags are
 * checked before the try block, then exact single-argument commands, then flags found anywhere in
 * the arguments, and finally the options parsed by AyarlariOku, where the first option that is set
 * picks a mode. Most modes load the library through DllSozlesmesiniDogrula, find the type named by
 * AsmTipAdi, make the application directory current, prepare the library connection, construct the
 * type, pause three seconds and then print. Static fields such as uygulamaDizini, ilkAdimModu,
 * gercekSiraCagrisiBasladi and ilkAdimHastaCozumuBasladi carry state into the error handler and
 * SiraDurumuMesaji, which pick their outcome messages from them.
 */
using System;
using System.Reflection;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Runtime.Serialization.Json;

namespace EskiSistemKoprusu
{
    internal static partial class Program
    {
        /// <summary>
        /// Returns the process exit code: 0 from each read-only mode that completes, 1 from the
        /// catch block, or whatever the delegated command methods return.
        /// </summary>
        private static int Main(string[] args)
        {
            // Set before any output so that the Turkish status lines written below keep their
            // characters.
            Console.OutputEncoding = Encoding.UTF8;
            // These two flags are read by substring-free exact match anywhere in args and stored
            // in static fields before any dispatch, so every later path, including the catch
            // block, can see them.
            ilkAdimModu = args.Contains("--ilk-adim-stdin");
            ilkAdimAyrintili = args.Contains("--ilk-adim-ayrintili");
            // These two dispatches sit outside the try block, so an exception thrown by
            // KpsSirsizKomut or KaliciKopruCalistir is not turned into the KÖPRÜ BAŞARISIZ report
            // below.
            if (args.Contains("--kps-sirsiz-tani") || args.Contains("--kps-sirsiz-test"))
                return KpsSirsizKomut(args);
            if (args.Contains("--kalici-stdin"))
                return KaliciKopruCalistir(args.Contains("--gercek-sira-onayi"));
            // Everything from here on reports failures through the shared catch block, including
            // argument errors thrown by AyarlariOku.
            try
            {
                // The commands in this run match only when the flag is the sole argument; the same
                // flag with anything added falls through to the later checks and, if nothing else
                // matches, to AyarlariOku, which rejects it as unknown.
                if (args.Length == 1 && args[0] == "--kiosk-ortam-kesif") return KioskOrtamKesfi();
                if (args.Length == 1 && args[0] == "--kiosk-sorgu-sozlesme") return KioskSorguSozlesmesi();
                if (args.Length == 1 && args[0] == "--ortam-kesif") return OrtamKesfi();
                if (args.Length == 1 && args[0] == "--muayene-sirsiz-test") return MuayeneSirsizTestleri();
                if (args.Length == 1 && args[0] == "--ana-sorgu-test") return AnaSorguTestleri();
                if (args.Length == 1 && args[0] == "--klinik-lab-sozlesme") return KlinikLaboratuvarBosDenetimi();
                if (args.Length == 1 && args[0] == "--melis-akis-test") return MelisIlTestleri();
                if (args.Length == 1 && args[0] == "--klinik-melis-akis") return MelisAkisDok();
                // These three accept an optional second argument and receive the whole args array
                // to read it themselves.
                if ((args.Length == 1 || args.Length == 2) && args[0] == "--klinik-istem") return KlinikIstemKesfi(args);
                if ((args.Length == 1 || args.Length == 2) && args[0] == "--klinik-istem-tum") return KlinikIstemTumBirimler(args);
                if ((args.Length == 1 || args.Length == 2) && args[0] == "--kan-istem-bildirim") return KanIstemBildirim(args);
                if (args.Length == 1 && args[0] == "--kan-istem-izle") return KanIstemIzle();
                if (args.Length == 1 && args[0] == "--kan-istem-izle-test") return KanIstemIzleTest();
                if (args.Length == 1 && args[0] == "--kan-istem-sema") return KanIstemSema(args);
                if (args.Length == 1 && args[0] == "--melis-api-kesfi") return MelisApiKesfi(args);
                if (args.Length == 1 && args[0] == "--klinik-lab") return KlinikLabDok();
                if (args.Length == 1 && args[0] == "--klinik-kapsam") return KlinikKapsamDok();
                if (args.Length == 1 && args[0] == "--klinik-sema") return KlinikSemaDok();
                if (args.Length == 1 && args[0] == "--ana-sorgu-stdin") return AnaSorguStdin();
                if (args.Length == 1 && args[0] == "--ana-sorgu-kalici") return AnaSorguKalici();
                if (args.Length == 1 && args[0] == "--muayene-sirsiz-sozlesme") return MuayeneSirsizSozlesme();
                // Any of these retired flags fails here instead of running. With --ilk-adim-stdin,
                // ilkAdimModu is already true, so the catch block reports the exception only
                // through the short KOPRU_ILK_HATA_TIPI form.
                if (args.Any(a => a == "--sts-aktar-stdin" || a == "--muayene-sirasi-ver" || a == "--muayene-sirasi-ver-stdin" || a == "--hasta-incele-stdin" || a=="--hasta-incele-kisiid-stdin" || a == "--ilk-adim-stdin"))
                    throw new InvalidOperationException("Eski kişi/token hazırlığı emekli edildi; ortak sırsız akışı kullanın.");
                // From here the flags are matched anywhere in args and the first match in this
                // order wins, so combining two of them runs only the earlier one and ignores the
                // rest.
                if (args.Contains("--hasta-coz-tani")) return HastaCozumTanisi(args);
                if (args.Contains("--hasta-coz-uss-tani")) return HastaCozumUssTanisi(args);
                if (args.Contains("--sirsiz-birim-aday")) return SirsizBirimAday(args);
                if (args.Contains("--hasta-coz-uss-test")) return HastaCozumUssTestleri(args);
                if (args.Contains("--sirsiz-incele")) return SirsizIncele(args);
                if (args.Contains("--sirsiz-kiosk-ilk")) return SirsizKioskIlkCagri(args);
                if (args.Contains("--sirsiz-kiosk-sira")) return SirsizKioskSiraDene(args);
                if (args.Contains("--sirsiz-ksf-tc-b64")) return SirsizKsfTcB64(args);
                if (args.Contains("--sirsiz-sifreli-meta")) return SirsizSifreliMeta(args);
                if (args.Contains("--sirsiz-esitleme-yolu-tani")) return SirsizEsitlemeYoluTani(args);
                if (args.Contains("--sirsiz-saglayici-tani")) return SirsizSaglayiciTani(args);
                if (args.Contains("--sirsiz-ksf-uyum-tani") || args.Contains("--sirsiz-ksf-uyum-onar")) return SirsizKsfUyumTanisi(args);
                if (args.Contains("--uss-baslik-tani")) return UssBaslikTani(args);
                if (args.Contains("--uss-saglayici-tani")) return UssSaglayiciTanisi(args);
                if (args.Contains("--uss-saglayici-test")) return UssSaglayiciTestleri(args);
                if (args.Contains("--uss-log-gecmis")) return UssLogGecmisi(args);
                if (args.Contains("--uss-kiosk-tani-stdin")) return UssKioskTani(args);
                if (args.Contains("--yerel-login-durum")) return YerelLoginBakimi(false);
                if (args.Contains("--yerel-login-etkinlestir")) return YerelLoginBakimi(true);
                if (args.Contains("--kiosk-izle")) return KioskIzle(args);
                if (args.Contains("--kiosk-eslesme-stdin")) return KioskEslesme(args);
                if (args.Contains("--kiosk-log-ozeti-stdin")) return KioskLogOzeti(args);
                // Reached only when no earlier command matched. AyarlariOku throws on any token
                // outside its own switch, so every flag handled above must be dispatched before
                // this call.
                var ayarlar = AyarlariOku(args);
                // An explicit --uygulama-dizini wins. Otherwise SonUygulamaDizininiBul supplies
                // the directory, which is kept in a static field for the mode code.
                uygulamaDizini = ayarlar.UygulamaDizini ?? SonUygulamaDizininiBul();

                // The checks below are ordered, and only the first option that is set runs; for
                // example, --yerel-durum together with --sozlesme-dok prints only the type
                // contract.
                if (ayarlar.SozlesmeDok)
                {
                    // This mode and the DLL method listing only read assembly metadata: they
                    // neither change the working directory nor construct the library type.
                    Assembly sozDll = DllSozlesmesiniDogrula(uygulamaDizini);
                    TipSozlesmesiniYaz(sozDll);
                    Console.WriteLine("SIRA METODU ÇAĞRILMADI; yalnız tip sözleşmesi okundu.");
                    return 0;
                }

                if (ayarlar.BirimProfilleri)
                {
                    Assembly kutuphane = DllSozlesmesiniDogrula(uygulamaDizini);
                    Type t = TipiBul(kutuphane, AsmTipAdi);
                    // From this point, relative paths used by the process, including any used by
                    // the loaded library, resolve against the application directory.
                    Environment.CurrentDirectory = uygulamaDizini;
                    YerelDllBaglantisiniHazirla(kutuphane, t);
                    // The constructed instance is discarded, so only its constructor's effects
                    // matter; a fixed three-second pause, not a wait on any signal, separates
                    // construction from the read.
                    Activator.CreateInstance(t); Thread.Sleep(3000); BirimProfilleriniYaz(t);
                    Console.WriteLine("SIRA METODU ÇAĞRILMADI; yalnız birim profilleri okundu.");
                    return 0;
                }

                if (ayarlar.ParametreListesi)
                {
                    Assembly kutuphane = DllSozlesmesiniDogrula(uygulamaDizini);
                    Type t = TipiBul(kutuphane, AsmTipAdi);
                    Environment.CurrentDirectory = uygulamaDizini;
                    YerelDllBaglantisiniHazirla(kutuphane, t);
                    Activator.CreateInstance(t); Thread.Sleep(3000); ParametreListesiniYaz(t);
                    Console.WriteLine("SIRA METODU ÇAĞRILMADI; yalnız parametreler okundu, sır içeren değerler basılmadı.");
                    return 0;
                }

                if (ayarlar.YerelKabulDok)
                {
                    Assembly kutuphane = DllSozlesmesiniDogrula(uygulamaDizini);
                    Type t = TipiBul(kutuphane, AsmTipAdi);
                    Environment.CurrentDirectory = uygulamaDizini;
                    YerelDllBaglantisiniHazirla(kutuphane, t);
                    Activator.CreateInstance(t);
                    Thread.Sleep(3000); YerelKabulSatirlariniYaz(t, ayarlar.YerelKabulSayisi);
                    Console.WriteLine("SIRA METODU ÇAĞRILMADI; yalnız yerel kabul satırları okundu.");
                    return 0;
                }

                // A non-null filter is enough to select this mode, because SonrakiDeger never
                // returns an empty or blank value.
                if (ayarlar.DllMetotFiltre != null)
                {
                    Assembly kutuphane = DllSozlesmesiniDogrula(uygulamaDizini);
                    DllMetotlariniYaz(kutuphane, ayarlar.DllMetotFiltre);
                    Console.WriteLine("SIRA METODU ÇAĞRILMADI; yalnız DLL metadata'sı okundu, metot çağrılmadı.");
                    return 0;
                }

                // The two options combine: enum names need only the loaded assembly, while a day
                // count above zero also constructs the type and reads admission counts for that
                // many days.
                if (ayarlar.KabulSayilariGun > 0 || ayarlar.HastaEnumDok)
                {
                    Assembly kutuphane = DllSozlesmesiniDogrula(uygulamaDizini);
                    Type t = TipiBul(kutuphane, AsmTipAdi);
                    if (ayarlar.HastaEnumDok) HastaEnumlariniYaz(kutuphane);
                    if (ayarlar.KabulSayilariGun > 0)
                    {
                        Environment.CurrentDirectory = uygulamaDizini;
                        YerelDllBaglantisiniHazirla(kutuphane, t);
                        Activator.CreateInstance(t);
                        Thread.Sleep(3000); KabulSayilariniYaz(t, ayarlar.KabulSayilariGun);
                    }
                    Console.WriteLine("SIRA METODU ÇAĞRILMADI; yalnız toplu kabul sayıları/enum adları okundu, hasta verisi okunmadı.");
                    return 0;
                }

                if (ayarlar.YerelSayim)
                {
                    Assembly kutuphane = DllSozlesmesiniDogrula(uygulamaDizini);
                    Type t = TipiBul(kutuphane, AsmTipAdi);
                    Environment.CurrentDirectory = uygulamaDizini;
                    YerelDllBaglantisiniHazirla(kutuphane, t);
                    Activator.CreateInstance(t);
                    Thread.Sleep(3000); YerelSayimlariYaz(t);
                    Console.WriteLine("SIRA METODU ÇAĞRILMADI; yalnız toplu sayım okundu, hasta verisi okunmadı.");
                    return 0;
                }

                // The identity number is checked by TcGecerliMi before the library is loaded, so a
                // malformed value read from stdin fails without touching the DLL.
                if (ayarlar.YolBDogrulaTc != null)
                {
                    if (!TcGecerliMi(ayarlar.YolBDogrulaTc))
                        throw new ArgumentException("T.C. kimlik numarası biçimi/checksum geçersiz.");
                    Assembly kutuphane = DllSozlesmesiniDogrula(uygulamaDizini);
                    Type t = TipiBul(kutuphane, AsmTipAdi);
                    Environment.CurrentDirectory = uygulamaDizini;
                    YerelDllBaglantisiniHazirla(kutuphane, t);
                    Activator.CreateInstance(t);
                    Thread.Sleep(3000);
                    YolBDogrulamasiniYaz(kutuphane, ayarlar.YolBDogrulaTc);
                    Console.WriteLine("SIRA METODU ÇAĞRILMADI; yalnız yerel KSF eşleşmesi okundu.");
                    return 0;
                }

                if (ayarlar.YolBBirimKsfId > 0)
                {
                    Assembly kutuphane = DllSozlesmesiniDogrula(uygulamaDizini);
                    Type t = TipiBul(kutuphane, AsmTipAdi);
                    Environment.CurrentDirectory = uygulamaDizini;
                    YerelDllBaglantisiniHazirla(kutuphane, t);
                    Activator.CreateInstance(t);
                    Thread.Sleep(3000);
                    YolBBiriminiYaz(t, ayarlar.YolBBirimKsfId);
                    Console.WriteLine("SIRA METODU ÇAĞRILMADI; yalnız yerel birim ve profil eşleşmesi okundu.");
                    return 0;
                }

                if (ayarlar.KriptoTani)
                {
                    Assembly kutuphane = DllSozlesmesiniDogrula(uygulamaDizini);
                    Type t = TipiBul(kutuphane, AsmTipAdi);
                    Environment.CurrentDirectory = uygulamaDizini;
                    YerelDllBaglantisiniHazirla(kutuphane, t);
                    Activator.CreateInstance(t);
                    Thread.Sleep(3000);
                    KriptoTanisiYaz(t);
                    Console.WriteLine("SIRA METODU ÇAĞRILMADI; yalnız kripto teşhisi yapıldı.");
                    return 0;
                }

                if (ayarlar.SemaDok)
                {
                    Assembly kutuphane = DllSozlesmesiniDogrula(uygulamaDizini);
                    Type t = TipiBul(kutuphane, AsmTipAdi);
                    Environment.CurrentDirectory = uygulamaDizini;
                    YerelDllBaglantisiniHazirla(kutuphane, t);
                    Activator.CreateInstance(t);
                    Thread.Sleep(3000); SemaDokumuYaz(t, ayarlar.SemaTablolari);
                    Console.WriteLine("SIRA METODU ÇAĞRILMADI; yalnız şema okundu, hasta verisi okunmadı.");
                    return 0;
                }

                // Any non-null code selects this mode, including an empty string, because
                // AyarlariOku turns a missing or blank stdin line into an empty string rather than
                // null.
                if (ayarlar.MhrsListeBirimKodu != null)
                {
                    Assembly kutuphane = DllSozlesmesiniDogrula(uygulamaDizini);
                    Type t = TipiBul(kutuphane, AsmTipAdi);
                    Environment.CurrentDirectory = uygulamaDizini;
                    YerelDllBaglantisiniHazirla(kutuphane, t);
                    Activator.CreateInstance(t);
                    Thread.Sleep(3000); MhrsListesiniYaz(t, ayarlar.MhrsListeBirimKodu);
                    Console.WriteLine("SIRA METODU ÇAĞRILMADI; yalnız yerel MHRS listesi okundu.");
                    return 0;
                }
                // Unlike its neighbours, this mode prepares the connection but neither constructs
                // the type nor pauses before reading; its identity number was already checked in
                // AyarlariOku.
                if (ayarlar.MhrsTcRandevuTc != null)
                {
                    Assembly kutuphane = DllSozlesmesiniDogrula(uygulamaDizini);
                    Type t = TipiBul(kutuphane, AsmTipAdi);
                    Environment.CurrentDirectory = uygulamaDizini;
                    YerelDllBaglantisiniHazirla(kutuphane, t);
                    MhrsTcRandevusunuYaz(t, ayarlar.MhrsTcRandevuTc);
                    Console.WriteLine("SIRA METODU ÇAĞRILMADI; yalnız bugünkü MHRS randevusu salt okunur arandı.");
                    return 0;
                }

                if (ayarlar.MhrsYarinBirimKodu != null)
                {
                    Assembly kutuphane = DllSozlesmesiniDogrula(uygulamaDizini);
                    Type t = TipiBul(kutuphane, AsmTipAdi);
                    Environment.CurrentDirectory = uygulamaDizini;
                    YerelDllBaglantisiniHazirla(kutuphane, t);
                    Activator.CreateInstance(t);
                    Thread.Sleep(3000); MhrsYarinListesiniYaz(t, ayarlar.MhrsYarinBirimKodu);
                    Console.WriteLine("SIRA METODU ÇAĞRILMADI; yarının MHRS listesi salt okunur sorgulandı.");
                    return 0;
                }
                // Checks the DLL contract, the service port and startup without resolving the type
                // or changing the working directory.
                if (ayarlar.BaslangicDogrula)
                {
                    Console.WriteLine("Eski Sistem Köprüsü — başlangıç doğrulaması");
                    Assembly kutuphane = DllSozlesmesiniDogrula(uygulamaDizini);
                    ServisPortunuDogrula(ayarlar.ServisPortu);
                    BaslangiciDogrula(kutuphane);
                    Console.WriteLine("SONUÇ: BAŞLANGIÇ DOĞRULANDI; sıra metodu çağrılmadı.");
                    return 0;
                }

                // Prints KOPRU_YEREL_HASTA as 1 or 0 on its own line, then the detailed local
                // record; both reads use the same checked identity number.
                if (ayarlar.YerelHastaKontrolTc != null)
                {
                    if (!TcGecerliMi(ayarlar.YerelHastaKontrolTc))
                        throw new ArgumentException("T.C. kimlik numarası biçimi/checksum geçersiz.");
                    Assembly kutuphane = DllSozlesmesiniDogrula(uygulamaDizini);
                    Type t = TipiBul(kutuphane, AsmTipAdi);
                    Environment.CurrentDirectory = uygulamaDizini;
                    YerelDllBaglantisiniHazirla(kutuphane, t);
                    Activator.CreateInstance(t);
                    Thread.Sleep(3000);
                    Console.WriteLine("KOPRU_YEREL_HASTA=" + (YerelHastaVarMi(t, ayarlar.YerelHastaKontrolTc) ? "1" : "0"));
                    YerelKesinKayitYaz(t, ayarlar.YerelHastaKontrolTc);
                    Console.WriteLine("SIRA METODU ÇAĞRILMADI; hiçbir hasta veya sıra kaydı oluşturulmadı.");
                    return 0;
                }
                if (ayarlar.YerelDurum)
                {
                    Assembly kutuphane = DllSozlesmesiniDogrula(uygulamaDizini);
                    Type t = TipiBul(kutuphane, AsmTipAdi);
                    Environment.CurrentDirectory = uygulamaDizini;
                    YerelDllBaglantisiniHazirla(kutuphane, t);
                    Activator.CreateInstance(t);
                    Thread.Sleep(3000);
                    YerelDurumuYaz(t);
                    Console.WriteLine("SIRA METODU ÇAĞRILMADI; hiçbir hasta veya sıra kaydı oluşturulmadı.");
                    return 0;
                }
                // Default path when no mode option was given: a dry run that stops after the
                // database and service port checks.
                Console.WriteLine("Eski Sistem Köprüsü — salt okunur dry-run");
                Console.WriteLine("UYARI: Bu araç sıra oluşturma metodunu çağırmaz.\n");

                Assembly dogrulananKutuphane = DllSozlesmesiniDogrula(uygulamaDizini);
                Type asm = TipiBul(dogrulananKutuphane, AsmTipAdi);
                Environment.CurrentDirectory = uygulamaDizini;
                YerelDllBaglantisiniHazirla(dogrulananKutuphane, asm);
                // The database check runs after the connection preparation above, and the port
                // check comes last, so a database failure is reported before any port problem.
                VeritabaniBaglantisiniDogrula(asm);
                ServisPortunuDogrula(ayarlar.ServisPortu);

                Console.WriteLine("\nSONUÇ: DRY-RUN BAŞARILI");
                Console.WriteLine("SIRA METODU ÇAĞRILMADI; hiçbir hasta veya sıra kaydı oluşturulmadı.");
                return 0;
            }
            catch (Exception hata)
            {
                // Three report forms follow, chosen in order: the compatibility form, then the
                // first-step form, then the full message form. Each returns 1.
                Console.Error.WriteLine("\nSONUÇ: KÖPRÜ BAŞARISIZ");
                // --api-uyumu is matched only here; the two KSF compatibility flags also dispatch
                // earlier to SirsizKsfUyumTanisi, so its failures land in this compact form.
                if (args.Contains("--api-uyumu") || args.Contains("--sirsiz-ksf-uyum-tani") || args.Contains("--sirsiz-ksf-uyum-onar"))
                {
                    // Walks to the innermost exception, so a wrapped failure such as an exception
                    // thrown through reflection is reported by its root type. Only the type name
                    // is printed, never the message.
                    Exception kok = hata; while (kok.InnerException != null) kok = kok.InnerException;
                    Console.Error.WriteLine("SIRSIZ_UYUM_HATA_TIPI=" + kok.GetType().Name);
                    // A started queue call takes precedence over started patient resolution when
                    // choosing the closing line, matching the order used by SiraDurumuMesaji.
                    Console.Error.WriteLine(gercekSiraCagrisiBasladi
                        ? "SIRA METODU ÇAĞRILDI; yeniden çağırmadan mevcut kabul kontrol edilmelidir."
                        : (ilkAdimHastaCozumuBasladi ? "SIRA METODU ÇAĞRILMADI; DLL hasta hazırlığı çalıştı."
                           : "SIRA METODU ÇAĞRILMADI; uyum ön kontrolünde duruldu."));
                    return 1;
                }
                // First-step mode also prints only the root exception type, then whether patient
                // resolution had started.
                if (ilkAdimModu)
                {
                    Exception kok = hata; while (kok.InnerException != null) kok = kok.InnerException;
                    Console.Error.WriteLine("KOPRU_ILK_HATA_TIPI=" + kok.GetType().Name);
                    Console.Error.WriteLine(ilkAdimHastaCozumuBasladi
                        ? "SIRA METODU ÇAĞRILMADI; DLL kişi kaydını oluşturmuş/güncellemiş olabilir."
                        : "SIRA METODU ÇAĞRILMADI; hasta çözümü başlatılmadı.");
                    return 1;
                }
                // Only this form prints the full text from HataMesaji, then a Base64 copy of the
                // same text on a KOPRU_HATA_B64 line, then the queue status line.
                string m = HataMesaji(hata); Console.Error.WriteLine(m);
                Console.Error.WriteLine("KOPRU_HATA_B64=" + Base64(m));
                Console.Error.WriteLine(SiraDurumuMesaji());
                return 1;
            }
        }

        /// <summary>
        /// What a failed request may have left behind, by how far the queue work had got; also
        /// printed by the persistent bridge after each failed request.
        /// </summary>
        private static string SiraDurumuMesaji()
        {
            // The queue-call flag is checked first: if both flags are set, the message asks for
            // the record to be checked without a repeat call; if only patient resolution started,
            // it warns that the person record may have changed.
            return gercekSiraCagrisiBasladi
                ? "SIRA METODU ÇAĞRILDI; sonuç alınamadı. Mükerrer çağrı yapmadan kayıt kontrol edilmelidir."
                : (ilkAdimHastaCozumuBasladi ? "SIRA METODU ÇAĞRILMADI; DLL kişi kaydını oluşturmuş/güncellemiş olabilir."
                   : "SIRA METODU ÇAĞRILMADI; hiçbir hasta veya sıra kaydı oluşturulmadı.");
        }

        /// <summary>
        /// Parses the remaining arguments in one pass, then reads any stdin values the flags asked
        /// for; it throws ArgumentException on unknown tokens, missing values and invalid numbers.
        /// </summary>
        private static Ayarlar AyarlariOku(string[] args)
        {
            var a = new Ayarlar();
            // The loop index is shared with SonrakiDeger and the optional-value cases, which
            // advance it past consumed values; a repeated value option keeps its last value.
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--uygulama-dizini":
                        // SonrakiDeger does not check for a leading dash, so the next token is
                        // taken as the directory even when it looks like a flag.
                        a.UygulamaDizini = SonrakiDeger(args, ref i);
                        break;
                    case "--servis-portu":
                        string deger = SonrakiDeger(args, ref i);
                        int port;
                        // Accepts 1 to 65535; for example, 0, 70000 or a non-number throw with the
                        // offending value in the message. Parsing uses the current culture.
                        if (!int.TryParse(deger, out port) || port < 1 || port > 65535)
                            throw new ArgumentException("Geçersiz servis portu: " + deger);
                        a.ServisPortu = port;
                        break;
                    case "--yerel-hasta-kontrol-stdin": a.YerelHastaKontrolStdin = true; break;
                    case "--yerel-durum": a.YerelDurum = true; break;
                    case "--baslangic-dogrula": a.BaslangicDogrula = true; break;
                    case "--sozlesme-dok": a.SozlesmeDok = true; break;
                    case "--parametre-listesi": a.ParametreListesi = true; break;
                    case "--birim-profilleri": a.BirimProfilleri = true; break;
                    case "--mhrs-liste-stdin": a.MhrsListeStdin = true; break;
                    case "--mhrs-yarin-stdin": a.MhrsYarinStdin = true; break;
                    case "--mhrs-tc-randevu-stdin": a.MhrsTcRandevuStdin = true; break;
                    // The count is optional and taken only when the next token does not start with
                    // a double dash. A non-numeric token makes Convert.ToInt32 throw
                    // FormatException rather than ArgumentException, and no range is enforced.
                    case "--yerel-kabul-dok": a.YerelKabulDok = true; if (i+1<args.Length && !args[i+1].StartsWith("--")) a.YerelKabulSayisi = Convert.ToInt32(args[++i],System.Globalization.CultureInfo.InvariantCulture); break;
                    // The optional table list is stored exactly as given; splitting or checking it
                    // is left to SemaDokumuYaz.
                    case "--sema-dok": a.SemaDok = true; if (i+1<args.Length && !args[i+1].StartsWith("--")) a.SemaTablolari = args[++i]; break;
                    case "--kripto-tani": a.KriptoTani = true; break;
                    case "--yerel-sayim": a.YerelSayim = true; break;
                    // Defaults to one day; an optional value is clamped into 1 to 90, so 0 or -5
                    // become 1 and 120 becomes 90.
                    case "--kabul-sayilari": a.KabulSayilariGun = 1; if(i+1<args.Length&&!args[i+1].StartsWith("--")) a.KabulSayilariGun=Math.Max(1,Math.Min(90,Convert.ToInt32(args[++i],System.Globalization.CultureInfo.InvariantCulture))); break;
                    case "--hasta-enum-dok": a.HastaEnumDok = true; break;
                    case "--dll-metot-dok": a.DllMetotFiltre = SonrakiDeger(args, ref i); break;
                    case "--yol-b-dogrula-stdin": a.YolBDogrulaStdin = true; break;
                    case "--yol-b-birim-stdin": a.YolBBirimStdin = true; break;
                    // Help ends the process at once with exit code 0, so later arguments are never
                    // parsed and no stdin line is read.
                    case "--yardim":
                    case "-h":
                        YardimiYaz();
                        Environment.Exit(0);
                        break;
                    default:
                        // Any token not listed above, including the stray value after a flag that
                        // takes none, ends parsing with this error.
                        throw new ArgumentException("Bilinmeyen argüman: " + args[i]);
                }
            }
            // The stdin reads happen only after the whole loop and in this fixed order, one line
            // each, so when several stdin flags are given their lines must come in this order. End
            // of input becomes an empty string.
            if (a.YerelHastaKontrolStdin) a.YerelHastaKontrolTc = (Console.ReadLine()??string.Empty).Trim();
            if (a.YolBDogrulaStdin)
                a.YolBDogrulaTc = (Console.ReadLine()??string.Empty).Trim();
            if (a.YolBBirimStdin)
            {
                int ksf;
                // Accepts a positive integer in invariant culture after trimming; for example, "
                // 42 " gives 42, while 0, -3, an empty line or end of input throw.
                if (!int.TryParse((Console.ReadLine()??string.Empty).Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out ksf) || ksf <= 0)
                    throw new ArgumentException("stdin'de geçerli KSFID beklenir.");
                a.YolBBirimKsfId=ksf;
            }
            // Both MHRS unit codes are stored trimmed and unchecked, and an empty line still
            // selects its mode in Main.
            if (a.MhrsListeStdin) a.MhrsListeBirimKodu=(Console.ReadLine()??string.Empty).Trim();
            if (a.MhrsYarinStdin) a.MhrsYarinBirimKodu=(Console.ReadLine()??string.Empty).Trim();
            // Unlike the other identity-number inputs, which Main checks, this one is validated
            // here, so an invalid number fails during parsing.
            if (a.MhrsTcRandevuStdin) { string tc=(Console.ReadLine()??string.Empty).Trim(); if(!TcGecerliMi(tc))throw new ArgumentException("Geçerli T.C. kimlik numarası gerekli."); a.MhrsTcRandevuTc=tc; }
            return a;
        }

        /// <summary>
        /// Moves the shared index onto the value and returns it; the caller's loop increment then
        /// moves past it.
        /// </summary>
        private static string SonrakiDeger(string[] args, ref int indeks)
        {
            indeks++;
            // Fails when the flag is the last token or its value is empty or only whitespace.
            if (indeks >= args.Length || string.IsNullOrWhiteSpace(args[indeks]))
                throw new ArgumentException("Argüman değeri eksik.");
            return args[indeks];
        }
    }
}
