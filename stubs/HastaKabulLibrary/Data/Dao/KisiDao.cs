// Stand-in for the old library's DAOs (HastaKabulLibrary.Data.Dao): the person DAO looks people up by their
// identity number encrypted with the library's own AES (TntCryptoUtils), as the old system stores it in dbo.KSF;
// the unit DAO lists dbo.BIRIM; HastaKabulDao bundles them for ASM.hastaKabulDao.
using System.Collections.Generic;
using System.Linq;
using HastaKabulLibrary.Models;

namespace HastaKabulLibrary.Data.Dao
{
    public class HastaKabulDao
    {
        public KisiDao Kisi { get; } = new KisiDao();
        public AileHekimligiBirimiDao AileHekimligiBirimi { get; } = new AileHekimligiBirimiDao();
    }

    public class AileHekimligiBirimiDao
    {
        /// <summary>Every unit, active or not, with its STS token fields.</summary>
        public List<AileHekimligiBirimi> GetAileHekimligiBirimiList() => Veri.Birimler();

        public AileHekimligiBirimi GetAileHekimligiBirimi(int birimId) =>
            Veri.Oku(Veri.BirimSecimi + "WHERE BIRIMID = @id", Veri.Birim, "@id", birimId).FirstOrDefault();
    }

    public class KisiDao
    {
        public bool KisiKontrol(string tcKimlikNo) =>
            System.Convert.ToInt32(Veri.Tek("SELECT COUNT(*) FROM dbo.KSF WHERE TCKIMLIKNO = @tc", "@tc", TntCryptoUtils.AES128_Encrypt(tcKimlikNo))) > 0;

        public Kisi GetKisi(string tcKimlikNo) => KisileriOku("WHERE TCKIMLIKNO = @tc", "@tc", TntCryptoUtils.AES128_Encrypt(tcKimlikNo)).FirstOrDefault();

        public Kisi GetKisi(int kisiId) => KisileriOku("WHERE KSFID = @id", "@id", kisiId).FirstOrDefault();

        /// <summary>The unit of the person's active, registered (KSFDURUM = 1) link; null when there is none.</summary>
        public int? GetHastaKesinKayitBirimID(int kisiId)
        {
            object birim = Veri.Tek("SELECT MIN(BIRIMID) FROM dbo.HASTA_BIRIM WHERE KSFID = @id AND KSFDURUM = 1 AND DURUM = 1", "@id", kisiId);
            return birim == null ? (int?)null : System.Convert.ToInt32(birim);
        }

        public AileHekimligiBirimi GetHastaKesinKayitBirim(int kisiId)
        {
            int? birimId = GetHastaKesinKayitBirimID(kisiId);
            return birimId == null ? null : new AileHekimligiBirimiDao().GetAileHekimligiBirimi(birimId.Value);
        }

        /// <summary>The person's link to the unit, whatever its state.</summary>
        public HastaBirim GetHastaBirim(int kisiId, int birimId) =>
            Veri.Oku(HastaBirim.Secim + "WHERE KSFID = @k AND BIRIMID = @b ORDER BY HASTABIRIMID DESC", HastaBirim.Oku, "@k", kisiId, "@b", birimId).FirstOrDefault();

        internal List<Kisi> KisileriOku(string kosul, params object[] parametreler)
        {
            // The province is that of the unit the person is registered in (first two digits of the unit code).
            Dictionary<int, string> iller = new Dictionary<int, string>();
            foreach (var (ksf, kod) in Veri.Oku("SELECT hb.KSFID, b.BIRIMKODU FROM dbo.HASTA_BIRIM hb INNER JOIN dbo.BIRIM b ON b.BIRIMID = hb.BIRIMID " +
                "WHERE hb.KSFDURUM = 1 AND hb.DURUM = 1 ORDER BY hb.HASTABIRIMID", r => (Veri.I(r, "KSFID"), Veri.S(r, "BIRIMKODU"))))
                if (!iller.ContainsKey(ksf) && kod != null && kod.Length >= 2) iller[ksf] = kod.Substring(0, 2);
            return Veri.Oku("SELECT KSFID, TCKIMLIKNO, HASTATURU, OLUMDURUM, BIRIMKODU FROM dbo.KSF " + kosul + " ORDER BY KSFID", r =>
            {
                string sifreli = Veri.S(r, "TCKIMLIKNO");
                int id = Veri.I(r, "KSFID");
                return new Kisi { KisiID = id, TcKimlikNoEncrypted = sifreli, TcKimlikNo = Veri.Coz(sifreli), HastaTuru = Veri.I(r, "HASTATURU"),
                    OlumDurum = Veri.B(r, "OLUMDURUM"), BirimKodu = Veri.S(r, "BIRIMKODU"), HekimIl = iller.TryGetValue(id, out string il) ? il : "" };
            }, parametreler);
        }
    }
}
