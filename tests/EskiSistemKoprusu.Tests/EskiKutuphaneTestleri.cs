/*
 * Runs the bridge program in its diagnostic and read-only modes through Kopru.Calistir, then
 * checks the marker lines it prints on standard output and standard error against the seeded
 * clinic data. Basarili runs one mode and fails the test on a nonzero exit code. Satirlar collects
 * the values of every line that starts with a given key. Bolum and Hucre pull section rows and
 * cells out of the JSON payloads that some modes print. Most checks compare whole marker values,
 * so an added field or a changed order in the program's output breaks them. Date-dependent checks
 * build their expected day from DateTime.Today.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

namespace EskiSistemKoprusu.Tests
{
    /// <summary>
    /// The modes that work through the old application's library (stand-in stubs/HastaKabulLibrary, with MELIS.dll)
    /// and SBHASTAKABUL, checked against the seed from stubs/veri/klinik.json: KSFID n is the n-th person there
    /// (12 is Olena's second row, in the API encoding); Serkan (KSF 9) is stored in the API encoding only.
    /// </summary>
    public class EskiKutuphaneTestleri
    {
        /// <summary>
        /// Runs one mode and returns only standard output. On any exit code other than 0, the
        /// assertion message carries the arguments and both streams, so a failure shows the
        /// program's own report. A null girdi is handed to Kopru.Calistir unchanged.
        /// </summary>
        private static string Basarili(string girdi, params string[] args)
        {
            var sonuc = Kopru.Calistir(girdi, args);
            // The message joins the arguments with spaces, so with no arguments (the dry run) it
            // starts with a bare colon.
            Assert.True(sonuc.Kod == 0, string.Join(" ", args) + ":\n" + sonuc.Cikti + sonuc.Hata);
            return sonuc.Cikti;
        }

        /// <summary>
        /// Returns, in output order, the rest of every line that starts with onEk, with a trailing
        /// carriage return cut off. Lines are split on '\n' only, so Windows line ends still match.
        /// For example, prefix KOPRU_METOT= on the line "KOPRU_METOT=A :: B\r" yields "A :: B". No
        /// match gives an empty array, not null, which the empty-list cases rely on.
        /// </summary>
        private static string[] Satirlar(string cikti, string onEk) =>
            cikti.Split('\n').Where(s => s.StartsWith(onEk, StringComparison.Ordinal)).Select(s => s.TrimEnd('\r').Substring(onEk.Length)).ToArray();

        /// <summary>
        /// Finds the one entry of the JSON's bolumler array whose ad equals the given name and
        /// returns its satirlar array. Single throws when no section, or more than one, carries
        /// that name, and that fails the test.
        /// </summary>
        private static object[] Bolum(object json, string ad) =>
            (object[])((object[])((dynamic)json)["bolumler"]).Cast<dynamic>().Single(b => b["ad"] == ad)["satirlar"];

        /// <summary>
        /// Casts cell i of a JSON row to string, so a cell that is not a string makes the cast
        /// throw. That is why numeric cells elsewhere are read from the raw array instead.
        /// </summary>
        private static string Hucre(object satir, int i) => (string)((object[])satir)[i];

        [Fact]
        public void KuruCalismaSozlesmeVeritabaniVePortuDogrular()
        {
            // With no arguments the program does its dry run and reports the library version, the
            // library's own database connection and the old service port.
            string cikti = Basarili(null);
            Assert.Contains("[OK] DLL sürümü: 1.0.0.0", cikti);
            // Kopru.Satir gives the value after the key. Here the library's own connection test
            // must report True.
            Assert.Equal("True", Kopru.Satir(cikti, "SIRSIZ_DB_CONNECT="));
            Assert.Contains("[OK] Eski HastaKabul servis portu erişilebilir: 127.0.0.1:3858", cikti);
            Assert.Contains("SONUÇ: DRY-RUN BAŞARILI", cikti);
        }

        [Fact]
        public void SozlesmeDokumuTablolariVeBirimAlanlariniVerir()
        {
            // The database type line lists its members sorted by name, each as name:Type, with
            // generic types in their reflection form such as List`1. Its _B64 value is read
            // through Kopru.Coz.
            string cikti = Basarili(null, "--sozlesme-dok");
            Assert.Equal("HastaKabulLibrary.HastaKabulDB|AileHekimligiBirimiTable:List`1,ASETable:List`1,BaglantiTable:List`1," +
                "Database:VeritabaniBaglantisi,HastaBirimTable:List`1,HastaKabulTable:IQueryable`1,HekimTable:List`1,KisiTable:IQueryable`1," +
                "KsfTable:List`1,ParametrelerTable:List`1,PersonelTable:List`1", Kopru.Coz(Kopru.Satir(cikti, "KOPRU_DB_TIP_B64=")));
            // Single fails if the dump has no AileHekimligiBirimi type line or has it twice.
            string birim = Satirlar(cikti, "KOPRU_TIP_B64=").Select(Kopru.Coz).Single(t => t.StartsWith("HastaKabulLibrary.Models.AileHekimligiBirimi|"));
            Assert.Contains("AileHekimligiBirimiID:Int32,", birim);
            Assert.Contains(",StsToken:String,StsTokenEncrypted:String,StsTokenEndOfDate:Nullable`1", birim);
        }

        [Fact]
        public void DllMetotDokumuFiltreyeUyanlariSayar()
        {
            // Exactly the two GetKisi overloads must pass the filter, and the count line must
            // agree with the number of KOPRU_METOT lines. Sorting makes the check independent of
            // the order reflection returns.
            string cikti = Basarili(null, "--dll-metot-dok", "KisiDao\\.Kisi.GetKisi");
            Assert.Equal(new[] { "HastaKabulLibrary.Data.Dao.KisiDao :: Kisi GetKisi(Int32 kisiId)", "HastaKabulLibrary.Data.Dao.KisiDao :: Kisi GetKisi(String tcKimlikNo)" },
                Satirlar(cikti, "KOPRU_METOT=").OrderBy(x => x));
            Assert.Equal("2", Kopru.Satir(cikti, "KOPRU_METOT_SAYISI="));
        }

        [Fact]
        public void HastaEnumlariKabulSatirlarininKodlariniVerir()
        {
            // Enum lines read type|value=name pairs. A nested type keeps the reflection '+'
            // separator, as in ASM+ArayuzTipi.
            string[] enumlar = Satirlar(Basarili(null, "--hasta-enum-dok"), "KOPRU_ENUM=");
            Assert.Contains("HastaKabulLibrary.Models.ASM+ArayuzTipi|1=kiosk_arayuzu,2=personel_arayuzu", enumlar);
            Assert.Contains("HastaKabulLibrary.Models.HastaTipi|1=KesinKayitli,2=KurumIciMisafir,3=KurumDisiMisafir", enumlar);
            Assert.Contains("HastaKabulLibrary.Models.MisafirDurumu|1=KurumIci,2=KurumDisi", enumlar);
        }

        [Fact]
        public void KabulSayilariSilinmeyenleriBirimVeTipKiriliminaSayar()
        {
            // Unit|HASTATIPI|MISAFIRDURUM|MHRS|afternoon|ISLEMTURU|count over 30 days; the deleted 48230 is left out,
            // MHRS numbers "", " " and "0" count as none.
            string[] beklenen = { "0605101|1|-1|0|0|1|2", "0605101|3|2|0|0|1|2", "0605101|1|-1|1|0|1|1", "0605101|1|-1|1|1|1|2",
                "0605102|1|-1|1|0|1|2", "0605102|1|-1|0|0|1|2", "0605103|1|-1|1|0|1|2", "0605103|1|-1|1|1|1|1" };
            // The argument 30 is the window in days. Both sides are sorted, so only the set of
            // groups and their counts are compared, not the order the program prints them in.
            string cikti = Basarili(null, "--kabul-sayilari", "30");
            Assert.Equal(beklenen.OrderBy(s => s), Satirlar(cikti, "KOPRU_KABUL_SAYI=").OrderBy(s => s));
            // The row-count line must equal the eight groups above, so a group that is split or
            // merged shows up here as well.
            Assert.Equal("8", Kopru.Satir(cikti, "KOPRU_KABUL_SAYI_SATIR="));
        }

        [Fact]
        public void YerelSayimTabloToplamlariniVerir()
        {
            string cikti = Basarili(null, "--yerel-sayim");
            // HK_TOPLAM 15 against HK_SILINMEMIS 14 means exactly one admission in the seed is
            // deleted.
            var beklenen = new Dictionary<string, string> { { "HK_TOPLAM", "15" }, { "HK_SILINMEMIS", "14" }, { "HK_MHRS_DOLU", "10" },
                { "HK_BUGUN", "7" }, { "HK_BUGUN_MHRS", "5" }, { "HK_AYRI_BIRIM", "3" }, { "KSF_TOPLAM", "12" }, { "HASTA_BIRIM_TOPLAM", "10" } };
            // Each key is written back in front of its value on both sides, so a failed assertion
            // names the counter that differs instead of showing two bare numbers.
            foreach (var b in beklenen) Assert.Equal(b.Key + "=" + b.Value, b.Key + "=" + Kopru.Satir(cikti, "KOPRU_SAYIM_" + b.Key + "="));
        }

        [Fact]
        public void YolBDogrulamaDllSifresiyleKsfBulur()
        {
            // The identity number comes on standard input, not as an argument. The lookup through
            // the library's encryption must find exactly one KSF row, ID 2.
            string cikti = Basarili("21583946738\n", "--yol-b-dogrula-stdin");
            Assert.Equal("1", Kopru.Satir(cikti, "KOPRU_YOL_B_KSF_SAYISI="));
            Assert.Equal("2", Kopru.Satir(cikti, "KOPRU_YOL_B_KSF_ID="));
        }

        [Fact]
        public void YolBBirimiKesinBirimVeProfilleriVerir()
        {
            // Given KSFID 1 on standard input, the mode reports the KSF row's unit code, the unit
            // ID it maps to, the profile's unit code, and exactly one doctor candidate and one ASE
            // candidate.
            string cikti = Basarili("1\n", "--yol-b-birim-stdin");
            Assert.Equal("333991", Kopru.Satir(cikti, "KOPRU_YOL_B_KSF_BIRIM_KODU="));
            Assert.Equal("1", Kopru.Satir(cikti, "KOPRU_YOL_B_BIRIM_ID="));
            Assert.Equal("0605101", Kopru.Satir(cikti, "KOPRU_YOL_B_PROFIL_BIRIM_KODU="));
            Assert.Equal("1", Kopru.Satir(cikti, "KOPRU_YOL_B_DOKTOR_ADAY_SAYISI="));
            Assert.Equal("1", Kopru.Satir(cikti, "KOPRU_YOL_B_ASE_ADAY_SAYISI="));
        }

        [Fact]
        public void KriptoTanisiSentetikVeKayitliAlanlariCozer()
        {
            string cikti = Basarili(null, "--kripto-tani");
            // Part A encrypts a synthetic value and decrypts it back: a 24-character ciphertext
            // returns an 11-character value equal to the input.
            Assert.Equal("sifreli_uzunluk=24;geri_esit=EVET;geri_makul=evet;geri_uzunluk=11", Kopru.Satir(cikti, "KOPRU_KRIPTO_A_GIDIS_DONUS="));
            // Part B decrypts a stored staff identity number and also checks that it has 11
            // digits.
            Assert.Equal("sifreli=24;cozulen=11;makul=EVET;11hane=EVET", Kopru.Satir(cikti, "KOPRU_KRIPTO_B_PERSONEL_TC="));
            // "AHBS" and ".\SQLEXPRESS".
            Assert.Equal("sifreli=24;cozulen=4;makul=EVET", Kopru.Satir(cikti, "KOPRU_KRIPTO_C_DBNAME="));
            Assert.Equal("sifreli=24;cozulen=12;makul=EVET", Kopru.Satir(cikti, "KOPRU_KRIPTO_C_DBSOURCE="));
        }

        [Fact]
        public void YerelHastaKontroluKisiBirimVeKsfKayitlariniBulur()
        {
            // The person is found once, with KISI ID 2 and province 06, linked to unit 1 (CKYS
            // 333991) through one unit row. The raw KSF column gives the same unit code.
            string cikti = Basarili("21583946738\n", "--yerel-hasta-kontrol-stdin");
            Assert.Equal("1", Kopru.Satir(cikti, "KOPRU_YEREL_HASTA="));
            Assert.Equal("2", Kopru.Satir(cikti, "KOPRU_YEREL_KISI_ID="));
            Assert.Equal("06", Kopru.Coz(Kopru.Satir(cikti, "KOPRU_YEREL_KISI_HekimIl_B64=")));
            Assert.Equal("1", Kopru.Satir(cikti, "KOPRU_YEREL_KESIN_BIRIM_ID="));
            Assert.Equal("333991", Kopru.Satir(cikti, "KOPRU_YEREL_KESIN_CKYS="));
            Assert.Equal("1", Kopru.Satir(cikti, "KOPRU_YEREL_HB_SAYISI="));
            Assert.Equal("1", Kopru.Satir(cikti, "KOPRU_KSF_SAYISI="));
            Assert.Equal("333991", Kopru.Satir(cikti, "KOPRU_HAM_KSF_BIRIMKODU="));
            Assert.Equal("0", Kopru.Satir(cikti, "KOPRU_AES_ENC_ESIT_KISI="));
        }

        [Fact]
        public void YerelDurumBirimTokenlariniSiniflar()
        {
            string cikti = Basarili(null, "--yerel-durum");
            Assert.Equal("5", Kopru.Satir(cikti, "KOPRU_BIRIM_SAYISI="));
            // Units 1 and 3 hold valid tokens, 2 and the deleted 5 expired ones, the passive 4 none.
            Assert.Equal(new[] { "1;SURE_UYGUN=1;COZULMUS=DOLU;HATA_TIPI=", "2;SURE_UYGUN=0;COZULMUS=DOLU;HATA_TIPI=", "3;SURE_UYGUN=1;COZULMUS=DOLU;HATA_TIPI=",
                "4;SURE_UYGUN=0;COZULMUS=BOS;HATA_TIPI=", "5;SURE_UYGUN=0;COZULMUS=DOLU;HATA_TIPI=" }, Satirlar(cikti, "KOPRU_TOKEN_TANI="));
            // The direct decryption result is the second ';'-separated field, read after its
            // COZUM= label. Units holding a token give ASSERTION, and the token-less unit 4 gives
            // BOS.
            Assert.Equal(new[] { "ASSERTION", "ASSERTION", "ASSERTION", "BOS", "ASSERTION" },
                Satirlar(cikti, "KOPRU_TOKEN_DOGRUDAN=").Select(s => s.Split(';')[1].Substring("COZUM=".Length)));
            // Index 3 is unit 4 because the status lines come in unit order. Its token length 0
            // matches its BOS result above.
            Assert.StartsWith("4;CKYS=333994;AKTIF=False;TOKEN_UZUNLUK=0;", Satirlar(cikti, "KOPRU_BIRIM_DURUM=")[3]);
        }

        [Fact]
        public void HastaCozumuIkiKodlamadakiKisiyiBirlestirir()
        {
            // KSF 12 is Olena in the API encoding; her old-library row 10 carries the unit link.
            string cikti = Basarili(null, "--hasta-coz-tani", "--ksfid", "12");
            // Resolution starts at KSF 12 but reports ksfid=10, the row that has the unit link,
            // with two candidates. yazma=0 and sira=0 show that nothing was written and no queue
            // method was called.
            Assert.Equal("bulundu=True;ksfid=10;aday=2;birim_id=2;birim_kodu=0605102;ckys=333992;hekim_var=True;uyari=;yazma=0;sira=0",
                Kopru.Satir(cikti, "HASTA_COZ_TANI "));
        }

        [Fact]
        public void SirsizBirimAdayiYalnizBuBirimdekileriVerir()
        {
            // Unit 2's people are İsmail (3), Şükrü (4, also registered in unit 3) and Olena (10).
            string cikti = Basarili(null, "--sirsiz-birim-aday", "--birim-id", "2");
            // Candidates are numbered from n=0 and come KSF 10 before KSF 3. KSF 4, registered in
            // two units, is not among them.
            Assert.Equal(new[] { "n=0;birim_id=2;ksfid=10", "n=1;birim_id=2;ksfid=3" }, Satirlar(cikti, "BIRIM_ADAY "));
            // The count line carries the same zero write and zero queue markers as the resolution
            // mode.
            Assert.Equal("2;yazma=0;sira=0", Kopru.Satir(cikti, "BIRIM_ADAY_SAYISI="));
        }

        [Fact]
        public void SirsizKsfTcApiKodlamasindanCozulur()
        {
            // Run without Basarili, so the exit code is checked on its own before the decoded
            // identity number for KSF 9.
            var sonuc = Kopru.Calistir(null, "--sirsiz-ksf-tc-b64", "--ksfid", "9");
            Assert.Equal(0, sonuc.Kod);
            Assert.Equal("18473526040", Kopru.Coz(Kopru.Satir(sonuc.Cikti, "SIRSIZ_KSF_TC_B64=")));
        }

        [Fact]
        public void SirsizSifreliMetaIkiKodlamayiAyirir()
        {
            // --saglayici-kontrolu adds the SIRSIZ_SAGLAYICI_ALAN lines, which try each stored
            // encrypted field with the installed API's decryption.
            string cikti = Basarili(null, "--sirsiz-sifreli-meta", "--kabul-id", "48236", "--referans-id", "48232", "--saglayici-kontrolu");
            // The program's query has no ORDER BY: the two rows may come in either order.
            Assert.Equal(new[] { "REFERANS|kabul_id=48232|ksf_id=9|misafir_durum=null|hasta_turu=2", "TEST|kabul_id=48236|ksf_id=2|misafir_durum=null|hasta_turu=1" },
                Satirlar(cikti, "SIRSIZ_META_KAYIT=").OrderBy(x => x));
            // A field is described only by its shape, never its value: 24 Base64 characters that
            // decode to 16 bytes, the size of one AES block.
            Assert.Contains("TEST|TCKIMLIKNO|dolu|karakter=24|bicim=base64_aes_blok_uyumlu|bayt=16", Satirlar(cikti, "SIRSIZ_META_ALAN="));
            // The installed API's decryption fits only Serkan's row.
            string[] saglayici = Satirlar(cikti, "SIRSIZ_SAGLAYICI_ALAN=");
            // Every provider line must end in uyumsuz for the TEST admission and uyumlu for the
            // reference one, out of 12 lines in all.
            Assert.Equal(12, saglayici.Length);
            Assert.All(saglayici, s => Assert.EndsWith(s.StartsWith("TEST") ? "|uyumsuz" : "|uyumlu", s));
        }

        [Fact]
        public void SirsizEsitlemeParametreleriniGizleyerekListeler()
        {
            string cikti = Basarili(null, "--sirsiz-esitleme-yolu-tani");
            // Parameters come in ID order with their values hidden: the values 1 and 0 appear as
            // they are, an empty value as bos, other values as dolu_gizli. Parameter 4's name
            // itself is replaced by ad_gizli.
            Assert.Equal(new[] { "SbAhbsEsitlemeAktif|id=1|birim=null|durum=1", "EsitlemeAraligiDk|id=2|birim=null|durum=dolu_gizli",
                "AhbsSyncSonTarih|id=3|birim=null|durum=bos", "ad_gizli|id=4|birim=null|durum=dolu_gizli", "KioskEsitleme|id=5|birim=2|durum=0" },
                Satirlar(cikti, "SIRSIZ_ESITLEME_PARAMETRE="));
            Assert.Equal("5", Kopru.Satir(cikti, "SIRSIZ_ESITLEME_YEREL_ADAY="));
        }

        [Fact]
        public void KioskEslesmesiKsfKabulVeLoguBaglar()
        {
            // Standard input carries three lines in this order: identity number, KSFID 2 and
            // admission 48236.
            string cikti = Basarili("21583946738\n2\n48236\n", "--kiosk-eslesme-stdin");
            // The plain number differs from the stored column (DUZ_ESIT=0), while both library
            // comparisons match. The admission belongs to this KSF in unit 1 with queue number 1
            // and is not deleted. Of three LOG rows checked, all match on the identity field and
            // one carries it in its description.
            var beklenen = new Dictionary<string, string> { { "KSF_VAR", "1" }, { "DUZ_ESIT", "0" }, { "DLL_SIFRE_ESIT", "1" }, { "DLL_COZUM_ESIT", "1" },
                { "KABUL_KSF_ESIT", "1" }, { "KABUL_BIRIM", "1" }, { "KABUL_SIRA", "1" }, { "KABUL_SILINDI", "False" },
                { "LOG_BAKILAN", "3" }, { "LOG_TC_ALANI_ESIT", "3" }, { "LOG_ACIKLAMA_TC", "1" } };
            // As in the count test, each key is put back in front of its value so that a mismatch
            // names the field.
            foreach (var b in beklenen) Assert.Equal(b.Key + "=" + b.Value, b.Key + "=" + Kopru.Satir(cikti, "KOPRU_ESLESME_" + b.Key + "="));
        }

        [Fact]
        public void KioskLogOzetiAsamalariSiniflar()
        {
            // Standard input gives the LOGID range 1 to 14. Each line's stage is the text after
            // its last ASAMA= label; 6 is that label's length.
            string[] satirlar = Satirlar(Basarili("1\n14\n", "--kiosk-log-ozeti-stdin"), "KOPRU_LOG_OZET_ID=");
            Assert.Equal(new[] { "KPS", "KPS_YENI_KISI", "MISAFIR", "MERNIS", "KESIN_KAYIT", "GETKISI", "SIRA", "COZULEMEDI", "USS", "USS", "USS_HATA",
                "HATA", "DIGER", "COZULEMEDI" }, satirlar.Select(s => s.Substring(s.LastIndexOf("ASAMA=", StringComparison.Ordinal) + 6)));
            // Row 8 is a plain-text legacy row, row 14 empty.
            Assert.Contains(";AES_BLOK_BASE64=0;COZUM=HATA;", satirlar[7]);
            Assert.Contains(";ACIKLAMA_UZUNLUK=0;", satirlar[13]);
        }

        [Fact]
        public void KlinikLabSozlesmesiUcKaynagiOkur()
        {
            Kopru.AnaKaynaklar(null);
            var sonuc = Kopru.Calistir(null, "--klinik-lab-sozlesme");
            Assert.Equal(0, sonuc.Kod);
            // The contract payload is JSON read from its _B64 key. The rows of the first source
            // table give name and status cells, and all three sources must read okundu.
            dynamic json = Kopru.Json(sonuc.Cikti, "KOPRU_KLINIK_LAB_SOZLESME_B64=");
            Assert.True(json["sentetik"]);
            Assert.Equal(new[] { "ahbs_test:okundu", "melis_yerel:okundu", "diger_tetkik:okundu" },
                ((object[])json["kaynaklar"][0]["satirlar"]).Select(s => Hucre(s, 0) + ":" + Hucre(s, 1)));
        }

        [Fact]
        public void KlinikLabMelisTipleriniVeLabMetotlariniDoker()
        {
            Kopru.AnaKaynaklar(null);
            var sonuc = Kopru.Calistir(null, "--klinik-lab");
            Assert.Equal(0, sonuc.Kod);
            object json = Kopru.Json(sonuc.Cikti, "KOPRU_KLINIK_LAB_B64=");
            dynamic d = json;
            // Only MELIS.dll is scanned, and the list of skipped files is empty.
            Assert.Equal(new object[] { "MELIS.dll" }, (object[])d["dllDosyalari"]);
            Assert.Empty((object[])d["atlanan"]);
            // Local method rows hold the declaring type in cell 1 and the method name in cell 2.
            string[] metotlar = Bolum(json, "yerelMetotlar").Select(s => Hucre(s, 1) + "." + Hucre(s, 2)).ToArray();
            Assert.Contains("HastaKabulLibrary.Models.ASM+MelisIslemleri.LaboratuvarGecmisGetir", metotlar);
            Assert.Contains("MELIS.MelisWebService.TektikSonucGetir", metotlar);
            string[] tipler = { "TetkikSonuc", "KayitNoBilgi", "HastaGecmisTetkikListe", "TetkikGecmisSonuc", "TetkikSonucuOnaylayan", "ServisDurumBilgi",
                "TetkikSonucGetirTalep", "HastaGecmisZiyaretleriniGetirTalep", "HastaTetkikGecmisiGetirTalep", "TetkikinGecmisSonuclariniGetirTalep" };
            // Distinct and sorting reduce the method rows to the set of MELIS types they name,
            // which must equal the ten listed types exactly.
            Assert.Equal(tipler.Select(t => "MELIS." + t).OrderBy(t => t), ((object[])d["melisMetotlar"]).Select(s => Hucre(s, 0)).Distinct().OrderBy(t => t));
            // Main-database part: 9 MELIS rows, 7 other test results.
            Assert.Equal(new[] { "melis:9", "diger_tetkik:7" }, Bolum(json, "ekKaynaklar").Select(s => Hucre(s, 0) + ":" + Hucre(s, 1)));
        }

        [Fact]
        public void MelisApiKesfiGenelMetotVeOzellikleriVerir()
        {
            object json = Kopru.Json(Basarili(null, "--melis-api-kesfi"), "KOPRU_MELIS_API_B64=");
            string[] metotlar = Bolum(json, "metotlar").Select(s => Hucre(s, 0) + "." + Hucre(s, 1)).ToArray();
            Assert.Contains("MELIS.MelisWebService.TektikSonucGetir", metotlar);
            // Cagir is private.
            Assert.DoesNotContain("MELIS.MelisWebService.Cagir", metotlar);
            // Properties are listed as type.name pairs in the same way as methods.
            Assert.Contains("MELIS.MelisWebService.ServisAdresi", Bolum(json, "ozellikler").Select(s => Hucre(s, 0) + "." + Hucre(s, 1)));
        }

        [Fact]
        public void KlinikKapsamDllEnumlariniVeSozlukSayilariniVerir()
        {
            Kopru.AnaKaynaklar(null);
            var sonuc = Kopru.Calistir(null, "--klinik-kapsam");
            Assert.Equal(0, sonuc.Kod);
            object json = Kopru.Json(sonuc.Cikti, "KOPRU_KLINIK_KAPSAM_B64=");
            // The common prefix is cut off by its length, not matched. A type outside that
            // namespace would be shortened wrongly, or make Substring throw if its name is
            // shorter.
            string[] enumlar = Bolum(json, "dllEnumlari").Select(s => Hucre(s, 0).Substring("HastaKabulLibrary.Models.".Length) + "." + Hucre(s, 1) + "=" + Hucre(s, 2)).ToArray();
            Assert.Contains("HypHastalikTuru.Diyabet=2", enumlar);
            Assert.Contains("IslemDurumu.Tamamlandi=1", enumlar);
            // The sabitGruplari row for cbhastaliktipi carries its entry count in cell 1.
            Assert.Equal("7", Hucre(Bolum(json, "sabitGruplari").Single(s => Hucre(s, 0) == "cbhastaliktipi"), 1));
        }

        [Fact]
        public void KlinikMelisAkisiCagriGrafiginiCikarir()
        {
            var sonuc = Kopru.Calistir(null, "--klinik-melis-akis");
            Assert.Equal(0, sonuc.Kod);
            dynamic json = Kopru.Json(sonuc.Cikti, "KOPRU_KLINIK_MELIS_AKIS_B64=");
            // The walk goes past the three entry methods: a call target is expanded in its turn, one step deeper.
            Assert.True(json["ziyaretSayisi"] > 3);
            object[] satirlar = json["cagrilar"][0]["satirlar"];
            // Each edge becomes source>target@depth, with any '#' suffix of a method key dropped.
            // Cell 3 is read from the raw array without Hucre's string cast.
            string[] kenarlar = satirlar.Select(s => Hucre(s, 0).Split('#')[0] + ">" + Hucre(s, 2).Split('#')[0] + "@" + ((object[])s)[3]).ToArray();
            Assert.Contains("HastaKabulLibrary.Models.ASM+MelisIslemleri.LaboratuvarGecmisGetir>MELIS.MelisWebService.HastaGecmisZiyaretleriniGetir@1", kenarlar);
            Assert.Contains("MELIS.MelisWebService.TektikSonucGetir>MELIS.MelisWebService.Cagir@1", kenarlar);
            // get_ServisAdresi at depth 2 shows that Cagir, reached at depth 1, was expanded in
            // its turn.
            Assert.Contains("MELIS.MelisWebService.Cagir>MELIS.MelisWebService.get_ServisAdresi@2", kenarlar);
            // A method reached twice is expanded once: each source's edges form one run.
            var kaynaklar = satirlar.Select(s => Hucre(s, 0)).ToList();
            // Counts run starts (the first row, plus every row whose source differs from the one
            // before) and compares them with the distinct sources. For example, sources A,A,B give
            // 2 runs and 2 distinct, while A,B,A would give 3 against 2.
            Assert.Equal(kaynaklar.Distinct().Count(), kaynaklar.Where((k, i) => i == 0 || k != kaynaklar[i - 1]).Count());
        }

        [Fact]
        public void AnaSorguKioskKaynagindanKabulleriCozer()
        {
            // The environment discovery mode runs first to get the kiosk source ID that every
            // query must name; the first source is taken.
            dynamic kesif = Kopru.Json(Kopru.Calistir("kesif\n", "--kiosk-ortam-kesif").Cikti, "KOPRU_ORTAM_B64=");
            // The shared tail closes each JSON request, fixes the unit to 0605101 and ends with
            // the newline that standard input needs.
            string kaynak = ",\"kaynak_id\":\"" + (string)kesif["kaynaklar"][0]["id"] + "\",\"birim\":\"0605101\"}\n";
            // Each query is a separate program run. The result's first table is turned into rows
            // of string cells, so every cell the query returns must be a string.
            Func<string, string[][]> sorgu = istek => ((object[])((object[])Kopru.Json(Kopru.Calistir("{" + istek + kaynak, "--ana-sorgu-stdin").Cikti,
                "KOPRU_ANA_SORGU_B64=")["sonuc"])[0]).Select(s => ((object[])s).Cast<string>().ToArray()).ToArray();
            // The latest admission ID is the first cell of the first row.
            Assert.Equal("48241", sorgu("\"sorgu\":\"son_kabul_id\"")[0][0]);
            // Today's examinations of unit 1, decoded; Ümran (48239) came as a guest.
            Assert.Equal(new[] { "48241|10458273628|Ayşe|Yılmaz|6", "48239|87362415994|Ümran|Erdoğan|4", "48236|21583946738|Mehmet|Öztürk|1" },
                sorgu("\"sorgu\":\"bugunku_kabuller\"").Select(s => string.Join("|", s[0], s[1], s[2], s[3], s[5])));
            // Only admissions after son_id 48236 come back, in ascending ID order.
            Assert.Equal(new[] { "48239", "48241" }, sorgu("\"sorgu\":\"hasta_bildirimleri\",\"son_id\":48236").Select(s => s[0]));
            // 48240 belongs to unit 2; Serkan's 48232 is stored in the API encoding.
            Assert.Equal(new[] { "48232|18473526040|Serkan", "48236|21583946738|Mehmet" },
                sorgu("\"sorgu\":\"hasta_id_ile\",\"idler\":[48236,48240,48232]").Select(s => string.Join("|", s[0], s[1], s[2])).OrderBy(s => s));
        }

        // "@" stands for the listed day (yyyy-MM-dd): today, or tomorrow for --mhrs-yarin-stdin.
        [Theory]
        [InlineData("--mhrs-liste-stdin", 0, "0605102", "48238|4|NDM4Mjc1MTY5NzI=|@T09:25:00.0000000|3|7203368012", "48240|10|OTkyMDE3MzQ1MDA=|@T10:30:00.0000000|5|7203370458")]
        // 48239 ("0") and 48241 (" ") drop out.
        [InlineData("--mhrs-liste-stdin", 0, "0605101", "48236|2|MjE1ODM5NDY3Mzg=|@T08:40:00.0000000|1|7203366541")]
        [InlineData("--mhrs-yarin-stdin", 1, "0605103", "48227|6|NjUxNDkyODM3Mzg=|@T09:10:00.0000000|0|7203389917")]
        [InlineData("--mhrs-yarin-stdin", 1, "0605101")]
        public void MhrsListesiBiriminGunlukRandevulariniVerir(string kip, int gun, string birim, params string[] beklenen)
        {
            // The unit code goes on standard input, and kip chooses today's or tomorrow's list.
            string cikti = Basarili(birim + "\n", kip);
            // The expected day is built from the local clock in the same yyyy-MM-dd form the
            // program prints, then put in place of each '@' in the expected rows.
            string tarih = DateTime.Today.AddDays(gun).ToString("yyyy-MM-dd");
            Assert.Equal(birim, Kopru.Satir(cikti, "KOPRU_MHRS_BIRIM="));
            Assert.Equal(tarih, Kopru.Satir(cikti, "KOPRU_MHRS_TARIH="));
            // A case with no expected rows, like the last one, needs no KOPRU_MHRS_SATIR lines and
            // a count of 0.
            Assert.Equal(beklenen.Select(s => s.Replace("@", tarih)), Satirlar(cikti, "KOPRU_MHRS_SATIR="));
            Assert.Equal(beklenen.Length.ToString(), Kopru.Satir(cikti, "KOPRU_MHRS_SAYISI="));
        }

        [Theory]
        [InlineData("21583946738", "0605101|48236|2|@T08:40:00.0000000|1|7203366541")]
        // Ayşe's 48241 has a blank MHRS number.
        [InlineData("10458273628")]
        public void MhrsTcRandevusuTcYazmadanBulunur(string tc, params string[] beklenen)
        {
            // Run without Basarili so that the secrecy checks below can look at both streams.
            var sonuc = Kopru.Calistir(tc + "\n", "--mhrs-tc-randevu-stdin");
            Assert.True(sonuc.Kod == 0, sonuc.Cikti + sonuc.Hata);
            string tarih = DateTime.Today.ToString("yyyy-MM-dd");
            Assert.Equal(beklenen.Select(s => s.Replace("@", tarih)), Satirlar(sonuc.Cikti, "KOPRU_MHRS_TC_RANDEVU="));
            Assert.Equal(beklenen.Length.ToString(), Kopru.Satir(sonuc.Cikti, "KOPRU_MHRS_TC_RANDEVU_SAYISI="));
            // Neither stream may contain the number in plain text, nor in its UTF-8 Base64 form on
            // the next line.
            Assert.DoesNotContain(tc, sonuc.Cikti + sonuc.Hata);
            Assert.DoesNotContain(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(tc)), sonuc.Cikti + sonuc.Hata);
        }

        [Fact]
        public void MhrsRandevusuSilinenKabuluVermez()
        {
            // Mehmet's 48236, deleted meanwhile, is no appointment any more.
            HastaAkisiTestleri.Kabul48236Silinmis(kabul =>
                Assert.Equal("0", Kopru.Satir(Basarili("21583946738\n", "--mhrs-tc-randevu-stdin"), "KOPRU_MHRS_TC_RANDEVU_SAYISI=")));
        }

        [Fact]
        public void MhrsListesiBilinmeyenBirimiKutuphaneYuklendiktenSonraReddeder()
        {
            // 0605199 is no known unit. Exit code 1 together with the [OK] directory line shows
            // the rejection comes after the library was loaded.
            var sonuc = Kopru.Calistir("0605199\n", "--mhrs-liste-stdin");
            Assert.Equal(1, sonuc.Kod);
            Assert.Contains("[OK] Eski uygulama dizini", sonuc.Cikti);
            // The error key holds the exception type and message, read through Kopru.Coz.
            Assert.Equal("InvalidOperationException: MHRS listesi için birim bulunamadı: 0605199", Kopru.Coz(Kopru.Satir(sonuc.Hata, "KOPRU_HATA_B64=")));
        }

        [Fact]
        public void BirimProfilleriHekimHizmetVeBaglantilariVerir()
        {
            string cikti = Basarili(null, "--birim-profilleri");
            // Three active units, whose doctors are keyed by position 0, 1 and 2 in unit order.
            Assert.Equal("3", Kopru.Satir(cikti, "KOPRU_AKTIF_BIRIM_SAYISI="));
            Assert.Equal(new[] { "Zeynep Kaya", "Ahmet Yıldız", "Elif Şahin" }, Enumerable.Range(0, 3).Select(i => Kopru.Coz(Kopru.Satir(cikti, "KOPRU_BIRIM_" + i + "_HEKIM_B64="))));
            // Unit 1 sets no working hours, so it is open at any time of day.
            Assert.Equal("CalismaSaatiIcinde", Kopru.Satir(cikti, "KOPRU_BIRIM_0_SAAT_SONUC="));
            // The third active unit reports its service request as sayi_12, matching parameter 14
            // below (unit 3, value 12).
            Assert.Equal("sayi_12", Kopru.Satir(cikti, "KOPRU_BIRIM_2_COMHIZMETTALEBI="));
            // The first connection's database and server names match the values decrypted in part
            // C of the crypto test.
            Assert.Equal(new[] { "AHBS", ".\\SQLEXPRESS" }, new[] { "VERITABANI", "SUNUCU" }.Select(a => Kopru.Coz(Kopru.Satir(cikti, "KOPRU_BAGLANTI_0_" + a + "_B64="))));
            Assert.Equal("1", Kopru.Satir(cikti, "KOPRU_AKTIF_BAGLANTI_SAYISI="));
        }

        [Fact]
        public void ParametreListesiSirlariYalnizUzunluklaVerir()
        {
            string cikti = Basarili(null, "--parametre-listesi");
            string[] satirlar = Satirlar(cikti, "KOPRU_PARAMETRE=");
            Assert.Equal("26", Kopru.Satir(cikti, "KOPRU_PARAMETRE_SAYISI="));
            // Index 13 is parameter 14: its ID, its unit, then name and value in UTF-8 Base64
            // built with B64.
            Assert.Equal("14|3|" + B64("comhizmettalebi") + "|" + B64("12"), satirlar[13]);
            // The application code (20) and the units' USS user names and passwords (21-26).
            Assert.Equal("20|null|" + B64("UygulamaKodu") + "|GIZLI:64", satirlar[19]);
            // The six rows after index 19, IDs 21 to 26, each hide a value of length 24.
            Assert.Equal(Enumerable.Repeat("GIZLI:24", 6), satirlar.Skip(20).Select(s => s.Split('|')[3]));
            // Every stored value from ID 20 on is read straight from the database and must appear
            // nowhere in the output, neither plain nor in Base64.
            Assert.All(HastaAkisiTestleri.Sql("SELECT DEGER FROM dbo.PARAMETRELER WHERE PARAMETRELERID >= 20"), d =>
            {
                Assert.DoesNotContain((string)d[0], cikti);
                Assert.DoesNotContain(B64((string)d[0]), cikti);
            });
        }

        /// <summary>
        /// UTF-8 bytes in Base64, the encoding the expected _B64 parameter fields are built with.
        /// </summary>
        private static string B64(string metin) => Convert.ToBase64String(Encoding.UTF8.GetBytes(metin));

        [Fact]
        public void YerelKabulDokumuEnYeniSatirlariVerir()
        {
            // Without a count the dump gives the six newest admissions, newest first.
            string cikti = Basarili(null, "--yerel-kabul-dok");
            Assert.Equal(new[] { "48241", "48240", "48239", "48238", "48237", "48236" }, Enumerable.Range(0, 6).Select(i => Kopru.Satir(cikti, "KOPRU_YEREL_KABUL_" + i + "_HASTA_KABULID=")));
            Assert.Equal("6", Kopru.Satir(cikti, "KOPRU_YEREL_KABUL_SAYISI="));
            Assert.Equal("1", Kopru.Satir(cikti, "KOPRU_YEREL_KABUL_0_KSFID="));
            // Ayşe's appointment number is a single blank.
            Assert.Equal("IA==", Kopru.Satir(cikti, "KOPRU_YEREL_KABUL_0_MHRSRANDEVUNO_B64="));
            // A numeric argument limits how many rows are dumped.
            Assert.Equal("2", Kopru.Satir(Basarili(null, "--yerel-kabul-dok", "2"), "KOPRU_YEREL_KABUL_SAYISI="));
            // A non-numeric count fails with exit code 1 before the library directory is checked,
            // and reports a FormatException.
            var hatali = Kopru.Calistir(null, "--yerel-kabul-dok", "x");
            Assert.Equal(1, hatali.Kod);
            Assert.DoesNotContain("[OK] Eski uygulama dizini", hatali.Cikti);
            Assert.StartsWith("FormatException: ", Kopru.Coz(Kopru.Satir(hatali.Hata, "KOPRU_HATA_B64=")));
        }

        [Fact]
        public void SemaDokumuIstenenTablolarinSutunlariniVerir()
        {
            // Runs the schema dump with the extra arguments appended and returns only its
            // KOPRU_SEMA values.
            Func<string[], string[]> sema = ek => Satirlar(Basarili(null, new[] { "--sema-dok" }.Concat(ek).ToArray()), "KOPRU_SEMA=");
            string[] varsayilan = sema(new string[0]);
            // KSF, HASTA_BIRIM and HASTA_KABUL.
            Assert.Equal(36, varsayilan.Length);
            Assert.Contains("dbo.HASTA_KABUL|MHRSRANDEVUNO|nvarchar|50|YES|12", varsayilan);
            // A comma-separated table list limits the dump. An unknown table gives no lines rather
            // than an error.
            Assert.Equal(9, sema(new[] { "log,PARAMETRELER" }).Length);
            Assert.Empty(sema(new[] { "YOK" }));
        }

        [Fact]
        public void MuayeneSirsizSozlesmesiYalnizMetadataIleDogrulanir()
        {
            string cikti = Basarili(null, "--muayene-sirsiz-sozlesme");
            string[] ozellikler = Satirlar(cikti, "MUAYENE_SOZLESME_HASTA_PROP=");
            // The patient type must show eight properties and eight fields, and six methods must
            // be found.
            Assert.Equal(8, ozellikler.Length);
            Assert.Contains("KesinKayitlimi:Boolean", ozellikler);
            Assert.Equal(8, Satirlar(cikti, "MUAYENE_SOZLESME_HASTA_FIELD=").Length);
            string[] metotlar = Satirlar(cikti, "MUAYENE_SOZLESME_METOT=");
            Assert.Equal(6, metotlar.Length);
            Assert.Contains("HastaKabulLibrary.Data.Dao.KisiDao :: Kisi GetKisi(Int32 kisiId)", metotlar);
            // The summary line reports 6 of 6 methods found, with zero counts in the yordam, db,
            // ag and yazma fields.
            Assert.Equal("6/6;yordam=0;db=0;ag=0;yazma=0", Kopru.Satir(cikti, "MUAYENE_SIRSIZ_SOZLESME="));
            // The library's own database connection is never made.
            Assert.Null(Kopru.Satir(cikti, "SIRSIZ_DB_CONNECT="));
        }

        [Theory]
        [InlineData("12345678901\n", "--yol-b-dogrula-stdin", "T.C. kimlik numarası biçimi/checksum geçersiz.")]
        [InlineData("21583946739\n", "--yerel-hasta-kontrol-stdin", "T.C. kimlik numarası biçimi/checksum geçersiz.")]
        [InlineData("2158394673\n2\n48236\n", "--kiosk-eslesme-stdin", "Geçerli T.C., KSFID ve HASTA_KABULID gerekir.")]
        [InlineData("0\n", "--yol-b-birim-stdin", "stdin'de geçerli KSFID beklenir.")]
        [InlineData("0\n14\n", "--kiosk-log-ozeti-stdin", "En fazla 101 LOGID kapsayan geçerli aralık gerekir.")]
        [InlineData(null, "--hasta-coz-tani --ksfid 0", "Kullanım: --hasta-coz-tani --ksfid N")]
        [InlineData(null, "--sirsiz-ksf-tc-b64 --ksfid 0", "Kullanım: --sirsiz-ksf-tc-b64 --ksfid N")]
        [InlineData(null, "--sirsiz-sifreli-meta --kabul-id 0 --referans-id 48232", "Kullanım: --sirsiz-sifreli-meta --kabul-id N --referans-id M [--saglayici-kontrolu]")]
        [InlineData(null, "--sirsiz-birim-aday --birim-id 3", "Kullanım: --sirsiz-birim-aday --birim-id 2")]
        [InlineData("21583946739\n", "--mhrs-tc-randevu-stdin", "Geçerli T.C. kimlik numarası gerekli.")]
        [InlineData(null, "--klinik-istem-tum 12", "melis_no_gecersiz")]
        [InlineData(null, "--kiosk-izle 0", "Kullanım: --kiosk-izle [saniye]")]
        [InlineData(null, "--kiosk-izle x", "Kullanım: --kiosk-izle [saniye]")]
        [InlineData(null, "--muayene-sirsiz-sozlesme x", "Bilinmeyen argüman: --muayene-sirsiz-sozlesme")]
        public void GecersizGirdiKutuphaneYuklenmedenReddedilir(string girdi, string args, string mesaj)
        {
            // The argument string is split on spaces, so each case packs its arguments into one
            // string; inputs such as a 10-digit number or KSFID 0 go through girdi instead. Every
            // case must exit with 1 before the [OK] directory line appears, which shows input is
            // checked before the library loads.
            var sonuc = Kopru.Calistir(girdi, args.Split(' '));
            Assert.Equal(1, sonuc.Kod);
            Assert.DoesNotContain("[OK] Eski uygulama dizini", sonuc.Cikti);
            Assert.Equal("ArgumentException: " + mesaj, Kopru.Coz(Kopru.Satir(sonuc.Hata, "KOPRU_HATA_B64=")));
        }
    }
}
