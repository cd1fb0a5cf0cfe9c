/*
 * Diagnoses and repairs one KSF row's listed columns, and resolves a TC value to a local patient
 * record, family physician and unit, optionally completed by a USS lookup. For the repair, a plan
 * is read and written, then re-read inside a serializable transaction and verified, and is either
 * rolled back as a test or committed after a same-day admission row confirms the KSF/unit link.
 * Patient resolution queries KSF rows, picks one candidate, decrypts its fields and enriches it
 * from the unit, physician and personnel tables. It calls the USS service only when the local
 * result is incomplete and free of warnings. Each command-line entry prints a single key=value
 * status line and returns 0 on success or 2 on a warning.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
namespace EskiSistemKoprusu
{
 internal static partial class Program
{
    /// <summary>
    /// Writes every column named in KsfKriptoAlanlari from plan.Sonra at the same index, so Sonra
    /// must have at least that many entries. Null values are stored as DBNull. It runs on the
    /// caller's transaction, so a throw here lets that transaction roll back.
    /// </summary>
    private static void KsfPlaniniSqlYaz(SqlConnection conn, SqlTransaction transaction, KsfUyumPlani plan)
    {
        // With nothing to change, no command runs, so the single-row check below is also skipped.
        if (plan.DegisenAlanSayisi == 0) return;
        using (SqlCommand c = conn.CreateCommand())
        {
            c.Transaction = transaction; c.CommandTimeout = 15;
            List<string> atamalar = new List<string>();
            for (int i = 0; i < KsfKriptoAlanlari.Length; i++)
            {
                string ad = "@alan" + i.ToString(CultureInfo.InvariantCulture);
                atamalar.Add(KsfKriptoAlanlari[i] + "=" + ad);
                c.Parameters.Add(ad, SqlDbType.NVarChar, 256).Value = plan.Sonra[i] ?? (object)DBNull.Value;
            }
            // With two listed columns the text is "UPDATE dbo.KSF SET
            // <first>=@alan0,<second>=@alan1 WHERE KSFID=@id", and all values stay parameterised.
            c.CommandText = "UPDATE dbo.KSF SET " + string.Join(",", atamalar) + " WHERE KSFID=@id";
            c.Parameters.Add("@id", SqlDbType.Int).Value = plan.KsfId;
            // Exactly one row must change. Zero means the KSFID no longer exists.
            if (c.ExecuteNonQuery() != 1) throw new InvalidOperationException("Hedef KSF güncellemesi doğrulanamadı.");
        }
    }
    /// <summary>
    /// Re-reads inside the same transaction. It passes only if no field is still pending, the
    /// stored values equal what was written, and the TC is ordinally unchanged. Otherwise it
    /// throws, so the caller never commits.
    /// </summary>
    private static void KsfPlanSonucunuDogrula(Assembly kutuphane, SqlConnection conn, SqlTransaction transaction, KsfUyumPlani plan)
    {
        KsfUyumPlani son = KsfUyumPlaniniOku(kutuphane, conn, transaction, plan.KsfId);
        if (son.DegisenAlanSayisi != 0 || !plan.Sonra.SequenceEqual(son.Once) || !string.Equals(plan.Tc, son.Tc, StringComparison.Ordinal))
            throw new InvalidOperationException("KSF son kontrolü başarısız; dönüşüm geri alındı.");
    }
    /// <summary>
    /// Runs the full write-and-verify sequence, always rolls it back, then checks that a fresh read
    /// outside the transaction matches the values read first.
    /// </summary>
    private static void KsfUyumGeriAlmaTesti(Assembly kutuphane, int ksfId)
    {
        // Yerel KSF baglantisi degisim oncesi okunur; test transaction'in geri alinmasidir.
        object db = Activator.CreateInstance(TipiBul(kutuphane, "HastaKabulLibrary.HastaKabulDB"));
        try
        {
            SqlConnection conn = KsfYerelBaglantisiniAc(db);
            KsfUyumPlani once;
            // Serializable isolation keeps the rows read by the plan locked until rollback, so no
            // other writer can change them between the read and the verification.
            using (SqlTransaction transaction = conn.BeginTransaction(IsolationLevel.Serializable))
            {
                once = KsfUyumPlaniniOku(kutuphane, conn, transaction, ksfId);
                KsfPlaniniSqlYaz(conn, transaction, once);
                KsfPlanSonucunuDogrula(kutuphane, conn, transaction, once);
                transaction.Rollback();
            }
            // The transaction has already been disposed here, so the comparison read runs without
            // one and sees only committed data.
            KsfUyumPlani geriAlinan = KsfUyumPlaniniOku(kutuphane, conn, null, ksfId);
            if (!once.Once.SequenceEqual(geriAlinan.Once)) throw new InvalidOperationException("Geri alma sonrası KSF alanları ilk okumayla eşleşmedi.");
            Console.WriteLine("SIRSIZ_UYUM_GERI_ALMA_TESTI=ksfid={0};alan={1};SQL_geri_alindi=1;kalici_yazma=0;sira=0",
                ksfId, once.DegisenAlanSayisi);
        }
        finally { if (db is IDisposable dispose) dispose.Dispose(); }
    }
    /// <summary>
    /// Commits the plan only after proving that admission kabulId belongs to this KSF and unit, is
    /// not deleted and was recorded today. Any throw before Commit leaves the transaction disposed
    /// uncommitted, which rolls it back.
    /// </summary>
    private static void KsfApiUyumunuUygula(Assembly kutuphane, int ksfId, int kabulId, int birimId, string tc)
    {
        object db = Activator.CreateInstance(TipiBul(kutuphane, "HastaKabulLibrary.HastaKabulDB"));
        try
        {
            SqlConnection conn = KsfYerelBaglantisiniAc(db);
            using (SqlTransaction transaction = conn.BeginTransaction(IsolationLevel.Serializable))
            {
                using (SqlCommand c = conn.CreateCommand())
                {
                    c.Transaction = transaction; c.CommandTimeout = 15;
                    // UPDLOCK,ROWLOCK holds the admission row until commit. The date window runs
                    // from midnight today to midnight tomorrow on the server clock, so a row from
                    // yesterday 23:59 does not count.
                    c.CommandText = @"SELECT COUNT(*) FROM dbo.HASTA_KABUL WITH (UPDLOCK,ROWLOCK)
WHERE HASTA_KABULID=@kabul AND KSFID=@ksf AND BIRIMID=@birim
AND (SILINDI=0 OR SILINDI IS NULL)
AND KAYITTARIHI>=CONVERT(date,GETDATE())
AND KAYITTARIHI<DATEADD(day,1,CONVERT(date,GETDATE()))";
                    c.Parameters.Add("@kabul", SqlDbType.Int).Value = kabulId;
                    c.Parameters.Add("@ksf", SqlDbType.Int).Value = ksfId;
                    c.Parameters.Add("@birim", SqlDbType.Int).Value = birimId;
                    // The count must be exactly 1, so a missing match is rejected.
                    if (Convert.ToInt32(c.ExecuteScalar()) != 1) throw new InvalidOperationException("Yeni kabulün kişi/birim/tarih bağı doğrulanamadı.");
                }
                KsfUyumPlani plan = KsfUyumPlaniniOku(kutuphane, conn, transaction, ksfId);
                // tc comes from the pre-check run before this transaction. If the TC changed in
                // between, the run aborts instead of writing.
                if (!string.Equals(tc, plan.Tc, StringComparison.Ordinal)) throw new InvalidOperationException("Sıra ile KSF kimliği eşleşmedi.");
                KsfPlaniniSqlYaz(conn, transaction, plan);
                KsfPlanSonucunuDogrula(kutuphane, conn, transaction, plan);
                transaction.Commit();
                Console.WriteLine("SIRSIZ_UYUM_UYGULANDI=ksfid={0};kabul_id={1};birim_id={2};degisen_alan={3};silme=0",
                    ksfId, kabulId, birimId, plan.DegisenAlanSayisi);
            }
        }
        finally { if (db is IDisposable dispose) dispose.Dispose(); }
    }
    /// <summary>
    /// Without extra flags this only runs the pre-check and writes nothing. --islem-geri-alma-testi
    /// adds the rollback test, and --sirsiz-ksf-uyum-onar commits. NumberStyles.None makes --ksfid
    /// reject a sign or surrounding spaces, so "+5" and " 5" fail, and 0 is also refused.
    /// </summary>
    private static int SirsizKsfUyumTanisi(string[] args)
    {
        bool uygula = args.Contains("--sirsiz-ksf-uyum-onar");
        bool geriAlma = args.Contains("--islem-geri-alma-testi");
        int ksfIndis = Array.IndexOf(args, "--ksfid");
        int ksfId;
        if (ksfIndis < 0 || ksfIndis + 1 >= args.Length || !int.TryParse(args[ksfIndis + 1], NumberStyles.None, CultureInfo.InvariantCulture, out ksfId) || ksfId <= 0)
            throw new ArgumentException("Kullanım: --sirsiz-ksf-uyum-tani --ksfid N");
        int kabulId = 0, birimId = 0;
        // A repair demands positive admission and unit ids plus the explicit --gercek-sira-onayi
        // flag, and it cannot be combined with the rollback test.
        if (uygula)
        {
            int kabulIndis = Array.IndexOf(args, "--kabul-id"), birimIndis = Array.IndexOf(args, "--birim-id");
            if (kabulIndis < 0 || kabulIndis + 1 >= args.Length || birimIndis < 0 || birimIndis + 1 >= args.Length ||
                !int.TryParse(args[kabulIndis + 1], out kabulId) || kabulId <= 0 ||
                !int.TryParse(args[birimIndis + 1], out birimId) || birimId <= 0 ||
                geriAlma || !args.Contains("--gercek-sira-onayi"))
                throw new ArgumentException("Kullanım: --sirsiz-ksf-uyum-onar --ksfid N --kabul-id N --birim-id N --gercek-sira-onayi");
        }
        sirsizKip = true;
        uygulamaDizini = SirsizUygulamaDizininiBul(args);
        Assembly kutuphane = DllSozlesmesiniDogrula(uygulamaDizini);
        Type asmTipi = TipiBul(kutuphane, AsmTipAdi);
        // The working directory switches to the application folder before the data source is
        // configured and the type's static constructor and instance run, so any relative paths
        // they use resolve there.
        Environment.CurrentDirectory = uygulamaDizini;
        SirsizVeriKaynaginiAyarla(kutuphane);
        RuntimeHelpers.RunClassConstructor(asmTipi.TypeHandle);
        SirsizDllBaglan(asmTipi);
        Activator.CreateInstance(asmTipi);
        Thread.Sleep(TimeSpan.FromSeconds(3));
        // The session-local named mutex lets only one such operation run at a time. WaitOne(0)
        // does not wait, so a second process fails at once instead of queueing.
        using (Mutex mutex = new Mutex(false, "Local\\AhbsBildirimMuayeneKoprusu"))
        {
            bool alindi;
            try { alindi = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { alindi = true; }
            if (!alindi) throw new InvalidOperationException("Başka bir sıra işlemi sürüyor.");
            try
            {
                // The pre-check runs in every mode, and its TC is what the repair later
                // re-verifies inside its transaction.
                KsfUyumPlani plan = KsfUyumOnKontrolu(kutuphane, ksfId, false);
                if (uygula) KsfApiUyumunuUygula(kutuphane, ksfId, kabulId, birimId, plan.Tc);
                else if (geriAlma) KsfUyumGeriAlmaTesti(kutuphane, ksfId);
                Console.WriteLine("SIRSIZ_UYUM_TANI=tamam;kalici_yazma={0};sira=0;dis_anahtar=0", uygula ? 1 : 0);
            }
            finally { mutex.ReleaseMutex(); }
        }
        return 0;
    }
    /// <summary>
    /// Empty input yields "". Otherwise it tries the flag value true first, then false. The first
    /// success is passed through Kirp, and if both fail it throws, which aborts the whole
    /// resolution.
    /// </summary>
    private static string HastaAlaniniCoz(Assembly kutuphane, string alan, string ham)
    {
        if (string.IsNullOrEmpty(ham)) return "";
        if (KsfAlaniniCozmeyiDene(kutuphane, alan, ham, true, out string cozum))
            return Kirp(cozum);
        if (KsfAlaniniCozmeyiDene(kutuphane, alan, ham, false, out cozum))
            return Kirp(cozum);
        throw new InvalidOperationException("hasta_alani_cozulemedi");
    }
    private static bool HastaProfiliAktif(object profil)
    {
        return profil != null && Convert.ToBoolean(OzellikDegeri(profil, "Durum")) &&
            !Convert.ToBoolean(OzellikDegeri(profil, "Silindi"));
    }
    /// <summary>
    /// Matches the TC in either of two encrypted forms, left-joined to the active unit bindings. A
    /// KSF with two active units therefore yields two candidate rows, and a KSF with none yields
    /// one row with BirimId 0.
    /// </summary>
    private static HastaCozumSonucu HastaCoz(Assembly kutuphane, string tc)
    {
        if (!TcGecerliMi(tc)) throw new InvalidOperationException("istek_gecersiz");
        HastaCozumSonucu sonuc = new HastaCozumSonucu();
        List<HastaCozumAdayi> adaylar = new List<HastaCozumAdayi>();
        object db = Activator.CreateInstance(TipiBul(kutuphane, "HastaKabulLibrary.HastaKabulDB"));
        try
        {
            SqlConnection conn = KsfYerelBaglantisiniAc(db);
            using (SqlCommand c = conn.CreateCommand())
            {
                c.CommandTimeout = 15;
                c.CommandText = @"SELECT k.KSFID,k.ADI,k.SOYADI,k.HEKIMADI,k.HEKIMSOYADI,k.BIRIMKODU,hb.BIRIMID
FROM dbo.KSF k LEFT JOIN dbo.HASTA_BIRIM hb
 ON hb.KSFID=k.KSFID AND hb.KSFDURUM=1 AND hb.DURUM=1
WHERE k.TCKIMLIKNO IN (@api,@dll) ORDER BY k.KSFID,hb.BIRIMID";
                c.Parameters.Add("@api", SqlDbType.NVarChar, 256).Value = YerelKriptoSaglayici.Sifrele(tc);
                c.Parameters.Add("@dll", SqlDbType.NVarChar, 256).Value = DllTcSifrele(kutuphane, tc);
                using (SqlDataReader r = c.ExecuteReader())
                    while (r.Read()) adaylar.Add(new HastaCozumAdayi {
                        Id = Convert.ToInt32(r[0]), Ad = r.IsDBNull(1) ? "" : r.GetString(1),
                        Soyad = r.IsDBNull(2) ? "" : r.GetString(2), HekimAd = r.IsDBNull(3) ? "" : r.GetString(3),
                        HekimSoyad = r.IsDBNull(4) ? "" : r.GetString(4),
                        BirimKodu = Convert.ToString(r[5], CultureInfo.InvariantCulture),
                        BirimId = r.IsDBNull(6) ? 0 : Convert.ToInt32(r[6]) });
            }
            // No rows returns a result with bulundu left false and no further lookups.
            if (adaylar.Count == 0) return sonuc;
            sonuc.bulundu = true; sonuc.aday_ksf_idleri = adaylar.Select(a => a.Id).Distinct().ToArray();
            // Her kaynak yalnizca kendi benzersiz degerini degerlendirir; bos degerler celiski sayilmaz.
            int[] baglar = adaylar.Where(a => a.BirimId > 0).Select(a => a.BirimId).Distinct().ToArray();
            if (baglar.Length > 1) { sonuc.uyari_kodu = "hasta_birim_celiskisi"; return sonuc; }
            // Without any unit binding, the first row is used, which is the lowest KSFID because
            // of the ORDER BY.
            HastaCozumAdayi aday = baglar.Length == 1 ? adaylar.First(a => a.BirimId == baglar[0]) : adaylar[0];
            sonuc.ksf_id = aday.Id;
            sonuc.ad = HastaAlaniniCoz(kutuphane, "ADI", aday.Ad);
            sonuc.soyad = HastaAlaniniCoz(kutuphane, "SOYADI", aday.Soyad);
            sonuc.aile_hekimi = (HastaAlaniniCoz(kutuphane, "HEKIMADI", aday.HekimAd) + " " +
                HastaAlaniniCoz(kutuphane, "HEKIMSOYADI", aday.HekimSoyad)).Trim();
            List<object> birimler = TabloListesi(db, "AileHekimligiBirimiTable");
            // Resmi ID çelişki olmadan öncelik alır; eski KSF.BIRIMKODU ise birebir eşleşmeyi arar.
            object birim = baglar.Length == 1 ? birimler.FirstOrDefault(p => Convert.ToInt32(OzellikDegeri(p, "AileHekimligiBirimiID")) == baglar[0]) : null;
            // A bound id absent from the unit table only adds a warning; names are still decrypted
            // and returned.
            if (baglar.Length == 1 && birim == null) sonuc.uyari_kodu = "hasta_birimi_bulunamadi";
            if (baglar.Length == 0)
            {
                // Blank and "0" legacy codes are ignored. Several distinct codes set the conflict
                // warning but leave the unit unresolved rather than returning. A single code is
                // kept as ckys, and also as the unit code when it is exactly 7 digits.
                string[] kodlar = adaylar.Select(a => a.BirimKodu).Where(k => !string.IsNullOrWhiteSpace(k) && k != "0").Distinct().ToArray();
                if (kodlar.Length > 1) sonuc.uyari_kodu = "hasta_birim_celiskisi";
                if (kodlar.Length == 1)
                {
                    sonuc.kayitli_ckys = kodlar[0];
                    birim = birimler.FirstOrDefault(p => string.Equals(OzellikMetni(p, "CkysBirimKodu"), kodlar[0], StringComparison.Ordinal));
                    if (kodlar[0].Length == 7 && kodlar[0].All(char.IsDigit)) sonuc.kayitli_birim_kodu = kodlar[0];
                }
            }
            // A resolved unit overrides the code values set above. Earlier warnings are only set
            // when no unit was found, so "hasta_birimi_pasif" never replaces another warning here.
            if (birim != null)
            {
                if (!HastaProfiliAktif(birim)) sonuc.uyari_kodu = "hasta_birimi_pasif";
                sonuc.kayitli_birim_id = Convert.ToInt32(OzellikDegeri(birim, "AileHekimligiBirimiID"));
                sonuc.kayitli_birim_kodu = OzellikMetni(birim, "BirimKodu");
                sonuc.kayitli_ckys = OzellikMetni(birim, "CkysBirimKodu");
                sonuc.kayitli_birim_adi = OzellikMetni(birim, "BirimAdi");
                // The physician is matched by unit id compared as text, and the personnel row by
                // numeric PersonelID. If either is missing, the name decrypted from the KSF row
                // stays.
                object hekim = TabloListesi(db, "HekimTable").FirstOrDefault(p => string.Equals(OzellikMetni(p, "AileHekimligiBirimiID"), OzellikMetni(birim, "AileHekimligiBirimiID"), StringComparison.Ordinal));
                object personel = hekim == null ? null : TabloListesi(db, "PersonelTable").FirstOrDefault(p =>
                    Convert.ToInt32(OzellikDegeri(p, "PersonelID")) == Convert.ToInt32(OzellikDegeri(hekim, "PersonelID")));
                // Personel tablosu hekim olmayan iletişim kaydı da taşır; sahipliği Hekim PersonelID ile ilişkilendir.
                if (personel != null) sonuc.aile_hekimi = (CozulmusMetin(kutuphane, personel, "Adi") + " " + CozulmusMetin(kutuphane, personel, "Soyadi")).Trim();
            }
            // Reads the chosen KSF id through the library's GetKisi(int) by reflection to fill
            // kayitli_il.
            Type kisiTipi = TipiBul(kutuphane, "HastaKabulLibrary.Data.Dao.KisiDao");
            object kisiDao = Activator.CreateInstance(kisiTipi);
            MethodInfo kisiAl = MetotBul(kisiTipi, "GetKisi", new Type[] { typeof(int) });
            object kisi = kisiAl.Invoke(kisiDao, new object[] { aday.Id });
            sonuc.kayitli_il = OzellikMetni(kisi, "HekimIl");
            return sonuc;
        }
        finally { if (db is IDisposable dispose) dispose.Dispose(); }
    }
    /// <summary>
    /// Requires exactly three arguments: the mode flag, --ksfid and its value. It returns 2
    /// whenever a warning was set.
    /// </summary>
    private static int HastaCozumTanisi(string[] args)
    {
        int indis = Array.IndexOf(args, "--ksfid"), ksfId;
        if (args.Length != 3 || indis < 0 || indis + 1 >= args.Length || !int.TryParse(args[indis + 1], out ksfId) || ksfId <= 0)
            throw new ArgumentException("Kullanım: --hasta-coz-tani --ksfid N");
        sirsizKip = true;
        uygulamaDizini = SonUygulamaDizininiBul();
        Assembly kutuphane = DllSozlesmesiniDogrula(uygulamaDizini);
        Environment.CurrentDirectory = uygulamaDizini;
        SirsizVeriKaynaginiAyarla(kutuphane);
        Type asmTipi = TipiBul(kutuphane, AsmTipAdi);
        SirsizDllBaglan(asmTipi);
        HastaCozumSonucu sonuc = HastaCoz(kutuphane, SirsizKsfTc(asmTipi, ksfId));
        Console.WriteLine("HASTA_COZ_TANI bulundu={0};ksfid={1};aday={2};birim_id={3};birim_kodu={4};ckys={5};hekim_var={6};uyari={7};yazma=0;sira=0",
            sonuc.bulundu, sonuc.ksf_id, sonuc.aday_ksf_idleri.Length, sonuc.kayitli_birim_id, sonuc.kayitli_birim_kodu,
            sonuc.kayitli_ckys, !string.IsNullOrEmpty(sonuc.aile_hekimi), sonuc.uyari_kodu);
        return string.IsNullOrEmpty(sonuc.uyari_kodu) ? 0 : 2;
    }
    /// <summary>
    /// Accepts exactly 7 ASCII digits after trimming, with the first two between 01 and 81. For
    /// example, "3412345" passes, while "0012345" and "8212345" fail. The explicit '0'-'9' test
    /// rejects non-ASCII digits that char.IsDigit would allow.
    /// </summary>
    private static bool HastaBirimKoduGecerli(string kod)
    {
        kod = (kod ?? "").Trim();
        int il;
        return kod.Length == 7 && kod.All(c => c >= '0' && c <= '9') &&
            int.TryParse(kod.Substring(0, 2), NumberStyles.None, CultureInfo.InvariantCulture, out il) && il >= 1 && il <= 81;
    }
    /// <summary>
    /// Any local warning suppresses USS. Because &amp;&amp; binds tighter than ||, USS is also
    /// needed when the record, name or physician is missing, or when no unit id, valid unit code or
    /// province is present.
    /// </summary>
    private static bool HastaUssGerekliMi(HastaCozumSonucu yerel)
    {
        if (!string.IsNullOrEmpty(yerel.uyari_kodu)) return false;
        return !(yerel.bulundu && !string.IsNullOrWhiteSpace(yerel.ad) && !string.IsNullOrWhiteSpace(yerel.aile_hekimi)) ||
            yerel.kayitli_birim_id <= 0 && !HastaBirimKoduGecerli(yerel.kayitli_birim_kodu) && string.IsNullOrWhiteSpace(yerel.kayitli_il);
    }
    /// <summary>
    /// Starts from the local ids and names as a fallback. A null USS answer yields bulundu false
    /// with "hasta_uss_bulunamadi".
    /// </summary>
    private static HastaCozumSonucu HastaUssSonucunuV1Yap(HastaCozumSonucu yerel, object uss, List<object> birimler)
    {
        HastaCozumSonucu sonuc = new HastaCozumSonucu {
            kaynak = "uss", bulundu = uss != null, ksf_id = yerel.ksf_id, aday_ksf_idleri = yerel.aday_ksf_idleri,
            ad = yerel.ad, soyad = yerel.soyad };
        if (uss == null) { sonuc.uyari_kodu = "hasta_uss_bulunamadi"; return sonuc; }
        string adSoyad = OzellikMetni(uss, "hastaAdSoyad").Trim();
        // Splits on any whitespace. "A B C" gives ad "A B" and soyad "C", "A" gives ad "A" and
        // soyad "", and an empty value keeps the local names.
        string[] parcalar = adSoyad.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (parcalar.Length > 0) { sonuc.ad = parcalar.Length == 1 ? parcalar[0] : string.Join(" ", parcalar.Take(parcalar.Length - 1)); sonuc.soyad = parcalar.Length == 1 ? "" : parcalar[parcalar.Length - 1]; }
        sonuc.aile_hekimi = OzellikMetni(uss, "hekimAdSoyad").Trim();
        object birimBilgisi = OzellikDegeri(uss, "birimBilgileri");
        sonuc.kayitli_birim_adi = OzellikMetni(birimBilgisi, "adi").Trim();
        sonuc.kayitli_birim_adresi = OzellikMetni(birimBilgisi, "adresi").Trim();
        long kurum;
        // Only a positive, sign-free digit string is taken as the institution code, and long
        // parsing drops leading zeros, so "00123" becomes "123".
        if (long.TryParse(OzellikMetni(birimBilgisi, "kodu"), NumberStyles.None, CultureInfo.InvariantCulture, out kurum) && kurum > 0)
            sonuc.kayitli_ckys = kurum.ToString(CultureInfo.InvariantCulture);
        List<object> eslesenBirimler = birimler.Where(p =>
            sonuc.kayitli_ckys != "" && OzellikMetni(p, "CkysBirimKodu") == sonuc.kayitli_ckys).ToList();
        // One unit match fills its id and a validated code. A later inactive check overwrites
        // "hasta_birim_kodu_gecersiz", so the last assignment wins.
        if (eslesenBirimler.Count > 1) sonuc.uyari_kodu = "hasta_birim_celiskisi";
        else if (eslesenBirimler.Count == 1)
        {
            object hedef = eslesenBirimler[0];
            sonuc.kayitli_birim_id = Convert.ToInt32(OzellikDegeri(hedef, "AileHekimligiBirimiID"));
            string kod = OzellikMetni(hedef, "BirimKodu");
            // Kurum kodu ayrı ve tahminsiz alandadır; diğer koda veya adrese yapıştırılmaz.
            if (HastaBirimKoduGecerli(kod)) sonuc.kayitli_birim_kodu = kod.Trim();
            else sonuc.uyari_kodu = "hasta_birim_kodu_gecersiz";
            if (!HastaProfiliAktif(hedef)) sonuc.uyari_kodu = "hasta_birimi_pasif";
        }
        // Completeness is checked only without an earlier warning, in order: name, then physician,
        // then any unit detail. The first gap found decides the code.
        if (string.IsNullOrEmpty(sonuc.uyari_kodu))
        {
            if (string.IsNullOrWhiteSpace(sonuc.ad)) sonuc.uyari_kodu = "hasta_adi_yok";
            else if (string.IsNullOrWhiteSpace(sonuc.aile_hekimi)) sonuc.uyari_kodu = "kayitli_hekim_yok";
            else if (birimBilgisi == null || string.IsNullOrEmpty(sonuc.kayitli_ckys) && string.IsNullOrEmpty(sonuc.kayitli_birim_adi) && string.IsNullOrEmpty(sonuc.kayitli_birim_adresi))
                sonuc.uyari_kodu = "kayitli_birim_yok";
        }
        return sonuc;
    }
    private static HastaCozumSonucu HastaCozUssIleTamamla(HastaCozumSonucu yerel, int birimId,
        Func<object> ussGetir, Func<List<object>> birimGetir)
    {
        // The unit table is read only when USS actually returned a patient, and a missing or
        // non-positive unit id never triggers a call.
        if (birimId <= 0 || !HastaUssGerekliMi(yerel)) return yerel;
        object uss = ussGetir();
        return HastaUssSonucunuV1Yap(yerel, uss, uss == null ? new List<object>() : birimGetir());
    }
    private static HastaCozumSonucu HastaCozGuncel(Assembly dll, string tc, int birimId)
    {
        // Yalnız gerçek hekime seçilmiş pozitif ID'yle çağrılan GetHastaByKimlikIdBirim kullanılır.
        return HastaCozUssIleTamamla(HastaCoz(dll, tc), birimId,
            () => dll.CreateInstance("HastaKabulLibrary.Services.UssApiService")
                .GetType().GetMethod("GetHastaByKimlikIdBirim").Invoke(null, new object[] { tc, birimId }),
            () => { object db = dll.CreateInstance("HastaKabulLibrary.HastaKabulDB");
                try { return TabloListesi(db, "AileHekimligiBirimiTable"); } finally { if (db is IDisposable dispose) dispose.Dispose(); } });
    }
    /// <summary>
    /// After the mode flag, arguments must come in flag/value pairs with positive NumberStyles.None
    /// numbers, each flag at most once. --birim-id is required. Without --ksfid, the TC is read as
    /// one trimmed line from standard input.
    /// </summary>
    private static int HastaCozumUssTanisi(string[] args)
    {
        try
        {
            int birimId = 0, ksfId = 0;
            if (args.Length == 0 || args[0] != "--hasta-coz-uss-tani") throw new InvalidOperationException("istek_gecersiz");
            for (int i = 1; i < args.Length; i++)
            {
                int sayi;
                if (i + 1 >= args.Length || !int.TryParse(args[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out sayi) || sayi <= 0)
                    throw new InvalidOperationException("istek_gecersiz");
                if (args[i] == "--birim-id" && birimId == 0) birimId = sayi;
                else if (args[i] == "--ksfid" && ksfId == 0) ksfId = sayi;
                else throw new InvalidOperationException("istek_gecersiz");
                // Skips the value that was just consumed, so the loop always lands on the next
                // flag.
                i++;
            }
            if (!(birimId > 0)) throw new InvalidOperationException("istek_gecersiz");
            uygulamaDizini = SonUygulamaDizininiBul();
            Assembly kutuphane = DllSozlesmesiniDogrula(uygulamaDizini);
            Environment.CurrentDirectory = uygulamaDizini;
            SirsizVeriKaynaginiAyarla(kutuphane);
            Type asmTipi = TipiBul(kutuphane, AsmTipAdi);
            SirsizDllBaglan(asmTipi);
            string tc = ksfId > 0 ? SirsizKsfTc(asmTipi, ksfId) : (Console.ReadLine() ?? "").Trim();
            if (!TcGecerliMi(tc)) throw new InvalidOperationException("istek_gecersiz");
            HastaCozumSonucu yerel = HastaCoz(kutuphane, tc);
            // Reports the local-only result first. HastaCozGuncel then resolves locally again
            // before deciding on USS.
            Console.WriteLine("HASTA_COZ_USS_YEREL bulundu={0};USS_gerekli={1};sira=0",
                yerel.bulundu, HastaUssGerekliMi(yerel));
            HastaCozumSonucu sonuc = HastaCozGuncel(kutuphane, tc, birimId);
            Console.WriteLine("HASTA_COZ_USS_TANI surum={0};bulundu={1};kaynak={2};ad_dolu={3};hekim_dolu={4};birim_id={5};birim_kodu={6};ckys={7};birim_adi_dolu={8};adres_dolu={9};uyari={10};yazma=0;sira=0",
                sonuc.surum, sonuc.bulundu, sonuc.kaynak, !string.IsNullOrWhiteSpace(sonuc.ad), !string.IsNullOrWhiteSpace(sonuc.aile_hekimi),
                sonuc.kayitli_birim_id, sonuc.kayitli_birim_kodu, sonuc.kayitli_ckys,
                !string.IsNullOrWhiteSpace(sonuc.kayitli_birim_adi), !string.IsNullOrWhiteSpace(sonuc.kayitli_birim_adresi),
                sonuc.uyari_kodu);
            return string.IsNullOrEmpty(sonuc.uyari_kodu) ? 0 : 2;
        }
        catch (Exception ex)
        {
            // Reflection wraps thrown errors, so the innermost message is used. Only "uss_..."
            // lowercase codes or "istek_gecersiz" are printed as is, and any other text becomes
            // "hasta_tani_hatasi".
            Exception asil = ex;
            while (asil.InnerException != null) asil = asil.InnerException;
            string kod = asil.Message ?? "";
            if (!Regex.IsMatch(kod, @"\Auss_[a-z_]+\z|\Aistek_gecersiz\z")) kod = "hasta_tani_hatasi";
            Console.WriteLine("HASTA_COZ_USS_HATA kod={0};yazma=0;sira=0", kod);
            return 2;
        }
    }
}
}
