// Part of the SQL Server stand-in (PostgreSQL back end): translates T-SQL statements to PostgreSQL.
// Most T-SQL functions (ISNULL, LEN, GETDATE, DATEADD, COUNT → int, ...) exist as PostgreSQL objects created by
// stubs/veri/uyum.sql (schema tsql, on the search_path); here only what PostgreSQL cannot parse is rewritten.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Sunucular
{
    internal enum DeyimTuru { Sql, Bos, IslemBaslat, IslemOnayla, IslemGeriAl, KayitNoktasi, KayitNoktasinaDon }

    internal sealed class CevrilmisDeyim
    {
        public DeyimTuru Tur = DeyimTuru.Sql;
        /// <summary>The original T-SQL text of the statement.</summary>
        public string Kaynak;
        /// <summary>The PostgreSQL text (Tur == Sql).</summary>
        public string Sql;
        /// <summary>$1, $2, ... in order: the T-SQL parameter each one binds.</summary>
        public List<SqlParametresi> Parametreler = new List<SqlParametresi>();
        /// <summary>Result column names the way SQL Server names them ("" for unnamed expressions, "*" for a star), or null.</summary>
        public List<string> SutunAdlari;
        /// <summary>INSERT/UPDATE/DELETE/MERGE: report the affected row count.</summary>
        public bool VeriDegistirir;
        /// <summary>Run for its effect only (e.g. ALTER LOGIN emulated by a SELECT of a function).</summary>
        public bool SonucuAt;
        /// <summary>SAVE TRAN / ROLLBACK TRAN name.</summary>
        public string KayitNoktasiAdi;
    }

    internal static class TsqlCevirici
    {
        private static readonly HashSet<string> TabloIpuclari = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "NOLOCK","READUNCOMMITTED","UPDLOCK","XLOCK","ROWLOCK","PAGLOCK","TABLOCK","TABLOCKX","HOLDLOCK","SERIALIZABLE",
            "REPEATABLEREAD","READCOMMITTED","READCOMMITTEDLOCK","READPAST","NOWAIT","INDEX","FORCESEEK","FORCESCAN","NOEXPAND",
            "SNAPSHOT","KEEPIDENTITY","KEEPDEFAULTS","IGNORE_CONSTRAINTS","IGNORE_TRIGGERS"
        };

        private static readonly HashSet<string> KarakterTurleri = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "char", "nchar", "varchar", "nvarchar", "text", "ntext", "sysname" };

        private static readonly HashSet<string> TarihTurleri = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "date", "datetime", "datetime2", "smalldatetime", "datetimeoffset", "time" };

        private const string KilitIsareti = "\u0001KILIT\u0001";

        /// <summary>Splits and translates a batch. Throws SqlHatasi for what cannot be run.</summary>
        public static List<CevrilmisDeyim> Cevir(string sql, IReadOnlyList<SqlParametresi> parametreler, string veritabani)
        {
            var sonuc = new List<CevrilmisDeyim>();
            foreach (var deyim in TsqlBelirtecleri.DeyimlereBol(TsqlBelirtecleri.Ayir(sql ?? "")))
                sonuc.Add(DeyimCevir(deyim, parametreler ?? Array.Empty<SqlParametresi>(), veritabani));
            return sonuc;
        }

        private static string KaynakMetni(List<Belirtec> l) => string.Concat(l.Select(b => b.Kaynak)).Trim();

        private static CevrilmisDeyim DeyimCevir(List<Belirtec> l, IReadOnlyList<SqlParametresi> parametreler, string veritabani)
        {
            var d = new CevrilmisDeyim { Kaynak = KaynakMetni(l) };
            var kelimeler = l.Where(b => !b.BoslukMu).ToList();
            var ilk = kelimeler[0];
            Belirtec K(int i) => i < kelimeler.Count ? kelimeler[i] : null;

            if (ilk.Anahtar("SET")) return SetCevir(d, kelimeler);
            // BEGIN DISTRIBUTED TRAN starts an ordinary local transaction here. SQL Server would
            // instead enlist the work in a distributed transaction coordinated across servers.
            if (ilk.Anahtar("BEGIN") && K(1) != null && K(1).Anahtar("TRAN", "TRANSACTION", "DISTRIBUTED"))
            { d.Tur = DeyimTuru.IslemBaslat; return d; }
            if (ilk.Anahtar("COMMIT")) { d.Tur = DeyimTuru.IslemOnayla; return d; }
            if (ilk.Anahtar("ROLLBACK"))
            {
                d.Tur = DeyimTuru.IslemGeriAl;
                int i = 1;
                if (K(i) != null && K(i).Anahtar("TRAN", "TRANSACTION", "WORK")) i++;
                if (K(i) != null && (K(i).Tur == BelirtecTuru.Tanimlayici)) d.KayitNoktasiAdi = K(i).Deger;
                return d;
            }
            if (ilk.Anahtar("SAVE") && K(1) != null && K(1).Anahtar("TRAN", "TRANSACTION") && K(2) != null)
            { d.Tur = DeyimTuru.KayitNoktasi; d.KayitNoktasiAdi = K(2).Deger; return d; }
            // PRINT sends nothing back here, while SQL Server returns the printed text to the
            // client as an informational message.
            if (ilk.Anahtar("PRINT") || ilk.Anahtar("GO")) { d.Tur = DeyimTuru.Bos; return d; }
            if (ilk.Anahtar("USE"))
            {
                string hedef = K(1)?.Deger ?? "";
                if (string.Equals(hedef, veritabani, StringComparison.OrdinalIgnoreCase)) { d.Tur = DeyimTuru.Bos; return d; }
                // Naming any other database always fails here. On-premises SQL Server would
                // instead switch the connection's current database and run the rest of the batch
                // there.
                throw new SqlHatasi(40508, "USE statement is not supported to switch between databases. Use a new connection to connect to a different database.", 16);
            }
            if (ilk.Anahtar("ALTER") && K(1) != null && K(1).Anahtar("LOGIN") && K(2) != null)
            {
                // ALTER LOGIN [x] ENABLE|DISABLE acts on sys.server_principals (master.sql) through tsql.alter_login.
                string islem = K(3) != null && K(3).Tur == BelirtecTuru.Tanimlayici ? K(3).Deger.ToUpperInvariant() : "";
                d.Sql = "SELECT tsql.alter_login(" + new Belirtec(BelirtecTuru.Metin, K(2).Deger, "").Cikti + ", "
                        + new Belirtec(BelirtecTuru.Metin, islem, "").Cikti + ")";
                d.SonucuAt = true;
                return d;
            }
            if (ilk.Anahtar("DECLARE"))
                throw new SqlHatasi(102, "Incorrect syntax near 'DECLARE'. (local variables are not supported by this server)", 15);

            d.SutunAdlari = SutunAdlariniBul(l);
            d.VeriDegistirir = AnaDeyimKelimesi(l) is string ana && (ana == "INSERT" || ana == "UPDATE" || ana == "DELETE" || ana == "MERGE");

            var t = new List<Belirtec>(l);
            IpuclariniKaldir(t);
            OptionKaldir(t);
            CollateKaldir(t);
            AdlariDuzelt(t);
            ConvertCevir(t);
            CastCevir(t);
            TarihParcalari(t);
            CharFonksiyonu(t);
            ForXmlPath(t);
            ApplyCevir(t);
            LikeCevir(t);
            OrderByNulls(t);
            TopCevir(t);
            ParametreleriBagla(t, parametreler, d.Parametreler);
            d.Sql = TsqlBelirtecleri.Yaz(t).Trim();
            return d;
        }

        // ---------------------------------------------------------------- SET
        private static CevrilmisDeyim SetCevir(CevrilmisDeyim d, List<Belirtec> k)
        {
            var ikinci = k.Count > 1 ? k[1] : null;
            if (ikinci != null && ikinci.Tur == BelirtecTuru.Parametre)
                throw new SqlHatasi(137, "Must declare the scalar variable \"" + ikinci.Deger + "\".", 15);
            if (ikinci != null && ikinci.Anahtar("LOCK_TIMEOUT") && k.Count > 2)
            {
                string s = string.Concat(k.Skip(2).Select(b => b.Deger));
                if (!long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long ms))
                    throw new SqlHatasi(102, "Incorrect syntax near '" + s + "'.", 15);
                // SQL Server's -1 (wait forever) becomes 0, which PostgreSQL reads as no timeout.
                // SQL Server's 0 (do not wait at all) becomes 1 ms, because 0 would mean wait
                // forever in PostgreSQL. So a zero timeout still waits briefly instead of failing
                // at once. Positive values pass through unchanged, e.g. 5000 → lock_timeout =
                // 5000.
                long pg = ms < 0 ? 0 : (ms == 0 ? 1 : ms);
                d.Sql = "SET lock_timeout = " + pg.ToString(CultureInfo.InvariantCulture);
                return d;
            }
            if (ikinci != null && ikinci.Anahtar("TRANSACTION") && k.Count > 4 && k[2].Anahtar("ISOLATION") && k[3].Anahtar("LEVEL"))
            {
                string duzey = string.Join(" ", k.Skip(4).Select(b => b.Deger.ToUpperInvariant()));
                // PostgreSQL runs READ UNCOMMITTED as READ COMMITTED, so dirty reads never happen
                // here as they can in SQL Server. SNAPSHOT is served by REPEATABLE READ, which
                // PostgreSQL implements with one snapshot per transaction.
                string pg = duzey switch
                {
                    "READ UNCOMMITTED" => "READ UNCOMMITTED",
                    "READ COMMITTED" => "READ COMMITTED",
                    "REPEATABLE READ" => "REPEATABLE READ",
                    "SNAPSHOT" => "REPEATABLE READ",
                    "SERIALIZABLE" => "SERIALIZABLE",
                    _ => throw new SqlHatasi(102, "Incorrect syntax near '" + duzey + "'.", 15)
                };
                d.Sql = "SET SESSION CHARACTERISTICS AS TRANSACTION ISOLATION LEVEL " + pg;
                return d;
            }
            // DEADLOCK_PRIORITY, NOCOUNT, ANSI_*, QUOTED_IDENTIFIER, ARITHABORT, XACT_ABORT, TEXTSIZE, DATEFORMAT, ...: no-op
            d.Tur = DeyimTuru.Bos;
            // Unlike SQL Server, none of these options has any effect here. XACT_ABORT ON does not
            // abort the transaction on an error, DATEFORMAT does not change how date strings are
            // read, and NOCOUNT does not suppress row counts.
            return d;
        }

        // ---------------------------------------------------------------- result column names
        /// <summary>First keyword of the main statement (after WITH ... AS (...)).</summary>
        private static string AnaDeyimKelimesi(List<Belirtec> l)
        {
            int derinlik = 0;
            foreach (var b in l)
            {
                if (b.AcParantez) derinlik++;
                else if (b.KapaParantez) derinlik--;
                else if (derinlik == 0 && b.Anahtar("SELECT", "INSERT", "UPDATE", "DELETE", "MERGE", "VALUES"))
                    return b.Deger.ToUpperInvariant();
            }
            return null;
        }

        private static readonly string[] SecimListesiSonu =
            { "FROM", "INTO", "WHERE", "GROUP", "HAVING", "ORDER", "UNION", "EXCEPT", "INTERSECT", "FOR", "OPTION" };

        /// <summary>Names SQL Server gives the columns of the statement's (first) result set.</summary>
        internal static List<string> SutunAdlariniBul(List<Belirtec> tum)
        {
            var l = tum.Where(b => !b.BoslukMu).ToList();
            int derinlik = 0, s = -1;
            for (int i = 0; i < l.Count; i++)
            {
                if (l[i].AcParantez) derinlik++;
                else if (l[i].KapaParantez) derinlik--;
                else if (derinlik == 0 && l[i].Anahtar("SELECT")) { s = i; break; }
                else if (derinlik == 0 && l[i].Anahtar("INSERT", "UPDATE", "DELETE", "MERGE")) return null;
            }
            if (s < 0) return null;
            int j = s + 1;
            if (j < l.Count && l[j].Anahtar("DISTINCT", "ALL")) j++;
            if (j < l.Count && l[j].Anahtar("TOP"))
            {
                j++;
                if (j < l.Count && l[j].AcParantez) { int kd = 0; for (; j < l.Count; j++) { if (l[j].AcParantez) kd++; else if (l[j].KapaParantez && --kd == 0) { j++; break; } } }
                else j++;
                if (j < l.Count && l[j].Anahtar("PERCENT")) j++;
                if (j + 1 < l.Count && l[j].Anahtar("WITH") && l[j + 1].Anahtar("TIES")) j += 2;
            }
            var ogeler = new List<List<Belirtec>>();
            var cari = new List<Belirtec>();
            derinlik = 0;
            for (; j < l.Count; j++)
            {
                var b = l[j];
                if (derinlik == 0 && b.Anahtar(SecimListesiSonu)) break;
                if (b.AcParantez) derinlik++;
                else if (b.KapaParantez) { derinlik--; if (derinlik < 0) break; }
                if (derinlik == 0 && b.Nokta(",")) { ogeler.Add(cari); cari = new List<Belirtec>(); continue; }
                cari.Add(b);
            }
            ogeler.Add(cari);
            var adlar = new List<string>();
            foreach (var o in ogeler)
            {
                int n = o.Count;
                if (n == 0) { adlar.Add(""); continue; }
                var son = o[n - 1];
                if (son.Nokta("*")) { adlar.Add("*"); continue; }
                if (n >= 3 && o[n - 2].Anahtar("AS") && (son.Tur == BelirtecTuru.Tanimlayici || son.Tur == BelirtecTuru.Metin))
                { adlar.Add(son.Deger); continue; }
                if (n >= 3 && o[0].Tur == BelirtecTuru.Tanimlayici && o[1].Nokta("=") && !o[0].Anahtar("CASE"))
                { adlar.Add(o[0].Deger); continue; }
                bool zincir = true;
                for (int i = 0; i < n; i++)
                {
                    bool beklenenAd = i % 2 == 0;
                    if (beklenenAd ? o[i].Tur != BelirtecTuru.Tanimlayici : !o[i].Nokta(".")) { zincir = false; break; }
                }
                if (zincir && n % 2 == 1) { adlar.Add(son.Deger); continue; }
                if (n >= 2 && son.Tur == BelirtecTuru.Tanimlayici && !o[n - 2].Nokta(".") && !son.Anahtar("END", "NULL")
                    && (son.Koseli || !son.Anahtar("AS")))
                { adlar.Add(son.Deger); continue; }
                if (n >= 2 && son.Tur == BelirtecTuru.Metin && (o[n - 2].KapaParantez || o[n - 2].Tur == BelirtecTuru.Tanimlayici))
                { adlar.Add(son.Deger); continue; }
                adlar.Add("");
            }
            return adlar;
        }

        // ---------------------------------------------------------------- passes
        private static void Degistir(List<Belirtec> l, int bas, int son, params Belirtec[] yeni)
        {
            l.RemoveRange(bas, son - bas + 1);
            l.InsertRange(bas, yeni);
        }

        /// <summary>WITH (NOLOCK), WITH (UPDLOCK, ROWLOCK), (NOLOCK): removed; UPDLOCK/XLOCK leave a mark for FOR UPDATE.</summary>
        private static void IpuclariniKaldir(List<Belirtec> l)
        {
            for (int i = 0; i < l.Count; i++)
            {
                int ac;
                int bas;
                if (l[i].Anahtar("WITH"))
                {
                    ac = TsqlBelirtecleri.Sonraki(l, i + 1);
                    if (ac < 0 || !l[ac].AcParantez) continue;
                    bas = i;
                }
                else if (l[i].AcParantez)
                {
                    int once = TsqlBelirtecleri.Onceki(l, i - 1);
                    if (once < 0 || l[once].Tur != BelirtecTuru.Tanimlayici || l[once].Anahtar("WITH", "AS", "IN", "VALUES", "EXISTS")) continue;
                    int ic = TsqlBelirtecleri.Sonraki(l, i + 1);
                    if (ic < 0 || !l[ic].Anahtar("NOLOCK", "READUNCOMMITTED", "UPDLOCK", "HOLDLOCK", "ROWLOCK", "XLOCK", "READPAST", "TABLOCK", "TABLOCKX", "PAGLOCK")) continue;
                    int kp = TsqlBelirtecleri.Kapanis(l, i);
                    int sonra = kp < 0 ? -1 : TsqlBelirtecleri.Sonraki(l, kp + 1);
                    if (sonra >= 0 && l[sonra].AcParantez) continue;
                    ac = i; bas = i;
                }
                else continue;
                int ilkIc = TsqlBelirtecleri.Sonraki(l, ac + 1);
                if (ilkIc < 0 || !(l[ilkIc].Tur == BelirtecTuru.Tanimlayici && TabloIpuclari.Contains(l[ilkIc].Deger))) continue;
                int kapa = TsqlBelirtecleri.Kapanis(l, ac);
                if (kapa < 0) continue;
                bool kilit = false;
                for (int j = ac; j <= kapa; j++) if (l[j].Anahtar("UPDLOCK", "XLOCK")) kilit = true;
                var isaret = kilit ? new Belirtec(BelirtecTuru.Bosluk, " ", KilitIsareti) : Belirtec.Bosluk();
                // Apart from the UPDLOCK/XLOCK mark, hints leave no trace. READPAST therefore does
                // not skip rows locked by others, and HOLDLOCK, SERIALIZABLE or TABLOCK take no
                // extra locks, unlike SQL Server.
                Degistir(l, bas, kapa, isaret);
            }
        }

        private static void OptionKaldir(List<Belirtec> l)
        {
            int derinlik = 0;
            for (int i = 0; i < l.Count; i++)
            {
                if (l[i].AcParantez) derinlik++;
                else if (l[i].KapaParantez) derinlik--;
                else if (derinlik == 0 && l[i].Anahtar("OPTION"))
                {
                    int ac = TsqlBelirtecleri.Sonraki(l, i + 1);
                    if (ac < 0 || !l[ac].AcParantez) continue;
                    int kapa = TsqlBelirtecleri.Kapanis(l, ac);
                    if (kapa < 0) continue;
                    // The whole OPTION clause is dropped, so query hints have no effect. For
                    // example, MAXRECURSION no longer bounds a recursive CTE: SQL Server stops at
                    // 100 levels by default, while PostgreSQL has no such limit.
                    Degistir(l, i, kapa, Belirtec.Bosluk());
                }
            }
        }

        private static void CollateKaldir(List<Belirtec> l)
        {
            for (int i = 0; i < l.Count; i++)
            {
                if (!l[i].Anahtar("COLLATE")) continue;
                int ad = TsqlBelirtecleri.Sonraki(l, i + 1);
                if (ad < 0 || l[ad].Tur != BelirtecTuru.Tanimlayici) continue;
                // With COLLATE removed, the comparison or sort uses the collation the column or
                // database already has, not the one the T-SQL named.
                Degistir(l, i, ad, Belirtec.Bosluk());
            }
        }

        /// <summary>INFORMATION_SCHEMA → the emulation schema; @@X → "@@x"(); CURRENT_TIMESTAMP, SYSTEM_USER, USER.</summary>
        private static void AdlariDuzelt(List<Belirtec> l)
        {
            for (int i = 0; i < l.Count; i++)
            {
                var b = l[i];
                int sonra = TsqlBelirtecleri.Sonraki(l, i + 1);
                int once = TsqlBelirtecleri.Onceki(l, i - 1);
                bool noktadanSonra = once >= 0 && l[once].Nokta(".");
                bool noktadanOnce = sonra >= 0 && l[sonra].Nokta(".");
                bool cagri = sonra >= 0 && l[sonra].AcParantez;
                if (b.Tur == BelirtecTuru.Tanimlayici && string.Equals(b.Deger, "INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase) && noktadanOnce && !noktadanSonra)
                    l[i] = new Belirtec(BelirtecTuru.Tanimlayici, "tsql_information_schema", b.Kaynak);
                else if (b.Tur == BelirtecTuru.Global)
                    l[i] = new Belirtec(BelirtecTuru.Ham, "tsql.\"" + b.Deger.ToLowerInvariant() + "\"()", b.Kaynak);
                else if (!noktadanSonra && !noktadanOnce && !cagri && b.Anahtar("CURRENT_TIMESTAMP"))
                    l[i] = new Belirtec(BelirtecTuru.Ham, "getdate()", b.Kaynak);
                else if (!noktadanSonra && !noktadanOnce && !cagri && b.Anahtar("SYSTEM_USER"))
                    l[i] = new Belirtec(BelirtecTuru.Ham, "suser_sname()", b.Kaynak);
                else if (!noktadanSonra && !noktadanOnce && !cagri && b.Anahtar("CURRENT_USER", "SESSION_USER", "USER"))
                    l[i] = new Belirtec(BelirtecTuru.Ham, "user_name()", b.Kaynak);
            }
        }

        /// <summary>Splits the arguments of the call whose "(" is at ac; returns [start,end] index pairs (inclusive).</summary>
        private static List<(int bas, int son)> Argumanlar(List<Belirtec> l, int ac, int kapa)
        {
            var r = new List<(int, int)>();
            int d = 0, bas = ac + 1;
            for (int j = ac + 1; j < kapa; j++)
            {
                if (l[j].AcParantez) d++;
                else if (l[j].KapaParantez) d--;
                else if (d == 0 && l[j].Nokta(",")) { r.Add((bas, j - 1)); bas = j + 1; }
            }
            r.Add((bas, kapa - 1));
            return r;
        }

        private static List<Belirtec> Dilim(List<Belirtec> l, int bas, int son) => l.GetRange(bas, Math.Max(0, son - bas + 1));

        /// <summary>A T-SQL type (tokens) → PostgreSQL type text; karakter: is it a character type.</summary>
        internal static string PgTuru(List<Belirtec> tur, out bool karakter, out bool tarih)
        {
            var k = tur.Where(b => !b.BoslukMu).ToList();
            karakter = false; tarih = false;
            if (k.Count == 0) throw new SqlHatasi(102, "Incorrect syntax near ')'.", 15);
            int adIndeks = 0;
            if (k.Count > 2 && k[1].Nokta(".")) adIndeks = 2;          // sys.int, dbo.x
            string ad = k[adIndeks].Deger.ToLowerInvariant();
            var argumanlar = new List<string>();
            int ac = k.FindIndex(b => b.AcParantez);
            if (ac >= 0) argumanlar = string.Concat(k.Skip(ac + 1).TakeWhile(b => !b.KapaParantez).Select(b => b.Deger)).Split(',').Select(s => s.Trim().ToLowerInvariant()).Where(s => s.Length > 0).ToList();
            string a0 = argumanlar.Count > 0 ? argumanlar[0] : null;
            karakter = KarakterTurleri.Contains(ad);
            tarih = TarihTurleri.Contains(ad);
            switch (ad)
            {
                case "int": case "integer": return "integer";
                case "bigint": return "bigint";
                // tinyint becomes smallint, which accepts negatives and values above 255, while
                // SQL Server's tinyint rejects anything outside 0–255.
                case "smallint": case "tinyint": return "smallint";
                case "bit": return "boolean";
                case "decimal": case "numeric":
                    if (argumanlar.Count == 0) return "numeric(18,0)";
                    return "numeric(" + string.Join(",", argumanlar) + ")";
                case "money": return "numeric(19,4)";
                case "smallmoney": return "numeric(10,4)";
                case "float":
                    return a0 != null && int.TryParse(a0, out int fb) && fb <= 24 ? "real" : "double precision";
                case "real": return "real";
                // timestamp(3) keeps exact milliseconds, while SQL Server rounds datetime to .000,
                // .003 or .007 of a second. smalldatetime is rounded to the second here but to the
                // minute in SQL Server.
                case "datetime": return "timestamp(3)";
                case "smalldatetime": return "timestamp(0)";
                case "datetime2":
                    // datetime2(7), SQL Server's default and maximum precision, is cut to 6
                    // fractional digits here because PostgreSQL timestamps stop at microseconds.
                    return a0 != null && int.TryParse(a0, out int dp) ? "timestamp(" + Math.Min(dp, 6) + ")" : "timestamp(6)";
                case "date": return "date";
                case "time": return "time";
                // timestamptz stores the instant but not the offset it was written with, so a
                // datetimeoffset read back here loses its original offset, unlike SQL Server.
                case "datetimeoffset": return "timestamptz";
                case "char": case "nchar":
                    return "char(" + (a0 == null ? "30" : a0) + ")";
                case "varchar": case "nvarchar":
                    if (a0 == "max") return "text";
                    return "varchar(" + (a0 ?? "30") + ")";
                case "text": case "ntext": case "xml": case "sql_variant": return "text";
                case "sysname": return "varchar(128)";
                case "uniqueidentifier": return "uuid";
                case "varbinary": case "binary": case "image": case "rowversion": case "timestamp": return "bytea";
                default:
                    return string.Concat(k.Select(b => b.Cikti));
            }
        }

        /// <summary>CONVERT(type, x[, style]) / TRY_CONVERT → CAST(...). Character targets go through tsql.convert_metin
        /// (SQL Server's text forms: styles, bit → 0/1, float, datetime), date targets with a style through tsql.convert_tarih.</summary>
        private static void ConvertCevir(List<Belirtec> l)
        {
            for (int i = l.Count - 1; i >= 0; i--)
            {
                if (!l[i].Anahtar("CONVERT", "TRY_CONVERT")) continue;
                int ac = TsqlBelirtecleri.Sonraki(l, i + 1);
                if (ac < 0 || !l[ac].AcParantez) continue;
                int kapa = TsqlBelirtecleri.Kapanis(l, ac);
                if (kapa < 0) continue;
                var args = Argumanlar(l, ac, kapa);
                if (args.Count < 2) continue;
                string tur = PgTuru(Dilim(l, args[0].bas, args[0].son), out bool karakter, out bool tarih);
                var ifade = Dilim(l, args[1].bas, args[1].son);
                var stil = args.Count > 2 ? Dilim(l, args[2].bas, args[2].son) : null;
                // TRY_CONVERT becomes a plain CAST, so a value that cannot be converted raises an
                // error here instead of giving NULL as in SQL Server. A style given for a target
                // that is neither character nor date is silently ignored.
                var yeni = new List<Belirtec> { Belirtec.Ham("CAST(") };
                if (karakter)
                {
                    yeni.Add(Belirtec.Ham("tsql.convert_metin(("));
                    yeni.AddRange(ifade);
                    yeni.Add(Belirtec.Ham("), "));
                    if (stil != null) yeni.AddRange(stil); else yeni.Add(Belirtec.Ham("0"));
                    yeni.Add(Belirtec.Ham(")"));
                }
                else if (tarih && stil != null)
                {
                    yeni.Add(Belirtec.Ham("tsql.convert_tarih(("));
                    yeni.AddRange(ifade);
                    yeni.Add(Belirtec.Ham(")::text, "));
                    yeni.AddRange(stil);
                    yeni.Add(Belirtec.Ham(")"));
                }
                else
                {
                    yeni.Add(Belirtec.Ham("("));
                    yeni.AddRange(ifade);
                    yeni.Add(Belirtec.Ham(")"));
                }
                yeni.Add(Belirtec.Ham(" AS " + tur + ")"));
                Degistir(l, i, kapa, yeni.ToArray());
            }
        }

        /// <summary>CAST(x AS t) / TRY_CAST: T-SQL type names → PostgreSQL; character targets via tsql.convert_metin(x, 0).</summary>
        private static void CastCevir(List<Belirtec> l)
        {
            for (int i = l.Count - 1; i >= 0; i--)
            {
                if (!l[i].Anahtar("CAST", "TRY_CAST")) continue;
                int ac = TsqlBelirtecleri.Sonraki(l, i + 1);
                if (ac < 0 || !l[ac].AcParantez) continue;
                int kapa = TsqlBelirtecleri.Kapanis(l, ac);
                if (kapa < 0) continue;
                int d = 0, asI = -1;
                for (int j = ac + 1; j < kapa; j++)
                {
                    if (l[j].AcParantez) d++;
                    else if (l[j].KapaParantez) d--;
                    else if (d == 0 && l[j].Anahtar("AS")) asI = j;
                }
                if (asI < 0) continue;
                string tur = PgTuru(Dilim(l, asI + 1, kapa - 1), out bool karakter, out _);
                var ifade = Dilim(l, ac + 1, asI - 1);
                // TRY_CAST gets the same treatment as TRY_CONVERT: a failed conversion raises an
                // error here, while SQL Server returns NULL.
                var yeni = new List<Belirtec> { Belirtec.Ham("CAST(") };
                if (karakter) { yeni.Add(Belirtec.Ham("tsql.convert_metin(")); yeni.AddRange(ifade); yeni.Add(Belirtec.Ham(", 0)")); }
                else yeni.AddRange(ifade);
                yeni.Add(Belirtec.Ham(" AS " + tur + ")"));
                Degistir(l, i, kapa, yeni.ToArray());
            }
        }

        /// <summary>DATEADD(day, ...) etc.: the date part becomes a string argument.</summary>
        private static void TarihParcalari(List<Belirtec> l)
        {
            for (int i = 0; i < l.Count; i++)
            {
                if (!l[i].Anahtar("DATEADD", "DATEDIFF", "DATEDIFF_BIG", "DATEPART", "DATENAME", "DATETRUNC")) continue;
                int ac = TsqlBelirtecleri.Sonraki(l, i + 1);
                if (ac < 0 || !l[ac].AcParantez) continue;
                int p = TsqlBelirtecleri.Sonraki(l, ac + 1);
                if (p < 0 || l[p].Tur != BelirtecTuru.Tanimlayici) continue;
                l[p] = new Belirtec(BelirtecTuru.Metin, l[p].Deger.ToLowerInvariant(), l[p].Kaynak);
            }
        }

        /// <summary>CHAR(n)/NCHAR(n) as functions → chr(n) (types were handled by CAST/CONVERT).</summary>
        private static void CharFonksiyonu(List<Belirtec> l)
        {
            for (int i = 0; i < l.Count; i++)
            {
                if (!l[i].Anahtar("CHAR", "NCHAR")) continue;
                int ac = TsqlBelirtecleri.Sonraki(l, i + 1);
                if (ac < 0 || !l[ac].AcParantez) continue;
                l[i] = new Belirtec(BelirtecTuru.Ham, "chr", l[i].Kaynak);
            }
        }

        /// <summary>(SELECT expr FROM ... ORDER BY o FOR XML PATH('')) → (SELECT string_agg((expr)::text, '' ORDER BY o) FROM ...).
        /// STUFF itself is tsql.stuff.</summary>
        private static void ForXmlPath(List<Belirtec> l)
        {
            for (int i = 0; i < l.Count; i++)
            {
                if (!l[i].Anahtar("FOR")) continue;
                int x = TsqlBelirtecleri.Sonraki(l, i + 1);
                if (x < 0 || !l[x].Anahtar("XML")) continue;
                int p = TsqlBelirtecleri.Sonraki(l, x + 1);
                if (p < 0 || !l[p].Anahtar("PATH")) continue;
                int ac = TsqlBelirtecleri.Sonraki(l, p + 1);
                if (ac < 0 || !l[ac].AcParantez) continue;
                int kapa = TsqlBelirtecleri.Kapanis(l, ac);
                if (kapa < 0) continue;
                // the enclosing "(" and the SELECT after it
                int d = 0, ustAc = -1;
                for (int j = i - 1; j >= 0; j--)
                {
                    if (l[j].KapaParantez) d++;
                    else if (l[j].AcParantez) { if (d == 0) { ustAc = j; break; } d--; }
                }
                int s = ustAc < 0 ? TsqlBelirtecleri.Sonraki(l, 0) : TsqlBelirtecleri.Sonraki(l, ustAc + 1);
                if (s < 0 || !l[s].Anahtar("SELECT")) continue;
                // select list, FROM, ORDER BY at depth 0 within s..i
                int from = -1, order = -1;
                d = 0;
                for (int j = s + 1; j < i; j++)
                {
                    if (l[j].AcParantez) d++;
                    else if (l[j].KapaParantez) d--;
                    else if (d == 0 && from < 0 && l[j].Anahtar("FROM")) from = j;
                    else if (d == 0 && l[j].Anahtar("ORDER")) order = j;
                }
                int listeSonu = (from >= 0 ? from : (order >= 0 ? order : i)) - 1;
                var liste = Dilim(l, s + 1, listeSonu);
                // split items
                var ogeler = new List<List<Belirtec>>();
                var cari = new List<Belirtec>();
                d = 0;
                foreach (var b in liste)
                {
                    if (b.AcParantez) d++; else if (b.KapaParantez) d--;
                    if (d == 0 && b.Nokta(",")) { ogeler.Add(cari); cari = new List<Belirtec>(); continue; }
                    cari.Add(b);
                }
                ogeler.Add(cari);
                var ifade = new List<Belirtec>();
                if (ogeler.Count > 1) ifade.Add(Belirtec.Ham("concat("));
                for (int o = 0; o < ogeler.Count; o++)
                {
                    var og = ogeler[o];
                    var anlamli = og.Where(b => !b.BoslukMu).ToList();
                    // Dropping the alias means a named column yields no <name>…</name> element
                    // around each value, as SQL Server's FOR XML PATH would produce. string_agg
                    // also leaves &, < and > as they are, where SQL Server writes them as XML
                    // entities.
                    if (anlamli.Count >= 3 && anlamli[anlamli.Count - 2].Anahtar("AS"))
                        og = og.Take(og.IndexOf(anlamli[anlamli.Count - 2])).ToList();
                    if (o > 0) ifade.Add(Belirtec.Ham(", "));
                    ifade.Add(Belirtec.Ham("("));
                    ifade.AddRange(og);
                    ifade.Add(Belirtec.Ham(")::text"));
                }
                if (ogeler.Count > 1) ifade.Add(Belirtec.Ham(")"));
                List<Belirtec> sira = null;
                if (order >= 0)
                {
                    int by = TsqlBelirtecleri.Sonraki(l, order + 1);
                    sira = Dilim(l, by + 1, i - 1);
                }
                var govde = new List<Belirtec> { Belirtec.Ham("SELECT string_agg(") };
                govde.AddRange(ifade);
                govde.Add(Belirtec.Ham(", ''"));
                if (sira != null) { govde.Add(Belirtec.Ham(" ORDER BY ")); govde.AddRange(sira); }
                govde.Add(Belirtec.Ham(") "));
                if (from >= 0) govde.AddRange(Dilim(l, from, (order >= 0 ? order : i) - 1));
                Degistir(l, s, kapa, govde.ToArray());
                i = s;
            }
        }

        /// <summary>CROSS APPLY → CROSS JOIN LATERAL; OUTER APPLY (...) a → LEFT JOIN LATERAL (...) a ON TRUE.</summary>
        private static void ApplyCevir(List<Belirtec> l)
        {
            for (int i = 0; i < l.Count; i++)
            {
                if (!l[i].Anahtar("CROSS", "OUTER")) continue;
                int a = TsqlBelirtecleri.Sonraki(l, i + 1);
                if (a < 0 || !l[a].Anahtar("APPLY")) continue;
                if (l[i].Anahtar("CROSS")) { Degistir(l, i, a, Belirtec.Ham("CROSS JOIN LATERAL")); continue; }
                int ac = TsqlBelirtecleri.Sonraki(l, a + 1);
                int son = ac;
                if (ac >= 0 && l[ac].AcParantez) son = TsqlBelirtecleri.Kapanis(l, ac);
                if (son < 0) continue;
                int t = TsqlBelirtecleri.Sonraki(l, son + 1);
                if (t >= 0 && l[t].Anahtar("AS")) t = TsqlBelirtecleri.Sonraki(l, t + 1);
                if (t >= 0 && l[t].Tur == BelirtecTuru.Tanimlayici && !l[t].Anahtar("WHERE", "ORDER", "GROUP", "CROSS", "OUTER", "LEFT", "INNER", "JOIN"))
                {
                    son = t;
                    int k = TsqlBelirtecleri.Sonraki(l, t + 1);
                    if (k >= 0 && l[k].AcParantez) son = TsqlBelirtecleri.Kapanis(l, k);
                }
                l.Insert(son + 1, Belirtec.Ham(" ON TRUE"));
                Degistir(l, i, a, Belirtec.Ham("LEFT JOIN LATERAL"));
            }
        }

        /// <summary>T-SQL LIKE → PostgreSQL. Plain patterns: ILIKE (SQL Server's default collation is case-insensitive);
        /// patterns with [..] classes: a case-insensitive regular expression (~*); [_] / [%] only: escaped ILIKE.</summary>
        private static void LikeCevir(List<Belirtec> l)
        {
            for (int i = 0; i < l.Count; i++)
            {
                if (!l[i].Anahtar("LIKE")) continue;
                int once = TsqlBelirtecleri.Onceki(l, i - 1);
                bool degil = once >= 0 && l[once].Anahtar("NOT");
                int p = TsqlBelirtecleri.Sonraki(l, i + 1);
                int kacis = p < 0 ? -1 : TsqlBelirtecleri.Sonraki(l, p + 1);
                bool escapeVar = kacis >= 0 && l[kacis].Anahtar("ESCAPE");
                if (p >= 0 && l[p].Tur == BelirtecTuru.Metin && !escapeVar)
                {
                    string desen = l[p].Deger;
                    if (SinifVar(desen, out bool basitSinif) && !basitSinif)
                    {
                        l[p] = new Belirtec(BelirtecTuru.Metin, LikeRegex(desen), l[p].Kaynak);
                        if (degil) { Degistir(l, once, i, Belirtec.Ham("!~*")); i = once; }
                        else l[i] = Belirtec.Ham("~*");
                    }
                    else
                    {
                        l[p] = new Belirtec(BelirtecTuru.Metin, LikeIlike(desen), l[p].Kaynak);
                        l[i] = Belirtec.Ham("ILIKE");
                    }
                }
                else if (p >= 0 && l[p].Tur == BelirtecTuru.Parametre && !escapeVar)
                {
                    // pattern known only at run time: tsql.like_desen turns it into a regular expression
                    l.Insert(p + 1, Belirtec.Ham(")"));
                    l.Insert(p, Belirtec.Ham("tsql.like_desen("));
                    if (degil) { Degistir(l, once, i, Belirtec.Ham("!~*")); i = once; }
                    else l[i] = Belirtec.Ham("~*");
                }
                else l[i] = Belirtec.Ham("ILIKE");
            }
        }

        /// <summary>Does the LIKE pattern have [..] classes; basit: every class is a single character ([_], [%], [[]).</summary>
        private static bool SinifVar(string desen, out bool basit)
        {
            basit = true;
            bool var = false;
            for (int i = 0; i < desen.Length; i++)
            {
                if (desen[i] != '[') continue;
                int k = desen.IndexOf(']', i + 2 <= desen.Length ? i + 2 : desen.Length);
                if (k < 0) { basit = false; var = true; break; }
                var = true;
                if (k - i - 1 != 1) basit = false;
                i = k;
            }
            return var;
        }

        internal static string LikeIlike(string desen)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < desen.Length; i++)
            {
                char c = desen[i];
                if (c == '\\') { sb.Append("\\\\"); continue; }
                if (c == '[')
                {
                    int k = desen.IndexOf(']', Math.Min(i + 2, desen.Length));
                    if (k == i + 2)
                    {
                        char ic = desen[i + 1];
                        if (ic == '_' || ic == '%' || ic == '\\') sb.Append('\\');
                        sb.Append(ic);
                        i = k;
                        continue;
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>A T-SQL LIKE pattern as an anchored PostgreSQL regular expression (same logic as tsql.like_desen).</summary>
        internal static string LikeRegex(string desen)
        {
            var sb = new StringBuilder("^");
            for (int i = 0; i < desen.Length; i++)
            {
                char c = desen[i];
                if (c == '%') sb.Append(".*");
                else if (c == '_') sb.Append('.');
                else if (c == '[')
                {
                    int k = desen.IndexOf(']', Math.Min(i + 2, desen.Length));
                    if (k < 0) { sb.Append("\\["); continue; }
                    string ic = desen.Substring(i + 1, k - i - 1);
                    var s = new StringBuilder("[");
                    for (int j = 0; j < ic.Length; j++)
                    {
                        char ch = ic[j];
                        if (j == 0 && ch == '^') s.Append('^');
                        else if (ch == '\\' || ch == '[' || ch == ']') s.Append('\\').Append(ch);
                        else s.Append(ch);
                    }
                    s.Append(']');
                    sb.Append(s);
                    i = k;
                }
                else if ("\\.^$|?*+()[]{}".IndexOf(c) >= 0) sb.Append('\\').Append(c);
                else sb.Append(c);
            }
            sb.Append('$');
            return sb.ToString();
        }

        /// <summary>SQL Server sorts NULLs first ascending (last descending): add NULLS FIRST/LAST to every ORDER BY item.</summary>
        private static void OrderByNulls(List<Belirtec> l)
        {
            for (int i = 0; i < l.Count; i++)
            {
                if (!l[i].Anahtar("ORDER")) continue;
                int by = TsqlBelirtecleri.Sonraki(l, i + 1);
                if (by < 0 || !l[by].Anahtar("BY")) continue;
                int d = 0;
                int j = by + 1;
                int ogeBasi = j;
                for (; j <= l.Count; j++)
                {
                    bool bitis = j == l.Count;
                    if (!bitis)
                    {
                        var b = l[j];
                        if (b.AcParantez) { d++; continue; }
                        if (b.KapaParantez) { if (d == 0) bitis = true; else { d--; continue; } }
                        else if (d == 0 && (b.Nokta(",") || b.Nokta(";") || b.Anahtar("OFFSET", "FOR", "LIMIT", "FETCH", "UNION", "EXCEPT", "INTERSECT", "ROWS", "RANGE", "GROUPS", "OPTION")))
                        {
                            if (!b.Nokta(",")) bitis = true;
                            else { if (NullsEkle(l, ogeBasi, j)) j++; ogeBasi = j + 1; continue; }
                        }
                        else continue;
                    }
                    NullsEkle(l, ogeBasi, j);
                    break;
                }
            }
        }

        private static bool NullsEkle(List<Belirtec> l, int bas, int son)
        {
            int s = TsqlBelirtecleri.Onceki(l, son - 1);
            if (s < bas) return false;
            bool azalan = l[s].Anahtar("DESC");
            for (int k = bas; k <= s; k++) if (l[k].Anahtar("NULLS")) return false;
            l.Insert(s + 1, Belirtec.Ham(azalan ? " NULLS LAST" : " NULLS FIRST"));
            return true;
        }

        /// <summary>TOP n / TOP (n) / TOP (@p) / DISTINCT TOP n → LIMIT at the end of that SELECT; UPDLOCK marks → FOR UPDATE
        /// where PostgreSQL allows it (no aggregate, grouping, DISTINCT, join or set operation).</summary>
        private static void TopCevir(List<Belirtec> l)
        {
            for (int s = l.Count - 1; s >= 0; s--)
            {
                if (!l[s].Anahtar("SELECT")) continue;
                // scope end
                int d = 0, son = l.Count;
                bool birlesim = false;
                for (int j = s + 1; j < l.Count; j++)
                {
                    if (l[j].AcParantez) d++;
                    else if (l[j].KapaParantez) { if (d == 0) { son = j; break; } d--; }
                    else if (d == 0 && l[j].Anahtar("UNION", "EXCEPT", "INTERSECT")) { son = j; birlesim = true; break; }
                }
                List<Belirtec> limit = null;
                int t = TsqlBelirtecleri.Sonraki(l, s + 1);
                if (t >= 0 && l[t].Anahtar("DISTINCT", "ALL")) t = TsqlBelirtecleri.Sonraki(l, t + 1);
                if (t >= 0 && t < son && l[t].Anahtar("TOP"))
                {
                    int n = TsqlBelirtecleri.Sonraki(l, t + 1);
                    int nSon = n;
                    List<Belirtec> ifade;
                    if (n >= 0 && l[n].AcParantez) { nSon = TsqlBelirtecleri.Kapanis(l, n); ifade = Dilim(l, n, nSon); }
                    else ifade = Dilim(l, n, n);
                    int sonra = TsqlBelirtecleri.Sonraki(l, nSon + 1);
                    if (sonra >= 0 && l[sonra].Anahtar("PERCENT"))
                        throw new SqlHatasi(102, "TOP ... PERCENT is not supported by this server.", 15);
                    // WITH TIES is consumed, but LIMIT then returns exactly n rows. Rows that tie
                    // with the last one are dropped, whereas SQL Server would return them too.
                    if (sonra >= 0 && l[sonra].Anahtar("WITH")) { int ties = TsqlBelirtecleri.Sonraki(l, sonra + 1); if (ties >= 0 && l[ties].Anahtar("TIES")) nSon = ties; }
                    limit = ifade;
                    int silinen = nSon - t + 1;
                    Degistir(l, t, nSon, Belirtec.Bosluk());
                    son -= silinen - 1;
                }
                bool kilit = false, basit = true;
                d = 0;
                for (int j = s + 1; j < son; j++)
                {
                    var b = l[j];
                    if (b.AcParantez) d++;
                    else if (b.KapaParantez) d--;
                    else if (d == 0 && b.Kaynak == KilitIsareti) kilit = true;
                    else if (d == 0 && (b.Anahtar("GROUP", "HAVING", "DISTINCT", "JOIN", "APPLY") || b.Nokta(","))) { if (!b.Nokta(",") || FromSonrasi(l, s, j)) basit = false; }
                    else if (b.Anahtar("COUNT", "COUNT_BIG", "SUM", "AVG", "MIN", "MAX", "STRING_AGG", "STDEV", "VAR")) basit = false;
                }
                if (birlesim) basit = false;
                if (limit == null && !(kilit && basit)) continue;
                var ek = new List<Belirtec>();
                if (limit != null) { ek.Add(Belirtec.Ham(" LIMIT ")); ek.AddRange(limit); }
                if (kilit && basit) ek.Add(Belirtec.Ham(" FOR UPDATE"));
                ek.Add(Belirtec.Bosluk());
                l.InsertRange(son, ek);
                if (birlesim && limit != null)
                {
                    l.Insert(son + ek.Count, Belirtec.Ham(")"));
                    l.Insert(s, Belirtec.Ham("("));
                }
            }
        }

        private static bool FromSonrasi(List<Belirtec> l, int s, int j)
        {
            int d = 0;
            for (int k = s + 1; k < j; k++)
            {
                if (l[k].AcParantez) d++;
                else if (l[k].KapaParantez) d--;
                else if (d == 0 && l[k].Anahtar("FROM")) return true;
            }
            return false;
        }

        /// <summary>@name → $n (each distinct name once, in order of first use); unknown names → error 137.</summary>
        private static void ParametreleriBagla(List<Belirtec> l, IReadOnlyList<SqlParametresi> verilen, List<SqlParametresi> sira)
        {
            for (int i = 0; i < l.Count; i++)
            {
                if (l[i].Tur != BelirtecTuru.Parametre) continue;
                string ad = l[i].Deger;
                int k = sira.FindIndex(p => string.Equals(p.Ad, ad, StringComparison.OrdinalIgnoreCase));
                if (k < 0)
                {
                    var p = verilen.FirstOrDefault(x => string.Equals(x.Ad, ad, StringComparison.OrdinalIgnoreCase)
                                                        || string.Equals("@" + x.Ad, ad, StringComparison.OrdinalIgnoreCase));
                    if (p == null) throw new SqlHatasi(137, "Must declare the scalar variable \"" + ad + "\".", 15);
                    sira.Add(p);
                    k = sira.Count - 1;
                }
                l[i] = new Belirtec(BelirtecTuru.Ham, "$" + (k + 1).ToString(CultureInfo.InvariantCulture), l[i].Kaynak);
            }
        }
    }
}
