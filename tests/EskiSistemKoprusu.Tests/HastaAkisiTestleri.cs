/*
 * Exercises the patient flow against the live SBHASTAKABUL database: read-only diagnostics, token
 * renewal, kiosk queueing that writes admissions, LOG rows and KSF rewrites, the watcher mode, and
 * the persistent --kalici-stdin bridge. Sql is the direct database path that tests use both to
 * arrange state and to check it. GeriAlarak records the highest admission and LOG IDs and the
 * chosen KSF fields before an action and puts them back after it. Kabul48236Silinmis soft-deletes
 * one admission for that span. Writing tests rely on these wrappers running their cleanup in
 * finally blocks, so a failed assertion still leaves the seed as it was. Two tests start a
 * separate process that holds the program's named mutex.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace EskiSistemKoprusu.Tests
{
    /// <summary>
    /// The old library's patient flow (stand-in stubs/HastaKabulLibrary) on the seed of stubs/veri/klinik.json: KSF 5 is
    /// Gülşen, registered in unit 3 (0605103); KSF 7 Çağrı, registered in the passive unit 4 (an in-institution guest);
    /// KSF 11 Ahmad, an out-of-institution guest; KSF 2 Mehmet, queued today in unit 1 (admission 48236). Units 1-3 are
    /// open; unit 3 asks for a service choice; unit 1's queue numbers today are 1, 4 and 6. The tests that write put the
    /// rows back as the seed has them, through the SQL stand-in.
    /// </summary>
    public class HastaAkisiTestleri
    {
        private static readonly string[] KsfAlanlari = { "TCKIMLIKNO", "ADI", "SOYADI", "DOGUMYERI", "ANAADI", "BABAADI", "HEKIMADI", "HEKIMSOYADI" };

        internal static List<object[]> Sql(string sql, params object[] p)
        {
            using (var c = new SqlConnection("Data Source=127.0.0.1;Initial Catalog=SBHASTAKABUL;User ID=sa;Password=sa"))
            using (var k = new SqlCommand(sql, c))
            {
                // AddWithValue infers each SQL type from the .NET value passed, so ints and
                // strings map directly.
                for (int i = 0; i < p.Length; i++) k.Parameters.AddWithValue("@p" + i, p[i]);
                c.Open();
                var satirlar = new List<object[]>();
                using (var r = k.ExecuteReader())
                    while (r.Read()) { var s = new object[r.FieldCount]; r.GetValues(s); satirlar.Add(s); }
                return satirlar;
            }
        }

        /// <summary>
        /// Reads the first cell of the first row as an int. An empty result makes the indexing
        /// throw, and a NULL, such as MAX over an empty table, fails the conversion.
        /// </summary>
        private static int Sayi(string sql, params object[] p) => Convert.ToInt32(Sql(sql, p)[0][0]);

        /// <summary>
        /// Arguments are split on single spaces, so no argument given this way may contain a space.
        /// </summary>
        private static Kopru.Sonuc Kos(string girdi, string args) => Kopru.Calistir(girdi, args.Split(' '));

        /// <summary>
        /// The ?? keeps a run with no error key from passing null to Kopru.Coz. Tests compare the
        /// result against exact messages or against an empty expectation.
        /// </summary>
        private static string Hata(Kopru.Sonuc s) => Kopru.Coz(Kopru.Satir(s.Hata, "KOPRU_HATA_B64=") ?? "");

        /// <summary>
        /// Decodes the unit code found under the prefix plus _BirimKodu_B64=.
        /// </summary>
        private static string Birim(string cikti, string onEk) => Kopru.Coz(Kopru.Satir(cikti, onEk + "_BirimKodu_B64="));

        /// <summary>Runs the action, then deletes the admissions and LOG rows added meanwhile and writes the KSF rows back.</summary>
        private static void GeriAlarak(int[] ksfler, Action<int, int> islem)
        {
            // Rows with IDs above these maxima are deleted afterwards, so rows added during the
            // action must get higher IDs to be cleaned up.
            int kabul = Sayi("SELECT MAX(HASTA_KABULID) FROM dbo.HASTA_KABUL"), log = Sayi("SELECT MAX(LOGID) FROM dbo.LOG");
            // Each listed KSF row's eight fields are read before the action so they can be written
            // back.
            var ksf = ksfler.ToDictionary(id => id, KsfAlanlariniOku);
            // The maxima are passed to the action so that its own queries can look at new rows
            // only.
            try { islem(kabul, log); }
            finally
            {
                // Both deletes run in one batch, before the KSF rows are written back.
                Sql("DELETE FROM dbo.HASTA_KABUL WHERE HASTA_KABULID > @p0; DELETE FROM dbo.LOG WHERE LOGID > @p1", kabul, log);
                // Each saved row is updated with its eight old values, with its KSFID appended as
                // @p8.
                foreach (var k in ksf)
                    Sql("UPDATE dbo.KSF SET " + string.Join(", ", KsfAlanlari.Select((a, i) => a + " = @p" + i)) + " WHERE KSFID = @p8", k.Value.Concat(new object[] { k.Key }).ToArray());
            }
        }

        /// <summary>
        /// Returns the first row of the eight fields; a missing KSFID makes [0] throw.
        /// </summary>
        private static object[] KsfAlanlariniOku(int ksf) => Sql("SELECT " + string.Join(", ", KsfAlanlari) + " FROM dbo.KSF WHERE KSFID = @p0", ksf)[0];

        /// <summary>
        /// Same as the other Hata overload, but for one reply text taken from a persistent run.
        /// </summary>
        private static string Hata(string yanit) => Kopru.Coz(Kopru.Satir(yanit, "KOPRU_HATA_B64=") ?? "");

        /// <summary>
        /// Builds one JSON request line with islem, ksf_id and birim_id as strings. ek goes inside
        /// the braces and must start with a comma. For example, Istek("hazirla", 5, 3) gives
        /// {"islem":"hazirla","ksf_id":"5","birim_id":"3"} and a newline.
        /// </summary>
        private static string Istek(string islem, int ksf, int birim, string ek = "") =>
            "{\"islem\":\"" + islem + "\",\"ksf_id\":\"" + ksf + "\",\"birim_id\":\"" + birim + "\"" + ek + "}\n";

        /// <summary>
        /// Extra fields for an examination request: the own-patient category and province 06.
        /// </summary>
        private const string Kendi = ",\"kategori\":\"kendi_hastamiz\",\"il\":\"06\"";

        /// <summary>The replies of a --kalici-stdin run after KOPRU_HAZIR, each up to and with its SIRA METODU line.</summary>
        private static List<string> Yanitlar(Kopru.Sonuc s)
        {
            // The run must end with code 0 and must have printed KOPRU_HAZIR; only the text after
            // it is split into replies.
            Assert.True(s.Kod == 0 && s.Cikti.Contains("KOPRU_HAZIR\n"), s.Cikti + s.Hata);
            var yanitlar = new List<string> { "" };
            // 12 is the length of "KOPRU_HAZIR\n". Empty lines are dropped.
            foreach (string satir in s.Cikti.Substring(s.Cikti.IndexOf("KOPRU_HAZIR\n") + 12).Split('\n').Where(x => x != ""))
            {
                yanitlar[yanitlar.Count - 1] += satir + "\n";
                // A SIRA METODU line closes the current reply and opens an empty one for the next.
                // For example, lines A, SIRA METODU X, B, SIRA METODU Y give two replies.
                if (satir.StartsWith("SIRA METODU ")) yanitlar.Add("");
            }
            // The output must end right after a SIRA METODU line, so a reply left without one
            // fails here. The trailing empty slot is then dropped.
            Assert.Equal("", yanitlar.Last());
            return yanitlar.Take(yanitlar.Count - 1).ToList();
        }

        /// <summary>Admission 48236 (KSF 2 queued today in unit 1) soft-deleted meanwhile, so KSF 2 can be queued again.</summary>
        internal static void Kabul48236Silinmis(Action<int> islem)
        {
            // The soft delete happens before GeriAlarak takes its maxima, and the outer finally
            // undoes it after GeriAlarak's own cleanup.
            Sql("UPDATE dbo.HASTA_KABUL SET SILINDI = 1 WHERE HASTA_KABULID = 48236");
            // No KSF rows are saved, and only the admission maximum reaches the action.
            try { GeriAlarak(new int[0], (kabul, log) => islem(kabul)); }
            finally { Sql("UPDATE dbo.HASTA_KABUL SET SILINDI = 0 WHERE HASTA_KABULID = 48236"); }
        }

        [Fact]
        public void BaslangicDogrulamasiSuresiBitenBirimlereDllIleTokenAlir()
        {
            // Every unit that has a token has its token and end time saved first, so the finally
            // block can write them back.
            var once = Sql("SELECT BIRIMID, STSTOKEN, STSTOKENBITIS FROM dbo.BIRIM WHERE STSTOKEN IS NOT NULL ORDER BY BIRIMID");
            try
            {
                // No unit holds a valid token any more, so the program has the library renew them.
                Sql("UPDATE dbo.BIRIM SET STSTOKENBITIS = DATEADD(hour, -1, GETDATE()) WHERE STSTOKENBITIS > GETDATE()");
                // With every token expired, the startup check must renew them through the library.
                var sonuc = Kos(null, "--baslangic-dogrula");
                Assert.True(sonuc.Kod == 0, sonuc.Cikti + sonuc.Hata);
                Assert.Contains("[OK] DLL KPS/STS oturumu hazırlandı.", sonuc.Cikti);
                // The open units 1-3 got new twelve-hour tokens; the deleted unit 5 and the passive unit 4 none.
                var sonra = Sql("SELECT BIRIMID, STSTOKEN FROM dbo.BIRIM WHERE STSTOKENBITIS > DATEADD(hour, 11, GETDATE()) ORDER BY BIRIMID");
                // Only units whose token runs more than eleven hours from now count as renewed,
                // and their ordered IDs must be exactly 1 to 3.
                Assert.Equal(new[] { 1, 2, 3 }, sonra.Select(s => (int)s[0]));
                // Each renewed token must differ from the one saved before.
                Assert.All(sonra, s => Assert.NotEqual(once.Single(o => (int)o[0] == (int)s[0])[1], s[1]));
                // Units 4 and 5 must still have no end time, or one in the past.
                Assert.Equal(2, Sayi("SELECT COUNT(*) FROM dbo.BIRIM WHERE BIRIMID IN (4, 5) AND (STSTOKENBITIS IS NULL OR STSTOKENBITIS < GETDATE())"));
                // Unit 2's expired seed token is replaced by an assertion the program decrypts and accepts.
                Assert.StartsWith("token_hazir;", Kopru.Satir(Kos(null, "--kps-sirsiz-tani --birim-id 2").Cikti, "KPS_SIRSIZ_TANI="));
            }
            finally
            {
                // Writes back each saved unit's original token and end time by BIRIMID.
                foreach (var o in once) Sql("UPDATE dbo.BIRIM SET STSTOKEN = @p0, STSTOKENBITIS = @p1 WHERE BIRIMID = @p2", o[1], o[2], o[0]);
            }
        }

        [Fact]
        public void KpsSirsizTaniTokeniCozerVeKpsKaydindanSorgular()
        {
            // Unit 1's token comes from the old library, is filled and in date, and no outside key
            // is used.
            Assert.Equal("birim_id=1;birim_kodu=0605101;ckys=333991;kaynak=eski_dll;assertion_dolu=1;tarih_gecerli=1;dis_anahtar=0",
                Kopru.Satir(Kos(null, "--kps-sirsiz-tani --birim-id 1").Cikti, "KPS_SIRSIZ_TOKEN "));
            // --canli queries the register for the number on standard input, and the identity must
            // match.
            Assert.StartsWith("basarili=1;birim_id=1;kimlik_eslesti=1;", Kopru.Satir(Kos("10458273628\n", "--kps-sirsiz-tani --birim-id 1 --canli").Cikti, "KPS_SIRSIZ_CANLI "));
            // Ahmad is in the foreign register (KimlikNo), his number taken from KSF 11.
            Assert.StartsWith("basarili=1;birim_id=3;kimlik_eslesti=1;", Kopru.Satir(Kos(null, "--kps-sirsiz-tani --birim-id 3 --canli --ksfid 11").Cikti, "KPS_SIRSIZ_CANLI "));
            // Unit 2's expired token fails at the token stage with exit code 2.
            var suresiDolmus = Kos(null, "--kps-sirsiz-tani --birim-id 2");
            Assert.Equal(2, suresiDolmus.Kod);
            Assert.StartsWith("asama=token;kod=kps_token_suresi_dolmus;", Kopru.Satir(suresiDolmus.Cikti, "KPS_SIRSIZ_HATA "));
            // Unit 9 does not exist, so the failure comes at the connection stage.
            Assert.StartsWith("asama=baglanti;kod=kps_birim_bulunamadi;", Kopru.Satir(Kos(null, "--kps-sirsiz-tani --birim-id 9").Cikti, "KPS_SIRSIZ_HATA "));
        }

        [Fact]
        public void SirsizInceleKayitliMisafirVeBilinmeyenKisiyiCozerYazmaz()
        {
            // KSF 5 by ID: a registered patient with no guest candidates, whose registered unit
            // and resolved unit are both 0605103.
            string kayitli = Kos(null, "--sirsiz-incele --ksfid 5").Cikti;
            Assert.Equal(new[] { "True", "False", "False", "5", "Protokol1", "0" }, new[] { "KESIN_KAYITLI", "KURUM_ICI_MISAFIR", "KURUM_DISI_MISAFIR",
                "KISI_ID", "MISAFIR_PROTOKOL", "MISAFIR_ADAY_SAYISI" }.Select(a => Kopru.Satir(kayitli, "SIRSIZ_" + a + "=")));
            Assert.Equal("0605103", Birim(kayitli, "SIRSIZ_KESIN_KAYIT_BIRIMI"));
            Assert.Equal("0605103", Birim(kayitli, "SIRSIZ_BIRIM_COZUM"));

            // Ahmad, by his number: an outside guest; of the three open units the protocol picks the one with the
            // fewest admissions today (unit 3, none).
            string misafir = Kos("99312845652\n", "--sirsiz-incele").Cikti;
            // An empty HATA_B64 value means the inspection raised no error.
            Assert.Equal(new[] { "", "False", "True", "11", "Protokol1", "3" }, new[] { "HATA_B64", "KESIN_KAYITLI", "KURUM_DISI_MISAFIR",
                "KISI_ID", "MISAFIR_PROTOKOL", "MISAFIR_ADAY_SAYISI" }.Select(a => Kopru.Satir(misafir, "SIRSIZ_" + a + "=")));
            Assert.Equal(new[] { "0605101", "0605102", "0605103" }, Enumerable.Range(0, 3).Select(i => Birim(misafir, "SIRSIZ_MISAFIR_ADAY_" + i)));
            // Candidate 2, unit 0605103, is the one flagged with a service request.
            Assert.Equal("1", Kopru.Satir(misafir, "SIRSIZ_MISAFIR_ADAY_2_CBHIZMETTALEBI="));
            Assert.Equal("0605103", Birim(misafir, "SIRSIZ_BIRIM_COZUM"));

            // A number with no local record is reported as a new arrival with KISI_ID 0, no
            // protocol and no candidates. Its error mentions KPS, and unit resolution reports an
            // error of its own.
            string bilinmeyen = Kos("31415926562\n", "--sirsiz-incele").Cikti;
            Assert.Equal(new[] { "True", "0", "Yok", "0" }, new[] { "YENI_GELEN", "KISI_ID", "MISAFIR_PROTOKOL", "MISAFIR_ADAY_SAYISI" }
                .Select(a => Kopru.Satir(bilinmeyen, "SIRSIZ_" + a + "=")));
            Assert.Contains("KPS", Kopru.Coz(Kopru.Satir(bilinmeyen, "SIRSIZ_HATA_B64=")));
            Assert.NotNull(Kopru.Satir(bilinmeyen, "SIRSIZ_BIRIM_COZUM_HATA_B64="));
            // In all three runs, every SIRSIZ_FARK_ line must report 0.
            foreach (string cikti in new[] { kayitli, misafir, bilinmeyen })
                Assert.All(cikti.Split('\n').Where(s => s.StartsWith("SIRSIZ_FARK_")), s => Assert.EndsWith("=0", s.TrimEnd('\r')));
        }

        [Fact]
        public void SirsizKioskIlkKisiyiSorgularYalnizLogYazar()
        {
            GeriAlarak(new int[0], (kabul, log) =>
            {
                // KSF 11's first kiosk query, with the real-queue approval, must end in
                // KioskSorguSonucu and add no admission.
                var sonuc = Kos(null, "--sirsiz-kiosk-ilk --ksfid 11 --gercek-sira-onayi");
                Assert.True(sonuc.Kod == 0, sonuc.Cikti + sonuc.Hata);
                Assert.Equal("KioskSorguSonucu", Kopru.Satir(sonuc.Cikti, "SIRSIZ_KIOSK_SONUC="));
                Assert.Equal("0", Kopru.Satir(sonuc.Cikti, "SIRSIZ_KIOSK_FARK_HASTA_KABUL_SAYI="));
                // One LOG row as the seed's: "GetKisi: kişi bulundu" (LOG 6) for Ahmad's encrypted number (LOG 1).
                var yeni = Sql("SELECT ISLEMTURU, ACIKLAMA, ISLEMYAPILANKISITC FROM dbo.LOG WHERE LOGID > @p0", log);
                Assert.Equal(new object[] { "HASTAKABUL", Sql("SELECT ACIKLAMA FROM dbo.LOG WHERE LOGID = 6")[0][0],
                    Sql("SELECT ISLEMYAPILANKISITC FROM dbo.LOG WHERE LOGID = 1")[0][0] }, yeni.Single());
            });
        }

        [Fact]
        public void SirsizKioskSiraTekKabulYazarVeApiUyumuKsfyiYenidenYazar()
        {
            // KSF 7 is saved because the second run rewrites its fields.
            GeriAlarak(new[] { 7 }, (kabul, log) =>
            {
                // Queues KSF 11 into unit 0605101. Today's numbers there are 1, 4 and 6, so the
                // new number is 7.
                var sonuc = Kos(null, "--sirsiz-kiosk-sira --ksfid 11 --birim-kodu 0605101 --gercek-sira-onayi");
                Assert.True(sonuc.Kod == 0, sonuc.Cikti + sonuc.Hata);
                Assert.Equal(new[] { "1", "7", "0605101", "basarili", "1" }, new[] { "KAYIT", "NO", "SONUC_BIRIM", "BILGI_SINIFI", "FARK_HASTA_KABUL_SAYI" }
                    .Select(a => Kopru.Satir(sonuc.Cikti, "SIRSIZ_SIRA_" + a + "=")));
                // One admission: unit 1, queue number 7, an outside guest (HASTATIPI 3, MISAFIRDURUM 2), waiting.
                var satir = Sql("SELECT HASTA_KABULID, KSFID, BIRIMID, SIRANO, ISLEMTURU, HASTATIPI, MISAFIRDURUM, ISLEMDURUM FROM dbo.HASTA_KABUL WHERE HASTA_KABULID > @p0", kabul).Single();
                Assert.Equal(Kopru.Satir(sonuc.Cikti, "SIRSIZ_SIRA_HASTA_KABUL_ID="), satir[0].ToString());
                // Skip(1) drops the ID. The rest are KSFID, unit, queue number, ISLEMTURU, patient
                // type, guest state and process state, in that order.
                Assert.Equal(new object[] { 11, 1, 7, 1, 3, 2, 0 }, satir.Skip(1));
                // Two new LOG rows in ID order: the admission, then the queue call.
                Assert.Equal(new[] { "HASTAKABUL", "SIRA" }, Sql("SELECT ISLEMTURU FROM dbo.LOG WHERE LOGID > @p0 ORDER BY LOGID", log).Select(s => (string)s[0]));
                // The first admission is removed so that the second run's admission is the only
                // new one.
                Sql("DELETE FROM dbo.HASTA_KABUL WHERE HASTA_KABULID > @p0", kabul);

                // Çağrı, an in-institution guest: the same queue, then his KSF row in the API encoding, in one transaction.
                object[] ksfOnce = KsfAlanlariniOku(7);
                var uyum = Kos(null, "--sirsiz-kiosk-sira --ksfid 7 --birim-kodu 0605101 --gercek-sira-onayi --api-uyumu");
                Assert.True(uyum.Kod == 0, uyum.Cikti + uyum.Hata);
                // Sayi reads only the first match. The kabul_id in the result line below ties it
                // to that run.
                int yeniKabul = Sayi("SELECT HASTA_KABULID FROM dbo.HASTA_KABUL WHERE HASTA_KABULID > @p0 AND KSFID = 7 AND HASTATIPI = 2 AND MISAFIRDURUM = 1", kabul);
                Assert.Equal("ksfid=7;kabul_id=" + yeniKabul + ";birim_id=1;degisen_alan=8;silme=0", Kopru.Satir(uyum.Cikti, "SIRSIZ_UYUM_UYGULANDI="));
                object[] ksfSonra = KsfAlanlariniOku(7);
                // All eight fields must differ from before, since the KSF row was rewritten.
                Assert.All(Enumerable.Range(0, 8), i => Assert.NotEqual(ksfOnce[i], ksfSonra[i]));
            });
        }

        [Fact]
        public void SirsizKioskSiraOnaysizAdayDisiHizmetSecimliVeKilitliIsiReddeder()
        {
            GeriAlarak(new int[0], (kabul, log) =>
            {
                // Without --gercek-sira-onayi the queue is not called.
                Assert.Equal("InvalidOperationException: Canlı sıra için --gercek-sira-onayi gereklidir.",
                    Hata(Kos(null, "--sirsiz-kiosk-sira --ksfid 11 --birim-kodu 0605101")));
                // 0605104 is not among KSF 7's candidates.
                Assert.Equal("InvalidOperationException: İstenen doktor/birim hasta aday listesinde yok.",
                    Hata(Kos(null, "--sirsiz-kiosk-sira --ksfid 7 --birim-kodu 0605104 --gercek-sira-onayi")));
                // Unit 0605103 asks for a service choice, so the run reports the request flag and
                // stops before the queue call.
                var hizmet = Kos(null, "--sirsiz-kiosk-sira --ksfid 11 --birim-kodu 0605103 --gercek-sira-onayi");
                Assert.Equal("1", Kopru.Satir(hizmet.Cikti, "SIRSIZ_SIRA_HIZMET_TALEBI="));
                Assert.Equal("InvalidOperationException: Hizmet seçimi gerekiyor; sıra çağrılmadı.", Hata(hizmet));
                // Mono 6.8 keeps named mutexes inside one process, so the lock is held by another thread of the same Mono
                // process (the C# shell) that then runs the program's entry point.
                string betik = Path.Combine(Path.GetTempPath(), "kilitli-sira.cs");
                // The script makes a background thread take the named mutex
                // Local\AhbsBildirimMuayeneKoprusu and waits until it is held. It then invokes the
                // program's entry point in the same process and exits with its return code.
                File.WriteAllText(betik, "using System.Threading;\nvar hazir = new ManualResetEvent(false);\n" +
                    "new Thread(() => { new Mutex(true, @\"Local\\AhbsBildirimMuayeneKoprusu\"); hazir.Set(); Thread.Sleep(Timeout.Infinite); }) { IsBackground = true }.Start();\n" +
                    "hazir.WaitOne(); System.Environment.Exit((int)System.Reflection.Assembly.LoadFrom(@\"" + Path.Combine(Kopru.Kok, "src", "bin", "Debug", "net48", "EskiSistemKoprusu.exe") +
                    "\").EntryPoint.Invoke(null, new object[] { new[] { \"--sirsiz-kiosk-sira\", \"--ksfid\", \"11\", \"--birim-kodu\", \"0605101\", \"--gercek-sira-onayi\" } }));\n");
                // bash loads the environment script from the directory above $0 and then execs
                // csharp on the script path.
                var kilitli = Kopru.Baslat("bash", null, new[] { "-c", "'kok=\"$(dirname \"$0\")/..\"; . \"$kok/stubs/ortam-degiskenleri.sh\"; exec csharp \"$1\"'" }, new[] { betik });
                File.Delete(betik);
                // Exit code 1, the lock message, and below it no new admission.
                Assert.True(kilitli.Kod == 1, kilitli.Cikti + kilitli.Hata);
                Assert.Equal("InvalidOperationException: Başka bir sıra işlemi sürüyor.", Hata(kilitli));
                Assert.Equal(0, Sayi("SELECT COUNT(*) FROM dbo.HASTA_KABUL WHERE HASTA_KABULID > @p0", kabul));
            });
        }

        [Fact]
        public void KioskIzlemeTokenDurumunuYazarVeSuresindeBiter()
        {
            // The watcher runs for 3 seconds.
            var sonuc = Kos(null, "--kiosk-izle 3");
            Assert.True(sonuc.Kod == 0, sonuc.Cikti + sonuc.Hata);
            Assert.Contains(" IZLEME_BASLADI saniye=3\n", sonuc.Cikti);
            // Unit 1's token runs until 06:00 tomorrow; the passive unit 4 has none.
            Assert.Contains(" TOKEN_DURUMU ckys=333991,aktif=True,sifreli_uzunluk=384,bitis=" + DateTime.Today.AddDays(1).ToString("yyyy-MM-dd") + " 06:00:00,cozuluyor=1;", sonuc.Cikti);
            Assert.Contains(";ckys=333994,aktif=False,sifreli_uzunluk=0,bitis=-,cozuluyor=0;", sonuc.Cikti);
            // The watch ends on its time limit and reports that no queue call was made.
            Assert.Contains(" IZLEME_BITTI neden=sure\nSIRA METODU ÇAĞRILMADI;", sonuc.Cikti);
        }

        [Fact]
        public void KioskIzlemeSurecKabulLogVeDurumDegisikliginiYazar()
        {
            // The watcher runs in the background for up to 25 seconds while the test acts. Bekle
            // is given a text fragment, and its return value is searched for details.
            using (var izleme = new Kopru.ArkaPlan("--kiosk-izle", "25"))
            {
                // Waiting for the first token status line makes sure the watcher is running before
                // anything changes.
                izleme.Bekle(" TOKEN_DURUMU ");
                // Mono names a process by its executable file, so a renamed copy of sleep stands in for the old application.
                string dizin = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), kopya = Path.Combine(dizin, "HastaKabulKiosk");
                Directory.CreateDirectory(dizin);
                File.Copy("/bin/sleep", kopya);
                try
                {
                    // The copy sleeps 60 seconds unless killed. The watcher must report it opened
                    // and then closed under the same PID.
                    using (var surec = Process.Start(kopya, "60"))
                    {
                        izleme.Bekle(" SUREC_ACIK pid=" + surec.Id + " ad=HastaKabulKiosk");
                        surec.Kill();
                        surec.WaitForExit();
                        izleme.Bekle(" SUREC_KAPANDI pid=" + surec.Id);
                    }
                }
                finally { Directory.Delete(dizin, true); }
                GeriAlarak(new int[0], (kabul, log) =>
                {
                    try
                    {
                        var sira = Kos(null, "--sirsiz-kiosk-sira --ksfid 11 --birim-kodu 0605101 --gercek-sira-onayi");
                        Assert.True(sira.Kod == 0, sira.Cikti + sira.Hata);
                        // The new-admission line is looked up by the ID the queue run printed.
                        string yeni = izleme.Bekle(" HK_YENI id=" + Kopru.Satir(sira.Cikti, "SIRSIZ_SIRA_HASTA_KABUL_ID=") + " ");
                        Assert.Contains(" ksf=11 birim=1 sira=7 ", yeni);
                        Assert.Contains(" hasta_tipi=3 ", yeni);
                        Assert.Contains(" misafir=2 ", yeni);
                        foreach (string tur in new[] { "HASTAKABUL", "SIRA" })
                            izleme.Bekle(" LOG_YENI id=" + Sayi("SELECT MIN(LOGID) FROM dbo.LOG WHERE LOGID > @p0 AND ISLEMTURU = @p1", log, tur) + " tur=" + tur + " ");
                        // Changing admission 48241's state must produce a change line for it. The
                        // finally sets the state back to 0.
                        Sql("UPDATE dbo.HASTA_KABUL SET ISLEMDURUM = 1 WHERE HASTA_KABULID = 48241");
                        Assert.Contains(" islem_durum=1 ", izleme.Bekle(" HK_DEGISTI id=48241 "));
                    }
                    finally { Sql("UPDATE dbo.HASTA_KABUL SET ISLEMDURUM = 0 WHERE HASTA_KABULID = 48241"); }
                });
            }
        }

        [Fact]
        public void SirsizKsfUyumuTanilarGeriAlirVeBugunkuKabuldeOnarir()
        {
            GeriAlarak(new[] { 2 }, (kabul, log) =>
            {
                // The fields are saved before any diagnosis runs.
                object[] once = KsfAlanlariniOku(2);
                string tani = Kos(null, "--sirsiz-ksf-uyum-tani --ksfid 2").Cikti;
                // Every KSF field is reported from the library as one that will change; Distinct
                // folds repeated lines.
                Assert.Equal(KsfAlanlari.Select(a => a + "|kaynak=dll|degisecek=1"), tani.Split('\n').Select(s => s.TrimEnd('\r'))
                    .Where(s => s.StartsWith("SIRSIZ_UYUM_ALAN=")).Select(s => s.Substring(17)).Distinct());
                Assert.Equal("ksfid=2;aday=1;bugun_kabul=1;degisen_alan=8;yazma=0", Kopru.Satir(tani, "SIRSIZ_UYUM_ONKONTROL="));
                // The rollback test run reports all eight fields rolled back and no lasting write.
                // The next assertion checks that the row is unchanged.
                Assert.Equal("ksfid=2;alan=8;SQL_geri_alindi=1;kalici_yazma=0;sira=0",
                    Kopru.Satir(Kos(null, "--sirsiz-ksf-uyum-tani --ksfid 2 --islem-geri-alma-testi").Cikti, "SIRSIZ_UYUM_GERI_ALMA_TESTI="));
                Assert.Equal(once, KsfAlanlariniOku(2));
                // The repair is tied to today's admission 48236 in unit 1 and needs the real-queue
                // approval.
                var onar = Kos(null, "--sirsiz-ksf-uyum-onar --ksfid 2 --kabul-id 48236 --birim-id 1 --gercek-sira-onayi");
                Assert.Equal("ksfid=2;kabul_id=48236;birim_id=1;degisen_alan=8;silme=0", Kopru.Satir(onar.Cikti, "SIRSIZ_UYUM_UYGULANDI="));
                Assert.StartsWith("tamam;kalici_yazma=1;", Kopru.Satir(onar.Cikti, "SIRSIZ_UYUM_TANI="));
                object[] sonra = KsfAlanlariniOku(2);
                Assert.All(Enumerable.Range(0, 8), i => Assert.NotEqual(once[i], sonra[i]));
            });
        }

        [Fact]
        public void KaliciKopruHastaHazirlarOnaysizSiraCagirmaz()
        {
            // The highest admission ID before the run, compared at the end to show nothing was
            // written.
            int kabul = Sayi("SELECT MAX(HASTA_KABULID) FROM dbo.HASTA_KABUL");
            // Four requests: prepare KSF 5 in unit 3, examine it without approval, prepare by
            // identity number with KSF 0 in unit 1, and prepare with unit 0.
            var y = Yanitlar(Kos(Istek("hazirla", 5, 3) + Istek("muayene", 5, 3, Kendi) + "{\"islem\":\"hazirla\",\"ksf_id\":\"0\",\"tc\":\"87362415994\",\"birim_id\":\"1\"}\n" +
                Istek("hazirla", 5, 0), "--kalici-stdin"));
            Assert.Equal(4, y.Count);
            // A leading newline is added so the marker also matches when it is a reply's first
            // line.
            Assert.All(y, x => Assert.Contains("\nSIRA METODU ÇAĞRILMADI;", "\n" + x));
            var hasta = (Dictionary<string, object>)Kopru.Json(y[0], "KOPRU_HASTA_B64=");
            // The patient JSON has 15 keys and never a tc key.
            Assert.Equal(15, hasta.Count);
            Assert.False(hasta.ContainsKey("tc"));
            Assert.Equal(new object[] { 5, "0605103", "Gülşen", "Elif Şahin", "06", "yerel_kayit" },
                new[] { "ksf_id", "kayitli_birim_kodu", "ad", "aile_hekimi", "kayitli_il", "kaynak" }.Select(a => hasta[a]));
            Assert.Equal("0", Kopru.Satir(y[1], "KOPRU_MUAYENE_TURU="));
            Assert.Equal("InvalidOperationException: Canlı sıra için --gercek-sira-onayi gereklidir.", Hata(y[1]));
            var uss = (Dictionary<string, object>)Kopru.Json(y[2], "KOPRU_HASTA_B64=");
            // The identity-number request is resolved from the USS source as KSF 8.
            Assert.Equal(new object[] { 8, "uss", "384012" }, new[] { "ksf_id", "kaynak", "kayitli_ckys" }.Select(a => uss[a]));
            // Unit 0 makes the request invalid.
            Assert.Equal("InvalidOperationException: muayene_istek_gecersiz", Hata(y[3]));
            Assert.Equal(kabul, Sayi("SELECT MAX(HASTA_KABULID) FROM dbo.HASTA_KABUL"));
        }

        [Fact]
        public void KaliciKopruOnayliMuayeneTekKabulYazarTekrardaVeHizmetSecimindeYazmaz()
        {
            Kabul48236Silinmis(kabul =>
            {
                // Three examination requests in one approved run: KSF 2 twice in unit 1, then KSF
                // 5 in unit 3.
                var y = Yanitlar(Kos(Istek("muayene", 2, 1, Kendi) + Istek("muayene", 2, 1, Kendi) + Istek("muayene", 5, 3, Kendi), "--kalici-stdin --gercek-sira-onayi"));
                Assert.Equal(new[] { "1", "7" }, new[] { "KOPRU_SIRAVER_KAYIT=", "KOPRU_SIRA_NO=" }.Select(a => Kopru.Satir(y[0], a)));
                // One admission, KSF 2 in unit 1 with queue number 7; the repeat finds it, unit 3 asks for the service.
                var satir = Sql("SELECT HASTA_KABULID, KSFID, BIRIMID, SIRANO FROM dbo.HASTA_KABUL WHERE HASTA_KABULID > @p0", kabul).Single();
                Assert.Equal(Kopru.Satir(y[0], "KOPRU_HASTA_KABUL_ID="), satir[0].ToString());
                Assert.Equal(new object[] { 2, 1, 7 }, satir.Skip(1));
                // The repeat writes nothing and prints no queue number; Satir gives null for the
                // missing key.
                Assert.Equal(new[] { "0", null }, new[] { "KOPRU_SIRAVER_KAYIT=", "KOPRU_SIRA_NO=" }.Select(a => Kopru.Satir(y[1], a)));
                Assert.Equal("0", Kopru.Satir(y[2], "KOPRU_SIRAVER_KAYIT="));
                Assert.Equal("Hizmet talebinizi seçiniz.", Kopru.Coz(Kopru.Satir(y[2], "KOPRU_SIRAVER_MESAJ_B64=")));
                // All three replies report that the queue method was called, including the repeat
                // and the service-choice case.
                Assert.All(y, x => Assert.Contains("\nSIRA METODU ÇAĞRILDI;", "\n" + x));
            });
        }

        [Fact]
        public void KaliciKopruHataliIstekleriYanitlayipSurer()
        {
            // Five requests, each of the first four failing in its own way. The run keeps going
            // and answers all five.
            var y = Yanitlar(Kos(Istek("muayene", 5, 1, Kendi) + Istek("muayene", 7, 1, ",\"kategori\":\"kurum_ici_misafir\",\"il\":\"06\"") +
                "{\"islem\":\"hazirla\",\"ksf_id\":\"0\",\"tc\":\"87362415994\",\"birim_id\":\"2\"}\n" + Istek("hazirla", 9, 1) + Istek("hazirla", 5, 3), "--kalici-stdin"));
            // An empty expectation means Hata found no error key in that reply.
            Assert.Equal(new[] { "muayene_hedef_uyumsuz", "muayene_hasta_uygun_degil", "uss_birim_kimligi_reddedildi", "istek_gecersiz", "" }
                .Select(k => k == "" ? "" : "InvalidOperationException: " + k), y.Select(x => Hata(x)));
            // The last request prepares KSF 5 in unit 3 normally.
            Assert.Equal(5, Kopru.Json(y[4], "KOPRU_HASTA_B64=")["ksf_id"]);
        }

        [Fact]
        public void KaliciKopruKilitliykenSiraCagirmaz()
        {
            Kabul48236Silinmis(kabul =>
            {
                // As in the kiosk queue test: the C# shell holds the lock in another thread of its Mono process.
                string betik = Path.Combine(Path.GetTempPath(), "kilitli-kalici.cs");
                // Same lock script as the kiosk queue test, but the program runs in persistent
                // mode and reads one examination request.
                File.WriteAllText(betik, "using System.Threading;\nvar hazir = new ManualResetEvent(false);\n" +
                    "new Thread(() => { new Mutex(true, @\"Local\\AhbsBildirimMuayeneKoprusu\"); hazir.Set(); Thread.Sleep(Timeout.Infinite); }) { IsBackground = true }.Start();\n" +
                    "hazir.WaitOne(); System.Environment.Exit((int)System.Reflection.Assembly.LoadFrom(@\"" + Path.Combine(Kopru.Kok, "src", "bin", "Debug", "net48", "EskiSistemKoprusu.exe") +
                    "\").EntryPoint.Invoke(null, new object[] { new[] { \"--kalici-stdin\", \"--gercek-sira-onayi\" } }));\n");
                var kilitli = Kopru.Baslat("bash", Istek("muayene", 2, 1, Kendi), new[] { "-c", "'kok=\"$(dirname \"$0\")/..\"; . \"$kok/stubs/ortam-degiskenleri.sh\"; exec csharp \"$1\"'" }, new[] { betik });
                File.Delete(betik);
                // The only reply carries the lock message, and no admission is written.
                Assert.Equal("InvalidOperationException: Başka bir sıra işlemi sürüyor.", Hata(Yanitlar(kilitli).Single()));
                Assert.Equal(0, Sayi("SELECT COUNT(*) FROM dbo.HASTA_KABUL WHERE HASTA_KABULID > @p0", kabul));
            });
        }
    }
}
