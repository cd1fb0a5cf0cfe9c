/*
 * Tests the bridge's USS diagnostic modes end to end by running them as a separate process and
 * reading back their prefixed output lines. Each test goes through `Calistir`, which checks the
 * exit code and returns stdout. Single values are then pulled out with `Kopru.Satir`, and repeated
 * lines with `Satirlar`. The kiosk test also opens a SQL connection to dbo.LOG. It counts today's
 * history before and after a run, then deletes every row it added, so the shared table is left as
 * it was.
 */
using System;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using Xunit;

namespace EskiSistemKoprusu.Tests
{
    /// <summary>
    /// The USS modes, through the old library's USS members (stubs/HastaKabulLibrary) and the USS web-service stand-in
    /// (stubs/Sunucular/Uss), against klinik.json: Ümran (KSF 8) is registered outside the clinic (ussKaydi, CKYS
    /// 384012), Ayşe (KSF 1) and Gülşen (KSF 5) in units 1 and 3; unit 2 still stores an outdated USS password.
    /// </summary>
    public class UssTestleri
    {
        /// <summary>
        /// `Umran` is piped on stdin to the live and kiosk queries. `Bilinmeyen` is the identity
        /// the not-found case expects USS to miss.
        /// </summary>
        private const string Umran = "87362415994", Bilinmeyen = "10000000146";

        /// <summary>
        /// Fails unless the exit code equals `kod`. The failure message carries the arguments plus
        /// stdout and stderr, so a wrong code shows what the bridge printed. Only stdout is
        /// returned.
        /// </summary>
        private static string Calistir(int kod, string girdi, params string[] args)
        {
            var sonuc = Kopru.Calistir(girdi, args);
            Assert.True(sonuc.Kod == kod, string.Join(" ", args) + ":\n" + sonuc.Cikti + sonuc.Hata);
            return sonuc.Cikti;
        }

        /// <summary>
        /// Keeps the lines that start with `onEk` in output order, trims the trailing '\r' and
        /// strips the prefix. For example, "UBT_PARAM eskrsusername ham_uzunluk=24…" becomes
        /// "eskrsusername ham_uzunluk=24…". Array assertions therefore depend on the order the
        /// bridge prints.
        /// </summary>
        private static string[] Satirlar(string cikti, string onEk) =>
            cikti.Split('\n').Where(s => s.StartsWith(onEk, StringComparison.Ordinal)).Select(s => s.TrimEnd('\r').Substring(onEk.Length)).ToArray();

        [Fact]
        public void HastaCozUssTanisiEksikYerelKaydiUsstenTamamlar()
        {
            // Ayşe is complete locally: no USS call.
            string yerel = Calistir(0, null, "--hasta-coz-uss-tani", "--birim-id", "1", "--ksfid", "1");
            Assert.Equal("bulundu=True;USS_gerekli=False;sira=0", Kopru.Satir(yerel, "HASTA_COZ_USS_YEREL "));
            Assert.Contains("kaynak=yerel_kayit;ad_dolu=True;hekim_dolu=True;birim_id=1;birim_kodu=0605101;ckys=333991;", Kopru.Satir(yerel, "HASTA_COZ_USS_TANI "));
            // Ümran has no unit here; USS knows her physician and unit elsewhere.
            string uss = Calistir(0, null, "--hasta-coz-uss-tani", "--birim-id", "1", "--ksfid", "8");
            Assert.Equal("bulundu=True;USS_gerekli=True;sira=0", Kopru.Satir(uss, "HASTA_COZ_USS_YEREL "));
            Assert.Equal("surum=1;bulundu=True;kaynak=uss;ad_dolu=True;hekim_dolu=True;birim_id=0;birim_kodu=;ckys=384012;birim_adi_dolu=True;" +
                "adres_dolu=True;uyari=;yazma=0;sira=0", Kopru.Satir(uss, "HASTA_COZ_USS_TANI "));
            // Without `--ksfid` the identity is read from stdin. A patient missing from USS gives
            // exit code 2 and still prints the diagnostic line with a warning.
            string yok = Calistir(2, Bilinmeyen + "\n", "--hasta-coz-uss-tani", "--birim-id", "1");
            Assert.Contains(";uyari=hasta_uss_bulunamadi;", Kopru.Satir(yok, "HASTA_COZ_USS_TANI "));
        }

        [Fact]
        public void UssBaslikTanisiBirimKimliginiVeUygulamaKodunuBasliklaraKoyar()
        {
            string cikti = Calistir(0, null, "--uss-baslik-tani", "--saglayici-dene");
            Assert.Equal("0605101", Kopru.Satir(cikti, "UBT_SECILEN_BIRIM="));
            // Only raw and decrypted lengths are printed and compared, never the values
            // themselves.
            Assert.Equal(new[] { "eskrsusername ham_uzunluk=24 cozulmus_uzunluk=11", "eskrspassword ham_uzunluk=24 cozulmus_uzunluk=12" }, Satirlar(cikti, "UBT_PARAM "));
            Assert.Equal("ham_uzunluk=64 cozulmus_uzunluk=36", Kopru.Satir(cikti, "UBT_FIRMAKODU "));
            // The stored values are the old library's encryption, not the installed API's.
            Assert.Equal("=cozum_basarisiz", Kopru.Satir(cikti, "UBT_SAGLAYICI FirmaKodu"));
            Assert.Equal("https://ussservis.saglik.gov.tr/", Kopru.Satir(cikti, "UBT_BASE_ADRES="));
            Assert.Equal(new[] { "Accept uzunluk=16", "KullaniciAdi uzunluk=11", "Sifre uzunluk=12", "UygulamaKodu uzunluk=36" }, Satirlar(cikti, "UBT_BASLIK ad="));
            // A unit chosen by its code, the province's leading 0 included.
            Assert.Equal("0605102", Kopru.Satir(Calistir(0, null, "--uss-baslik-tani", "--birim", "0605102"), "UBT_SECILEN_BIRIM="));
            Assert.Equal("birim_yok", Kopru.Satir(Calistir(1, null, "--uss-baslik-tani", "--birim", "9999999"), "UBT_HATA="));
        }

        [Fact]
        public void UssSaglayiciTanisiCanliSorgularVeEskiSifreyiReddeder()
        {
            // Without `--canli` the headers are built but no request is sent, hence `ag=0`.
            string baslik = Calistir(0, null, "--uss-saglayici-tani", "--birim-id", "1");
            Assert.Equal("birim_id=1;kaynak=eski_dll/eski_dll/eski_dll;kullanici_dolu=1;sifre_dolu=1;uygulama_dolu=1;dis_anahtar=0", Kopru.Satir(baslik, "USS_SAGLAYICI_BASLIK "));
            Assert.Equal("baslik_hazir;ag=0;sira=0", Kopru.Satir(baslik, "USS_SAGLAYICI_TANI="));
            string canli = Calistir(0, Umran + "\n", "--uss-saglayici-tani", "--birim-id", "1", "--canli");
            Assert.Equal("http=200;basarili=1;hasta_var=True;hasta_adi_dolu=True;hekim_dolu=True;birim_dolu=True;sira=0", Kopru.Satir(canli, "USS_SAGLAYICI_CANLI "));
            string ksf = Calistir(0, null, "--uss-saglayici-tani", "--birim-id", "3", "--canli", "--ksfid", "5");
            Assert.Equal("bulundu:True", Kopru.Satir(ksf, "USS_SAGLAYICI_YEREL="));
            Assert.StartsWith("http=200;basarili=1;hasta_var=True;", Kopru.Satir(ksf, "USS_SAGLAYICI_CANLI "));
            // Unit 2's outdated password still gets HTTP 200, but the body is treated as a
            // rejection, giving exit code 2 and a dedicated error code.
            string red = Calistir(2, null, "--uss-saglayici-tani", "--birim-id", "2", "--canli", "--ksfid", "5");
            Assert.Equal("http=200;kod=uss_birim_kimligi_reddedildi;sira=0", Kopru.Satir(red, "USS_SAGLAYICI_HATA "));
        }

        [Fact]
        public void UssKioskTanisiLogYazarVeGecmisGunlukSayar()
        {
            // The local date in invariant format must match the date prefix of the history rows.
            string bugun = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Reads today's row of `--uss-log-gecmis` as four '|'-separated counts. If there is no
            // row for today, `Satir` yields null and four zeros are used, so a first run of the
            // day still compares correctly.
            Func<int[]> gecmis = () => (Kopru.Satir(Calistir(0, null, "--uss-log-gecmis"), "USS_GECMIS " + bugun + " | ") ?? "0 | 0 | 0 | 0")
                .Split('|').Select(s => int.Parse(s.Trim())).ToArray();
            using (var conn = new SqlConnection("Data Source=127.0.0.1;Initial Catalog=SBHASTAKABUL;User ID=sa;Password=sa"))
            {
                conn.Open();
                // The highest LOGID before the run marks where this test's rows begin. The finally
                // block removes everything above it, even when an assertion fails.
                int max = Convert.ToInt32(new SqlCommand("SELECT MAX(LOGID) FROM dbo.LOG", conn).ExecuteScalar());
                try
                {
                    int[] once = gecmis();
                    string kiosk = Calistir(0, Umran + "\n", "--uss-kiosk-tani-stdin", "--log-metni");
                    Assert.Equal("2", Kopru.Satir(kiosk, "USS_KIOSK_YENI_LOG_SAYISI="));
                    Assert.Equal(new[] { "USS Hasta Birim Bilgisi sorgusu başlatıldı", "USS Hasta Birim Bilgisi alındı: birim 384012" },
                        Satirlar(kiosk, "USS_KIOSK_LOG_METIN_").Select(s => Kopru.Coz(s.Substring(s.IndexOf("_B64=") + 5))));
                    // Every new log row must carry type and stage USS.
                    Assert.All(Satirlar(kiosk, "USS_KIOSK_LOG id="), s => Assert.EndsWith(" tur=USS asama=USS", s));
                    Assert.Equal("dolu", Kopru.Satir(kiosk, "USS_KIOSK_hastaAdSoyad="));
                    // One more started and one more other (received) today.
                    Assert.Equal(new[] { once[0] + 1, once[1], once[2], once[3] + 1 }, gecmis());
                }
                finally { new SqlCommand("DELETE FROM dbo.LOG WHERE LOGID > " + max, conn).ExecuteNonQuery(); }
            }
        }
    }
}
