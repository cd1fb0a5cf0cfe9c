// Stand-in for the old library's queue operations (HastaKabulLibrary.Models.ASM+GenelIslemler): the patient's details
// for the desk, the guest protocol's choice among candidate units, a unit's working hours (unit parameters
// CalismaSaatiBaslangic/CalismaSaatiBitis, "HH:mm"; a unit without them is always open), and the queue itself: one
// dbo.HASTA_KABUL row with the unit's next SIRANO of the day and its LOG row ("SiraVer: ..."), in one transaction.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using HastaKabulLibrary.Data;
using HastaKabulLibrary.Helper;

namespace HastaKabulLibrary.Models
{
    public partial class ASM
    {
        public class Protokol1SiraSonucu
        {
            public HastaSiraVerDonusMesaj HastaSiraVerDonusMesaj { get; set; }
        }

        public class CalismaSaatiSonucu
        {
            public GelisSaati HastaninGeldigiSaat { get; set; }
            public DateTime Saat { get; set; }
            public string CalismaBaslangic { get; set; }
            public string CalismaBitis { get; set; }
            public string Mesaj { get; set; }
        }

        public enum GelisSaati { CalismaSaatiIcinde = 1, CalismaSaatiDisinda = 2 }

        public static class GenelIslemler
        {
            /// <summary>The person for the desk; kisiId &gt; 0 takes the KSF row by id instead of the identity number.</summary>
            public static GelenHastaBilgileri HastaBilgileriGetirV2(string tcKimlikNo, ArayuzTipi arayuz, int kisiId) => HastaBul(tcKimlikNo, kisiId);

            /// <summary>Protocol 1: the candidate with the fewest live admissions today; protocol 2: the candidate the
            /// guest was last admitted to, else as protocol 1; no protocol: none.</summary>
            public static AileHekimligiBirimi MisafirHastaProtokolKontroluV2(MisafirYonlendirmeProtokolu protokol, List<AileHekimligiBirimi> adaylar, GelenHastaBilgileri hasta)
            {
                List<AileHekimligiBirimi> acik = adaylar.Where(Acik).ToList();
                if (protokol == MisafirYonlendirmeProtokolu.Yok || acik.Count == 0) return null;
                Dictionary<int, int> yuk = Veri.Oku("SELECT BIRIMID, COUNT(*) AS SAYI FROM dbo.HASTA_KABUL WHERE 1 = 1" + Bugun + " GROUP BY BIRIMID",
                    r => (Veri.I(r, "BIRIMID"), Veri.I(r, "SAYI"))).ToDictionary(x => x.Item1, x => x.Item2);
                object son = protokol == MisafirYonlendirmeProtokolu.Protokol2
                    ? Veri.Tek("SELECT TOP 1 BIRIMID FROM dbo.HASTA_KABUL WHERE KSFID = @k ORDER BY KAYITTARIHI DESC", "@k", hasta.KisiID) : null;
                return acik.FirstOrDefault(b => son != null && b.AileHekimligiBirimiID == Convert.ToInt32(son))
                    ?? acik.OrderBy(b => yuk.TryGetValue(b.AileHekimligiBirimiID, out int n) ? n : 0).ThenBy(b => b.AileHekimligiBirimiID).First();
            }

            public static CalismaSaatiSonucu BiriminCalismaSaatleriUygunMuV2(AileHekimligiBirimi birim, DateTime saat)
            {
                string bas = Convert.ToString(BirimParametreDegerGetir(birim, "CalismaSaatiBaslangic")), bit = Convert.ToString(BirimParametreDegerGetir(birim, "CalismaSaatiBitis"));
                bool tanimli = TimeSpan.TryParseExact(bas, "hh\\:mm", CultureInfo.InvariantCulture, out TimeSpan b)
                    & TimeSpan.TryParseExact(bit, "hh\\:mm", CultureInfo.InvariantCulture, out TimeSpan e);
                bool uygun = !tanimli || (saat.TimeOfDay >= b && saat.TimeOfDay < e);
                return new CalismaSaatiSonucu { Saat = saat, CalismaBaslangic = bas, CalismaBitis = bit,
                    HastaninGeldigiSaat = uygun ? GelisSaati.CalismaSaatiIcinde : GelisSaati.CalismaSaatiDisinda,
                    Mesaj = uygun ? "" : "Birimin çalışma saatleri " + bas + "-" + bit + "; bu saatte sıra verilemez." };
            }

            /// <summary>Queues a patient whose protocol is 1 in SiraAlacagiBirim, a candidate or the own unit; the service
            /// (GidecegiIslemTipi) must have been chosen.</summary>
            public static Protokol1SiraSonucu Protokol1SiraVerV2(GelenHastaBilgileri hasta) =>
                new Protokol1SiraSonucu { HastaSiraVerDonusMesaj = SiraVer(hasta, ArayuzTipi.kiosk_arayuzu, true) };

            /// <summary>Queues the patient in SiraAlacagiBirim; on the kiosk a guest must have protocol 1, and a unit that
            /// lets the patient choose the service asks first when no service was chosen.</summary>
            public static HastaSiraVerDonusMesaj SiraVerV2(GelenHastaBilgileri hasta, ArayuzTipi arayuz) => SiraVer(hasta, arayuz, false);

            private static HastaSiraVerDonusMesaj SiraVer(GelenHastaBilgileri h, ArayuzTipi arayuz, bool protokol1)
            {
                AileHekimligiBirimi birim = h.SiraAlacagiBirim;
                HastaSiraVerDonusMesaj m = new HastaSiraVerDonusMesaj { SiraAldigiBirimBilgisi = birim };
                bool kendi = h.KesinKayitlimi && birim?.AileHekimligiBirimiID == h.KesinKayitBirimBilgisi?.AileHekimligiBirimiID;
                if (!string.IsNullOrEmpty(h.HataAciklama)) m.BilgiMesaji = h.HataAciklama;
                else if (birim == null || !Acik(birim) || !kendi && !h.MisafirSiraAlacagiBirimler.Any(a => a.AileHekimligiBirimiID == birim.AileHekimligiBirimiID))
                    m.BilgiMesaji = "Seçilen birim hastanın gidebileceği birimlerden değil.";
                else if ((protokol1 || arayuz == ArayuzTipi.kiosk_arayuzu) && h.MisafirYonlendirmeProtokolu != MisafirYonlendirmeProtokolu.Protokol1)
                    m.BilgiMesaji = "Misafir hasta personele yönlendirilir; kiosktan doğrudan kayıt yapılmaz.";
                else if (h.GidecegiIslemTipi == 0 && (protokol1 || Convert.ToString(BirimParametreDegerGetir(birim, "cbHizmetTalebiHastaSecsinV2")) != "0"
                    || Convert.ToString(BirimParametreDegerGetir(birim, "cbhizmettalebi")) != "0"))
                {
                    m.SoruBekleniyor = true;
                    m.SoruMesaji = m.BilgiMesaji = "Hizmet talebinizi seçiniz.";
                }
                else
                {
                    CalismaSaatiSonucu saat = GenelIslemler.BiriminCalismaSaatleriUygunMuV2(birim, DateTime.Now);
                    if (saat.HastaninGeldigiSaat != GelisSaati.CalismaSaatiIcinde) m.BilgiMesaji = saat.Mesaj;
                    else KabulYaz(h, birim, kendi, m);
                }
                return m;
            }

            private static void KabulYaz(GelenHastaBilgileri h, AileHekimligiBirimi birim, bool kendi, HastaSiraVerDonusMesaj m)
            {
                using (SqlConnection c = new SqlConnection(Settings.BaglantiMetni()))
                {
                    c.Open();
                    using (SqlTransaction t = c.BeginTransaction(IsolationLevel.Serializable))
                    {
                        Func<string, object[], object> tek = (sql, p) => { using (SqlCommand k = Veri.Komut(c, sql, p)) { k.Transaction = t; return k.ExecuteScalar(); } };
                        if (Convert.ToInt32(tek("SELECT COUNT(*) FROM dbo.HASTA_KABUL WHERE KSFID = @k" + Bugun, new object[] { "@k", h.KisiID })) > 0)
                        {
                            m.BilgiMesaji = "Hastanın bugün için sırası zaten var.";
                            return;
                        }
                        int sira = Convert.ToInt32(tek("SELECT ISNULL(MAX(SIRANO), 0) + 1 FROM dbo.HASTA_KABUL WHERE BIRIMID = @b" + Bugun, new object[] { "@b", birim.AileHekimligiBirimiID }));
                        int tip = kendi ? (int)HastaTipi.KesinKayitli : h.KurumIciMisafir ? (int)HastaTipi.KurumIciMisafir : (int)HastaTipi.KurumDisiMisafir;
                        int id = Convert.ToInt32(tek("INSERT INTO dbo.HASTA_KABUL (KSFID, BIRIMID, SIRANO, KAYITTARIHI, ISLEMTURU, KSFDURUM, HASTATIPI, MISAFIRDURUM, ISLEMDURUM, SILINDI) " +
                            "VALUES (@k, @b, @s, GETDATE(), @i, @d, @h, NULLIF(@m, 0), 0, 0); SELECT CAST(SCOPE_IDENTITY() AS int)", new object[] { "@k", h.KisiID, "@b", birim.AileHekimligiBirimiID,
                            "@s", sira, "@i", h.GidecegiIslemTipi == 0 ? (int)GidecegiIslemTipi.Muayene : (int)h.GidecegiIslemTipi, "@d", kendi ? 1 : 0, "@h", tip, "@m", tip - 1 }));
                        tek("INSERT INTO dbo.LOG (ISLEMTURU, ACIKLAMA, ISLEMYAPILANKISITC, KAYITTARIHI) VALUES ('SIRA', @a, @k, GETDATE())", new object[] {
                            "@a", TntCryptoUtils.AES128_Encrypt("SiraVer: muayene sırası verildi, birim " + birim.BirimKodu + ", sıra " + sira), "@k", TntCryptoUtils.AES128_Encrypt(h.TcKimlikNo) });
                        t.Commit();
                        m.KayitYapildimi = true;
                        m.HastaSiraBilgisi = new HastaSiraBilgisi { HastaKabulID = id, SiraNo = sira };
                        m.BilgiMesaji = "Sıra numaranız " + sira + " (" + birim.BirimAdi + ").";
                    }
                }
            }
        }
    }
}
