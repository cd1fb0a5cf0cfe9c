// Stand-in for the old library's KPS/STS session handling (HastaKabulLibrary.Models.ASM+MernisIslemleri): every open
// unit whose STS token is missing or ends within five minutes gets a fresh one, a SAML 2.0 assertion valid for twelve
// hours that this stand-in issues itself in place of the government sign-in service, stored in dbo.BIRIM encrypted with
// the library's AES (STSTOKEN) with its end time (STSTOKENBITIS). kpsSifreCozYeni/kpsSifreCozEski are the token
// routines of the new and the old scheme; the old one works both ways (plain assertion in: stored form out).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using HastaKabulLibrary.Data;

namespace HastaKabulLibrary.Models
{
    public partial class ASM
    {
        public static class MernisIslemleri
        {
            /// <summary>Reloads the application constants and renews the tokens that need it.</summary>
            public static void KpsTokenVeParametreKontrol()
            {
                SabitleriYukle();
                if (Yenilenecekler().Any()) KpsTokenAlAsync().GetAwaiter().GetResult();
            }

            /// <summary>Signs the units in anew; true when every open unit then holds a current token.</summary>
            public static Task<bool> KpsTokenAlAsync() => Task.Run(() =>
            {
                foreach (AileHekimligiBirimi b in Yenilenecekler())
                {
                    DateTime simdi = DateTime.Now, bitis = simdi.AddHours(12);
                    bitis = bitis.AddTicks(-(bitis.Ticks % TimeSpan.TicksPerSecond));
                    Func<DateTime, string> z = d => d.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
                    string saml = "<saml:Assertion xmlns:saml=\"urn:oasis:names:tc:SAML:2.0:assertion\" ID=\"_" + Guid.NewGuid().ToString("N") +
                        "\" Version=\"2.0\" IssueInstant=\"" + z(simdi) + "\"><saml:Issuer>https://kps.nvi.gov.tr/sts</saml:Issuer><saml:Subject><saml:NameID>" +
                        b.CkysBirimKodu + "</saml:NameID></saml:Subject><saml:Conditions NotBefore=\"" + z(simdi.AddMinutes(-1)) + "\" NotOnOrAfter=\"" + z(bitis) +
                        "\"/></saml:Assertion>";
                    Veri.Tek("UPDATE dbo.BIRIM SET STSTOKEN = @t, STSTOKENBITIS = @b WHERE BIRIMID = @id",
                        "@t", TntCryptoUtils.AES128_Encrypt(saml), "@b", bitis, "@id", b.AileHekimligiBirimiID);
                }
                return !Yenilenecekler().Any();
            });

            private static IEnumerable<AileHekimligiBirimi> Yenilenecekler() =>
                Veri.Birimler().Where(b => Acik(b) && (b.StsTokenEndOfDate == null || b.StsTokenEndOfDate <= DateTime.Now.AddMinutes(5) || b.StsToken.Length == 0));

            /// <summary>Decrypts a stored token; without a key and IV (Base64, 16 bytes each) with the library's own.</summary>
            public static string kpsSifreCozYeni(string sifreli, string anahtar, string vektor)
            {
                if (anahtar == null && vektor == null) return TntCryptoUtils.AES128_Decrypt(sifreli);
                using (Aes aes = Aes.Create())
                {
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.Zeros;
                    aes.Key = Convert.FromBase64String(anahtar);
                    aes.IV = Convert.FromBase64String(vektor);
                    byte[] kapali = Convert.FromBase64String(sifreli);
                    using (ICryptoTransform d = aes.CreateDecryptor())
                        return Encoding.UTF8.GetString(d.TransformFinalBlock(kapali, 0, kapali.Length)).TrimEnd('\0');
                }
            }

            /// <summary>The old scheme's routine: a plain assertion (XML) gives its stored form, a stored form the assertion.</summary>
            public static string kpsSifreCozEski(string metin) =>
                metin.TrimStart().StartsWith("<", StringComparison.Ordinal) ? TntCryptoUtils.AES128_Encrypt(metin) : TntCryptoUtils.AES128_Decrypt(metin);
        }
    }
}
