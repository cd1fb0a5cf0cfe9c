// Stand-in network servers for EskiSistemKoprusu (one process): SQL Server over TDS backed by PostgreSQL, SQL Browser.
// Settings come from the environment that stubs/ortam.sh sets: SUNUCULAR_PG (Npgsql base connection string),
// SUNUCULAR_SSPI_GIRIS (the Windows login name integrated logins map to).
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace Sunucular
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string pg = Environment.GetEnvironmentVariable("SUNUCULAR_PG") ?? throw new InvalidOperationException("SUNUCULAR_PG yok");
            if (args.Length == 2 && args[0] == "--veri-yukle")
                return VeriYukleyici.Calistir(pg, Path.GetFullPath(args[1]));
            PgOturum.TabanBaglanti = pg;
            string sspiGiris = Environment.GetEnvironmentVariable("SUNUCULAR_SSPI_GIRIS") ?? "HASTAKABUL\\Yonetici";
            TdsSunucusu.Baslat(IPAddress.Loopback, 1433, sspiGiris, PgOturum.Ac);
            TarayiciSunucusu.Baslat(1434, 1433);
            EskiServis.Baslat(3858);
            UssSunucusu.Baslat(); // USS web service stand-in (Uss/): USS_VEKIL_PORT, USS_PFX, USS_PFX_SIFRE, KPS_KAYIT_DOSYASI
            Console.WriteLine("SUNUCULAR_HAZIR");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
