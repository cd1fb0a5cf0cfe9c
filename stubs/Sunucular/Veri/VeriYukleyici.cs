// Part of the SQL Server stand-in (stubs/Sunucular): `Sunucular --veri-yukle DIR` (re)creates the PostgreSQL
// databases behind the stand-in's catalogs (master, sbhastakabul, ahbs), runs in each the emulation layer
// DIR/uyum.sql first, then DIR/master.sql, DIR/sbhastakabul.sql, DIR/ahbs.sql, and fills the application tables
// from DIR/klinik.json. Dates in the seed are relative to the database's local time at load.
using System;
using System.IO;
using Npgsql;
using Sunucular.Veri;

namespace Sunucular
{
    /// <summary>
    /// Calistir drops and recreates all three databases over one connection to the postgres
    /// database before filling any, and reads localtimestamp once there so both seeds share one
    /// reference time. Each database then runs its SQL files on its own connection; missing or
    /// blank files are skipped, and PostgreSQL errors are rethrown naming the file and database.
    /// Connections are unpooled, so disposing one ends its server session.
    /// </summary>
    public static class VeriYukleyici
    {
        private static readonly string[] Veritabanlari = { "master", "sbhastakabul", "ahbs" };

        public static int Calistir(string pgTaban, string veriDizini)
        {
            KlinikDosyasi klinik = KlinikDosyasi.Oku(Path.Combine(veriDizini, "klinik.json"));
            DateTime simdi;
            using (NpgsqlConnection yonetim = new NpgsqlConnection(Baglanti(pgTaban, "postgres")))
            {
                yonetim.Open();
                string olustur = OlusturmaSecenekleri(yonetim);
                foreach (string vt in Veritabanlari)
                {
                    Calistir(yonetim, "DROP DATABASE IF EXISTS " + vt + " WITH (FORCE)");
                    Calistir(yonetim, "CREATE DATABASE " + vt + olustur);
                }
                simdi = (DateTime)Tek(yonetim, "SELECT localtimestamp");
            }
            GoreliTarih tarih = new GoreliTarih(simdi);

            foreach (string vt in Veritabanlari)
            {
                using (NpgsqlConnection c = new NpgsqlConnection(Baglanti(pgTaban, vt)))
                {
                    c.Open();
                    DosyaCalistir(c, Path.Combine(veriDizini, "uyum.sql"));
                    Calistir(c, "CREATE SCHEMA IF NOT EXISTS dbo");
                    DosyaCalistir(c, Path.Combine(veriDizini, vt + ".sql"));
                }
            }

            using (TabloYazici y = new TabloYazici(Baglanti(pgTaban, "sbhastakabul"), "sbhastakabul"))
            {
                SbHastaKabulTohumu.Yaz(Path.Combine(veriDizini, "klinik.json"), klinik, tarih, y);
                y.Bitir();
                y.OzetYaz();
            }
            using (TabloYazici y = new TabloYazici(Baglanti(pgTaban, "ahbs"), "ahbs"))
            {
                AhbsTohumu.Yaz(klinik, tarih, y);
                y.Bitir();
                y.OzetYaz();
            }
            Console.WriteLine("VERI_YUKLENDI " + simdi.ToString("yyyy-MM-ddTHH:mm:ss"));
            return 0;
        }

        private static string Baglanti(string pgTaban, string veritabani)
        {
            NpgsqlConnectionStringBuilder b = new NpgsqlConnectionStringBuilder(pgTaban) { Database = veritabani, Pooling = false };
            return b.ConnectionString;
        }

        /// <summary>UTF-8 databases; the cluster's own collation when it is UTF-8 already, otherwise C.</summary>
        private static string OlusturmaSecenekleri(NpgsqlConnection c)
        {
            using (NpgsqlCommand k = new NpgsqlCommand(
                "SELECT pg_encoding_to_char(encoding), datcollate, datctype FROM pg_database WHERE datname = 'template1'", c))
            using (NpgsqlDataReader r = k.ExecuteReader())
            {
                r.Read();
                bool utf8 = r.GetString(0) == "UTF8";
                string collate = utf8 ? r.GetString(1) : "C", ctype = utf8 ? r.GetString(2) : "C";
                return " TEMPLATE template0 ENCODING 'UTF8' LC_COLLATE '" + collate.Replace("'", "''") + "' LC_CTYPE '" + ctype.Replace("'", "''") + "'";
            }
        }

        /// <summary>Runs a SQL file (several statements allowed) when it exists.</summary>
        private static void DosyaCalistir(NpgsqlConnection c, string yol)
        {
            if (!File.Exists(yol)) return;
            string sql = File.ReadAllText(yol);
            if (string.IsNullOrWhiteSpace(sql)) return;
            try { Calistir(c, sql); }
            catch (PostgresException e) { throw new InvalidOperationException(Path.GetFileName(yol) + " (" + c.Database + "): " + e.Message, e); }
        }

        private static void Calistir(NpgsqlConnection c, string sql)
        {
            using (NpgsqlCommand k = new NpgsqlCommand(sql, c) { CommandTimeout = 300 })
                k.ExecuteNonQuery();
        }

        private static object Tek(NpgsqlConnection c, string sql)
        {
            using (NpgsqlCommand k = new NpgsqlCommand(sql, c))
                return k.ExecuteScalar();
        }
    }
}
