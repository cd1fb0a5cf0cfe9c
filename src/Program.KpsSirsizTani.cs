using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Xml;

namespace EskiSistemKoprusu
{
    static partial class Program
    {
        private static void KpsTaniTokenXmliniDogrula(string xml, DateTimeOffset simdi)
        {
            if (string.IsNullOrWhiteSpace(xml) || xml.Length > 65536)
                throw new KpsTaniHatasi("kps_token_bicimi_gecersiz");
            try
            {
                // DTDs are prohibited and no resolver is set, so a DOCTYPE or entity makes Read
                // throw. The catch below maps that to kps_token_bicimi_gecersiz. The 65536 limit
                // matches the length check above.
                var ayarlar = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = 65536,
                    MaxCharactersFromEntities = 0
                };
                int assertionSayisi = 0;
                int kosulSayisi = 0;
                int assertionDerinligi = -1;
                using (StringReader metin = new StringReader(xml))
                using (XmlReader okuyucu = XmlReader.Create(metin, ayarlar))
                {
                    while (okuyucu.Read())
                    {
                        bool saml = okuyucu.NamespaceURI == "urn:oasis:names:tc:SAML:1.0:assertion"
                            || okuyucu.NamespaceURI == "urn:oasis:names:tc:SAML:2.0:assertion";
                        if (okuyucu.NodeType == XmlNodeType.Element && okuyucu.LocalName == "Assertion" && saml)
                        {
                            assertionSayisi++;
                            // Depth is recorded so that only a Conditions element nested below
                            // this Assertion is counted. A Conditions element outside any
                            // Assertion never increments kosulSayisi.
                            assertionDerinligi = okuyucu.Depth;
                        }
                        if (okuyucu.NodeType == XmlNodeType.Element && okuyucu.LocalName == "Conditions"
                            && saml && assertionDerinligi >= 0 && okuyucu.Depth > assertionDerinligi)
                        {
                            kosulSayisi++;
                            string bitis = okuyucu.GetAttribute("NotOnOrAfter");
                            if (string.IsNullOrEmpty(bitis))
                                throw new KpsTaniHatasi("kps_token_bicimi_gecersiz");
                            // The token must stay valid for more than two minutes beyond now. A
                            // NotOnOrAfter of 12:01 with now at 12:00 is already rejected as
                            // expired.
                            if (XmlConvert.ToDateTimeOffset(bitis) <= simdi.AddMinutes(2))
                                throw new KpsTaniHatasi("kps_token_suresi_dolmus");
                            string baslangic = okuyucu.GetAttribute("NotBefore");
                            // NotBefore is optional, but if present it may be at most two minutes
                            // ahead of now to allow clock skew. 12:01 passes at 12:00, while 12:03
                            // fails.
                            if (!string.IsNullOrEmpty(baslangic) && XmlConvert.ToDateTimeOffset(baslangic) > simdi.AddMinutes(2))
                                throw new KpsTaniHatasi("kps_token_henuz_gecerli_degil");
                        }
                        // Resetting depth to -1 at the matching end tag stops a later Conditions
                        // element, outside this Assertion, from being counted.
                        if (okuyucu.NodeType == XmlNodeType.EndElement && okuyucu.LocalName == "Assertion"
                            && saml && okuyucu.Depth == assertionDerinligi)
                            assertionDerinligi = -1;
                    }
                }
                // Exactly one Assertion and one Conditions are required. Two concatenated
                // assertions or a missing Conditions element both count as a format error.
                if (assertionSayisi != 1 || kosulSayisi != 1)
                    throw new KpsTaniHatasi("kps_token_bicimi_gecersiz");
            }
            catch (KpsTaniHatasi)
            {
                // A diagnostic code that is already specific passes through unchanged. Every other
                // parse or date-conversion error becomes a generic format error.
                throw;
            }
            catch (Exception)
            {
                throw new KpsTaniHatasi("kps_token_bicimi_gecersiz");
            }
        }

        private static void KpsTaniTokenTarihiniDogrula(object bitis, DateTime simdi)
        {
            // A non-DateTime value, including DBNull from the table, counts as expired. The same
            // two-minute margin as the XML check applies, but to local time.
            if (!(bitis is DateTime) || (DateTime)bitis <= simdi.AddMinutes(2))
                throw new KpsTaniHatasi("kps_token_suresi_dolmus");
        }

        private static object KpsSureSiniriylaCalistir(Func<object> islem, int sureMs)
        {
            Task<object> gorev = Task.Run(islem);
            // Reading t.Exception marks a faulted task's exception as observed, so a query
            // abandoned after the timeout cannot raise an unobserved-task exception later. The
            // continuation runs only when the task faults.
            gorev.ContinueWith(t => { AggregateException gozlenen = t.Exception; },
                TaskContinuationOptions.NotOnRanToCompletion
                | TaskContinuationOptions.NotOnCanceled
                | TaskContinuationOptions.ExecuteSynchronously);
            try
            {
                // Wait returning false does not stop the query. It keeps running in the background
                // and only its result is dropped. With sureMs = 20000 the caller gets
                // kps_sorgu_zaman_asimi after 20 seconds, whatever the lookup later does.
                if (!gorev.Wait(sureMs))
                    throw new KpsTaniHatasi("kps_sorgu_zaman_asimi");
                // GetAwaiter().GetResult() rethrows the task's own exception rather than an
                // AggregateException. A KpsTaniHatasi thrown inside the work therefore passes
                // straight out, and the catch below only sees AggregateException thrown by Wait.
                return gorev.GetAwaiter().GetResult();
            }
            catch (AggregateException hata)
            {
                // GetBaseException digs through nested AggregateExceptions so a known diagnostic
                // code from inside the work, such as kps_dll_sozlesmesi_uyumsuz, keeps its own
                // code. Any other failure becomes kps_sorgu_hatasi.
                KpsTaniHatasi bilinen = hata.GetBaseException() as KpsTaniHatasi;
                if (bilinen != null)
                    throw bilinen;
                throw new KpsTaniHatasi("kps_sorgu_hatasi");
            }
        }

        private static object KpsTaniCanliSorgula(string token, string tc)
        {
            return KpsSureSiniriylaCalistir(() => HastaKabulAPI.KPSHizmetler.KPSSorgusuYap(token, tc), 20000);
        }

        private static int? KpsTaniServisKodunuOku(object hataBilgisi)
        {
            object deger = OzellikDegeri(hataBilgisi, "Kod");
            // Only a boxed int is accepted, so a long 123 or a string code yields null rather than
            // a converted value.
            return deger is int ? (int?)(int)deger : null;
        }

        private static bool KpsTaniHataVarMi(object hataBilgisi)
        {
            if (hataBilgisi == null) return false;
            Type tur = hataBilgisi.GetType();
            // A shape lacking Kod or Aciklama cannot be inspected, so it is treated as an error
            // rather than assumed clean. A plain object counts as an error.
            if (tur.GetProperty("Kod") == null || tur.GetProperty("Aciklama") == null) return true;
            // An error object with both fields null, such as an empty error block the service
            // always returns, is not an error.
            return OzellikDegeri(hataBilgisi, "Kod") != null
                || OzellikDegeri(hataBilgisi, "Aciklama") != null;
        }

        private static object KpsTaniYanitiniDogrula(object yanit, string tc)
        {
            if (yanit == null)
                throw new KpsTaniHatasi("kps_yanit_bicimi_gecersiz");
            object servisHatasi = OzellikDegeri(yanit, "HataBilgisi");
            // The flags record only whether a description and a result were present. The
            // description text itself is never passed into the exception or printed.
            if (KpsTaniHataVarMi(servisHatasi))
                throw new KpsTaniHatasi("kps_servis_reddetti",
                    KpsTaniServisKodunuOku(servisHatasi),
                    OzellikDegeri(servisHatasi, "Aciklama") != null,
                    OzellikDegeri(yanit, "Sonuc") != null);
            object sonuc = OzellikDegeri(yanit, "Sonuc");
            if (sonuc == null)
                throw new KpsTaniHatasi("kps_kisi_bulunamadi");
            List<object> adaylar = new List<object>();
            string[] kutukTurleri = { "TCVatandasiKisiKutukleri", "MaviKartliKisiKutukleri", "YabanciKisiKutukleri" };
            foreach (string kutukAdi in kutukTurleri)
            {
                object kutuk = OzellikDegeri(sonuc, kutukAdi);
                object kisi = OzellikDegeri(kutuk, "KisiBilgisi");
                // A registry that is missing, flagged with an error at registry or person level,
                // or lacks KisiBilgisi contributes no candidate.
                if (kisi != null && !KpsTaniHataVarMi(OzellikDegeri(kutuk, "HataBilgisi"))
                    && !KpsTaniHataVarMi(OzellikDegeri(kisi, "HataBilgisi")))
                    adaylar.Add(kisi);
            }
            List<object> eslesenler = adaylar.Where(kisi => {
                string kimlik = OzellikMetni(kisi, "TCKimlikNo");
                // Foreign and blue-card records may carry the number under KimlikNo instead of
                // TCKimlikNo.
                if (String.IsNullOrWhiteSpace(kimlik)) kimlik = OzellikMetni(kisi, "KimlikNo");
                return kimlik == tc;
            }).ToList();
            // Exactly one match is required. The same person appearing in two registries counts as
            // a mismatch, as does none.
            if (eslesenler.Count != 1)
                throw new KpsTaniHatasi("kps_kimlik_eslesmedi");
            object temel = OzellikDegeri(eslesenler[0], "TemelBilgisi");
            object dogum = OzellikDegeri(temel, "DogumTarih");
            if (string.IsNullOrWhiteSpace(OzellikMetni(temel, "Ad"))
                || string.IsNullOrWhiteSpace(OzellikMetni(temel, "Soyad"))
                || dogum == null)
                throw new KpsTaniHatasi("kps_kimlik_alanlari_eksik");
            try
            {
                // The DateTime is built only to validate the date. A null month converts to 0 and
                // throws, which is reported as missing fields.
                new DateTime(Convert.ToInt32(OzellikDegeri(dogum, "Yil")), Convert.ToInt32(OzellikDegeri(dogum, "Ay")), Convert.ToInt32(OzellikDegeri(dogum, "Gun")));
            }
            catch (Exception)
            {
                throw new KpsTaniHatasi("kps_kimlik_alanlari_eksik");
            }
            return eslesenler[0];
        }

        private static int KpsSirsizKomut(string[] args)
        {
            Stopwatch sure = Stopwatch.StartNew();
            string asama = "istek";
            try
            {
                if (args.Length == 1 && args[0] == "--kps-sirsiz-test")
                    return KpsSirsizTestleri();
                KpsTaniIstegi istek = KpsTaniIsteginiOku(args);
                // The global flags are set only after argument parsing succeeds, so an invalid
                // request touches no shared state.
                sirsizKip = true;
                asama = "baglanti";
                uygulamaDizini = SonUygulamaDizininiBul();
                Assembly kutuphane = DllSozlesmesiniDogrula(uygulamaDizini);
                Type tip = TipiBul(kutuphane, AsmTipAdi);
                // The working directory moves to the application folder before the DLL-dependent
                // setup. Code invoked from the DLL may resolve relative paths against it.
                System.IO.Directory.SetCurrentDirectory(uygulamaDizini);
                SirsizVeriKaynaginiAyarla(kutuphane);
                SirsizDllBaglan(tip);
                object veriTabani = Activator.CreateInstance(TipiBul(kutuphane, "HastaKabulLibrary.HastaKabulDB"));
                string token;
                string tokenKaynagi;
                try
                {
                    KsfYerelBaglantisiniAc(veriTabani);
                    object birim = KpsTaniBiriminiSec(TabloListesi(veriTabani, "AileHekimligiBirimiTable"), istek.BirimId);
                    asama = "token";
                    // The stored end date is checked before decryption so an expired token is
                    // rejected without running any of the decryptors.
                    KpsTaniTokenTarihiniDogrula(OzellikDegeri(birim, "StsTokenEndOfDate"), DateTime.Now);
                    token = KpsTaniTokeniniCoz(OzellikMetni(birim, "StsTokenEncrypted"),
                        YerelKriptoSaglayici.Coz, YerelKriptoSaglayici.Sifrele,
                        s => (string)InvokeIlkUygun(kutuphane, "kpsSifreCozYeni",
                            new Type[] { typeof(string), typeof(string), typeof(string) }, s, null, null),
                        s => (string)InvokeIlkUygun(kutuphane, "kpsSifreCozEski",
                            new Type[] { typeof(string) }, s), out tokenKaynagi);
                    // UtcNow is used here because the token timestamps carry their own offset,
                    // unlike the local StsTokenEndOfDate above.
                    KpsTaniTokenXmliniDogrula(token, DateTimeOffset.UtcNow);
                    Console.WriteLine("KPS_SIRSIZ_TOKEN birim_id={0};birim_kodu={1};ckys={2};kaynak={3};assertion_dolu=1;tarih_gecerli=1;dis_anahtar=0",
                        istek.BirimId, OzellikMetni(birim, "BirimKodu"), OzellikMetni(birim, "CkysBirimKodu"), tokenKaynagi);
                }
                finally
                {
                    // The database object is disposed before any live query. The network step runs
                    // with no open local connection.
                    IDisposable kaynak = veriTabani as IDisposable;
                    if (kaynak != null) kaynak.Dispose();
                }
                if (!istek.Canli)
                {
                    Console.WriteLine("KPS_SIRSIZ_TANI=token_hazir;ag=0;kisi_yazma=0;yenileme=0;sira=0");
                    return 0;
                }
                asama = "kimlik";
                // Without a KSF id, the identity number comes from one line on stdin, which keeps
                // it off the command line. EOF gives an empty string, which fails TcGecerliMi.
                string tc = istek.KsfId > 0 ? SirsizKsfTc(tip, istek.KsfId)
                    : (Console.ReadLine() ?? "").Trim();
                if (!TcGecerliMi(tc)) throw new KpsTaniHatasi("kps_istek_gecersiz");
                asama = "sorgu";
                object yanit = KpsTaniCanliSorgula(token, tc);
                asama = "yanit";
                KpsTaniYanitiniDogrula(yanit, tc);
                Console.WriteLine("KPS_SIRSIZ_CANLI basarili=1;birim_id={0};kimlik_eslesti=1;ad_dolu=1;soyad_dolu=1;dogum_dolu=1;sure_ms={1};kisi_yazma=0;yenileme=0;sira=0",
                    istek.BirimId, sure.ElapsedMilliseconds);
                return 0;
            }
            catch (Exception ex)
            {
                KpsTaniHatasi bilinen = ex as KpsTaniHatasi;
                string sunucuKodu = bilinen != null && bilinen.ServisKodu.HasValue
                    ? bilinen.ServisKodu.Value.ToString(CultureInfo.InvariantCulture) : "yok";
                string sunucuAciklamasi = bilinen != null && bilinen.ServisAciklamasiVar.HasValue
                    ? (bilinen.ServisAciklamasiVar.Value ? "1" : "0") : "yok";
                string sonucVar = bilinen != null && bilinen.YanitSonucuVar.HasValue
                    ? (bilinen.YanitSonucuVar.Value ? "1" : "0") : "yok";
                // The stage and code are printed, but never the token, identity number or person
                // fields. Unknown exceptions are reduced to kps_tani_hatasi so raw messages do not
                // leak.
                Console.WriteLine("KPS_SIRSIZ_HATA asama={0};kod={1};servis_kod={2};servis_aciklama_var={3};yanit_sonuc_var={4};sure_ms={5};kisi_yazma=0;yenileme=0;sira=0",
                    asama, bilinen == null ? "kps_tani_hatasi" : bilinen.Message, sunucuKodu, sunucuAciklamasi, sonucVar, sure.ElapsedMilliseconds);
                return 2;
            }
        }

        private static int KpsSirsizTestleri()
        {
            int sayi = 0;            Action<bool> dogrula = d => { if (!d) throw new Exception("kps_test_basarisiz"); sayi++; };
            Action<string, Action> sonuc = (bekl, islem) => {
                // If the action returns normally, the plain Exception escapes. It is not a
                // KpsTaniHatasi, so the whole test run fails.
                try { islem(); throw new Exception("kps_test_basarisiz"); }
                catch (KpsTaniHatasi h) { dogrula(h.Message == bekl); }
            };
            KpsTaniIstegi q = KpsTaniIsteginiOku(new string[] { "--kps-sirsiz-tani", "--birim-id", "2" });
            dogrula(q.BirimId == 2);
            q = KpsTaniIsteginiOku(new string[] { "--kps-sirsiz-tani", "--canli", "--ksfid", "1",
                "--birim-id", "2" });
            dogrula(q.Canli && q.KsfId == 1);
            foreach (string[] arg in new string[][] {
                new string[] { "--kps-sirsiz-tani" },
                new string[] { "--kps-sirsiz-tani", "--birim-id", "0" },
                new string[] { "--kps-sirsiz-tani", "--birim-id", "2", "--ksfid", "1" },
                new string[] { "--kps-sirsiz-tani", "--birim-id", "2", "--birim-id", "3" },
                new string[] { "--kps-sirsiz-tani", "--birim-id", "2", "--canli", "--canli" },
                new string[] { "--kps-sirsiz-tani", "--birim-id", "2", "--kalici-stdin" },
                new string[] { "--kps-sirsiz-tani", "--birim-id", "2", "--tc", "11111111110" } })
            {
                sonuc("kps_istek_gecersiz", () => KpsTaniIsteginiOku(arg));
            }
            List<object> birimler = new List<object> {
                new KpsTestBirim { AileHekimligiBirimiID = 2, Durum = true },
                new KpsTestBirim { AileHekimligiBirimiID = 3, Durum = true } };
            dogrula(object.ReferenceEquals(KpsTaniBiriminiSec(birimler, 2), birimler[0]));
            sonuc("kps_birim_bulunamadi", () => KpsTaniBiriminiSec(birimler, 1));
            ((KpsTestBirim)birimler[0]).Silindi = true;
            sonuc("kps_birim_pasif", () => KpsTaniBiriminiSec(birimler, 2));
            ((KpsTestBirim)birimler[0]).Silindi = false;
            ((KpsTestBirim)birimler[0]).Durum = false;
            sonuc("kps_birim_pasif", () => KpsTaniBiriminiSec(birimler, 2));
            ((KpsTestBirim)birimler[0]).Durum = true;
            // The same unit appearing twice must be treated as not found rather than picking the
            // first one.
            birimler.Add(birimler[0]);
            sonuc("kps_birim_bulunamadi", () => KpsTaniBiriminiSec(birimler, 2));
            DateTimeOffset simdi = new DateTimeOffset(2030, 1, 1, 12, 0, 0, TimeSpan.Zero);
            string xml = "<s:Assertion xmlns:s=\"urn:oasis:names:tc:SAML:1.0:assertion\"><s:Conditions NotBefore=\"2030-01-01T11:00:00Z\" NotOnOrAfter=\"2030-01-01T13:00:00Z\" /></s:Assertion>";
            Func<string, string> bos = _ => "";
            string dogrudanKaynak;
            dogrula(KpsTaniTokeniniCoz(xml, bos, bos, bos, bos, out dogrudanKaynak) == xml
                && dogrudanKaynak == "yerel_xml");
            // Each fallback is exercised in turn: the local crypto provider, then the installed
            // API, then the legacy DLL. The source label reports which one produced valid XML.
            dogrula(KpsTaniTokeniniCoz("sentetik", _ => xml, _ => "sentetik",
                bos, bos, out dogrudanKaynak) == xml && dogrudanKaynak == "kurulu_api");
            dogrula(KpsTaniTokeniniCoz("sentetik", bos, bos, _ => xml,
                _ => "sentetik", out dogrudanKaynak) == xml && dogrudanKaynak == "eski_dll");
            sonuc("kps_token_cozulemedi", () => KpsTaniTokeniniCoz("sentetik", bos, bos, bos, bos, out dogrudanKaynak));
            sonuc("kps_token_eksik", () => KpsTaniTokeniniCoz(" ", bos, bos, bos, bos, out dogrudanKaynak));
            sonuc("kps_token_cozulemedi", () => KpsTaniTokeniniCoz("sentetik",
                _ => { throw new Exception("ham_token"); }, bos, bos, bos, out dogrudanKaynak));
            KpsTaniTokenXmliniDogrula(xml, simdi); dogrula(true);
            KpsTaniTokenXmliniDogrula(xml.Replace("SAML:1.0", "SAML:2.0"), simdi); dogrula(true);
            foreach (string bozuk in new string[] { "bozuk", "<Assertion />", "<x />",
                xml.Replace("SAML:1.0", "SAML:2.1"),
                xml.Replace("Conditions", "Diger"),
                xml.Replace("2030-01-01T13:00:00Z", "bozuk"),
                "<x>" + xml + xml + "</x>",
                "<!DOCTYPE x [<!ENTITY e 'x'>]><x>&e;</x>" })
            {
                sonuc("kps_token_bicimi_gecersiz", () => KpsTaniTokenXmliniDogrula(bozuk, simdi));
            }
            sonuc("kps_token_suresi_dolmus", () => KpsTaniTokenXmliniDogrula(
                xml.Replace("13:00:00Z", "12:01:00Z"), simdi));
            sonuc("kps_token_henuz_gecerli_degil", () => KpsTaniTokenXmliniDogrula(
                xml.Replace("11:00:00Z", "12:03:00Z"), simdi));
            // A token ending exactly now falls inside the two-minute margin and is expired.
            sonuc("kps_token_suresi_dolmus", () => KpsTaniTokenTarihiniDogrula(simdi.DateTime, simdi.DateTime));
            sonuc("kps_token_suresi_dolmus", () => KpsTaniTokenTarihiniDogrula(DBNull.Value, simdi.DateTime));
            KpsTaniTokenTarihiniDogrula(simdi.DateTime.AddHours(1), simdi.DateTime); dogrula(true);
            dogrula((string)KpsSureSiniriylaCalistir(() => "test", 5000) == "test");
            sonuc("kps_sorgu_hatasi", () => KpsSureSiniriylaCalistir(() => { throw new Exception("ham_test_hatasi"); }, 5000));
            sonuc("kps_dll_sozlesmesi_uyumsuz", () => KpsSureSiniriylaCalistir(() => { throw new KpsTaniHatasi("kps_dll_sozlesmesi_uyumsuz"); }, 5000));
            // A 1 ms limit against a 100 ms sleep forces the timeout path.
            sonuc("kps_sorgu_zaman_asimi", () => KpsSureSiniriylaCalistir(() => { Thread.Sleep(100); return null; }, 1));
            KpsTestKisi kisi = new KpsTestKisi { TCKimlikNo = "11111111110",
                TemelBilgisi = new KpsTestTemel { Ad = "TEST", Soyad = "KISI",
                    DogumTarih = new KpsTestTarih { Yil = 2000, Ay = 1, Gun = 1 } } };
            KpsTestYanit yanit = new KpsTestYanit { Sonuc = new KpsTestSonuc { TCVatandasiKisiKutukleri =
                new KpsTestKutuk { KisiBilgisi = kisi } } };
            KpsTaniYanitiniDogrula(yanit, "11111111110"); dogrula(true);
            sonuc("kps_yanit_bicimi_gecersiz", () => KpsTaniYanitiniDogrula(null, "11111111110"));
            yanit.HataBilgisi = new object();
            sonuc("kps_servis_reddetti", () => KpsTaniYanitiniDogrula(yanit, "11111111110"));
            yanit.HataBilgisi = null;
            dogrula(KpsTaniServisKodunuOku(null) == null);
            dogrula(KpsTaniServisKodunuOku(new KpsTestHata { Kod = 123,
                Aciklama = "ham_sentetik_yanit" }) == 123);
            // Non-int codes must not be coerced. A string or a long gives no service code.
            dogrula(KpsTaniServisKodunuOku(new KpsTestHata { Kod = "ham_sentetik_yanit" }) == null);
            dogrula(KpsTaniServisKodunuOku(new KpsTestHata { Kod = 123L }) == null);
            dogrula(!KpsTaniHataVarMi(null));
            dogrula(!KpsTaniHataVarMi(new KpsTestHata()));
            dogrula(KpsTaniHataVarMi(new KpsTestHata { Kod = 123 }));
            dogrula(KpsTaniHataVarMi(new KpsTestHata { Aciklama = "ham_sentetik_yanit" }));
            dogrula(KpsTaniHataVarMi(new KpsTestHata { Kod = "beklenmeyen_tur" }));
            dogrula(KpsTaniHataVarMi(new object()));
            yanit.HataBilgisi = new KpsTestHata { Kod = 123,
                Aciklama = "ham_sentetik_yanit" };
            try
            {
                KpsTaniYanitiniDogrula(yanit, "11111111110");
                throw new Exception("kps_test_basarisiz");
            }
            catch (KpsTaniHatasi ex)
            {
                dogrula(ex.Message == "kps_servis_reddetti" && ex.ServisKodu == 123
                    && ex.ServisAciklamasiVar == true && ex.YanitSonucuVar == true);
            }
            yanit.HataBilgisi = new KpsTestHata();
            yanit.Sonuc.TCVatandasiKisiKutukleri.HataBilgisi = new KpsTestHata();
            // Empty error blocks at response, registry and person level must all still pass.
            kisi.HataBilgisi = new KpsTestHata();
            KpsTaniYanitiniDogrula(yanit, "11111111110"); dogrula(true);
            KpsTestSonuc sonucKopyasi = yanit.Sonuc;
            yanit.Sonuc = null;
            sonuc("kps_kisi_bulunamadi", () => KpsTaniYanitiniDogrula(yanit, "11111111110"));
            yanit.Sonuc = sonucKopyasi;
            sonuc("kps_kimlik_eslesmedi", () => KpsTaniYanitiniDogrula(yanit, "11111111111"));
            yanit.HataBilgisi = new KpsTestHata { Kod = 123 };
            sonuc("kps_servis_reddetti", () => KpsTaniYanitiniDogrula(yanit, "11111111110"));
            yanit.HataBilgisi = null;
            kisi.TCKimlikNo = "11111111111";
            sonuc("kps_kimlik_eslesmedi", () => KpsTaniYanitiniDogrula(yanit, "11111111110"));
            kisi.TCKimlikNo = "11111111110"; kisi.TemelBilgisi.Ad = "";
            sonuc("kps_kimlik_alanlari_eksik", () => KpsTaniYanitiniDogrula(yanit, "11111111110"));
            kisi.TemelBilgisi.Ad = "TEST"; kisi.TemelBilgisi.DogumTarih.Ay = null;
            sonuc("kps_kimlik_alanlari_eksik", () => KpsTaniYanitiniDogrula(yanit, "11111111110"));
            kisi.TemelBilgisi.DogumTarih.Ay = 1; kisi.TCKimlikNo = null;
            kisi.KimlikNo = "11111111110";
            yanit.Sonuc.MaviKartliKisiKutukleri = yanit.Sonuc.TCVatandasiKisiKutukleri;
            yanit.Sonuc.TCVatandasiKisiKutukleri = null;
            KpsTaniYanitiniDogrula(yanit, "11111111110"); dogrula(true);
            yanit.Sonuc.YabanciKisiKutukleri = yanit.Sonuc.MaviKartliKisiKutukleri;
            // The same person present in two registries yields two matches and is rejected.
            sonuc("kps_kimlik_eslesmedi", () => KpsTaniYanitiniDogrula(yanit, "11111111110"));
            yanit.Sonuc.MaviKartliKisiKutukleri = null;
            KpsTaniYanitiniDogrula(yanit, "11111111110"); dogrula(true);
            yanit.Sonuc.YabanciKisiKutukleri.HataBilgisi = new object();
            // A registry-level error hides its person, leaving no candidate.
            sonuc("kps_kimlik_eslesmedi", () => KpsTaniYanitiniDogrula(yanit, "11111111110"));
            yanit.Sonuc = null;
            sonuc("kps_kisi_bulunamadi", () => KpsTaniYanitiniDogrula(yanit, "11111111110"));
            Console.WriteLine("KPS_SIRSIZ_TEST=basarili:{0};gercek_ag=0;SQL=0;kisi_yazma=0;yenileme=0;sira=0;dis_anahtar=0", sayi);
            return 0;
        }

        private static int MuayeneSirsizTestleri()
        {
            int sayac = 0;
            Action<bool> denetle = d => { if (!d) throw new Exception("muayene_test_basarisiz"); sayac++; };
            Action<Action> sonuc = action => { try { action(); throw new Exception("muayene_test_basarisiz"); } catch (InvalidOperationException) { } };
            HastaCozumSonucu hasta = new HastaCozumSonucu { bulundu = true, ksf_id = 10,
                ad = "TEST", soyad = "KISI", aile_hekimi = "TEST HEKIM",
                kayitli_birim_kodu = "3807069" };
            // The return value identifies the targeting case: 0 for own patient, 1 for an
            // in-institution guest, 2 for an out-of-province guest. A mismatch between unit,
            // category or province code throws InvalidOperationException.
            denetle(MuayeneHedefiniDogrula(hasta, "3807069", "kendi_hastamiz", "38") == MuayeneKendi);
            sonuc(() => MuayeneHedefiniDogrula(hasta, "3807099", "kendi_hastamiz", "38"));
            sonuc(() => MuayeneHedefiniDogrula(hasta, "3807069", "yabanci_belirsiz", "38"));
            denetle(MuayeneHedefiniDogrula(hasta, "3807068", "kurum_ici_misafir", "38") == MuayeneKurumIci);
            sonuc(() => MuayeneHedefiniDogrula(hasta, "3807068", "kendi_hastamiz", "38"));
            hasta.kayitli_birim_kodu = "0601012";
            denetle(MuayeneHedefiniDogrula(hasta, "3807069", "il_disi_misafir", "06") == MuayeneKurumDisi);
            denetle(MuayeneHedefiniDogrula(hasta, "3807068", "il_disi_misafir", "06") == MuayeneKurumDisi);
            sonuc(() => MuayeneHedefiniDogrula(hasta, "0601099", "il_disi_misafir", "06"));
            sonuc(() => MuayeneHedefiniDogrula(hasta, "3807069", "il_disi_misafir", "07"));
            sonuc(() => MuayeneHedefiniDogrula(hasta, "380706", "il_disi_misafir", "06"));
            hasta.uyari_kodu = "hasta_birim_celiskisi";
            // A unit-conflict warning or an empty family-physician field blocks targeting even
            // when the codes match.
            sonuc(() => MuayeneHedefiniDogrula(hasta, "3807069", "il_disi_misafir", "06"));
            hasta.uyari_kodu = ""; hasta.aile_hekimi = "";
            sonuc(() => MuayeneHedefiniDogrula(hasta, "3807069", "il_disi_misafir", "06"));
            // Zero is accepted only when the final flag is true. Negative values are always
            // rejected.
            denetle(MuayeneSayisi(new Dictionary<string, string> { { "ksf_id", "0" } }, "ksf_id", true) == 0);
            sonuc(() => MuayeneSayisi(new Dictionary<string, string> { { "birim_id", "0" } }, "birim_id", false));
            sonuc(() => MuayeneSayisi(new Dictionary<string, string> { { "ksf_id", "-1" } }, "ksf_id", true));
            Console.WriteLine("MUAYENE_SIRSIZ_TEST={0}/{0};db=0;ag=0;yazma=0", sayac);
            return 0;
        }
    }
}
