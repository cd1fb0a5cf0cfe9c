// Stand-in for the old library's settings (HastaKabulLibrary.Helper.Settings): "Data Source" from settings.ini
// decides where every later connection goes (Windows authentication, catalog SBHASTAKABUL).
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace HastaKabulLibrary.Helper
{
    public static class Settings
    {
        private static readonly Dictionary<string, string> Degerler = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Data Source", @".\SQLEXPRESS" }
        };

        public static void SetValue(string anahtar, string deger)
        {
            lock (Degerler) Degerler[anahtar] = deger;
        }

        public static string GetValue(string anahtar)
        {
            lock (Degerler) return Degerler.TryGetValue(anahtar, out string d) ? d : null;
        }

        /// <summary>The connection string of the local database SBHASTAKABUL.</summary>
        public static string BaglantiMetni()
        {
            return new SqlConnectionStringBuilder
            {
                DataSource = GetValue("Data Source"),
                InitialCatalog = "SBHASTAKABUL",
                IntegratedSecurity = true,
                ConnectTimeout = 5
            }.ConnectionString;
        }
    }
}
