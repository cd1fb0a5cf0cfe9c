/*
 * Drives a legacy patient-acceptance library entirely through reflection. It picks the newest
 * installed app-* directory, loads the library, and checks that the required types, methods and
 * result properties exist without calling them. It then runs the library's startup and token
 * preparation. For a patient object it chooses the target unit and invokes SiraVerV2 with the
 * kiosk interface value, so SiraAlacagiBirimiCoz has to run before SiraSatiriniAc. Results and
 * diagnostics go to the console as KOPRU_ key=value lines, with free text passed through Base64.
 * BaslangiciDogrula relies on the shared uygulamaDizini field, and SiraSatiriniAc sets the shared
 * gercekSiraCagrisiBasladi flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace EskiSistemKoprusu
{
    internal static partial class Program
    {
        /// <summary>
        /// Prints one KOPRU_TIP_B64 line for each library type whose simple name contains any
        /// search fragment, then one KOPRU_DB_TIP_B64 line for HastaKabulDB. Each payload has the
        /// form "FullName|Name:TypeName,..." and covers public, non-indexed instance properties.
        /// </summary>
        private static void TipSozlesmesiniYaz(Assembly kutuphane)
        {
            string[] arananlar = new string[] { "AileHekimligiBirimi", "Baglanti", "Parametre", "Personel", "Hekim", "Kisi", "HastaKabul" };
            // The match is a case-insensitive substring test, so a type such as "HekimTable"
            // matches "Hekim". Types are emitted in FullName order.
            foreach (Type tip in kutuphane.GetTypes().Where(delegate(Type t) { return arananlar.Any(delegate(string a) { return t.Name.IndexOf(a, StringComparison.OrdinalIgnoreCase) >= 0; }); }).OrderBy(delegate(Type t) { return t.FullName; }))
            {
                // Indexers are skipped because a name alone cannot describe them. Sorting by
                // property name gives the same line order on every run against the same library.
                string alanlar = string.Join(",", tip.GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(delegate(PropertyInfo p) { return p.GetIndexParameters().Length == 0; }).OrderBy(delegate(PropertyInfo p) { return p.Name; }).Select(delegate(PropertyInfo p) { return p.Name + ":" + p.PropertyType.Name; }).ToArray());
                Console.WriteLine("KOPRU_TIP_B64=" + Base64(tip.FullName + "|" + alanlar));
            }
            Type dbTipi = TipiBul(kutuphane, "HastaKabulLibrary.HastaKabulDB");
            // Unlike the loop above, this sorts on the combined "Name:Type" string rather than on
            // the name alone.
            string dbAlanlar = string.Join(",", dbTipi.GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(delegate(PropertyInfo p) { return p.GetIndexParameters().Length == 0; }).Select(delegate(PropertyInfo p) { return p.Name + ":" + p.PropertyType.Name; }).OrderBy(delegate(string x) { return x; }).ToArray());
            Console.WriteLine("KOPRU_DB_TIP_B64=" + Base64(dbTipi.FullName + "|" + dbAlanlar));
        }

        /// <summary>
        /// Returns the app-* directory under the LocalApplicationData root that has the highest
        /// parsed version. It throws DirectoryNotFoundException if the root or every candidate is
        /// missing.
        /// </summary>
        private static string SonUygulamaDizininiBul()
        {
            string yerelUygulamaVerisi = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string kok = Path.Combine(yerelUygulamaVerisi, "SBAhbsHastaKabulSistemi");
            if (!Directory.Exists(kok)) throw new DirectoryNotFoundException("Eski uygulama dizini bulunamadı: " + kok);
            string[] adaylar = Directory.GetDirectories(kok, "app-*");
            if (adaylar.Length == 0) throw new DirectoryNotFoundException("Eski uygulamanın app-* sürüm dizini bulunamadı.");
            // Version compares numerically, so app-1.10.0 beats app-1.9.3, which a string sort
            // would not do. Ties, including several unparsable names that all become 0.0, go to
            // the most recently written directory.
            return adaylar.OrderByDescending(SurumAnahtari).ThenByDescending(Directory.GetLastWriteTimeUtc).First();
        }

        private static Version SurumAnahtari(string dizin)
        {
            string ad = Path.GetFileName(dizin);
            Version sonuc;
            // The search pattern guarantees the "app-" prefix, so Substring is safe. For example,
            // "app-2.3.1" gives 2.3.1 and "app-beta" falls back to 0.0, which ranks lowest.
            return Version.TryParse(ad.Substring("app-".Length), out sonuc) ? sonuc : new Version(0, 0);
        }

        /// <summary>
        /// Checks that the library file exists, loads it, and prints its directory, version and
        /// SHA-256. It then confirms the startup methods, the kiosk parameterless constructor, the
        /// static HekimHastaKabulSiraVer(string) and the six result properties. None of the checked
        /// members are invoked. Any gap throws a Missing*Exception naming the member.
        /// </summary>
        private static Assembly DllSozlesmesiniDogrula(string dizin)
        {
            if (!Directory.Exists(dizin)) throw new DirectoryNotFoundException("Uygulama dizini bulunamadı: " + dizin);
            string kutuphane = Path.Combine(dizin, KutuphaneAdi);
            if (!File.Exists(kutuphane)) throw new FileNotFoundException("Eski HastaKabul kütüphanesi bulunamadı.", kutuphane);
            // The handler is attached before LoadFrom so that dependency lookups triggered by
            // later type inspection can go through BagimliligiCoz.
            AppDomain.CurrentDomain.AssemblyResolve += BagimliligiCoz;
            Assembly asm = Assembly.LoadFrom(kutuphane);
            Console.WriteLine("[OK] Eski uygulama dizini: " + dizin);
            Console.WriteLine("[OK] DLL sürümü: " + asm.GetName().Version);
            Console.WriteLine("[OK] DLL SHA-256: " + Sha256(kutuphane));
            Type asmTipi = TipiBul(asm, AsmTipAdi);
            Type kioskTipi = TipiBul(asm, KioskTipAdi);
            Type sonucTipi = TipiBul(asm, SonucTipAdi);
            MetoduDogrula(asmTipi, "DatabaseConnect", typeof(bool), true, Type.EmptyTypes);
            MetoduDogrula(asmTipi, "ASMBirimKontrol", typeof(void), true, Type.EmptyTypes);
            MetoduDogrula(asmTipi, "SabitleriYukle", typeof(void), true, Type.EmptyTypes);
            MetoduDogrula(asmTipi, "BirimParametreKontrol", typeof(void), false, Type.EmptyTypes);
            ConstructorInfo kioskCtor = kioskTipi.GetConstructor(Type.EmptyTypes);
            if (kioskCtor == null) throw new MissingMethodException(KioskTipAdi, ".ctor()");
            MethodInfo siraVer = kioskTipi.GetMethod("HekimHastaKabulSiraVer", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
            // The return type must equal sonucTipi exactly, so a method returning a base or
            // derived type fails this check.
            if (siraVer == null || siraVer.ReturnType != sonucTipi) throw new MissingMethodException(KioskTipAdi, "HekimHastaKabulSiraVer(string)");
            foreach (string ad in new[] { "KayitYapildimi", "HastaSiraBilgisi", "SiraAldigiBirimBilgisi", "BilgiMesaji", "SoruMesaji", "SoruBekleniyor" })
                if (sonucTipi.GetProperty(ad, BindingFlags.Instance | BindingFlags.Public) == null) throw new MissingMemberException(SonucTipAdi, ad);
            Console.WriteLine("[OK] Başlangıç sözleşmesi ve private/static erişim biçimleri doğrulandı.");
            Console.WriteLine("     Başlangıç metotları çağrılmadı.");
            Console.WriteLine("[OK] Muayene sıra sözleşmesi doğrulandı: static HekimHastaKabulSiraVer(string).");
            Console.WriteLine("[OK] Sonuç sözleşmesinin 6 zorunlu alanı doğrulandı.");
            return asm;
        }

        /// <summary>
        /// Invokes SiraVerV2(gelenHasta, kiosk_arayuzu). It prints KOPRU_SIRAVER_KAYIT as 1 or 0,
        /// and the info message whenever a result exists. It returns the result only when
        /// KayitYapildimi is true, otherwise null. birim is not passed to the call. It only guards
        /// against opening a row before the unit has been resolved.
        /// </summary>
        private static object SiraSatiriniAc(Assembly kutuphane, object gelenHasta, object birim)
        {
            if (birim == null) throw new InvalidOperationException("Birim çözülmeden kabul satırı açılamaz.");
            Type genel = TipiBul(kutuphane, "HastaKabulLibrary.Models.ASM+GenelIslemler");
            Type arayuz = TipiBul(kutuphane, "HastaKabulLibrary.Models.ASM+ArayuzTipi");
            // The overload is chosen by gelenHasta's runtime type plus the ArayuzTipi enum, so a
            // null gelenHasta fails here with NullReferenceException.
            MethodInfo method = genel.GetMethod("SiraVerV2", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { gelenHasta.GetType(), arayuz }, null);
            if (method == null) throw new MissingMethodException(genel.FullName, "SiraVerV2");
            object kiosk = Enum.Parse(arayuz, "kiosk_arayuzu");
            // The flag is set before Invoke, so it is already true even if the library call throws
            // partway through.
            gercekSiraCagrisiBasladi = true;
            // Exceptions thrown inside SiraVerV2 arrive wrapped in TargetInvocationException.
            object sonuc = method.Invoke(null, new[] { gelenHasta, kiosk });
            // Convert.ToBoolean treats a null KayitYapildimi as false, so such a result counts as
            // not recorded.
            bool kayit = sonuc != null && Convert.ToBoolean(OzellikDegeri(sonuc, "KayitYapildimi"));
            Console.WriteLine("KOPRU_SIRAVER_KAYIT=" + (kayit ? "1" : "0"));
            if (sonuc != null)
            {
                Console.WriteLine("KOPRU_SIRAVER_MESAJ_B64=" + Base64(OzellikMetni(sonuc, "BilgiMesaji")));
            }
            return kayit ? sonuc : null;
        }

        /// <summary>
        /// Resolves the unit in this order: an existing SiraAlacagiBirim, then
        /// KesinKayitBirimBilgisi, then the only guest candidate, then the library's guest
        /// protocol. Every choice except the first is written back to gelenHasta. For example, with
        /// no current value, no fixed unit and two candidates, the protocol decides. A null
        /// protocol result throws.
        /// </summary>
        private static object SiraAlacagiBirimiCoz(Assembly kutuphane, object gelenHasta)
        {
            object mevcut = OzellikDegeri(gelenHasta, "SiraAlacagiBirim");
            if (mevcut != null) return mevcut;
            PropertyInfo hedef = gelenHasta.GetType().GetProperty("SiraAlacagiBirim");
            // Writability is checked only after an existing value is ruled out, so a read-only
            // property that already holds a unit still succeeds.
            if (hedef == null || !hedef.CanWrite) throw new MissingMemberException(gelenHasta.GetType().FullName, "SiraAlacagiBirim");

            object kesin = OzellikDegeri(gelenHasta, "KesinKayitBirimBilgisi");
            if (kesin != null)
            {
                hedef.SetValue(gelenHasta, kesin, null);
                Console.WriteLine("[OK] Kesin kayıtlı hekim/birim muayene sırası hedefi olarak seçildi.");
                return kesin;
            }

            List<object> adaylar = MisafirAdaylari(gelenHasta);
            if (adaylar.Count == 0) throw new InvalidOperationException("DLL sıra alınacak hekimi/birimi belirleyemedi.");
            // A single candidate is taken directly without consulting the protocol.
            object secilen = adaylar.Count == 1 ? adaylar[0] : MisafirProtokolIleSec(kutuphane, gelenHasta, adaylar);
            if (secilen == null) throw new InvalidOperationException("Misafir birim adayı var (" + adaylar.Count + ") ancak atama protokolü seçim yapamadı.");
            hedef.SetValue(gelenHasta, secilen, null);
            Console.WriteLine("[OK] Misafir hasta için hekim/birim, DLL'in atama protokolüyle seçildi.");
            return secilen;
        }

        /// <summary>
        /// Diagnostics only, so failures are printed instead of thrown. A per-unit time-check error
        /// is reported and the loop continues, while any other failure ends the listing with one
        /// KOPRU_BIRIM_TANILAMA_HATA_B64 line.
        /// </summary>
        private static void BirimleriTanila(Assembly kutuphane, Type asmTipi)
        {
            try
            {
                object birimDao = BirimDaoGetir(asmTipi);
                MethodInfo liste = birimDao.GetType().GetMethod("GetAileHekimligiBirimiList", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (liste == null) return;
                Type genel = TipiBul(kutuphane, "HastaKabulLibrary.Models.ASM+GenelIslemler");
                // The method is matched by name and parameter count only. If it is absent, names
                // and GorevdeDegil are still printed without time data.
                MethodInfo aralik = genel.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic).FirstOrDefault(delegate(MethodInfo m) { return m.Name == "BiriminCalismaSaatleriUygunMuV2" && m.GetParameters().Length == 2; });
                int i = 0;
                foreach (object birim in (IEnumerable)liste.Invoke(birimDao, null))
                {
                    bool durum = Convert.ToBoolean(OzellikDegeri(birim, "Durum"));
                    bool silindi = Convert.ToBoolean(OzellikDegeri(birim, "Silindi"));
                    // A null Durum converts to false, so such a unit is skipped just like a
                    // deleted one.
                    if (!durum || silindi) continue;
                    // i advances only for printed units, so indices stay contiguous and the final
                    // count equals the number of active units.
                    string on = "KOPRU_BIRIM_" + i; i++;
                    Console.WriteLine(on + "_AD_B64=" + Base64(BirimAdi(birim)));
                    Console.WriteLine(on + "_GOREVDE_DEGIL=" + OzellikMetni(birim, "GorevdeDegil"));
                    if (aralik == null) continue;
                    try
                    {
                        // DateTime.Now is read separately for each unit and again for KOPRU_SIMDI,
                        // so the printed instants can differ slightly.
                        object sonuc = aralik.Invoke(null, new object[] { birim, DateTime.Now });
                        if (sonuc == null) { Console.WriteLine(on + "_SAAT_SONUC=yok"); continue; }
                        Console.WriteLine(on + "_SAAT_SONUC=" + Convert.ToString(OzellikDegeri(sonuc, "HastaninGeldigiSaat")));
                        Console.WriteLine(on + "_SAAT_ARALIGI_B64=" + Base64(NesneOzeti(sonuc)));
                    }
                    catch (Exception ex) { Console.WriteLine(on + "_SAAT_HATA_B64=" + Base64(HataMesaji(ex))); }
                }
                Console.WriteLine("KOPRU_AKTIF_BIRIM_SAYISI=" + i);
                Console.WriteLine("KOPRU_SIMDI=" + DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
            }
            catch (Exception ex) { Console.WriteLine("KOPRU_BIRIM_TANILAMA_HATA_B64=" + Base64(HataMesaji(ex))); }
        }

        /// <summary>
        /// Builds "Name=value; Name=value" from public non-indexed properties using the invariant
        /// culture. A throwing getter becomes "&lt;okunamadi&gt;" so the other properties are still
        /// reported. A null object gives an empty string.
        /// </summary>
        private static string NesneOzeti(object nesne)
        {
            if (nesne == null) return string.Empty;
            List<string> parcalar = new List<string>();
            foreach (PropertyInfo p in nesne.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (p.GetIndexParameters().Length > 0) continue;
                try { parcalar.Add(p.Name + "=" + Convert.ToString(p.GetValue(nesne, null), CultureInfo.InvariantCulture)); }
                catch (Exception) { parcalar.Add(p.Name + "=<okunamadi>"); }
            }
            return string.Join("; ", parcalar.ToArray());
        }

        /// <summary>
        /// Returns the non-null entries of MisafirSiraAlacagiBirimler. A missing or non-enumerable
        /// value yields an empty list.
        /// </summary>
        private static List<object> MisafirAdaylari(object gelenHasta)
        {
            List<object> aday = new List<object>();
            IEnumerable birimler = OzellikDegeri(gelenHasta, "MisafirSiraAlacagiBirimler") as IEnumerable;
            if (birimler != null) foreach (object birim in birimler) if (birim != null) aday.Add(birim);
            return aday;
        }

        /// <summary>
        /// Finds the first static three-parameter MisafirHastaProtokolKontroluV2 across all library
        /// types and builds its arguments from the declared parameter types. The arguments are the
        /// protocol enum, a new collection of the second parameter's type filled through Add, and
        /// the patient. The collection type needs a parameterless constructor and a single Add
        /// method, because an overloaded Add makes GetMethod throw AmbiguousMatchException.
        /// </summary>
        private static object MisafirProtokolIleSec(Assembly kutuphane, object gelenHasta, List<object> adaylar)
        {
            MethodInfo method = kutuphane.GetTypes().SelectMany(delegate(Type t) { return t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static); }).FirstOrDefault(delegate(MethodInfo m) { return m.Name == "MisafirHastaProtokolKontroluV2" && m.GetParameters().Length == 3; });
            if (method == null) throw new MissingMethodException("HastaKabulLibrary", "MisafirHastaProtokolKontroluV2");
            ParameterInfo[] p = method.GetParameters();
            int deger = Convert.ToInt32(OzellikDegeri(gelenHasta, "MisafirYonlendirmeProtokolu") ?? 0);
            // Enum.ToObject does not validate, so a stored value of 7 becomes enum value 7 even if
            // no member is named for it. A missing protocol falls back to 0.
            object protokol = Enum.ToObject(p[0].ParameterType, deger);
            object liste = Activator.CreateInstance(p[1].ParameterType);
            MethodInfo ekle = p[1].ParameterType.GetMethod("Add");
            foreach (object birim in adaylar) ekle.Invoke(liste, new[] { birim });
            return method.Invoke(null, new[] { protokol, liste, gelenHasta });
        }

        private static string BirimAdi(object birim)
        {
            return birim == null ? string.Empty : OzellikMetni(birim, "BirimAdi");
        }

        /// <summary>
        /// Looks up the doctor name for a unit. It creates a fresh HastaKabulDB and takes the first
        /// active doctor row with the unit's ID, compared as text. It then finds that doctor's
        /// personnel row and joins the resolved first name and surname. The database object is
        /// disposed in finally when it is IDisposable.
        /// </summary>
        private static string BirimHekimAdi(Type asmTipi, object birim)
        {
            if (birim == null) return string.Empty;
            Type dbTipi = TipiBul(asmTipi.Assembly, "HastaKabulLibrary.HastaKabulDB");
            object db = Activator.CreateInstance(dbTipi);
            try
            {
                string birimId = OzellikMetni(birim, "AileHekimligiBirimiID");
                object hekim = IlkEslesenAktif(TabloListesi(db, "HekimTable"), "AileHekimligiBirimiID", birimId);
                object personel = hekim == null ? null : IlkEslesenAktif(TabloListesi(db, "PersonelTable"), "PersonelID", OzellikMetni(hekim, "PersonelID"));
                string ad = CozulmusMetin(asmTipi.Assembly, personel, "Adi");
                string soyad = CozulmusMetin(asmTipi.Assembly, personel, "Soyadi");
                return (ad + " " + soyad).Trim();
            }
            finally { IDisposable disposable = db as IDisposable; if (disposable != null) disposable.Dispose(); }
        }

        /// <summary>
        /// The working directory is changed process-wide to uygulamaDizini first, so relative paths
        /// resolve against the app directory. The local connection is prepared before the ASM type
        /// is constructed, and the token step comes last.
        /// </summary>
        private static void BaslangiciDogrula(Assembly kutuphane)
        {
            Environment.CurrentDirectory = uygulamaDizini;
            Type asmTipi = TipiBul(kutuphane, AsmTipAdi);
            YerelDllBaglantisiniHazirla(kutuphane, asmTipi);
            Activator.CreateInstance(asmTipi);
            // A fixed three-second pause between construction and the token check. Nothing is
            // polled.
            Thread.Sleep(TimeSpan.FromSeconds(3));
            KpsTokeniniHazirla(kutuphane, asmTipi);
            Console.WriteLine("[OK] Eski ASM başlangıcı, yerel SQL ve KPS/STS hazırlığı tamamlandı.");
        }

        /// <summary>
        /// Stops early if a usable token already exists. Otherwise it runs
        /// KpsTokenVeParametreKontrol, then, if still none, awaits KpsTokenAlAsync synchronously
        /// and requires a true result. A final recheck throws if no token is present even then.
        /// </summary>
        private static void KpsTokeniniHazirla(Assembly kutuphane, Type asmTipi)
        {
            if (KpsTokeniVarMi(asmTipi))
            {
                Console.WriteLine("[OK] Ana AHBS servisinin aktardığı geçerli KPS/STS oturumu bulundu.");
                return;
            }
            Type mernis = TipiBul(kutuphane, "HastaKabulLibrary.Models.ASM+MernisIslemleri");
            MethodInfo kontrol = mernis.GetMethod("KpsTokenVeParametreKontrol", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
            if (kontrol == null) throw new MissingMethodException(mernis.FullName, "KpsTokenVeParametreKontrol()");
            kontrol.Invoke(null, null);
            if (!KpsTokeniVarMi(asmTipi))
            {
                MethodInfo yenile = mernis.GetMethod("KpsTokenAlAsync", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                if (yenile == null) throw new MissingMethodException(mernis.FullName, "KpsTokenAlAsync()");
                object gorev = yenile.Invoke(null, null);
                if (gorev == null) throw new InvalidOperationException("DLL KPS token görevi oluşturmadı.");
                // The task is blocked on through GetAwaiter().GetResult(). A task fault surfaces
                // as TargetInvocationException, and a non-generic task yields null, which the bool
                // check below rejects.
                object awaiter = gorev.GetType().GetMethod("GetAwaiter").Invoke(gorev, null);
                object sonuc = awaiter.GetType().GetMethod("GetResult").Invoke(awaiter, null);
                if (!(sonuc is bool) || !((bool)sonuc)) throw new InvalidOperationException("DLL KPS/STS token yenilemesi başarısız oldu.");
            }
            if (!KpsTokeniVarMi(asmTipi)) throw new InvalidOperationException("DLL geçerli bir KPS/STS token hazırlayamadı.");
            Console.WriteLine("[OK] DLL KPS/STS oturumu hazırlandı.");
        }

        /// <summary>
        /// Returns true as soon as any unit has StsTokenEndOfDate more than two minutes ahead and a
        /// non-blank StsToken. For example, at 10:00 an expiry of 10:01 is skipped and 10:05 is
        /// accepted.
        /// </summary>
        private static bool KpsTokeniVarMi(Type asmTipi)
        {
            object birimDao = BirimDaoGetir(asmTipi);
            MethodInfo liste = birimDao.GetType().GetMethod("GetAileHekimligiBirimiList", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            if (liste == null) throw new MissingMethodException(birimDao.GetType().FullName, "GetAileHekimligiBirimiList()");
            foreach (object birim in (IEnumerable)liste.Invoke(birimDao, null))
            {
                object eof = OzellikDegeri(birim, "StsTokenEndOfDate");
                if (eof == null || Convert.ToDateTime(eof) <= DateTime.Now.AddMinutes(2)) continue;
                // A getter failure that surfaces as TargetInvocationException skips only that
                // unit.
                try { string token = OzellikMetni(birim, "StsToken"); if (!string.IsNullOrWhiteSpace(token)) return true; }
                catch (TargetInvocationException) {}
            }
            return false;
        }

        /// <summary>
        /// Asks the Kisi DAO reached through the hasta-kabul DAO whether tc exists, and converts
        /// the answer to bool.
        /// </summary>
        private static bool YerelHastaVarMi(Type asmTipi, string tc)
        {
            object hastaKabulDao = HastaKabulDaoGetir(asmTipi);
            object kisi = OzellikDegeri(hastaKabulDao, "Kisi");
            if (kisi == null) throw new InvalidOperationException("DLL kişi DAO'sunu hazırlayamadı.");
            MethodInfo kontrol = kisi.GetType().GetMethod("KisiKontrol", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string) }, null);
            if (kontrol == null) throw new MissingMethodException(kisi.GetType().FullName, "KisiKontrol(string)");
            return Convert.ToBoolean(kontrol.Invoke(kisi, new object[] { tc }));
        }

        /// <summary>
        /// Loads the person record by KisiID. It prefers the CozulmusMetin form of TcKimlikNo,
        /// falls back to the raw property when that is blank, and returns it trimmed, or empty when
        /// null.
        /// </summary>
        private static string KisiTcGetir(Type asmTipi, int kisiId)
        {
            object hastaKabulDao = HastaKabulDaoGetir(asmTipi);
            object kisi = OzellikDegeri(hastaKabulDao, "Kisi");
            if (kisi == null) throw new InvalidOperationException("DLL kişi DAO'sunu hazırlayamadı.");
            MethodInfo method = MetotBul(kisi.GetType(), "GetKisi", new[] { typeof(int) });
            if (method == null) throw new MissingMethodException(kisi.GetType().FullName, "GetKisi(int)");
            object kayit = method.Invoke(kisi, new object[] { kisiId });
            if (kayit == null) throw new InvalidOperationException("KisiID yerel sistemde bulunamadı.");
            string tc = CozulmusMetin(asmTipi.Assembly, kayit, "TcKimlikNo");
            if (string.IsNullOrWhiteSpace(tc)) tc = OzellikMetni(kayit, "TcKimlikNo");
            return (tc ?? string.Empty).Trim();
        }

        /// <summary>
        /// Delegates to the library's static AES128_Encrypt(string). A null result becomes an empty
        /// string.
        /// </summary>
        private static string DllTcSifrele(Assembly kutuphane, string tc)
        {
            Type crypto = TipiBul(kutuphane, "HastaKabulLibrary.Models.TntCryptoUtils");
            MethodInfo encrypt = crypto.GetMethod("AES128_Encrypt", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
            if (encrypt == null) throw new MissingMethodException(crypto.FullName, "AES128_Encrypt(string)");
            object enc = encrypt.Invoke(null, new object[] { tc });
            return enc == null ? string.Empty : Convert.ToString(enc);
        }

        /// <summary>
        /// Finds an actively registered KSFID for tc and prints it next to the current KisiID. It
        /// returns quietly at any missing step. Only when the fixed unit ID is positive does it
        /// overwrite the registration flags, Kisi and KisiID. Setting KesinKayitBirimBilgisi here
        /// makes SiraAlacagiBirimiCoz pick that unit, but only when SiraAlacagiBirim is still null.
        /// </summary>
        private static void KesinKaydiGelenHastayaUygula(Type asmTipi, object gelenHasta, string tc)
        {
            int kisiId = KesinKayitliKsfId(asmTipi, tc);
            Console.WriteLine("KOPRU_GETKISI_ID=" + OzellikMetni(gelenHasta, "KisiID"));
            Console.WriteLine("KOPRU_OVERLAY_KSFID=" + kisiId.ToString(CultureInfo.InvariantCulture));
            if (kisiId <= 0) return;
            object hastaKabulDao = HastaKabulDaoGetir(asmTipi);
            object kisi = OzellikDegeri(hastaKabulDao, "Kisi");
            if (kisi == null) return;
            MethodInfo getKisi = MetotBul(kisi.GetType(), "GetKisi", new[] { typeof(int) });
            if (getKisi == null) return;
            object kesinKayit = getKisi.Invoke(kisi, new object[] { kisiId });
            if (kesinKayit == null) return;
            MethodInfo getKesinBirimId = MetotBul(kisi.GetType(), "GetHastaKesinKayitBirimID", new[] { typeof(int) });
            int kesinBirimId = 0;
            if (getKesinBirimId != null)
            {
                object deger = getKesinBirimId.Invoke(kisi, new object[] { kisiId });
                if (deger != null) kesinBirimId = Convert.ToInt32(deger);
            }
            Console.WriteLine("KOPRU_GETKISI_KESIN_BIRIM_ID=" + kesinBirimId.ToString(CultureInfo.InvariantCulture));
            if (kesinBirimId <= 0) return;
            MethodInfo getKesinBirim = MetotBul(kisi.GetType(), "GetHastaKesinKayitBirim", new[] { typeof(int) });
            object kesinBirim = getKesinBirim == null ? null : getKesinBirim.Invoke(kisi, new object[] { kisiId });
            // All writes happen after every check. KesinKayitlimi is set even when the fixed unit
            // object is null, and OzellikYaz ignores properties that are absent or read-only.
            OzellikYaz(gelenHasta, "KesinKayitlimi", true);
            OzellikYaz(gelenHasta, "KurumDisiMisafir", false);
            OzellikYaz(gelenHasta, "KurumIciMisafir", false);
            if (kesinBirim != null) OzellikYaz(gelenHasta, "KesinKayitBirimBilgisi", kesinBirim);
            OzellikYaz(gelenHasta, "Kisi", kesinKayit);
            OzellikYaz(gelenHasta, "KisiID", kisiId);
            Console.WriteLine("KOPRU_KESIN_KAYIT_UYGULANDI=1");
        }

        /// <summary>
        /// Returns the lowest KSFID whose TCKIMLIKNO equals the encrypted tc and that has a
        /// HASTA_BIRIM row with KSFDURUM = 1 and DURUM = 1. A match therefore depends on Sifrele
        /// producing the same stored form. Encryption failure, a blank cipher, no connection or no
        /// row all give 0.
        /// </summary>
        private static int KesinKayitliKsfId(Type asmTipi, string tc)
        {
            string enc;
            try { enc = YerelKriptoSaglayici.Sifrele(tc); } catch { return 0; }
            if (string.IsNullOrWhiteSpace(enc)) return 0;
            Type dbTipi = TipiBul(asmTipi.Assembly, "HastaKabulLibrary.HastaKabulDB");
            object db = Activator.CreateInstance(dbTipi);
            try
            {
                object veritabani = OzellikDegeri(db, "Database");
                SqlConnection con = veritabani == null ? null : OzellikDegeri(veritabani, "Connection") as SqlConnection;
                if (con == null) return 0;
                // The connection belongs to the library's database object. It is opened only when
                // not already open and is released through that object's Dispose.
                if (con.State != ConnectionState.Open) con.Open();
                using (SqlCommand cmd = con.CreateCommand())
                {
                    cmd.CommandText = @"
SELECT TOP 1 k.KSFID
FROM dbo.KSF k
INNER JOIN dbo.HASTA_BIRIM hb ON hb.KSFID = k.KSFID AND hb.KSFDURUM = 1 AND hb.DURUM = 1
WHERE k.TCKIMLIKNO = @enc
ORDER BY k.KSFID";
                    cmd.Parameters.AddWithValue("@enc", enc);
                    object deger = cmd.ExecuteScalar();
                    // For matches 15 and 42, TOP 1 with ORDER BY returns 15. NULL or DBNull
                    // becomes 0.
                    return deger == null || deger is DBNull ? 0 : Convert.ToInt32(deger);
                }
            }
            finally { IDisposable disposable = db as IDisposable; if (disposable != null) disposable.Dispose(); }
        }

        /// <summary>
        /// Sets a public instance property. It does nothing for a null object or a missing or
        /// read-only property. A value of the wrong type still throws ArgumentException from
        /// SetValue.
        /// </summary>
        private static void OzellikYaz(object nesne, string ad, object deger)
        {
            if (nesne == null) return;
            PropertyInfo p = nesne.GetType().GetProperty(ad, BindingFlags.Public | BindingFlags.Instance);
            if (p == null || !p.CanWrite) return;
            p.SetValue(nesne, deger, null);
        }
    }
}
