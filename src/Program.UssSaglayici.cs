using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;

namespace EskiSistemKoprusu {
    internal static partial class Program {
        private static object UssSorguBiriminiGetir(Assembly kutuphane, int birimId) {
            // A non-positive id is treated the same as a missing unit.
            if (birimId <= 0) throw new InvalidOperationException("uss_birim_bulunamadi");
            object ksf = Activator.CreateInstance(TipiBul(kutuphane, "HastaKabulLibrary.HastaKabulDB"));
            try {
                KsfYerelBaglantisiniAc(ksf);
                // The first unit whose AileHekimligiBirimiID matches is taken. The diagnostic selector further
                // down instead requires exactly one match.
                object birim = TabloListesi(ksf, "AileHekimligiBirimiTable").FirstOrDefault(x => OzellikSayisi(x, "AileHekimligiBirimiID") == birimId);
                if (birim == null) throw new InvalidOperationException("uss_birim_bulunamadi");
                if (!HastaProfiliAktif(birim)) throw new InvalidOperationException("uss_birim_pasif");
                return birim;
            } finally {
                IDisposable yikim = ksf as IDisposable;
                if (yikim != null) yikim.Dispose();
            }
        }

        private static bool UssKimlikMetniGecerli(string baslik, string deger) {
            // Every header value must be non-blank, at most 256 characters and free of control
            // characters, so CR/LF cannot reach a header. The user name must also pass the TC
            // check, and the application code must be a hyphenated GUID ("D" format).
            if (string.IsNullOrWhiteSpace(deger) || deger.Length > 256 || deger.Any(char.IsControl)) return false;
            if (baslik == "KullaniciAdi") return TcGecerliMi(deger);
            if (baslik == "UygulamaKodu") { Guid s; return Guid.TryParseExact(deger, "D", out s); }
            // Any header name other than the three known ones is rejected.
            return baslik == "Sifre";
        }

        private static string UssKimlikAlaniniCoz(Assembly kutuphane, string baslik, string ham, out string kaynak) {
            kaynak = "";
            string hata = baslik == "UygulamaKodu" ? "uss_uygulama_kodu_cozulemedi" : "uss_birim_parametresi_cozulemedi";
            // An empty raw value fails before any decoding: a user name or password with the
            // decode-failure code below, the application code with its own not-ready code.
            if (string.IsNullOrWhiteSpace(ham)) throw new InvalidOperationException(baslik == "UygulamaKodu" ? "uss_uygulama_kodu_hazir_degil" : hata);
            // The installed API is tried before the old DLL. A decoded value is accepted only if
            // it passes the format check for its header; otherwise the next source is tried.
            foreach (bool apiDene in new[] { true, false }) {
                string deger;
                if (KsfAlaniniCozmeyiDene(kutuphane, "USS", ham, apiDene, out deger) && UssKimlikMetniGecerli(baslik, deger)) {
                    kaynak = apiDene ? "kurulu_api" : "eski_dll";
                    return deger;
                }
            }
            throw new InvalidOperationException(hata);
        }

        private static void UssKimlikBasliklariniAyarla(HttpClient istemci, string kullanici, string sifre, string firma) {
            string[] adlar = new[] { "KullaniciAdi", "Sifre", "UygulamaKodu" };
            string[] degerler = new[] { kullanici, sifre, firma };
            for (int n = 0; n < adlar.Length; n++) {
                // All three values are validated before any header is touched, so a failure leaves
                // the client's headers unchanged.
                if (!UssKimlikMetniGecerli(adlar[n], degerler[n])) throw new InvalidOperationException(n == 2 ? "uss_uygulama_kodu_cozulemedi" : "uss_birim_parametresi_cozulemedi");
            }
            // Remove runs before Add so each header ends with exactly one value, even if the
            // client already carried one; the self-test checks for a count of 1.
            for (int n = 0; n < adlar.Length; n++) { istemci.DefaultRequestHeaders.Remove(adlar[n]); istemci.DefaultRequestHeaders.Add(adlar[n], degerler[n]); }
        }

        private static void UssAdresiniDogrula(Uri adres) {
            // Only https to the fixed service host on the default port with no user info is
            // allowed. The host comparison ignores case.
            if (adres == null || !adres.IsAbsoluteUri || adres.Scheme != "https" || !string.Equals(adres.Host, "ussservis.saglik.gov.tr", StringComparison.OrdinalIgnoreCase) || !adres.IsDefaultPort || !string.IsNullOrEmpty(adres.UserInfo)) throw new InvalidOperationException("uss_servis_adresi_gecersiz");
        }

        private static HttpClient UssSaglayiciIstemcisiniHazirla(Assembly kutuphane, Type asmTipi, object birim, out string kaynaklar) {
            kaynaklar = "";
            // Any failure while preparing the firm code is reported as "not ready", and the
            // original exception is dropped.
            try { UssFirmaKodunuHazirla(asmTipi); }
            catch (Exception) { throw new InvalidOperationException("uss_uygulama_kodu_hazir_degil"); }
            // The library method is looked up by its exact parameter types (the unit's runtime
            // type and string); a missing match means the library does not fit this contract.
            MethodInfo getirici = asmTipi.GetMethod("BirimParametreDegerGetir", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { birim.GetType(), typeof(string) }, null);
            if (getirici == null) throw new InvalidOperationException("uss_dll_sozlesmesi_uyumsuz");
            string k, s, f;
            string kullanici = UssKimlikAlaniniCoz(kutuphane, "KullaniciAdi", Convert.ToString(getirici.Invoke(null, new[] { birim, "eskrsusername" })), out k);
            string sifre = UssKimlikAlaniniCoz(kutuphane, "Sifre", Convert.ToString(getirici.Invoke(null, new[] { birim, "eskrspassword" })), out s);
            FieldInfo firma = asmTipi.GetField("FirmaKodu", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            string firmaKodu = UssKimlikAlaniniCoz(kutuphane, "UygulamaKodu", firma == null ? null : Convert.ToString(firma.GetValue(null)), out f);
            Type yardimci = TipiBul(kutuphane, "HastaKabulLibrary.USS_YardimciServisler");
            MethodInfo clientKurucu = yardimci.GetMethod("GetClient", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { birim.GetType(), typeof(string) }, null);
            if (clientKurucu == null) throw new InvalidOperationException("uss_dll_sozlesmesi_uyumsuz");
            // The client built by the library is used only as a source of its base address and
            // Accept headers, then disposed; the returned client is built here with its own
            // timeout, size cap and no redirects.
            using (HttpClient eski = clientKurucu.Invoke(Activator.CreateInstance(yardimci), new object[] { birim, UssHastaServisKoku }) as HttpClient) {
                if (eski == null) throw new InvalidOperationException("uss_dll_sozlesmesi_uyumsuz");
                UssAdresiniDogrula(eski.BaseAddress);
                // The base must be the bare host root with no query, so relative paths resolved
                // against it cannot inherit a path prefix or query from the library.
                if (eski.BaseAddress.AbsolutePath != "/" || !string.IsNullOrEmpty(eski.BaseAddress.Query)) throw new InvalidOperationException("uss_dll_sozlesmesi_uyumsuz");
                // Redirects are disabled so a 3xx answer reaches the status check as a failure;
                // the self-test expects one call and http 302 for a Found reply.
                HttpClient yeni = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
                try {
                    yeni.BaseAddress = eski.BaseAddress;
                    yeni.Timeout = TimeSpan.FromSeconds(20);
                    yeni.MaxResponseContentBufferSize = 1024 * 1024;
                    foreach (var accept in eski.DefaultRequestHeaders.Accept) yeni.DefaultRequestHeaders.Accept.Add(accept);
                    UssKimlikBasliklariniAyarla(yeni, kullanici, sifre, firmaKodu);
                    kaynaklar = k + "/" + s + "/" + f;
                    return yeni;
                } catch { yeni.Dispose(); throw; }
            }
        }

        private static string UssHastaYolunuOlustur(Assembly kutuphane, object birim, string tc) {
            if (!TcGecerliMi(tc)) throw new InvalidOperationException("istek_gecersiz");
            Type yardimci = TipiBul(kutuphane, "HastaKabulLibrary.USS_YardimciServisler");
            MethodInfo uretme = yardimci.GetMethod("USSLinkOlustur", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(int), typeof(string) }, null);
            if (uretme == null) throw new InvalidOperationException("uss_dll_sozlesmesi_uyumsuz");
            // The unit code and TC are passed to the library's link builder. The other arguments
            // are fixed at empty strings and 24.
            return Convert.ToString(uretme.Invoke(Activator.CreateInstance(yardimci), new object[] { OzellikMetni(birim, "CkysBirimKodu"), tc, "", "", "", 24, "" }));
        }

        private static object UssHastaHttpSorgula(HttpClient istemci, string yol, Type yanitTipi, out int httpDurumu) {
            httpDurumu = 0;
            Uri hedef;
            // A relative path is resolved against the base address; an absolute path to another
            // host resolves to that host and is caught by the checks below, before any request is
            // sent.
            if (string.IsNullOrWhiteSpace(yol) || !Uri.TryCreate(istemci.BaseAddress, yol, out hedef)) throw new InvalidOperationException("uss_servis_adresi_gecersiz");
            UssAdresiniDogrula(hedef);
            // Authority also compares the port, so the target must match the base address in both
            // host and port, not just pass the fixed-host rule.
            if (!string.Equals(hedef.Authority, istemci.BaseAddress.Authority, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("uss_servis_adresi_gecersiz");
            string govde;
            try {
                using (HttpResponseMessage yanit = istemci.GetAsync(hedef).GetAwaiter().GetResult()) {
                    httpDurumu = (int)yanit.StatusCode;
                    if (!yanit.IsSuccessStatusCode) throw new InvalidOperationException("uss_http_reddedildi");
                    govde = yanit.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                }
            } catch (TaskCanceledException) { throw new InvalidOperationException("uss_sorgu_zaman_asimi"); }
            catch (HttpRequestException) { throw new InvalidOperationException("uss_servis_baglantisi_basarisiz"); }
            try {
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };
                // The body is parsed twice: first loosely, to check the raw shape, then into the
                // typed reply. The typed pass alone would not show whether "durum" or "sonuc" was
                // actually present.
                var ham = serializer.DeserializeObject(govde) as System.Collections.Generic.Dictionary<string, object>;
                if (ham == null || !ham.Keys.Any(k => k.Equals("durum", StringComparison.OrdinalIgnoreCase))) throw new FormatException();
                object hamDurum = ham.First(kv => kv.Key.Equals("durum", StringComparison.OrdinalIgnoreCase)).Value;
                // A boolean, array or object "durum" is rejected here because it could still
                // convert to 1 later; for example {"durum":true} would otherwise pass as success.
                if (hamDurum == null || hamDurum is bool || hamDurum is System.Collections.IEnumerable && !(hamDurum is string)) throw new FormatException();
                object yanit = serializer.Deserialize(govde, yanitTipi);
                if (yanit == null || yanitTipi.GetProperty("durum") == null || yanitTipi.GetProperty("sonuc") == null) throw new FormatException();
                // A success reply must carry a "sonuc" key, even if its value is null; {"durum":1}
                // alone is a format error, while {"durum":1,"sonuc":null} is accepted.
                if (Convert.ToInt32(OzellikDegeri(yanit, "durum"), System.Globalization.CultureInfo.InvariantCulture) == 1 && !ham.Keys.Any(k => k.Equals("sonuc", StringComparison.OrdinalIgnoreCase))) throw new FormatException();
                return yanit;
            } catch (Exception) { throw new InvalidOperationException("uss_yanit_bicimi_gecersiz"); }
        }

        private static object UssServisSonucunuAl(object yanit) {
            if (yanit == null) throw new InvalidOperationException("uss_yanit_alinamadi");
            if (Convert.ToInt32(OzellikDegeri(yanit, "durum"), System.Globalization.CultureInfo.InvariantCulture) != 1) {
                // The property is read as "Mesaj"; the self-test sends both "mesaj" and "Mesaj"
                // bodies and expects both to be classified.
                string mesaj = OzellikMetni(yanit, "Mesaj").ToLowerInvariant();
                // The message is matched by keyword after lowercasing, and the application-code
                // keywords are checked first. A message naming both the application and a user is
                // reported as an application-code rejection.
                if (mesaj.Contains("uygulama") || mesaj.Contains("firma")) throw new InvalidOperationException("uss_uygulama_kodu_reddedildi");
                if (mesaj.Contains("kullanıcı") || mesaj.Contains("kullanici") || mesaj.Contains("şifre") || mesaj.Contains("sifre") || mesaj.Contains("yetki")) throw new InvalidOperationException("uss_birim_kimligi_reddedildi");
                throw new InvalidOperationException("uss_sorgu_basarisiz");
            }
            return OzellikDegeri(yanit, "sonuc");
        }

        private static object UssHastaSaglayiciIleSorgula(Assembly kutuphane, Type asmTipi, int birimId, string tc) {
            object birim = UssSorguBiriminiGetir(kutuphane, birimId);
            string kaynaklar;
            int httpDurumu;
            using (HttpClient istemci = UssSaglayiciIstemcisiniHazirla(kutuphane, asmTipi, birim, out kaynaklar)) {
                // The unit is checked and the client is built before the path is built and the TC
                // is validated; the client is disposed after the single request.
                return UssServisSonucunuAl(UssHastaHttpSorgula(istemci, UssHastaYolunuOlustur(kutuphane, birim, tc), TipiBul(kutuphane, "HastaKabulLibrary.USS_YardimciServisler+HastaBirimBilgisi"), out httpDurumu));
            }
        }

        private static int UssSaglayiciTanisi(string[] args) {
            // The diagnostic always runs with sirsizKip set and never restores it.
            sirsizKip = true;
            int birimId = 0, ksfId = 0, http = 0;
            bool canli = false;
            try {
                if (args.Length == 0 || args[0] != "--uss-saglayici-tani") throw new InvalidOperationException("istek_gecersiz");
                for (int n = 1; n < args.Length; n++) {
                    if (args[n] == "--canli" && !canli) canli = true;
                    else {
                        if (n + 1 >= args.Length) throw new InvalidOperationException("istek_gecersiz");
                        int d;
                        if (args[n] == "--birim-id" && birimId == 0) { if (!int.TryParse(args[++n], out d) || d <= 0) throw new InvalidOperationException("istek_gecersiz"); birimId = d; }
                        else if (args[n] == "--ksfid" && ksfId == 0) { if (!int.TryParse(args[++n], out d) || d <= 0) throw new InvalidOperationException("istek_gecersiz"); ksfId = d; }
                        else throw new InvalidOperationException("istek_gecersiz");
                    }
                }
                // --ksfid is only allowed together with --canli; --birim-id is always required.
                // Each flag may appear once, and a repeat is rejected.
                if (birimId <= 0 || (ksfId > 0 && !canli)) throw new InvalidOperationException("istek_gecersiz");
                uygulamaDizini = SonUygulamaDizininiBul();
                Assembly kutuphane = DllSozlesmesiniDogrula(uygulamaDizini);
                Type asmTipi = TipiBul(kutuphane, AsmTipAdi);
                // The working directory is switched to the application folder before the data
                // source is set and the DLL connected.
                Environment.CurrentDirectory = uygulamaDizini;
                SirsizVeriKaynaginiAyarla(kutuphane);
                SirsizDllBaglan(asmTipi);
                object birim = UssSorguBiriminiGetir(kutuphane, birimId);
                string kaynaklar;
                using (HttpClient istemci = UssSaglayiciIstemcisiniHazirla(kutuphane, asmTipi, birim, out kaynaklar)) {
                    Console.WriteLine("USS_SAGLAYICI_BASLIK birim_id={0};kaynak={1};kullanici_dolu=1;sifre_dolu=1;uygulama_dolu=1;dis_anahtar=0", birimId, kaynaklar);
                    // Without --canli it stops after building the headers, so no network request
                    // is made.
                    if (!canli) { Console.WriteLine("USS_SAGLAYICI_TANI=baslik_hazir;ag=0;sira=0"); return 0; }
                    // Without --ksfid the TC is read from standard input; end of input becomes an
                    // empty string and then fails the TC check.
                    string tc = ksfId > 0 ? SirsizKsfTc(asmTipi, ksfId) : (Console.ReadLine() ?? "").Trim();
                    if (!TcGecerliMi(tc)) throw new InvalidOperationException("istek_gecersiz");
                    HastaCozumSonucu yerel = HastaCoz(kutuphane, tc);
                    Console.WriteLine("USS_SAGLAYICI_YEREL=bulundu:{0}", yerel.bulundu);
                    object sonuc = UssServisSonucunuAl(UssHastaHttpSorgula(istemci, UssHastaYolunuOlustur(kutuphane, birim, tc), TipiBul(kutuphane, "HastaKabulLibrary.USS_YardimciServisler+HastaBirimBilgisi"), out http));
                    Console.WriteLine("USS_SAGLAYICI_CANLI http={0};basarili=1;hasta_var={1};hasta_adi_dolu={2};hekim_dolu={3};birim_dolu={4};sira=0", http, sonuc != null, !string.IsNullOrWhiteSpace(OzellikMetni(sonuc, "hastaAdSoyad")), !string.IsNullOrWhiteSpace(OzellikMetni(sonuc, "hekimAdSoyad")), OzellikDegeri(sonuc, "birimBilgileri") != null);
                    return 0;
                }
            } catch (Exception hata) {
                Exception kok = hata;
                while (kok.InnerException != null) kok = kok.InnerException;
                string kod = kok.Message ?? "";
                // Messages that are not known codes are replaced with a generic code, so arbitrary
                // exception text is never printed.
                if (!kod.StartsWith("uss_", StringComparison.Ordinal) && kod != "istek_gecersiz") kod = "uss_tani_hatasi";
                Console.WriteLine("USS_SAGLAYICI_HATA http={0};kod={1};sira=0", http, kod);
                return 2;
            }
        }

        private static int UssSaglayiciTestleri(string[] args) {
            if (args.Length != 1 || args[0] != "--uss-saglayici-test") throw new InvalidOperationException("istek_gecersiz");
            int sayi = 0;
            Action<bool> dogrula = deger => {
                if (!deger) throw new InvalidOperationException("uss_tani_hatasi");
                sayi++;
            };
            // sirsizKip is saved and restored around the firm-code test, so running the tests
            // leaves it unchanged.
            bool kip = sirsizKip;
            try {
                sirsizKip = true;
                UssFirmaKodunuHazirla(typeof(UssTestAsm));
                dogrula(sirsizKip && UssTestAsm.FirmaKodu == "sentetik-firma-alani");
            } finally { sirsizKip = kip; }
            // Passes only when the action throws InvalidOperationException with exactly the given
            // code. Any other exception, or no exception, fails the test run.
            Action<string, Action> hataBekle = (kod, islem) => {
                try { islem(); }
                catch (InvalidOperationException yakalanan) { dogrula(yakalanan.Message == kod); return; }
                catch { throw new InvalidOperationException("uss_tani_hatasi"); }
                throw new InvalidOperationException("uss_tani_hatasi");
            };
            var tasiyici = new UssTestTasiyicisi();
            int http = 0;
            string kaynak;
            using (HttpClient istemci = new HttpClient(tasiyici)) {
                istemci.BaseAddress = new Uri(UssHastaServisKoku);
                istemci.DefaultRequestHeaders.Add("KullaniciAdi", "");
                istemci.DefaultRequestHeaders.Add("Sifre", "eski-test");
                istemci.DefaultRequestHeaders.Add("UygulamaKodu", "eski-test");
                UssKimlikBasliklariniAyarla(istemci, "10000000146", "sentetik-test", "00000000-0000-0000-0000-000000000001");
                dogrula(new[] { "KullaniciAdi", "Sifre", "UygulamaKodu" }.All(ad => UssBaslikDegerSayisi(istemci, ad) == 1));
                hataBekle("uss_birim_parametresi_cozulemedi", () => UssKimlikAlaniniCoz(typeof(UssTestAsm).Assembly, "KullaniciAdi", "", out kaynak));
                hataBekle("uss_birim_parametresi_cozulemedi", () => UssKimlikAlaniniCoz(typeof(UssTestAsm).Assembly, "Sifre", " ", out kaynak));
                hataBekle("uss_birim_parametresi_cozulemedi", () => UssKimlikAlaniniCoz(typeof(UssTestAsm).Assembly, "KullaniciAdi", "sonucu-bozulmus", out kaynak));
                hataBekle("uss_uygulama_kodu_cozulemedi", () => UssKimlikAlaniniCoz(typeof(UssTestAsm).Assembly, "UygulamaKodu", "sonucu-bozulmus", out kaynak));
                // The decode failures above must not have sent any request.
                dogrula(tasiyici.Cagri == 0);
                object yanit = UssHastaHttpSorgula(istemci, "api/genel/GetHastaHekimBirimBilgisi?tcKimlikNo=10000000146", typeof(UssTestYaniti), out http);
                dogrula(http == 200 && UssServisSonucunuAl(yanit) == null && tasiyici.Cagri == 1);
                dogrula(tasiyici.SonAdres.AbsolutePath == "/api/genel/GetHastaHekimBirimBilgisi");
                dogrula(tasiyici.SonAdres.Query == "?tcKimlikNo=10000000146");
                tasiyici.Govde = "{\"durum\":1,\"sonuc\":{\"hastaAdSoyad\":\"TEST KISI\",\"hekimAdSoyad\":\"TEST HEKIM\"}}";
                dogrula(OzellikMetni(UssServisSonucunuAl(UssHastaHttpSorgula(istemci, "sorgu", typeof(UssTestYaniti), out http)), "hekimAdSoyad") == "TEST HEKIM");
                tasiyici.Govde = "{\"durum\":0,\"mesaj\":\"Uygulama bulunamadi\",\"sonuc\":null}";
                hataBekle("uss_uygulama_kodu_reddedildi", () => UssServisSonucunuAl(UssHastaHttpSorgula(istemci, "sorgu", typeof(UssTestYaniti), out http)));
                tasiyici.Govde = "{\"durum\":0,\"Mesaj\":\"Kullanici veya sifre reddedildi\",\"sonuc\":null}";
                hataBekle("uss_birim_kimligi_reddedildi", () => UssServisSonucunuAl(UssHastaHttpSorgula(istemci, "sorgu", typeof(UssTestYaniti), out http)));
                foreach (string govde in new[] { "bozuk", "{}", "{\"durum\":1}", "{\"durum\":true,\"sonuc\":null}" }) {
                    tasiyici.Govde = govde;
                    hataBekle("uss_yanit_bicimi_gecersiz", () => UssHastaHttpSorgula(istemci, "sorgu", typeof(UssTestYaniti), out http));
                }
                tasiyici.Durum = System.Net.HttpStatusCode.Unauthorized;
                hataBekle("uss_http_reddedildi", () => UssHastaHttpSorgula(istemci, "sorgu", typeof(UssTestYaniti), out http));
                dogrula(http == 401);
                tasiyici.Durum = System.Net.HttpStatusCode.Found;
                // The call count is captured first to prove a 302 reply counts as one request and
                // is not followed.
                int yonlendirmeOncesiCagri = tasiyici.Cagri;
                hataBekle("uss_http_reddedildi", () => UssHastaHttpSorgula(istemci, "sorgu", typeof(UssTestYaniti), out http));
                dogrula(http == 302 && tasiyici.Cagri == yonlendirmeOncesiCagri + 1);
                tasiyici.Durum = System.Net.HttpStatusCode.OK; tasiyici.ZamanAsimi = true;
                hataBekle("uss_sorgu_zaman_asimi", () => UssHastaHttpSorgula(istemci, "sorgu", typeof(UssTestYaniti), out http));
                int istekSayisi = tasiyici.Cagri;
                hataBekle("uss_servis_adresi_gecersiz", () => UssHastaHttpSorgula(istemci, "https://gerceksaglik.gov.tr/servis", typeof(UssTestYaniti), out http));
                // An off-host absolute path must be rejected without a request being sent.
                dogrula(tasiyici.Cagri == istekSayisi);
            }
            Console.WriteLine("USS_SAGLAYICI_TEST=basarili:{0};gercek_ag=0;SQL=0;sira=0;dis_anahtar=0", sayi);
            return 0;
        }
        private static int UssBaslikDegerSayisi(HttpClient istemci, string ad) { return istemci.DefaultRequestHeaders.GetValues(ad).Count(); }
        private static KpsTaniIstegi KpsTaniIsteginiOku(string[] args) {
            if (args.Length == 0 || args[0] != "--kps-sirsiz-tani") throw new KpsTaniHatasi("kps_istek_gecersiz");
            KpsTaniIstegi istek = new KpsTaniIstegi();
            for (int n = 1; n < args.Length; n++) {
                if (args[n] == "--canli" && !istek.Canli) { istek.Canli = true; continue; }
                // The value is parsed with NumberStyles.None, so signs, spaces and separators are
                // rejected; it must also be above zero.
                int deger; if (n + 1 >= args.Length || !int.TryParse(args[n + 1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out deger) || deger <= 0) throw new KpsTaniHatasi("kps_istek_gecersiz");
                if (args[n] == "--birim-id" && istek.BirimId == 0) istek.BirimId = deger;
                else if (args[n] == "--ksfid" && istek.KsfId == 0) istek.KsfId = deger;
                else throw new KpsTaniHatasi("kps_istek_gecersiz");
                // Skips the value just consumed.
                n++;
            }
            if (istek.BirimId <= 0 || (istek.KsfId > 0 && !istek.Canli)) throw new KpsTaniHatasi("kps_istek_gecersiz");
            return istek;
        }
        private static object KpsTaniBiriminiSec(List<object> birimler, int id) { var l = birimler.Where(x => OzellikSayisi(x, "AileHekimligiBirimiID") == id).ToList(); if (id <= 0 || l.Count != 1) throw new KpsTaniHatasi("kps_birim_bulunamadi"); object s = l[0]; if (!HastaProfiliAktif(s)) throw new KpsTaniHatasi("kps_birim_pasif"); return s; }
        private static string KpsTaniTokeniniCoz(string ham, Func<string, string> apiCoz, Func<string, string> apiSifrele, Func<string, string> dllCoz, Func<string, string> dllSifrele, out string kaynak) {
            // Input over 65536 characters is rejected. Input that already starts with "<" is used
            // as is, as local XML, without decoding.
            kaynak = ""; if (string.IsNullOrWhiteSpace(ham)) throw new KpsTaniHatasi("kps_token_eksik"); if (ham.Length > 65536) throw new KpsTaniHatasi("kps_token_bicimi_gecersiz"); if (ham.TrimStart().StartsWith("<", StringComparison.Ordinal)) { kaynak = "yerel_xml"; return ham; }
            var cozumler = new[] { apiCoz, dllCoz }; var sifreleyiciler = new[] { apiSifrele, dllSifrele };
            // A decoded value counts only if it looks like XML, fits the size limit, and
            // re-encrypts with the same source to exactly the raw input. Exceptions from either
            // source are swallowed so the next one is tried.
            for (int n = 0; n < cozumler.Length; n++) { try { string s = cozumler[n](ham); if (!string.IsNullOrWhiteSpace(s) && s.Length <= 65536 && s.TrimStart().StartsWith("<", StringComparison.Ordinal) && string.Equals(sifreleyiciler[n](s), ham, StringComparison.Ordinal)) { kaynak = n == 0 ? "kurulu_api" : "eski_dll"; return s; } } catch (Exception) {} }
            throw new KpsTaniHatasi("kps_token_cozulemedi");
        }

    }
}
