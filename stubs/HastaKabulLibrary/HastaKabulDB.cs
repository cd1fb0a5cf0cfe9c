// Stand-in for the old library's database context (HastaKabulLibrary.HastaKabulDB): Database.Connection is a
// SqlConnection to SBHASTAKABUL (closed until the caller opens it, closed again on Dispose); each table property
// reads its rows from the database on first access. HastaKabulTable and KisiTable are IQueryable.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using HastaKabulLibrary.Data;
using HastaKabulLibrary.Data.Dao;
using HastaKabulLibrary.Helper;
using HastaKabulLibrary.Models;

namespace HastaKabulLibrary
{
    public class HastaKabulDB : IDisposable
    {
        private List<AileHekimligiBirimi> birimler;
        private List<Personel> personel;
        private List<Hekim> hekimler;
        private List<ASE> aseler;
        private List<Baglanti> baglantilar;
        private List<KSF> ksfler;
        private List<HastaBirim> hastaBirimleri;
        private List<Parametre> parametreler;

        public HastaKabulDB()
        {
            Database = new VeritabaniBaglantisi { Connection = new SqlConnection(Settings.BaglantiMetni()) };
        }

        public VeritabaniBaglantisi Database { get; }

        public List<AileHekimligiBirimi> AileHekimligiBirimiTable => birimler ?? (birimler = Veri.Birimler());

        public List<Personel> PersonelTable => personel ?? (personel = Veri.Oku(
            "SELECT PERSONELID, TCKIMLIKNO, ADI, SOYADI, DURUM, SILINDI FROM dbo.PERSONEL ORDER BY PERSONELID",
            r => new Personel { PersonelID = Veri.I(r, "PERSONELID"), TcKimlikNoEncrypted = Veri.S(r, "TCKIMLIKNO"), Adi = Veri.S(r, "ADI"),
                Soyadi = Veri.S(r, "SOYADI"), Durum = Veri.B(r, "DURUM"), Silindi = Veri.B(r, "SILINDI") }));

        public List<Hekim> HekimTable => hekimler ?? (hekimler = Veri.Oku(
            "SELECT HEKIMID, PERSONELID, BIRIMID, KIMLIKNO, HEKIMKODU, DURUM, SILINDI FROM dbo.HEKIM ORDER BY HEKIMID",
            r => new Hekim { HekimID = Veri.I(r, "HEKIMID"), PersonelID = Veri.I(r, "PERSONELID"), AileHekimligiBirimiID = Veri.I(r, "BIRIMID"),
                KimlikNo = Veri.S(r, "KIMLIKNO"), HekimKodu = Veri.S(r, "HEKIMKODU"), Durum = Veri.B(r, "DURUM"), Silindi = Veri.B(r, "SILINDI") }));

        public List<ASE> ASETable => aseler ?? (aseler = Veri.Oku(
            "SELECT ASEID, PERSONELID, BIRIMID, DURUM, SILINDI FROM dbo.ASE ORDER BY ASEID",
            r => new ASE { ASEID = Veri.I(r, "ASEID"), PersonelID = Veri.I(r, "PERSONELID"), AileHekimligiBirimiID = Veri.I(r, "BIRIMID"),
                Durum = Veri.B(r, "DURUM"), Silindi = Veri.B(r, "SILINDI") }));

        public List<Baglanti> BaglantiTable => baglantilar ?? (baglantilar = Veri.Oku(
            "SELECT BAGLANTIID, DBNAME, DBSOURCE, DURUM FROM dbo.BAGLANTI ORDER BY BAGLANTIID",
            r => new Baglanti { BaglantiID = Veri.I(r, "BAGLANTIID"), DBNameEncrypted = Veri.S(r, "DBNAME"),
                DBSourceEncrypted = Veri.S(r, "DBSOURCE"), Durum = Veri.B(r, "DURUM") }));

        public List<KSF> KsfTable => ksfler ?? (ksfler = Veri.Oku(
            "SELECT KSFID, TCKIMLIKNO, ADI, SOYADI, BIRIMKODU, HASTATURU, OLUMDURUM, DOGUMTARIHI, KAYITTARIHI FROM dbo.KSF ORDER BY KSFID",
            r => new KSF { KSFID = Veri.I(r, "KSFID"), TCKIMLIKNO = Veri.S(r, "TCKIMLIKNO"), ADI = Veri.S(r, "ADI"), SOYADI = Veri.S(r, "SOYADI"),
                BIRIMKODU = Veri.S(r, "BIRIMKODU"), HASTATURU = Veri.I(r, "HASTATURU"), OLUMDURUM = Veri.B(r, "OLUMDURUM"),
                DOGUMTARIHI = Veri.T(r, "DOGUMTARIHI"), KAYITTARIHI = Veri.T(r, "KAYITTARIHI") }));

        public List<HastaBirim> HastaBirimTable => hastaBirimleri ?? (hastaBirimleri = Veri.Oku(HastaBirim.Secim + "ORDER BY HASTABIRIMID", HastaBirim.Oku));

        public List<Parametre> ParametrelerTable => parametreler ?? (parametreler = Veri.Oku(
            "SELECT PARAMETRELERID, BIRIMID, PARAMETRE, DEGER FROM dbo.PARAMETRELER ORDER BY PARAMETRELERID",
            r => new Parametre { ParametrelerID = Veri.I(r, "PARAMETRELERID"), AileHekimligiBirimiID = Veri.I(r, "BIRIMID"),
                ParametreAdi = Veri.S(r, "PARAMETRE"), Deger = Veri.S(r, "DEGER") }));

        /// <summary>The admissions, read at every access.</summary>
        public IQueryable<HastaKabul> HastaKabulTable => Veri.Oku(
            "SELECT h.HASTA_KABULID, h.KSFID, h.BIRIMID, h.SIRANO, h.KAYITTARIHI, h.MHRSRANDEVUNO, h.SILINDI, b.BIRIMKODU " +
            "FROM dbo.HASTA_KABUL h LEFT JOIN dbo.BIRIM b ON b.BIRIMID = h.BIRIMID ORDER BY h.HASTA_KABULID",
            r => new HastaKabul { HastaKabulID = Veri.I(r, "HASTA_KABULID"), KisiID = Veri.I(r, "KSFID"), AileHekimligiBirimiID = Veri.I(r, "BIRIMID"),
                SiraNo = Veri.I(r, "SIRANO"), KAYITTARIHI = Veri.T(r, "KAYITTARIHI") ?? DateTime.MinValue, MhrsRandevuNo = Veri.S(r, "MHRSRANDEVUNO"),
                Silindi = Veri.B(r, "SILINDI"), ENCOUNTER = new HastaKabulEncounter { WARD = Veri.S(r, "BIRIMKODU") } }).AsQueryable();

        /// <summary>The people of the local register, read at every access.</summary>
        public IQueryable<Kisi> KisiTable => new KisiDao().KisileriOku(null).AsQueryable();

        public void Dispose() => Database.Connection.Dispose();
    }

    public sealed class VeritabaniBaglantisi
    {
        public SqlConnection Connection { get; internal set; }
    }

    public class Personel
    {
        public int PersonelID { get; set; }
        public string TcKimlikNoEncrypted { get; set; }
        public string Adi { get; set; }
        public string Soyadi { get; set; }
        public bool Durum { get; set; }
        public bool Silindi { get; set; }
    }

    public class Hekim
    {
        public int HekimID { get; set; }
        public int PersonelID { get; set; }
        public int AileHekimligiBirimiID { get; set; }
        /// <summary>The physician's identity number, in plain text.</summary>
        public string KimlikNo { get; set; }
        public string HekimKodu { get; set; }
        public bool Durum { get; set; }
        public bool Silindi { get; set; }
    }

    public class ASE
    {
        public int ASEID { get; set; }
        public int PersonelID { get; set; }
        public int AileHekimligiBirimiID { get; set; }
        public bool Durum { get; set; }
        public bool Silindi { get; set; }
    }

    public class Baglanti
    {
        public int BaglantiID { get; set; }
        public string DBNameEncrypted { get; set; }
        public string DBSourceEncrypted { get; set; }
        public bool Durum { get; set; }
    }

    public class KSF
    {
        public int KSFID { get; set; }
        public string TCKIMLIKNO { get; set; }
        public string ADI { get; set; }
        public string SOYADI { get; set; }
        public string BIRIMKODU { get; set; }
        public int HASTATURU { get; set; }
        public bool OLUMDURUM { get; set; }
        public DateTime? DOGUMTARIHI { get; set; }
        public DateTime? KAYITTARIHI { get; set; }
    }

    public class HastaBirim
    {
        internal const string Secim = "SELECT HASTABIRIMID, KSFID, BIRIMID, KSFDURUM, DURUM, KAYITTARIHI, GUNCELLEMETARIHI FROM dbo.HASTA_BIRIM ";

        public int HASTABIRIMID { get; set; }
        public int KSFID { get; set; }
        public int BIRIMID { get; set; }
        public int KSFDURUM { get; set; }
        public bool DURUM { get; set; }
        public DateTime? KAYITTARIHI { get; set; }
        public DateTime? GUNCELLEMETARIHI { get; set; }

        internal static HastaBirim Oku(IDataRecord r) => new HastaBirim
        {
            HASTABIRIMID = Veri.I(r, "HASTABIRIMID"), KSFID = Veri.I(r, "KSFID"), BIRIMID = Veri.I(r, "BIRIMID"), KSFDURUM = Veri.I(r, "KSFDURUM"),
            DURUM = Veri.B(r, "DURUM"), KAYITTARIHI = Veri.T(r, "KAYITTARIHI"), GUNCELLEMETARIHI = Veri.T(r, "GUNCELLEMETARIHI")
        };
    }

    public class Parametre
    {
        public int ParametrelerID { get; set; }
        /// <summary>0 for the application-wide parameters.</summary>
        public int AileHekimligiBirimiID { get; set; }
        public string ParametreAdi { get; set; }
        public string Deger { get; set; }
    }

    public class HastaKabul
    {
        public int HastaKabulID { get; set; }
        public int KisiID { get; set; }
        public int AileHekimligiBirimiID { get; set; }
        public int SiraNo { get; set; }
        public DateTime KAYITTARIHI { get; set; }
        public string MhrsRandevuNo { get; set; }
        public bool Silindi { get; set; }
        public HastaKabulEncounter ENCOUNTER { get; set; }
    }

    /// <summary>The visit behind an admission; WARD is the unit code it was queued in.</summary>
    public class HastaKabulEncounter
    {
        public string WARD { get; set; }
    }
}
