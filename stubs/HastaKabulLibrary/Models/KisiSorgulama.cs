// Stand-in for the old library's patient lookup (HastaKabulLibrary.Models.ASM: KisiSorgula, +GelenHastaBilgileri,
// +KioskIslemleri): the person is found in dbo.KSF by the identity number encrypted with the library's AES; a person
// registered in an open unit goes to that unit, anyone else is a guest (in-institution when registered in a unit here
// that cannot serve, else out-of-institution) whose candidates are the open units and whose referral protocol is the
// application parameter MisafirYonlendirmeProtokolu (1: queued directly, 2: sent to the staff desk). The kiosk lookup
// writes its LOG row as the old application does ("GetKisi: ...").
using System;
using System.Collections.Generic;
using System.Linq;
using HastaKabulLibrary.Data;
using HastaKabulLibrary.Data.Dao;

namespace HastaKabulLibrary.Models
{
    public partial class ASM
    {
        /// <summary>The answer of the kiosk lookup: Mesaj is the warning shown on the kiosk, empty when the person can be served.</summary>
        public class KioskSorguSonucu
        {
            public string Mesaj;
        }

        /// <summary>The person at the kiosk or desk, as the queue methods take them.</summary>
        public class GelenHastaBilgileri
        {
            /// <summary>The person of the last kiosk lookup.</summary>
            public static GelenHastaBilgileri GelenHastaBilgisi { get; set; }

            internal string TcKimlikNo;
            public int KisiID { get; set; }
            public Kisi Kisi { get; set; }
            public bool YeniGelenKisi { get; set; }
            public bool KesinKayitlimi { get; set; }
            public AileHekimligiBirimi KesinKayitBirimBilgisi { get; set; }
            public bool KurumIciMisafir { get; set; }
            public bool KurumDisiMisafir { get; set; }
            public List<AileHekimligiBirimi> MisafirSiraAlacagiBirimler { get; set; } = new List<AileHekimligiBirimi>();
            public MisafirYonlendirmeProtokolu MisafirYonlendirmeProtokolu { get; set; }
            public AileHekimligiBirimi SiraAlacagiBirim { get; set; }
            public GidecegiIslemTipi GidecegiIslemTipi { get; set; }
            public IslemiYapan GidecegiIslemTipineKimBakiyor { get; set; }
            public HastaUssBirimi USSHastaBirimBilgisi { get; set; }
            public string HataAciklama { get; set; }
        }

        /// <summary>The registration USS reported for the person, as the local register keeps it (KSF.BIRIMKODU, CKYS code).</summary>
        public class HastaUssBirimi
        {
            public long BirimKodu { get; set; }
            public bool KurumdaKayitli { get; set; }
        }

        public static KioskSorguSonucu KisiSorgula(string tcKimlikNo, ArayuzTipi arayuz)
        {
            GelenHastaBilgileri hasta = HastaBul(tcKimlikNo, 0);
            GelenHastaBilgileri.GelenHastaBilgisi = hasta;
            Log("HASTAKABUL", hasta.Kisi == null ? "GetKisi: kişi bulunamadı" : "GetKisi: kişi bulundu", tcKimlikNo);
            return new KioskSorguSonucu { Mesaj = hasta.HataAciklama ?? "" };
        }

        internal static GelenHastaBilgileri HastaBul(string tcKimlikNo, int kisiId)
        {
            KisiDao dao = new KisiDao();
            GelenHastaBilgileri h = new GelenHastaBilgileri { TcKimlikNo = tcKimlikNo };
            h.Kisi = kisiId > 0 ? dao.GetKisi(kisiId) : dao.GetKisi(tcKimlikNo);
            if (h.Kisi == null)
            {
                h.YeniGelenKisi = true;
                h.HataAciklama = "Kişi yerel kayıtlarda yok; KPS'ten kişi kaydı açılmadan sıra verilemez.";
                return h;
            }
            h.KisiID = h.Kisi.KisiID;
            if (!string.IsNullOrEmpty(h.Kisi.TcKimlikNo)) h.TcKimlikNo = h.Kisi.TcKimlikNo;
            List<AileHekimligiBirimi> birimler = Veri.Birimler();
            long.TryParse(h.Kisi.BirimKodu, out long ussKodu);
            h.USSHastaBirimBilgisi = new HastaUssBirimi { BirimKodu = ussKodu, KurumdaKayitli = birimler.Any(b => b.CkysBirimKodu == ussKodu) };
            AileHekimligiBirimi kesin = dao.GetHastaKesinKayitBirim(h.KisiID);
            if (kesin != null && Acik(kesin))
            {
                h.KesinKayitlimi = true;
                h.KesinKayitBirimBilgisi = h.SiraAlacagiBirim = kesin;
                h.MisafirYonlendirmeProtokolu = MisafirYonlendirmeProtokolu.Protokol1;
            }
            else
            {
                h.KurumIciMisafir = kesin != null;
                h.KurumDisiMisafir = kesin == null;
                h.MisafirSiraAlacagiBirimler = birimler.Where(Acik).ToList();
                int.TryParse(Convert.ToString(Veri.Tek("SELECT MIN(DEGER) FROM dbo.PARAMETRELER WHERE BIRIMID IS NULL AND PARAMETRE = @p",
                    "@p", "MisafirYonlendirmeProtokolu")), out int protokol);
                h.MisafirYonlendirmeProtokolu = (MisafirYonlendirmeProtokolu)protokol;
            }
            h.HataAciklama = h.Kisi.OlumDurum ? "Kişi ölü olarak kayıtlı; sıra verilemez."
                : BugunkuKabul(h.KisiID) > 0 ? "Hastanın bugün için sırası zaten var."
                : !h.KesinKayitlimi && h.MisafirSiraAlacagiBirimler.Count == 0 ? "Sıra alınabilecek açık birim yok." : null;
            if (h.HataAciklama != null) h.MisafirYonlendirmeProtokolu = MisafirYonlendirmeProtokolu.Yok;
            return h;
        }

        internal static bool Acik(AileHekimligiBirimi b) => b.Durum && !b.Silindi && !b.GorevdeDegil;

        internal const string Bugun = " AND (SILINDI = 0 OR SILINDI IS NULL) AND KAYITTARIHI >= CONVERT(date, GETDATE()) AND KAYITTARIHI < DATEADD(day, 1, CONVERT(date, GETDATE()))";

        internal static int BugunkuKabul(int kisiId) => Convert.ToInt32(Veri.Tek("SELECT COUNT(*) FROM dbo.HASTA_KABUL WHERE KSFID = @k" + Bugun, "@k", kisiId));

        /// <summary>A LOG row as the old application writes it: the text and the person's number encrypted.</summary>
        internal static void Log(string tur, string aciklama, string tcKimlikNo) =>
            Veri.Tek("INSERT INTO dbo.LOG (ISLEMTURU, ACIKLAMA, ISLEMYAPILANKISITC, KAYITTARIHI) VALUES (@t, @a, @k, @z)",
                "@t", tur, "@a", TntCryptoUtils.AES128_Encrypt(aciklama), "@k", TntCryptoUtils.AES128_Encrypt(tcKimlikNo), "@z", DateTime.Now);

        public class KioskIslemleri
        {
            /// <summary>The kiosk's physician queue: lookup, the unit (own, else chosen by the guest protocol), the queue row.</summary>
            public static HastaSiraVerDonusMesaj HekimHastaKabulSiraVer(string tcKimlikNo)
            {
                KioskSorguSonucu sorgu = KisiSorgula(tcKimlikNo, ArayuzTipi.kiosk_arayuzu);
                GelenHastaBilgileri h = GelenHastaBilgileri.GelenHastaBilgisi;
                if (sorgu.Mesaj.Length > 0) return new HastaSiraVerDonusMesaj { BilgiMesaji = sorgu.Mesaj };
                h.SiraAlacagiBirim = h.SiraAlacagiBirim ?? GenelIslemler.MisafirHastaProtokolKontroluV2(h.MisafirYonlendirmeProtokolu, h.MisafirSiraAlacagiBirimler, h);
                h.GidecegiIslemTipi = GidecegiIslemTipi.Muayene;
                h.GidecegiIslemTipineKimBakiyor = IslemiYapan.Hekim;
                return GenelIslemler.SiraVerV2(h, ArayuzTipi.kiosk_arayuzu);
            }
        }
    }

    /// <summary>Who attends to the chosen service.</summary>
    public enum IslemiYapan { Hekim = 1, Ase = 2 }
}
