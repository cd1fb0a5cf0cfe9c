/*
 * Runs each of the program's self-test modes through Kopru.Calistir and checks three things: the
 * run exits with code zero, prints a line with the expected prefix, and reports a passing count.
 */
using Xunit;

namespace EskiSistemKoprusu.Tests
{
    /// <summary>The program's own self-test modes, run as a user runs them.</summary>
    public class OzTestKipleri
    {
        [Theory]
        [InlineData("--kps-sirsiz-test", "KPS_SIRSIZ_TEST=basarili:")]
        [InlineData("--hasta-coz-uss-test", "HASTA_COZ_USS_TEST=basarili:")]
        [InlineData("--uss-saglayici-test", "USS_SAGLAYICI_TEST=basarili:")]
        [InlineData("--ana-sorgu-test", "ANA_SORGU_TEST=")]
        [InlineData("--muayene-sirsiz-test", "MUAYENE_SIRSIZ_TEST=")]
        [InlineData("--melis-akis-test", "MELIS_IL_TEST=")]
        [InlineData("--kan-istem-izle-test", "KAN_ISTEM_IZLE_TEST=")]
        public void OzTestBasariliBiter(string kip, string onEk)
        {
            var sonuc = Kopru.Calistir(null, kip);
            // On failure, the output and error text become the assertion message.
            Assert.True(sonuc.Kod == 0, sonuc.Cikti + sonuc.Hata);
            string satir = Kopru.Satir(sonuc.Cikti, onEk);
            Assert.NotNull(satir);
            // "basarili:N" counts passed checks; "N/N" must have every check passed.
            string sayi = satir.Split(';')[0];
            // The backreference makes "7/7" match while "6/7" and "0" fail.
            Assert.Matches(@"^([1-9][0-9]*|([1-9][0-9]*)/\2)$", sayi);
        }
    }
}
