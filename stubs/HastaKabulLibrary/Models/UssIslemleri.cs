// Stand-in for the old library's kiosk USS step (HastaKabulLibrary.Models.ASM+USSIslemleri): asks USS where the person
// is registered, with the credentials of the first open unit that has them, and writes its progress to dbo.LOG as
// the old application does (ISLEMTURU "USS", ACIKLAMA and the person's number encrypted with the library's AES):
// "... başlatıldı", then "... alındı", "... boş döndü" or "... alınamadı, hata: <reason>".
using System;
using System.Linq;
using HastaKabulLibrary.Data;
using HastaKabulLibrary.Services;

namespace HastaKabulLibrary.Models
{
    public partial class ASM
    {
        public static class USSIslemleri
        {
            /// <summary>The person's USS registration; null when USS does not know the person or could not be asked
            /// (the reason is in LOG).</summary>
            public static USS_YardimciServisler.UssHasta HastaBirimBilgisiGetirV2(string tcKimlikNo)
            {
                Yaz(tcKimlikNo, "USS Hasta Birim Bilgisi sorgusu başlatıldı");
                try
                {
                    AileHekimligiBirimi birim = Veri.Birimler().FirstOrDefault(b => b.Durum && !b.Silindi && BirimParametreDegerGetir(b, "eskrsusername") != null)
                        ?? throw new InvalidOperationException("uss_birim_parametresi_eksik");
                    USS_YardimciServisler.HastaBirimBilgisi bilgi = UssApiService.Sorgula(birim, tcKimlikNo);
                    Yaz(tcKimlikNo, bilgi.sonuc == null ? "USS Hasta Birim Bilgisi boş döndü"
                        : "USS Hasta Birim Bilgisi alındı: birim " + bilgi.sonuc.birimBilgileri?.kodu);
                    return bilgi.sonuc;
                }
                catch (Exception hata)
                {
                    Yaz(tcKimlikNo, "USS Hasta Birim Bilgisi alınamadı, hata: " + hata.Message);
                    return null;
                }
            }

            private static void Yaz(string tcKimlikNo, string aciklama) =>
                Veri.Tek("INSERT INTO dbo.LOG (ISLEMTURU, ACIKLAMA, ISLEMYAPILANKISITC, KAYITTARIHI) VALUES (@t, @a, @k, @z)",
                    "@t", "USS", "@a", TntCryptoUtils.AES128_Encrypt(aciklama), "@k", TntCryptoUtils.AES128_Encrypt(tcKimlikNo), "@z", DateTime.Now);
        }
    }
}
