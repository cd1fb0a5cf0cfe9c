/*
 * Runs the bridge executable through Kopru with given stdin text and arguments, then checks its
 * exit code and the prefixed lines of its output and error streams, decoding JSON payloads and
 * comparing them with the seeded clinic data. The sources settings written by Kopru.AnaKaynaklar
 * are shared state that stays in place between tests, so each test that needs a unit sets it
 * first, and it must be set before Kesif because the source id used in later requests comes from
 * that discovery. The asserted ids, names and counts hold only for the seed data.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Xunit;

namespace EskiSistemKoprusu.Tests
{
    /// <summary>The main AHBS database, the kiosk view of SBHASTAKABUL and master, through the SQL Server stand-in.</summary>
    public class AnaVeritabaniTestleri
    {
        /// <summary>
        /// Settings with one AHBS source on the local SQLEXPRESS instance, carrying unit 0605101;
        /// each backslash is escaped once for C# and once for JSON, so the server value read from
        /// the JSON is .\SQLEXPRESS.
        /// </summary>
        private const string BirimliKaynak = "{\"surum\":\"1\",\"kaynaklar\":[{\"sunucu\":\".\\\\SQLEXPRESS\",\"veritabani\":\"AHBS\",\"birim\":\"0605101\"}]}";

        /// <summary>
        /// Sends the line "kesif" on stdin, requires exit code 0 and returns the JSON payload that
        /// follows the KOPRU_ORTAM_B64= prefix.
        /// </summary>
        private static dynamic Kesif()
        {
            var sonuc = Kopru.Calistir("kesif\n", "--ortam-kesif");
            Assert.Equal(0, sonuc.Kod);
            return Kopru.Json(sonuc.Cikti, "KOPRU_ORTAM_B64=");
        }

        [Fact]
        public void OrtamKesfiAhbsKaynaginiBulur()
        {
            Kopru.AnaKaynaklar(null);
            dynamic kesif = Kesif();
            // Without the settings file, .\SQLEXPRESS is probed for AHBS and AHMB; only AHBS exists.
            Assert.Single(kesif["kaynaklar"]);
            // The source id is 16 lowercase hex characters.
            Assert.Matches("^[0-9a-f]{16}$", (string)kesif["kaynaklar"][0]["id"]);
            // With no settings file the discovered source has no unit, so the value is null rather
            // than missing.
            Assert.Null(kesif["kaynaklar"][0]["birim"]);
            Assert.True(kesif["kaynaklar"][0]["yerel"]);
            Assert.True(kesif["kabulSurduruluyor"]);
            // With the settings file in place, the same discovery reports the unit given there.
            Kopru.AnaKaynaklar(BirimliKaynak);
            Assert.Equal("0605101", (string)Kesif()["kaynaklar"][0]["birim"]);
        }

        [Fact]
        public void KioskBirimleriBulunur()
        {
            // The exit code is not checked here; only the payload after the prefix is read.
            var sonuc = Kopru.Calistir("kesif\n", "--kiosk-ortam-kesif");
            dynamic kesif = Kopru.Json(sonuc.Cikti, "KOPRU_ORTAM_B64=");
            // The active, not deleted units of SBHASTAKABUL; 0605104 is passive.
            Assert.Equal(new[] { "0605101", "0605102", "0605103" }, ((object[])kesif["kaynaklar"]).Select(k => (string)((dynamic)k)["birim"]).ToArray());
            Assert.StartsWith("kiosk-", (string)kesif["kaynaklar"][0]["id"]);
            // The contract line reports birim=3, matching the three units found above.
            Assert.StartsWith("OK;birim=3;", Kopru.Satir(Kopru.Calistir(null, "--kiosk-sorgu-sozlesme").Cikti, "KIOSK_SORGU_SOZLESME="));
        }

        [Fact]
        public void KaliciSorguTekBaglantidaHerIstegiYanitlar()
        {
            Kopru.AnaKaynaklar(BirimliKaynak);
            // This fragment is appended to every request; it needs the id from a discovery run
            // after BirimliKaynak was set.
            string kaynak = "\"kaynak_id\":\"" + (string)Kesif()["kaynaklar"][0]["id"] + "\",\"birim\":\"0605101\"";
            string[] istekler = {
                "\"sorgu\":\"personel\"", "\"sorgu\":\"ilac_onerileri\",\"limit\":2", "\"sorgu\":\"son_kabul_id\"",
                "\"sorgu\":\"bugunku_kabuller\"", "\"sorgu\":\"mhrs_bugun\"", "\"sorgu\":\"hasta_bildirimleri\",\"son_id\":48239",
                "\"sorgu\":\"hasta_id_ile\",\"idler\":[48236,48240,48236]", "\"sorgu\":\"aile_hekim_ozeti\",\"tc\":\"21583946738\"",
                "\"sorgu\":\"SELECT 1\"" };
            // All nine requests go to one process, one JSON object per line with a final newline,
            // so a single run answers every one.
            var sonuc = Kopru.Calistir(string.Join("\n", istekler.Select(i => "{" + i + "," + kaynak + "}")) + "\n", "--ana-sorgu-kalici");
            Assert.Equal(0, sonuc.Kod);
            var satirlar = sonuc.Cikti.Split('\n').Where(s => s.StartsWith("ANA_")).ToList();
            Assert.Equal("ANA_HAZIR", satirlar[0].TrimEnd('\r'));
            // Gives the first result set in the "veri" of answer n, as an array of rows.
            Func<int, object[]> kume = n => (object[])((dynamic)Kopru.Json(satirlar[n], "ANA_YANIT="))["veri"][0];
            // Active staff only, doctors first.
            Assert.Equal(new[] { "Ahmet", "Elif", "Zeynep", "Fatma", "Hülya" }, kume(1).Select(r => (string)((object[])r)[1]).ToArray());
            // Cells arrive as strings, so the count is "4"; limit 2 caps the list at two rows.
            Assert.Equal(new object[] { "DİKLORON 75 MG/3 ML IM AMPUL", "4" }, (object[])kume(2)[0]);
            Assert.Equal(2, kume(2).Length);
            // The newest admission id in the seed is 48241.
            Assert.Equal("48241", ((object[])kume(3)[0])[0]);
            Assert.Equal(7, kume(4).Length);
            // Today's MHRS appointments in time order; a number of '0' is not an appointment.
            Assert.Equal(new[] { "48236", "48238", "48240", "48234" }, kume(5).Select(r => (string)((object[])r)[0]).ToArray());
            // son_id 48239 returns only notifications after it, here 48240 and 48241.
            Assert.Equal(new[] { "48240", "48241" }, kume(6).Select(r => (string)((object[])r)[0]).ToArray());
            // 48236 is asked for twice but comes back once, so three ids give two rows.
            Assert.Equal(2, kume(7).Length);
            Assert.Equal(new object[] { "100451", "0605101", "Çankaya 1 No'lu Aile Hekimliği Birimi", "06", "06" }, (object[])kume(8)[0]);
            // Arbitrary SQL is refused as an unknown query on an ANA_HATA= line, while the run
            // still exits 0, so one bad request does not end the session.
            Assert.Equal("ana_sorgu_bilinmiyor", Kopru.Coz(Kopru.Satir(satirlar[9], "ANA_HATA=")));
        }

        [Fact]
        public void KlinikOzetiLaboratuvarVeHypIleGelir()
        {
            Kopru.AnaKaynaklar(BirimliKaynak);
            string istek = "{\"sorgu\":\"klinik_ozeti\",\"bildirim_id\":48236,\"kaynak_id\":\"" + (string)Kesif()["kaynaklar"][0]["id"] + "\",\"birim\":\"0605101\"}\n";
            var sonuc = Kopru.Calistir(istek, "--ana-sorgu-stdin");
            Assert.Equal(0, sonuc.Kod);
            // Result sets by index: 0 the patient, 2 the diagnoses, 3 the merged lab rows with
            // their source in column 6, 5 the HYP follow-ups and 6 the HYP work-plan items.
            object[] setler = Kopru.Json(sonuc.Cikti, "KOPRU_ANA_SORGU_B64=")["sonuc"];
            // The birth date comes back as an ISO string with a midnight time.
            Assert.Equal(new object[] { "Mehmet", "Öztürk", "1972-11-02T00:00:00" }, ((object[])((object[])setler[0])[0]).Take(3).ToArray());
            Assert.Equal(new[] { "E11.9", "I10" }, ((object[])setler[2]).Select(r => (string)((object[])r)[0]).ToArray());
            // The merged lab list carries rows of all three sources, newest first.
            var kaynaklar = ((object[])setler[3]).Select(r => (string)((object[])r)[6]).Distinct().OrderBy(k => k).ToArray();
            Assert.Equal(new[] { "ahbs_test", "diger_tetkik", "melis_yerel" }, kaynaklar);
            // The HYP follow-ups and the HYP work-plan items of the patient.
            Assert.Equal(6, ((object[])setler[5]).Length);
            Assert.Equal(2, ((object[])setler[6]).Length);
        }

        [Fact]
        public void KlinikIstemMelisNumarasiIleIstemleriBulur()
        {
            Kopru.AnaKaynaklar(BirimliKaynak);
            // Picks the section with the given name from the first source's bolumler and returns
            // its rows.
            Func<dynamic, string, object[]> bolum = (d, ad) => (object[])((object[])d["kaynaklar"][0]["bolumler"]).Cast<dynamic>().Single(b => b["ad"] == ad)["satirlar"];
            dynamic genel = Kopru.Json(Kopru.Calistir(null, "--klinik-istem").Cikti, "KOPRU_KLINIK_ISTEM_B64=");
            // Without a sample number the call is not salt and the examination requests section
            // stays empty.
            Assert.False(genel["salt"]);
            Assert.Empty(bolum(genel, "ornekMuayeneIstemleri"));
            dynamic tek = Kopru.Json(Kopru.Calistir(null, "--klinik-istem", "4100236042").Cikti, "KOPRU_KLINIK_ISTEM_B64=");
            // Sample 4100236042 belongs to examination 731560, which has four requests.
            Assert.Equal(4, bolum(tek, "ornekMuayeneIstemleri").Length);
        }

        [Fact]
        public void KlinikIstemTumBirimlerdeIstemleriBulur()
        {
            Kopru.AnaKaynaklar(BirimliKaynak);
            var sonuc = Kopru.Calistir(null, "--klinik-istem-tum", "4100236042");
            Assert.Equal(0, sonuc.Kod);
            dynamic birim = Kopru.Json(sonuc.Cikti, "KOPRU_KLINIK_ISTEM_TUM_B64=")["birimler"][0];
            Assert.True(birim["baglandi"]);
            // All 12 sections come back for the unit, and the requests section holds the same four
            // rows as the single-unit call.
            Assert.Equal(12, ((object[])birim["veri"]).Length);
            Assert.Equal(4, ((object[])((object[])birim["veri"]).Cast<dynamic>().Single(b => b["ad"] == "ornekMuayeneIstemleri")["satirlar"]).Length);
        }

        [Theory]
        [InlineData("9", new[] { "731601" }, 4)]
        [InlineData("30", new[] { "731250", "731400", "731488", "731560", "731601" }, 14)]
        public void KanIstemBildirimMeliseGidenLabIstemleriniVerir(string gun, string[] muayeneler, int satir)
        {
            Kopru.AnaKaynaklar(BirimliKaynak);
            var sonuc = Kopru.Calistir(null, "--kan-istem-bildirim", gun);
            Assert.Equal(0, sonuc.Kod);
            object[] veri = Kopru.Json(sonuc.Cikti, "KOPRU_KAN_ISTEM_BILDIRIM_B64=")["birimler"][0]["veri"];
            // The examinations are compared in order, so they must come back in ascending id
            // order.
            Assert.Equal(muayeneler, veri.Select(m => (string)((dynamic)m)["muayeneId"]));
            // Unsent (GONDERIMDURUM 0) and non-lab requests are left out.
            object[] istemler = veri.SelectMany(m => (object[])((dynamic)m)["istemler"]).ToArray();
            Assert.Equal(satir, istemler.Length);
            // No T.C. identity number (11 digits) is in any cell.
            Assert.DoesNotContain(istemler.SelectMany(s => (object[])s).OfType<string>(), h => h.Length == 11 && h.All(char.IsDigit));
        }

        [Fact]
        public void KanIstemBildirimSayiOlmayanGunuReddeder()
        {
            // A non-numeric day count makes the run exit 1 with no payload, and the decoded error
            // line on stderr names FormatException.
            var sonuc = Kopru.Calistir(null, "--kan-istem-bildirim", "x");
            Assert.Equal(1, sonuc.Kod);
            Assert.Null(Kopru.Satir(sonuc.Cikti, "KOPRU_KAN_ISTEM_BILDIRIM_B64="));
            Assert.StartsWith("FormatException: ", Kopru.Coz(Kopru.Satir(sonuc.Hata, "KOPRU_HATA_B64=")));
        }

        [Fact]
        public void KanIstemIzleGirdiKapanincaBiter()
        {
            Kopru.AnaKaynaklar(BirimliKaynak);
            // No stdin text is given, so input is already closed; the command must still end with
            // exit 0 and report the unit as connected.
            var sonuc = Kopru.Calistir(null, "--kan-istem-izle");
            Assert.Equal(0, sonuc.Kod);
            Assert.True(Kopru.Json(sonuc.Cikti, "KOPRU_KAN_ISTEM_IZLE_B64=")["birimler"][0]["baglandi"]);
        }

        [Fact]
        public void KanIstemSemasiIstemVeMelisTablolariniVerir()
        {
            // Without the settings file the discovered source has no unit, so it is not read.
            Kopru.AnaKaynaklar(null);
            // The discovered source has no unit, so it is not connected and carries one warning
            // naming InvalidOperationException.
            dynamic birimsiz = Kopru.Json(Kopru.Calistir(null, "--kan-istem-sema").Cikti, "KOPRU_KAN_ISTEM_SEMA_B64=")["birimler"][0];
            Assert.False(birimsiz["baglandi"]);
            Assert.Equal(new object[] { "birim:InvalidOperationException" }, (object[])birimsiz["uyarilar"]);
            Kopru.AnaKaynaklar(BirimliKaynak);
            // 20 columns of H_MUAYENE_ISTEMLER and 9 of H_MELIS_ISTEM_BILGILERI.
            Assert.Equal(29, ((object[])Kopru.Json(Kopru.Calistir(null, "--kan-istem-sema").Cikti, "KOPRU_KAN_ISTEM_SEMA_B64=")["birimler"][0]["veri"]).Length);
        }

        [Fact]
        public void KlinikSemaTekKaynaktaTumSemayiVerir()
        {
            // Replacing the closing "}]}" adds a second AHBS source for unit 0605102; with two
            // sources the diagnosis source is ambiguous and klinik-sema must fail.
            Kopru.AnaKaynaklar(BirimliKaynak.Replace("}]}", "},{\"sunucu\":\".\\\\SQLEXPRESS\",\"veritabani\":\"AHBS\",\"birim\":\"0605102\"}]}"));
            var iki = Kopru.Calistir(null, "--klinik-sema");
            Assert.Equal(1, iki.Kod);
            Assert.Equal("InvalidOperationException: ana_windows_tani_kaynagi_belirsiz", Kopru.Coz(Kopru.Satir(iki.Hata, "KOPRU_HATA_B64=")));
            Kopru.AnaKaynaklar(BirimliKaynak);
            var sonuc = Kopru.Calistir(null, "--klinik-sema");
            Assert.Equal(0, sonuc.Kod);
            object[] satirlar = Kopru.Json(sonuc.Cikti, "KOPRU_KLINIK_SEMA_B64=")["bolumler"][0]["satirlar"];
            // Counts distinct values in column 1 of the schema rows, which must be 18.
            Assert.Equal(18, satirlar.Select(s => ((object[])s)[1]).Distinct().Count());
        }

        [Fact]
        public void YerelLoginYalnizHastakabulCihazindaEtkinlestirilir()
        {
            // Run as a normal device the command refuses with exit 1 and a message that it works
            // only on the HASTAKABUL device.
            var baska = Kopru.Calistir(null, "--yerel-login-durum");
            Assert.Equal(1, baska.Kod);
            Assert.Contains("yalnız HASTAKABUL cihazında", Kopru.Coz(Kopru.Satir(baska.Hata, "KOPRU_HATA_B64=")));
            // Back to the seed state: the clinic's Windows login exists but is disabled.
            using (var conn = new SqlConnection("Data Source=127.0.0.1;Initial Catalog=master;User ID=sa;Password=sa"))
            {
                conn.Open();
                new SqlCommand("ALTER LOGIN [HASTAKABUL\\HASTAKABUL] DISABLE", conn).ExecuteNonQuery();
            }
            // Run as the HASTAKABUL device, the status shows the session user and that the login
            // is disabled; enabling it then turns the status to etkin.
            var once = Kopru.CalistirHastakabul("--yerel-login-durum");
            Assert.Equal("HASTAKABUL\\Yonetici", Kopru.Satir(once.Cikti, "YEREL_LOGIN_OTURUM="));
            Assert.Equal("devre_disi", Kopru.Satir(once.Cikti, "YEREL_LOGIN_DURUM="));
            Assert.Equal("etkinlestirildi", Kopru.Satir(Kopru.CalistirHastakabul("--yerel-login-etkinlestir").Cikti, "YEREL_LOGIN_SONUC="));
            Assert.Equal("etkin", Kopru.Satir(Kopru.CalistirHastakabul("--yerel-login-durum").Cikti, "YEREL_LOGIN_DURUM="));
        }
    }
}
