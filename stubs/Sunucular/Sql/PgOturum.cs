// Part of the SQL Server stand-in (PostgreSQL back end): one client session = one Npgsql connection.
// Every batch is split and translated by TsqlCevirici and run statement by statement; results come back with the
// SQL Server types the program reads (see PgSonucOkuyucu), errors as SqlHatasi with SQL Server numbers (PgHataEslemesi).
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using Npgsql;

namespace Sunucular
{
    public sealed class PgOturum : IVeritabaniOturumu
    {
        /// <summary>Npgsql connection string without Database (e.g. Host=/dir;Port=5433;Username=ortam).</summary>
        public static string TabanBaglanti;

        /// <summary>Emulation functions live in schema tsql, application tables in dbo; tsql comes before pg_catalog
        /// so that COUNT/SUM/AVG and the text "=" get SQL Server's result types and comparison rules.</summary>
        internal const string AramaYolu = "dbo, tsql, pg_catalog, public";

        private static readonly (string katalog, string pg)[] Kataloglar =
            { ("SBHASTAKABUL", "sbhastakabul"), ("AHBS", "ahbs"), ("master", "master") };

        private readonly NpgsqlConnection baglanti;
        private readonly object kilit = new object();
        private int islemDerinligi;
        private readonly List<string> kayitNoktalari = new List<string>();

        public string Veritabani { get; }
        public string Giris { get; }
        public bool IslemVar => islemDerinligi > 0;

        private PgOturum(NpgsqlConnection b, string veritabani, string giris)
        {
            baglanti = b; Veritabani = veritabani; Giris = giris;
        }

        public static IVeritabaniOturumu Ac(string katalog, string giris)
        {
            if (string.IsNullOrWhiteSpace(katalog)) katalog = "master";
            string ad = null, pg = null;
            foreach (var k in Kataloglar)
                if (string.Equals(k.katalog, katalog.Trim(), StringComparison.OrdinalIgnoreCase)) { ad = k.katalog; pg = k.pg; }
            if (ad == null)
                throw new SqlHatasi(4060, "Cannot open database \"" + katalog + "\" requested by the login. The login failed.", 11);
            if (TabanBaglanti == null) throw new InvalidOperationException("PgOturum.TabanBaglanti atanmadı");
            var csb = new NpgsqlConnectionStringBuilder(TabanBaglanti) { Database = pg, SearchPath = AramaYolu, CommandTimeout = 0 };
            string tz = YerelSaatDilimi();
            if (tz != null && string.IsNullOrEmpty(csb.Timezone)) csb.Timezone = tz;
            var b = new NpgsqlConnection(csb.ConnectionString);
            try
            {
                b.Open();
                using var cmd = new NpgsqlCommand("SELECT set_config('tsql.giris', $1, false), set_config('tsql.veritabani', $2, false)", b);
                cmd.Parameters.Add(new NpgsqlParameter { Value = giris ?? "" });
                cmd.Parameters.Add(new NpgsqlParameter { Value = ad });
                cmd.ExecuteNonQuery();
            }
            catch (PostgresException e)
            {
                b.Dispose();
                if (e.SqlState == "3D000")
                    throw new SqlHatasi(4060, "Cannot open database \"" + katalog + "\" requested by the login. The login failed.", 11);
                throw new SqlHatasi(18456, "Login failed for user '" + giris + "'. (" + e.MessageText + ")", 14);
            }
            catch (NpgsqlException e)
            {
                b.Dispose();
                throw new SqlHatasi(18456, "Login failed for user '" + giris + "'. (" + e.Message + ")", 14);
            }
            return new PgOturum(b, ad, giris);
        }

        /// <summary>GETDATE() is local time: the PostgreSQL session gets this process's time zone.</summary>
        private static string YerelSaatDilimi()
        {
            string tz = Environment.GetEnvironmentVariable("TZ");
            if (!string.IsNullOrEmpty(tz)) return tz.TrimStart(':');
            try
            {
                string id = TimeZoneInfo.Local.Id;
                if (id.Contains('/') || id == "UTC") return id;
            }
            catch { }
            return null;
        }

        public List<KomutSonucu> Calistir(string sql, IReadOnlyList<SqlParametresi> parametreler, CancellationToken iptal)
        {
            lock (kilit)
            {
                iptal.ThrowIfCancellationRequested();
                var sonuc = new List<KomutSonucu>();
                foreach (var d in TsqlCevirici.Cevir(sql, parametreler, Veritabani))
                {
                    switch (d.Tur)
                    {
                        case DeyimTuru.Bos: sonuc.Add(new KomutSonucu()); break;
                        case DeyimTuru.IslemBaslat: IslemBaslat(IsolationLevel.Unspecified); sonuc.Add(new KomutSonucu()); break;
                        case DeyimTuru.IslemOnayla: IslemOnayla(); sonuc.Add(new KomutSonucu()); break;
                        case DeyimTuru.IslemGeriAl:
                            // Here a name that is not a known savepoint rolls back the whole
                            // transaction, whereas SQL Server raises error 6401 for a name that is
                            // neither a savepoint nor the transaction's name.
                            if (d.KayitNoktasiAdi != null && kayitNoktalari.Contains(d.KayitNoktasiAdi.ToLowerInvariant()) && IslemVar)
                                Komut("ROLLBACK TO SAVEPOINT " + KayitNoktasiAdi(d.KayitNoktasiAdi));
                            else IslemGeriAl();
                            sonuc.Add(new KomutSonucu());
                            break;
                        case DeyimTuru.KayitNoktasi:
                            if (!IslemVar) throw new SqlHatasi(628, "Cannot issue SAVE TRANSACTION when there is no active transaction.", 16);
                            Komut("SAVEPOINT " + KayitNoktasiAdi(d.KayitNoktasiAdi));
                            kayitNoktalari.Add(d.KayitNoktasiAdi.ToLowerInvariant());
                            sonuc.Add(new KomutSonucu());
                            break;
                        default: sonuc.Add(Yurut(d, iptal)); break;
                    }
                }
                return sonuc;
            }
        }

        private static string KayitNoktasiAdi(string ad) => "\"tsql_" + ad.ToLowerInvariant().Replace("\"", "") + "\"";

        private const string DeyimNoktasi = "tsql_deyim";

        private KomutSonucu Yurut(CevrilmisDeyim d, CancellationToken iptal)
        {
            // In a transaction each statement runs under a savepoint: a failing statement is undone alone and the
            // transaction stays usable, as in SQL Server (PostgreSQL would abort the whole transaction).
            bool noktali = IslemVar;
            if (noktali) Komut("SAVEPOINT " + DeyimNoktasi);
            try
            {
                var ks = new KomutSonucu();
                using (var cmd = new NpgsqlCommand(d.Sql, baglanti) { CommandTimeout = 0 })
                {
                    foreach (var p in d.Parametreler) cmd.Parameters.Add(PgTurEslemesi.Parametre(p));
                    using (iptal.Register(() => { try { cmd.Cancel(); } catch { } }))
                    using (var r = cmd.ExecuteReader())
                    {
                        if (r.FieldCount > 0 && !d.SonucuAt) ks.Kume = PgSonucOkuyucu.Oku(r, d.SutunAdlari, iptal);
                        else while (r.Read()) { }
                        while (r.NextResult()) { while (r.Read()) { } }
                        r.Close();
                        if (d.VeriDegistirir) ks.EtkilenenSatir = Math.Max(0, r.RecordsAffected);
                    }
                }
                if (noktali) Komut("RELEASE SAVEPOINT " + DeyimNoktasi);
                return ks;
            }
            catch (Exception e) when (e is PostgresException || e is NpgsqlException || e is OperationCanceledException
                                      || e is InvalidCastException || e is OverflowException || e is FormatException)
            {
                var pe = e as PostgresException ?? e.InnerException as PostgresException;
                bool iptalEdildi = iptal.IsCancellationRequested;
                if (noktali && baglanti.State == ConnectionState.Open)
                {
                    if (pe != null && (pe.SqlState == "40001" || pe.SqlState == "40P01"))
                    {
                        // a deadlock victim's transaction is rolled back in SQL Server
                        GuvenliKomut("ROLLBACK");
                        islemDerinligi = 0; kayitNoktalari.Clear();
                    }
                    else GuvenliKomut("ROLLBACK TO SAVEPOINT " + DeyimNoktasi + "; RELEASE SAVEPOINT " + DeyimNoktasi);
                }
                if (iptalEdildi) throw new OperationCanceledException("Sorgu iptal edildi", e, iptal);
                if (pe != null) throw PgHataEslemesi.Cevir(pe, d);
                if (e is InvalidCastException || e is OverflowException || e is FormatException)
                    throw new SqlHatasi(8114, "Error converting data type: " + e.Message, 16);   // a parameter value that does not fit its declared type
                throw new SqlHatasi(50000, e.Message, 16);
            }
        }

        private void Komut(string sql)
        {
            try
            {
                using var cmd = new NpgsqlCommand(sql, baglanti) { CommandTimeout = 0 };
                cmd.ExecuteNonQuery();
            }
            catch (PostgresException e) { throw PgHataEslemesi.Cevir(e, null); }
        }

        private void GuvenliKomut(string sql)
        {
            try { using var cmd = new NpgsqlCommand(sql, baglanti) { CommandTimeout = 0 }; cmd.ExecuteNonQuery(); }
            catch { }
        }

        public void IslemBaslat(IsolationLevel duzey)
        {
            lock (kilit)
            {
                if (islemDerinligi > 0) { islemDerinligi++; return; }
                // RepeatableRead maps to PostgreSQL's snapshot-based REPEATABLE READ. A write that
                // clashes with a concurrent one therefore fails with a serialization error, which
                // comes back as deadlock error 1205, where SQL Server's lock-based level would
                // make it wait.
                string pg = duzey switch
                {
                    IsolationLevel.ReadUncommitted => " ISOLATION LEVEL READ UNCOMMITTED",
                    IsolationLevel.ReadCommitted => " ISOLATION LEVEL READ COMMITTED",
                    IsolationLevel.RepeatableRead => " ISOLATION LEVEL REPEATABLE READ",
                    IsolationLevel.Snapshot => " ISOLATION LEVEL REPEATABLE READ",
                    IsolationLevel.Serializable => " ISOLATION LEVEL SERIALIZABLE",
                    _ => ""
                };
                Komut("BEGIN" + pg);
                islemDerinligi = 1;
                kayitNoktalari.Clear();
            }
        }

        public void IslemOnayla()
        {
            lock (kilit)
            {
                if (islemDerinligi == 0)
                    throw new SqlHatasi(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.", 16);
                if (islemDerinligi > 1) { islemDerinligi--; return; }
                islemDerinligi = 0; kayitNoktalari.Clear();
                Komut("COMMIT");
            }
        }

        public void IslemGeriAl()
        {
            lock (kilit)
            {
                if (islemDerinligi == 0)
                    throw new SqlHatasi(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.", 16);
                islemDerinligi = 0; kayitNoktalari.Clear();
                Komut("ROLLBACK");
            }
        }

        public void Dispose()
        {
            lock (kilit)
            {
                try { baglanti.Dispose(); } catch { }
            }
        }
    }
}
