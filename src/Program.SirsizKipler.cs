/*
 * Runs command-line modes that load a legacy DLL from an application directory, point its settings
 * at a local SQL data source, let the DLL open its own connection, and then query or drive its
 * patient and queue routines entirely through reflection. Each mode repeats the same setup order:
 * resolve the directory, validate the DLL, look up types, set the working directory, set Data
 * Source, force the static constructor, then call DatabaseConnect. Results go to standard output
 * as KEY=value lines. Write-trace snapshots taken before and after a DLL call are compared key by
 * key. Static fields such as sirsizKip and uygulamaDizini are set along the way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;

namespace EskiSistemKoprusu
{
    internal static partial class Program
    {
        /// <summary>
        /// Inspection mode. It connects, counts active units, resolves a T.C. number, checks token
        /// and company-code prerequisites, and runs the patient flow once through the personnel
        /// interface. It then prints the write-trace differences. No queue method is called.
        /// </summary>
        private static int SirsizIncele(string[] args)
        {
            sirsizKip = true;
            Console.WriteLine("Eski Sistem Köprüsü — T11 sırsız inceleme (sıra YAZILMAZ)");
            Console.WriteLine("SIRSIZ_ORTAM_ANAHTARI=yok");
            // --ksfid is optional. When it is absent, kaynakKsf stays 0 and the T.C. number is
            // read from stdin. NumberStyles.None accepts plain digits only, so "42" parses but
            // "+42", " 42" and "-5" fail. A trailing "--ksfid" with no value, or a value of 0,
            // throws the usage error.
            int kaynakKsf = 0;
            int ksfIndis = Array.IndexOf(args, "--ksfid");
            if (ksfIndis >= 0 && (ksfIndis + 1 >= args.Length || !int.TryParse(args[ksfIndis + 1], NumberStyles.None,
                    CultureInfo.InvariantCulture, out kaynakKsf) || kaynakKsf <= 0))
                throw new ArgumentException("Kullanım: --sirsiz-incele [--ksfid N]  (N yoksa T.C. stdin'den)");
            uygulamaDizini = SirsizUygulamaDizininiBul(args);
            Assembly kutuphane = DllSozlesmesiniDogrula(uygulamaDizini);
            Type asm = TipiBul(kutuphane, AsmTipAdi);
            Type gen = TipiBul(kutuphane, AsmTipAdi + "+GenelIslemler");
            Type arayuzTipi = TipiBul(kutuphane, AsmTipAdi + "+ArayuzTipi");
            // The working directory is switched only after the DLL has been validated, so any
            // relative paths the DLL opens resolve against its own folder.
            Environment.CurrentDirectory = uygulamaDizini;

            Console.WriteLine("[1/5] Bağlantı DLL'in kendi yordamına bırakılıyor...");
            // The order matters. Data Source is set before RunClassConstructor forces the type
            // initializer, DatabaseConnect runs after it, and only then is the type instantiated.
            // The type initializer runs at most once per process, so a value set later would not
            // be seen by it.
            SirsizVeriKaynaginiAyarla(kutuphane);
            RuntimeHelpers.RunClassConstructor(asm.TypeHandle);
            SirsizDllBaglan(asm);
            Activator.CreateInstance(asm);
            Thread.Sleep(TimeSpan.FromSeconds(3));
            int active = SirsizBirimSayisi(asm);
            Console.WriteLine("SIRSIZ_BAGLANTI=ok");
            Console.WriteLine("SIRSIZ_AKTIF_BIRIM_SAYISI=" + active);

            Console.WriteLine("[2/5] Hasta kimliği alınıyor...");
            // With a KSF id, the number comes from the database through SirsizKsfTc. Otherwise one
            // stdin line is read, and end of input (null) becomes an empty string, which
            // TcGecerliMi then rejects.
            string tc = kaynakKsf > 0
                ? SirsizKsfTc(asm, kaynakKsf)
                : (Console.ReadLine() ?? string.Empty).Trim();
            if (kaynakKsf > 0)
                Console.WriteLine("SIRSIZ_KAYNAK_KSFID=" + kaynakKsf.ToString(CultureInfo.InvariantCulture));
            if (!TcGecerliMi(tc)) throw new ArgumentException("T.C. alınamadı veya biçimi/checksum geçersiz.");
            Console.WriteLine("SIRSIZ_TC_GECERLI=1");

            Console.WriteLine("[3/5] STS/USS önkoşulları denetleniyor...");
            bool tokenVar = KpsTokeniVarMi(asm);
            Console.WriteLine("SIRSIZ_STS_TOKEN_GECERLI=" + (tokenVar ? "1" : "0"));
            // The DLL's own token check is invoked only when no token was found.
            if (!tokenVar) SirsizDllTokenKontrolu(kutuphane, asm);
            FieldInfo firma = asm.GetField("FirmaKodu", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            // Only whether the field exists and whether it is blank is printed, never its value. A
            // null value becomes "" through Convert.ToString and is reported as "bos".
            Console.WriteLine("SIRSIZ_FIRMA_KODU=" + (firma == null ? "alan_yok" : (string.IsNullOrWhiteSpace(Convert.ToString(firma.GetValue(null))) ? "bos" : "dolu")));

            var izOnce = SirsizYazmaIzi(kutuphane, "ONCE");
            Console.WriteLine("[4/5] DLL hasta akışı (HastaBilgileriGetirV2, personel arayüzü)...");
            // The overload is matched by the exact signature (string, ArayuzTipi, int). Any other
            // signature yields null, which raises MissingMethodException.
            MethodInfo hasta = gen.GetMethod(
                "HastaBilgileriGetirV2",
                BindingFlags.Public | BindingFlags.Static,
                null,
                new[] { typeof(string), arayuzTipi, typeof(int) },
                null
            );
            if (hasta == null) throw new MissingMethodException(gen.FullName, "HastaBilgileriGetirV2");
            object gelen = null;
            try
            {
                // Enum.Parse and the invocation both sit inside the try. A missing enum name or a
                // DLL exception is therefore reported as a Base64 line rather than ending the
                // mode. Base64 keeps a multi-line message on one output line.
                gelen = hasta.Invoke(null, new object[] { tc, Enum.Parse(arayuzTipi, "personel_arayuzu"), 0 });
            }
            catch (Exception ex)
            {
                Console.WriteLine("SIRSIZ_HASTA_AKISI_HATA_B64=" + Base64(HataMesaji(ex)));
            }
            if (gelen != null) SirsizSonucuYaz(kutuphane, gelen);
            else Console.WriteLine("SIRSIZ_GELEN_HASTA=<null>");

            Console.WriteLine("[5/5] Yazma izi karşılaştırılıyor...");
            var izSonra = SirsizYazmaIzi(kutuphane, "SONRA");
            // Only keys present in both snapshots are compared. For example, ONCE {X:10} and SONRA
            // {X:12} print SIRSIZ_FARK_X=2, and a key that appears only afterwards is not printed.
            foreach (var anahtar in izOnce.Keys)
                if (izSonra.ContainsKey(anahtar))
                    Console.WriteLine("SIRSIZ_FARK_" + anahtar + "=" + (izSonra[anahtar] - izOnce[anahtar]).ToString(CultureInfo.InvariantCulture));
            Console.WriteLine("SIRA METODU ÇAĞRILMADI; köprü hiçbir sır kullanmadı.");
            // Reaching this point always returns 0. A failed patient flow is reported in the
            // output, not in the exit code.
            return 0;
        }

        /// <summary>
        /// Live kiosk first query. It requires the explicit confirmation flag and a mandatory
        /// --ksfid. It calls KisiSorgula once with the kiosk interface and reports the result type
        /// and trace differences. It returns 1 if the call threw and 0 otherwise.
        /// </summary>
        private static int SirsizKioskIlkCagri(string[] args)
        {
            if (!args.Contains("--gercek-sira-onayi"))
                throw new InvalidOperationException("Canlı kiosk çağrısı için --gercek-sira-onayi gereklidir.");
            int ksfIndis = Array.IndexOf(args, "--ksfid");
            if (ksfIndis < 0 || ksfIndis + 1 >= args.Length || !int.TryParse(args[ksfIndis + 1], NumberStyles.None, CultureInfo.InvariantCulture, out int kaynakKsf) || kaynakKsf <= 0)
                throw new ArgumentException("Kullanım: --sirsiz-kiosk-ilk --ksfid N --gercek-sira-onayi");
            sirsizKip = true;
            uygulamaDizini = SirsizUygulamaDizininiBul(args);
            Assembly kutuphane = DllSozlesmesiniDogrula(uygulamaDizini);
            Type asm = TipiBul(kutuphane, AsmTipAdi);
            Type arayuzTipi = TipiBul(kutuphane, AsmTipAdi + "+ArayuzTipi");
            Environment.CurrentDirectory = uygulamaDizini;
            SirsizVeriKaynaginiAyarla(kutuphane);
            RuntimeHelpers.RunClassConstructor(asm.TypeHandle);
            SirsizDllBaglan(asm);
            Activator.CreateInstance(asm);
            Thread.Sleep(TimeSpan.FromSeconds(3));
            string tc = SirsizKsfTc(asm, kaynakKsf);
            if (!TcGecerliMi(tc)) throw new InvalidOperationException("KSFID için geçerli T.C. bulunamadı.");
            MethodInfo sorgu = asm.GetMethod("KisiSorgula",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null,
                new[] { typeof(string), arayuzTipi }, null);
            if (sorgu == null) throw new MissingMethodException(asm.FullName, "KisiSorgula(string, ArayuzTipi)");
            Console.WriteLine("SIRSIZ_KIOSK_KSFID=" + kaynakKsf.ToString(CultureInfo.InvariantCulture));
            var once = SirsizYazmaIzi(kutuphane, "ONCE");
            Console.WriteLine("SIRSIZ_KIOSK_CAGRI=ASM.KisiSorgula(kiosk_arayuzu)");
            object sonuc = null;
            Exception hata = null;
            try
            {
                sonuc = sorgu.Invoke(null, new object[] { tc, Enum.Parse(arayuzTipi, "kiosk_arayuzu") });
            }
            catch (Exception ex)
            {
                // Reflection wraps the DLL's exception in TargetInvocationException. Unwrapping it
                // prints the DLL's own exception type instead of the wrapper's.
                hata = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                Console.WriteLine("SIRSIZ_KIOSK_HATA_TIPI=" + hata.GetType().Name);
            }
            // Only the result's type name is printed, or "bos" when it is null.
            Console.WriteLine("SIRSIZ_KIOSK_SONUC=" + (sonuc == null ? "bos" : sonuc.GetType().Name));
            var sonra = SirsizYazmaIzi(kutuphane, "SONRA");
            foreach (var anahtar in once.Keys)
                if (sonra.ContainsKey(anahtar))
                    Console.WriteLine("SIRSIZ_KIOSK_FARK_" + anahtar + "=" + (sonra[anahtar] - once[anahtar]).ToString(CultureInfo.InvariantCulture));
            Console.WriteLine("SIRSIZ_KIOSK_IKINCI_YAZICI=0");
            return hata == null ? 0 : 1;
        }

        /// <summary>
        /// Live queue attempt for one patient and one unit code. Under a per-session lock, it runs
        /// the kiosk query, checks protocol-1 eligibility and the chosen unit's parameters, fills
        /// the patient context, and calls Protokol1SiraVerV2. It then classifies the response and,
        /// with --api-uyumu, applies the KSF compliance step to the new admission.
        /// </summary>
        private static int SirsizKioskSiraDene(string[] args)
        {
            bool apiUyumu = args.Contains("--api-uyumu");
            if (!args.Contains("--gercek-sira-onayi"))
                throw new InvalidOperationException("Canlı sıra için --gercek-sira-onayi gereklidir.");
            int ksfIndis = Array.IndexOf(args, "--ksfid");
            int birimIndis = Array.IndexOf(args, "--birim-kodu");
            // --birim-kodu must be exactly seven characters, each passing char.IsDigit. "1234567"
            // passes, while "123456" and "12345A7" fail. char.IsDigit also accepts non-ASCII
            // decimal digits.
            if (ksfIndis < 0 || ksfIndis + 1 >= args.Length || !int.TryParse(args[ksfIndis + 1], NumberStyles.None, CultureInfo.InvariantCulture, out int kaynakKsf) || kaynakKsf <= 0 ||
                birimIndis < 0 || birimIndis + 1 >= args.Length || args[birimIndis + 1].Length != 7 || !args[birimIndis + 1].All(char.IsDigit))
                throw new ArgumentException("Kullanım: --sirsiz-kiosk-sira --ksfid N --birim-kodu NNNNNNN --gercek-sira-onayi");
            sirsizKip = true;
            string hedefBirimKodu = args[birimIndis + 1];
            uygulamaDizini = SirsizUygulamaDizininiBul(args);
            Assembly kutuphane = DllSozlesmesiniDogrula(uygulamaDizini);
            Type asm = TipiBul(kutuphane, AsmTipAdi);
            Type arayuzTipi = TipiBul(kutuphane, AsmTipAdi + "+ArayuzTipi");
            Type genel = TipiBul(kutuphane, AsmTipAdi + "+GenelIslemler");
            Environment.CurrentDirectory = uygulamaDizini;

            // A named mutex in the Local namespace, so the lock is per session. WaitOne(0) does
            // not wait: a second concurrent run fails at once. An AbandonedMutexException still
            // hands ownership to this thread, so it counts as acquired. The throw on failure comes
            // before the try, so ReleaseMutex only runs once the lock is held.
            using (Mutex uygulamaKilidi = new Mutex(false, "Local\\AhbsBildirimMuayeneKoprusu"))
            {
                bool kilitAlindi;
                try { kilitAlindi = uygulamaKilidi.WaitOne(0); }
                catch (AbandonedMutexException) { kilitAlindi = true; }
                if (!kilitAlindi) throw new InvalidOperationException("Başka bir sıra işlemi sürüyor.");
                try
                {
                    SirsizVeriKaynaginiAyarla(kutuphane);
                    RuntimeHelpers.RunClassConstructor(asm.TypeHandle);
                    SirsizDllBaglan(asm);
                    Activator.CreateInstance(asm);
                    Thread.Sleep(TimeSpan.FromSeconds(3));
                    // In compliance mode, the pre-check's plan supplies the T.C. number instead of
                    // the database lookup. Otherwise the plan stays null.
                    KsfUyumPlani uyumPlani = apiUyumu ? KsfUyumOnKontrolu(kutuphane, kaynakKsf, true) : null;
                    string tc = uyumPlani == null ? SirsizKsfTc(asm, kaynakKsf) : uyumPlani.Tc;
                    if (!TcGecerliMi(tc)) throw new InvalidOperationException("KSFID için geçerli T.C. bulunamadı.");
                    Console.WriteLine("SIRSIZ_SIRA_KSFID=" + kaynakKsf.ToString(CultureInfo.InvariantCulture));
                    Console.WriteLine("SIRSIZ_SIRA_ISTENEN_BIRIM=" + hedefBirimKodu);
                    var once = SirsizYazmaIzi(kutuphane, "SIRA_ONCE");
                    // The snapshot must contain HASTA_KABUL_MAXID before any write is attempted;
                    // otherwise the mode stops here.
                    if (!once.ContainsKey("HASTA_KABUL_MAXID")) throw new InvalidOperationException("Yazma öncesi kabul sayımı yapılamadı.");
                    MethodInfo sorgu = asm.GetMethod("KisiSorgula",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null,
                        new[] { typeof(string), arayuzTipi }, null);
                    if (sorgu == null) throw new MissingMethodException(asm.FullName, "KisiSorgula");
                    ilkAdimHastaCozumuBasladi = true;
                    object sonuc = sorgu.Invoke(null, new object[] { tc, Enum.Parse(arayuzTipi, "kiosk_arayuzu") });
                    // The result's Mesaj field is read by reflection, and any non-blank message
                    // stops the run before queueing. A null result gives an empty message and
                    // continues.
                    string mesaj = sonuc == null ? "" : Convert.ToString(sonuc.GetType().GetField("Mesaj").GetValue(sonuc));
                    if (!string.IsNullOrWhiteSpace(mesaj)) throw new InvalidOperationException("Eski kiosk ilk sorgusu uyarı döndürdü; sıra çağrılmadı.");
                    Type bilgiTipi = TipiBul(kutuphane, AsmTipAdi + "+GelenHastaBilgileri");
                    // The patient context is taken from the static GelenHastaBilgisi property, not
                    // from the value returned by KisiSorgula.
                    object hasta = bilgiTipi.GetProperty("GelenHastaBilgisi", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).GetValue(null, null);
                    // Three conditions must all hold to continue: the context is non-null,
                    // HataAciklama is blank, and MisafirYonlendirmeProtokolu equals 1.
                    if (hasta == null || !string.IsNullOrWhiteSpace(OzellikMetni(hasta, "HataAciklama")) ||
                        Convert.ToInt32(OzellikDegeri(hasta, "MisafirYonlendirmeProtokolu"), CultureInfo.InvariantCulture) != 1)
                        throw new InvalidOperationException("Hasta protokol-1 sıra koşulunda değil.");
                    if (apiUyumu)
                    {
                        // In compliance mode, the patient the kiosk query loaded must carry the
                        // requested KSF id. The pre-check is then run a second time, after the
                        // query.
                        if (Convert.ToInt32(OzellikDegeri(hasta, "KisiID"), CultureInfo.InvariantCulture) != kaynakKsf)
                            throw new InvalidOperationException("Kiosk hasta bağlamı hedef KSF'ye ait değil.");
                        KsfUyumOnKontrolu(kutuphane, kaynakKsf, true);
                    }
                    var adaylar = MisafirAdaylari(hasta);
                    // The match on BirimKodu is exact and ordinal. If several candidates share the
                    // code, the first one in the list is used.
                    object aday = adaylar.FirstOrDefault(o => string.Equals(OzellikMetni(o, "BirimKodu"), hedefBirimKodu, StringComparison.Ordinal));
                    Console.WriteLine("SIRSIZ_SIRA_ADAY_SAYISI=" + adaylar.Count);
                    if (aday == null) throw new InvalidOperationException("İstenen doktor/birim hasta aday listesinde yok.");
                    // The unit must have Durum true and Silindi false.
                    if (!Convert.ToBoolean(OzellikDegeri(aday, "Durum")) || Convert.ToBoolean(OzellikDegeri(aday, "Silindi"))) throw new InvalidOperationException("Seçilen doktor/birim aktif değil.");
                    int adayBirimId = Convert.ToInt32(OzellikDegeri(aday, "AileHekimligiBirimiID"), CultureInfo.InvariantCulture);
                    if (adayBirimId <= 0) throw new InvalidOperationException("Seçilen birim kimliği geçersiz.");
                    // The overload is looked up by the runtime type of the candidate object plus a
                    // string.
                    MethodInfo parametre = asm.GetMethod("BirimParametreDegerGetir",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null,
                        new[] { aday.GetType(), typeof(string) }, null);
                    if (parametre == null) throw new MissingMethodException(asm.FullName, "BirimParametreDegerGetir");
                    string hizmetEkrani = Convert.ToString(parametre.Invoke(null, new object[] { aday, "cbHizmetTalebiHastaSecsinV2" }));
                    string hizmetTalebi = Convert.ToString(parametre.Invoke(null, new object[] { aday, "cbhizmettalebi" }));
                    Console.WriteLine("SIRSIZ_SIRA_HIZMET_EKRANI=" + hizmetEkrani);
                    Console.WriteLine("SIRSIZ_SIRA_HIZMET_TALEBI=" + hizmetTalebi);
                    // Both parameters must be exactly "0". A null parameter value becomes ""
                    // through Convert.ToString and also stops the run.
                    if (hizmetEkrani != "0" || hizmetTalebi != "0") throw new InvalidOperationException("Hizmet seçimi gerekiyor; sıra çağrılmadı.");
                    // The chosen candidate becomes the queue unit. Both routing enums are set to
                    // underlying value 1 through Enum.ToObject, whichever member name that value
                    // carries.
                    hasta.GetType().GetProperty("SiraAlacagiBirim").SetValue(hasta, aday, null);
                    foreach (string ad in new[] { "GidecegiIslemTipi", "GidecegiIslemTipineKimBakiyor" })
                    {
                        PropertyInfo ozellik = hasta.GetType().GetProperty(ad);
                        ozellik.SetValue(hasta, Enum.ToObject(ozellik.PropertyType, 1), null);
                    }
                    MethodInfo sira = genel.GetMethod("Protokol1SiraVerV2",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null,
                        new[] { hasta.GetType() }, null);
                    if (sira == null) throw new MissingMethodException(genel.FullName, "Protokol1SiraVerV2");
                    Console.WriteLine("SIRSIZ_SIRA_YAZICI=Protokol1SiraVerV2");
                    // The flag is raised immediately before the live queue call.
                    gercekSiraCagrisiBasladi = true;
                    object yanit = null;
                    Exception hata = null;
                    try { yanit = sira.Invoke(null, new object[] { hasta }); }
                    catch (Exception ex)
                    {
                        hata = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                        Console.WriteLine("SIRSIZ_SIRA_HATA_TIPI=" + hata.GetType().Name);
                    }
                    object donusMesaji = yanit == null ? null : OzellikDegeri(yanit, "HastaSiraVerDonusMesaj");
                    bool kayitYapildi = donusMesaji != null && Convert.ToBoolean(OzellikDegeri(donusMesaji, "KayitYapildimi"));
                    // These reads run even when donusMesaji is null, so OzellikDegeri and
                    // OzellikMetni are expected to return null or empty for a null object rather
                    // than throw.
                    object siraBilgisi = OzellikDegeri(donusMesaji, "HastaSiraBilgisi");
                    object siraBirimBilgisi = OzellikDegeri(donusMesaji, "SiraAldigiBirimBilgisi");
                    Console.WriteLine("SIRSIZ_SIRA_KAYIT=" + (kayitYapildi ? "1" : "0"));
                    Console.WriteLine("SIRSIZ_SIRA_HASTA_KABUL_ID=" + OzellikMetni(siraBilgisi, "HastaKabulID"));
                    Console.WriteLine("SIRSIZ_SIRA_NO=" + OzellikMetni(siraBilgisi, "SiraNo"));
                    Console.WriteLine("SIRSIZ_SIRA_SONUC_BIRIM=" + OzellikMetni(siraBirimBilgisi, "BirimKodu"));
                    // The checks run in order: success first, then working-hours words,
                    // appointment, queue, and empty. A message containing both "saat" and
                    // "randevu" is therefore classed saat_kosulu. ToLowerInvariant turns "SIRA"
                    // into "sira" rather than "sıra", so both spellings are checked.
                    string bilgi = OzellikMetni(donusMesaji, "BilgiMesaji").ToLowerInvariant();
                    Console.WriteLine("SIRSIZ_SIRA_BILGI_SINIFI=" + (kayitYapildi ? "basarili" :
                        bilgi.Contains("mesai") || bilgi.Contains("saat") || bilgi.Contains("çalış") ? "saat_kosulu" :
                        bilgi.Contains("randevu") ? "randevu_kosulu" : bilgi.Contains("sıra") || bilgi.Contains("sira") ? "sira_kosulu" :
                        string.IsNullOrEmpty(bilgi) ? "bos" : "diger"));
                    // Without compliance mode, nothing is left to do, so this starts as true.
                    bool uyumTamam = !apiUyumu;
                    if (apiUyumu && kayitYapildi && hata == null)
                    {
                        int hedefKabulId;
                        // The admission id must parse to a positive integer, and the result's unit
                        // code must equal the requested code ordinally. Otherwise the run throws,
                        // and the after-snapshot is skipped.
                        if (!int.TryParse(OzellikMetni(siraBilgisi, "HastaKabulID"), out hedefKabulId) || hedefKabulId <= 0 || !string.Equals(OzellikMetni(siraBirimBilgisi, "BirimKodu"), hedefBirimKodu, StringComparison.Ordinal))
                            throw new InvalidOperationException("DLL sıra sonucu hedef kabul/birimle doğrulanamadı.");
                        try
                        {
                            // By now the admission has already been written, so a compliance
                            // failure is reported rather than rethrown. It makes the exit code 3.
                            KsfApiUyumunuUygula(kutuphane, kaynakKsf, hedefKabulId, adayBirimId, tc);
                            uyumTamam = true;
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("SIRSIZ_SIRA_UYUM_HATA_TIPI=" + ex.GetType().Name);
                            Console.WriteLine("SIRSIZ_SIRA_UYUM=basarisiz;kabul_yazildi=1;yeniden_sira=0");
                        }
                    }
                    // The after-snapshot is taken only when the run gets this far. Any earlier
                    // throw skips it but still releases the lock.
                    var sonra = SirsizYazmaIzi(kutuphane, "SIRA_SONRA");
                    foreach (var anahtar in once.Keys)
                        if (sonra.ContainsKey(anahtar))
                            Console.WriteLine("SIRSIZ_SIRA_FARK_" + anahtar + "=" + (sonra[anahtar] - once[anahtar]).ToString(CultureInfo.InvariantCulture));
                    Console.WriteLine("SIRSIZ_SIRA_IKINCI_YAZICI=0");
                    // Exit codes: 0 means recorded (with compliance applied when requested), 3
                    // means recorded but compliance failed, and 2 means the call threw or nothing
                    // was recorded. Exceptions raised before the call propagate instead.
                    return hata == null && kayitYapildi ? (uyumTamam ? 0 : 3) : 2;
                }
                finally
                {
                    uygulamaKilidi.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Without --uygulama-dizini, it falls back to SonUygulamaDizininiBul. With the flag, the
        /// value must be a rooted path, which GetFullPath normalizes ("C:\App\..\App" becomes
        /// "C:\App"). The folder must also contain KutuphaneAdi.
        /// </summary>
        private static string SirsizUygulamaDizininiBul(string[] args)
        {
            int idx = Array.IndexOf(args, "--uygulama-dizini");
            if (idx < 0)
                return SonUygulamaDizininiBul();
            if (idx + 1 >= args.Length || !Path.IsPathRooted(args[idx + 1]))
                throw new ArgumentException("--uygulama-dizini için tam yol beklenir.");
            string dizin = Path.GetFullPath(args[idx + 1]);
            if (!File.Exists(Path.Combine(dizin, KutuphaneAdi)))
                throw new DirectoryNotFoundException("Belirtilen dizinde eski DLL bulunamadı.");
            return dizin;
        }

        private static void SirsizVeriKaynaginiAyarla(Assembly kutuphane)
        {
            // settings.ini is read from the parent of the application directory. For example, an
            // app at C:\X\bin reads C:\X\settings.ini.
            string iniYolu = Path.Combine(Directory.GetParent(uygulamaDizini).FullName, "settings.ini");
            string dataSource = IniDegeriOku(iniYolu, "Data Source");
            if (string.IsNullOrWhiteSpace(dataSource))
                throw new InvalidOperationException("Eski uygulamanın yerel SQL veri kaynağı bulunamadı.");
            Type settingsTipi = TipiBul(kutuphane, "HastaKabulLibrary.Helper.Settings");
            MethodInfo metot = settingsTipi.GetMethod(
                "SetValue",
                BindingFlags.Public | BindingFlags.Static,
                null,
                new[] { typeof(string), typeof(string) },
                null
            );
            if (metot == null) throw new MissingMethodException(settingsTipi.FullName, "SetValue(string,string)");
            // This pushes the local Data Source into the DLL's settings before its type
            // initializer and DatabaseConnect run.
            metot.Invoke(null, new object[] { "Data Source", dataSource });
        }

        private static void SirsizDllBaglan(Type asmTipi)
        {
            MethodInfo m = asmTipi.GetMethod("DatabaseConnect",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null,
                Type.EmptyTypes, null);
            if (m == null) throw new MissingMethodException(asmTipi.FullName, "DatabaseConnect()");
            object bagli = m.Invoke(null, null);
            // The value is printed before it is checked, so a false or unexpected result still
            // shows up in the output.
            Console.WriteLine("SIRSIZ_DB_CONNECT=" + Convert.ToString(bagli, CultureInfo.InvariantCulture));
            // Anything other than a boxed true, including a non-bool result, stops the mode.
            if (!(bagli is bool) || !((bool)bagli))
                throw new InvalidOperationException("DLL kendi yerel bağlantısını kuramadı (DatabaseConnect=false).");
        }

        /// <summary>
        /// Counts the units from the DLL's unit list that have Durum true and Silindi false.
        /// SirsizIncele uses this as a connectivity check.
        /// </summary>
        private static int SirsizBirimSayisi(Type asmTipi)
        {
            object dao = BirimDaoGetir(asmTipi);
            MethodInfo m = dao.GetType().GetMethod("GetAileHekimligiBirimiList",
                BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            if (m == null) throw new MissingMethodException(dao.GetType().FullName, "GetAileHekimligiBirimiList()");
            int sayi = 0;
            foreach (object b in (System.Collections.IEnumerable)m.Invoke(dao, null))
                if (Convert.ToBoolean(OzellikDegeri(b, "Durum")) && !Convert.ToBoolean(OzellikDegeri(b, "Silindi"))) sayi++;
            return sayi;
        }

        /// <summary>
        /// Read-only listing of candidate KSF ids for unit id 2. The arguments must be exactly
        /// three, with --birim-id at index 1 and the value 2. This means --uygulama-dizini cannot
        /// be passed, so the directory always comes from the fallback.
        /// </summary>
        private static int SirsizBirimAday(string[] args)
        {
            int idx = Array.IndexOf(args, "--birim-id");
            if (args.Length != 3 || idx != 1 || !int.TryParse(args[2], NumberStyles.None,
                    CultureInfo.InvariantCulture, out int birimId) || birimId != 2)
                throw new ArgumentException("Kullanım: --sirsiz-birim-aday --birim-id 2");
            sirsizKip = true;
            uygulamaDizini = SirsizUygulamaDizininiBul(args);
            Assembly kutuphane = DllSozlesmesiniDogrula(uygulamaDizini);
            Type asmTipi = TipiBul(kutuphane, AsmTipAdi);
            Environment.CurrentDirectory = uygulamaDizini;
            SirsizVeriKaynaginiAyarla(kutuphane);
            RuntimeHelpers.RunClassConstructor(asmTipi.TypeHandle);
            SirsizDllBaglan(asmTipi);
            // The DLL's database object is created only to open its local connection. It is
            // disposed in finally if it implements IDisposable.
            object db = Activator.CreateInstance(TipiBul(kutuphane, "HastaKabulLibrary.HastaKabulDB"));
            try
            {
                var baglanti = KsfYerelBaglantisiniAc(db);
                using (var komut = baglanti.CreateCommand())
                {
                    komut.CommandTimeout = 15;
                    // Returns at most three KSF ids that have an active record in the unit, are
                    // not marked dead (OLUMDURUM = 0), and have no active record in any other
                    // unit. The newest HASTABIRIMID comes first.
                    komut.CommandText = @"
SELECT TOP (3) hb.KSFID
FROM dbo.HASTA_BIRIM hb
INNER JOIN dbo.KSF k ON k.KSFID = hb.KSFID
WHERE hb.BIRIMID = @birim
  AND hb.KSFDURUM = 1 AND hb.DURUM = 1
  AND k.OLUMDURUM = 0
  AND NOT EXISTS (
      SELECT 1 FROM dbo.HASTA_BIRIM d
      WHERE d.KSFID = hb.KSFID AND d.KSFDURUM = 1 AND d.DURUM = 1 AND d.BIRIMID <> @birim)
ORDER BY hb.HASTABIRIMID DESC";
                    komut.Parameters.Add("@birim", System.Data.SqlDbType.Int).Value = birimId;
                    using (var r = komut.ExecuteReader())
                    {
                        int sayi = 0;
                        while (r.Read())
                        {
                            int ksfId = Convert.ToInt32(r["KSFID"], CultureInfo.InvariantCulture);
                            // n counts from 0. birim_id is written as 2 because that is the only
                            // value accepted above.
                            Console.WriteLine("BIRIM_ADAY n=" + sayi.ToString(CultureInfo.InvariantCulture) + ";birim_id=2;ksfid=" + ksfId.ToString(CultureInfo.InvariantCulture));
                            sayi++;
                        }
                        Console.WriteLine("BIRIM_ADAY_SAYISI=" + sayi.ToString(CultureInfo.InvariantCulture) + ";yazma=0;sira=0");
                    }
                }
            }
            finally
            {
                IDisposable disposable = db as IDisposable;
                if (disposable != null) disposable.Dispose();
            }
            return 0;
        }

        /// <summary>
        /// Reads the stored TCKIMLIKNO for one KSF id and decodes it with KsfAlaniniCozmeyiDene.
        /// The call with true is tried first, and the one with false runs only if that fails. A
        /// missing row, DBNull, or two failed attempts throw. A non-string column value throws an
        /// InvalidCastException at the cast. The decoded value passes through Kirp before it is
        /// returned.
        /// </summary>
        private static string SirsizKsfTc(Type asmTipi, int ksfId)
        {
            object db = Activator.CreateInstance(TipiBul(asmTipi.Assembly, "HastaKabulLibrary.HastaKabulDB"));
            try
            {
                var baglanti = KsfYerelBaglantisiniAc(db);
                using (var komut = baglanti.CreateCommand())
                {
                    komut.CommandTimeout = 15;
                    komut.CommandText = "SELECT TCKIMLIKNO FROM dbo.KSF WHERE KSFID=@id";
                    komut.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = ksfId;
                    object kayitli = komut.ExecuteScalar();
                    string cozulenTc = null;
                    if (kayitli == null || kayitli == DBNull.Value ||
                        (!KsfAlaniniCozmeyiDene(asmTipi.Assembly, "TCKIMLIKNO", (string)kayitli, true, out cozulenTc) &&
                         !KsfAlaniniCozmeyiDene(asmTipi.Assembly, "TCKIMLIKNO", (string)kayitli, false, out cozulenTc)))
                        throw new InvalidOperationException("KSFID kimliği doğrulanamadı.");
                    return Kirp(cozulenTc);
                }
            }
            finally
            {
                IDisposable disposable = db as IDisposable;
                if (disposable != null) disposable.Dispose();
            }
        }

        /// <summary>
        /// Prints the decoded T.C. number for one KSF id as Base64. It connects without
        /// instantiating the main type and without the three-second pause.
        /// </summary>
        private static int SirsizKsfTcB64(string[] args)
        {
            int idx = Array.IndexOf(args, "--ksfid");
            if (idx < 0 || idx + 1 >= args.Length || !int.TryParse(args[idx + 1], NumberStyles.None,
                    CultureInfo.InvariantCulture, out int ksfId) || ksfId <= 0)
                throw new ArgumentException("Kullanım: --sirsiz-ksf-tc-b64 --ksfid N");
            sirsizKip = true;
            uygulamaDizini = SirsizUygulamaDizininiBul(args);
            Assembly kutuphane = DllSozlesmesiniDogrula(uygulamaDizini);
            Type asmTipi = TipiBul(kutuphane, AsmTipAdi);
            Environment.CurrentDirectory = uygulamaDizini;
            SirsizVeriKaynaginiAyarla(kutuphane);
            RuntimeHelpers.RunClassConstructor(asmTipi.TypeHandle);
            SirsizDllBaglan(asmTipi);
            string tc = SirsizKsfTc(asmTipi, ksfId);
            if (!TcGecerliMi(tc)) throw new InvalidOperationException("KSFID için geçerli T.C. bulunamadı.");
            Console.WriteLine("SIRSIZ_KSF_TC_B64=" + Base64(tc));
            return 0;
        }
    }
}
