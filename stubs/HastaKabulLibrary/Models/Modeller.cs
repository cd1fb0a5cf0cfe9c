// Stand-in for the old library's models (HastaKabulLibrary.Models): the unit record used everywhere (DAO list,
// table rows, queue results), the person record, the queue-result contract and the enums of the admission rows.
using System;

namespace HastaKabulLibrary.Models
{
    /// <summary>A family-medicine unit (dbo.BIRIM); the STS token is kept encrypted with the library's AES.</summary>
    public class AileHekimligiBirimi
    {
        public int AileHekimligiBirimiID { get; set; }
        public string BirimKodu { get; set; }
        public long CkysBirimKodu { get; set; }
        public string BirimAdi { get; set; }
        public bool Durum { get; set; }
        public bool Silindi { get; set; }
        public bool GorevdeDegil { get; set; }
        public DateTime? StsTokenEndOfDate { get; set; }
        public string StsTokenEncrypted { get; set; }
        /// <summary>The SAML assertion, decrypted on every read.</summary>
        public string StsToken => string.IsNullOrEmpty(StsTokenEncrypted) ? "" : TntCryptoUtils.AES128_Decrypt(StsTokenEncrypted);
    }

    /// <summary>A person of the local register (dbo.KSF); KisiID is the KSFID.</summary>
    public class Kisi
    {
        public int KisiID { get; set; }
        public string TcKimlikNo { get; set; }
        public string TcKimlikNoEncrypted { get; set; }
        public int HastaTuru { get; set; }
        public bool OlumDurum { get; set; }
        public string BirimKodu { get; set; }
        /// <summary>Province code of the registered unit (first two digits of its unit code); empty when unregistered.</summary>
        public string HekimIl { get; set; }
    }

    public class HastaSiraBilgisi
    {
        public int HastaKabulID { get; set; }
        public int SiraNo { get; set; }
    }

    public class HastaSiraVerDonusMesaj
    {
        public bool KayitYapildimi { get; set; }
        public HastaSiraBilgisi HastaSiraBilgisi { get; set; }
        public AileHekimligiBirimi SiraAldigiBirimBilgisi { get; set; }
        public string BilgiMesaji { get; set; }
        public string SoruMesaji { get; set; }
        public bool SoruBekleniyor { get; set; }
    }

    /// <summary>HASTA_KABUL.HASTATIPI.</summary>
    public enum HastaTipi { KesinKayitli = 1, KurumIciMisafir = 2, KurumDisiMisafir = 3 }

    /// <summary>HASTA_KABUL.MISAFIRDURUM (NULL for the unit's own patients).</summary>
    public enum MisafirDurumu { KurumIci = 1, KurumDisi = 2 }

    public enum MisafirYonlendirmeProtokolu { Yok = 0, Protokol1 = 1, Protokol2 = 2 }

    /// <summary>HASTA_KABUL.ISLEMTURU.</summary>
    public enum GidecegiIslemTipi { Muayene = 1, MhrsRandevu = 2 }

    /// <summary>HASTA_KABUL.ISLEMDURUM.</summary>
    public enum IslemDurumu { Bekliyor = 0, Tamamlandi = 1 }

    /// <summary>Disease groups of the HYP follow-ups (the clinic's cbhastaliktipi codes).</summary>
    public enum HypHastalikTuru { Hipertansiyon = 1, Diyabet = 2, KardiyovaskulerRisk = 3, KronikBobrekHastaligi = 4, YasliSagligi = 5, Koah = 6 }
}
