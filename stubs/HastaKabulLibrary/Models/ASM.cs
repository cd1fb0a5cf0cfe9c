// Stand-in for the old library's entry class (HastaKabulLibrary.Models.ASM): database connection check, startup
// (DAOs, application constants, unit parameters), and the contract members the bridge checks; other files add
// the patient flow, KPS and USS members to this partial class.
using System;
using System.Data.SqlClient;
using HastaKabulLibrary.Data;
using HastaKabulLibrary.Data.Dao;
using HastaKabulLibrary.Helper;
using MELIS;

namespace HastaKabulLibrary.Models
{
    public partial class ASM
    {
        /// <summary>Filled by the constructor (the library's startup).</summary>
        public static HastaKabulDao hastaKabulDao;
        /// <summary>The application code sent to USS, encrypted with the library's AES (parameter UygulamaKodu).</summary>
        public static string FirmaKodu;

        public ASM()
        {
            SabitleriYukle();
            ASMBirimKontrol();
        }

        /// <summary>True only when SBHASTAKABUL answers on the configured server.</summary>
        public static bool DatabaseConnect()
        {
            try
            {
                using (SqlConnection c = new SqlConnection(Settings.BaglantiMetni()))
                using (SqlCommand k = new SqlCommand("SELECT 1", c))
                {
                    c.Open();
                    return Convert.ToInt32(k.ExecuteScalar()) == 1;
                }
            }
            catch (SqlException) { return false; }
            catch (InvalidOperationException) { return false; }
        }

        public static void ASMBirimKontrol()
        {
            if (hastaKabulDao == null) hastaKabulDao = new HastaKabulDao();
        }

        /// <summary>Loads the application-wide constants from dbo.PARAMETRELER.</summary>
        public static void SabitleriYukle()
        {
            FirmaKodu = Convert.ToString(Veri.Tek("SELECT MIN(DEGER) FROM dbo.PARAMETRELER WHERE BIRIMID IS NULL AND PARAMETRE = @p", "@p", "UygulamaKodu"));
        }

        /// <summary>A unit's parameter from dbo.PARAMETRELER as stored (the USS credentials encrypted), or null.</summary>
        public static object BirimParametreDegerGetir(AileHekimligiBirimi birim, string parametre) =>
            Veri.Tek("SELECT MIN(DEGER) FROM dbo.PARAMETRELER WHERE BIRIMID = @b AND PARAMETRE = @p", "@b", birim.AileHekimligiBirimiID, "@p", parametre);

        public void BirimParametreKontrol()
        {
            ASMBirimKontrol();
        }

        public enum ArayuzTipi { kiosk_arayuzu = 1, personel_arayuzu = 2 }

        /// <summary>The patient's lab history from the MELIS service.</summary>
        public static class MelisIslemleri
        {
            public static HastaGecmisTetkikListe LaboratuvarGecmisGetir(string kurumKodu, string tcKimlikNo, DateTime baslangic, string servisAdresi)
            {
                MelisWebService servis = new MelisWebService { ServisAdresi = servisAdresi };
                return servis.HastaGecmisZiyaretleriniGetir(new HastaGecmisZiyaretleriniGetirTalep
                    { KurumKodu = kurumKodu, TcKimlikNo = tcKimlikNo, BaslangicTarihi = baslangic, BitisTarihi = DateTime.Now });
            }
        }
    }
}
