/*
 * Checks the bridge's command-line entry: help text, failure on an unknown argument, and the
 * provider diagnostic.
 */
using Xunit;

namespace EskiSistemKoprusu.Tests
{
    public class BaslangicTestleri
    {
        [Fact]
        public void YardimKullanimiYazar()
        {
            var sonuc = Kopru.Calistir(null, "--yardim");
            Assert.Equal(0, sonuc.Kod);
            Assert.StartsWith("Kullanım: EskiSistemKoprusu.exe", sonuc.Cikti);
            Assert.Contains("--sirsiz-saglayici-tani", sonuc.Cikti);
        }

        [Fact]
        public void BilinmeyenArgumanBasarisizBiter()
        {
            var sonuc = Kopru.Calistir(null, "--bilinmeyen");
            Assert.Equal(1, sonuc.Kod);
            Assert.Contains("SONUÇ: KÖPRÜ BAŞARISIZ", sonuc.Hata);
            // Besides the plain failure banner, the reason is on stderr behind KOPRU_HATA_B64= and
            // is read with Kopru.Coz.
            Assert.Contains("Bilinmeyen argüman: --bilinmeyen", Kopru.Coz(Kopru.Satir(sonuc.Hata, "KOPRU_HATA_B64=")));
        }

        [Fact]
        public void SirsizSaglayiciKuruluApiyiSinar()
        {
            var sonuc = Kopru.Calistir(null, "--sirsiz-saglayici-tani");
            Assert.Equal(0, sonuc.Kod);
            Assert.Equal("kurulu_api", Kopru.Satir(sonuc.Cikti, "SIRSIZ_SAGLAYICI="));
            // StartsWith lets any fields after these three vary.
            Assert.StartsWith("metin_sayisi=3;geri_cozum=1;deterministik=1", Kopru.Satir(sonuc.Cikti, "SIRSIZ_SAGLAYICI_TANI="));
        }
    }
}
