/*
 * Collects statistics and metadata from a SQL Server database reached through a host application's
 * assembly, and prints each result to standard output as one prefixed line carrying Base64 text of
 * a JSON document. The two documentation routines share one setup order: find the application
 * directory, pass it to DllSozlesmesiniDogrula, make it the working directory, and prepare the
 * native binding. They then open the connection, set a lock timeout and low deadlock priority, and
 * append named sections of column names and rows. The lab routine also inspects assembly metadata
 * by reflection. The stdin routine runs a single request and also reports the elapsed time.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;

namespace EskiSistemKoprusu {
    internal static partial class Program {
        /// <summary>
        /// Builds the coverage report. Each section is one aggregate query, and sections appear in
        /// the JSON in call order. A failing query is not caught, so it ends the method before
        /// anything is printed.
        /// </summary>
        private static int KlinikKapsamDok() {
            // uygulamaDizini is a shared static field. The lab routine also reads it later for its
            // DLL file scan.
            uygulamaDizini = SonUygulamaDizininiBul();
            Assembly asm = DllSozlesmesiniDogrula(uygulamaDizini);
            // Environment.CurrentDirectory is process-wide, so this change persists after the
            // method returns.
            Environment.CurrentDirectory = uygulamaDizini;
            YerelDllBaglantisiniHazirla(asm, TipiBul(asm, AsmTipAdi));
            var bolumler = new List<object>();
            // The lambda captures bolumler, so every call adds one section, in call order, while
            // the connection is open.
            Action<SqlConnection, string, string[], string> ekle = (bag, ad, kolonlar, sql) => bolumler.Add(AnaDegerler(bag, ad, kolonlar, sql));
            using (SqlConnection bag = AnaAhbsBaglantisiAc(asm)) {
                using (SqlCommand zamanAyari = bag.CreateCommand()) {
                    // These SET options last for the session. A statement that waits more than
                    // 3000 ms on a lock fails instead of blocking, and this session is the
                    // preferred victim in a deadlock. Every later query on bag runs under both.
                    zamanAyari.CommandText = "SET LOCK_TIMEOUT 3000; SET DEADLOCK_PRIORITY LOW";
                    zamanAyari.ExecuteNonQuery();
                }
                // COUNT_BIG(column) counts only non-null values. A row with YAPILMATARIHI set and
                // PLANLANANTARIH null counts in plansizYapilma. A row with no YAPILMATARIHI and a
                // plan for yesterday counts in yapilmamisPlaniGecmis, but a plan for today does
                // not, because the comparison uses today's date without its time.
                ekle(bag, "hyp", new[] { "takipTipi", "hastalikTuru", "toplam", "planDolu", "yapilmaDolu", "kayitDolu", "plan1900VeOncesi", "yapilma1900VeOncesi", "yapilmaGelecekte", "plansizYapilma", "yapilmamisPlaniGecmis", "yapilmaKayitAyni" },
                    "SELECT TAKIPTIPI,HASTALIKTURU,COUNT_BIG(*),COUNT_BIG(PLANLANANTARIH),COUNT_BIG(YAPILMATARIHI),COUNT_BIG(KAYITTARIHI),SUM(CAST(CASE WHEN PLANLANANTARIH<='19000101' THEN 1 ELSE 0 END AS bigint)),SUM(CAST(CASE WHEN YAPILMATARIHI<='19000101' THEN 1 ELSE 0 END AS bigint)),SUM(CAST(CASE WHEN YAPILMATARIHI>GETDATE() THEN 1 ELSE 0 END AS bigint)),SUM(CAST(CASE WHEN YAPILMATARIHI IS NOT NULL AND PLANLANANTARIH IS NULL THEN 1 ELSE 0 END AS bigint)),SUM(CAST(CASE WHEN YAPILMATARIHI IS NULL AND PLANLANANTARIH<CAST(GETDATE() AS date) THEN 1 ELSE 0 END AS bigint)),SUM(CAST(CASE WHEN YAPILMATARIHI=KAYITTARIHI THEN 1 ELSE 0 END AS bigint)) FROM dbo.H_HYP_IZLEM GROUP BY TAKIPTIPI,HASTALIKTURU ORDER BY TAKIPTIPI,HASTALIKTURU");
                // ISLEMTURU is reduced to two groups. A NULL ISLEMTURU fails the equality test and
                // lands in 'diger'.
                ekle(bag, "isPlani", new[] { "islemGrubu", "durum", "toplam", "tarihDolu", "sonTarihDolu", "sonTarihBaslangictanOnce" }, "SELECT CASE WHEN ISLEMTURU='HYP' THEN 'HYP' ELSE 'diger' END,DURUM,COUNT_BIG(*),COUNT_BIG(TARIH),COUNT_BIG(SONTARIH),SUM(CAST(CASE WHEN SONTARIH<TARIH THEN 1 ELSE 0 END AS bigint)) FROM dbo.H_IS_PLANI GROUP BY CASE WHEN ISLEMTURU='HYP' THEN 'HYP' ELSE 'diger' END,DURUM ORDER BY 1,2");
                // The obezite and bebekCocuk queries differ only in table name, so this one column
                // list must match the SELECT order of both.
                string[] olcuKolonlar = { "durum", "toplam", "izlemTarihiDolu", "izlem1900VeOncesi", "izlemGelecekte", "boyPozitif", "agirlikPozitif", "boy0ile3", "boy30ile250", "agirlik0ile1", "agirlik1ile400", "agirlik500ile200000" };
                // The range buckets do not cover every value. A BOY of 10 counts in boyPozitif but
                // in neither BOY bucket, and an AGIRLIK of 450 falls in no AGIRLIK bucket. BETWEEN
                // includes both ends.
                ekle(bag, "obezite", olcuKolonlar, "SELECT DURUM,COUNT_BIG(*),COUNT_BIG(IZLEMTARIHI),SUM(CAST(CASE WHEN IZLEMTARIHI<='19000101' THEN 1 ELSE 0 END AS bigint)),SUM(CAST(CASE WHEN IZLEMTARIHI>GETDATE() THEN 1 ELSE 0 END AS bigint)),SUM(CAST(CASE WHEN BOY>0 THEN 1 ELSE 0 END AS bigint)),SUM(CAST(CASE WHEN AGIRLIK>0 THEN 1 ELSE 0 END AS bigint)),SUM(CAST(CASE WHEN BOY>0 AND BOY<=3 THEN 1 ELSE 0 END AS bigint)),SUM(CAST(CASE WHEN BOY BETWEEN 30 AND 250 THEN 1 ELSE 0 END AS bigint)),SUM(CAST(CASE WHEN AGIRLIK>0 AND AGIRLIK<1 THEN 1 ELSE 0 END AS bigint)),SUM(CAST(CASE WHEN AGIRLIK BETWEEN 1 AND 400 THEN 1 ELSE 0 END AS bigint)),SUM(CAST(CASE WHEN AGIRLIK BETWEEN 500 AND 200000 THEN 1 ELSE 0 END AS bigint)) FROM dbo.H_OBEZITE_IZLEM GROUP BY DURUM ORDER BY DURUM");
                ekle(bag, "bebekCocuk", olcuKolonlar, "SELECT DURUM,COUNT_BIG(*),COUNT_BIG(IZLEMTARIHI),SUM(CAST(CASE WHEN IZLEMTARIHI<='19000101' THEN 1 ELSE 0 END AS bigint)),SUM(CAST(CASE WHEN IZLEMTARIHI>GETDATE() THEN 1 ELSE 0 END AS bigint)),SUM(CAST(CASE WHEN BOY>0 THEN 1 ELSE 0 END AS bigint)),SUM(CAST(CASE WHEN AGIRLIK>0 THEN 1 ELSE 0 END AS bigint)),SUM(CAST(CASE WHEN BOY>0 AND BOY<=3 THEN 1 ELSE 0 END AS bigint)),SUM(CAST(CASE WHEN BOY BETWEEN 30 AND 250 THEN 1 ELSE 0 END AS bigint)),SUM(CAST(CASE WHEN AGIRLIK>0 AND AGIRLIK<1 THEN 1 ELSE 0 END AS bigint)),SUM(CAST(CASE WHEN AGIRLIK BETWEEN 1 AND 400 THEN 1 ELSE 0 END AS bigint)),SUM(CAST(CASE WHEN AGIRLIK BETWEEN 500 AND 200000 THEN 1 ELSE 0 END AS bigint)) FROM dbo.H_BC_IZLEM GROUP BY DURUM ORDER BY DURUM");
                // Returns one row. The BOY lower bound of 0.3 admits metre-sized heights, so both
                // formulas can be tested. For BOY 170, AGIRLIK 70 and BKI 24.2: 70/1.7² ≈ 24.22
                // matches kgCmUyumlu within 1, while 70/170² ≈ 0.0024 fails kgMetreUyumlu.
                ekle(bag, "bkiBirimUyumu", new[] { "degerlendirilebilir", "kgCmUyumlu", "kgMetreUyumlu" }, "SELECT COUNT_BIG(*),SUM(CAST(CASE WHEN ABS(BKI-AGIRLIK/POWER(NULLIF(BOY/100.0,0),2))<=1 THEN 1 ELSE 0 END AS bigint)),SUM(CAST(CASE WHEN ABS(BKI-AGIRLIK/POWER(NULLIF(BOY,0),2))<=1 THEN 1 ELSE 0 END AS bigint)) FROM dbo.H_OBEZITE_IZLEM WHERE BOY BETWEEN 0.3 AND 250 AND AGIRLIK BETWEEN 1 AND 400 AND BKI BETWEEN 5 AND 150");
                // A SONUC that is NULL or only spaces counts as empty, because trimming leaves ''
                // and NULLIF turns that into NULL.
                ekle(bag, "laboratuvar", new[] { "sonucDurum", "toplam", "istemDolu", "sonucTarihiDolu", "sonucMetniDolu", "degerVarTarihYok", "tarihVarDegerYok", "sonuc1900VeOncesi", "sonucGelecekte", "sonucIstemdenOnce" }, "SELECT SONUCDURUM,COUNT_BIG(*),COUNT_BIG(ISTEKTARIHI),COUNT_BIG(SONUCTARIHI),COUNT_BIG(NULLIF(LTRIM(RTRIM(SONUC)),'')),SUM(CAST(CASE WHEN NULLIF(LTRIM(RTRIM(SONUC)),'') IS NOT NULL AND SONUCTARIHI IS NULL THEN 1 ELSE 0 END AS bigint)),SUM(CAST(CASE WHEN NULLIF(LTRIM(RTRIM(SONUC)),'') IS NULL AND SONUCTARIHI IS NOT NULL THEN 1 ELSE 0 END AS bigint)),SUM(CAST(CASE WHEN SONUCTARIHI<='19000101' THEN 1 ELSE 0 END AS bigint)),SUM(CAST(CASE WHEN SONUCTARIHI>GETDATE() THEN 1 ELSE 0 END AS bigint)),SUM(CAST(CASE WHEN SONUCTARIHI<ISTEKTARIHI THEN 1 ELSE 0 END AS bigint)) FROM dbo.H_TEST_SONUCLARI GROUP BY SONUCDURUM ORDER BY SONUCDURUM");
                ekle(bag, "sabitGruplari", new[] { "anaKod", "toplam" }, "SELECT ANAKOD,COUNT_BIG(*) FROM dbo.S_SABITLER GROUP BY ANAKOD ORDER BY ANAKOD");
                // TOP (1000) caps the rows. The Latin1_General_CI_AI collation makes the LIKE
                // ignore case and accents.
                ekle(bag, "klinikSozluk", new[] { "anaKod", "altKod", "aciklama", "durum" }, "SELECT TOP (1000) ANAKOD,ALTKOD,ACIKLAMA,DURUM FROM dbo.S_SABITLER WHERE ANAKOD IN ('cbhyptaramatipi','cbhastaliktipi','cbisplaniislemturu','cbventuresonucdurum','cbdurum','cbperiotbirimi') OR ANAKOD COLLATE Latin1_General_CI_AI LIKE 'cb%hyp%' ORDER BY ANAKOD,ALTKOD");
                // [_] matches a literal underscore. A bare _ in LIKE matches any single character.
                ekle(bag, "sozlukAdaylari", new[] { "sema", "tablo", "sutun", "tip" }, "SELECT s.name,t.name,c.name,ty.name FROM sys.tables t JOIN sys.schemas s ON s.schema_id=t.schema_id JOIN sys.columns c ON c.object_id=t.object_id JOIN sys.types ty ON ty.user_type_id=c.user_type_id WHERE t.name LIKE 'S[_]%' AND (t.name LIKE '%SABIT%' OR t.name LIKE '%ENUM%' OR t.name LIKE '%HYP%' OR t.name LIKE '%SKRS%' OR t.name LIKE '%KOD%' OR t.name LIKE '%BIRIM%' OR t.name LIKE '%KRONIK%') ORDER BY s.name,t.name,c.column_id");
            }
            var enumKayitlari = new List<object[]>();
            // Picks enum types whose full name contains any keyword, ignoring case, and stores
            // each member's numeric value as an invariant-culture Int64 string. Names that share a
            // value produce separate rows with the same code.
            foreach (Type tip in asm.GetTypes().Where(t => t.IsEnum && (new[] { "hyp", "hastalik", "takip", "sonuc", "durum", "olcu" }).Any(k => t.FullName.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0))) foreach (string ad in Enum.GetNames(tip)) enumKayitlari.Add(new object[] { tip.FullName, ad, Convert.ToInt64(Enum.Parse(tip, ad), CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) });
            // This section is added after the connection is closed, so it always comes last.
            bolumler.Add(new { ad = "dllEnumlari", kolonlar = new[] { "tip", "ad", "kod" }, satirlar = enumKayitlari });
            // MaxJsonLength is raised because JavaScriptSerializer throws once output passes its
            // default limit. The anonymous object's property names become the JSON keys.
            string json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(new { versiyon = 1, bolumler });
            Console.WriteLine("KOPRU_KLINIK_KAPSAM_B64=" + Base64(json));
            return 0;
        }

        /// <summary>
        /// Builds the laboratory report: SQL sections first, then a reflection scan of the main
        /// assembly plus HastaKabul.dll and MELIS.dll, if they exist. Load and reflection failures
        /// go into atlanan instead of stopping the run. SQL failures are not caught.
        /// </summary>
        private static int KlinikLabDok() {
            uygulamaDizini = SonUygulamaDizininiBul();
            Assembly asm = DllSozlesmesiniDogrula(uygulamaDizini);
            Environment.CurrentDirectory = uygulamaDizini;
            YerelDllBaglantisiniHazirla(asm, TipiBul(asm, AsmTipAdi));
            var bolumler = new List<object>();
            using (SqlConnection bag = AnaAhbsBaglantisiAc(asm)) {
                using (SqlCommand zamanAyari = bag.CreateCommand()) {
                    zamanAyari.CommandText = "SET LOCK_TIMEOUT 3000; SET DEADLOCK_PRIORITY LOW";
                    zamanAyari.ExecuteNonQuery();
                }
                // Only rows with at least one problem reach the grouping. YEAR of a NULL
                // ISTEKTARIHI puts those rows in one NULL-year row, which ascending order lists
                // first.
                bolumler.Add(new { ad="tarihKalitesi", kolonlar=new[]{"istemYili","degerVarTarihYok","tarihVarDegerYok","tarihIstemdenOnce"}, satirlar=AnaSatirlar(bag,"SELECT YEAR(ISTEKTARIHI),SUM(CAST(CASE WHEN NULLIF(LTRIM(RTRIM(SONUC)),'') IS NOT NULL AND SONUCTARIHI IS NULL THEN 1 ELSE 0 END AS bigint)),SUM(CAST(CASE WHEN NULLIF(LTRIM(RTRIM(SONUC)),'') IS NULL AND SONUCTARIHI IS NOT NULL THEN 1 ELSE 0 END AS bigint)),SUM(CAST(CASE WHEN SONUCTARIHI<ISTEKTARIHI THEN 1 ELSE 0 END AS bigint)) FROM dbo.H_TEST_SONUCLARI WHERE SONUCTARIHI IS NULL OR NULLIF(LTRIM(RTRIM(SONUC)),'') IS NULL OR SONUCTARIHI<ISTEKTARIHI GROUP BY YEAR(ISTEKTARIHI) ORDER BY 1")});
                // Each group in g is one distinct non-empty key and result. MIN and MAX skip
                // NULLs, so a group whose dates are all missing has ilk NULL. Example: a group
                // with 2 undated rows and dated rows all on the same day adds 2 to
                // tekTarihAdayiVar. With dated rows on two different days, it adds 2 to
                // celiskiliTarihAdaylariVar. COALESCE gives 0 when there are no groups.
                bolumler.Add(new { ad="tarihsizEslesme", kolonlar=new[]{"anahtariTamTarihsiz","tarihliAyniSonucVar","tekTarihAdayiVar","celiskiliTarihAdaylariVar"}, satirlar=AnaSatirlar(bag,"WITH g AS (SELECT MIN(SONUCTARIHI) AS ilk,MAX(SONUCTARIHI) AS son,SUM(CAST(CASE WHEN SONUCTARIHI IS NULL THEN 1 ELSE 0 END AS bigint)) AS eksik FROM dbo.H_TEST_SONUCLARI WHERE NULLIF(LTRIM(RTRIM(TCKIMLIKNO)),'') IS NOT NULL AND NULLIF(LTRIM(RTRIM(ORNEKNO)),'') IS NOT NULL AND ORNEKNO<>'0' AND NULLIF(LTRIM(RTRIM(TESTKODU)),'') IS NOT NULL AND ISTEKTARIHI IS NOT NULL AND NULLIF(LTRIM(RTRIM(SONUC)),'') IS NOT NULL GROUP BY TCKIMLIKNO,ORNEKNO,TESTKODU,ISTEKTARIHI,LTRIM(RTRIM(SONUC)),BIRIM) SELECT COALESCE(SUM(eksik),0),COALESCE(SUM(CASE WHEN ilk IS NOT NULL THEN eksik ELSE 0 END),0),COALESCE(SUM(CASE WHEN ilk=son THEN eksik ELSE 0 END),0),COALESCE(SUM(CASE WHEN ilk<>son THEN eksik ELSE 0 END),0) FROM g")});
                // UNION ALL gives one row per source, labelled by the literal in its first column.
                // For diger_tetkik, a result counts if its numeric or its text field is filled.
                bolumler.Add(new { ad="ekKaynaklar", kolonlar=new[]{"kaynak","toplam","numuneTarihiDolu","onaySonucTarihiDolu","sonucDolu"}, satirlar=AnaSatirlar(bag,"SELECT 'melis',COUNT_BIG(*),COUNT_BIG(NUMUNEALINMATARIHI),COUNT_BIG(TESTONAYTARIHI),COUNT_BIG(NULLIF(LTRIM(RTRIM(TESTSONUC)),'')) FROM dbo.H_MELIS_ISTEM_BILGILERI UNION ALL SELECT 'diger_tetkik',COUNT_BIG(*),COUNT_BIG(TETKIKORNEGININALINDIGIZAMAN),COUNT_BIG(TETKIKSONUCTARIHI),COALESCE(SUM(CAST(CASE WHEN TETKIKSONUCU IS NOT NULL OR NULLIF(LTRIM(RTRIM(TETKIKSONUCUSTR)),'') IS NOT NULL THEN 1 ELSE 0 END AS bigint)),0) FROM dbo.H_TETKIK_SONUCLARI")});
                // The detail table is grouped by USTID first, so the LEFT JOIN matches at most one
                // row per result. COUNT_BIG(*) therefore stays the number of empty results.
                // Results with no detail contribute NULL, which SUM skips.
                bolumler.Add(new { ad="bosSonucDetaylari", kolonlar=new[]{"bosSonuc","ustIdEslesenDetayVar","detayDegeriVar","detayDosyasiVar"}, satirlar=AnaSatirlar(bag,"SELECT COUNT_BIG(*),COALESCE(SUM(CAST(CASE WHEN d.USTID IS NOT NULL THEN 1 ELSE 0 END AS bigint)),0),COALESCE(SUM(CAST(d.degerVar AS bigint)),0),COALESCE(SUM(CAST(d.dosyaVar AS bigint)),0) FROM dbo.H_TEST_SONUCLARI h LEFT JOIN (SELECT USTID,MAX(CASE WHEN NULLIF(LTRIM(RTRIM(DEGER)),'') IS NOT NULL THEN 1 ELSE 0 END) degerVar,MAX(CASE WHEN NULLIF(LTRIM(RTRIM(DOSYA)),'') IS NOT NULL THEN 1 ELSE 0 END) dosyaVar FROM dbo.H_TEST_SONUCLARI_DETAY GROUP BY USTID) d ON d.USTID=h.ID WHERE h.SONUCTARIHI IS NOT NULL AND NULLIF(LTRIM(RTRIM(h.SONUC)),'') IS NULL")});
                bolumler.Add(new { ad="ilgiliSema", kolonlar=new[]{"sema","tablo","sutun","tip"}, satirlar=AnaSatirlar(bag,"SELECT s.name,t.name,c.name,ty.name FROM sys.tables t JOIN sys.schemas s ON s.schema_id=t.schema_id JOIN sys.columns c ON c.object_id=t.object_id JOIN sys.types ty ON ty.user_type_id=c.user_type_id WHERE t.name LIKE 'H[_]TETKIK%' OR t.name LIKE 'H[_]TEST%' OR t.name LIKE '%MELIS%' OR t.name LIKE '%LABORATUVAR%' OR t.name='H_MUAYENE_ISTEMLER' ORDER BY s.name,t.name,c.column_id")});
            }
            var yerelMetotlar = new List<object[]>();
            var melisMetotlar = new List<object[]>();
            // sinirliTipler holds every type whose properties have been listed, so no type's
            // properties are recorded twice.
            var sinirliTipler = new HashSet<Type>();
            var atlanan = new List<string>();
            var labSozcukleri = new[] { "laboratu", "labora", "tetkik", "melis", "lios", "labintegration" };
            // Matches file names against the keywords after lower-casing, so the match ignores
            // case.
            string[] dllDosyalari = Directory.GetFiles(uygulamaDizini, "*.dll").Where(p => labSozcukleri.Any(s => Path.GetFileName(p).ToLowerInvariant().Contains(s))).Select(Path.GetFileName).OrderBy(p => p).ToArray();
            var analizEdilecekler = new List<Assembly> { asm };
            string uiPath=Path.Combine(uygulamaDizini,"HastaKabul.dll");
            // A load failure records only the exception type name and the scan goes on without
            // that assembly.
            if(File.Exists(uiPath)) try { analizEdilecekler.Add(Assembly.LoadFrom(uiPath)); } catch(Exception e){atlanan.Add("ui_metadata:"+e.GetType().Name);}
            string melisPath=Path.Combine(uygulamaDizini,"MELIS.dll");
            if(File.Exists(melisPath)) try { analizEdilecekler.Add(Assembly.LoadFrom(melisPath)); } catch(Exception e){atlanan.Add("melis_metadata:"+e.GetType().Name);}
            foreach(Assembly modelAsm in analizEdilecekler) {
                // If some types fail to load, the ones that loaded are still scanned, and the
                // partial load is noted.
                Type[] tipler; try{tipler=modelAsm.GetTypes();}catch(ReflectionTypeLoadException ex){tipler=ex.Types.Where(t=>t!=null).ToArray();atlanan.Add("kismi_tip_metadata");}
                foreach(Type tip in tipler) try {
                    bool ozellikAtla = true;
                    // HashSet.Add returns false for a type already listed, so a named MELIS type
                    // has its properties listed only on first sight.
                    if(modelAsm.GetName().Name=="MELIS" && new[]{"TetkikSonuc","KayitNoBilgi","HastaGecmisTetkikListe","TetkikGecmisSonuc","TetkikSonucuOnaylayan","ServisDurumBilgi","TetkikSonucGetirTalep","HastaGecmisZiyaretleriniGetirTalep","HastaTetkikGecmisiGetirTalep","TetkikinGecmisSonuclariniGetirTalep"}.Contains(tip.Name)) ozellikAtla = !sinirliTipler.Add(tip);
                    if(!ozellikAtla) foreach(PropertyInfo p in tip.GetProperties(BindingFlags.Public|BindingFlags.Instance)) melisMetotlar.Add(new object[]{tip.FullName,p.Name,p.PropertyType.ToString()});
                    foreach(MethodInfo m in tip.GetMethods(BindingFlags.Public|BindingFlags.Instance|BindingFlags.Static|BindingFlags.NonPublic|BindingFlags.DeclaredOnly)) {
                        // IsSpecialName drops property and event accessors and operators. A method
                        // is kept when "Type.Method" contains a keyword in any letter case.
                        if(m.IsSpecialName || !labSozcukleri.Any(s=>(tip.FullName+"."+m.Name).ToLowerInvariant().Contains(s))) continue;
                        yerelMetotlar.Add(new object[]{modelAsm.GetName().Name,tip.FullName,m.Name,string.Join(",",m.GetParameters().Select(p=>p.ParameterType.Name+" "+p.Name).ToArray()),m.ReturnType.ToString()});
                        // Unwraps one List<T> and then one array level. For example, List<X[]>
                        // becomes X[] and then X.
                        Type donusTipi=m.ReturnType; if(donusTipi.IsGenericType && donusTipi.GetGenericTypeDefinition()==typeof(List<>)) donusTipi=donusTipi.GetGenericArguments()[0]; if(donusTipi.IsArray) donusTipi=donusTipi.GetElementType();
                        // Lists the properties of a return type only if it is declared in the same
                        // assembly, is not void, a primitive or string, and is seen for the first
                        // time.
                        if(donusTipi!=typeof(void)&&!donusTipi.IsPrimitive&&donusTipi!=typeof(string)&&donusTipi.Assembly==modelAsm&&sinirliTipler.Add(donusTipi)) foreach(PropertyInfo p in donusTipi.GetProperties(BindingFlags.Public|BindingFlags.Instance)) melisMetotlar.Add(new object[]{donusTipi.FullName,p.Name,p.PropertyType.ToString()});
                    }
                } catch(Exception e){atlanan.Add("metot_metadata:"+e.GetType().Name);}
            }
            bolumler.Add(new { ad="yerelMetotlar", kolonlar=new[]{"assembly","tip","metot","parametreler","donus"}, satirlar=yerelMetotlar });
            // Distinct keeps a failure kind that occurs many times to a single entry.
            string json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(new { versiyon = 1, bolumler, dllDosyalari, melisMetotlar, atlanan=atlanan.Distinct().ToArray() });
            Console.WriteLine("KOPRU_KLINIK_LAB_B64=" + Base64(json));
            return 0;
        }

        /// <summary>
        /// Handles one request read from a single stdin line and prints the rows plus the elapsed
        /// milliseconds.
        /// </summary>
        private static int AnaSorguStdin() {
            string ham = Console.ReadLine();
            Dictionary<string, object> istek = AnaSorguIstegiOku(ham);
            // Timing starts after the request is parsed. It covers opening the connection and
            // running the query, not serialization.
            DateTime baslangic = DateTime.UtcNow;
            List<List<object[]>> sonuc;
            using (SqlConnection bag = KayitliAnaBaglantiyiAc(istek)) {
                // The connection is disposed before serialization, so it is closed by the time
                // output is written.
                sonuc = AnaSorguCalistir(bag, istek);
            }
            string json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(new { versiyon = 1, sonuc });
            Console.WriteLine("KOPRU_ANA_SORGU_B64=" + Base64(json));
            // The cast to int drops the fractional milliseconds.
            Console.WriteLine("KOPRU_ANA_SORGU_SURE_MS=" + (int)(DateTime.UtcNow - baslangic).TotalMilliseconds);
            return 0;
        }
    }
}
