/*
 * Diagnostic command routines for a bridge to a patient-admission library that is loaded by
 * reflection. Most methods create that library's HastaKabulDB context with Activator and reach its
 * SqlConnection through ContextBaglantisi, opening it only if it is closed. They then run SELECT
 * or COUNT queries, or scan the library's types by reflection, and print KEY=value lines that
 * start with KOPRU_. Any method that creates the context disposes it in a finally block. The
 * output is mostly counts, lengths, flags, codes and IDs rather than decrypted values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace EskiSistemKoprusu
{
    internal static partial class Program
    {
        /// <summary>
        /// Prints only the usage text and parses nothing. Each line names one command-line switch,
        /// so a switch added to the argument handling needs its own line here to show up in help.
        /// </summary>
        private static void YardimiYaz()
        {
            Console.WriteLine("Kullanım: EskiSistemKoprusu.exe [seçenekler]");
            Console.WriteLine("  --uygulama-dizini <yol>   Eski app-* dizini (varsayılan: en yeni sürüm)");
            Console.WriteLine("  --servis-portu <port>     Varsayılan: 3858");
            Console.WriteLine("  --gercek-sira-onayi       Gerçek yazma için zorunlu güvenlik bayrağı");
            Console.WriteLine("  --yerel-hasta-kontrol-stdin  T.C.'nin eski yerel sistemde varlığını ve HASTA_BIRIM kesin kaydını salt okunur doğrular");
            Console.WriteLine("  --yerel-durum             Yerel birim/token metadatasını ve çözülmüş tokenın okunabilirliğini, değerleri göstermeden denetler");
            Console.WriteLine("  --baslangic-dogrula       DLL/SQL başlangıcını sıra oluşturmadan doğrular");
            Console.WriteLine("  --sozlesme-dok            Birim/bağlantı/parametre tiplerinin yalnız alan adlarını döker");
            Console.WriteLine("  --birim-profilleri        Aktif birim/hekim/bağlantı ve kiosk parametrelerini okur");
            Console.WriteLine("  --kan-istem-bildirim [gun]  Her birimde (kiosk kimliği, salt okunur) gün penceresindeki Melis'e gönderilmiş lab istemlerini MUAYENEID başına döker (TC/hekim yok)");
            Console.WriteLine("  --parametre-listesi       Eski programın tüm parametrelerini okur; sır içeren kodların değerini basmaz");
            Console.WriteLine("  --mhrs-liste-stdin        stdin'deki birim için bugünün yerel MHRS listesini okur");
            Console.WriteLine("  --mhrs-yarin-stdin        stdin'deki birim için yarının MHRS listesini salt okunur sorgular");
            Console.WriteLine("  --ana-sorgu-stdin         Ana AHBS beyaz listeli salt-okunur sorgu (personel/ilac_onerileri/klinik_ozeti); bağlantı DLL kaydından bellekte");
            Console.WriteLine("  --ana-sorgu-kalici        Ana AHBS sorgu süreci: bağlantıyı açık tutar, satır başına istek (izleme için)");
            Console.WriteLine("  --ana-sorgu-test          Ana sorgu istek/parametre denetimleri; ağ/SQL/yazma yok");
            Console.WriteLine("  --mhrs-tc-randevu-stdin   stdin'deki T.C.'nin bugünkü MHRS randevusunu tüm birimlerde arar; T.C. yazılmaz");
            Console.WriteLine("  --yerel-kabul-dok [n]     Yerel son n kabul satırını tüm alanlarıyla salt okunur döker (varsayılan 6)");
            Console.WriteLine("  --sema-dok [t1,t2,...]    Yalnız şema döker (tablo/sütun/tip); varsayılan KSF,HASTA_BIRIM,HASTA_KABUL. Hasta verisi okunmaz");
            Console.WriteLine("  --kripto-tani             DLL AES çözücüsünü sınar; yalnız uzunluk/makullük bildirir, DEĞER basmaz");
            Console.WriteLine("  --kabul-sayilari [gun]    Son gun günün (varsayılan 1=bugün) kabullerini birim/tip/misafir/MHRS/öğle kırılımında yalnız SAYI olarak döker");
            Console.WriteLine("  --hasta-enum-dok          DLL'deki hasta/misafir/işlem enum adlarını ve değerlerini döker (veri okunmaz)");
            Console.WriteLine("  --yerel-sayim             Yerel HASTA_KABUL/KSF üzerinde yalnız toplu sayı (COUNT) döker; hiçbir hasta satırı okunmaz");
            Console.WriteLine("  --kiosk-izle [saniye]    Eski kiosk süreci ve yerel kayıt değişimlerini salt okunur izler (varsayılan 1800 sn)");
            Console.WriteLine("  --kiosk-eslesme-stdin    stdin'den T.C., KSFID ve kabul ID alır; hedef kayıt/olay eşleşmesini salt okunur denetler");
            Console.WriteLine("  --kiosk-log-ozeti-stdin  stdin'den ilk/son LOGID alır; açıklamaları yalnız aşama etiketleri olarak döker");
            Console.WriteLine("  --sirsiz-sifreli-meta --kabul-id N --referans-id M [--saglayici-kontrolu]  İki yerel KSF'nin şifreli alanlarını değer basmadan karşılaştırır");
            Console.WriteLine("  --sirsiz-esitleme-yolu-tani  Yalnız yerel eşitleme parametrelerini okur; ana SQL bağlantısı yok");
            Console.WriteLine("  --sirsiz-saglayici-tani  Kurulu Hasta Kabul API şifreleme metodunu sentetik metinlerle sınar; SQL ve sıra yok");
            Console.WriteLine("  --hasta-coz-tani --ksfid N  Ortak hasta/hekim çözümünü salt okunur sınar; ad/TC/sıra yok");
            Console.WriteLine("  --hasta-coz-uss-tani --birim-id N [--ksfid M]  Ortak yerel/USS çözümü; M yoksa TC stdin'den, sıra yok");
            Console.WriteLine("  --hasta-coz-uss-test       Yerel/USS V1 eşleme testleri; gerçek ağ/SQL/sıra yok");
            Console.WriteLine("  --uss-saglayici-tani --birim-id N [--canli [--ksfid N]]  USS başlıklarını ve isteğe bağlı canlı sorguyu değer basmadan sınar; TC stdin, sıra yok");
            Console.WriteLine("  --uss-saglayici-test  USS başlık/HTTP/yanıt sözleşmesini sentetik taşıyıcıyla sınar; gerçek ağ/SQL yok");
            Console.WriteLine("  --kps-sirsiz-tani --birim-id N [--canli [--ksfid M]]  Seçili birimin yerel tokenı ve tek KPS sorgusu; TC stdin, kişi/sıra yazması ve token yenileme yok");
            Console.WriteLine("  --muayene-sirsiz-test     Yeni hedef/istek kuralları; gerçek ağ/SQL/yazma yok");
            Console.WriteLine("  --muayene-sirsiz-sozlesme Kurulu DLL tip/metot sözleşmesi; yordam çalıştırmaz");
            Console.WriteLine("  --kps-sirsiz-test  KPS tanı sözleşmesini sentetik testlerle sınar; gerçek ağ/SQL yok");
            Console.WriteLine("  --sirsiz-ksf-uyum-tani --ksfid N [--islem-geri-alma-testi]  Sekiz KSF alanını denetler; isteğe bağlı SQL dönüşümünü rollback ile sınar");
            Console.WriteLine("  --sirsiz-ksf-uyum-onar --ksfid N --kabul-id N --birim-id N --gercek-sira-onayi  Bugünkü mevcut kabulün KSF biçimini düzeltir; yeni sıra çağırmaz");
            Console.WriteLine("  --sirsiz-kiosk-sira --ksfid N --birim-kodu NNNNNNN --gercek-sira-onayi --api-uyumu  Bir kez DLL sırası açar; hedef KSF'yi transaction içinde API biçimine çevirir");
            Console.WriteLine("  --yol-b-dogrula-stdin     T.C.'yi stdin'den alır; DLL şifresiyle yerel KSF eşleşme sayısı/ID'si döner, sıra yazmaz");
            Console.WriteLine("  --yol-b-birim-stdin       KSFID'yi stdin'den alır; yalnız o KSF'nin kesin birim ve aktif profil rol sayılarını döner");
        }

        /// <summary>
        /// Groups non-deleted admissions in a window of gun days ending today. gun=1 gives
        /// DATEADD(day, 0, today) = today at midnight. gun=3 gives today minus 2 days, so today and
        /// the two days before it are counted. gun=0 gives tomorrow at midnight, so only
        /// future-dated rows match.
        /// </summary>
        private static void KabulSayilariniYaz(Type asmTipi, int gun)
        {
            Type dbTipi = TipiBul(asmTipi.Assembly, "HastaKabulLibrary.HastaKabulDB");
            object db = Activator.CreateInstance(dbTipi);
            try
            {
                // Birim kimlerini eşleştirmek için birim tablosunu da yalnız-okunur alalım.
                Dictionary<string, string> birimler = new Dictionary<string, string>();
                // Maps the AileHekimligiBirimiID text to BirimKodu so each output line can show a
                // unit code instead of a raw ID. If an ID appears twice, the later row wins
                // because the indexer overwrites.
                foreach (object birimKaydi in TabloListesi(db, "AileHekimligiBirimiTable"))
                    birimler[OzellikMetni(birimKaydi, "AileHekimligiBirimiID")] = OzellikMetni(birimKaydi, "BirimKodu");

                // Throws rather than printing a marker, so a missing connection ends this command
                // with an exception.
                System.Data.SqlClient.SqlConnection baglanti = ContextBaglantisi(db);
                if (baglanti == null) throw new InvalidOperationException("Yerel SQL bağlantısı yok.");
                if (baglanti.State != System.Data.ConnectionState.Open) baglanti.Open();

                // Parametreli, salt-okunur COUNT. TC/ID/ad seçilmez; çıktı sayım satırlarıdır.
                using (System.Data.SqlClient.SqlCommand komut = baglanti.CreateCommand())
                {
                    // The GROUP BY repeats each SELECT expression exactly, because SQL Server
                    // requires grouped expressions to match. A NULL MISAFIRDURUM is folded to -1
                    // so it forms its own group. The MHRS flag is 1 only for a non-empty value
                    // other than '0'. The afternoon flag is 1 from hour 12 onward.
                    komut.CommandText =
@"
SELECT BIRIMID, HASTATIPI, ISNULL(MISAFIRDURUM, -1),
       CASE WHEN LEN(ISNULL(MHRSRANDEVUNO, '')) > 0 AND MHRSRANDEVUNO <> '0' THEN 1 ELSE 0 END,
       CASE WHEN DATEPART(hour, KAYITTARIHI) >= 12 THEN 1 ELSE 0 END,
       ISLEMTURU, COUNT(*)
FROM dbo.HASTA_KABUL
WHERE SILINDI = 0 AND KAYITTARIHI >= DATEADD(day, -(@gun - 1), CAST(GETDATE() AS date))
GROUP BY BIRIMID, HASTATIPI, ISNULL(MISAFIRDURUM, -1),
       CASE WHEN LEN(ISNULL(MHRSRANDEVUNO, '')) > 0 AND MHRSRANDEVUNO <> '0' THEN 1 ELSE 0 END,
       CASE WHEN DATEPART(hour, KAYITTARIHI) >= 12 THEN 1 ELSE 0 END,
       ISLEMTURU";
                    // gun goes in as a parameter, never as text in the SQL, so the window
                    // arithmetic is done by the server.
                    komut.Parameters.AddWithValue("@gun", gun);
                    int satirSayisi = 0;
                    using (System.Data.SqlClient.SqlDataReader okuyucu = komut.ExecuteReader())
                    {
                        while (okuyucu.Read())
                        {
                            // The unit lookup is by string, so the invariant-culture text of
                            // BIRIMID must match what OzellikMetni returned for the ID when the
                            // map was built.
                            string kimlik = Convert.ToString(okuyucu.GetValue(0), CultureInfo.InvariantCulture);
                            string birimKodu;
                            // A unit ID missing from the unit table is still printed, with a "?"
                            // prefix, e.g. BIRIMID 42 becomes "?42", so no group is dropped
                            // silently.
                            if (!birimler.TryGetValue(kimlik, out birimKodu)) birimKodu = "?" + kimlik;
                            // Fields are pipe-joined in a fixed order: unit, patient type, guest
                            // status, MHRS flag, afternoon flag, operation type, count. Parsers
                            // rely on this order.
                            Console.WriteLine("KOPRU_KABUL_SAYI=" + string.Join("|", new[] {
                                birimKodu,                                                // birim (yalnız kod)
                                Convert.ToString(okuyucu.GetValue(1), CultureInfo.InvariantCulture), // hasta tipi
                                Convert.ToString(okuyucu.GetValue(2), CultureInfo.InvariantCulture), // misafir durumu
                                Convert.ToString(okuyucu.GetValue(3), CultureInfo.InvariantCulture), // 1=MHRS randevulu
                                Convert.ToString(okuyucu.GetValue(4), CultureInfo.InvariantCulture), // 1=öğleden sonra
                                Convert.ToString(okuyucu.GetValue(5), CultureInfo.InvariantCulture), // işlem türü
                                Convert.ToString(okuyucu.GetValue(6), CultureInfo.InvariantCulture)  // SAYI
                            }));
                            satirSayisi++;
                        }
                    }
                    // This counts output groups, not admissions; the admissions are the sum of the
                    // last field.
                    Console.WriteLine("KOPRU_KABUL_SAYI_SATIR=" + satirSayisi);
                }
            }
            finally
            {
                // The context is disposed only if its type implements IDisposable; otherwise it is
                // simply dropped.
                IDisposable atim = db as IDisposable;
                if (atim != null) atim.Dispose();
            }
        }

        /// <summary>
        /// filtre is a case-insensitive regex matched against "TypeFullName.signature". A filter
        /// that is not a valid regex throws here, before anything is printed.
        /// </summary>
        private static void DllMetotlariniYaz(Assembly kutuphane, string filtre)
        {
            System.Text.RegularExpressions.Regex desen = new System.Text.RegularExpressions.Regex(
                filtre, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            Type[] tipler;
            // When some types fail to load, ReflectionTypeLoadException.Types holds null for each
            // of them. Only the non-null entries are kept, so the scan goes on over the loadable
            // types.
            try { tipler = kutuphane.GetTypes(); }
            catch (ReflectionTypeLoadException yuklemeHatasi)
            {
                tipler = yuklemeHatasi.Types.Where(t => t != null).ToArray();
            }
            int sayac = 0;
            // Types are sorted by FullName so repeated runs print in the same order and their
            // outputs can be diffed.
            foreach (Type tip in tipler.OrderBy(t => t.FullName))
            {
                // 1) Metotlar (parametre tipleriyle)
                foreach (MethodInfo m in tip.GetMethods(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    // Signatures use short type Names, so a generic shows as e.g. List`1 and
                    // namespaces are dropped. DeclaredOnly keeps inherited members from repeating
                    // under every subclass. Property accessors such as get_X are included because
                    // GetMethods returns them.
                    string imza = (m.IsStatic ? "static " : "") + m.ReturnType.Name + " " + m.Name + "(" +
                                  string.Join(", ", m.GetParameters().Select(x => x.ParameterType.Name + " " + x.Name).ToArray()) + ")";
                    if (desen.IsMatch(tip.FullName + "." + imza))
                    { Console.WriteLine("KOPRU_METOT=" + tip.FullName + " :: " + imza); sayac++; }
                }
                // 2) Alanlar (değer basılmaz; ad ve tipi yeterli)
                foreach (FieldInfo f in tip.GetFields(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    // Only the field's type and name go into the signature; GetValue is never
                    // called, so no stored value is read.
                    string imza = (f.IsStatic ? "static " : "") + f.FieldType.Name + " " + f.Name;
                    if (desen.IsMatch(tip.FullName + "." + imza))
                    { Console.WriteLine("KOPRU_ALAN=" + tip.FullName + " :: " + imza); sayac++; }
                }
            }
            // The total covers both the KOPRU_METOT and KOPRU_ALAN lines that matched.
            Console.WriteLine("KOPRU_METOT_SAYISI=" + sayac);
        }

        /// <summary>
        /// Lists enums whose full name, lower-cased with invariant rules, contains one of six ASCII
        /// keywords. The match is by substring, so "tip" also hits any longer name that contains
        /// it. A name spelled with ş or ı does not match the ASCII "islem" or "durum".
        /// </summary>
        private static void HastaEnumlariniYaz(Assembly kutuphane)
        {
            Type[] tipler;
            try { tipler = kutuphane.GetTypes(); }
            catch (ReflectionTypeLoadException hata) { tipler = hata.Types.Where(t => t != null).ToArray(); }

            foreach (Type tip in tipler.Where(t => t.IsEnum).OrderBy(t => t.FullName))
            {
                string tam = tip.FullName ?? tip.Name;
                string kucuk = tam.ToLowerInvariant();
                bool ilgili = kucuk.Contains("hasta") || kucuk.Contains("misafir") || kucuk.Contains("islem") ||
                              kucuk.Contains("tip") || kucuk.Contains("tur") || kucuk.Contains("durum");
                if (!ilgili) continue;
                List<string> degerler = new List<string>();
                // Convert.ToInt64 on a boxed enum value gives its underlying number. Each entry
                // prints as number=name, for example "0=A,1=B".
                foreach (object ad in Enum.GetValues(tip))
                    degerler.Add(Convert.ToInt64(ad, CultureInfo.InvariantCulture) + "=" + ad);
                Console.WriteLine("KOPRU_ENUM=" + tam + "|" + string.Join(",", degerler.ToArray()));
            }
        }

        /// <summary>Asla hasta kaydı seçmez: yalnız COUNT(*) döner. Veri sızıntısı yoktur.</summary>
        private static void YerelSayimlariYaz(Type asmTipi)
        {
            // Builds the same context as KabulSayilariniYaz, but reports a missing connection as a
            // marker line instead of throwing.
            Type dbTipi = TipiBul(asmTipi.Assembly, "HastaKabulLibrary.HastaKabulDB");
            object db = Activator.CreateInstance(dbTipi);
            try
            {
                System.Data.SqlClient.SqlConnection baglanti = ContextBaglantisi(db);
                if (baglanti == null) { Console.WriteLine("KOPRU_SAYIM_HATA=baglanti_yok"); return; }
                if (baglanti.State != System.Data.ConnectionState.Open) baglanti.Open();

                // Each count runs through Sayim on its own, so one failing query prints an error
                // line and the later counts still run. HK_BUGUN_MHRS counts '0' as filled, while
                // KabulSayilariniYaz treats '0' as empty. A NULL number is left out because
                // LEN(NULL) is NULL.
                Sayim(baglanti, "HK_TOPLAM", "SELECT COUNT(*) FROM dbo.HASTA_KABUL");
                Sayim(baglanti, "HK_SILINMEMIS", "SELECT COUNT(*) FROM dbo.HASTA_KABUL WHERE SILINDI = 0");
                Sayim(baglanti, "HK_MHRS_DOLU", "SELECT COUNT(*) FROM dbo.HASTA_KABUL WHERE MHRSRANDEVUNO IS NOT NULL AND LEN(MHRSRANDEVUNO) > 0");
                Sayim(baglanti, "HK_BUGUN", "SELECT COUNT(*) FROM dbo.HASTA_KABUL WHERE KAYITTARIHI >= CAST(GETDATE() AS date)");
                Sayim(baglanti, "HK_BUGUN_MHRS", "SELECT COUNT(*) FROM dbo.HASTA_KABUL WHERE KAYITTARIHI >= CAST(GETDATE() AS date) AND LEN(MHRSRANDEVUNO) > 0");
                Sayim(baglanti, "HK_AYRI_BIRIM", "SELECT COUNT(DISTINCT BIRIMID) FROM dbo.HASTA_KABUL");
                Sayim(baglanti, "KSF_TOPLAM", "SELECT COUNT(*) FROM dbo.KSF");
                Sayim(baglanti, "KSF_DOGUMTARIHI_DOLU", "SELECT COUNT(*) FROM dbo.KSF WHERE DOGUMTARIHI IS NOT NULL");
                Sayim(baglanti, "HASTA_BIRIM_TOPLAM", "SELECT COUNT(*) FROM dbo.HASTA_BIRIM");
            }
            finally
            {
                IDisposable atim = db as IDisposable;
                if (atim != null) atim.Dispose();
            }
        }

        /// <summary>
        /// Runs a single scalar query and prints it under the etiket key. Any exception is caught
        /// here and never reaches YerelSayimlariYaz.
        /// </summary>
        private static void Sayim(System.Data.SqlClient.SqlConnection conn, string etiket, string sql)
        {
            try
            {
                using (System.Data.SqlClient.SqlCommand komut = conn.CreateCommand())
                {
                    komut.CommandText = sql;
                    // A COUNT query always returns one row. Convert.ToString would turn a null or
                    // DBNull result into an empty string.
                    object sonuc = komut.ExecuteScalar();
                    Console.WriteLine("KOPRU_SAYIM_" + etiket + "=" + Convert.ToString(sonuc, CultureInfo.InvariantCulture));
                }
            }
            catch (Exception hata)
            {
                // Şema farkı gibi durumda diğer sayımları bozma; hata türünü bildir.
                Console.WriteLine("KOPRU_SAYIM_" + etiket + "_HATA_B64=" + Base64(HataMesaji(hata)));
            }
        }

        /// <summary>DLL'in kendi AES çözücüsünü sentetik metinle ve kayıtlı şifreli alanlarla sınar;
        /// sonuçları yalnız uzunluk/makullük olarak bildirir. Çözülen değer basılmaz.</summary>
        private static void KriptoTanisiYaz(Type asmTipi)
        {
            // Part A round-trips a fixed 11-digit string through the DLL, so the cipher can be
            // tested without reading any record.
            Assembly kutuphane = asmTipi.Assembly;
            string sentetikTc = "12345678901";
            // A) TC → sentetik metin → DLL şifresi → DLL çözümü
            string gidisDonus;
            try
            {
                // The decrypted text is passed through Kirp before it is compared. geri_esit is
                // EVET only on an exact match with the input, and only lengths and yes/no flags
                // are built into the line.
                string sifreli = DllTcSifrele(kutuphane, sentetikTc);
                string cozulen = Kirp(DllSifreCoz(kutuphane, sifreli));
                gidisDonus = "sifreli_uzunluk=" + sifreli.Length.ToString(CultureInfo.InvariantCulture) +
                             ";geri_esit=" + (cozulen == sentetikTc ? "EVET" : "HAYIR") +
                             ";geri_makul=" + (MakulMetin(cozulen) ? "evet" : "hayir") +
                             ";geri_uzunluk=" + cozulen.Length.ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception hata) { gidisDonus = "HATA:" + HataMesaji(hata); }
            Console.WriteLine("KOPRU_KRIPTO_A_GIDIS_DONUS=" + gidisDonus);

            // B) Var olan bir personel TC'si şifreli alandan çözülür mü? (TC okunur, basılmaz)
            Type dbTipi = TipiBul(kutuphane, "HastaKabulLibrary.HastaKabulDB");
            // The context is created only after part A, because part A needs only the assembly and
            // no database.
            object db = Activator.CreateInstance(dbTipi);
            try
            {
                object personel = null;
                // Takes the first PersonelTable row whose encrypted TC field is not blank. If no
                // row has one, personel stays null and the report reads kayit_yok.
                foreach (object kayit in TabloListesi(db, "PersonelTable"))
                {
                    if (!string.IsNullOrWhiteSpace(OzellikMetni(kayit, "TcKimlikNoEncrypted"))) { personel = kayit; break; }
                }
                Console.WriteLine("KOPRU_KRIPTO_B_PERSONEL_TC=" + AlanKriptoTanisi(kutuphane, personel, "TcKimlikNoEncrypted", true));

                // C) BaglantiTable şifreli alanları
                List<object> baglantilar = TabloListesi(db, "BaglantiTable");
                // Only the first BaglantiTable row is examined; an empty table yields kayit_yok
                // for both fields.
                object baglanti = baglantilar.Count > 0 ? baglantilar[0] : null;
                Console.WriteLine("KOPRU_KRIPTO_C_DBNAME=" + AlanKriptoTanisi(kutuphane, baglanti, "DBNameEncrypted", false));
                Console.WriteLine("KOPRU_KRIPTO_C_DBSOURCE=" + AlanKriptoTanisi(kutuphane, baglanti, "DBSourceEncrypted", false));
            }
            finally
            {
                IDisposable atim = db as IDisposable;
                if (atim != null) atim.Dispose();
            }
        }

        /// <summary>
        /// Returns the first outcome that applies, in order: kayit_yok for a null record, alan_bos
        /// for a blank field, HATA: when decryption throws, or otherwise a length summary. For
        /// example, a 24-character cipher decrypting to 11 digits gives
        /// "sifreli=24;cozulen=11;makul=EVET;11hane=EVET".
        /// </summary>
        private static string AlanKriptoTanisi(Assembly kutuphane, object nesne, string alan, bool tcBekleniyor)
        {
            if (nesne == null) return "kayit_yok";
            string sifreli = OzellikMetni(nesne, alan);
            if (string.IsNullOrWhiteSpace(sifreli)) return "alan_bos";
            string cozulen;
            try { cozulen = Kirp(DllSifreCoz(kutuphane, sifreli)); }
            catch (Exception hata) { return "HATA:" + HataMesaji(hata); }
            string sonuc = "sifreli=" + sifreli.Length.ToString(CultureInfo.InvariantCulture) +
                           ";cozulen=" + cozulen.Length.ToString(CultureInfo.InvariantCulture) +
                           ";makul=" + (MakulMetin(cozulen) ? "EVET" : "hayir");
            if (tcBekleniyor)
            {
                // char.IsDigit accepts any Unicode decimal digit, not only 0 to 9, so 11hane
                // reports shape alone.
                bool onBirHane = cozulen.Length == 11 && cozulen.All(char.IsDigit);
                sonuc += ";11hane=" + (onBirHane ? "EVET" : "hayir"); // rakam/uzunluk dışına sızma — değer basılmaz
            }
            return sonuc;
        }

        private static void SemaSatirlariniYaz(System.Data.SqlClient.SqlConnection conn, string[] tablolar)
        {
            Console.WriteLine("KOPRU_SEMA_SUNUCU=" + conn.DataSource);
            Console.WriteLine("KOPRU_SEMA_VERITABANI=" + conn.Database);
            Console.WriteLine("KOPRU_SEMA_ISTENEN=" + string.Join(",", tablolar));
            using (System.Data.SqlClient.SqlCommand komut = conn.CreateCommand())
            {
                List<string> yerTutucular = new List<string>();
                // An empty array would produce "IN ()", which SQL Server rejects.
                // SemaTablolariniCoz returns its default list instead of an empty one.
                for (int sira = 0; sira < tablolar.Length; sira++)
                {
                    string ad = "@t" + sira.ToString(CultureInfo.InvariantCulture);
                    yerTutucular.Add(ad);
                    komut.Parameters.AddWithValue(ad, tablolar[sira]);
                }
                // Tables are filtered by TABLE_NAME only, so same-named tables in different
                // schemas all appear. That is why the schema is printed in front of each name.
                komut.CommandText =
                    "SELECT TABLE_SCHEMA, TABLE_NAME, COLUMN_NAME, DATA_TYPE, " +
                    "CHARACTER_MAXIMUM_LENGTH, IS_NULLABLE, ORDINAL_POSITION " +
                    "FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME IN (" + string.Join(",", yerTutucular.ToArray()) + ") " +
                    "ORDER BY TABLE_NAME, ORDINAL_POSITION";
                int satirSayaci = 0;
                using (System.Data.SqlClient.SqlDataReader okuyucu = komut.ExecuteReader())
                {
                    while (okuyucu.Read())
                    {
                        // CHARACTER_MAXIMUM_LENGTH is NULL for non-character types and is printed
                        // as an empty field. SQL Server reports -1 for max-length types, which is
                        // printed as is.
                        object ham = okuyucu["CHARACTER_MAXIMUM_LENGTH"];
                        Console.WriteLine("KOPRU_SEMA={0}.{1}|{2}|{3}|{4}|{5}|{6}",
                            Convert.ToString(okuyucu["TABLE_SCHEMA"], CultureInfo.InvariantCulture),
                            Convert.ToString(okuyucu["TABLE_NAME"], CultureInfo.InvariantCulture),
                            Convert.ToString(okuyucu["COLUMN_NAME"], CultureInfo.InvariantCulture),
                            Convert.ToString(okuyucu["DATA_TYPE"], CultureInfo.InvariantCulture),
                            ham == null || ham is DBNull ? string.Empty : Convert.ToString(ham, CultureInfo.InvariantCulture),
                            Convert.ToString(okuyucu["IS_NULLABLE"], CultureInfo.InvariantCulture),
                            Convert.ToString(okuyucu["ORDINAL_POSITION"], CultureInfo.InvariantCulture));
                        satirSayaci++;
                    }
                }
                Console.WriteLine("KOPRU_SEMA_SUTUN_SAYISI=" + satirSayaci.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Splits on commas, trims each piece and drops blanks. For example "KSF, ,HASTA_BIRIM"
        /// becomes ["KSF","HASTA_BIRIM"], while null, "" or "," return varsayilan. Duplicates are
        /// kept.
        /// </summary>
        private static string[] SemaTablolariniCoz(string tabloListesi, string[] varsayilan)
        {
            string[] parcalar = (tabloListesi ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            string[] temizler = parcalar.Select(t => t.Trim()).Where(t => t.Length > 0).ToArray();
            return temizler.Length == 0 ? varsayilan : temizler;
        }

        /// <summary>
        /// Follows the context's Database property and then its Connection property. It returns
        /// null if either step yields null or if the connection is not a SqlClient SqlConnection.
        /// </summary>
        private static System.Data.SqlClient.SqlConnection ContextBaglantisi(object context)
        {
            object db = OzellikDegeri(context, "Database");
            return db == null ? null : OzellikDegeri(db, "Connection") as System.Data.SqlClient.SqlConnection;
        }

        /// <summary>T.C.'yi DLL ile şifreleyip yerel KSF eşleşmelerini sayar; sıra akışına dokunmaz.</summary>
        private static void YolBDogrulamasiniYaz(Assembly kutuphane, string tc)
        {
            // A KSF row matches only if its stored TCKIMLIKNO equals, exactly, the cipher text the
            // DLL produced for this TC. A blank cipher is rejected first so the query never
            // compares against an empty value.
            string dllSifreli = DllTcSifrele(kutuphane, tc);
            if (string.IsNullOrWhiteSpace(dllSifreli)) throw new InvalidOperationException("DLL T.C. şifresi boş döndü.");

            Type dbTipi = TipiBul(kutuphane, "HastaKabulLibrary.HastaKabulDB");
            object db = Activator.CreateInstance(dbTipi);
            try
            {
                System.Data.SqlClient.SqlConnection baglanti = ContextBaglantisi(db);
                if (baglanti == null) throw new InvalidOperationException("DLL yerel bağlantısı bulunamadı.");
                if (baglanti.State != System.Data.ConnectionState.Open) baglanti.Open();
                // The database name is checked case-insensitively before any query, so a context
                // pointing at another database throws instead of counting.
                if (!string.Equals(baglanti.Database, "SBHASTAKABUL", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("DLL bağlantısı beklenen yerel veritabanında değil.");

                // adet counts every match, while kimlik keeps the last ID read. The ID is printed
                // only when there is exactly one match, so zero or several matches show the count
                // alone.
                int adet = 0;
                int kimlik = 0;
                using (System.Data.SqlClient.SqlCommand komut = baglanti.CreateCommand())
                {
                    komut.CommandText = "SELECT KSFID FROM dbo.KSF WHERE TCKIMLIKNO = @enc";
                    komut.Parameters.AddWithValue("@enc", dllSifreli);
                    using (System.Data.SqlClient.SqlDataReader okuyucu = komut.ExecuteReader())
                    while (okuyucu.Read()) { adet++; kimlik = Convert.ToInt32(okuyucu[0], CultureInfo.InvariantCulture); }
                }
                Console.WriteLine("KOPRU_YOL_B_KSF_SAYISI=" + adet.ToString(CultureInfo.InvariantCulture));
                if (adet == 1) Console.WriteLine("KOPRU_YOL_B_KSF_ID=" + kimlik.ToString(CultureInfo.InvariantCulture));
            }
            finally
            {
                IDisposable atim = db as IDisposable;
                if (atim != null) atim.Dispose();
            }
        }

        /// <summary>
        /// Works in stages and stops at the first one that fails. It reads the KSF row's unit code,
        /// then requires exactly one active HASTA_BIRIM link, then an active unit profile, and
        /// finally counts matching doctor and ASE candidates.
        /// </summary>
        private static void YolBBiriminiYaz(Type asmTipi, int ksfId)
        {
            Type dbTipi = TipiBul(asmTipi.Assembly, "HastaKabulLibrary.HastaKabulDB");
            object db = Activator.CreateInstance(dbTipi);
            try
            {
                BirimProfilFiltresi filtre = new BirimProfilFiltresi();
                System.Data.SqlClient.SqlConnection baglanti = ContextBaglantisi(db);
                if (baglanti == null) throw new InvalidOperationException("DLL yerel bağlantısı bulunamadı.");
                if (baglanti.State != System.Data.ConnectionState.Open) baglanti.Open();
                if (!string.Equals(baglanti.Database, "SBHASTAKABUL", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("DLL bağlantısı beklenen yerel veritabanında değil.");

                using (System.Data.SqlClient.SqlCommand komut = baglanti.CreateCommand())
                {
                    // A missing row and a NULL BIRIMKODU both give null or DBNull here, and both
                    // are reported as KSF_VAR=0.
                    komut.CommandText = "SELECT BIRIMKODU FROM dbo.KSF WHERE KSFID = @id";
                    komut.Parameters.AddWithValue("@id", ksfId);
                    object ham = komut.ExecuteScalar();
                    if (ham == null || ham is DBNull)
                    {
                        Console.WriteLine("KOPRU_YOL_B_KSF_VAR=0");
                        return;
                    }
                    Console.WriteLine("KOPRU_YOL_B_KSF_VAR=1");
                    Console.WriteLine("KOPRU_YOL_B_KSF_BIRIM_KODU=" + Convert.ToString(ham, CultureInfo.InvariantCulture));
                }

                int birimId = 0;
                int etkin = 0;
                using (System.Data.SqlClient.SqlCommand komut = baglanti.CreateCommand())
                {
                    // Only links with both KSFDURUM = 1 and DURUM = 1 are counted. As with adet
                    // above, birimId keeps the last row read.
                    komut.CommandText = @"SELECT BIRIMID FROM dbo.HASTA_BIRIM
WHERE KSFID = @id AND KSFDURUM = 1 AND DURUM = 1";
                    komut.Parameters.AddWithValue("@id", ksfId);
                    using (System.Data.SqlClient.SqlDataReader okuyucu = komut.ExecuteReader())
                    while (okuyucu.Read()) { etkin++; birimId = Convert.ToInt32(okuyucu[0], CultureInfo.InvariantCulture); }
                }
                Console.WriteLine("KOPRU_YOL_B_ETKIN_BAG_SAYISI=" + etkin.ToString(CultureInfo.InvariantCulture));
                // Zero or several active links stop the method after printing the count, so a unit
                // is reported only when it is unambiguous.
                if (etkin != 1) return;
                Console.WriteLine("KOPRU_YOL_B_BIRIM_ID=" + birimId.ToString(CultureInfo.InvariantCulture));
                // birimId is stored on the filter before FirstOrDefault, so it is set when
                // BirimVeAktiflikUygun runs as the predicate.
                filtre.birimId = birimId.ToString(CultureInfo.InvariantCulture);

                List<object> birimler = TabloListesi(db, "AileHekimligiBirimiTable");
                object profil = birimler.FirstOrDefault(filtre.BirimVeAktiflikUygun);
                Console.WriteLine("KOPRU_YOL_B_AKTIF_PROFIL_VAR=" + (profil == null ? "0" : "1"));
                if (profil == null) return;
                Console.WriteLine("KOPRU_YOL_B_PROFIL_BIRIM_KODU=" + OzellikMetni(profil, "BirimKodu"));
                Console.WriteLine("KOPRU_YOL_B_PROFIL_CKYS=" + OzellikMetni(profil, "CkysBirimKodu"));

                List<object> doktorlar = TabloListesi(db, "HekimTable");
                List<object> aseler = TabloListesi(db, "ASETable");
                // personeller is assigned before the two Count calls that use the filter's
                // predicates. Only candidate counts are printed, never names.
                filtre.personeller = TabloListesi(db, "PersonelTable");
                int doktorAdayi = doktorlar.Count(filtre.HedefKisiEslesiyor);
                int aseAdayi = aseler.Count(filtre.PersonelEslesiyorMu);
                Console.WriteLine("KOPRU_YOL_B_DOKTOR_ADAY_SAYISI=" + doktorAdayi.ToString(CultureInfo.InvariantCulture));
                Console.WriteLine("KOPRU_YOL_B_ASE_ADAY_SAYISI=" + aseAdayi.ToString(CultureInfo.InvariantCulture));
            }
            finally
            {
                IDisposable atim = db as IDisposable;
                if (atim != null) atim.Dispose();
            }
        }
    }
}
