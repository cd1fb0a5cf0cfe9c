/*
 * Finds the SQL Server sources this bridge may read, opens connections to them, runs a fixed set
 * of read-only admission queries, and maps call paths inside two loaded assemblies. Discovery runs
 * behind a stdin/stdout handshake and prints a Base64 JSON line for the parent process. The lists
 * found are cached in the shared fields anaKaynaklar and kioskKaynaklar, so later connection
 * requests are only matched against what discovery returned. The IL scanner is used by both the
 * call-graph walk and its self-test. Appointment candidates are read through expression trees
 * built at runtime, because the row type is only known from the loaded context.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Web.Script.Serialization;
using System.IO;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Diagnostics;

namespace EskiSistemKoprusu
{
    internal static partial class Program
    {
        /// <summary>
        /// Returns rows of {server, database, unit-or-null}. The settings file, when present, is
        /// the only source. Otherwise up to four registry instances are each paired with two fixed
        /// catalog names.
        /// </summary>
        private static List<string[]> WindowsSqlHedefleri()
        {
            var hedefler = new List<string[]>();
            string dosya = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ahbsbildirim", "ana-kaynaklar.json");
            if (File.Exists(dosya))
            {
                try
                {
                    // Oversized files are rejected before reading. The serializer is also capped
                    // at 65536 characters.
                    if (new FileInfo(dosya).Length > 65536) throw new InvalidOperationException("ana_hedef_dosyasi_gecersiz");
                    var ayarlar = new JavaScriptSerializer { MaxJsonLength = 65536 };
                    var hedef = ayarlar.DeserializeObject(File.ReadAllText(dosya)) as Dictionary<string, object>;
                    // The root must have exactly the keys surum and kaynaklar, with surum
                    // rendering as "1". Both {"surum":"1",...} and {"surum":1,...} pass, and any
                    // extra root key fails.
                    if (hedef == null || hedef.Count != 2 || !hedef.ContainsKey("surum") || !hedef.ContainsKey("kaynaklar") || Convert.ToString(hedef["surum"]) != "1") throw new ArgumentException();
                    var hamKaynaklar = hedef["kaynaklar"] as object[];
                    // An empty kaynaklar array is accepted and yields an empty list, which the
                    // method still returns without falling back to the registry.
                    if (hamKaynaklar == null || hamKaynaklar.Length > 8) throw new ArgumentException();
                    foreach (var ham in hamKaynaklar)
                    {
                        var kayit = ham as Dictionary<string, object>;
                        // Each entry must have sunucu and veritabani, may have birim, and may have
                        // nothing else.
                        if (kayit == null || !kayit.ContainsKey("sunucu") || !kayit.ContainsKey("veritabani") ||
                            System.Linq.Enumerable.Any(kayit.Keys, anahtar => anahtar != "sunucu" && anahtar != "veritabani" && anahtar != "birim")) throw new ArgumentException();
                        string sunucu = kayit["sunucu"] as string;
                        string veritabani = kayit["veritabani"] as string;
                        string birim = kayit.ContainsKey("birim") ? kayit["birim"] as string : null;
                        // The result is discarded. Any ArgumentException or
                        // InvalidOperationException this call raises is turned into the
                        // file-invalid error by the catch below.
                        WindowsSqlBaglantisi(sunucu, veritabani);
                        // A present birim must be a string of 1 to 64 ASCII digits. A JSON number
                        // turns into null through the as-cast and fails.
                        if (kayit.ContainsKey("birim") && (birim == null || !Regex.IsMatch(birim, @"\A[0-9]{1,64}\z"))) throw new ArgumentException();
                        hedefler.Add(new[] { sunucu, veritabani, birim });
                    }
                }
                catch (Exception ex)
                {
                    // Only the two validation exception types are collapsed into one message. I/O
                    // and other failures propagate unchanged.
                    if (!(ex is ArgumentException) && !(ex is InvalidOperationException)) throw;
                    throw new InvalidOperationException("ana_hedef_dosyasi_gecersiz");
                }
                return hedefler;
            }
            var sunucular = new List<string>();
            // Registry value names are sorted with the default string comparer and only the first
            // four are kept. MSSQLSERVER becomes "." and other names become ".\name". For example,
            // {SQLEXPRESS, MSSQLSERVER} gives ".", ".\SQLEXPRESS".
            using (var instances = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
                if (instances != null)
                    foreach (string name in System.Linq.Enumerable.Take(System.Linq.Enumerable.OrderBy(instances.GetValueNames(), a => a), 4))
                        sunucular.Add(name.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? "." : ".\\" + name);
            // When the key is missing or empty, a single .\SQLEXPRESS instance is assumed.
            if (sunucular.Count == 0) sunucular.Add(@".\SQLEXPRESS");
            // Each server is paired with both catalogs, so the fallback produces at most eight
            // targets, all with a null unit.
            foreach (string sunucu in sunucular)
                foreach (string namedCatalog in new[] { "AHBS", "AHMB" })
                    hedefler.Add(new[] { sunucu, namedCatalog, null });
            return hedefler;
        }
        /// <summary>
        /// Validates each target through KaynakDogrula, which fills the shared list. A failing SQL
        /// or validation step only skips that target. An invalid settings file still escapes,
        /// because WindowsSqlHedefleri is called outside the try.
        /// </summary>
        private static List<AnaKaynak> KayitliAnaKaynaklariOku()
        {
            var kaynaklar = new List<AnaKaynak>();
            var watch = System.Diagnostics.Stopwatch.StartNew();
            foreach (var hedef in WindowsSqlHedefleri())
            {
                // The 14-second budget is checked only before starting a target, so a target
                // already in progress can run past it.
                if (watch.ElapsedMilliseconds >= 14000) break;
                try
                {
                    KaynakDogrula(kaynaklar, hedef[0], hedef[1], hedef[2]);
                }
                catch (SqlException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }
            return kaynaklar;
        }

        /// <summary>
        /// Writes ORTAM_HAZIR and flushes so the parent sees it before this process blocks on
        /// stdin. Only the exact line "kesif" proceeds; closed input reads as null and fails. The
        /// JSON reports the sources found, whether the local clinic folder exists, and two
        /// live-check flags that are always false here.
        /// </summary>
        private static int OrtamKesfi()
        {
            Console.WriteLine("ORTAM_HAZIR");
            Console.Out.Flush();
            if (Console.ReadLine() != "kesif") throw new InvalidOperationException("ana_ortam_istegi_gecersiz");
            var kaynaklar = KayitliAnaKaynaklariOku();
            string klinik = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SBAhbsHastaKabulSistemi");
            var kaynakDizisi = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(kaynaklar, k => new { id = k.KaynakId, birim = k.Birim, yerel = k.Yerel }));
            Console.WriteLine("KOPRU_ORTAM_B64=" + Base64(new JavaScriptSerializer().Serialize(new
            {
                kaynaklar = kaynakDizisi,
                kabulSurduruluyor = Directory.Exists(klinik),
                canliDogrulama = false,
                kioskCanliDogrulama = false
            })));
            return 0;
        }
        /// <summary>
        /// Routes ids starting with "kiosk-" to the kiosk path. Other requests must match exactly
        /// one discovered source by both id and unit. Values that are not strings read as null and
        /// are rejected.
        /// </summary>
        private static SqlConnection KayitliAnaBaglantiyiAc(Dictionary<string, object> istek)
        {
            object ham;
            string birim = istek.TryGetValue("birim", out ham) ? ham as string : null;
            string kaynak = istek.TryGetValue("kaynak_id", out ham) ? ham as string : null;
            if (string.IsNullOrWhiteSpace(birim) || string.IsNullOrWhiteSpace(kaynak)) throw new InvalidOperationException("ana_birim_secimi_gerekli");
            if (kaynak.StartsWith("kiosk-", StringComparison.Ordinal))
                return KioskBaglantisiniAc(kaynak, birim);
            // Discovery runs on the first request and is cached for the rest of the process, so
            // sources added later are not seen.
            if (anaKaynaklar == null) anaKaynaklar = KayitliAnaKaynaklariOku();
            // SingleOrDefault itself throws InvalidOperationException if two sources share the
            // same id and unit.
            var hedef = System.Linq.Enumerable.SingleOrDefault(anaKaynaklar, k => k.KaynakId == kaynak && k.Birim == birim);
            if (hedef == null) throw new InvalidOperationException("ana_windows_baglanti_yetkisi_yok");
            var conn = new SqlConnection(hedef.Baglanti);
            try
            {
                conn.Open();
                using (var ortam = conn.CreateCommand())
                {
                    // The command times out after three seconds and lock waits after 3000 ms. Low
                    // deadlock priority makes this session the preferred victim.
                    ortam.CommandTimeout = 3;
                    ortam.CommandText = "SET LOCK_TIMEOUT 3000; SET DEADLOCK_PRIORITY LOW";
                    ortam.ExecuteNonQuery();
                }
                return conn;
            }
            catch
            {
                // On any failure after construction the connection is disposed before rethrowing.
                // On success the caller owns it.
                conn.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Builds kiosk sources from each local instance's SBHASTAKABUL database, one entry per
        /// active, undeleted unit code. An unreachable instance is skipped. A malformed unit code,
        /// or the same unit found under two sources, fails the whole discovery.
        /// </summary>
        private static List<AnaKaynak> KioskKaynaklariniOku()
        {
            var kaynaklar = new List<AnaKaynak>();
            string klinik = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SBAhbsHastaKabulSistemi");
            if (!Directory.Exists(klinik)) return kaynaklar;
            var sunucular = new List<string>();
            using (var instances = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
                if (instances != null)
                    foreach (string name in System.Linq.Enumerable.Take(System.Linq.Enumerable.OrderBy(instances.GetValueNames(), a => a), 4))
                        sunucular.Add(name.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? "." : ".\\" + name);
            if (sunucular.Count == 0) sunucular.Add(@".\SQLEXPRESS");
            foreach (string sunucu in sunucular)
            {
                SqlConnectionStringBuilder hedef = WindowsSqlBaglantisi(sunucu, "SBHASTAKABUL");
                try
                {
                    using (var conn = new SqlConnection(hedef.ConnectionString))
                    {
                        conn.Open();
                        bool kabulVeritabani;
                        string kaynakId = KaynakKimligi(conn, out kabulVeritabani);
                        // The continue leaves the using block, so the connection is disposed
                        // before the next instance is tried.
                        if (!kabulVeritabani) continue;
                        using (var birimler = conn.CreateCommand())
                        {
                            birimler.CommandTimeout = 3;
                            birimler.CommandText = "SET LOCK_TIMEOUT 3000; SET DEADLOCK_PRIORITY LOW; SELECT BIRIMKODU FROM dbo.BIRIM WHERE DURUM=1 AND SILINDI=0 ORDER BY BIRIMKODU";
                            using (var satir = birimler.ExecuteReader())
                            while (satir.Read())
                            {
                                string kod = Convert.ToString(satir[0]).Trim();
                                // A code must be exactly seven ASCII digits after trimming. This
                                // exception is not caught here, so one bad row aborts discovery.
                                if (!System.Text.RegularExpressions.Regex.IsMatch(kod, @"\A[0-9]{7}\z")) throw new InvalidOperationException("ana_kiosk_birimi_gecersiz");
                                // Duplicate rows for the same source and unit are added once.
                                if (!kaynaklar.Any(k => k.KaynakId == "kiosk-" + kaynakId && k.Birim == kod))
                                    kaynaklar.Add(new AnaKaynak { Birim = kod, KaynakId = "kiosk-" + kaynakId, Yerel = true, Baglanti = hedef.ConnectionString });
                            }
                        }
                    }
                }
                catch (SqlException) { }
            }
            // If, for example, unit 1234567 is found under both "." and ".\SQLEXPRESS" with
            // different source ids, the unit is ambiguous and discovery fails.
            if (kaynaklar.GroupBy(k => k.Birim).Any(g => g.Count() != 1))
                throw new InvalidOperationException("ana_kiosk_kaynagi_belirsiz");
            return kaynaklar;
        }

        /// <summary>
        /// Uses the same handshake as OrtamKesfi. Every kiosk source is reported as local, and
        /// canliDogrulama is true only when at least one unit was found.
        /// </summary>
        private static int KioskOrtamKesfi()
        {
            Console.WriteLine("ORTAM_HAZIR");
            Console.Out.Flush();
            if (Console.ReadLine() != "kesif") throw new InvalidOperationException("ana_ortam_istegi_gecersiz");
            var kaynaklar = KioskKaynaklariniOku();
            var kaynakDizisi = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(kaynaklar, k => new { id = k.KaynakId, birim = k.Birim, yerel = true }));
            string klinik = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SBAhbsHastaKabulSistemi");
            Console.WriteLine("KOPRU_ORTAM_B64=" + Base64(new JavaScriptSerializer().Serialize(new
            {
                kaynaklar = kaynakDizisi,
                kabulSurduruluyor = Directory.Exists(klinik),
                canliDogrulama = kaynaklar.Count > 0,
                kioskCanliDogrulama = false
            })));
            return 0;
        }

        private static SqlConnection KioskBaglantisiniAc(string kaynak, string birim)
        {
            // Kiosk discovery is cached on first use. The connection opened below gets none of the
            // session settings that the main path applies.
            if (kioskKaynaklar == null) kioskKaynaklar = KioskKaynaklariniOku();
            var hedef = kioskKaynaklar.SingleOrDefault(k => k.KaynakId == kaynak && k.Birim == birim);
            if (hedef == null) throw new InvalidOperationException("ana_kiosk_birim_yetkisi_yok");
            var conn = new SqlConnection(hedef.Baglanti);
            try
            {
                conn.Open();
                return conn;
            }
            catch
            {
                conn.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Runs one of four named read queries for a unit. A missing sorgu or birim key throws from
        /// the dictionary indexer. Only fixed condition text and generated parameter names go into
        /// the SQL; every value is passed as a parameter.
        /// </summary>
        private static List<List<object[]>> KioskSorguCalistir(SqlConnection conn, Dictionary<string,object> istek)
        {
            string sorgu = Convert.ToString(istek["sorgu"]);
            var p = new List<SqlParameter> { AnaParametre("@birim", System.Data.SqlDbType.NVarChar, Convert.ToString(istek["birim"])) };
            if (sorgu == "son_kabul_id")
                return new List<List<object[]>> { AnaSatirlar(conn, "SELECT MAX(h.HASTA_KABULID) FROM dbo.HASTA_KABUL h INNER JOIN dbo.BIRIM b ON b.BIRIMID=h.BIRIMID WHERE b.BIRIMKODU=@birim", p.ToArray()) };
            string kosul;
            if (sorgu == "bugunku_kabuller")
                kosul = "h.KAYITTARIHI>=CAST(GETDATE() AS date) ORDER BY h.HASTA_KABULID DESC";
            else if (sorgu == "hasta_bildirimleri")
            {
                // Returns admissions after the caller's last seen id in ascending order, so the
                // largest id returned can serve as the next cursor.
                kosul = "h.HASTA_KABULID>@son ORDER BY h.HASTA_KABULID ASC";
                p.Add(AnaParametre("@son", System.Data.SqlDbType.Int, AnaSorguSayisi(istek, "son_id", 0, 0, int.MaxValue)));
            }
            else if (sorgu == "hasta_id_ile")
            {
                var idler = AnaSorguIdleri(istek);
                // An empty id list returns one empty result set without querying.
                if (idler.Count == 0) return new List<List<object[]>> { new List<object[]>() };
                // For ids [5, 9] this builds "h.HASTA_KABULID IN (@id0,@id1)", and the next line
                // binds @id0=5 and @id1=9.
                kosul = "h.HASTA_KABULID IN (" + string.Join(",", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(idler, (id, i) => "@id" + i))) + ")";
                p.AddRange(System.Linq.Enumerable.Select(idler, (id, i) => AnaParametre("@id" + i, System.Data.SqlDbType.Int, id)));
            }
            else
                throw new InvalidOperationException("ana_kiosk_sorgusu_desteklenmiyor");
            var satirlar = AnaSatirlar(conn, KioskKabulSecimi + kosul, p.ToArray());
            // The application directory and assembly are resolved only when there are rows to
            // decode. The shared uygulamaDizini field is updated as a side effect.
            if (satirlar.Count > 0)
            {
                uygulamaDizini = SonUygulamaDizininiBul();
                var dll = DllSozlesmesiniDogrula(uygulamaDizini);
                foreach (var satir in satirlar)
                {
                    // Columns 1–3 are replaced in place with the decoded national id, first name
                    // and surname, so their positions depend on the column order of
                    // KioskKabulSecimi.
                    satir[1] = HastaAlaniniCoz(dll, "TcKimlikNo", Convert.ToString(satir[1]));
                    satir[2] = HastaAlaniniCoz(dll, "Adi", Convert.ToString(satir[2]));
                    satir[3] = HastaAlaniniCoz(dll, "Soyadi", Convert.ToString(satir[3]));
                    // One row whose decoded national id fails the check aborts the whole result.
                    if (!TcGecerliMi(Convert.ToString(satir[1]))) throw new InvalidOperationException("ana_kiosk_hasta_alani_gecersiz");
                }
            }
            return new List<List<object[]>> { satirlar };
        }

        /// <summary>
        /// Checks that the kiosk select runs against every discovered unit without reading patient
        /// rows. Each connection is disposed before the next unit.
        /// </summary>
        private static int KioskSorguSozlesmesi()
        {
            var kaynaklar = KioskKaynaklariniOku();
            if (kaynaklar.Count == 0) throw new InvalidOperationException("ana_kiosk_kaynagi_yok");
            foreach (var kaynak in kaynaklar)
                using (var conn = KioskBaglantisiniAc(kaynak.KaynakId, kaynak.Birim))
                {
                    // TOP (0) together with the always-false 1=0 means SQL Server must still
                    // compile the statement against the schema but returns no rows.
                    var satirlar = AnaSatirlar(conn, KioskKabulSecimi.Replace("TOP (200)", "TOP (0)") + "1=0",
                        new SqlParameter[] { AnaParametre("@birim", System.Data.SqlDbType.NVarChar, kaynak.Birim) });
                    if (satirlar.Count != 0) throw new InvalidOperationException("ana_kiosk_sozlesmesi_satir_okudu");
                }
            Console.WriteLine("KIOSK_SORGU_SOZLESME=OK;birim=" + kaynaklar.Count + ";hasta_satiri=0;yazma=0");
            return 0;
        }

        /// <summary>
        /// Walks a method body's IL bytes and returns every method referenced by an InlineMethod
        /// operand (calls, constructors, function pointers). A truncated or unknown instruction
        /// stops the walk with an error instead of returning a partial list.
        /// </summary>
        private static List<MethodBase> MelisIlCagrilari(MethodBase metot)
        {
            var sonuc = new List<MethodBase>();
            MethodBody govde = metot.GetMethodBody();
            if (govde == null) return sonuc;
            byte[] il = govde.GetILAsByteArray();
            // Builds the opcode table by reflecting over the public static OpCode fields, keyed by
            // their 16-bit value. Two-byte opcodes such as 0xFE01 appear as negative shorts and
            // become 0xFE01 again after the ushort cast.
            var opKodlari = System.Linq.Enumerable.ToDictionary(System.Linq.Enumerable.Where(System.Reflection.Emit.OpCodes.Nop.GetType().Assembly.GetType("System.Reflection.Emit.OpCodes").GetFields(BindingFlags.Public | BindingFlags.Static), f => f.FieldType == typeof(System.Reflection.Emit.OpCode)).Select(f => (System.Reflection.Emit.OpCode)f.GetValue(null)), o => (ushort)o.Value);
            int konum = 0;
            while (konum < il.Length)
            {
                // A 0xFE byte is a prefix, and the next byte completes a two-byte opcode.
                ushort kod = il[konum++];
                if (kod == 0xFE)
                {
                    if (konum == il.Length) throw new InvalidOperationException("melis_il_gecersiz");
                    kod = (ushort)(0xFE00 | il[konum++]);
                }
                System.Reflection.Emit.OpCode op;
                if (!opKodlari.TryGetValue(kod, out op)) throw new InvalidOperationException("melis_il_gecersiz");
                int ekBoyut;
                switch (op.OperandType)
                {
                    // Operand widths: none is 0; short immediates, variables and branches are 1;
                    // variables are 2; 64-bit and double constants are 8. Every other type,
                    // including tokens, 32-bit branches and 32-bit floats, falls to the 4-byte
                    // default.
                    case System.Reflection.Emit.OperandType.InlineNone: ekBoyut = 0; break;
                    case System.Reflection.Emit.OperandType.ShortInlineI: case System.Reflection.Emit.OperandType.ShortInlineVar: case System.Reflection.Emit.OperandType.ShortInlineBrTarget: ekBoyut = 1; break;
                    case System.Reflection.Emit.OperandType.InlineVar: ekBoyut = 2; break;
                    case System.Reflection.Emit.OperandType.InlineI8: case System.Reflection.Emit.OperandType.InlineR: ekBoyut = 8; break;
                    case System.Reflection.Emit.OperandType.InlineSwitch:
                        if (konum + 4 > il.Length) throw new InvalidOperationException("melis_il_gecersiz");
                        // A switch carries a 4-byte count followed by 4 bytes per target, so four
                        // targets give 4 + 16 = 20 bytes. The checked arithmetic throws on
                        // overflow, and a negative count is caught by the bound test below.
                        ekBoyut = checked(4 + 4 * BitConverter.ToInt32(il, konum)); break;
                    default: ekBoyut = 4; break;
                }
                // Gecersiz akistan sonda sessiz cikilmaz: bilinen etki alani provasi yarida kalir.
                if (ekBoyut < 0 || konum + ekBoyut > il.Length) throw new InvalidOperationException("melis_il_gecersiz");
                // The token is resolved with the declaring type's and the method's generic
                // arguments, so references inside generic code bind to the right signatures.
                if (op.OperandType == System.Reflection.Emit.OperandType.InlineMethod)
                    sonuc.Add(metot.Module.ResolveMethod(
                        BitConverter.ToInt32(il, konum),
                        metot.DeclaringType.GetGenericArguments(),
                        metot.IsGenericMethod ? metot.GetGenericArguments() : Type.EmptyTypes));
                konum += ekBoyut;
            }
            return sonuc;
        }
        /// <summary>
        /// Does a breadth-first walk of the call graph from a few named entry methods in the two
        /// loaded assemblies. It records one edge for each IL call, async state-machine step and
        /// static constructor found, and stops once 160 distinct methods have been expanded. The
        /// edges and per-method errors are printed as Base64 JSON.
        /// </summary>
        private static int MelisAkisDok()
        {
            uygulamaDizini = SonUygulamaDizininiBul();
            var hastaKabul = DllSozlesmesiniDogrula(uygulamaDizini);
            var melis = Assembly.LoadFrom(Path.Combine(uygulamaDizini, "MELIS.dll"));
            var kuyruk = new Queue<Tuple<MethodBase,int>>();
            foreach (Type tip in hastaKabul.GetTypes().Concat(melis.GetTypes()))
                foreach (MethodInfo metot in tip.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                    if (tip.FullName.Contains("MelisIslemleri") && metot.Name == "LaboratuvarGecmisGetir" ||
                        tip.FullName == "MELIS.MelisWebService" && new[]{"HastaGecmisZiyaretleriniGetir","TektikSonucGetir"}.Contains(metot.Name))
                        kuyruk.Enqueue(Tuple.Create<MethodBase,int>(metot,0));
            var ziyaret = new HashSet<string>();
            // The metadata token is part of the key so that overloads with the same name stay
            // separate nodes.
            Func<MethodBase,string> kimlik = m => m.DeclaringType.FullName + "." + m.Name + "#" + m.MetadataToken;
            var kenarlar = new List<object[]>();
            var notlar = new List<string>();
            Action<MethodBase,MethodBase,int,string> ekle = (kaynakMetot,hedef,derinlik,kaynakKanit) => { kenarlar.Add(new object[] {
                kimlik(kaynakMetot),hedef.Module.Assembly.GetName().Name,kimlik(hedef),derinlik,kaynakKanit}); kuyruk.Enqueue(Tuple.Create(hedef,derinlik)); };
            while (kuyruk.Count > 0 && ziyaret.Count < 160)
            {
                var oge = kuyruk.Dequeue();
                MethodBase m = oge.Item1;
                // A method queued several times is expanded once, but each enqueue has already
                // added its own edge.
                if (!ziyaret.Add(kimlik(m))) continue;
                try
                {
                    foreach (MethodBase hedef in MelisIlCagrilari(m)) ekle(m,hedef,oge.Item2+1,"il");
                    // Async hat metotlari aslinda imzasiz MoveNext uzerinden calisir; IL'deki invocation'a ek olarak siradaki durum makinesini izle.
                    foreach (CustomAttributeData attr in m.GetCustomAttributesData().Where(a => a.AttributeType.Name == "AsyncStateMachineAttribute"))
                        if (attr.ConstructorArguments[0].Value is Type t && t.GetMethod("MoveNext", BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance) is MethodInfo next) ekle(m,next,oge.Item2+1,"async");
                    // Excluding the initializer itself avoids a self-edge when the method being
                    // expanded is the static constructor.
                    foreach (ConstructorInfo k in new[] { m.DeclaringType.TypeInitializer }.Where(k => k != null && k != m))
                    {
                        // Static constructor ilk semptom olmadan da calisabilir; ayri, acik adimda dogrudan grafiğe dahil et.
                        ekle(m,k,oge.Item2+1,"statik_kurucu");
                    }
                }
                catch (Exception ex)
                {
                    // A failure while expanding one method, such as an unresolvable token or
                    // invalid IL, is noted by type name and the walk continues.
                    notlar.Add(kimlik(m) + ":" + ex.GetType().Name);
                }
            }
            Console.WriteLine("KOPRU_KLINIK_MELIS_AKIS_B64=" + Base64(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(new
            {
                grafikBiciminVersion = 1,
                cagrilar = new[] { new {
                    ad = "cagrilar",
                    sutunlar = new[] { "kaynak", "hedefAssembly", "hedef", "derinlik", "tip" },
                    satirlar = kenarlar
                } },
                ziyaretSayisi = ziyaret.Count,
                hedefKesildi = kuyruk.Count > 0,
                notlar
            })));
            return 0;
        }

        /// <summary>
        /// Runs the IL scanner on a local synthetic method and requires the ToString and Parse
        /// calls to be found. This checks both token resolution and stepping over the switch
        /// operand.
        /// </summary>
        private static int MelisIlTestleri()
        {
            var metot = typeof(Program).GetMethod("MelisIlSentetik", BindingFlags.Static|BindingFlags.NonPublic);
            var cagrilar = MelisIlCagrilari(metot).Select(c => c.Name).ToArray();
            if (!cagrilar.Contains("ToString") || !cagrilar.Contains("Parse")) throw new InvalidOperationException("melis_il_test");
            // Gizli vendor/agdan hasta verisine dokunmaz; sentetik cagrilari IL token/operand cozulurken dogrular.
            Console.WriteLine("MELIS_IL_TEST=1/1;vendor_cagrisi=0;ag=0");
            return 0;
        }

        /// <summary>
        /// The switch gives the scanner a multi-target branch to step over. For example, secim 1
        /// becomes 21, and adding 7 returns "28"; a value with no case, such as 5, returns "12".
        /// </summary>
        private static string MelisIlSentetik(int secim)
        {
            switch (secim)
            {
                case 0:
                    secim += 10; break;
                case 1:
                    secim += 20; break;
                case 2:
                    secim += 30; break;
                case 3:
                    secim += 40; break;
            }
            return (secim + int.Parse("7")).ToString();
        }
        /// <summary>
        /// Applies a predicate to a query whose element type is only known at runtime. It builds a
        /// Queryable.Where call around the query's expression so the provider translates the
        /// filter, then materializes the rows as objects. A table that is not an IQueryable is
        /// rejected.
        /// </summary>
        private static List<object> RandevuSuz(object tablo, Func<System.Linq.Expressions.ParameterExpression,System.Linq.Expressions.Expression> kosul)
        {
            System.Linq.IQueryable sorgu = tablo as System.Linq.IQueryable;
            if (sorgu == null) throw new InvalidOperationException("randevu_sorgu_sozlesmesi_uyumsuz");
            var parametre = System.Linq.Expressions.Expression.Parameter(sorgu.ElementType, "r");
            var whereCagrisi = System.Linq.Expressions.Expression.Call(typeof(System.Linq.Queryable), "Where", new Type[] { sorgu.ElementType }, sorgu.Expression,
                System.Linq.Expressions.Expression.Quote(System.Linq.Expressions.Expression.Lambda(kosul(parametre), parametre)));
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Cast<object>(sorgu.Provider.CreateQuery(whereCagrisi)));
        }

        /// <summary>
        /// The window runs from bugun up to, but not including, one day later. With bugun at 00:00,
        /// it covers that whole calendar day; a time-of-day in bugun shifts the window. A null
        /// Silindi value converts to false and keeps the row.
        /// </summary>
        private static List<object> BugunkuRandevuAdaylariniOku(object context, DateTime bugun)
        {
            // The date and ward filter runs in the query; the appointment number and deletion
            // filter runs in memory, dropping blanks, "0" and deleted admissions.
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(RandevuSuz(OzellikDegeri(context, "HastaKabulTable"), r => System.Linq.Expressions.Expression.AndAlso(System.Linq.Expressions.Expression.AndAlso(System.Linq.Expressions.Expression.GreaterThanOrEqual(System.Linq.Expressions.Expression.Property(r,"KAYITTARIHI"),System.Linq.Expressions.Expression.Constant(bugun)),System.Linq.Expressions.Expression.LessThan(System.Linq.Expressions.Expression.Property(r,"KAYITTARIHI"),System.Linq.Expressions.Expression.Constant(bugun.AddDays(1)))),System.Linq.Expressions.Expression.NotEqual(System.Linq.Expressions.Expression.Property(System.Linq.Expressions.Expression.Property(r,"ENCOUNTER"),"WARD"),System.Linq.Expressions.Expression.Constant(null,typeof(string))))), k => !string.IsNullOrWhiteSpace(OzellikMetni(k,"MhrsRandevuNo")) && OzellikMetni(k,"MhrsRandevuNo").Trim() != "0" && !Convert.ToBoolean(OzellikDegeri(k,"Silindi"))));
        }
    }
}
