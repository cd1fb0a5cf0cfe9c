// Part of the SQL Server stand-in (stubs/Sunucular): writes seed rows into one PostgreSQL database with
// parameterised INSERTs inside one transaction, counts them per table, and moves identity sequences past the
// explicit ids at the end.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Npgsql;

namespace Sunucular.Veri
{
    /// <summary>
    /// Opens one connection and one transaction in the constructor, so every Ekle call joins that
    /// transaction and nothing is visible until Bitir commits; disposing without Bitir leaves it
    /// uncommitted, and Npgsql then rolls it back. Bitir looks up identity columns only for the
    /// tables counted in Sayilar, lowercasing their names, and skips a table with no rows because
    /// its max subquery then yields no row.
    /// </summary>
    public sealed class TabloYazici : IDisposable
    {
        private readonly NpgsqlConnection baglanti;
        private readonly NpgsqlTransaction islem;
        private readonly string veritabani;

        /// <summary>Rows written per table, in the order the tables were first written.</summary>
        public readonly List<KeyValuePair<string, int>> Sayilar = new List<KeyValuePair<string, int>>();

        public TabloYazici(string baglantiMetni, string veritabani)
        {
            this.veritabani = veritabani;
            baglanti = new NpgsqlConnection(baglantiMetni);
            baglanti.Open();
            islem = baglanti.BeginTransaction();
        }

        /// <summary>INSERT INTO dbo.tablo; returns the value of donenSutun (e.g. the identity) or null.</summary>
        public object Ekle(string tablo, string donenSutun, params (string Ad, object Deger)[] alanlar)
        {
            StringBuilder sql = new StringBuilder("INSERT INTO dbo.").Append(tablo).Append(" (")
                .Append(string.Join(", ", alanlar.Select(a => a.Ad))).Append(") VALUES (")
                .Append(string.Join(", ", alanlar.Select((a, i) => "$" + (i + 1)))).Append(')');
            if (donenSutun != null) sql.Append(" RETURNING ").Append(donenSutun);
            using (NpgsqlCommand komut = new NpgsqlCommand(sql.ToString(), baglanti, islem))
            {
                foreach ((string Ad, object Deger) alan in alanlar)
                    komut.Parameters.Add(new NpgsqlParameter { Value = alan.Deger ?? DBNull.Value });
                object donen = donenSutun != null ? komut.ExecuteScalar() : null;
                if (donenSutun == null) komut.ExecuteNonQuery();
                Say(tablo);
                return donen;
            }
        }

        public void Ekle(string tablo, params (string Ad, object Deger)[] alanlar)
        {
            Ekle(tablo, null, alanlar);
        }

        private void Say(string tablo)
        {
            string ad = tablo.ToUpperInvariant();
            int i = Sayilar.FindIndex(s => s.Key == ad);
            if (i < 0) Sayilar.Add(new KeyValuePair<string, int>(ad, 1));
            else Sayilar[i] = new KeyValuePair<string, int>(ad, Sayilar[i].Value + 1);
        }

        /// <summary>Moves the identity sequences of the written tables past their largest id, then commits.</summary>
        public void Bitir()
        {
            List<(string Tablo, string Sutun)> kimlikler = new List<(string, string)>();
            using (NpgsqlCommand komut = new NpgsqlCommand(
                "SELECT table_name, column_name FROM information_schema.columns WHERE table_schema = 'dbo' AND is_identity = 'YES' AND table_name = ANY($1)",
                baglanti, islem))
            {
                komut.Parameters.Add(new NpgsqlParameter { Value = Sayilar.Select(s => s.Key.ToLowerInvariant()).ToArray() });
                using (NpgsqlDataReader r = komut.ExecuteReader())
                    while (r.Read()) kimlikler.Add((r.GetString(0), r.GetString(1)));
            }
            foreach ((string tablo, string sutun) in kimlikler)
            {
                string ad = "dbo." + tablo;
                using (NpgsqlCommand komut = new NpgsqlCommand(
                    "SELECT setval(pg_get_serial_sequence($1, $2), m) FROM (SELECT max(" + sutun + ") AS m FROM " + ad + ") x WHERE m IS NOT NULL",
                    baglanti, islem))
                {
                    komut.Parameters.Add(new NpgsqlParameter { Value = ad });
                    komut.Parameters.Add(new NpgsqlParameter { Value = sutun });
                    komut.ExecuteNonQuery();
                }
            }
            islem.Commit();
        }

        public void OzetYaz()
        {
            foreach (KeyValuePair<string, int> s in Sayilar)
                Console.WriteLine("VERI " + veritabani + ".dbo." + s.Key + "=" + s.Value);
        }

        public void Dispose()
        {
            islem.Dispose();
            baglanti.Dispose();
        }
    }
}
